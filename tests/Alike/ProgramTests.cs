using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using NimbusCommon;
using Tests.NimbusCommon;
using Xunit;

namespace Tests.Alike
{
    /// <summary>
    /// The program as its users run it: Alike.exe started from its own folder under a terminal
    /// (script), its prompts answered by keys, on the sample DB (stubs/sample/sample.sql) with the
    /// stand-ins of XenServer, WMI and the vendor's server.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so every test gets its own
        /// database and base folder.
        /// </summary>
        private readonly ProductDb m_db = new ProductDb();

        public ProgramTests()
        {
            // The test's own folder holds the program and everything beside it.
            string bin = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location);
            // Copies every file except .pdb files. File.Copy is called without overwrite, so a
            // file of the same name already in BasePath makes the constructor throw.
            foreach (string f in Directory.GetFiles(bin).Where(f => !f.EndsWith(".pdb")))
            {
                File.Copy(f, Path.Combine(m_db.BasePath, Path.GetFileName(f)));
            }
        }

        private void loadSample(int xenPort, int vendorPort)
        {
            m_db.Exec(File.ReadAllText(Path.Combine(StandIn.RepoRoot, "stubs", "sample", "sample.sql")));
            m_db.Exec("UPDATE host SET port = @p0 WHERE port = 18090", xenPort);
            // The settings table stores the proxy port as text; for example, port 40123 is written
            // as the string '40123'.
            m_db.Exec("UPDATE settings SET value = @p0 WHERE name = 'proxyPort'", vendorPort.ToString());
        }

        /// <summary>
        /// Runs the program with the keys typed ahead, from its folder or the one given; returns
        /// its exit code. registry: the folder of Mono's machine-wide registry (HKLM), if not its own.
        /// </summary>
        private int run(string keys, out string output, string folder = null, string registry = null)
        {
            // script -q stays quiet, -e returns the child's exit code as its own, and -c runs the
            // command. The typescript goes to /dev/null, so nothing is recorded. Because of -e,
            // the exit codes asserted below are Alike's.
            ProcessStartInfo start = new ProcessStartInfo("script", "-qec \"mono " + Path.Combine(m_db.BasePath, "Alike.exe") + "\" /dev/null");
            start.WorkingDirectory = folder ?? m_db.BasePath;
            if (registry != null)
            {
                // Points Mono's registry at the given folder, so HKLM lookups and writes go there
                // instead of the default location.
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            }
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            // Makes Mono accept backslashes and ignore letter case in file paths, as the program
            // expects on Windows.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["WMI_STANDIN_DIR"] = WmiSamples.Folder;
            using (Process p = Process.Start(start))
            {
                // All keys are written first and standard input is then closed, so the program
                // sees end of input after the typed answers. Output is read to the end before
                // waiting, so a full pipe cannot stall the child.
                p.StandardInput.Write(keys);
                p.StandardInput.Close();
                output = p.StandardOutput.ReadToEnd();
                // If the program has not ended after two minutes, the test fails here.
                Assert.True(p.WaitForExit(120000), "the program did not end");
                return p.ExitCode;
            }
        }

        private string report()
        {
            // DecryptRJ256 is looked up as a public static method on Alike.Program and invoked
            // with a null target, so the report is decrypted exactly as the program itself would
            // decrypt it.
            MethodInfo decrypt = typeof(global::Alike.FormUpload).Assembly.GetType("Alike.Program").GetMethod("DecryptRJ256");
            string encrypted = File.ReadAllText(Path.Combine(m_db.BasePath, "AlikeLicenseReport.dat"));
            // TrimEnd removes the trailing NUL characters left in the decrypted text.
            return ((string)decrypt.Invoke(null, new object[] { "REPLACE_WITH_32_CHAR_KEY________", "REPLACE_WITH_32_CHAR_IV_________", encrypted })).TrimEnd('\0');
        }

        [Fact]
        public void ReportOfTheSampleSiteIsEncryptedAndUploadedThroughTheProxy()
        {
            using (StandIn xen = new StandIn("stubs/XenServerHost/xenhost.py", ""))
            using (StandIn vendor = new StandIn("stubs/VendorServer/vendor_server.py", Path.Combine(m_db.BasePath, "uploads")))
            {
                loadSample(xen.Port, vendor.Port);
                string output;
                // The keys y and y answer yes twice. The second answer is the one that decides
                // submission, as the y n case below shows.
                Assert.Equal(0, run("yy ", out output));

                // Unreachable hosts are reported, but the run still completes with exit code 0.
                Assert.Contains("Failed to connect to host: localhost", output);
                Assert.Contains("Failed to connect to host: hv-offline", output);
                Assert.Contains("Complete.", output);

                // Splitting on both CRLF and LF and dropping empty entries makes the line count
                // independent of line endings. The first line holds the current time, so only its
                // prefix is checked.
                string[] lines = report().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.StartsWith("time:", lines[0]);
                Assert.Equal("installid:SAMPLE-INSTALL-0001", lines[1]);
                // The stored key does not decode, so no key line; the pool's licensed host is
                // flagged, its other host is not; physical hosts are probed but not written.
                string xenType = VirtType.XenServer.ToString();
                Assert.Equal("host:1|xen-a|a1f0c3d2-6e4b-4f1a-8c9d-0b1e2f3a4b5c|5e4c1c7a-0b6d-4d7e-9a51-3f2a8c0d1e01|" + xenType
                    + "|XenServer 6.2.0|2|8|Intel(R) Xeon(R) CPU E5-2609 0 @ 2.40GHz|2394", lines[2]);
                Assert.Equal("host:0|xen-b|b2e1d4c3-7f5a-4e2b-9d0e-1c2f3a4b5c6d|5e4c1c7a-0b6d-4d7e-9a51-3f2a8c0d1e01|" + xenType
                    + "|XenServer 6.2.0|1|4|AMD Opteron(tm) Processor 4284|3000", lines[3]);
                // For hv1 only the start of the line up to the GUID is compared, and without
                // regard to case, so the GUID's letter case does not matter.
                Assert.StartsWith("host:1|hv1|" + WmiSamples.GuidOf("hv1") + "|", lines[4], StringComparison.OrdinalIgnoreCase);
                Assert.Equal("host:1|hv2|" + WmiSamples.GuidOf("hv2") + "|hv2|" + VirtType.HyperV
                    + "|6.3.9600|2|32|Intel64 Family 6 Model 85 Stepping 4|2095", lines[5]);
                // Exactly six lines: time, install id and four hosts.
                Assert.Equal(6, lines.Length);

                string upload = Path.Combine(m_db.BasePath, "uploads", "upload-0");
                Assert.Equal("true", File.ReadAllText(Path.Combine(upload, "licenseReport")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(m_db.BasePath, "AlikeLicenseReport.dat")), File.ReadAllBytes(Path.Combine(upload, "uploaded")));
            }
        }

        [Fact]
        public void AnsweringNoLeavesTheReportToMail()
        {
            // Nothing listens on either port, so every host fails to connect, yet the report is
            // still written and left unsent.
            loadSample(StandIn.FreePort(), StandIn.FreePort());
            string output;
            Assert.Equal(0, run("yn ", out output));
            Assert.Contains("File not submitted.", output);
            Assert.StartsWith("time:", report());
        }

        [Fact]
        public void FailedSubmissionPrintsTheErrorAndExitsWith2()
        {
            // Nothing listens at the proxy's port.
            loadSample(StandIn.FreePort(), StandIn.FreePort());
            string output;
            // A submission that cannot reach the proxy makes the program exit with code 2 instead
            // of 0.
            Assert.Equal(2, run("yy ", out output));
            Assert.Contains("An error was encountered!", output);
        }

        [Fact]
        public void WithoutADatabaseItAsksForOneAndExits()
        {
            // Without the database file, the program asks whether to create one or exit. The key x
            // is not one of the choices (C or E).
            File.Delete(Path.Combine(m_db.BasePath, "DBs", "nimbusdb.db"));
            string output;
            Assert.Equal(0, run("xc", out output));
            Assert.Contains("Please select (C\\E)", output);
            Assert.Contains("No database file found!", output);

            // Choosing e ends the program with code 0 before it ever asks Proceed?.
            Assert.Equal(0, run("e", out output));
            Assert.Contains("Exiting", output);
            Assert.DoesNotContain("Proceed?", output);
        }

        [Fact]
        public void StartedFromAnotherFolderWithoutRightsToTheRegistryItUsesTheDatabaseBesideIt()
        {
            loadSample(StandIn.FreePort(), StandIn.FreePort());
            string other = Directory.CreateDirectory(Path.Combine(m_db.BasePath, "other")).FullName;
            // A file where HKLM\Software would be: no key can be made there, as without administrator rights.
            string registry = Directory.CreateDirectory(Path.Combine(m_db.BasePath, "registry", "LocalMachine")).Parent.FullName;
            File.WriteAllText(Path.Combine(registry, "LocalMachine", "software"), "");
            string output;
            // The working folder is other, not the program's folder. The final e is typed in case
            // the program asks for a database choice.
            Assert.Equal(0, run("yn e", out output, other, registry));
            Assert.Contains("Found existing DB in local folder.", output);
            Assert.Contains("File not submitted.", output);
            // The report is written to the working folder, not beside the executable.
            Assert.True(File.Exists(Path.Combine(other, "AlikeLicenseReport.dat")));
        }

        public void Dispose()
        {
            m_db.Dispose();
        }
    }
}
