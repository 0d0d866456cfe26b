using System;
using System.IO;
using System.Linq;
using System.Xml;
using NimbusCommon;
using TalriRen.HyperV;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    [Collection(WmiSamples.Name)]
    public class HyperVWrapperTests
    {
        /// <summary>
        /// Builds a HostServer with ID 1 for the named host and fills it through a new wrapper.
        /// populateHostServer takes it by ref, so whatever reference it leaves is the one returned.
        /// The wrapper is handed out for the pool calls.
        /// </summary>
        private static HostServer populated(string name, out HyperVWrapper hw)
        {
            HostServer host = new HostServer(1, name, "administrator", "pw", VirtType.HyperV, true);
            hw = new HyperVWrapper(host);
            hw.populateHostServer(ref host);
            return host;
        }

        [Fact]
        public void AHostServerIsFilledWithTheHostsSummaryPoolAndGuests()
        {
            WmiSamples.Use(WmiSamples.Folder);
            HyperVWrapper hw;
            HostServer host = populated("hv1", out hw);

            Assert.Equal(new object[] { "hv1", WmiSamples.GuidOf("hv1"), "hv1", VirtType.HyperV, "6.1.7601" },
                new object[] { host.Name, host.UUID, host.PoolID, host.Type, host.SoftwareInfo });
            // The OS version, not its service pack (1.0).
            Assert.Equal(new[] { 6, 1 }, new[] { host.VersionMajor, host.VersionMinor });
            Assert.Equal(new[] { 2, 8, 2400 }, new[] { host.socketNum, host.CpuNum, host.CpuSpeed });
            // TrimEnd leaves trailing whitespace in the processor name out of the comparison.
            Assert.Equal("Intel64 Family 6 Model 44 Stepping 2", host.CpuInfo.TrimEnd());
            // Free memory is counted in KB.
            Assert.Equal(new[] { 34359738368L, 34359738368L - 25165824L * 1024 }, new[] { host.TotalMemory, host.UsedMemory });
            // The guests come in the order the samples list them, web01 then db01.
            Assert.Equal(new[] { "web01", "db01" }, host.guests.Select(g => g.Name));

            // Not clustered: a pool of its own.
            XenPool pool = hw.getPool();
            // An unclustered host is a pool of its own: UUID, name and master are all hv1, and HA
            // is off.
            Assert.Equal(new object[] { "hv1", "hv1", "hv1", false }, new object[] { pool.UUID, pool.Name, pool.MasterHost, pool.HaEnabled });
            HostServer inPool = Assert.Single(hw.getHostsInPool());
            // The one pool host carries hv1's UUID and both guests.
            Assert.Equal(new object[] { "hv1", host.UUID, 2 }, new object[] { inPool.Name, inPool.UUID, inPool.guests.Count });
        }

        [Fact]
        public void TheVMListHoldsEveryGuestWithItsDisksAndNICsWhereverTheHostIsListed()
        {
            // WMI promises no order: here the host's own computer system comes after its guests.
            using (var samples = new FreshSamples())
            {
                // Loaded from the shared samples and saved into the copy. AppendChild on a node
                // already in the tree moves it to the end of its parent, behind the guests.
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(WmiSamples.Folder, "hv1.xml"));
                XmlNode hostSystem = doc.SelectSingleNode("//Msvm_ComputerSystem[@id='host']");
                hostSystem.ParentNode.AppendChild(hostSystem);
                doc.Save(Path.Combine(samples.Folder, "hv1.xml"));

                HyperVWrapper hw = new HyperVWrapper(new HostServer(1, "hv1", "administrator", "pw", VirtType.HyperV, true));
                VMInfo[] vms = hw.getAllVMs().ToArray();

                // Only the two guests are listed, in order, even though the host entry now comes
                // last.
                Assert.Equal(new[] { "web01", "db01" }, vms.Select(v => v.Name));
                VMInfo web = vms[0], db = vms[1];
                Assert.Equal(new object[] { "6A1C5B9E-3F2D-4E8A-9B7C-1D2E3F4A5B6C", VMState.Running, 4096L, "hv1", VirtType.HyperV },
                    new object[] { web.Guid, web.State, web.Memory, web.PoolID, web.virtType });
                Assert.Equal(new[] { "127.0.0.1" }, web.Ips);
                // An IDE disk is placed by its controller's number, a SCSI disk by its controller's id.
                Assert.Equal(new[] { "0 42949672960", "3C5D7E9F-1A2B-4C3D-9E8F-7A6B5C4D3E2F 107374182400" },
                    web.Disks.Select(d => d.position + " " + d.size));
                // A VM's size is the sum of its disks: 40 GiB + 100 GiB = 150 GiB.
                Assert.Equal(42949672960L + 107374182400L, web.Size);
                Assert.Equal("Network Adapter 00155D010A01", string.Join(",", web.NICs.Select(n => n.name + " " + n.mac)));

                // db01 is halted, with 8192 memory and a single 60 GiB disk (64424509440 bytes).
                Assert.Equal(new object[] { VMState.Halted, 8192L, 64424509440L }, new object[] { db.State, db.Memory, db.Size });
                // db01's only disk is identified by the full device ID string the samples give.
                Assert.Equal("Microsoft:B2D4F6A8-1C3E-4A5B-8D7F-9E0A1B2C3D4E\\83F8638B-8DCA-4152-9EDA-2CA8B33039B4\\0\\0\\L",
                    Assert.Single(db.Disks).vdiUUID);
                Assert.Equal("Legacy Network Adapter 00155D010A02", string.Join(",", db.NICs.Select(n => n.name + " " + n.mac)));
            }
        }

        [Fact]
        public void AWindowsServer2012R2HostAndItsGuestAreReadThroughTheV2Namespace()
        {
            WmiSamples.Use(WmiSamples.Folder);
            HyperVWrapper hw;
            // hv2 is filled the same way as hv1, though its data comes through the v2 namespace.
            HostServer host = populated("hv2", out hw);

            // The version 6.3.9600 is split into major 6 and minor 3.
            Assert.Equal(new object[] { WmiSamples.GuidOf("hv2"), "6.3.9600", 6, 3, 2, 32 },
                new object[] { host.UUID, host.SoftwareInfo, host.VersionMajor, host.VersionMinor, host.socketNum, host.CpuNum });
            VMInfo app = Assert.Single(host.guests);
            Assert.Equal(new object[] { "app01", "C3E5A7B9-2D4F-4B6A-9C8E-0F1A2B3C4D5E", VMState.Running, 4096L, 2L, "127.0.0.1" },
                new object[] { app.Name, app.Guid, app.State, app.Memory, app.CpuNum, string.Join(",", app.Ips) });
            // The VHDX disk by its IDE controller's number and the size its file holds.
            Assert.Equal("0 137438953472 Hard Disk Image", string.Join(",", app.Disks.Select(d => d.position + " " + d.size + " " + d.label)));
            // 137438953472 bytes is 128 GiB, the size of the single disk and so of the VM.
            Assert.Equal(137438953472L, app.Size);
            Assert.Equal("Network Adapter 00155D020B01", string.Join(",", app.NICs.Select(n => n.name + " " + n.mac)));
        }
    }
}
