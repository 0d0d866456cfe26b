/*
 * Connects to a Hyper-V host over WMI and exposes its hardware, operating system, shadow copies,
 * volumes and virtual machines. It also creates, differences and mounts virtual hard disks. The
 * constructor assigns Context, which sets the name, then calls checkConnectivity to open the cimv2
 * scope and then the virtualization scope. The namespace of the virtualization scope depends on
 * the OS caption read through cimv2, so the two must be opened in that order. Most collections are
 * queried on first access and cached in fields until refresh clears them. Disk operations branch
 * on is2012 between two image-service methods and wait on the returned job through Job.
 */
using System;
using System.Collections.Generic; 
using System.Linq;
using System.Management;
using System.DirectoryServices;
using TalriRen.HyperV.VSS;
using TalriRen.HyperV.WMI;
using TalriRen.HyperV.Networking;
using NimbusCommon.Physical;

namespace TalriRen.HyperV.Computer
{
    public class Host : VirtualComputer
    {
        /// <summary>
        /// A null cache field means not yet loaded. The matching property queries WMI on first
        /// access, and refresh resets these fields to null.
        /// </summary>
        private List<ShadowProvider> m_shadowProviders = null;
        private List<ShadowCopy> m_shadowCopies = null;
        private List<VirtualMachine> m_vms = null;
        private List<Network> m_networks = null;

        //inner dependencies
        private List<WMI.ComputerSystem> m_allComputerSystems = null;        
        private List<ManagementObject> m_win32_Processors = null;
        private ManagementObject m_win32_ComputerSystem = null;
        private ManagementObject m_win32_OperatingSystem = null;

        private List<Volume> m_volumes = null;

        /// <summary>
        /// Created lazily by the ManagementServices property and discarded by refresh.
        /// </summary>
        protected ManagementServices m_managementServices = null;

        private HostShare m_adminShare = null;

        private NimbusCommon.Physical.Computer m_computer = null;
        public NimbusCommon.Physical.Computer Computer
        {
            get
            {
                // Built once from the Name and Context credentials current at first access. Later
                // Context changes are not reflected unless a new Computer is assigned.
                if (m_computer == null)
                {
                    m_computer = new NimbusCommon.Physical.Computer();
                    m_computer.ComputerName = Name;
                    m_computer.Username = Context.Username;
                    m_computer.Password = Context.Password;
                }
                return m_computer;
            }

            set { m_computer = value; }
        }

        private ConnectionContext m_context = null;
        public ConnectionContext Context
        {
            get { return m_context; }
            // Also overwrites m_name with the context's computer name, so Name follows the most
            // recently assigned context. Assigning null throws here.
            set
            { 
                m_context = value;
                m_name = m_context.ComputerName;
            }
        }
       

        private ConnectionOptions m_options = null;
        protected ConnectionOptions Options
        {
            get
            {
                // Built once and cached, so scopes created later keep the credentials of the first
                // Context seen.
                if (m_options == null)
                {
                    ConnectionOptions o = new ConnectionOptions();
                    // Credentials are set only for remote targets, because WMI rejects explicit
                    // credentials on a local connection.
                    if (!ConnectionContext.isIPLocal(Context.ComputerName))
                    {
                        o.Username = Context.Username;
                        o.Password = Context.Password;
                    }
                    // PacketPrivacy encrypts every packet, Impersonate lets the provider act under
                    // the caller's identity, and EnablePrivileges enables the caller's privileges
                    // for the calls.
                    o.Authentication = AuthenticationLevel.PacketPrivacy;
                    o.Impersonation = ImpersonationLevel.Impersonate;
                    o.EnablePrivileges = true;
                    m_options = o;
                }
                return m_options;
            }
        }

        private ManagementScope m_cimV2Scope = null;
        internal ManagementScope CimV2Scope
        {
            get
            {
                if (m_cimV2Scope == null)
                {
                    // For a ComputerName of hv01 this gives the path \\hv01\root\cimv2.
                    // checkConnectivity(true) nulls the field to force a new scope.
                    m_cimV2Scope = new ManagementScope(new ManagementPath(@"\\" + Context.ComputerName + @"\root\cimv2"), Options);
                }
                return m_cimV2Scope;
            }
        }

        private ManagementScope m_virtualizationScope = null;
        internal ManagementScope VirtualizationScope
        {
            get
            {
                if (m_virtualizationScope == null)
                {
                    // is2012 reads the OS caption through CimV2Scope, so the first access here
                    // also queries cimv2. Hosts whose caption contains 2012 use the v2
                    // virtualization namespace, and all others use root\virtualization.
                    if (is2012())
                    {
                        m_virtualizationScope = new ManagementScope(new ManagementPath(@"\\" + Context.ComputerName + @"\root\virtualization\v2"), Options);
                    }
                    else
                    {
                        m_virtualizationScope = new ManagementScope(new ManagementPath(@"\\" + Context.ComputerName + @"\root\virtualization"), Options);
                    }
                }
                return m_virtualizationScope;
            }
        }


        protected ManagementObject Win32_ComputerSystem
        {
            get
            {
                if (m_win32_ComputerSystem == null)
                {
                    // Only the first instance is kept. If the query returns nothing the field
                    // stays null, and the query runs again on the next access.
                    ObjectQuery oQuery = new ObjectQuery(@"Select * from Win32_ComputerSystem");
                    ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(CimV2Scope, oQuery);
                    ManagementObjectCollection oReturnCollection = oSearcher.Get();
                    foreach (ManagementObject o in oReturnCollection)
                    {
                        m_win32_ComputerSystem = o;
                        break;
                    }
                }
                return m_win32_ComputerSystem;
            }
        }
        protected ManagementObject Win32_OperatingSystem
        {
            get
            {
                if (m_win32_OperatingSystem == null)
                {
                    ObjectQuery oQuery = new ObjectQuery(@"Select * from Win32_OperatingSystem");
                    ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(CimV2Scope, oQuery);
                    ManagementObjectCollection oReturnCollection = oSearcher.Get();

                    foreach (ManagementObject o in oReturnCollection)
                    {
                        m_win32_OperatingSystem = o;
                        break;
                    }
                }
                return m_win32_OperatingSystem;
            }
        }

        protected List<WMI.ComputerSystem> AllComputerSystems
        {
            get
            {
                if (m_allComputerSystems == null)
                {
                    m_allComputerSystems = new List<WMI.ComputerSystem>();

                    // Msvm_ComputerSystem returns the host's own entry as well as each virtual
                    // machine. VMs removes the host entry by name.
                    SelectQuery vmQuery = new SelectQuery(@"Msvm_ComputerSystem");

                    ManagementObjectSearcher vmSearcher = new ManagementObjectSearcher(VirtualizationScope, vmQuery);
                    ManagementObjectCollection vmReturnCollection = vmSearcher.Get();

                    foreach (ManagementObject vm in vmReturnCollection)
                    {
                        WMI.ComputerSystem system = new WMI.ComputerSystem(vm);

                        // Guest-reported key/value items are read from each machine's KVP exchange
                        // component to collect its IPv4 addresses into system.IPs.
                        foreach (ManagementObject kvpConn in vm.GetRelated("Msvm_KvpExchangeComponent"))
                        {
                            KvpExchangeComponent kvpEx = new KvpExchangeComponent(kvpConn);

                            // Any exception while parsing ends the loop over this component's
                            // items, with no error reported. The system is still added to the list
                            // afterwards.
                            try
                            {
                                if (kvpEx.GuestIntrinsicExchangeItems != null)
                                {
                                    foreach (string s in kvpEx.GuestIntrinsicExchangeItems)
                                    {
                                        if (s.Contains("RDPAddressIPv4"))
                                        {
                                            string before = @"<PROPERTY NAME=""Data"" TYPE=""string""><VALUE>";
                                            string after = @"</VALUE></PROPERTY>";
                                            int startAt = s.IndexOf(before) + before.Length;
                                            int offset = s.IndexOf(after, startAt);
                                            string val = s.Substring(startAt, offset - startAt);
                                            if (!String.IsNullOrEmpty(val))
                                            {
                                                // The RDP and network address items can report the
                                                // same address, so an address already in the list is
                                                // not added again.
                                                if (!system.IPs.Contains(val))
                                                {
                                                    system.IPs.Add(val);
                                                }
                                            }
                                        }
                                        if (s.Contains("NetworkAddressIPv4"))
                                        {

                                            string before = @"<PROPERTY NAME=""Data"" TYPE=""string""><VALUE>";
                                            string after = @"</VALUE></PROPERTY>";
                                            int startAt = s.IndexOf(before) + before.Length;
                                            int offset = s.IndexOf(after, startAt);
                                            string val = s.Substring(startAt, offset - startAt);
                                            if (!String.IsNullOrEmpty(val))
                                            {
                                                if (!system.IPs.Contains(val))
                                                {
                                                    system.IPs.Add(val);
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                        }
                        m_allComputerSystems.Add(system);
                    }
                }
                return m_allComputerSystems;
            }
        }

        /// <summary>
        /// All processor instances are kept, but ProcessorCurrentSpeed and ProcessorDescription
        /// read only the first one.
        /// </summary>
        protected List<ManagementObject> Win32_Processors
        {
            get       
            {
                if (m_win32_Processors == null)
                {
                    m_win32_Processors = new List<ManagementObject>();
                    ObjectQuery oQuery = new ObjectQuery(@"Select * from Win32_Processor");
                    ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(CimV2Scope, oQuery);
                    ManagementObjectCollection oReturnCollection = oSearcher.Get();

                    foreach (ManagementObject o in oReturnCollection)
                    {
                        m_win32_Processors.Add(o);
                    }
                }

                return m_win32_Processors;
            }
        }

        public string OSName
        {
            get
            {
                // This caption is what is2012 searches for 2012. It throws if
                // Win32_OperatingSystem could not be loaded.
                return Win32_OperatingSystem["Caption"].ToString();
            }
        }
        
        public List<ShadowProvider> ShadowProviders
        {
            get 
            {
                // Each provider is wrapped with this host as its owner. An empty result is cached
                // as an empty list until refresh.
                if (m_shadowProviders == null)
                {
                    m_shadowProviders = new List<ShadowProvider>();
                    SelectQuery query = new SelectQuery(@"Win32_ShadowProvider");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(CimV2Scope, query);
                    ManagementObjectCollection retCol = searcher.Get();
                    foreach (ManagementObject mo in retCol)
                    {
                        m_shadowProviders.Add(new ShadowProvider(this, mo));
                    }
                }
                return m_shadowProviders;
            }
        }

        public List<ShadowCopy> ShadowCopies
        {
            get 
            {
                if (m_shadowCopies == null)
                {
                    m_shadowCopies = new List<ShadowCopy>();
                    SelectQuery query = new SelectQuery(@"Win32_ShadowCopy");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(CimV2Scope, query);
                    ManagementObjectCollection retCol = searcher.Get();
                    foreach (ManagementObject mo in retCol)
                    {
                        m_shadowCopies.Add(new ShadowCopy(this, mo));
                    }
                }
                return m_shadowCopies; 
            }
        }

        public HostShare AdminShare
        {
            get
            {
                if (m_adminShare == null)
                {
                    // Only the first matching share is kept. If no ADMIN$ share exists this stays
                    // null, and the two TalriRen path properties below then throw.
                    ObjectQuery oQuery = new ObjectQuery("select * from Win32_Share where Name='ADMIN$'");
                    ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(CimV2Scope, oQuery);
                    ManagementObjectCollection oReturnCollection = oSearcher.Get();

                    foreach (ManagementObject o in oReturnCollection)
                    {
                        m_adminShare = new HostShare(this, o);
                        break;
                    }
                }
                return m_adminShare;
            }
        }
        public string AdminSharePath
        {
            // Built from Name alone, without any WMI query.
            get { return @"\\" + Name + @"\ADMIN$"; }
        }
        public string TalriRenRemoteAdminShare
        {
            // For a host named hv01 whose admin share is named ADMIN$, this gives
            // \\hv01\ADMIN$\qsi\.
            get { return @"\\" + Name + @"\" + AdminShare.Name + @"\qsi\"; }
        }

        public string TalriRenLocalAdminDirectoryPath
        {
            // The share's local path on the host with \qsi\ appended. A share path of C:\Windows,
            // for example, gives C:\Windows\qsi\.
            get { return AdminShare.Path + @"\qsi\"; }
        }

        public ManagementServices ManagementServices
        {
            get
            {
                if (m_managementServices == null)
                {
                    m_managementServices = new ManagementServices(this);
                }
                return m_managementServices;
            }
        }

        public List<Volume> Volumes
        {
            get
            {
                // An empty result is not cached, so a host that reports no volumes is queried
                // again on every access.
                if (m_volumes == null || m_volumes.Count == 0)
                {
                    m_volumes = getVolumes();
                   
                }
                return m_volumes;
            }
        }
        private List<Volume> getVolumes()
        {
            List<Volume> volumes = new List<Volume>();
            ObjectQuery oQuery = new ObjectQuery(@"Select * from Win32_Volume");
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(CimV2Scope, oQuery);
            ManagementObjectCollection oReturnCollection = oSearcher.Get();

            foreach (ManagementObject o in oReturnCollection)
            {
                volumes.Add(new Volume(this, o));
            }
            return volumes;
        }

        public List<VirtualMachine> VMsRaw
        {
            get
            {
                // Both caches are cleared, so VMs rebuilds from a fresh Msvm_ComputerSystem and
                // KVP query rather than returning cached objects.
                m_vms = null;
                m_allComputerSystems = null;
                return VMs;
            }
        }
        //cache for performance
        public List<VirtualMachine> VMs
        {
            get
            {
                //only recreate the VMs if they don't exist
                if (m_vms == null)
                {
                    List<WMI.ComputerSystem> smallList = new List<WMI.ComputerSystem>();

                    int count = AllComputerSystems.Count;
                    for (int i = 0; i < count; i++) //skip the host entry
                    {
                        // ComputerSystem is the host's own entry, picked by the constructor. Every
                        // entry whose name differs from it becomes a VirtualMachine.
                        if (AllComputerSystems[i].Name != ComputerSystem.Name)
                        {
                            smallList.Add(AllComputerSystems[i]);
                        }
                    }

                    List<VirtualMachine> vms = new List<VirtualMachine>();
                    foreach (WMI.ComputerSystem compSysVM in smallList)
                    {
                        VirtualMachine vm = new VirtualMachine(compSysVM, this);
                        vms.Add(vm);
                    }
                    m_vms = vms;
                }
                return m_vms;
            }
        }

        public List<Network> Networks
        {
            get
            {
                if (m_networks == null)
                {
                    // Nothing in this class adds networks, so this is an empty list until callers
                    // fill it.
                    m_networks = new List<Network>();
                }
                return m_networks;
            }
        }
        public int NumberOfProcessors
        {
            get
            {
                return Convert.ToInt32(Win32_ComputerSystem["NumberOfProcessors"]);
            }
        }

        public int NumberOfLogicalProcessors
        {
            get
            {
                return Convert.ToInt32(Win32_ComputerSystem["NumberOfLogicalProcessors"]);
            }
        }
        public int ProcessorCurrentSpeed
        {
            get
            {
                // With no processor instances, Int32.MinValue is returned as a marker rather than
                // throwing.
                if (Win32_Processors.Count > 0)
                {
                    return Convert.ToInt32(Win32_Processors[0]["CurrentClockSpeed"]);
                }
                else
                {
                    return Int32.MinValue;
                }
            }
        }
        public int OSMajorVersion
        {
            get
            {
                // Takes the first dot-separated field of the Version string. A version of 6.2.9200
                // gives 6 here and 2 for OSMinorVersion.
                return Convert.ToInt32(OSVersion.Split('.')[0]);
            }
        }

        public int OSMinorVersion
        {
            get
            {
                return Convert.ToInt32(OSVersion.Split('.')[1]);
            }
        }

        public string OSVersion
        {
            get
            {
                return Win32_OperatingSystem["Version"].ToString();
            }
        }
        public string ProcessorDescription
        {
            get
            {
                if (Win32_Processors.Count > 0)
                {
                    return Win32_Processors[0]["Description"].ToString();
                }
                else
                {
                    return String.Empty;
                }
            }
        }
        public long TotalPhysicalMemory
        {
            get
            {
                return Convert.ToInt64(Win32_ComputerSystem["TotalPhysicalMemory"]);
            }
        }
        public long FreePhysicalMemory
        {
            get
            {
                return Convert.ToInt64(Win32_OperatingSystem["FreePhysicalMemory"]);
            }
        }
        public long UsedPhysicalMemory
        {
            get
            {
                // TotalPhysicalMemory is in bytes while FreePhysicalMemory is in kilobytes, so the
                // free value is multiplied by 1024. For example, 8589934592 bytes minus 2097152 KB
                // * 1024 gives 6442450944 used bytes.
                return (TotalPhysicalMemory - FreePhysicalMemory * 1024);
            }
        }
        public long TotalVirtualMemory
        {
            get
            {
                return Convert.ToInt64(Win32_ComputerSystem["TotalVirtualMemory"]);
            }
        }
        public long FreeVirtualMemory
        {
            get
            {
                return Convert.ToInt64(Win32_OperatingSystem["FreeVirtualMemory"]);
            }
        }
        public long UsedVirtualMemory
        {
            get
            {
                return (TotalVirtualMemory - FreeVirtualMemory);
            }
        }
        /// <summary>
        /// Holds null until the first is2012 call, then "true" or "false". refresh does not reset
        /// it.
        /// </summary>
        private string m_is2012 = null;
        public bool supportsVHDX()
        {
            return is2012();
        }
        internal bool is2012()
        {
            // A failed OS query is thrown, not taken as an older host, so the connection check
            // tries again rather than keeping the older virtualization namespace.
            if (string.IsNullOrEmpty(m_is2012))
            {
                // Host is this object, set in the constructor. Any caption without 2012 counts as
                // an older host, and the answer is cached for the lifetime of the object.
                if (this.Host.OSName.Contains("2012"))
                {
                    m_is2012 = "true";
                }
                else
                {
                    m_is2012 = "false";
                }
            }
            if (m_is2012 == "true")
            {
                return true;
            }
            return false;
        }

        public VHDInfo createVHD(string path, UInt64 size)
        {
            // Every doubled backslash, including a leading one, collapses to a single backslash.
            // For example, D:\vms\\a.vhd becomes D:\vms\a.vhd.
            path = path.Replace(@"\\", @"\");
            ManagementPath mg;
            uint ret = 0;
           

            // 2012 hosts use CreateVirtualHardDisk, and older hosts create a dynamically expanding
            // disk.
            if (is2012())
            {
                ret = ManagementServices.ImageManagementService.CreateVirtualHardDisk(size, path, out mg);
            }
            else
            {
                ret = ManagementServices.ImageManagementService.CreateDynamicVirtualHardDisk(size, path, out mg);
            }

            Job j = new Job(this.Host);
            // Only the job outcome decides success. If the job fails, the method throws instead of
            // returning a VHDInfo.
            if (!j.WaitOnJob(mg))
            {
                throw new Exception("Could not create vhd " + path + " on host.");
            }
            VHDInfo info = new VHDInfo(this.Host, path);
            return info;

        }
        public VHDInfo createAVHD(string parent, string newpath)
        {
            newpath = newpath.Replace(@"\\", @"\");
            ManagementPath mg;
            uint ret = 0;
            if (is2012())
            {
                bool enableCacheByAh = false;
                // The flag passed to the R2 method is true only when the parent path ends in X, in
                // any case. For example, parent.vhdx gives true and parent.vhd gives false.
                if (parent.ToUpper().EndsWith("X"))
                {
                    enableCacheByAh = true;
                }
                ret = ManagementServices.ImageManagementService.CreateDifferencingVirtualHardDiskR2(parent, newpath, enableCacheByAh, out mg);
            }
            else
            {
                ret = ManagementServices.ImageManagementService.CreateDifferencingVirtualHardDisk(parent, newpath, out mg);
            }

            Job j = new Job(this.Host);

            // The return code must be Completed or Started before the job is awaited. Any other
            // code is thrown with its value in the message.
            if (!(ret == ReturnCode.Completed || ret == ReturnCode.Started))
            {
                throw new Exception("Could not create avhd " + newpath + ". Error:" + ret);
            }

            if (!j.WaitOnJob(mg))
            {
                throw new Exception("Could not create avhd " + newpath + " on host.");
            }
            VHDInfo info = new VHDInfo(this.Host, newpath);
            return info;
        }
        public LocalMount mountVHD(VHDInfo vhd, int retries)
        {
            string path = vhd.Path;

            //200 =Scsi Attach (gotta get this before the vhd is mounted)
            List<string> win32Scsi = new List<string>();
            // On older hosts, the disk drive IDs present before the mount are recorded. The new
            // drive is then found afterwards as the one not in this list.
            if (is2012() == false)
            {
                ObjectQuery oQuery0 = new ObjectQuery("Select * from win32_diskdrive");
                ManagementObjectSearcher oSearcher0 = new ManagementObjectSearcher(CimV2Scope, oQuery0);
                foreach (ManagementObject o in oSearcher0.Get())
                {
                    win32Scsi.Add(o["DeviceID"].ToString());
                }
            } 

            ManagementPath outjob = new ManagementPath();
         
            uint ret = 0;
            if (is2012())
            {                
                ret = ManagementServices.ImageManagementService.AttachVirtualHardDisk(path, out outjob);
            }
            else
            {
                ret = ManagementServices.ImageManagementService.Mount(path, out outjob);
            }

            Job j = new Job(this.Host);
            if (!j.WaitOnJob(outjob))
            {
                // A failed job is retried only while retries is above zero, and only when the
                // failure reports the resource or file as in use, or contains 0x800700AA. Each
                // retry waits five seconds and decrements retries, so retries = 2 allows up to
                // three attempts. Any other failure throws with the job's error message.
                if ((j.ErrorCode == ReturnCode.SystemInUse
                    || j.ErrorMessage.Contains("The process cannot access the file because it is being used by another process")
                    || j.ErrorMessage.Contains("The requested resource is in use")
                    || (j.ErrorMessage.Contains("0x800700AA") && retries > 0)) && retries > 0)
                {
                    System.Threading.Thread.Sleep(5000);
                    return mountVHD(vhd, retries - 1);
                }
                throw new Exception("Could not mount vhd on host: " + j.ErrorMessage);
            }

            // The job path is split on =, and the second piece, the key value as it appears in the
            // path, is inserted verbatim as the instanceID in the storage job query.
            string[] handleValue = outjob.Path.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
            string hValue = handleValue[1];

            ManagementObjectSearcher storageSearch = new ManagementObjectSearcher(VirtualizationScope, new ObjectQuery("select * from msvm_storageJob where instanceID= " + hValue + ""));
            ManagementObject storageObj = null;
            foreach (ManagementObject storageJob in storageSearch.Get())
            {
                storageObj = storageJob;
                break;
            }
            MountedStorageImage msi = null;
            StorageJob sj = new StorageJob(storageObj);
            // Only the first mounted storage image related to the storage job is used. On 2012
            // hosts its SCSI target, LUN and port locate the disk.
            foreach (ManagementObject msiObj in storageObj.GetRelated("Msvm_MountedStorageImage"))
            {

                msi = new MountedStorageImage(msiObj);
                break;
            }
            ManagementObject win32Result = null;

            if (is2012() == false)
            {
                //find the new scsi drive
                ObjectQuery query1 = new ObjectQuery("Select * from win32_diskdrive");
                ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(CimV2Scope, query1);
                foreach (ManagementObject mo in searcher1.Get())
                {
                    if (!win32Scsi.Contains(mo["DeviceID"].ToString()))
                    {
                        win32Result = mo;
                        break;
                    }
                }
            }
            else
            {
                // On 2012 hosts the disk is found directly by the virtual disk model and the
                // image's SCSI address, not by comparing before and after lists.
                ObjectQuery query1 = new ObjectQuery(@"Select * from win32_diskdrive where Model='Msft Virtual Disk SCSI Disk Device' and ScsiTargetID=" + msi.TargetId + " and ScsiLogicalUnit=" + msi.Lun + " and scsiPort=" + msi.PortNumber + "");
                ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(CimV2Scope, query1);
                foreach (ManagementObject mo in searcher1.Get())
                {
                    win32Result = mo;
                    break;
                }
            }
            if (win32Result == null)
            {
                throw new Exception("Unable to detect newly mounted VHD " + msi.Path);
            }

            // The result carries the Win32 device ID, the mounted image and the matching
            // Win32_DiskDrive object.
            LocalMount lm = new LocalMount();
            lm.SystemDeviceName = win32Result["DeviceID"].ToString();
            lm.Image = msi;
            lm.Win32_diskdrive = win32Result;
            
            return lm;
        }

        public VirtualMachine findVMByName(string name)
        {
            // Searches the cached VMs list and returns the first machine whose name matches
            // exactly. It throws rather than returning null when none matches.
            foreach (VirtualMachine vm in VMs)
            {
                if (vm.Name == name)
                {
                    return vm;
                }
            }
            throw new Exception("VM not found (" + name + ") on host " + Name);
        }
        public VirtualMachine findVMByID(string id)
        {
            // Same linear search over the cached VMs list, matching on ID.
            foreach (VirtualMachine vm in VMs)
            {
                if (vm.ID == id)
                {
                    return vm;
                }
            }
            throw new Exception("VM not found (" + id + ") on host " + Name);
        }

        public override string Name
        {
            get
            {
                return m_name;
            }
            set 
            {
                m_name = value; 
            }
        }

        public string DomainName
        {
            get { return Win32_ComputerSystem["Domain"].ToString(); }
        }

        /// <summary>
        /// Clears every cached query result and the management services. The scopes, connection
        /// options, cached 2012 flag and Computer object are kept.
        /// </summary>
        public override void refresh()
        {
            m_shadowProviders = null;
            m_shadowCopies = null;
            m_vms = null;
            m_networks = null;

            //inner dependencies
            m_allComputerSystems = null;
            m_win32_Processors = null;
            m_win32_ComputerSystem = null;
            m_win32_OperatingSystem = null;

            m_volumes = null;

            m_managementServices = null;

            m_adminShare = null;
            base.refresh();
        }

        private string m_name = "Default Name";
        /// <summary>
        /// Context must be assigned first, because it sets the name and supplies the target and
        /// credentials for every scope. Host must point to this before is2012 runs.
        /// </summary>
        public Host(ConnectionContext context)
        {
            Context = context;

            this.Host = this;

            // Allows one retry: a first failure sleeps one second and decrements the counter to
            // zero, and a second failure is rethrown. Each attempt runs checkConnectivity, which
            // itself makes up to three tries.
            int count = 1;
            while (true)
            {
                try
                {
                    checkConnectivity(true);

                    // A host that connects but returns no Msvm_ComputerSystem entries is treated
                    // as unreachable and goes through the same retry.
                    if (AllComputerSystems.Count == 0)
                    {
                        throw new Exception("Unable to connect/access Host " + context.ComputerName);
                    }
                    break;
                }
                catch (Exception e)
                {
                    if (count == 0)
                    {
                        // A final error whose message contains 0x800706BA is rethrown as an RPC
                        // Unavailable message naming the host. Other errors are rethrown as they
                        // are.
                        if (e.Message.Contains("0x800706BA"))
                        {
                            throw new Exception("Could not reach host: " + context.ComputerName + " (RPC Unavailable)");
                        }
                        throw e;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000);
                        count--;
                    }
                }
            }
            // Picks the entry whose name equals the Win32 computer name as the host's own
            // ComputerSystem. List.Find leaves it null if none matches.
            m_computerSystem = AllComputerSystems.Find(c => c.Name == Win32_ComputerSystem["Name"].ToString());
        }

        /// <summary>
        /// With force set, both scopes are rebuilt before connecting. cimv2 connects first because
        /// building the virtualization scope reads the OS through it.
        /// </summary>
        private void checkConnectivity(bool force)
        {
            int count = 3;
            while (true)
            {
                try
                {
                    if(force==true)
                    {
                        m_cimV2Scope=null;
                        m_virtualizationScope=null;
                    }
                    CimV2Scope.Connect();
                    VirtualizationScope.Connect();

                    //makes a connection
                    break;
                }
                catch (Exception e)
                {
                    // A missing namespace is not retried. It is reported at once as a host without
                    // Hyper-V, while other errors get three tries one second apart.
                    if (e.Message.Contains("Invalid namespace"))
                    {
                        throw new Exception("System does not appear to be a Hyper-V server");
                    }
                    count--;
                    if (count == 0)
                    {
                        throw e;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Returns false as soon as any virtual machine reports false, and true when every machine
        /// reports true or the host has no VMs.
        /// </summary>
        public bool canUseHyperVVSSWriter()
        {
            foreach (VirtualMachine vm in VMs)
            {
                if (!vm.canUseHyperVVSSWriter())
                {
                    return false;
                }
            }
            return true;
        }
    }
}
