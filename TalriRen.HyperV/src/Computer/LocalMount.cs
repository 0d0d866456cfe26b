/*
 * Groups a mounted storage image with its disk drive object and device name.
 */
using TalriRen.HyperV.WMI;
using System.Management;

namespace TalriRen.HyperV.Computer {
    public class LocalMount {
        public MountedStorageImage Image;
        public ManagementObject Win32_diskdrive;
        public string SystemDeviceName;
    }
}
