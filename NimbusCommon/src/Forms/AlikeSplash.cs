/*
 * Shows a borderless form with the version, build, edition and licence status, plus labels that
 * open web pages when clicked. The constructor fills in the version text and hides the licence
 * warning. setLicenseInfo then picks the edition text and the upsell labels from two licence
 * policies, may show a lifespan warning, and sets the delay that getDelaySeconds returns. The
 * close button, which setButton can hide, and the Escape key both close the form; the link
 * handlers launch pages with Process.Start and catch any failure.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data.SQLite;
using NimbusCommon.Forms;

namespace NimbusCommon.Forms
{
    /// <summary>
    /// Borderless about and splash form; the caller reads getDelaySeconds after setLicenseInfo to
    /// decide how long to keep it on screen.
    /// </summary>
    public class AlikeSplash : Form
    {
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label Copyright;
        private System.Windows.Forms.Label eula;
        private System.Windows.Forms.Label privacy;
        private System.Windows.Forms.Label qswebsite;
        private System.Windows.Forms.Label alikeVersion;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label edition;
        private System.Windows.Forms.Label upgradeAlike;
        private System.Windows.Forms.Label trialWarning;
        /// <summary>
        /// Serves as the upsell text and as a link to the purchase page.
        /// </summary>
        private System.Windows.Forms.Label needFeatures;
        private System.Windows.Forms.Label getTrial;

        /// <summary>
        /// Stays 0 unless setLicenseInfo raises it; later steps in that method overwrite earlier
        /// ones, so the last matching rule wins.
        /// </summary>
        private int delaySeconds = 0;

        private System.ComponentModel.IContainer components = null;

        public AlikeSplash()
        {
            // Must run first, because every statement below uses controls that it creates.
            InitializeComponent();

            KeyDown += new KeyEventHandler(UserKeyDown);
            // The designer text "v3.0.0" is only a placeholder; it is replaced here with the
            // release and build numbers on two lines.
            alikeVersion.Text = "v" + ReleaseVersionUtil.getReleaseNumberString();
            alikeVersion.Text += "\r\nBuild: " + ReleaseVersionUtil.getBuildNumber();
            // Hidden until setLicenseInfo finds a licence with a lifespan still worth reporting.
            trialWarning.Hide();
            // Replaces the designer title, which belongs to another tool.
            Text = "Vendorco Alike";
        }

        /// <summary>
        /// Lets the caller drop the close button, for example while the form acts as a timed
        /// splash, so only Escape or the caller can close it.
        /// </summary>
        public void setButton(bool state)
        {
            if(state)
            {
                button1.Show();
            } 
            else
            {
                button1.Hide();
            }
        }

        /// <summary>
        /// Returns whatever the last setLicenseInfo call left, or 0 if it was never called.
        /// </summary>
        public int getDelaySeconds()
        {
            return delaySeconds;
        }


        /// <summary>
        /// Builds a new FeatureManager, so the licence list is read and the policies are worked out
        /// again on every call.
        /// </summary>
        public void setLicenseInfo(NativeImpl impl1)
        {
            FeatureManager fe = new FeatureManager(impl1);
            // May be null; the lifespan block below tests for that, so a missing licence only
            // skips the warning.
            ProductLicense l = fe.getPrimaryLicense();
            // The unboxing casts rely on FeatureManager always storing these two keys as bool; a
            // missing key would throw.
            bool commercial = (bool)fe.getPolicy("COMMERCIAL_SUPPORT");
            bool offsite = (bool)fe.getPolicy("ALLOW_OFFSITE");

            // Hidden before the branches so that only the Free branch shows it, even when the form
            // is set up again.
            getTrial.Hide();

            // Offsite is tested before commercial because every licence set that allows offsite
            // also gives commercial support; reversing the order would never show "DR".
            if (offsite)
            {
                edition.Text = "DR";
                // Hidden explicitly because an earlier call on the same form may have shown these
                // labels.
                needFeatures.Hide();
                upgradeAlike.Hide();
            }
            else if (commercial)
            {
                edition.Text = "Standard";
                // Overwrites the designer text, which asks about DR features.
                needFeatures.Text = "Need Replication?";
                needFeatures.Show();
                upgradeAlike.Show();
            }
            else
            {
                edition.Text = "Free";
                upgradeAlike.Hide();
                // The free trial link sits beside the bold needFeatures text so that the two read
                // as one sentence, so it must be brought to the front over that label.
                getTrial.Show();
                getTrial.BringToFront();

                needFeatures.Text = "Evaluating Alike? \r\nEnable all of our features with a ";
                // Built from the label's current font, so the family and size are kept and only
                // the style changes.
                needFeatures.Font = new Font(needFeatures.Font, FontStyle.Bold);
                needFeatures.Show();
                // Free users see the splash for at least 4 seconds; the trial rules below may
                // raise this.
                delaySeconds = 4;               
            }

            // Reports only licences with a lifespan; expired ones still enter while daysRemaining
            // is positive. Example: 10 days left gives "10 days remaining".
            if (l != null && (!l.isExpired() || l.daysRemaining() > 0) && l.Lifespan > 0)
            {
                // Negative counts reach this line only for a licence not yet marked expired. For
                // example, -2 days gives "expired" and the text "Your trial has expired", while 0
                // gives "0 days remaining".
                string msg = (l.daysRemaining()) + " days remaining";
                // Negative day counts are shown as "expired" rather than as a negative number.
                if(l.daysRemaining() < 0)
                {
                    msg = "expired";
                }
                // A Free edition licence uses the support wording and raises the Free branch's 4
                // seconds to 5.
                if (l.Edition == EditionType.Free)
                {
                    trialWarning.Text = "Your Support license has " + msg;
                    delaySeconds = 5;
                }
                else
                {
                    // NFR licences keep the delay already set, since no grace period is added for
                    // them.
                    if (l.Flavor == FlavorType.NFR)
                        trialWarning.Text = "Your NFR license has " + msg;
                    else
                    {
                        trialWarning.Text = "Your trial has " + msg;
                        delaySeconds = 5;
                    }
                }
                // Shown on every path through this block, whichever text was chosen.
                trialWarning.Show();

                // Under 14 days, including expired, overrides every earlier delay with 8 seconds.
                if (l.daysRemaining() < 14)
                    delaySeconds = 8;
            }
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        private void eula_Click(object sender, EventArgs e)
        {
            try
            {
                // Of all the link handlers, only this one tells the user when the launch fails.
                Process.Start("http://www.vendorco.example/alikeeula/");
            }
            catch
            {
                MessageBox.Show("Unable to open EULA ");
            }
        }

        private void privacy_Click(object sender, EventArgs e)
        {
            try
            {
                // Launch failures are ignored and the form stays open.
                Process.Start("http://www.vendorco.example/privacy/");
            }
            catch
            {
            }
        }

        private void qswebsite_Click(object sender, EventArgs e)
        {

            try
            {
                Process.Start("http://www.vendorco.example");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares the raw key value with the cast Escape code, so modifier keys held down do not
        /// stop the match.
        /// </summary>
        private void UserKeyDown(System.Object sender, KeyEventArgs e)
        {
            // Escape closes the form, so it can still be closed after setButton(false) hides
            // the close button.
            if (e.KeyValue == (int)Keys.Escape)
            {
                Close();
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void upgradeAlike_Click(object sender, EventArgs e)
        {
            // The purchase link is shared with needFeatures_Click through openPurchaseLink, so the
            // page is set in one place.
            openPurchaseLink();
        }

        private void needFeatures_Click(object sender, EventArgs e)
        {
            openPurchaseLink();
        }

        private void openPurchaseLink()
        {
            try
            {
                Process.Start("https://www.vendorco.example/buy/");
            }
            catch
            {
            }

        }

        private void getTrial_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the trial key request page; errors are swallowed as for the other links.
                Process.Start("http://www.vendorco.example/requestAlikeKey/");
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The components container is released only when disposing is true, meaning Dispose
            // was called directly; base.Dispose then releases the form's own controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree. panel2 sits at (-26,-27) and panel3 sits inside it at (27,28),
        /// so the white panel starts at (1,1) on the form and is 442 by 269. That leaves the blue
        /// panel2 showing as a one-pixel frame around a 444 by 278 client area, with panel1
        /// covering the bottom from y 226. Controls added first sit on top, so the close button,
        /// the footer and the second logo are drawn over panel2.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AlikeSplash));
            this.panel1 = new System.Windows.Forms.Panel();
            this.qswebsite = new System.Windows.Forms.Label();
            this.privacy = new System.Windows.Forms.Label();
            this.eula = new System.Windows.Forms.Label();
            this.Copyright = new System.Windows.Forms.Label();
            this.alikeVersion = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.getTrial = new System.Windows.Forms.Label();
            this.trialWarning = new System.Windows.Forms.Label();
            this.needFeatures = new System.Windows.Forms.Label();
            this.upgradeAlike = new System.Windows.Forms.Label();
            this.edition = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.LightGray;
            this.panel1.Controls.Add(this.qswebsite);
            this.panel1.Controls.Add(this.privacy);
            this.panel1.Controls.Add(this.eula);
            this.panel1.Controls.Add(this.Copyright);
            this.panel1.Location = new System.Drawing.Point(1, 226);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(442, 51);
            this.panel1.TabIndex = 2;
            // 
            // qswebsite
            // 
            this.qswebsite.AutoSize = true;
            this.qswebsite.Cursor = System.Windows.Forms.Cursors.Hand;
            this.qswebsite.ForeColor = System.Drawing.Color.RoyalBlue;
            this.qswebsite.Location = new System.Drawing.Point(168, 11);
            this.qswebsite.Name = "qswebsite";
            this.qswebsite.Size = new System.Drawing.Size(131, 13);
            this.qswebsite.TabIndex = 3;
            this.qswebsite.Text = "Vendorco Website";
            this.qswebsite.Click += new System.EventHandler(this.qswebsite_Click);
            // 
            // privacy
            // 
            this.privacy.AutoSize = true;
            this.privacy.Cursor = System.Windows.Forms.Cursors.Hand;
            this.privacy.ForeColor = System.Drawing.Color.RoyalBlue;
            this.privacy.Location = new System.Drawing.Point(356, 11);
            this.privacy.Name = "privacy";
            this.privacy.Size = new System.Drawing.Size(73, 13);
            this.privacy.TabIndex = 2;
            this.privacy.Text = "Privacy Policy";
            this.privacy.Click += new System.EventHandler(this.privacy_Click);
            // 
            // eula
            // 
            this.eula.AutoSize = true;
            this.eula.Cursor = System.Windows.Forms.Cursors.Hand;
            this.eula.ForeColor = System.Drawing.Color.RoyalBlue;
            this.eula.Location = new System.Drawing.Point(11, 11);
            this.eula.Name = "eula";
            this.eula.Size = new System.Drawing.Size(98, 13);
            this.eula.TabIndex = 1;
            this.eula.Text = "License Agreement";
            this.eula.Click += new System.EventHandler(this.eula_Click);
            // 
            // Copyright
            // 
            this.Copyright.AutoSize = true;
            this.Copyright.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Copyright.ForeColor = System.Drawing.Color.SteelBlue;
            this.Copyright.Location = new System.Drawing.Point(66, 33);
            this.Copyright.Name = "Copyright";
            this.Copyright.Size = new System.Drawing.Size(326, 14);
            this.Copyright.TabIndex = 0;
            this.Copyright.Text = "Alike and the Alike logos are trademarks of Vendorco, Inc.";
            // 
            // alikeVersion
            // 
            this.alikeVersion.AutoSize = true;
            this.alikeVersion.ForeColor = System.Drawing.Color.RoyalBlue;
            this.alikeVersion.Location = new System.Drawing.Point(376, 195);
            this.alikeVersion.Name = "alikeVersion";
            this.alikeVersion.Size = new System.Drawing.Size(37, 13);
            this.alikeVersion.TabIndex = 4;
            this.alikeVersion.Text = "v3.0.0";
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.WhiteSmoke;
            this.button1.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.button1.Font = new System.Drawing.Font("Arial", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(424, 3);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(17, 17);
            this.button1.TabIndex = 6;
            this.button1.Text = "X";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.MediumBlue;
            this.panel2.Controls.Add(this.panel3);
            this.panel2.Location = new System.Drawing.Point(-26, -27);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(565, 371);
            this.panel2.TabIndex = 7;
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.Color.White;
            this.panel3.Controls.Add(this.getTrial);
            this.panel3.Controls.Add(this.trialWarning);
            this.panel3.Controls.Add(this.alikeVersion);
            this.panel3.Controls.Add(this.needFeatures);
            this.panel3.Controls.Add(this.upgradeAlike);
            this.panel3.Controls.Add(this.edition);
            this.panel3.Controls.Add(this.label2);
            this.panel3.Controls.Add(this.pictureBox1);
            this.panel3.Location = new System.Drawing.Point(27, 28);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(442, 269);
            this.panel3.TabIndex = 0;
            // 
            // getTrial
            // 
            this.getTrial.AutoSize = true;
            this.getTrial.Cursor = System.Windows.Forms.Cursors.Hand;
            this.getTrial.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.getTrial.ForeColor = System.Drawing.Color.RoyalBlue;
            this.getTrial.Location = new System.Drawing.Point(369, 21);
            this.getTrial.Name = "getTrial";
            this.getTrial.Size = new System.Drawing.Size(58, 13);
            this.getTrial.TabIndex = 10;
            this.getTrial.Text = "free trial!";
            this.getTrial.Click += new System.EventHandler(this.getTrial_Click);
            // 
            // trialWarning
            // 
            this.trialWarning.AutoSize = true;
            this.trialWarning.Cursor = System.Windows.Forms.Cursors.Hand;
            this.trialWarning.ForeColor = System.Drawing.Color.Black;
            this.trialWarning.Location = new System.Drawing.Point(145, 168);
            this.trialWarning.Name = "trialWarning";
            this.trialWarning.Size = new System.Drawing.Size(0, 13);
            this.trialWarning.TabIndex = 9;
            // 
            // needFeatures
            // 
            this.needFeatures.AutoSize = true;
            this.needFeatures.Cursor = System.Windows.Forms.Cursors.Hand;
            this.needFeatures.ForeColor = System.Drawing.Color.Black;
            this.needFeatures.Location = new System.Drawing.Point(183, 8);
            this.needFeatures.Name = "needFeatures";
            this.needFeatures.Size = new System.Drawing.Size(99, 13);
            this.needFeatures.TabIndex = 4;
            this.needFeatures.Text = "Need DR features?";
            this.needFeatures.Click += new System.EventHandler(this.needFeatures_Click);
            // 
            // upgradeAlike
            // 
            this.upgradeAlike.AutoSize = true;
            this.upgradeAlike.Cursor = System.Windows.Forms.Cursors.Hand;
            this.upgradeAlike.ForeColor = System.Drawing.Color.RoyalBlue;
            this.upgradeAlike.Location = new System.Drawing.Point(336, 8);
            this.upgradeAlike.Name = "upgradeAlike";
            this.upgradeAlike.Size = new System.Drawing.Size(77, 13);
            this.upgradeAlike.TabIndex = 4;
            this.upgradeAlike.Text = "Upgrade Alike.";
            this.upgradeAlike.Click += new System.EventHandler(this.upgradeAlike_Click);
            // 
            // edition
            // 
            this.edition.AutoSize = true;
            this.edition.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.edition.ForeColor = System.Drawing.Color.FromArgb(144, 94, 94);
            this.edition.Location = new System.Drawing.Point(285, 113);
            this.edition.Name = "edition";
            this.edition.Size = new System.Drawing.Size(49, 29);
            this.edition.TabIndex = 8;
            this.edition.Text = "DR";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = System.Drawing.Color.RoyalBlue;
            this.label2.Location = new System.Drawing.Point(3, 209);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(223, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Copyright© 2008-2015 Vendorco, Inc.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::NimbusCommon.Properties.Resources.Aike_logo;
            this.pictureBox1.Location = new System.Drawing.Point(148, 92);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(137, 63);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::NimbusCommon.Properties.Resources.QS_logo;
            this.pictureBox2.Location = new System.Drawing.Point(3, 2);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(154, 65);
            this.pictureBox2.TabIndex = 1;
            this.pictureBox2.TabStop = false;
            // 
            // AlikeSplash
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(444, 278);
            this.ControlBox = false;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.panel2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AlikeSplash";
            this.Text = "Alike Diagnostic Test";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
