/*
 * Fetches Hyper-V summary information for a virtual machine's current settings or for snapshot
 * settings, and looks up values for one settings object at a time. Each constructor fills
 * VirtualSystemSettings. On first access, SummaryInfos sends every settings path, together with a
 * fixed list of requested codes, to the host's virtual system management service in a single
 * GetSummaryInformation call, then caches the results. GuestOS finds a settings object's position
 * in VirtualSystemSettings and reads the result at that same position, so it relies on results
 * coming back in request order.
 */
using System;
using System.Collections.Generic;
using System.Management;

using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer 
{
    public class VirtualMachineSummaryInformation
    {
        #region SUMMARY CONSTANTS

        /// <summary>
        /// Codes passed to GetSummaryInformation to select the fields wanted; SummaryInfos sends
        /// them in the order listed here.
        /// </summary>
        private const uint NAME = 0;
        private const uint ELEMENT_NAME = 1;
        private const uint CREATION_TIME = 2;
        private const uint NOTES = 3;
        private const uint NUMBER_OF_PROCESSORS = 4;
        private const uint ENABLED_STATE = 100;
        private const uint PROCESSOR_LOAD = 101;
        private const uint PROCESSOR_LOAD_HISTORY = 102;
        private const uint MEMORY_USAGE = 103;
        private const uint HEART_BEAT = 104;
        private const uint UPTIME = 105;
        private const uint GUEST_OS = 106;
        private const uint SNAPSHOTS = 107;
        private const uint ASYNCRONOUS_TASKS = 108;
        private const uint HEALTH_STATE = 109;
        private const uint OPERATIONAL_STATUS = 110;
        private const uint STATUS_DESCRIPTIONS = 111;
        private const uint MEMORY_AVAILABLE = 112;
        private const uint AVAILABLE_MEMORY_BUFFER = 113;

        #endregion

        #region FIELDS

        /// <summary>
        /// Settings objects whose summaries are requested; their order fixes the order of the path
        /// array sent in the query.
        /// </summary>
        private List<VirtualSystemSettingData> m_virtualSystemSettings = null;
        /// <summary>
        /// Cached query results; null until SummaryInfos is first read, and reset to null after a
        /// failed query.
        /// </summary>
        private List<SummaryInformation> m_summaryInfos = null;
        private VirtualMachine m_vm = null;

        #endregion

        #region PROPERTIES

        protected List<SummaryInformation> SummaryInfos
        {
            get
            {
                // The query runs only on first access; later reads return the same cached list
                // without refreshing it.
                if (m_summaryInfos == null)
                {
                    m_summaryInfos = new List<SummaryInformation>();
                    uint[] requestedInformation = new uint[] 
                    {
                        NAME, 
                        ELEMENT_NAME, 
                        CREATION_TIME, 
                        NOTES, 
                        NUMBER_OF_PROCESSORS, 
                        ENABLED_STATE, 
                        PROCESSOR_LOAD,
                        PROCESSOR_LOAD_HISTORY,
                        MEMORY_USAGE,
                        HEART_BEAT, 
                        UPTIME, 
                        GUEST_OS, 
                        SNAPSHOTS, 
                        ASYNCRONOUS_TASKS, 
                        HEALTH_STATE, 
                        OPERATIONAL_STATUS, 
                        STATUS_DESCRIPTIONS, 
                        MEMORY_AVAILABLE, 
                        AVAILABLE_MEMORY_BUFFER 
                    };
                    // One WMI path per settings object, kept at the same index, so result
                    // positions can be matched back through getSettingsIndex.
                    ManagementPath[] systemSettings = new ManagementPath[VirtualSystemSettings.Count];
                    for(int i = 0; i < VirtualSystemSettings.Count; i++)
                    {
                        systemSettings[i] = VirtualSystemSettings[i].Path;
                    }

                    ManagementBaseObject[] outSummaryInformation;
                    // The call is reached through VM.Host, so VM must be set; every requested code
                    // applies to every path.
                    uint resultCode = VM.Host.ManagementServices.VirtualSystemManagementService.GetSummaryInformation(
                        requestedInformation, 
                        systemSettings, 
                        out outSummaryInformation);
                    // A nonzero code throws before any result is added; the empty list is dropped
                    // so that the next access queries again.
                    if (resultCode != ReturnCode.Completed)
                    {
                        m_summaryInfos = null;
                        throw new Exception("Could not getsummary info for VM. Return code: " + resultCode.ToString());
                    }

                    // One SummaryInformation per returned object, appended in the order the
                    // service returned them.
                    foreach (ManagementBaseObject mbo in outSummaryInformation)
                    {
                        // Create new summary information object and add to list
                        SummaryInformation info = new SummaryInformation(mbo);
                        m_summaryInfos.Add(info);
                    }
                }
                return m_summaryInfos;
            }
        }

        protected List<VirtualSystemSettingData> VirtualSystemSettings
        {
            get { return m_virtualSystemSettings; }
            set { m_virtualSystemSettings = value; }
        }

        protected VirtualMachine VM
        {
            get { return m_vm; }
            set { m_vm = value; }
        }

        #endregion

        /// <summary>
        /// Queries only the VM's current settings, so SummaryInfos will hold a single entry.
        /// </summary>
        public VirtualMachineSummaryInformation(VirtualMachine vm)
        {
            VM = vm;
            VirtualSystemSettings = new List<VirtualSystemSettingData>();
            VirtualSystemSettings.Add(vm.CurrentVirtualSystemSettingData);
        }

        /// <summary>
        /// VM is taken from the snapshot, and only that snapshot's settings are queried.
        /// </summary>
        public VirtualMachineSummaryInformation(VirtualMachine vm, Snapshot snapshot)
        {
            VM = snapshot.VM;
            VirtualSystemSettings = new List<VirtualSystemSettingData>();
            VirtualSystemSettings.Add(snapshot.Settings);
        }

        /// <summary>
        /// One settings entry per snapshot, in list order; an empty list gives an empty path array.
        /// </summary>
        public VirtualMachineSummaryInformation(VirtualMachine vm, List<Snapshot> snapshots)
        {
            VM = vm;
            VirtualSystemSettings = new List<VirtualSystemSettingData>();
            foreach(Snapshot snapshot in snapshots)
            {
                VirtualSystemSettings.Add(snapshot.Settings);
            }
            
        }

        /// <summary>
        /// Compares InstanceID case-insensitively through ToLower and returns the first matching
        /// index, or -1 when nothing matches, for example a settings object that was never passed
        /// to a constructor.
        /// </summary>
        private int getSettingsIndex(VirtualSystemSettingData settings)
        {
            for (int i = 0; i < VirtualSystemSettings.Count; i++)
            {
                if (settings.InstanceID.ToLower() == VirtualSystemSettings[i].InstanceID.ToLower())
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The first call triggers the query; an unmatched settings object gives index -1, and
        /// indexing a List with -1 throws ArgumentOutOfRangeException.
        /// </summary>
        public string GuestOS(VirtualSystemSettingData settings)
        {
            int index = getSettingsIndex(settings);
            return SummaryInfos[index].GuestOperatingSystem;
        }
    }
}
