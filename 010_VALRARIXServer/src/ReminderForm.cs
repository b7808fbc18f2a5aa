using System;
using System.Drawing;
using System.Windows.Forms;

namespace VALRARIX.Server
{
	/// <summary>
	/// An account or support expiry reminder. "Don't remind me again" turns the reminder's
	/// setting (AccountExpiryReminderOn or SupportExpiryReminderOn) off and saves the settings.
	/// </summary>
	public class ReminderForm : Form
	{
		private readonly Settings.SettingsEnum ReminderSetting;
		private Label lblMessage;
		private CheckBox chkDontRemind;
		private Button btnOK;

		public ReminderForm(string message, Settings.SettingsEnum reminderSetting)
		{
			InitializeComponent();
			ReminderSetting = reminderSetting;
			lblMessage.Text = message;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Activate();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (chkDontRemind.Checked)
			{
				Settings.SetSetting(ReminderSetting, false);
				Settings.SaveSettings();
			}
			base.OnFormClosed(e);
		}

		private void InitializeComponent()
		{
			this.lblMessage = new Label();
			this.chkDontRemind = new CheckBox();
			this.btnOK = new Button();
			this.SuspendLayout();
			this.lblMessage.AutoSize = true;
			this.lblMessage.Location = new Point(24, 24);
			this.lblMessage.MaximumSize = new Size(470, 0);
			this.lblMessage.Name = "lblMessage";
			this.chkDontRemind.AutoSize = true;
			this.chkDontRemind.Location = new Point(26, 172);
			this.chkDontRemind.Name = "chkDontRemind";
			this.chkDontRemind.Text = "Don't remind me again";
			this.btnOK.DialogResult = DialogResult.OK;
			this.btnOK.Location = new Point(394, 166);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(100, 32);
			this.btnOK.Text = "OK";
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnOK;
			this.AutoScaleDimensions = new SizeF(9f, 18f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(520, 216);
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.chkDontRemind);
			this.Controls.Add(this.btnOK);
			this.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = Shared.FormIcon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = nameof(ReminderForm);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "VALRARIX Server - Reminder";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
