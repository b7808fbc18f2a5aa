/*
 * Shows a picker dialog that lists devices as stacked buttons and reports the outcome through
 * DialogResult.OK plus either DeviceChoice or DoImportNow. The constructor sorts the caller's list
 * and places one button per device. OnLoad then stretches each button to the panel width. Clicking
 * a device records its last-used time and saves settings before closing. An empty list yields a
 * single error button instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace VALRARIX.Server
{
	public class ClientDeviceForm : Form
	{
		public Cloud.EvlaLorDevice DeviceChoice = (Cloud.EvlaLorDevice)null;
		public bool DoImportNow = false;
		private IContainer components = (IContainer)null;
		private Label lblHeading;
		private Label lblInstruction;
		private Button btnImportTest;
		private Panel pnlChoices;
		/// <summary>
		/// Most recently used devices come first and devices never used go last. Ties, including
		/// two nulls, fall back to comparing FormattedUserID, so two unused devices appear in ID
		/// order.
		/// </summary>
		private int SortDevices(Cloud.EvlaLorDevice lhs, Cloud.EvlaLorDevice rhs) => object.Equals(lhs.LastUsed, rhs.LastUsed) ? string.Compare(lhs.FormattedUserID, rhs.FormattedUserID) : (!lhs.LastUsed.HasValue ? 1 : (!rhs.LastUsed.HasValue ? -1 : DateTime.Compare((DateTime)rhs.LastUsed, (DateTime)lhs.LastUsed)));
		public ClientDeviceForm(string text, List<Cloud.EvlaLorDevice> deviceList)
		{
			if (deviceList == null)
				throw new ArgumentNullException(nameof(deviceList));
			this.InitializeComponent();
			if (text == null)
				text = "Starting new test";
			this.Text = "VALRARIX - " + text;
			this.lblHeading.Text = text;
			// Sorts the caller's list in place, so the caller sees the new order too.
			deviceList.Sort(new Comparison<Cloud.EvlaLorDevice>(this.SortDevices));
			int nextTop = 0;
			if (deviceList.Count == 0)
			{
				// Only this one button is added, so nextTop need not advance.
				DeviceButton buttonShow = DeviceButton.CreateErrorStateButton("No licensed VALRARIX Client devices", "Please contact VALRARIX support", true);
				buttonShow.Top = nextTop;
				buttonShow.Left = 0;
				buttonShow.Click += (o, e) =>
				{
					using (Process process = new Process())
					{
						process.StartInfo.FileName = "https://wiki.valrarix.example/error-message/no-licensed-client";
						process.Start();
					}
				};
				this.pnlChoices.Controls.Add(buttonShow);
			}
			else
			{
				for (int index = 0; index < deviceList.Count; ++index)
				{
					DeviceButton deviceButton = new DeviceButton(deviceList[index])
					{
						Top = nextTop,
						Left = 0
					};
					deviceButton.Click += new EventHandler(this.btnAcceptChoice_Click);
					this.pnlChoices.Controls.Add(deviceButton);
					// Leaves a 5-pixel gap; each button's Top depends on the previous button's
					// Bottom.
					nextTop = deviceButton.Bottom + 5;
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Widths are set here rather than in the constructor, once the panel's client width
			// (excluding any scrollbar) is settled.
			foreach (DeviceButton deviceButton in Enumerable.OfType<DeviceButton>((IEnumerable)this.pnlChoices.Controls))
				deviceButton.Width = this.pnlChoices.ClientSize.Width;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			this.Activate();
			// TopMost, set in InitializeComponent, only pushes the dialog to the front on first
			// show.
			this.TopMost = false;
		}

		private void btnAcceptChoice_Click(object sender, EventArgs e)
		{
			DeviceButton deviceButton = (DeviceButton)sender;
			this.DeviceChoice = deviceButton.Device;
			Cloud.SetClientDeviceLastUsedDate(this.DeviceChoice.FormattedUserID, DateTime.UtcNow);
			Settings.SetSetting(Settings.SettingsEnum.LastTargetDevice, null, false);
			Settings.SaveSettings();
			// Setting DialogResult closes a modally shown form.
			this.DialogResult = DialogResult.OK;
		}

		private void btnImportTest_Click(object sender, EventArgs e)
		{
			// DeviceChoice stays null on this path.
			this.DoImportNow = true;
			this.DialogResult = DialogResult.OK;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
				this.components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.lblHeading = new Label();
			this.lblInstruction = new Label();
			this.btnImportTest = new Button();
			this.pnlChoices = new Panel();
			this.SuspendLayout();
			this.lblHeading.AutoSize = true;
			this.lblHeading.Font = new Font("Arial", 24f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblHeading.Location = new Point(35, 40);
			this.lblHeading.Margin = new Padding(4, 0, 4, 0);
			this.lblHeading.Name = "lblHeading";
			this.lblHeading.Size = new Size(384, 36);
			this.lblHeading.TabIndex = 0;
			this.lblHeading.Text = "Starting electrocardiogram";
			this.lblInstruction.AutoSize = true;
			this.lblInstruction.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblInstruction.Location = new Point(38, 105);
			this.lblInstruction.Margin = new Padding(4, 0, 4, 0);
			this.lblInstruction.Name = "lblInstruction";
			this.lblInstruction.Size = new Size(266, 18);
			this.lblInstruction.TabIndex = 3;
			this.lblInstruction.Text = "Select a VALRARIX Client to start the test.";
			this.btnImportTest.Location = new Point(471, 95);
			this.btnImportTest.Name = "btnImportTest";
			this.btnImportTest.Size = new Size(122, 31);
			this.btnImportTest.TabIndex = 4;
			this.btnImportTest.Text = "Import test";
			this.btnImportTest.UseVisualStyleBackColor = true;
			this.btnImportTest.Click += new EventHandler(this.btnImportTest_Click);
			this.pnlChoices.AutoScroll = true;
			this.pnlChoices.Location = new Point(36, 148);
			this.pnlChoices.Name = "pnlChoices";
			this.pnlChoices.Size = new Size(557, 332);
			this.pnlChoices.TabIndex = 5;
			this.AutoScaleDimensions = new SizeF(9f, 18f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(625, 515);
			this.Controls.Add(this.pnlChoices);
			this.Controls.Add(this.btnImportTest);
			this.Controls.Add(this.lblInstruction);
			this.Controls.Add(this.lblHeading);
			this.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = Shared.FormIcon;
			this.Margin = new Padding(4);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = nameof(ClientDeviceForm);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
