/*
 * Wraps a cluster resource-type WMI object and exposes its Name. The string constants name common
 * resource types for comparing against that name.
 */
using System.Management;

namespace TalriRen.HyperV.FailoverClustering
{
    public class ResourceType
    {
        public const string PhysicalDisk = "Physical Disk";
        public const string IPv6Address = "IPv6 Address";
        public const string IPAddress = "IP Address";
        public const string NetworkName = "Network Name";
        public const string VirtualMachineConfiguration = "Virtual Machine Configuration";
        public const string VirtualMachine = "Virtual Machine";

        private ManagementObject m_mscluster_resourceType;

        public ManagementObject MSCluster_ResourceType
        {
            get { return m_mscluster_resourceType; }
            set { m_mscluster_resourceType = value; }
        }

        public string Name {
            get
            {
                // The name is read live from the wrapped object on each call, and this throws if
                // no object is set or its Name property is null.
                return MSCluster_ResourceType["Name"].ToString();
            }
        }

        public ResourceType(ManagementObject type)
        {
            m_mscluster_resourceType = type;
        }
    }
}
