/*
 * Wraps a failover cluster group object; its name and type are read from it. Its member resources
 * are listed once through the group-to-resource association and cached, and its type can be
 * changed through the SetGroupType method. CreateGroup makes a new group on a cluster, renaming it
 * when the name is taken, then refreshes the cluster's group list and returns the matching
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace TalriRen.HyperV.FailoverClustering
{
    public class ResourceGroup
    {
        public const int VirtualMachineGroupType = 111;
        public ManagementObject MSCluster_ResourceGroup
        {
            get { return m_mscluster_resourceGroup; }
            set { m_mscluster_resourceGroup = value; }
        }
        public int GroupType
        {
            get
            {
                // Convert.ToInt32 turns the WMI value into an int; a missing value gives 0.
                return Convert.ToInt32(MSCluster_ResourceGroup["GroupType"]);
            }
        }
        public string Name
        {
            get
            {
                return MSCluster_ResourceGroup["Name"].ToString();
            }
        }
        private ManagementObject m_mscluster_resourceGroup = null;

        private List<Resource> m_resources = null;
        public List<Resource> Resources
        {
            get
            {
                // The list is built on first read and never rebuilt, so resources added to the
                // group later do not appear in it.
                if (m_resources == null)
                {
                    m_resources = new List<Resource>();

                    // The group plays GroupComponent and each resource PartComponent in the
                    // association, so only resources contained in this group are returned.
                    foreach (ManagementObject resourceObject in
                        MSCluster_ResourceGroup.GetRelated("MSCluster_Resource",
                                                            "MSCluster_ResourceGroupToResource",
                                                            null,
                                                            null,
                                                            "PartComponent",
                                                            "GroupComponent",
                                                            false,
                                                            null))
                    {
                        Resource resource = new Resource(resourceObject);
                        m_resources.Add(resource);
                    }
                }
                return m_resources;
            }
        }
        public ResourceGroup(ManagementObject mscluster_resourceGroup)
        {
            m_mscluster_resourceGroup = mscluster_resourceGroup;
        }
        public void setGroupType(int type)
        {
            ManagementBaseObject inParams = MSCluster_ResourceGroup.GetMethodParameters("SetGroupType");
            inParams["GroupType"] = type;
            MSCluster_ResourceGroup.InvokeMethod("SetGroupType", inParams, null);
        }
        public static ResourceGroup CreateGroup(FailoverCluster cluster, string groupName)
        {
            foreach (ResourceGroup rg in cluster.ResourceGroups)
            {
                if (rg.Name == groupName)
                {
                    // A clash appends a new GUID string, so "Web" becomes "Web" followed by the
                    // GUID text, and the create request asks for a name not already in use.
                    groupName += Globals.NewGuidString();
                }
            }
            ManagementClass CreateGroup = new ManagementClass(
                                                cluster.MSClusterScope,
                                                new ManagementPath("MSCluster_ResourceGroup"),
                                                null);
            ManagementBaseObject inParams = CreateGroup.GetMethodParameters("CreateGroup");
            inParams["GroupName"] = groupName;
            CreateGroup.InvokeMethod("CreateGroup", inParams, null);


            // The refresh comes before the search so the newly created group can be found; the
            // lookup uses the possibly suffixed name, and a miss ends in the exception below.
            cluster.refresh();
            foreach (ResourceGroup rg in cluster.ResourceGroups)
            {
                if (rg.Name == groupName)
                {
                    return rg;
                }
            }
            throw new Exception("Could not create FailoverCluster Group: " + groupName);
        }
    }
}
