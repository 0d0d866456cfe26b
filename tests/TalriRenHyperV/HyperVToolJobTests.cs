using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NimbusCommon;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>
    /// HyperVTool's backups, restore and replications of the VMs of hv1 (and a backup and restore on
    /// hv2), each job set up as its caller does (Init with VisorOptions), in a program of its own whose
    /// folder holds the DB and the agent tools (stubs/AgentTools). Each test takes a VM id of its own,
    /// and its copy of the samples keeps the VM's disks in a folder of that id (\\hv1\D$\VMs\db01-id).
    /// </summary>
    [Collection(WmiSamples.Name)]
    public class HyperVToolJobTests : IDisposable
    {
        /// <summary>
        /// A number from 100 to 999999, as text. It is the VM's id in the DB, names the folders the
        /// test writes, and seeds the disk content.
        /// </summary>
        readonly string Vm = new Random().Next(100, 1000000).ToString();
        readonly FreshSamples samples = new FreshSamples();
        /// <summary>
        /// 1536 * 1024 = 1,572,864 bytes, the 1.5 MB that the backup logs report as processed.
        /// </summary>
        readonly byte[] disk = new byte[1536 * 1024];

        public HyperVToolJobTests()
        {
            string hv1 = Path.Combine(samples.Folder, "hv1.xml");
            // Only the copy is rewritten: db01's disk paths move from D:\VMs\db01\ to
            // D:\VMs\db01-<id>\, the folder that Disks names.
            File.WriteAllText(hv1, File.ReadAllText(hv1).Replace(@"D:\VMs\db01\", @"D:\VMs\db01-" + Vm + @"\"));
            // The bytes are seeded by the id, and restores and replicas are compared byte for byte
            // against this array.
            new Random(int.Parse(Vm)).NextBytes(disk);
            Directory.CreateDirectory(Disks);
            File.WriteAllBytes(Disks + @"\db01.vhd", disk);
        }

        /// <summary>
        /// The share path of the folder that the edited hv1.xml gives db01's disks.
        /// </summary>
        string Disks { get { return @"\\hv1\D$\VMs\db01-" + Vm; } }

        /// <summary>
        /// Runs body with init(jobType) making `tool` for the job on VM vmName (db01 or web01, the
        /// guest phys1 its access IP, of host hv1; app01 of host hv2), then lists the VMs made on that
        /// host (name, state, CPUs, NICs, MB, disks).
        /// </summary>
        string[] Run(ProductDb db, string vmName, string body, string host = "hv1", string options = "")
        {
            // Copies the agent tools into the DB's BasePath, the folder of the program the script
            // runs in.
            AgentTools.Install(db.BasePath);
            // hostID 1 and uuid 'host-uuid' are what the vm row and the script's getHostByGuid
            // refer to. virtType is 3 and the name is hv1 or hv2, depending on the test.
            db.Exec("INSERT INTO host (hostID, hostName, virtType, username, password, uuid) VALUES (1, @p0, 3, 'administrator', 'pw', 'host-uuid')", host);
            // Auth profile 2 is the one the vm row names; it holds the guest's credentials.
            db.Exec("INSERT INTO AUTHPROFILE (id, name, username, password, context) VALUES (2, 'guest', 'administrator', 'pw', 'WORKGROUP')");
            db.Exec("INSERT INTO job (jobID) VALUES (7)");
            // The row takes the test's id and the UUID of db01, of web01, or otherwise of app01,
            // as the samples hold them. Only web01 gets phys1 as its access IP, the guest that the
            // Q-Hybrid jobs go through.
            db.Exec("INSERT INTO vm (VMID, hostID, VMName, UUID, authProfile, accessIP) VALUES (@p0, 1, @p1, @p2, 2, @p3)", Vm, vmName,
                vmName == "db01" ? "B2D4F6A8-1C3E-4A5B-8D7F-9E0A1B2C3D4E" : vmName == "web01" ? "6A1C5B9E-3F2D-4E8A-9B7C-1D2E3F4A5B6C" : "C3E5A7B9-2D4F-4B6A-9C8E-0F1A2B3C4D5E",
                vmName == "web01" ? "phys1" : "");
            // The hosts resolve to this machine (Debian's libnss-wrapper), as a replication's target address must.
            File.WriteAllText(Path.Combine(db.BasePath, "hosts"), "127.0.0.1 " + host + "\n");
            Environment.SetEnvironmentVariable("NSS_WRAPPER_HOSTS", Path.Combine(db.BasePath, "hosts"));
            Environment.SetEnvironmentVariable("LD_PRELOAD", Directory.GetDirectories("/usr/lib", "*-linux-gnu").Select(d => d + "/libnss_wrapper.so").First(File.Exists));
            try
            {
                // sr_name, the restore and replica target, is db01-<id> for every VM on hv1, so
                // web01's replica also lands in db01's folder; on hv2 it is <vmName>-<id>. Each
                // init call builds new VisorOptions for job 7 of the given type and a new
                // HyperVTool, so a body calls init again before each pass. The closing loop prints
                // one line per VM whose name contains "Alike": name, state, processor count, NIC
                // count, memory quantity and comma-joined disk paths.
                return db.Run(@"var native = new NimbusCommon.NativeImpl(@""" + db.BasePath + @""");
                    var settings = new System.Collections.Generic.Dictionary<string, string> { { ""dataStoreShare"", @""" + Path.Combine(db.BasePath, "ds") + @""" }, { ""dataStoreUser"", ""u"" }, { ""dataStorePass"", ""p"" } };
                    var hv1 = native.getHostByGuid(""host-uuid"");
                    var ro = new NimbusCommon.RestoreOptions { host = hv1, sr_name = @""D:\VMs\" + (host == "hv1" ? "db01" : vmName) + "-" + Vm + @""" };
                    NimbusCommon.VisorInterface tool = null;
                    System.Action<NimbusCommon.JobType> init = t =>
                    {
                        var vo = new NimbusCommon.VisorOptions(settings, new NimbusCommon.Job { JobId = ""7"", JobType = t, JobOptions = @""" + options + @""" }, native, null,
                            native.getVm(" + Vm + @", 1 << 20), hv1, ro, null, null);
                        vo.repSourceHost = hv1;
                        tool = new TalriRen.HyperV.HyperVTool();
                        tool.Init(vo);
                    };
                    " + body + @"
                    foreach (var vm in new TalriRen.HyperV.Computer.Host(new TalriRen.HyperV.ConnectionContext(""" + host + @""", ""administrator"", ""pw"")).VMs.Where(v => v.Name.Contains(""Alike"")))
                        System.Console.WriteLine(string.Join("" "", vm.Name, vm.CurrentState, vm.Processors.Count, vm.NICs.Count, vm.Memory.Settings.VirtualQuantity, string.Join("","", vm.VHDs.Select(x => x.Path))));")
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            finally
            {
                // Cleared even when the script throws, so the preload applies only to this run.
                Environment.SetEnvironmentVariable("LD_PRELOAD", null);
            }
        }

        /// <summary>The job's log, debug entries left out.</summary>
        static string[] Log(ProductDb db)
        {
            // Reads job 7's entries through a NativeImpl over the same DB folder and formats each
            // one as status and description.
            return new NativeImpl(db.BasePath).jobEntriesByJob(new Job { JobId = "7" }).Where(e => !e.Description.StartsWith("DEBUG"))
                .Select(e => e.Status + " " + e.Description).ToArray();
        }

        public void Dispose()
        {
            foreach (string dir in new[] { Disks, @"\\hv1\admin$\QSI\" + Vm, @"\\phys1\C$\" + Vm, @"\\hv2\D$\VMs\app01-" + Vm, @"\\hv2\admin$\QSI\" + Vm })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            samples.Dispose();
        }

        [Fact]
        public void AVmBackedUpFromASnapshotIsRestoredAsANewVmByteForByte()
        {
            using (var db = new ProductDb())
            {
                // The source disk is deleted between the passes, so the restore can only take its
                // bytes from the data store. With overwriteTarget false, the restore makes a new
                // VM, db01-Alike Restore.
                string[] made = Run(db, "db01", @"
                    init(NimbusCommon.JobType.BACKUP);
                    tool.performEnhancedBackup();
                    System.IO.File.Delete(@""" + Disks + @"\db01.vhd"");
                    ro.overwriteTarget = false;
                    init(NimbusCommon.JobType.restore);
                    tool.performEnhancedRestore();");

                // The store holds the backed-up disk as ds/<id>/0.disk.
                Assert.Equal(disk, File.ReadAllBytes(Path.Combine(db.BasePath, "ds", Vm, "0.disk")));
                // The restored VM has the backed-up one's processors, NIC and memory, and its disk.
                Assert.Equal(new[] { @"db01-Alike Restore Disabled 4 1 8192 D:\VMs\db01-" + Vm + @"\db01_0.vhd" }, made);
                // The restored disk is written beside the source's place as db01_0.vhd.
                Assert.Equal(disk, File.ReadAllBytes(Disks + @"\db01_0.vhd"));
                Assert.Equal(new[]
                {
                    "ok Taking snapshot of VM...  Complete.",
                    "ok Processing drive [ 60 GB ]  - Progress: 100%  [1.5 MB]",
                    "ok Processing complete.  Required an additional 1.5 MB",
                    "ok Cleaning up rep cache",
                    "ok Processing drive 0 [ 60 GB ]  - Progress: 100%  [60 GB]"
                }, Log(db));
            }
        }

        [Fact]
        public void AFailedBackupKeepsTheJobsOptions()
        {
            // This string goes into the job through init's JobOptions and is compared with the job
            // table after the failure.
            string options = new BackupOptions { EmailErrorsOnly = true }.serialize();
            // Without its source disk, the backup fails.
            File.Delete(Disks + @"\db01.vhd");
            using (var db = new ProductDb())
            {
                // The exception is caught inside the script, so Run returns and the check below is
                // reached.
                Run(db, "db01", @"
                    init(NimbusCommon.JobType.BACKUP);
                    try { tool.performEnhancedBackup(); } catch (System.Exception e) { System.Console.WriteLine(e.Message); }", "hv1", options);

                // Job 7 is the only job row, so the single value read is its options.
                Assert.Equal(options, db.Exec("SELECT options FROM job"));
            }
        }

        [Fact]
        public void AVmOnA2012R2HostIsBackedUpFromASnapshotAndRestoredAsANewVm()
        {
            // As the constructor does for hv1: app01's paths in the hv2 copy move to app01-<id>,
            // and that folder gets the seeded disk, here a .vhdx. Dispose removes the folder.
            string hv2 = Path.Combine(samples.Folder, "hv2.xml");
            File.WriteAllText(hv2, File.ReadAllText(hv2).Replace(@"D:\VMs\app01\", @"D:\VMs\app01-" + Vm + @"\"));
            string disks = @"\\hv2\D$\VMs\app01-" + Vm;
            Directory.CreateDirectory(disks);
            File.WriteAllBytes(disks + @"\app01.vhdx", disk);
            using (var db = new ProductDb())
            {
                // Here the source disk stays in place between backup and restore.
                string[] made = Run(db, "app01", @"
                    init(NimbusCommon.JobType.BACKUP);
                    tool.performEnhancedBackup();
                    ro.overwriteTarget = false;
                    init(NimbusCommon.JobType.restore);
                    tool.performEnhancedRestore();", "hv2");

                Assert.Equal(disk, File.ReadAllBytes(Path.Combine(db.BasePath, "ds", Vm, "0.disk")));
                // A generation 1 VM with app01's processors, NIC and memory, and a VHDX disk.
                Assert.Equal(new[] { @"app01-Alike Restore Disabled 2 1 4096 D:\VMs\app01-" + Vm + @"\app01_0.vhdx" }, made);
                // The restored disk keeps the source's .vhdx extension.
                Assert.Equal(disk, File.ReadAllBytes(disks + @"\app01_0.vhdx"));
                // The snapshot is removed again without a warning.
                Assert.Equal(new[]
                {
                    "ok Taking snapshot of VM...  Complete.",
                    "ok Processing drive [ 128 GB ]  - Progress: 100%  [1.5 MB]",
                    "ok Processing complete.  Required an additional 1.5 MB",
                    "ok Cleaning up rep cache",
                    "ok Processing drive 0 [ 128 GB ]  - Progress: 100%  [128 GB]"
                }, Log(db));
            }
        }

        [Fact]
        public void AVmIsReplicatedFromASnapshotIntoAReplicaOnTheTargetHost()
        {
            using (var db = new ProductDb())
            {
                // A second pass, the source disk changed since, updates the replica (source and target share one admin share folder).
                byte[] changed = (byte[])disk.Clone();
                // Flips the lowest bit of byte 700000, inside the 1,572,864-byte disk, so the
                // second pass has one changed byte to carry.
                changed[700000] ^= 1;
                // Kept in the DB folder so the script can copy it over the source disk between the
                // two passes.
                File.WriteAllBytes(Path.Combine(db.BasePath, "changed.vhd"), changed);
                // Two passes with an empty volume list: the first makes the replica VM, and the
                // second finds that VM and its cache, as the log below shows.
                string[] made = Run(db, "db01", @"
                    init(NimbusCommon.JobType.REPLICATE);
                    tool.replicateVM(new System.Collections.Generic.List<string>());
                    System.IO.File.Copy(@""" + Path.Combine(db.BasePath, "changed.vhd") + @""", @""" + Disks + @"\db01.vhd"", true);
                    init(NimbusCommon.JobType.REPLICATE);
                    tool.replicateVM(new System.Collections.Generic.List<string>());");

                // The replica is listed as disabled, with 1 processor, no NIC, 512 memory and one
                // disk named after the replica.
                Assert.Equal(new[] { @"db01-Alike Replica Disabled 1 0 512 D:\VMs\db01-" + Vm + @"\db01-Alike_Replica-0.vhd" }, made);
                // After the second pass, the replica holds the changed bytes.
                Assert.Equal(changed, File.ReadAllBytes(Disks + @"\db01-Alike_Replica-0.vhd"));
                // The change cache for disk 0 is kept under ds/repCache/<id>.
                Assert.True(File.Exists(Path.Combine(db.BasePath, "ds", "repCache", Vm, "0.hcl")));
                Assert.Equal(new[]
                {
                    "ok Replicating db01 => hv1 [Agentless]",
                    "ok Creating new VM db01-Alike Replica on hv1",
                    "ok Taking snapshot of VM...  Complete.",
                    "ok Establishing data connection to remote device on 127.0.0.1:2812",
                    "ok Scanning device for changes...  Complete.",
                    "ok Processing drive [ 60 GB ]  - Progress: 100%  [0 bytes]",
                    "ok Processing complete.  Required an additional 0 bytes",
                    "ok Replicating db01 => hv1 [Agentless]",
                    "ok Found existing VM to replicate",
                    "ok Taking snapshot of VM...  Complete.",
                    "ok Establishing data connection to remote device on 127.0.0.1:2812",
                    "ok Found existing cache for this device.  No device scan required.",
                    "ok Processing drive [ 60 GB ]  - Progress: 100%  [0 bytes]",
                    "ok Processing complete.  Required an additional 0 bytes"
                }, Log(db));
            }
        }

        [Fact]
        public void ARunningVmIsBackedUpThroughItsGuest()
        {
            // A file on the guest's C: (its drive share's folder).
            Directory.CreateDirectory(@"\\phys1\C$\" + Vm);
            // The guest's C: gets a folder named by the id, holding one file of the disk's bytes,
            // which the backup must carry.
            File.WriteAllBytes(@"\\phys1\C$\" + Vm + @"\db01.vhd", disk);
            using (var db = new ProductDb())
            {
                // web01 is the VM whose access IP is phys1, so this job goes through that guest.
                Run(db, "web01", @"
                    init(NimbusCommon.JobType.QUORUMHYBRIDBACKUP);
                    tool.performEnhancedBackup();");

                // Each volume is stored as the image of its files in the shadow copy (D: has none here).
                Assert.Equal(new[] { "0.disk", "1.disk" }, Directory.GetFiles(Path.Combine(db.BasePath, "ds", Vm)).Select(Path.GetFileName).OrderBy(f => f));
                // The file's bytes sit at offset 1024 of the stored C: image.
                byte[] c = File.ReadAllBytes(Path.Combine(db.BasePath, "ds", Vm, "0.disk"));
                Assert.Equal(disk, c.Skip(1024).Take(disk.Length)); // after the headers of the folder and the file
                // D:'s image is 10240 zero bytes.
                Assert.Equal(new byte[10240], File.ReadAllBytes(Path.Combine(db.BasePath, "ds", Vm, "1.disk")));
                // The backup stores the VM's metadata in the vm row as serialized text.
                VMMetaInfo meta = SerializerHelper.Deserialize<VMMetaInfo>((string)db.Exec("SELECT metaInfo FROM vm"));
                Assert.Equal("web01 Local Volume,Data", meta.Name + " " + string.Join(",", meta.vbds.Select(v => v.name)));
                Assert.Equal(new[]
                {
                    "ok Q-Hybrid Backup of web01 (phys1)",
                    "ok Detected a System/Utility partition [ 100 MB ]  - 100%",
                    "ok Creating a VSS snapshot for the selected volumes... Complete.",
                    @"ok Processing drive C:\ [ 200 GB ]  - Progress: 100%  [" + DiskUtil.bytesToString(c.Length) + "]",
                    @"ok Processing drive D:\ [ 265.66 GB ]  - Progress: 100%  [10 KB]",
                    // All that the backup stored: C: and the system partition's and D:'s 10 KB each.
                    "ok Processing complete.  Required an additional " + DiskUtil.bytesToString(c.Length + 2 * 10240)
                }, Log(db));
            }
        }

        [Fact]
        public void AReplicationThroughTheGuestThatFailsBeforeItsVolumesStopsItsClient()
        {
            using (var db = new ProductDb())
            {
                // The second pass names a volume the guest does not have: its shadow copy fails. The
                // program then lists the guest's processes and ends (a client left running would keep it).
                string[] output = Run(db, "web01", @"
                    ro.replicationType = (int)NimbusCommon.ReplicationType.QHB_REP;
                    init(NimbusCommon.JobType.REPLICATE);
                    tool.replicateVM(new System.Collections.Generic.List<string> { @""C:\"" });
                    init(NimbusCommon.JobType.REPLICATE);
                    try { tool.replicateVM(new System.Collections.Generic.List<string> { @""C:\"", @""F:\"" }); } catch (System.Exception e) { System.Console.WriteLine(e.Message); }
                    foreach (var p in new System.Management.ManagementObjectSearcher(new System.Management.ManagementScope(@""\\phys1\root\cimv2""), new System.Management.ObjectQuery(""select * from Win32_Process"")).Get()) System.Console.WriteLine(p[""CommandLine""]);
                    System.Environment.Exit(0);");

                // Environment.Exit ends the script before Run's VM listing, so the output holds
                // only the caught message and the guest's process command lines. A single expected
                // line therefore means that no process is listed on phys1.
                Assert.Equal(new[] { @"Volume F:\ not found" }, output);
            }
        }

        [Fact]
        public void ARunningVmIsReplicatedThroughItsGuestIntoAReplica()
        {
            // The guest boots from its disk 2: the replica's disks are numbered 0 and 1 all the same.
            string phys1 = Path.Combine(samples.Folder, "phys1.xml");
            // Changes phys1's boot disk index from 0 to 2, both in the PHYSICALDRIVE0 entry and in
            // the DiskIndex entries. ${1} puts the matched prefix back; it is written this way
            // because "$12" would name group 12.
            File.WriteAllText(phys1, Regex.Replace(File.ReadAllText(phys1), @"(PHYSICALDRIVE0</Name>\s*<Index type=""uint32"">|<DiskIndex type=""uint32"">)0", "${1}2"));
            using (var db = new ProductDb())
            {
                // One pass for C: and D:, with ro.replicationType set to QHB_REP before init so
                // that the options carry it.
                string[] made = Run(db, "web01", @"
                    ro.replicationType = (int)NimbusCommon.ReplicationType.QHB_REP;
                    init(NimbusCommon.JobType.REPLICATE);
                    tool.replicateVM(new System.Collections.Generic.List<string> { @""C:\"", @""D:\"" });");

                // One disk a volume, the system partition ahead of the first.
                Assert.Equal(new[] { @"web01-Alike Replica Disabled 1 0 512 D:\VMs\db01-" + Vm + @"\web01-Alike_Replica-0.vhd,D:\VMs\db01-" + Vm
                    + @"\web01-Alike_Replica-1.vhd" }, made);
                // One .hcl cache per replica disk, plus the format.qhb file.
                Assert.Equal(new[] { "0.hcl", "1.hcl", "format.qhb" },
                    Directory.GetFiles(Path.Combine(db.BasePath, "ds", "repCache", Vm)).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal(new[]
                {
                    "ok Replicating web01 => hv1",
                    "ok Creating new VM web01-Alike Replica on hv1",
                    "ok Establishing data connection to remote device on 127.0.0.1:2812",
                    "ok Scanning device for changes...  Complete.",
                    "ok Creating a VSS snapshot for the selected volumes... Complete.",
                    "ok Detected a System/Utility partition [ 100 MB ]  - 100%",
                    @"ok Processing drive C:\ [ 200 GB ]  - Progress: 100%  [0 bytes]",
                    "ok Scanning device for changes...  Complete.",
                    @"ok Processing drive D:\ [ 265.66 GB ]  - Progress: 100%  [0 bytes]",
                    "ok Processing complete.  Required an additional 0 bytes"
                }, Log(db));
            }
        }
    }
}
