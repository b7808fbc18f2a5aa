/*
 * Exposes the settings that Form1 reads. Each one comes from a marker file in a folder named after
 * the executable under the temp path, where a file's presence sets a flag and the others hold
 * text. The class also holds the entry point that shows Form1 and a debug-only trace log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Security.AccessControl;
using SelfUnzip.Properties;
using static System.Environment;
using System.Reflection;

namespace SelfUnzip
{
    static class Program
    {
        public static string Name => Resources.Package_Title;

        /// <summary>
        /// Minimum value of the framework's registry Release entry that
        /// HasSufficientFrameworkVersion accepts.
        /// </summary>
        public const int NetFrameworkVersion = 394254;

        /// <summary>
        /// These properties check or read their files on every access, so they follow changes in
        /// the cache folder. KeyLength parses the file's text as an integer.
        /// </summary>
        public static bool RequiresPassword => File.Exists(RequiresPasswordFile);
        public static bool DoRunSetup => File.Exists(RunSetupFile);
        private static string unzipDirectory;
        public static string UnzipDirectory
        {
            // A value assigned in code wins; otherwise the cache file's text is read on every
            // access.
            get => unzipDirectory ?? (File.Exists(UnzipDirectoryFile) ? File.ReadAllText(UnzipDirectoryFile) : null);
            set => unzipDirectory = value;
        }
        public static bool IsSilent => File.Exists(IsSilentFile);
        public static int KeyLength => Convert.ToInt32(File.ReadAllText(KeyLengthFile));
        [Obsolete("This will become unnecessary after everyone's VALRARIX install is updated to at least version 2022.6.15.1545.")]
        public static bool IsInstalled
        {
            get
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
                return Convert.ToInt32(key?.GetValue(Resources.Program_Name, 0) ?? 0) > 0;
            }
        }
        /// <summary>
        /// Cached after the first call, so later calls return that first answer whatever threshold
        /// they pass.
        /// </summary>
        private static bool? isFrameworkVersionInstalled = default;
        public static bool HasSufficientFrameworkVersion(int p_FrameworkVersion)
        {
            if (!isFrameworkVersionInstalled.HasValue)
            {
                // Reads the 32-bit registry view. A missing key or value counts as release 0.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                isFrameworkVersionInstalled = Convert.ToInt32(key?.GetValue("Release") ?? 0) >= p_FrameworkVersion;
            }
            return isFrameworkVersionInstalled.Value;
        }

        public static string ArgumentString => File.Exists(ArgumentStringFile) ? File.ReadAllText(ArgumentStringFile) : null;

        #region Locations of files/directories/registry
        public static string TEMPORARY_SETUP_DIRECTORY => GetFolderPath(SpecialFolder.ApplicationData) + @"\VALRARIX\VALRARIXUpdate";
        private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + inno_AppID;

        private const string inno_AppID = @"{EC2304A7-4736-43DE-9DE2-0518FEF44C68}_is1";

        /// <summary>
        /// For an entry assembly named Package.exe this becomes the temp path, then Package, then
        /// SelfUnzip.
        /// </summary>
        private static readonly string cacheDir = $@"{Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().CodeBase))}\SelfUnzip";
        private static readonly string RequiresPasswordFile = $@"{cacheDir}\RequiresPassword";
        private static readonly string KeyLengthFile = $@"{cacheDir}\KeyLength";
        private static readonly string RunSetupFile = $@"{cacheDir}\RunSetup";
        private static readonly string UnzipDirectoryFile = $@"{cacheDir}\UnzipDirectory";
        private static readonly string IsSilentFile = $@"{cacheDir}\IsSilent";
        private static readonly string ArgumentStringFile = $@"{cacheDir}\ArgumentString.dat";
        #endregion

        /// <summary>
        /// The STA thread model is needed for Windows Forms and for the folder browser dialog.
        /// Exceptions escaping the form are only logged.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.Run(new Form1());
            }
            catch (Exception ex)
            {
                AddLog(ex.ToString());
            }
        }

        /// <summary>
        /// Because of Conditional, release builds drop both the calls and the evaluation of their
        /// arguments.
        /// </summary>
        [Conditional("DEBUG")]
        public static void AddLog(string message, params object[] details)
        {
            var time = DateTime.Now.ToString("HHmm/d-MMMyy");
            // The seed is empty and each item adds ", " before it. With details (1, 2) the suffix is
            // ", 1, 2", and with none it is empty.
            var messageDetails = details.Aggregate("", (accumulate, item) => $"{accumulate}, {item}");

            try
            {
                // Creates the cache folder first so the append does not fail on a fresh machine.
                Directory.CreateDirectory(cacheDir);
                File.AppendAllText(Path.Combine(cacheDir, "messages.trace"), $"{time}, {message}{messageDetails}\r\n");
            }
            catch { /* It doesn't matter if we can't log. Really, no big deal. */ }
        }
    }
}
