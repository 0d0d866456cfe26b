/*
 * Describes one virtual machine's entry in a job: its identity, host, version counters, size,
 * vault state, pending action and access settings, each exposed as a read/write property. One
 * constructor fills the fields with fixed defaults and the other copies them from caller values.
 * The only logic is isStoredOffsite, which combines the vault status with the pending VmAction to
 * produce a small location code. Job keeps these records in its VmDetails dictionary.
 */
using System;

namespace NimbusCommon
{
    public class JobVmDetail
    {
        private string name;
        private string uuid;
        private string poolID;
        private long vmId;
        private long hostId;
        private int version;
        private int maxVersionsOnsite;
        private int maxVersionsOffsite;
        private bool isSuccess;
        private int vmFileStatus;
        /// <summary>
        /// isStoredOffsite tests a range of these members, so their numeric order matters.
        /// </summary>
        private VaultStatus vaultStatus;
        /// <summary>
        /// Unsigned; the full constructor fills it from its jobSize argument.
        /// </summary>
        private ulong diskSize;
        private long timestamp;
        private string metaInfo;
        private int format;
        private VmAction action;
        private int authProfile;
        private string accessIP;
        private VirtType virtType;

        #region constructors
        /// <summary>
        /// Fields not assigned here (maxVersionsOnsite, maxVersionsOffsite, vmFileStatus and
        /// virtType) keep the language defaults of 0 or the enum's zero value.
        /// </summary>
        public JobVmDetail()
        {
            this.name = "Default VM Name";
            uuid = "";
            poolID = "";
            this.vmId = 0;
            this.hostId = 0;
            this.version = 0;
            // A new record counts as successful until IsSuccess is cleared.
            this.isSuccess = true;
            this.diskSize = 0;
            this.timestamp = 0;
            this.metaInfo = "";
            this.format = 0;
            this.vaultStatus = VaultStatus.internalUse;
            this.action = VmAction.vmActionNone;
            this.authProfile = 0;
            this.accessIP = "";
        }

        /// <summary>
        /// Copies each argument into its field: jobSize becomes DiskSize, authP becomes AuthProfile
        /// and ip becomes AccessIP. Format and VirtType are not parameters, so they stay at their
        /// defaults until set through their properties.
        /// </summary>
        public JobVmDetail(string name, string uuid, string meta, long vmId, long hostId, int version, int maxVersionsOnsite, int maxVersionsOffsite,
           bool isSuccess, int vmFileStatus, ulong jobSize, long timestamp, VaultStatus vaultStatus, 
            VmAction action, string poolID, int authP, string ip)
        {
            this.name = name;
            this.uuid = uuid;
            this.poolID = poolID;
            this.metaInfo = meta;

            this.vmId = vmId;
            this.hostId = hostId;
            this.version = version;
            this.maxVersionsOnsite = maxVersionsOnsite;
            this.maxVersionsOffsite = maxVersionsOffsite;
            this.isSuccess = isSuccess;
            this.diskSize = jobSize;
            this.timestamp = timestamp;
            this.vaultStatus = vaultStatus;
            this.action = action;
            this.vmFileStatus = vmFileStatus;
            this.accessIP = ip;
            this.authProfile = authP;
        }
        #endregion
        #region properties
        public int AuthProfile
        {
            get { return authProfile; }
            set { authProfile = value; }
        }

        public string AccessIP
        {
            get { return accessIP; }
            set { accessIP = value; }
        }

        public VaultStatus VaultStatus
        {
            get { return vaultStatus; }
            set { vaultStatus = value; }
        }

        public string MetaInfo
        {
            get { return metaInfo; }
            set { metaInfo = value; }
        }
        public string PoolID
        {
            get { return poolID; }
            set { poolID = value; }
        }
        public string Uuid
        {
            get { return uuid; }
            set { uuid = value; }
        }

        public long Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        public long VmId
        {
            get { return vmId; }
            set { vmId = value; }
        }

        public long HostId
        {
            get { return hostId; }
            set { hostId = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public ulong DiskSize
        {
            get { return this.diskSize; }
            set { this.diskSize = value; }
        }

        public bool IsSuccess
        {
            get { return this.isSuccess; }
            set { this.isSuccess = value; }
        }

        public int Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        public VmAction Action
        {
            get { return action; }
            set { action = value; }
        }

        public int VmFileStatus
        {
            get { return vmFileStatus; }
            set { vmFileStatus = value; }
        }

        /// <summary>
        /// Returns a location code: -1 for purgedOnlyOnsite, 1 for offsite only, 2 for offsite and
        /// onsite, and 0 for onsite. It first turns the pending action into two purge flags, then
        /// checks the vault status in a fixed order, so the first branch that matches decides the
        /// result.
        /// </summary>
        public int isStoredOffsite()
        {
            // vmActionPurgeAll sets both this flag and purgingOnsite below.
            bool purgingOffsite = false;
            if (action == VmAction.vmActionPurgeAll ||
                action == VmAction.vmActionPurgeOffsite) 
            {
                    purgingOffsite = true;
            }

            bool purgingOnsite = false;
            if (action == VmAction.vmActionPurgeAll ||
                action == VmAction.vmActionPurgeOnsite) 
            {
                    purgingOnsite = true;
            }

            // Checked first, so a purgedOnlyOnsite status returns -1 whatever the action is.
            if (vaultStatus == VaultStatus.purgedOnlyOnsite)
                return -1;
            else if (vaultStatus == VaultStatus.purgedOnlyOffsite)
                return 1; // offsite
            else if (vaultStatus >= VaultStatus.vaultingFailed &&
                vaultStatus <= VaultStatus.vaultingTooBig &&
                !purgingOnsite) 
            {
                return 1; // offsite
            }
            else if (vaultStatus == VaultStatus.vaultComplete) 
            {
                // For example, with vmActionNone the result is 2, while with vmActionPurgeOffsite
                // or vmActionPurgeAll an offsite purge is pending and the result drops to 1.
                if (!purgingOffsite)
                    return 2; // offsite and onsite
                else
                    return 1; // offsite
            }
            else if (vaultStatus == VaultStatus.purgedOnlyOnsite &&
                !purgingOffsite)
            {
                return 1; // offsite
            }

            // Reached for every status the branches above do not match, including a vaulting-range
            // status other than vaultComplete whose onsite purge is pending.
            return 0; // onsite
        }

        public int MaxOffsiteVersions
        {
            get { return maxVersionsOffsite; }
            set { maxVersionsOffsite = value; }
        }

        public int MaxOnsiteVersions
        {
            get { return maxVersionsOnsite; }
            set { maxVersionsOnsite = value; }
        }

        public int Format
        {
            get { return format; }
            set { format = value; }
        }

        public VirtType VirtType
        {
            get { return virtType; }
            set { virtType = value; }
        }

        #endregion
    }
}
