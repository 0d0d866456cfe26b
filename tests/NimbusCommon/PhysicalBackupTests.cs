/*
 * Tests AgentBackupManager and Computer against machines that exist only as folders (\\phys1\C$ is
 * a folder on this system). Most tests compile a small program through ProductDb.Run. That program
 * sets up NativeImpl, a Computer for phys1 working under the test's Vm, and an AgentBackupManager
 * on the DB's "ds" folder for job 7, then runs the test's body. Each test checks three things:
 * what the program writes to standard output, the files it leaves in the data store or on the
 * machine folders, and the job 7 log read back from the DB. Dispose removes each test's Vm folders
 * from both machines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using NimbusCommon;
using NimbusCommon.Physical;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// Backups of the sample machine phys1 through AgentBackupManager, in a program of its own whose
    /// folder holds the agent tools (stubs/AgentTools) in bin; the machine runs them through WMI.
    /// Each test takes a VM id of its own and, as the Hyper-V jobs do, works in the admin share's
    /// folder for it (QSI\id), so that runs side by side keep apart.
    /// </summary>
    [Collection(WmiSamples.Name)]
    public class PhysicalBackupTests : IDisposable
    {
        /// <summary>
        /// One number serves as the admin subpath, the VM id given to createMungeOptions and the
        /// suffix of the disk folders. For example, 4711 gives \\phys1\admin$\vhds4711 and
        /// \\phys1\admin$\QSI\4711.
        /// </summary>
        readonly string Vm = new Random().Next(100, 1000000).ToString();

        /// <summary>Disk files on phys1 (\\phys1\admin$\vhdsID) and hv1, as each machine names them.</summary>
        string Vhds(string machine) { return @"\\" + machine + @"\admin$\vhds" + Vm; }
        /// <summary>
        /// Remote is how the machine itself names a file in that folder. The test takes
        /// \\phys1\admin$ to be the machine's C:\Windows, since WriteDisk writes through Vhds while
        /// Disks passes Remote for the same d0.vhd.
        /// </summary>
        string Remote(string file) { return @"C:\Windows\vhds" + Vm + @"\" + file; }

        /// <summary>
        /// The generated setup ends where body begins, so body can use c (phys1) and abm. The job
        /// id 7 given to AgentBackupManager is the one Log reads.
        /// </summary>
        string Run(ProductDb db, string body)
        {
            // File.Copy overwrites, so calling Run more than once on one DB reinstalls the tools
            // without error.
            AgentTools.Install(db.BasePath);
            // Inside this verbatim string, doubled quotes become single quotes in the generated
            // source. Each inserted path lands in a verbatim literal there, so its backslashes
            // survive.
            return db.Run(@"new NimbusCommon.NativeImpl(@""" + db.BasePath + @""");
                var c = new NimbusCommon.Physical.Computer { ComputerName = ""phys1"" };
                c.setAdminSubPath(""" + Vm + @""");
                c.testConnections();
                var abm = new NimbusCommon.Physical.AgentBackupManager(new NimbusCommon.Physical.ADSInfo(""dsuser"", ""dspw"", @""" + Path.Combine(db.BasePath, "ds") + @"""), 7);
                " + body);
        }

        /// <summary>executeVHDBackup's disks and sizes: phys1's d0.vhd.</summary>
        string Disks()
        {
            // Generated source for executeVHDBackup's path list and size list. 1572864 is 1536 *
            // 1024, the exact length WriteDisk writes.
            return @"new System.Collections.Generic.List<string> { @""" + Remote("d0.vhd") + @""" }, new System.Collections.Generic.List<ulong> { 1572864 }";
        }

        /// <summary>
        /// The fixed seed gives repeatable random content. The returned bytes are compared with the
        /// restored or replicated file.
        /// </summary>
        byte[] WriteDisk(int seed)
        {
            // 1,572,864 bytes is 1.5 MB in the log lines and three 512 KB blocks in the
            // replication scan.
            byte[] disk = new byte[1536 * 1024];
            new Random(seed).NextBytes(disk);
            Directory.CreateDirectory(Vhds("phys1"));
            File.WriteAllBytes(Vhds("phys1") + @"\d0.vhd", disk);
            return disk;
        }

        /// <summary>The job's log, debug entries left out.</summary>
        static string[] Log(ProductDb db)
        {
            // The status is prefixed to each description, e.g. "ok Processing complete.  Required
            // an additional 30 KB".
            return new NativeImpl(db.BasePath).jobEntriesByJob(new Job { JobId = "7" }).Where(e => !e.Description.StartsWith("DEBUG"))
                .Select(e => e.Status + " " + e.Description).ToArray();
        }

        public void Dispose()
        {
            // Tests create different subsets of these folders, so each one is deleted only if it
            // exists.
            foreach (string machine in new[] { "phys1", "hv1" })
                foreach (string dir in new[] { Vhds(machine), @"\\" + machine + @"\admin$\QSI\" + Vm, @"\\" + machine + @"\C$\" + Vm })
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void AMachineIsBackedUpVolumeByVolumeFromAShadowCopy()
        {
            WmiSamples.Use(WmiSamples.Folder);
            // A script the user left to run after every backup (its mode set on the share's folder).
            string share = @"\\phys1\admin$\QSI\" + Vm, post = share + @"\UserScripts\PostAlways";
            Directory.CreateDirectory(post);
            // The script appends to ../ran.txt, which is UserScripts\ran.txt relative to
            // PostAlways. Each run it follows therefore adds one "done" line.
            File.WriteAllText(post + @"\post.sh", "#!/bin/sh\necho done >> ../ran.txt\n");
            // Removing the first backslash and flipping the rest gives the local path. For
            // example, \\phys1\admin$\QSI\4711\UserScripts\PostAlways becomes
            // /phys1/admin$/QSI/4711/UserScripts/PostAlways.
            Process.Start("chmod", "+x " + post.Substring(1).Replace('\\', '/') + "/post.sh").WaitForExit();
            // A file on C: (the machine's files are those in its drive share's folder).
            string file = "notes of " + Guid.NewGuid();
            Directory.CreateDirectory(@"\\phys1\C$\" + Vm);
            // The GUID makes the content unique, so finding it in the C: image proves the file was
            // read through the backup.
            File.WriteAllText(@"\\phys1\C$\" + Vm + @"\notes.txt", file);
            using (var db = new ProductDb())
            {
                // Backed up twice on one Computer: the second finds the admin share's free space too.
                string output = Run(db, @"
                    c.populateInfo();
                    abm.executeBackup(c, c.getRequestedDriveLetters(new NimbusCommon.BackupOptions(), 0), c.getMetaInfo(), false, true);
                    NimbusCommon.VMMetaInfo vmi = c.getMetaInfo();
                    abm.executeBackup(c, c.getRequestedDriveLetters(new NimbusCommon.BackupOptions(), 0), vmi, false, true);
                    foreach (var v in vmi.vbds) System.Console.Write(v.userdevice + "" "" + v.name + "","");");

                // The second run's metadata lists each disk as "userdevice name,", so even the
                // last entry ends in a comma.
                Assert.Equal("0 Local Volume,1 Data,", output);
                // Each volume is stored as the image of its files in the shadow copy; D: has no files here.
                string[] disks = Directory.GetFiles(Path.Combine(db.BasePath, "ds", "0"), "*.disk").OrderBy(f => f).ToArray();
                // Name order gives C:'s image first and D:'s second, as the following asserts
                // show. The file's path is stored with a forward slash.
                Assert.Contains(Vm + "/notes.txt", Encoding.ASCII.GetString(File.ReadAllBytes(disks[0])));
                Assert.Contains(file, Encoding.ASCII.GetString(File.ReadAllBytes(disks[0])));
                // D:'s image is 10240 zero bytes, which the first run's log reports as "10 KB".
                Assert.Equal(new byte[10240], File.ReadAllBytes(disks[1]));
                // The second run stores only the blocks that changed: none of D:'s. The completion
                // counts all that a run stored: the system partition, C: and D:.
                Func<string, string, string[]> run = (stored, total) => new[]
                {
                    "ok Detected a System/Utility partition [ 100 MB ]  - 100%",
                    "ok Creating a VSS snapshot for the selected volumes... Complete.",
                    @"ok Processing drive C:\ [ 200 GB ]  - Progress: 100%  [" + DiskUtil.bytesToString(new FileInfo(disks[0]).Length) + "]",
                    @"ok Processing drive D:\ [ 265.66 GB ]  - Progress: 100%  [" + stored + "]",
                    "ok Executing Post-script (final): post.sh, complete. (0)",
                    "ok Processing complete.  Required an additional " + total
                };
                // The two totals differ by exactly D:'s 10 KB (30 KB against 20 KB). That leaves
                // the system partition and C: at 20 KB together in each run.
                Assert.Equal(run("10 KB", "30 KB").Concat(run("0 bytes", "20 KB")), Log(db));
                // One "done" per backup confirms the post script ran after both runs.
                Assert.Equal("done\ndone\n", File.ReadAllText(share + @"\UserScripts\ran.txt"));
                // The boot entry made for the system partition is rolled back; the snapshot is released as a success.
                Assert.Equal("added entry: 105906176\nremoved entry: 105906176\n", File.ReadAllText(share + @"\logs\previous_BCDTool.log"));
                Assert.EndsWith("released, status 0\n", File.ReadAllText(share + @"\logs\previous_vssTool.log"));
            }
        }

        [Fact]
        public void AVolumeOrDiskThatIsNotThereFailsItsBackup()
        {
            WmiSamples.Use(WmiSamples.Folder);
            using (var db = new ProductDb())
            {
                // Each call has its own try, so the VHD failure is still reached after the volume
                // failure. Each message is printed on its own line.
                string output = Run(db, @"
                    c.populateInfo();
                    try { abm.executeBackup(c, new System.Collections.Generic.List<string> { @""Q:\"" }, c.getMetaInfo(), false, true); }
                    catch (System.Exception e) { System.Console.WriteLine(e.Message); }
                    try { abm.executeVHDBackup(c, new System.Collections.Generic.List<string> { @""" + Remote("d9.vhd") + @""" }, new System.Collections.Generic.List<ulong> { 1 }, new NimbusCommon.VMMetaInfo(), abm.createMungeOptions(" + Vm + @", false)); }
                    catch (System.Exception e) { System.Console.WriteLine(e.Message); }");

                // The shadow copy tool's and the munger's failure results.
                Assert.Equal(new[] { @"Volume Q:\ not found", @"Cannot open device C:\Windows\vhds" + Vm + @"\d9.vhd: not found" }, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        [Fact]
        public void TheShadowCopyListIsLetGoOnceRead()
        {
            // Vm in the file name keeps tests that run side by side from sharing one temp file.
            string dat = Path.Combine(Path.GetTempPath(), Vm + "vssTool.dat");
            File.WriteAllText(dat, @"C:\,\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1" + "\n");
            // The volume before the comma maps to the last segment of the shadow copy device path.
            Assert.Equal("HarddiskVolumeShadowCopy1", new AgentBackupManager(new ADSInfo(), 7).parseVssDat(dat)[@"C:\"]);
            // The next snapshot writes its list over it.
            File.WriteAllText(dat, "");
            // Writing over the file after parsing is what checks that parseVssDat let it go. The
            // delete then tidies the temp folder.
            File.Delete(dat);
        }

        [Fact]
        public void AScanCacheOfTheOtherFormatIsCleared()
        {
            using (var db = new ProductDb())
            {
                new NativeImpl(db.BasePath);
                // vmID 42 names the cache folder repCache\42 under the data store.
                string ds = Path.Combine(db.BasePath, "ds"), cache = Path.Combine(ds, "repCache", "42");
                var opt = new mungeOptions { jobID = 7, vmID = 42 };
                // This first call leaves repCache\42 in place, because the next line writes into
                // it without creating it.
                AgentBackupManager.checkForScanCache(false, true, opt, ds);
                File.WriteAllText(Path.Combine(cache, "0.hcl"), "");
                // A lone 0.hcl under true/true counts as the enhanced format, so it is cleared and
                // logged as incompatible.
                AgentBackupManager.checkForScanCache(false, true, opt, ds);
                Assert.Empty(Directory.GetFiles(cache));

                File.WriteAllText(Path.Combine(cache, "0.hcl"), "");
                // stampQHBScanCache adds a second file beside 0.hcl. With that stamp the same
                // true/true check keeps both files.
                new AgentBackupManager(new ADSInfo(), 7).stampQHBScanCache(42, ds);
                AgentBackupManager.checkForScanCache(false, true, opt, ds);
                Assert.Equal(2, Directory.GetFiles(cache).Length);
                // With false as the second argument, the stamped cache is the other format and is
                // cleared too.
                AgentBackupManager.checkForScanCache(false, false, opt, ds);
                Assert.Empty(Directory.GetFiles(cache));
                // Only the two clearings are logged: the check that kept the stamped cache wrote
                // nothing.
                Assert.Equal(new[]
                {
                    "warning Re-creating replication cache: Found an incompatible enhanced format cache (not QHB)",
                    "warning Re-creating replication cache: Found an incompatible QHB format cache (not Enhanced)"
                }, Log(db));
            }
        }

        [Fact]
        public void AVhdBackedUpIntoTheDataStoreIsRestoredByteForByte()
        {
            WmiSamples.Use(WmiSamples.Folder);
            byte[] disk = WriteDisk(5);
            using (var db = new ProductDb())
            {
                // diskPosition 0 picks the first disk, the one the backup wrote as 0.meta and logs
                // as drive 0.
                string output = Run(db, @"
                    var opt = abm.createMungeOptions(" + Vm + @", false);
                    var br = abm.executeVHDBackup(c, " + Disks() + @", new NimbusCommon.VMMetaInfo(), opt);
                    System.Console.Write(br.protectedAmount + "" "" + br.storedAmount);
                    System.IO.File.AppendAllText(opt.dsLocalPath + @""\jobs\7\" + Vm + @"\0.meta"", """"); // let go: the next munge writes it
                    opt.diskPosition = 0;
                    abm.restoreSingleVHD(@""" + Remote("r0.vhd") + @""", opt, c, new NimbusCommon.qVBD { size = 1572864 });");

                // On this first backup into an empty store, protected and stored amounts both
                // equal the full 1572864 bytes.
                Assert.Equal("1572864 1572864", output);
                Assert.Equal(disk, File.ReadAllBytes(Vhds("phys1") + @"\r0.vhd"));
                // One line comes from the backup and one from the restore.
                Assert.Equal(new[] { "ok Processing drive [ 1.5 MB ]  - Progress: 100%  [1.5 MB]", "ok Processing drive 0 [ 1.5 MB ]  - Progress: 100%  [1.5 MB]" }, Log(db));
            }
        }

        [Fact]
        public void ReplicationCarriesAVhdIntoTheTargetHostsDisk()
        {
            WmiSamples.Use(WmiSamples.Folder);
            byte[] disk = WriteDisk(6);
            Directory.CreateDirectory(Vhds("hv1"));
            // A zero-filled target of the same length means the final equality holds only if
            // replication wrote every differing block.
            File.WriteAllBytes(Vhds("hv1") + @"\t0.vhd", new byte[disk.Length]);
            using (var db = new ProductDb())
            {
                // Where Run installed the tools. The generated program renames
                // Replication-client.exe here and at once puts it back, so only the startRemote
                // call finds it missing.
                string bin = Path.Combine(db.BasePath, "bin");
                // The free port is read when the program is generated. Once the backup ends,
                // writing qsnbdbreaker into hv1's admin share is expected to stop the NBD server.
                // The loop waits at most 50 × 100 ms before cancelling it.
                string output = Run(db, @"
                    var hv = new NimbusCommon.Physical.Computer { ComputerName = ""hv1"" };
                    hv.setAdminSubPath(""" + Vm + @""");
                    hv.testConnections();
                    var opt = abm.createMungeOptions(" + Vm + @", false);
                    opt.jobID = 7;
                    opt.doReplication = true;
                    opt.targetAddress = ""127.0.0.1"";
                    opt.tcpPort = " + StandIn.FreePort() + @";
                    System.Console.Write(System.IO.File.ReadAllLines(abm.scanVHDFile(hv, @""" + Remote("t0.vhd") + @""", opt)).Length + "" "");

                    // A replication client that cannot be started is seen at once.
                    System.IO.File.Move(@""" + bin + @"/Replication-client.exe"", @""" + bin + @"/off"");
                    var rc = new NimbusCommon.Physical.RepClient();
                    rc.startRemote(c, opt, 7);
                    System.Console.Write(rc.isErrored + "" "");
                    System.IO.File.Move(@""" + bin + @"/off"", @""" + bin + @"/Replication-client.exe"");

                    var nbd = abm.startNBDServer(hv, @""" + Remote("t0.vhd") + @""", opt);
                    abm.executeVHDBackup(c, " + Disks() + @", new NimbusCommon.VMMetaInfo(), opt);
                    System.IO.File.WriteAllText(hv.BrinodorSoftwareRemoteAdminShare + ""qsnbdbreaker"", """");
                    for (int i = 0; i < 50 && nbd.isProcessRunning(); i++) System.Threading.Thread.Sleep(100);
                    nbd.cancelProcess();");

                // The target's scan has one hash per 512 KB block.
                Assert.Equal("3 True ", output);
                // The replicated target must match the source byte for byte.
                Assert.Equal(disk, File.ReadAllBytes(Vhds("hv1") + @"\t0.vhd"));
            }
        }
    }
}
