using System;

namespace NimbusCommon
{
    /***********************************************
     * EditionType - represents how licenses are 
     * metered
     **********************************************/
    public enum EditionType
    {
        /// <summary>
        /// Values are persisted with licenses, so existing numbers must not be reused or
        /// renumbered.
        /// </summary>
        Free = 0, // Old free edition (5 VMs, Physical Servers are ok) Deprecated
        Standard = 1, // Subscription-based licensing (stopped using minors in 0.7 Build 556)
        Beta = 2, // Time-based licensing
        DR = 3,
        MSP_Standard = 4,
        MSP_DR = 5,
    }
    public enum FlavorType
    {
        Commercial = 0, // Web commercial license (or 'Oem')
        NFR = 1, // Not For Resale CD license
        InternalUse = 2, // internal use
        FileLevel = 3, // file-level business unit
        /// <summary>
        /// Physical flavors start at 10, apart from the virtual ones; the spelling is part of the
        /// public name.
        /// </summary>
        Phsyical = 10, //a physical-only license
        PhsyicalBeta = 11, //a beta physical license
    }
    /***********************************************
     * RemoteStatus - status that represents the
     * connection state between host/abd
     **********************************************/
    public enum RemoteStatus
    {
        /// <summary>
        /// Non-negative values mean the link is working and negative values are errors, so a sign
        /// test separates them; note Xfer and Baselining are not in numeric order.
        /// </summary>
        remoteStatusOkIdle = 0,
        remoteStatusOkXfer = 2,
        remoteStatusOkBaselining = 1,
        remoteStatusOkValidating = 3, 
        remoteStatusOkComplete = 4,
        remoteStatusOkReadOnly = 5,
        remoteStatusOkNoPair = 6,
        remoteStatusErrorNoConnection = -1,
        remoteStatusErrorVersionMismatch = -2,
        remoteStatusFailedLogin = -3,
        remoteStatusErrorInternalError = -4,
        remoteStatusErrorDiskFull = -5,
        remoteStatusErrorBrokenSync = -6,
        remoteStatusErrorBlockSizeMismatch = -7,
        remoteStatusErrorInvalidStructure = -8,
    }
    /***********************************************
     * Jobentry status - the outcome of a job entry
     **********************************************/
    public enum JobEntryStatus
    {
        /// <summary>
        /// Numeric codes are stored per job entry; reserved stays so the value 3 is not reassigned.
        /// </summary>
        ok = 0,
        failed = 1,
        warning = 2, // "!"
        reserved = 3, //unused
    }
    /***********************************************
     * Job Type - what kind of job
     **********************************************/
    public enum JobType
    {
        backup = 0,
        restore = 1,
        agentBackup = 2,
        fileRestore = 3,
        reserved = 4, //unused
        replicate = 5,
        rawBackup = 6,
        rawRestore = 7,
        offsite = 8,
        /// <summary>
        /// Values are not contiguous; 9 and 11 to 13 are unassigned, so any new type needs an
        /// explicit number.
        /// </summary>
        system = 10,
        rawReplicate = 14,
        validateVm = 15,
        rawRestoreToFile = 16,
        systemHidden = 17,
        // Names the Hyper-V and physical tools read: the first three name the types above,
        // the last two are kinds of their own.
        BACKUP = backup,
        REPLICATE = replicate,
        QUORUMHYBRIDBACKUP = agentBackup,
        parallelism = 9,
        SNAPSHOT = 11,
    }
    /***********************************************
    * PolicyJobType - when scheduling, what to match the 
    * schedule against. 'none' for a one time schedule, 
    * whereas tag enables multi-host wide schedules
    **********************************************/
    public enum PolicyJobType
    {
        none = 0, // host match
        host = 1,
        name = 2, // name match
        tag = 3, // tag match
    }
    /***********************************************
    * ProductType - what part of the Kurgan framework,
    * along with the brand, the application can assume
    * that it is meant to display/execute 
    **********************************************/
    public enum ProductType
    {
        OneOh = 1, // Managed-AMB
        TwoOh = 2, // AMB
        ThreeOh = 3, // Visor
        // Names the licence code reads: XML is the product whose keys the report lists (v3.0);
        // Two_TwoOh is the 2.x line, from which on enhanced backups come with the licence.
        XML = ThreeOh,
        Two_TwoOh = TwoOh,
    }
    /***********************************************
    * The moterhost Target interface will need to 
    * convert a VM state (halted, running..) into
    * this enum
    **********************************************/
    public enum VMState
    {
        /// <summary>
        /// unknown takes the next value, 4, so inserting a member before it would shift it.
        /// </summary>
        Halted = 0,
        Paused = 1,
        Running = 2,
        Suspended = 3,
        unknown,
    }
    /***********************************************
    * everything is a schedule, even one-time jobs
    * using these schedules
    **********************************************/
    public enum ScheduleType
    {
        daily = 0,
        monthly = 1,
        solo = 2, // one time
        restore = 3,
        system = 4,
    }
    /***********************************************
    * the types of vault statuses that a version
    * can attain
    **********************************************/
    public enum VaultStatus
    {
        /// <summary>
        /// Positive values are lifecycle stages; vaultComplete is 6 while vaultValidate is 7, so
        /// ordering by number does not follow declaration order.
        /// </summary>
        internalUse =-1,
        committed = 1,
        uncommitted = 2,
        ambInProcess = 3,
        vaultNeedPrints = 4,
        vaultSend = 5,
        vaultValidate = 7,
        vaultComplete = 6,
        purgedOnlyOnsite = -2,
        purgedOnlyOffsite = -3,
        // GOOD: a freshly saved version; vaultingFailed..vaultingTooBig: vaulting attempts that
        // stopped, the version staying where it was.
        GOOD = committed,
        vaultingFailed = 8,
        vaultingTooBig = 9,
    }
    /***********************************************
    * these are all the options the visor offers when
    * you click on a VM's action menu in Visor.
    * 
    * publically, they can not all be accessed in the
    * Xen Center equivalent GUI, so be careful on what
    * you do with these in the Xen Center plugin.
    * 
    * of all the actions, reset and action none are
    * the only ones actually applied to the GFS policy.
    **********************************************/
    public enum VmAction
    {
        /// <summary>
        /// Sign carries meaning: positive retains, negative purges, and magnitude 3 means both
        /// sites.
        /// </summary>
        vmActionNone = 0,
        vmActionRetainOffsite = 1,
        vmActionRetainOnsite = 2,
        vmActionRetainAll = 3,
        vmActionPurgeOffsite = -1,
        vmActionPurgeOnsite = -2,
        vmActionPurgeAll = -3,
        NONE = vmActionNone,
    }
    /// <summary>
    /// Bit flags, so several retention levels combine with OR; gfsEmptyMask is zero and tests as no
    /// level set.
    /// </summary>
    [Flags]
    public enum GfsMask { 
        gfsDailyMask = 0x0001,
        gfsWeeklyMask = 0x0002,
        gfsMonthlyMask = 0x0004,
        gfsYearlyMask = 0x0008,
        gfsAdHocMask = 0x0010,
        gfsEmptyMask = 0x0000
    };

    public enum Gfs
    {
        /// <summary>
        /// Ordinal levels, not bits; gfsNone is -1 so it stays apart from gfsAdHoc at 0.
        /// </summary>
        gfsNone = -1,
        gfsAdHoc = 0,
        gfsDaily = 1,
        gfsWeekly = 2,
        gfsMonthlyDaily = 3,
        gfsMonthly = 4,
        gfsYearly = 5,
        gfsEternal = 6,
    }
    /***********************************************
    * the current status of a single backup to disk
    * note that the 1 is skipped, as that state is
    * used by AMB. this gives visor more options
    * without bloating the enum side.
    * 
    * consider this enum deprecated. only the task
    * worker should care about this.
    **********************************************/
    public enum VmFileStatus
    {
        vmFileStatusUncommitted = 0,
        vmFileStatusCommitted = 1,
        vmFileStatusValidatedOnsite = 2,
        vmFileStatusValidatedOffsite = 3,
        /// <summary>
        /// This name keeps the mv prefix; callers refer to it under that name.
        /// </summary>
        mvFileStatusValidatedBoth = 4,
        vmFileStatusCorruptedOnsite = -1,
        vmFileStatusCorruptedOffsite = -2,
        vmFileStatusCorruptedBoth = -3
    }
    public enum VirtType
    {
        /// <summary>
        /// Hypervisor values follow on implicitly from 0 to 5, while physical is pinned at 10.
        /// </summary>
        manual = 0,
        vmware,
        xen,
        hyperv,
        marathon,
        marathonBlockedOps,
        physical = 10,
        // Names the host code reads for the same types.
        XenServer = xen,
        HyperV = hyperv,
        HYPER_V = hyperv,
        Physical = physical,
    }
    public enum InitialSetupWizardStages
    {
        Welcome,
        ADS,
        License,
        Hosts,
        ABDs
    }

    public enum SnapshotType
    {
        standard = 0,
        quiesced = 1,
        /// <summary>
        /// Values are stored except diskAndMemory; 9 is kept apart for backups taken without a
        /// snapshot.
        /// </summary>
        diskAndMemory = 2, //STM (not persisted in the DB)
        guestFallback = 3, //Kurgan 4.0, a standard VSS(on XP) or quiesced(on 2K3) refused to run because the OS didnt support it, so we fell back to standard or quiesce
        noSnapshot = 9, //agent backup, it doesnt require a snapshot - AMB only
        ENHANCED_QHB = 4, // Q-Hybrid backup that falls back to an enhanced (snapshot) backup
    }
    /***********************************************
     * Job status and stage - where a job stands,
     * stored with each job
     **********************************************/
    public enum JobStatus
    {
        pending = 0,
        paused = 1,
        active = 2,
        activeWithErrors = 3,
        errored = 4,
        cancelled = 5,
        complete = 6,
        failed = 7,
    }
    public enum JobStage
    {
        jobStageInitial = 0,
        jobStageMunging = 1,
        jobStageVaulting = 2,
        jobStageVaultComplete = 3,
        jobStageFinished = 4,
    }
    /***********************************************
     * ReplicationType - how a replication copies:
     * block by block, or through a Q-Hybrid cache
     **********************************************/
    public enum ReplicationType
    {
        BlockLevel = 0,
        QHB_REP = 1,
    }
}
