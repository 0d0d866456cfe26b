/*
 * Pairs a WMI Win32_ShadowProvider object with the Host it belongs to and lists which of that
 * host's volumes the provider supports.
 */
using System.Collections.Generic;
using System.Management;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV.VSS
{
    public class ShadowProvider
    {
        private ManagementObject m_Win32_ShadowProvider = null;
        private Host m_host = null;

        protected ManagementObject Win32_ShadowProvider
        {
            get { return m_Win32_ShadowProvider; }
            set { m_Win32_ShadowProvider = value; }
        }

        protected Host Host
        {
            get { return m_host; }
            set { m_host = value; }
        }

        public List<Volume> SupportedHostVolumes
        {
            get
            {
                List<Volume> volumes = new List<Volume>();
                // Rebuilt on each read: every related Win32_Volume is wrapped only to read its ID,
                // and the matching object already in Host.Volumes is added instead; volumes with
                // no match there are left out.
                foreach (ManagementObject Win32_Volume in Win32_ShadowProvider.GetRelated("Win32_Volume"))
                {
                    Volume hostVolume = new Volume(Host, Win32_Volume);
                    foreach (Volume v in Host.Volumes)
                    {
                        if (v.ID == hostVolume.ID)
                        {
                            volumes.Add(v);
                            // Stops at the first ID match, so each provider volume adds at most
                            // one entry.
                            break;
                        }
                    }
                }
                return volumes;
            }
        }
        public ShadowProvider(Host host, ManagementObject shadowProvider)
        {
            this.Host = host;
            this.Win32_ShadowProvider = shadowProvider;
        }
    }
}
