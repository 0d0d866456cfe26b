/*
 * Per-VM backup selection: identity fields plus lists of drives, volumes, include and exclude
 * paths and excluded extensions. BackupOptions writes these into its delimited string and rebuilds
 * them from it. The constructor creates every list, so callers and deserialize can add to them
 * without null checks.
 */
using System;
using System.Collections.Generic;

namespace NimbusCommon
{
    public class BackupVMInfo
    {
        private string vmName;
        private int vmID;
        /// <summary>
        /// Guid is not part of the BackupOptions string, so it is lost in that round trip.
        /// </summary>
        private string guid;
        private string snapUUID;
        private string mungePath;
        private int siteId;

        public List<string> includePaths;
        public List<string> excludePaths;
        public List<int> drives;
        public List<string> volumes;
        public List<string> excludeExtensions;

        public BackupVMInfo()
        {
            includePaths = new List<string>();
            excludePaths = new List<string>();
            drives = new List<int>();
            volumes = new List<string>();
            excludeExtensions = new List<string>();
            snapUUID = "";
            vmID = 0;
            // -1 means no site. BackupOptions writes it as -1 and keeps it when the site field is
            // empty.
            siteId = -1;
        }

        public string Guid
        {
            get { return guid; }
            set { guid = value; }
        }
        public string SnapUUID
        {
            get { return snapUUID; }
            set { snapUUID = value; }
        }
        public int VMID
        {
            get { return vmID; }
            set { vmID = value; }
        }
        public string VmName
        {
            get { return vmName; }
            set { vmName = value; }
        }

        public int SiteId
        {
            get { return siteId; }
            set { siteId = value; }
        }
    }
}
