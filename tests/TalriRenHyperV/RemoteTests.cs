/*
 * Exercises operations on hv1 over a connection context. RemoteRegistry writes, reads, lists and
 * removes a value and then its key. LocalProcess runs a diskshadow script, and the resulting
 * shadow copy is found on the host. Each test runs inside a FreshSamples scope, and the second
 * test sets an environment variable only around the process call.
 */
using System;
using System.IO;
using System.Threading;
using TalriRen.HyperV;
using TalriRen.HyperV.Computer;
using TalriRen.HyperV.Local;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.TalriRenHyperV
{
    /// <summary>The host's registry, a process started here, and share credentials.</summary>
    [Collection(WmiSamples.Name)]
    public class RemoteTests
    {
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
                // The name and the type are compared as one boxed pair, so the enum is cast to int
                // to match the int that enumValues returned.
                Assert.Equal(new object[] { "lastJob", (int)RemoteRegistry.ValueType.REG_SZ }, new object[] { Assert.Single(names), Assert.Single(types) });

                Assert.Equal(0, reg.deleteValue("lastJob"));
                // Once the value is deleted the read returns 2 instead of 0, so a missing value
                // shows up as a return code rather than an exception; enumKey gives the same 2
                // after deleteKey.
                Assert.Equal(2, reg.getStringValue("lastJob", out value));
                Assert.Equal(0, reg.deleteKey(@"Software\TalriRen"));
                Assert.Equal(2, reg.enumKey(out names));
            }
        }

        [Fact]
        public void AProcessStartsHereWithItsCommandLine()
        {
            using (new FreshSamples())
            {
                // This machine is hv1 for the stand-in; the program run is its diskshadow (stubs/WindowsTools).
                Host host = new Host(new ConnectionContext("hv1", "administrator", "pw"));
                // Credentials for the host's admin share are added first, so the copy and the file
                // writes under \\hv1\admin$ below can reach it.
                new AddShareCredentials("administrator", "pw", host.Computer.BrinodorSoftwareRemoteAdminShare).add();
                File.Delete("/hv1/ShadowCopies");
                Directory.CreateDirectory(@"\\hv1\admin$\system32");
                File.Copy(Path.Combine(StandIn.RepoRoot, "stubs", "WindowsTools", "diskshadow.py"), @"\\hv1\admin$\system32\diskshadow.exe", true);
                // The script adds the host's second volume under alias a, creates the copy and
                // exposes it as "here", the ExposeName the final assertion expects.
                File.WriteAllText(@"\\hv1\admin$\QSI\local.txt", "add volume " + host.Volumes[1].ID + " alias a\ncreate\nexpose %a% here\n");
                Environment.SetEnvironmentVariable("WMI_STANDIN_LOCAL", "hv1");
                try
                {
                    new LocalProcess(@"diskshadow.exe /s C:\Windows\QSI\local.txt").execute();
                }
                finally
                {
                    // Cleared in finally, so a failing execute does not leave the variable set for
                    // later tests.
                    Environment.SetEnvironmentVariable("WMI_STANDIN_LOCAL", null);
                }
                // Polls at most 100 times, 50 ms apart (about 5 s in all), calling refresh each
                // time so ShadowCopies is read anew; the loop stops at the first copy found.
                for (int i = 0; i < 100 && host.ShadowCopies.Count == 0; i++)
                {
                    Thread.Sleep(50);
                    host.refresh();
                }
                Assert.Equal("here", Assert.Single(host.ShadowCopies).ExposeName);
                // Removed again so later tests start with no shadow copies.
                File.Delete("/hv1/ShadowCopies");
            }
        }
    }
}
