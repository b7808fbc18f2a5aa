/*
 * Shows a modal dialog for correcting a ScheduledTest's height, weight, date of birth, gender and
 * race, with rows shown only when requested or when the stored value falls outside the configured
 * bounds. The caller sets the bounds and DoShow flags after construction and before the form
 * loads. OnLoad reads them once to remove rows, slide the remaining controls up and shrink the
 * form. BtnOK_Click checks only the rows still on the form, writes them back into the same
 * ScheduledTest object and sets DialogResult to OK. Any failed check shows a note and leaves the
 * dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VALRARIX.Server
{
    public class DetailsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The test being edited in place; it is only written in BtnOK_Click, after every check has
        /// passed.
        /// </summary>
        ScheduledTest DetailedTest;

        /// <summary>
        /// If you don't max out or min out these heights and weights, consumers of your EMR integration code may crash.
        /// </summary>
        public int MinHeight, MinWeight;
        /// <summary>
        /// Upper bounds default to int.MaxValue, so with no setting the only height and weight
        /// ceiling is what parses as a short.
        /// </summary>
        public int MaxHeight = int.MaxValue, MaxWeight = int.MaxValue;

        /// <summary>
        /// Defaults cover the whole DateTime range; OnLoad clamps them to what the picker accepts
        /// before using them.
        /// </summary>
        public DateTime MaxDOB = DateTime.MaxValue, MinDOB = DateTime.MinValue;

        /// <summary>
        /// Null means the caller never set the flag; the getters treat it like false, so a row
        /// still appears when its stored value fails its check.
        /// </summary>
        private bool? _DoShowHeight = null, _DoShowWeight = null,
            _DoShowGender = null, _DoShowDOB = null;

        private System.ComponentModel.IContainer components = null;
        private Label label1;
        private Label lblHeight;
        private Label lblWeight;
        private TextBox txtHeight;
        private TextBox txtWeight;
        private Button btnOK;
        private RadioButton rdoMale;
        private RadioButton rdoFemale;
        private DateTimePicker dtpDOB;
        private Label lblDOB;
        private ComboBox lstRace;
        private Label lblRace;

        public bool DoShowHeight
        {
            // Shown when asked for or when the stored height is outside MinHeight..MaxHeight; e.g.
            // with MinHeight 50 a stored height of 0 forces the row on.
            get { return _DoShowHeight == true || DetailedTest.Height < MinHeight || DetailedTest.Height > MaxHeight; }
            set { _DoShowHeight = value; }
        }

        public bool DoShowWeight
        {
            get { return _DoShowWeight == true || DetailedTest.Weight < MinWeight || DetailedTest.Weight > MaxWeight; }
            set { _DoShowWeight = value; }
        }

        private bool IsGenderValid()
        {
            // When _DoShowGender is not true this returns true without looking at the stored
            // gender.
            return _DoShowGender != true || DetailedTest.Gender == ScheduledTest.GenderEnum.Female || DetailedTest.Gender == ScheduledTest.GenderEnum.Male;
        }

        public bool DoShowGender
        {
            get { return _DoShowGender == true || !IsGenderValid(); }
            set { _DoShowGender = value; }
        }

        /// <summary>
        /// Race is never hidden; this flag only decides whether the race list can be changed.
        /// </summary>
        public bool DoShowRace { get; set; }

        private bool IsDOBValid()
        {
            // DateTime.MinValue counts as no date recorded, so it is invalid even when MinDOB is
            // also DateTime.MinValue.
            return DetailedTest.DateOfBirth != DateTime.MinValue && MaxDOB >= DetailedTest.DateOfBirth && MinDOB <= DetailedTest.DateOfBirth;
        }

        public bool DoShowDOB
        {
            get { return _DoShowDOB == true || !IsDOBValid(); }
            set { _DoShowDOB = value; }
        }

        public DetailsForm(ScheduledTest test)
            : base()
        {
            // Checked before InitializeComponent because OnLoad and every DoShow getter
            // dereference DetailedTest.
            DetailedTest = test ?? throw new ArgumentNullException("test");
            this.InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Filled before the visibility test; if the row is then removed, BtnOK_Click sees
            // txtHeight.Parent as null and leaves the stored height untouched.
            txtHeight.Text = DetailedTest.Height.ToString();
            // Each row is 35 pixels tall, so every control below a hidden row moves up 35 and the
            // form shrinks by the same amount; the shifts add up, e.g. with height and weight both
            // hidden the DOB label moves from 134 to 64.
            if (!this.DoShowHeight)
            {
                this.Controls.Remove(lblHeight);
                this.Controls.Remove(txtHeight);
                lblWeight.Top -= 35;
                txtWeight.Top -= 35;
                lblDOB.Top -= 35;
                dtpDOB.Top -= 35;
                lblRace.Top -= 35;
                lstRace.Top -= 35;
                btnOK.Top -= 35;
                rdoFemale.Top -= 35;
                rdoMale.Top -= 35;
                this.Height -= 35;
            }

            // Same pattern as the height row, one row lower, so it no longer moves lblHeight or
            // txtHeight.
            txtWeight.Text = DetailedTest.Weight.ToString();
            if (!this.DoShowWeight)
            {
                this.Controls.Remove(lblWeight);
                this.Controls.Remove(txtWeight);
                lblDOB.Top -= 35;
                dtpDOB.Top -= 35;
                lblRace.Top -= 35;
                lstRace.Top -= 35;
                btnOK.Top -= 35;
                rdoFemale.Top -= 35;
                rdoMale.Top -= 35;
                this.Height -= 35;
            }

            // Hiding the DOB row moves only the race row, the gender buttons and OK.
            if (!this.DoShowDOB)
            {
                this.Controls.Remove(lblDOB);
                this.Controls.Remove(dtpDOB);
                lblRace.Top -= 35;
                lstRace.Top -= 35;
                btnOK.Top -= 35;
                rdoFemale.Top -= 35;
                rdoMale.Top -= 35;
                this.Height -= 35;
            }
            else
            {
                // DateTimePicker throws when MinDate or MaxDate is set outside its own supported
                // range, and the DateTime.MinValue and MaxValue defaults lie outside it, so both
                // are clamped first.
                dtpDOB.MinDate = MinDOB < DateTimePicker.MinimumDateTime ? DateTimePicker.MinimumDateTime : MinDOB;
                dtpDOB.MaxDate = MaxDOB > DateTimePicker.MaximumDateTime ? DateTimePicker.MaximumDateTime : MaxDOB;
                // An invalid stored date is not assigned, because Value outside MinDate and
                // MaxDate would throw. The picker keeps its default value, unticked until a date
                // is chosen.
                if (this.IsDOBValid())
                    dtpDOB.Value = DetailedTest.DateOfBirth;
                else
                {
                    dtpDOB.ShowCheckBox = true;
                    dtpDOB.Checked = false;
                }
            }

            // Disabled buttons are still ticked below, so the stored gender stays visible but
            // cannot be changed.
            if (!this.DoShowGender)
            {
                this.rdoFemale.Enabled = false;
                this.rdoMale.Enabled = false;
            }
            if (DetailedTest.Gender == ScheduledTest.GenderEnum.Male)
                this.rdoMale.Checked = true;
            else if (DetailedTest.Gender == ScheduledTest.GenderEnum.Female)
                this.rdoFemale.Checked = true;

            // The list is filled from the enum first, then the stored race is selected by its enum
            // name.
            BobsMethods.WinMisc.SetEnumComboBox(this.lstRace, typeof(ScheduledTest.RaceEnum));
            this.lstRace.SelectedItem = DetailedTest.Race.ToString();
            this.lstRace.Enabled = this.DoShowRace;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Zero is only kept when the row was removed, in which case it is never written back.
            short height = 0;
            // A null Parent means OnLoad removed the row, so its value is neither checked nor
            // saved.
            if (txtHeight.Parent != null)
            {
                // Rejects empty text, anything not parsing as a short (-32768 to 32767), values
                // below MinHeight, and values above MaxHeight unless MaxHeight is negative; e.g.
                // with bounds 50 and 250, "300" fails the last test.
                if (txtHeight.Text.Length == 0 || !short.TryParse(txtHeight.Text, out height) || height < MinHeight || MaxHeight > -1 && height > MaxHeight)
                {
                    if (MaxHeight > -1)
                        BobsMethods.Misc.Note("Please enter a valid height between {0}cm and {1}cm", MinHeight, MaxHeight);
                    else
                        BobsMethods.Misc.Note("Please enter a valid height");
                    // Returning without setting DialogResult keeps the modal dialog open for
                    // another try.
                    return;
                }
            }

            short weight = 0;
            if (txtWeight.Parent != null)
            {
                // Same rules as the height check, using the weight bounds.
                if (txtWeight.Text.Length == 0 || !short.TryParse(txtWeight.Text, out weight) || weight < MinWeight || MaxWeight > -1 && weight > MaxWeight)
                {
                    if (MaxWeight > -1)
                        BobsMethods.Misc.Note("Please enter a valid weight between {0}kg and {1}kg", MinWeight, MaxWeight);
                    else
                        BobsMethods.Misc.Note("Please enter a valid weight");
                    return;
                }
            }

            DateTime dob = DateTime.MinValue;
            if (dtpDOB.Parent != null)
            {
                // An unticked picker yields DateTime.MinValue, which is then reported as a missing
                // date.
                dob = dtpDOB.Checked ? dtpDOB.Value.Date : DateTime.MinValue;
                if (dob == DateTime.MinValue)
                {
                    BobsMethods.Misc.Note("Please enter a date of birth");
                    return;
                }

                if (MaxDOB < dob || MinDOB > dob)
                {
                    // Both bounds can fail together only when MaxDOB is earlier than MinDOB.
                    if (MaxDOB < dob && MinDOB > dob)
                        BobsMethods.Misc.Note("Please enter a valid DOB between {0:d} and {1:d}", MinDOB, MaxDOB);
                    else if (MaxDOB < dob)
                        BobsMethods.Misc.Note("Please enter a valid DOB before {0:d}", MaxDOB);
                    else if (MinDOB > dob)
                        BobsMethods.Misc.Note("Please enter a valid DOB after {0:d}", MinDOB);
                    return;
                }
            }

            ScheduledTest.RaceEnum race;
            // A null selection or a name that is not a RaceEnum member falls back to Unknown
            // instead of failing.
            if (!Enum.TryParse<ScheduledTest.RaceEnum>((string)lstRace.SelectedItem, true, out race))
                race = ScheduledTest.RaceEnum.Unknown;

            ScheduledTest.GenderEnum gender = ScheduledTest.GenderEnum.Unknown;
            // When gender is shown, one of the two buttons must be ticked; when it is not, the
            // stored gender is left as it was.
            if (this.DoShowGender)
            {
                if (rdoMale.Checked)
                    gender = ScheduledTest.GenderEnum.Male;
                else if (rdoFemale.Checked)
                    gender = ScheduledTest.GenderEnum.Female;
                else
                {
                    BobsMethods.Misc.Note("Please enter a specific gender");
                    return;
                }
            }

            // All writes happen after every check, so a rejected entry never leaves DetailedTest
            // partly updated.
            if (txtHeight.Parent != null)
                DetailedTest.Height = height;

            if (txtWeight.Parent != null)
                DetailedTest.Weight = weight;

            if (dtpDOB.Parent != null)
                DetailedTest.DateOfBirth = dob;

            if (this.DoShowGender) DetailedTest.Gender = gender;
            DetailedTest.Race = race;
            // Setting DialogResult on a form shown with ShowDialog closes it and returns OK to the
            // caller.
            this.DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the height, weight, DOB and race rows sit 35 pixels apart, which is the
        /// step OnLoad subtracts for each hidden row.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.lblHeight = new Label();
            this.lblWeight = new Label();
            this.txtHeight = new TextBox();
            this.txtWeight = new TextBox();
            this.btnOK = new Button();
            this.rdoMale = new RadioButton();
            this.rdoFemale = new RadioButton();
            this.dtpDOB = new DateTimePicker();
            this.lblDOB = new Label();
            this.lstRace = new ComboBox();
            this.lblRace = new Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(14, 9);
            this.label1.Margin = new Padding(5, 0, 5, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(238, 21);
            this.label1.TabIndex = 0;
            this.label1.Text = "Please enter the following details";
            // 
            // lblHeight
            // 
            this.lblHeight.AutoSize = true;
            this.lblHeight.Location = new Point(29, 61);
            this.lblHeight.Margin = new Padding(5, 0, 5, 0);
            this.lblHeight.Name = "lblHeight";
            this.lblHeight.Size = new Size(91, 21);
            this.lblHeight.TabIndex = 1;
            this.lblHeight.Text = "Height (cm)";
            // 
            // lblWeight
            // 
            this.lblWeight.AutoSize = true;
            this.lblWeight.Location = new Point(30, 96);
            this.lblWeight.Margin = new Padding(5, 0, 5, 0);
            this.lblWeight.Name = "lblWeight";
            this.lblWeight.Size = new Size(90, 21);
            this.lblWeight.TabIndex = 3;
            this.lblWeight.Text = "Weight (kg)";
            // 
            // txtHeight
            // 
            this.txtHeight.Location = new Point(123, 58);
            this.txtHeight.Name = "txtHeight";
            this.txtHeight.Size = new Size(129, 29);
            this.txtHeight.TabIndex = 2;
            // 
            // txtWeight
            // 
            this.txtWeight.Location = new Point(123, 93);
            this.txtWeight.Name = "txtWeight";
            this.txtWeight.Size = new Size(129, 29);
            this.txtWeight.TabIndex = 4;
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(65, 245);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(151, 38);
            this.btnOK.TabIndex = 11;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.BtnOK_Click);
            // 
            // rdoMale
            // 
            this.rdoMale.AutoSize = true;
            this.rdoMale.Location = new Point(49, 214);
            this.rdoMale.Name = "rdoMale";
            this.rdoMale.Size = new Size(62, 25);
            this.rdoMale.TabIndex = 9;
            this.rdoMale.TabStop = true;
            this.rdoMale.Text = "Male";
            this.rdoMale.UseVisualStyleBackColor = true;
            // 
            // rdoFemale
            // 
            this.rdoFemale.AutoSize = true;
            this.rdoFemale.Location = new Point(151, 214);
            this.rdoFemale.Name = "rdoFemale";
            this.rdoFemale.Size = new Size(78, 25);
            this.rdoFemale.TabIndex = 10;
            this.rdoFemale.TabStop = true;
            this.rdoFemale.Text = "Female";
            this.rdoFemale.UseVisualStyleBackColor = true;
            // 
            // dtpDOB
            // 
            this.dtpDOB.Format = DateTimePickerFormat.Short;
            this.dtpDOB.Location = new Point(123, 128);
            this.dtpDOB.Name = "dtpDOB";
            this.dtpDOB.Size = new Size(129, 29);
            this.dtpDOB.TabIndex = 6;
            // 
            // lblDOB
            // 
            this.lblDOB.AutoSize = true;
            this.lblDOB.Location = new Point(75, 134);
            this.lblDOB.Name = "lblDOB";
            this.lblDOB.Size = new Size(42, 21);
            this.lblDOB.TabIndex = 5;
            this.lblDOB.Text = "DOB";
            // 
            // lstRace
            // 
            this.lstRace.DropDownStyle = ComboBoxStyle.DropDownList;
            this.lstRace.FormattingEnabled = true;
            this.lstRace.Location = new Point(123, 163);
            this.lstRace.Name = "lstRace";
            this.lstRace.Size = new Size(129, 29);
            this.lstRace.TabIndex = 8;
            // 
            // lblRace
            // 
            this.lblRace.AutoSize = true;
            this.lblRace.Location = new Point(74, 166);
            this.lblRace.Name = "lblRace";
            this.lblRace.Size = new Size(43, 21);
            this.lblRace.TabIndex = 7;
            this.lblRace.Text = "Race";
            // 
            // DetailsForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(9F, 21F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(278, 300);
            this.Controls.Add(this.lblRace);
            this.Controls.Add(this.lstRace);
            this.Controls.Add(this.lblDOB);
            this.Controls.Add(this.dtpDOB);
            this.Controls.Add(this.rdoFemale);
            this.Controls.Add(this.rdoMale);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.txtWeight);
            this.Controls.Add(this.txtHeight);
            this.Controls.Add(this.lblWeight);
            this.Controls.Add(this.lblHeight);
            this.Controls.Add(this.label1);
            this.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = VALRARIX.Properties.Resources.VALRARIXIcon;
            this.Margin = new Padding(5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DetailsForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Details";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
