/*
 * Drives VirtualMachine operations on two hosts and checks each change by looking the machine up
 * through a new Host. The tests cover inspection, power state, memory, processor and NIC changes,
 * creation, export, deletion and snapshots. Values are compared in boxed object arrays, so each
 * expected number uses the exact type of the property it is checked against. When Hyper-V refuses
 * a request, an Exception is thrown whose message ends in the return code.
 */
using System;
using System.IO;
using System.Linq;
using NimbusCommon;
using TalriRen.HyperV;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.WMI;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>The virtual machine jobs on hv1 (Hyper-V on 2008 R2, the v1 namespace) and hv2 (2012 R2,
    /// v2), each on a fresh copy of the samples.</summary>
    [Collection(WmiSamples.Name)]
    public class VirtualMachineTests
    {
        private static Host Hv1()
        {
            // Builds a new Host on every call, so a test that must see a change calls this again
            // instead of reusing an earlier Host.
            return new Host(new ConnectionContext("hv1", "administrator", "pw"));
        }

        [Fact]
        public void AMachineIsInspectedAndTurnedOffAndOn()
        {
            using (new FreshSamples())
            {
                VirtualMachine web = Hv1().findVMByName("web01");

                // 4096UL matches VirtualQuantity's unsigned long; a boxed int 4096 would compare
                // unequal inside the object array.
                Assert.Equal(new object[] { VirtualComputer.State.Enabled, false, 4096UL, 2 },
                    new object[] { web.CurrentState, web.isGen2(), web.Memory.Settings.VirtualQuantity, web.Processors.Count });
                // Each controller holds one drive at address 0, so 1 is the next free one.
                TalriRen.HyperV.Computer.IDEController ide = Assert.Single(web.IDEControllers);
                Assert.Equal(new[] { 0, 1, 1 }, new[] { ide.Address, ide.DiskDrives.Count, ide.nextAvailableAddress() });
                SCSIController scsi = Assert.Single(web.SCSIControllers);
                // nextAvailableAddress takes a starting address here; starting from 0 on the SCSI
                // controller, the first free slot is 1 because the data disk sits at 0.
                Assert.Equal(1, scsi.nextAvailableAddress(0));
                // VHDs yields the IDE system disk before the SCSI data disk, and Select keeps that
                // order for the comparison.
                Assert.Equal(new[] { @"D:\VMs\web01\web01.vhd Dynamic IDE 0", @"D:\VMs\web01\web01-data.vhd Fixed SCSI 0" },
                    web.VHDs.Select(v => v.Path + " " + v.VHDType + " " + v.Controller.Type + " " + v.IndexOnController));
                // ExternalDataRoot is read straight from the WMI object behind GlobalSettings
                // rather than through a typed property.
                Assert.Equal(@"D:\VMs\web01", web.GlobalSettings.LateBoundObject["ExternalDataRoot"]);

                // Both calls must return true, and the resulting states are then read through a
                // new Host.
                Assert.True(web.turnOff());
                Assert.True(Hv1().findVMByName("db01").turnOn());
                Host again = Hv1();
                Assert.Equal(new[] { VirtualComputer.State.Disabled, VirtualComputer.State.Enabled },
                    new[] { again.findVMByName("web01").CurrentState, again.findVMByName("db01").CurrentState });
                // The VM list reports the virtual processors, not the settings objects holding them.
                VMInfo db = new HyperVWrapper(again).convertVirtualMachineToVMInfo(again.findVMByName("db01"), true);
                // State is the VMInfo form of Enabled, VMState.Running, and CpuNum is compared as
                // the long 4L, since a boxed int and a boxed long are not equal.
                Assert.Equal(new object[] { VMState.Running, 4L }, new object[] { db.State, db.CpuNum });
            }
        }

        private static Host Hv2()
        {
            return new Host(new ConnectionContext("hv2", "administrator", "pw"));
        }

        [Fact]
        public void A2012R2MachineIsInspectedAndItsMemoryAndProcessorsChanged()
        {
            using (new FreshSamples())
            {
                VirtualMachine app = Hv2().findVMByName("app01");
                Assert.Equal(new object[] { VirtualComputer.State.Enabled, false, 4096UL, 2, "Network Adapter" },
                    new object[] { app.CurrentState, app.isGen2(), app.Memory.Settings.VirtualQuantity, app.Processors.Count, Assert.Single(app.NICs).Name });
                // Size is in bytes: 137438953472 is 128 × 2^30, that is, 128 GiB.
                Assert.Equal(new[] { @"D:\VMs\app01\app01.vhdx Dynamic IDE 137438953472" },
                    app.VHDs.Select(v => v.Path + " " + v.VHDType + " " + v.Controller.Type + " " + v.Size));

                // Both setters act on app, and the results are read from a new lookup so that they
                // show what the host stored.
                app.setStaticMemoryMB(8192);
                app.setProcessorCount(4);
                VirtualMachine after = Hv2().findVMByName("app01");
                Assert.Equal(new object[] { 8192UL, 4 }, new object[] { after.Memory.Settings.VirtualQuantity, after.Processors.Count });
            }
        }

        [Fact]
        public void MemoryProcessorsAndNICsAreChanged()
        {
            using (new FreshSamples())
            {
                VirtualMachine db = Hv1().findVMByName("db01");
                // The rename is checked below by ID: the machine is then found under db02 and
                // keeps the same identity.
                db.rename("db02");
                db.setStaticMemoryMB(2048);
                db.setProcessorCount(2);
                db.addNIC();
                // hv1 has 8 logical processors: Hyper-V refuses a ninth virtual one (32773).
                Assert.EndsWith("32773", Assert.Throws<Exception>(() => db.setProcessorCount(9)).Message);

                VirtualMachine after = Hv1().findVMByName("db02");
                Assert.Equal(db.ID, after.ID);
                // The refused request for nine processors left the count at 2, the value set
                // before it.
                Assert.Equal(new object[] { 2048UL, 2 }, new object[] { after.Memory.Settings.VirtualQuantity, after.Processors.Count });
                // The added NIC comes after the existing legacy adapter, under the name New
                // Virtual NIC.
                Assert.Equal(new[] { "Legacy Network Adapter", "New Virtual NIC" }, after.NICs.Select(n => n.Name));
            }
        }

        [Fact]
        public void AMachineIsCreatedExportedAndDeleted()
        {
            using (new FreshSamples())
            {
                Host host = Hv1();
                // The last argument is the generation, 1 here, and the two nulls fill the optional
                // arguments; the new machine starts Disabled.
                VirtualMachine vm = VirtualMachine.CreateVM(host, "new01", null, null, 1);
                Assert.Equal(new object[] { "new01", VirtualComputer.State.Disabled }, new object[] { vm.Name, vm.CurrentState });
                Assert.Equal(vm.ID, Hv1().findVMByName("new01").ID);
                // A snapshot without disks has nothing to merge: Hyper-V removes it at once, with no job.
                vm.deleteVMSnapshot(new Snapshot(vm, vm.snapshotVM()), false);
                // refresh re-reads the machine, so Snapshots reflects the deletion.
                vm.refresh();
                Assert.Empty(vm.Snapshots);

                // An export holds the machine's settings and, with its storage, copies of its disk files.
                Directory.CreateDirectory(@"\\hv1\D$\VMs\web01");
                File.WriteAllText(@"\\hv1\D$\VMs\web01\web01.vhd", "system");
                File.WriteAllText(@"\\hv1\D$\VMs\web01\web01-data.vhd", "data");
                VirtualMachine web = host.findVMByName("web01");
                // The third argument differs between the two exports: true for web01, whose export
                // then holds a Virtual Hard Disks folder, and false for new01, whose export holds
                // only Virtual Machines.
                VirtualMachine.ExportVM(web, @"D:\Export", true, false, true, 0, null);
                VirtualMachine.ExportVM(vm, @"D:\Export", false, false, true, 0, null);
                // The settings file is named after the machine ID with .exp appended, and it
                // records the source path of the data disk.
                Assert.Contains(@"D:\VMs\web01\web01-data.vhd", File.ReadAllText(@"\\hv1\D$\Export\web01\Virtual Machines\" + web.ID + ".exp"));
                // The copies keep their file names, so each is found by Path.GetFileName of its
                // source path and must hold the text written earlier.
                Assert.Equal(new[] { "system", "data" }, web.VHDs.Select(v => File.ReadAllText(@"\\hv1\D$\Export\web01\Virtual Hard Disks\" + Path.GetFileName(v.Path))));
                Assert.Equal(new[] { "Virtual Machines" }, Directory.GetDirectories(@"\\hv1\D$\Export\new01").Select(Path.GetFileName));

                VirtualMachine.DeleteVM(vm);
                // Once new01 is deleted, only the two sample machines remain, in this order.
                Assert.Equal(new[] { "web01", "db01" }, Hv1().VMs.Select(v => v.Name));
                // Neither a machine that is gone (32773) nor one whose disk file is missing (32768) is exported.
                Assert.EndsWith("32773", Assert.Throws<Exception>(() => VirtualMachine.ExportVM(vm, @"D:\Export", false, false, true, 0, null)).Message);
                File.Delete(@"\\hv1\D$\VMs\web01\web01.vhd");
                Assert.EndsWith("32768", Assert.Throws<Exception>(() => VirtualMachine.ExportVM(web, @"D:\Export", true, false, true, 0, null)).Message);
                // The export and disk folders made here are removed so that later tests do not see
                // them.
                Directory.Delete(@"\\hv1\D$\Export", true);
                Directory.Delete(@"\\hv1\D$\VMs\web01", true);
            }
        }

        [Fact]
        public void AGeneration2MachineIsCreatedOnA2012R2Host()
        {
            using (new FreshSamples())
            {
                VirtualMachine vm = VirtualMachine.CreateVM(Hv2(), "new02", null, null, 2);
                VirtualMachine found = Hv2().findVMByName("new02");
                Assert.Equal(new object[] { vm.ID, true }, new object[] { found.ID, found.isGen2() });
            }
        }

        [Fact]
        public void SnapshotsAreTakenListedAndDeleted()
        {
            using (new FreshSamples())
            {
                VirtualMachine web = Hv1().findVMByName("web01");
                Assert.Empty(web.Snapshots);
                // Each snapshotVM call returns the settings of the snapshot it took; only their
                // InstanceIDs are kept, to compare with a later lookup.
                string first = web.snapshotVM().InstanceID;
                string second = web.snapshotVM().InstanceID;

                VirtualMachine again = Hv1().findVMByName("web01");
                // Snapshots lists the oldest first, so first comes before second.
                Assert.Equal(new[] { first, second }, again.Snapshots.Select(s => s.Settings.InstanceID));
                // A snapshot holds the machine's disks and follows the one before it.
                Assert.Equal(new[] { @"D:\VMs\web01\web01.vhd", @"D:\VMs\web01\web01-data.vhd" }, again.Snapshots[1].VHDs.Select(v => v.Path));
                // The link runs both ways: second's Parent is first, and first's Child is second.
                Assert.Equal(new[] { first, second }, new[] { again.Snapshots[1].Parent.InstanceID, again.Snapshots[0].Child.InstanceID });
                // The older snapshot is deleted, and after refresh only second is left.
                again.deleteVMSnapshot(again.Snapshots[0], false);
                again.refresh();
                Assert.Equal(second, Assert.Single(again.Snapshots).Settings.InstanceID);
            }
        }

        [Fact]
        public void A2012R2SnapshotIsTakenAndFoundAsTheLastOne()
        {
            using (new FreshSamples())
            {
                VirtualMachine app = Hv2().findVMByName("app01");
                string first = app.snapshotVM().InstanceID;
                VirtualSystemSettingData second = app.snapshotVM();
                Assert.NotEqual(first, second.InstanceID);
                // Under hv2 a snapshot's settings carry this VirtualSystemType, read from the
                // underlying WMI object.
                Assert.Equal("Microsoft:Hyper-V:Snapshot:Realized", second.LateBoundObject["VirtualSystemType"]);
                Assert.Equal(new[] { @"D:\VMs\app01\app01.vhdx" }, new Snapshot(app, second).VHDs.Select(v => v.Path));

                app.deleteVMSnapshot(new Snapshot(app, second), false);
                // With second deleted, GetLastSnapshot, called on the raw computer-system object,
                // returns first as the latest snapshot.
                Assert.Equal(first, HVWmiUtils.GetLastSnapshot(app.ComputerSystem.LateBoundObject)["InstanceID"]);
            }
        }
    }
}
