/*
 * Keeps the server program's settings as a dictionary of typed values. The dictionary is built
 * from factory defaults, then a machine-wide XML file, then (unless Shared.IsSystemUser) a
 * per-user XML file, each read and written under a named semaphore. SyncroniseSettings reconciles
 * that dictionary with a cloud database. Which static name list a setting belongs to decides its
 * value type, its text and database encodings, and which file may store it. GetSettings must run
 * (SetSharedProperties calls it) before GetSetting, SetSetting or DeleteSetting, which throw
 * otherwise. The class also holds the logged-in site key and the saved credential file, and drives
 * one shared splash window whose show and hide requests can come from any thread.
 */
#region Using...

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Threading;
using BobsMethods;
using CloudSql;
using System.Threading.Tasks;
using System.Xml.Schema;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

#endregion

namespace VALRARIX.Server
{
	/// <summary>
	/// Static state only: one settings dictionary, one site key and one splash form per process.
	/// </summary>
	public static class Settings
	{
		#region Members, getters and setters
		/// <summary>
		/// Passed as the program argument to every cloud settings procedure in SyncroniseSettings,
		/// so cloud rows are kept apart per program.
		/// </summary>
		public const string PROGRAM_NAME = "valrarix-server";
		public const string PROGRAM_DISPLAY_NAME = "VALRARIX Server";
		/// <summary>
		/// FOLDER_NAME is a const, so using it here, above its declaration, is fine in static
		/// initialisation; the machine file, machine credential file and logs live under
		/// DATA_FOLDER.
		/// </summary>
		public static readonly string DATA_FOLDER = Path.Combine(Shared.BASE_DATA_FOLDER, FOLDER_NAME); // this folder
		public static readonly string LOGGING_DATA_FOLDER = Path.Combine(DATA_FOLDER, "Logging"); // subfolder to this folder
		/// <summary>
		/// Per-user root, created on demand by GetSettings before the user file is read.
		/// </summary>
		public static readonly string USER_DATA_FOLDER = Path.Combine(Shared.USER_DATA_FOLDER, FOLDER_NAME); // this folder
		public static readonly string DEVICE_SETTINGS_FILE = Path.Combine(DATA_FOLDER, "Settings.xml"); // this file
		public static readonly string USER_SETTINGS_FILE = Path.Combine(USER_DATA_FOLDER, "Settings.xml"); // this file
		/// <summary>
		/// Milliseconds that ReadXml and WriteXml wait for either settings semaphore (local or
		/// global) before giving up and logging a timeout.
		/// </summary>
		private const int SERVER_GLOBAL_SETTINGS_SEMAPHORE_TIMEOUT = 5000;
		public const string FOLDER_NAME = "Server";
		public const string PROGRAM_EXE_NAME = "VALRARIXServer.exe";
		public static readonly string DEFAULT_DOWNLOAD_FOLDER = Path.Combine(Shared.COMMON_DOCUMENTS_FOLDER, "VALRARIX Downloads");
		/// <summary>
		/// Credential file used when the login is protected for the current Windows user;
		/// GetCredentialFilePath picks between it and the machine-wide one below.
		/// </summary>
		private static readonly string GENERATED_KEY_USER_FILE_PATH = Path.Combine(USER_DATA_FOLDER, "Convenience.txt"); // this file
		/// <summary>
		/// Optional entropy for ProtectedData on user-encrypted settings; the same bytes must be
		/// given to Unprotect, otherwise it throws CryptographicException and GetSetting yields
		/// null.
		/// </summary>
		private static readonly byte[] ENCRYPTED_SETTING_SALT = Encoding.UTF8.GetBytes("CloudInterface.dll");

		private static readonly string GENERATED_KEY_APPLICATION_FILE_PATH = Path.Combine(DATA_FOLDER, "Convenience.txt"); // this file

		public static readonly string BESTPRACTICE_INTEGRATION_PATH = Path.Combine(Shared.PROGRAM_FOLDER, "LORVEMEX.exe");
		public static readonly string RENMERA_BACKGROUND_PATH = Path.Combine(Shared.PROGRAM_FOLDER, "VALRARIXRenmeraSidebar.exe");
		public const string COMMAND_XSD_NAMESPACE = "http://valrarix.example/ScheduledTest";
		public const string SETTINGS_XSD_NAMESPACE = "http://valrarix.example/VALRARIXServerSettings";
		public static readonly string DEFAULT_UPLOAD_FOLDER = Path.Combine(Shared.COMMON_DOCUMENTS_FOLDER, "VALRARIX Uploads");
		/// <summary>
		/// Each setting should sit in exactly one of the type lists from here through
		/// Int32Settings; StringValue, GetFromDatabase and SetForDatabase test them in order, and a
		/// name in none of them (OSVersion) throws in those conversions when it has a value.
		/// </summary>
		private static readonly SettingsEnum[] StringSettings = { SettingsEnum.AutoDownloadStartTime, SettingsEnum.AutoDownloadStopTime, SettingsEnum.HL7DirectoryPath, SettingsEnum.SCPOutputDirectory, SettingsEnum.PDFOutputDirectory, SettingsEnum.XMLOutputDirectory, SettingsEnum.ABIOutputDirectory, SettingsEnum.LastTargetDevice };
		/// <summary>
		/// Stored zipped as Unicode in the cloud but as plain strings in memory and XML.
		/// </summary>
		private static readonly SettingsEnum[] ZippedStringSettings = { SettingsEnum.DefaultInputDirectory, SettingsEnum.DefaultOutputDirectory };
		private static readonly SettingsEnum[] VersionSettings = { SettingsEnum.Version, SettingsEnum.DesiredVersion };
		private static readonly SettingsEnum[] BinarySettings = { SettingsEnum.VDIDeviceID };
		private static readonly SettingsEnum[] DateSettings = { SettingsEnum.AccountExpiryDate, SettingsEnum.SupportExpiryDate };
		private static readonly SettingsEnum[] ByteSettings = { SettingsEnum.ECGImport, SettingsEnum.AutoDownloadType, SettingsEnum.AutoDownloadFrequency, SettingsEnum.DeviceIDVersion };
		private static readonly SettingsEnum[] BooleanSettings = { SettingsEnum.AccountExpiryReminderOn, SettingsEnum.SupportExpiryReminderOn, SettingsEnum.HL7OutputEnabled, SettingsEnum.IsBPECGIntegrated, SettingsEnum.IsBPSpiroIntegrated, SettingsEnum.IsBPABPMIntegrated, SettingsEnum.IsRenmeraIntegrated, SettingsEnum.UseDetailedFilename };
		private static readonly SettingsEnum[] Int32Settings = { SettingsEnum.RenmeraIconTop, SettingsEnum.RenmeraIconLeft, SettingsEnum.ResolutionWidth, SettingsEnum.ResolutionHeight, SettingsEnum.AutoDownloadInterval, SettingsEnum.RefreshInterval };
		/// <summary>
		/// Names listed here are skipped when uploading to the cloud; the list is empty, so every
		/// enum member is checked.
		/// </summary>
		private static readonly SettingsEnum[] HiddenSettings = { };
		/// <summary>
		/// byte[] values for names here are DPAPI-protected by SetSetting and unprotected by
		/// GetSetting; the list is empty, so those branches do not run for now.
		/// </summary>
		private static readonly SettingsEnum[] UserEncryptedSettings = { };
		private static readonly SettingsEnum[] WarningSettings = { SettingsEnum.SupportExpiryReminderOn, SettingsEnum.AccountExpiryReminderOn };
		/// <summary>
		/// Only names in this list are written to the machine-wide file; UserSettings limits the
		/// per-user file. A name in both, such as DefaultOutputDirectory, lands in the user file
		/// only when it differs from the machine value or is locked.
		/// </summary>
		private static readonly SettingsEnum[] ApplicationSettings = { SettingsEnum.DefaultOutputDirectory, SettingsEnum.Version, SettingsEnum.DesiredVersion, SettingsEnum.AccountExpiryDate, SettingsEnum.SupportExpiryDate, SettingsEnum.ECGImport, SettingsEnum.AutoDownloadInterval, SettingsEnum.AutoDownloadFrequency, SettingsEnum.AutoDownloadType, SettingsEnum.AutoDownloadStartTime, SettingsEnum.AutoDownloadStopTime, SettingsEnum.RefreshInterval, SettingsEnum.HL7DirectoryPath, SettingsEnum.HL7OutputEnabled, SettingsEnum.IsBPECGIntegrated, SettingsEnum.IsBPSpiroIntegrated, SettingsEnum.IsBPABPMIntegrated, SettingsEnum.IsRenmeraIntegrated, SettingsEnum.VDIDeviceID, SettingsEnum.SCPOutputDirectory, SettingsEnum.PDFOutputDirectory, SettingsEnum.XMLOutputDirectory, SettingsEnum.ABIOutputDirectory, SettingsEnum.UseDetailedFilename, SettingsEnum.DeviceIDVersion };
		private static readonly SettingsEnum[] UserSettings = { SettingsEnum.DefaultOutputDirectory, SettingsEnum.DefaultInputDirectory, SettingsEnum.RenmeraIconTop, SettingsEnum.RenmeraIconLeft, SettingsEnum.ResolutionWidth, SettingsEnum.ResolutionHeight, SettingsEnum.LastTargetDevice };
		/// <summary>
		/// ReadXml will not replace an existing entry for these names, so the Version set from
		/// Shared.GetVersion in the defaults beats whatever a file holds.
		/// </summary>
		private static readonly SettingsEnum[] EnvironmentalSettings = { SettingsEnum.Version };

		/// <summary>
		/// Site key owned by this class once SetSiteID stores it; guarded by _KeyLock and wiped
		/// before replacement.
		/// </summary>
		private static byte[] _Key = null;
		private static readonly object _KeyLock = new object();
		/// <summary>
		/// Null while logged out; SetSiteID is the only writer and mirrors it into Shared.KeyOwner.
		/// </summary>
		public static string SiteID { get; private set; } = null;
		/// <summary>
		/// Null while logged out, otherwise the isUser flag given at login.
		/// </summary>
		public static bool? UsingWindowsUserEncryptedCredentials { get; private set; } = null;

		private static bool IsSmallSetting(SettingsEnum setting)
		{
			return ByteSettings.Contains(setting) || BooleanSettings.Contains(setting);
		}

		/// <summary>
		/// Chooses between the SetBig… and SetSmall… procedures when uploading a setting.
		/// </summary>
		private static bool IsBigSetting(SettingsEnum setting)
		{
			return StringSettings.Contains(setting) || ZippedStringSettings.Contains(setting) || VersionSettings.Contains(setting) || BinarySettings.Contains(setting) || DateSettings.Contains(setting) || Int32Settings.Contains(setting);
		}

		/// <summary>
		/// Logs in (non-null siteID) or out (null) under _KeyLock. A transition from null to a name
		/// logs "Logged in", and from a name to null logs "Logged out"; switching between two names
		/// logs nothing.
		/// </summary>
		public static void SetSiteID(string siteID, bool? isUser, byte[] siteKey)
		{
			lock (_KeyLock)
			{
				if (_Key != null)
				{
					// The previous key is zeroed in place, so any caller still holding that array
					// sees zeros; GetKey hands out clones for this reason.
					Array.Clear(_Key, 0, _Key.Length);
				}
				if (SiteID == null && siteID != null)
				{
					Shared.LoggingNote(LoggingLevel.Important, "Logged in as {0}", siteID);
				}
				else if (SiteID != null && siteID == null)
				{
					Shared.LoggingNote(LoggingLevel.Important, "Logged out");
				}
				SiteID = siteID;
				Shared.KeyOwner = siteID;
				if (siteID == null)
				{
					UsingWindowsUserEncryptedCredentials = null;
					_Key = null;
					// On logout the supplied key is wiped too, as it will not be kept.
					if (siteKey != null)
					{
						Array.Clear(siteKey, 0, siteKey.Length);
					}
				}
				else
				{
					UsingWindowsUserEncryptedCredentials = isUser;
					// The array itself is kept, not a copy; the caller must not clear or reuse it
					// afterwards.
					_Key = siteKey;
				}
			}
		}

		/// <summary>
		/// Returns a clone, so callers may wipe their copy without touching the stored key; with no
		/// login it falls back to Shared.GetDefaultKey.
		/// </summary>
		public static byte[] GetKey()
		{
			lock (_KeyLock)
			{
				if (_Key == null)
				{
					return Shared.GetDefaultKey();
				}
				return (byte[])_Key.Clone();
			}
		}

		/// <summary>
		/// Must run before ShowSplashAsync, which refuses to work while MiniSplashLock is null. It
		/// also loads settings once, so later GetSetting calls do not throw.
		/// </summary>
		public static void SetSharedProperties()
		{
			Shared.GetKey = GetKey;
			Shared.ProgramName = PROGRAM_NAME;
			Shared.DataFolder = DATA_FOLDER;
			Shared.LoggingDataFolder = LOGGING_DATA_FOLDER;
			MiniSplashLock = new SemaphoreSlim(1, 1);
			if (CurrentSettings == null)
			{
				GetSettings();
			}
			// The flag is set only when a VDIDeviceID is stored and differs from this machine's
			// Shared.ComputerID. The factory default is null, so on a fresh install HasSetting is
			// false and IsVDIImage is false.
			bool vdiFlag = HasSetting(SettingsEnum.VDIDeviceID) && !((byte[])GetSetting(SettingsEnum.VDIDeviceID)).SequenceEqual(Shared.ComputerID);
			Shared.IsVDIImage = vdiFlag;
			if (Shared.IsDiagnostic)
			{
				CloudSql.CloudSqlMisc.DiagnosticOutputDirectory = Shared.LoggingDataFolder;
			}
		}

		/// <summary>
		/// Raised with the form's heading, plus " " and its Information when present, whenever the
		/// splash reports it was closed.
		/// </summary>
		public static event Action<string> SplashClosed;

		private static SplashForm frmMiniSplash = null;
		private static SemaphoreSlim MiniSplashLock = null;

		public static bool DidUserCloseSplash => frmMiniSplash?.DidUserClose ?? false;

		/// <summary>
		/// Disposing the semaphore here happens before the close request. ShowSplashAsync only
		/// waits on it while frmMiniSplash is null.
		/// </summary>
		public static void CloseSplashAsync()
		{
			MiniSplashLock?.Dispose();
			frmMiniSplash?.CloseSplashAsync().ContinueWith(Shared.ReportOnErrorResultQuietly);
		}

		/// <summary>
		/// 1 means a hide is pending; HideSplashAsync sets it and ShowSplashAsync resets it to 0,
		/// so the last request wins.
		/// </summary>
		private static int _DoSplashHide = 0;

		/// <summary>
		/// Atomically reads the flag (the exchange only writes when it holds -1) and hides when it
		/// is nonzero. Used as a continuation after a show completes and from the form's Shown
		/// event, so a hide requested before the form appeared still takes effect.
		/// </summary>
		private static void HideSplashIfAppropriateAsync(Task task)
		{
			if (Interlocked.CompareExchange(ref _DoSplashHide, 0, -1) != 0)
			{
				frmMiniSplash?.HideSplashAsync().ContinueWith(Shared.ReportOnErrorResultQuietly);
			}
		}

		/// <summary>
		/// Records the request first, so a form still being created or updated hides when its show
		/// finishes.
		/// </summary>
		public static void HideSplashAsync()
		{
			Interlocked.Exchange(ref _DoSplashHide, 1);
			HideSplashIfAppropriateAsync(null);
		}

		private static void BeforeSplashStarts(SplashForm adjustMe)
		{
			// Forwards the form's close to the static SplashClosed event as one text line.
			adjustMe.SplashClosed += (s, o) =>
			{
				SplashForm sForm = (SplashForm)s;
				string heading = string.Empty;
				if (sForm.Information != null)
				{
					heading = " " + sForm.Information;
				}
				SplashClosed?.Invoke(sForm.Heading + heading);
			};
			// Applies a hide that was requested before the first show completed.
			adjustMe.Shown += (s, o) => HideSplashIfAppropriateAsync(null);
		}

		/// <summary>
		/// Heading is required. Any pending hide is cancelled before the null check, so even a
		/// rejected call clears it.
		/// </summary>
		public static void ShowSplashAsync(string heading, string information = null)
		{
			Interlocked.Exchange(ref _DoSplashHide, 0);
			if (heading == null) throw new ArgumentNullException(nameof(heading));
			if (MiniSplashLock == null)
			{
				Shared.LoggingNote(LoggingLevel.Serious, "ShowSplash called before SetSharedProperties");
				return;
			}
			// No splash while a MessageForm is open; ShowMessage likewise hides the splash once
			// its dialog appears.
			if (Application.OpenForms.OfType<MessageForm>().Count() > 0)
			{
				Shared.LoggingNote(LoggingLevel.Noteworthy, "Will not run ShowSplash if a MessageForm is open");
				return;
			}
			if (frmMiniSplash == null)
			{
				// The semaphore serialises creation; the null test is repeated inside because two
				// callers may both have seen null before either took the lock. The second one then
				// updates the new form instead of creating another.
				MiniSplashLock.WaitAsync().ContinueWith(prev =>
				{
					try
					{
						if (frmMiniSplash == null)
						{
							frmMiniSplash = SplashForm.ShowSplash(heading, information, BeforeSplashStarts);
						}
						else
						{
							Task tsk = frmMiniSplash.ShowWithNewDetailsAsync(heading, information);
							// The hide check runs only after a successful update; the second
							// continuation reports any fault without throwing.
							tsk.ContinueWith(HideSplashIfAppropriateAsync, TaskContinuationOptions.OnlyOnRanToCompletion);
							tsk.ContinueWith(Shared.ReportOnErrorResultQuietly);
						}
					}
					finally
					{
						MiniSplashLock.Release();
					}
				});
			}
			else
			{
				Task tsk = frmMiniSplash.ShowWithNewDetailsAsync(heading, information);
				tsk.ContinueWith(HideSplashIfAppropriateAsync, TaskContinuationOptions.OnlyOnRanToCompletion);
				tsk.ContinueWith(Shared.ReportOnErrorResultQuietly);
			}
		}

		/// <summary>
		/// Blocks until the dialog closes; the form is disposed afterwards by the using block.
		/// </summary>
		public static void ShowMessage(string message, string heading, string subscript = null)
		{
			using (MessageForm msgFrm = new MessageForm(heading, message, MessageBoxButtons.OK, subscript))
			{
				msgFrm.Shown += (s, e) => HideSplashAsync();
				msgFrm.ShowDialog();
			}
		}

		public static bool AreSettingsReady => CurrentSettings != null;

		/// <summary>
		/// Null until GetSettings first runs; GetSettings replaces it with a new dictionary rather
		/// than editing it, so held references go stale after a reload.
		/// </summary>
		private static Dictionary<SettingsEnum, Setting> CurrentSettings = null;
		/// <summary>
		/// Calls GetSetting and reports whether it found a non-null value. For user-encrypted
		/// binary settings, GetSetting returns a freshly decrypted array, which is wiped here
		/// because only presence matters.
		/// </summary>
		public static bool HasSetting(SettingsEnum name)
		{
			object value = GetSetting(name);
			if (value != null)
			{
				if (value is byte[] valueBytes)
				{
					if (UserEncryptedSettings.Contains(name))
					{
						Array.Clear(valueBytes, 0, valueBytes.Length);
					}
				}
			}
			return value != null;
		}

		/// <summary>
		/// Returns the stored value, or null when the name is absent or stored as null. Only
		/// user-encrypted binary settings are decrypted, and a CryptographicException becomes null
		/// rather than an error.
		/// </summary>
		public static object GetSetting(SettingsEnum name)
		{
			object valueToReturn;
			if (CurrentSettings == null)
			{
				throw new InvalidOperationException("GetSettings method has not been called");
			}
			if (CurrentSettings.ContainsKey(name))
			{
				if (CurrentSettings[name].Value != null && UserEncryptedSettings.Contains(name) && BinarySettings.Contains(name))
				{
					try
					{
						valueToReturn = ProtectedData.Unprotect((byte[])(CurrentSettings[name].Value), ENCRYPTED_SETTING_SALT, DataProtectionScope.CurrentUser);
					}
					catch (CryptographicException)
					{
						valueToReturn = null;
					}
				}
				else
				{
					return CurrentSettings[name].Value;
				}
			}
			else
			{
				return null;
			}
			return valueToReturn;
		}
		/// <summary>
		/// A byte[] for a user-encrypted name is protected before storing. An existing locked entry
		/// is left unchanged and logged unless ignoreLocks is set. A new name is added unlocked.
		/// Nothing is written to disk until SaveSettings.
		/// </summary>
		public static void SetSetting(SettingsEnum name, object value, bool ignoreLocks = false)
		{
			if (CurrentSettings == null)
			{
				throw new InvalidOperationException("GetSettings method has not been called");
			}
			if (value != null)
			{
				if (value is byte[] valueBytes)
				{
					if (UserEncryptedSettings.Contains(name))
					{
						value = ProtectedData.Protect(valueBytes, ENCRYPTED_SETTING_SALT, DataProtectionScope.CurrentUser);
					}
				}
			}
			if (CurrentSettings.ContainsKey(name))
			{
				if (!(CurrentSettings[name].IsLocked) || ignoreLocks)
				{
					CurrentSettings[name].Value = value;
				}
				else
				{
					Shared.LoggingNote(LoggingLevel.Important, "Invalid attempt to change a locked setting");
				}
			}
			else
			{
				CurrentSettings.Add(name, new Setting(name, value, false));
			}
		}
		/// <summary>
		/// Afterwards GetSetting returns null for the name and WriteXml skips it; the next
		/// GetSettings reloads it from defaults or the files.
		/// </summary>
		public static void DeleteSetting(SettingsEnum name)
		{

			if (CurrentSettings == null)
			{
				throw new InvalidOperationException("GetSettings method has not been called");
			}
			if (CurrentSettings.ContainsKey(name))
			{
				CurrentSettings.Remove(name);
			}
		}

		/// <summary>
		/// Deletes log files matching ln*.txt or *note.txt that are more than 10 days old, in both
		/// this program's and the shared logging folder. An access error on one file is reported
		/// and the rest continue. Any other exception, such as a missing folder in GetFiles, ends
		/// the pass and is reported, and a failure while reporting is swallowed.
		/// </summary>
		internal static void ClearOldLogs()
		{
			try
			{
				List<string> filesToDelete = new List<string>();
				filesToDelete.AddRange(Directory.GetFiles(LOGGING_DATA_FOLDER, "ln*.txt"));
				filesToDelete.AddRange(Directory.GetFiles(Shared.LOGGING_DATA_FOLDER, "ln*.txt"));
				filesToDelete.AddRange(Directory.GetFiles(LOGGING_DATA_FOLDER, "*note.txt"));
				filesToDelete.AddRange(Directory.GetFiles(Shared.LOGGING_DATA_FOLDER, "*note.txt"));
				foreach (string filePath in filesToDelete)
				{
					if (File.GetLastWriteTime(filePath) < DateTime.Now.AddDays(-10))
					{
						try
						{
							File.Delete(filePath);
						}
						catch (UnauthorizedAccessException ex)
						{
							Shared.ReportError(ex, false, "This exception should stop appearing in the future", true);
						}
					}
				}
			}
			catch (Exception ex1)
			{
				try
				{
					Shared.ReportError(ex1, false, "", true);
				}
				catch
				{
					//well, we tried
				}
			}
		}

		internal static string GetCredentialFilePath(bool forUserEncryptedCredentials)
		{
			if (forUserEncryptedCredentials)
			{
				return GENERATED_KEY_USER_FILE_PATH;
			}
			return GENERATED_KEY_APPLICATION_FILE_PATH;
		}

		internal static void DeleteCredentialFiles(bool forUserEncryptedCredentials)
		{
			string filePath = GetCredentialFilePath(forUserEncryptedCredentials);
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}

		/// <summary>
		/// Tries the per-user credential file first and then the machine one; isUserFile tells
		/// which one supplied the data. Returns false with null outputs when neither gives valid
		/// data.
		/// </summary>
		internal static bool GetCredentialsFromFile(out string username, out byte[] generatedKey, out bool isUserFile)
		{
			username = null;
			generatedKey = null;
			isUserFile = true;
			byte[] Ansi = GetCredentialsFromFile(true);
			if (Ansi == null)
			{
				isUserFile = false;
				Ansi = GetCredentialsFromFile(false);
			}
			if (Ansi == null)
			{
				return false;
			}
			// The first ';' ends the username and the 32 bytes after it are the key. For example,
			// "ab;" followed by 32 key bytes is 35 bytes, the separator is at index 2, the
			// username is "ab", and the key is bytes 3 to 34.
			int separatorLocation = Array.IndexOf(Ansi, (byte)';');
			username = Encoding.UTF8.GetString(Ansi, 0, separatorLocation);
			generatedKey = new byte[32];
			Array.Copy(Ansi, separatorLocation + 1, generatedKey, 0, generatedKey.Length);
			return true;
		}

		/// <summary>
		/// Decrypts with the user or machine scope matching the file. Data of 32 bytes or fewer, or
		/// with no ';', cannot hold a name plus a key, so the file is deleted and null is returned.
		/// </summary>
		private static byte[] GetCredentialsFromFile(bool forUserAccount)
		{
			string filePath = GetCredentialFilePath(forUserAccount);
			byte[] decryptedData = Shared.ReadDecryptedContentFromFile(filePath, forUserAccount, Shared.CREDENTIALS_SALT);
			if (decryptedData != null && (decryptedData.Length <= 32 || Array.IndexOf(decryptedData, (byte)';') == -1))
			{
				//not a valid VALRARIX Server Credentials file
				File.Delete(filePath);
				decryptedData = null;
			}
			return decryptedData;
		}

		/// <summary>
		/// Writes the same "username;" plus key layout that GetCredentialsFromFile parses; the
		/// plaintext buffer is zeroed in the finally block even if the write fails.
		/// </summary>
		internal static void SetCredentialsToFile(string username, byte[] generatedKey, bool forUserAccount)
		{
			string filePath = forUserAccount ? GENERATED_KEY_USER_FILE_PATH : GENERATED_KEY_APPLICATION_FILE_PATH;
			byte[] toProtect = Misc.ConcatenateArrays(Encoding.UTF8.GetBytes(username + ";"), generatedKey);
			try
			{
				Shared.WriteEncryptedContentToFile(toProtect, filePath, forUserAccount, Shared.CREDENTIALS_SALT);
			}
			finally
			{
				Array.Clear(toProtect, 0, toProtect.Length);
			}
		}

		/// <summary>
		/// A new dictionary on each call, so callers may change it freely. Only Version is locked,
		/// and VDIDeviceID starts as null, so HasSetting is false for it until one is stored.
		/// </summary>
		public static Dictionary<SettingsEnum, Setting> GetFactoryDefaultSettings()
		{
			return new Dictionary<SettingsEnum, Setting>
			{
				{ SettingsEnum.Version, new Setting(SettingsEnum.Version, Shared.GetVersion(), true) },
				{ SettingsEnum.DefaultOutputDirectory, new Setting(SettingsEnum.DefaultOutputDirectory, DEFAULT_DOWNLOAD_FOLDER) },
				{ SettingsEnum.DefaultInputDirectory, new Setting(SettingsEnum.DefaultInputDirectory, DEFAULT_UPLOAD_FOLDER) },
				{ SettingsEnum.SCPOutputDirectory, new Setting(SettingsEnum.SCPOutputDirectory, string.Empty) },
				{ SettingsEnum.PDFOutputDirectory, new Setting(SettingsEnum.PDFOutputDirectory, string.Empty) },
				{ SettingsEnum.XMLOutputDirectory, new Setting(SettingsEnum.XMLOutputDirectory, string.Empty) },
				{ SettingsEnum.ABIOutputDirectory, new Setting(SettingsEnum.ABIOutputDirectory, string.Empty) },
				{ SettingsEnum.UseDetailedFilename, new Setting(SettingsEnum.UseDetailedFilename, false) },
				{ SettingsEnum.AccountExpiryReminderOn, new Setting(SettingsEnum.AccountExpiryReminderOn, true) },
				{ SettingsEnum.SupportExpiryReminderOn, new Setting(SettingsEnum.SupportExpiryReminderOn, true) },
				{ SettingsEnum.ECGImport, new Setting(SettingsEnum.ECGImport, (byte)1) },
				{ SettingsEnum.VDIDeviceID, new Setting(SettingsEnum.VDIDeviceID, null) },
				{ SettingsEnum.RefreshInterval, new Setting(SettingsEnum.RefreshInterval, 30000) },
				{ SettingsEnum.LastTargetDevice, new Setting(SettingsEnum.LastTargetDevice, string.Empty) },
				{ SettingsEnum.IsBPECGIntegrated, new Setting(SettingsEnum.IsBPECGIntegrated, false) },
				{ SettingsEnum.IsBPSpiroIntegrated, new Setting(SettingsEnum.IsBPSpiroIntegrated, false) },
				{ SettingsEnum.IsBPABPMIntegrated, new Setting(SettingsEnum.IsBPABPMIntegrated, false) },
				{ SettingsEnum.IsRenmeraIntegrated, new Setting(SettingsEnum.IsRenmeraIntegrated, false) },
				{ SettingsEnum.HL7OutputEnabled, new Setting(SettingsEnum.HL7OutputEnabled, false) },
				{ SettingsEnum.HL7DirectoryPath, new Setting(SettingsEnum.HL7DirectoryPath, string.Empty) },
				{ SettingsEnum.AutoDownloadFrequency, new Setting(SettingsEnum.AutoDownloadFrequency, (byte)0) },
				{ SettingsEnum.AutoDownloadInterval, new Setting(SettingsEnum.AutoDownloadInterval, 1800000) },
				{ SettingsEnum.AutoDownloadStartTime, new Setting(SettingsEnum.AutoDownloadStartTime, "08:00") },
				{ SettingsEnum.AutoDownloadStopTime, new Setting(SettingsEnum.AutoDownloadStopTime, "18:00") },
				{ SettingsEnum.AutoDownloadType, new Setting(SettingsEnum.AutoDownloadType, (byte)0) },
				{ SettingsEnum.DeviceIDVersion, new Setting(SettingsEnum.DeviceIDVersion, (byte)0) }
			};
		}

		/// <summary>
		/// Starts from an empty dictionary, so the result holds exactly what one file contains.
		/// True reads the machine file and false reads the user file, because the flag is negated
		/// into ReadXml's localSettings.
		/// </summary>
		private static Dictionary<SettingsEnum, Setting> GetSettingsOnly(bool getApplicationWideSettings)
		{
			Dictionary<SettingsEnum, Setting> settings = new Dictionary<SettingsEnum, Setting>();
			ReadXml(!getApplicationWideSettings, ref settings);
			return settings;
		}

		/// <summary>
		/// Factory defaults overlaid by the machine file, using ReadXml's lock rules; GetSettings
		/// and WriteXml use this as the machine-level baseline.
		/// </summary>
		private static Dictionary<SettingsEnum, Setting> GetApplicationSettings()
		{
			Shared.LoggingNote(LoggingLevel.Noteworthy, "GetApplicationSettings() Start");

			Dictionary<SettingsEnum, Setting> settings = GetFactoryDefaultSettings();
			ReadXml(false, ref settings);
			Shared.LoggingNote(LoggingLevel.Noteworthy, "GetApplicationSettings() ends");
			return settings;
		}

		private static DateTime _getSettings_LastUse = DateTime.MinValue;

		/// <summary>
		/// With onlyForSettingFileChanges set, reloads only when the machine file, or (for
		/// non-system users) the user file, was written after the last load. _getSettings_LastUse
		/// then takes the newer of the two times. The rebuild is defaults, then the machine file,
		/// then the user file.
		/// </summary>
		public static void GetSettings(bool onlyForSettingFileChanges = false)
		{
			Shared.LoggingNote(LoggingLevel.Noteworthy, "GetSettings() starts");
			DateTime now;
			DateTime now1;
			now = File.GetLastWriteTimeUtc(USER_SETTINGS_FILE);
			now1 = File.GetLastWriteTimeUtc(DEVICE_SETTINGS_FILE);
			// && binds before ||, so the user file's time counts only when not running as the
			// system user.
			if (!onlyForSettingFileChanges || now1 > _getSettings_LastUse || !Shared.IsSystemUser && now > _getSettings_LastUse)
			{
				if (onlyForSettingFileChanges)
				{
					Shared.LoggingNote(LoggingLevel.Noteworthy, "GetSettings() settings need updating");
				}
				if (now > _getSettings_LastUse)
				{
					_getSettings_LastUse = now;
				}
				if (now1 > _getSettings_LastUse)
				{
					_getSettings_LastUse = now1;
				}
				CurrentSettings = GetApplicationSettings();
				if (!Shared.IsSystemUser)
				{
					Directory.CreateDirectory(USER_DATA_FOLDER);
					// If the user file is missing or its lock times out, CurrentSettings keeps the
					// machine-level result and the method returns early.
					if (!ReadXml(true, ref CurrentSettings))
					{
						Shared.LoggingNote(LoggingLevel.Noteworthy, "GetSettings() ends early");
						return;
					}
				}
			}
			Shared.LoggingNote(LoggingLevel.Noteworthy, "GetSettings() ends successfully");
		}

		/// <summary>
		/// IgnoreCurrentLocks adds or overwrites each entry, locked or not, with the incoming
		/// Setting. WeakSettings only adds missing names; for a name already present it keeps the
		/// current value and just clears its lock.
		/// </summary>
		private static void IncludeSettings(ref Dictionary<SettingsEnum, Setting> addToDictionary, Dictionary<SettingsEnum, Setting> includeFromDictionary, IgnoreEnum ignoreLevel)
		{
			foreach (KeyValuePair<SettingsEnum, Setting> pair in includeFromDictionary)
			{
				bool isWeak = ignoreLevel == IgnoreEnum.WeakSettings;
				if (isWeak)
				{
					if (!addToDictionary.ContainsKey(pair.Key))
					{
						addToDictionary.Add(pair.Key, pair.Value);
					}
					else
					{
						if (addToDictionary[pair.Key].IsLocked)
						{
							addToDictionary[pair.Key].IsLocked = false;
						}
					}
				}
				else
				{
					//isStrong
					if (addToDictionary.ContainsKey(pair.Key))
					{
						addToDictionary[pair.Key] = pair.Value;
					}
					else
					{
						addToDictionary.Add(pair.Key, pair.Value);
					}
				}
			}
		}

		private static Semaphore GetLocalSettingsSemaphore()
		{
			// A named semaphore with count 1 is shared by every process using the same name.
			// Without the Global\ prefix it is visible only within the current Windows session,
			// while the global one below spans sessions. Each call opens a new handle, which the
			// caller closes.
			Semaphore sem = new Semaphore(1, 1, "VALRARIXServerLocalSettingsSemaphore", out bool createdNew, Shared.DesiredSemaphoreSecurity);
			if (!createdNew)
			{
				Shared.LoggingNote(LoggingLevel.Noteworthy, "Local settings semaphore already existed");
			}
			return sem;
		}

		private static Semaphore GetGlobalSettingsSemaphore()
		{
			Semaphore sem = new Semaphore(1, 1, @"Global\VALRARIXServerGlobalSettingsSemaphore", out bool createdNew, Shared.DesiredSemaphoreSecurity);
			if (!createdNew)
			{
				Shared.LoggingNote(LoggingLevel.Noteworthy, "Global settings semaphore already existed");
			}
			return sem;
		}

#pragma warning disable CA1502
		/// <summary>
		/// Merges one XML file into addToDictionary and returns true on a full read. It returns
		/// false when the file is missing or the semaphore times out. Schema errors are logged and
		/// reported through the handler instead of stopping the read.
		/// </summary>
		private static bool ReadXml(bool localSettings, ref Dictionary<SettingsEnum, Setting> addToDictionary)
		{
			Shared.LoggingNote(LoggingLevel.Noteworthy, "ReadXml starts");
			string filePath = localSettings ? USER_SETTINGS_FILE : DEVICE_SETTINGS_FILE;
			Semaphore sem = null;
			bool gotLock = false;
			try
			{
				if (!File.Exists(filePath))
				{
					Shared.LoggingNote(LoggingLevel.Noteworthy, "ReadXml ends (file didn't exist)");
					return false;
				}
				if (localSettings)
				{
					sem = GetLocalSettingsSemaphore();
				}
				else
				{
					sem = GetGlobalSettingsSemaphore();
				}
				// Release in finally only runs when the wait succeeded; the handle is closed
				// either way.
				gotLock = sem.WaitOne(SERVER_GLOBAL_SETTINGS_SEMAPHORE_TIMEOUT);
				if (!gotLock)
				{
					Shared.LoggingNote(LoggingLevel.Serious, "ReadXml ends (semaphore timed out)");
					return false;
				}
				// The schema comes from an embedded resource; with ValidationType.Schema and a
				// handler attached, validation problems arrive as events instead of exceptions.
				XmlSchemaSet xsd = new XmlSchemaSet();
				using (StringReader schemaReader = new StringReader(Properties.Resources.SettingsXsd))
				using (XmlReader reader = XmlReader.Create(schemaReader))
				{
					xsd.Add(SETTINGS_XSD_NAMESPACE, reader);
					XmlReaderSettings readerSettings = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = xsd };

					readerSettings.ValidationEventHandler += (s, e) =>
					{
						Shared.LoggingNote(LoggingLevel.Serious, e.Message);
						Shared.ReportError(e.Exception, false, "", true);
					};
					try
					{
						using (XmlReader settingsReader = XmlReader.Create(filePath, readerSettings))
						{
							// advance means the reader already sits on an unprocessed node, so the
							// next loop pass must not call Read again.
							bool advance = false;
							while (advance || settingsReader.Read())
							{
								bool newAdvance = false;
								if (settingsReader.NodeType == XmlNodeType.Element && settingsReader.LocalName.Equals("Setting"))
								{
									//parse that setting!
									Setting newSetting = new Setting();
									bool unknownName = false;
									// All attributes are read before the element text, so Name is
									// set before StringValue converts the text by type. A name
									// that does not parse stops the attribute scan at once.
									while (settingsReader.MoveToNextAttribute())
									{
										if (settingsReader.LocalName.Equals("name"))
										{
											if (Enum.TryParse(settingsReader.Value, out SettingsEnum parsedName))
											{
												newSetting.Name = parsedName;
											}
											else
											{
												unknownName = true;
												break;
											}
										}
										else if (settingsReader.LocalName.Equals("locked"))
										{
											if (bool.Parse(settingsReader.Value))
											{
												newSetting.IsLocked = true;
											}
										}
									}
									settingsReader.MoveToElement();
									// Moves into the element's content; for an element with no
									// text this lands on the next node, which is why the empty
									// case sets newAdvance so that node is not skipped.
									settingsReader.Read();
									if (unknownName)
									{
										// An unknown setting name is skipped, and parsing carries
										// on with the node after it.
										advance = settingsReader.NodeType != XmlNodeType.Text;
										continue;
									}
									// An empty element gives an empty string, which StringValue's
									// setter must be able to parse for the setting's type.
									if (settingsReader.NodeType == XmlNodeType.Text)
									{
										newSetting.StringValue = Misc.UnescapeXML(settingsReader.Value);
									}
									else
									{
										newSetting.StringValue = "";
										newAdvance = true;
									}
									if (addToDictionary.ContainsKey(newSetting.Name))
									{
										// An existing entry is replaced unless the name is
										// environmental, or the existing entry is locked and the
										// new one is not. So a locked machine value survives an
										// unlocked user value, but a locked user value still
										// overrides it.
										if (Array.IndexOf(EnvironmentalSettings, newSetting.Name) == -1 && (!addToDictionary[newSetting.Name].IsLocked || newSetting.IsLocked))
										{
											addToDictionary[newSetting.Name] = newSetting;
										}
									}
									else
									{
										addToDictionary.Add(newSetting.Name, newSetting);
									}
								}
								advance = newAdvance;
							}
						}
						Shared.LoggingNote(LoggingLevel.Noteworthy, "ReadXml ends");
						return true;
					}
					catch (FileNotFoundException)
					{
						Shared.LoggingNote(LoggingLevel.Noteworthy, "ReadXml ends (file didn't exist exception)");
						return false;
					}
				}
			}
			finally
			{
				if (gotLock)
				{
					sem?.Release();
				}
				sem?.Close();
			}
		}
#pragma warning restore CA1502

		/// <summary>
		/// Overwrites the whole file with the entries that pass the filters below, under the same
		/// semaphore as ReadXml. A timeout returns without writing anything.
		/// </summary>
		private static void WriteXml(bool localSettings, Dictionary<SettingsEnum, Setting> writeUs)
		{
			Shared.LoggingNote(LoggingLevel.Noteworthy, "WriteXml starts");
			string filePath = localSettings ? USER_SETTINGS_FILE : DEVICE_SETTINGS_FILE;
			Semaphore sem = null;
			bool gotLock = false;
			try
			{
				if (localSettings)
				{
					sem = GetLocalSettingsSemaphore();
				}
				else
				{
					sem = GetGlobalSettingsSemaphore();
				}
				gotLock = sem.WaitOne(SERVER_GLOBAL_SETTINGS_SEMAPHORE_TIMEOUT);
				if (!gotLock)
				{
					Shared.LoggingNote(LoggingLevel.Serious, "WriteXml ends (semaphore timed out)");
					return;
				}
				using (XmlWriter writer = XmlWriter.Create(filePath))
				{
					writer.WriteStartDocument();

					writer.WriteStartElement("VALRARIXServerSettings", SETTINGS_XSD_NAMESPACE);
					Dictionary<SettingsEnum, Setting> lookupdictionary = null;
					if (localSettings)
					{
						// Loaded before the loop so user-file entries can be compared with the
						// machine-level value. It takes the global semaphore while the local one
						// is held.
						lookupdictionary = GetApplicationSettings();
					}
					foreach (Setting set in writeUs.Values)
					{
						// Null values are never written, so after a reload such a setting falls
						// back to its default or machine value.
						if (set.Value == null)
						{
							continue;
						}
						if (!localSettings && !set.Name.In(ApplicationSettings))
						{
							continue;
						}
						if (localSettings && !set.Name.In(UserSettings))
						{
							continue;
						}
						// A name kept at both levels goes into the user file only if it is locked
						// or differs from the machine value. For example, a user
						// DefaultOutputDirectory equal to the machine one is left out, so later
						// machine changes reach that user.
						if (localSettings && set.Name.In(UserSettings) && set.Name.In(ApplicationSettings))
						{
							if (lookupdictionary.ContainsKey(set.Name))
							{
								if (lookupdictionary[set.Name] != null && lookupdictionary[set.Name].Value != null && lookupdictionary[set.Name].Value.Equals(set.Value))
								{
									//only save if the setting is locked or (ie NOT && ) unlocked but different
									if (!set.IsLocked)
									{
										continue;
									}
								}
							}
						}
						writer.WriteStartElement("Setting");
						writer.WriteAttributeString("name", set.Name.ToString());
						if (set.IsLocked)
						{
							writer.WriteAttributeString("locked", "true");
						}
						writer.WriteString(Misc.EscapeXML(set.StringValue));
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.WriteEndDocument();
				}
				Shared.LoggingNote(LoggingLevel.Noteworthy, "WriteXml ends");
			}
			finally
			{
				if (gotLock)
				{
					sem?.Release();
				}
				sem?.Close();
			}
		}

		/// <summary>
		/// Refreshes Version to the running version (locked) before writing, then writes the
		/// machine file, and the user file unless running as the system user. A sharing violation
		/// on either file, detected by message text, returns false; other IO errors are reported
		/// and rethrown.
		/// </summary>
		public static bool SaveSettings()
		{
			try
			{
				CurrentSettings[SettingsEnum.Version] = new Setting(SettingsEnum.Version, Shared.GetVersion(), true);
				WriteXml(false, CurrentSettings);
				if (!Shared.IsSystemUser)
				{
					WriteXml(true, CurrentSettings);
				}
				return true;
			}
			catch (IOException ex)
			{
				if (ex.Message.Contains(string.Format("The process cannot access the file '{0}' because it is being used by another process", DEVICE_SETTINGS_FILE)))
				{
					Shared.LoggingNote(LoggingLevel.Serious, "Settings.xml (for all users) is being used by another process");
					return false;
				}
				else if (ex.Message.Contains(string.Format("The process cannot access the file '{0}' because it is being used by another process", USER_SETTINGS_FILE)))
				{
					Shared.LoggingNote(LoggingLevel.Serious, "Settings.xml (for this users) is being used by another process");
					return false;
				}
				else
				{
					Shared.ReportError(ex, false, "", false);
					throw;
				}
			}
		}
		/// <summary>
		/// defaults true writes saveUs to the machine file and false to the user file; the system
		/// user may not write a user file. Any sharing violation returns false without logging.
		/// </summary>
		public static bool SaveSettings(bool defaults, Dictionary<SettingsEnum, Setting> saveUs)
		{
			if (Shared.IsSystemUser && !defaults)
			{
				throw new InvalidOperationException("The Service cannot save local settings");
			}
			try
			{
				WriteXml(!defaults, saveUs);
				return true;
			}
			catch (IOException ex)
			{
				if (ex.Message.Contains("The process cannot access the file '") && ex.Message.Contains("' because it is being used by another process"))
				{
					return false;
				}
				else
				{
					Shared.ReportError(ex, false, "", false);
					throw;
				}
			}
		}

		/// <summary>
		/// Converts a cloud column value to the in-memory type by the name's list. For example, for
		/// an Int32 setting the bytes 80 07 00 00 read little-endian give 1920. Null passes
		/// through, and a name in no list throws.
		/// </summary>
		public static object GetFromDatabase(SettingsEnum setting, object value)
		{
			if (value == null)
			{
				return null;
			}
			if (ZippedStringSettings.Contains(setting))
			{
				return Misc.UnzipString((byte[])value, Encoding.Unicode);
			}
			if (StringSettings.Contains(setting))
			{
				return Encoding.UTF8.GetString((byte[])value);
			}
			if (DateSettings.Contains(setting))
			{
				// Ticks are stored as a little-endian Int64 and come back marked as UTC.
				return new DateTime(LittleEndianBitConverter.ToInt64((byte[])value,
																	 0), DateTimeKind.Utc);
			}
			if (Int32Settings.Contains(setting))
			{
				return LittleEndianBitConverter.ToInt32((byte[])value, 0);
			}
			if (BinarySettings.Contains(setting) || ByteSettings.Contains(setting))
			{
				return value;
			}
			if (VersionSettings.Contains(setting))
			{
				return FourPartVersion.GetVersionString(LittleEndianBitConverter.ToUInt64((byte[])value, 0));
			}
			if (BooleanSettings.Contains(setting))
			{
				// The database value must be a boxed byte here; any value above 0 reads as true.
				return ((byte)value) > 0;
			}
			throw new InvalidOperationException(string.Format("Setting '{0}' cannot be used with type '{1}'", setting, value.GetType().Name));
		}

		/// <summary>
		/// Exact inverse of GetFromDatabase for each list. For example, 1920 becomes the bytes 80
		/// 07 00 00, and a version string becomes the little-endian bytes of its unsigned 64-bit
		/// form.
		/// </summary>
		public static object SetForDatabase(SettingsEnum setting, object value)
		{
			if (value == null)
			{
				return null;
			}
			if (ZippedStringSettings.Contains(setting))
			{
				return Misc.ZipString((string)value, Encoding.Unicode);
			}
			if (StringSettings.Contains(setting))
			{
				return Encoding.UTF8.GetBytes((string)value);
			}
			if (DateSettings.Contains(setting))
			{
				return LittleEndianBitConverter.GetBytes(((DateTime)value).Ticks);
			}
			if (Int32Settings.Contains(setting))
			{
				return LittleEndianBitConverter.GetBytes((int)value);
			}
			if (BinarySettings.Contains(setting) || ByteSettings.Contains(setting))
			{
				return value;
			}
			if (VersionSettings.Contains(setting))
			{
				return LittleEndianBitConverter.GetBytes(FourPartVersion.GetVersionUnsignedLong((string)value));
			}
			if (BooleanSettings.Contains(setting))
			{
				// Returns a boxed int of 1 or 0, which is assigned to the one-byte @ByteValue
				// parameter.
				return (((bool)value) ? 1 : 0);
			}
			throw new InvalidOperationException(string.Format("Setting '{0}' cannot be used with type '{1}'", setting, value.GetType().Name));
		}

		/// <summary>
		/// Sorts each row with a known name into one of six buckets. IsDefault above 0 marks a
		/// device row and otherwise a user row. State above 1 is locked, 1 is firm and 0 is weak. A
		/// name already in the chosen bucket makes Dictionary.Add throw.
		/// </summary>
		private static void AddCloudSettings(CloudSqlDataReader rstSettings, ref Dictionary<SettingsEnum, Setting> lockedDeviceSettings, ref Dictionary<SettingsEnum, Setting> firmDeviceSettings, ref Dictionary<SettingsEnum, Setting> weakDeviceSettings, ref Dictionary<SettingsEnum, Setting> lockedUserSettings, ref Dictionary<SettingsEnum, Setting> firmUserSettings, ref Dictionary<SettingsEnum, Setting> weakUserSettings)
		{
			while (rstSettings.Read())
			{
				if (Enum.TryParse((string)rstSettings["Setting"], out SettingsEnum settingEnum))
				{
					if ((sbyte)rstSettings["IsDefault"] > 0)
					{
						if ((byte)rstSettings["State"] > 1)
						{
							lockedDeviceSettings.Add(
								   settingEnum,
								   new Setting(
									   settingEnum,
									   GetFromDatabase(settingEnum, rstSettings["Value"]),
									   true));
						}
						else if ((byte)rstSettings["State"] > 0)
						{
							firmDeviceSettings.Add(
									settingEnum,
									new Setting(
										settingEnum,
										GetFromDatabase(settingEnum, rstSettings["Value"])));
						}
						else
						{
							weakDeviceSettings.Add(
									settingEnum,
									new Setting(
										settingEnum,
										GetFromDatabase(settingEnum, rstSettings["Value"])));
						}
					}
					else
					{
						if ((byte)rstSettings["State"] > 1)
						{
							lockedUserSettings.Add(
								   settingEnum,
								   new Setting(
									   settingEnum,
									   GetFromDatabase(settingEnum, rstSettings["Value"]),
									   true));
						}
						else if ((byte)rstSettings["State"] > 0)
						{
							firmUserSettings.Add(
									settingEnum,
									new Setting(
										settingEnum,
										GetFromDatabase(settingEnum, rstSettings["Value"])));
						}
						else
						{
							weakUserSettings.Add(
									settingEnum,
									new Setting(
										settingEnum,
										GetFromDatabase(settingEnum, rstSettings["Value"])));
						}
					}
				}
			}
		}

		/// <summary>
		/// Downloads device and user settings, merges them into both XML files, then uploads local
		/// values the cloud should learn. Returns false only when the connection cannot be created;
		/// the system user returns true without doing anything.
		/// </summary>
		public static bool SyncroniseSettings(CloudSqlCommand cmdCloud = null)
		{
			Shared.LoggingNote(LoggingLevel.Noteworthy, "SyncroniseSettings([CloudSqlCommand])");
			if (Shared.IsSystemUser)
			{
				return true;
			}
			CloudSqlConnection cnnCloud = null;
			CloudSqlParameter[] cmdCloudParameters = null;
			// With no command given, a private connection is created and closed in finally. A
			// caller's command keeps its connection, and its parameters are set aside and restored
			// in finally.
			if (cmdCloud == null)
			{
				cnnCloud = new CloudSqlConnection();
				cmdCloud = new CloudSqlCommand { Connection = cnnCloud };
			}
			else
			{
				cmdCloudParameters = cmdCloud.Parameters.ToArray();
				cmdCloud.Parameters.Clear();
			}
			cmdCloud.Parameters.Add(new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID });
			cmdCloud.Parameters.Add(new CloudSqlParameter("@UserSID", CloudSqlDbType.Binary, 64) { Value = Shared.CURRENT_SID });
			CloudSqlDataReader rstSettings = null;
			Dictionary<SettingsEnum, Setting> lockedDeviceSettings = new Dictionary<SettingsEnum, Setting>();
			Dictionary<SettingsEnum, Setting> firmDeviceSettings = new Dictionary<SettingsEnum, Setting>();
			Dictionary<SettingsEnum, Setting> weakDeviceSettings = new Dictionary<SettingsEnum, Setting>();
			Dictionary<SettingsEnum, Setting> lockedUserSettings = new Dictionary<SettingsEnum, Setting>();
			Dictionary<SettingsEnum, Setting> firmUserSettings = new Dictionary<SettingsEnum, Setting>();
			Dictionary<SettingsEnum, Setting> weakUserSettings = new Dictionary<SettingsEnum, Setting>();
			try
			{
				cnnCloud?.Open();
				cmdCloud.CommandText =
					string.Format("CALL `GetSmallSettings`(@DeviceID, @UserSID, '{0}');", PROGRAM_NAME);
				rstSettings = cmdCloud.ExecuteReader();
				AddCloudSettings(
								rstSettings,
								ref lockedDeviceSettings,
								ref firmDeviceSettings,
								ref weakDeviceSettings,
								ref lockedUserSettings,
								ref firmUserSettings,
								ref weakUserSettings);
				cmdCloud.CommandText =
					string.Format("CALL `GetBigSettings`(@DeviceID, @UserSID, '{0}');", PROGRAM_NAME);
				rstSettings = cmdCloud.ExecuteReader();
				AddCloudSettings(
							   rstSettings,
							   ref lockedDeviceSettings,
							   ref firmDeviceSettings,
							   ref weakDeviceSettings,
							   ref lockedUserSettings,
							   ref firmUserSettings,
							   ref weakUserSettings);
				// Add default setting from cloud and write to XML
				// Add current locked settings
				GetSettings();
				// Machine-level merge: locked and firm cloud values overwrite, while weak ones
				// only fill gaps or unlock a matching local entry. The result is written to the
				// machine file.
				Dictionary<SettingsEnum, Setting> setThese = GetApplicationSettings();
				IncludeSettings(ref setThese, lockedDeviceSettings, IgnoreEnum.IgnoreCurrentLocks);
				IncludeSettings(ref setThese, firmDeviceSettings, IgnoreEnum.IgnoreCurrentLocks);
				IncludeSettings(ref setThese, weakDeviceSettings, IgnoreEnum.WeakSettings);
				SaveSettings(true, setThese);
				// Add user settings and write to XML
				// Add current locked settings
				IncludeSettings(ref CurrentSettings, lockedUserSettings, IgnoreEnum.IgnoreCurrentLocks);
				// The same three-tier merge applied to the live dictionary; if the user file
				// cannot be written, the settings are reloaded from disk so memory matches the
				// files.
				IncludeSettings(ref CurrentSettings, firmUserSettings, IgnoreEnum.IgnoreCurrentLocks);
				IncludeSettings(ref CurrentSettings, weakUserSettings, IgnoreEnum.WeakSettings);

				if (!SaveSettings(false, CurrentSettings))
				{
					GetSettings();
				}

				// Upload settings back to DB
				// Because of the specs of the procedures for setsmall and setbig, different procedures for device than the user must be called
				List<SettingsEnum> userHaveSetting = new List<SettingsEnum>();
				userHaveSetting.AddRange(lockedUserSettings.Keys);
				userHaveSetting.AddRange(firmUserSettings.Keys);
				userHaveSetting.AddRange(weakUserSettings.Keys);
				List<SettingsEnum> deviceHasSetting = new List<SettingsEnum>();
				deviceHasSetting.AddRange(lockedDeviceSettings.Keys);
				deviceHasSetting.AddRange(firmDeviceSettings.Keys);
				deviceHasSetting.AddRange(weakDeviceSettings.Keys);

				CloudSqlParameter parSetting = new CloudSqlParameter("@Setting", CloudSqlDbType.VarChar, 25);
				cmdCloud.Parameters.Add(parSetting);
				CloudSqlParameter parByteValue = new CloudSqlParameter("@ByteValue", CloudSqlDbType.UByte, 1);
				cmdCloud.Parameters.Add(parByteValue);
				CloudSqlParameter parEncryptedValue = new CloudSqlParameter("@EncryptedValue", CloudSqlDbType.VarBinary, 352);
				cmdCloud.Parameters.Add(parEncryptedValue);

				// Each file is read on its own, so the comparisons below see what that level
				// stores, not the merged view.
				Dictionary<SettingsEnum, Setting> userOnlyThisXMLFile = GetSettingsOnly(false);
				Dictionary<SettingsEnum, Setting> valrarixOnlyThisXMLFile = GetSettingsOnly(true);

				foreach (SettingsEnum settingChecking in (SettingsEnum[])Enum.GetValues(typeof(SettingsEnum)))
				{
					if (HiddenSettings.Contains(settingChecking))
					{
						continue;
					}
					parSetting.Value = settingChecking.ToString();
					if (userOnlyThisXMLFile.ContainsKey(settingChecking))
					{
						// && binds before ^, and ^ before ||. Every entry read from the file is
						// non-null, so the XOR is true exactly when the cloud sent no row for the
						// name. The value is uploaded when the cloud has it as firm, lacks it, or
						// has a different weak value; a name the cloud sent only as locked is not
						// uploaded.
						if (firmUserSettings.ContainsKey(settingChecking) ||
							  userHaveSetting.Contains(settingChecking) ^
							  userOnlyThisXMLFile[settingChecking] != null ||
							  weakUserSettings.ContainsKey(settingChecking) &&
							  !weakUserSettings[settingChecking].Value.
							 Equals(userOnlyThisXMLFile[settingChecking].Value))
						{
							// Big settings go through VarBinary @EncryptedValue and small ones
							// through one-byte @ByteValue; the SetForDatabase encoding must match
							// the parameter.
							if (IsBigSetting(settingChecking))
							{
								parEncryptedValue.Value = SetForDatabase(settingChecking, userOnlyThisXMLFile[settingChecking].Value);
								cmdCloud.CommandText = "CALL `SetBigSetting`(@DeviceID, @UserSID, '" + PROGRAM_NAME + "', @Setting, @EncryptedValue);";
								cmdCloud.ExecuteNonQuery();
							}
							else
							{
								parByteValue.Value = SetForDatabase(settingChecking, userOnlyThisXMLFile[settingChecking].Value);
								cmdCloud.CommandText = "CALL `SetSmallSetting`(@DeviceID, @UserSID, '" + PROGRAM_NAME + "', @Setting, @ByteValue);";
								cmdCloud.ExecuteNonQuery();
							}
						}
					}
					if (valrarixOnlyThisXMLFile.ContainsKey(settingChecking))
					{
						// Same rule for the machine file. The device procedures take no @UserSID,
						// so these values are stored per device.
						if (firmDeviceSettings.ContainsKey(settingChecking) ||
							  deviceHasSetting.Contains(settingChecking) ^
							  valrarixOnlyThisXMLFile[settingChecking] != null ||
							  weakDeviceSettings.ContainsKey(settingChecking) &&
							  !weakDeviceSettings[settingChecking].Value.
							 Equals(valrarixOnlyThisXMLFile[settingChecking].Value))
						{
							if (IsBigSetting(settingChecking))
							{
								parEncryptedValue.Value = SetForDatabase(settingChecking, valrarixOnlyThisXMLFile[settingChecking].Value);
								cmdCloud.CommandText = "CALL `SetBigDeviceSetting`(@DeviceID, '" + PROGRAM_NAME + "', @Setting, @EncryptedValue);";
								cmdCloud.ExecuteNonQuery();
							}
							else
							{
								parByteValue.Value = SetForDatabase(settingChecking, valrarixOnlyThisXMLFile[settingChecking].Value);
								cmdCloud.CommandText = "CALL `SetSmallDeviceSetting`(@DeviceID, '" + PROGRAM_NAME + "', @Setting, @ByteValue);";
								cmdCloud.ExecuteNonQuery();
							}
						}
					}
				}
				return true;
			}
			catch (CloudSqlException exception)
			{
				// Errors mentioning the device foreign key are not reported but are still rethrown
				// below; only "Could not create connection" turns into a false result.
				if (!exception.Message.Contains("FK_EncryptedDeviceSettings_Device"))
				{
					Shared.ReportError(exception, false, "", true);
				}
				if (exception.Message.Contains("Could not create connection"))
				{
					return false;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (rstSettings != null)
				{
					rstSettings = null;
				}
				if (cnnCloud != null)
				{
					cnnCloud.Close();
				}
				// Removes the parameters added here before restoring the caller's, so a supplied
				// command leaves as it arrived.
				cmdCloud.Parameters.Clear();
				if (cmdCloudParameters != null)
				{
					cmdCloud.Parameters.AddRange(cmdCloudParameters);
				}
			}
		}
		#endregion

		/// <summary>
		/// One named value with a lock flag. A locked entry resists SetSetting and unlocked file
		/// values, and an unlocked cloud weak setting clears the lock.
		/// </summary>
		public class Setting
		{
			public SettingsEnum Name;
			public object Value;
			public bool IsLocked;

			public override string ToString()
			{
				return string.Format("Name: {0}\nStringValue: {1}\nIsLocked: {2}", Name, StringValue, IsLocked);
			}

			/// <summary>
			/// Text form used in the XML files, chosen by the name's type list. Binary values use
			/// bin2hex, and dates use a fixed seven-digit fraction format that the setter parses
			/// back exactly.
			/// </summary>
			public string StringValue
			{
				get
				{
					if (StringSettings.Contains(Name) || ZippedStringSettings.Contains(Name) || VersionSettings.Contains(Name))
					{
						return (string)Value;
					}
					if (BinarySettings.Contains(Name))
					{
						return Misc.bin2hex((byte[])Value);
					}
					if (DateSettings.Contains(Name))
					{
						return ((DateTime)Value).ToString("yyyy-MM-dd HH:mm:ss.fffffff");
					}
					if (ByteSettings.Contains(Name) || BooleanSettings.Contains(Name) || Int32Settings.Contains(Name))
					{
						return Value.ToString();
					}
					throw new NotImplementedException(string.Format("Setting '{0}' is not yet implemented", Name));
				}
				// Name must already be set, as the parse depends on it. Null clears the value, and
				// text that does not fit the type makes Parse throw.
				set
				{
					if (value == null)
					{
						Value = null;
						return;
					}
					if (StringSettings.Contains(Name) || ZippedStringSettings.Contains(Name) || VersionSettings.Contains(Name))
					{
						Value = value;
						return;
					}
					if (DateSettings.Contains(Name))
					{
						Value = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss.fffffff", null);
						return;
					}
					if (BinarySettings.Contains(Name))
					{
						Value = Misc.hex2bin(value);
						return;
					}
					if (ByteSettings.Contains(Name))
					{
						Value = byte.Parse(value);
						return;
					}
					if (Int32Settings.Contains(Name))
					{
						Value = int.Parse(value);
						return;
					}
					if (BooleanSettings.Contains(Name))
					{
						Value = bool.Parse(value);
						return;
					}
					throw new NotImplementedException(string.Format("Setting '{0}' is not yet implemented", Name));
				}
			}

			internal Setting()
			{
				IsLocked = false;
			}

			/// <summary>
			/// An int given for a byte-typed setting is narrowed to byte, so later (byte) unboxing
			/// in GetFromDatabase and comparisons with byte values work.
			/// </summary>
			internal Setting(SettingsEnum setting, object value, bool isLocked = false)
			{
				if (value != null && value is int && ByteSettings.Contains(setting))
				{
					value = (byte)(int)value;
				}
				Name = setting;
				Value = value;
				IsLocked = isLocked;
			}
		}

		/// <summary>
		/// Merge mode for IncludeSettings: overwrite regardless of locks, or only fill gaps and
		/// unlock.
		/// </summary>
		private enum IgnoreEnum : byte
		{
			IgnoreCurrentLocks,
			WeakSettings
		}

		/// <summary>
		/// Member names are the keys in the XML files and cloud rows, via ToString and
		/// Enum.TryParse. Renaming one orphans stored values, and unknown names from either source
		/// are skipped.
		/// </summary>
		public enum SettingsEnum
		{
			DefaultInputDirectory,
			AccountExpiryDate,
			SupportExpiryDate,
			AccountExpiryReminderOn,
			SupportExpiryReminderOn,
			DefaultOutputDirectory,
			SCPOutputDirectory,
			PDFOutputDirectory,
			XMLOutputDirectory,
			ABIOutputDirectory,
			UseDetailedFilename,
			ECGImport,
			RefreshInterval,
			IsBPECGIntegrated,
			IsBPSpiroIntegrated,
			IsBPABPMIntegrated,
			IsRenmeraIntegrated,
			HL7OutputEnabled,
			HL7DirectoryPath,
			AutoDownloadFrequency,
			AutoDownloadInterval,
			AutoDownloadStartTime,
			AutoDownloadStopTime,
			AutoDownloadType,
			RenmeraIconTop,
			RenmeraIconLeft,
			ResolutionWidth,
			ResolutionHeight,
			VDIDeviceID,
			[Obsolete("Will be removed some time after version 2023.1.11.853 for all users")]
			LastTargetDevice,
			Version,
			DesiredVersion,
			OSVersion,
			DeviceIDVersion
		}
	}
}
