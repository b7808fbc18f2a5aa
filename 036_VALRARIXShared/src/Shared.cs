using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using BobsMethods;
using Microsoft.Win32;

namespace VALRARIX
{
    /// <summary>
    /// What every program of the suite shares: its folders, versions, identity and keys, logging,
    /// encrypted files, pipes, the setup lock and the starting of setup, update and service.
    /// </summary>
    public static partial class Shared
    {
        #region Folders and paths

        /// <summary>
        /// A Windows special folder, or the environment variable of the same meaning when it is
        /// set. Windows sets the variables to the same folders; elsewhere (Mono) they point the
        /// folders at a place of choice.
        /// </summary>
        private static string GetRootFolder(Environment.SpecialFolder folder, string environmentVariable)
        {
            string root = Environment.GetEnvironmentVariable(environmentVariable);
            return string.IsNullOrEmpty(root) ? Environment.GetFolderPath(folder) : root;
        }

        /// <summary>
        /// %ProgramFiles%\VALRARIX. Where neither the environment nor the system names a program
        /// files folder (Mono), the folder the programs run from.
        /// </summary>
        public static readonly string PROGRAM_FOLDER = GetProgramFolder();

        private static string GetProgramFolder()
        {
            string root = GetRootFolder(Environment.SpecialFolder.ProgramFiles, "ProgramFiles");
            if (string.IsNullOrEmpty(root))
                return Path.GetDirectoryName(typeof(Shared).Assembly.Location);
            return Path.Combine(root, "VALRARIX");
        }

        /// <summary>
        /// %ProgramData%\VALRARIX: machine-wide data, logs and flag files.
        /// </summary>
        public static readonly string BASE_DATA_FOLDER = Path.Combine(GetRootFolder(Environment.SpecialFolder.CommonApplicationData, "ProgramData"), "VALRARIX");

        /// <summary>
        /// %APPDATA%\VALRARIX: the current user's data.
        /// </summary>
        public static readonly string USER_DATA_FOLDER = Path.Combine(GetRootFolder(Environment.SpecialFolder.ApplicationData, "APPDATA"), "VALRARIX");

        /// <summary>
        /// The suite's folder in the all-users start menu (its Windows place under %ProgramData%
        /// where the system names no start menu).
        /// </summary>
        public static readonly string START_MENU_FOLDER = Path.Combine(GetStartMenuPrograms(), "VALRARIX");

        private static string GetStartMenuPrograms()
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            if (string.IsNullOrEmpty(programs))
                programs = Path.Combine(GetRootFolder(Environment.SpecialFolder.CommonApplicationData, "ProgramData"), "Microsoft", "Windows", "Start Menu", "Programs");
            return programs;
        }

        /// <summary>
        /// The logging folder of programs that have not set their own LoggingDataFolder.
        /// </summary>
        public static readonly string LOGGING_DATA_FOLDER = Path.Combine(BASE_DATA_FOLDER, "Logging");

        /// <summary>
        /// The installed setup; the uninstall entry runs it.
        /// </summary>
        public static readonly string SETUP_PATH = Path.Combine(PROGRAM_FOLDER, "VALRARIXSetup.exe");

        public const string SERVICE_NAME = "VALRARIXService";
        public static readonly string SERVICE_PATH = Path.Combine(PROGRAM_FOLDER, "VALRARIXService.exe");
        private static readonly string UPDATE_PATH = Path.Combine(PROGRAM_FOLDER, "VALRARIXUpdate.exe");
        private static readonly string SERVICE_STARTER_PATH = Path.Combine(PROGRAM_FOLDER, "ServiceStarter.exe");

        /// <summary>
        /// The full path of the running program. The entry assembly, because under Mono the
        /// process's main module is the runtime.
        /// </summary>
        public static string CurrentLocation
        {
            get
            {
                string location = Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrEmpty(location))
                    using (Process current = Process.GetCurrentProcess())
                        location = current.MainModule.FileName;
                return location;
            }
        }

        public static string CurrentDirectory => Path.GetDirectoryName(CurrentLocation);

        #endregion

        #region Versions

        private static string _CurrentVersion;
        /// <summary>
        /// The file version of the running program.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                if (_CurrentVersion == null)
                    _CurrentVersion = FileVersionInfo.GetVersionInfo(CurrentLocation).FileVersion;
                return _CurrentVersion;
            }
        }

        /// <summary>
        /// The version of the installed suite (the file version of this library, which every
        /// program of one install shares), as "a.b.c.d".
        /// </summary>
        public static string GetVersion() => FourPartVersion.GetFileVersionString(typeof(Shared).Assembly.Location);

        #endregion

        #region Identity

        private static byte[] _ComputerID, _OldComputerID;

        /// <summary>
        /// SHA-512 of the machine's installation GUID (Windows' MachineGuid, else the Linux
        /// machine-id), so it stays the same for the life of the installed system.
        /// </summary>
        public static byte[] ComputerID
        {
            get
            {
                if (_ComputerID == null)
                    _ComputerID = HashText(GetMachineGuid() ?? Environment.MachineName);
                return _ComputerID;
            }
        }

        /// <summary>
        /// The identity from before ComputerID: SHA-512 of the machine name.
        /// </summary>
        public static byte[] OldComputerID
        {
            get
            {
                if (_OldComputerID == null)
                    _OldComputerID = HashText(Environment.MachineName);
                return _OldComputerID;
            }
        }

        private static byte[] HashText(string text)
        {
            using (SHA512 sha = SHA512.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text.Trim().ToUpperInvariant()));
        }

        private static string GetMachineGuid()
        {
            using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey cryptography = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (cryptography?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                    return guid;
            }
            const string MACHINE_ID = "/etc/machine-id";
            if (File.Exists(MACHINE_ID))
                return File.ReadAllText(MACHINE_ID).Trim();
            return null;
        }

        /// <summary>
        /// The binary SID of the current user. Mono has no WindowsIdentity.User; there the
        /// account's uid (the identity's token) gives the SID S-1-22-1-uid, which is how Unix
        /// users are written as SIDs.
        /// </summary>
        public static readonly byte[] CURRENT_SID = GetCurrentSid();

        /// <summary>
        /// The binary SID of the local system account, which stands for machine-wide defaults.
        /// </summary>
        public static readonly byte[] LOCAL_SID = GetBinaryForm(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));

        private static byte[] GetCurrentSid()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                SecurityIdentifier sid;
                try
                {
                    sid = identity.User;
                }
                catch (NotImplementedException)
                {
                    sid = new SecurityIdentifier("S-1-22-1-" + identity.Token.ToInt64());
                }
                return GetBinaryForm(sid);
            }
        }

        private static byte[] GetBinaryForm(SecurityIdentifier sid)
        {
            var binary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binary, 0);
            return binary;
        }

        /// <summary>
        /// Running as the local system account (as the service does).
        /// </summary>
        public static bool IsSystemUser => CURRENT_SID.SequenceEqual(LOCAL_SID);

        /// <summary>
        /// Set by the server when its settings came from another machine (a cloned VDI image).
        /// </summary>
        public static bool IsVDIImage { get; set; }

        /// <summary>
        /// True when the program was started with the argument IsDiagnostic (or -IsDiagnostic,
        /// /IsDiagnostic, IsDiagnostic=true).
        /// </summary>
        public static readonly bool IsDiagnostic = Environment.GetCommandLineArgs().Skip(1)
            .Select(arg => arg.TrimStart('-', '/'))
            .Any(arg => arg.Equals("IsDiagnostic", StringComparison.OrdinalIgnoreCase) || arg.Equals("IsDiagnostic=true", StringComparison.OrdinalIgnoreCase));

        #endregion

        #region Keys

        /// <summary>
        /// The current encryption key. Each call returns a fresh array, which the caller may
        /// clear. Programs that log in set their own; until then it is GetDefaultKey.
        /// </summary>
        public static Func<byte[]> GetKey { get; set; } = GetDefaultKey;

        /// <summary>
        /// Who the current key belongs to (a site or user name; null when logged out).
        /// </summary>
        public static string KeyOwner { get; set; }

        private static readonly byte[] DEFAULT_KEY = GetDefaultKeyValue();

        private static byte[] GetDefaultKeyValue()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("VALRARIXShared.dll default key"));
        }

        /// <summary>
        /// The fixed key for data kept while nobody is logged in.
        /// </summary>
        public static byte[] GetDefaultKey() => (byte[])DEFAULT_KEY.Clone();

        /// <summary>
        /// The entropy with which credential files are protected.
        /// </summary>
        public static readonly byte[] CREDENTIALS_SALT = Encoding.UTF8.GetBytes("VALRARIXShared.dll");

        /// <summary>
        /// For programs without a Settings class of their own (service, setup): the key source,
        /// and this program's name and folders for logging.
        /// </summary>
        public static void ResetSharedProperties(Func<byte[]> getKey)
        {
            GetKey = getKey ?? GetDefaultKey;
            ProgramName = DefaultProgramName;
            DataFolder = BASE_DATA_FOLDER;
            LoggingDataFolder = LOGGING_DATA_FOLDER;
        }

        /// <summary>
        /// The patient identity hash the cloud matches patients by; the client computes the same
        /// from its patient details.
        /// </summary>
        public static byte[] GenerateIdentityHash(string firstName, string lastName, DateTime dateOfBirth) =>
            Misc.GenerateGroupHash(Misc.HashEnum.FName_LName_DoB, firstName, lastName, dateOfBirth);

        #endregion

        #region Dates

        /// <summary>
        /// Minutes the local time zone is ahead (+) or behind (-) UTC at that date.
        /// </summary>
        public static int GetDateTimeOffset(DateTime date) => (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;

        /// <summary>
        /// A last-used date as shown to users, in local time.
        /// </summary>
        public static string GetFormmatedLastUsedString(DateTime lastUsed, bool isUtc)
        {
            DateTime local = isUtc ? DateTime.SpecifyKind(lastUsed, DateTimeKind.Utc).ToLocalTime() : lastUsed;
            if (local.Date == DateTime.Today)
                return "Today " + local.ToString("t");
            if (local.Date == DateTime.Today.AddDays(-1))
                return "Yesterday " + local.ToString("t");
            return local.ToString("d MMM yyyy");
        }

        #endregion

        #region Icons and security objects

        private static Icon _FormIcon;
        /// <summary>
        /// The suite's window icon (Properties.Resources.VALRARIXIcon).
        /// </summary>
        public static Icon FormIcon => _FormIcon ?? (_FormIcon = Properties.Resources.VALRARIXIcon);

        private static SemaphoreSecurity _DesiredSemaphoreSecurity;
        /// <summary>
        /// Everyone may open the suite's named semaphores, so programs under other accounts share
        /// them.
        /// </summary>
        public static SemaphoreSecurity DesiredSemaphoreSecurity
        {
            get
            {
                if (_DesiredSemaphoreSecurity == null)
                {
                    var security = new SemaphoreSecurity();
                    security.AddAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), SemaphoreRights.FullControl, AccessControlType.Allow));
                    _DesiredSemaphoreSecurity = security;
                }
                return _DesiredSemaphoreSecurity;
            }
        }

        private static DirectorySecurity _DesiredDirectorySecurity;
        /// <summary>
        /// Everyone has full control of the files made in the suite's folders (inherited by files
        /// only).
        /// </summary>
        public static DirectorySecurity DesiredDirectorySecurity
        {
            get
            {
                if (_DesiredDirectorySecurity == null)
                {
                    var security = new DirectorySecurity();
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                    _DesiredDirectorySecurity = security;
                }
                return _DesiredDirectorySecurity;
            }
        }

        private static EventWaitHandleSecurity _EverybodyEventWaitHandleSecurity;
        private static EventWaitHandleSecurity EverybodyEventWaitHandleSecurity
        {
            get
            {
                if (_EverybodyEventWaitHandleSecurity == null)
                {
                    var security = new EventWaitHandleSecurity();
                    security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
                    _EverybodyEventWaitHandleSecurity = security;
                }
                return _EverybodyEventWaitHandleSecurity;
            }
        }

        /// <summary>
        /// A machine-wide manual-reset event "Global\VALRARIX_event_&lt;name&gt;" that everyone may
        /// use (as 005's copy).
        /// </summary>
        public static EventWaitHandle GetGlobalEvent(string localName) =>
            new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\VALRARIX_event_" + localName, out _, EverybodyEventWaitHandleSecurity);

        #endregion
    }
}
