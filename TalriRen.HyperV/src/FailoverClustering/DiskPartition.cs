/*
 * Wraps one WMI MSCluster_DiskPartition object, given to the constructor, and exposes its label,
 * sizes and volume path as typed properties. Related WMI objects (the cluster shared volume and
 * the cluster disk) are found on demand by association queries on that object. The first result is
 * kept in a field. The wrapped object must be set before any property is read, since every getter
 * reads from it.
 */
using System;
using System.Management;
using TalriRen.HyperV;

namespace TalriRen.HyperV.FailoverClustering
{
    public class DiskPartition
    {
        #region Properties

        #region CSV
        private ClusteredSharedVolume m_csv = null;
        public ClusteredSharedVolume CSV
        {
            get
            {
                // Only the first associated CSV is kept. If the query returns nothing, m_csv stays
                // null, so every later read (including isCSV) runs the WMI query again.
                if(m_csv == null)
                    foreach (ManagementObject mo in MSCluster_DiskPartition.GetRelated("MSCluster_ClusterSharedVolume", "MSCluster_ClusterSharedVolumeToPartition", null, null, "GroupComponent", "PartComponent", false, null))
                    {
                        // The cluster resource is resolved from the CSV object first, and both are
                        // passed to the wrapper.
                        Resource resource = ClusteredSharedVolume.GetCSVRelatedResource(mo);
                        m_csv = new ClusteredSharedVolume(resource, mo);
                        break;
                    }
                return m_csv;
            }
        }
        #endregion
        #region Volume Label

        public string VolumeLabel
        {
            // A null WMI value becomes an empty string rather than the text of a null.
            get { return (MSCluster_DiskPartition["VolumeLabel"] ?? string.Empty).ToString(); }
        }
        #endregion
        #region Total Size

        public long TotalSize
        {
            get
            {
                long val;

                // TryParse leaves val at 0 when the text doesn't parse, so an unreadable size
                // reads as 0 instead of throwing.
                Int64.TryParse(MSCluster_DiskPartition["TotalSize"].ToString(), out val);

                return val;
            }
        }
        #endregion
        #region Free Space

        public long FreeSpace
        {
            get
            {
                long val;

                // As with TotalSize, a value that doesn't parse comes back as 0.
                Int64.TryParse(MSCluster_DiskPartition["FreeSpace"].ToString(), out val);

                return val;
            }
        }
        #endregion
        #region Volume Guid

        private string VolumeGuid
        {
            get { return MSCluster_DiskPartition["VolumeGuid"].ToString(); }
        }

        #endregion
        #region Id

        public string ID
        {
            // Builds a volume GUID path, e.g. VolumeGuid "{1234}" gives \\?\Volume{1234}\.
            get { return @"\\?\Volume" + VolumeGuid + @"\"; }
        }
        #endregion
        #region isCSV

        public bool isCSV
        {
            get
            {
                // Reading this runs the CSV lookup, which may query WMI.
                return (CSV != null);
            }
        }
        #endregion

        #region WMI managed objects

        #region MSCluster_Disk

        private ManagementObject m_mscluster_disk = null;

        protected ManagementObject MSCluster_Disk
        {
            get
            {
                // The same lazy lookup as CSV: the first associated disk is cached. If none is
                // found, the query repeats on each read.
                if (m_mscluster_disk == null)
                    foreach (ManagementObject mo in MSCluster_DiskPartition.GetRelated(
                                "MSCluster_Disk",
                                "MSCluster_DiskToDiskPartition",
                                null, null,
                                "GroupComponent", "PartComponent", false, null))
                    {
                        m_mscluster_disk = mo;
                        break;
                    }

                return m_mscluster_disk;
            }
        }
        #endregion
        #region MSCLuster_DiskPartition

        private ManagementObject m_diskpartition = null;

        protected ManagementObject MSCluster_DiskPartition
        {
            get { return m_diskpartition; }
            set { m_diskpartition = value; }
        }

        #endregion

        #endregion

        #endregion
        
        /// <summary>
        /// The partition object passed here is the starting point for every association query
        /// above.
        /// </summary>
        public DiskPartition(ManagementObject mscluster_diskpartition)
        {
            MSCluster_DiskPartition = mscluster_diskpartition;
        }
    }
}
