/*
 * Connects to the cluster's WMI namespace on one machine and exposes the cluster object and its
 * related nodes, resources, groups, disks, shared volumes and quorum as lists built on first read.
 * The constructor opens the scope; most properties then start from MSCluster_Cluster, the first
 * cluster object found in that scope, and follow a WMI association from it. Each result is cached
 * in its field until refresh clears all of them, so callers see a snapshot taken at first read. ID
 * also needs the AD instance to look up the cluster name.
 */
using System;
using System.Collections.Generic;
using System.Management;
using TalriRen.HyperV.ActiveDirectory;

namespace TalriRen.HyperV.FailoverClustering
{
    public class FailoverCluster
    {
        AD m_ad = null;

        public AD AD
        {
            get { return m_ad; }
            set { m_ad = value; }
        }

        List<ClusteredSharedVolume> m_csvs = null;
        public ManagementScope MSClusterScope
        {
            get { return m_failoverClusterScope; }
        }

        /// <summary>
        /// Holds the first MSCluster_Cluster instance in the scope. If the query returns nothing,
        /// the field stays null and the search runs again on the next read.
        /// </summary>
        ManagementObject m_mscluster_Cluster = null;
        public ManagementObject MSCluster_Cluster
        {
            get 
            {
                if (m_mscluster_Cluster == null)
                {
                    foreach (ManagementObject mscluster_Cluster in new ManagementObjectSearcher(MSClusterScope, new ObjectQuery("Select * from MSCluster_Cluster")).Get())
                    {
                        m_mscluster_Cluster = mscluster_Cluster;
                        break;
                    }
                }
                return m_mscluster_Cluster;
            }
        }
        string m_id = String.Empty;
        public string ID
        {
            get
            {
                // String.Empty marks an ID that has not been looked up yet. refresh resets it to
                // that value, so the next read asks AD again using the current cluster Name.
                if (m_id == String.Empty)
                {
                    m_id = AD.getComputerSIDByName(Name);
                }
                return m_id;
            }
        }

        public string QuorumPath
        {
            get { return MSCluster_Cluster["QuorumPath"].ToString(); }
        }

        List<Node> m_nodes = null;
        List<ResourceGroup> m_resourceGroups = null;
        public List<ResourceGroup> ResourceGroups
        {
            get 
            {
                if (m_resourceGroups == null)
                {
                    m_resourceGroups = new List<ResourceGroup>();
                    // In GetRelated the fifth argument is the role of the returned object and the
                    // sixth is this object's role. Here the group is the PartComponent and the
                    // cluster is the GroupComponent of MSCluster_ClusterToResourceGroup.
                    foreach (ManagementObject resourceGroup in MSCluster_Cluster.GetRelated("MSCluster_ResourceGroup", "MSCluster_ClusterToResourceGroup", null, null, "PartComponent", "GroupComponent", false, new System.Management.EnumerationOptions()))
                    {
                        m_resourceGroups.Add(new ResourceGroup(resourceGroup));                        
                    }
                }
                return m_resourceGroups;
            }
        }

        List<Resource> m_resources = null;
        public List<Resource> Resources
        {
            get
            {
                if (m_resources == null)
                {
                    m_resources = new List<Resource>();
                    // Uses the same role pattern as ResourceGroups, but follows
                    // MSCluster_ClusterToResource to reach the individual resources.
                    foreach (ManagementObject resource in MSCluster_Cluster.GetRelated("MSCluster_Resource", "MSCluster_ClusterToResource", null, null, "PartComponent", "GroupComponent", false, new System.Management.EnumerationOptions()))
                    {
                        m_resources.Add(new Resource(resource));
                    }
                }
                return m_resources;
            }
        }

        public Quorum.QuorumTypes QuorumType
        {
            get 
            {                                
                // Matches the cluster's quorum type name.
                switch (MSCluster_Cluster["QuorumType"].ToString())
                {
                    case "Node and Disk Majority":
                        return Quorum.QuorumTypes.NodeAndDiskMajority;
                    case "Node Majority":
                        return Quorum.QuorumTypes.NodeMajority;
                    case "Node and File Share Majority":
                        return Quorum.QuorumTypes.NodeAndFileShareMajority;
                    case "No Majority: Disk Only":
                        return Quorum.QuorumTypes.DiskOnly;
                    // Any unrecognised quorum type string falls back to NodeAndDiskMajority, which
                    // is the same result as the first case.
                    default:
                        return Quorum.QuorumTypes.NodeAndDiskMajority;
                }            
            }
        }

        Quorum m_quorum = null;
        public Quorum Quorum
        {
            get 
            {
                if (m_quorum == null)
                {
                    ManagementObject resource = null;
                    // Follows the quorum-specific association rather than the general resource
                    // list, and keeps only the first resource it returns.
                    foreach (ManagementObject quorum in MSCluster_Cluster.GetRelated("MSCluster_Resource", "MSCluster_ClusterToQuorumResource", null, null, "PartComponent", "GroupComponent", false, new System.Management.EnumerationOptions()))
                    {
                        resource = quorum;
                        break;
                    }
                    // The result is cached even though it was built from a single lookup; refresh
                    // is needed to pick up a changed quorum resource.
                    m_quorum = new Quorum(new Resource(resource));
                }
                return m_quorum;
            }
        }

        public string Name
        {
            get 
            {
                return MSCluster_Cluster["Name"].ToString();
            }
        }

        public List<ClusteredSharedVolume> CSVs
        {
            get
            {
                if (m_csvs == null)
                {
                    m_csvs = new List<ClusteredSharedVolume>();
                    // Unlike ResourceGroups and Resources, this passes null enumeration options.
                    foreach (ManagementObject clusterSharedVolume in MSCluster_Cluster.GetRelated("MSCluster_ClusterSharedVolume", "MSCluster_ClusterToClusterSharedVolume", null, null, "PartComponent", "GroupComponent", false, null))
                    {
                        // Pairs each shared volume with the resource returned for it, so both are
                        // available from one ClusteredSharedVolume.
                        Resource csvRelatedResource = ClusteredSharedVolume.GetCSVRelatedResource(clusterSharedVolume);
                        m_csvs.Add(new ClusteredSharedVolume(csvRelatedResource, clusterSharedVolume));
                    }
                }
                return m_csvs;
            }
        }

        public List<Node> Nodes
        {
            get
            {
                if (m_nodes == null)
                {
                    m_nodes = new List<Node>();

                    // The roles are the reverse of the other queries: the node is the Dependent
                    // end and the cluster the Antecedent end.
                    foreach (ManagementObject node in MSCluster_Cluster.GetRelated("MSCluster_Node", "MSCluster_ClusterToNode", null, null, "Dependent", "Antecedent", false, null))
                    {
                        m_nodes.Add(new Node(node));                       
                    }
                }
                return m_nodes;
            }
        }

        List<AvailableDisk> m_availableDisks = null;
        /// <summary>
        /// The name is singular, but it returns the full list of disks related through
        /// MSCluster_ClusterToAvailableDisk.
        /// </summary>
        public List<AvailableDisk> AvailableDisk
        {
            get
            {

                if (m_availableDisks == null)
                {
                    m_availableDisks = new List<AvailableDisk>();
                    foreach (ManagementObject availableDisk in MSCluster_Cluster.GetRelated("MSCluster_AvailableDisk", "MSCluster_ClusterToAvailableDisk", null, null, "PartComponent", "GroupComponent", false, null))
                    {
                        AvailableDisk disk = new AvailableDisk(availableDisk);
                        
                        m_availableDisks.Add(disk);
                    }                    
                }
                return m_availableDisks;

            }
        }

        List<Disk> m_disks = null;
        public List<Disk> Disks
        {
            get
            {
                if (m_disks == null)
                {
                    m_disks = new List<Disk>();
                    // Disks are found by querying the scope directly rather than through the
                    // cluster object, so this property does not depend on MSCluster_Cluster.
                    foreach (ManagementObject disk in new ManagementObjectSearcher(MSClusterScope, new ObjectQuery("Select * from MSCluster_Disk")).Get())
                    {
                        
                        // Stays null when a disk has no associated resource, and the Disk is then
                        // built with a null resource.
                        Resource resource = null;
                        // The roles are reversed from the cluster queries: the resource is the
                        // GroupComponent and the disk is the PartComponent of
                        // MSCluster_ResourceToDisk.
                        foreach (ManagementObject relatedResource in disk.GetRelated("MSCluster_Resource", "MSCluster_ResourceToDisk", null, null, "GroupComponent", "PartComponent", false, null))
                        {
                            resource = new Resource(relatedResource);
                            break;
                        }                        
                        m_disks.Add(new Disk(resource, disk));
                    }
                }
                return m_disks;
            }
        }

        ManagementScope m_failoverClusterScope = null;
        
        public FailoverCluster(ConnectionContext context, AD ad)
        {
            
            AD = ad;
            ConnectionOptions options = new ConnectionOptions();
            options.Username = context.Username;
            options.Password = context.Password;
            // PacketPrivacy encrypts and signs every WMI packet. Impersonate lets the remote side
            // act with the supplied credentials.
            options.Authentication = AuthenticationLevel.PacketPrivacy;
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.EnablePrivileges = true;

            // For example, a ComputerName of node1 gives the path \\node1\root\mscluster.
            ManagementPath path = new ManagementPath(@"\\" + context.ComputerName + @"\root\mscluster");
            ManagementScope scope = new ManagementScope(path, options);
            // Connecting here makes an unreachable host or bad credentials throw from the
            // constructor rather than from the first property read.
            scope.Connect();

            m_failoverClusterScope = scope;
        }

        /// <summary>
        /// Clears every cached lookup, including the cluster object itself, so the next read of any
        /// property queries WMI again. The scope and AD stay as they are, so no reconnect happens.
        /// </summary>
        public void refresh()
        {
            m_csvs = null;
            m_mscluster_Cluster = null;
            m_nodes = null;
            m_quorum = null;
            m_disks = null;
            m_id = String.Empty;
            m_resources = null;
            m_resourceGroups = null;
            m_availableDisks = null;
        }
    }
}
