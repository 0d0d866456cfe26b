/*
 * Runs ABD operations against an appliance from the shared ABDAppliance fixture, whose appliance
 * paths map to local files through File and whose data store maps through Store. The tests
 * connect, munge a device into the store, restore it to another device and its files to the samba
 * share, replicate between devices and appliances, benchmark, and run the quick diagnostic.
 * Results are checked by comparing bytes, job logs and job entries. Each test builds its own
 * devices and options, and job IDs differ between tests so their logs and store folders stay
 * apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// IClassFixture hands every test in the class the same appliance instance, so each test
    /// creates the devices it reads itself.
    /// </summary>
    public class ABDTests : IClassFixture<ABDAppliance>
    {
        private readonly ABDAppliance m_abd;

        public ABDTests(ABDAppliance appliance) { m_abd = appliance; }

        /// <summary>
        /// Reads a file by its path on the appliance, through the local file that path maps to.
        /// </summary>
        private byte[] read(string appliancePath) { return File.ReadAllBytes(m_abd.File(appliancePath)); }

        [Fact]
        public void ConnectsOnlyToTheApplianceItNames()
        {
            // Creates the device at that appliance path, holding the named files.
            m_abd.Device("/share/devices/xvdb", "a.txt");
            using (ABD abd = m_abd.Connect())
            {
                // Only the device created above is attached.
                Assert.Equal(new[] { "xvdb" }, abd.listAttachedDevices());
                Assert.Equal(new FileInfo(m_abd.File("/share/devices/xvdb")).Length, abd.getDeviceSize("xvdb"));
            }
            // Same address but a fresh random UUID: connect checks which appliance answers and
            // refuses this one.
            var other = new ABD { Uuid = Guid.NewGuid().ToString(), PrivateIP = "127.0.0.1" };
            Exception e = Assert.Throws<Exception>(() => other.connect("root", ABDAppliance.Password));
            Assert.Equal("Connected to the wrong ABD on 127.0.0.1!", e.Message);
        }

        [Fact]
        public void MungesADiskScansARestoreTargetRestoresTheDiskAndItsFiles()
        {
            m_abd.Device("/share/devices/xvdb", "report.doc", "notes.txt");
            mungeOptions opt = m_abd.Options(4701, "/share/devices/xvdb");
            bool failed = false;
            using (ABD abd = m_abd.Connect())
            {
                // Session count before the jobs, for the check after the restore.
                int open = m_abd.Sessions();
                // failed is passed by reference; the munge sets it when it fails.
                abd.mungeDisk(opt, ref failed);
                Assert.False(failed);
                Assert.True(m_abd.Logged(4701, "Job 4701 Progress: 100%"));
                // The block list lands under jobs/<job ID>/3, the same layout the later program's
                // job 4706 gets with vmID 3.
                Assert.True(File.Exists(m_abd.Store("jobs/4701/3/0.rl")));

                // A blank 9000-byte device to restore into.
                File.WriteAllBytes(m_abd.File("/share/devices/xvdc"), new byte[9000]);
                abd.scanForMerge("/share/devices/xvdc", opt);
                Assert.Equal(3, File.ReadAllLines(m_abd.Store("jobs/4701/3/0.HCA")).Length);
                abd.mergeDisk("/share/devices/xvdc", opt, "Restore ", ref failed);
                // The restore is given the source device's length as the disk size.
                abd.fileRestore(opt, new FileInfo(m_abd.File("/share/devices/xvdb")).Length);
                Assert.Equal(open, m_abd.Sessions()); // each job closed the connection it opened
            }
            Assert.False(failed);
            // The restored device matches the munged one byte for byte.
            Assert.Equal(read("/share/devices/xvdb"), read("/share/devices/xvdc"));
            Assert.True(m_abd.Logged(4701, "Restore Progress: 100%"));
            // fileRestore publishes the disk's files under this samba folder.
            string drive = m_abd.File("/share/samba/alike/drive0_partition1/");
            Assert.Equal(new[] { "notes.txt", "report.doc" }, Directory.GetFiles(drive).Select(Path.GetFileName).OrderBy(n => n));

            // A later job, in a program of its own, munges into its own data store, and that program ends (one still running 40 s on exits 3).
            string weekly = Path.Combine(m_abd.Dir, "net", "127.0.0.1", "ads", "weekly");
            Directory.CreateDirectory(weekly);
            // Db.Run runs the code in a separate program and returns what it writes, here the
            // failed flag, so "False" means the munge worked.
            Assert.Equal("False", m_abd.Db.Run(@"new NimbusCommon.NativeImpl(@""" + m_abd.Db.BasePath + @""");
                var abd = new NimbusCommon.ABD { Uuid = """ + m_abd.VmUuid + @""", PrivateIP = ""127.0.0.1"" };
                abd.connect(""root"", """ + ABDAppliance.Password + @""");
                var opt = new NimbusCommon.mungeOptions { dsUNCPath = @""\\127.0.0.1\ads\weekly"", dsUser = ""alike"", dsPass = ""secret"",
                    jobID = 4706, vmID = 3, fileName = ""/share/devices/xvdb"", blockSize = 4, numThreads = 2 };
                bool failed = false;
                abd.mungeDisk(opt, ref failed);
                abd.Dispose();
                System.Console.Write(failed);
                new System.Threading.Thread(() => { System.Threading.Thread.Sleep(40000); System.Environment.Exit(3); }) { IsBackground = true }.Start();"));
            // The new job's files are in the weekly store, not in the fixture's store.
            Assert.True(File.Exists(Path.Combine(weekly, "jobs/4706/3/0.rl")));
            Assert.False(Directory.Exists(m_abd.Store("jobs/4706")));
        }

        [Fact]
        public void EachJobRunsOnTheDataStoreMountedOnItsOwnAppliance()
        {
            m_abd.Device("/share/devices/xvdb", "a.txt");
            // failed is shared by every munge in this test and checked once at the end; lost
            // collects the failures that are expected.
            bool failed = false, lost = false;
            using (ABD abd = m_abd.Connect())
            using (var second = new ABDAppliance())
            using (ABD other = second.Connect())
            {
                // The second appliance gets its own device with different content.
                second.Device("/share/devices/xvdb", "b.txt");
                m_abd.Use();
                abd.mungeDisk(m_abd.Options(4708, "/share/devices/xvdb"), ref failed);
                second.Use();
                other.mungeDisk(second.Options(4709, "/share/devices/xvdb"), ref failed);
                // Job 4709 went to the second appliance's store.
                Assert.True(File.Exists(second.Store("jobs/4709/3/0.rl")));

                // A restore whose connection reaches another appliance fails, and its progress thread ends with it.
                abd.mergeDisk("/dev/xvde", m_abd.Options(4708, ""), "Restore ", ref lost);
                // The merge was given lost, so only lost records this failure.
                Assert.True(lost);
                // The progress line is in the second appliance's log, the one the connection
                // reached.
                Assert.True(second.Logged(4708, "Restore Progress: 100%"));

                // A job after the data store was put away mounts it again.
                m_abd.Use();
                abd.putAwayWet();
                abd.mungeDisk(m_abd.Options(4710, "/share/devices/xvdb"), ref failed);
            }
            Assert.False(failed);
            Assert.True(File.Exists(m_abd.Store("jobs/4710/3/0.rl")));
        }

        [Fact]
        public void AMungeFailsWhenTheDataStoreCannotBeMounted()
        {
            mungeOptions opt = m_abd.Options(4702, "/share/devices/xvdb");
            // A share with no folder behind it, so mounting fails.
            opt.dsUNCPath = @"\\127.0.0.1\gone";
            bool failed = false;
            using (ABD abd = m_abd.Connect())
            {
                abd.mungeDisk(opt, ref failed);
            }
            Assert.True(failed);
            // Exactly one job entry is recorded for the job; Single throws on none or several.
            JobEntry entry = m_abd.Native.jobEntriesByJob(new Job { JobId = "4702" }).Single();
            // The description carries the mount command's own error text after the product's
            // message.
            Assert.Equal(new object[] { 190500001L, "ABD Failed to mount DataStore. mount error(2): No such file or directory" },
                new object[] { entry.MessageId, entry.Description });
        }

        [Fact]
        public void CachesTheTargetsBlockListsAndReplicatesADiskWithinAndBetweenAppliances()
        {
            m_abd.Device("/share/devices/xvdb", "a.txt", "b.txt");
            // Two blank targets as long as the source device, one for each copy.
            foreach (string target in new[] { "/dev/xvdc", "/dev/xvdd" })
                File.WriteAllBytes(m_abd.File(target), new byte[read("/share/devices/xvdb").Length]);
            mungeOptions opt = m_abd.Options(4704, "/share/devices/xvdb");
            bool failed = false;
            using (ABD abd = m_abd.Connect())
            using (ABD other = m_abd.Connect())
            {
                // The block lists are built before any copy: into repCache/3/0.hcl for xvdc, and
                // into the given stream for xvdd.
                abd.prepareSyncCache("/dev/xvdc", "", opt, false, true);
                using (FileStream cache = File.Create(m_abd.Store("xvdd.hcl")))
                    abd.prepareSyncCacheQHB("/dev/xvdd", opt, cache);
                abd.replicateDeviceIntraABD("/dev/xvdc", opt, ref failed);
                // An empty string back means the copy between the two connections worked.
                Assert.Equal("", abd.replicateDeviceInterABD("xvdd", opt, other, StandIn.FreePort().ToString(), false, ref failed));

                // A copy to an appliance that cannot be reached fails, and its progress thread ends with it.
                bool lost = false;
                // lost, not failed, takes this result, so the final check of failed still holds.
                abd.replicateDeviceInterABD("xvdd", m_abd.Options(4707, "/share/devices/xvdb"), new ABD { PrivateIP = "127.0.0.1" },
                    StandIn.FreePort().ToString(), false, ref lost);
                Assert.True(lost);
                Assert.True(m_abd.Logged(4707, "Job 4707 Progress: 100%"));

                // A copy whose source cannot be read fails, and neither end of the link is left running.
                string port = StandIn.FreePort().ToString();
                abd.replicateDeviceInterABD("xvdd", m_abd.Options(4711, "/share/devices/gone"), other, port, false, ref lost);
                Assert.False(File.Exists(m_abd.File("/run/nbd-client.nbd0.pid")));
                Assert.False(File.Exists(m_abd.File("/run/nbd-server." + port + ".pid")));
            }
            Assert.False(failed);
            Assert.True(m_abd.Logged(4704, "Job 4704 Progress: 100%"));
            Assert.Equal(read("/share/devices/xvdb"), read("/dev/xvdc"));
            Assert.Equal(read("/share/devices/xvdb"), read("/dev/xvdd"));
            string[] blank = File.ReadAllLines(m_abd.Store("repCache/3/0.hcl")); // the targets' block lists before
            Assert.Equal(blank, File.ReadAllLines(m_abd.Store("xvdd.hcl")));
            // One line per 4096-byte block, rounded up: a 4097-byte device would give (4097 +
            // 4095) / 4096 = 2 lines.
            Assert.Equal((read("/dev/xvdc").Length + 4095) / 4096, blank.Length);
        }

        [Fact]
        public void BenchmarksTheDeviceAndTheDataStore()
        {
            m_abd.Device("/share/devices/xvdb", "a.txt");
            // Console output is captured because performBenchmark writes its report there; the
            // finally block puts the old writer back even if the benchmark throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                bool keepRunning = true;
                using (ABD abd = m_abd.Connect())
                {
                    abd.performBenchmark(m_abd.Options(4705, "/share/devices/xvdb"), 1, "/share/devices/xvdb", false, ref keepRunning);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            // The second line of the report is not checked.
            string[] lines = output.ToString().Split('\n');
            Assert.Equal("ABD connection tested OK.  Deployed image version: munger 1.0 (appliance stand-in)", lines[0]);
            Assert.StartsWith("read /share/devices/xvdb: " + read("/share/devices/xvdb").Length + " bytes", lines[2]);
            // The data store write covers 1048576 bytes, that is 1 MiB.
            Assert.StartsWith("write data store: 1048576 bytes", lines[3]);
        }

        [Fact]
        public void RunsTheQuickDiagnosticOfAHostsApplianceAndRelaysItsOutput()
        {
            // Host and appliance share pool-1, so the diagnostic for this host finds abd1.
            var host = new HostServer(0, "xen1", "root", "pw", VirtType.xen, true) { PoolID = "pool-1" };
            m_abd.Native.setHost(ref host);
            // The appliance's UUID is the fixture's, so connect accepts it.
            m_abd.Native.setAppliance(new ABD { Name = "abd1", PoolID = "pool-1", PrivateIP = "127.0.0.1", Uuid = m_abd.VmUuid });
            // XenTool is created in the fixture's DB folder, so it reads the host and appliance
            // just saved.
            var diag = new ABDDiagnosticManager(ABDDeploymentManagerTests.XenTool(m_abd.Db), host.Id.ToString(), null);
            var lines = new List<string>();
            int ends = 0;
            // A null line marks the end of a stream; events may come from different threads, hence
            // the lock and Interlocked.
            diag.NewMessageText += line => { if (line == null) Interlocked.Increment(ref ends); else lock (lines) lines.Add(line); };
            diag.NewErrorMessageText += line => { if (line == null) Interlocked.Increment(ref ends); else lock (lines) lines.Add("error: " + line); };
            var done = new ManualResetEvent(false);
            diag.DiagnosticJobCompleted += () => done.Set();

            diag.start(true);
            Assert.True(done.WaitOne(10000));
            Assert.Equal(2, ends); // the output's last lines came before completion
            Assert.True(diag.IsDone);
            // No error lines were relayed.
            Assert.Equal(new[] { "Quick ABD diagnostic for host xen1", "ABD abd1 (127.0.0.1) connection tested OK." }, lines);
        }
    }
}
