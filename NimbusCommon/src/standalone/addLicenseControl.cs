/*
 * Provides a panel where a user types a product key and activates it. The Activate handler
 * normalises the key and loads it through the native layer. It then checks the key against the
 * current primary license for edition conflicts, adds it, raises LicenseChanged and records the
 * outcome through Interop.saveJobEntryBad. The wait, error and success labels sit at nearly the
 * same spot, so the handler hides the others before showing one. setDBPath may be called first;
 * otherwise the entry assembly's directory is used and remembered.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Runtime.CompilerServices;
using NimbusCommon;
using System.Text.RegularExpressions;

namespace standalone
{
    public class AddLicenseControl : UserControl
    {
        private int serverId;
        private Label label24;
        private Button button1;
        public TextBox licenseTextBox;
        private Label waitLabel;
        private Label errorLabel;
        private Label successLabel;
        private Label label1;
        private SettingsManager settingsMan;
        private bool isEdit;
        private bool isMaster;
        private string dbPath = null;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(int hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int GetDesktopWindow();

        /// <summary>
        /// Starts with all three status labels hidden; isEdit false and isMaster true are fixed
        /// here.
        /// </summary>
        public AddLicenseControl()
        {
            isEdit = false;
            isMaster = true;
            InitializeComponent();

            waitLabel.Hide();
            errorLabel.Hide();
            successLabel.Hide();
        }
        public void clearMessages()
        {
            waitLabel.Hide();
            errorLabel.Hide();
            successLabel.Hide();
        }
        public void setDBPath(string path)
        {
            dbPath = path;
        }

        /// <summary>
        /// Backing delegate for LicenseChanged; the accessors are synchronized, so concurrent
        /// subscribe and unsubscribe calls cannot lose a handler.
        /// </summary>
        private EventHandler bn;
        public event EventHandler LicenseChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                bn += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                bn -= value;
            }
        }
      
        private void button1_Click(object sender, EventArgs e)
        {
            string licKey = licenseTextBox.Text.Trim();

            // Strips every non-word character, so "AB12-CD34 EF" becomes "AB12CD34EF"; a key that
            // is empty after this makes the click do nothing.
            Regex rgx = new Regex("\\W");
            licKey = rgx.Replace(licKey, "");

            if (licKey.Equals(""))
                return;
            if (dbPath == null)
            {
                // The resolved directory stays in dbPath, so later clicks reuse it.
                Assembly a = Assembly.GetEntryAssembly();
                dbPath = Path.GetDirectoryName(a.Location);
            }

            NativeImpl native = new NativeImpl(dbPath);
            waitLabel.Hide();
            errorLabel.Hide();
            successLabel.Hide();


            // Update repaints the label at once, because the native calls below block the UI
            // thread.
            waitLabel.Show();
            waitLabel.Update();
            ProductLicense lic = null;
            try
            {
                // A key the native layer rejects raises DaoException and is shown as invalid, with
                // no log entry.
                lic = native.loadLicenseKey(licKey);
            }
            catch (DaoException)
            {
                waitLabel.Hide();
                errorLabel.Text = "Invalid license key provided.";
                errorLabel.Show();
                errorLabel.Update();
                return;
            }

            FeatureManager featureMan = new FeatureManager(native);
            ProductLicense presentLicense = featureMan.getPrimaryLicense();
            // Rejects a non-DR key when the current primary license is DR and not a trial (a
            // lifespan of 30 counts as trial); lic is non-null here because a failed load has
            // already returned.
            if (presentLicense != null && presentLicense.Edition == EditionType.DR && lic.Edition != EditionType.DR && presentLicense.Lifespan != 30)
            {
                waitLabel.Hide();
                errorLabel.Text = "This product key (Standard) cannot be mixed with Alike DR";
                errorLabel.Show();
                errorLabel.Update();

                Interop.saveJobEntryBad(0, 1, "License activation failed! Edition: " + lic.Edition.ToString() + ", Qty: " + lic.Quantity + ".  This license is incompatible with Alike DR Edition.");
                return;
            }

            // Moving from Standard to DR needs the user's confirmation, and answering No stops
            // before anything is added.
            if (presentLicense != null && presentLicense.Edition == EditionType.Standard && lic.Edition == EditionType.DR)
            {
                String message1 = "Are you sure you want to apply this new license?";
                message1 += "\r\nBecause you cannot mix Alike edition licenses, this new license will overwrite your current licenses, and upgrade your Alike Edition to DR.";
                message1 += "\r\nPlease note, your hosts and configuration information will not be altered";
                message1 += "\r\nWould you like to continue?";
                if (MessageBox.Show(message1, "License Edition mis-match warning", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    return;
                }
            }
            
            // Edition text for the log, e.g. a Standard key with lifespan 30 reads "Standard 30
            // day trial".
            String edition = "DR";
            if (lic.Edition == EditionType.Standard)
            {
                edition = "Standard";
            }
            if (lic.Lifespan == 30)
            {
                edition += " 30 day trial";
            }
            try
            {
                // Subscribers are notified only after the key has been added, and before the
                // success label appears.
                native.addProductKey(licKey);
                if (bn != null)
                {
                    bn(this, new EventArgs());
                }
                waitLabel.Hide();
                successLabel.Show();

                if (lic.Lifespan == 30)
                {
                    // Log entries pass 0 as the second argument on success and 1 on failure.
                    Interop.saveJobEntryBad(0, 0, "Trial key activated successfully. Welcome to your 30 day trial of Alike!");
                }
                else
                {
                    Interop.saveJobEntryBad(0, 0, "License activated successfully! Edition: " + edition + ", Qty: " + lic.Quantity);
                }
            }
            catch (ActivationException)
            {
                // A key already activated is shown as an error and logged as a failed activation.
                waitLabel.Hide();
                errorLabel.Text = "This product key has already been activated or the activation is invalid.\nPlease contact Brinodor Software support.";
                errorLabel.Show();
                errorLabel.Update();

                Interop.saveJobEntryBad(0, 1, "License activation failed! Edition: " + edition + ", Qty: " + lic.Quantity + ".  This key has already been activated.  Contact support to re-activate");
            }
            catch (LicenseException licE)
            {
                // License errors show their own message and, unlike the other failures, write no
                // log entry.
                waitLabel.Hide();
                errorLabel.Text = "Activation Failed.  \n" + licE.Message;
                errorLabel.Show();
                errorLabel.Update();
            }
            catch (Exception x)
            {
                // Any other failure shows the exception text and logs it together with the edition
                // and quantity.
                waitLabel.Hide();
                errorLabel.Text = "Activation Failed. Error: " + x.Message + "\nPlease contact Brinodor Software support.";
                errorLabel.Show();
                errorLabel.Update();

                Interop.saveJobEntryBad(0, 1, "License activation failed! Edition: " + edition + ", Qty: " + lic.Quantity + " Error: " + x.Message);
            }
        }

        /// <summary>
        /// Builds the child controls and wires the Activate button to button1_Click; the key box
        /// accepts at most 64 characters.
        /// </summary>
        private void InitializeComponent()
        {
            this.label24 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.licenseTextBox = new System.Windows.Forms.TextBox();
            this.waitLabel = new System.Windows.Forms.Label();
            this.errorLabel = new System.Windows.Forms.Label();
            this.successLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(13, 29);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(119, 13);
            this.label24.TabIndex = 7;
            this.label24.Text = "Enter your Product Key:";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(423, 77);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(59, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "Activate";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // licenseTextBox
            // 
            this.licenseTextBox.Location = new System.Drawing.Point(16, 45);
            this.licenseTextBox.MaxLength = 64;
            this.licenseTextBox.Name = "licenseTextBox";
            this.licenseTextBox.Size = new System.Drawing.Size(466, 20);
            this.licenseTextBox.TabIndex = 5;
            this.licenseTextBox.WordWrap = false;
            // 
            // waitLabel
            // 
            this.waitLabel.AutoSize = true;
            this.waitLabel.Location = new System.Drawing.Point(13, 78);
            this.waitLabel.Name = "waitLabel";
            this.waitLabel.Size = new System.Drawing.Size(229, 13);
            this.waitLabel.TabIndex = 8;
            this.waitLabel.Text = "Please wait while your Product Key is activated";
            // 
            // errorLabel
            // 
            this.errorLabel.AutoSize = true;
            this.errorLabel.ForeColor = System.Drawing.Color.Firebrick;
            this.errorLabel.Location = new System.Drawing.Point(13, 76);
            this.errorLabel.Name = "errorLabel";
            this.errorLabel.Size = new System.Drawing.Size(229, 13);
            this.errorLabel.TabIndex = 9;
            this.errorLabel.Text = "Please wait while your Product Key is activated";
            // 
            // successLabel
            // 
            this.successLabel.AutoSize = true;
            this.successLabel.ForeColor = System.Drawing.Color.Green;
            this.successLabel.Location = new System.Drawing.Point(13, 76);
            this.successLabel.Name = "successLabel";
            this.successLabel.Size = new System.Drawing.Size(198, 13);
            this.successLabel.TabIndex = 10;
            this.successLabel.Text = "Your License was successfully activated.\nPLEASE CLOSE THE APPLICATION AND RE-OPEN TO INITIALIZE.";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.SteelBlue;
            this.label1.Location = new System.Drawing.Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(235, 17);
            this.label1.TabIndex = 11;
            this.label1.Text = "Add and Activate New Licenses";
            // 
            // AddLicenseControl
            // 
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.successLabel);
            this.Controls.Add(this.errorLabel);
            this.Controls.Add(this.waitLabel);
            this.Controls.Add(this.label24);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.licenseTextBox);
            this.Name = "AddLicenseControl";
            this.Size = new System.Drawing.Size(508, 138);
            this.ResumeLayout(false);
            this.PerformLayout();


        }
    }
}
