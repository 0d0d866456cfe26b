/*
 * Wraps a virtual machine's disk drive resource: the allocation settings come through the Resource
 * base, and the matching WMI disk drive object is looked up lazily from them.
 */
using TalriRen.HyperV.WMI;
using System.Management;

namespace TalriRen.HyperV.Computer
{
    public class DiskDrive : Resource
    {
        private WMI.DiskDrive m_wmi_diskDrive = null;
        private VirtualMachine m_vm;

        private VirtualMachine VM { get { return m_vm; } set { m_vm = value; } }
        public int Address
        {
            // Parses the settings' Address string as an integer, so a non-numeric or null address
            // throws here.
            get { return int.Parse(Settings.Address); }
        }
        public WMI.DiskDrive WMI_DiskDrive
        {
            get
            {
                // Caches the first related Msvm_DiskDrive; if none is related the field stays null
                // and the query runs again on the next read.
                if (m_wmi_diskDrive == null)
                {
                    ManagementObject diskDrive = null;
                    foreach (ManagementObject disk in Settings.LateBoundObject.GetRelated("Msvm_DiskDrive"))
                    {
                        diskDrive = disk;
                        break;
                    }
                    if (diskDrive != null)
                    {
                        m_wmi_diskDrive = new WMI.DiskDrive(diskDrive);
                    }
                }
                return m_wmi_diskDrive;
            }
        }

        public DiskDrive(VirtualMachine vm, ResourceAllocationSettingData settings)
            : base(settings)
        {
            VM = vm;
        }
    }
}
