/*
 * Maps the product database onto objects through Interop calls that return a negative code on
 * failure. Every read asks Interop for a baton (a result cursor), then calls a load function in a
 * loop, each pass filling fresh STR_LEN buffers and ref locals until next sees the end and frees
 * the baton. Writes pass the record's id by ref and copy the returned id back, so a new record
 * gets its id in place. Lookups by name, GUID or pool read the full list and filter it in memory.
 * Errors funnel through check, which throws DaoException with lastError's text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace NimbusCommon
{
    /// <summary>
    /// The product DB as the programs see it, through the native DAO (Interop): hosts, VMs,
    /// schedules, jobs, appliances, auth profiles and licences. basePath is the folder that holds
    /// the DBs folder. A failed call throws DaoException with the native error text.
    /// </summary>
    public class NativeImpl : ScheduleJobManager
    {
        /// <summary>
        /// Room of the VM and target arrays handed to loadSchedule and loadJob.
        /// </summary>
        private const int MAX_ITEMS = 128;
        /// <summary>
        /// Static, so every instance hands out the same monitor through getLock; nothing in this
        /// class locks on it itself.
        /// </summary>
        private static readonly Object s_lock = new Object();
        /// <summary>
        /// Times are converted against this value with no time-zone handling, so stored seconds
        /// stand for wall-clock time.
        /// </summary>
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1);

        /// <summary>
        /// Shape shared by the native list calls: items are the slots to fill, max goes in as their
        /// number and comes back as how many were filled, and the return is the status code.
        /// </summary>
        private delegate int StringsCall(String[] items, ref int max);

        public NativeImpl(String basePath)
        {
            // A failing connect throws from the constructor, so an instance that exists has
            // connected.
            check(Interop.connect_db(basePath));
        }

        public long toEpoch(DateTime dt)
        {
            return MiscUtil.toEpoch(dt);
        }

        #region native call helpers
        /// <summary>
        /// Capacity matches the STR_LEN length passed with it to the native calls.
        /// </summary>
        private static StringBuilder text()
        {
            return new StringBuilder(Interop.STR_LEN);
        }

        private static String[] blank(int count)
        {
            // Each slot starts as STR_LEN spaces; slots past the count a call reports are never
            // read.
            String[] items = new String[count];
            for (int i = 0; i < count; i++)
            {
                items[i] = new String(' ', Interop.STR_LEN);
            }
            return items;
        }

        private static String lastError()
        {
            StringBuilder msg = text();
            // Called only after a failure, to turn the native error text into the exception
            // message.
            Interop.lastError(msg, Interop.STR_LEN);
            return msg.ToString();
        }

        private static int check(int rc)
        {
            // Only negative codes fail; any other value is returned unchanged, which lets callers
            // use check's result as an id, count or baton, so check(7) gives 7.
            if (rc < 0)
            {
                throw new DaoException(lastError());
            }
            return rc;
        }

        /// <summary>
        /// Tells whether the load call that answered rc read a record from the baton. After the
        /// last record the baton is freed; a failure frees it too, and throws.
        /// </summary>
        private static bool next(int baton, int rc)
        {
            // OK means the load call filled the locals with a record and the baton stays open for
            // the next one.
            if (rc == Interop.N_UIDAO_OK)
            {
                return true;
            }
            try
            {
                // Exhaustion is the normal end; a negative code throws through check, and a
                // non-negative code other than OK also just ends the loop.
                if (rc != Interop.N_UIDAO_OBJECTS_EXHUASTED)
                {
                    check(rc);
                }
            }
            finally
            {
                // Runs whether or not check throws, so every loop frees its baton exactly once and
                // callers must not touch it after a false.
                Interop.freeBaton(baton);
            }
            return false;
        }

        private static object first(IList list)
        {
            // An empty list gives null, so the single-record getters return null for an id with no
            // record instead of throwing.
            if (list.Count == 0)
            {
                return null;
            }
            return list[0];
        }

        /// <summary>
        /// A string list call, asked again with more room while it fills all it is given.
        /// </summary>
        private static List<String> strings(StringsCall call)
        {
            // Starting room; when a call fills every slot the list may be cut short, so it is
            // asked again with four times the room.
            int room = 64;
            while (true)
            {
                String[] items = blank(room);
                // count goes in as the room and comes back as the number of entries filled.
                int count = room;
                check(call(items, ref count));
                // count below room proves the whole list fit. Example: 64 names fill 64 of 64
                // slots, so the call is repeated with 256 and returns 64, which is below 256.
                if (count < room)
                {
                    List<String> list = new List<String>();
                    for (int i = 0; i < count; i++)
                    {
                        // Only the first count slots are copied; the rest are blank padding.
                        list.Add(items[i]);
                    }
                    return list;
                }
                room *= 4;
            }
        }
        #endregion

        #region licences
        /// <summary>
        /// The stored keys that decode; a key that does not decode is left out.
        /// </summary>
        public List<ProductLicense> getLicenses()
        {
            List<ProductLicense> licenses = new List<ProductLicense>();
            // A key that fails to decode is skipped so the rest still load; exceptions other than
            // DaoException still propagate.
            foreach (String key in strings(Interop.getAllProductKeys))
            {
                try
                {
                    licenses.Add(loadLicenseKey(key));
                }
                catch (DaoException)
                {
                }
            }
            return licenses;
        }

        /// <summary>
        /// Decodes a product key; throws DaoException for a key that does not decode.
        /// </summary>
        public ProductLicense loadLicenseKey(String key)
        {
            // The locals start at zero and mean something only after check passes.
            int product = 0;
            int edition = 0;
            int flavor = 0;
            int quantity = 0;
            int lifespan = 0;
            int uid = 0;
            int activation = 0;
            ulong installTime = 0;
            // Each ref local receives one feature of the key; a negative code throws, which
            // getLicenses relies on to skip the key.
            check(Interop.getProductFeatures(key, ref product, ref edition, ref flavor, ref quantity, ref lifespan, ref uid,
                ref activation, ref installTime));
            ProductLicense license = new ProductLicense();
            license.Key = key;
            // Product, Edition and Flavor are plain casts of the integers, so a value with no
            // named member still becomes an enum value.
            license.Product = (ProductType)product;
            license.Edition = (EditionType)edition;
            license.Flavor = (FlavorType)flavor;
            license.Quantity = quantity;
            license.Lifespan = lifespan;
            // Any non-zero activation value counts as activated.
            license.IsActivated = activation != 0;
            // installTime arrives as unsigned epoch seconds and is cast to long before conversion.
            license.InstallTime = MiscUtil.fromEpoch((long)installTime);
            return license;
        }

        /// <summary>
        /// Activates and stores a product key: LicenseException when the key is refused,
        /// ActivationException when its activation is.
        /// </summary>
        public void addProductKey(String key)
        {
            int result = 0;
            // A negative return is the key itself being refused; a non-negative return with result
            // non-zero means the key was taken but activation failed, and both messages come from
            // lastError.
            if (Interop.addProductKey(key, "", ref result) < 0)
            {
                throw new LicenseException(lastError());
            }
            if (result != 0)
            {
                throw new ActivationException(lastError());
            }
        }
        #endregion

        #region hosts
        private static List<HostServer> readHosts(int baton)
        {
            List<HostServer> hosts = new List<HostServer>();
            // A negative baton is a failed query and throws here before any load call.
            check(baton);
            while (true)
            {
                long id = 0;
                int type = 0;
                int master = 0;
                int licensed = 0;
                int port = 0;
                // New buffers each pass, so text from one record cannot carry into the next.
                StringBuilder name = text();
                StringBuilder user = text();
                StringBuilder pass = text();
                StringBuilder uuid = text();
                StringBuilder pool = text();
                int rc = Interop.loadHost(baton, Interop.STR_LEN, ref id, ref type, name, user, pass, uuid, pool, ref master,
                    ref licensed, ref port);
                if (!next(baton, rc))
                {
                    return hosts;
                }
                // The stored id is a long and is narrowed to int for HostServer.Id.
                HostServer h = new HostServer((int)id, name.ToString(), user.ToString(), pass.ToString(), (VirtType)type, master != 0);
                h.UUID = uuid.ToString();
                h.PoolID = pool.ToString();
                h.IsLicensed = licensed != 0;
                h.Port = port;
                hosts.Add(h);
            }
        }

        /// <summary>
        /// The licensed (or unlicensed) hosts, of the given pool only unless poolID is null.
        /// </summary>
        private List<HostServer> hostsLicensed(bool licensed, String poolID)
        {
            List<HostServer> hosts = new List<HostServer>();
            foreach (HostServer h in getAllHosts())
            {
                // poolID null matches every pool; otherwise the pool must match exactly, as
                // ordinal string equality.
                if (h.IsLicensed == licensed && (poolID == null || h.PoolID == poolID))
                {
                    hosts.Add(h);
                }
            }
            return hosts;
        }

        public void setHost(ref HostServer host)
        {
            long id = host.Id;
            // Whatever saveHost leaves in id through ref is narrowed back to int and copied into
            // the caller's host.
            check(Interop.saveHost(ref id, host.Name, (int)host.Type, host.Username, host.Password, host.UUID, host.PoolID,
                host.isMaster ? 1 : 0, host.IsLicensed ? 1 : 0, host.Port));
            host.Id = (int)id;
        }

        public void deleteHost(HostServer host)
        {
            // Deletes by Id alone; no other field of host is read.
            check(Interop.delHost(host.Id));
        }

        public HostServer getHost(String hostId)
        {
            // long.Parse throws FormatException for a non-numeric id; an id with no record gives
            // null.
            return (HostServer)first(readHosts(Interop.getOneHost(long.Parse(hostId))));
        }

        public HostServer getHostByGuid(String hostGuid)
        {
            // Reads every host and returns the first whose UUID matches, or null; the cost grows
            // with the host table.
            foreach (HostServer h in getAllHosts())
            {
                if (h.UUID == hostGuid)
                {
                    return h;
                }
            }
            return null;
        }

        public List<HostServer> getLicensedHosts()
        {
            return hostsLicensed(true, null);
        }

        public List<HostServer> getLicensedHostsForPool(String poolID)
        {
            return hostsLicensed(true, poolID);
        }

        public List<HostServer> getUnlicensedHosts()
        {
            return hostsLicensed(false, null);
        }

        public List<HostServer> getAllHosts()
        {
            // Each call queries anew; nothing is cached between calls.
            return readHosts(Interop.getAllHosts());
        }
        #endregion

        #region VMs
        /// <summary>
        /// len is the room for each text field. Timestamps are epoch seconds, as setVm stores them.
        /// </summary>
        private static List<JobVmDetail> readVms(int baton, int len)
        {
            List<JobVmDetail> vms = new List<JobVmDetail>();
            // Fails fast on a negative baton before any load call.
            check(baton);
            while (true)
            {
                long id = 0;
                long hostId = 0;
                long timestamp = 0;
                ulong size = 0;
                int version = 0;
                int onsite = 0;
                int offsite = 0;
                int committed = 0;
                int fileStatus = 0;
                int dirty = 0;
                int format = 0;
                int action = 0;
                int auth = 0;
                int virt = 0;
                // All five text buffers get len, the room loadVm is told about.
                StringBuilder name = new StringBuilder(len);
                StringBuilder uuid = new StringBuilder(len);
                StringBuilder meta = new StringBuilder(len);
                StringBuilder pool = new StringBuilder(len);
                StringBuilder ip = new StringBuilder(len);
                int rc = Interop.loadVm(baton, len, ref id, ref hostId, name, uuid, meta, ref version, ref onsite, ref offsite,
                    ref committed, ref fileStatus, ref dirty, ref timestamp, ref size, ref format, ref action, pool, ref auth, ip,
                    ref virt);
                // next frees the baton on the last pass, so vms is returned only after that
                // cleanup.
                if (!next(baton, rc))
                {
                    return vms;
                }
                // timestamp stays as epoch seconds and committed becomes the VaultStatus; format
                // and the virtualization type are set after construction since the constructor
                // takes neither.
                JobVmDetail vm = new JobVmDetail(name.ToString(), uuid.ToString(), meta.ToString(), id, hostId, version, onsite,
                    offsite, true, fileStatus, size, timestamp, (VaultStatus)committed, (VmAction)action, pool.ToString(), auth,
                    ip.ToString());
                vm.Format = format;
                vm.VirtType = (VirtType)virt;
                vms.Add(vm);
            }
        }

        private static void saveVm(JobVmDetail vm, bool quick)
        {
            // check's non-negative return becomes VmId for new and existing VMs alike, so the
            // native call's result decides the id the object carries afterwards.
            vm.VmId = check(Interop.saveVm(vm.VmId, vm.HostId, vm.Name, vm.Uuid, vm.MetaInfo, vm.Version, vm.Format,
                vm.MaxOnsiteVersions, vm.MaxOffsiteVersions, (int)vm.Action, vm.PoolID, vm.Timestamp, (int)vm.VirtType, quick));
        }

        private static int allVmGuids(String[] guids, ref int max)
        {
            // Adapts getAllVmGuids to StringsCall by supplying the per-string length.
            return Interop.getAllVmGuids(guids, ref max, Interop.STR_LEN);
        }

        public JobVmDetail getVm(String vmname, long hostID)
        {
            // Scans the unfiltered list, VMs with version 0 included, and needs both name and host
            // id to match.
            foreach (JobVmDetail vm in getAllBackupVms(false))
            {
                if (vm.Name == vmname && vm.HostId == hostID)
                {
                    return vm;
                }
            }
            return null;
        }

        public JobVmDetail getVm(String guid)
        {
            foreach (JobVmDetail vm in getAllBackupVms(false))
            {
                if (vm.Uuid == guid)
                {
                    return vm;
                }
            }
            return null;
        }

        public List<String> getAllVMGuids()
        {
            // Grows the GUID buffer through strings until the whole list fits.
            return strings(allVmGuids);
        }

        /// <summary>
        /// maxStrLen is the room for each text field, the meta info above all.
        /// </summary>
        public JobVmDetail getVm(long vmId, int maxStrLen)
        {
            // null when vmId has no record.
            return (JobVmDetail)first(readVms(Interop.getOneVm(vmId), maxStrLen));
        }

        public void setVmRetention(long vmId, int maxVersionsOnsite, int maxVersionsOffsite)
        {
            // Both limits go to the native call as given; a negative code throws.
            check(Interop.updateVmRetention(vmId, maxVersionsOnsite, maxVersionsOffsite));
        }

        /// <summary>
        /// Writes the VM and its version; a new VM gets its id.
        /// </summary>
        public void setVm(JobVmDetail vm)
        {
            saveVm(vm, false);
        }

        /// <summary>
        /// Writes the VM alone, not its version.
        /// </summary>
        public void quickSetVM(JobVmDetail vm)
        {
            saveVm(vm, true);
        }

        public void setVmVersionAction(long vmId, int vmVersion, VmAction action)
        {
            // The action goes down as its integer value; a negative code throws.
            check(Interop.updateVmVersionAction(vmId, vmVersion, (int)action));
        }

        /// <summary>
        /// Every VM with its newest version; filterResults leaves out those without a version.
        /// </summary>
        public List<JobVmDetail> getAllBackupVms(bool filterResults)
        {
            List<JobVmDetail> vms = new List<JobVmDetail>();
            foreach (JobVmDetail vm in readVms(Interop.getAllVms(), Interop.STR_LEN))
            {
                // Version 0 marks a VM without a version; filterResults false keeps it.
                if (!filterResults || vm.Version != 0)
                {
                    vms.Add(vm);
                }
            }
            return vms;
        }

        public List<JobVmDetail> getAllBackupVms(Predicate<JobVmDetail> ignoreCriteria)
        {
            // Unlike the bool overload, which VMs drop out is left entirely to the caller's
            // predicate.
            List<JobVmDetail> vms = readVms(Interop.getAllVms(), Interop.STR_LEN);
            // Removes every VM the predicate accepts; List.RemoveAll throws ArgumentNullException
            // for a null predicate.
            vms.RemoveAll(ignoreCriteria);
            return vms;
        }

        /// <summary>
        /// The VM's versions, newest first.
        /// </summary>
        public List<JobVmDetail> getAllVmVersions(String guid)
        {
            return readVms(Interop.getAllVmVersions(guid), Interop.STR_LEN);
        }

        public bool doesVMHaveCorruption(String guid)
        {
            // A positive count is corruption, zero is none, and a negative code throws.
            return check(Interop.vmCorruptionCount(guid)) > 0;
        }

        public int getVMCounts(bool justProtected, bool includeTemplates)
        {
            // Returns the count itself, since check passes non-negative values through.
            return check(Interop.getVMCounts(justProtected, includeTemplates));
        }

        public void setVmAuthProfile(long vmid, int apID)
        {
            check(Interop.updateVmAuthProfile(vmid, apID));
        }

        public void setVmAccessIP(long vmid, String ip)
        {
            check(Interop.updateVmAccessIP(vmid, ip));
        }
        #endregion

        #region locking, statistics, volumes
        /// <summary>
        /// One object for every NativeImpl: the native DAO has one connection.
        /// </summary>
        public Object getLock()
        {
            // Locking on this serializes callers across all instances, not only those sharing one
            // NativeImpl.
            return s_lock;
        }

        public void beginTX()
        {
            // The return value is discarded, so beginTX raises no DaoException; commitTX below
            // behaves the same way.
            Interop.beginTX();
        }

        public void commitTX()
        {
            Interop.commitTX();
        }

        /// <summary>
        /// Forgets every VM version the data store held.
        /// </summary>
        public void resetADSData()
        {
            check(Interop.wipeoutADS());
        }

        /// <summary>
        /// The statistic's value, or null when the data store has not written it.
        /// </summary>
        public String getStatistic(String stat)
        {
            StringBuilder value = text();
            int rc = Interop.getStatistic(stat, value, Interop.STR_LEN);
            // NOT_FOUND is tested before check, so a missing statistic yields null instead of an
            // exception.
            if (rc == Interop.N_UIDAO_OBJECT_NOT_FOUND)
            {
                return null;
            }
            check(rc);
            return value.ToString();
        }

        public List<String> getVolumeGuids()
        {
            // Same growth loop as the VM GUIDs.
            return strings(Interop.getVolumeGuids);
        }
        #endregion

        #region schedules
        /// <summary>
        /// A schedule's timestamp is its first run as epoch seconds of the wall-clock time: its date
        /// (Year, Month, MonthDay) when it has a year, else MonthDay days, plus FirstOccuranceMin.
        /// </summary>
        private static long scheduleTime(Schedule s)
        {
            DateTime day;
            // With a year the date must be valid, or the DateTime constructor throws
            // ArgumentOutOfRangeException.
            if (s.Year > 0)
            {
                day = new DateTime((int)s.Year, (int)s.Month, (int)s.MonthDay);
            }
            else
            {
                // Without a year, MonthDay is a day count from EPOCH.
                day = EPOCH.AddDays(s.MonthDay);
            }
            // Example without a year: MonthDay 3 and FirstOccuranceMin 90 give 3 × 86400 + 90 × 60
            // = 264600 seconds.
            return (long)(day - EPOCH).TotalSeconds + s.FirstOccuranceMin * 60L;
        }

        private static List<Schedule> readSchedules(int baton)
        {
            List<Schedule> schedules = new List<Schedule>();
            check(baton);
            while (true)
            {
                long id = 0;
                long timestamp = 0;
                int jobType = 0;
                int type = 0;
                int interval = 0;
                int occurances = 0;
                int virt = 0;
                // targets and extCount go in as MAX_ITEMS, the room of the arrays, and after
                // loadSchedule are read as how many entries it filled.
                int targets = MAX_ITEMS;
                int runBase = 0;
                int extCount = MAX_ITEMS;
                int active = 0;
                int[] days = new int[7];
                int[] vmIds = new int[MAX_ITEMS];
                int[] types = new int[MAX_ITEMS];
                int[] versions = new int[MAX_ITEMS];
                int[] extensions = new int[MAX_ITEMS];
                String[] names = blank(MAX_ITEMS);
                String[] guids = blank(MAX_ITEMS);
                StringBuilder name = text();
                StringBuilder options = text();
                StringBuilder restore = text();
                StringBuilder path = text();
                int rc = Interop.loadSchedule(baton, Interop.STR_LEN, ref id, name, ref jobType, ref timestamp, ref type,
                    ref interval, ref occurances, ref virt, days, options, restore, path, names, guids, vmIds, types, versions,
                    ref targets, ref runBase, extensions, ref extCount, ref active);
                if (!next(baton, rc))
                {
                    return schedules;
                }
                // Read as wall-clock seconds from EPOCH, the inverse of scheduleTime.
                DateTime firstRun = EPOCH.AddSeconds(timestamp);
                Schedule s = new Schedule();
                // Ids are kept as decimal strings; setSchedule and deleteSchedule parse them back.
                s.ScheduleId = id.ToString();
                s.Name = name.ToString();
                s.JobType = (JobType)jobType;
                s.Type = (ScheduleType)type;
                s.Period = interval;
                s.Occurances = occurances;
                s.VirtType = virt;
                s.JobOptions = options.ToString();
                s.RestoreOptions = restore.ToString();
                s.TargetPath = path.ToString();
                s.RunBase = runBase;
                s.ActiveState = active;
                // Extensions is rebuilt from only the first extCount entries the call reported.
                s.Extensions = new List<int>();
                for (int i = 0; i < extCount; i++)
                {
                    s.Extensions.Add(extensions[i]);
                }
                // Inverse of scheduleTime: a time past the epoch's year keeps its calendar date,
                // while one inside it is stored back as a day count. Example: 264600 falls inside
                // it, so MonthDay = 264600 / 86400 = 3 and FirstOccuranceMin = 1 × 60 + 30 = 90.
                s.FirstOccuranceMin = firstRun.Hour * 60 + firstRun.Minute;
                if (firstRun.Year > 1970)
                {
                    s.MonthDay = (uint)firstRun.Day;
                    s.Year = (uint)firstRun.Year;
                    s.Month = (uint)firstRun.Month;
                }
                else
                {
                    s.MonthDay = (uint)(timestamp / 86400);
                }
                // Only daily schedules take Days from the record; for other types the loaded days
                // array is dropped.
                if (s.Type == ScheduleType.daily)
                {
                    s.Days = new bool[days.Length];
                    for (int i = 0; i < days.Length; i++)
                    {
                        s.Days[i] = days[i] != 0;
                    }
                }
                // Each target becomes a partial JobVmDetail carrying only name, GUID, id, type and
                // version.
                for (int i = 0; i < targets; i++)
                {
                    JobVmDetail vm = new JobVmDetail();
                    vm.Name = names[i];
                    vm.Uuid = guids[i];
                    vm.VmId = vmIds[i];
                    vm.VirtType = (VirtType)types[i];
                    vm.Version = versions[i];
                    s.Vms.Add(vm);
                }
                schedules.Add(s);
            }
        }

        /// <summary>
        /// Writes the schedule with its VMs; a new schedule gets its id.
        /// </summary>
        public void setSchedule(Schedule sched)
        {
            // long.Parse throws FormatException on a non-numeric ScheduleId; Days and Extensions
            // must be non-null since their lengths are read.
            long id = long.Parse(sched.ScheduleId);
            List<JobVmDetail> vms = sched.Vms;
            int[] days = new int[sched.Days.Length];
            for (int i = 0; i < days.Length; i++)
            {
                days[i] = sched.Days[i] ? 1 : 0;
            }
            // Only name, GUID and version of each VM are sent; its other fields are not used here.
            String[] names = new String[vms.Count];
            String[] guids = new String[vms.Count];
            int[] versions = new int[vms.Count];
            for (int i = 0; i < vms.Count; i++)
            {
                names[i] = vms[i].Name;
                guids[i] = vms[i].Uuid;
                versions[i] = vms[i].Version;
            }
            // The schedule's date fields are folded into one timestamp by scheduleTime, and
            // vms.Count tells the native side how many entries names, guids and versions hold.
            check(Interop.saveSchedule(ref id, sched.Name, (int)sched.JobType, scheduleTime(sched), (int)sched.Type, sched.Period,
                sched.Occurances, days, sched.JobOptions, sched.RestoreOptions, sched.TargetPath, names, guids, versions,
                sched.VirtType, vms.Count, sched.RunBase, sched.Extensions.ToArray(), sched.Extensions.Count, sched.ActiveState));
            // Copies back the id saveSchedule left in id, giving a new schedule its id.
            sched.ScheduleId = id.ToString();
        }

        public void deleteSchedule(Schedule sched)
        {
            // Parses as int, so an id outside int range throws OverflowException here.
            check(Interop.destroySchedule(int.Parse(sched.ScheduleId)));
        }

        public Schedule getSchedule(int id)
        {
            return (Schedule)first(readSchedules(Interop.getOneSchedule(id)));
        }

        /// <summary>
        /// restores true takes the restore entries, false the other schedules.
        /// </summary>
        private static List<Schedule> ofKind(List<Schedule> list, bool restores)
        {
            List<Schedule> schedules = new List<Schedule>();
            foreach (Schedule s in list)
            {
                // Example: restores false keeps daily and the other types and drops every
                // ScheduleType.restore entry.
                if ((s.Type == ScheduleType.restore) == restores)
                {
                    schedules.Add(s);
                }
            }
            return schedules;
        }

        public List<Schedule> getSchedulesByVm(String vmName, bool restoresOrScheds)
        {
            // Reads that VM's schedules and keeps restores or the others, as the flag says.
            return ofKind(readSchedules(Interop.getSchedulesByVm(vmName)), restoresOrScheds);
        }

        public List<Schedule> getSchedulesByName(String vmName)
        {
            // Returns every kind of schedule, restores included.
            return readSchedules(Interop.getSchedulesByName(vmName));
        }

        public List<Schedule> getSchedules(bool restoresOrScheds)
        {
            // Same split, over every schedule.
            return ofKind(readSchedules(Interop.getSchedules()), restoresOrScheds);
        }
        #endregion

        #region jobs
        private static List<Job> readJobs(int baton)
        {
            List<Job> jobs = new List<Job>();
            check(baton);
            while (true)
            {
                long id = 0;
                long sched = 0;
                long begin = 0;
                long end = 0;
                long original = 0;
                long onDisk = 0;
                long sent = 0;
                int jobType = 0;
                int restoreType = 0;
                int status = 0;
                int stage = 0;
                // vms and targets start as MAX_ITEMS, the array room, and come back as the VM
                // count and the number of names filled.
                int vms = MAX_ITEMS;
                int virt = 0;
                int targets = MAX_ITEMS;
                int active = 0;
                int[] versions = new int[MAX_ITEMS];
                int[] success = new int[MAX_ITEMS];
                int[] vmIds = new int[MAX_ITEMS];
                int[] hostIds = new int[MAX_ITEMS];
                ulong[] sizes = new ulong[MAX_ITEMS];
                String[] uuids = blank(MAX_ITEMS);
                String[] names = blank(MAX_ITEMS);
                StringBuilder name = text();
                StringBuilder path = text();
                StringBuilder options = text();
                StringBuilder restore = text();
                int rc = Interop.loadJob(baton, Interop.STR_LEN, ref id, name, ref sched, ref jobType, ref begin, ref end,
                    ref original, ref onDisk, ref sent, ref restoreType, ref status, ref stage, versions, success, sizes, vmIds, uuids,
                    hostIds, ref vms, names, ref virt, path, ref targets, options, restore, ref active);
                if (!next(baton, rc))
                {
                    return jobs;
                }
                Job j = new Job();
                // Job and schedule ids likewise become strings that getJob and setJob parse back.
                j.JobId = id.ToString();
                j.Name = name.ToString();
                j.ScheduleId = sched.ToString();
                j.JobType = (JobType)jobType;
                j.BeginTime = begin;
                j.EndTime = end;
                j.OriginalSize = original;
                j.ImageSize = onDisk;
                j.WireSize = sent;
                j.Status = status;
                j.Stage = stage;
                j.TargetPath = path.ToString();
                j.JobOptions = options.ToString();
                j.RestoreOptions = restore.ToString();
                j.ActiveState = active;
                for (int i = 0; i < vms; i++)
                {
                    JobVmDetail vm = new JobVmDetail();
                    // Names exist only for the first targets VMs; later ones get an empty name.
                    vm.Name = i < targets ? names[i] : "";
                    vm.Uuid = uuids[i];
                    vm.VmId = vmIds[i];
                    vm.HostId = hostIds[i];
                    vm.Version = versions[i];
                    vm.IsSuccess = success[i] != 0;
                    vm.DiskSize = sizes[i];
                    // The job carries one virtualization type, applied to every VM.
                    vm.VirtType = (VirtType)virt;
                    // Keyed by GUID, so a second VM with the same GUID replaces the first.
                    j.VmDetails[uuids[i]] = vm;
                }
                jobs.Add(j);
            }
        }

        private static List<Job> last(List<Job> jobs, int count)
        {
            List<Job> tail = new List<Job>();
            // Keeps the last count items in order. Example: 5 jobs and count 2 start at index 3
            // and give jobs 3 and 4; count 0 or below gives an empty list; count 10 gives all 5.
            for (int i = Math.Max(0, jobs.Count - count); i < jobs.Count; i++)
            {
                tail.Add(jobs[i]);
            }
            return tail;
        }

        public List<Job> tailJobs(int maxJobs)
        {
            // Reads the whole job list and keeps its final maxJobs entries.
            return last(readJobs(Interop.getAllJobs(false)), maxJobs);
        }

        /// <summary>
        /// A page of jobs, newest first; a type below 0 takes every job type.
        /// </summary>
        public List<Job> tailJobsChunk(int offset, int type, int chunkSize)
        {
            // Reads one page straight from getSomeJobs; offset and chunkSize are passed through
            // unchanged.
            return readJobs(Interop.getSomeJobs(offset, type, chunkSize));
        }

        /// <summary>
        /// The jobs begun in the last fromTime days.
        /// </summary>
        public List<Job> tailJobsByDay(int fromTime)
        {
            return readJobs(Interop.getAllJobsByDay(false, fromTime));
        }

        public List<Job> jobsBySchedule(int schedID, int days)
        {
            return readJobs(Interop.getAllJobsBySchedule(schedID, days));
        }

        public Job getJob(String jobId)
        {
            // long.Parse throws FormatException for a non-numeric id; an id with no record gives
            // null.
            return (Job)first(readJobs(Interop.getOneJob(long.Parse(jobId))));
        }

        /// <summary>
        /// Writes the job's target path and options; a new job (id -1) gets its id.
        /// </summary>
        public void setJob(Job j)
        {
            // A non-numeric JobId throws FormatException before anything is written.
            long id = long.Parse(j.JobId);
            // Only TargetPath and JobOptions are written; the other job fields are not sent.
            check(Interop.saveJob(ref id, j.TargetPath, j.JobOptions));
            j.JobId = id.ToString();
        }

        /// <summary>
        /// The VM's last maxJobs jobs, only completed ones with showOnlySucceeded.
        /// </summary>
        public List<Job> jobsByVm(String vmName, int maxJobs, bool showOnlySucceeded)
        {
            List<Job> jobs = new List<Job>();
            foreach (Job j in readJobs(Interop.getJobsByVm(vmName)))
            {
                // Filtering happens before last, so maxJobs counts only the jobs that pass.
                if (!showOnlySucceeded || j.Status == (int)JobStatus.complete)
                {
                    jobs.Add(j);
                }
            }
            return last(jobs, maxJobs);
        }

        /// <summary>
        /// The job's log; timestamps as UTC FILETIME counts, as JobEntry keeps them.
        /// </summary>
        public List<JobEntry> jobEntriesByJob(Job job)
        {
            // long.Parse throws FormatException for a non-numeric JobId, before any native call.
            long jobId = long.Parse(job.JobId);
            int baton = check(Interop.getJobEntriesByJobId(jobId));
            List<JobEntry> entries = new List<JobEntry>();
            while (true)
            {
                long id = 0;
                long timestamp = 0;
                long messageId = 0;
                int status = 0;
                StringBuilder paramz = text();
                int rc = Interop.loadJobEntry(baton, Interop.STR_LEN, ref id, ref status, ref timestamp, ref messageId, paramz);
                if (!next(baton, rc))
                {
                    return entries;
                }
                JobEntry e = new JobEntry();
                e.EntryId = id;
                // Every entry takes the parsed job id, not a value from the record.
                e.JobId = jobId;
                e.Status = (JobEntryStatus)status;
                e.MessageId = messageId;
                e.Description = paramz.ToString();
                // Epoch seconds become a DateTime and then a FILETIME count of 100-nanosecond
                // intervals since 1601.
                e.Timestamp = MiscUtil.fromEpoch(timestamp).ToFileTimeUtc();
                entries.Add(e);
            }
        }

        /// <summary>
        /// Marks the job deleted.
        /// </summary>
        public void deleteJobEntry(long jobid)
        {
            check(Interop.destroyJobEntry(jobid));
        }

        public void deleteJobLogEntry(long entryid)
        {
            check(Interop.destroyJobLogEntry(entryid));
        }

        /// <summary>
        /// Nothing to do: NativeImpl keeps no copy of a job; getJob reads it anew.
        /// </summary>
        public void reloadJob(String jobId)
        {
        }
        #endregion

        #region appliances (ABD), their networks and images
        private static List<ABD> readAppliances(int baton)
        {
            List<ABD> appliances = new List<ABD>();
            check(baton);
            while (true)
            {
                long id = 0;
                bool motion = false;
                int owner = 0;
                StringBuilder name = text();
                StringBuilder uuid = text();
                StringBuilder pool = text();
                StringBuilder net = text();
                StringBuilder version = text();
                StringBuilder ip = text();
                StringBuilder mask = text();
                StringBuilder gw = text();
                StringBuilder dns = text();
                StringBuilder sr = text();
                StringBuilder parent = text();
                StringBuilder publicIP = text();
                StringBuilder mac = text();
                int rc = Interop.loadAppliance(baton, Interop.STR_LEN, ref id, name, uuid, pool, net, version, ip, mask, gw, dns, sr,
                    parent, ref motion, ref owner, publicIP, mac);
                if (!next(baton, rc))
                {
                    return appliances;
                }
                ABD a = new ABD();
                // The stored long id is narrowed to int, as for hosts.
                a.Id = (int)id;
                a.Name = name.ToString();
                a.Uuid = uuid.ToString();
                a.PoolID = pool.ToString();
                a.NetID = net.ToString();
                a.Version = version.ToString();
                a.PrivateIP = ip.ToString();
                a.Netmask = mask.ToString();
                a.Gateway = gw.ToString();
                a.Dns = dns.ToString();
                a.SRuuid = sr.ToString();
                a.ParentUUID = parent.ToString();
                a.Motion = motion;
                a.vmOwner = owner;
                a.PublicIP = publicIP.ToString();
                a.MAC = mac.ToString();
                appliances.Add(a);
            }
        }

        public List<ABD> getAllAppliances()
        {
            // Every appliance, read fresh on each call.
            return readAppliances(Interop.getAppliances());
        }

        public ABD getApplianceByPool(String poolUUID)
        {
            // Returns the first appliance, in the order getAppliances gives, whose PoolID matches,
            // or null.
            foreach (ABD a in getAllAppliances())
            {
                if (a.PoolID == poolUUID)
                {
                    return a;
                }
            }
            return null;
        }

        public ABD getApplianceByID(long ID)
        {
            // null when ID has no record.
            return (ABD)first(readAppliances(Interop.getOneAppliance(ID)));
        }

        public void setAppliance(ABD app)
        {
            long id = app.Id;
            // The id saveAppliance leaves in id is copied back into app.
            check(Interop.saveAppliance(ref id, app.Name, app.Uuid, app.PoolID, app.NetID, app.Version, app.PrivateIP, app.Netmask,
                app.Gateway, app.Dns, app.SRuuid, app.ParentUUID, app.Motion, app.vmOwner, app.PublicIP, app.MAC));
            app.Id = (int)id;
        }

        public void deleteABD(ABD app)
        {
            check(Interop.delAppliance(app.Id));
        }

        public List<ABDNet> getAllAbdNets()
        {
            // check turns a negative baton into DaoException before any load call.
            int baton = check(Interop.getAbdNets());
            List<ABDNet> nets = new List<ABDNet>();
            while (true)
            {
                long id = 0;
                int checkedOut = 0;
                StringBuilder pool = text();
                StringBuilder ip = text();
                StringBuilder mask = text();
                StringBuilder gw = text();
                StringBuilder dns = text();
                StringBuilder pub = text();
                StringBuilder net = text();
                StringBuilder mac = text();
                int rc = Interop.loadAbdNet(baton, Interop.STR_LEN, ref id, pool, ip, mask, gw, dns, pub, net, mac, ref checkedOut);
                if (!next(baton, rc))
                {
                    return nets;
                }
                ABDNet n = new ABDNet();
                n.id = (int)id;
                n.poolID = pool.ToString();
                n.IP = ip.ToString();
                n.netmask = mask.ToString();
                n.gateway = gw.ToString();
                n.dns = dns.ToString();
                n.publicIP = pub.ToString();
                n.netID = net.ToString();
                n.MAC = mac.ToString();
                // Non-zero marks the network as checked out.
                n.checkedOut = checkedOut != 0;
                nets.Add(n);
            }
        }

        public List<ABDNet> getAbdNetsByPool(String poolUUID)
        {
            List<ABDNet> nets = new List<ABDNet>();
            // Filters the full list in memory by exact pool match.
            foreach (ABDNet n in getAllAbdNets())
            {
                if (n.poolID == poolUUID)
                {
                    nets.Add(n);
                }
            }
            return nets;
        }

        public void setAbdNet(ABDNet net)
        {
            long id = net.id;
            // Written back the same way as hosts and appliances.
            check(Interop.saveAbdNet(ref id, net.poolID, net.IP, net.netmask, net.gateway, net.dns, net.publicIP, net.netID, net.MAC,
                net.checkedOut));
            net.id = (int)id;
        }

        public void deleteABDNet(ABDNet net)
        {
            check(Interop.delAbdNet(net.id));
        }

        public List<ABDImage> getAllAbdImages()
        {
            // Same baton pattern: check first, then load until next returns false.
            int baton = check(Interop.getAbdImages());
            List<ABDImage> images = new List<ABDImage>();
            while (true)
            {
                long id = 0;
                StringBuilder pool = text();
                StringBuilder uuid = text();
                StringBuilder sr = text();
                StringBuilder version = text();
                int rc = Interop.loadAbdImage(baton, Interop.STR_LEN, ref id, pool, uuid, sr, version);
                if (!next(baton, rc))
                {
                    return images;
                }
                ABDImage image = new ABDImage();
                image.id = (int)id;
                image.poolID = pool.ToString();
                image.UUID = uuid.ToString();
                image.SRID = sr.ToString();
                image.version = version.ToString();
                images.Add(image);
            }
        }

        /// <summary>
        /// The pool's image, or a new unsaved one (id -1) for a pool without one, for the caller
        /// to fill in and save.
        /// </summary>
        public ABDImage getAbdImageByPool(String poolUUID)
        {
            foreach (ABDImage image in getAllAbdImages())
            {
                if (image.poolID == poolUUID)
                {
                    return image;
                }
            }
            return new ABDImage();
        }

        public void setAbdImage(ABDImage image)
        {
            long id = image.id;
            // Copies the saved id back, so an unsaved image (id -1) becomes a stored one with its
            // new id.
            check(Interop.saveAbdImage(ref id, image.poolID, image.UUID, image.SRID, image.version));
            image.id = (int)id;
        }

        /// <summary>
        /// An image already gone is no error: the deployment manager deletes before it
        /// re-imports, and again after a failed import.
        /// </summary>
        public void deleteABDImage(ABDImage image, bool alsoNets)
        {
            int rc = Interop.delAbdImage(image.id, alsoNets);
            // NOT_FOUND passes silently; every other negative code still throws through check.
            if (rc != Interop.N_UIDAO_OBJECT_NOT_FOUND)
            {
                check(rc);
            }
        }

        /// <summary>
        /// Checks out ABD network ID of the pool: N_UIDAO_OK, or N_UIDAO_OBJECT_NOT_FOUND when it
        /// is not free.
        /// </summary>
        public int checkoutABD(String poolid, long ID)
        {
            // The code is returned raw, without check, so a failure comes back as a negative value
            // rather than a DaoException.
            return Interop.checkoutABD(poolid, ID);
        }
        #endregion

        #region auth profiles
        public List<AuthProfile> getAllAuths()
        {
            int baton = check(Interop.getAllAuths());
            List<AuthProfile> auths = new List<AuthProfile>();
            while (true)
            {
                long id = 0;
                int isDefault = 0;
                StringBuilder name = text();
                StringBuilder user = text();
                StringBuilder pass = text();
                StringBuilder context = text();
                int rc = Interop.loadAuth(baton, Interop.STR_LEN, ref id, name, user, pass, context, ref isDefault);
                if (!next(baton, rc))
                {
                    return auths;
                }
                AuthProfile ap = new AuthProfile();
                ap.ID = (int)id;
                ap.ProfileName = name.ToString();
                ap.Username = user.ToString();
                ap.Password = pass.ToString();
                ap.Context = context.ToString();
                // Non-zero isDefault marks the default profile.
                ap.isDefault = isDefault != 0;
                auths.Add(ap);
            }
        }

        public void setAuth(AuthProfile ap)
        {
            long id = ap.ID;
            // isDefault goes down as 1 or 0, and the returned id is copied back into ap.ID.
            check(Interop.saveAuth(ref id, ap.ProfileName, ap.Username, ap.Password, ap.Context, ap.isDefault ? 1 : 0));
            ap.ID = (int)id;
        }

        public void deleteAuth(AuthProfile ap)
        {
            check(Interop.delAuth(ap.ID));
        }
        #endregion
    }
}
