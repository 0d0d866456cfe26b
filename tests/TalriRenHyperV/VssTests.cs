/*
 * Covers shadow copies on hv1 in two ways. VSSProvider creates, finds and deletes copies of chosen
 * volumes. BackupVMToolEnhanced maps a machine's disk files to their volumes, copies those volumes
 * and returns paths that read each disk through its copy. Hv1 resets the shadow copy state and
 * puts diskshadow in place before building each Host, and each test checks that no shadow copies
 * are left at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalriRen.HyperV;
using TalriRen.HyperV.Backup;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.VSS;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>Shadow copies of a host's volumes through its diskshadow (stubs/WindowsTools).</summary>
    [Collection(WmiSamples.Name)]
    public class VssTests
    {
        // hv1 with its diskshadow and no shadow copies.
        private static Host Hv1()
        {
            File.Delete("/hv1/ShadowCopies");
            Directory.CreateDirectory(@"\\hv1\admin$\system32");
            // Overwrite is on, so a copy left by an earlier test does not make File.Copy throw.
            File.Copy(Path.Combine(StandIn.RepoRoot, "stubs", "WindowsTools", "diskshadow.py"), @"\\hv1\admin$\system32\diskshadow.exe", true);
            return new Host(new ConnectionContext("hv1", "administrator", "pw"));
        }

        [Fact]
        public void ShadowCopiesOfHostVolumesAreMadeFoundAndDeleted()
        {
            using (new FreshSamples())
            {
                Host host = Hv1();
                // C: and D:
                List<Volume> volumes = host.Volumes.Skip(1).ToList();

                VSSProvider vss = new VSSProvider(host, volumes);
                // The script folder's file count is taken before createShadowCopies, so the check
                // below can show that no script is left behind.
                int scripts = Directory.CreateDirectory(@"\\hv1\admin$\QSI\vss").GetFiles().Length;
                vss.createShadowCopies(7);
                ShadowCopy d = vss.getShadowCopyForVolume(volumes[1]);
                // The expose name joins qsi_, the number passed to createShadowCopies and the
                // volume's index in the list: 7 and index 1 give qsi_7_1.
                Assert.Equal(new[] { "qsi_7_1", volumes[1].ID }, new[] { d.ExposeName, d.Volume.ID });
                Assert.Equal(2, host.ShadowCopies.Count);
                // The script is gone once diskshadow ran.
                Assert.Equal(scripts, Directory.GetFiles(@"\\hv1\admin$\QSI\vss").Length);

                vss.deleteShadowCopies(7);
                // deleteShadowCopies(7) removes the copies made under that number, after which the
                // lookup returns null.
                Assert.Null(vss.getShadowCopyForVolume(volumes[1]));
                Assert.Empty(host.ShadowCopies);
            }
        }

        [Fact]
        public void AMachinesDisksAreReadFromShadowCopiesOfTheirVolume()
        {
            using (new FreshSamples())
            {
                Directory.CreateDirectory(@"\\hv1\D$\VMs\web01");
                File.WriteAllText(@"\\hv1\D$\VMs\web01\web01.vhd", "system");
                Host host = Hv1();
                VirtualMachine web = host.findVMByName("web01");

                // A disk whose file is not on the host has no volume.
                Assert.Throws<NullReferenceException>(() => new BackupVMToolEnhanced(host, web, web.VHDs, 8).buildAndPrepareVolumesToShadowCopy());
                File.WriteAllText(@"\\hv1\D$\VMs\web01\web01-data.vhd", "data");

                // Both disks lie on D:, which is shadow copied once.
                BackupVMToolEnhanced backup = new BackupVMToolEnhanced(host, web, web.VHDs, 8);
                backup.buildAndPrepareVolumesToShadowCopy();
                Assert.Equal(host.Volumes[2].ID, Assert.Single(backup.VolumesToShadowCopy).ID);
                // With the number 8 and a single volume at index 0, the copy is exposed as
                // qsi_8_0, the prefix checked below.
                backup.buildShadowCopies();
                // Each disk is read through the copy exposed for its volume.
                List<string> paths = backup.buildVHDList();
                // Each path starts with the exposed copy's volume and ends with the disk path
                // minus its drive (Substring(2) drops "D:").
                Assert.Equal(new[] { true, true }, web.VHDs.Select((v, i) => paths[i].StartsWith(@"\\?\Volume{qsi_8_0}") && paths[i].EndsWith(v.Path.Substring(2))));
                // cleanup deletes the copies, and refresh re-reads the host so ShadowCopies shows
                // that.
                backup.cleanup();
                host.refresh();
                Assert.Empty(host.ShadowCopies);
                Directory.Delete(@"\\hv1\D$\VMs\web01", true);
            }
        }
    }
}
