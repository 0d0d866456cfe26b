/*
 * Runs Physical.Computer's pre-backup checks against WMI sample files in place of a live machine
 * named phys1. It covers the checks that pass, the refusals of an unreachable machine, an old
 * service pack and a disabled shadow copy service, and file lookups. In those lookups, the
 * machine's C:\Windows is the share \\phys1\admin$.
 */
using System;
using System.IO;
using NimbusCommon.Physical;
using Tests.TalriRenHyperV;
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
            // The shared sample folder holds phys1.xml, which the checks below read.
            WmiSamples.Use(WmiSamples.Folder);
            var c = new Computer { ComputerName = "phys1" };
            // The calls run in this order, and none of them throws for the phys1 sample.
            c.testConnections();
            c.populateInfo();
            c.isOSSupported();
            c.checkRequiredServices();
            // In the sample, the ATAPI and AHCI drivers are enabled, and the Intel and PCI IDE
            // drivers are not.
            Assert.Equal(new[] { true, false, false, true }, new[] { c.isAtapiEnabled(), c.isIntelIdeEnabled(), c.isPCIIdeEnabled(), c.isAHCIenabled() });
            // A driver the machine does not have counts as not started at boot.
            Assert.Equal(4, c.getRegServiceValue("nosuch", "Start"));
        }

        [Fact]
        public void ChecksRefuseAnUnreachableMachineAnOldServicePackAndADisabledShadowCopyService()
        {
            // Edits a copy of phys1.xml in its own sample folder, so the shared samples stay
            // unchanged for other tests.
            using (var samples = new FreshSamples())
            {
                string phys1 = File.ReadAllText(Path.Combine(WmiSamples.Folder, "phys1.xml"));
                // Both replacements need the exact caption text, and the exact newline and
                // six-space indent between State and StartMode. Every stopped service with Manual
                // start becomes Disabled.
                File.WriteAllText(Path.Combine(samples.Folder, "phys1.xml"), phys1.Replace("Windows Server 2008 R2 Standard </Caption>", "Windows XP Professional</Caption>")
                    .Replace("<State>Stopped</State>\n      <StartMode>Manual</StartMode>", "<State>Stopped</State>\n      <StartMode>Disabled</StartMode>"));
                // A machine with no sample cannot be reached, and testConnections throws this
                // message.
                Assert.Equal("Failed to connect due to network or firewall error",
                    Assert.Throws<Exception>(() => new Computer { ComputerName = "nosuch" }.testConnections()).Message);
                var c = new Computer { ComputerName = "phys1" };
                // populateInfo works here without a prior testConnections.
                c.populateInfo();
                // The XP caption with the sample's service pack 1 is refused.
                Assert.Equal("Operating System service pack level (1) is unsupported", Assert.Throws<Exception>(() => c.isOSSupported()).Message);
                // Once disabled, the Volume Shadow Copy service fails the service check.
                Assert.Equal("Volume Shadow Copy service is not enabled", Assert.Throws<Exception>(() => c.checkRequiredServices()).Message);
            }
        }

        [Fact]
        public void TheMachinesFilesAreFoundByItsOwnPaths()
        {
            WmiSamples.Use(WmiSamples.Folder);
            string id = Guid.NewGuid().ToString("N");
            // The random folder under admin$ is what the Computer sees as C:\Windows plus the same
            // name.
            string share = @"\\phys1\admin$\" + id;
            Directory.CreateDirectory(share + @"\a");
            Directory.CreateDirectory(share + @"\b");
            File.WriteAllText(share + @"\f.txt", "x");
            try
            {
                var c = new Computer { ComputerName = "phys1" };
                c.testConnections();
                string dir = @"C:\Windows\" + id;
                // A directory path with a trailing backslash is still found.
                Assert.True(c.remoteDirectoryExists(dir + @"\"));
                Assert.False(c.remoteDirectoryExists(dir + @"\c"));
                Assert.True(c.remoteFileExists(dir + @"\f.txt"));
                Assert.False(c.remoteFileExists(dir + @"\g.txt"));
                // Only the two subfolders are listed, as full paths in the machine's own form;
                // f.txt is left out.
                Assert.Equal(new[] { dir + @"\a", dir + @"\b" }, c.listDirectories(dir));
            }
            finally
            {
                // Removes the test folder from the share even when an assert fails.
                Directory.Delete(share, true);
            }
        }
    }
}
