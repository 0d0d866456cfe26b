using System;
using System.IO;
using Tests.NimbusCommon;

namespace Tests.TalriRenHyperV
{
    /// <summary>
    /// A copy of stubs/Wmi/samples in a temp folder, used by the WMI stand-in until disposed: the
    /// stand-in keeps changes per description file, so a test that changes a machine starts fresh.
    /// </summary>
    public sealed class FreshSamples : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));

        public FreshSamples()
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(WmiSamples.Folder, "*.xml"))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            WmiSamples.Use(Folder);
        }

        public void Dispose()
        {
            WmiSamples.Use(WmiSamples.Folder);
            Directory.Delete(Folder, true);
        }
    }
}
