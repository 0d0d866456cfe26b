using System;
using NimbusCommon;
using TalriRen.HyperV;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>HyperVTool's jobs that need no agent tools on the machines.</summary>
    [Collection(WmiSamples.Name)]
    public class HyperVToolTests
    {
        [Fact]
        public void ARunningMachinesAccessAddressIsItsGuestsIPv4()
        {
            WmiSamples.Use(WmiSamples.Folder);
            HostServer hv1 = new HostServer(1, "hv1", "administrator", "pw", VirtType.HyperV, true);
            Assert.Equal("127.0.0.1", new HyperVTool().getAccessIP(hv1, "6A1C5B9E-3F2D-4E8A-9B7C-1D2E3F4A5B6C"));
            Assert.Equal("Q-Hybrid unavailable, VM is not online.",
                Assert.Throws<Exception>(() => new HyperVTool().getAccessIP(hv1, "B2D4F6A8-1C3E-4A5B-8D7F-9E0A1B2C3D4E")).Message);
        }
    }
}
