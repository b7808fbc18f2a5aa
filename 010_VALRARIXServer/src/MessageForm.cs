using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VALRARIX.Server
{
	/// <summary>
	/// The server's message box: a heading, an optional message, an optional smaller subscript
	/// and an optional link that opens in the browser, with the buttons of a MessageBoxButtons
	/// value. ShowDialog returns the button pressed.
	/// </summary>
	public class MessageForm : Form
	{
		private Label lblHeading;
		private Label lblMessage;
		private Label lblSubscript;
		private LinkLabel lnkLink;
		private FlowLayoutPanel pnlButtons;
		private readonly string Link;

		public MessageForm(string heading, string message, MessageBoxButtons buttons, string subscript)
			: this(heading, message, buttons, subscript, null)
		{ }

		public MessageForm(string heading, string message, MessageBoxButtons buttons, string subscript, string link)
		{
			InitializeComponent();
			Link = link;
			Text = "VALRARIX - " + heading;
			lblHeading.Text = heading;
			lblMessage.Text = message ?? string.Empty;
			lblMessage.Visible = message != null;
			lblSubscript.Text = subscript ?? string.Empty;
			lblSubscript.Visible = subscript != null;
			lnkLink.Text = link ?? string.Empty;
			lnkLink.Visible = link != null;
			switch (buttons)
			{
				case MessageBoxButtons.OKCancel:
					AddButtons(DialogResult.OK, DialogResult.Cancel);
					break;
				case MessageBoxButtons.YesNo:
					AddButtons(DialogResult.Yes, DialogResult.No);
					break;
				case MessageBoxButtons.YesNoCancel:
					AddButtons(DialogResult.Yes, DialogResult.No, DialogResult.Cancel);
					break;
				case MessageBoxButtons.RetryCancel:
					AddButtons(DialogResult.Retry, DialogResult.Cancel);
					break;
				case MessageBoxButtons.AbortRetryIgnore:
					AddButtons(DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore);
					break;
				default:
					AddButtons(DialogResult.OK);
					break;
			}
		}

		private void AddButtons(params DialogResult[] results)
		{
			// The panel flows right to left, so the first button ends up leftmost.
			for (int i = results.Length - 1; i >= 0; i--)
			{
				Button button = new Button { Text = results[i].ToString(), DialogResult = results[i], Size = new Size(100, 32) };
				pnlButtons.Controls.Add(button);
				if (i == 0)
					AcceptButton = button;
				if (results[i] == DialogResult.Cancel || results[i] == DialogResult.No || results.Length == 1)
					CancelButton = button;
			}
		}

		private void LnkLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			using (Process process = new Process())
			{
				process.StartInfo.FileName = Link;
				process.StartInfo.UseShellExecute = true;
				process.Start();
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Activate();
		}

		private void InitializeComponent()
		{
			this.lblHeading = new Label();
			this.lblMessage = new Label();
			this.lblSubscript = new Label();
			this.lnkLink = new LinkLabel();
			this.pnlButtons = new FlowLayoutPanel();
			FlowLayoutPanel pnlText = new FlowLayoutPanel();
			this.SuspendLayout();
			this.lblHeading.AutoSize = true;
			this.lblHeading.Font = new Font("Arial", 18f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblHeading.Margin = new Padding(0, 0, 0, 12);
			this.lblHeading.Name = "lblHeading";
			this.lblMessage.AutoSize = true;
			this.lblMessage.MaximumSize = new Size(520, 0);
			this.lblMessage.Margin = new Padding(0, 0, 0, 12);
			this.lblMessage.Name = "lblMessage";
			this.lblSubscript.AutoSize = true;
			this.lblSubscript.Font = new Font("Arial", 10f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblSubscript.MaximumSize = new Size(520, 0);
			this.lblSubscript.Margin = new Padding(0, 0, 0, 12);
			this.lblSubscript.Name = "lblSubscript";
			this.lnkLink.AutoSize = true;
			this.lnkLink.Name = "lnkLink";
			this.lnkLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LnkLink_LinkClicked);
			pnlText.AutoSize = true;
			pnlText.FlowDirection = FlowDirection.TopDown;
			pnlText.WrapContents = false;
			pnlText.Dock = DockStyle.Fill;
			pnlText.Padding = new Padding(24, 20, 24, 0);
			pnlText.Controls.Add(this.lblHeading);
			pnlText.Controls.Add(this.lblMessage);
			pnlText.Controls.Add(this.lblSubscript);
			pnlText.Controls.Add(this.lnkLink);
			this.pnlButtons.AutoSize = true;
			this.pnlButtons.Dock = DockStyle.Bottom;
			this.pnlButtons.FlowDirection = FlowDirection.RightToLeft;
			this.pnlButtons.Padding = new Padding(12);
			this.pnlButtons.Name = "pnlButtons";
			this.AutoScaleDimensions = new SizeF(9f, 18f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(580, 260);
			this.Controls.Add(pnlText);
			this.Controls.Add(this.pnlButtons);
			this.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = Shared.FormIcon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = nameof(MessageForm);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
