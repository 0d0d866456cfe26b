/*
 * Shows a fixed dialog listing this host's valid local addresses and exposes the one chosen
 * through SelectedIP once OK closes it with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NimbusCommon.Forms
{
    /// <summary>
    /// Asks which of this host's addresses the Data Store share is published on; the first one
    /// stands chosen until the user picks another.
    /// </summary>
    public class IPSelector : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblPrompt;
        private System.Windows.Forms.ComboBox ipList;
        private System.Windows.Forms.Button btnOK;

        public IPSelector()
        {
            InitializeComponent();
            // The list is filled once, from MiscUtil.getAllValidLocalIPs, at construction and is
            // not refreshed while the dialog is open.
            ipList.Items.AddRange(MiscUtil.getAllValidLocalIPs().ToArray());
            if (ipList.Items.Count > 0)
            {
                ipList.SelectedIndex = 0;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblPrompt = new System.Windows.Forms.Label();
            this.ipList = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblPrompt
            // 
            this.lblPrompt.Location = new System.Drawing.Point(10, 10);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(280, 30);
            this.lblPrompt.TabIndex = 0;
            this.lblPrompt.Text = "This host has several addresses. Share the Data Store on:";
            // 
            // ipList
            // 
            this.ipList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ipList.Location = new System.Drawing.Point(10, 45);
            this.ipList.Name = "ipList";
            this.ipList.Size = new System.Drawing.Size(280, 21);
            this.ipList.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(215, 75);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            // 
            // IPSelector
            // 
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(300, 110);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.ipList);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IPSelector";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select an IP address";
            this.ResumeLayout(false);
        }

        public string SelectedIP
        {
            // Empty string, not null, when there was no address to select.
            get { return ipList.SelectedItem == null ? "" : ipList.SelectedItem.ToString(); }
        }
    }
}
