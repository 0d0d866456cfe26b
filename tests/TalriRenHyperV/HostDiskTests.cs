using System.IO;
using System.Linq;
using System.Management;
using TalriRen.HyperV;
using TalriRen.HyperV.Computer;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>Virtual hard disks made, mounted on the host and attached to a machine.</summary>
    [Collection(WmiSamples.Name)]
    public class HostDiskTests
    {
        /// <summary>
        /// Counts the host's Win32_DiskDrive instances over WMI, so a mount can be checked by the
        /// change in that count.
        /// </summary>
        private static int DiskDrives(string machine)
        {
            return new ManagementObjectSearcher(new ManagementScope(@"\\" + machine + @"\root\cimv2"), new ObjectQuery("select * from Win32_DiskDrive")).Get().Count;
        }

        [Theory]
        [InlineData("hv1", ".vhd")]
        [InlineData("hv2", ".vhdx")]
        public void DisksAreMadeAndMountedOnTheHost(string name, string ext)
        {
            using (new FreshSamples())
            {
                Host host = new Host(new ConnectionContext(name, "administrator", "pw"));
                VHDInfo base1 = host.createVHD(@"D:\VMs\base" + ext, 1UL << 30);
                // ext.Substring(4) keeps what follows ".vhd": "" for .vhd gives child.avhd, and
                // "x" for .vhdx gives child.avhdx, so the child takes its parent's format.
                VHDInfo child = host.createAVHD(@"D:\VMs\base" + ext, @"D:\VMs\child.avhd" + ext.Substring(4));
                // 1UL << 30 is 1 GiB; the base has no parent (null), and the child's parent path
                // is the base file.
                Assert.Equal(new object[] { "3", 1L << 30, null, "4", @"D:\VMs\base" + ext },
                    new object[] { base1.Type, base1.Size, base1.DifferencingParentPath, child.Type, child.DifferencingParentPath });
                // Hyper-V starts the work as a job (4096) and the disk is there once it completes.
                Assert.Equal("4", VHD.CreateVHD(host, @"D:\VMs\child2.avhd", VHD.VHD_TYPE.Differencing, @"D:\VMs\base" + ext).Type);

                // Taken before mounting, because the mounted disk is expected to take the next
                // drive index: with 2 drives it becomes PHYSICALDRIVE2 and the count goes to 3.
                int drives = DiskDrives(name);
                LocalMount mount = host.mountVHD(new VHDInfo(host, @"D:\VMs\base" + ext), 0);
                Assert.Equal(@"\\.\PHYSICALDRIVE" + drives, mount.SystemDeviceName);
                Assert.Equal(drives + 1, DiskDrives(name));
                mount.Image.UnPlug();
                Assert.Equal(drives, DiskDrives(name));
            }
        }

        [Fact]
        public void DisksAreAttachedToAMachineAndRemoved()
        {
            using (new FreshSamples())
            {
                Host host = new Host(new ConnectionContext("hv1", "administrator", "pw"));
                VirtualMachine db = host.findVMByName("db01");
                // db01 has no SCSI controller: one is added for the disk.
                Assert.Equal(@"D:\VMs\web01\web01-data.vhd", db.addVHDToNextSCSIAddressbyPath(@"D:\VMs\web01\web01-data.vhd", 0).Path);
                // db is re-read after each change, before its VHDs are listed.
                db.refresh();
                db.addVHDToExistingIDEControllerbyPath(@"D:\VMs\web01\web01.vhd", db.IDEControllers[0], 1);
                db.refresh();
                // The disks come in the order shown, not grouped by controller: IDE 0, then SCSI
                // 0, then IDE 1.
                Assert.Equal(new[] { "db01.vhd IDE 0", "web01-data.vhd SCSI 0", "web01.vhd IDE 1" },
                    db.VHDs.Select(v => Path.GetFileName(v.Path) + " " + v.Controller.Type + " " + v.IndexOnController));

                // VHDs[1] is web01-data.vhd, the SCSI disk in the listing above.
                Assert.True(db.removeVHD(db.VHDs[1]));
                db.refresh();
                Assert.Equal(new[] { "db01.vhd", "web01.vhd" }, db.VHDs.Select(v => Path.GetFileName(v.Path)));

                // On a 2012 R2 host too a disk added on SCSI is found on its controller.
                VirtualMachine app = new Host(new ConnectionContext("hv2", "administrator", "pw")).findVMByName("app01");
                app.addVHDToNextSCSIAddressbyPath(@"D:\VMs\base.vhdx", 0);
                app.refresh();
                // app01 lists its IDE disk first and then the SCSI disk just added.
                Assert.Equal(new[] { "IDE", "SCSI" }, app.VHDs.Select(v => v.Controller.Type.ToString()));
            }
        }
    }
}
