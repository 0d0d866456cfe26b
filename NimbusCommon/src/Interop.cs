/*
 * Declares the managed entry points into the native uidao.dll, along with the result codes and
 * log-entry statuses those calls use. Each extern method binds one-to-one to a native export named
 * by its EntryPoint. No CharSet or calling convention is set, so strings go out as ANSI char
 * pointers, StringBuilder arguments act as caller-sized output buffers, ref parameters carry
 * values back, and blittable arrays are pinned so the native side writes straight into them. Reads
 * share one shape: each load* call takes a batonId, a maxStrLen and output buffers, and freeBaton
 * takes the same kind of id. saveJobEntryBadDebug is the only member with a managed body.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace NimbusCommon
{
    /// <summary>
    /// Managed declarations for the native data-access library. Most calls return one of the
    /// N_UIDAO_* codes, where zero means success and negatives are failures.
    /// </summary>
    public class Interop
    {
        /// <summary>
        /// Default capacity for the string buffers passed to native calls. The same value should go
        /// in every maxStrLen argument, and each StringBuilder must have at least this capacity.
        /// </summary>
        public const int STR_LEN = 512;
        /// <summary>
        /// Zero is the only success value defined here. The failure codes are distinct negatives
        /// from -1 to -5, so a switch on the exact value can tell them apart, while a sign test
        /// lumps them together.
        /// </summary>
        public const int N_UIDAO_OK = 0;
        public const int N_UIDAO_BAD_CALL = -1;
        /// <summary>
        /// Busy (-3) has its own value apart from the general server error (-2), so a caller can
        /// separate the two only by comparing exact values.
        /// </summary>
        public const int N_UIDAO_SERVER_ERROR = -2;
        public const int N_UIDAO_SERVER_BUSY = -3;
        public const int N_UIDAO_OBJECT_NOT_FOUND = -4;
        /// <summary>
        /// Negative like the other failure codes, so a check like "result &lt; 0" also treats this
        /// as an error. A loop that reads records one by one has to test for this value on its own.
        /// </summary>
        public const int N_UIDAO_OBJECTS_EXHUASTED = -5;
        /// <summary>
        /// Job log entry statuses (JobEntryStatus): information, error, warning.
        /// </summary>
        public const int LOG_INFO = 0;
        /// <summary>
        /// LOG_WARN is the status that saveJobEntryBadDebug writes, so changing its value also
        /// changes how every debug entry is stored.
        /// </summary>
        public const int LOG_ERROR = 1;
        public const int LOG_WARN = 2;

        #region share connection wrappers
        /// <summary>
        /// No CharSet is set on any import in this class, so share goes out as an ANSI char pointer
        /// in the system code page. Characters outside that code page may not arrive unchanged.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "closeConnectionToShareWrapper")]
        public static extern int closeConnectionToShareWrapper(string share);

        /// <summary>
        /// Without a MarshalAs attribute, force is marshaled as a 4-byte Win32 BOOL, where 1 means
        /// true and 0 means false, not as a one-byte C bool.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "connectToShareWrapper")]
        public static extern int connectToShareWrapper(string username, string password, string share, bool force);

        /// <summary>
        /// This call takes the same three strings as connectToShareWrapper but no force flag, and
        /// its int result is the only outcome it reports.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "testCredentialsForShareWrapper")]
        public static extern int testCredentialsForShareWrapper(string username, string password, string share);
        #endregion


        #region environmental and settings functions
        /// <summary>
        /// dbPath is marshaled as ANSI. The int result is to be read against the N_UIDAO_* codes.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="connect_db")]
        public static extern int connect_db(string dbPath);

        /// <summary>
        /// This call returns void, so it gives no result code to check.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "disconnect_db")]
        public static extern void disconnect_db();

        /// <summary>
        /// The caller sizes keys and vals before the call, and each element must hold maxStrLen
        /// characters. maxKeys goes in as the array length and comes back as the number of entries
        /// filled in.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "loadSettings")]
        public static extern int loadSettings(string dbPath, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] keys, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] vals, ref int maxKeys, int maxStrLen);

        /// <summary>
        /// These plain string[] parameters have no custom marshaler, so each one goes in-only as an
        /// array of ANSI char pointers. The native side gets only a pointer, so keyCount is the
        /// only length it sees, and keys and vals must each hold at least that many entries. For
        /// example, 3 keys with 3 vals means keyCount is 3.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "storeSettings")]
        public static extern int storeSettings(string dbPath, string[] keys, string[] vals, int keyCount);
        
        /// <summary>
        /// Unlike loadSettings and storeSettings, this call takes no dbPath and sets one item-value
        /// pair per call.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "setSettingItem")]
        public static extern int setSettingItem(string item, string value);

        /// <summary>
        /// beginTX and commitTX return nothing, so a failure inside the transaction only shows up
        /// through lastError.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "beginTX")]
        public static extern void beginTX();

        /// <summary>
        /// Neither transaction call takes a handle or returns a code. The pairing of beginTX with
        /// commitTX therefore rests only on the order of calls on the managed side.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "commitTX")]
        public static extern void commitTX();
        #endregion

        #region error handling
        /// <summary>
        /// The StringBuilder's capacity must be at least maxStrLen, because the native side is told
        /// only maxStrLen. For example, pass new StringBuilder(STR_LEN) together with STR_LEN.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="lastError")]
        public static extern void lastError(StringBuilder msg, int maxStrLen);
        #endregion

        #region batons and file freeing
        /// <summary>
        /// batonId is the same 32-bit id that the load* calls take. The int result is a status
        /// code.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "freeBaton")]
        public static extern int freeBaton(int batonId);
        #endregion

        #region Scheduled and manual jobs
        /* jobs and schedules */
        [DllImport("uidao.dll", EntryPoint = "getOneHost")]
        public static extern int getOneHost(Int64 id);

        /// <summary>
        /// The getOne* calls take a 64-bit record id, while the load* calls take a 32-bit batonId.
        /// The two are separate kinds of id with different types.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="getOneJob")]
        public static extern int getOneJob(Int64 id);

        [DllImport("uidao.dll", EntryPoint="getOneSchedule")]
        public static extern int getOneSchedule(Int64 id);

        /// <summary>
        /// Each call fills in the next record from the baton. Every array must be allocated to at
        /// least the count given in maxTargets or extensionCount, and those ref counts come back as
        /// the number of entries actually filled.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="loadSchedule")]
        public static extern int loadSchedule(int batonId, int maxStrLen, 
            ref Int64 id, StringBuilder schedName, 
            ref int jobType, ref Int64 timestamp, ref int schedType,
            ref int interval, ref int occurances, ref int virtType,
            int[] days,
            StringBuilder jobOptions, 
            StringBuilder restoreOptions, 
            StringBuilder targetPath, 
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] targets,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] targetGuids,
            int[] targetVMIDs,
            int[] targetTypes,
            int[] versions,
            ref int maxTargets,
            ref int runBase,
            int[] extensions,
            ref int extensionCount,
            ref int active
            );

        /// <summary>
        /// schedId is passed by ref, so an id can come back in it. targets and targetGuids go
        /// in-only as ANSI pointer arrays. targetCount is the only length the native side gets for
        /// targets, targetGuids and targetVersions, and extensionCount is the only length for
        /// extensions. days has no count argument at all.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="saveSchedule")]
        public static extern int saveSchedule(ref Int64 schedId, string schedName, int jobType, Int64 timestamp,
        int schedType, int interval, int occurances, int[] days, string options,
        string restoreOptions, string targetPath, string[] targets,
        string[] targetGuids, int[] targetVersions, int virtType,
        int targetCount, int runBase, int[] extensions, int extensionCount, int active);

        /// <summary>
        /// maxVersions is the single count for versions, successFlags, sizes, vmIds, vmUUIDs and
        /// vmHostIds, and maxTargets is the count for targets. Both are passed by ref, so read them
        /// back after the call instead of assuming the capacity you passed was filled. ulong[]
        /// sizes is blittable and pinned, so values land directly in the caller's array.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="loadJob")]
        public static extern int loadJob(int batonId, int maxStrLen, ref Int64 id, 
            StringBuilder name,
            ref Int64 schedId, ref int jobType, ref Int64 begin, ref Int64 end,
            ref Int64 originalSize, ref Int64 sizeOnDisk, ref Int64 sizeSent,
            ref int restoreType, ref int jobStatus, ref int stage,
            int[] versions,
            int[] successFlags,
            ulong[] sizes,
            int[] vmIds,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] vmUUIDs,
            int[] vmHostIds,
            ref int maxVersions,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] targets,
            ref int virtType,
            StringBuilder targetPath,  
            ref int maxTargets,
            StringBuilder jobOptions,
            StringBuilder restoreOptions,
            ref int activeState);

        /// <summary>
        /// Only targetPath and options travel with the job id here, so the other fields that
        /// loadJob returns are not written by this call.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "saveJob")]
        public static extern int saveJob(ref Int64 jobId, string targetPath, string options);

        [DllImport("uidao.dll", EntryPoint="destroySchedule")]
        public static extern int destroySchedule(int schedId);

        /// <summary>
        /// destroyJobEntry takes a job id, while destroyJobLogEntry takes the id of a single log
        /// entry, such as the id that loadJobEntry returns.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="destroyJobEntry")]
        public static extern int destroyJobEntry(Int64 jobId);

        [DllImport("uidao.dll", EntryPoint="destroyJobLogEntry")]
        public static extern int destroyJobLogEntry(Int64 entryId);

        /// <summary>
        /// outId is passed by ref and keeps its prior value unless the native side writes it, so
        /// check the result for N_UIDAO_OK before using it.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="getSchedule")]
        public static extern int getSchedule(string name, ref Int64 outId);

        [DllImport("uidao.dll", EntryPoint = "getSchedulesByVm")]
        public static extern int getSchedulesByVm(string vmName);

        [DllImport("uidao.dll", EntryPoint="getSchedulesByName")]
        public static extern int getSchedulesByName(string scheduleName);

        [DllImport("uidao.dll", EntryPoint="getSchedules")]
        public static extern int getSchedules();

        [DllImport("uidao.dll", EntryPoint="getJobsByVm")]
        public static extern int getJobsByVm(string name);

        /// <summary>
        /// loadDeletedJobs is marshaled as a 4-byte BOOL.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="getAllJobs")]
        public static extern int getAllJobs(bool loadDeletedJobs);

        [DllImport("uidao.dll", EntryPoint = "getSomeJobs")]
        public static extern int getSomeJobs(int offset, int type, int chunkSize);
        
        [DllImport("uidao.dll", EntryPoint="getAllJobsByDay")]
        public static extern int getAllJobsByDay(bool loadDeletedJobs, int days);

        [DllImport("uidao.dll", EntryPoint="getAllJobsBySchedule")]
        public static extern int getAllJobsBySchedule(int schedID, int days);

        /// <summary>
        /// messageId is Int64 here and paramz shares the single maxStrLen limit. status can be
        /// compared with the LOG_* values that the save calls take as a status.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "loadJobEntry")]
        public static extern int loadJobEntry(int batonId, int maxStrLen, ref Int64 id, ref int status, ref Int64 timestamp, ref Int64 messageId,
            StringBuilder paramz);

        /// <summary>
        /// In this localized variant messageId is an int, while in loadJobEntry it is an Int64, so
        /// each call needs its own variable of the matching type.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "loadJobEntryLocalized")]
        public static extern int loadJobEntryLocalized(int batonId, int maxStrLen, ref Int64 id, ref int status, ref Int64 timestamp, ref int messageId,
                StringBuilder localMessage);

        [DllImport("uidao.dll", EntryPoint = "getJobEntriesByJobId")]
        public static extern int getJobEntriesByJobId(Int64 jobId);

        /// <summary>
        /// guids goes through the custom marshaler as In and Out, so its results come back into the
        /// caller's array. Size the array to maxGuids entries of maxStrLen characters each before
        /// the call, and read maxGuids back afterward.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getAllVmGuids")]
        public static extern int getAllVmGuids([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] guids, ref int maxGuids, int maxStrLen);

        [DllImport("uidao.dll", EntryPoint = "getAllVms")]
        public static extern int getAllVms();

        [DllImport("uidao.dll", EntryPoint = "getAllVmVersions")]
        public static extern int getAllVmVersions(string vmguid);

        [DllImport("uidao.dll", EntryPoint = "getOneVm")]
        public static extern int getOneVm(Int64 id);

        #endregion

        #region Hosts
        /* hosts and such */
        [DllImport("uidao.dll", EntryPoint="loadHost")]
        public static extern int loadHost(int batonId, int maxStrLen, ref Int64 id, ref int type, StringBuilder hostname, StringBuilder username, StringBuilder password, StringBuilder uuid, 
            StringBuilder poolid, ref int master, ref int licensed, ref int port);

        /// <summary>
        /// hostID is passed by ref, so an id can come back in it. master and licensed travel as
        /// plain ints, not as BOOLs, and password goes as an ordinary ANSI string.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="saveHost")]
        public static extern int saveHost(ref Int64 hostID, string hostname,
            int type, string username, string password, string uuid, string poolid, int master, int licensed, int port);

        [DllImport("uidao.dll", EntryPoint="delHost")]
        public static extern int delHost(Int64 hostID);

        [DllImport("uidao.dll", EntryPoint="getAllHosts")]
        public static extern int getAllHosts();

        /// <summary>
        /// Five StringBuilders (name, uuid, metaInfo, poolID and ip) share the one maxStrLen, so
        /// each needs at least that capacity. diskSize is unsigned 64-bit, unlike the signed sizes
        /// in loadJob.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="loadVm")]
        public static extern int loadVm(int batonId, int maxStrLen, ref Int64 id,
            ref Int64 hostId, StringBuilder name,
            StringBuilder uuid,
            StringBuilder metaInfo,
            ref int version, ref int maxVersionsOnsite, ref int maxVersionsOffsite, ref int isCommitted, ref int vmFileStatus, ref int isDirty,
            ref Int64 timestamp, ref UInt64 diskSize, ref int format, ref int action, 
            StringBuilder poolID, ref int authProfile,
            StringBuilder ip, ref int virtType);

        /// <summary>
        /// Unlike saveHost and saveAuth, id is passed by value here, so this call cannot return a
        /// new id to the caller. quickSave is marshaled as a 4-byte BOOL.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="saveVm")]
        public static extern int saveVm(Int64 id, Int64 hostId, string name, string uuid, string metaInfo, 
            int version, int format, int maxVersionsOnsite, int maxVersionsOffsite, int action, string poolID, Int64 timestamp, int virtType, bool quickSave);

        /// <summary>
        /// This call and updateVmAuthProfile each change one value on a VM by id, without passing
        /// every field the way saveVm does.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "updateVmAccessIP")]
        public static extern int updateVmAccessIP(Int64 vmId, string ip);

        [DllImport("uidao.dll", EntryPoint="updateVmAuthProfile")]
        public static extern int updateVmAuthProfile(Int64 vmId, int authP);


        #endregion

        #region Auths
        /* auth stuff */
        [DllImport("uidao.dll", EntryPoint="getAllAuths")]
        public static extern int getAllAuths();

        [DllImport("uidao.dll", EntryPoint="getOneAuth")]
        public static extern int getOneAuth(Int64 id);

        /// <summary>
        /// Four StringBuilders share maxStrLen, and isDefault comes back as an int, not a bool.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "loadAuth")]
        public static extern int loadAuth(int batonId, int maxStrLen, ref Int64 id, 
            StringBuilder name, 
            StringBuilder username, 
            StringBuilder password, 
            StringBuilder context,
            ref int isDefault);

        /// <summary>
        /// aID is passed by ref, and isDefault is sent as an int, matching the type that loadAuth
        /// returns.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="saveAuth")]
        public static extern int saveAuth(ref Int64 aID, 
            string name, string username, string password,
            string context, int isDefault);

        [DllImport("uidao.dll", EntryPoint="delAuth")]
        public static extern int delAuth(Int64 authID);

        #endregion

         #region MSP replication stuff
        /// <summary>
        /// This call returns void, so it gives no result code; dbName is sent as ANSI.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "pruneDBforMSPSync")]
        public static extern void pruneDBforMSPSync(string dbName);

        [DllImport("uidao.dll", EntryPoint = "updateVmVersionAction")]
        public static extern int updateVmVersionAction(Int64 vmId, int version, int action);

        /// <summary>
        /// onsite and offsite are plain ints, the same types as saveVm's maxVersionsOnsite and
        /// maxVersionsOffsite.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "updateVmRetention")]
        public static extern int updateVmRetention(Int64 vmId, int onsite, int offsite);
        #endregion

        #region log entries
        /// <summary>
        /// This call takes a numeric messageId with the description, while saveJobEntryBad takes
        /// free text only.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "saveJobEntry")]
        public static extern int saveJobEntry(Int64 jobId, int status, int messageId, 
            string description);

        [DllImport("uidao.dll", EntryPoint = "saveJobEntryBad")]
        public static extern int saveJobEntryBad(Int64 jobId, int status,
        string description);

        /// <summary>
        /// entryID is passed by ref, so initialize it before the call, and read it only after a
        /// success result.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "saveJobEntryBadEx")]
        public static extern int saveJobEntryBadEx(Int64 jobId, int status,
            string description, ref int entryID);

        /// <summary>
        /// Writes a free-text entry with status 2 and a "DEBUG: " prefix. For example, "x" is
        /// stored as "DEBUG: x".
        /// </summary>
        public static int saveJobEntryBadDebug(Int64 jobId, string description)
        {
            // If description is null, C# concatenation yields just "DEBUG: ". The native result
            // code is returned unchanged.
            return saveJobEntryBad(jobId, LOG_WARN, "DEBUG: " + description);
        }

        /// <summary>
        /// This call is the same as saveJobEntry with an added ref entryID that receives the stored
        /// entry's id.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "saveJobEntryEx")]
        public static extern int saveJobEntryEx(Int64 jobId, int status, int messageId,
            string description, ref int entryID);

        /// <summary>
        /// This call returns void, so a failure can show only through lastError.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "updateJobOriginalSize")]
        public static extern void updateJobOriginalSize(Int64 jobId, Int64 originalSize);

        #endregion

        #region product keys
        /// <summary>
        /// result is a separate ref output from the returned int, so both have to be read.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "addProductKey")]
        public static extern int addProductKey(string key, string code, ref int result);

        /// <summary>
        /// This call has eight ref outputs. installTime is UInt64, while the others are int.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getProductFeatures")]
        public static extern int getProductFeatures(string key, ref int product, ref int edition, ref int flavor, ref int quantity,
            ref int lifespan, ref int uid, ref int activationStatus, ref UInt64 installTime);

        /// <summary>
        /// No maxStrLen is passed with keys, so this call does not tell the native side the length
        /// of each element. max is passed by ref.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getAllProductKeys")]
        public static extern int getAllProductKeys([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] keys, ref int max);

        [DllImport("uidao.dll", EntryPoint="delProductKey")]
        public static extern int delProductKey(string key);

        /// <summary>
        /// value must have a capacity of at least maxStrLen, following the same buffer rule as
        /// lastError.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getStatistic")]
        public static extern int getStatistic(string statistic,
            StringBuilder value, int maxStrLen);

        /// <summary>
        /// outKey must have a capacity of at least maxStrLen. encryptProtectedString below has the
        /// same signature and the same rule.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "decryptProtectedString")]
        public static extern int decryptProtectedString(string inKey, string installId, StringBuilder outKey, int maxStrLen);

        [DllImport("uidao.dll", EntryPoint = "encryptProtectedString")]
        public static extern int encryptProtectedString(string inKey, string installId, StringBuilder outKey, int maxStrLen);

        [DllImport("uidao.dll", EntryPoint = "vmCorruptionCount")]
        public static extern int vmCorruptionCount(string guid);


        #endregion

        #region other support stuff
        /// <summary>
        /// Both flags are marshaled as 4-byte BOOLs.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="getVMCounts")]
        public static extern int getVMCounts(bool justProtected,
            bool includeTemplates);
        #endregion

        #region undocumented
        [DllImport("uidao.dll", EntryPoint = "addVMtoJob")]
        public static extern int addVMtoJob(int vmid, int jobID);

        [DllImport("uidao.dll", EntryPoint = "wipeoutADS")]
        public static extern int wipeoutADS();
        #endregion

        #region other undocumented
        /// <summary>
        /// This call follows the getStatistic pattern: value needs a capacity of at least
        /// maxStrLen. setInternalItem writes a value back by the same item name.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getInternalItem")]
        public static extern int getInternalItem(string item, 
            StringBuilder value, int maxStrLen);

        [DllImport("uidao.dll", EntryPoint = "setInternalItem")]
        public static extern int setInternalItem(string item, string value);

        /// <summary>
        /// Like getAllProductKeys, this call passes no per-element length with guids, and max is
        /// passed by ref.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getVolumeGuids")]
        public static extern int getVolumeGuids([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringArrayMarshaler)), In, Out] string[] guids, ref int max);

        [DllImport("uidao.dll", EntryPoint = "assignMountPoint")]
        public static extern int assignMountPoint(string volume, string path);

        [DllImport("uidao.dll", EntryPoint = "unmountVolume")]
        public static extern int unmountVolume(string vol);

        [DllImport("uidao.dll", EntryPoint = "unmountVolumes")]
        public static extern int unmountVolumes();

        /// <summary>
        /// outSize is a ref Int64, so check the result before reading it.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getDeviceSize")]
        public static extern int getDeviceSize(string devicePath, ref Int64 outSize);

        /// <summary>
        /// Thirteen StringBuilders share maxStrLen, and motion is a ref bool marshaled as a pointer
        /// to a 4-byte BOOL.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "loadAppliance")]
        public static extern int loadAppliance(int batonId, int maxStrLen, ref Int64 id, 
            StringBuilder appName,
            StringBuilder uuid,
            StringBuilder poolID,
            StringBuilder netID,
            StringBuilder version,

            StringBuilder ip,
            StringBuilder mask,
            StringBuilder gw,
            StringBuilder dns,
            StringBuilder SRuuid,
            StringBuilder parentUuid,
            ref bool motion, ref int vmOwner,
            StringBuilder publicIP, StringBuilder mac);

        /// <summary>
        /// The parameter order matches loadAppliance field for field, so values read by
        /// loadAppliance can be passed straight back in the same positions.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "saveAppliance")]
        public static extern int saveAppliance(ref Int64 appID,
            string appName, string uuid,
            string poolID, string netID, string version,
            string ip, string mask, string gw, string dns,
            string SRuuid, string parentUuid,
            bool motion, int vmOwner, string publicIP, string mac);

        [DllImport("uidao.dll", EntryPoint="delAppliance")]
        public static extern int delAppliance(Int64 appID);

        [DllImport("uidao.dll", EntryPoint="getAppliances")]
        public static extern int getAppliances();

        [DllImport("uidao.dll", EntryPoint="getOneAppliance")]
        public static extern int getOneAppliance(Int64 id);

        /// <summary>
        /// Eight StringBuilders share maxStrLen. checkedOut comes back as an int here, but
        /// saveAbdNet takes it as a bool.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "loadAbdNet")]
        public static extern int loadAbdNet(int batonId, int maxStrLen, ref Int64 id,
            StringBuilder poolID, 
            StringBuilder ip, 
            StringBuilder mask, 
            StringBuilder gw, 
            StringBuilder dns, 
            StringBuilder pubAddress, 
            StringBuilder netID,
            StringBuilder mac,
            ref int checkedOut);

        /// <summary>
        /// The order of the string parameters matches loadAbdNet. checkedOut goes as a 4-byte BOOL.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "saveAbdNet")]
        public static extern int saveAbdNet(ref Int64 abdnetID, string poolID,
            string ip, string mask, string gw, string dns,
            string pubAddress, string netID, string mac, bool checkedOut);

        [DllImport("uidao.dll", EntryPoint = "delAbdNet")]
        public static extern int delAbdNet(Int64 abdnetID);

        [DllImport("uidao.dll", EntryPoint = "getAbdNets")]
        public static extern int getAbdNets();

        [DllImport("uidao.dll", EntryPoint = "getOneAbdNet")]
        public static extern int getOneAbdNet(Int64 id);

        [DllImport("uidao.dll", EntryPoint = "loadAbdImage")]
        public static extern int loadAbdImage(int batonId, int maxStrLen, ref Int64 id,
            StringBuilder poolID, 
            StringBuilder uuid, 
            StringBuilder srid, 
            StringBuilder version);

        [DllImport("uidao.dll", EntryPoint = "saveAbdImage")]
        public static extern int saveAbdImage(ref Int64 imageID, string poolID,
            string uuid, string srid, string version);

        /// <summary>
        /// alsoNets is marshaled as a 4-byte BOOL.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "delAbdImage")]
        public static extern int delAbdImage(Int64 imageID, bool alsoNets);

        [DllImport("uidao.dll", EntryPoint = "getAbdImages")]
        public static extern int getAbdImages();

        [DllImport("uidao.dll", EntryPoint = "getOneAbdImage")]
        public static extern int getOneAbdImage(Int64 id);

        /// <summary>
        /// This call takes the pool id as a string and the record id as an Int64 in one call.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "checkoutABD")]
        public static extern int checkoutABD(string poolid, Int64 id);

        [DllImport("uidao.dll", EntryPoint = "updateHostLastUsed")]
        public static extern int updateHostLastUsed(Int64 hostID);

        /// <summary>
        /// max is passed by ref rather than as a plain maxStrLen, so the native side can change it.
        /// Read it back after the call.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "getNativeLocalizedString")]
        public static extern int getNativeLocalizedString(int messageId, string lang,
            string locale, StringBuilder outmsg, ref int max);

        /// <summary>
        /// No length goes with output, so the StringBuilder's capacity must be large enough for the
        /// whole formatted result.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint="printfStyle")]
        public static extern int printfStyle(string format, string param,
            StringBuilder output);

        /// <summary>
        /// As with printfStyle, no length is passed, so size output before the call.
        /// </summary>
        [DllImport("uidao.dll", EntryPoint = "generateInstallID")]
        public static extern int generateInstallID(StringBuilder output);
        #endregion
    } /* end class interop */
}
