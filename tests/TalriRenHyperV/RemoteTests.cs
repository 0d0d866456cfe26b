using System;
using System.IO;
using System.Linq;
using System.Management;
using TalriRen.HyperV;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.Local;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>The host's registry, processes started there or here, and share credentials.</summary>
    [Collection(WmiSamples.Name)]
    public class RemoteTests
    {
        private static string[] Processes(string machine)
        {
            return new ManagementObjectSearcher(new ManagementScope(@"\\" + machine + @"\root\cimv2"), new ObjectQuery("select * from Win32_Process"))
                .Get().Cast<ManagementObject>().Select(p => (string)p["CommandLine"]).ToArray();
        }

        [Fact]
        public void TheProductKeyIsMadeWrittenReadAndDeletedInTheHostsRegistry()
        {
            using (new FreshSamples())
            {
                RemoteRegistry reg = new RemoteRegistry(new Host(new ConnectionContext("hv1", "administrator", "pw")));
                string[] names;
                int[] types;
                string value;
                Assert.Equal(0, reg.enumKey(out names));
                Assert.Equal(0, reg.setStringValue("lastJob", "42"));
                Assert.Equal(0, reg.getStringValue("lastJob", out value));
                Assert.Equal("42", value);
                Assert.Equal(0, reg.enumValues(out names, out types));
                Assert.Equal(new object[] { "lastJob", (int)RemoteRegistry.ValueType.REG_SZ }, new object[] { Assert.Single(names), Assert.Single(types) });

                Assert.Equal(0, reg.deleteValue("lastJob"));
                Assert.Equal(2, reg.getStringValue("lastJob", out value));
                Assert.Equal(0, reg.deleteKey(@"Software\TalriRen"));
                Assert.Equal(2, reg.enumKey(out names));
            }
        }

        [Fact]
        public void ProcessesStartHereAndOnTheHostWithTheirScript()
        {
            using (new FreshSamples())
            {
                // This machine is hv1 for the stand-in.
                Environment.SetEnvironmentVariable("WMI_STANDIN_LOCAL", "hv1");
                try
                {
                    new LocalProcess("cmd.exe /c echo here").execute();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("WMI_STANDIN_LOCAL", null);
                }
                Assert.Equal(new[] { "cmd.exe /c echo here" }, Processes("hv1"));

                // A remote script goes to the host's admin share and the program is given its path there.
                Host host = new Host(new ConnectionContext("hv1", "administrator", "pw"));
                new AddShareCredentials("administrator", "pw", host.Computer.BrinodorSoftwareRemoteAdminShare).add();
                Directory.CreateDirectory(host.Computer.BrinodorSoftwareRemoteAdminShare + "vss");
                new BuildAndExecuteRemoteScript(host, "diskshadow.exe", TimeSpan.FromSeconds(5), "list shadows all", "vss").execute(false);
                Assert.Matches(@"^""diskshadow.exe"" /s ""C:\\Windows\\QSI\\vss\\\w+\.txt""$", Processes("hv1")[1]);
            }
        }
    }
}
