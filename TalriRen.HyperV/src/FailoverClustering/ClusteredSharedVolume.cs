/*
 * Wraps one failover cluster shared volume: it pairs the cluster Resource passed to the base class
 * with the volume's MSCluster_ClusterSharedVolume WMI object, reads volume properties from that
 * object, and invokes its methods for moving ownership and switching maintenance or redirected
 * access. The disk partition and owner node are found through WMI associations on first read and
 * cached; refresh reloads the volume object and drops the cached owner node. GetCSVRelatedResource
 * finds the cluster resource for a volume object, which fits the constructor's first argument.
 */
using System;
using System.Management;

namespace TalriRen.HyperV.FailoverClustering
{
    public class ClusteredSharedVolume : Resource
    {
        public const string STATE_OK = "OK";
        public const string STATE_ERROR = "Error";
        public const string STATE_DEGRADED = "Degraded";
        public const string STATE_UNKNOWN = "Unknown";
        public const string STATE_PRED_FAIL = "Pred Fail";
        public const string STATE_STARTING = "Starting";
        public const string STATE_STOPPING = "Stopping";
        public const string STATE_SERVICE = "Service";
        public const string STATE_STRESSED = "Stressed";
        public const string STATE_NON_RECOVER = "NonRecover";
        public const string STATE_NO_CONTACT = "No Contact";
        public const string STATE_LOST_COMM = "Lost Comm";

        private ManagementObject m_MSCluster_ClusterSharedVolume = null;
        private DiskPartition m_diskpartition = null;
        private Node m_ownerNode = null;

        public enum BackupState
        {
            NONE,
            IN_PROGRESS
        }

        public DiskPartition DiskPartition
        {
            get
            {
                if (m_diskpartition == null)
                {
                    // Follows MSCluster_ClusterSharedVolumeToPartition with this volume in the
                    // GroupComponent role and keeps only the first partition; if none is found the
                    // field stays null and the query reruns on the next read.
                    foreach (ManagementObject diskPartition in MSCluster_ClusterSharedVolume.GetRelated("MSCluster_DiskPartition", "MSCluster_ClusterSharedVolumeToPartition", null, null, "PartComponent", "GroupComponent", false, null))
                    {
                        m_diskpartition = new DiskPartition(diskPartition);
                        break;
                    }
                }
                return m_diskpartition;
            }
        }
        protected ManagementObject MSCluster_ClusterSharedVolume
        {
            get { return m_MSCluster_ClusterSharedVolume; }
            set { m_MSCluster_ClusterSharedVolume = value; }
        }
        public Node OwnerNode
        {
            get
            {
                if (m_ownerNode == null)
                {
                    // Queries from the inherited MSCluster_Resource object, not the volume object,
                    // taking the first node linked by MSCluster_NodeToActiveResource.
                    foreach (ManagementObject nodeObj in MSCluster_Resource.GetRelated("MSCluster_Node", "MSCluster_NodeToActiveResource", null, null, "GroupComponent", "PartComponent", false, null))
                    {
                        m_ownerNode = new Node(nodeObj);
                        break;
                    }
                }
                return m_ownerNode;
            }
        }
        public BackupState BackupStateValue
        {
            get 
            {
                // BackupState 0 maps to NONE and 1 to IN_PROGRESS; any other value, such as 2,
                // also maps to NONE.
                int st = Convert.ToInt32(MSCluster_ClusterSharedVolume["BackupState"].ToString());
                if (st == 0)
                {
                    return BackupState.NONE;
                }
                else if (st == 1)
                {
                    return BackupState.IN_PROGRESS;
                }
                else
                {
                    return BackupState.NONE;
                }
            }
        }
        public string Status
        {
            get { return MSCluster_ClusterSharedVolume["Status"].ToString(); }
        }
        public string CSVName
        {
            get { return MSCluster_ClusterSharedVolume["Name"].ToString();}
        }
        public string VolumeName
        {
            get { return MSCluster_ClusterSharedVolume["VolumeName"].ToString(); }
        }
        public long VolumeOffset
        {
            // Like the other property readers, this throws if the WMI property is null, since
            // ToString is called on it.
            get { return long.Parse(MSCluster_ClusterSharedVolume["VolumeOffset"].ToString());}
        }


        public ClusteredSharedVolume(Resource resource, ManagementObject mSCluster_ClusterSharedVolume)
            : base(resource)
        {
            MSCluster_ClusterSharedVolume = mSCluster_ClusterSharedVolume;
        }

        public void moveToNewHost(Node newNode)
        {
            using (ManagementBaseObject inParams = MSCluster_ClusterSharedVolume.GetMethodParameters("MoveToNewHost"))
            {
                // The target is passed by the node's Name; the method's output parameters are
                // disposed without being read.
                inParams["HostName"] = newNode.Name;
                using (ManagementBaseObject outParams = MSCluster_ClusterSharedVolume.InvokeMethod("MoveToNewHost", inParams, null)) { }
            }
        }
        public void turnOffMaintenance()
        {
            MSCluster_ClusterSharedVolume.InvokeMethod("TurnOffMaintenance", null);
        }
        public void turnOnMaintenance()
        {
            MSCluster_ClusterSharedVolume.InvokeMethod("TurnOnMaintenance", null);
        }
        public void turnOffRedirectedAccess()
        {
            MSCluster_ClusterSharedVolume.InvokeMethod("TurnOffRedirectedAccess", null);
        }
        public void turnOnRedirectedAccess()
        {
            MSCluster_ClusterSharedVolume.InvokeMethod("TurnOnRedirectedAccess", null);
        }

        public override void refresh()
        {
            base.refresh();
            // Rebuilding the ManagementObject from the same scope and path discards its cached
            // property values, so later reads of Status, BackupState and the rest reflect the
            // cluster's current state.
            ManagementPath ms = MSCluster_ClusterSharedVolume.Path;
            ManagementScope scope = MSCluster_ClusterSharedVolume.Scope;
            m_MSCluster_ClusterSharedVolume = new ManagementObject(scope, ms, null);
            // The cached owner node is cleared so OwnerNode queries again; the cached disk
            // partition is kept.
            m_ownerNode = null;
        }

        public static Resource GetCSVRelatedResource(ManagementObject csv)
        {
            Resource res = null;
            // Returns a Resource for the first MSCluster_Resource associated through
            // MSCluster_ClusterSharedVolumeToResource, or null when there is none.
            foreach (ManagementObject r in csv.GetRelated("MSCluster_Resource", "MSCluster_ClusterSharedVolumeToResource", null, null, "PartComponent", "GroupComponent", false, null))
            {
                res = new Resource(r);
                break;
            }
            return res;
        }

    }
}
