/*
 * Shows product forms and the licence control, then drives them through their controls. The splash
 * and licence tests use a product database whose key does not decode. The performance window test
 * runs a script, a missing file, a script whose child writes an error late, and XenTool, pumping
 * window events until each run finishes. The IP selector test picks an address from a dialog that
 * closes itself. Controls are found by name, so a missing or repeated name fails the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NimbusCommon;
using NimbusCommon.Forms;
using standalone;
using Xunit;

namespace Tests.NimbusCommon
{
    /// <summary>The forms and the licence control, shown under Xvfb and driven through their controls.</summary>
    public class FormsTests
    {
        /// <summary>
        /// Searches all descendants, not only direct children; Single throws on no match or
        /// several.
        /// </summary>
        private static Control find(Control parent, string name)
        {
            return parent.Controls.Find(name, true).Single();
        }

        [Fact]
        public void SplashShowsTheFreeEditionWhenNoStoredKeyDecodes()
        {
            using (var db = new ProductDb())
            {
                db.Exec("INSERT INTO product_key (productKey, installTime) VALUES ('AAAA-BBBB-CCCC', 1)");
                // The splash's FeatureManager reads the settings beside the entry assembly: run it from the base folder.
                string shown = db.Run("var s = new NimbusCommon.Forms.AlikeSplash(); s.Show(); s.setLicenseInfo(new NimbusCommon.NativeImpl(@\""
                    + db.BasePath + "\")); foreach (string n in new[] { \"edition\", \"getTrial\", \"upgradeAlike\", \"trialWarning\" }) "
                    + "{ var c = s.Controls.Find(n, true)[0]; System.Console.Write(c.Text + \"/\" + c.Visible + \";\"); } System.Console.Write(s.getDelaySeconds());");
                // Free edition: the trial link is shown, the upgrade link is hidden, there is no
                // trial warning, and the delay is 4 seconds.
                Assert.Equal("Free/True;free trial!/True;Upgrade Alike./False;/False;4", shown);
            }
        }

        [Fact]
        public void AddLicenseControlRefusesTheKeyAndStoresNothing()
        {
            using (var db = new ProductDb())
            using (var form = new Form())
            {
                var control = new AddLicenseControl();
                // setDBPath points the control at the test database, where the last check looks
                // for stored keys.
                control.setDBPath(db.BasePath);
                bool changed = false;
                control.LicenseChanged += (s, e) => changed = true;
                form.Controls.Add(control);
                form.Show();
                var activate = (Button)find(control, "button1");
                // A key of only dashes and spaces leaves the error label hidden.
                control.licenseTextBox.Text = " -- ";
                activate.PerformClick();
                Assert.False(find(control, "errorLabel").Visible);

                // The same key the other tests store, which does not decode, here with spaces
                // around it.
                control.licenseTextBox.Text = " AAAA-BBBB-CCCC ";
                activate.PerformClick();
                Assert.True(find(control, "errorLabel").Visible);
                Assert.Equal("Invalid license key provided.", find(control, "errorLabel").Text);
                Assert.False(find(control, "successLabel").Visible);
                // LicenseChanged is not raised for a refused key.
                Assert.False(changed);
                Assert.Equal(0L, db.Exec("SELECT COUNT(*) FROM product_key"));
            }
        }

        /// <summary>
        /// Shows the diagnostic window over exe for host 7 and pumps its events until it has finished and
        /// shown every line (the end of each stream too, as an empty line): newLines in all.
        /// </summary>
        private static string[] runDiagnostic(string exe, int newLines)
        {
            // The window runs exe for host "7" once it is shown.
            using (var form = new AlikePerformance(exe, "7", null))
            {
                form.Show();
                Control output = find(form, "txtStdOut"), button = find(form, "btnKill");
                // Split gives one more piece than there are newlines: "a\nb\nc\n" splits into 4
                // pieces, and 4 - 1 = 3 lines.
                Func<bool> done = () => button.Text == "Close" && output.Text.Split('\n').Length - 1 == newLines;
                Stopwatch watch = Stopwatch.StartNew();
                // Events are pumped for up to 10 seconds, so output raised from the process's
                // threads reaches the controls.
                while (!done() && watch.ElapsedMilliseconds < 10000)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.True(done(), output.Text);
                string[] shown = { find(form, "lblInformation").Text, output.Text };
                ((Button)button).PerformClick();
                Assert.True(form.IsDisposed);
                return shown;
            }
        }

        [Fact]
        public void PerformanceWindowShowsTheFiguresWithHintsAndFailsWithoutTheToolOrOnItsError()
        {
            // A unique temporary folder, deleted in the finally block.
            string dir = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string tool = Path.Combine(dir, "diag.sh");
                // The script echoes its arguments, a figure and a connection failure line; the
                // window adds a hint after that last line.
                File.WriteAllText(tool, "#!/bin/sh\necho \"args $*\"\necho \"Read 120 MB/s\"\necho \"Failed to connect to ABD\"\n");
                Process.Start("chmod", "+x " + tool).WaitForExit();

                string[] shown = runDiagnostic(tool, 9);
                Assert.Equal("ABD Diagnostic job Completed", shown[0]);
                // The window calls the tool with -P -h and the host ID.
                Assert.Contains("args -P -h 7", shown[1]);
                Assert.Contains("Read 120 MB/s", shown[1]);
                Assert.Contains("Failed to connect to ABD" + Environment.NewLine + "Please check your XenNetwork", shown[1]);

                // A tool that does not exist still ends the run, with the failed label and a
                // single line.
                shown = runDiagnostic(Path.Combine(dir, "missing"), 1);
                Assert.Equal("ABD Diagnostic failed", shown[0]);

                // An error that the tool's own child writes after the tool has exited fails the run too.
                File.WriteAllText(tool, "#!/bin/sh\n(sleep 1; echo \"No route to host\" >&2) &\n");
                shown = runDiagnostic(tool, 3);
                Assert.Equal("ABD Diagnostic failed", shown[0]);

                // XenTool writes its failure (here: no host 7 in its DB) on standard error.
                using (var db = new ProductDb())
                {
                    // XenTool's empty DB has no host 7.
                    shown = runDiagnostic(ABDDeploymentManagerTests.XenTool(db), 3);
                    Assert.Equal("ABD Diagnostic failed", shown[0]);
                    Assert.Contains("Host 7 not found", shown[1]);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void IPSelectorOffersTheLocalAddressesAndAnswersThePickedOne()
        {
            // The local addresses, in the order the selector is expected to list them.
            var ips = MiscUtil.getAllValidLocalIPs();
            using (var selector = new IPSelector())
            {
                ComboBox list = selector.Controls.OfType<ComboBox>().Single();
                Assert.Equal(ips, list.Items.Cast<string>());
                // The whole prompt shows, wrapped to the label's width.
                Label prompt = selector.Controls.OfType<Label>().Single();
                using (System.Drawing.Graphics g = prompt.CreateGraphics())
                {
                    Assert.True(g.MeasureString(prompt.Text, prompt.Font, prompt.Width).Height <= prompt.Height);
                }
                // The first address is selected before the dialog is shown.
                Assert.Equal(ips[0], selector.SelectedIP);
                // Once shown, the dialog picks the last address and clicks its accept button, so
                // ShowDialog returns without input.
                selector.Shown += (s, e) =>
                {
                    list.SelectedIndex = list.Items.Count - 1;
                    ((Button)selector.AcceptButton).PerformClick();
                };
                Assert.Equal(DialogResult.OK, selector.ShowDialog());
                Assert.Equal(ips.Last(), selector.SelectedIP);
            }
        }
    }
}
