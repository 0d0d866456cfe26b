using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalriRen.HyperV;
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
        [Fact]
        public void ShadowCopiesOfHostVolumesAreMadeFoundAndDeleted()
        {
            using (new FreshSamples())
            {
                File.Delete("/hv1/ShadowCopies");
                Directory.CreateDirectory(@"\\hv1\admin$\system32");
                File.Copy(Path.Combine(StandIn.RepoRoot, "stubs", "WindowsTools", "diskshadow.py"), @"\\hv1\admin$\system32\diskshadow.exe", true);
                Host host = new Host(new ConnectionContext("hv1", "administrator", "pw"));
                // C: and D:
                List<Volume> volumes = host.Volumes.Skip(1).ToList();

                VSSProvider vss = new VSSProvider(host, volumes);
                int scripts = Directory.CreateDirectory(@"\\hv1\admin$\QSI\vss").GetFiles().Length;
                vss.createShadowCopies(7);
                ShadowCopy d = vss.getShadowCopyForVolume(volumes[1]);
                Assert.Equal(new[] { "qsi_7_1", volumes[1].ID }, new[] { d.ExposeName, d.Volume.ID });
                Assert.Equal(2, host.ShadowCopies.Count);
                // The script is gone once diskshadow ran.
                Assert.Equal(scripts, Directory.GetFiles(@"\\hv1\admin$\QSI\vss").Length);

                vss.deleteShadowCopies(7);
                Assert.Null(vss.getShadowCopyForVolume(volumes[1]));
                Assert.Empty(host.ShadowCopies);
            }
        }
    }
}
