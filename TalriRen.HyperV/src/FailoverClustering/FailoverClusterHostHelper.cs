/*
 * Decides at construction whether a domain host belongs to a failover cluster by trying to build a
 * Cluster from the host's own computer name and credentials, and records success in IsInCluster.
 * When that succeeds, the matching FailoverClusterHost is found on demand by comparing host IDs
 * across the cluster's hosts, and is then cached.
 */
using System;
using TalriRen.HyperV.ActiveDirectory;
using TalriRen.HyperV.FailoverClustering;
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV.FailoverClustering
{
    public class FailoverClusterHostHelper
    {
        DomainHost m_host = null; 
        bool m_isInCluster = false;
        Cluster m_cluster = null; 
        FailoverClusterHost m_fcHost = null;
        
        /// <summary>
        /// Returns null when the host is not in a cluster or when no cluster host has this host's
        /// ID; a search that found nothing is repeated on the next read.
        /// </summary>
        private FailoverClusterHost FCHost
        {
            get
            {
                if (IsInCluster && m_fcHost == null)
                {
                    foreach (FailoverClusterHost fcHost in Cluster.FailoverHosts)
                    {
                        if (fcHost.Host.ID == Host.ID)
                        {
                            m_fcHost = fcHost; 
                            break;
                        }
                    }
                }
                return m_fcHost;
            }
        }
        private DomainHost Host
        {
            get
            {
                return m_host; 
            }
        }
        private Cluster Cluster
        {
            get
            {
                return m_cluster; 
            }
        }
        public bool IsInCluster
        {
            get
            {
                return m_isInCluster; 
            }
        }
        
        public FailoverClusterHostHelper(DomainHost host)
        {
            m_host = host; 

            //Check if we are part of a cluster
            String username = Host.Context.Username; 
            String password = Host.Context.Password; 
            String hostname = Host.Context.ComputerName; 
            String domain = Host.DomainName; 
            // Any exception from building the Cluster is swallowed. IsInCluster then stays false
            // and the cluster stays null, so getCluster returns null.
            try
            {
                m_cluster = new Cluster(new ConnectionContext(hostname, username, password), this.Host.AD); 
                m_isInCluster = true;
            }
            catch (Exception) { }
        }

        public DomainHost getHost()
        {
            return Host; 
        }

        public Cluster getCluster()
        {
            return Cluster;
        }

        public FailoverClusterHost getFailoverClusterHost()
        {
            return FCHost;
        }
    }
}
