/*
 * Ties a Hyper-V virtual machine to the cluster resources and resource group that host it, and
 * moves it to another node by calling WMI methods on those cluster objects. Quick migration moves
 * the whole resource group, while live migration sends a resource control to the virtual machine
 * resource alone. Each needs its matching property set beforehand, since neither method checks for
 * null.
 */
using System.Text;

namespace TalriRen.HyperV.FailoverClustering
{
    public class FailoverClusterVirtualMachine
    {
        private TalriRen.HyperV.Computer.VirtualMachine m_vm = null;
        private Resource resource_vm_config = null;
        private Resource resource_vm = null;
        private ResourceGroup resource_group = null;

        public const int STATE_UNKNOWN = (-1);
        public const int STATE_ONLINE = 0;
        public const int STATE_OFFLINE = 1;
        public const int STATE_FAILED = 2;
        public const int STATE_PARTIALONLINE = 3;
        public const int STATE_PENDING = 4;

        public ResourceGroup Resource_Group { get { return resource_group; } set { resource_group = value; } }
        public TalriRen.HyperV.Computer.VirtualMachine VM { get { return m_vm; } set { m_vm = value; } }
        public Resource Resource_VM { get { return resource_vm; } set { resource_vm = value; } }
        public Resource Resource_VM_Config { get { return resource_vm_config; } set { resource_vm_config = value; } }

        public FailoverClusterVirtualMachine(TalriRen.HyperV.Computer.VirtualMachine vm, Resource vmResource, Resource vmResouceConfig, ResourceGroup group)
        {
            VM = vm;
            Resource_VM_Config = vmResouceConfig;
            Resource_Group = group;
            Resource_VM = vmResource;
        }

        public void quickMigrate(Node newNode)
        {
            // MoveToNewNode acts on the group as a whole, naming the target node and passing a
            // timeout of 120.
            System.Management.ManagementBaseObject inputParms = Resource_Group.MSCluster_ResourceGroup.GetMethodParameters("MoveToNewNode");
            inputParms["NodeName"] = newNode.Name;
            inputParms["TimeOut"] = 120; 
            Resource_Group.MSCluster_ResourceGroup.InvokeMethod("MoveToNewNode", inputParms, null);
        }

        public void liveMigrate(Node newNode)
        {
            System.Management.ManagementBaseObject inputParams= Resource_VM.MSCluster_Resource.GetMethodParameters("executeresourcecontrol");
            inputParams["ControlCode"] = "23068676";
            // The target node name goes in as the UTF-16 bytes that UnicodeEncoding.Unicode
            // produces, with no terminating null appended.
            inputParams["InputBuffer"] = System.Text.UnicodeEncoding.Unicode.GetBytes(newNode.Name);
            Resource_VM.MSCluster_Resource.InvokeMethod("executeresourcecontrol", inputParams, null);
        }
    }
}
