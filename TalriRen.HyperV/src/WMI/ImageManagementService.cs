using System;
using System.Management;

namespace TalriRen.HyperV.WMI
{
    /// <summary>
    /// Msvm_ImageManagementService: virtual hard disk files on the host. The v2 methods take a
    /// Msvm_VirtualHardDiskSettingData instance (Type 3 dynamic, 4 differencing; Format 2 VHD,
    /// 3 VHDX from the file extension).
    /// </summary>
    public class ImageManagementService : WmiObject
    {
        public ImageManagementService(ManagementObject obj) : base(obj) { }

        public uint CreateDynamicVirtualHardDisk(ulong maxInternalSize, string path, out ManagementPath job)
        {
            return JobCall("CreateDynamicVirtualHardDisk", out job, "Path", path, "MaxInternalSize", maxInternalSize);
        }

        public uint CreateDifferencingVirtualHardDisk(string parentPath, string path, out ManagementPath job)
        {
            return JobCall("CreateDifferencingVirtualHardDisk", out job, "Path", path, "ParentPath", parentPath);
        }

        public uint GetVirtualHardDiskInfo(string path, out string info, out ManagementPath job)
        {
            ManagementBaseObject o = Invoke("GetVirtualHardDiskInfo", "Path", path);
            info = o["Info"] as string;
            job = OutPath(o, "Job");
            return ReturnValue(o);
        }

        /// <summary>
        /// v2: the file's Msvm_VirtualHardDiskSettingData as text, holding Type, ParentPath and
        /// MaxInternalSize as the v1 info does.
        /// </summary>
        public uint GetVirtualHardDiskSettingData(string path, out string settingData, out ManagementPath job)
        {
            ManagementBaseObject o = Invoke("GetVirtualHardDiskSettingData", "Path", path);
            settingData = o["SettingData"] as string;
            job = OutPath(o, "Job");
            return ReturnValue(o);
        }

        public uint Mount(string path, out ManagementPath job)
        {
            return JobCall("Mount", out job, "Path", path);
        }

        /// <summary>
        /// v2: attaches the file as a disk of the host, without a drive letter, writable.
        /// </summary>
        public uint AttachVirtualHardDisk(string path, out ManagementPath job)
        {
            return JobCall("AttachVirtualHardDisk", out job, "Path", path, "AssignDriveLetter", false, "ReadOnly", false);
        }

        /// <summary>
        /// v2: a dynamic disk of the given size.
        /// </summary>
        public uint CreateVirtualHardDisk(ulong maxInternalSize, string path, out ManagementPath job)
        {
            ManagementObject settings = DiskSettings(3, path, path.EndsWith("x", StringComparison.OrdinalIgnoreCase));
            settings["MaxInternalSize"] = maxInternalSize;
            return JobCall("CreateVirtualHardDisk", out job, "VirtualDiskSettingData", settings.GetText(TextFormat.WmiDtd20));
        }

        /// <summary>
        /// v2: a differencing disk over parentPath, in VHDX format when vhdx is set.
        /// </summary>
        public uint CreateDifferencingVirtualHardDiskR2(string parentPath, string path, bool vhdx, out ManagementPath job)
        {
            ManagementObject settings = DiskSettings(4, path, vhdx);
            settings["ParentPath"] = parentPath;
            return JobCall("CreateVirtualHardDisk", out job, "VirtualDiskSettingData", settings.GetText(TextFormat.WmiDtd20));
        }

        private ManagementObject DiskSettings(ushort type, string path, bool vhdx)
        {
            ManagementClass cls = new ManagementClass(LateBoundObject.Scope, new ManagementPath("Msvm_VirtualHardDiskSettingData"), null);
            ManagementObject settings = cls.CreateInstance();
            settings["Type"] = type;
            settings["Format"] = (ushort)(vhdx ? 3 : 2);
            settings["Path"] = path;
            return settings;
        }
    }
}
