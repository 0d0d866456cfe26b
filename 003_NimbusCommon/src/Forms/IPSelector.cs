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
        private readonly ComboBox ipList = new ComboBox();

        public IPSelector()
        {
            Text = "Select an IP address";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(300, 100);

            Label prompt = new Label();
            prompt.Text = "This host has several addresses. Share the Data Store on:";
            prompt.SetBounds(10, 10, 280, 20);
            ipList.DropDownStyle = ComboBoxStyle.DropDownList;
            ipList.SetBounds(10, 35, 280, 21);
            ipList.Items.AddRange(MiscUtil.getAllValidLocalIPs().ToArray());
            if (ipList.Items.Count > 0) { ipList.SelectedIndex = 0; }
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(215, 65, 75, 23);
            AcceptButton = ok;
            Controls.AddRange(new Control[] { prompt, ipList, ok });
        }

        public string SelectedIP
        {
            get { return ipList.SelectedItem == null ? "" : ipList.SelectedItem.ToString(); }
        }
    }
}
