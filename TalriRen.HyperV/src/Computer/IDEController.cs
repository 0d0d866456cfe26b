/*
 * Models an IDE storage controller of a virtual machine and marks its type as IDE. Its disk drives
 * are found through findDiskDrives on first use and then cached. Its WMI wrapper is the first
 * Msvm_IDEController related to the settings' late-bound object. nextAvailableAddress uses the
 * cached drive list to choose a free address, which is 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Management;
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer
{
    public class IDEController : StorageController
    {
        public List<DiskDrive> DiskDrives
        {
            get
            {
                if (m_diskDrives == null)
                {
                    m_diskDrives = findDiskDrives();
                }

                return m_diskDrives;
            }
        }

        protected WMI.IDEController WMI_IDEController
        {
            get
            {
                // If no related object exists, the field stays null and the search repeats on each
                // read.
                if (m_wmi_idecontroller == null)
                {
                    ManagementObject obj = null;
                    foreach (ManagementObject o in Settings.LateBoundObject.GetRelated("Msvm_IDEController"))
                    {
                        obj = o;
                        break;
                    }

                    if (obj != null)
                    {
                        m_wmi_idecontroller = new WMI.IDEController(obj);
                    }
                }

                return m_wmi_idecontroller;
            }
        }

        private WMI.IDEController m_wmi_idecontroller = null;
        private List<DiskDrive> m_diskDrives = null;

        public IDEController(VirtualMachine vm, ResourceAllocationSettingData settings)
            : base(vm, settings)
        {
            Type = StorageController.ControllerType.IDE;
        }

        public int nextAvailableAddress()
        {
            // Only addresses 0 and 1 are handed out, so two or more drives leave no free address.
            if (DiskDrives.Count > 1)
            {
                throw new Exception("No free addresses on this IDE controller");
            }
            else
                if (DiskDrives.Count == 0)
                {
                    return 0;
                }
                else
                    if (DiskDrives[0].Address == 0)
                    {
                        return 1;
                    }
                    else
                        return 0;
        }
    }
}
