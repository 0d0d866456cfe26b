/*
 * Wraps a host's WMI share: the constructor stores the host and wraps the raw ManagementObject in
 * a Share, whose Path0 and Name values the Path and Name properties return directly.
 */
using System.Management;
using TalriRen.WMI;
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer
{
    public class HostShare
    {
        private Host m_host;
        private Share m_share;

        public Share Share
        {
            get { return m_share; }
            set { m_share = value; }
        }

        private Host Host
        {
            get { return m_host; }
            set { m_host = value; }
        }

        public string Path
        {
            get { return Share.Path0; }
        }
        public string Name
        {
            get { return Share.Name; }
        }

        public HostShare(Host host, ManagementObject share)
        {
            this.Host = host;
            this.Share = new Share(share);
        }
    }
}
