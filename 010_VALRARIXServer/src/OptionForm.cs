/*
 * Lets the user view, edit and save the server's options on three tabs: input and output
 * directories with the ECG import choice, HL7 output with its doctor list, and the automatic
 * download schedule. The constructor and the Reset Defaults button both fill the controls through
 * RefreshWithSettings, using either the saved settings or the factory defaults, so a reset changes
 * only what is shown until Save. The Save handler checks each tab in turn and stops at the first
 * problem with that tab selected. Otherwise it writes every value to Settings, saves them and asks
 * a running service to reload them. The enabled state of dependent controls follows the HL7 check
 * box and the auto-download frequency list through their change handlers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using BobsMethods;
using VALRARIX;
using Settings = VALRARIX.Server.Settings;

namespace VALRARIX.Server
{
	/// <summary>
	/// Modal settings dialog; Save ends it with DialogResult.OK, while Cancel or Escape close it
	/// without writing any setting.
	/// </summary>
	public class OptionForm : Form
	{
		// for managing settings
		static readonly Regex rgx24Time = new Regex("^\\d\\d:\\d\\d$");
		/// <summary>
		/// Greedy match up to the last character that is neither a backslash nor a forward slash,
		/// so taking its Value strips trailing separators: "C:\Data\" gives "C:\Data" and "D:\"
		/// gives "D:". An empty path has no match and yields an empty string.
		/// </summary>
		static readonly Regex rgxDirectoryName = new Regex("^.*[^\\\\/]");

		/// <summary>
		/// Copies one set of option values into the controls, from the factory default table when
		/// useDefaults is true and from the live settings otherwise. Both sources go through the
		/// same getSetting delegate, so the assignments below are written once. The casts need each
		/// setting boxed as its exact type (byte for list positions, int for the interval, string
		/// or bool otherwise), or unboxing throws InvalidCastException.
		/// </summary>
		void RefreshWithSettings(bool useDefaults)
		{
			// either show currently applied user settings or show default settings
			Dictionary<Settings.SettingsEnum, Settings.Setting> defaultSettings;
			Func<Settings.SettingsEnum, object> getSetting;
			if (useDefaults)
			{
				defaultSettings = Settings.GetFactoryDefaultSettings();
				// The lambda captures defaultSettings, so the table is fetched once per refresh; a
				// key missing from it throws KeyNotFoundException.
				getSetting = delegate (Settings.SettingsEnum setting)
				{
					return defaultSettings[setting].Value;
				};
			}
			else
			{
				getSetting = Settings.GetSetting;
			}

			// Input/Output options tab
			txtInputDirectory.Text = (string)getSetting(Settings.SettingsEnum.DefaultInputDirectory);
			txtOutputDirectory.Text = (string)getSetting(Settings.SettingsEnum.DefaultOutputDirectory);
			// Setting SelectedIndex raises SelectedIndexChanged when the index changes; an index
			// beyond the list's items throws ArgumentOutOfRangeException.
			lstECGImport.SelectedIndex = (byte)getSetting(Settings.SettingsEnum.ECGImport);
			chkDetailedFilename.Checked = (bool)getSetting(Settings.SettingsEnum.UseDetailedFilename);

			// HL7 tab
			chkHL7.Checked = (bool)getSetting(Settings.SettingsEnum.HL7OutputEnabled);
			// Set directly because CheckedChanged fires only when the value actually changes, so
			// ChkHL7_CheckedChanged may not run during this refresh.
			txtHL7.Enabled = chkHL7.Checked;
			btnBrowseHL7.Enabled = chkHL7.Checked;
			txtHL7.Text = (string)getSetting(Settings.SettingsEnum.HL7DirectoryPath);

			// Auto-download tab
			lstAutoDownloadFrequency.SelectedIndex = (byte)getSetting(Settings.SettingsEnum.AutoDownloadFrequency);
			txtStartTime.Text = (string)getSetting(Settings.SettingsEnum.AutoDownloadStartTime);
			txtEndTime.Text = (string)getSetting(Settings.SettingsEnum.AutoDownloadStopTime);
			// Stored in milliseconds and shown in whole minutes by integer division: 300000
			// becomes 5, and 90000 becomes 1.
			txtAutoDownloadInterval.Text = ((int)getSetting(Settings.SettingsEnum.AutoDownloadInterval) / 60000).ToString(); // convert to minutes
			lstAutoDownloadType.SelectedIndex = (byte)getSetting(Settings.SettingsEnum.AutoDownloadType);

			// about page
			lblVersion.Text = Shared.GetVersion();
		}

		// constructor
		public OptionForm(bool isTopMost)
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();

			// Replaces the designer's TopMost = true, so the caller decides whether the dialog
			// stays above other windows.
			TopMost = isTopMost;

			// scale fonts for windows 11 large scale
			if (WinMisc.GetDPI() == 1.25f)
			{
				// At 125% display scaling the designer fonts are cut to 80%, so the 12pt form font
				// becomes 9.6pt. Only the form's direct children are visited; controls inside the
				// tab pages take the smaller font from their parent unless they set their own.
				float zoomRatio = 0.80f;
				for (int i = 0; i < Controls.Count; i++)
				{
					Controls[i].Font = new Font(Controls[i].Font.FontFamily, Controls[i].Font.Size * zoomRatio);
				}
			}

			// refresh all options according to config settings
			RefreshWithSettings(false);
		}

		/// <summary>
		/// Activate runs only once the window is visible, when it can take the focus and come to
		/// the front.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			// force the window to be focused
			Activate();
		}

		void BtnCancel_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Validates in a fixed order: input directory, UNC warning, output directory, HL7
		/// directory, interval, then start and end times. Each failure selects the tab that holds
		/// the rejected field and returns before any setting is written. Paths are trimmed, output
		/// subfolders created and settings stored only after every check passes.
		/// </summary>
		void BtnSave_Click(object sender, EventArgs e)
		{
			// validation of input and output directories
			if (!Directory.Exists(txtInputDirectory.Text))
			{
				// Stays false when the user declines or CreateDirectory throws; in both cases the
				// save stops at the input field.
				bool createSuccess = false;
				if (DialogResult.Yes == MessageBox.Show(this, "Specified input directory doesn't exist. Create?", "Create Folder", MessageBoxButtons.YesNo))
				{
					try
					{
						Directory.CreateDirectory(txtInputDirectory.Text);
						MessageBox.Show(this, "Input directory created.", "Create Folder");
						createSuccess = true;
					}
					catch (Exception ex)
					{
						MessageBox.Show(this, ex.Message);
					}
				}

				if (!createSuccess)
				{
					if (tabControl1.SelectedTab != tabInputOutput)
					{
						tabControl1.SelectedTab = tabInputOutput;
					}
					txtInputDirectory.SelectAll();
					txtInputDirectory.Focus();
					return;
				}
			}

			// if using UNC paths, create some warning about service permission
			string serviceAccount = Misc.GetServiceUserName(Shared.SERVICE_NAME);
			// A null account name is shown as Unknown in the warning below.
			if (serviceAccount == null)
			{
				serviceAccount = "Unknown";
			}
			// Only output paths that start with two backslashes get this warning. Cancel returns
			// the user to the field, and OK carries on to the existence check.
			if (txtOutputDirectory.Text.StartsWith(@"\\") && DialogResult.OK != MessageBox.Show(this, String.Format("You have entered a UNC path for the output directory. The Windows service responsible for performing the download, \"VALRARIX Service\", will need to be running under an account which has permission to access this path. The current service account is:\n\n{0}\n\nNote that the Local System account does not have access to any network resources. Please go to services.msc to adjust this or contact VALRARIX support.", serviceAccount), "Is this okay?", MessageBoxButtons.OKCancel))
			{
				if (tabControl1.SelectedTab != tabInputOutput)
				{
					tabControl1.SelectedTab = tabInputOutput;
				}
				txtOutputDirectory.SelectAll();
				txtOutputDirectory.Focus();
				return;
			}

			// Output directory validation
			if (!Directory.Exists(txtOutputDirectory.Text))
			{
				// Same create-or-stop pattern as for the input directory.
				bool createSuccess = false;
				if (DialogResult.Yes == MessageBox.Show(this, "Specified output directory doesn't exist. Create?", "Create Folder", MessageBoxButtons.YesNo))
				{
					try
					{
						Directory.CreateDirectory(txtOutputDirectory.Text);
						MessageBox.Show(this, "Output directory created.", "Create Folder");
						createSuccess = true;
					}
					catch (Exception ex)
					{
						MessageBox.Show(this, ex.Message);
					}
				}



				if (!createSuccess)
				{
					if (tabControl1.SelectedTab != tabInputOutput)
					{
						tabControl1.SelectedTab = tabInputOutput;
					}
					txtOutputDirectory.SelectAll();
					txtOutputDirectory.Focus();
					return;
				}
			}

			// HL7 directory validation
			if (chkHL7.Checked)
			{
				// Starts true so that an existing directory passes; an empty path, or a creation
				// that is declined or fails, turns it false.
				bool success = true;
				if (txtHL7.Text.Length == 0)
				{
					success = false;
					MessageBox.Show(this, "If \"Use HL7\" is checked, you must have an HL7 output directory");
				}
				else
				if (!Directory.Exists(txtHL7.Text))
				{
					success = false;
					if (DialogResult.Yes == MessageBox.Show(this, "Specified HL7 directory doesn't exist. Create?", "Create Folder", MessageBoxButtons.YesNo))
					{
						try
						{
							Directory.CreateDirectory(txtHL7.Text);
							success = true;
							MessageBox.Show(this, "HL7 directory created.", "Create Folder");
						}
						catch (Exception ex)
						{
							MessageBox.Show(this, ex.Message);
						}
					}
				}

				if (!success)
				{
					if (tabControl1.SelectedTab != tabHL7)
					{
						tabControl1.SelectedTab = tabHL7;
					}
					txtHL7.SelectAll();
					txtHL7.Focus();
					return;
				}
			}

			// convert autodownload interval to int
			int autoDownloadInterval;
			#region User input validation

			// TryParse rejects text that isn't a number or falls outside the int range. Zero and
			// negatives are refused as well, so at least 1 minute is stored.
			if (!int.TryParse(txtAutoDownloadInterval.Text, out autoDownloadInterval) || autoDownloadInterval <= 0)
			{
				if (tabControl1.SelectedTab != tabAutoDownload)
				{
					tabControl1.SelectedTab = tabAutoDownload;
				}
				MessageBox.Show(this, "Interval must be a whole number bigger than 0");
				return;
			}

			// validate start/end time
			if (
				!rgx24Time.IsMatch(txtStartTime.Text) ||
				!rgx24Time.IsMatch(txtEndTime.Text) ||
				byte.Parse(txtStartTime.Text.Substring(0, 2)) > 23 ||
				byte.Parse(txtStartTime.Text.Substring(3, 2)) > 59 ||
				byte.Parse(txtEndTime.Text.Substring(0, 2)) > 23 ||
				byte.Parse(txtEndTime.Text.Substring(3, 2)) > 59
				)
			{
				// Reached when either box isn't two digits, a colon and two digits, or when its
				// hours exceed 23 or its minutes 59; both "24:00" and "7:30" land here. The Parse
				// calls run only after both regex checks pass, because || stops at the first true
				// test.
				if (tabControl1.SelectedTab != tabAutoDownload)
				{
					tabControl1.SelectedTab = tabAutoDownload;
				}
				MessageBox.Show(@"Start and End times must be in 24 hour time (HH:MM)");
				return;
			}
			#endregion

			// ensure no trailing slashes in directory paths
			txtInputDirectory.Text = rgxDirectoryName.Match(txtInputDirectory.Text).Value;
			// Trimmed after the existence checks, so the stored paths carry no trailing slash; the
			// subfolder names below are joined to them with a single backslash.
			txtOutputDirectory.Text = rgxDirectoryName.Match(txtOutputDirectory.Text).Value;

			// create output subdirectories
			try
			{
				// CreateDirectory does nothing when a folder already exists, so saving again
				// leaves the subfolders as they are. Any failure here returns to the output field
				// with the settings unsaved.
				Directory.CreateDirectory(txtOutputDirectory.Text + "\\SCP");
				Directory.CreateDirectory(txtOutputDirectory.Text + "\\XML");
				Directory.CreateDirectory(txtOutputDirectory.Text + "\\PDF");
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message);
				if (tabControl1.SelectedTab != tabInputOutput)
				{
					tabControl1.SelectedTab = tabInputOutput;
				}
				txtOutputDirectory.SelectAll();
				txtOutputDirectory.Focus();
				return;
			}

			// save options to settings
			Settings.SetSetting(Settings.SettingsEnum.DefaultInputDirectory, txtInputDirectory.Text, false);
			Settings.SetSetting(Settings.SettingsEnum.DefaultOutputDirectory, txtOutputDirectory.Text, false);
			// List positions are stored as bytes, matching the byte casts in RefreshWithSettings.
			Settings.SetSetting(Settings.SettingsEnum.ECGImport, (byte)lstECGImport.SelectedIndex, false);
			Settings.SetSetting(Settings.SettingsEnum.UseDetailedFilename, chkDetailedFilename.Checked, false);

			Settings.SetSetting(Settings.SettingsEnum.AutoDownloadFrequency, (byte)lstAutoDownloadFrequency.SelectedIndex, false);
			// Minutes back to milliseconds, the reverse of the refresh: 5 becomes 300000.
			Settings.SetSetting(Settings.SettingsEnum.AutoDownloadInterval, autoDownloadInterval * 60000, false); // convert minutes to milliseconds
			Settings.SetSetting(Settings.SettingsEnum.AutoDownloadStartTime, txtStartTime.Text, false);
			Settings.SetSetting(Settings.SettingsEnum.AutoDownloadStopTime, txtEndTime.Text, false);
			Settings.SetSetting(Settings.SettingsEnum.AutoDownloadType, (byte)lstAutoDownloadType.SelectedIndex, false);

			Settings.SetSetting(Settings.SettingsEnum.HL7OutputEnabled, chkHL7.Checked, false);
			// The HL7 path is saved even when HL7 is unchecked, so it shows again after the next
			// refresh.
			Settings.SetSetting(Settings.SettingsEnum.HL7DirectoryPath, txtHL7.Text, false);

			Settings.SaveSettings();

			// tell VALRARIX to reload settings right now
			if (Shared.IsServiceRunning())
			{
				// Skipped when the service isn't running.
				Shared.SendServiceRequest("-l");
			}

			// Setting DialogResult on a modal form closes it and returns OK to the caller.
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Opens the folder picker at the typed path when that folder exists, otherwise at the
		/// saved default input directory. The text box is updated only when the user picks OK.
		/// </summary>
		void BtnBrowseInputDirectory_Click(object sender, EventArgs e)
		{
			FolderBrowserDialog fbd = new FolderBrowserDialog
			{
				Description = "Select input directory",
			};

			using (fbd)
			{
				// set initial directory
				if (Directory.Exists(txtInputDirectory.Text))
				{
					fbd.SelectedPath = txtInputDirectory.Text;
				}
				else
				{
					// try to get default input directory
					fbd.SelectedPath = (string)Settings.GetSetting(Settings.SettingsEnum.DefaultInputDirectory);
				}

				// set input directory
				if (fbd.ShowDialog(this) == DialogResult.OK)
				{
					txtInputDirectory.Text = fbd.SelectedPath;
				}
			}
		}

		/// <summary>
		/// Same as the input browser, falling back to the saved default output directory.
		/// </summary>
		void BtnBrowseOutputDirectory_Click(object sender, EventArgs e)
		{
			FolderBrowserDialog fbd = new FolderBrowserDialog
			{
				Description = "Select output directory",
			};

			using (fbd)
			{
				// set initial directory
				if (Directory.Exists(txtOutputDirectory.Text))
				{
					fbd.SelectedPath = txtOutputDirectory.Text;
				}
				else
				{
					// try to get default output directory
					fbd.SelectedPath = (string)Settings.GetSetting(Settings.SettingsEnum.DefaultOutputDirectory);
				}

				// set output directory
				if (fbd.ShowDialog(this) == DialogResult.OK)
				{
					txtOutputDirectory.Text = fbd.SelectedPath;
				}
			}
		}

		/// <summary>
		/// Only refills the controls with factory values; nothing is stored until Save.
		/// </summary>
		void BtnResetDefaults_Click(object sender, EventArgs e)
		{
			RefreshWithSettings(true);
		}

		/// <summary>
		/// Frequency index 0 means no automatic downloads, 1 means every interval between the start
		/// and end times, and 2 means every interval ignoring them. So the times can be edited only
		/// at 1, and the type and interval whenever downloads are on. The type list is wired here
		/// too, but only the frequency index is read.
		/// </summary>
		void AutoDownloadControl_Changed(object sender, EventArgs e)
		{
			txtStartTime.Enabled = (lstAutoDownloadFrequency.SelectedIndex == 1);
			txtEndTime.Enabled = (lstAutoDownloadFrequency.SelectedIndex == 1);
			lstAutoDownloadType.Enabled = (lstAutoDownloadFrequency.SelectedIndex > 0);
			txtAutoDownloadInterval.Enabled = (lstAutoDownloadFrequency.SelectedIndex > 0);
		}

		#region HL7 handlers
		/// <summary>
		/// Unlike the other browsers it has no saved fallback; the picker starts at the typed path
		/// only when that folder exists.
		/// </summary>
		void BtnBrowseHL7_Click(object sender, EventArgs e)
		{
			FolderBrowserDialog fbd = new FolderBrowserDialog
			{
				Description = "Select HL7 directory",
			};

			using (fbd)
			{
				// set initial directory
				if (Directory.Exists(txtHL7.Text))
				{
					fbd.SelectedPath = txtHL7.Text;
				}

				// set HL7 directory
				if (fbd.ShowDialog(this) == DialogResult.OK)
				{
					txtHL7.Text = fbd.SelectedPath;
				}
			}
		}

		/// <summary>
		/// Also toggles the doctor list buttons, which the designer leaves disabled until the box
		/// is checked.
		/// </summary>
		private void ChkHL7_CheckedChanged(object sender, EventArgs e)
		{
			var cb = (CheckBox)sender;
			txtHL7.Enabled = cb.Checked;
			btnBrowseHL7.Enabled = cb.Checked;
			btnEditDoctorList.Enabled = cb.Checked;
			btnClearDoctorList.Enabled = cb.Checked;
		}

		/// <summary>
		/// Opens the list dialog modally and disposes it once it closes.
		/// </summary>
		private void BtnEditDoctorList_Click(object sender, EventArgs e)
		{
			using (var listForm = new DoctorList(null))
			{
				listForm.ShowDialog();
			}
		}

		private void BtnClearDoctorList_Click(object sender, EventArgs e)
		{
			// Nothing happens unless the user confirms and the list file exists.
			if (MessageBox.Show(this, "Are you sure you want to clear the list of doctors from VALRARIX Server?", "Confirmation", MessageBoxButtons.OKCancel) == DialogResult.OK
				&& File.Exists(DoctorList.DOCTOR_LIST_PATH))
			{
				// Up to 11 delete attempts with 500 ms between them, about 5 seconds in all. If
				// every attempt hits an IOException, the loop ends, the file stays and the user is told.
				for (int numberOfRetries = 0; numberOfRetries < 11; numberOfRetries++)
				{
					try
					{
						File.Delete(DoctorList.DOCTOR_LIST_PATH);
					}
					catch (IOException) // file in use by something else; typical in a race condition.
					{
						Thread.Sleep(500);
						continue;
					}
					// Successfully done!
					break;
				}
				// Too many retries... tell the user the list was not cleared.
				if (File.Exists(DoctorList.DOCTOR_LIST_PATH))
				{
					MessageBox.Show(this, "The list of doctors could not be cleared because the file is in use. Please try again later.", "Clear List");
				}
			}
		}

		#endregion HL7 handlers

		#region HL7 Directories handler
		/// <summary>
		/// Opens the type-specific directories dialog modally over this form and disposes it
		/// afterwards.
		/// </summary>
		private void BtnTypeSpecificDirectories_Click(object sender, EventArgs e)
		{
			using (var dtForm = new DirectoryTypeForm())
			{
				dtForm.ShowDialog(this);
			}
		}
		#endregion HL7 handlers

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The designer container is disposed only on an explicit Dispose and not during
			// finalization; the base call releases the form's controls.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.Label lblInputDirectory;
		private System.Windows.Forms.Label lblOutputDirectory;
		private System.Windows.Forms.TextBox txtOutputDirectory;
		private System.Windows.Forms.TextBox txtInputDirectory;
		private System.Windows.Forms.Button btnBrowseInputDirectory;
		private System.Windows.Forms.Button btnBrowseOutputDirectory;
		private System.Windows.Forms.Button btnResetDefaults;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Label lblVersionLabel;
		private System.Windows.Forms.Label lblECGImport;
		private System.Windows.Forms.ComboBox lstECGImport;
		private System.Windows.Forms.TextBox txtEndTime;
		private System.Windows.Forms.TextBox txtStartTime;
		private System.Windows.Forms.Label lblEndTime;
		private System.Windows.Forms.Label lblStartTime;
		private System.Windows.Forms.ComboBox lstAutoDownloadFrequency;
		private System.Windows.Forms.Label lblAutomaticDownloads;
		private System.Windows.Forms.Label lblAutoDownloadInterval;
		private System.Windows.Forms.TextBox txtAutoDownloadInterval;
		private System.Windows.Forms.ComboBox lstAutoDownloadType;
		private System.Windows.Forms.Label lblAutoDownloadType;
		private System.Windows.Forms.TextBox txtHL7;
		private System.Windows.Forms.CheckBox chkHL7;
		private System.Windows.Forms.Button btnBrowseHL7;
		private System.Windows.Forms.Label lblHL7OutputDirectory;
		private System.Windows.Forms.Button btnEditDoctorList;
		private System.Windows.Forms.Button btnClearDoctorList;
		private System.Windows.Forms.Label lblDoctorList;
		private System.Windows.Forms.Button btnTypeSpecificDirectories;
		/// <summary>
		/// The save handler switches this control to the tab that holds a rejected field.
		/// </summary>
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabInputOutput;
		private System.Windows.Forms.TabPage tabHL7;
		private System.Windows.Forms.TabPage tabAutoDownload;
		private System.Windows.Forms.CheckBox chkDetailedFilename;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionForm));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.lblInputDirectory = new System.Windows.Forms.Label();
            this.lblOutputDirectory = new System.Windows.Forms.Label();
            this.txtOutputDirectory = new System.Windows.Forms.TextBox();
            this.txtInputDirectory = new System.Windows.Forms.TextBox();
            this.btnBrowseInputDirectory = new System.Windows.Forms.Button();
            this.btnBrowseOutputDirectory = new System.Windows.Forms.Button();
            this.btnResetDefaults = new System.Windows.Forms.Button();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblVersionLabel = new System.Windows.Forms.Label();
            this.lblECGImport = new System.Windows.Forms.Label();
            this.lstECGImport = new System.Windows.Forms.ComboBox();
            this.txtEndTime = new System.Windows.Forms.TextBox();
            this.txtStartTime = new System.Windows.Forms.TextBox();
            this.lblEndTime = new System.Windows.Forms.Label();
            this.lblStartTime = new System.Windows.Forms.Label();
            this.lstAutoDownloadFrequency = new System.Windows.Forms.ComboBox();
            this.lblAutomaticDownloads = new System.Windows.Forms.Label();
            this.lblAutoDownloadInterval = new System.Windows.Forms.Label();
            this.txtAutoDownloadInterval = new System.Windows.Forms.TextBox();
            this.lstAutoDownloadType = new System.Windows.Forms.ComboBox();
            this.lblAutoDownloadType = new System.Windows.Forms.Label();
            this.txtHL7 = new System.Windows.Forms.TextBox();
            this.chkHL7 = new System.Windows.Forms.CheckBox();
            this.btnBrowseHL7 = new System.Windows.Forms.Button();
            this.lblHL7OutputDirectory = new System.Windows.Forms.Label();
            this.btnEditDoctorList = new System.Windows.Forms.Button();
            this.btnClearDoctorList = new System.Windows.Forms.Button();
            this.lblDoctorList = new System.Windows.Forms.Label();
            this.btnTypeSpecificDirectories = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabInputOutput = new System.Windows.Forms.TabPage();
            this.chkDetailedFilename = new System.Windows.Forms.CheckBox();
            this.tabHL7 = new System.Windows.Forms.TabPage();
            this.tabAutoDownload = new System.Windows.Forms.TabPage();
            this.tabControl1.SuspendLayout();
            this.tabInputOutput.SuspendLayout();
            this.tabHL7.SuspendLayout();
            this.tabAutoDownload.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(532, 438);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(211, 60);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(17, 438);
            this.btnSave.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(211, 60);
            this.btnSave.TabIndex = 1;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.BtnSave_Click);
            // 
            // lblInputDirectory
            // 
            this.lblInputDirectory.AutoSize = true;
            this.lblInputDirectory.Location = new System.Drawing.Point(10, 32);
            this.lblInputDirectory.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblInputDirectory.Name = "lblInputDirectory";
            this.lblInputDirectory.Size = new System.Drawing.Size(124, 20);
            this.lblInputDirectory.TabIndex = 0;
            this.lblInputDirectory.Text = "Upload directory";
            // 
            // lblOutputDirectory
            // 
            this.lblOutputDirectory.AutoSize = true;
            this.lblOutputDirectory.Location = new System.Drawing.Point(10, 82);
            this.lblOutputDirectory.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblOutputDirectory.Name = "lblOutputDirectory";
            this.lblOutputDirectory.Size = new System.Drawing.Size(144, 20);
            this.lblOutputDirectory.TabIndex = 3;
            this.lblOutputDirectory.Text = "Download directory";
            // 
            // txtOutputDirectory
            // 
            this.txtOutputDirectory.Location = new System.Drawing.Point(197, 79);
            this.txtOutputDirectory.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.txtOutputDirectory.Name = "txtOutputDirectory";
            this.txtOutputDirectory.Size = new System.Drawing.Size(409, 26);
            this.txtOutputDirectory.TabIndex = 4;
            // 
            // txtInputDirectory
            // 
            this.txtInputDirectory.Location = new System.Drawing.Point(197, 29);
            this.txtInputDirectory.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.txtInputDirectory.Name = "txtInputDirectory";
            this.txtInputDirectory.Size = new System.Drawing.Size(409, 26);
            this.txtInputDirectory.TabIndex = 1;
            // 
            // btnBrowseInputDirectory
            // 
            this.btnBrowseInputDirectory.Location = new System.Drawing.Point(613, 29);
            this.btnBrowseInputDirectory.Name = "btnBrowseInputDirectory";
            this.btnBrowseInputDirectory.Size = new System.Drawing.Size(75, 26);
            this.btnBrowseInputDirectory.TabIndex = 2;
            this.btnBrowseInputDirectory.Text = "Browse";
            this.btnBrowseInputDirectory.UseVisualStyleBackColor = true;
            this.btnBrowseInputDirectory.Click += new System.EventHandler(this.BtnBrowseInputDirectory_Click);
            // 
            // btnBrowseOutputDirectory
            // 
            this.btnBrowseOutputDirectory.Location = new System.Drawing.Point(613, 79);
            this.btnBrowseOutputDirectory.Name = "btnBrowseOutputDirectory";
            this.btnBrowseOutputDirectory.Size = new System.Drawing.Size(75, 26);
            this.btnBrowseOutputDirectory.TabIndex = 5;
            this.btnBrowseOutputDirectory.Text = "Browse";
            this.btnBrowseOutputDirectory.UseVisualStyleBackColor = true;
            this.btnBrowseOutputDirectory.Click += new System.EventHandler(this.BtnBrowseOutputDirectory_Click);
            // 
            // btnResetDefaults
            // 
            this.btnResetDefaults.Location = new System.Drawing.Point(301, 438);
            this.btnResetDefaults.Name = "btnResetDefaults";
            this.btnResetDefaults.Size = new System.Drawing.Size(211, 60);
            this.btnResetDefaults.TabIndex = 2;
            this.btnResetDefaults.Text = "Reset Defaults";
            this.btnResetDefaults.UseVisualStyleBackColor = true;
            this.btnResetDefaults.Click += new System.EventHandler(this.BtnResetDefaults_Click);
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new System.Drawing.Point(107, 384);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(106, 20);
            this.lblVersion.TabIndex = 20;
            this.lblVersion.Text = "Version Label";
            // 
            // lblVersionLabel
            // 
            this.lblVersionLabel.AutoSize = true;
            this.lblVersionLabel.Location = new System.Drawing.Point(17, 384);
            this.lblVersionLabel.Name = "lblVersionLabel";
            this.lblVersionLabel.Size = new System.Drawing.Size(63, 20);
            this.lblVersionLabel.TabIndex = 21;
            this.lblVersionLabel.Text = "Version";
            // 
            // lblECGImport
            // 
            this.lblECGImport.AutoSize = true;
            this.lblECGImport.Location = new System.Drawing.Point(10, 127);
            this.lblECGImport.Name = "lblECGImport";
            this.lblECGImport.Size = new System.Drawing.Size(92, 20);
            this.lblECGImport.TabIndex = 6;
            this.lblECGImport.Text = "ECG import";
            // 
            // lstECGImport
            // 
            this.lstECGImport.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.lstECGImport.FormattingEnabled = true;
            this.lstECGImport.Items.AddRange(new object[] {
            "SCP and PDF",
            "PDF only (if exists)",
            "SCP only"});
            this.lstECGImport.Location = new System.Drawing.Point(197, 124);
            this.lstECGImport.Name = "lstECGImport";
            this.lstECGImport.Size = new System.Drawing.Size(250, 28);
            this.lstECGImport.TabIndex = 7;
            // 
            // txtEndTime
            // 
            this.txtEndTime.Enabled = false;
            this.txtEndTime.Location = new System.Drawing.Point(280, 149);
            this.txtEndTime.Name = "txtEndTime";
            this.txtEndTime.Size = new System.Drawing.Size(100, 26);
            this.txtEndTime.TabIndex = 3;
            // 
            // txtStartTime
            // 
            this.txtStartTime.Enabled = false;
            this.txtStartTime.Location = new System.Drawing.Point(280, 110);
            this.txtStartTime.Name = "txtStartTime";
            this.txtStartTime.Size = new System.Drawing.Size(100, 26);
            this.txtStartTime.TabIndex = 2;
            // 
            // lblEndTime
            // 
            this.lblEndTime.AutoSize = true;
            this.lblEndTime.Enabled = false;
            this.lblEndTime.Location = new System.Drawing.Point(45, 152);
            this.lblEndTime.Name = "lblEndTime";
            this.lblEndTime.Size = new System.Drawing.Size(196, 20);
            this.lblEndTime.TabIndex = 6;
            this.lblEndTime.Text = "End Time in 24hr (HH:MM)";
            // 
            // lblStartTime
            // 
            this.lblStartTime.AutoSize = true;
            this.lblStartTime.Enabled = false;
            this.lblStartTime.Location = new System.Drawing.Point(45, 113);
            this.lblStartTime.Name = "lblStartTime";
            this.lblStartTime.Size = new System.Drawing.Size(202, 20);
            this.lblStartTime.TabIndex = 4;
            this.lblStartTime.Text = "Start Time in 24hr (HH:MM)";
            // 
            // lstAutoDownloadFrequency
            // 
            this.lstAutoDownloadFrequency.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.lstAutoDownloadFrequency.FormattingEnabled = true;
            this.lstAutoDownloadFrequency.Items.AddRange(new object[] {
            "No Automatic Downloads",
            "Automatically Download Every Interval (between start and end times)",
            "Automatically Download Every Interval (ignoring start and end times)"});
            this.lstAutoDownloadFrequency.Location = new System.Drawing.Point(201, 24);
            this.lstAutoDownloadFrequency.Name = "lstAutoDownloadFrequency";
            this.lstAutoDownloadFrequency.Size = new System.Drawing.Size(490, 28);
            this.lstAutoDownloadFrequency.TabIndex = 0;
            this.lstAutoDownloadFrequency.SelectedIndexChanged += new System.EventHandler(this.AutoDownloadControl_Changed);
            // 
            // lblAutomaticDownloads
            // 
            this.lblAutomaticDownloads.AutoSize = true;
            this.lblAutomaticDownloads.Location = new System.Drawing.Point(14, 27);
            this.lblAutomaticDownloads.Name = "lblAutomaticDownloads";
            this.lblAutomaticDownloads.Size = new System.Drawing.Size(126, 20);
            this.lblAutomaticDownloads.TabIndex = 0;
            this.lblAutomaticDownloads.Text = "Auto Downloads";
            // 
            // lblAutoDownloadInterval
            // 
            this.lblAutoDownloadInterval.AutoSize = true;
            this.lblAutoDownloadInterval.Location = new System.Drawing.Point(45, 75);
            this.lblAutoDownloadInterval.Name = "lblAutoDownloadInterval";
            this.lblAutoDownloadInterval.Size = new System.Drawing.Size(147, 20);
            this.lblAutoDownloadInterval.TabIndex = 2;
            this.lblAutoDownloadInterval.Text = "Interval (in minutes)";
            // 
            // txtAutoDownloadInterval
            // 
            this.txtAutoDownloadInterval.Location = new System.Drawing.Point(280, 72);
            this.txtAutoDownloadInterval.Name = "txtAutoDownloadInterval";
            this.txtAutoDownloadInterval.Size = new System.Drawing.Size(100, 26);
            this.txtAutoDownloadInterval.TabIndex = 1;
            // 
            // lstAutoDownloadType
            // 
            this.lstAutoDownloadType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.lstAutoDownloadType.FormattingEnabled = true;
            this.lstAutoDownloadType.Items.AddRange(new object[] {
            "Normal",
            "Renmera"});
            this.lstAutoDownloadType.Location = new System.Drawing.Point(480, 72);
            this.lstAutoDownloadType.Name = "lstAutoDownloadType";
            this.lstAutoDownloadType.Size = new System.Drawing.Size(211, 28);
            this.lstAutoDownloadType.TabIndex = 4;
            this.lstAutoDownloadType.SelectedIndexChanged += new System.EventHandler(this.AutoDownloadControl_Changed);
            // 
            // lblAutoDownloadType
            // 
            this.lblAutoDownloadType.AutoSize = true;
            this.lblAutoDownloadType.Location = new System.Drawing.Point(400, 75);
            this.lblAutoDownloadType.Name = "lblAutoDownloadType";
            this.lblAutoDownloadType.Size = new System.Drawing.Size(43, 20);
            this.lblAutoDownloadType.TabIndex = 8;
            this.lblAutoDownloadType.Text = "Type";
            // 
            // txtHL7
            // 
            this.txtHL7.Location = new System.Drawing.Point(206, 55);
            this.txtHL7.Name = "txtHL7";
            this.txtHL7.Size = new System.Drawing.Size(409, 26);
            this.txtHL7.TabIndex = 5;
            // 
            // chkHL7
            // 
            this.chkHL7.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.chkHL7.Location = new System.Drawing.Point(19, 21);
            this.chkHL7.Name = "chkHL7";
            this.chkHL7.Size = new System.Drawing.Size(201, 24);
            this.chkHL7.TabIndex = 0;
            this.chkHL7.Text = "Use HL7";
            this.chkHL7.UseVisualStyleBackColor = true;
            this.chkHL7.CheckedChanged += new System.EventHandler(this.ChkHL7_CheckedChanged);
            // 
            // btnBrowseHL7
            // 
            this.btnBrowseHL7.Location = new System.Drawing.Point(622, 55);
            this.btnBrowseHL7.Name = "btnBrowseHL7";
            this.btnBrowseHL7.Size = new System.Drawing.Size(75, 26);
            this.btnBrowseHL7.TabIndex = 6;
            this.btnBrowseHL7.Text = "Browse";
            this.btnBrowseHL7.UseVisualStyleBackColor = true;
            this.btnBrowseHL7.Click += new System.EventHandler(this.BtnBrowseHL7_Click);
            // 
            // lblHL7OutputDirectory
            // 
            this.lblHL7OutputDirectory.AutoSize = true;
            this.lblHL7OutputDirectory.Location = new System.Drawing.Point(19, 58);
            this.lblHL7OutputDirectory.Name = "lblHL7OutputDirectory";
            this.lblHL7OutputDirectory.Size = new System.Drawing.Size(159, 20);
            this.lblHL7OutputDirectory.TabIndex = 4;
            this.lblHL7OutputDirectory.Text = "HL7 Output Directory";
            // 
            // btnEditDoctorList
            // 
            this.btnEditDoctorList.Enabled = false;
            this.btnEditDoctorList.Location = new System.Drawing.Point(590, 17);
            this.btnEditDoctorList.Name = "btnEditDoctorList";
            this.btnEditDoctorList.Size = new System.Drawing.Size(107, 30);
            this.btnEditDoctorList.TabIndex = 3;
            this.btnEditDoctorList.Text = "Edit List";
            this.btnEditDoctorList.UseVisualStyleBackColor = true;
            this.btnEditDoctorList.Click += new System.EventHandler(this.BtnEditDoctorList_Click);
            // 
            // btnClearDoctorList
            // 
            this.btnClearDoctorList.Enabled = false;
            this.btnClearDoctorList.Location = new System.Drawing.Point(477, 17);
            this.btnClearDoctorList.Name = "btnClearDoctorList";
            this.btnClearDoctorList.Size = new System.Drawing.Size(107, 30);
            this.btnClearDoctorList.TabIndex = 2;
            this.btnClearDoctorList.Text = "Clear List";
            this.btnClearDoctorList.UseVisualStyleBackColor = true;
            this.btnClearDoctorList.Click += new System.EventHandler(this.BtnClearDoctorList_Click);
            // 
            // lblDoctorList
            // 
            this.lblDoctorList.AutoSize = true;
            this.lblDoctorList.Location = new System.Drawing.Point(322, 22);
            this.lblDoctorList.Name = "lblDoctorList";
            this.lblDoctorList.Size = new System.Drawing.Size(147, 20);
            this.lblDoctorList.TabIndex = 1;
            this.lblDoctorList.Text = "Doctor List for HL7:";
            // 
            // btnTypeSpecificDirectories
            // 
            this.btnTypeSpecificDirectories.Location = new System.Drawing.Point(495, 124);
            this.btnTypeSpecificDirectories.Name = "btnTypeSpecificDirectories";
            this.btnTypeSpecificDirectories.Size = new System.Drawing.Size(192, 26);
            this.btnTypeSpecificDirectories.TabIndex = 8;
            this.btnTypeSpecificDirectories.Text = "Specific Directories";
            this.btnTypeSpecificDirectories.UseVisualStyleBackColor = true;
            this.btnTypeSpecificDirectories.Click += new System.EventHandler(this.BtnTypeSpecificDirectories_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabInputOutput);
            this.tabControl1.Controls.Add(this.tabHL7);
            this.tabControl1.Controls.Add(this.tabAutoDownload);
            this.tabControl1.Location = new System.Drawing.Point(17, 24);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(730, 321);
            this.tabControl1.TabIndex = 0;
            // 
            // tabInputOutput
            // 
            this.tabInputOutput.Controls.Add(this.chkDetailedFilename);
            this.tabInputOutput.Controls.Add(this.lblInputDirectory);
            this.tabInputOutput.Controls.Add(this.btnTypeSpecificDirectories);
            this.tabInputOutput.Controls.Add(this.lblOutputDirectory);
            this.tabInputOutput.Controls.Add(this.txtOutputDirectory);
            this.tabInputOutput.Controls.Add(this.txtInputDirectory);
            this.tabInputOutput.Controls.Add(this.btnBrowseInputDirectory);
            this.tabInputOutput.Controls.Add(this.btnBrowseOutputDirectory);
            this.tabInputOutput.Controls.Add(this.lblECGImport);
            this.tabInputOutput.Controls.Add(this.lstECGImport);
            this.tabInputOutput.Location = new System.Drawing.Point(4, 29);
            this.tabInputOutput.Name = "tabInputOutput";
            this.tabInputOutput.Padding = new System.Windows.Forms.Padding(3);
            this.tabInputOutput.Size = new System.Drawing.Size(722, 288);
            this.tabInputOutput.TabIndex = 0;
            this.tabInputOutput.Text = "Input/Output";
            this.tabInputOutput.UseVisualStyleBackColor = true;
            // 
            // chkDetailedFilename
            // 
            this.chkDetailedFilename.Location = new System.Drawing.Point(14, 190);
            this.chkDetailedFilename.Name = "chkDetailedFilename";
            this.chkDetailedFilename.Size = new System.Drawing.Size(673, 49);
            this.chkDetailedFilename.TabIndex = 9;
            this.chkDetailedFilename.Text = "Use alternative output filename (useful for some EMR systems; beware of long file" +
    " paths and names)";
            this.chkDetailedFilename.UseVisualStyleBackColor = true;
            // 
            // tabHL7
            // 
            this.tabHL7.Controls.Add(this.chkHL7);
            this.tabHL7.Controls.Add(this.lblDoctorList);
            this.tabHL7.Controls.Add(this.txtHL7);
            this.tabHL7.Controls.Add(this.btnClearDoctorList);
            this.tabHL7.Controls.Add(this.btnBrowseHL7);
            this.tabHL7.Controls.Add(this.btnEditDoctorList);
            this.tabHL7.Controls.Add(this.lblHL7OutputDirectory);
            this.tabHL7.Location = new System.Drawing.Point(4, 29);
            this.tabHL7.Name = "tabHL7";
            this.tabHL7.Padding = new System.Windows.Forms.Padding(3);
            this.tabHL7.Size = new System.Drawing.Size(722, 288);
            this.tabHL7.TabIndex = 1;
            this.tabHL7.Text = "HL7";
            this.tabHL7.UseVisualStyleBackColor = true;
            // 
            // tabAutoDownload
            // 
            this.tabAutoDownload.Controls.Add(this.lblAutomaticDownloads);
            this.tabAutoDownload.Controls.Add(this.txtEndTime);
            this.tabAutoDownload.Controls.Add(this.txtStartTime);
            this.tabAutoDownload.Controls.Add(this.lblEndTime);
            this.tabAutoDownload.Controls.Add(this.lblAutoDownloadType);
            this.tabAutoDownload.Controls.Add(this.lblStartTime);
            this.tabAutoDownload.Controls.Add(this.lstAutoDownloadType);
            this.tabAutoDownload.Controls.Add(this.txtAutoDownloadInterval);
            this.tabAutoDownload.Controls.Add(this.lstAutoDownloadFrequency);
            this.tabAutoDownload.Controls.Add(this.lblAutoDownloadInterval);
            this.tabAutoDownload.Location = new System.Drawing.Point(4, 29);
            this.tabAutoDownload.Name = "tabAutoDownload";
            this.tabAutoDownload.Size = new System.Drawing.Size(722, 288);
            this.tabAutoDownload.TabIndex = 2;
            this.tabAutoDownload.Text = "Auto-Download";
            this.tabAutoDownload.UseVisualStyleBackColor = true;
            // 
            // OptionForm
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(759, 526);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.lblVersionLabel);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.btnResetDefaults);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCancel);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = global::VALRARIX.Properties.Resources.VALRARIXIcon;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Settings";
            this.TopMost = true;
            this.tabControl1.ResumeLayout(false);
            this.tabInputOutput.ResumeLayout(false);
            this.tabInputOutput.PerformLayout();
            this.tabHL7.ResumeLayout(false);
            this.tabHL7.PerformLayout();
            this.tabAutoDownload.ResumeLayout(false);
            this.tabAutoDownload.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
