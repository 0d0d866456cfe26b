/*
 * Shows a live run of the ABD diagnostic test for one host. OnLoad builds an ABDDiagnosticManager,
 * subscribes to its three events and starts a quick run. Output and error lines arrive on
 * background threads and are queued onto the UI thread, where they are appended to the text box;
 * error lines are also collected in m_stdErr. On completion the header and icon report cancelled,
 * failed or completed, and the button's handler is swapped from cancelling to closing. The IPC
 * connection passed in goes to the manager, which uses it to ask the test to stop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NimbusCommon;

namespace NimbusCommon.Forms
{
    /// <summary>
    /// Window that runs the ABD diagnostic test for one host and streams its output. Its close box
    /// is hidden, so the single button first cancels the job and, once the job completes, closes
    /// the form.
    /// </summary>
    public class AlikePerformance : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Button btnKill;
        private System.Windows.Forms.TextBox txtStdOut;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.PictureBox swirl;
        private System.Windows.Forms.Label lblInformation;

        private string m_exePath;
        private string m_hostid;
        private ABDDiagnosticManager abdDiag;
        private string m_stdOut;
        /// <summary>
        /// Every error line concatenated with no separator, including an exception message the
        /// manager reports; any non-empty content makes the completion report a failure.
        /// </summary>
        private string m_stdErr;

        private InterprocConnection m_ipc;

        /// <summary>
        /// Only stores its arguments; nothing starts until the form loads.
        /// </summary>
        public AlikePerformance(string exePath, string hostID, InterprocConnection ipc)
        {
            InitializeComponent();
            m_ipc = ipc;

            m_stdOut = "";
            m_stdErr = "";
            m_exePath = exePath;
            m_hostid = hostID;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Single column layout: a fixed 33 px header with spinner and label, then the output box
        /// taking about 85% of the remaining 275 px, then the button row with about 15%.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AlikePerformance));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.btnKill = new System.Windows.Forms.Button();
            this.txtStdOut = new System.Windows.Forms.TextBox();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.swirl = new System.Windows.Forms.PictureBox();
            this.lblInformation = new System.Windows.Forms.Label();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.swirl)).BeginInit();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.btnKill, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.txtStdOut, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 33F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 84.72727F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 15.27273F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(489, 308);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // btnKill
            // 
            this.btnKill.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btnKill.Location = new System.Drawing.Point(411, 275);
            this.btnKill.Name = "btnKill";
            this.btnKill.Size = new System.Drawing.Size(75, 23);
            this.btnKill.TabIndex = 0;
            this.btnKill.Text = "Cancel Job";
            this.btnKill.UseVisualStyleBackColor = true;
            this.btnKill.Click += new System.EventHandler(this.btnKill_Click);
            // 
            // txtStdOut
            // 
            this.txtStdOut.AcceptsReturn = true;
            this.txtStdOut.BackColor = System.Drawing.Color.WhiteSmoke;
            this.txtStdOut.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtStdOut.Location = new System.Drawing.Point(3, 36);
            this.txtStdOut.Multiline = true;
            this.txtStdOut.Name = "txtStdOut";
            this.txtStdOut.ReadOnly = true;
            this.txtStdOut.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtStdOut.Size = new System.Drawing.Size(483, 226);
            this.txtStdOut.TabIndex = 1;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 6.971678F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 93.02832F));
            this.tableLayoutPanel2.Controls.Add(this.swirl, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.lblInformation, 1, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(483, 27);
            this.tableLayoutPanel2.TabIndex = 2;
            // 
            // swirl
            // 
            this.swirl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.swirl.ErrorImage = ((System.Drawing.Image)(resources.GetObject("swirl.ErrorImage")));
            this.swirl.Image = global::NimbusCommon.Properties.Resources.swirl_ani;
            this.swirl.ImageLocation = "";
            this.swirl.Location = new System.Drawing.Point(3, 3);
            this.swirl.Name = "swirl";
            this.swirl.Size = new System.Drawing.Size(27, 21);
            this.swirl.TabIndex = 1;
            this.swirl.TabStop = false;
            // 
            // lblInformation
            // 
            this.lblInformation.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblInformation.AutoSize = true;
            this.lblInformation.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblInformation.ForeColor = System.Drawing.Color.RoyalBlue;
            this.lblInformation.Location = new System.Drawing.Point(36, 6);
            this.lblInformation.Name = "lblInformation";
            this.lblInformation.Size = new System.Drawing.Size(137, 15);
            this.lblInformation.TabIndex = 2;
            this.lblInformation.Text = "ABD Diagnostic Test";
            // 
            // AlikePerformance
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(489, 308);
            this.ControlBox = false;
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AlikePerformance";
            this.Text = "Alike Diagnostic Test";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.swirl)).EndInit();
            this.ResumeLayout(false);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The manager is created here rather than in the constructor so that events raised on
            // the worker thread cannot arrive before the form's handle exists, which BeginInvoke
            // needs.
            abdDiag = new ABDDiagnosticManager(m_exePath, m_hostid, m_ipc);
            abdDiag.NewMessageText += new ABDDiagnosticManager.NewMessageTextDelegate(abdDiag_NewMessageText);
            abdDiag.NewErrorMessageText += new ABDDiagnosticManager.NewMessageTextDelegate(abdDiag_NewErrorMessageText);
            abdDiag.DiagnosticJobCompleted += new ABDDiagnosticManager.NewCompletedDelegate(abdDiag_DiagnosticJobCompleted);
            // The worker thread starts here and this method returns at once. Output lines are
            // appended later on the UI thread.
            abdDiag.start(true); //quickRun=true
            // Set after start, yet it still shows first: the worker's appends are queued with
            // BeginInvoke and cannot run until this method returns to the message loop.
            txtStdOut.Text = "Starting ABD Diagnostic job";
        }

        private void abdDiag_DiagnosticJobCompleted()
        {
            // Raised on the worker thread, so every control change is marshalled to the UI thread.
            this.BeginInvoke(new MethodInvoker(() =>
            {
                // Cancellation is checked first, so a cancelled run that also wrote error text is
                // still reported as cancelled.
                if (abdDiag.Cancelled)
                {
                    lblInformation.Text = "ABD Diagnostic cancelled by user";
                    swirl.Image = Properties.Resources.stop;
                }
                else if (!string.IsNullOrEmpty(m_stdErr))
                {
                    lblInformation.Text = "ABD Diagnostic failed";
                    swirl.Image = Properties.Resources.stop;
                }
                else
                {
                    lblInformation.Text = "ABD Diagnostic job Completed";
                    swirl.Image = Properties.Resources.check;
                }

                btnKill.Text = "Close";
                // The button switches from cancel to close. The old handler is removed first so
                // one click cannot both cancel and close.
                btnKill.Click -= btnKill_Click;
                // The manager's handlers are detached here. Removing a new delegate to the same
                // method matches the one that was added.
                abdDiag.NewMessageText -= new ABDDiagnosticManager.NewMessageTextDelegate(abdDiag_NewMessageText);
                abdDiag.NewErrorMessageText -= new ABDDiagnosticManager.NewMessageTextDelegate(abdDiag_NewErrorMessageText);
                abdDiag.DiagnosticJobCompleted -= new ABDDiagnosticManager.NewCompletedDelegate(abdDiag_DiagnosticJobCompleted);
                // From here on the button only closes the form, and a click during the run can
                // never reach this handler.
                btnKill.Click += new EventHandler(btnKill_ClickClose);
            }));
        }

        private void abdDiag_NewErrorMessageText(string message)
        {
            // Appended off the UI thread before the line is queued for display; a null
            // end-of-stream line adds nothing, since concatenating null leaves the string as it
            // was.
            m_stdErr += message;
            this.BeginInvoke(new MethodInvoker(() =>
            {
                txtStdOut.Text += this.parseOutputForProblems(message) + Environment.NewLine;
            }));
        }

        private void abdDiag_NewMessageText(string message)
        {
            // Standard output is only displayed and not kept, so it has no effect on the final
            // status.
            this.BeginInvoke(new MethodInvoker(() =>
            {
                txtStdOut.Text += this.parseOutputForProblems(message) + Environment.NewLine;
            }));
        }

        private void btnKill_Click(object sender, EventArgs e)
        {
            // The worker thread polls this flag every 2 seconds. A second click does nothing, so
            // the cancel notice is appended only once.
            if (!abdDiag.Cancelled)
            {
                abdDiag.Cancelled = true;
                txtStdOut.Text += Environment.NewLine + "Cancelling Diagnostic Test..." + Environment.NewLine;
            }
        }

        private void btnKill_ClickClose(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Null or empty lines come back as an empty string, and the caller still appends a newline
        /// for them. A line that mentions a connection failure gets network hints appended.
        /// </summary>
        private string parseOutputForProblems(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }
            // The check is a case-sensitive substring match, so a line such as "Failed to connect:
            // timeout" gets the three hint lines, while "failed to connect" gets none.
            if (input.Contains("Failed to connect"))
            {
                input += Environment.NewLine + "Please check your XenNetwork and ABD IP settings and try again." + Environment.NewLine;
                input += Environment.NewLine + "Often this error is due to an incorrect XenNetwork.";
                input += Environment.NewLine + "Note: The Alike server must be able to access your ABD's IP.";
            }
            return input;
        }
    }
}
