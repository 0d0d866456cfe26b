/*
 * Presents a synthetic Ethernet adapter as a NIC, reading its ID, name and MAC address from the
 * port's setting data.
 */
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer
{
    public class SyntheticNIC : NIC
    {
        private SyntheticEthernetPort m_synEthernetPort = null;
        private SyntheticEthernetPortSettingData m_synEthernetPortSettings = null;
        private SyntheticEthernetPortSettingData EthernetPortSettings { get { return m_synEthernetPortSettings; } set { m_synEthernetPortSettings = value; } }
        private SyntheticEthernetPort EthernetPort { get { return m_synEthernetPort; } set { m_synEthernetPort = value; } }
        public override string ID
        {
            // ID, Name and MAC_Address all read the setting data passed to the constructor, so
            // each throws if that argument was null.
            get { return EthernetPortSettings.InstanceID; }
        }

        public override string Name
        {
            get { return EthernetPortSettings.ElementName; }
        }

        public override string MAC_Address
        {
            // Returns the setting data's Address property as given, with no formatting applied.
            get { return EthernetPortSettings.Address; }
        }

        /// <summary>
        /// The port object is stored but no member of this class reads it.
        /// </summary>
        public SyntheticNIC(VirtualMachine vm, SyntheticEthernetPortSettingData settings, SyntheticEthernetPort port): base(vm)
        {
            EthernetPortSettings = settings;
            EthernetPort = port;
        }
    }
}
