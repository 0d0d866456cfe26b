using System;
using TalriRen.HyperV.WMI;
using System.Management;
 
namespace TalriRen.HyperV.Computer
{
    /// <summary>
    /// This class represents an emulated NIC.
    /// </summary>
    public class EmulatedNIC : NIC
    {
        /// <summary>
        /// This EmulatedEthernetPortSettingData object can be used
        /// to manipulate all the settings of this EmulatedEthernetPort object.
        /// </summary>
        private EmulatedEthernetPortSettingData EthernetPortSettings
        {
            // Setter stays private so the settings can be replaced only from inside this class,
            // which the constructor uses once.
            get { return m_emuEthernetPortSettings; }
            set { m_emuEthernetPortSettings = value; }
        }


        private EmulatedEthernetPort EthernetPort
        {
            get { return m_emuEthernetPort; } 
            set { m_emuEthernetPort = value; }
        }
       

        // Set the ManagementObject on which we can perform cmlets.
        private EmulatedEthernetPort m_emuEthernetPort = null;

        // Set the ManagementObject on which we can perform cmlets.
        private EmulatedEthernetPortSettingData m_emuEthernetPortSettings = null;



        /// <summary>
        /// This function returns the InstanceID of the EmulatedEthernetPortSettingData object
        /// </summary>
        public override String ID
        {
            get
            {
                // The identifier comes from the settings object, not from the port, so ID is
                // stable only as long as the same settings object is held.
                return EthernetPortSettings.InstanceID;
            }
        }

        /// <summary>
        /// This function returns the ElementName of the EmulatedEthernetPortSettingData
        /// </summary>
        public override String Name
        {
            get
            {
                return EthernetPortSettings.ElementName;
            }
        }


        /// <summary>
        /// This function returns the Address of the EmulatedEthernetPortSettingData
        /// </summary>
        public override String MAC_Address
        {
            get
            {
                // The address is returned exactly as the settings object holds it, with no
                // formatting or separators added.
                return EthernetPortSettings.Address;
            }
        }


        /// <summary>
        /// This constructor takes all the information it needs to initialize the EmulatedEthernetPort
        /// object.
        /// </summary>
        /// <param name="vm">The VirtualMachine object on which the current EmulatedEthernetPort object lies.</param>
        /// <param name="settings">An EmulatedEthernetPortSettingData object used to get all the settings of the EmulatedEthernetPort object</param>
        /// <param name="port">An EmulatedEthernetPort object used to get all the settings of the EmulatedEthernetPort object</param>
        public EmulatedNIC(VirtualMachine vm, EmulatedEthernetPortSettingData settings, EmulatedEthernetPort port)
            : base(vm)
        {
            // Neither argument is checked for null; a null settings object makes ID, Name and
            // MAC_Address throw NullReferenceException on first read.
            EthernetPortSettings = settings;
            // The port is stored but no member of this class reads it, so only the settings
            // object drives what this NIC reports.
            EthernetPort = port;
        }
    }
}
