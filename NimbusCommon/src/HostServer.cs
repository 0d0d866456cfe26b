/*
 * Holds one host's connection settings, identity and pool membership, its hardware and software
 * figures, and lists of its guests, networks and storage repositories. NativeImpl reads and writes
 * only the stored settings, not the figures or the lists.
 */
using System;
using System.Collections.Generic;

namespace NimbusCommon
{
    /// <summary>
    /// A hypervisor or physical host as stored in the host table and as filled in from the host
    /// itself (hardware, software, guests, networks and storage).
    /// </summary>
    public class HostServer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public string UUID { get; set; }
        public string PoolID { get; set; }
        public VirtType Type { get; set; }
        public bool IsLicensed { get; set; }
        public bool isMaster;

        public int CpuNum { get; set; }
        public int socketNum;
        public string CpuInfo { get; set; }
        public int CpuSpeed { get; set; }
        public string SoftwareInfo { get; set; }
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public long TotalMemory { get; set; }
        public long UsedMemory { get; set; }

        /// <summary>
        /// The three lists start empty, so a host built by either constructor can be added to
        /// without a null check.
        /// </summary>
        public List<VMInfo> guests = new List<VMInfo>();
        public List<vNetwork> networks = new List<vNetwork>();
        public List<StorageRepo> SRs = new List<StorageRepo>();

        public HostServer()
        {
        }

        /// <summary>
        /// Sets only the identity fields given; Port, UUID, PoolID and IsLicensed keep their
        /// defaults until assigned.
        /// </summary>
        public HostServer(int id, string name, string username, string password, VirtType type, bool master)
        {
            Id = id;
            Name = name;
            Username = username;
            Password = password;
            Type = type;
            isMaster = master;
        }
    }
}
