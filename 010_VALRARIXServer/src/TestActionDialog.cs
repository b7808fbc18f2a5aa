using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VALRARIX.Server
{
	/// <summary>
	/// Shown while a scheduled test is performed on a VALRARIX Client. It closes by itself (OK)
	/// when the task that waits for the client's message completes; "Import manually" gives Yes,
	/// "Cancel" gives Cancel.
	/// </summary>
	public class TestActionDialog : Form
	{
		private readonly Task WaitTask;
		private Label lblHeading;
		private Label lblInstructions;
		private Label lblManual;
		private Button btnImport;
		private Button btnCancel;

		public TestActionDialog(string testType, string softwareName, string manualImportInstructions, Task sseTask)
		{
			WaitTask = sseTask ?? throw new ArgumentNullException(nameof(sseTask));
			InitializeComponent();
			Text = "VALRARIX - " + testType;
			lblHeading.Text = "Performing " + testType;
			lblInstructions.Text = string.Format("The test has been sent to the VALRARIX Client. Once it is done there, its results are brought into {0} here.", softwareName);
			lblManual.Text = manualImportInstructions ?? string.Empty;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Activate();
			// Whatever way the wait ends, the dialog closes; the caller reads the task's status.
			WaitTask.ContinueWith(t =>
			{
				if (!IsDisposed && IsHandleCreated)
					BeginInvoke(new Action(() =>
					{
						if (Visible && DialogResult == DialogResult.None)
							DialogResult = DialogResult.OK;
					}));
			}, TaskScheduler.Default);
		}

		private void InitializeComponent()
		{
			this.lblHeading = new Label();
			this.lblInstructions = new Label();
			this.lblManual = new Label();
			this.btnImport = new Button();
			this.btnCancel = new Button();
			this.SuspendLayout();
			this.lblHeading.AutoSize = true;
			this.lblHeading.Font = new Font("Arial", 18f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblHeading.Location = new Point(24, 20);
			this.lblHeading.Name = "lblHeading";
			this.lblInstructions.AutoSize = true;
			this.lblInstructions.Location = new Point(26, 70);
			this.lblInstructions.MaximumSize = new Size(500, 0);
			this.lblInstructions.Name = "lblInstructions";
			this.lblManual.AutoSize = true;
			this.lblManual.Font = new Font("Arial", 10f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblManual.Location = new Point(26, 140);
			this.lblManual.MaximumSize = new Size(500, 0);
			this.lblManual.Name = "lblManual";
			this.btnImport.DialogResult = DialogResult.Yes;
			this.btnImport.Location = new Point(270, 196);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new Size(150, 32);
			this.btnImport.Text = "Import manually";
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Location = new Point(426, 196);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(100, 32);
			this.btnCancel.Text = "Cancel";
			this.CancelButton = this.btnCancel;
			this.AutoScaleDimensions = new SizeF(9f, 18f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(550, 246);
			this.Controls.Add(this.lblHeading);
			this.Controls.Add(this.lblInstructions);
			this.Controls.Add(this.lblManual);
			this.Controls.Add(this.btnImport);
			this.Controls.Add(this.btnCancel);
			this.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = Shared.FormIcon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = nameof(TestActionDialog);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
