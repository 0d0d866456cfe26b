/*
 * Wraps a WMI cluster available-disk object and turns it into a cluster disk: addToCluster calls
 * the WMI AddToCluster method, binds the object at the returned path, and pairs it with its
 * cluster resource.
 */
using System;
using System.Management;

namespace TalriRen.HyperV.FailoverClustering
{
    public class AvailableDisk
    {
        protected ManagementObject MSCluster_AvailableDisk
        {
            get { return m_mscluster_AvailableDisk; }
            set { m_mscluster_AvailableDisk = value; }
        }
        private ManagementObject m_mscluster_AvailableDisk = null;


        public AvailableDisk(ManagementObject mscluster_availabledisk)
        {
            this.MSCluster_AvailableDisk = mscluster_availabledisk;
        }

        public Disk addToCluster()
        {
            ManagementBaseObject inParams = MSCluster_AvailableDisk.GetMethodParameters("AddToCluster");
            ManagementBaseObject outParams = MSCluster_AvailableDisk.InvokeMethod("AddToCluster", inParams, null);
            PropertyDataCollection outParamsPropCollection = outParams.Properties;
            String clusterObject = outParamsPropCollection["Path"].Value.ToString();
            // Reuses the wrapped object's scope so the new disk is read through the same cluster
            // connection.
            ManagementObject clusterDisk = new ManagementObject(MSCluster_AvailableDisk.Scope, new ManagementPath(clusterObject), null);
            Resource associatedClusterResource = null;
            // Follows the ResourceToDisk association with this disk as PartComponent and the
            // resource as GroupComponent; only the first match is kept.
            foreach (ManagementObject resourceObject in clusterDisk.GetRelated("MSCluster_Resource", "MSCluster_ResourceToDisk", null, null, "GroupComponent", "PartComponent", false, null))
            {
                associatedClusterResource = new Resource(resourceObject);
                break;
            }
            // If no associated resource was found, the Disk is built with a null resource.
            Disk theNewClusterDisk = new Disk(associatedClusterResource, clusterDisk);
            return theNewClusterDisk;
        }
    }
}
