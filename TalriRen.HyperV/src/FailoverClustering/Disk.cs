/*
 * Wraps a cluster resource together with its MSCluster_Disk WMI object and exposes the disk's
 * partitions, which are fetched once through the MSCluster_DiskToDiskPartition association and
 * then cached.
 */
using System.Collections.Generic;
using System.Management;

namespace TalriRen.HyperV.FailoverClustering
{
    public class Disk : Resource
    {

        private ManagementObject m_mscluster_disk = null;
        protected ManagementObject MSCluster_Disk { get { return m_mscluster_disk; } set { m_mscluster_disk = value; } }

        private List<DiskPartition> m_diskpartitions=null;
        public List<DiskPartition> DiskPartitions
        {
            get
            {
                // Partitions are loaded on first access only, and later calls return the same
                // list, so partitions added or removed afterwards are not seen.
                if (m_diskpartitions == null)
                {
                    m_diskpartitions = new List<DiskPartition>();
                    // This disk takes the GroupComponent role in the association, and each related
                    // partition takes the PartComponent role.
                    foreach (ManagementObject mgtObj in MSCluster_Disk.GetRelated("MSCluster_DiskPartition", "MSCluster_DiskToDiskPartition", null, null, "PartComponent", "GroupComponent", false, null))
                    {
                        DiskPartition diskPartition = new DiskPartition(mgtObj);
                        m_diskpartitions.Add(diskPartition);
                    }
                }
                return m_diskpartitions;
            }
        }

        public Disk(Resource resource, ManagementObject mscluster_disk) : base(resource) { MSCluster_Disk = mscluster_disk; }
    }
}
