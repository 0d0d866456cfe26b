/*
 * Models one Hyper-V guest as a lazily filled object graph over WMI. Properties such as
 * controllers, disks, NICs, processors, memory and snapshots query the host's virtualization
 * namespace on first read and keep the wrapped results until refresh sets the cache fields back to
 * null. Most operations branch on whether the host's OS name contains "2012". In that case they
 * use the v2 methods (DefineSystem, AddResourceSettings, ModifyResourceSettings, the snapshot
 * service), and otherwise the older v1 methods. Edits follow one pattern: fetch a settings object,
 * change its properties, serialize it to text, pass it to a management-service method, then wait
 * on the returned job and throw HyperVJobException if the job fails. Disks are attached in two
 * steps: a synthetic drive is added under a controller, and its returned path becomes the Parent
 * of the virtual hard disk resource.
 */
using System;
using System.Collections.Generic;
using System.Management;
using TalriRen.HyperV.WMI;
namespace TalriRen {namespace HyperV { namespace Computer {
    
#region Classes
	/// <summary>
	/// Inherits Host, ComputerSystem, CurrentState and changeState from VirtualComputer. Every WMI
	/// lookup below starts from ComputerSystem.LateBoundObject and the host's VirtualizationScope,
	/// and every service call goes through Host.ManagementServices.
	/// </summary>
	public class VirtualMachine : VirtualComputer {

        //Fields---------------------------------------------------------
        private const Int32 MAX_SCSI_CONTROLLERS = 4;
        /// <summary>
        /// The snapshot type that snapshotVMV2 passes to CreateSnapshot.
        /// </summary>
        private const UInt16 SnapshotTypeRecovery = 32768;
        /// <summary>
        /// The list and object fields below are lazy caches. Null means not yet queried, and the
        /// matching property fills its field on first read. refresh resets all of them to null, so
        /// the next read goes back to WMI.
        /// </summary>
        private List<IDEController> m_ideControllers = null;
        private List<SCSIController> m_scsiControllers = null;
        private List<VHD> m_vhds = null;
        private IntegrationServices m_IS = null;
        private List<Snapshot> m_snapshots = null;
        private VirtualSystemSettingData m_currentVirtualSystemSettingData = null;
        private SummaryInformation m_summaryInfo = null;
        private List<NIC> m_nics = null;
        private List<Processor> m_processors = null;
        private Memory m_memory = null;
        /// <summary>
        /// Generation cache for isGen2. 0 means not yet determined, 1 means generation 1 or the
        /// lookup failed, and 2 means generation 2. refresh does not reset it, so the value read
        /// first stays for the life of this object.
        /// </summary>
        private int m_GenType = 0;

        //Return True if this is a G2 VM
        public bool isGen2()
        {
            // The lookup runs only while the cache is 0. The field is set to 1 before the try, so
            // an exception swallowed by the empty catch leaves the VM cached as generation 1
            // instead of being retried on each call.
            if (m_GenType == 0)
            {
                m_GenType = 1;
                String gen = null;
                try
                {
                    gen = (string)getVmSettings()["VirtualSystemSubtype"];
                    if (!String.IsNullOrEmpty(gen))
                    {
                        // A subtype such as "Microsoft:Hyper-V:SubType:2", which CreateVM2 writes
                        // for genType 2, contains "SubType:2" and sets the cache to 2. Any other
                        // text, or a null or empty subtype, leaves it at 1.
                        if (gen.Contains("SubType:2"))
                        {
                            m_GenType = 2;
                        }
                    }
                }
                catch { }
            }
            if (m_GenType == 2)
            {
                return true;
            }
            return false;
        }

        //Return the EFI Boot Order if In the form of full path|Boot Manager String
        public String getEFIBootString()
        {
            // Stays null unless the VM is generation 2, has more than two boot sources, and its
            // first BootSourceOrder entry refers to a BootSourceType 3 source. That source's path
            // must contain bootmgfw.efi and its description must be exactly "Windows Boot
            // Manager". In that case the result is path and description joined by "|", for example
            // "\EFI\Microsoft\Boot\bootmgfw.efi|Windows Boot Manager".
            String EFIBootString = null;

            //Only works for gen2.  Gen1 passthru to null
            if (isGen2())
            {
                UInt16[] bootOrder = (UInt16[])getVmSettings()["BootOrder"];
                // getVmSettings is called again for each property read, so on 2012 hosts each read
                // goes through a separate HVWmiUtils lookup. Only the first BootSourceOrder entry
                // is matched below.
                String[] bootSourceOrder = (String[])getVmSettings()["BootSourceOrder"];

                // With two or fewer entries the search is skipped and null is returned. This check
                // sits outside the try, so a null BootSourceOrder throws NullReferenceException to
                // the caller rather than being caught.
                if (bootSourceOrder.Length > 2)
                {
                    try
                    {
                        ManagementObjectCollection bootSources = getVmSettings().GetRelated("Msvm_BootSourceSettingData");
                        // If no source of type 3 is found, this placeholder text remains in
                        // InstanceID. The Contains test against the first boot entry is then not
                        // expected to match, and null is returned.
                        String InstanceID = "not a real thing to find at all";
                        String path = "";
                        String description = "";
                        // When several sources have BootSourceType 3, each one overwrites
                        // InstanceID, path and description. The last one enumerated is the one
                        // compared.
                        foreach (ManagementObject bootSourcePDC in bootSources)
                        {
                            if (bootSourcePDC["BootSourceType"].ToString() == "3")
                            {
                                InstanceID = bootSourcePDC["InstanceID"].ToString();
                                // Only the text after the last backslash is kept. An InstanceID of
                                // "Microsoft:A\B\C" becomes "C", which is then searched for inside
                                // the first BootSourceOrder entry.
                                string[] inst = InstanceID.Split('\\');
                                InstanceID = inst[inst.Length - 1];
                                path = bootSourcePDC["FirmwareDevicePath"].ToString();
                                description = bootSourcePDC["BootSourceDescription"].ToString();
                            }
                        }
                        if (bootSourceOrder[0].Contains(InstanceID))
                        {
                            if ((path.Contains("bootmgfw.efi")) && (description == "Windows Boot Manager"))
                            {
                                EFIBootString = path + "|" + description;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any WMI, cast or null-property failure inside the try is written to the
                        // console. The method then falls through and returns null.
                        Console.WriteLine("YOU SUCK: " + e.Message);

                    }
                }
            }
            return EFIBootString;
        }

        //Return True if this VM has SecureBoot Available.  Return False if it is Disabled or  if it is not Gen2 VM
        public bool hasSecureBoot()
        {

            if (isGen2())
            {
                // SecureBootEnabled is unboxed directly, so a null property value throws
                // NullReferenceException rather than yielding false. Generation 1 machines never
                // read the property.
                bool SecureBoot = (bool)getVmSettings()["SecureBootEnabled"];
                return SecureBoot;
            }
           
            return false;
        }

        //Disable Secure Boot on a Gen2 VM
        public void disableSecureBoot()
        {
            if (isGen2())
            {
                // Settings are fetched fresh from the computer system, SecureBootEnabled is
                // cleared, and the object is handed to modifyVirtualSystemSettings, which passes
                // it to ModifySystemSettings. Generation 1 machines are left untouched.
                ManagementObject computerSystem = ComputerSystem.LateBoundObject;
                using (ManagementObject ovms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
                using (ManagementObject settings = HVWmiUtils.GetVirtualMachineSettings(computerSystem))
                {
                    settings["SecureBootEnabled"] = false;
                    modifyVirtualSystemSettings(settings);
                }
            }
        }

        //Set Custom Efi Boot File.  Enter the full path to the file and the String use it by.
        public void setCustomEfiFile(String path, String description)
        {
            if (isGen2())
            {
                // Every BootSourceType 3 source is processed in turn. For each one the first
                // BootSourceOrder entry is rewritten to point at that source and submitted, so
                // with several such sources the last one processed ends up first.
                ManagementObjectCollection bootSources = getVmSettings().GetRelated("Msvm_BootSourceSettingData");
                foreach (ManagementObject bootSources_PDC in bootSources)
                {
                    if (bootSources_PDC["BootSourceType"].ToString() == "3")
                    {
                        bootSources_PDC["FirmwareDevicePath"] = path;
                        bootSources_PDC["OtherLocation"] = path;
                        bootSources_PDC["BootSourceDescription"] = description;
                        String[] bootOrder = (String[])getVmSettings()["BootSourceOrder"];
                        String BootSourceID = bootSources_PDC["InstanceID"].ToString();
                        // The entry is cut at the first "Microsoft:", and everything from there is
                        // replaced by this source's InstanceID plus a trailing backslash. For
                        // example, "PREFIXMicrosoft:OLD" with InstanceID "Microsoft:NEW" becomes
                        // "PREFIXMicrosoft:NEW\". If the entry has no "Microsoft:", IndexOf
                        // returns -1 and Substring throws ArgumentOutOfRangeException.
                        int pos = bootOrder[0].IndexOf("Microsoft:");

                        String placeat = bootOrder[0].Substring(0, pos);
                        bootOrder[0] = placeat + BootSourceID + "\\";
                        ManagementObject computerSystem = ComputerSystem.LateBoundObject;
                        using (ManagementObject ovms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
                        using (ManagementObject settings = HVWmiUtils.GetVirtualMachineSettings(computerSystem))
                        {
                            // The rewritten array goes into a freshly fetched settings object, not
                            // the one bootOrder was read from. That object is what
                            // modifyVirtualSystemSettings submits.
                            settings["BootSourceOrder"] = bootOrder;
                            modifyVirtualSystemSettings(settings);
                        }
                    }
                }
            }
        }

        //Properties-----------------------------------------------------
        public SummaryInformation SummaryInfo{
            get{
                if(m_summaryInfo == null){
                }
                return m_summaryInfo;
            }
        }

        public VirtualSystemSettingData CurrentVirtualSystemSettingData{
            get{
                if(m_currentVirtualSystemSettingData == null){
                    ManagementObject ct = ComputerSystem.LateBoundObject;
                    ManagementObject msds = null;

                    // Follows the Msvm_SettingsDefineState association from the computer system to
                    // its settings. Anything other than exactly one result throws with the count
                    // in the message, so the loop below sees a single candidate.
                    ManagementObjectCollection cts = ct.GetRelated(   "Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, "SettingData",  "ManagedElement", false, null);
                    if(cts.Count != 1){
                        throw new Exception(string.Format("{0} instance of Msvm_VirtualSystemSettingData was found", cts.Count));
                    }
                    foreach(ManagementObject m in cts){
                        // On 2012 hosts the candidate is accepted by its VirtualSystemType prefix;
                        // on other hosts only a SettingType of 3 is accepted. If the single
                        // candidate fails its test, msds stays null and the wrapper below is built
                        // around null.
                        if (this.Host.OSName.Contains("2012"))
                        {
                            if (m["VirtualSystemType"].ToString().StartsWith("Microsoft:Hyper-V:System:"))
                            {
                                msds = m;
                                break;
                            }
                        }else
                        {
                            if (Convert.ToInt32(m["SettingType"]) == 3) //SettingType = 3 is for Current setting
                            {
                                msds = m;
                                break;
                            }
                        }
                    }
                    // The wrapper is cached until refresh clears it or modifyVirtualSystem
                    // replaces it with the settings the service returns.
                    m_currentVirtualSystemSettingData = new VirtualSystemSettingData(msds);
                }
                return m_currentVirtualSystemSettingData;
            }
        }

        public List<Snapshot> Snapshots
        {
            get{
                if(m_snapshots == null){
                    m_snapshots = new List<Snapshot>();
                    ManagementObject ct = ComputerSystem.LateBoundObject;
                    // Each settings object linked to the computer system through
                    // Msvm_ElementSettingData becomes a Snapshot, in WMI enumeration order.
                    // getLatestSnapshot takes the last entry of this list as the newest snapshot.
                    foreach(ManagementObject m in ComputerSystem.LateBoundObject.GetRelated(   "Msvm_VirtualSystemSettingData", "Msvm_ElementSettingData", null, null, "SettingData",  "ManagedElement", false, null)){
                        m_snapshots.Add(new Snapshot(this, new VirtualSystemSettingData(m)));
                    }
                }
                return m_snapshots;
            }
        }

		public List<NIC> NICs
        {
            get
            {
                if(m_nics == null){
                    m_nics = new List<NIC>();
                    ManagementObject vsSettings = getVmSettings();
                    // Emulated adapters are listed first, then synthetic ones. Both wrappers
                    // receive null as their third argument.
                    ManagementObjectCollection adapters = vsSettings.GetRelated("Msvm_EmulatedEthernetPortSettingData");
                    foreach(ManagementObject adapter in adapters) {
                        // NICs here re-enters this getter. Because m_nics was already assigned
                        // above, the getter just returns that list, so each adapter lands in the
                        // list being built and no second enumeration starts.
                        NICs.Add(new EmulatedNIC(this,new EmulatedEthernetPortSettingData(adapter),null));
                    }
                    adapters = vsSettings.GetRelated("Msvm_SyntheticEthernetPortSettingData");
                    foreach(ManagementObject adapter in adapters) {
                        NICs.Add(new SyntheticNIC(this,new SyntheticEthernetPortSettingData(adapter),null));
                    }
                }
                return m_nics;
            }
        }

        /// <summary>
        /// Returns the VM's current settings object. On 2012 hosts it is looked up through
        /// HVWmiUtils on each call. On other hosts it is the cached
        /// CurrentVirtualSystemSettingData, so in-memory edits to it survive between calls until
        /// refresh.
        /// </summary>
        private ManagementObject getVmSettings() {
            ManagementObject vsSettings = null;
            if (this.Host.OSName.Contains("2012"))
            {
                ManagementObject cs = ComputerSystem.LateBoundObject;
                vsSettings = HVWmiUtils.GetVirtualMachineSettings(cs);
            }
            else
            {
                vsSettings = CurrentVirtualSystemSettingData.LateBoundObject;
            }
            return vsSettings;
        }

		public List<Processor> Processors
        {
            get
            {
                if(m_processors == null){
                    m_processors = new List<Processor>();
                    ManagementObject processorSettings = getVmSettings();
                    ManagementObjectCollection processors = processorSettings.GetRelated("Msvm_ProcessorSettingData");
                    foreach(ManagementObject processor in processors) {
                        // One settings object holds the machine's virtual processor count.
                        for (ulong n = 0; n < Convert.ToUInt64(processor["VirtualQuantity"]); n++)
                        {
                            // Each settings object contributes one entry per unit of
                            // VirtualQuantity. A quantity of 4 yields four Processor objects, each
                            // with its own ProcessorSettingData wrapper over the same WMI object.
                            m_processors.Add(new Processor(this,new ProcessorSettingData(processor),null));
                        }
                    }
                }
                return m_processors;
            }
        }

		public Memory Memory
        {
            get
            {
                if(m_memory == null){
                    MemorySettingData MSD = null;
                    ManagementObject memorySettings = getVmSettings();
                    // Only the first related MemorySettingData and the first related Msvm_Memory
                    // are used. When an association yields nothing, the matching argument passed
                    // to the Memory constructor is null.
                    foreach (ManagementObject x in memorySettings.GetRelated("Msvm_MemorySettingData"))
                    {
                        MSD = new MemorySettingData(x);
                        break;
                    }

                    // The WMI prefix is required because the unqualified Memory in this class is
                    // the three-argument type constructed below.
                    WMI.Memory mem = null;
                    foreach (ManagementObject x in memorySettings.GetRelated("Msvm_Memory"))
                    {
                        mem = new WMI.Memory(x);
                        break;
                    }
                    m_memory = new Memory(this,MSD,mem);
                }
                return m_memory;
            }
        }

		public IntegrationServices IS{
            get{
                if(m_IS == null){
                    m_IS = new IntegrationServices(this);
                }
                return m_IS;
            }
        }

		public List<SCSIController> SCSIControllers
        {
            get
            {
                if(m_scsiControllers == null){
                    m_scsiControllers = new List<SCSIController>();

                    // Both branches keep only resources of type SCSI_Controller whose subtype
                    // names the synthetic SCSI controller. The subtype text differs between the v2
                    // form ("Microsoft:Hyper-V:...") and the v1 form, so each branch compares
                    // against its own string.
                    if (this.Host.OSName.Contains("2012"))
                    {
                        ManagementObject cs = ComputerSystem.LateBoundObject;
                        using (ManagementObject vms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
                        using (ManagementObject vsSettings = HVWmiUtils.GetVirtualMachineSettings(cs))
                        {
                            foreach (ManagementObject ctrlPDC in vsSettings.GetRelated("Msvm_ResourceAllocationSettingData"))
                            {
                                ResourceAllocationSettingData ctrl = new ResourceAllocationSettingData(ctrlPDC);
                                if (ctrl.ResourceType == ResourceAllocationSettingData.ResourceType_Defs.SCSI_Controller && ctrl.ResourceSubType == "Microsoft:Hyper-V:Synthetic SCSI Controller")
                                {
                                    m_scsiControllers.Add(new SCSIController(this, ctrl));

                                }
                            }
                        }
                    }
                    else
                    {
                        ManagementObject vsSettings = CurrentVirtualSystemSettingData.LateBoundObject;
                        ManagementObjectCollection ctrls = vsSettings.GetRelated("Msvm_ResourceAllocationSettingData");
                        foreach (ManagementObject ctrlPDC in ctrls)
                        {
                            ResourceAllocationSettingData ctrl = new ResourceAllocationSettingData(ctrlPDC);
                            if(ctrl.ResourceType == ResourceAllocationSettingData.ResourceType_Defs.SCSI_Controller && ctrl.ResourceSubType == "Microsoft Synthetic SCSI Controller") {
                                m_scsiControllers.Add(new SCSIController(this,ctrl));
                            }
                        }
                    }
                }
                return m_scsiControllers;
            }
        }

		public List<IDEController> IDEControllers{
            get{
                if(m_ideControllers == null){
                    m_ideControllers = new List<IDEController>();

                    // Same filtering as SCSIControllers, matching the emulated IDE controller
                    // subtype spelled the v2 way on 2012 hosts and the v1 way otherwise.
                    if (this.Host.OSName.Contains("2012"))
                    {
                        ManagementObject cs = ComputerSystem.LateBoundObject;
                        using (ManagementObject vms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
                        using (ManagementObject vsSettings = HVWmiUtils.GetVirtualMachineSettings(cs))
                        {
                            foreach (ManagementObject ctrlPDC in vsSettings.GetRelated("Msvm_ResourceAllocationSettingData"))
                            {
                                ResourceAllocationSettingData ctrl = new ResourceAllocationSettingData(ctrlPDC);
                                if (ctrl.ResourceType == ResourceAllocationSettingData.ResourceType_Defs.IDE_Controller && ctrl.ResourceSubType == "Microsoft:Hyper-V:Emulated IDE Controller")
                                {
                                    m_ideControllers.Add(new IDEController(this, ctrl));
                                }
                            }
                        }
                    }
                    else
                    {
                        ManagementObject vsSettings = CurrentVirtualSystemSettingData.LateBoundObject;
                        ManagementObjectCollection ctrls = vsSettings.GetRelated("Msvm_ResourceAllocationSettingData");
                        foreach (ManagementObject ctrlPDC in ctrls)
                        {
                            ResourceAllocationSettingData ctrl = new ResourceAllocationSettingData(ctrlPDC);
                            if (ctrl.ResourceType == ResourceAllocationSettingData.ResourceType_Defs.IDE_Controller && ctrl.ResourceSubType == "Microsoft Emulated IDE Controller")
                            {

                                m_ideControllers.Add(new IDEController(this, ctrl));
                            }
                        }
                    }
                }
                return m_ideControllers;
            }
        }

		public virtual List<VHD> VHDs{
			get{
				// An empty list is treated like an unloaded one. A VM with no hard disks therefore
				// repeats the WMI query on every read instead of caching the empty result.
				if(m_vhds == null || m_vhds.Count == 0){
                    m_vhds = new List<VHD>();

                    if (this.Host.OSName.Contains("2012"))
                    {
                        ManagementObject cs = ComputerSystem.LateBoundObject;
                        using (ManagementObject vms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
                        using (ManagementObject vsSettings = HVWmiUtils.GetVirtualMachineSettings(cs))
                        {
                            // On 2012 hosts, disks are the related
                            // Msvm_StorageAllocationSettingData objects, read through the
                            // ResourceAllocationSettingData wrapper and kept when the subtype
                            // names a virtual hard disk. The other branch filters ordinary
                            // allocation settings by resource type 21 and the v1 disk subtype.
                            foreach (ManagementObject diskPDC in vsSettings.GetRelated("Msvm_StorageAllocationSettingData"))
                            {
                                ResourceAllocationSettingData disk = new ResourceAllocationSettingData(diskPDC);
                                if (disk.ResourceSubType == "Microsoft:Hyper-V:Virtual Hard Disk")
                                {
                                    m_vhds.Add(new VHD(this, disk));
                                }
                            }
                        }
                    }
                    else
                    {
                        ManagementObject vsSettings = getVmSettings();
                        ManagementObjectCollection ctrls = vsSettings.GetRelated("Msvm_ResourceAllocationSettingData");
                        foreach (ManagementObject ctrlPDC in ctrls)
                        {
                            ResourceAllocationSettingData ctrl = new ResourceAllocationSettingData(ctrlPDC);
                            if (ctrl.ResourceType == 21 && ctrl.ResourceSubType == "Microsoft Virtual Hard Disk")
                            {
                                m_vhds.Add(new VHD(this, ctrl));
                            }
                        }
                    }
				}
				return m_vhds;
			}
		}

        public string ConfigurationFileLocations{
            get
            {
                // Plain concatenation with no separator inserted. A DefaultExternalDataRoot of
                // "D:\VMs\" and a computer-system Name of "ABC" give "D:\VMs\ABC.xml", so the root
                // must already end with a path separator.
                String root = Host.ManagementServices.ManagementServiceSettings.DefaultExternalDataRoot + ComputerSystem.Name + ".xml";
                return root;
            }
        }

        public VirtualMachine(ComputerSystem computerSystem, Host host):base(host, computerSystem){
            this.IPs = computerSystem.IPs;
        }

        /// <summary>
        /// Shares the source VM's cached lists and objects by reference, so changes to those lists
        /// show in both instances. The NIC, processor and memory caches and the generation value
        /// are not copied; they are queried again on first use.
        /// </summary>
        public VirtualMachine(VirtualMachine vm):this(vm.ComputerSystem,vm.Host){
            this.m_ideControllers = vm.m_ideControllers;
            this.m_scsiControllers = vm.m_scsiControllers;
            this.m_vhds = vm.m_vhds;
            this.m_IS = vm.m_IS;
            this.m_currentVirtualSystemSettingData = vm.m_currentVirtualSystemSettingData;
            this.m_snapshots = vm.m_snapshots;
            this.m_summaryInfo = vm.m_summaryInfo;
        }

        public bool turnOn(){
            // Returns true without acting when the VM is already Enabled as well as when it is
            // Starting. Otherwise it returns the result of changeState to Enabled.
            if (!((CurrentState == State.Starting) || (CurrentState == State.Enabled)))//don't try to start a VM thats currently staring
                return this.changeState(State.Enabled);
            return true;
        }

        public bool turnOff()
        {
            // Mirror of turnOn: already Disabled or Stopping returns true. Otherwise the result of
            // changeState to Disabled is returned.
            if (!((CurrentState == State.Disabled) || (CurrentState == State.Stopping)))//don't try to stop a VM thats currently stopping
                return this.changeState(State.Disabled);
            return true;
        }

        public void rename(string newName){
            // The name must be set on the cached settings object before the call, because
            // modifyVirtualSystem serializes that same object. In the reverse order the old name
            // would be sent.
            CurrentVirtualSystemSettingData.LateBoundObject["ElementName"] = newName;
            modifyVirtualSystem();
        }

        public void setStaticMemoryMB(long amount)
        {
            if (this.Host.OSName.Contains("2012"))
            {
                setStaticMemoryMBV2(amount);
            }
            else
            {
                setStaticMemoryMBV1(amount);
            }
        }

        public void setStaticMemoryMBV1(long amount){
            ManagementObject settings = CurrentVirtualSystemSettingData.LateBoundObject;

            foreach(ManagementObject setting in settings.GetRelated("Msvm_MemorySettingData")){
                // Limit, VirtualQuantity and Reservation all get the same amount, so the memory is
                // fixed at one size. Only the first related MemorySettingData is changed, nothing
                // happens when there is none, and the Memory cache is not cleared.
                setting["Limit"] = amount;
                setting["VirtualQuantity"] = amount;
                setting["Reservation"] = amount;
                this.modifyVirtualSystemResources(setting);
                break;
            }
        }

        public void setStaticMemoryMBV2(long amount)
        {
            // Differs from V1 only in where the settings come from: a fresh HVWmiUtils lookup
            // instead of the cached object. modifyVirtualSystemResources itself picks the v2
            // ModifyResourceSettings method on 2012 hosts.
            ManagementObject cs = ComputerSystem.LateBoundObject;
            using (ManagementObject vms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
            using (ManagementObject settings = HVWmiUtils.GetVirtualMachineSettings(cs))
            {
                foreach (ManagementObject setting in settings.GetRelated("Msvm_MemorySettingData"))
                {
                    setting["Limit"] = amount;
                    setting["VirtualQuantity"] = amount;
                    setting["Reservation"] = amount;
                    this.modifyVirtualSystemResources(setting);
                    break;
                }
            }
        }

        public void setProcessorCount(int num)
        {
            if (this.Host.OSName.Contains("2012"))
            {
                setProcessorCountV2(num);
            }
            else
            {
                //Server 2008R2
                setProcessorCountV1(num);
            }
        }

        public void setProcessorCountV1(int num)
        {
            ManagementObject settings = CurrentVirtualSystemSettingData.LateBoundObject;

            foreach (ManagementObject setting in settings.GetRelated("Msvm_ProcessorSettingData"))
            {
                // Only the first processor settings object is changed, and its VirtualQuantity
                // becomes the new count. The Processors cache is not cleared, so that property
                // keeps the old count until refresh.
                setting["VirtualQuantity"] = num;
                this.modifyVirtualSystemResources(setting);
                break;
            }
        }

        public void setProcessorCountV2(int num)
        {
            // Same edit as V1, applied to a settings object fetched fresh through HVWmiUtils.
            // Again, only the first ProcessorSettingData is changed.
            ManagementObject cs = ComputerSystem.LateBoundObject;
            using (ManagementObject vms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
            using (ManagementObject settings = HVWmiUtils.GetVirtualMachineSettings(cs))
            {
                foreach (ManagementObject setting in settings.GetRelated("Msvm_ProcessorSettingData"))
                {
                    setting["VirtualQuantity"] = num;
                    this.modifyVirtualSystemResources(setting);
                    break;
                }
            }
        }

        public void addNIC() {
            if (this.Host.OSName.Contains("2012"))
            {
                addNIC2();
            }
            else
            {
                addNIC1();
            }
        }

        public void addNIC1(){
            // Starts from the default settings of the v1 synthetic Ethernet port pool (resource
            // type 10). If the lookup finds no single pool or no default, it returns null and the
            // next indexer throws NullReferenceException.
            ManagementObject networkAdapterSettingData = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope,10,"Microsoft Synthetic Ethernet Port",null);
            
            networkAdapterSettingData["StaticMacAddress"] = false;
            networkAdapterSettingData["ElementName"] = "New Virtual NIC";
            // A new GUID wrapped in braces, for example "{0f8fad5b-d9cb-469f-a165-70867728950e}".
            // The doubled braces in the format string emit literal brace characters.
            networkAdapterSettingData["VirtualSystemIdentifiers"] = new string[1]{String.Format("{{{0}}}",Guid.NewGuid())};

            ManagementPath resourceAdded;
            // The return code is kept but not checked here. addVirtualSystemResource already
            // throws when the call cannot start or its job fails.
            UInt32 result = addVirtualSystemResource(networkAdapterSettingData, out resourceAdded);
        }

        public void addNIC2()
        {
            ManagementObject cs = ComputerSystem.LateBoundObject;
            using (ManagementObject vms = HVWmiUtils.GetVirtualMachineManagementService(this.Host.VirtualizationScope))
            using (ManagementObject settings = HVWmiUtils.GetVirtualMachineSettings(cs))
            using (ManagementObject syntheticAdapter = GetDefaultSyntheticAdapter(this.Host.VirtualizationScope))
            {
                // ToString("B") gives the same brace-wrapped GUID form that addNIC1 builds by
                // hand. StaticMacAddress false leaves the MAC address to be assigned dynamically.
                syntheticAdapter["VirtualSystemIdentifiers"] = new string[] { Guid.NewGuid().ToString("B") };
                syntheticAdapter["ElementName"] = "New Network Adapter";
                syntheticAdapter["StaticMacAddress"] = false;

                using (ManagementBaseObject diskResource = vms.GetMethodParameters("AddResourceSettings"))
                {
                    // AffectedConfiguration names the VM settings by path. The adapter itself is
                    // passed as embedded WmiDtd20 text, and HVWmiUtils.ValidateOutput judges the
                    // outcome instead of a return-code check.
                    diskResource["AffectedConfiguration"] = settings.Path.Path;
                    diskResource["ResourceSettings"] = new string[] { syntheticAdapter.GetText(TextFormat.WmiDtd20) };
                    using (ManagementBaseObject diskOutput = vms.InvokeMethod("AddResourceSettings", diskResource, null))
                    {
                        HVWmiUtils.ValidateOutput(diskOutput, this.Host.VirtualizationScope);
                    }
                }
            }
        }

        internal static ManagementObject GetDefaultSyntheticAdapter(ManagementScope scope)
        {
            // The primordial pool for the v2 synthetic Ethernet subtype supplies the template. The
            // searcher and pool are disposed on return, while the default object derived from them
            // goes to the caller, which disposes it with using in addNIC2.
            ObjectQuery query = new ObjectQuery("select * from Msvm_ResourcePool where ResourceSubType = 'Microsoft:Hyper-V:Synthetic Ethernet Port' and Primordial = True");
            using (ManagementObjectSearcher resourceSetting = new ManagementObjectSearcher(scope, query))
            using (ManagementObject resourcePool = HVWmiUtils.GetFirstObjectFromCollection(resourceSetting.Get()))
            {
                return HVWmiUtils.GetDefaultObjectFromResourcePool(resourcePool, scope);
            }
        }

             //Creates a VM Snapshot and Returns the setting associated with the Snapshot
        public VirtualSystemSettingData snapshotVMV2()
        {
                // As of 12/9/2013 the CreateSnapshot Method on the Vannilla 2012 was broken. the snapshot operation would fail but
                // still Create an Error.  Workaround change the Snapshot type to SnapshotTypeRecovery = 32768.

            ManagementObject cs = ComputerSystem.LateBoundObject;
            using (ManagementObject oss = HVWmiUtils.GetVirtualMachineSnapshotService(this.Host.VirtualizationScope))
            {
                //Take the next snapshot
                using (ManagementBaseObject inParams = oss.GetMethodParameters("CreateSnapshot"))
                {
                    // SnapshotSettings is an empty string and the type comes from
                    // SnapshotTypeRecovery. A failure reported by ValidateOutput is rethrown as a
                    // plain Exception carrying only the original message.
                    inParams["AffectedSystem"] = cs.Path.Path;
                    inParams["SnapshotSettings"] = "";
                    inParams["SnapshotType"] =  SnapshotTypeRecovery;

                    using (ManagementBaseObject output = oss.InvokeMethod("CreateSnapshot", inParams, null))
                    {
                        try
                        {
                            HVWmiUtils.ValidateOutput(output, this.Host.VirtualizationScope);
                        }
                        catch (System.Exception e)
                        {
                            throw new Exception("Failed to checkpoint VM.  Error: " + e.Message); 
                        }
                    }
                }
            }
            // The new snapshot is not read from the method output. It is looked up afterwards
            // through HVWmiUtils.GetLastSnapshot on the computer system.
            ManagementObject newss = HVWmiUtils.GetLastSnapshot(cs);
            VirtualSystemSettingData latest = new VirtualSystemSettingData(newss);
            return latest;
        }

         //Creates a VM Snapshot and Returns the setting associated with the Snapshot
        public VirtualSystemSettingData snapshotVM(){

            //Use the V2 WMI API as the V1 API has issues with getting a proper reference to the new Snapshot". 
            if (this.Host.OSName.Contains("2012"))
            {
                return snapshotVMV2();
            }

            //The below processing is only valid for 2008R2
            List<VirtualSystemSettingData> before = new List<VirtualSystemSettingData>();
            // The existing snapshot settings are captured before the new snapshot is created, so
            // getLatestSnapshot can compare counts afterwards.
            foreach(Snapshot s in Snapshots){
                before.Add(s.Settings);
            }

            //Create the Snapshot and saved it
            ManagementPath resultingSystem;
            ManagementPath job;
            UInt32 result = Host.ManagementServices.VirtualSystemManagementService.CreateVirtualSystemSnapshot(this.ComputerSystem.Path, out job, out resultingSystem);
            // Completed means the snapshot finished synchronously. Any other code, including
            // Started, leads to waiting on the job, and a failed wait throws HyperVJobException.
            if(result != ReturnCode.Completed){
                //If fail throw an Error.
                Job jobObject = new Job(this.Host);
                if(!jobObject.WaitOnJob(job)) {
                    throw new HyperVJobException("Could not snapshot VM.", jobObject);
                }
            }

            //Return the Latest Snapshot
            //The tricky part here is that the Resulting Snapshot will be last one added to the snapshot list
            return getLatestSnapshot(before);
        }

        //Helper method to update Snapshot list and return the latest snapshot
        private VirtualSystemSettingData getLatestSnapshot(List<VirtualSystemSettingData> snapshots)
        {

            // On 2012 hosts the comparison list is ignored, and the last snapshot reported by
            // HVWmiUtils is returned.
            if (this.Host.OSName.Contains("2012"))
            {
                ManagementObject cs = ComputerSystem.LateBoundObject;
                ManagementObject ss = HVWmiUtils.GetLastSnapshot(cs);
                VirtualSystemSettingData latest = new VirtualSystemSettingData(ss);
                return latest;
            }
            // Clearing the cache makes Snapshots re-enumerate, which also leaves the property
            // current for later callers.
            this.m_snapshots = null;//Clear the saved snapshot list
            List<VirtualSystemSettingData> after = new List<VirtualSystemSettingData>();
            foreach (Snapshot s in Snapshots)
            {
                after.Add(s.Settings);
            }
            VirtualSystemSettingData latest1 = null;
            // Exactly one new entry is expected. With 3 before and 4 after, after[3] is returned.
            // With 5 after (two added) or 3 after (none added), the method throws.
            if (after.Count - snapshots.Count > 1 || after.Count == snapshots.Count)
            {
                throw new Exception("Another party is likely attempting to take or delete snapshots on this system");
            }
            latest1 = after[after.Count - 1];
            return latest1;
        }

        public void deleteVMSnapshotV2(Snapshot snapshot, bool deleteTree)
        {
            ManagementObject cs = ComputerSystem.LateBoundObject;
            using (ManagementObject oss = HVWmiUtils.GetVirtualMachineSnapshotService(this.Host.VirtualizationScope))
            using (ManagementBaseObject inParams = oss.GetMethodParameters("DestroySnapshot"))
            {
                // Only the snapshot's settings path goes to DestroySnapshot. A failure found by
                // ValidateOutput is rethrown with a prefixed message.
                inParams["AffectedSnapshot"] = snapshot.Settings.Path;
                using (ManagementBaseObject output = oss.InvokeMethod("DestroySnapshot", inParams, null))
                {
                    try
                    {
                        HVWmiUtils.ValidateOutput(output, this.Host.VirtualizationScope);
                    }
                    catch (System.Exception e)
                    {
                        throw new Exception("Failed to Delete VM Snapshot.  Error: " + e.Message);
                    }
                }
            }
        }

        public void deleteVMSnapshot(Snapshot snapshot, bool deleteTree)
        {
            if (this.Host.OSName.Contains("2012"))
            {
                deleteVMSnapshotV2(snapshot, deleteTree);
                return;
            }
            ManagementPath job;
            VirtualSystemSettingData snapshotsettings = snapshot.Settings;
            UInt32 result;
            // deleteTree chooses between removing the snapshot together with its subtree and
            // removing only this snapshot. Both return a job path that is waited on below.
            if(deleteTree)
            {
                result = this.Host.ManagementServices.VirtualSystemManagementService.RemoveVirtualSystemSnapshotTree(snapshotsettings.Path, out job);
            } else
            {
                result = this.Host.ManagementServices.VirtualSystemManagementService.RemoveVirtualSystemSnapshot(snapshotsettings.Path,out job);
            }
            //If fired successfully then watch the job (none when the removal completed at once)
            if(result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(this.Host);
                if(!jobObject.WaitOnJob(job)) {
                    throw new HyperVJobException("Could not delete VM Snapshot.", jobObject);
                }
            }else{
                // Any other return code means the removal could not be started. No job is waited
                // on, and a plain Exception is thrown.
                throw new Exception("Could not start Delete Snapshot job");
            }
        }

        private void modifyVirtualSystem(){
            ManagementPath job;
            ManagementPath resultingSystem;
            // Sends the cached settings object, including any edits made to it in memory,
            // serialized as CIM DTD 2.0 text together with the computer-system path.
            UInt32 result = this.Host.ManagementServices.VirtualSystemManagementService.ModifyVirtualSystem(this.ComputerSystem.Path,  CurrentVirtualSystemSettingData.LateBoundObject.GetText(TextFormat.CimDtd20),out job,out resultingSystem);
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(this.Host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not modify virtual system.", jobObject);
                }
            }
            else
            {
                throw new System.Exception("Could not invoke ModifyVirtualSystem method, return value: " + result);
            }
            // After a successful job, the cache is replaced by a wrapper around the resulting
            // settings path, so later reads see what the service stored.
            m_currentVirtualSystemSettingData = new VirtualSystemSettingData(resultingSystem);
        }

        private UInt32 removeVirtualSystemResource(ManagementObject resourceToRemove)
        {
            ManagementObject[] resources = new ManagementObject[1];
            resources[0] = resourceToRemove;
            return removeVirtualSystemResources(resources);
        }

        private UInt32 removeVirtualSystemResources(ManagementObject[] resourcesToRemove)
        {
            ManagementPath[] cimPaths = new ManagementPath[resourcesToRemove.Length];
            for(int i = 0; i < resourcesToRemove.Length; i++){
                cimPaths[i] = resourcesToRemove[i].Path;
            }
            ManagementPath job;
            // The job is waited on whatever code comes back, and a failed wait throws. The raw
            // return code is handed to the caller; removeVHD is the one that interprets it.
            UInt32 result = this.Host.ManagementServices.VirtualSystemManagementService.RemoveVirtualSystemResources(cimPaths, this.ComputerSystem.Path, out job);
            Job jobObject = new Job(this.Host);
            if (!jobObject.WaitOnJob(job))
            {
                throw new HyperVJobException("Could not remove virtual system resource.", jobObject); 
            }
            return result;
        }

        /// <summary>
        /// Single-item form of addResourceSettings, used for the v2 API. The first path the service
        /// reports becomes resourceAdded, or null when it reports none.
        /// </summary>
        private UInt32 addResourceSetting(ManagementObject resourceToAdd, out ManagementPath resourceAdded){
            ManagementObject[] resources = new ManagementObject[1];
            resources[0] = resourceToAdd;
            ManagementPath[] resourcesAdded;
            UInt32 result = addResourceSettings(resources,out resourcesAdded);
            if (resourcesAdded.Length > 0)
            {
                resourceAdded = resourcesAdded[0];
            }
            else
            {
                resourceAdded = null;
            }
            return result;
        }

        private UInt32 addResourceSettings(ManagementObject[] resourcesToAdd, out ManagementPath[] resourcesAdded)
        {
            string[] resources = new string[resourcesToAdd.GetLength(0)];
            int i = 0;
            ManagementPath job;
            foreach (ManagementObject resource in resourcesToAdd)
            {
                resources[i++] = resource.GetText(TextFormat.CimDtd20);
            }

            // AddResouceSettings also receives the scope. Completed or Started leads to waiting on
            // the job, and any other code throws with the value in the message.
            UInt32 result = this.Host.ManagementServices.VirtualSystemManagementService.AddResouceSettings(resources, this.ComputerSystem.Path, out job, out resourcesAdded, this.Host.VirtualizationScope);           
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {

                Job jobObject = new Job(this.Host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not add Virtual System Resources.", jobObject);
                }
            }
            else
            {
                throw new System.Exception("Could not invoke addVirtualSystemResources method, return value: " + result);
            }
            return result;
        }

        /// <summary>
        /// Single-item form of addVirtualSystemResources for the v1 API, with the same rule for
        /// resourceAdded: the first reported path, or null when none.
        /// </summary>
        private UInt32 addVirtualSystemResource(ManagementObject resourceToAdd, out ManagementPath resourceAdded)
        {
            ManagementObject[] resources = new ManagementObject[1];
            resources[0] = resourceToAdd;
            ManagementPath[] resourcesAdded;
            UInt32 result = addVirtualSystemResources(resources, out resourcesAdded);
            if (resourcesAdded.Length > 0)
            {
                resourceAdded = resourcesAdded[0];
            }
            else
            {
                resourceAdded = null;
            }
            return result;
        }

        private UInt32 addVirtualSystemResources(ManagementObject[] resourcesToAdd, out ManagementPath[] resourcesAdded)
        {
            string[] resources = new string[resourcesToAdd.GetLength(0)];
            int i = 0;
            ManagementPath job;
            foreach (ManagementObject resource in resourcesToAdd)
            {
                resources[i++] = resource.GetText(TextFormat.CimDtd20);
            }

            UInt32 result = this.Host.ManagementServices.VirtualSystemManagementService.AddVirtualSystemResources(resources, this.ComputerSystem.Path, out job, out resourcesAdded);           
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(this.Host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not add Virtual System Resources.", jobObject);
                }
            }
            else
            {
                throw new System.Exception("Could not invoke addVirtualSystemResources method, return value: " + result);
            }
            return result;
        }

        private UInt32 modifyVirtualSystemSettings(ManagementObject settingToModify)
        {
            // The service call's outcome is not consulted here. The wrapper returns 0 for any call
            // that does not throw.
            this.Host.ManagementServices.VirtualSystemManagementService.ModifySystemSettings(settingToModify);
            return 0;
        }

        private UInt32 modifyVirtualSystemResources(ManagementObject resourceToModify)
        {
            string[] resources = new string[1];
            resources[0] = resourceToModify.GetText(TextFormat.CimDtd20);
            return this.modifyVirtualSystemResourcesBase(resources);
        }

        private UInt32 modifyVirtualSystemResources(ManagementObject[] resourcesToModify)
        {
            int i = 0;
            string[] resources = new string[resourcesToModify.Length];
            foreach (ManagementObject resource in resourcesToModify)
            {
                resources[i++] = resource.GetText(TextFormat.CimDtd20);
            }
            return this.modifyVirtualSystemResourcesBase(resources);
        }

        /// <summary>
        /// Both methods receive the computer-system path and the serialized resource texts.
        /// Completed or Started leads to waiting on the job; any other code throws with its value.
        /// </summary>
        private UInt32 modifyVirtualSystemResourcesBase(string[] resourcesToModifyString)
        {
            ManagementPath job = new ManagementPath();
            UInt32 result = 0;
            if (this.Host.OSName.Contains("2012"))
            {
                result = this.Host.ManagementServices.VirtualSystemManagementService.ModifyResourceSettings(this.ComputerSystem.Path, resourcesToModifyString, out job);
            }
            else
            {
                result = this.Host.ManagementServices.VirtualSystemManagementService.ModifyVirtualSystemResources(this.ComputerSystem.Path, resourcesToModifyString, out job);
            }
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(this.Host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not modify Virtual System Resources", jobObject);
                }
            }
            else
            {
                throw new System.Exception("Could not invoke ModifyVirtualSystemResources method, return value: " + result);
            }
            return result;
        }

        private enum ValueRange{
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3
        }

        /// <summary>
        /// Only Default is used, to select the capability association whose ValueRole marks the
        /// pool's default settings.
        /// </summary>
        private enum ValueRole{
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3
        }

        /// <summary>
        /// Finds a pool's default settings template. The pool query must match exactly one pool;
        /// its allocation capabilities are then followed to the Msvm_SettingsDefineCapabilities
        /// association with a Default ValueRole, and that association's PartComponent path is
        /// opened. Returns null when zero or several pools match or no default association exists.
        /// </summary>
        private static ManagementObject GetResourceAllocationsettingDataDefault(ManagementScope scope, ushort resourceType, string resourceSubType, string otherResourceType)
        {
            ManagementObject result = null;
            string queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = '{2}'", resourceType, resourceSubType, otherResourceType);
            // This first query string is replaced in both branches below. For resource type 1, the
            // subtype must be null and otherResourceType is inserted unquoted. For other types the
            // subtype is matched and OtherResourceType must be null: type 10 with "Microsoft
            // Synthetic Ethernet Port" gives ResourceType = '10' and ResourceSubType ='Microsoft
            // Synthetic Ethernet Port' and OtherResourceType = null.
            if (resourceType == 1)
            {
                queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType = null and OtherResourceType = {1}", resourceType, otherResourceType);
            }
            else
            {
                queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = null", resourceType, resourceSubType);
            }
            ManagementObjectSearcher resourceSetting = new ManagementObjectSearcher(scope, new ObjectQuery(queryString));
            ManagementObjectCollection resourcePools = resourceSetting.Get();
            if (resourcePools.Count == 1)
            {
                foreach (ManagementObject item in resourcePools)
                {
                    ManagementObjectCollection allocationCapabilitiesHostPoolCollection = item.GetRelated("Msvm_AllocationCapabilities");
                    foreach (ManagementObject allocationCapabilitiesHostPool in allocationCapabilitiesHostPoolCollection)
                    {
                        ManagementObjectCollection settingsDefineCapabilitiesCollection = allocationCapabilitiesHostPool.GetRelationships("Msvm_SettingsDefineCapabilities");
                        foreach (ManagementObject settingsDefineCapabilities in settingsDefineCapabilitiesCollection)
                        {
                            if (Convert.ToInt16(settingsDefineCapabilities["ValueRole"]) == (UInt16)ValueRole.Default)
                            {
                                result = new ManagementObject(scope, new ManagementPath(settingsDefineCapabilities["PartComponent"].ToString()), null);
                                // break exits only the innermost loop. If the pool had several
                                // allocation-capabilities objects, a default found under a later
                                // one would replace an earlier result.
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static ManagementObject GetResourceAllocationsettingDataDefaultPrimordial(ManagementScope scope, ushort resourceType, string resourceSubType, string otherResourceType)
        {
            // Same lookup as GetResourceAllocationsettingDataDefault, except for non-type-1 pools
            // on a scope whose path contains "\v2". There the pool is chosen by subtype and the
            // Primordial flag alone, which is how the v2 disk subtype is resolved.
            ManagementObject result = null;
            string queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = '{2}'", resourceType, resourceSubType, otherResourceType);
            if (resourceType == 1)
            {
                queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType = null and OtherResourceType = {1}", resourceType, otherResourceType);
            }
            else 
            {
                if (scope.Path.Path.Contains(@"\v2"))
                {
                    queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceSubType = '{0}' and Primordial = True", resourceSubType);
                }
                else
                {
                    queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceType = '{0}' and ResourceSubType ='{1}' and OtherResourceType = null", resourceType, resourceSubType);
                }
            }
            ManagementObjectSearcher resourceSetting = new ManagementObjectSearcher(scope, new ObjectQuery(queryString));
            ManagementObjectCollection resourcePools = resourceSetting.Get();
            if (resourcePools.Count == 1)
            {
                foreach (ManagementObject item in resourcePools)
                {
                    ManagementObjectCollection allocationCapabilitiesHostPoolCollection = item.GetRelated("Msvm_AllocationCapabilities");
                    foreach (ManagementObject allocationCapabilitiesHostPool in allocationCapabilitiesHostPoolCollection)
                    {
                        ManagementObjectCollection settingsDefineCapabilitiesCollection = allocationCapabilitiesHostPool.GetRelationships("Msvm_SettingsDefineCapabilities");
                        foreach (ManagementObject settingsDefineCapabilities in settingsDefineCapabilitiesCollection)
                        {
                            if (Convert.ToInt16(settingsDefineCapabilities["ValueRole"]) == (UInt16)ValueRole.Default)
                            {
                                result = new ManagementObject(scope, new ManagementPath(settingsDefineCapabilities["PartComponent"].ToString()), null);
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Searches each settings object related to the VM settings for an allocation setting of
        /// the given type. For type 1 it must also match OtherResourceType exactly; for other
        /// types, ResourceSubType. break exits only the inner loop, so a match in a later settings
        /// object replaces an earlier one, and null means no match.
        /// </summary>
        private ManagementObject GetResourceAllocationsettingData(ushort resourceType, string resourceSubType, string otherResourceType)
        {
            ManagementObject settings = getVmSettings();
            ManagementObject result = null;
            ManagementObjectCollection virtualSystemSettingDataCollection = settings.GetRelated("Msvm_VirtualSystemsettingData");
            foreach (ManagementObject virtualSystemSettingData in virtualSystemSettingDataCollection)
            {
                ManagementObjectCollection resourceAllocationsettingDataCollection = virtualSystemSettingData.GetRelated("Msvm_ResourceAllocationsettingData");
                foreach (ManagementObject resouceAllocationSettingData in resourceAllocationsettingDataCollection)
                {
                    // A null OtherResourceType or ResourceSubType on an entry of the requested
                    // type makes the ToString call below throw NullReferenceException.
                    if (Convert.ToUInt16(resouceAllocationSettingData["ResourceType"]) == resourceType)
                    {
                        if (resourceType == 1)
                        {
                            if (resouceAllocationSettingData["OtherResourceType"].ToString() == otherResourceType)
                            {
                                result = resouceAllocationSettingData;
                                break;
                            }
                        }
                        else
                        {
                            if (resouceAllocationSettingData["ResourceSubType"].ToString() == resourceSubType)
                            {
                                result = resouceAllocationSettingData;
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        public static VirtualMachine CreateVM(Host host, string vmName, List<ResourceAllocationSettingData> vmSettings, VirtualSystemSettingData templateVM, int genType)
        {
            // genType reaches only the 2012 path; CreateVM1 does not take it.
            if (host.OSName.Contains("2012"))
            {
                //Create G1 or G2 Based on parameter
                return CreateVM2(host, vmName, vmSettings, templateVM, genType);
            }
            return CreateVM1(host, vmName, vmSettings, templateVM);
        }

        public static VirtualMachine CreateVM2(Host host, string vmName, List<ResourceAllocationSettingData> vmSettings, VirtualSystemSettingData templateVM, int genType)
        {
            // A new settings instance is built with ElementName set and, for genType 2 only,
            // VirtualSystemSubtype set. Any other genType leaves the subtype unset.
            VirtualSystemSettingData vssd = VirtualSystemSettingData.CreateInstance(host.VirtualizationScope);
            vssd.LateBoundObject["ElementName"] = vmName;

            //Pass in Gen I or Gen2 to create the proper VM Types.
            ManagementPath job;
            ManagementPath resultingSystem;

            if (genType == 2)
            {
                vssd.LateBoundObject["VirtualSystemSubtype"] = "Microsoft:Hyper-V:SubType:2";
            }

            UInt32 result = host.ManagementServices.VirtualSystemManagementService.DefineSystem(vssd.LateBoundObject.GetText(TextFormat.CimDtd20), out resultingSystem, out job);
            
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not create VM", jobObject);
                }
                // host.refresh runs before the lookup so findVMByID can see the machine that was
                // just defined.
                host.refresh();
                // LastIndexOf is needed because "CreationClassName=\"" also ends in "Name=\"". In
                // a path like
                // Msvm_ComputerSystem.CreationClassName="Msvm_ComputerSystem",Name="<GUID>", the
                // search lands on the second match. Adding 6 skips the six characters of Name=",
                // and the next 36 characters are the GUID.
                int pi = resultingSystem.RelativePath.LastIndexOf("Name=\"") + 6;
                String guid = resultingSystem.RelativePath.Substring(pi,36);
                return host.findVMByID(guid);
            }
            // Reached only when DefineSystem neither completed nor started.
            throw new System.Exception("Could invoke method CreateVM, return value: " + result);
        }

        public static VirtualMachine CreateVM1(Host host, string vmName, List<ResourceAllocationSettingData> vmSettings, VirtualSystemSettingData templateVM)
        {
            // The global settings object exists only to be serialized with its ElementName. It and
            // its class are disposed once the text has been taken.
            ManagementPath cimPath = new ManagementPath("Msvm_VirtualSystemGlobalsettingData");
            ManagementClass vmg = new ManagementClass(host.VirtualizationScope, cimPath, null);
            ManagementObject vm = vmg.CreateInstance();
            vm["ElementName"] = vmName;
            string vmSettingsString = vm.GetText(TextFormat.CimDtd20);
            vm.Dispose();
            vmg.Dispose();

            string[] resourceSettings = null;
            // resourceSettings stays null when vmSettings is null or empty, and templatePath is
            // null without a template. Either is then passed as null to DefineVirtualSystem.
            if(vmSettings != null && vmSettings.Count > 0){ 
                resourceSettings = new string[vmSettings.Count]; 
                int i = 0;
                foreach (ResourceAllocationSettingData rasd in vmSettings)
                {
                    resourceSettings[i++] = rasd.LateBoundObject.GetText(TextFormat.CimDtd20);
                }
            }
            ManagementPath templatePath = templateVM == null ? null : templateVM.Path;
            ManagementPath job;
            ManagementPath resultingSystem;
            UInt32 result = host.ManagementServices.VirtualSystemManagementService.DefineVirtualSystem(resourceSettings,templatePath, vmSettingsString,out resultingSystem, out job);
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not create VM", jobObject);
                }
                host.refresh();
                int pi = resultingSystem.RelativePath.LastIndexOf("Name=\"") + 6;
                String guid = resultingSystem.RelativePath.Substring(pi, 36);
                return host.findVMByID(guid);
            }
            throw new System.Exception("Could invoke method CreateVM, return value: " + result);
        }
        public static void DeleteVM(VirtualMachine vm)
        {
            ManagementPath job;
            // Destroys the VM by its computer-system path. The VirtualMachine object passed in is
            // not changed, so its caches still hold whatever was loaded before.
            UInt32 result = vm.Host.ManagementServices.VirtualSystemManagementService.DestroyVirtualSystem(vm.ComputerSystem.Path, out job);
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(vm.Host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not delete VM", jobObject);
                }
            }
            else
            {
                throw new System.Exception("Could not invoke method DeleteVM, return value: " + result);
            }
        }

        public static void ExportVM(VirtualMachine vm, string exportPath, bool copyStorage, bool copyRuntimeInfo, bool createVMExportSubdirectory, uint copySnapshotsConfig, string snapshotToExport)
        {
            ManagementPath job;
            // The export options are serialized into a Msvm_VirtualSystemExportSettingData
            // instance and passed with the destination path to ExportVirtualSystemEx. Completed or
            // Started leads to waiting on the job.
            string exportSettingsDataString = GetVirtualSystemExportSettingDataInstance(vm.Host, copyStorage, copyRuntimeInfo, createVMExportSubdirectory, copySnapshotsConfig, snapshotToExport);
            UInt32 result = vm.Host.ManagementServices.VirtualSystemManagementService.ExportVirtualSystemEx(vm.ComputerSystem.Path, exportPath, exportSettingsDataString, out job);
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(vm.Host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not export VM", jobObject);
                }
            }
            else
            {
                throw new System.Exception("Could not invoke ExportVM method, return value: " + result);
            }
        }

        private static string GetVirtualSystemExportSettingDataInstance(Host host, bool copyStorage, bool copyRuntimeInfo, bool createVMExportSubdirectory, uint copySnapshotsConfig, string snapshotToExport)
        {
            ManagementPath cimPath = new ManagementPath("Msvm_VirtualSystemExportSettingData");
            ManagementClass vmg = new ManagementClass(host.VirtualizationScope, cimPath, null);
            ManagementObject vm = vmg.CreateInstance();

            // copySnapshotsConfig is stored as given. snapshotToExport is written only when that
            // value is 2 and is ignored otherwise.
            vm["CopySnapshotConfiguration"] = copySnapshotsConfig;

            if (copySnapshotsConfig == 2)//CopySnapshotConfiguration = Export just the selected snapshot
                vm["SnapshotVirtualSystem"] = snapshotToExport;

            vm["CopyVmRuntimeInformation"] = copyRuntimeInfo;
            vm["CopyVmStorage"] = copyStorage;
            vm["CreateVmExportSubdirectory"] = createVMExportSubdirectory;
            string vmSettingsString = vm.GetText(TextFormat.CimDtd20);
            vm.Dispose();
            vmg.Dispose();
            return vmSettingsString;
        }

        private static ManagementBaseObject GetVirtualSystemImportSettingData(Host host, string name, string importDirectory, bool copyFiles, string rootDirectoryToCopy, bool generateNewID)
        {
            ManagementBaseObject importSettingData;
            ManagementPath job;

            // The service reads the export found in importDirectory and returns its import
            // settings, which are edited in place after the job succeeds.
            UInt32 result = host.ManagementServices.VirtualSystemManagementService.GetVirtualSystemImportSettingData(importDirectory, out importSettingData, out job);
            if (result == ReturnCode.Completed || result == ReturnCode.Started)
            {
                Job jobObject = new Job(host);
                if (!jobObject.WaitOnJob(job))
                {
                    throw new HyperVJobException("Could not export VM", jobObject);
                }
            }
            else
            {
                throw new System.Exception("Could not invoke GetVirtualSystemImportSettingData method, return value: " + result);
            }
            // GenerateNewId and Name are set on every call. When copyFiles is true, CreateCopy is
            // enabled and the VM, snapshot and VHD data roots all point at rootDirectoryToCopy.
            importSettingData["GenerateNewId"] = generateNewID;
            importSettingData["Name"] = name;

            if(copyFiles){//Need to reset paths for imported VHDs.
                importSettingData["CreateCopy"] = true;
                importSettingData["TargetVmDataRoot"] = rootDirectoryToCopy;
                importSettingData["TargetSnapshotDataRoot"] = rootDirectoryToCopy;
                importSettingData["TargetVhdDataRoot"] = rootDirectoryToCopy;
            }
            return importSettingData;
        }

        public SCSIController addSCSIController()
        {
            // Both versions return null rather than the new controller. The SCSI disk-placement
            // methods clear m_scsiControllers after calling this, so their next SCSIControllers
            // read includes it.
            if (this.Host.OSName.Contains("2012"))
            {
                return addSCSIControllerV2();
            }
            else
            {
                return addSCSIControllerV1();
            }
        }


        //Server 2008 R2 VID
        public SCSIController addSCSIControllerV1()
        {
            // Uses the default v1 SCSI controller settings. The returned path is discarded, and
            // addVirtualSystemResource throws if the add fails.
            ManagementObject controllerSetting = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope, ResourceAllocationSettingData.ResourceType_Defs.SCSI_Controller,"Microsoft Synthetic SCSI Controller",null);
            ManagementPath controllerPath;
            UInt32 result = addVirtualSystemResource(controllerSetting, out controllerPath);
            return null;
        }

        //Server 2012+
        public SCSIController addSCSIControllerV2()
        {
            // The default controller from the v2 primordial pool is added through
            // addResourceSetting and disposed afterwards. The returned path is discarded.
            using (ManagementObject controllerSetting = GetDefaultSCSIController(this.Host.VirtualizationScope))
            {
                ManagementPath controllerPath;
                UInt32 result = addResourceSetting(controllerSetting, out controllerPath);
            }
            return null;
        }

        //Will Clone the object then the used will need to set
        //["Parent"] to the SCSI Controller Path string
        //["AddressOnParent"] to the integer address on the SCSI
        //Will return the ManagementPath created.  Caller will need to 
        //Convert it back to ManagementObject of either ResourceAllocation or StorageAllocation
        public ManagementPath getAndPrepPrimordialDisk(ManagementPath path, Int32 address)
        {
            // The default drive is cloned so the properties set below apply to the copy. Parent
            // gets the controller path as text, and AddressOnParent gets the address as a string,
            // so address 0 becomes "0". The 2012 check then picks addResourceSetting or
            // addVirtualSystemResource.
            ManagementObject syntheticDiskDrive = (ManagementObject)GetDefaultSyntheticDiskDrive(this.Host.VirtualizationScope).Clone();

            syntheticDiskDrive["Parent"] = path.ToString();
            syntheticDiskDrive["AddressOnParent"] = address.ToString();
            ManagementPath syntheticDiskDrivePath = null;
            UInt32 result = 0;
            if (this.Host.OSName.Contains("2012"))
            {
                result = addResourceSetting(syntheticDiskDrive, out syntheticDiskDrivePath);
            }
            else
            {
                result = addVirtualSystemResource(syntheticDiskDrive, out syntheticDiskDrivePath);
            }
            return syntheticDiskDrivePath;
        }

        public VHD addVHDToExistingIDEControllerbyPath(String vhd, IDEController controller, int address)
        {
            if (this.Host.OSName.Contains("2012"))
            {
                return addVHDToExistingIDEControllerbyPathV2(vhd, controller, address);
            }
            else
            {
                return addVHDToExistingIDEControllerbyPathV1(vhd, controller, address);
            }
        }

        public VHD addVHDToExistingIDEControllerbyPathV1(String vhd, IDEController controller, int address)
        {
            // The drive is added first so its new path can be opened and set as the disk's Parent.
            // The v1 API places the drive through the Address property and attaches the file
            // through Connection, a one-element array holding the VHD path.
            ManagementObject syntheticDiskDrive = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope, 22, "Microsoft Synthetic Disk Drive", null);
            syntheticDiskDrive["Parent"] = controller.Settings.Path;
            syntheticDiskDrive["Address"] = address;
            ManagementPath syntheticDiskDrivePath;
            UInt32 result = addVirtualSystemResource(syntheticDiskDrive, out syntheticDiskDrivePath);
            ManagementObject syntheticDiskDriveResult = new ManagementObject(this.Host.VirtualizationScope, syntheticDiskDrivePath, null);
            ManagementObject virtualHardDisk = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope, 21,"Microsoft Virtual Hard Disk",null);
            virtualHardDisk["Parent"] = syntheticDiskDriveResult;
            String[] vhdPathArray = { vhd };
            virtualHardDisk["Connection"] = vhdPathArray;
            try
            {
                // syntheticDiskDrivePath is reused to receive the disk's path. A job failure is
                // rewrapped with the VHD path and ExceptionStr, while other exceptions pass
                // through unchanged.
                result = addVirtualSystemResource(virtualHardDisk, out syntheticDiskDrivePath);
            }
            catch (HyperVJobException hvje)
            {
                throw new Exception("Failed to add VHD (" + vhd + ") to VM. " + hvje.ExceptionStr);
            }
            ManagementObject vhdResult = new ManagementObject(this.Host.VirtualizationScope, syntheticDiskDrivePath, null);
            return new VHD(this, new ResourceAllocationSettingData(vhdResult));
        }

        public VHD addVHDToExistingIDEControllerbyPathV2(String vhd, IDEController controller, int address)
        {
            return addVHDtoControllerbyPathV2(vhd, controller.Settings.Path, address);
        }

        
        //Path should be ManagementPath of the parent controller, either IDE or SCSI
        //Int32 is the address on the controller
        private VHD addVHDtoControllerbyPathV2(String vhd, ManagementPath controllerPath, int address)
        {
            // Two-step attach for 2012 hosts. getAndPrepPrimordialDisk adds a drive at the address
            // under the controller, that drive becomes the Parent of a default disk from the
            // primordial pool, and the file path goes into HostResource.
            ManagementPath primordialResult = getAndPrepPrimordialDisk(controllerPath, address);

            ManagementObject syntheticDiskDriveResult = new ManagementObject(this.Host.VirtualizationScope, primordialResult, null);
            ManagementObject virtualHardDisk = GetResourceAllocationsettingDataDefaultPrimordial(this.Host.VirtualizationScope, 21, "Microsoft:Hyper-V:Virtual Hard Disk", null);
            virtualHardDisk["Parent"] = syntheticDiskDriveResult;

            String[] vhdPathArray = { vhd };
            virtualHardDisk["HostResource"] = vhdPathArray;
            ManagementPath virtualHardDiskPath = null;
            UInt32 result = 0;
            // Callers in this library reach this method only on "2012" hosts, so the else branch
            // is not reached from them.
            if (this.Host.OSName.Contains("2012"))
            {
                result = addResourceSetting(virtualHardDisk, out virtualHardDiskPath);
            }
            else
            {
                result = addVirtualSystemResource(virtualHardDisk, out virtualHardDiskPath);
            }
            // The returned VHD wraps the settings object opened from the path the service reported
            // for the new disk.
            ManagementObject vhdResult = new ManagementObject(this.Host.VirtualizationScope, virtualHardDiskPath, null);
            return new VHD(this, new ResourceAllocationSettingData(vhdResult));
        }

        //Either a VHD.File or VHD.Snapshot
        public VHD addVHDToExistingIDEController(VHDInfo vhd, IDEController controller, int address)
        {
            if (this.Host.OSName.Contains("2012"))
            {
                return addVHDToExistingIDEControllerV2(vhd, controller, address);
            }
            else
            {
                return addVHDToExistingIDEControllerV1(vhd, controller, address);
            }
        }

        /// <summary>
        /// Same steps as addVHDToExistingIDEControllerbyPathV1, with the file path taken from
        /// vhd.Path. The error message embeds vhd through its ToString.
        /// </summary>
        public VHD addVHDToExistingIDEControllerV1(VHDInfo vhd, IDEController controller, int address)
        {
            ManagementObject syntheticDiskDrive = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope, 22, "Microsoft Synthetic Disk Drive", null);
            syntheticDiskDrive["Parent"] = controller.Settings.Path;
            syntheticDiskDrive["Address"] = address;
            ManagementPath syntheticDiskDrivePath;
            UInt32 result = addVirtualSystemResource(syntheticDiskDrive, out syntheticDiskDrivePath);
            ManagementObject syntheticDiskDriveResult = new ManagementObject(this.Host.VirtualizationScope, syntheticDiskDrivePath, null);
            ManagementObject virtualHardDisk = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope, 21,"Microsoft Virtual Hard Disk",null);
            virtualHardDisk["Parent"] = syntheticDiskDriveResult;
            String[] vhdPathArray = { vhd.Path };
            virtualHardDisk["Connection"] = vhdPathArray;
            try
            {
                result = addVirtualSystemResource(virtualHardDisk, out syntheticDiskDrivePath);
            }
            catch (HyperVJobException hvje)
            {
                throw new Exception("Failed to add VHD (" + vhd + ") to VM. " + hvje.ExceptionStr);
            }
            ManagementObject vhdResult = new ManagementObject(this.Host.VirtualizationScope, syntheticDiskDrivePath, null);
            return new VHD(this, new ResourceAllocationSettingData(vhdResult));
        }

        public VHD addVHDToExistingIDEControllerV2(VHDInfo vhd, IDEController controller, int address)
        {
            return addVHDtoControllerV2(vhd, controller.Settings.Path, address);
        }

        /// <summary>
        /// Same steps as addVHDtoControllerbyPathV2, with the file path taken from vhd.Path.
        /// </summary>
        private VHD addVHDtoControllerV2(VHDInfo vhd, ManagementPath controllerPath, int address)
        {
            ManagementPath primordialResult = getAndPrepPrimordialDisk(controllerPath, address);

            ManagementObject syntheticDiskDriveResult = new ManagementObject(this.Host.VirtualizationScope, primordialResult, null);
            ManagementObject virtualHardDisk = GetResourceAllocationsettingDataDefaultPrimordial(this.Host.VirtualizationScope, 21, "Microsoft:Hyper-V:Virtual Hard Disk", null);
            virtualHardDisk["Parent"] = syntheticDiskDriveResult;
            String[] vhdPathArray = { vhd.Path };
            virtualHardDisk["HostResource"] = vhdPathArray;
            ManagementPath virtualHardDiskPath = null;
            UInt32 result = 0;
            if (this.Host.OSName.Contains("2012"))
            {
                result = addResourceSetting(virtualHardDisk, out virtualHardDiskPath);
            }
            else
            {
                result = addVirtualSystemResource(virtualHardDisk, out virtualHardDiskPath);
            }
            ManagementObject vhdResult = new ManagementObject(this.Host.VirtualizationScope, virtualHardDiskPath, null);
            return new VHD(this, new ResourceAllocationSettingData(vhdResult));
        }

        internal static ManagementObject GetDefaultSyntheticDiskDrive(ManagementScope scope)
        {
            // A v2 scope uses the primordial pool for the synthetic disk drive subtype. Other
            // scopes use the v1 default lookup, which returns null when it finds no single pool or
            // no default.
            if (scope.Path.Path.Contains(@"\v2"))
            {
                string queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceSubType = 'Microsoft:Hyper-V:Synthetic Disk Drive' and Primordial = True");
                using (ManagementObjectSearcher resourceSetting = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
                using (ManagementObject resourcePool = HVWmiUtils.GetFirstObjectFromCollection(resourceSetting.Get()))
                {
                    return HVWmiUtils.GetDefaultObjectFromResourcePool(resourcePool, scope);
                }
            }
            else
            {
               return GetResourceAllocationsettingDataDefault(scope, 22, "Microsoft Synthetic Disk Drive", null);
            }

        }

        /// <summary>
        /// The query uses only the v2 subtype text and the Primordial flag. The caller owns the
        /// returned object.
        /// </summary>
        internal static ManagementObject GetDefaultSCSIController(ManagementScope scope)
        {
            string queryString = string.Format(@"select * from Msvm_ResourcePool where ResourceSubType = 'Microsoft:Hyper-V:Synthetic SCSI Controller' and Primordial = True");
            using (ManagementObjectSearcher resourceSetting = new ManagementObjectSearcher(scope, new ObjectQuery(queryString)))
            using (ManagementObject resourcePool = HVWmiUtils.GetFirstObjectFromCollection(resourceSetting.Get()))
            {
                return HVWmiUtils.GetDefaultObjectFromResourcePool(resourcePool, scope);
            }
        }

        public VHD addVHDToNextSCSIAddressbyPath(String vhd, int last)
        {
            SCSIController target = null;
            int address = 0;
            // Controllers are tried in enumeration order. The first one whose
            // nextAvailableAddress(last) is zero or more receives the disk at that address.
            foreach(SCSIController controller in SCSIControllers){
                int disk = controller.nextAvailableAddress(last);
                if(disk >= 0){
                    target = controller;
                    address = disk;
                    break;
                }
            }
            if(target == null){
                // If no address is free and there are fewer than MAX_SCSI_CONTROLLERS controllers,
                // one controller is added, the cache is cleared and the method calls itself. For
                // example, two full controllers lead to a third, while four full ones reach the
                // throw below.
                if(SCSIControllers.Count < MAX_SCSI_CONTROLLERS){
                    this.addSCSIController();
                    m_scsiControllers = null;
                    return addVHDToNextSCSIAddressbyPath(vhd, last);
                }
                throw new Exception("There are no available SCSI controllers on this VM");
            }
            if (this.Host.OSName.Contains("2012"))
            {
                return addVHDtoControllerbyPathV2(vhd, target.Settings.Path, address);
            }
            // On non-2012 hosts, getAndPrepPrimordialDisk adds the drive through the v1 call. The
            // file is then attached through Connection on a default v1 disk from
            // GetResourceAllocationsettingDataDefault.
            ManagementPath primordialResult = getAndPrepPrimordialDisk(target.Settings.Path, address);

            ManagementObject syntheticDiskDriveResult = new ManagementObject(this.Host.VirtualizationScope, primordialResult, null);
            ManagementObject virtualHardDisk = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope, 21,"Microsoft Virtual Hard Disk",null);
            virtualHardDisk["Parent"] = syntheticDiskDriveResult;
            String[] vhdPathArray = { vhd };
            virtualHardDisk["Connection"] = vhdPathArray;
            ManagementPath virtualHardDiskPath = null;
            UInt32 result = addVirtualSystemResource(virtualHardDisk, out virtualHardDiskPath);
            ManagementObject vhdResult = new ManagementObject(this.Host.VirtualizationScope, virtualHardDiskPath, null);
            return new VHD(this,new ResourceAllocationSettingData(vhdResult));
        }

        public VHD addVHDToNextSCSIAddress(VHDInfo vhd, int last)
        {
            SCSIController target = null;
            int address = 0;
            // Same placement and controller-adding logic as addVHDToNextSCSIAddressbyPath, with
            // the file path taken from vhd.Path.
            foreach (SCSIController controller in SCSIControllers)
            {
                int disk = controller.nextAvailableAddress(last);
                if (disk >= 0)
                {
                    target = controller;
                    address = disk;
                    break;
                }
            }
            if (target == null)
            {
                if (SCSIControllers.Count < MAX_SCSI_CONTROLLERS)
                {
                    this.addSCSIController();
                    m_scsiControllers = null;
                    return addVHDToNextSCSIAddress(vhd, last);
                }
                throw new Exception("There are no available SCSI controllers on this VM");
            }
            if (this.Host.OSName.Contains("2012"))
            {
                return addVHDtoControllerV2(vhd, target.Settings.Path, address);
            }
            ManagementPath primordialResult = getAndPrepPrimordialDisk(target.Settings.Path, address);

            ManagementObject syntheticDiskDriveResult = new ManagementObject(this.Host.VirtualizationScope, primordialResult, null);
            ManagementObject virtualHardDisk = GetResourceAllocationsettingDataDefault(this.Host.VirtualizationScope, 21, "Microsoft Virtual Hard Disk", null);
            virtualHardDisk["Parent"] = syntheticDiskDriveResult;
            String[] vhdPathArray = { vhd.Path };
            virtualHardDisk["Connection"] = vhdPathArray;
            ManagementPath virtualHardDiskPath = null;
            UInt32 result = addVirtualSystemResource(virtualHardDisk, out virtualHardDiskPath);
            ManagementObject vhdResult = new ManagementObject(this.Host.VirtualizationScope, virtualHardDiskPath, null);
            return new VHD(this, new ResourceAllocationSettingData(vhdResult));
        }

        public Boolean removeVHD(VHD vhd)
        {
            // The disk is removed before the drive it sits on. Each removal throws
            // HyperVJobException if its job fails, so a failed first removal skips the second.
            UInt32 y = removeVirtualSystemResource(vhd.Settings.LateBoundObject);
            UInt32 x = removeVirtualSystemResource(vhd.SyntheticDiskDrive.Settings.LateBoundObject);
            // True when both removals completed, at once or through their jobs.
            return (x == ReturnCode.Completed || x == ReturnCode.Started) && (y == ReturnCode.Completed || y == ReturnCode.Started);
        }

        //Forces the TLFS to re-enumerate its PDC lists
        public override void refresh()
        {
            // Resets every cache field except m_GenType, so each property re-queries WMI on its
            // next read.
            base.refresh();
            this.m_ideControllers = null;
            this.m_scsiControllers = null;
            this.m_vhds = null;
            this.m_IS = null;
            this.m_snapshots = null;
            this.m_currentVirtualSystemSettingData = null;
            this.m_summaryInfo = null;
            this.m_nics = null;
            this.m_processors = null;
            this.m_memory = null;
        }

        public Boolean isOnHost(Host host){
            // Two Host objects count as the same host when their ID values are equal.
            return this.Host.ID == host.ID;
        }


        public Boolean canUseHyperVVSSWriter()
        {
            // Returns true when the VM is Disabled, Paused or Suspended, or when the first
            // OperationalStatus of the integration VSS component is not 2. Only a VM in another
            // state whose component reports 2 gets false. An empty status array throws
            // IndexOutOfRangeException.
            if ((CurrentState == State.Disabled || CurrentState == State.Paused || CurrentState == State.Suspended))
                return true;

            if (!(this.IS.Wmi_VssComponent.OperationalStatus[0] == 2))
                return true;

            return false;
        }
    }
#endregion

}}}
