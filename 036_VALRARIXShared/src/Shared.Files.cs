using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using BobsMethods;

namespace VALRARIX
{
    public static partial class Shared
    {
        #region Encrypted files

        /// <summary>
        /// Reads a file written by WriteEncryptedContentToFile. Null when the file does not exist
        /// or does not decrypt (another account, another machine or another salt).
        /// </summary>
        /// <param name="forUser">The current Windows user's protection, else the machine's.</param>
        public static byte[] ReadDecryptedContentFromFile(string path, bool forUser, byte[] salt)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                return ProtectedData.Unprotect(File.ReadAllBytes(path), salt, forUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes data protected by Windows (DPAPI) for the current user or the machine. Null data
        /// deletes the file.
        /// </summary>
        public static void WriteEncryptedContentToFile(byte[] data, string path, bool forUser, byte[] salt)
        {
            if (data == null)
            {
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(data, salt, forUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine));
        }

        #endregion

        #region Machine-wide values in files (as 013's copies)

        /// <summary>
        /// A global named semaphore serialises changes to one value across processes and sessions.
        /// </summary>
        private static T WithFileValueLock<T>(string kind, string variableName, Func<string, T> action)
        {
            if (variableName == null) throw new ArgumentNullException(nameof(variableName));
            using (var mutex = new Semaphore(1, 1, @"Global\VALRARIX" + kind + "_" + variableName, out _, DesiredSemaphoreSecurity))
            {
                mutex.WaitOne();
                try
                {
                    return action(Path.Combine(BASE_DATA_FOLDER, variableName));
                }
                finally
                {
                    mutex.Release();
                }
            }
        }

        private static void CreateBaseDataFolder(string targetFilename)
        {
            if (!Directory.Exists(Path.GetDirectoryName(targetFilename)))
                Directory.CreateDirectory(Path.GetDirectoryName(targetFilename), DesiredDirectorySecurity);
        }

        /// <summary>
        /// True when the flag file %ProgramData%\VALRARIX\&lt;name&gt; exists.
        /// </summary>
        private static bool GetFileBoolean(string variableName)
        {
            if (variableName == null) throw new ArgumentNullException(nameof(variableName));
            return File.Exists(Path.Combine(BASE_DATA_FOLDER, variableName));
        }

        private static void SetFileBoolean(string variableName, bool value) =>
            WithFileValueLock("Boolean", variableName, targetFilename =>
            {
                if (File.Exists(targetFilename))
                {
                    if (!value) File.Delete(targetFilename);
                }
                else if (value)
                {
                    CreateBaseDataFolder(targetFilename);
                    File.Create(targetFilename).Dispose();
                }
                return value;
            });

        /// <summary>
        /// A number kept in %ProgramData%\VALRARIX\&lt;name&gt; (8 bytes, little-endian); null
        /// when it was never set.
        /// </summary>
        public static long? GetFileLong(string variableName) =>
            WithFileValueLock("Long", variableName, targetFilename =>
                File.Exists(targetFilename) ? LittleEndianBitConverter.ToInt64(File.ReadAllBytes(targetFilename), 0) : (long?)null);

        public static void SetFileLong(string variableName, long value) =>
            WithFileValueLock("Long", variableName, targetFilename =>
            {
                CreateBaseDataFolder(targetFilename);
                File.WriteAllBytes(targetFilename, LittleEndianBitConverter.GetBytes(value));
                return value;
            });

        /// <summary>
        /// Which parts this machine has installed; kept as flag files in the data folder, so
        /// removing the whole data folder forgets them.
        /// </summary>
        public static bool IsClientIntegrated
        {
            get => GetFileBoolean("ClientIntegrated");
            set => SetFileBoolean("ClientIntegrated", value);
        }

        public static bool IsServerIntegrated
        {
            get => GetFileBoolean("ServerIntegrated");
            set => SetFileBoolean("ServerIntegrated", value);
        }

        #endregion

        #region Update issues (the flags 013 SelfUnzip reads and writes)

        /// <summary>
        /// Set by setup run from a package: false marks this package version as failed
        /// ("VALRARIX_&lt;version&gt;") and raises "UpdateIssue"; true clears both.
        /// </summary>
        public static bool WasLastUpdateIssueFree
        {
            set
            {
                SetFileBoolean(string.Format("VALRARIX_{0}", CurrentVersion), !value);
                SetFileBoolean("UpdateIssue", !value);
            }
        }

        /// <summary>
        /// False when that package version was marked as failed, so it is left for a manual
        /// install.
        /// </summary>
        public static bool IsPackageVersionUnmarked(FourPartVersion version) =>
            !GetFileBoolean(string.Format("VALRARIX_{0}", version));

        /// <summary>
        /// Tells the user when the last update did not install.
        /// </summary>
        public static void WarnIfUpdateIssue()
        {
            if (GetFileBoolean("UpdateIssue"))
            {
                LoggingNote(2, "Warned about the last update's issue");
                MessageBox.Show("The last VALRARIX update did not install properly. Please run the VALRARIX setup again, or contact VALRARIX support.", "VALRARIX update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion
    }
}
