/*
 * Unpacks a zip archive embedded in the executable as a manifest resource into a folder, and
 * optionally runs a setup program from it, while a small window reports progress. The constructor
 * builds a password panel when one is required and always builds a processing panel of status
 * labels. Either OnShown or the Unzip/Run button then calls btnDecrypt_Click. With a password,
 * btnDecrypt_Click derives a key with Rfc2898DeriveBytes, decrypts the resource into a temporary
 * file with Rijndael, and compares its SHA-512 with a stored hash before extracting through
 * ZipStructure. The State property swaps the two panels, and the method's finally block wipes the
 * key, removes temporary files and the setup folder, and reports the outcome through
 * Environment.ExitCode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using SelfUnzip.Properties;
using Microsoft.Win32;
using static System.Environment;

namespace SelfUnzip
{
    /// <summary>
    /// Runs all of its work on the UI thread, so each status change is followed by Refresh to make
    /// it visible before the next blocking step.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Left margin of the status labels and the password box, in pixels.
        /// </summary>
        private const int padding = 25;
        /// <summary>
        /// Width of the password box; it also sets the client width, which is this value plus 50,
        /// plus the setup image's right edge when there is an image.
        /// </summary>
        private const int textboxWidth = 200;
        private const int TRY_DELETE_TOTAL_TIMEOUT = 4000;
        /// <summary>
        /// Pause between attempts to delete the setup folder. With ten attempts there are at most
        /// nine pauses, so about 3.6 seconds of waiting in all.
        /// </summary>
        private const int TRY_DELETE_TIMEOUT = 400;

        public Form1()
        {
            InitializeComponent();

            Text = Resources.Title;

            if (Resources.SetupImage != null)
            {
                imgSetup = new PictureBox();
                Controls.Add(imgSetup);
                imgSetup.Image = Resources.SetupImage;
                imgSetup.Size = Resources.SetupImage.Size;
                imgSetup.Left = padding;
                imgSetup.Top = (ClientRectangle.Height - imgSetup.Height) / 2;
            }

            // Width minus ClientRectangle.Width is the frame thickness, so adding it keeps the
            // client area exactly as wide as intended. With no image the client width becomes 250.
            if (Resources.SetupImage != null)
                Width = (Width - ClientRectangle.Width) + imgSetup.Right + textboxWidth + 50;
            else
                Width = (Width - ClientRectangle.Width) + textboxWidth + 50;

            if (Program.RequiresPassword)
            {
                // Starts just right of the image, or at 0 when there is none, and fills the rest
                // of the client area.
                pnlPassword = new Panel() { Font = Font, Top = 0, Height = ClientRectangle.Height };

                if (Resources.SetupImage != null)
                    pnlPassword.Left = imgSetup.Right;
                else
                    pnlPassword.Left = 0;

                pnlPassword.Width = ClientRectangle.Width - pnlPassword.Left;

                txtPassword = new TextBox();
                pnlPassword.Controls.Add(txtPassword);
                txtPassword.BorderStyle = BorderStyle.FixedSingle;
                txtPassword.TextAlign = HorizontalAlignment.Center;
                txtPassword.PasswordChar = '*';
                txtPassword.Width = textboxWidth;
                txtPassword.Left = padding;

                lblPassword = new Label();
                pnlPassword.Controls.Add(lblPassword);
                lblPassword.AutoSize = true;
                lblPassword.Text = "Please enter your password";
                lblPassword.Font = new Font(pnlPassword.Font.FontFamily, pnlPassword.Font.Size / 1.2f);
                // Centres the prompt over the box. A 160-pixel prompt over a box at 25 that is 200
                // wide gets Left = 25 + (200 - 160) / 2 = 45.
                lblPassword.Left = txtPassword.Left + (txtPassword.Width - lblPassword.PreferredWidth) / 2;
                // Vertically centres the block made of the prompt, a 5-pixel gap and the text box.
                lblPassword.Top = (pnlPassword.Height - lblPassword.PreferredHeight - txtPassword.Height - 5) / 2;
                txtPassword.Top = lblPassword.Bottom + 5;

                if (Program.DoRunSetup)
                    btnUnzip = new RectangleButton("Run", Color.Blue, Font, btnDecrypt_Click);
                else
                    btnUnzip = new RectangleButton("Unzip", Color.Blue, Font, btnDecrypt_Click);
                pnlPassword.Controls.Add(btnUnzip);
                // Pins the button to the panel's bottom-right corner with a 10-pixel margin.
                btnUnzip.Top = pnlPassword.Height - 10 - btnUnzip.Height;
                btnUnzip.Left = pnlPassword.Width - 10 - btnUnzip.Width;

                Controls.Add(pnlPassword);
                // Lets Enter in the password box submit, just like clicking the button.
                AcceptButton = btnUnzip;
            }

            // Created in every case but only added to Controls when State switches to Processing.
            pnlProcessing = new Panel() { Font = Font, Top = 0, Height = ClientRectangle.Height, Left = (Resources.SetupImage != null) ? imgSetup.Right : 0 };
            pnlProcessing.Width = ClientRectangle.Width - pnlProcessing.Left;

            lblExtracting = new ImageLabel(Resources.Gear, "Extracting files", Font);
            lblExtracting.Left = padding;
            pnlProcessing.Controls.Add(lblExtracting);

            lblCleaning = new ImageLabel(Resources.RightArrow, "Clean up", Font);
            lblCleaning.Left = padding;
            pnlProcessing.Controls.Add(lblCleaning);

            if (Program.DoRunSetup)
            {
                lblInstalling = new ImageLabel(Resources.RightArrow, "Install package", Font);
                lblInstalling.Left = padding;
                pnlProcessing.Controls.Add(lblInstalling);

                // Centres three labels stacked with two 10-pixel gaps; in run-setup mode the
                // install step is placed between extraction and clean-up.
                lblExtracting.Top = (pnlProcessing.Height - lblExtracting.Height - lblCleaning.Height - lblInstalling.Height - 20) / 2;
                lblInstalling.Top = lblExtracting.Top + lblExtracting.Height + 10;
                lblCleaning.Top = lblInstalling.Top + lblInstalling.Height + 10;
            }
            else
            {
                // Same centring for the two labels used when no setup runs, with one 10-pixel gap.
                lblExtracting.Top = (pnlProcessing.Height - lblExtracting.Height - lblCleaning.Height - 10) / 2;
                lblCleaning.Top = lblExtracting.Top + lblExtracting.Height + 10;
            }
        }

        #region Decryption

        /// <summary>
        /// Opens the embedded payload by its full resource name; GetManifestResourceStream returns
        /// null when no such resource exists, and the caller owns the stream it gets back.
        /// </summary>
        private static Stream GetEncryptedData()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return assembly.GetManifestResourceStream("SelfUnzip.Resources.EncryptedData.bin");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // With no password to ask for, work starts as soon as the window is first shown.
            // Passing the form as sender keeps the status updates.
            if (!Program.RequiresPassword) btnDecrypt_Click(this, EventArgs.Empty);
        }

        /// <summary>A file stream that isn't closed after reading.</summary>
        private class UnclosingStream : FileStream
        {

            /// <summary>
            /// Close does nothing, so disposing the CryptoStream that writes into this file leaves
            /// the handle open for hashing and extraction. ForceClose is the only way to release
            /// it.
            /// </summary>
            public UnclosingStream(string path, FileMode mode, FileAccess access, FileShare share) : base(path, mode, access, share) { }

            /// <summary>Lets the requesting methods think this stream is closed.</summary>
            public override void Close() { }

            /// <summary>Cleans up the stream if we're destroying the object.</summary>
            public void ForceClose()
            {
                // Calls Dispose directly, which skips the empty Close override and releases the
                // file so it can be deleted.
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private enum StateEnum { Password, Processing };
        /// <summary>
        /// Starts as Password, the first enum value, which matches the window's first layout when a
        /// password is asked for.
        /// </summary>
        private StateEnum _State;
        private StateEnum State
        {
            set
            {
                // Repeated assignments are ignored, so the "Incorrect password" prompt only
                // appears on a switch back from Processing.
                if (_State == value) return;
                switch (value)
                {
                    case StateEnum.Password:
                        txtPassword.Text = string.Empty;
                        lblPassword.Text = "Incorrect password, please try again";
                        lblPassword.Left = txtPassword.Left + (txtPassword.Width - lblPassword.PreferredWidth) / 2;
                        lblPassword.Top = (pnlPassword.Height - lblPassword.PreferredHeight - txtPassword.Height) / 2;
                        Controls.Add(pnlPassword);
                        if (Controls.Contains(pnlProcessing)) Controls.Remove(pnlProcessing);
                        AcceptButton = btnUnzip;
                        break;
                    case StateEnum.Processing:
                        // Puts every status label back to its first text and icon, so a retry
                        // after a wrong password starts from a clean display.
                        lblExtracting.Text = "Extracting files";
                        lblExtracting.Image = Resources.Gear;
                        lblCleaning.Text = "Clean up";
                        lblCleaning.Image = Resources.RightArrow;
                        if (Program.DoRunSetup)
                        {
                            lblInstalling.Text = "Install package";
                            lblInstalling.Image = Resources.RightArrow;
                        }
                        // Removes the default button so Enter does nothing while files are being
                        // processed.
                        AcceptButton = null;
                        Controls.Add(pnlProcessing);
                        if (Controls.Contains(pnlPassword)) Controls.Remove(pnlPassword);
                        break;
                    default:
                        break;
                }
                // Keeps the button above whichever panel was just added, then repaints at once
                // because the caller goes on blocking the UI thread.
                if (btnUnzip != null) btnUnzip.BringToFront();
                Refresh();
                _State = value;
            }

            get { return _State; }
        }

        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        private static void KillVALRARIXUpdates()
        {
            // Kills every running process with the fixed update name. Failures such as an already
            // exited process are ignored, and each Process object is disposed.
            foreach (Process process in Process.GetProcessesByName("VALRARIXUpdate"))
            {
                using (process)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        //It doesn't matter
                    }
                }
            }
        }

        /// <summary>
        /// Built once on first use. The rule gives the World SID full control, so any account can
        /// open the global semaphore used in SetFileBoolean.
        /// </summary>
        private static SemaphoreSecurity _DesiredSemaphoreSecurity;
        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        private static SemaphoreSecurity DesiredSemaphoreSecurity
        {
            get
            {
                if (_DesiredSemaphoreSecurity == null)
                {
                    _DesiredSemaphoreSecurity = new SemaphoreSecurity();
                    _DesiredSemaphoreSecurity.AddAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), SemaphoreRights.FullControl, AccessControlType.Allow));
                }
                return _DesiredSemaphoreSecurity;
            }
        }

        /// <summary>
        /// ObjectInherit with InheritOnly makes the full-control rule apply to files created in the
        /// folder, not to the folder itself.
        /// </summary>
        private static DirectorySecurity _DesiredDirectorySecurity;
        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        private static DirectorySecurity DesiredDirectorySecurity
        {
            get
            {
                if (_DesiredDirectorySecurity == null)
                {
                    _DesiredDirectorySecurity = new DirectorySecurity();
                    _DesiredDirectorySecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                }
                return _DesiredDirectorySecurity;
            }
        }

        /// <summary>
        /// Stores a flag as the presence of an empty file under the common application data folder;
        /// the flag is true exactly when the file exists. Reading takes no lock.
        /// </summary>
        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        private static bool GetFileBoolean(string variableName)
        {
            if (variableName == null) throw new ArgumentNullException(nameof(variableName));
            return File.Exists(Path.Combine(GetFolderPath(SpecialFolder.CommonApplicationData), "VALRARIX", variableName));
        }

        /// <summary>
        /// Sets the flag by creating or deleting its file, and does nothing when the file already
        /// matches. The change is serialized across processes by a named semaphore.
        /// </summary>
        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        private static void SetFileBoolean(string variableName, bool value)
        {
            if (variableName == null) throw new ArgumentNullException(nameof(variableName));
            var targetFilename = Path.Combine(GetFolderPath(SpecialFolder.CommonApplicationData), "VALRARIX", variableName);

            // A semaphore of count 1 acts as a machine-wide lock per variable name; whether it was
            // newly created is discarded.
            using var mutex = new Semaphore(1, 1, @"Global\VALRARIXBoolean_" + variableName, out _, DesiredSemaphoreSecurity);
            mutex.WaitOne();

            try
            {
                if (File.Exists(targetFilename))
                {
                    if (!value) File.Delete(targetFilename);
                }
                else if (value)
                {
                    // The folder is created with the shared ACL only when missing, so an existing
                    // folder keeps its rights.
                    if (!Directory.Exists(Path.GetDirectoryName(targetFilename))) Directory.CreateDirectory(Path.GetDirectoryName(targetFilename), DesiredDirectorySecurity);
                    // File.Create returns an open stream; disposing it at once leaves just the
                    // empty marker file.
                    File.Create(targetFilename).Dispose();
                }
            }
            finally
            {
                // Released in finally so a failed create or delete cannot leave other processes
                // waiting on the lock forever.
                mutex.Release();
            }
        }

        /// <summary>
        /// Cached file version of this process's main module; it is read once and reused.
        /// </summary>
        private static string _CurrentVersion;
        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        private static string CurrentVersion
        {
            get
            {
                if (_CurrentVersion == null)
                {
                    string executableFilename;
                    using (var currentProcess = Process.GetCurrentProcess())
                    {
                        executableFilename = currentProcess.MainModule.FileName;
                    }
                    _CurrentVersion = FileVersionInfo.GetVersionInfo(executableFilename).FileVersion;
                }
                return _CurrentVersion;
            }
        }

        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        private static bool WasPackageMarkedWithIssue
        {
            // The flag name includes the executable's file version, so a package with a different
            // version starts out unmarked.
            get { return GetFileBoolean(string.Format("VALRARIX_{0}", CurrentVersion)); }
            set
            {
                SetFileBoolean(string.Format("VALRARIX_{0}", CurrentVersion), value);
                SetFileBoolean("UpdateIssue", value); //This is just for me, otherwise I'd have to keep track of the above extremely long string.
            }
        }

        /// <summary>
        /// The sender decides the mode. When it is not a Form1, myForm is null, every UI update is
        /// skipped and failures are reported only through the exit code.
        /// </summary>
        internal static void btnDecrypt_Click(object sender, EventArgs e)
        {
            var myForm = sender as Form1;
            var iterations = int.Parse(Resources.Iterations);
            var salt = hex2bin(Resources.Salt);
            byte[] key = null, targetHash = null;
            string tempFile = null;
            Stream readersStream = null;
            ZipStructure targetStructure = null;
            bool createdSetupDirectory = false;
            try
            {
                // Shows the processing panel before any check, so early failures show up in its
                // labels.
                if (myForm != null) myForm.State = StateEnum.Processing;
                // For a silent run of this particular setup program, a package version already
                // marked as failed is refused. The refusal is logged, the update processes are
                // killed, and the exit code is 1.
                if (Program.DoRunSetup && object.Equals(Resources.SetupProgram, "VALRARIXSetup.exe") && Program.IsSilent && WasPackageMarkedWithIssue)
                {
                    if (myForm != null)
                    {
                        myForm.lblExtracting.Text = "Can't auto run failed package";
                        myForm.lblExtracting.Image = Resources.Cross;
                        myForm.Refresh();
                    }

                    using (var ev = new EventLog { Source = Program.Name })
                    {
                        ev.WriteEntry("SelfUnzip package stopped auto-run of failed package", EventLogEntryType.FailureAudit);
                    }

                    KillVALRARIXUpdates();

                    System.Environment.ExitCode = 1;
                    return;
                }
                // Refuses to run setup when the framework release read from the registry is below
                // the required value. Only for this particular setup program is the package also
                // marked failed and the update processes killed.
                if (Program.DoRunSetup && !Program.HasSufficientFrameworkVersion(Program.NetFrameworkVersion))
                {
                    if (myForm != null)
                    {
                        myForm.lblExtracting.Text = "Needs .NET Framework 4.8";
                        myForm.lblExtracting.Image = Resources.Cross;
                        myForm.Refresh();
                    }

                    using (var ev = new EventLog { Source = Program.Name })
                    {
                        ev.WriteEntry("SelfUnzip package needs at least .NET Framework 4.8 to install", EventLogEntryType.FailureAudit);
                    }

                    if (object.Equals(Resources.SetupProgram, "VALRARIXSetup.exe"))
                    {
                        WasPackageMarkedWithIssue = true;
                        KillVALRARIXUpdates();
                    }

                    System.Environment.ExitCode = 1;
                    return;
                }

                if (Program.RequiresPassword)
                {
                    // Unique-ish name from the current tick count. If the file already exists,
                    // tempFile is cleared first so the finally block won't delete a file this call
                    // did not create.
                    tempFile = Path.Combine(Path.GetTempPath(), $@"selfunzip{DateTime.Now.Ticks}.zip");
                    if (File.Exists(tempFile))
                    {
                        tempFile = null;
                        return;
                    }
                    // CreateNew fails rather than overwrite a file that appeared in the meantime.
                    // FileShare.Read lets other readers in but not writers.
                    readersStream = new UnclosingStream(tempFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);

                    key = getKeyFromPassword(myForm.txtPassword.Text, salt, iterations, Program.KeyLength);

                    // The stored hash resource holds a 16-byte IV followed by ciphertext.
                    // Decrypting it with the derived key yields the SHA-512 expected for the
                    // decrypted zip.
                    using (var rmCrypto = new RijndaelManaged())
                    {
                        var encryptedHash = hex2bin(Resources.EncryptedHash);
                        rmCrypto.IV = SubArray(encryptedHash, 0, 16);
                        rmCrypto.Key = (byte[])key.Clone();
                        using (var ms = new MemoryStream())
                        {
                            // Disposing the CryptoStream flushes the final padded block before
                            // ms.ToArray. A wrong key usually fails here with a
                            // CryptographicException, which is caught below.
                            using (var cs = new CryptoStream(ms, rmCrypto.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                encryptedHash = SubArray(encryptedHash, 16);
                                cs.Write(encryptedHash, 0, encryptedHash.Length);
                            }
                            targetHash = ms.ToArray();
                        }
                    }
                    // The payload resource has the same layout as the hash: a 16-byte IV, then the
                    // ciphertext.
                    using (var rd = new RijndaelManaged())
                    {
                        rd.Key = (byte[])key.Clone();
                        using (var encryptedData = GetEncryptedData())
                        {
                            {
                                var iv = new byte[16];
                                encryptedData.Read(iv, 0, 16);
                                rd.IV = iv;
                            }
                            // Decrypts in 8 KB chunks straight into the temporary file. Disposing
                            // this CryptoStream calls Close on that file, which is why it is an
                            // UnclosingStream.
                            using (var cs = new CryptoStream(readersStream, rd.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                var b3 = new byte[8192];
                                var count = encryptedData.Read(b3, 0, b3.Length);
                                while (count > 0)
                                {
                                    cs.Write(b3, 0, count);
                                    count = encryptedData.Read(b3, 0, b3.Length);
                                }
                            }
                        }
                    }
                    // Rewinds so the hash covers the whole decrypted file.
                    readersStream.Seek(0, SeekOrigin.Begin);
                    using (var sha = new SHA512Managed())
                    {
                        // A wrong key that still happens to unpad cleanly is caught here. Without
                        // a form the exit code becomes 1 instead of the password prompt coming
                        // back.
                        if (!sha.ComputeHash(readersStream).SequenceEqual(targetHash))
                        {
                            MessageBox.Show("Incorrect password");
                            if (myForm != null) myForm.State = StateEnum.Password;
                            else System.Environment.ExitCode = 1;
                            return;
                        }
                    }
                    // Rewinds again so ZipStructure reads the archive from its start.
                    readersStream.Seek(0, SeekOrigin.Begin);
                }
                else
                {
                    // Without a password, the resource stream itself is read as the zip archive.
                    readersStream = GetEncryptedData();
                }

                // Plain unzip mode. The destination comes from Program.UnzipDirectory, and when
                // that is null the user picks a folder; cancelling ends with exit code 1 and
                // closes the window.
                if (!Program.DoRunSetup)
                {
                    if (Program.UnzipDirectory == null)
                    {
                        using (var fbd = new FolderBrowserDialog() { Description = "Please select the folder to unzip to." })
                        {
                            var dialogResult = fbd.ShowDialog(myForm);
                            if (dialogResult != DialogResult.OK)
                            {
                                System.Environment.ExitCode = 1;
                                myForm.Close();
                                return;
                            }
                            else Program.UnzipDirectory = fbd.SelectedPath;
                        }
                        // The chosen path is checked again, and a missing folder ends the run with
                        // exit code 1.
                        if (!Directory.Exists(Program.UnzipDirectory))
                        {
                            System.Environment.ExitCode = 1;
                            myForm.Close();
                            return;
                        }
                    }
                    else if (!Directory.Exists(Program.UnzipDirectory))
                    {
                        //Give everyone full access rights to files in this directory.
                        FileSystemAccessRule accessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
                        DirectorySecurity security = new DirectorySecurity();
                        security.AddAccessRule(accessRule);

                        //Create directory with specified access rule.
                        Directory.CreateDirectory(Program.UnzipDirectory).SetAccessControl(security);
                    }
                }
                else
                {
                    // The setup folder must not already exist. Finding it is treated as failure,
                    // and it is left as it is.
                    if (Program.UnzipDirectory == null) Program.UnzipDirectory = Program.TEMPORARY_SETUP_DIRECTORY;
                    if (Directory.Exists(Program.UnzipDirectory))
                    {
                        System.Environment.ExitCode = 1;
                        myForm.Close();
                        return;
                    }
                    Directory.CreateDirectory(Program.UnzipDirectory);
                    // Set only after this call creates the folder, so the finally block deletes
                    // only a folder it made.
                    createdSetupDirectory = true;
                }
                // Extraction reads readersStream, which is the temporary decrypted file or the raw
                // resource stream.
                targetStructure = new ZipStructure(readersStream, ZipArchiveMode.Read, false);
                targetStructure.Extract(Program.UnzipDirectory);
                // For the temporary file Close is a no-op, so ForceClose really releases it before
                // it is deleted. Nulling the field stops the finally block from closing it a
                // second time.
                readersStream.Close();
                if (readersStream is UnclosingStream) ((UnclosingStream)readersStream).ForceClose();
                readersStream = null;
                if (tempFile != null && File.Exists(tempFile)) File.Delete(tempFile);
                // Cleared so the finally block does not try the deletion again.
                tempFile = null;
                if (myForm != null)
                {
                    myForm.lblExtracting.Text = "Files extracted";
                    myForm.lblExtracting.Image = Resources.Tick;
                    if (Program.DoRunSetup)
                    {
                        myForm.lblInstalling.Text = "Installing package";
                        myForm.lblInstalling.Image = Resources.Gear;
                    }
                    else
                    {
                        myForm.lblCleaning.Text = "Cleaning up";
                        myForm.lblCleaning.Image = Resources.Gear;
                    }
                    myForm.Refresh();
                }

                if (Program.DoRunSetup)
                {
                    var pathName = Path.Combine(Program.UnzipDirectory, Resources.SetupProgram);
                    // When the setup program is not at the top level, the first subdirectory
                    // returned is searched, so an archive wrapped in a single top folder still
                    // works.
                    if (!File.Exists(pathName)) pathName = Path.Combine(Directory.GetDirectories(Program.UnzipDirectory)[0], Resources.SetupProgram);
                    if (!File.Exists(pathName))
                    {
                        if (myForm != null)
                        {
                            myForm.lblInstalling.Text = "Couldn't find setup program";
                            myForm.lblInstalling.Image = Resources.Cross;
                            myForm.Refresh();
                        }
                        System.Environment.ExitCode = 1;
                        return;
                    }

                    using (var anotherProcess = new Process())
                    {
                        anotherProcess.StartInfo.FileName = pathName;
                        // Extra command-line arguments are passed only when the cache file gives a
                        // non-blank string.
                        if (!string.IsNullOrWhiteSpace(Program.ArgumentString)) anotherProcess.StartInfo.Arguments = Program.ArgumentString;

                        anotherProcess.Start();
                        // Blocks the UI thread until setup exits, which is why each label change
                        // is followed by Refresh.
                        anotherProcess.WaitForExit();

                        // Zero means success. Any other code is passed on as this process's exit
                        // code.
                        if (anotherProcess.ExitCode == 0)
                        {
                            if (myForm != null)
                            {
                                myForm.lblInstalling.Text = "Install succeeded";
                                myForm.lblInstalling.Image = Resources.Tick;
                                myForm.Refresh();
                            }
                        }
                        else
                        {
                            if (myForm != null)
                            {
                                myForm.lblInstalling.Text = "Install failed";
                                myForm.lblInstalling.Image = Resources.Cross;
                                myForm.Refresh();
                            }
                            System.Environment.ExitCode = anotherProcess.ExitCode;
                            return;
                        }
                    }
                }
            }
            catch (CryptographicException) //This is thrown if the wrong password is entered
            {
                // Without a form there is no prompt to show, so the run ends with exit code 1.
                if (myForm != null) myForm.State = StateEnum.Password;
                else System.Environment.ExitCode = 1;
                return;
            }
            catch (Exception ex)
            {
                // The full exception is shown only when there is a window. AddLog compiles to
                // nothing outside DEBUG builds.
                if (myForm != null) MessageBox.Show(ex.ToString());
                Program.AddLog(ex.Message);
                System.Environment.ExitCode = 1;
                return;
            }
            finally
            {
                if (myForm != null)
                {
                    myForm.lblCleaning.Text = "Cleaning up";
                    myForm.lblCleaning.Image = Resources.Gear;
                    myForm.Refresh();
                }

                // Zeroes the derived key bytes on every path out of the method.
                if (key != null) Array.Clear(key, 0, key.Length);
                if (targetStructure != null)
                {
                    targetStructure.Dispose();
                    targetStructure = null;
                }
                // Retries deleting the extracted setup folder up to ten times, sleeping only
                // before the second and later attempts. The loop ends with i equal to 10 only when
                // every attempt throws, and that case sets exit code 1.
                if (Program.UnzipDirectory != null && Program.DoRunSetup && createdSetupDirectory && Directory.Exists(Program.UnzipDirectory))
                {
                    int i;
                    for (i = 0; i < 10; i++)
                    {
                        if (i > 0) Thread.Sleep(TRY_DELETE_TIMEOUT);
                        try
                        {
                            Directory.Delete(Program.UnzipDirectory, true);
                            break;
                        }
                        catch
                        {

                        }
                    }
                    if (i >= 10) System.Environment.ExitCode = 1;
                }
                // Still set only when an early return or exception happened before extraction
                // finished.
                if (readersStream != null)
                {
                    readersStream.Close();
                    if (readersStream is UnclosingStream) ((UnclosingStream)readersStream).ForceClose();
                }

                // Runs after ForceClose above, because an open handle would make the deletion
                // fail.
                if (tempFile != null && File.Exists(tempFile)) File.Delete(tempFile);

                if (myForm != null)
                {
                    // Reflects every exit code set earlier in the method, including a failed
                    // install or folder deletion.
                    if (System.Environment.ExitCode == 0)
                    {
                        myForm.lblCleaning.Text = "Cleaned up";
                        myForm.lblCleaning.Image = Resources.Tick;
                    }
                    else
                    {
                        myForm.lblCleaning.Text = "Clean up failed";
                        myForm.lblCleaning.Image = Resources.Cross;
                    }
                    myForm.Refresh();
                }
            }
            // Reached only when the try block falls through. Each return inside it skips this
            // line, so those paths leave the window open showing the final status unless they
            // already closed it themselves.
            if (myForm != null) myForm.Close();
        }

        /// <summary>
        /// Copies length elements starting at startIndex into a new array. Array.Copy throws when
        /// the range runs past the source.
        /// </summary>
        public static T[] SubArray<T>(T[] array, int startIndex, int length)
        {
            var newArray = new T[length];
            Array.Copy(array, startIndex, newArray, 0, length);
            return newArray;
        }

        /// <summary>
        /// Takes everything from startIndex to the end. For a 48-byte array, SubArray(array, 16)
        /// returns 32 bytes.
        /// </summary>
        public static T[] SubArray<T>(T[] array, int startIndex)
        {
            return SubArray(array, startIndex, array.Length - startIndex);
        }

        /// <summary>
        /// Parses two hex digits per byte, case-insensitively and with an optional 0x prefix.
        /// "0x0A1f" gives { 0x0A, 0x1F } and an empty string gives an empty array. The input must
        /// have an even number of digits.
        /// </summary>
        public static byte[] hex2bin(string hex)
        {
            hex = hex.ToLower();
            if ((hex.Length >= 2) && hex.Substring(0, 2).Equals("0x")) hex = hex.Substring(2);
            if (!Regex.IsMatch(hex, "^[a-f0-9]*$")) throw new FormatException("Hex must be a valid string");

            var ByteArray = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                ByteArray[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return ByteArray;
        }

        /// <summary>
        /// PBKDF2 over raw password bytes; keyLength is the number of bytes returned.
        /// </summary>
        public static byte[] getKeyFromPassword(byte[] password, byte[] salt, int iterations, int keyLength)
        {
            using (var deriveBytes = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                return deriveBytes.GetBytes(keyLength);
            }
        }

        /// <summary>
        /// Same derivation, with Rfc2898DeriveBytes encoding the string as UTF-8.
        /// </summary>
        public static byte[] getKeyFromPassword(string password, byte[] salt, int iterations, int keyLength)
        {
            using (var deriveBytes = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                return deriveBytes.GetBytes(keyLength);
            }
        }

        /// <summary>
        /// Returns the parent path with its trailing separator. "C:\a\b\" has its final separator
        /// stripped to "C:\a\b" and yields "C:\a\". Short paths with a colon such as "C:\" give
        /// null, and a path with no separator gives "".
        /// </summary>
        public static string GetParentDirectory(string path)
        {
            if (path.Length <= 3 && path.IndexOf(':') >= 0) return null; //This is probably a drive letter root (C:)
            var seperators = new char[] { '\\', '/' };
            //If last character is a path seperator, strip it off.
            if (path.LastIndexOfAny(seperators) == path.Length - 1) path = path.Substring(0, path.Length - 1);

            return path.Substring(0, path.LastIndexOfAny(seperators) + 1); //Then get everything up to and including the last path seperator.
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer Code

        /// <summary>
        /// imgSetup is null without a setup image. The four password controls exist only when a
        /// password is required, and lblInstalling only in run-setup mode.
        /// </summary>
        private PictureBox imgSetup;
        private Panel pnlPassword;
        private TextBox txtPassword;
        private Label lblPassword;
        private Button btnUnzip;
        private Panel pnlProcessing;
        private ImageLabel lblExtracting;
        private ImageLabel lblInstalling;
        private ImageLabel lblCleaning;
        private IContainer components;

        /// <summary>
        /// Sets the base look and a 426×281 client size; the constructor then replaces the width
        /// and the title.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(426, 281);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.Text = "Package";
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// A label that sizes itself to fit its image plus its text, with the image on the left and
        /// the text on the right.
        /// </summary>
        private class ImageLabel : Label
        {
            public ImageLabel(Image image, string text, Font font) : base()
            {
                if (image == null) throw new ArgumentNullException(nameof(image));
                if (text == null) throw new ArgumentNullException(nameof(text));
                if (font == null) throw new ArgumentNullException(nameof(font));
                Font = font;
                Image = image;
                Text = text;
                TextAlign = ContentAlignment.MiddleRight;
                ImageAlign = ContentAlignment.MiddleLeft;
                AdjustForChange();
            }

            /// <summary>
            /// Resizes on every text change, so status updates never clip the text.
            /// </summary>
            public override string Text
            {
                set
                {
                    base.Text = value;
                    AdjustForChange();
                }
                get { return base.Text; }
            }

            private void AdjustForChange()
            {
                // Width is the text's preferred width, a 10-pixel gap and the image width; height
                // is the image height. A 90-pixel text with a 16-pixel icon gives 116.
                Width = PreferredWidth + 10 + Image.Width;
                Height = Image.Height;
            }
        }
    }
}
