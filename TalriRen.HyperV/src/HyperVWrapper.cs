/*
 * Adapts a Hyper-V host into Nimbus data: host servers, pools, VMs, disks, NICs and networks. Of
 * the constructors, only the name-and-credentials one, and the HostServer one chained to it,
 * attempt cluster discovery, and a failure there leaves no cluster. The pool is the failover
 * cluster when one is known and otherwise the host itself, and every server and VM carries that
 * pool's UUID. getAllVMs caches its list in m_vmInfos, which populateHostServer reuses and
 * populateHostServerNoCache rebuilds; getHostsInPool builds one wrapper per cluster node and falls
 * back to the local host alone when the cluster walk throws.
 */
using System;
using System.Collections.Generic;
using System.Security;
using TalriRen.HyperV.Computer;
using VirtualMachine = TalriRen.HyperV.Computer.VirtualMachine;

namespace TalriRen.HyperV
{
    public  class HyperVWrapper
    {

        /// <summary>
        /// Connection details for this wrapper. Host is built lazily from it, so it must be set
        /// before Host is first read.
        /// </summary>
        private ConnectionContext m_context = null;
        private Host m_host = null;

        /// <summary>
        /// Set by initializeCluster, or directly by getHostsInPool for per-node wrappers. It stays
        /// null when discovery was not run or failed, and getPool then treats the host as its own
        /// pool.
        /// </summary>
        private TalriRen.HyperV.Computer.Cluster m_cluster = null;
        /// <summary>
        /// Failover view of this host found during cluster discovery; only initializeCluster
        /// assigns it.
        /// </summary>
        private TalriRen.HyperV.FailoverClustering.FailoverClusterHost m_fhost;

        /// <summary>
        /// Cache of converted VMs, where null means not yet built. getAllVMs fills it once,
        /// getAllVMsForce replaces it, and the public setter lets callers preset it or clear it to
        /// force a rebuild.
        /// </summary>
        private List<NimbusCommon.VMInfo> m_vmInfos;
        public List<NimbusCommon.VMInfo> VmInfos
        {
            get { return m_vmInfos; }
            set { m_vmInfos = value; }
        }
        /// <summary>
        /// Get the Cluster Object. 
        /// </summary>
        public TalriRen.HyperV.Computer.Cluster Cluster
        {
            get
            {
                if (m_cluster == null)
                {
                }
                // Returns null unless initializeCluster succeeded or getHostsInPool assigned a
                // cluster to this wrapper.
                return m_cluster;
            }

        }

        private TalriRen.HyperV.FailoverClustering.FailoverClusterHost FHost
        {
            get { return m_fhost; }
        }

        /// <summary>
        /// Get the Local Host object
        /// </summary>
        public Host Host
        {
            get
            {
                // Created on first access from the current Context, so setting Context after this
                // point does not replace an already built Host.
                if (m_host == null)
                {
                    m_host = new Host(Context);
                }
                return m_host;
            }
        }

        /// <summary>
        /// Get/Set the Connection Context object
        /// </summary>
        public ConnectionContext Context
        {
            get { return m_context; }
            set { m_context = value; }
        }


        /// <summary>
        /// Create a HyperVWrapper using a string values for host, username, and password
        /// </summary>
        /// <param name="host"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public HyperVWrapper(string host, string username, string password)
        {
            // Context is set first because reading Host below builds the Host from it.
            Context = new ConnectionContext(host, username, password);
            
            // Get the Host Object
            Host host1 = Host;

            // Get the cluster object
            try
            {
                // Any exception from the domain or cluster lookup is swallowed, leaving m_cluster
                // and m_fhost null so the wrapper works as a single host.
                initializeCluster();
            }
            catch (Exception)
            {
                //Just forget about clusters...
            }
        }

        /// <summary>
        /// Resolves the host's computer name in the given domain from the SID passed as hostUUID,
        /// then connects with the same credentials. No cluster discovery runs on this path, so
        /// Cluster stays null and the host is its own pool.
        /// </summary>
        public HyperVWrapper(string hostUUID, string domain, string username, string password)
        {
            TalriRen.HyperV.ActiveDirectory.AD ad = new TalriRen.HyperV.ActiveDirectory.AD(domain, username, password);
            string host = ad.getComputerNameBySID(hostUUID);
            Context = new ConnectionContext(host, username, password);
            Host host2 = Host;
        }

        /// <summary>
        /// Intializes a HyperVWrapper using the host object. 
        /// </summary>
        /// <param name="host"></param>
        public HyperVWrapper(Host host)
        {
            // Get the context from the host, assign host
            this.m_context = host.Context;
            // Reuses the given host and its context without opening a new connection and without
            // cluster discovery; getHostsInPool builds one of these per cluster node and gives it
            // the cluster.
            this.m_host = host;

        }

        /// <summary>
        /// Uses a Nimbus Hostserver Object to initialize, and fills in its type,
        /// pool id and host id.
        /// </summary>
        /// <param name="host"></param>
        public HyperVWrapper(NimbusCommon.HostServer host)
            : this(host.Name, host.Username, host.Password)
        {
            // The chained constructor has already connected and tried cluster discovery, so PoolID
            // below is the cluster ID when a cluster was found and the host name otherwise.
            host.Type = NimbusCommon.VirtType.HyperV;
            host.PoolID = this.getPool().UUID;
            host.UUID = this.getHostID();
        }

        /// <summary>
        /// Walks from the host to its domain host, then to the failover cluster helper, and stores
        /// both the failover host and the cluster. An exception from any step reaches the caller
        /// with the fields not yet assigned.
        /// </summary>
        private void initializeCluster()
        {
            TalriRen.HyperV.ActiveDirectory.DomainHostHelper domainHostHelper =
                new TalriRen.HyperV.ActiveDirectory.DomainHostHelper(this.Host);
            TalriRen.HyperV.Computer.DomainHost domainHost = domainHostHelper.getDomainHost();
            TalriRen.HyperV.FailoverClustering.FailoverClusterHostHelper failHelper =
                new TalriRen.HyperV.FailoverClustering.FailoverClusterHostHelper(domainHost);
            TalriRen.HyperV.FailoverClustering.FailoverClusterHost fHost = failHelper.getFailoverClusterHost();
            this.m_fhost = fHost;

            TalriRen.HyperV.Computer.Cluster cluster = failHelper.getCluster();
            this.m_cluster = cluster;

        }

        /// <summary>
        /// Creates a nimbus structure of all hosts in the failover cluster
        /// </summary>
        /// <returns></returns>
        public List<NimbusCommon.HostServer> getHostsInPool()
        {
            List<NimbusCommon.HostServer> hostServerList = new List<NimbusCommon.HostServer>();
            try
            {
                // When no cluster is known this is null, so reading FailoverHosts throws and
                // control passes to the single-host fallback below.
                TalriRen.HyperV.Computer.Cluster cluster = this.getCluster();

                foreach (TalriRen.HyperV.FailoverClustering.FailoverClusterHost fHost in cluster.FailoverHosts)
                {
                    // Each node gets its own wrapper, so every server's VM list comes from its own
                    // host and cache; it shares this cluster, whose ID is the pool of each.
                    HyperVWrapper tmpWrapper = new HyperVWrapper(fHost.Host);
                    tmpWrapper.m_cluster = cluster;
                    NimbusCommon.HostServer server = new NimbusCommon.HostServer();
                    tmpWrapper.populateHostServer(ref server);
                    hostServerList.Add(server);
                }
            }
            catch (Exception)
            {
                // Fallback: one server for this wrapper's own host, built with its connection
                // credentials. Servers already added for earlier nodes before the exception stay
                // in the list.
                NimbusCommon.HostServer server = new NimbusCommon.HostServer(0, this.Host.Name, this.Host.Context.Username,
                this.Host.Context.Password, NimbusCommon.VirtType.HyperV, true);
                this.populateHostServer(ref server);
                hostServerList.Add(server);
                //Oh well.  not a part of a cluster.
            }
            return hostServerList;
        }

        public List<NimbusCommon.vNetwork> getAllNetworks()
        {
            List<NimbusCommon.vNetwork> networkInfos = new List<NimbusCommon.vNetwork>();
            // One vNetwork per host network, in Host.Networks order, carrying only the name and
            // ID.
            foreach (TalriRen.HyperV.Networking.Network network in this.Host.Networks)
            {
                networkInfos.Add(this.convertNetworkToNetworkInfo(network));
            }
            return networkInfos;
        }


        /// <summary>
        /// Get all Virtual Machines on the connected host
        /// </summary>
        /// <returns>A list of NimbusCommon.VMInfo Objects</returns>
        public List<NimbusCommon.VMInfo> getAllVMs()
        {
            // The list is built only once; later calls return the same cached list even if the
            // host's VMs have changed since.
            if (m_vmInfos == null)
            {
            m_vmInfos = new List<NimbusCommon.VMInfo>();
                foreach (VirtualMachine virtualMachine in this.Host.VMs)
                {

                    // NICs are converted here. A conversion that throws goes to the caller, and
                    // m_vmInfos, already non-null, keeps the VMs converted so far for later calls.
                    m_vmInfos.Add(this.convertVirtualMachineToVMInfo(virtualMachine, false));
                }
            }
            return m_vmInfos;
        }

        /// <summary>
        /// When you just have to be sure that
        /// you get the VMs
        /// </summary>
        /// <returns></returns>
        public List<NimbusCommon.VMInfo> getAllVMsForce()
        {
           // Always discards the cache and rebuilds it from VMsRaw with NICs skipped. A VM whose
           // conversion throws is left out while the rest are still added.
           m_vmInfos = new List<NimbusCommon.VMInfo>();
                foreach (VirtualMachine virtualMachine in this.Host.VMsRaw)
                {
                    try
                    {
                        m_vmInfos.Add(this.convertVirtualMachineToVMInfo(virtualMachine, true));
                    }
                    catch (Exception ex)
                    {
                        string s = ex.Message;
                    }
                }
          
            return m_vmInfos;
        }

        /// <summary>
        /// Converts data to a NimbusPool
        /// </summary>
        /// <returns>A NimbusPool Object</returns>
        public NimbusCommon.XenPool getPool()
        {
            NimbusCommon.XenPool tmpPool = new NimbusCommon.XenPool();
            try
            {
                // Uses the cluster's ID and name when a cluster is known, and the host-based pool
                // when it is not or when reading the failover cluster throws. For example, a host
                // named HV01 with no cluster gets a pool whose UUID, name and master host are all
                // HV01.
                TalriRen.HyperV.Computer.Cluster cluster = this.getCluster();
                if (cluster == null)
                {
                    tmpPool = this.convertHostToXenPool(this.Host);
                }
                else
                {
                    TalriRen.HyperV.FailoverClustering.FailoverCluster fCluster = cluster.FailoverCluster;
                    tmpPool = this.convertFailoverClusterToXenPool(fCluster);
                }
            }
            catch (Exception)
            {
                tmpPool = this.convertHostToXenPool(this.Host);
            }
            return tmpPool;

        }

        public void populateHostServer(ref NimbusCommon.HostServer serverToPopulate)
        {
            // Every field is read from Host on each call except guests, which comes from the VM
            // cache, so a second call reports fresh memory figures but the same guest list.
            serverToPopulate.Type = NimbusCommon.VirtType.HyperV;
            serverToPopulate.Name = this.Host.Name;
            serverToPopulate.CpuNum = this.Host.NumberOfLogicalProcessors;
            serverToPopulate.socketNum = this.Host.NumberOfProcessors;
            serverToPopulate.TotalMemory = this.Host.TotalPhysicalMemory;
            serverToPopulate.UsedMemory = this.Host.UsedPhysicalMemory;
            serverToPopulate.CpuInfo = this.Host.ProcessorDescription;
            serverToPopulate.CpuSpeed = this.Host.ProcessorCurrentSpeed;
            serverToPopulate.SoftwareInfo = this.Host.OSVersion;
            serverToPopulate.VersionMinor = this.Host.OSMinorVersion;
            serverToPopulate.VersionMajor = this.Host.OSMajorVersion;
            serverToPopulate.guests = this.getAllVMs();
           
            // getPool runs again here, after getAllVMs has already called it once for each VM it
            // converted.
            serverToPopulate.PoolID = this.getPool().UUID;
            serverToPopulate.UUID = this.getHostID();
            serverToPopulate.networks = this.getAllNetworks();
            serverToPopulate.SRs = this.getStorageForHost();
        }

        public void populateHostServerNoCache(ref NimbusCommon.HostServer serverToPopulate)
        {
            // Fills the same fields as populateHostServer except socketNum, which is left as
            // passed in. Guests are rebuilt through getAllVMsForce and so carry no NICs.
            serverToPopulate.Type = NimbusCommon.VirtType.HyperV;
            serverToPopulate.Name = this.Host.Name;
            serverToPopulate.CpuNum = this.Host.NumberOfLogicalProcessors;
            serverToPopulate.TotalMemory = this.Host.TotalPhysicalMemory;
            serverToPopulate.UsedMemory = this.Host.UsedPhysicalMemory;
            serverToPopulate.CpuInfo = this.Host.ProcessorDescription;
            serverToPopulate.CpuSpeed = this.Host.ProcessorCurrentSpeed;
            serverToPopulate.SoftwareInfo = this.Host.OSVersion;
            serverToPopulate.VersionMinor = this.Host.OSMinorVersion;
            serverToPopulate.VersionMajor = this.Host.OSMajorVersion;
            serverToPopulate.guests = this.getAllVMsForce();

            serverToPopulate.PoolID = this.getPool().UUID;
            serverToPopulate.UUID = this.getHostID();
            serverToPopulate.networks = this.getAllNetworks();
            serverToPopulate.SRs = this.getStorageForHost();

        }

        private string getHostID()
        {
            // The host ID comes from the GUID of the host's computer object, not from the name
            // used to connect.
            return Host.Computer.getGuid();
        }

        public NimbusCommon.StorageRepo getSRByUUID(String uuid)
        {
            // Linear search comparing Uuid by ordinal string equality and returning the first
            // match. With no match it throws a plain Exception naming the UUID.
            List<NimbusCommon.StorageRepo> cmdSr = getStorageForHost();
            foreach (NimbusCommon.StorageRepo sr in cmdSr)
            {
                if (sr.Uuid == uuid)
                {
                    return sr;
                }
            }
            throw new Exception("SR (" + uuid + ")not found");
        }

        public List<NimbusCommon.StorageRepo> getStorageForHost()
        {
            List<NimbusCommon.StorageRepo> sr = new List<NimbusCommon.StorageRepo>();
            return sr;
        }

       


        private TalriRen.HyperV.Computer.Cluster getCluster()
        {
            return this.Cluster;
        }
       

        private NimbusCommon.vNetwork convertNetworkToNetworkInfo(TalriRen.HyperV.Networking.Network networkToConvert)
        {
            NimbusCommon.vNetwork networkToReturn = new NimbusCommon.vNetwork();
            // The network's ID becomes the Nimbus uuid.
            networkToReturn.name = networkToConvert.Name;
            networkToReturn.uuid = networkToConvert.ID;
            return networkToReturn;
        }

        /// <summary>
        /// Converts a VirtualMachine object from the HyperV Managed Object to the a VMInfo object from the C# Nimbus Service
        /// </summary>
        /// <param name="vmToConvert">A VirtualMachine Object</param>
        /// <returns>A VMInfo Object</returns>
        public NimbusCommon.VMInfo convertVirtualMachineToVMInfo(VirtualMachine vmToConvert, bool skipNICs)
        {
            // The VMInfo is created with this wrapper's host name, so in getHostsInPool each guest
            // names the node whose wrapper converted it.
            NimbusCommon.VMInfo tmpVMInfo = new NimbusCommon.VMInfo(vmToConvert.Name, this.Host.Name);
            try
            {
                tmpVMInfo.Guid = vmToConvert.ID;
                tmpVMInfo.Memory = (long)vmToConvert.Memory.Settings.VirtualQuantity;
                tmpVMInfo.CpuNum = vmToConvert.Processors.Count;
                // CpuPriority is the fixed value 2 for every VM.
                tmpVMInfo.CpuPriority = 2;
                tmpVMInfo.Disks = new List<NimbusCommon.VMDisk>();
                // Each VM conversion runs a full getPool, including the cluster lookup.
                tmpVMInfo.PoolID = this.getPool().UUID;
                tmpVMInfo.Ips = vmToConvert.IPs;
                tmpVMInfo.virtType = NimbusCommon.VirtType.HyperV;

                

                // Enabled and Starting map to Running, Disabled and Stopping to Halted, and
                // Paused, Pausing and Resuming to Paused. Any state not listed leaves State at
                // whatever the VMInfo constructor set.
                if (vmToConvert.CurrentState == VirtualMachine.State.Unknown)
                {
                    tmpVMInfo.State = NimbusCommon.VMState.unknown;
                }
                else if (vmToConvert.CurrentState == VirtualMachine.State.Enabled || vmToConvert.CurrentState == VirtualMachine.State.Starting)
                {
                    tmpVMInfo.State = NimbusCommon.VMState.Running;
                }
                else if (vmToConvert.CurrentState == VirtualMachine.State.Suspended)
                {
                    tmpVMInfo.State = NimbusCommon.VMState.Suspended;
                }
                else if (vmToConvert.CurrentState == VirtualMachine.State.Disabled || vmToConvert.CurrentState == VirtualMachine.State.Stopping)
                {
                    tmpVMInfo.State = NimbusCommon.VMState.Halted;
                }
                else if (vmToConvert.CurrentState == VirtualMachine.State.Paused || vmToConvert.CurrentState == VirtualMachine.State.Pausing || vmToConvert.CurrentState == VirtualMachine.State.Resuming)
                {
                    tmpVMInfo.State = NimbusCommon.VMState.Paused;
                }

                //Convert Disks
                long totalSize = 0;
                // Counts only disks that converted successfully and is the position used for a VHD
                // without a controller. A disk that throws is left out of both Disks and Size, and
                // its index is reused by the next disk.
                int diskSequential = 0;

                foreach (TalriRen.HyperV.Computer.VHD tmpDisk in vmToConvert.VHDs)
                {
                    try
                    {
                        NimbusCommon.VMDisk tmpVMDisk = convertVHDToVMDisk(tmpDisk, diskSequential);
                        diskSequential++;
                        tmpVMInfo.Disks.Add(tmpVMDisk);
                        totalSize = totalSize + tmpDisk.Size;
                    }
                    catch (Exception ex)
                    {
                        string s = ex.Message;
                    }
                }
                // Size is the sum of the included VHD sizes; for example, disks of 10 and 30 give
                // 40.
                tmpVMInfo.Size = totalSize;
                // NICs is never null and stays empty when skipNICs is true. A NIC that throws
                // stops the NIC loop but keeps the NICs added before it.
                tmpVMInfo.NICs = new List<NimbusCommon.VMNIC>();

                //Convert NICS
                if (!skipNICs)
                {
                    try
                    {
                        foreach (TalriRen.HyperV.Computer.NIC nic in vmToConvert.NICs)
                        {
                            NimbusCommon.VMNIC tmpVMNic = this.convertNICToVMNIC(nic);
                            tmpVMInfo.NICs.Add(tmpVMNic);
                        }
                    }
                    catch (Exception ex)
                    {
                        string s = ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-disk and per-NIC handlers reach the caller, and no VMInfo
                // is returned.
                string s = ex.Message;
                throw ex;
            }

            return tmpVMInfo;
        }



        /// <summary>
        /// Position is the part of the controller ID after its last backslash, so an ID ending in a
        /// backslash and 1 gives "1". If the ID has no backslash, LastIndexOf returns -1 and the
        /// whole ID is kept. With no controller, the caller's running index is used.
        /// </summary>
        public static NimbusCommon.VMDisk convertVHDToVMDisk(TalriRen.HyperV.Computer.VHD diskToConvert, int pos)
        {
            NimbusCommon.VMDisk VMDiskToReturn = new NimbusCommon.VMDisk();
            VMDiskToReturn.description = diskToConvert.Type;
            VMDiskToReturn.label = diskToConvert.Name;
            if (diskToConvert.Controller != null)
            {
                VMDiskToReturn.position = diskToConvert.Controller.ID.Substring(diskToConvert.Controller.ID.LastIndexOf('\\') + 1);
            }
            else
            {
                VMDiskToReturn.position = pos.ToString();
            }
            VMDiskToReturn.size = diskToConvert.Size;
            VMDiskToReturn.vdiUUID = diskToConvert.ID;
            return VMDiskToReturn;
        }

        private NimbusCommon.VMNIC convertNICToVMNIC(TalriRen.HyperV.Computer.NIC nicToConvert)
        {
            NimbusCommon.VMNIC VMNicToReturn = new NimbusCommon.VMNIC();
            VMNicToReturn.uuid = nicToConvert.ID;
            VMNicToReturn.mac = nicToConvert.MAC_Address;
            VMNicToReturn.name = nicToConvert.Name;
            return VMNicToReturn;
        }

        NimbusCommon.XenPool convertHostToXenPool(Host host)
        {
            NimbusCommon.XenPool retPool = new NimbusCommon.XenPool();
            // A host without a cluster is its own pool: UUID, name and master host are all the
            // host name, HA is off, and the default SR is the fixed path c:\.
            retPool.HaEnabled = false;
            retPool.Name = host.Name;
            retPool.MasterHost = host.Name;
            retPool.DefaultSR = @"c:\";
            retPool.UUID = host.Name;
            return retPool;
        }

        NimbusCommon.XenPool convertFailoverClusterToXenPool(TalriRen.HyperV.FailoverClustering.FailoverCluster cluster)
        {
            NimbusCommon.XenPool retPool = new NimbusCommon.XenPool();
            // The quorum resource's name serves as the default SR and HA is marked on. The first
            // entry in Nodes becomes the master host; with no nodes, MasterHost keeps the XenPool
            // default.
            retPool.UUID = cluster.ID;
            retPool.Description = cluster.Name;
            retPool.DefaultSR = cluster.Quorum.Name;
            retPool.HaEnabled = true;
            retPool.Name = cluster.Name;
            if (cluster.Nodes.Count > 0)
            {
                retPool.MasterHost = cluster.Nodes[0].Name;
            }
            return retPool;
        }
    }
}
