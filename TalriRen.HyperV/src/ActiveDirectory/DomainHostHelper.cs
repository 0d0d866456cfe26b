/*
 * Wraps a Host with its Active Directory state. The constructor connects to the host's domain
 * using the host context's credentials, checks whether the host's computer belongs to that domain,
 * and builds a DomainHost only when it does. Otherwise the AD and DomainHost getters return null.
 */
using System;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV.ActiveDirectory
{
    internal class DomainHostHelper
    {
        private Host m_host = null;

        private DomainHost m_dHost = null;
        private AD m_activeDirectory = null;
        private bool m_isInDomain = false;


        public DomainHostHelper(Host host)
        {
            m_host = host;


            // These reads sit outside the try, so any exception they raise escapes the
            // constructor.
            String domainUsername = Host.Context.Username;
            String domainPassword = Host.Context.Password;
            String name = Host.Name;
            String domainName = Host.DomainName;
 
            try
            {
                m_activeDirectory = new AD(domainName, domainUsername, domainPassword);
                m_isInDomain = this.ActiveDirectory.isComputerInDomain(name);

                // When the host is outside the domain, the AD connection is dropped so getAD
                // returns null. An exception inside the try keeps only the fields set before it.
                if (IsInDomain)
                    m_dHost = new DomainHost(Host.Context, this.ActiveDirectory);
                else
                    m_activeDirectory = null;
            }catch(Exception){}
        }

        public bool IsInDomain
        {
            get
            {
                return m_isInDomain;
            }
        }

        private AD ActiveDirectory
        {
            get
            {
                return m_activeDirectory;
            }
        }

        private DomainHost DHost
        {
            get
            {
                return m_dHost;
            }
            set
            {
                m_dHost = value;
            }
        }

        protected Host Host
        {
            get
            {
                return m_host;
            }
        }


        public AD getAD()
        {
            return this.ActiveDirectory;
        }

        public Host getHost()
        {
            return Host;
        }

        public DomainHost getDomainHost()
        {
            return DHost;
        }

    }
}
