using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BobsMethods;

namespace VALRARIX.Server
{
	/// <summary>
	/// The doctors that HL7 review requests can be sent to, one name a line in DOCTOR_LIST_PATH.
	/// With a wrapper the user picks the doctor of this request (the wrapper keeps null when
	/// none is picked); without one the list is only edited.
	/// </summary>
	public class DoctorList : Form
	{
		public static readonly string DOCTOR_LIST_PATH = Path.Combine(Settings.DATA_FOLDER, "DoctorList.txt");

		private readonly Wrapper<string> ChosenName;
		private Label lblInstruction;
		private ListBox lstDoctors;
		private TextBox txtName;
		private Button btnAdd;
		private Button btnRemove;
		private Button btnChoose;
		private Button btnClose;

		public DoctorList(Wrapper<string> chosenName)
		{
			ChosenName = chosenName;
			InitializeComponent();
			if (File.Exists(DOCTOR_LIST_PATH))
				lstDoctors.Items.AddRange(File.ReadAllLines(DOCTOR_LIST_PATH).Where(l => l.Trim().Length > 0).ToArray());
			btnChoose.Visible = chosenName != null;
			btnClose.Text = chosenName == null ? "Close" : "Skip";
			lblInstruction.Text = chosenName == null ? "Doctors that HL7 messages can be sent to:" : "Choose the doctor who will review this test:";
		}

		private void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(DOCTOR_LIST_PATH));
			File.WriteAllLines(DOCTOR_LIST_PATH, lstDoctors.Items.Cast<string>());
		}

		private void BtnAdd_Click(object sender, EventArgs e)
		{
			string name = txtName.Text.Trim();
			if (name.Length == 0)
				return;
			if (!lstDoctors.Items.Contains(name))
			{
				lstDoctors.Items.Add(name);
				Save();
			}
			lstDoctors.SelectedItem = name;
			txtName.Clear();
		}

		private void BtnRemove_Click(object sender, EventArgs e)
		{
			if (lstDoctors.SelectedItem == null)
				return;
			lstDoctors.Items.Remove(lstDoctors.SelectedItem);
			Save();
		}

		private void BtnChoose_Click(object sender, EventArgs e)
		{
			if (lstDoctors.SelectedItem == null)
				return;
			ChosenName.Value = (string)lstDoctors.SelectedItem;
			DialogResult = DialogResult.OK;
		}

		private void InitializeComponent()
		{
			this.lblInstruction = new Label();
			this.lstDoctors = new ListBox();
			this.txtName = new TextBox();
			this.btnAdd = new Button();
			this.btnRemove = new Button();
			this.btnChoose = new Button();
			this.btnClose = new Button();
			this.SuspendLayout();
			this.lblInstruction.AutoSize = true;
			this.lblInstruction.Location = new Point(20, 18);
			this.lblInstruction.Name = "lblInstruction";
			this.lstDoctors.Location = new Point(22, 48);
			this.lstDoctors.Name = "lstDoctors";
			this.lstDoctors.Size = new Size(300, 220);
			this.lstDoctors.DoubleClick += new EventHandler(this.BtnChoose_Click);
			this.txtName.Location = new Point(22, 282);
			this.txtName.Name = "txtName";
			this.txtName.Size = new Size(300, 26);
			this.btnAdd.Location = new Point(334, 279);
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.Size = new Size(110, 32);
			this.btnAdd.Text = "Add";
			this.btnAdd.Click += new EventHandler(this.BtnAdd_Click);
			this.btnRemove.Location = new Point(334, 48);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new Size(110, 32);
			this.btnRemove.Text = "Remove";
			this.btnRemove.Click += new EventHandler(this.BtnRemove_Click);
			this.btnChoose.Location = new Point(218, 330);
			this.btnChoose.Name = "btnChoose";
			this.btnChoose.Size = new Size(110, 32);
			this.btnChoose.Text = "Choose";
			this.btnChoose.Click += new EventHandler(this.BtnChoose_Click);
			this.btnClose.DialogResult = DialogResult.Cancel;
			this.btnClose.Location = new Point(334, 330);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new Size(110, 32);
			this.CancelButton = this.btnClose;
			this.AutoScaleDimensions = new SizeF(9f, 18f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(466, 380);
			this.Controls.Add(this.lblInstruction);
			this.Controls.Add(this.lstDoctors);
			this.Controls.Add(this.txtName);
			this.Controls.Add(this.btnAdd);
			this.Controls.Add(this.btnRemove);
			this.Controls.Add(this.btnChoose);
			this.Controls.Add(this.btnClose);
			this.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = Shared.FormIcon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = nameof(DoctorList);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "VALRARIX Server - Doctors";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
