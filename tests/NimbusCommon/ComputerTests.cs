/*
 * Inventories Windows machines from WMI sample answers. The first test reads a physical machine
 * saved under host 5 with an auth profile, in a separate program. It prints the machine's name,
 * GUID, OS, bits, CPU, memory, state and size, its disks with their volumes, the volume GUID of
 * C:, and its network and disk metadata. The second test rewrites the sample to a Windows 8
 * release and checks the OS, the boot mode and the system volume.
 */
using System.IO;
using NimbusCommon;
using NimbusCommon.Physical;
using Tests.TalriRenHyperV;
using Xunit;

namespace Tests.NimbusCommon
{
    [Collection(WmiSamples.Name)]
    public class ComputerTests
    {
        [Fact]
        public void APhysicalMachineIsInventoriedAsTheProgramProbesIt()
        {
            // Points WMI queries at the shared sample folder.
            WmiSamples.Use(WmiSamples.Folder);
            using (var db = new ProductDb())
            {
                // The machine as discovery saved it: under host 5, reached by its name, with a profile.
                db.Exec("INSERT INTO AUTHPROFILE (id, name, username, password, context) VALUES (2, 'phys', 'administrator', 'pw', 'WORKGROUP')");
                // accessIP holds the machine's name, by which it is reached; authProfile refers to
                // profile 2 above.
                db.Exec("INSERT INTO vm (hostID, VMName, authProfile, accessIP) VALUES (5, 'phys1', 2, 'phys1')");
                string[] lines = db.Run(@"
                    var c = new NimbusCommon.Physical.Computer(new NimbusCommon.HostServer { Id = 5 });
                    c.testConnections();
                    NimbusCommon.VMInfo v = c.getVMInfo();
                    NimbusCommon.VMMetaInfo i = c.getMetaInfo();
                    System.Console.WriteLine(string.Join(""|"", v.Name, v.Guid, v.OSDisplayName.Trim(), v.OS, c.Bits, v.CpuNum, v.Memory, v.State, v.Size));
                    foreach (var d in c.Disks) System.Console.WriteLine(d.index + "" "" + d.size + "" "" + string.Join("","", d.volumes.Select(x => x.driveLetter + ""/"" + x.label + ""/"" + x.size + ""/"" + x.free)));
                    System.Console.WriteLine(string.Join("","", v.Disks.Select(x => x.label + ""/"" + x.size)) + "" "" + c.getVolumeByDriveLetter(""C:"").guid);
                    System.Console.Write(string.Join("","", i.vifs.Select(x => x.mac + ""/"" + x.uuid)) + "" "" + string.Join("","", i.vbds.Select(x => x.size + ""/"" + x.bootable)));
                ").Split('\n');

                Assert.Equal(new[]
                {
                    "PHYS1|" + WmiSamples.GuidOf("phys1") + "|Microsoft Windows Server 2008 R2 Standard|Win2k8_R2|64|1|8589463552|Running|500105249280",
                    // The USB disk is left out (as from the size); the system partition has no letter.
                    "0 500105249280 /System Partition/104857600/0,C:/Local Volume/214748360704/161061273600,D:/Data/285250973696/71312744448",
                    @"C:/214748360704,D:/285250973696 \\?\Volume{2a4c6e81-1b3d-11e1-8f2a-806e6f6e6963}\",
                    "00:1B:21:3C:4D:5E/{3F2504E0-4F89-41D3-9A0C-0305E82C3301} 500105249280/True"
                }, lines);
            }
        }

        [Fact]
        public void AWindows8MachineThatBootsByBiosKeepsItsSystemVolume()
        {
            // The edited sample is written into this separate folder, so the shared samples stay
            // as they are.
            using (var samples = new FreshSamples())
            {
                string phys1 = File.ReadAllText(Path.Combine(WmiSamples.Folder, "phys1.xml"));
                // Only the caption and the version change, to Windows 8 Pro and 6.2.9200.
                File.WriteAllText(Path.Combine(samples.Folder, "phys1.xml"), phys1.Replace("Windows Server 2008 R2 Standard </Caption>", "Windows 8 Pro</Caption>").Replace("6.1.7601<", "6.2.9200<"));
                var c = new Computer { ComputerName = "phys1" };
                // populateInfo reads the machine by ComputerName alone, with no product database
                // set up.
                c.populateInfo();
                // Its reserved boot partition has no letter, but it is the system volume that WMI names.
                Assert.Equal(OSDetection.OSVersion.Win8, c.OS);
                Assert.Equal(BootType.BIOS, c.BootMode);
                Assert.Equal(@"\\?\Volume{2a4c6e80-1b3d-11e1-8f2a-806e6f6e6963}", c.getSystemVolumeString());
            }
        }
    }
}
