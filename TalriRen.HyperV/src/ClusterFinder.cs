using TalriRen.HyperV.ActiveDirectory;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.FailoverClustering;

namespace TalriRen.HyperV
{
    public static class ClusterFinder
    {
        /// <summary>
        /// The failover cluster the host belongs to, found the way HyperVWrapper finds it (domain
        /// host, then its cluster); null when the host is not in a domain or not clustered.
        /// </summary>
        public static Cluster getClusterForHost(Host host)
        {
            DomainHost domainHost = new DomainHostHelper(host).getDomainHost();
            if (domainHost == null)
            {
                return null;
            }
            return new FailoverClusterHostHelper(domainHost).getCluster();
        }
    }
}
