/*
 * Models a virtual machine's storage controllers as resources built on their allocation settings.
 * The base class finds disk drives by scanning the machine's current settings for drive entries
 * parented to this controller. The SCSI subclass caches that list and its related protocol
 * controller. It picks the lowest free drive address at or above a starting value by checking each
 * candidate against the drives' addresses.
 */
using System;
using System.Collections.Generic;
using System.Management;

using TalriRen.HyperV.WMI;
namespace TalriRen.HyperV.Computer
{
    /// <summary>
    /// Base Class for Storage Controllers.
    /// </summary>
    public class StorageController : Resource
    {
        public enum ControllerType{SCSI,IDE}
        
        /// <summary>
        /// Type is set by a subclass constructor, as SCSIController does with SCSI.
        /// </summary>
        private ControllerType m_type;
        private VirtualMachine m_vm;
        protected VirtualMachine VM
        {
            get { return m_vm; }
            set { m_vm = value; }
        }
        public StorageController.ControllerType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }   
        
        public string Name
        {
            get { return Settings.ElementName; }
        }
        public string ID
        {
            get { return Settings.InstanceID; }
        }

        public int Address
        {
            // Convert.ToInt32 parses the settings' Address text, so a non-numeric value throws
            // FormatException.
            get { return Convert.ToInt32(Settings.Address); }
        }
        public StorageController(VirtualMachine vm, ResourceAllocationSettingData settings) : base(settings)
        {
            VM = vm;
        }

        /// <summary>
        /// The machine's disk drive settings (resource type 22) whose Parent names this controller.
        /// </summary>
        protected List<DiskDrive> findDiskDrives()
        {
            List<DiskDrive> drives = new List<DiskDrive>();
            // Every allocation setting related to the machine's current system settings is read,
            // including non-drive resources, and is filtered below.
            foreach (ManagementObject r in VM.CurrentVirtualSystemSettingData.LateBoundObject.GetRelated("Msvm_ResourceAllocationSettingData"))
            {
                ResourceAllocationSettingData settings = new ResourceAllocationSettingData(r);

                // Relative paths are compared so that two references to the same settings object
                // match even when one carries a server and namespace prefix and the other does
                // not.
                if (settings.ResourceType == 22 &&
                    new ManagementPath(settings.Parent).RelativePath == Settings.Path.RelativePath)
                {
                    drives.Add(new DiskDrive(VM, settings));
                }
            }
            return drives;
        }
    }
    public class SCSIController : StorageController
    {
        private const int MAX_SCSI_ADDRESSES = 254;
        private SCSIProtocolController m_wmi_scsicontroller = null;

        /// <summary>
        /// Cached after the first read; nextAvailableAddress clears the cache so it sees current
        /// drives. Only the machine's settings with resource type 22 whose Parent is this
        /// controller are kept.
        /// </summary>
        public List<DiskDrive> DiskDrives
        {
            get {
                if (m_diskDrives == null)
                {
                    m_diskDrives = findDiskDrives();
                }
                return m_diskDrives; 
            }
        }
        private List<DiskDrive> m_diskDrives = null;
        public SCSIProtocolController WMI_SCSIProtocolController
        {
            get
            {
                // When no related protocol controller exists the field stays null, so each later
                // read repeats the query until one is found.
                if (m_wmi_scsicontroller == null)
                {
                    ManagementObject sc = null;
                    foreach (ManagementObject c in Settings.LateBoundObject.GetRelated("Msvm_SCSIProtocolController"))
                    {
                        sc = c;
                        break;
                    }
                    if (sc != null)
                    {
                        m_wmi_scsicontroller = new SCSIProtocolController(sc);
                    }
                }
                return m_wmi_scsicontroller;
            }
        }
        public SCSIController(VirtualMachine vm, ResourceAllocationSettingData settings)
            : base(vm, settings)
        {
            Type = ControllerType.SCSI;
        }
        /// <summary>
        /// Worked example: with drives at addresses 0, 1 and 3 and last = 0, candidates 0 and 1 are
        /// taken and 2 is returned; if every address from last up to 253 is taken, or last is 254
        /// or more, last itself comes back unchanged.
        /// </summary>
        public int nextAvailableAddress(int last)
        {
            int address = last;
            // Clearing the cache makes DiskDrives re-run findDiskDrives, so drives added since the
            // last read are counted.
            m_diskDrives = null;
            for (int i = last; i < MAX_SCSI_ADDRESSES; i++)
            {
                bool found = false;
                foreach (DiskDrive dd in DiskDrives)
                {
                    string ddAddress = dd.Settings.Address;
                    // A drive whose address text can't be parsed is ignored and does not block any
                    // candidate.
                    try
                    {
                        int idAddress = Convert.ToInt32(ddAddress);
                        if (idAddress == i)
                        {
                            found = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (found == false)
                {
                    address = i;
                    break;
                }
            }
            return address;
        }
    }
}
