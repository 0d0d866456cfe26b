namespace TalriRen.HyperV.FailoverClustering
{
    /// <summary>
    /// The cluster's quorum resource.
    /// </summary>
    public class Quorum : Resource
    {
        /// <summary>
        /// The quorum models FailoverCluster.QuorumType maps the cluster's quorum text to.
        /// </summary>
        public enum QuorumTypes
        {
            NodeAndDiskMajority,
            NodeMajority,
            NodeAndFileShareMajority,
            DiskOnly
        }

        public Quorum(Resource resource) : base(resource)
        {
        }
    }
}
