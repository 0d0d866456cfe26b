/*
 * Represents a virtual hard disk attached to a virtual machine, reading its name, ID and host path
 * from the disk's WMI resource allocation settings. Size, type and parent path come from a VHDInfo
 * built lazily from the host and Path. The drive and controller are found by following Parent WMI
 * paths upward, from disk settings to drive and from drive to controller. Each of these three
 * objects is cached after first use, and the copy constructor shares the cached ones. A static
 * method creates differencing disks, taking the v2 route on hosts where is2012 is true and the v1
 * image management service call otherwise.
 */
using System;
using TalriRen.HyperV.WMI;
using System.Management;

namespace TalriRen.HyperV.Computer
{
    public class VHD: HardDisk
    {
        public const string STANDARD_EXTENSION = ".vhd";
        public const string DIFFERENCING_EXTENSION = ".avhd";

        /// <summary>
        /// The numbers here do not match those in Info.Type; VHDType translates between the two.
        /// </summary>
        public enum VHD_TYPE { Differencing = 0, Fixed = 1, Dynamic = 2 }; 
        private DiskDrive m_SyntheticdiskDrive = null;
       
        private StorageController m_controller = null;
        private VHDInfo m_info = null;

        /// <summary>
        /// Built on first read from Host and Path, so Path must resolve before Size, VHDType or
        /// DifferencingParentPath can be read.
        /// </summary>
        protected VHDInfo Info
        {
            get { if (m_info == null)
                { 
                    m_info = new VHDInfo(this.Host, Path); 
                }
                return m_info; }
        }

        /// <summary>
        /// The disk's Settings.Parent is the WMI path of the drive that holds the disk; it is bound
        /// in Host.VirtualizationScope and wrapped as a DiskDrive.
        /// </summary>
        public DiskDrive SyntheticDiskDrive
        {
            get
            {
                if (m_SyntheticdiskDrive == null)
                {
                    ManagementPath controllerMangementPath = new ManagementPath(Settings.Parent); 
                    ManagementObject obj = new ManagementObject(Host.VirtualizationScope, controllerMangementPath, null);
                    m_SyntheticdiskDrive = new DiskDrive(VM, new ResourceAllocationSettingData(obj));
                }
                return m_SyntheticdiskDrive; 
            }
        }

        public string DifferencingParentPath
        {
            get
            {
                return Info.DifferencingParentPath;
            }
        }

        /// <summary>
        /// When the controller's type and subtype match none of the four recognised pairs, this
        /// stays null and the WMI lookup is repeated on every read.
        /// </summary>
        public StorageController Controller
        {
            get
            {
                if (m_controller == null)
                {
                    //here we need to "unrelate" through the parentID to build the SCSI Controller. 
                    
                    ResourceAllocationSettingData raData = SyntheticDiskDrive.Settings; 

                    //Get the parent - which should be our storage driver:
                    String parentOfDrive = raData.Parent; 
                    // The drive's own Parent names its controller; only the synthetic SCSI or
                    // emulated IDE subtype names (v1 and v2) are recognised.
                    ManagementPath mp = new ManagementPath(parentOfDrive); 
                    ManagementObject controllerObject = new ManagementObject(Host.VirtualizationScope,mp, null);
                    ResourceAllocationSettingData controllerRA = new ResourceAllocationSettingData(controllerObject); 
                    if (controllerRA.ResourceType == ResourceAllocationSettingData.ResourceType_Defs.SCSI_Controller &&
                        (controllerRA.ResourceSubType == "Microsoft Synthetic SCSI Controller" || controllerRA.ResourceSubType == "Microsoft:Hyper-V:Synthetic SCSI Controller"))
                    {
                        m_controller = new SCSIController(this.VM, controllerRA);
                    }
                    else if (controllerRA.ResourceType == ResourceAllocationSettingData.ResourceType_Defs.IDE_Controller &&
                                (controllerRA.ResourceSubType == "Microsoft Emulated IDE Controller" || controllerRA.ResourceSubType == "Microsoft:Hyper-V:Emulated IDE Controller"))
                    {
                        m_controller = new IDEController(this.VM, controllerRA);
                    }
                 }
                return m_controller; 
            }
        }

        public VHD_TYPE VHDType
        {
            get
            {
                VHD_TYPE type; 
                // Info.Type 2 gives Fixed, 3 gives Dynamic, and 4 or any other value gives
                // Differencing.
                switch (Convert.ToInt32(Info.Type))
                {
                    case 2:
                        type = VHD_TYPE.Fixed; 
                        break; 
                    case 3:
                        type = VHD_TYPE.Dynamic; 
                        break; 
                    case 4:
                        type = VHD_TYPE.Differencing; 
                        break; 
                    default: 
                        type = VHD_TYPE.Differencing; 
                        break; 
                }
                return type; 
            }
        }

        public override String Name
        {
            get { return Settings.ElementName; }
        }

        public override string ID
        {
            get { return Settings.InstanceID; }
        }

        public override long Size
        {
            get { return Info.Size; }
        }

        public string Path
        {
            get
            {
                // Uses only the first Connection entry (HostResource on v2 hosts); an empty array
                // throws here.
                if (Host.is2012())
                {
                    return Settings.HostResource[0];
                }
                return Settings.Connection[0].ToString();
            }
        }

        /// <summary>
        /// Converts the Address of the owning drive's settings, not the disk's own settings, to an
        /// int.
        /// </summary>
        public int IndexOnController
        {
            get
            {
                return Convert.ToInt32(SyntheticDiskDrive.Settings.Address);
            }
        }


        public VHD(VirtualMachine vm, ResourceAllocationSettingData diskSettings): base(vm, diskSettings)
        {    
        }
        /// <summary>
        /// Shares the source's cached VHDInfo, controller and drive references instead of
        /// rebuilding them, so both instances point at the same cached objects.
        /// </summary>
        public VHD(VHD vhdToCopy): this(vhdToCopy.VM, vhdToCopy.Settings)
        {
            m_info = vhdToCopy.m_info; 
            m_controller = vhdToCopy.m_controller; 
            m_SyntheticdiskDrive = vhdToCopy.m_SyntheticdiskDrive; 
        }

        /// <summary>
        /// Returns a VHDInfo for path; parentPath is used only when type is Differencing.
        /// </summary>
        public static VHDInfo CreateVHD(Host host, String path, VHD_TYPE type, String parentPath)
        {
            if (type == VHD_TYPE.Differencing)
            {
                // v2 hosts lack the v1 method; Host.createAVHD makes the disk through the v2 one.
                if (host.is2012())
                {
                    return host.createAVHD(parentPath, path);
                }
                ManagementPath job;
                uint ret = host.ManagementServices.ImageManagementService.CreateDifferencingVirtualHardDisk(parentPath, path, out job);
                // Completed (0) or Started (4096): the method blocks until the job finishes. Any
                // other code throws before the job is waited on.
                if (ret == ReturnCode.Completed || ret == ReturnCode.Started)
                {
                    // If WaitOnJob returns false, a HyperVJobException is thrown that carries the
                    // job.
                    Job createVHDJob = new Job(host);
                    if (!createVHDJob.WaitOnJob(job))
                    {
                        throw new HyperVJobException("Could not create VHD.", createVHDJob);

                    }
                }
                else
                {
                    throw new Exception("Could not start create differencing disk");
                }
            }
            return new VHDInfo(host, path);
        }
    }
}
