/*
 * Wraps the WMI object for one failover cluster node and reads its Name and NodeInstanceID
 * properties from that object on every access; the object is given once at construction and
 * nothing is cached.
 */
using System.Management;

namespace TalriRen.HyperV.FailoverClustering
{
    public class Node
    {
        protected ManagementObject Mscluster_Node
        {
            get { return m_mscluster_Node; }
            set { m_mscluster_Node = value; }
        }
        private ManagementObject m_mscluster_Node = null;
        public string Name
        {
            get { return Mscluster_Node["Name"].ToString(); }
        }

        public string NodeInstanceID
        {
            get { return Mscluster_Node["NodeInstanceID"].ToString(); }
        }
        public Node(ManagementObject mscluster_Node)
        {
            Mscluster_Node = mscluster_Node;
        }
    }
}
