using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using BobsMethods;
using CloudSql;

namespace VALRARIX.Server
{
	/// <summary>
	/// Asks for the site's ID and password, checks them with the cloud and saves them (the
	/// password-derived key, never the password) in Convenience.txt, for this Windows user only
	/// or for every user of the machine, which the VALRARIX Service needs for automatic
	/// downloads. Fills the credentials set it was given. OK: valid credentials; Abort: the cloud
	/// could not be reached; Cancel: the user gave up.
	/// </summary>
	internal class LoginForm : Form
	{
		private readonly Cloud.CredentialsSet Credentials;
		private Label lblHeading;
		private Label lblSiteID;
		private TextBox txtSiteID;
		private Label lblPassword;
		private TextBox txtPassword;
		private CheckBox chkCurrentUserOnly;
		private Label lblError;
		private Button btnLogin;
		private Button btnCancel;

		public LoginForm(Cloud.CredentialsSet credentials)
		{
			Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
			InitializeComponent();
			txtSiteID.Text = credentials.SiteID ?? string.Empty;
			chkCurrentUserOnly.Checked = credentials.IsWindowsUserEncrypted ?? false;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Activate();
		}

		private async void BtnLogin_Click(object sender, EventArgs e)
		{
			string siteID = txtSiteID.Text.Trim();
			if (siteID.Length == 0 || txtPassword.TextLength == 0)
			{
				lblError.Text = "Please enter the site ID and the password.";
				return;
			}
			bool forCurrentUser = chkCurrentUserOnly.Checked;
			Enabled = false;
			lblError.Text = "Checking the credentials…";
			byte[] generatedKey = null;
			try
			{
				generatedKey = await Cryptography.GeneratePasswordKeyAsync(siteID, txtPassword.Text);
				CloudSqlParameter inUsername = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20) { Value = siteID };
				CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64);
				using (SHA512Managed hashProvider = new SHA512Managed())
				{
					inHashKey.Value = hashProvider.ComputeHash(generatedKey);
				}
				if ((byte)await CloudSqlMisc.OpenScalarAsync("SELECT `ValidateSiteCredentials`(@Username, @HashKey);", null, inUsername, inHashKey) > 0)
				{
					Settings.SetCredentialsToFile(siteID, generatedKey, forCurrentUser);
					// Cloud.Login takes the key over and wipes it when done.
					Credentials.SiteID = siteID;
					Credentials.GeneratedKey = generatedKey;
					Credentials.IsWindowsUserEncrypted = forCurrentUser;
					generatedKey = null;
					DialogResult = DialogResult.OK;
					return;
				}
				Shared.LoggingNote(2, "LoginForm: the cloud refused the credentials of {0}", siteID);
				lblError.Text = "The site ID or the password is not correct.";
				txtPassword.Clear();
			}
			catch (CloudSqlException ex)
			{
				Shared.ReportError(ex, false, "", false);
				DialogResult = DialogResult.Abort;
			}
			finally
			{
				if (generatedKey != null)
					Array.Clear(generatedKey, 0, generatedKey.Length);
				Enabled = true;
			}
		}

		private void InitializeComponent()
		{
			this.lblHeading = new Label();
			this.lblSiteID = new Label();
			this.txtSiteID = new TextBox();
			this.lblPassword = new Label();
			this.txtPassword = new TextBox();
			this.chkCurrentUserOnly = new CheckBox();
			this.lblError = new Label();
			this.btnLogin = new Button();
			this.btnCancel = new Button();
			this.SuspendLayout();
			this.lblHeading.AutoSize = true;
			this.lblHeading.Font = new Font("Arial", 18f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblHeading.Location = new Point(24, 20);
			this.lblHeading.Name = "lblHeading";
			this.lblHeading.Text = "Log in to VALRARIX";
			this.lblSiteID.AutoSize = true;
			this.lblSiteID.Location = new Point(26, 78);
			this.lblSiteID.Name = "lblSiteID";
			this.lblSiteID.Text = "Site ID";
			this.txtSiteID.Location = new Point(150, 75);
			this.txtSiteID.MaxLength = 20;
			this.txtSiteID.Name = "txtSiteID";
			this.txtSiteID.Size = new Size(260, 26);
			this.txtSiteID.TabIndex = 0;
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new Point(26, 118);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Text = "Password";
			this.txtPassword.Location = new Point(150, 115);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new Size(260, 26);
			this.txtPassword.TabIndex = 1;
			this.txtPassword.UseSystemPasswordChar = true;
			this.chkCurrentUserOnly.AutoSize = true;
			this.chkCurrentUserOnly.Location = new Point(150, 155);
			this.chkCurrentUserOnly.Name = "chkCurrentUserOnly";
			this.chkCurrentUserOnly.TabIndex = 2;
			this.chkCurrentUserOnly.Text = "Save for this Windows user only";
			this.lblError.AutoSize = true;
			this.lblError.ForeColor = Color.DarkRed;
			this.lblError.Location = new Point(26, 192);
			this.lblError.MaximumSize = new Size(390, 0);
			this.lblError.Name = "lblError";
			this.btnLogin.Location = new Point(204, 228);
			this.btnLogin.Name = "btnLogin";
			this.btnLogin.Size = new Size(100, 32);
			this.btnLogin.TabIndex = 3;
			this.btnLogin.Text = "Log in";
			this.btnLogin.Click += new EventHandler(this.BtnLogin_Click);
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Location = new Point(310, 228);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(100, 32);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "Cancel";
			this.AcceptButton = this.btnLogin;
			this.CancelButton = this.btnCancel;
			this.AutoScaleDimensions = new SizeF(9f, 18f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(440, 280);
			this.Controls.Add(this.lblHeading);
			this.Controls.Add(this.lblSiteID);
			this.Controls.Add(this.txtSiteID);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.chkCurrentUserOnly);
			this.Controls.Add(this.lblError);
			this.Controls.Add(this.btnLogin);
			this.Controls.Add(this.btnCancel);
			this.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = Shared.FormIcon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = nameof(LoginForm);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "VALRARIX Server";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
