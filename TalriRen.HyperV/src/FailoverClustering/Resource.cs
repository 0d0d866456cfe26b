using System.Management;

namespace TalriRen.HyperV.FailoverClustering
{
    /// <summary>
    /// One MSCluster_Resource; the cluster objects built on a resource (disks, shared volumes, the
    /// quorum) copy it.
    /// </summary>
    public class Resource
    {
        private ManagementObject m_mscluster_resource = null;

        public ManagementObject MSCluster_Resource
        {
            get { return m_mscluster_resource; }
            set { m_mscluster_resource = value; }
        }

        public string Name
        {
            get { return MSCluster_Resource["Name"].ToString(); }
        }

        /// <summary>
        /// The resource type name, e.g. "Virtual Machine" (see ResourceType).
        /// </summary>
        public string TypeName
        {
            get { return MSCluster_Resource["Type"].ToString(); }
        }

        public ManagementBaseObject PrivateProperties
        {
            get { return (ManagementBaseObject)MSCluster_Resource["PrivateProperties"]; }
        }

        public Resource(ManagementObject mscluster_resource)
        {
            MSCluster_Resource = mscluster_resource;
        }

        /// <summary>
        /// A copy over the same WMI object; a null resource (none related) gives a copy over none.
        /// </summary>
        public Resource(Resource resource) : this(resource == null ? null : resource.MSCluster_Resource)
        {
        }

        /// <summary>
        /// Re-reads the resource so later property reads see current values.
        /// </summary>
        public virtual void refresh()
        {
            if (MSCluster_Resource != null)
            {
                MSCluster_Resource.Get();
            }
        }
    }
}
