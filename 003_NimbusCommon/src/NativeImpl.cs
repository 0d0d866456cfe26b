using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>Room of the VM and target arrays handed to loadSchedule and loadJob.</summary>
        private const int MAX_ITEMS = 128;
        private static readonly Object s_lock = new Object();

        private delegate int Loader<T>(int baton, out T item);
        private delegate int StringsCall(String[] items, ref int max);

        public NativeImpl(String basePath)
        {
            check(Interop.connect_db(basePath));
        }

        public long toEpoch(DateTime dt) { return MiscUtil.toEpoch(dt); }

        #region native call helpers
        private static StringBuilder sb(int len = Interop.STR_LEN) { return new StringBuilder(len); }

        private static String[] blank(int count)
        {
            return Enumerable.Repeat(new String(' ', Interop.STR_LEN), count).ToArray();
        }

        private static String lastError()
        {
            StringBuilder msg = sb();
            Interop.lastError(msg, Interop.STR_LEN);
            return msg.ToString();
        }

        private static int check(int rc)
        {
            if (rc < 0)
                throw new DaoException(lastError());
            return rc;
        }

        /// <summary>Reads every record of a baton and frees it.</summary>
        private static List<T> all<T>(int baton, Loader<T> load)
        {
            check(baton);
            List<T> list = new List<T>();
            try
            {
                T item;
                int rc;
                while ((rc = load(baton, out item)) == Interop.N_UIDAO_OK)
                    list.Add(item);
                if (rc != Interop.N_UIDAO_OBJECTS_EXHUASTED)
                    check(rc);
            }
            finally
            {
                Interop.freeBaton(baton);
            }
            return list;
        }

        private static T first<T>(int baton, Loader<T> load) where T : class
        {
            return all(baton, load).FirstOrDefault();
        }

        /// <summary>A string list call, asked again with more room while it fills all it is given.</summary>
        private static List<String> strings(StringsCall call)
        {
            for (int room = 64; ; room *= 4)
            {
                String[] items = blank(room);
                int n = room;
                check(call(items, ref n));
                if (n < room)
                    return items.Take(n).ToList();
            }
        }
        #endregion

        #region licences
        /// <summary>The stored keys that decode; a key that does not decode is left out.</summary>
        public List<ProductLicense> getLicenses()
        {
            List<ProductLicense> licenses = new List<ProductLicense>();
            foreach (String key in strings((String[] keys, ref int max) => Interop.getAllProductKeys(keys, ref max)))
            {
                try { licenses.Add(loadLicenseKey(key)); }
                catch (DaoException) { }
            }
            return licenses;
        }

        /// <summary>Decodes a product key; throws DaoException for a key that does not decode.</summary>
        public ProductLicense loadLicenseKey(String key)
        {
            int product = 0, edition = 0, flavor = 0, quantity = 0, lifespan = 0, uid = 0, activation = 0;
            ulong installTime = 0;
            check(Interop.getProductFeatures(key, ref product, ref edition, ref flavor, ref quantity, ref lifespan, ref uid,
                ref activation, ref installTime));
            return new ProductLicense
            {
                Key = key, Product = (ProductType)product, Edition = (EditionType)edition, Flavor = (FlavorType)flavor,
                Quantity = quantity, Lifespan = lifespan, IsActivated = activation != 0,
                InstallTime = MiscUtil.fromEpoch((long)installTime)
            };
        }

        /// <summary>
        /// Activates and stores a product key: LicenseException when the key is refused,
        /// ActivationException when its activation is.
        /// </summary>
        public void addProductKey(String key)
        {
            int result = 0;
            if (Interop.addProductKey(key, "", ref result) < 0)
                throw new LicenseException(lastError());
            if (result != 0)
                throw new ActivationException(lastError());
        }
        #endregion

        #region hosts
        private static int loadHost(int baton, out HostServer h)
        {
            long id = 0;
            int type = 0, master = 0, licensed = 0, port = 0;
            StringBuilder name = sb(), user = sb(), pass = sb(), uuid = sb(), pool = sb();
            int rc = Interop.loadHost(baton, Interop.STR_LEN, ref id, ref type, name, user, pass, uuid, pool, ref master,
                ref licensed, ref port);
            h = new HostServer((int)id, name.ToString(), user.ToString(), pass.ToString(), (VirtType)type, master != 0)
            {
                UUID = uuid.ToString(), PoolID = pool.ToString(), IsLicensed = licensed != 0, Port = port
            };
            return rc;
        }

        public void setHost(ref HostServer host)
        {
            long id = host.Id;
            check(Interop.saveHost(ref id, host.Name, (int)host.Type, host.Username, host.Password, host.UUID, host.PoolID,
                host.isMaster ? 1 : 0, host.IsLicensed ? 1 : 0, host.Port));
            host.Id = (int)id;
        }

        public void deleteHost(HostServer host) { check(Interop.delHost(host.Id)); }
        public HostServer getHost(String hostId) { return first<HostServer>(Interop.getOneHost(long.Parse(hostId)), loadHost); }
        public HostServer getHostByGuid(String hostGuid) { return getAllHosts().Find(h => h.UUID == hostGuid); }
        public List<HostServer> getLicensedHosts() { return getAllHosts().FindAll(h => h.IsLicensed); }
        public List<HostServer> getLicensedHostsForPool(String poolID) { return getLicensedHosts().FindAll(h => h.PoolID == poolID); }
        public List<HostServer> getUnlicensedHosts() { return getAllHosts().FindAll(h => !h.IsLicensed); }
        public List<HostServer> getAllHosts() { return all<HostServer>(Interop.getAllHosts(), loadHost); }
        #endregion

        #region VMs
        private static int loadVm(int baton, out JobVmDetail vm) { return loadVm(baton, Interop.STR_LEN, out vm); }

        /// <summary>Timestamps are epoch seconds, as setVm stores them.</summary>
        private static int loadVm(int baton, int len, out JobVmDetail vm)
        {
            long id = 0, hostId = 0, timestamp = 0;
            ulong size = 0;
            int version = 0, onsite = 0, offsite = 0, committed = 0, fileStatus = 0, dirty = 0, format = 0, action = 0, auth = 0, virt = 0;
            StringBuilder name = sb(len), uuid = sb(len), meta = sb(len), pool = sb(len), ip = sb(len);
            int rc = Interop.loadVm(baton, len, ref id, ref hostId, name, uuid, meta, ref version, ref onsite, ref offsite,
                ref committed, ref fileStatus, ref dirty, ref timestamp, ref size, ref format, ref action, pool, ref auth, ip, ref virt);
            vm = new JobVmDetail(name.ToString(), uuid.ToString(), meta.ToString(), id, hostId, version, onsite, offsite, true,
                fileStatus, size, timestamp, (VaultStatus)committed, (VmAction)action, pool.ToString(), auth, ip.ToString())
            {
                Format = format, VirtType = (VirtType)virt
            };
            return rc;
        }

        private static void saveVm(JobVmDetail vm, bool quick)
        {
            vm.VmId = check(Interop.saveVm(vm.VmId, vm.HostId, vm.Name, vm.Uuid, vm.MetaInfo, vm.Version, vm.Format,
                vm.MaxOnsiteVersions, vm.MaxOffsiteVersions, (int)vm.Action, vm.PoolID, vm.Timestamp, (int)vm.VirtType, quick));
        }

        public JobVmDetail getVm(String vmname, long hostID)
        {
            return getAllBackupVms(false).Find(v => v.Name == vmname && v.HostId == hostID);
        }

        public JobVmDetail getVm(String guid) { return getAllBackupVms(false).Find(v => v.Uuid == guid); }

        public List<String> getAllVMGuids()
        {
            return strings((String[] guids, ref int max) => Interop.getAllVmGuids(guids, ref max, Interop.STR_LEN));
        }

        /// <summary>maxStrLen is the room for each text field, the meta info above all.</summary>
        public JobVmDetail getVm(long vmId, int maxStrLen)
        {
            return first(Interop.getOneVm(vmId), (int b, out JobVmDetail vm) => loadVm(b, maxStrLen, out vm));
        }

        public void setVmRetention(long viId, int maxVersionsOnsite, int maxVersionsOffsite)
        {
            check(Interop.updateVmRetention(viId, maxVersionsOnsite, maxVersionsOffsite));
        }

        /// <summary>Writes the VM and its version; a new VM gets its id.</summary>
        public void setVm(JobVmDetail vm) { saveVm(vm, false); }
        /// <summary>Writes the VM alone, not its version.</summary>
        public void quickSetVM(JobVmDetail vm) { saveVm(vm, true); }

        public void setVmVersionAction(long vmId, int vmVersion, VmAction action)
        {
            check(Interop.updateVmVersionAction(vmId, vmVersion, (int)action));
        }

        /// <summary>Every VM with its newest version; filterResults leaves out those without a version.</summary>
        public List<JobVmDetail> getAllBackupVms(bool filterResults)
        {
            return getAllBackupVms(v => filterResults && v.Version == 0);
        }

        public List<JobVmDetail> getAllBackupVms(Predicate<JobVmDetail> ignoreCriteria)
        {
            List<JobVmDetail> vms = all<JobVmDetail>(Interop.getAllVms(), loadVm);
            vms.RemoveAll(ignoreCriteria);
            return vms;
        }

        /// <summary>The VM's versions, newest first.</summary>
        public List<JobVmDetail> getAllVmVersions(String guid) { return all<JobVmDetail>(Interop.getAllVmVersions(guid), loadVm); }
        public bool doesVMHaveCorruption(String guid) { return check(Interop.vmCorruptionCount(guid)) > 0; }
        public int getVMCounts(bool prot, bool temp) { return check(Interop.getVMCounts(prot, temp)); }
        public void setVmAuthProfile(long vmid, int apID) { check(Interop.updateVmAuthProfile(vmid, apID)); }
        public void setVmAccessIP(long vmid, String ip) { check(Interop.updateVmAccessIP(vmid, ip)); }
        #endregion

        #region locking, statistics, volumes
        /// <summary>One object for every NativeImpl: the native DAO has one connection.</summary>
        public Object getLock() { return s_lock; }
        public void beginTX() { Interop.beginTX(); }
        public void commitTX() { Interop.commitTX(); }
        /// <summary>Forgets every VM version the data store held.</summary>
        public void resetADSData() { check(Interop.wipeoutADS()); }

        /// <summary>The statistic's value, or null when the data store has not written it.</summary>
        public String getStatistic(String stat)
        {
            StringBuilder value = sb();
            int rc = Interop.getStatistic(stat, value, Interop.STR_LEN);
            if (rc == Interop.N_UIDAO_OBJECT_NOT_FOUND)
                return null;
            check(rc);
            return value.ToString();
        }

        public List<String> getVolumeGuids()
        {
            return strings((String[] guids, ref int max) => Interop.getVolumeGuids(guids, ref max));
        }
        #endregion

        #region schedules
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1);

        /// <summary>
        /// A schedule's timestamp is its first run as epoch seconds of the wall-clock time: its date
        /// (Year, Month, MonthDay) when it has a year, else MonthDay days, plus FirstOccuranceMin.
        /// </summary>
        private static long scheduleTime(Schedule s)
        {
            DateTime day = s.Year > 0 ? new DateTime((int)s.Year, (int)s.Month, (int)s.MonthDay) : EPOCH.AddDays(s.MonthDay);
            return (long)(day - EPOCH).TotalSeconds + s.FirstOccuranceMin * 60L;
        }

        private static int loadSchedule(int baton, out Schedule s)
        {
            long id = 0, timestamp = 0;
            int jobType = 0, type = 0, interval = 0, occurances = 0, virt = 0, targets = MAX_ITEMS, runBase = 0;
            int extCount = MAX_ITEMS, active = 0;
            int[] days = new int[7], vmIds = new int[MAX_ITEMS], types = new int[MAX_ITEMS], versions = new int[MAX_ITEMS];
            int[] extensions = new int[MAX_ITEMS];
            String[] names = blank(MAX_ITEMS), guids = blank(MAX_ITEMS);
            StringBuilder name = sb(), options = sb(), restore = sb(), path = sb();
            int rc = Interop.loadSchedule(baton, Interop.STR_LEN, ref id, name, ref jobType, ref timestamp, ref type, ref interval,
                ref occurances, ref virt, days, options, restore, path, names, guids, vmIds, types, versions, ref targets,
                ref runBase, extensions, ref extCount, ref active);
            DateTime first = EPOCH.AddSeconds(timestamp);
            s = new Schedule
            {
                ScheduleId = id.ToString(), Name = name.ToString(), JobType = (JobType)jobType, Type = (ScheduleType)type,
                Period = interval, Occurances = occurances, VirtType = virt, JobOptions = options.ToString(),
                RestoreOptions = restore.ToString(), TargetPath = path.ToString(), RunBase = runBase, ActiveState = active,
                Extensions = extensions.Take(extCount).ToList(), FirstOccuranceMin = first.Hour * 60 + first.Minute,
                MonthDay = first.Year > 1970 ? (uint)first.Day : (uint)(timestamp / 86400)
            };
            if (first.Year > 1970)
            {
                s.Year = (uint)first.Year;
                s.Month = (uint)first.Month;
            }
            if (s.Type == ScheduleType.daily)
                s.Days = days.Select(d => d != 0).ToArray();
            for (int i = 0; i < targets; i++)
                s.Vms.Add(new JobVmDetail { Name = names[i], Uuid = guids[i], VmId = vmIds[i], VirtType = (VirtType)types[i], Version = versions[i] });
            return rc;
        }

        /// <summary>Writes the schedule with its VMs; a new schedule gets its id.</summary>
        public void setSchedule(Schedule sched)
        {
            long id = long.Parse(sched.ScheduleId);
            List<JobVmDetail> vms = sched.Vms;
            check(Interop.saveSchedule(ref id, sched.Name, (int)sched.JobType, scheduleTime(sched), (int)sched.Type, sched.Period,
                sched.Occurances, sched.Days.Select(d => d ? 1 : 0).ToArray(), sched.JobOptions, sched.RestoreOptions,
                sched.TargetPath, vms.Select(v => v.Name).ToArray(), vms.Select(v => v.Uuid).ToArray(),
                vms.Select(v => v.Version).ToArray(), sched.VirtType, vms.Count, sched.RunBase, sched.Extensions.ToArray(),
                sched.Extensions.Count, sched.ActiveState));
            sched.ScheduleId = id.ToString();
        }

        public void deleteSchedule(Schedule sched) { check(Interop.destroySchedule(int.Parse(sched.ScheduleId))); }
        public Schedule getSchedule(int id) { return first<Schedule>(Interop.getOneSchedule(id), loadSchedule); }

        /// <summary>restoresOrScheds true takes the restore entries, false the other schedules.</summary>
        private static List<Schedule> ofKind(List<Schedule> list, bool restores)
        {
            return list.FindAll(s => (s.Type == ScheduleType.restore) == restores);
        }

        public List<Schedule> getSchedulesByVm(String vmName, bool restoresOrScheds)
        {
            return ofKind(all<Schedule>(Interop.getSchedulesByVm(vmName), loadSchedule), restoresOrScheds);
        }

        public List<Schedule> getSchedulesByName(String vmName) { return all<Schedule>(Interop.getSchedulesByName(vmName), loadSchedule); }
        public List<Schedule> getSchedules(bool restoresOrScheds) { return ofKind(all<Schedule>(Interop.getSchedules(), loadSchedule), restoresOrScheds); }
        #endregion

        #region jobs
        private static int loadJob(int baton, out Job j)
        {
            long id = 0, sched = 0, begin = 0, end = 0, original = 0, onDisk = 0, sent = 0;
            int jobType = 0, restoreType = 0, status = 0, stage = 0, vms = MAX_ITEMS, virt = 0, targets = MAX_ITEMS, active = 0;
            int[] versions = new int[MAX_ITEMS], success = new int[MAX_ITEMS], vmIds = new int[MAX_ITEMS], hostIds = new int[MAX_ITEMS];
            ulong[] sizes = new ulong[MAX_ITEMS];
            String[] uuids = blank(MAX_ITEMS), names = blank(MAX_ITEMS);
            StringBuilder name = sb(), path = sb(), options = sb(), restore = sb();
            int rc = Interop.loadJob(baton, Interop.STR_LEN, ref id, name, ref sched, ref jobType, ref begin, ref end, ref original,
                ref onDisk, ref sent, ref restoreType, ref status, ref stage, versions, success, sizes, vmIds, uuids, hostIds,
                ref vms, names, ref virt, path, ref targets, options, restore, ref active);
            j = new Job
            {
                JobId = id.ToString(), Name = name.ToString(), ScheduleId = sched.ToString(), JobType = (JobType)jobType,
                BeginTime = begin, EndTime = end, OriginalSize = original, ImageSize = onDisk, WireSize = sent, Status = status,
                Stage = stage, TargetPath = path.ToString(), JobOptions = options.ToString(), RestoreOptions = restore.ToString(),
                ActiveState = active
            };
            for (int i = 0; i < vms; i++)
                j.VmDetails[uuids[i]] = new JobVmDetail { Name = i < targets ? names[i] : "", Uuid = uuids[i], VmId = vmIds[i],
                    HostId = hostIds[i], Version = versions[i], IsSuccess = success[i] != 0, DiskSize = sizes[i], VirtType = (VirtType)virt };
            return rc;
        }

        private static List<Job> last(List<Job> jobs, int count) { return jobs.Skip(Math.Max(0, jobs.Count - count)).ToList(); }

        public List<Job> tailJobs(int maxJobs) { return last(all<Job>(Interop.getAllJobs(false), loadJob), maxJobs); }

        /// <summary>A page of jobs, newest first; a type below 0 takes every job type.</summary>
        public List<Job> tailJobsChunk(int offset, int type, int chunkSize)
        {
            return all<Job>(Interop.getSomeJobs(offset, type, chunkSize), loadJob);
        }

        /// <summary>The jobs begun in the last fromTime days.</summary>
        public List<Job> tailJobsByDay(int fromTime) { return all<Job>(Interop.getAllJobsByDay(false, fromTime), loadJob); }
        public List<Job> jobsBySchedule(int schedID, int days) { return all<Job>(Interop.getAllJobsBySchedule(schedID, days), loadJob); }
        public Job getJob(String rezId) { return first<Job>(Interop.getOneJob(long.Parse(rezId)), loadJob); }

        /// <summary>Writes the job's target path and options; a new job (id -1) gets its id.</summary>
        public void setJob(Job j)
        {
            long id = long.Parse(j.JobId);
            check(Interop.saveJob(ref id, j.TargetPath, j.JobOptions));
            j.JobId = id.ToString();
        }

        /// <summary>The VM's last maxJobs jobs, only completed ones with showOnlySucceeded.</summary>
        public List<Job> jobsByVm(String rezId, int maxJobs, bool showOnlySucceeded)
        {
            List<Job> jobs = all<Job>(Interop.getJobsByVm(rezId), loadJob);
            return last(jobs.FindAll(j => !showOnlySucceeded || j.Status == (int)JobStatus.complete), maxJobs);
        }

        /// <summary>The job's log; timestamps as UTC FILETIME counts, as JobEntry keeps them.</summary>
        public List<JobEntry> jobEntriesByJob(Job job)
        {
            long jobId = long.Parse(job.JobId);
            return all(Interop.getJobEntriesByJobId(jobId), (int b, out JobEntry e) =>
            {
                long id = 0, timestamp = 0, messageId = 0;
                int status = 0;
                StringBuilder paramz = sb();
                int rc = Interop.loadJobEntry(b, Interop.STR_LEN, ref id, ref status, ref timestamp, ref messageId, paramz);
                e = new JobEntry
                {
                    EntryId = id, JobId = jobId, Status = (JobEntryStatus)status, MessageId = messageId, Description = paramz.ToString(),
                    Timestamp = MiscUtil.fromEpoch(timestamp).ToFileTimeUtc()
                };
                return rc;
            });
        }

        /// <summary>Marks the job deleted.</summary>
        public void deleteJobEntry(long jobid) { check(Interop.destroyJobEntry(jobid)); }
        public void deleteJobLogEntry(long entryid) { check(Interop.destroyJobLogEntry(entryid)); }

        /// <summary>Nothing to do: NativeImpl keeps no copy of a job; getJob reads it anew.</summary>
        public void reloadJob(String jobId) { }
        #endregion

        #region appliances (ABD), their networks and images
        private static int loadAppliance(int baton, out ABD a)
        {
            long id = 0;
            bool motion = false;
            int owner = 0;
            StringBuilder name = sb(), uuid = sb(), pool = sb(), net = sb(), version = sb(), ip = sb(), mask = sb(), gw = sb(),
                dns = sb(), sr = sb(), parent = sb(), publicIP = sb(), mac = sb();
            int rc = Interop.loadAppliance(baton, Interop.STR_LEN, ref id, name, uuid, pool, net, version, ip, mask, gw, dns, sr,
                parent, ref motion, ref owner, publicIP, mac);
            a = new ABD
            {
                Id = (int)id, Name = name.ToString(), Uuid = uuid.ToString(), PoolID = pool.ToString(), NetID = net.ToString(),
                Version = version.ToString(), PrivateIP = ip.ToString(), Netmask = mask.ToString(), Gateway = gw.ToString(),
                Dns = dns.ToString(), SRuuid = sr.ToString(), ParentUUID = parent.ToString(), Motion = motion, vmOwner = owner,
                PublicIP = publicIP.ToString(), MAC = mac.ToString()
            };
            return rc;
        }

        public List<ABD> getAllAppliances() { return all<ABD>(Interop.getAppliances(), loadAppliance); }
        public ABD getApplianceByPool(String poolUUID) { return getAllAppliances().Find(a => a.PoolID == poolUUID); }
        public ABD getApplianceByID(long ID) { return first<ABD>(Interop.getOneAppliance(ID), loadAppliance); }

        public void setAppliance(ABD app)
        {
            long id = app.Id;
            check(Interop.saveAppliance(ref id, app.Name, app.Uuid, app.PoolID, app.NetID, app.Version, app.PrivateIP, app.Netmask,
                app.Gateway, app.Dns, app.SRuuid, app.ParentUUID, app.Motion, app.vmOwner, app.PublicIP, app.MAC));
            app.Id = (int)id;
        }

        public void deleteABD(ABD app) { check(Interop.delAppliance(app.Id)); }

        private static int loadAbdNet(int baton, out ABDNet n)
        {
            long id = 0;
            int checkedOut = 0;
            StringBuilder pool = sb(), ip = sb(), mask = sb(), gw = sb(), dns = sb(), pub = sb(), net = sb(), mac = sb();
            int rc = Interop.loadAbdNet(baton, Interop.STR_LEN, ref id, pool, ip, mask, gw, dns, pub, net, mac, ref checkedOut);
            n = new ABDNet
            {
                id = (int)id, poolID = pool.ToString(), IP = ip.ToString(), netmask = mask.ToString(), gateway = gw.ToString(),
                dns = dns.ToString(), publicIP = pub.ToString(), netID = net.ToString(), MAC = mac.ToString(), checkedOut = checkedOut != 0
            };
            return rc;
        }

        public List<ABDNet> getAllAbdNets() { return all<ABDNet>(Interop.getAbdNets(), loadAbdNet); }
        public List<ABDNet> getAbdNetsByPool(String poolUUID) { return getAllAbdNets().FindAll(n => n.poolID == poolUUID); }

        public void setAbdNet(ABDNet app)
        {
            long id = app.id;
            check(Interop.saveAbdNet(ref id, app.poolID, app.IP, app.netmask, app.gateway, app.dns, app.publicIP, app.netID, app.MAC,
                app.checkedOut));
            app.id = (int)id;
        }

        public void deleteABDNet(ABDNet app) { check(Interop.delAbdNet(app.id)); }

        private static int loadAbdImage(int baton, out ABDImage image)
        {
            long id = 0;
            StringBuilder pool = sb(), uuid = sb(), sr = sb(), version = sb();
            int rc = Interop.loadAbdImage(baton, Interop.STR_LEN, ref id, pool, uuid, sr, version);
            image = new ABDImage { id = (int)id, poolID = pool.ToString(), UUID = uuid.ToString(), SRID = sr.ToString(), version = version.ToString() };
            return rc;
        }

        public List<ABDImage> getAllAbdImages() { return all<ABDImage>(Interop.getAbdImages(), loadAbdImage); }

        /// <summary>The pool's image, or a new unsaved one (id -1) for a pool without one, for the caller to fill in and save.</summary>
        public ABDImage getAbdImageByPool(String poolUUID)
        {
            return getAllAbdImages().Find(i => i.poolID == poolUUID) ?? new ABDImage();
        }

        public void setAbdImage(ABDImage app)
        {
            long id = app.id;
            check(Interop.saveAbdImage(ref id, app.poolID, app.UUID, app.SRID, app.version));
            app.id = (int)id;
        }

        /// <summary>An image already gone is no error: the deployment manager deletes before it re-imports, and again after a failed import.</summary>
        public void deleteABDImage(ABDImage app, bool alsoNets)
        {
            int rc = Interop.delAbdImage(app.id, alsoNets);
            if (rc != Interop.N_UIDAO_OBJECT_NOT_FOUND)
                check(rc);
        }

        /// <summary>Checks out ABD network ID of the pool: N_UIDAO_OK, or N_UIDAO_OBJECT_NOT_FOUND when it is not free.</summary>
        public int checkoutABD(String poolid, long ID) { return Interop.checkoutABD(poolid, ID); }
        #endregion

        #region auth profiles
        private static int loadAuth(int baton, out AuthProfile ap)
        {
            long id = 0;
            int isDefault = 0;
            StringBuilder name = sb(), user = sb(), pass = sb(), context = sb();
            int rc = Interop.loadAuth(baton, Interop.STR_LEN, ref id, name, user, pass, context, ref isDefault);
            ap = new AuthProfile
            {
                ID = (int)id, ProfileName = name.ToString(), Username = user.ToString(), Password = pass.ToString(),
                Context = context.ToString(), isDefault = isDefault != 0
            };
            return rc;
        }

        public List<AuthProfile> getAllAuths() { return all<AuthProfile>(Interop.getAllAuths(), loadAuth); }

        public void setAuth(AuthProfile ap)
        {
            long id = ap.ID;
            check(Interop.saveAuth(ref id, ap.ProfileName, ap.Username, ap.Password, ap.Context, ap.isDefault ? 1 : 0));
            ap.ID = (int)id;
        }

        public void deleteAuth(AuthProfile ap) { check(Interop.delAuth(ap.ID)); }
        #endregion
    }
}
