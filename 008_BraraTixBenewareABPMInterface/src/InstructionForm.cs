using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraraTix
{
	/// <summary>
	/// Asks the user to connect the ABPM recorder before the device software is driven: OK goes on,
	/// Cancel (or closing the dialog) leaves the test untouched.
	/// </summary>
	public class InstructionForm : Form
	{
		public InstructionForm()
		{
			Text = "ABPM test";
			TopMost = true;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = false;
			MaximizeBox = false;
			ClientSize = new Size(420, 150);

			var message = new Label
			{
				Text = "Connect the ABPM recorder to this computer with its USB cable. To start a new recording, fit it with fresh AA batteries first.\n\nPress OK when the recorder is connected.",
				Location = new Point(12, 12),
				Size = new Size(396, 90),
			};
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(252, 112), Size = new Size(75, 26) };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 112), Size = new Size(75, 26) };
			Controls.AddRange(new Control[] { message, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}
}
