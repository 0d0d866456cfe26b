using System.Diagnostics;
using System.IO;
using System.Linq;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>
    /// The update checks go to the vendor's https address through the proxy the settings name: the
    /// vendor stand-in is that proxy and ends the tunnel in TLS with a certificate made here, which
    /// only the checking program trusts (its Mono trust folder lies under its own XDG_CONFIG_HOME).
    /// </summary>
    public class UpdateCheckerTests
    {
        private const string WebKey = "WEB_KEY_PLACEHOLDER";

        private static string openssl(string args)
        {
            var start = new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output.Trim();
            }
        }

        /// <summary>A certificate for the vendor's host in dir/tls.pem (with its key); answers the
        /// XDG_CONFIG_HOME under which Mono trusts it.</summary>
        private static string makeCertificate(string dir)
        {
            string cert = Path.Combine(dir, "cert.pem"), key = Path.Combine(dir, "key.pem");
            openssl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=www.vendor.example -addext subjectAltName=DNS:www.vendor.example -keyout " + key + " -out " + cert);
            File.WriteAllText(Path.Combine(dir, "tls.pem"), File.ReadAllText(cert) + File.ReadAllText(key));
            string config = Path.Combine(dir, "config"), trust = Path.Combine(config, ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            File.Copy(cert, Path.Combine(trust, openssl("x509 -hash -noout -in " + cert) + ".0"));
            return config;
        }

        [Fact]
        public void VersionChecksStatsAndUninstallNoticeReachTheVendorOverHttpsThroughTheProxy()
        {
            using (var db = new ProductDb())
            {
                string config = makeCertificate(db.BasePath), store = Path.Combine(db.BasePath, "vendor");
                using (var vendor = new StandIn("stubs/VendorServer/vendor_server.py", store + " 7 http://www.vendor.example/alike.exe 3 " + Path.Combine(db.BasePath, "tls.pem")))
                {
                    db.Exec("INSERT INTO settings (name, value) VALUES ('installID', 'INSTALL-1'), ('useManualProxy', 'true'), ('proxyHost', '127.0.0.1'), ('proxyPort', @p0)", vendor.Port.ToString());
                    // Four calls in one program: more than the two connections a host gets, each freed when its response closes.
                    string output = db.Run(@"string url = """"; int v = 1;
                        NimbusCommon.UpdateChecker.getCurrentAppVersion(ref url, ref v, new System.Collections.Generic.List<int> { 3, 5 });
                        string abdUrl = """";
                        int abd = NimbusCommon.UpdateChecker.getCurrentABDVersion(ref abdUrl, 0);
                        NimbusCommon.UpdateChecker.submitStats(new NimbusCommon.AlikeStats(), 7);
                        NimbusCommon.UpdateChecker.submitUninstallNotice();
                        System.Console.Write(v + ""|"" + url + ""|"" + abd + ""|"" + abdUrl);", "XDG_CONFIG_HOME=" + config);

                    // The agent update is fetched over https, as the checks are.
                    Assert.Equal("7|http://www.vendor.example/alike.exe|3|https://www.vendor.example/download/addons/alikeAgent2.current", output);
                    string[] log = File.ReadAllLines(Path.Combine(store, "requests.log"));
                    Assert.Contains("CONNECT www.vendor.example:443", log);
                    string[] gets = log.Where(l => l.StartsWith("GET ")).ToArray();
                    string o = "&o=" + webCrypt.getWebKey(System.Environment.MachineName, WebKey);
                    Assert.Equal(4, gets.Length);
                    Assert.StartsWith("GET /checkVersion.php?prod=alike&v=1" + o + "&k=" + webCrypt.getWebKey("3,5", WebKey) + "&i=", gets[0]);
                    Assert.Equal("GET /checkVersion.php?prod=alike_abd2", gets[1]);
                    Assert.StartsWith("GET /checkVersion.php?prod=alike&v=7" + o + "&i=", gets[2]);
                    Assert.EndsWith("&s=" + webCrypt.getWebKey(new AlikeStats().getString(), WebKey) + "&n=1", gets[2]);
                    Assert.StartsWith("GET /checkVersion.php?prod=alike&d=1&i=", gets[3]);
                }
            }
        }
    }
}
