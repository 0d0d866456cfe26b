using System.Management;

namespace TalriRen.HyperV.Computer
{
    /// <summary>
    /// A volume of the host, over its Win32_Volume instance.
    /// </summary>
    public class Volume
    {
        private ManagementObject m_win32_Volume;

        public ManagementObject Win32_Volume { get { return m_win32_Volume; } }

        /// <summary>
        /// The volume's GUID path (DeviceID), e.g. \\?\Volume{guid}\.
        /// </summary>
        public string ID
        {
            get { return (string)Win32_Volume["DeviceID"]; }
        }

        public Volume(Host host, ManagementObject win32_Volume)
        {
            m_win32_Volume = win32_Volume;
        }
    }
}
