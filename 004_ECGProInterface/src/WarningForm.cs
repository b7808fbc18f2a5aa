using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ECGProInterface
{
    /// <summary>
    /// A warning for the user, with an optional link to more information, closed with OK.
    /// </summary>
    public class WarningForm : Form
    {
        public WarningForm(string message) : this(message, null) { }

        public WarningForm(string message, string link)
        {
            Text = "Warning";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(460, 200);

            var messageLabel = new Label { Text = message, Location = new Point(20, 20), MaximumSize = new Size(420, 0), AutoSize = true };
            Controls.Add(messageLabel);
            if (link != null)
            {
                var linkLabel = new LinkLabel { Text = link, Location = new Point(20, 120), MaximumSize = new Size(420, 0), AutoSize = true };
                linkLabel.LinkClicked += (sender, e) => Process.Start(link);
                Controls.Add(linkLabel);
            }
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(365, 160) };
            okButton.Click += (sender, e) => Close();
            Controls.Add(okButton);
            AcceptButton = okButton;
        }
    }
}
