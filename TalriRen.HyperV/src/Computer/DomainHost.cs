/*
 * Represents a host that is joined to a domain and keeps the AD object passed to its constructor.
 * Its ID is read once from AD by the host's Name and then cached. Its Domain is found once by a
 * WMI query of Win32_NTDomain over CimV2Scope, which takes the first entry whose Status is not
 * "Unknown".
 */
using System.Management;

namespace TalriRen.HyperV.Computer
{
    using ActiveDirectory;

    public class DomainHost : Host
    {
        public AD AD
        {
            get
            {
                return m_AD;
            }
        }

        public override string ID
        {
            get
            {
                // An empty string means the ID has not been fetched yet, so an empty result from
                // AD makes the next read query again.
                if (m_id == string.Empty)
                {
                    m_id = AD.getComputerSIDByName(Name);
                }

                return m_id;
            }
        }

        public Domain Domain
        {
            get
            {
                if (m_domain == null)
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(CimV2Scope, new ObjectQuery("Select * From Win32_NTDomain")))
                    using (ManagementObjectCollection domains = searcher.Get())
                    {
                        foreach (ManagementObject o in domains)
                        {
                            // If every entry reports "Unknown", m_domain stays null and the next
                            // read runs the query again.
                            if ((o["Status"]).ToString() != "Unknown")
                            {
                                m_domain = new Domain(o);
                                break;
                            }
                        }
                    }
                }

                return m_domain;
            }
        }

        private Domain m_domain = null;
        private string m_id = string.Empty;
        private ActiveDirectory.AD m_AD = null;

        public DomainHost(ConnectionContext context, ActiveDirectory.AD ad)
            : base(context)
        {
            m_AD = ad;
        }
    }
}
