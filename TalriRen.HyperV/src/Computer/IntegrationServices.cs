/*
 * Reads a virtual machine's integration components through WMI associations, once, inside the
 * constructor. For each of five kinds (heartbeat, key-value exchange, time sync, VSS and shutdown)
 * it goes from the machine's current system settings to that kind's setting data, then from the
 * setting data to the runtime component, and wraps each object it finds. The read-only properties
 * then hand back those wrappers, and nothing is queried again, so the values reflect the moment
 * the object was built.
 */
using System.Collections.Generic;
using TalriRen.HyperV.WMI;
using System.Management;

namespace TalriRen.HyperV.Computer
{
    /// <summary>
    /// Holds the first setting-data object of each integration component on the current settings,
    /// plus the first component related to it.
    /// </summary>
    public class IntegrationServices
    {
        /// <summary>
        /// Set by the constructor; replacing it later through the protected setter does not reload
        /// any component field below.
        /// </summary>
        VirtualMachine m_vm;
        /// <summary>
        /// Each component field is filled only when its setting-data partner on the following line
        /// was found, so a non-null component always has non-null setting data.
        /// </summary>
        HeartbeatComponent m_wmi_HeartBeatComponent = null;
        HeartbeatComponentSettingData m_wmi_HeartBeatComponentSettingData = null;
        KvpExchangeComponent m_wmi_KvpExchangeComponent = null;
        KvpExchangeComponentSettingData m_wmi_KvpExchangeComponentSettingData = null;
        TimeSyncComponent m_wmi_TimeSyncComponent = null;
        TimeSyncComponentSettingData m_wmi_TimeSyncComponentSettingData = null;
        ShutdownComponent m_wmi_ShutdownComponent = null;
        ShutdownComponentSettingData m_wmi_ShutdownComponentSettingData = null;
        VssComponent m_wmi_VssComponent = null;
        VssComponentSettingData m_wmi_VssComponentSettingData = null;
        List<KvpExchangeDataItem> m_wmi_IntrinsicKvpDataItems = null;
        List<KvpExchangeDataItem> m_wmi_KvpDataItems = null;

        public TalriRen.HyperV.WMI.HeartbeatComponent Wmi_HeartBeatComponent
        {
            // Like every getter here, this returns null when the machine had no matching
            // association, so callers must check before use.
            get { return m_wmi_HeartBeatComponent; }
        }

        public TalriRen.HyperV.WMI.HeartbeatComponentSettingData Wmi_HeartBeatComponentSettingData
        {
            get { return m_wmi_HeartBeatComponentSettingData; }
        }

        public TalriRen.HyperV.WMI.KvpExchangeComponent Wmi_KvpExchangeComponent
        {
            get { return m_wmi_KvpExchangeComponent; }
        }

        public TalriRen.HyperV.WMI.KvpExchangeComponentSettingData Wmi_KvpExchangeComponentSettingData
        {
            get { return m_wmi_KvpExchangeComponentSettingData; }
        }

        public TalriRen.HyperV.WMI.TimeSyncComponent Wmi_TimeSyncComponent
        {
            get { return m_wmi_TimeSyncComponent; }
        }

        public TalriRen.HyperV.WMI.TimeSyncComponentSettingData Wmi_TimeSyncComponentSettingData
        {
            get { return m_wmi_TimeSyncComponentSettingData; }
        }

        public TalriRen.HyperV.WMI.ShutdownComponent Wmi_ShutdownComponent
        {
            get { return m_wmi_ShutdownComponent; }
        }

        public TalriRen.HyperV.WMI.ShutdownComponentSettingData Wmi_ShutdownComponentSettingData
        {
            get { return m_wmi_ShutdownComponentSettingData; }
        }

        public TalriRen.HyperV.WMI.VssComponent Wmi_VssComponent
        {
            get { return m_wmi_VssComponent; }
        }

        public TalriRen.HyperV.WMI.VssComponentSettingData Wmi_VssComponentSettingData
        {
            get { return m_wmi_VssComponentSettingData; }
        }

        protected VirtualMachine VM
        {
            get { return m_vm; }
            set { m_vm = value; }
        }

        public IntegrationServices(VirtualMachine vm)
        {
            // The assignment has to come first because the next statement reads the machine back
            // through VM; a null vm fails there, when its settings are dereferenced.
            VM = vm; 

            // Each lookup takes only the first related match, so a missing component leaves both
            // of its fields null rather than throwing.
            ManagementObject currentSettings = VM.CurrentVirtualSystemSettingData.LateBoundObject; 
            // Only the first related instance is kept and the inner component is read from that
            // one.
            foreach (ManagementObject settingData in currentSettings.GetRelated("Msvm_HeartbeatComponentSettingData"))
            {
                // Stored before the inner lookup, so the setting data survives even when no
                // runtime component is related to it.
                m_wmi_HeartBeatComponentSettingData = new HeartbeatComponentSettingData(settingData);
                // The runtime component is reached through its setting data, so it stays null
                // whenever the setting data is absent.
                foreach (ManagementObject component in settingData.GetRelated("Msvm_HeartbeatComponent"))
                {
                    m_wmi_HeartBeatComponent = new HeartbeatComponent(component);
                    // Leaves the inner loop after one component, e.g. two related heartbeat
                    // components still yield only the first.
                    break; 
                }
                // Runs even when the inner loop found nothing, so a second setting-data instance
                // is never tried in place of one that lacks a component.
                break; 
            }

            // Key-value exchange follows the same two-step, first-match pattern as heartbeat.
            foreach (ManagementObject settingData in currentSettings.GetRelated("Msvm_KvpExchangeComponentSettingData"))
            {
                m_wmi_KvpExchangeComponentSettingData = new KvpExchangeComponentSettingData(settingData);
                foreach (ManagementObject component in settingData.GetRelated("Msvm_KvpExchangeComponent"))
                {
                    m_wmi_KvpExchangeComponent = new KvpExchangeComponent(component);
                    break;
                }
                break;
            }

            // Time synchronisation uses the same pattern; its component stays null whenever the
            // setting data is absent.
            foreach (ManagementObject settingData in currentSettings.GetRelated("Msvm_TimeSyncComponentSettingData"))
            {
                m_wmi_TimeSyncComponentSettingData = new TimeSyncComponentSettingData(settingData);
                foreach (ManagementObject component in settingData.GetRelated("Msvm_TimeSyncComponent"))
                {
                    m_wmi_TimeSyncComponent = new TimeSyncComponent(component);
                    break;
                }
                break;
            }

            // The VSS lookup is built in the same shape as the others, through its own association
            // class names.
            foreach (ManagementObject settingData in currentSettings.GetRelated("Msvm_VssComponentSettingData"))
            {
                m_wmi_VssComponentSettingData = new VssComponentSettingData(settingData);
                foreach (ManagementObject component in settingData.GetRelated("Msvm_VssComponent"))
                {
                    m_wmi_VssComponent = new VssComponent(component);
                    break;
                }
                break;
            }
            
            // Shutdown is read last, but the five blocks are independent and can be reordered.
            foreach (ManagementObject settingData in currentSettings.GetRelated("Msvm_ShutdownComponentSettingData"))
            {
                // Shutdown setting data is kept first and its component is then read from it, as
                // in the blocks above.
                m_wmi_ShutdownComponentSettingData = new ShutdownComponentSettingData(settingData);
                foreach (ManagementObject component in settingData.GetRelated("Msvm_ShutdownComponent"))
                {
                    m_wmi_ShutdownComponent = new ShutdownComponent(component);
                    break;
                }
                // Exits after the first setting-data instance, which ends the constructor's work;
                // the key-value item lists are left untouched by this constructor.
                break;
            }         
        }
    }
}
