/*
 * Plain data carriers for a listed machine and for the disks and network cards found on it. Only
 * VMInfo has constructors, and they leave it ready to fill, with State unknown and Ips, Disks and
 * NICs as empty lists.
 */
using System;
using System.Collections.Generic;

namespace NimbusCommon
{
    /// <summary>
    /// A guest (or a physical machine seen as one) as listed from its host.
    /// </summary>
    public class VMInfo
    {
        public string Name { get; set; }
        public string HostName { get; set; }
        public string Guid { get; set; }
        public string PoolID { get; set; }
        public VirtType virtType { get; set; }
        public VMState State { get; set; }
        public long Memory { get; set; }
        public long CpuNum { get; set; }
        public int CpuPriority { get; set; }
        public long Size { get; set; }
        public bool Hidden { get; set; }
        public OSDetection.OSVersion OS { get; set; }
        public string OSDisplayName { get; set; }
        public List<string> Ips { get; set; }
        public List<VMDisk> Disks { get; set; }
        public List<VMNIC> NICs { get; set; }

        /// <summary>
        /// Callers can add to the three lists at once without null checks. The other properties
        /// keep their type defaults until something sets them.
        /// </summary>
        public VMInfo(string name, string hostName)
        {
            Name = name;
            HostName = hostName;
            State = VMState.unknown;
            Ips = new List<string>();
            Disks = new List<VMDisk>();
            NICs = new List<VMNIC>();
        }

        /// <summary>
        /// Chains to the two-argument constructor first, so the lists and State are set before
        /// Size.
        /// </summary>
        public VMInfo(string name, string hostName, long size) : this(name, hostName)
        {
            Size = size;
        }
    }

    public class VMDisk
    {
        /// <summary>
        /// Public fields with no checks or defaults beyond their type's. Nothing in this class
        /// fills or validates them.
        /// </summary>
        public string position;
        public long size;
        public string vdiUUID;
        public string description;
        public string label;
    }

    public class VMNIC
    {
        public string uuid;
        public string mac;
        public string name;
    }
}
