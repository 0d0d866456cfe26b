/*
 * Holds metadata for one Hyper-V virtual machine: disks, networks, platform flags, description,
 * name, identifier, CPU count and memory. Both public constructors fill it from a VirtualMachine,
 * the clustered one via its inner VM. Serialization writes and reads back only Description.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Runtime.Serialization;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.FailoverClustering;

namespace TalriRen.HyperV
{
    [Serializable]
    public class HyperVVMMetaInfo : ISerializable
    {
        /// <summary>
        /// Field initializers run in every constructor, the deserialization one included, so these
        /// collections start empty rather than null.
        /// </summary>
        private List<VHDMetaInfo> vhds = new List<VHDMetaInfo>();
        private List<NetworkMetaInfo> networks = new List<NetworkMetaInfo>();
        /// <summary>
        /// Platform flags keyed by name; a generation 2 VM gets one entry with the value "true".
        /// </summary>
        private Dictionary<String,String> platform = new Dictionary<string,string>();
        private String description;
        private String name;
        private String uuid;
        private Int64 numCPUs;
        private Int64 memory;

        public List<NetworkMetaInfo> Networks
        {
            get { return networks; }
            set { networks = value; }
        }
        
        public List<VHDMetaInfo> VHDs
        {
            get { return vhds; }
            set { vhds = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public String Uuid
        {
            get { return uuid; }
            set { uuid = value; }
        }

        public Int64 NumCPUs
        {
            get { return numCPUs; }
            set { numCPUs = value; }
        }

        public Int64 Memory
        {
            get { return memory; }
            set { memory = value; }
        }

        public HyperVVMMetaInfo(VirtualMachine vm)
        {
            // Description takes the VM's name, while Name, Uuid, NumCPUs and Memory stay at
            // defaults until set through their properties.
            Description = vm.Name;

            if(vm.isGen2()){
                platform.Add("Microsoft:Hyper-V:SubType:2", "true");
            }
            
        }

        /// <summary>
        /// Chains to the VirtualMachine constructor with the cluster entry's VM, so both paths give
        /// the same result.
        /// </summary>
        public HyperVVMMetaInfo(FailoverClusterVirtualMachine vm) : this(vm.VM)
        {                        
        }

        public HyperVVMMetaInfo(
          SerializationInfo info, StreamingContext context)
        {
            Description = info.GetString("Description");
      }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // This key must match the one read in the deserialization constructor.
            info.AddValue("Description", Description);
        }
    }
}
