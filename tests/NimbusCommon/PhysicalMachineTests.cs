using System;
using System.IO;
using NimbusCommon.Physical;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>The checks Physical.Computer makes on a machine before a backup, and its remote file system.</summary>
    [Collection(WmiSamples.Name)]
    public class PhysicalMachineTests
    {
        [Fact]
        public void ChecksReadTheMachinesOsStorageDriversAndShadowCopyServices()
        {
            WmiSamples.Use(WmiSamples.Folder);
            var c = new Computer { ComputerName = "phys1" };
            c.testConnections();
            c.populateInfo();
            c.isOSSupported();
            c.checkRequiredServices();
            Assert.Equal(new[] { true, false, false, true }, new[] { c.isAtapiEnabled(), c.isIntelIdeEnabled(), c.isPCIIdeEnabled(), c.isAHCIenabled() });
            // A driver the machine does not have counts as not started at boot.
            Assert.Equal(4, c.getRegServiceValue("nosuch", "Start"));
        }

        [Fact]
        public void ChecksRefuseAnUnreachableMachineAnOldServicePackAndADisabledShadowCopyService()
        {
            string folder = Path.Combine(Path.GetTempPath(), "samples-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string phys1 = File.ReadAllText(Path.Combine(WmiSamples.Folder, "phys1.xml"));
            File.WriteAllText(Path.Combine(folder, "phys1.xml"), phys1.Replace("Windows Server 2008 R2 Standard </Caption>", "Windows XP Professional</Caption>")
                .Replace("<State>Stopped</State>\n      <StartMode>Manual</StartMode>", "<State>Stopped</State>\n      <StartMode>Disabled</StartMode>"));
            try
            {
                WmiSamples.Use(folder);
                Assert.Equal("Failed to connect due to network or firewall error",
                    Assert.Throws<Exception>(() => new Computer { ComputerName = "nosuch" }.testConnections()).Message);
                var c = new Computer { ComputerName = "phys1" };
                c.populateInfo();
                Assert.Equal("Operating System service pack level (1) is unsupported", Assert.Throws<Exception>(() => c.isOSSupported()).Message);
                Assert.Equal("Volume Shadow Copy service is not enabled", Assert.Throws<Exception>(() => c.checkRequiredServices()).Message);
            }
            finally
            {
                WmiSamples.Use(WmiSamples.Folder);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheMachinesFilesAreFoundByItsOwnPaths()
        {
            WmiSamples.Use(WmiSamples.Folder);
            string share = @"\\phys1\admin$\rfs";
            Directory.CreateDirectory(share + @"\a");
            Directory.CreateDirectory(share + @"\b");
            File.WriteAllText(share + @"\f.txt", "x");
            try
            {
                var c = new Computer { ComputerName = "phys1" };
                c.testConnections();
                Assert.True(c.remoteDirectoryExists(@"C:\Windows\rfs\"));
                Assert.False(c.remoteDirectoryExists(@"C:\Windows\rfs\c"));
                Assert.True(c.remoteFileExists(@"C:\Windows\rfs\f.txt"));
                Assert.False(c.remoteFileExists(@"C:\Windows\rfs\g.txt"));
                Assert.Equal(new[] { @"C:\Windows\rfs\a", @"C:\Windows\rfs\b" }, c.listDirectories(@"C:\Windows\rfs"));
            }
            finally
            {
                Directory.Delete(share, true);
            }
        }
    }
}
