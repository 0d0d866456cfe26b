/*
 * Holds a domain host paired with its failover cluster node; the constructor stores both, and
 * either can be replaced afterwards through its public setter.
 */
namespace TalriRen.HyperV.FailoverClustering
{
    public class FailoverClusterHost
    {
        private Node m_failoverClusterNode = null;
        private Computer.DomainHost m_host = null;

        /// <summary>
        /// Neither argument is checked, so null is stored as given.
        /// </summary>
        public FailoverClusterHost(Computer.DomainHost host, Node node)
        {
            Host = host;
            Node = node;
        }

        public Computer.DomainHost Host
        {
            set { m_host = value; }
            get { return m_host; }
        }

        public Node Node
        {
            set { m_failoverClusterNode = value; }
            get { return m_failoverClusterNode; }
        }
    }
}
