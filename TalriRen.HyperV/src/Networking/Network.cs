/*
 * Presents a Hyper-V virtual switch as a network, taking its ID from the switch's Name and its
 * display name from ElementName.
 */
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Networking
{
    public class Network
    {
        private VirtualSwitch m_wmi_switch = null;
        private Host m_host = null;
        protected Host Host { get { return m_host; } set { m_host = value; } }
        protected VirtualSwitch WMI_Switch { get { return m_wmi_switch; } set { m_wmi_switch = value; } }
        public string ID
        {
            // Both ID and Name throw if the constructor was given a null switch.
            get { return WMI_Switch.Name; }
        }
        public string Name
        {
            get { return WMI_Switch.ElementName; }
        }

        public Network(Host host, VirtualSwitch virtualSwitch)
        {
            WMI_Switch = virtualSwitch;
        }
    }
}
