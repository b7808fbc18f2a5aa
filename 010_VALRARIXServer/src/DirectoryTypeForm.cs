using System;
using System.IO;

using System.Windows.Forms;

using static VALRARIX.Server.Cloud;

namespace VALRARIX.Server
{
    /// <summary>
    /// Lets the user pick an output folder for each file type, or keep the default; an empty stored
    /// setting means "use the default".
    /// </summary>
    public class DirectoryTypeForm : Form
    {
        private string _CurrentSCPOutput, _CurrentPDFOutput, _CurrentXMLOutput, _CurrentABIOutput;
        /// <summary>
        /// Cleared while the form is filled from settings, so the checkbox handlers do not
        /// overwrite the loaded text.
        /// </summary>
        private bool _DoAction = true;

        public DirectoryTypeForm()
        {
            InitializeComponent();
            _RevertToSettings();
        }
        private void _RevertToSettings()
        {
            _DoAction = false;

            // Default folders are shown as the default directory plus the type, e.g. "C:\Out"
            // gives "C:\Out\SCP".
            string DefaultDir = ((string)Settings.GetSetting(Settings.SettingsEnum.DefaultOutputDirectory));

            _CurrentSCPOutput = (string)Settings.GetSetting(Settings.SettingsEnum.SCPOutputDirectory);
            _CurrentPDFOutput = (string)Settings.GetSetting(Settings.SettingsEnum.PDFOutputDirectory);
            _CurrentXMLOutput = (string)Settings.GetSetting(Settings.SettingsEnum.XMLOutputDirectory);
            _CurrentABIOutput = (string)Settings.GetSetting(Settings.SettingsEnum.ABIOutputDirectory);

            // An empty stored path means the default is in use, so the box starts ticked.
            this.chkSCP.Checked = (_CurrentSCPOutput.Length == 0);
            this.chkPDF.Checked = (_CurrentPDFOutput.Length == 0);
            this.chkXML.Checked = (_CurrentXMLOutput.Length == 0);
            this.chkABI.Checked = (_CurrentABIOutput.Length == 0);

            this.txtSCP.Enabled = !this.chkSCP.Checked;
            this.btnBrowseSCP.Enabled = !this.chkSCP.Checked;

            this.txtPDF.Enabled = !this.chkPDF.Checked;
            this.btnBrowsePDF.Enabled = !this.chkPDF.Checked;

            this.txtXML.Enabled = !this.chkXML.Checked;
            this.btnBrowseXML.Enabled = !this.chkXML.Checked;

            this.txtABI.Enabled = !this.chkABI.Checked;
            this.btnBrowseABI.Enabled = !this.chkABI.Checked;

            // Even when ticked, the box shows the default path so the user can see where files
            // will go.
            if (_CurrentSCPOutput.Length > 0)
                this.txtSCP.Text = this._CurrentSCPOutput;
            else
                this.txtSCP.Text = DefaultDir + "\\SCP";

            if (_CurrentPDFOutput.Length > 0)
                this.txtPDF.Text = this._CurrentPDFOutput;
            else
                this.txtPDF.Text = DefaultDir + "\\PDF";

            if (_CurrentXMLOutput.Length > 0)
                this.txtXML.Text = this._CurrentXMLOutput;
            else
                this.txtXML.Text = DefaultDir + "\\XML";

            if (_CurrentABIOutput.Length > 0)
                this.txtABI.Text = this._CurrentABIOutput;
            else
                this.txtABI.Text = DefaultDir + "\\ABI";

            _DoAction = true;
        }
        private void ChkSCP_CheckedChanged(object sender, EventArgs e)
        {
            if (!_DoAction)
                return;

            // Unticking leaves the current text in place so it can be edited into a custom path.
            if (this.chkSCP.Checked == true)
                this.txtSCP.Text = Settings.GetSetting(Settings.SettingsEnum.DefaultOutputDirectory) + "\\SCP";

            this.txtSCP.Enabled = !this.chkSCP.Checked;
            this.btnBrowseSCP.Enabled = !this.chkSCP.Checked;
        }

        private void ChkPDF_CheckedChanged(object sender, EventArgs e)
        {
            if (!_DoAction)
                return;

            if (this.chkPDF.Checked == true)
                this.txtPDF.Text = Settings.GetSetting(Settings.SettingsEnum.DefaultOutputDirectory) + "\\PDF";

            this.txtPDF.Enabled = !this.chkPDF.Checked;
            this.btnBrowsePDF.Enabled = !this.chkPDF.Checked;
        }

        private void ChkXML_CheckedChanged(object sender, EventArgs e)
        {
            if (!_DoAction)
                return;

            if (this.chkXML.Checked == true)
                this.txtXML.Text = Settings.GetSetting(Settings.SettingsEnum.DefaultOutputDirectory) + "\\XML";

            this.txtXML.Enabled = !this.chkXML.Checked;
            this.btnBrowseXML.Enabled = !this.chkXML.Checked;
        }

        private void ChkABI_CheckedChanged(object sender, EventArgs e)
        {
            if (!_DoAction)
                return;

            if (this.chkABI.Checked == true)
                this.txtABI.Text = Settings.GetSetting(Settings.SettingsEnum.DefaultOutputDirectory) + "\\ABI";

            this.txtABI.Enabled = !this.chkABI.Checked;
            this.btnBrowseABI.Enabled = !this.chkABI.Checked;
        }

        /// <summary>
        /// Ticked counts as a change only if a custom path was stored; unticked counts as one when
        /// the text differs from the stored path.
        /// </summary>
        private bool WasChangeMade()
        {
            if (
            (this.chkSCP.Checked && this._CurrentSCPOutput.Length > 0) ||
            (!this.chkSCP.Checked && !string.Equals(this.txtSCP.Text, _CurrentSCPOutput)) ||
            (this.chkPDF.Checked && this._CurrentPDFOutput.Length > 0) ||
            (!this.chkPDF.Checked && !string.Equals(this.txtPDF.Text, _CurrentPDFOutput)) ||
            (this.chkXML.Checked && this._CurrentXMLOutput.Length > 0) ||
            (!this.chkXML.Checked && !string.Equals(this.txtXML.Text, _CurrentXMLOutput)) ||
            (this.chkABI.Checked && this._CurrentABIOutput.Length > 0) ||
            (!this.chkABI.Checked && !string.Equals(this.txtABI.Text, _CurrentABIOutput))
            )
                return true;

            return false;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // The name is only used in the warning text, so "Unknown" stands in when it cannot be
            // read.
            string serviceUser = BobsMethods.Misc.GetServiceUserName(Shared.SERVICE_NAME) ?? "Unknown";

            // The warning covers only unticked boxes with a path starting with two backslashes;
            // choosing Cancel returns before anything is checked or saved.
            if (((!this.chkSCP.Checked && this.txtSCP.Text.StartsWith(@"\\")) ||
                (!this.chkPDF.Checked && this.txtPDF.Text.StartsWith(@"\\")) ||
                (!this.chkXML.Checked && this.txtXML.Text.StartsWith(@"\\")) ||
                (!this.chkABI.Checked && this.txtABI.Text.StartsWith(@"\\")))
                && DialogResult.OK != MessageBox.Show(
                this,
                $"You have entered a UNC path for at least one of the file save locations. The Windows service responsible for performing the download, \"VALRARIX Server\", will need to " +
                $"be running under an account which has permission to access this path. The current service account is:\n\n{serviceUser}\n\n" +
                $"Note that the Local System account does not have access to any network resources." +
                $"Please go to services.msc to adjust this or contact VALRARIX support."
                , "Is this okay?",
                MessageBoxButtons.OKCancel
                )
                )
                return;

            // Directory.Exists is checked even for ticked boxes, so a default folder that does not
            // yet exist also blocks saving.
            if ((this.chkSCP.Checked == false && this.txtSCP.Text.Length == 0) || (Directory.Exists(this.txtSCP.Text) == false))
            {
                MessageBox.Show(this, "Please select a valid directory for SCP output");
                return;
            }

            if ((this.chkPDF.Checked == false && this.txtPDF.Text.Length == 0) || (Directory.Exists(this.txtPDF.Text) == false))
            {
                MessageBox.Show(this, "Please select a valid directory for PDF output");
                return;
            }

            if ((this.chkXML.Checked == false && this.txtXML.Text.Length == 0) || (Directory.Exists(this.txtXML.Text) == false))
            {
                MessageBox.Show(this, "Please select a valid directory for XML output");
                return;
            }

            if ((this.chkABI.Checked == false && this.txtABI.Text.Length == 0) || (Directory.Exists(this.txtABI.Text) == false))
            {
                MessageBox.Show(this, "Please select a valid directory for ABI output");
                return;
            }

            //Write settings

            if (this.chkSCP.Checked == true)
                Settings.SetSetting(Settings.SettingsEnum.SCPOutputDirectory, string.Empty, false);
            else
                Settings.SetSetting(Settings.SettingsEnum.SCPOutputDirectory, this.txtSCP.Text, false);

            if (this.chkPDF.Checked == true)
                Settings.SetSetting(Settings.SettingsEnum.PDFOutputDirectory, string.Empty, false);
            else
                Settings.SetSetting(Settings.SettingsEnum.PDFOutputDirectory, this.txtPDF.Text, false);

            if (this.chkXML.Checked == true)
                Settings.SetSetting(Settings.SettingsEnum.XMLOutputDirectory, string.Empty, false);
            else
                Settings.SetSetting(Settings.SettingsEnum.XMLOutputDirectory, this.txtXML.Text, false);

            if (this.chkABI.Checked == true)
                Settings.SetSetting(Settings.SettingsEnum.ABIOutputDirectory, string.Empty, false);
            else
                Settings.SetSetting(Settings.SettingsEnum.ABIOutputDirectory, this.txtABI.Text, false);

            // Written once, after all four settings have been set.
            Settings.SaveSettings();

            //Reset old values
            _CurrentSCPOutput = (string)Settings.GetSetting(Settings.SettingsEnum.SCPOutputDirectory);
            _CurrentPDFOutput = (string)Settings.GetSetting(Settings.SettingsEnum.PDFOutputDirectory);
            _CurrentXMLOutput = (string)Settings.GetSetting(Settings.SettingsEnum.XMLOutputDirectory);
            _CurrentABIOutput = (string)Settings.GetSetting(Settings.SettingsEnum.ABIOutputDirectory);

            this.Close();
        }

        private void DirectoryTypeForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling the close keeps the dialog open; answering Yes discards any edits.
            if ((this.WasChangeMade() == true) && (MessageBox.Show(this, "Are you sure you want to close without saving?", "Close without saving?", MessageBoxButtons.YesNo) != DialogResult.Yes))
                e.Cancel = true;
        }

        private void Browse(string description, TextBox textBox, string defaultDirectory)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog { Description = description })
            {
                // Starts from the current text if it is an existing folder; otherwise starts from
                // the given default. Cancelling the dialog leaves the text unchanged.
                if (Directory.Exists(textBox.Text) == true)
                    folderBrowserDialog.SelectedPath = textBox.Text;
                else
                    folderBrowserDialog.SelectedPath = defaultDirectory;

                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                    textBox.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void BtnBrowseSCP_Click(object sender, EventArgs e)
        {
            // These browse defaults come from DEFAULT_DOWNLOAD_FOLDER, not from the
            // DefaultOutputDirectory setting used for the text boxes.
            Browse("SCP output directory", this.txtSCP, Settings.DEFAULT_DOWNLOAD_FOLDER + "\\SCP");
        }

        private void BtnBrowsePDF_Click(object sender, EventArgs e)
        {
            Browse("PDF output directory", this.txtPDF, Settings.DEFAULT_DOWNLOAD_FOLDER + "\\PDF");
        }

        private void BtnBrowseXML_Click(object sender, EventArgs e)
        {
            Browse("XML output directory", this.txtXML, Settings.DEFAULT_DOWNLOAD_FOLDER + "\\XML");
        }


        private void BtnBrowseABI_Click(object sender, EventArgs e)
        {
            Browse("ABI output directory", this.txtABI, Settings.DEFAULT_DOWNLOAD_FOLDER + "\\ABI");
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private System.ComponentModel.IContainer components = null;
        private CheckBox chkSCP;
        private CheckBox chkPDF;
        private CheckBox chkXML;
        private Button btnBrowseSCP;
        private TextBox txtSCP;
        private TextBox txtXML;
        private TextBox txtPDF;
        private Button btnBrowseXML;
        private Button btnBrowsePDF;
        private Button btnSave;
        private Button btnCancel;
        private Button btnBrowseABI;
        private TextBox txtABI;
        private CheckBox chkABI;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.chkSCP = new CheckBox();
            this.chkPDF = new CheckBox();
            this.chkXML = new CheckBox();
            this.btnBrowseSCP = new Button();
            this.txtSCP = new TextBox();
            this.txtXML = new TextBox();
            this.txtPDF = new TextBox();
            this.btnBrowseXML = new Button();
            this.btnBrowsePDF = new Button();
            this.btnSave = new Button();
            this.btnCancel = new Button();
            this.btnBrowseABI = new Button();
            this.txtABI = new TextBox();
            this.chkABI = new CheckBox();
            this.SuspendLayout();
            // 
            // chkSCP
            // 
            this.chkSCP.AutoSize = true;
            this.chkSCP.Location = new System.Drawing.Point(12, 31);
            this.chkSCP.Name = "chkSCP";
            this.chkSCP.Size = new System.Drawing.Size(196, 24);
            this.chkSCP.TabIndex = 0;
            this.chkSCP.Text = "Use Default Path (SCP)";
            this.chkSCP.UseVisualStyleBackColor = true;
            this.chkSCP.CheckedChanged += new EventHandler(this.ChkSCP_CheckedChanged);
            // 
            // chkPDF
            // 
            this.chkPDF.AutoSize = true;
            this.chkPDF.Location = new System.Drawing.Point(11, 70);
            this.chkPDF.Name = "chkPDF";
            this.chkPDF.Size = new System.Drawing.Size(196, 24);
            this.chkPDF.TabIndex = 3;
            this.chkPDF.Text = "Use Default Path (PDF)";
            this.chkPDF.UseVisualStyleBackColor = true;
            this.chkPDF.CheckedChanged += new EventHandler(this.ChkPDF_CheckedChanged);
            // 
            // chkXML
            // 
            this.chkXML.AutoSize = true;
            this.chkXML.Location = new System.Drawing.Point(11, 113);
            this.chkXML.Name = "chkXML";
            this.chkXML.Size = new System.Drawing.Size(197, 24);
            this.chkXML.TabIndex = 6;
            this.chkXML.Text = "Use Default Path (XML)";
            this.chkXML.UseVisualStyleBackColor = true;
            this.chkXML.CheckedChanged += new EventHandler(this.ChkXML_CheckedChanged);
            // 
            // btnBrowseSCP
            // 
            this.btnBrowseSCP.Location = new System.Drawing.Point(544, 26);
            this.btnBrowseSCP.Name = "btnBrowseSCP";
            this.btnBrowseSCP.Size = new System.Drawing.Size(88, 26);
            this.btnBrowseSCP.TabIndex = 2;
            this.btnBrowseSCP.Text = "Browse";
            this.btnBrowseSCP.UseVisualStyleBackColor = true;
            this.btnBrowseSCP.Click += new EventHandler(this.BtnBrowseSCP_Click);
            // 
            // txtSCP
            // 
            this.txtSCP.Location = new System.Drawing.Point(238, 26);
            this.txtSCP.Name = "txtSCP";
            this.txtSCP.Size = new System.Drawing.Size(288, 26);
            this.txtSCP.TabIndex = 1;
            // 
            // txtXML
            // 
            this.txtXML.Location = new System.Drawing.Point(237, 111);
            this.txtXML.Name = "txtXML";
            this.txtXML.Size = new System.Drawing.Size(289, 26);
            this.txtXML.TabIndex = 7;
            // 
            // txtPDF
            // 
            this.txtPDF.Location = new System.Drawing.Point(237, 68);
            this.txtPDF.Name = "txtPDF";
            this.txtPDF.Size = new System.Drawing.Size(289, 26);
            this.txtPDF.TabIndex = 4;
            // 
            // btnBrowseXML
            // 
            this.btnBrowseXML.Location = new System.Drawing.Point(543, 111);
            this.btnBrowseXML.Name = "btnBrowseXML";
            this.btnBrowseXML.Size = new System.Drawing.Size(88, 26);
            this.btnBrowseXML.TabIndex = 8;
            this.btnBrowseXML.Text = "Browse";
            this.btnBrowseXML.UseVisualStyleBackColor = true;
            this.btnBrowseXML.Click += new EventHandler(this.BtnBrowseXML_Click);
            // 
            // btnBrowsePDF
            // 
            this.btnBrowsePDF.Location = new System.Drawing.Point(543, 68);
            this.btnBrowsePDF.Name = "btnBrowsePDF";
            this.btnBrowsePDF.Size = new System.Drawing.Size(88, 26);
            this.btnBrowsePDF.TabIndex = 5;
            this.btnBrowsePDF.Text = "Browse";
            this.btnBrowsePDF.UseVisualStyleBackColor = true;
            this.btnBrowsePDF.Click += new EventHandler(this.BtnBrowsePDF_Click);
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(332, 199);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(300, 26);
            this.btnSave.TabIndex = 12;
            this.btnSave.Text = "OK";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.BtnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(12, 199);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(300, 26);
            this.btnCancel.TabIndex = 13;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.BtnCancel_Click);
            // 
            // btnBrowseABI
            // 
            this.btnBrowseABI.Location = new System.Drawing.Point(543, 155);
            this.btnBrowseABI.Name = "btnBrowseABI";
            this.btnBrowseABI.Size = new System.Drawing.Size(88, 26);
            this.btnBrowseABI.TabIndex = 11;
            this.btnBrowseABI.Text = "Browse";
            this.btnBrowseABI.UseVisualStyleBackColor = true;
            this.btnBrowseABI.Click += new EventHandler(this.BtnBrowseABI_Click);
            // 
            // txtABI
            // 
            this.txtABI.Location = new System.Drawing.Point(237, 155);
            this.txtABI.Name = "txtABI";
            this.txtABI.Size = new System.Drawing.Size(289, 26);
            this.txtABI.TabIndex = 10;
            // 
            // chkABI
            // 
            this.chkABI.AutoSize = true;
            this.chkABI.Location = new System.Drawing.Point(11, 157);
            this.chkABI.Name = "chkABI";
            this.chkABI.Size = new System.Drawing.Size(191, 24);
            this.chkABI.TabIndex = 9;
            this.chkABI.Text = "Use Default Path (ABI)";
            this.chkABI.UseVisualStyleBackColor = true;
            this.chkABI.CheckedChanged += new EventHandler(this.ChkABI_CheckedChanged);
            // 
            // DirectoryTypeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(644, 245);
            this.Controls.Add(this.btnBrowseABI);
            this.Controls.Add(this.txtABI);
            this.Controls.Add(this.chkABI);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnBrowsePDF);
            this.Controls.Add(this.btnBrowseXML);
            this.Controls.Add(this.txtPDF);
            this.Controls.Add(this.txtXML);
            this.Controls.Add(this.txtSCP);
            this.Controls.Add(this.btnBrowseSCP);
            this.Controls.Add(this.chkXML);
            this.Controls.Add(this.chkPDF);
            this.Controls.Add(this.chkSCP);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = VALRARIX.Properties.Resources.VALRARIXIcon;
            this.Margin = new Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DirectoryTypeForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Specific Directory by Type";
            this.TopMost = true;
            this.FormClosing += new FormClosingEventHandler(this.DirectoryTypeForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
