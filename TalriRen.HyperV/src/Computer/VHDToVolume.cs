/*
 * Finds the host volume that holds a virtual disk file through WMI. The file's CIM_DataFile object
 * leads to its containing Win32_Directory, and findVolume climbs from there through parent
 * directories until it reaches one that is a mount point. Each step is resolved lazily and cached
 * in its field, so VHD must be set, as the constructor does, before Volume is first read.
 */
using System;
using System.Management;
using System.IO;
using System.Management.Instrumentation;
using TalriRen.HyperV;

namespace TalriRen.HyperV.Computer
{
    class VHDToVolume
    {
        protected VHD m_vhd;

        private ManagementObject m_cim_dataFile = null;
        protected ManagementObject CIM_DataFile
        {
            get
            {
                if (m_cim_dataFile == null)
                {
                    ManagementScope scope = VHD.Host.CimV2Scope;
                    // Doubled backslashes are collapsed first so the escaping below does not
                    // double them twice; e.g. C:\\VMs\\a.vhd and C:\VMs\a.vhd both become
                    // C:\VMs\a.vhd, then C:\\VMs\\a.vhd inside the WQL literal.
                    string path = VHD.Path.Replace("\\\\", "\\");
                    ObjectQuery query = new ObjectQuery("Select * From CIM_Datafile Where Name ='" + path.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                    ManagementObjectSearcher CimDataFileSearcher = new ManagementObjectSearcher(scope, query);
                    ManagementObjectCollection CimData = CimDataFileSearcher.Get();
                    foreach (ManagementObject Cim_DataFile in CimData )
                    {
                        m_cim_dataFile = Cim_DataFile;
                        break;
                    }
                }
                return m_cim_dataFile;
            }
        }

        private ManagementObject m_win32_Directory = null;
        protected ManagementObject Win32_Directory
        {
            get
            {
                if (m_win32_Directory == null)
                {
                    foreach (ManagementObject Win32_Directory in CIM_DataFile.GetRelated("Win32_Directory"))
                    {
                        m_win32_Directory = Win32_Directory;
                        break;
                    }
                }
                return m_win32_Directory;
            }
        }

        public VHD VHD { get { return m_vhd; } set { m_vhd = value; } }

        protected Volume m_volume = null;

        public Volume Volume
        {
            get
            {
                if (m_volume == null)
                {
                    // Built once from the found volume; later reads return the same Volume object.
                    m_volume = new Volume( VHD.Host, findVolume(Win32_Directory));
                }
                return m_volume;
            }
        }

        protected ManagementObject findVolume(ManagementObject directory)
        {
            // Asks for volumes mounted at this directory: this object takes the Directory role of
            // Win32_MountPoint and the result takes the Volume role.
            ManagementObjectCollection volumes = directory.GetRelated("Win32_Volume", "Win32_MountPoint", null, null, "Volume", "Directory", false, null);
            {
                if (volumes.Count == 0)
                {
                    // With this directory as PartComponent, the GroupComponent side is its parent,
                    // so the search moves one level up; e.g. C:\VMs has no mount point, its parent
                    // C:\ does, and that volume is returned.
                    ManagementObjectCollection subdirs = directory.GetRelated("Win32_Directory", "Win32_SubDirectory", null, null, "GroupComponent", "PartComponent", false, null);
                    if (subdirs.Count > 0)
                    {
                        foreach (ManagementObject subdir in subdirs)
                        {
                            return findVolume(subdir);
                        }
                    }
                }
                else
                {
                    if (volumes.Count == 1)
                    {
                        foreach (ManagementObject volume in volumes)
                        {
                            return volume;
                        }
                    }
                    else
                    {
                        // Two or more volumes mounted at one directory raise an error instead of
                        // one being picked.
                        throw new Exception("More Than one matching volume");
                    }
                }
            }
            throw new Exception("no volume found");
        }

        public VHDToVolume(VHD vhd)
        {
            this.VHD = vhd;
        }
    }
}
