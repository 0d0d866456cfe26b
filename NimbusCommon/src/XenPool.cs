using System;

namespace NimbusCommon
{
    /// <summary>
    /// A pool of hosts (a XenServer pool, a failover cluster, or a lone host as its own pool).
    /// </summary>
    public class XenPool
    {
        public string UUID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MasterHost { get; set; }
        public string DefaultSR { get; set; }
        public bool HaEnabled { get; set; }
    }

    /// <summary>
    /// A storage repository of a host; Id is the volume it stands on.
    /// </summary>
    public class StorageRepo
    {
        public string Id { get; set; }
        public string Uuid { get; set; }
    }
}
