/*
 * Runs NativeImpl's database operations against a fresh product database: hosts with licence and
 * pool filters, schedules split into restores and others, jobs and VM versions, and ABD images
 * with their nets. One test also runs DBManager code in the product process through db.Run to
 * check that both layers see each other's rows.
 */
using System.Collections.Generic;
using System.Linq;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class NativeImplTests
    {
        private static HostServer host(string name, string uuid, string pool, bool licensed)
        {
            // All four hosts share id 0, user, password and port 443; only name, UUID, pool and
            // licence differ between them.
            return new HostServer(0, name, "root", "pw", VirtType.xen, false) { UUID = uuid, PoolID = pool, IsLicensed = licensed, Port = 443 };
        }

        private static IEnumerable<string> names(List<HostServer> hosts) { return hosts.Select(h => h.Name); }

        [Fact]
        public void HostsAreSavedAndListedAllLicensedOnlyAndByGuid()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                HostServer a = host("a", "guid-a", "pool-1", true), b = host("b", "guid-b", "pool-1", false),
                    c = host("c", "guid-c", "pool-2", true), gone = host("gone", "guid-x", "pool-1", true);
                // setHost takes its argument by ref, so each host goes through a local variable.
                foreach (HostServer h in new[] { a, b, c, gone })
                {
                    HostServer saved = h;
                    native.setHost(ref saved);
                }
                // gone is licensed and in pool-1, so its deletion is checked by the full, licensed
                // and pool lists and by the GUID lookup.
                native.deleteHost(gone);

                Assert.Equal(new[] { "a", "b", "c" }, names(native.getAllHosts()));
                Assert.Equal(new[] { "a", "c" }, names(native.getLicensedHosts()));
                // pool-1 held a (licensed), b (unlicensed) and gone (deleted), which leaves only
                // a.
                Assert.Equal(new[] { "a" }, names(native.getLicensedHostsForPool("pool-1")));
                Assert.Equal(new[] { "b" }, names(native.getUnlicensedHosts()));
                HostServer byGuid = native.getHostByGuid("guid-c");
                Assert.Equal(new object[] { c.Id, 443, VirtType.xen, "pool-2" }, new object[] { byGuid.Id, byGuid.Port, byGuid.Type, byGuid.PoolID });
                Assert.Null(native.getHostByGuid("guid-x"));
                // getHost takes the numeric id as a string.
                Assert.Equal("guid-a", native.getHost(a.Id.ToString()).UUID);

                // Saving b again with the licence flag updates it in place: it joins the licensed
                // list and the host count stays at three.
                b.IsLicensed = true;
                native.setHost(ref b);
                Assert.Equal(new[] { "a", "b", "c" }, names(native.getLicensedHosts()));
            }
        }

        [Fact]
        public void SchedulesRoundTripAndSplitIntoRestoresAndOthers()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                var vm = new JobVmDetail { Name = "web", Uuid = "vm-1", Version = 1, Format = 1 };
                // The VM is saved first; the schedule's VM read back at the VM check carries this
                // saved VmId.
                native.setVm(vm);
                var daily = new Schedule { Name = "nightly", Type = ScheduleType.daily, FirstOccuranceMin = 90, Period = 60,
                    Occurances = 3, JobOptions = "opts", Extensions = new List<int> { 4, 5 } };
                // Seven day flags, stored and returned exactly as given.
                daily.Days = new[] { false, true, false, true, false, true, false };
                daily.Vms.Add(new JobVmDetail { Name = "web", Uuid = "vm-1" });
                // A one-off run on 2030-02-28 at minute 600, which is 600 / 60 = 10 hours, so the
                // next run is 10:00 that day.
                var once = new Schedule { Name = "once", Type = ScheduleType.solo, Year = 2030, Month = 2, MonthDay = 28,
                    FirstOccuranceMin = 600, IsActive = false };
                var restore = new Schedule { Name = "restore web", Type = ScheduleType.restore, RestoreOptions = "ro" };
                foreach (Schedule s in new[] { daily, once, restore })
                    native.setSchedule(s);

                // getSchedules(false) leaves out the restore schedule, and getSchedules(true)
                // returns only it.
                Assert.Equal(new[] { "nightly", "once" }, native.getSchedules(false).Select(s => s.Name));
                Assert.Equal(new[] { "restore web" }, native.getSchedules(true).Select(s => s.Name));
                // setSchedule filled in ScheduleId as a numeric string, which getSchedule takes as
                // an int.
                Schedule back = native.getSchedule(int.Parse(daily.ScheduleId));
                Assert.Equal(daily.Days, back.Days);
                // The extension values 4 and 5 come back after the first-run minute, period and
                // occurrence count.
                Assert.Equal(new[] { 90, 60, 3, 4, 5 }, new[] { back.FirstOccuranceMin, back.Period, back.Occurances }.Concat(back.Extensions));
                Assert.Equal(new object[] { "opts", "web", vm.VmId }, new object[] { back.JobOptions, back.Vms.Single().Name, back.Vms.Single().VmId });
                Schedule onceBack = native.getSchedulesByName("once").Single();
                Assert.Equal(new System.DateTime(2030, 2, 28, 10, 0, 0), onceBack.getNextRunTime());
                Assert.False(onceBack.IsActive);
                // Only nightly has web among its VMs; once has none.
                Assert.Equal("nightly", native.getSchedulesByVm("web", false).Single().Name);

                // After nightly is deleted, once is the only non-restore schedule left.
                native.deleteSchedule(daily);
                Assert.Equal(new[] { "once" }, native.getSchedules(false).Select(s => s.Name));
            }
        }

        [Fact]
        public void JobsAndVmsWrittenAsTheVisorsDoAreReadAndDeletedByDBManagerToo()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                var job = new Job { TargetPath = "/ads", JobOptions = "a" };
                // Saving the same job twice updates its row, so one job with options b is listed.
                native.setJob(job);
                job.JobOptions = "b";
                native.setJob(job);
                Assert.Equal(new[] { job.JobId + "|/ads|b" }, native.tailJobs(10).Select(j => j.JobId + "|" + j.TargetPath + "|" + j.JobOptions));
                // The job id is kept as a string and is parsed to long for deletion.
                native.deleteJobEntry(long.Parse(job.JobId));
                Assert.Empty(native.tailJobs(10));

                var vm = new JobVmDetail { Name = "web", Uuid = "vm-1", HostId = 3, Version = 1, Format = 1, Timestamp = 1000 };
                // A second save with a new version and time adds a version instead of replacing
                // the first; versions list newest first.
                native.setVm(vm);
                vm.Version = 2;
                vm.Timestamp = 2000;
                native.setVm(vm);
                // The access address is set by the VM's numeric id and read back by its UUID.
                native.setVmAccessIP(vm.VmId, "127.0.0.1");
                Assert.Equal(new[] { 2, 1 }, native.getAllVmVersions("vm-1").Select(v => v.Version));
                Assert.Equal("127.0.0.1", native.getVm("vm-1").AccessIP);

                // Each version keeps its own time; a corruption check leaves the DB free for the native DAO's writes.
                Assert.Equal("2@2000,1@1000|127.0.0.1", db.Run("System.Console.Write(string.Join(\",\", m.getAllVmVersions(\"vm-1\")"
                    + ".Select(v => v.Version + \"@\" + NimbusCommon.MiscUtil.toEpoch(System.DateTime.FromFileTimeUtc(v.Timestamp))))"
                    + " + \"|\" + m.getVM(\"vm-1\").AccessIP); m.doesVMHaveCorruption(\"vm-1\");"
                    + " new NimbusCommon.NativeImpl(@\"" + db.BasePath + "\").setVmAccessIP(" + vm.VmId + ", \"localhost\");"
                    + " m.deleteSingleVMVersion(" + vm.VmId + ", 1, 2);"));
                // The DBManager call in the script removed version 1, leaving only version 2 for
                // NativeImpl.
                Assert.Equal(new[] { 2 }, native.getAllVmVersions("vm-1").Select(v => v.Version));
                // localhost, written by a NativeImpl inside the script after the corruption check,
                // replaced 127.0.0.1.
                Assert.Equal("localhost", native.getVm("vm-1").AccessIP);
            }
        }

        [Fact]
        public void AnAbdImageIsFoundByPoolDeletedWithItsNetsAndDeletingItAgainIsNoError()
        {
            using (var db = new ProductDb())
            {
                var native = new NativeImpl(db.BasePath);
                // With no image for the pool, an object with id -1 comes back instead of null, and
                // it is filled in and saved as the new image.
                ABDImage image = native.getAbdImageByPool("pool-1");
                Assert.Equal(-1, image.id);
                image.poolID = "pool-1";
                image.SRID = "sr-1";
                native.setAbdImage(image);
                var kept = new ABDNet { poolID = "pool-2", IP = "127.0.0.3" };
                // The pool-1 net goes with the image when it is deleted with true; the pool-2 net
                // is kept.
                native.setAbdNet(new ABDNet { poolID = "pool-1", IP = "127.0.0.2" });
                native.setAbdNet(kept);

                ABDImage found = native.getAbdImageByPool("pool-1");
                Assert.Equal(new object[] { image.id, "sr-1" }, new object[] { found.id, found.SRID });
                native.deleteABDImage(found, true);
                // Deleting the same image a second time raises nothing.
                native.deleteABDImage(found, true);
                Assert.Empty(native.getAllAbdImages());
                Assert.Equal(new[] { "pool-2" }, native.getAllAbdNets().Select(n => n.poolID));

                // The first checkout of the kept net succeeds, and a second one for the same id
                // returns N_UIDAO_OBJECT_NOT_FOUND.
                Assert.Equal(Interop.N_UIDAO_OK, native.checkoutABD("pool-2", kept.id));
                Assert.Equal(Interop.N_UIDAO_OBJECT_NOT_FOUND, native.checkoutABD("pool-2", kept.id));
            }
        }
    }
}
