/*
 * Immutable pair of a volume name and a volume path name, set only through the constructor and
 * read through getter-only properties.
 */
namespace TalriRen.HyperV.FailoverClustering {
    public class ClusterPrepareSharedVolumeForBackupResult {
        private string m_volumePathName;
        public string VolumePathName {
            get {
                return m_volumePathName;
            }
        }

        private string m_volumeName;
        public string VolumeName{
            get {
                return m_volumeName;
            }
        }

        /// <summary>
        /// The arguments come as name first, then path, the reverse of the field order, and neither
        /// is checked for null.
        /// </summary>
        public ClusterPrepareSharedVolumeForBackupResult( string volumeName, string volumePathName ) {
            m_volumeName = volumeName;
            m_volumePathName = volumePathName;
        }
    }
}
