/*
 * Runs Hyper-V backup, restore and replication jobs for one job and VM. Init must run first: it
 * copies the job, VM record, settings and restore options into fields, builds the data store list,
 * and resolves the Hyper-V host and any failover cluster. Backups take one of two paths. A
 * Q-Hybrid backup connects into the running guest and backs up its volumes. An enhanced backup
 * snapshots the VM on the host and backs up the snapshot's VHD files; a Q-Hybrid job falls back to
 * it when the guest cannot be reached. Restore writes each stored disk into a VHD and then creates
 * or updates the VM, while replication streams disks into a replica VM through an NBD server
 * started on the target. Backup-type paths finish with updateJobInfo, which writes the job options
 * and VM record back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NimbusCommon;
using NimbusCommon.Physical;
using Physical = NimbusCommon.Physical;

using TalriRen.HyperV;
using TalriRen.HyperV.Local;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV
{
    /// <summary>
    /// One instance carries the state of a single job. Every interface method reads fields filled
    /// by Init, so calling one before Init finds nulls and zeros.
    /// </summary>
    public class HyperVTool : VisorInterface
    {
        /*
         * HOST DATA MEMBERS
         */
	    private NimbusCommon.HostServer m_repSourceHost = null;
	    /// <summary>
	    /// The host server handed in by Init. findVMAndHost looks for the VM here before it scans
	    /// every other known host.
	    /// </summary>
	    private NimbusCommon.HostServer m_hostServer;
	    /// <summary>
	    /// Passed to HostFinder.getAllKnownHosts for the host scan, and used by updateJobInfo to
	    /// convert timestamps and save the job and VM records.
	    /// </summary>
	    private NimbusCommon.NativeImpl m_nativeImpl;

	    private NimbusCommon.Job m_job;
	    private NimbusCommon.FeatureManager m_fManager;
	    /// <summary>
	    /// The job's VM record. Its Uuid, VmId, Name, AccessIP, AuthProfile and MetaInfo drive
	    /// every job path, and updateJobInfo writes it back.
	    /// </summary>
	    private NimbusCommon.JobVmDetail m_JVD;
	    /// <summary>
	    /// Holds the target host, storage path, overwrite, force, boot and replication settings
	    /// read by restore and replication.
	    /// </summary>
	    private NimbusCommon.RestoreOptions m_restoreOptions;
	    private Dictionary<String, String> m_settings;

	    private int m_jobID;
	    private int m_vmID;
	    private int m_hostID;

	    /// <summary>
	    /// Becomes true only when ClusterFinder returns a cluster during Init. getClusterIDForHost
	    /// and isVMinCSV branch on it.
	    /// </summary>
	    private bool m_isClusterEnabled = false;
	    private Computer.Cluster m_cluster;
	    private Computer.Host m_host;
        private String dsUser;
        /// <summary>
        /// One entry per numbered group of data store keys, built by setupDatastoreSettings. Entry
        /// 0 is the default copied into the fields below. An enhanced restore indexes this list
        /// directly by a VM's SiteId.
        /// </summary>
        private List<NimbusCommon.DsSettings> dsSettings = new List<NimbusCommon.DsSettings>();
        /// <summary>
        /// These fields and dsUser/dsPass/dsUNCPath hold data store 0. Backups and replication
        /// always use them; a restore uses them only when no SiteId matches the VM.
        /// </summary>
        private bool useComp;
        private bool useEnc;
        private String encPass;
        private String dsPass;
        private String dsUNCPath;

        /*
         * PROPERTIES
         */
        public NimbusCommon.HostServer RepSourceHost
        {
            get { return m_repSourceHost; }
            set { m_repSourceHost = value; }
        }

        /// <summary>
        /// Public so callers can replace the default data store credentials and path after Init.
        /// The ADSInfo objects and the repCache paths read the backing fields at the moment they
        /// are built.
        /// </summary>
        public String DsUser
        {
            get { return this.dsUser; }
            set { this.dsUser = value; }
        }

        public String DsPass
        {
            get { return this.dsPass; }
            set { this.dsPass = value; }
        }

        public String DsUNCPath
        {
            get { return this.dsUNCPath; }
            set { this.dsUNCPath = value; }
        }
        /// <summary>
        /// Resolved in Init from HostServer. Enhanced restore and Q-Hybrid replication write to
        /// this host, and its Context credentials are used to reach it as a Physical.Computer.
        /// </summary>
        public Computer.Host Host
        {
	        get { return m_host; }
	        set { m_host = value; }
        }
	
        protected Computer.Cluster Cluster
        {
            get { return m_cluster; }
            set { m_cluster = value; }
        }

        protected int HostID
        {
            get { return m_hostID; }
            set { m_hostID = value; }
        }

        protected int VMID
        {
            get { return m_vmID; }
            set { m_vmID = value; }
        }

        protected int JobID
        {
            get { return m_jobID; }
	        set { m_jobID = value; }
        }

        protected bool IsClusterEnabled
        {
            get { return m_isClusterEnabled; }
	        set { m_isClusterEnabled = value; }
        }

        protected Dictionary<String, String> Settings
        {
	        get { return m_settings; }
	        set { m_settings = value; }
        }

        protected NimbusCommon.RestoreOptions RestoreOptions
        {
	        get { return m_restoreOptions; }
	        set { m_restoreOptions = value; }
        }

        protected NimbusCommon.JobVmDetail JVD
        {
	        get { return m_JVD; }
	        set { m_JVD = value; }
        }

        protected NimbusCommon.FeatureManager FManager
        {
	        get { return m_fManager; }
	        set { m_fManager = value; }
        }

        protected NimbusCommon.HostServer HostServer
        {
            get { return m_hostServer; }
            set { m_hostServer = value; }
        }

        protected NimbusCommon.Job Job
        {
            get { return m_job; }
            set { m_job = value; }
        }

        protected NimbusCommon.NativeImpl NativeImpl
        {
            get { return m_nativeImpl; }
            set { m_nativeImpl = value; }
        }

        /// <summary>
        /// Set only when the QHBThrottle setting is exactly the lowercase string "true". It is
        /// passed unchanged to executeBackup for Q-Hybrid backups.
        /// </summary>
        private bool m_forceQHBThrottle = false;
        /// <summary>
        /// Worker thread count for enhanced backup munging, default 6. Init can override it from
        /// mungerThreadCount and resets any value outside 1..24 to 10. performMunge also derives
        /// its queue depth from it.
        /// </summary>
        private int m_numMungerThreads = 6;

        public HyperVTool()
        {
        }

        public String getAccessIP(HostServer h, String guid)
        {
            VM_Host vh = findVMAndHost(guid, h);
            if (vh.vm.CurrentState != VirtualComputer.State.Enabled)
            {
                throw new Exception("Q-Hybrid unavailable, VM is not online.");
            }
            HyperVWrapper hvw = new HyperVWrapper(vh.host);
            VMInfo vi = hvw.convertVirtualMachineToVMInfo(vh.vm, true);
            // Stays empty when no IPv4 address is reported, so callers receive "" rather than an
            // exception.
            String ip = "";

            // loops through addresses to get an IPv4, hypervisor currently doesn't handle IPv6 addresses
            foreach (String i in vi.Ips)
            {
                System.Net.IPAddress try_ip;
                if (System.Net.IPAddress.TryParse(i, out try_ip))
                {
                    // checking to see if the IP address is in the IPv4 format
                    if (try_ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        ip = i;
                        break;
                    }
                }
            }
            return ip;
        }

        /// <summary>
        /// Shorthand that starts the search on the HostServer assigned in Init.
        /// </summary>
        private VM_Host findVMAndHost(String vmID)
        {
            return findVMAndHost(vmID, this.HostServer);
        }

        /// <summary>
        /// Tries the given host first. Any exception there is logged as a warning and the search
        /// moves on to every host HostFinder knows, in list order, skipping the one already tried
        /// by name. It returns the first host whose findVMByID does not throw, together with that
        /// VM.
        /// </summary>
        private VM_Host findVMAndHost(String guid, HostServer theHost)
        {
            VM_Host result = new VM_Host();
            VirtualMachine vm = null;
            // Sits outside the try, so a failure to resolve the starting host propagates rather
            // than starting the wider search.
            Host h = HostFinder.getHostForHostServer(theHost);

            try
            {
                vm = h.findVMByID(guid);
                result.vm = vm;
                result.host = h;
                return result;
            }
            catch
            {
                Interop.saveJobEntryBad((long)JobID, 2, "VM was not found on the expected host.  Searching for VM.");
            }

            if (vm == null)
            {
                List<Computer.Host> allHosts = HostFinder.getAllKnownHosts(m_nativeImpl);

                // A failure on one host is logged at debug level and the scan continues with the
                // next host.
                foreach (Computer.Host h2 in allHosts)
                {
                    if (h2.Name == h.Name)
                        continue;
                    try
                    {
                        vm = h2.findVMByID(guid);
                        result.host = h2;
                        result.vm = vm;
                        Interop.saveJobEntryBad((long)JobID, 2, "Found VM on host: " + h2.Name);
                        return result;
                    }
                    catch (Exception e)
                    {
                        Interop.saveJobEntryBadDebug((long)JobID, "Exception in findVMByID: " + e.Message);
                        continue;
                    }
                }
            }

            if (vm == null)
            {
                // Reached only when every host threw, so the GUID is named in the job error.
                throw new Exception("Unable to find VM with GUID: " + guid);
            }

            return result;
            

        }

        /// <summary>
        /// Returns the VM's own list of VHDs. Callers check for an empty list before snapshotting.
        /// </summary>
        private List<VHD> jobVHDs(VirtualMachine vm)
        {
            return vm.VHDs;
        }

        /// <summary>
        /// With cluster mode on, groups the host under its failover cluster's ID; otherwise the
        /// host's own ID is used.
        /// </summary>
        private string getClusterIDForHost(Host host)
        {
            if (this.IsClusterEnabled)
            {
                return ClusterFinder.getClusterForHost(host).FailoverCluster.ID;
            }
            else
            {
                return host.ID;
            }
        }

        /// <summary>
        /// Registers the username and password for the named share through AddShareCredentials
        /// before the share is reached.
        /// </summary>
        private void addCredentials(String username, String password, String shareName)
        {
            AddShareCredentials shareAdder = new AddShareCredentials(username, password, shareName);
            shareAdder.add();
        }

        /// <summary>
        /// The guest must be running and reachable. Either a fixed AccessIP is used, or each
        /// address the hypervisor reports is tried in turn. The guest's own metadata gets Hyper-V
        /// Gen2 platform keys added, its selected volumes are backed up to data store 0, and the
        /// job and VM records are written back. When the guest is unreachable and the job is
        /// ENHANCED_QHB, the work moves to doEnhancedBackup(true).
        /// </summary>
        private void performQHybridBackup()
        {
            VM_Host vmHost = findVMAndHost(JVD.Uuid);
            Computer.VirtualMachine vm = vmHost.vm;
            BackupOptions bo = new BackupOptions();
		    // get the options from the job
            if (this.Job.JobOptions != "")
            {
                // An empty string keeps BackupOptions defaults. A deserialization failure is only
                // logged, so the backup then covers every volume because bo.VMs holds no entry for
                // this VM.
                try
                {
                    bo.deserialize(this.Job.JobOptions);
                }
                catch (Exception e)
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "Exception deserializing job options: " + e.Message);
                }
            }
		
            if (vm.CurrentState != Computer.VirtualComputer.State.Enabled)
		    {
                // skipQHB is true, so doEnhancedBackup does not route the job straight back to
                // this method.
                if (bo.SnapshotType == SnapshotType.ENHANCED_QHB)
                {
                    Interop.saveJobEntryBad((long)JobID, 0, "Q-Hybrid Backup unavailable, attempting Enhanced backup.");
                    doEnhancedBackup(true);
                    return;
                }
			    throw new Exception("Backup unavailable, VM is not online.");
		    }

		    Physical.Computer computer = new Physical.Computer();
		    HyperVVMMetaInfo meta = new HyperVVMMetaInfo(vm);

            // A configured AccessIP is used alone. Any connection, inventory or OS check failure
            // here throws directly with no Enhanced fallback, unlike the discovered-address path
            // below.
            if (!String.IsNullOrEmpty(JVD.AccessIP))
            {
                computer.ComputerName = JVD.AccessIP;
                AuthProfile ap = DBManager.Instance.getAuth(JVD.AuthProfile);
                computer.Username = ap.Username;
                computer.Password = ap.Password;
                computer.Domain = ap.Context;
                computer.testConnections();
                computer.populateInfo();
                computer.isOSSupported();
            }
            else
            {
                HyperVWrapper hvw = new HyperVWrapper(vmHost.host);
                VMInfo vi = hvw.convertVirtualMachineToVMInfo(vmHost.vm, false);

                // NOTE: this means the hypervisor is unable to detect the VMs IP
                // NOTE: fail early, since this won't work without the guest tools
                if (vi.Ips.Count == 0 || vi.Ips.Contains("N/A"))
                {
                    throw new Exception("Unable to detect IP for VM.  Please install Enlightenment tools or assign an Access IP in the Alike UI.");
                }

                // NOTE: list contains both IPv4 and IPv6 Hyper-V unable to get IPv6 yet
                //       This will need to be addressed when it is available
                String lastError = "";
                bool atLeastOneSuccess = false;
                // A fresh Computer is built for each address so state from a failed attempt is not
                // carried over. The first address that passes all three checks wins; lastError
                // keeps only the most recent failure's message for the fallback log or the thrown
                // error.
                foreach (String ip in vi.Ips)
                {
                    try
                    {
                        computer = new Physical.Computer();
                        computer.ComputerName = ip;
                        AuthProfile ap = DBManager.Instance.getAuth(JVD.AuthProfile);
                        computer.Username = ap.Username;
                        computer.Password = ap.Password;
                        computer.Domain = ap.Context;
                        computer.testConnections();
                        computer.populateInfo();
                        computer.isOSSupported();
                        atLeastOneSuccess = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        lastError = e.Message;
                        continue;
                    }
                }

                // Every address failed. An ENHANCED_QHB job falls back to a snapshot backup; any
                // other job rethrows the last connection error.
                if (!atLeastOneSuccess)
                {
                    if (bo.SnapshotType == SnapshotType.ENHANCED_QHB)
                    {
                        Interop.saveJobEntryBad((long)JobID, 0, "Q-Hybrid Backup unavailable (" + lastError + "), attempting Enhanced backup.");
                        doEnhancedBackup(true);
                        return;
                    }
                    {
                        throw new Exception(lastError);
                    }
                }
            }

            // Logs the address that actually succeeded, which may differ from the first address
            // reported.
            Interop.saveJobEntryBad((long)JobID, 0, "Q-Hybrid Backup of " + JVD.Name + " (" + computer.ComputerName + ")");

            // Set before getMetaInfo so the guest-side work is tied to this VM's ID.
            computer.VMID = this.VMID;
            // get the VM's metadata
            VMMetaInfo info = computer.getMetaInfo();
            // Gen2 flags go into the Platform dictionary under keys that performEnhancedRestore
            // and createNewVM read back: the SubType key, SecureBoot as the string "true" or
            // "false", and EFIBootFile.
            if (vm.isGen2())
            {
                info.Platform.Add("Microsoft:Hyper-V:SubType:2", "true");
                Interop.saveJobEntryBadDebug((long)JobID, "ADDING GEN2 MetaInfo");
                if (vm.hasSecureBoot())
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "Enabling SecureBoot");
                    info.Platform.Add("SecureBoot", "true");
                }
                else
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "Disabling SecureBoot");
                    info.Platform.Add("SecureBoot", "false");
                }
                // only saving an EFI setting IF the bootloader is non standard to this os version
                String bootString = vm.getEFIBootString();
                // getEFIBootString returns text only for a non-standard bootloader, so a standard
                // Gen2 VM stores no EFIBootFile key and the restore leaves its boot settings
                // alone.
                if (!String.IsNullOrEmpty(bootString))
                {
                    Interop.saveJobEntryBad((long)JobID, 2, "Warning: Detected custom EFI bootloader for this VM.  Hyper-v limitations may require manual steps to boot this restored VM.");
                    info.Platform.Add("EFIBootFile", bootString);
                }
            }
            info.Name = JVD.Name;

            // setup the credentials needed to talk to the ADS
            Physical.ADSInfo adsInfo = new Physical.ADSInfo(this.dsUser, this.dsPass, this.dsUNCPath);

		    // backup my machina
            Physical.AgentBackupManager abm = new Physical.AgentBackupManager(adsInfo, this.JobID);

            // Map the drives we want to backup
            List<String> disksToMunge = mapDrivesToVolumes(computer, bo, vm);

            // The finally writes the job options and VM record even when executeBackup throws.
            // MetaInfo is updated only after a successful backup, so a failed run keeps the
            // previous metadata.
            try
            {
                BackupResults result = abm.executeBackup(computer, disksToMunge, info, this.m_forceQHBThrottle);

                // serialize the VM's info back up to VMMetaInfo
                computer.MetaInfo = SerializerHelper.Serialize<VMMetaInfo>(info);

                JVD.MetaInfo = computer.MetaInfo;
            }
            finally
            {
                updateJobInfo(bo, info);                
            }


        }

        // account for the vms with 2+ vhds per region
        private List<String> mapDrivesToVolumes(Physical.Computer computer, BackupOptions bo, Computer.VirtualMachine vm)
        {
            // The volume IDs come from the bo.VMs entry whose VMID matches this VM; if several
            // match, the last one wins. Without IDs every non-utility volume in the guest is
            // taken. Otherwise each VHD whose ID is listed contributes its position in vm.VHDs,
            // and only guest volumes on disks with that index are kept. Example: VHDs [A, B, C]
            // with only C's ID listed gives diskIDs [2], so only volumes of guest disk 2 are
            // returned. This relies on guest disk numbering following the VHD order.
            List<String> result = new List<String>();
            List<String> volumeIDs = new List<String>();
            List<Int32> diskIDs = new List<Int32>();

            bool backupWholeVM = false;

            // get the volumes for this VM
            foreach (BackupVMInfo bvi in bo.VMs)
            {
                if (bvi.VMID == this.VMID)
                {
                    volumeIDs = bvi.volumes;
                }
            }

            // if volumes are defined, get the disk indexes based on the IDs
            if (volumeIDs.Count == 0)
            {
                backupWholeVM = true;
            }
            else
            {
                List<VHD> disks = vm.VHDs;
                int i = 0;
                foreach (VHD aDisk in disks)
                {
                    if (volumeIDs.Contains(aDisk.ID))
                    {
                        // we need to indicate which index of VHDs to backup
                        diskIDs.Add(i);
                    }
                    i++;
                }
            }

            String volumeDebug = "";
            // map volumes to drive letters
            foreach (Physical.Disk aDisk in computer.Disks)
            {
                foreach (Physical.Volume aVol in aDisk.volumes)
                {
                    // Utility partitions carry no drive letter worth backing up and are never
                    // returned, even in whole-VM mode.
                    if (aVol.utilityPartition)
                    {
                        continue;
                    }

                    // if we need to do the entire vm (no defined volumes, get all disks)
                    if (backupWholeVM)
                    {
                        if (!result.Contains(aVol.driveLetter))
                        {
                            volumeDebug += aVol.driveLetter + "\\,";
                            // Entries get a trailing backslash, e.g. "D" becomes "D\\"-style root
                            // paths such as "C:\\" when driveLetter is "C:".
                            result.Add(aVol.driveLetter + "\\");
                        }
                        continue;
                    }

                    // if we need the volume of the disk (diskIndex = diskID)
                    if (diskIDs.Contains(aDisk.index))
                    {
                        // make sure we don't share volumes amongst the disks
                        if (!result.Contains(aVol.driveLetter))
                        {
                            volumeDebug += aVol.driveLetter + "\\,";
                            result.Add(aVol.driveLetter + "\\");
                        }
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// Reads numbered groups of data store keys: group 0 uses the bare names and group i
        /// appends i, e.g. "dataStoreShare", then "dataStoreShare1", "dataStoreShare2". The scan
        /// stops at the first missing share key, so with keys for 0, 1 and 3 only groups 0 and 1
        /// are loaded.
        /// </summary>
        private void setupDatastoreSettings(Dictionary<String, String> s)
        {
            String tmp = "";
            String path = "dataStoreShare";
            String user = "dataStoreUser";
            String pass = "dataStorePass";
            String comp = "blockCompression";
            String enc = "blockEncryption";
            String encPass = "blockPassword";

            for (int i = 0; ; ++i)
            {
                // object that hold the data stores information
                DsSettings ds = new DsSettings();

                // building the key value for indexing
                String currPath = path;
                String currUser = user;
                String currPass = pass;
                String currComp = comp;
                String currEnc  = enc;
                String currEncPass = encPass;
                if (i > 0)
                {
                    currPath += i.ToString();
                    currUser += i.ToString();
                    currPass += i.ToString();
                    currComp += i.ToString();
                    currEnc  += i.ToString();
                    currEncPass += i.ToString();
                }

                // Only the share key decides whether a group exists. User, password and flags may
                // be absent.
                if (!s.ContainsKey(currPath))
                {
                    break;
                }

                // path only need for CIFS Share
                s.TryGetValue(currPath, out ds.dsPath);
                s.TryGetValue(currUser, out ds.dsUser);
                s.TryGetValue(currPass, out ds.dsPass);

                // Check box for compression is ticked or not
                if (s.TryGetValue(currComp, out tmp))
                {
                    // Only the exact string "1" turns compression on; any other value, or no key,
                    // leaves it false.
                    if (tmp == "1")
                    {
                        ds.useComp = true;
                    }
                }

                // Check box for encryption is ticked or not
                if (s.TryGetValue(currEnc, out tmp))
                {
                    if (tmp == "1")
                    {
                        ds.useEnc = true;
                    }

                    // The password is looked up only when the encryption key is present, whatever
                    // its value, so a group without that key has no password stored.
                    if (s.TryGetValue(currEncPass, out tmp))
                    {
                        ds.encPass = tmp;
                    }
                }
                this.dsSettings.Add(ds);
            }

            // setting up defaults
            this.dsUNCPath = this.dsSettings[0].dsPath;
            // Group 0 becomes the default used by backups and replication. If the settings have no
            // dataStoreShare key the list is empty, indexing [0] throws, and Init reports this as
            // an initialization failure.
            this.dsUser = this.dsSettings[0].dsUser;
            this.dsPass = this.dsSettings[0].dsPass;
            this.useComp = this.dsSettings[0].useComp;
            this.useEnc = this.dsSettings[0].useEnc;
            this.encPass = this.dsSettings[0].encPass;
        }

        /*
         * Interface methods
         */
        void VisorInterface.Init(NimbusCommon.VisorOptions vo)
        {
            // The first block only copies inputs and parses IDs. An HVTException passes through
            // unchanged; any other failure, such as a non-numeric JobId for Int32.Parse, is
            // wrapped as HVTException -1 "Initialization Failure".
            try
		    {
			    // Setup Native Data
			    HostServer	                = vo.h;
			    Settings	                = vo.settings;
			    this.Job                    = vo.job;
			    NativeImpl	                = vo.native;
			    FManager	                = vo.fMan;
			    this.JVD                    = vo.jvd;
			    RestoreOptions	            = vo.ro;
		
			    // General
			    JobID	                    = Int32.Parse(this.Job.JobId);
			    VMID	                    = (int)JVD.VmId;
                // Only replication needs the source host, and clearing it for other job types
                // keeps replicateVMQHB's Hyper-V check from using a stale value.
                if (vo.job.JobType == JobType.REPLICATE)
                {
                    RepSourceHost = vo.repSourceHost;
                }
                else
                {
                    RepSourceHost = null;
                }

			    // A null HostServer leaves HostID at zero. The host lookup below then runs with
			    // that null value.
			    if(this.HostServer != null)	
			    {
				    this.HostID	    = this.HostServer.Id;
			    }

                // setup the settings for the data stores
                setupDatastoreSettings(vo.settings);
		    }
		    catch(HVTException exc)
		    {
			    throw exc;
		    }
		    catch(Exception e)
		    {
			    HVTException exc = new HVTException(-1, "Initialization Failure", e);
			    throw exc;
		    }
		
		    // Connects to the Hyper-V host and looks for a failover cluster. Non-HVTException
		    // failures are reported as a connection failure that includes the inner message.
		    try
		    {
                Host = HostFinder.getHostForHostServer(HostServer);
                Cluster = ClusterFinder.getClusterForHost(Host);
 			    // A null cluster leaves the flag false from its initializer, so standalone hosts
 			    // skip all cluster and CSV handling.
 			    if (Cluster != null)
			    {
				    IsClusterEnabled = true;
			    }

		    }
		    catch(HVTException exc)
		    {
			    throw exc;
		    }
		    catch(Exception e)
		    {
			    throw new Exception("Could not connect to Hyper V Host:" + e.Message);
		    }

            // various settings
            if (vo.settings.ContainsKey("QHBThrottle"))
            {
                if (vo.settings["QHBThrottle"] == "true")
                {
                    this.m_forceQHBThrottle = true;
                }
            }
            if (vo.settings.ContainsKey("mungerThreadCount"))
            {
                // Int32.Parse throws FormatException on a non-numeric value, and this step sits
                // outside the try blocks so it reaches the caller unwrapped. Values outside 1..24
                // become 10: "0" gives 10, "30" gives 10, "12" stays 12.
                this.m_numMungerThreads = Int32.Parse(vo.settings["mungerThreadCount"]);
                if (this.m_numMungerThreads < 1 || this.m_numMungerThreads > 24)
                {
                    this.m_numMungerThreads = 10;
                }
            }
        }

        void VisorInterface.abortOperations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        void VisorInterface.deleteABD(long id)
        {
        }

        void VisorInterface.deployABD(long id)
        {
        }

        /// <summary>
        /// A VHD counts as on cluster shared storage when its path starts, ignoring case, with a
        /// CSV name, and the first match is logged. Outside cluster mode the answer is always
        /// false.
        /// </summary>
        private bool isVMinCSV(Computer.VirtualMachine vm, Computer.Cluster c)
        {
            if (IsClusterEnabled == false)
                return false;

            foreach (VHD v in vm.VHDs)
            {
                foreach (FailoverClustering.ClusteredSharedVolume csv in c.FailoverCluster.CSVs)
                {
                    String csvName = csv.CSVName;
                    if (v.Path.Length < csvName.Length)
                        return false;
                    String ss = v.Path.Substring(0, csvName.Length).ToUpper();
                    if (ss == csvName.ToUpper())
                    {
                        Interop.saveJobEntryBad((long)JobID, 0, "Detected CSV storage for VM"); 
                        return true;
                    }
                }
            }
            return false;
        }

        void VisorInterface.performCoalesce(int jobID)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Passes skipQHB false so Q-Hybrid jobs are routed to the guest-based backup instead of a
        /// host snapshot.
        /// </summary>
        void VisorInterface.performEnhancedBackup()
        {
            doEnhancedBackup(false);
        }

        // skipQHB allows us to reuse this code to implement (intelligent) fallback
        private void doEnhancedBackup(bool skipQHB)
        {
            // Only a direct call with a QUORUMHYBRIDBACKUP job takes the guest path. The fallback
            // from performQHybridBackup passes true and continues to the snapshot backup below.
            if (this.Job.JobType == JobType.QUORUMHYBRIDBACKUP && !skipQHB)
            {
                performQHybridBackup();
                return;
            }

            // get the VM from the host
            VM_Host vmHost = findVMAndHost(JVD.Uuid);

            // check if the vm is in a valid state
            checkForValidVMState(vmHost.vm, false);

                // set the VM ID
                int tempVM = (int)this.JVD.VmId;
                // The admin share path on the host gets a per-VM subfolder named by VmId, so
                // concurrent jobs for different VMs work in separate folders. Connections are
                // tested after the path changes.
                vmHost.host.Computer.setAdminSubPath(tempVM.ToString());
                vmHost.host.Computer.testConnections();

                // in case the path is not there
                if (!System.IO.Directory.Exists(vmHost.host.Computer.BrinodorSoftwareRemoteAdminShare))
                {
                    // The per-VM folder may not exist on first use, and later steps write into it.
                    System.IO.Directory.CreateDirectory(vmHost.host.Computer.BrinodorSoftwareRemoteAdminShare);
                }

                // Populate the Host's info
                vmHost.host.Computer.populateInfo();

            // setup the credentials needed to talk to the ADS
            Physical.ADSInfo adsInfo = new Physical.ADSInfo(this.dsUser, this.dsPass, this.dsUNCPath);

            // done mapping
            Physical.AgentBackupManager abm = new Physical.AgentBackupManager(adsInfo, this.JobID);

            // clean the remote share
            abm.cleanRemoteShare(vmHost.host.Computer);

            // setup the munge options
            NimbusCommon.mungeOptions opt = abm.createMungeOptions(this.JVD.VmId, false);

            // Checked before the snapshot so a diskless VM fails without creating a checkpoint
            // that would then need deleting.
            List<VHD> toCopy = jobVHDs(vmHost.vm);
            if (toCopy.Count == 0)
            {
                throw new Exception("VM has no disks to protect!");
            }

            // snap stays null until the snapshot succeeds. The outer finally deletes it only when
            // set, and a deletion failure is logged as a warning instead of replacing the backup's
            // outcome.
            Snapshot snap = null;
            try
            {
                String baseMsg = "Taking snapshot of VM... ";
                int entryID = 0;
                Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg, ref entryID);
                snap = new Snapshot(vmHost.vm, vmHost.vm.snapshotVM());
                if (snap == null)
                {
                    Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg + " FAILED.", ref entryID);
                    throw new Exception("Hyper-V host failed to take snapshot of VM.");
                }
                Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg + " Complete.", ref entryID);

                // The paths come from the snapshot's VM object, so the munger reads the frozen
                // disk state rather than the live disks.
                List<String> disksToMunge = new List<String>();
                foreach (VHD vhd in snap.VM.VHDs)
                {
                    disksToMunge.Add(vhd.Path);
                }


                // needToCleanup and storedAmount change only after performMunge returns.
                // completeMunge runs either way and receives 0 and false after a failure; its own
                // error is logged at level 2 so it does not hide the munge exception.
                bool needToCleanup = false;
                BackupResults result = null;
                ulong storedAmount = 0;
                try
                {
                    // setup all the stuff we need to munge
                    result = performMunge(disksToMunge, vmHost, opt, abm);
                    storedAmount = result.storedAmount;
                    needToCleanup = true;
                }
                finally
                {
                    try
                    {
                        abm.completeMunge(vmHost.host.Computer, 0, storedAmount, false, needToCleanup);
                        if (needToCleanup)
                        {
                            Interop.saveJobEntryBad(this.JobID, 0, "Cleaning up rep cache");
                        }
                    }
                    catch (Exception ce)
                    {
                        Interop.saveJobEntryBad((long)this.JobID, 2, ce.Message);
                    }
                }
            }
            catch (HyperVJobException hvje)
            {
                // A HyperVJobException is reported by its ExceptionStr text. Any other exception
                // is rethrown, and the finally still deletes the snapshot.
                throw new Exception(hvje.ExceptionStr);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // clean up
                if (snap != null)
                {
                    try
                    {
                        vmHost.vm.deleteVMSnapshot(snap, false);
                    }
                    catch (Exception se)
                    {
                        Interop.saveJobEntryBad((long)this.JobID, 2, se.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first two characters of each path as its drive, e.g. "D:\\VMs\\a.vhdx" gives
        /// "D:". Each drive appears once, in order of first appearance. A path shorter than two
        /// characters makes Substring throw.
        /// </summary>
        private List<String> getDriveLettersFromVHDs(List<VHD> vhds)
        {
            List<String> result = new List<String>();

            string driveLetter;

            foreach (VHD vhd in vhds)
            {
                driveLetter = vhd.Path.Substring(0, 2);
                if (!result.Contains(driveLetter))
                {
                    result.Add(driveLetter);
                }
            }
	        return result;
        }

        /// <summary>
        /// Reads the stored VM metadata and restores each stored disk into a VHD on the job's host.
        /// Then it creates a new VM or reuses an existing one, attaches the new files, matches CPU,
        /// NIC and memory counts, applies Gen2 boot settings, and boots the VM if asked. The data
        /// store comes from the VM's SiteId when the job options give one.
        /// </summary>
        void VisorInterface.performEnhancedRestore()
        {
		
            mungeOptions opt		= new mungeOptions();
            BackupOptions bo        = new BackupOptions();

            // Get the bounds, if they exist
            if (this.Job.JobOptions != "")
            {
                // Bad job options are ignored, leaving bo.VMs empty and the default data store
                // selected.
                try
                {
                    bo.deserialize(this.Job.JobOptions);
                } catch {}
            }

            // Find the right DS settings
            int tmpDsPos = -1;
            // The last entry matching this VM wins. SiteId is used directly as an index into
            // dsSettings, so SiteId 1 selects the group whose keys end in "1".
            foreach (BackupVMInfo bvi in bo.VMs)
            {
                if (bvi.VMID == this.JVD.VmId)
                {
                    tmpDsPos = bvi.SiteId;
                }
            }

            if (tmpDsPos != -1)
            {

                Interop.saveJobEntryBad((long)JobID, 0, "Preparing offsite data store.");
                opt.dsUNCPath = dsSettings[tmpDsPos].dsPath;
                opt.dsUser = dsSettings[tmpDsPos].dsUser;
                opt.dsPass = dsSettings[tmpDsPos].dsPass;
                opt.useComp = dsSettings[tmpDsPos].useComp;
                opt.useEnc = dsSettings[tmpDsPos].useEnc;
                opt.encPass = dsSettings[tmpDsPos].encPass;
            }
            else
            {
                opt.dsUNCPath = dsUNCPath;
                opt.dsUser = dsUser;
                opt.dsPass = dsPass;
                opt.useComp = useComp;
                opt.useEnc = useEnc;
                opt.encPass = encPass;
            }
		
            // Identifies this job and VM to the restore calls made through abm.
            opt.jobID   = JobID;
            opt.vmID    = VMID;
            // diskPosition counts restored disks from 0. It is used to name new files, to index
            // the existing VM's VHDs, and it advances after each successful disk.
            opt.blockSize = 512;
            opt.diskPosition = 0;
           
            // New for 6.0
            if (RestoreOptions.force)
            {
                // Passed on so abm can use it during each restoreSingleVHD.
                opt.forceRestore = true;
            }
            else
            {
                opt.forceRestore = false;
            }

            bool existingVM         = false;

            VMMetaInfo vmInfo = null;
            try
		    {
			    // MetaInfo is the XML that the backup paths serialized into the VM record. A
			    // missing or unreadable value stops the restore before anything is written on the
			    // host.
			    vmInfo = SerializerHelper.Deserialize<VMMetaInfo>(this.JVD.MetaInfo);
		    }
		    catch(Exception e)
		    {
			    throw new Exception("Failed to load metadata from database. Error:" + e.Message);
		    }

            int genType = 1;
            if (vmInfo.isGen2)
            {
                // genType 2 is passed to CreateVM for new VMs. It has no effect on an existing
                // target VM.
                genType = 2;

                // Only warnings are logged here. The restore continues and the disks are written
                // even though the VM may not boot.
                if (!Host.supportsVHDX())
                {
                    // this fails quickly, currently, since the request to change the config fails
                    Interop.saveJobEntryBad((long)JobID, 2, "Attempting to restore VM with EFI/UEFI Bootloader, which your Hyper-V does not support.");
                    Interop.saveJobEntryBad((long)JobID, 2, "VM's data will be intact, but will not be bootable.");
                }
            }

            Physical.ADSInfo adsInfo = new Physical.ADSInfo(opt.dsUser, opt.dsPass, opt.dsUNCPath);
            Physical.AgentBackupManager abm = new Physical.AgentBackupManager(adsInfo, this.JobID);

            // build paths
		    Computer.Host destHost = Host;
		    // Connects to the destination host with the Hyper-V host's stored credentials and no
		    // domain. The admin sub-path below gives this VM's restore its own folder.
		    Physical.Computer hostComputer = this.convertHostToComputer(Host.Context.Username, Host.Context.Password, this.HostServer.Name);

            // the nbd server binds to a per vm location
            int tempVM = (int)this.JVD.VmId;
		    hostComputer.setAdminSubPath(tempVM.ToString());

            // what did the user override?
            String customSR = RestoreOptions.sr_name;
            String customSRUUID = RestoreOptions.sr_uuid;
		    String vmName = JVD.Name;
		    // Without overwrite the name gets a restore suffix, so the lookup below finds an
		    // existing VM only if that suffixed name is already in use.
		    if (!RestoreOptions.overwriteTarget)
		    {
			    vmName += "-Alike Restore";
		    }
                    // An empty storage path falls back to the host's default virtual hard disk
                    // folder.
                    if (String.IsNullOrEmpty(customSR))
                        customSR = destHost.ManagementServices.ManagementServiceSettings.DefaultVirtualHardDiskPath;
                    if (String.IsNullOrEmpty(customSRUUID))
                        customSRUUID = destHost.ManagementServices.ManagementServiceSettings.DefaultExternalDataRoot;

            Computer.VirtualMachine targetExistingVM = null;
            // Any lookup error is treated as "no VM with this name", which leads to creating a new
            // one.
            try
            {
                targetExistingVM = destHost.findVMByName(vmName);
            }
            catch { }

            // With overwrite off, an existing VM with the suffixed name stops the restore. With
            // overwrite on, its existing disks are written in place, and a running VM is turned
            // off first.
            if(targetExistingVM != null)
            {
                /*
                a machine with this name exists on the destination host, presumably
                this is a loop restore. NB that it could also be a different machine the user chose
                by mistake. We want that case to fail at the kernel level because leaving the vm off
                can cause filesystem and application consistency anomalies.
                */
                if(!RestoreOptions.overwriteTarget)
			    {
				    throw new Exception("Target VM already exists, and overwrite is not set");
			    }

                Interop.saveJobEntryBad((long)JobID, 0, "Existing VM will be updated");

                existingVM = true;

                if (targetExistingVM.CurrentState == Computer.VirtualComputer.State.Enabled)
                {
                    targetExistingVM.turnOff();
                }
            }

            // Create all the VHD/NIC settings
            bool needToAddAHD       = false;
            // Hosts that support VHDX get ".vhdx" files; others get ".vhd".
            String extVHD = ".vhd";
            if (destHost.supportsVHDX())
            {
                extVHD = ".vhdx";
            }
            List<String> newDisks   = new List<String>();
	
            // Do this in two passes to avoid creating files if one fails

            foreach (qVBD vbd in vmInfo.vbds)
            {
                // Type 2 devices are skipped without advancing diskPosition, so only the remaining
                // devices are counted as disks.
                String curFile              = "";


                if (vbd.type == 2)
                {
                    // ISOs not supported on hyper-v
                    continue;
                }

                if (!existingVM)
                {
                    // we must do file generation here because we don't know the next disk index until we run the command
                    needToAddAHD = true;
                    // New file names follow "<path>\\<cleansed name>_<position><ext>". If that
                    // file exists, the position is appended to the base again:
                    // "D:\\VHDs\\web_0.vhdx" exists, so the base becomes "D:\\VHDs\\web_0" and the
                    // next try is "D:\\VHDs\\web_00.vhdx", repeating until a free name is found.
                    customSR        = customSR.TrimEnd('\\');
                    String fileBase = customSR + "\\" + MiscUtil.cleanseString(vmInfo.Name) + "_";
                    curFile         = fileBase + opt.diskPosition + extVHD;
                    while (hostComputer.remoteFileExists(curFile))
                    {
                        fileBase += opt.diskPosition;
                        curFile = fileBase + opt.diskPosition + extVHD;
                    }

                    Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Will be creating new VHD (" + curFile + ")");
                    // Collected so the same files can be attached after the VM is created, in
                    // restore order.
                    newDisks.Add(curFile);
                }
                else
                {
                    // the disks have been created for us.
                    // Instead we count up torwards our goal and trust that the
                    // hyper-v algorithm will return similarly sorted disks to
                    // what we originally engage in the code above
                    curFile = targetExistingVM.VHDs[opt.diskPosition].Path;
                }

                // For an existing VM, curFile is the VHD at the same position in that VM's list,
                // so a stored disk count above the VM's VHD count makes the index throw.
                // diskPosition advances only after restoreSingleVHD returns, so a failure stops
                // the loop with the exception.
                try
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Beginning restore of device " + curFile);
                    abm.restoreSingleVHD(curFile, opt, hostComputer, vbd);
                    opt.diskPosition++;

                }
                finally
                {
                }
            }
			
            // A fresh connection to the host is made after the disk writes, before the VM is
            // configured.
            hostComputer = this.convertHostToComputer(Host.Context.Username, Host.Context.Password, this.HostServer.Name);

            List<TalriRen.HyperV.WMI.ResourceAllocationSettingData> vmSets = new List<TalriRen.HyperV.WMI.ResourceAllocationSettingData>();
            // Only a new restore creates a VM, with an empty settings list. An existing VM keeps
            // its configuration apart from the CPU, NIC and memory changes made by updateVMMeta.
            if (!existingVM)
            {
                if (vmInfo.isGen2)
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Creating new Gen2 VM.");
                }
                else
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Creating new Gen1 VM.");
                }

                targetExistingVM = VirtualMachine.CreateVM(Host, vmName, vmSets, null, genType);
            }

            // Gen2 disks all go on SCSI. Gen1 disks fill the two slots on IDE controller 0, then
            // the two on controller 1, then SCSI. Example with five files: IDE0:0, IDE0:1, IDE1:0,
            // IDE1:1, then SCSI with index 4.
            if (needToAddAHD)
            {
                int controllerIndex = 0;
                foreach (String file in newDisks)
                {
                    if (vmInfo.isGen2)
                    {
                        // gen2 VMs can only have one IDE, using SCSI until we find out what doesn't work
                        Interop.saveJobEntryBadDebug((long)JobID, "Attaching VDI to SCSI:" + controllerIndex);
                        targetExistingVM.addVHDToNextSCSIAddressbyPath(file, controllerIndex);
                    }
                    else
                    {
                        // prefer adding to IDE over SCSI
                        if (controllerIndex <= 1)
                        {
                            Interop.saveJobEntryBadDebug((long)JobID, "Attaching VDI to IDE0:" + controllerIndex);
                            targetExistingVM.addVHDToExistingIDEControllerbyPath(file, targetExistingVM.IDEControllers[0], controllerIndex);
                        }
                        else if (controllerIndex <= 3)
                        {
                            Interop.saveJobEntryBadDebug((long)JobID, "Attaching VDI to IDE1:" + controllerIndex);
                            targetExistingVM.addVHDToExistingIDEControllerbyPath(file, targetExistingVM.IDEControllers[1], controllerIndex - 2);
                        }
                        else
                        {
                            // add to scsi
                            Interop.saveJobEntryBadDebug((long)JobID, "Attaching VDI to SCSI:" + controllerIndex);
                            targetExistingVM.addVHDToNextSCSIAddressbyPath(file, controllerIndex);
                        }
                    }
                    controllerIndex++;
                }
            }

            // Run after the disks are attached and before the Gen2 boot settings.
            updateVMMeta(Host, targetExistingVM, vmName, vmInfo);

            // Set Gen2-Specific stuff AFTER we've got the disks added and configured is different between versions
            if (vmInfo.isGen2)
            {
                // if secureboot was disabled on the source, disable it here too
                if (vmInfo.Platform.ContainsKey("SecureBoot"))
                {
                    // Only an explicit "false" disables Secure Boot. A missing key leaves the new
                    // VM's default.
                    if (vmInfo.Platform["SecureBoot"] == "false")
                    {
                        targetExistingVM.disableSecureBoot();
                    }
                }

                // in case we find the efi boot path, we set it on the VM
                if (vmInfo.Platform.ContainsKey("EFIBootFile"))
                {
                    // The value must split on '|' into exactly two parts, which become
                    // setCustomEfiFile's two arguments. Any other shape is logged at debug level
                    // and ignored.
                    String efi = vmInfo.Platform["EFIBootFile"];
                    String[] EFISplit = efi.Split('|');
                    if (EFISplit.Length == 2)
                    {
                        Interop.saveJobEntryBadDebug((long)JobID, "Updating VM's custom EFI BootLoader");
                        targetExistingVM.setCustomEfiFile(EFISplit[0], EFISplit[1]);
                        Interop.saveJobEntryBad((long)JobID, 2, "Warning: Hyper-V does not yet support modifying efi bootloader settings from the host.");
                        Interop.saveJobEntryBad((long)JobID, 2, "The restored VM's bootloader may require updating from a recovery disc or utility in order to boot.");
                    }
                    else
                    {
                        Interop.saveJobEntryBadDebug((long)JobID, "VM's custom EFI BootLoader is malformed: " + efi);
                    }
                }
            }

            // Start the VM, if we're feeling masochistic
		    if(RestoreOptions.boot)
		    {
			    // The VM is started only when the boot option is set. Otherwise it stays off after
			    // the restore.
			    Interop.saveJobEntryBad((long)JobID, 0, "Booting restored VM " + vmName);
			    targetExistingVM.turnOn();
            }
        }

        void VisorInterface.performStandardRestore()
        {
            // Hyper-V restores always go through performEnhancedRestore; this entry point always
            // fails with code -2.
            throw new HVTException(-2, "Hyper V Hosts Do Not Support XVA Restore");
        }

        /// <summary>
        /// Builds munge options from data store 0, since replication does not look up a SiteId. It
        /// resolves the target host's address and then runs either Q-Hybrid or Enhanced replication
        /// depending on replicationType. driveLetters is only used by the Q-Hybrid path.
        /// </summary>
        void VisorInterface.replicateVM(List<String> driveLetters)
        {
            /*
             * Attempt QHB Replication
             * If QHB Rep fails
             * Do Enhanced Replication
             * 
             * For each disk
             * 
             *   Setup AdArt
             *   Determine communication model
	         * 
	         *   Use RepClient
	         * 
	         *   Save the Rep History
             */

            mungeOptions opt = new mungeOptions();
            BackupOptions bo        = new BackupOptions();
            
            // get the bounds data
            if (this.Job.JobOptions != "")
            {
                try
                {
                    // Unreadable job options are ignored, and the defaults are written back later
                    // when updateJobInfo runs.
                    bo.deserialize(this.Job.JobOptions);
                }
                catch { }
            }
            opt.dsUNCPath = dsUNCPath;
            opt.dsUser = dsUser;
            opt.dsPass = dsPass;
            opt.useComp = useComp;
            opt.useEnc = useEnc;
            opt.encPass = encPass;
                /*new setting for Agent.7 */
                opt.jobID           = JobID;
                opt.vmID            = VMID;

            // smaller block sizes are preferred over massive ones
            opt.blockSize = 512;

            // Counts disks from 0 for scan cache files, NBD logs and VHD positions.
            opt.diskPosition = 0;

            // getTargetHostNetworkInfo below replaces this with the replication target's name or
            // resolved address.
            opt.targetAddress = Host.Name;
            // runBackup decides whether the replication also records a backup. updateJobInfo runs
            // only when this is true.
            opt.doMunge = RestoreOptions.runBackup;
            opt.doReplication = true;

            // NB that we do not set a rep path because it is used to decide if we should hit the
            // object store or the normal kernel to resolve the header logs. In this case of QHR
            // we hardcode the endpoint ADS for the lookup, while in Enhanced Rep we use the pool
            // from the cache.

            if (RestoreOptions.force)
            {
                // Only ever set to true here; otherwise the value the mungeOptions object starts
                // with is kept.
                opt.forceRestore = true;
            }

            // might as well be a forced restore
            if (opt.doMunge)
            {
                MJL.entry((long)this.JobID, 0, 190100217);
            }

            // get the IP address of the target (DNS has issues with client rep)
            getTargetHostNetworkInfo(opt);

            // Only the QHB_REP value selects the guest-based path. Every other replication type
            // runs Enhanced replication.
            if (RestoreOptions.replicationType == (int)ReplicationType.QHB_REP)
            {
                Interop.saveJobEntryBadDebug((long)JobID, "PERFORMING QHB REPLICATION");                
                replicateVMQHB(driveLetters, opt, bo);
            }
            else
            {
                Interop.saveJobEntryBadDebug((long)JobID, "PERFORMING ENHANCED REPLICATION " + RestoreOptions.replicationType);
                replicateVMEnhanced(driveLetters, opt, bo);
            }
        }

        /// <summary>
        /// Q-Hybrid needs a running guest. Enhanced work accepts running or off, gives paused VMs
        /// their own message because Hyper-V cannot snapshot them, and rejects every other state
        /// with a generic message.
        /// </summary>
        private void checkForValidVMState(VirtualMachine vm, bool isQHB)
        {
            if (isQHB)
            {
                if (vm.CurrentState != VirtualComputer.State.Enabled)
                {
                    throw new Exception("Q-Hybrid jobs require that the VM is in a running state.");
                }
            }
            else
            {
                // VM must be either running or off in order to do an enhanced backup
                if (vm.CurrentState == VirtualComputer.State.Enabled || vm.CurrentState == VirtualComputer.State.Disabled)
                {
                    // everything works, just return
                    return;
                }
                else if (vm.CurrentState == VirtualComputer.State.Paused)
                {

                    // account for paused VMs
                    throw new Exception("Hyper-V does not support snapshotting paused VMs.");
                }

                // there is no way to generate an enhanced backup without the vm running or powered off
                throw new Exception("VM is in an unsupported state.  Please make sure this VM is either running or powered off.");
            }
        }

        /// <summary>
        /// The source VM is snapshotted on its host, and a replica named after it is found or
        /// created on the target host. Both hosts' per-VM admin folders are prepared, and each
        /// snapshot VHD is streamed into the replica VHD at the same index through an NBD server on
        /// the target. Snapshot and admin folders are cleaned up whatever the outcome.
        /// </summary>
        private void replicateVMEnhanced(List<String> driveLetters, mungeOptions opt, BackupOptions bo)
        {
            // 1. Find the VM and host
            VM_Host vmHost = findVMAndHost(JVD.Uuid);

            // 2. prepare the host for work
            // 2a. check vm state
            checkForValidVMState(vmHost.vm, false);

            // 3. Get the VM's info
            VMMetaInfo vmInfo = getMetaInfo(vmHost.vm);
            // The job's name replaces the VM's name in the metadata, so the replica name follows
            // the job's name.
            vmInfo.Name = JVD.Name;

            List<TalriRen.HyperV.WMI.ResourceAllocationSettingData> vmSettings = new List<TalriRen.HyperV.WMI.ResourceAllocationSettingData>();

            /*
             * Normal Behavior: add settings here
             */
            String customSR = RestoreOptions.sr_name;
            // An empty storage path uses the target settings' default virtual hard disk folder,
            // read from Host rather than the target host.
            if (String.IsNullOrEmpty(customSR))
                customSR = Host.ManagementServices.ManagementServiceSettings.DefaultVirtualHardDiskPath;
            
            // 4. Check the VM position
            Physical.Computer hostComputer = vmHost.host.Computer;
            // NB that our scan cache has moved under the VMGUID
            int tempVm = (int)this.JVD.VmId;
            // Both the source host and the target get a subfolder named by VmId, keeping scan and
            // NBD files separate per VM.
            hostComputer.setAdminSubPath(tempVm.ToString());
            hostComputer.testConnections();
                
            // The target is reached with the credentials stored in RestoreOptions.host, and its
            // admin folder is emptied before new control files are written.
            Physical.Computer targetComputer = convertHostToComputer(RestoreOptions.host.Username, RestoreOptions.host.Password, RestoreOptions.host.Name);
            // NB that our scan cache has moved under the VMGUID
            int tempVm2 = (int)this.JVD.VmId;
            targetComputer.setAdminSubPath(tempVm2.ToString());

            Host targetHost = HostFinder.getHostForHostServer(RestoreOptions.host);
            targetComputer.testConnections();
            targetComputer.cleanAdminShare();

            // do not continue if user wants gen2 and host doesn't support it
            if (vmHost.vm.isGen2() == true)
            {
                // Lack of VHDX support is taken to mean the target cannot run Gen2 VMs, so the job
                // stops before any VM or disk is created.
                if (targetHost.supportsVHDX() == false)
                {
                    throw new Exception("Target Host (" + targetHost.Name + ") does not support Gen2 VMs");
                }
            }

            Interop.saveJobEntryBad((long)JobID, 0, "Replicating " + JVD.Name + " => " + targetComputer.ComputerName + " [Agentless]");

            // 5. is there already a vm where we expect to be copying to?
            bool needToRebuildVHD = true;
            // The replica name is the job's VM name plus a fixed replica suffix. findTargetVM
            // matches it ignoring case and also returns the replica's current VHDs.
            String controlVMName = vmInfo.Name + "-Alike Replica";
            List<VHDInfo> diskInfo;
            VirtualMachine targetVM = findTargetVM(targetHost, controlVMName, out diskInfo);
            // A new replica gets fresh VHDs sized from the source metadata. justBorn is set so the
            // munge treats it as a first run, and the VHDs are attached to the new VM.
            if (targetVM == null)
            {
#region Create target VM
                int genType = 1;
                if (vmInfo.isGen2)
                {
                    genType = 2;
                    Interop.saveJobEntryBad((long)JobID, 0, "Creating new Gen2 VM " + controlVMName + " on " + targetComputer.ComputerName);
                }
                else
                {
                    Interop.saveJobEntryBad((long)JobID, 0, "Creating new VM " + controlVMName + " on " + targetComputer.ComputerName);
                }
                targetVM = createNewVM(targetHost, targetComputer, controlVMName, vmInfo, vmSettings, customSR, out diskInfo, genType);
#endregion
                opt.justBorn = true;

                vmHost.host.Computer.testConnections();

                // with it created, we hook it up to our local target
                Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Attaching VHDs to target VM");
                attachVHDsToVM(targetVM, diskInfo);
                
            }
            else
            {
                Interop.saveJobEntryBad((long)JobID, 0, "Found existing VM to replicate");
                // An existing replica must have at least one VHD. A running replica is turned off
                // and needToRebuildVHD stays true. Only a replica that is already off keeps it
                // true→false, which checkForScanCache receives.
                if (diskInfo.Count < 1)
                {
                    throw new Exception("No VHDs found on existing target VM");
                }
                if (targetVM.CurrentState != VirtualComputer.State.Disabled)
                {
                    targetVM.turnOff();
                }
                else
                {
                    needToRebuildVHD = false;
                }
            }

            // setup the credentials needed to talk to the ADS
            Physical.ADSInfo adsInfo = new Physical.ADSInfo(this.dsUser, this.dsPass, this.dsUNCPath);
            Physical.AgentBackupManager abm = new Physical.AgentBackupManager(adsInfo, this.JobID);
            
            // clean up remote stuff before going
            vmHost.host.Computer.testConnections();
            // Both admin folders are created if missing, because the cleanup and scan steps below
            // write into them.
            if (!System.IO.Directory.Exists(targetHost.Computer.BrinodorSoftwareRemoteAdminShare))
            {
                System.IO.Directory.CreateDirectory(targetHost.Computer.BrinodorSoftwareRemoteAdminShare);
            }
            if (!System.IO.Directory.Exists(vmHost.host.Computer.BrinodorSoftwareRemoteAdminShare))
            {
                System.IO.Directory.CreateDirectory(vmHost.host.Computer.BrinodorSoftwareRemoteAdminShare);
            }
            vmHost.host.Computer.cleanAdminShare();
            vmHost.host.Computer.populateInfo();
            Physical.AgentBackupManager.checkForScanCache(needToRebuildVHD, false, opt, this.DsUNCPath);

            // enhanced replication always works on the whole VM
            {
                // Enhanced replication always covers every VHD of the source VM, and driveLetters
                // is not used.
                List<VHD> vhds = jobVHDs(vmHost.vm);
                if (vhds.Count == 0)
                {
                    throw new Exception("VM has no disks to protect!");
                }

                List<string> disksToMunge = new List<string>();
                disksToMunge.Add("fake");
                // prepareForMunge gets a one-entry list. The real per-disk paths are collected
                // after the snapshot below.
                abm.prepareForMunge(hostComputer, disksToMunge, vmInfo, opt);
                Snapshot snap = null;
                try
                {
                    String baseMsg = "Taking snapshot of VM... ";
                    int entryID = 0;
                    Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg, ref entryID);
                    snap = new Snapshot(vmHost.vm, vmHost.vm.snapshotVM());
                    if (snap == null)
                    {
                        Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg + " FAILED.", ref entryID);
                        throw new Exception("Hyper-V host failed to take snapshot of VM.");
                    }
                    Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg + " Complete.", ref entryID);

                    disksToMunge = new List<string>();
                    foreach (VHD vhd in snap.VM.VHDs)
                    {
                        disksToMunge.Add(vhd.Path);
                    }
                    // Disks are paired by index, source VHD i into replica VHD i, so unequal
                    // counts stop the job before any data is sent.
                    if (disksToMunge.Count != targetVM.VHDs.Count)
                    {
                        throw new Exception("Source and destination VMs have different number of VHDs (" + disksToMunge.Count + " vs. " + targetVM.VHDs.Count);
                    }

                    bool needToCleanup = false;
                    BackupResults result = new BackupResults();
                    ulong storedAmount = 0;
                    long protectedAmount = 0;
                    try
                    {
                        opt.doReplication = true;
                        // start the client							

                        RepClient client = new RepClient();
                        // The replication client runs on the source host for the whole disk loop
                        // and is stopped once every disk has been tried.
                        client.startRemote(hostComputer, opt, this.m_jobID);

                        // do the replication
                        // replicate each disk
                        int i = 0;
                        foreach (String pathToVHD in disksToMunge)
                        {
                            CopyAndExecuteRemoteProcess ce = null;
                            // A failure on one disk is logged at level 1 and the loop continues
                            // with the next. The finally still advances both counters and shuts
                            // down that disk's NBD server, so disk i+1 always pairs with replica
                            // VHD i+1.
                            try
                            {
                                // Each disk's size comes from the replica VHD it is written into.
                                opt.diskSize = (ulong)targetVM.VHDs[i].Size;
                                
                                // Start the NBD
                                ce = scanAndNBDVHD(targetComputer, targetVM.VHDs[i].Path, opt, abm);

                                // Reads the snapshot VHD on the source host and writes it to the
                                // NBD server just started for replica disk i.
                                abm.mungeDisk(hostComputer, vmInfo, i, pathToVHD, protectedAmount, result, opt);
                            }
                            catch (Exception e)
                            {
                                Interop.saveJobEntryBad((long)this.JobID, 1, "Error during replicate: " + e.Message);
                            }
                            finally
                            {
                                i++;
                                opt.diskPosition++;
                                closeNBD(ce, targetComputer, opt);
                            }

                        }

                        client.stopRepClientRemote();
                        
                        storedAmount = result.storedAmount;
                        needToCleanup = true;
                    }
                    finally
                    {

                        // Runs after success or failure. storedAmount stays 0 and needToCleanup
                        // false if the client or loop threw before the end.
                        abm.completeMunge(hostComputer, 0, storedAmount, false, needToCleanup);
                    }
                }
                catch (HyperVJobException hvje)
                {
                    throw new Exception(hvje.ExceptionStr);
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    // clean up
                    if (snap != null)
                    {
                        try
                        {
                            vmHost.vm.deleteVMSnapshot(snap, false);
                        }
                        catch (Exception se)
                        {
                            Interop.saveJobEntryBad((long)this.JobID, 2, se.Message);
                        }
                    }
                    // Both admin folders are emptied, and errors are ignored so cleanup cannot
                    // replace the job's result.
                    try
                    {
                        targetComputer.cleanAdminShare();
                    }
                    catch { }
                    try
                    {
                        hostComputer.cleanAdminShare();
                    }
                    catch { }

                    // Job and VM records are updated only when this replication also counts as a
                    // backup.
                    if (opt.doMunge == true)
                    {
                        updateJobInfo(bo, vmInfo);
                    }
                }
            }

        }

        /// <summary>
        /// Connects to the guest through its AccessIP, gathers its metadata, and works out whether
        /// it is Gen2. Gen2 comes from the source Hyper-V host when one is known, and otherwise
        /// from the guest reporting UEFI boot. The replica work itself is done in
        /// replicateVMQHBPart2.
        /// </summary>
        private void replicateVMQHB(List<String> driveLetters, mungeOptions opt, BackupOptions bo)
        {
            Physical.Computer sourceVM = getSourceVM(JVD.Uuid);

		    // rescan VM meta
		    sourceVM.testConnections();
            sourceVM.populateInfo();
		    sourceVM.isOSSupported();
            VMMetaInfo mi = sourceVM.getMetaInfo();
            Boolean isGen2 = false;

            // The source host lookup runs only when the replication source is a Hyper-V host. Any
            // exception inside it, including a source VM that is not running, is swallowed and
            // leaves both flags false.
            if (this.RepSourceHost != null && this.RepSourceHost.Type == VirtType.HyperV)
            {

                Boolean foundSourceVMIsGen2 = false;
                Boolean foundTargetHVHasVHDX = false;
                
                try
                {
                    VM_Host sourceVmHost = findVMAndHost(JVD.Uuid, RepSourceHost);

                    checkForValidVMState(sourceVmHost.vm, true);

                    if (sourceVmHost.vm.isGen2() == true)
                    {
                        foundSourceVMIsGen2 = true;
                        mi.isGen2 = true;

                        // VHDX support on this.Host, the replica host, is the Gen2 test, as in the
                        // Enhanced path.
                        if (this.Host.supportsVHDX() == true)
                        {
                            foundTargetHVHasVHDX = true;                           
                        }
                        Interop.saveJobEntryBadDebug((long)JobID, "ADDING GEN2 MetaInfo");
                        mi.Platform.Add("Microsoft:Hyper-V:SubType:2", "true");
                    }
                }
                catch 
                {
                }

                // A UEFI-booted guest marks the metadata Gen2 even when the host lookup failed.
                // This path does not set foundSourceVMIsGen2, so the VHDX check below does not
                // apply to it.
                if (sourceVM.BootMode == Physical.BootType.UEFI && mi.isGen2 == false)
                {
                    mi.isGen2 = true;

                    Interop.saveJobEntryBadDebug((long)JobID, "ADDING GEN2 MetaInfo (found from WMI)");
                    mi.Platform.Add("Microsoft:Hyper-V:SubType:2", "true");
                }

                // do not continue if user wants gen2 and host doesn't support it
                if (foundSourceVMIsGen2 == true)
                {
                    // Reached only when the source host confirmed Gen2. The job stops before any
                    // replica is created on a host without VHDX.
                    if (foundTargetHVHasVHDX == false)
                    {
                        throw new Exception("Target Host (" + this.Host.Name + ") does not support Gen2 VMs");
                    }
                }
            }
		    // we have to properly create the metadata if we're going to recreate the VM object on the target
		    mi.Name = JVD.Name;

            // The name must be set before part 2 builds the replica name from it.
            replicateVMQHBPart2(driveLetters, opt, bo, sourceVM, mi);
        }

        /// <summary>
        /// Replicates into this.Host, the job's own host, rather than RestoreOptions.host. A new
        /// replica gets one VHD per volume from the chosen drive letters. Disk 0 is prepared first,
        /// covering its NBD server, VSS snapshot and system partition. Then each volume in the
        /// volume/partition map is munged into the VHD at its index.
        /// </summary>
        private void replicateVMQHBPart2(List<String> driveLetters, mungeOptions opt, BackupOptions bo, Physical.Computer srcVM, VMMetaInfo vmInfo)
        {
            List<TalriRen.HyperV.WMI.ResourceAllocationSettingData> vmSets = new List<TalriRen.HyperV.WMI.ResourceAllocationSettingData>();

            String customSR = RestoreOptions.sr_name;
            if (String.IsNullOrEmpty(customSR))
                customSR = this.Host.ManagementServices.ManagementServiceSettings.DefaultVirtualHardDiskPath;

            // targetComputer
            Physical.Computer targetComputer = this.convertHostToComputer(Host.Context.Username, Host.Context.Password, this.HostServer.Name);
            // NB that our scan cache has moved under the VMGUID
            int tempVmID = (int)this.JVD.VmId;
            // Per-VM subfolder on the target, emptied before this run's control files are written.
            targetComputer.setAdminSubPath(tempVmID.ToString());
            targetComputer.cleanAdminShare();

            Interop.saveJobEntryBad((long)JobID, 0, "Replicating " + JVD.Name + " => " + targetComputer.ComputerName);

            VirtualMachine targetVM = null;

            // Stays false for an existing replica and is set true only when a new one is created
            // below.
            opt.justBorn = false;

            List<VHDInfo> vhdInfo = new List<VHDInfo>();

            bool needToRebuildVHD = true;
            String controlVMName = vmInfo.Name + "-Alike Replica";
            targetVM = findTargetVM(Host, controlVMName, out vhdInfo);
            if (targetVM == null)
            {
                // (re)map volumes to disk indices
                vmInfo.vbds = srcVM.getDisksForVolumeConversion(driveLetters);

                // The line above replaced vmInfo.vbds with the guest's disks for the chosen
                // volumes, so createNewVM sizes one new VHD per entry.
                Interop.saveJobEntryBad((long)JobID, 0, "Creating new VM " + controlVMName + " on " + targetComputer.ComputerName);
                int genType = 1;
                if (vmInfo.isGen2)
                {
                    genType = 2;
                }
                // createNewVM also generates the new refernce to the VHDs created on the remote host.
                targetVM = createNewVM(Host, targetComputer, controlVMName, vmInfo, vmSets, customSR, out vhdInfo, genType);
                opt.justBorn = true;

                srcVM.testConnections();

                Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Attaching VHDs to target");
                attachVHDsToVM(targetVM, vhdInfo);
            }
            else
            {
                Interop.saveJobEntryBad((long)JobID, 0, "Found existing VM to replicate");
                if (vhdInfo.Count < 1)
                {
                    throw new Exception("No VHDs found on existing target VM");
                }
                if (targetVM.CurrentState != VirtualComputer.State.Disabled)
                {
                    targetVM.turnOff();
                }
                else
                {
                    needToRebuildVHD = false;
                }
            }

            // setup the credentials needed to talk to the ADS
            Physical.ADSInfo adsInfo = new Physical.ADSInfo(this.dsUser, this.dsPass, this.dsUNCPath);
            Physical.AgentBackupManager abm = new Physical.AgentBackupManager(adsInfo, this.JobID);

            // Unlike the Enhanced path, this passes true as the second argument, together with the
            // rebuild decision made above.
            Physical.AgentBackupManager.checkForScanCache(needToRebuildVHD, true, opt, this.DsUNCPath);

            // Prepared for the same drive letters that the VSS step below snapshots.
            abm.prepareForMunge(srcVM, driveLetters, vmInfo, opt);

            // (2) Munge the diskz 
            Physical.BackupResults result = new Physical.BackupResults();

            // The first replica VHD receives the system partition and the first volume. Its NBD
            // server is started before the loop and reused by loop pass 0.
            VHDInfo vhd = vhdInfo[0];

            SortedDictionary<string, string> volPartPairs = null;

            CopyAndExecuteRemoteProcess ce = null;
            RepClient client = new RepClient();
            client.startRemote(srcVM, opt, this.m_jobID);

            // The steps run in a fixed order: NBD server for disk 0, stamp the scan cache,
            // pre-system-partition handling, VSS snapshot of the volumes, then the system
            // partition. Each step can depend on the one before it.
            try
            {
                // Start the NBD
                ce = scanAndNBDVHD(targetComputer, vhd.Path, opt, abm);
                Interop.saveJobEntryBadDebug((long)JobID, "NBD Server started for: " + vhd.Path);

                abm.stampQHBScanCache((int)opt.vmID, opt.dsUNCPath);

                abm.handlePreSysPart(srcVM, opt, driveLetters);

                // FindMapNap
                volPartPairs = new SortedDictionary<string, string>();
                // The map is sorted by key, and that order assigns volumes to VHD indexes. With
                // keys "C:\\" and "D:\\", C goes to VHD 0 and D to VHD 1.
                abm.doVSSforMunge(srcVM, driveLetters, out volPartPairs, opt);
                
                abm.handleSystemPartition(srcVM, opt, result);
            }
            catch (Exception e)
            {
                // The server for disk 0 is only closed here on failure, and the replication client
                // stopped and the munge completed. On success the first loop pass closes the server
                // in its finally block, and the finally below does the rest.
                closeNBD(ce, targetComputer, opt);
                client.stopRepClientRemote();
                abm.completeMunge(srcVM, 1, result.storedAmount, true, false);
                throw new Exception(e.Message);
            }

            // status starts at 1, the failure value, and becomes 0 once a volume completes.
            // protectedAmount starts with what the system partition already protected, so it is
            // counted only for disk 0.
            bool needToCleanup = false;
            int correctedIndex = 0;
            int status = 1;
            long protectedAmount = (long)result.protectedAmount;
            int curIndex = 0;

            try
            {

                foreach (KeyValuePair<string,string> pair in volPartPairs)
                {
                    try
                    {

                        // Pass 0 reuses the NBD server started before the loop. Later passes start
                        // one for their own VHD.
                        if (curIndex > 0)
                        {
                            // someone has other plans for us.. an extra disk??
                            if (curIndex >= vhdInfo.Count)
                            {
                                // More volumes than replica VHDs means an existing replica no
                                // longer matches the chosen volumes.
                                throw new Exception("No remote VHD found for volume " + pair.Key);
                            }
                            // curIndex already represents vhdInfo.Count - 1 due to the 0 offset.
                            vhd = vhdInfo[curIndex];

                            Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Beginning to process volume " + pair.Key);

                            // Start the NBD
                            ce = scanAndNBDVHD(targetComputer, vhd.Path, opt, abm);
                            Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: NBD Server started for: " + vhd.Path);
                        }

                        // Set explicitly each pass so scan cache and NBD naming follow the volume
                        // index.
                        opt.diskPosition = curIndex;

                        abm.mungeVolume(srcVM, vmInfo, curIndex, pair.Key, pair.Value, protectedAmount, result, opt);

                        // don't apply the sysVol offset for the remaining drives
                        if (curIndex == 0) { protectedAmount = 0; }

                        Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Completed munge for disk " + vhd.Path);
                        status = 0;
                    }
                    catch (Exception e)
                    {
                        Interop.saveJobEntryBad((long)JobID, 1, "Error during replicate: " + e.Message);
                        // Unlike Enhanced replication, a volume failure ends the whole run. The
                        // finally still shuts down this pass's NBD server first.
                        throw e;
                    }
                    finally
                    {
                        // Runs on success or failure. Every counter advances and this pass's NBD
                        // server is closed before the next pass starts another.
                        curIndex++;
                        opt.diskPosition++;
                        correctedIndex++;
                        closeNBD(ce, targetComputer, opt);
                    }
                }
                needToCleanup = true;
            }

            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                // The client is stopped and the munge completed with the final status and stored
                // amount. The target folder is cleaned, and job records are updated only when the
                // replication also counts as a backup.
                client.stopRepClientRemote();
                abm.completeMunge(srcVM, status, result.storedAmount, true, needToCleanup);
                targetComputer.cleanAdminShare();
                if (opt.doMunge == true)
                {
                    updateJobInfo(bo, vmInfo);
                }
            }
        }

        private void cleanRepCache(mungeOptions opt)
        {
            // Forward slashes in the data store path are turned into backslashes. For example,
            // "//srv/share" with vmID 42 becomes \\srv\share\repCache\42\. Only files in that
            // folder are deleted, and GetFiles throws if the folder does not exist.
            String guidSpace = opt.dsUNCPath.Replace('/', '\\') + @"\repCache\" + opt.vmID + @"\";
            
            // get files in the guid space
            String[] files = System.IO.Directory.GetFiles(guidSpace);

            // iterate nuking them
            foreach (String f in files)
            {
                System.IO.File.Delete(f);
            }
        }

        // Host Server object doesn't seem to store enough info
        // Since we ALREADY KNOW the IP/hostname, we don't really need the extra stuff, do we?
        private void getTargetHostNetworkInfo(mungeOptions opt)
        {
            // An IP literal is used as it stands. A host name is replaced by the first address DNS
            // returns, which can be IPv6, and an empty DNS answer or lookup failure throws.
            opt.targetAddress = this.RestoreOptions.host.Name;

            System.Net.IPAddress ip = null;
            if (!System.Net.IPAddress.TryParse(opt.targetAddress, out ip))
            {
                // hostname resolution
                try
                {
                    System.Net.IPAddress[] ips = System.Net.Dns.GetHostAddresses(opt.targetAddress);
                    if (ips.Length > 0)
                    {
                        opt.targetAddress = ips[0].ToString();
                    }
                    else
                    {
                        throw new Exception("Not a valid IP");
                    }
                }
                catch (Exception)
                {
                    throw new Exception("Unable to resolve target host's IP address (" + Host.Name + ")");
                }
            }
        }

        /// <summary>
        /// Shuts down the NBD server by writing a breaker file into the admin folder and polling
        /// every 500 ms, up to 20 times or about 10 seconds, for the server to remove it. It then
        /// cancels the process whenever a handle was passed in. The server's log is renamed per
        /// disk, and a leftover breaker file is deleted.
        /// </summary>
        private void closeNBD(CopyAndExecuteRemoteProcess nbdServer, Physical.Computer hostComputer, mungeOptions opt)
        {
            /*
             * Stop using the Process Exit technique, introduce something more explicit
             */

            // make a stopper
            String aFile = hostComputer.BrinodorSoftwareRemoteAdminShare + @"\qsnbdbreaker";
            System.IO.StreamWriter writer = new System.IO.StreamWriter(aFile);
            writer.WriteLine("Wakey wakey, eggs and bacey");
            writer.Close();
            int retries = 20;
            while (System.IO.File.Exists(aFile))
            {
                System.Threading.Thread.Sleep(500);
                retries--;
                if (retries == 0)
                {
                    Interop.saveJobEntryBad((long)this.JobID, 2, "Warning: NBDServer did not exit in a timely fashion (10 sec)");
                    break;
                }
            }
            // NB that this is an explicit rule for RepBehind operations
            if (nbdServer != null)
            {
                // Runs for any non-null handle, even when the breaker file was already removed.
                Interop.saveJobEntryBadDebug((long)JobID, "NBD Breaker didn't seem to work- Attempting to cancel NBDServer process");
                nbdServer.cancelProcess();
            }

            // Move the NBDServer logs to their disk line
            String oldLog = hostComputer.BrinodorSoftwareRemoteAdminShare + @"\repServer.log";
            if (System.IO.File.Exists(oldLog))
            {
                // An existing log of the same name is deleted first because File.Move throws on an
                // existing target. With diskPosition 2 the log becomes QHB_ER_repServer_disk2.log.
                String newLog = hostComputer.BrinodorSoftwareRemoteAdminShare + @"\QHB_ER_repServer_disk" + opt.diskPosition + ".log";
                if (System.IO.File.Exists(newLog))
                {
                    System.IO.File.Delete(newLog);
                }
                System.IO.File.Move(oldLog, newLog);
            }

            // Remove the control messages
            if (System.IO.File.Exists(aFile))
            {
                System.IO.File.Delete(aFile);
            }
            Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Closing NBD Server");
  
        }

        /// <summary>
        /// Reuses a change-scan cache stored on the data store under
        /// repCache\&lt;vmID&gt;\&lt;diskPosition&gt;.hcl, e.g. vmID 42 and diskPosition 1 give
        /// repCache\42\1.hcl. Only when that file is missing is the VHD scanned on the host and the
        /// result copied into the cache. Either way an NBD server is then started for the VHD, and
        /// its process handle is returned for closeNBD.
        /// </summary>
        private Physical.CopyAndExecuteRemoteProcess scanAndNBDVHD(Physical.Computer hostComputer, String pathToVHD, mungeOptions opt, Physical.AgentBackupManager abm)
        {
            // check scanCache
            String cachePath = DsUNCPath.Replace('/', '\\') + "\\repCache\\" + opt.vmID + "\\" + opt.diskPosition + ".hcl";
            if (!System.IO.File.Exists(cachePath))
            {
                Interop.saveJobEntryBadDebug((long)JobID, "DEBUG: Scanning disk for changes (" + pathToVHD + ")");
                
                String baseMsg = "Scanning device for changes... ";
                int entryID = 0;
                Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg, ref entryID);
                String newVHDPath = abm.scanVHDFile(hostComputer, pathToVHD, opt);
                Interop.saveJobEntryBadEx((long)this.JobID, 0, baseMsg + " Complete.", ref entryID);
                String cacheDir = DsUNCPath.Replace('/', '\\') + "\\repCache\\" + opt.vmID;
                if (!System.IO.Directory.Exists(cacheDir))
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "Missing ADS Rep folder for VM, creating it now: " + cacheDir);
                    // The per-VM cache folder is created on demand, because File.Copy does not
                    // create missing folders.
                    System.IO.Directory.CreateDirectory(cacheDir);
                }
                String dstPath = cacheDir + "\\" + opt.diskPosition + ".hcl";
                System.IO.File.Copy(newVHDPath, dstPath);
                // keep the scan log per disk
                String aLog = hostComputer.BrinodorSoftwareRemoteAdminShare + "\\QHB.log";
                if (System.IO.File.Exists(aLog))
                {
                    String aLog2 = hostComputer.BrinodorSoftwareRemoteAdminShare + "\\QHB_ER_Scan_disk" + opt.diskPosition + ".log";
                    System.IO.File.Move(aLog, aLog2);
                }
                Interop.saveJobEntryBadDebug((long)JobID, "DScan complete, created HCL: " + dstPath);
            }
            else
            {
                Interop.saveJobEntryBad((long)JobID, 0, "Found existing cache for this device.  No device scan required.");
            }
            // nbd server startup
            return abm.startNBDServer(hostComputer, pathToVHD, opt);
        }

        void VisorInterface.scrubOrphanABDs()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        void VisorInterface.updateABD(long id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Matches the CPU count exactly, adds NICs, and sets static memory from the metadata. NIC
        /// and memory failures are only logged, so a restore finishes even if the VM's shape
        /// differs.
        /// </summary>
        private void updateVMMeta(Host host, VirtualMachine vm, String VMName, VMMetaInfo vmInfo)
        {		

		    // If necessary, change the cpus value            
            if (vm.Processors.Count != vmInfo.NumCPUs)
                vm.setProcessorCount((int)vmInfo.NumCPUs);
		
		    // If necessary, change the interface value
            if (vm.NICs.Count != vmInfo.vifs.Count)
            {
                try
                {
                    // When the counts differ, one NIC is added per recorded interface. A failure
                    // part way through is logged once and the remaining NICs are skipped.
                    for (int i = 0; i < vmInfo.vifs.Count; ++i)
                        vm.addNIC();
                }
                catch (Exception e)
                {
                    Interop.saveJobEntryBad((long)JobID, 1, "Failed to add NIC to VM");
                }
            }
		
		    // If necessary, memory value
		    if ((long)(vm.Memory.Settings.VirtualQuantity * 1024) != vmInfo.MemoryStaticMax)
		    {
			    // 512 MB is only what the failure message shows if the conversion itself throws.
			    // Bytes become MB and odd values are rounded up: 4294967296 bytes gives 4096, and
			    // 1025 MB gives 1026.
			    long desiredMemory = 512;
			    try
			    {
				    // conver the bytes to MB
				    desiredMemory = vmInfo.MemoryStaticMax / 1024 / 1024;
				    // also make sure it is even
				    if ((desiredMemory % 2) != 0)
					    desiredMemory++;
				    vm.setStaticMemoryMB(desiredMemory);
			    }
			    catch
			    {
				    Interop.saveJobEntryBad((long)JobID, 1, "Failed to set the Memory to " + desiredMemory);
			    }
		    }
        }

        /// <summary>
        /// No domain is set, so the username is used as given. The connection test and inventory
        /// run here, so an unreachable host fails at construction time.
        /// </summary>
        private Physical.Computer convertHostToComputer(String username, String password, String hostname)
        { 
            Physical.Computer dest = new Physical.Computer();
            dest.Username = username;
            dest.Password = password;
            dest.Domain = null;
            dest.ComputerName = hostname;
            dest.testConnections();
            dest.populateInfo();

            return dest;
        }
        

        /// <summary>
        /// Q-Hybrid replication cannot discover the guest address, so AccessIP is required.
        /// Connection failures are rethrown with only their message.
        /// </summary>
        private Physical.Computer getSourceVM(String guid)
        {

            if (String.IsNullOrEmpty(JVD.AccessIP))
            {
                throw new Exception("Source VM has no access IP, can't detect IP automatically yet");
            }
            else
            {
                try
                {
                    Physical.Computer computer = new Physical.Computer();
                    computer.ComputerName = JVD.AccessIP;
                    AuthProfile ap = DBManager.Instance.getAuth(JVD.AuthProfile);
                    computer.Username = ap.Username;
                    computer.Password = ap.Password;
                    computer.Domain = ap.Context;
                    computer.VMID = this.VMID;
                    computer.testConnections();
                    computer.populateInfo();
                    computer.isOSSupported();
                    return computer;
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message);
                }
            }
        }

        private void takeDiskOffline(Physical.Computer computer, String deviceString)
        {
            // Only the last character of deviceString is read as the disk number: "PhysicalDrive3"
            // gives 3, "PhysicalDrive12" gives 2. A non-digit ending skips the diskpart run.
            int driveNo = 2; // default to a known bad / not boot drive
            // The script is written through the admin share but run with /s using the admin path,
            // the same file as the remote process sees it.
            String scriptFile = computer.BrinodorSoftwareRemoteAdminShare + "dpscript." + this.JobID.ToString();
            String otherScriptFile = computer.BrinodorSoftwareRemoteAdminPath + "dpscript." + this.JobID.ToString();
            String dp = computer.RemoteAdminPath + "\\system32\\diskpart.exe";
            if (!computer.remoteFileExists(dp))
            {
                throw new Exception("Could not find remote binary for disk offlining");
            }
            if (int.TryParse(deviceString.Substring(deviceString.Length - 1), out driveNo))
            {                   
                string dpCommand = "select disk " + driveNo + Environment.NewLine + "offline disk noerr" + Environment.NewLine;
                dpCommand += "attrib disk clear readonly" + Environment.NewLine;
                try
                {
                    using (StreamWriter sw = new StreamWriter(scriptFile))
                    {
                        sw.WriteLine(dpCommand);
                    }
                    // Runs diskpart remotely with a two-minute timeout and deletes the script
                    // afterwards. Any error in writing, running or deleting is ignored.
                    ExecuteRemoteProcess job = new ExecuteRemoteProcess(computer, "/s " + otherScriptFile, new TimeSpan(0, 2, 0), dp);
                    job.execute(true);
                    if (File.Exists(scriptFile))
                        File.Delete(scriptFile);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the first VM on the host whose name matches ignoring case, and a VHDInfo for
        /// each of its disks in the VM's order. With no match the VM is null and the list is empty,
        /// never null.
        /// </summary>
        private VirtualMachine findTargetVM(Host h, string vmName, out List<VHDInfo> vhds)
        {
            vhds = new List<VHDInfo>();
            VirtualMachine vm = null;

            // verify the host doesn't have a VM matching our target pattern anywhere
            foreach (VirtualMachine v in h.VMs)
            {
                if (v.Name.ToUpper() == vmName.ToUpper())
                {
                    vm = v;
                    break;
                }
            }
            if (vm != null)
            {
                foreach (VHD vhd in vm.VHDs)
                {
                    VHDInfo vhdInfo = new VHDInfo(h, vhd.Path);
                    vhds.Add(vhdInfo);
                }
            }

            return vm;
        }

        private VirtualMachine createNewVM(Host h, Physical.Computer hostComputer, String vmName, VMMetaInfo vmInfo, List<ResourceAllocationSettingData> vmSettings, String baseVHDPath, out List<VHDInfo> newVHDs, int genType)
        {                    
            // The VM is created before its disks. Creating a VHD throws after this point leaves a
            // VM without disks on the host.
            VirtualMachine vm = VirtualMachine.CreateVM(h, vmName, vmSettings, null, genType);
            newVHDs = new List<VHDInfo>();

            String filenameSeed = MiscUtil.cleanseString(vmName);

            if (baseVHDPath.EndsWith("\\") == false)
                baseVHDPath += "\\";

            // Files are named "<folder>\\<cleansed VM name>-<index><ext>", and a trailing
            // backslash is added to the folder first. Example: "D:\\VHDs" gives
            // "D:\\VHDs\\<name>-0.vhdx".
            baseVHDPath = baseVHDPath + filenameSeed + "-";

            int i = 0;
            String extVHD = ".vhd";
            if (h.supportsVHDX())
            {
                extVHD = ".vhdx";
            }
            foreach (qVBD vbd in vmInfo.vbds)
            {
                String potentialFile = baseVHDPath + i + extVHD;
                // A name clash appends the index to the base and keeps the change for later disks.
                // A clash at index 0 gives "<name>-00", and disk 1 then becomes "<name>-01".
                while (hostComputer.remoteFileExists(potentialFile))
                {
                    baseVHDPath += i;
                    potentialFile = baseVHDPath + i + extVHD;
                }

                // handles Gen1+2 VHDX scenarios
                VHDInfo vhdInfo = h.createVHD(potentialFile, (ulong)vbd.size);
                newVHDs.Add(vhdInfo);

                i++;
            }

		    // Make VM match what we had before
            if(vmInfo.isGen2)
            {
                // if secureboot was disabled on the source, disable it here too
                if (vmInfo.Platform.ContainsKey("SecureBoot"))
                {
                    // Only Secure Boot is matched here. The EFI boot file handling applies to
                    // restores, not new replicas.
                    if (vmInfo.Platform["SecureBoot"] == "false")
                    {
                        vm.disableSecureBoot();
                    }
                }
            }

            return vm;
        }

        /// <summary>
        /// Uses the same slot order as the restore path: Gen2 on SCSI; Gen1 on IDE0 slots 0–1, then
        /// IDE1 slots 0–1, then SCSI from the fifth disk.
        /// </summary>
        private void attachVHDsToVM(VirtualMachine vm, List<VHDInfo> vhds)
        {

            int controllerIndex = 0;
            foreach (VHDInfo vhd in vhds)
            {
                if (vm.isGen2())
                {
                    // gen2 VMs can only have one IDE, using SCSI until we find out what doesn't work
                    vm.addVHDToNextSCSIAddress(vhd, controllerIndex);
                }
                else
                {
                    // prefer adding to IDE over SCSI
                    if (controllerIndex <= 1)
                    {
                        vm.addVHDToExistingIDEController(vhd, vm.IDEControllers[0], controllerIndex);
                    }
                    else if (controllerIndex <= 3)
                    {
                        vm.addVHDToExistingIDEController(vhd, vm.IDEControllers[1], controllerIndex - 2);
                    }
                    else
                    {
                        // add to scsi
                        vm.addVHDToNextSCSIAddress(vhd, controllerIndex);
                    }
                }
                controllerIndex++;
            }
        }


        // Connect -- the VM doesn't need guest tools for basic connectivity, this should never fail
        private Physical.Computer connectToRemoteSystem()
        {
            // Connects to the guest by its AccessIP with the VM's auth profile. Failures are
            // rethrown with the VM name added.
            if (String.IsNullOrEmpty(JVD.AccessIP))
            {
                throw new Exception("No accessible IPs found for " + JVD.Name);
            }
            else
            {
                try
                {
                    Physical.Computer computer = new Physical.Computer();
                    computer.ComputerName = JVD.AccessIP;
                    AuthProfile ap = DBManager.Instance.getAuth(JVD.AuthProfile);
                    computer.Username = ap.Username;
                    computer.Password = ap.Password;
                    computer.Domain = ap.Context;
                    computer.VMID = this.VMID;
                    computer.testConnections();
                    computer.populateInfo();
                    computer.isOSSupported();
                    return computer;
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to connect to " + JVD.Name + ", " + e.Message);
                }
            }
        }

        /// <summary>
        /// Always stamps the VM record with the current epoch time, writes the serialized backup
        /// options into the job and saves it. Then it saves the VM record. For backup-type jobs,
        /// including replication that also ran a backup, the VM record's Version, Action and Format
        /// are reset first.
        /// </summary>
        public void updateJobInfo(BackupOptions bo, VMMetaInfo mi)
        {
            // update the vm's timestamps etc
            JVD.Timestamp = NativeImpl.toEpoch(System.DateTime.Now);
            this.Job.JobOptions = bo.serialize();
            NativeImpl.setJob(Job);

            if (Job.JobType == JobType.BACKUP ||
                Job.JobType == JobType.QUORUMHYBRIDBACKUP ||
                Job.JobType == JobType.SNAPSHOT || 
                (Job.JobType == JobType.REPLICATE && RestoreOptions.runBackup))
            {
                JVD.Version = -1;
                JVD.Action  = VmAction.NONE;
                JVD.Format  = 1;
            }

            NativeImpl.setVm(JVD);
        }

        /// <summary>
        /// Builds restore metadata from the Hyper-V VM itself rather than from inside the guest.
        /// Memory is taken as MB unless the units are "GB": 2048 MB gives 2147483648 bytes, and
        /// every memory field gets that value. One empty interface is added per NIC and one
        /// bootable type-1 device per VHD, in the VM's VHD order.
        /// </summary>
        private VMMetaInfo getMetaInfo(VirtualMachine vm)
        {
            VMMetaInfo result = new VMMetaInfo();
            
            result.CPUpriority = 0;
            result.NumCPUs = vm.Processors.Count;

            // convert memory to bytes
            long memorySize = (long)vm.Memory.Settings.VirtualQuantity * 1024 * 1024;
            if (vm.Memory.Settings.AllocationUnits == "GB")
            {
                memorySize *= 1024; 
            }
            result.Memory = memorySize;
            result.MemoryDynamicMax = memorySize;
            result.MemoryDynamicMin = memorySize;
            result.MemoryStaticMax = memorySize;
            result.MemoryStaticMin = memorySize;
            result.MemoryTarget = memorySize;

            result.Name = JVD.Name;
            result.Description = "Alike restore from Hyper-V";
            result.Uuid = JVD.Uuid;

            // since we are really creating a new VM, we need to setup the a new VIFs and VHDs for it
            result.Platform = new Dictionary<string, string>();
            // These platform flags are fixed values, not read from the VM.
            result.Platform.Add("nx", "true");
            result.Platform.Add("pae", "true");
            result.Platform.Add("acpi", "true");
            result.Platform.Add("viridian", "true");
            result.Platform.Add("apic", "true");

            if (vm.isGen2())
            {
                Interop.saveJobEntryBadDebug((long)JobID, "ADDING GEN2 MetaInfo");
                result.Platform.Add("Microsoft:Hyper-V:SubType:2", "true");
                result.isGen2 = true;

                // secure boot: if we turn it off in the new restored VM we may wind up with
                // users who are unable to boot their backup in production
                if (vm.hasSecureBoot())
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "Enabling SecureBoot");
                    result.Platform.Add("SecureBoot", "true");
                }
                else
                {
                    Interop.saveJobEntryBadDebug((long)JobID, "Disabling SecureBoot");
                    result.Platform.Add("SecureBoot", "false");
                }

                // only saving an EFI setting IF the bootloader is non standard to this os version
                String bootString = vm.getEFIBootString();
                if (!String.IsNullOrEmpty(bootString))
                {
                    Interop.saveJobEntryBad((long)JobID, 2, "Warning: Detected custom EFI bootloader for this VM.  Hyper-v limitations may require manual steps to boot this restored VM.");
                    result.Platform.Add("EFIBootFile", bootString);
                }
            }

            result.HVMBootParams = new Dictionary<string, string>();
            result.HVMBootParams.Add("order", "dc");

            result.HVMBootPolicy = "BIOS order";

            foreach (NIC nic in vm.NICs)
            {
                qVIF vif = new qVIF();
                result.vifs.Add(vif);
            }
            // Setup the VBDs, ISOs only matter on initial deploy
            foreach (VHD vhd in vm.VHDs)
            {
                qVBD vbd = new qVBD();
                vbd.bootable = true;
                vbd.description = vhd.Type.ToString();
                vbd.size = vhd.Size;
                vbd.name =  vhd.Name;
                // Type1 type
                vbd.type = 1;
                result.vbds.Add(vbd);
            }
            
            return result;
        }

        private BackupResults performMunge(List<String> disksToMunge, VM_Host pair, mungeOptions opt, Physical.AgentBackupManager abm)
        {
            // Metadata and disk sizes come from the live VM, in its VHD order. That order has to
            // match the snapshot paths in disksToMunge.
            VMMetaInfo meta = getMetaInfo(pair.vm);

            // Serialize the disk format
            List<ulong> diskSizes = new List<ulong>();
            foreach (VHD aV in pair.vm.VHDs)
            {
                diskSizes.Add((ulong)aV.Size);
            }

            // Queue depth is twice the thread count, e.g. 6 threads give 12.
            opt.numThreads = this.m_numMungerThreads;
            opt.queueDepth = this.m_numMungerThreads * 2;

            BackupResults result = new BackupResults();
            BackupOptions bo = new BackupOptions();

            // The job and VM records are always updated, even if the backup throws. The job
            // options are read before the backup, so a failure writes them back as they were.
            try
            {
                // Get the bounds, if they exist
                if (this.Job.JobOptions != "")
                {
                    try
                    {
                        bo.deserialize(this.Job.JobOptions);
                    }
                    catch { }
                }

                // Backs up the given VHD paths through the host computer. The VM record's MetaInfo
                // changes only after this call succeeds.
                result = abm.executeVHDBackup(pair.host.Computer, disksToMunge, diskSizes, meta, opt);
                // serialize the VM's info back up to VMMetaInfo
                this.JVD.MetaInfo = SerializerHelper.Serialize<VMMetaInfo>(meta);
            }
            finally
            {
                // The job and VM records are always written back, even if the backup threw.
                updateJobInfo(bo, meta);
            }
            return result;
        }

        private void unmountVHDsFromHost(List<LocalMount> mountedVHDs, bool deleteWhenDone)
        {
            // Each VHD is tried up to six times with a one-second pause after each of the first
            // five failures. A VHD that still fails is logged and the loop moves on to the next
            // one.
            foreach (LocalMount vhd in mountedVHDs)
            {
                // try up to unmount 5 times
                int tries = 0;
                while (tries <= 5)
                {
                    try
                    {
                        Interop.saveJobEntryBadDebug((long)JobID, "Un-mounting VHD " + vhd.SystemDeviceName + " from Host");
                        vhd.Image.UnPlug();

                        break;
                    }
                    catch (Exception e)
                    {
                        tries++;
                        if (tries > 5)
                        {
                            Interop.saveJobEntryBad((long)JobID, 1, "Failed to unmount VHD: " + e.Message);
                            break;
                        }
                        else
                        {
                            // wait a second, maybe things aren't all set up yet
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a VM with the host it was actually found on. After findVMAndHost's cross-host
        /// search that may not be HostServer, so later host work uses host.
        /// </summary>
        private class VM_Host
        {
            public VirtualMachine vm;
            public Host host;
        }

        /*
         * UNIMPLEMENTABLE METHODS AMONG ALL TOOLS!
         */

        public void performBenchmark(bool quick)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void performFileRestore()
        {
            throw new Exception("The method or operation is not implemented.");
        }

    }
}
