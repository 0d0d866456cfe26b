/*
 * Connects XenWrapper to a XenServer host that the class fixture serves on a local port, then
 * checks the pool it reads back. master builds the HostServer for the pool master with a chosen
 * password and port. connect takes that object by ref, and getHostVMDetailsForTargetManager then
 * returns the pool's hosts with their CPU, memory, guests, storage and networks. A wrong password
 * and a port with nothing listening both make connect throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NimbusCommon;
using XenServer;
using Xunit;

namespace Tests.XenServer
{
    public class XenWrapperTests : IClassFixture<XenHostFixture>
    {
        private readonly XenHostFixture m_fixture;

        public XenWrapperTests(XenHostFixture fixture)
        {
            // IClassFixture gives every test in the class the same fixture instance, so both tests
            // talk to one server.
            m_fixture = fixture;
        }

        private HostServer master(string password, int port)
        {
            // Port is set after construction because the fixture picks its port at run time.
            HostServer h = new HostServer(1, "127.0.0.1", "root", password, VirtType.XenServer, true);
            h.Port = port;
            return h;
        }

        [Fact]
        public void PoolHostsAreReadFromTheConnectedHostWithTheirGuestsAndPluggedSRs()
        {
            HostServer h = master("xenpass", m_fixture.Port);
            XenWrapper xw = new XenWrapper();
            xw.connect(ref h);
            // Sorted by Name, so the order of the assertions does not depend on the order the
            // server returns hosts in.
            List<HostServer> hosts = xw.getHostVMDetailsForTargetManager().OrderBy(x => x.Name).ToList();

            Assert.Equal(new[] { "xen-a", "xen-b" }, hosts.Select(x => x.Name));
            HostServer a = hosts[0];
            Assert.Equal("a1f0c3d2-6e4b-4f1a-8c9d-0b1e2f3a4b5c", a.UUID);
            Assert.Equal("5e4c1c7a-0b6d-4d7e-9a51-3f2a8c0d1e01", a.PoolID);
            Assert.Equal(VirtType.XenServer, a.Type);
            Assert.Equal("XenServer 6.2.0", a.SoftwareInfo);
            Assert.Equal(2, a.socketNum);
            Assert.Equal(8, a.CpuNum);
            // TrimEnd removes trailing whitespace from the CPU model string before the comparison.
            Assert.Equal("Intel(R) Xeon(R) CPU E5-2609 0 @ 2.40GHz", a.CpuInfo.TrimEnd());
            Assert.Equal(2394, a.CpuSpeed);
            Assert.True(a.isMaster);
            // 12 GiB: 34359738368 is 32 × 2^30 and 21474836480 is 20 × 2^30, so the difference is
            // 32 GiB less 20 GiB.
            Assert.Equal(34359738368L - 21474836480L, a.UsedMemory);
            HostServer b = hosts[1];
            Assert.Equal("b2e1d4c3-7f5a-4e2b-9d0e-1c2f3a4b5c6d", b.UUID);
            Assert.Equal(a.PoolID, b.PoolID);
            Assert.Equal(new[] { 1, 4, 3000 }, new[] { b.socketNum, b.CpuNum, b.CpuSpeed });
            Assert.False(b.isMaster);

            // Templates and control domains are left out; a halted VM stands under its affinity host.
            VMInfo web = Assert.Single(a.guests);
            Assert.Equal("web01", web.Name);
            Assert.Equal(VMState.Running, web.State);
            VMDisk disk = Assert.Single(web.Disks);
            Assert.Equal("b3000000-0000-4000-8000-000000000001", disk.vdiUUID);
            Assert.Equal("Pool-wide network associated with eth0", Assert.Single(web.NICs).name);
            // Guest order is not fixed, so the names are sorted before they are compared.
            Assert.Equal(new[] { "db01", "test-web" }, b.guests.Select(v => v.Name).OrderBy(n => n));
            Assert.Equal(VMState.Halted, b.guests.Single(v => v.Name == "test-web").State);

            Assert.Equal(new[] { "Local storage on xen-a", "NFS VM store" }, a.SRs.Select(s => s.Id).OrderBy(n => n));
            Assert.Equal(2, b.networks.Count);
        }

        [Fact]
        public void ConnectThrowsOnWrongPasswordAndOnMissingHost()
        {
            HostServer h = master("wrong", m_fixture.Port);
            Exception refused = Assert.ThrowsAny<Exception>(() => new XenWrapper().connect(ref h));
            Assert.StartsWith("SESSION_AUTHENTICATION_FAILED", refused.Message);

            // FreePort returns a port with no server on it, so connect has no host to reach.
            HostServer none = master("xenpass", XenHostFixture.FreePort());
            Assert.ThrowsAny<Exception>(() => new XenWrapper().connect(ref none));
        }
    }
}
