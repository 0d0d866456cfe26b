using System;
using System.IO;
using System.Linq;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// Backups of the sample machine phys1 through AgentBackupManager, in a program of its own whose
    /// folder holds the agent tools (stubs/AgentTools) in bin; the machine runs them through WMI.
    /// </summary>
    [Collection(WmiSamples.Name)]
    public class PhysicalBackupTests
    {
        const string Vhds = @"\\phys1\admin$\vhds";

        static string Run(ProductDb db, string body)
        {
            AgentTools.Install(db.BasePath);
            return db.Run(@"new NimbusCommon.NativeImpl(@""" + db.BasePath + @""");
                var c = new NimbusCommon.Physical.Computer { ComputerName = ""phys1"" };
                c.testConnections();
                var abm = new NimbusCommon.Physical.AgentBackupManager(new NimbusCommon.Physical.ADSInfo(""dsuser"", ""dspw"", @""" + Path.Combine(db.BasePath, "ds") + @"""), 7);
                " + body);
        }

        static byte[] WriteDisk(string path, int seed)
        {
            byte[] disk = new byte[1536 * 1024];
            new Random(seed).NextBytes(disk);
            File.WriteAllBytes(path, disk);
            return disk;
        }

        /// <summary>The job's log, debug entries left out.</summary>
        static string[] Log(ProductDb db)
        {
            return new NativeImpl(db.BasePath).jobEntriesByJob(new Job { JobId = "7" }).Where(e => !e.Description.StartsWith("DEBUG"))
                .Select(e => e.Status + " " + e.Description).ToArray();
        }

        [Fact]
        public void AMachineIsBackedUpVolumeByVolumeFromAShadowCopy()
        {
            WmiSamples.Use(WmiSamples.Folder);
            using (var db = new ProductDb())
            {
                string output = Run(db, @"
                    c.populateInfo();
                    NimbusCommon.VMMetaInfo vmi = c.getMetaInfo();
                    abm.executeBackup(c, c.getRequestedDriveLetters(new NimbusCommon.BackupOptions(), 0), vmi, false, true);
                    foreach (var v in vmi.vbds) System.Console.Write(v.userdevice + "" "" + v.name + "","");");

                // A snapshot device is no file here, so the volumes read as empty.
                Assert.Equal("0 Local Volume,1 Data,", output);
                Assert.Equal(new[]
                {
                    "ok Detected a System/Utility partition [ 100 MB ]  - 100%",
                    "ok Creating a VSS snapshot for the selected volumes... Complete.",
                    @"ok Processing drive C:\ [ 200 GB ]  - Progress: 100%  [0 bytes]",
                    @"ok Processing drive D:\ [ 265.66 GB ]  - Progress: 100%  [0 bytes]",
                    "ok Processing complete.  Required an additional 0 bytes"
                }, Log(db));
                // The boot entry made for the system partition is rolled back; the snapshot is released as a success.
                Assert.Equal("added entry: 105906176\nremoved entry: 105906176\n", File.ReadAllText(@"\\phys1\admin$\QSI\logs\previous_BCDTool.log"));
                Assert.EndsWith("released, status 0\n", File.ReadAllText(@"\\phys1\admin$\QSI\logs\previous_vssTool.log"));
            }
        }

        [Fact]
        public void AVhdBackedUpIntoTheDataStoreIsRestoredByteForByte()
        {
            WmiSamples.Use(WmiSamples.Folder);
            Directory.CreateDirectory(Vhds);
            byte[] disk = WriteDisk(Vhds + @"\d0.vhd", 5);
            try
            {
                using (var db = new ProductDb())
                {
                    string output = Run(db, @"
                        var opt = abm.createMungeOptions(42, false);
                        var br = abm.executeVHDBackup(c, new System.Collections.Generic.List<string> { @""C:\Windows\vhds\d0.vhd"" },
                            new System.Collections.Generic.List<ulong> { 1572864 }, new NimbusCommon.VMMetaInfo(), opt);
                        System.Console.Write(br.protectedAmount + "" "" + br.storedAmount);
                        opt.diskPosition = 0;
                        abm.restoreSingleVHD(@""C:\Windows\vhds\r0.vhd"", opt, c, new NimbusCommon.qVBD { size = 1572864 });");

                    Assert.Equal("1572864 1572864", output);
                    Assert.Equal(disk, File.ReadAllBytes(Vhds + @"\r0.vhd"));
                    Assert.Equal(new[] { "ok Processing drive [ 1.5 MB ]  - Progress: 100%  [1.5 MB]", "ok Processing drive 0 [ 1.5 MB ]  - Progress: 100%  [1.5 MB]" }, Log(db));
                }
            }
            finally
            {
                Directory.Delete(Vhds, true);
            }
        }

        [Fact]
        public void ReplicationCarriesAVhdIntoTheTargetHostsDisk()
        {
            WmiSamples.Use(WmiSamples.Folder);
            const string target = @"\\hv1\admin$\vhds";
            Directory.CreateDirectory(Vhds);
            Directory.CreateDirectory(target);
            byte[] disk = WriteDisk(Vhds + @"\d0.vhd", 6);
            File.WriteAllBytes(target + @"\t0.vhd", new byte[disk.Length]);
            try
            {
                using (var db = new ProductDb())
                {
                    string bin = Path.Combine(db.BasePath, "bin");
                    string output = Run(db, @"
                        var hv = new NimbusCommon.Physical.Computer { ComputerName = ""hv1"" };
                        hv.testConnections();
                        var opt = abm.createMungeOptions(42, false);
                        opt.jobID = 7;
                        opt.doReplication = true;
                        opt.targetAddress = ""127.0.0.1"";
                        opt.tcpPort = " + StandIn.FreePort() + @";
                        System.Console.Write(System.IO.File.ReadAllLines(abm.scanVHDFile(hv, @""C:\Windows\vhds\t0.vhd"", opt)).Length + "" "");

                        // A replication client that cannot be started is seen at once.
                        System.IO.File.Move(@""" + bin + @"/Replication-client.exe"", @""" + bin + @"/off"");
                        var rc = new NimbusCommon.Physical.RepClient();
                        rc.startRemote(c, opt, 7);
                        System.Console.Write(rc.isErrored + "" "");
                        System.IO.File.Move(@""" + bin + @"/off"", @""" + bin + @"/Replication-client.exe"");

                        var nbd = abm.startNBDServer(hv, @""C:\Windows\vhds\t0.vhd"", opt);
                        abm.executeVHDBackup(c, new System.Collections.Generic.List<string> { @""C:\Windows\vhds\d0.vhd"" },
                            new System.Collections.Generic.List<ulong> { 1572864 }, new NimbusCommon.VMMetaInfo(), opt);
                        System.IO.File.WriteAllText(hv.BrinodorSoftwareRemoteAdminShare + ""qsnbdbreaker"", """");
                        for (int i = 0; i < 50 && nbd.isProcessRunning(); i++) System.Threading.Thread.Sleep(100);
                        nbd.cancelProcess();");

                    // The target's scan has one hash per 512 KB block.
                    Assert.Equal("3 True ", output);
                    Assert.Equal(disk, File.ReadAllBytes(target + @"\t0.vhd"));
                }
            }
            finally
            {
                Directory.Delete(Vhds, true);
                Directory.Delete(target, true);
            }
        }
    }
}
