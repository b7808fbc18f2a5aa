/*
 * Holds the client's shared static state and the plumbing around its two SQLite files: a
 * machine-level VALRARIX database and a per-site database named from the site ID. User settings
 * are rows of LongSettings (byte arrays) and ShortSettings (single bytes), keyed by a user ID and
 * the setting name. LOCAL_SID rows act as defaults and CURRENT_SID rows as account values, and the
 * UserSettings lists decide each setting's table, type, owning database and layer. Most database
 * methods take an optional command and bracket their work with SetupCommand, SetupOpen and
 * UnsetupCommand, which either build and later close a fresh connection or stash and later restore
 * the caller's parameters, so calls can nest on one command. A pin becomes a pin key that decrypts
 * the stored local key, checked against a stored double SHA-512 hash, and the local key in turn
 * encrypts SiteName and the site details.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using BobsMethods;
using CloudSql;
using DeviceInterfaces;
using VALRARIX.Client.Properties;
using Microsoft.Win32;
using File = System.IO.File;

namespace VALRARIX.Client
{
	/// <summary>
	/// Settings for the program
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// The name of the program
		/// </summary>
		public const string PROGRAM_NAME = "valrarix-client",
			PROGRAM_EXE_NAME = "EvlaLor.exe";
		/// <summary>
		/// The path to the VALRARIX program
		/// </summary>
		public static readonly string PROGRAM_PATH = Path.Combine(Shared.PROGRAM_FOLDER, "EvlaLor.exe");

		#region Gartetro Colours for easier external referencing and assignment
		public static readonly Color GARTETRO_BLUE = Color.FromArgb(0x00a3dc), //00a3dc (from colour picker tool),
			GARTETRO_GRAY = Color.FromArgb(0x757575), //757575 (from colour picker tool)
			GARTETRO_RED = Color.FromArgb(0xd01e36), //d01e36
			BORDER_COLOUR = Color.FromArgb(245, 152, 41),
			DISABLED_BORDER_COLOUR = Color.LightGray,
			CHECKED_COLOUR = Color.FromArgb(170, 255, 137),
			UNCHECKED_COLOUR = Color.White;

		public const int BORDER_WIDTH = 5,
			BORDER_RADIUS = 10;
		#endregion

		/// <summary>
		/// Font caches behind FONT_CLEAR and FONT_PROMINENT. Each is null until its first read,
		/// then built once and reused for the rest of the process, so a later DPI or screen change
		/// is not picked up.
		/// </summary>
		private static Font _FONT_CLEAR = null,
			_FONT_PROMINENT = null;

		public static Font FONT_CLEAR
		{
			get
			{
				if (_FONT_CLEAR == null)
				{
					// Point size grows with screen height relative to 1080 and shrinks with the
					// value from WinMisc.GetDPI(). On a 1080-high screen where GetDPI() returns
					// 1.5, 20 / 1.5 * 1080 / 1080 ≈ 13.3; on a 2160-high screen where it returns
					// 1.0, the size is 40.
					float size = 20f / WinMisc.GetDPI() * ScreenHeight / 1080f;
					_FONT_CLEAR = new Font("Segoe UI Light", size);
				}
				return _FONT_CLEAR;
			}
		}
		public static Font FONT_PROMINENT
		{
			get
			{
				if (_FONT_PROMINENT == null)
				{
					// Same scaling as FONT_CLEAR from a 42-point base, so a 1080-high screen where
					// GetDPI() returns 1.0 gets 42.
					float size = 42f / WinMisc.GetDPI() * ScreenHeight / 1080f;
					_FONT_PROMINENT = new Font("Segoe UI Light", size);
				}
				return _FONT_PROMINENT;
			}
		}

		/// <summary>
		/// The maximum length for a pin
		/// </summary>
		public const int MAX_PIN_LENGTH = 20;
		/// <summary>
		/// The minimum length for a pin
		/// </summary>
		public const int MIN_PIN_LENGTH = 4;

		/// <summary>
		/// The folder for data storage
		/// </summary>
		public static readonly string DATA_FOLDER = Path.Combine(Shared.BASE_DATA_FOLDER, FOLDER_NAME),
			LOGGING_DATA_FOLDER = Path.Combine(DATA_FOLDER, "Logging"),
			/// <summary>
			/// The name of the folder for cached files
			/// </summary>
			CACHE_FOLDER = Path.Combine(DATA_FOLDER, "Cache"),
			USER_DATA_FOLDER = Path.Combine(Shared.USER_DATA_FOLDER, FOLDER_NAME);
		/// <summary>
		/// The name of the backup folder
		/// </summary>
		public static readonly string BACKUP_FOLDER = Path.Combine(DATA_FOLDER, "Backup");
		/// <summary>
		/// The name of the folder
		/// </summary>
		public const string FOLDER_NAME = "Client";
		/// <summary>
		/// Second place GetPinKeyFromFile looks, under the per-user data folder, when
		/// PIN_KEY_FILE_PATH yields nothing. A key found here is copied to PIN_KEY_FILE_PATH, and
		/// SetPinKeyToFile deletes this file whenever it exists.
		/// </summary>
		[Obsolete("This is obsolete, and will be removed after all versions > 2022.3.31.918")]
		private static readonly string OLD_PIN_KEY_FILE_PATH = Path.Combine(USER_DATA_FOLDER, "Convenience.txt");
		/// <summary>
		/// Built from DATA_FOLDER, which must stay declared above this field because static
		/// readonly fields initialize in textual order. FOLDER_NAME, by contrast, is a const and
		/// can be used before its declaration.
		/// </summary>
		private static readonly string PIN_KEY_FILE_PATH = Path.Combine(DATA_FOLDER, "Convenience.txt");
		/// <summary>
		/// The path of the database
		/// </summary>
		public static readonly string DATABASE_LOCATION = Path.Combine(DATA_FOLDER, "VALRARIX.db");

		/// <summary>
		/// A dictionary containing possible active integrations for this program
		/// </summary>
		public static Dictionary<string, DeviceSoftware> DeviceIntegrations = new Dictionary<string, DeviceSoftware>();
		/// <summary>
		/// A dictionary containing all the local settings
		/// </summary>
		public static Dictionary<UserSettings, object> CurrentSettings = null;
		/// <summary>
		/// Regex used to validate a datum name
		/// </summary>
		public static readonly Regex rgxDatumName = new Regex("^[a-zA-Z0-9_]+$");
		/// <summary>
		/// A collection of settings with a boolean value
		/// </summary>
		internal static readonly UserSettings[] BooleanSettings = new UserSettings[]
		{
			UserSettings.OM_ECG_MuscleFilterOn,
			UserSettings.OM_ECG_PowerFilterSet,
			UserSettings.COVIU_ClientAllow,
			UserSettings.COVIU_ServerAllow,
			UserSettings.OM_ECG_BeepOnLeadsOffOn,
			UserSettings.IncludeSpirometry,
			UserSettings.IncludeECG,
			UserSettings.IncludeABPM,
			UserSettings.OM_IncludeECG_PDF,
			UserSettings.OM_ECG_AverageComplexesOn,
			UserSettings.IncludeScheduled,
			UserSettings.OM_ECG_MeasurementsOn,
			UserSettings.OM_ECG_AudibleIndicateOn,
			UserSettings.HidePDFMessage,
			UserSettings.CloudAccessEnabled,
			UserSettings.HideHelpMessage,
			UserSettings.UploadLocalDatabases,
			UserSettings.OM_Spiro_InColour,
			UserSettings.OM_Spiro_OptionFVC,
			UserSettings.OM_Spiro_OptionFEV1,
			UserSettings.OM_Spiro_OptionFEV1_FVC,
			UserSettings.OM_Spiro_OptionFEV6,
			UserSettings.OM_Spiro_OptionFEV1_FEV6,
			UserSettings.OM_Spiro_OptionFEV05,
			UserSettings.OM_Spiro_OptionFEV3,
			UserSettings.OM_Spiro_OptionFEV3_FVC,
			UserSettings.OM_Spiro_OptionPEFR,
			UserSettings.OM_Spiro_OptionPEFT,
			UserSettings.OM_Spiro_OptionFEF25,
			UserSettings.OM_Spiro_OptionFEF50,
			UserSettings.OM_Spiro_OptionFEF75,
			UserSettings.OM_Spiro_OptionFEF25_75,
			UserSettings.OM_Spiro_OptionFIVC,
			UserSettings.OM_Spiro_OptionFIV05,
			UserSettings.OM_Spiro_OptionFIV1,
			UserSettings.OM_Spiro_OptionFIV3,
			UserSettings.OM_Spiro_OptionFIV1_FIVC,
			UserSettings.OM_Spiro_OptionFIV3_FIVC,
			UserSettings.OM_Spiro_OptionPIFR,
			UserSettings.OM_Spiro_OptionFIF50,
			UserSettings.OM_Spiro_OptionFIF25_75,
			UserSettings.OM_Spiro_OptionFIF2_1_2,
			UserSettings.OM_Spiro_OptionFVC_FIVC,
			UserSettings.OM_Spiro_OptionEXTVOL,
			UserSettings.OM_Spiro_OptionFET,
			UserSettings.OM_Spiro_OptionEOTV,
			UserSettings.OM_Spiro_OptionSVC,
			UserSettings.OM_Spiro_OptionMVV,
			UserSettings.OM_Spiro_OptionMTV,
			UserSettings.OM_Spiro_OptionRR,
			UserSettings.HasBaseLicence,
			UserSettings.IncludeArchived,
			UserSettings.Do_Login_Timeout,
			UserSettings.OM_ECG_3PagePDF,
			UserSettings.OM_ECG_AutoInterpretOn,
			UserSettings.DoNotShowEULA,
			UserSettings.AutoStartTests,
			UserSettings.SetRprtHeadingsToSiteName,
			UserSettings.MinimiseAfterReport,
			UserSettings.HideArchiveWarning,
			UserSettings.HideUploadWarning
		};
		/// <summary>
		/// The type lists drive conversion in GetFromDatabase, SetForDatabase, SettingToJSON and
		/// JavascriptObjectToSetting. Membership in this list or the long, int, date and binary
		/// lists makes IsBigSetting true, placing the setting in LongSettings as bytes;
		/// StringSettings are stored as UTF-8. A setting in none of these lists, such as UnitType
		/// or AutoStartSoftware, is a single byte in ShortSettings.
		/// </summary>
		internal static readonly UserSettings[] StringSettings = new UserSettings[]
		{
			UserSettings.Username,
			UserSettings.OSVersion,
			UserSettings.DeviceDescription,
			UserSettings.SiteName
		};
		/// <summary>
		/// Stored as 8 little-endian bytes and read back as ulong.
		/// </summary>
		internal static readonly UserSettings[] UnsignedLongSettings = new UserSettings[]
		{
			UserSettings.Version,
			UserSettings.DesiredVersion,
			UserSettings.OMVersion
		};
		/// <summary>
		/// Stored as 8 little-endian bytes and read back as long.
		/// </summary>
		internal static readonly UserSettings[] LongSettings = new UserSettings[]
		{
			UserSettings.LastTestSyncTicks,
			UserSettings.NextPatientID
		};
		/// <summary>
		/// Stored as little-endian bytes and read back with ToInt32; Login_Timeout_Duration gets 5
		/// from _FactoryDefaultSettings.
		/// </summary>
		internal static readonly UserSettings[] IntSettings = new UserSettings[]
		{
			UserSettings.Login_Timeout_Duration
		};
		internal static readonly UserSettings[] DateSettings = new UserSettings[0];
		/// <summary>
		/// Byte arrays kept exactly as given in LongSettings: GetFromDatabase returns them
		/// unchanged and SettingToJSON writes them through Misc.bin2hex.
		/// </summary>
		internal static readonly UserSettings[] BinaryStringSettings = new UserSettings[]
		{
			UserSettings.SerialNumber,
			UserSettings.SiteKeyHash,
			UserSettings.Key
		};
		/// <summary>
		/// Settings that SetForDatabase encrypts with the local key after turning them into bytes;
		/// they can be written or read only while pinned in. SiteName is also a string setting, so
		/// it goes to UTF-8 first and is then encrypted.
		/// </summary>
		internal static readonly UserSettings[] EncryptedSettings = new UserSettings[]
		{
			UserSettings.SiteName
		};
		/// <summary>
		/// Settings that belong to the machine rather than an account. SaveSettings and
		/// SaveDBSetting write them only under LOCAL_SID, reads of the CURRENT_SID layer skip them,
		/// and GetUserSettings takes them from the default layer alone.
		/// </summary>
		internal static readonly UserSettings[] MachineWideSettings = new UserSettings[]
		{
			UserSettings.Username,
			UserSettings.SerialNumber,
			UserSettings.Version,
			UserSettings.DesiredVersion,
			UserSettings.Key,
			UserSettings.SiteKeyHash,
			UserSettings.CloudAccessEnabled,
			UserSettings.UploadLocalDatabases,
			UserSettings.COVIU_ClientAllow,
			UserSettings.COVIU_ServerAllow,
			UserSettings.Do_Login_Timeout,
			UserSettings.Login_Timeout_Duration,
			UserSettings.OMVersion,
			UserSettings.OSVersion,
			UserSettings.IncludeECG,
			UserSettings.IncludeABPM,
			UserSettings.IncludeSpirometry,
			UserSettings.IncludeScheduled,
			UserSettings.IncludeArchived,
			UserSettings.DeviceDescription,
			UserSettings.DefaultGender,
			UserSettings.HasBaseLicence,
			UserSettings.DoNotShowEULA,
			UserSettings.SiteName,
			UserSettings.AutoStartTests,
			UserSettings.SetRprtHeadingsToSiteName,
			UserSettings.NextPatientID,
			UserSettings.AutoStartSoftware,
			UserSettings.DeviceIDVersion
		};
		/// <summary>
		/// Dropped by _GetOnlySettings when hideHidden is true, which GetUserSettings always
		/// passes, so the encrypted key and its hash never reach CurrentSettings.
		/// </summary>
		private static readonly UserSettings[] HiddenSettings = new UserSettings[]
		{
			UserSettings.Key,
			UserSettings.SiteKeyHash
		};
		/// <summary>
		/// Settings listed here live in the VALRARIX database, and all others live in the site
		/// database. Changing this list means CreateLocalDatabase will redistribute settings on the
		/// next start.
		/// </summary>
		private static readonly UserSettings[] VALRARIXDatabaseSettings = new UserSettings[]
		{
			UserSettings.Key,
			UserSettings.SiteKeyHash,
			UserSettings.Username,
			UserSettings.SerialNumber,
			UserSettings.CloudAccessEnabled,
			UserSettings.Version,
			UserSettings.OMVersion,
			UserSettings.OSVersion,
			UserSettings.HasBaseLicence,
			UserSettings.DoNotShowEULA,
			UserSettings.DeviceIDVersion
		};

		#region Automatic Tests
		/// <summary>
		/// Set by RefreshAutoStartTestInfo to the first scheduled test flagged for automatic start,
		/// or null when none is flagged or AutoStartTests is off.
		/// </summary>
		internal static AutoStartTestDetails AutoStartTestInfo { get; private set; } = null;
		#endregion

		#region Patients, Schedules Tests, and EMR stuff
		/// <summary>
		/// Patients with out any work done
		/// </summary>
		public static SortedSet<Patient> Patients = new SortedSet<Patient>(Patient.NameComparer.Instance);
		/// <summary>
		/// Patients with out any work done, indexed per their patient id
		/// </summary>
		public static ConcurrentDictionary<long, Patient> IndexedPatients = new ConcurrentDictionary<long, Patient>();
		/// <summary>
		/// Patients with out any work done, indexed per their scheduled test id
		/// </summary>
		public static Dictionary<string, ScheduledTest> IndexedScheduledTests = new Dictionary<string, ScheduledTest>();
		/// <summary>
		/// Indexed patients per their EMR id and software
		/// </summary>
		public static Dictionary<EMRIdentification, Patient> EMRIndexedPatients = new Dictionary<EMRIdentification, Patient>();
		/// <summary>
		/// Patients who have been archived
		/// </summary>
		public static SortedSet<Patient> ArchivedPatients = new SortedSet<Patient>(Patient.NameComparer.Instance);
		/// <summary>
		/// Patients who are currently active
		/// </summary>
		public static SortedSet<Patient> ActivePatients = new SortedSet<Patient>(Patient.NameComparer.Instance);
		/// <summary>
		/// Local tests that haven't been worked on, indexed by their VALRARIX_Name_Of_Item datum
		/// </summary>
		public static Dictionary<string, DeviceInterfaces.Test> LocalTests = new Dictionary<string, Test>();
		#endregion

		#region Parameter and Key handling
		/// <summary>
		/// Bookkeeping for SetupCommand. Each outstanding setup is keyed by a unique tick value and
		/// maps to null when SetupCommand built the command itself, or to the caller's stashed
		/// parameters otherwise. UnsetupCommand removes the entry, so the count drops back once
		/// every setup is undone; BackupDatabase and CreateLocalDatabase log this count.
		/// </summary>
		private static ConcurrentDictionary<long, SQLiteParameter[]> HandledParameters = new ConcurrentDictionary<long, SQLiteParameter[]>();
		/// <summary>
		/// A temporary archive key used for reading the previous key as part of recryption
		/// </summary>
		public static byte[] TemporaryKey = null;
		/// <summary>
		/// The key that will decrypt the archive if not the default key
		/// </summary>
		private static byte[] _PasswordKey = null;
		#endregion

		#region Non-const property storage
		/// <summary>
		/// Cache for GetSiteID. Logout clears it so the next lookup goes back to CurrentSettings or
		/// the database.
		/// </summary>
		private static string _SiteID = null;
		/// <summary>
		/// Cached by ScreenWidth and ScreenHeight; zero means not read yet.
		/// </summary>
		private static int _ScreenWidth = 0,
			_ScreenHeight = 0;
		/// <summary>
		/// Cached ratios; zero means not computed yet, so each is built on its first read.
		/// </summary>
		private static float _ResolutionDegree = 0,
			_ResolutionAndDPIDegree = 0;

		/// <summary>
		/// Cache for GetSiteDetails. SetSiteDetails and Logout reset it to null so the next read
		/// decrypts the stored details afresh.
		/// </summary>
		private static SiteDetails _SiteDetails = null;
		#endregion


		/// <summary>
		/// Fired when the application has successfully entered its pin
		/// </summary>
		public static Action PinEntered = null;
		/// <summary>
		/// Fired when the user is exiting their pin, which is NOT the same as logging out
		/// </summary>
		public static Action PinExited = null;
		/// <summary>
		/// Fired when the user logs out
		/// </summary>
		public static Action LoggedOut = null;

		/// <summary>
		/// Pending deactivation date for this patient, if there is one
		/// </summary>
		public static DateTime? PendingDeactivationDate { get; set; }
		/// <summary>
		/// Pending deactivation reason for this patient, if there is one
		/// </summary>
		public static string PendingDeactivationReason { get; set; }

		/// <summary>
		/// The path (including file name) of the temporary PDF Review
		/// </summary>
		public static string TEMPORARY_PDF_REVIEW_PATH
		{
			// Each read builds a new name from the current UTC ticks, so a caller must keep the
			// returned path rather than read the property a second time.
			get { return Path.Combine(Path.GetTempPath(), $"VALRARIXReview{DateTime.UtcNow.Ticks}.pdf"); }
		}

		/// <summary>
		/// This logs a message
		/// </summary>
		internal static Action<int, string> LogFunctionDelegate = (priority, message) =>
		{
			// Priority 2 is dropped unless diagnostics are on. Priorities 0 to 2 go to the log as
			// notes, and 3 or higher are reported as messages, so (4, text) reaches
			// Shared.ReportMessage.
			if (priority == 2 && !Shared.IsDiagnostic)	//diagnostic only messages
				return;
			if (priority < 3)
				Shared.LoggingNote((byte)priority, message);
			else
				Shared.ReportMessage(message, true);
		};
		/// <summary>
		/// This converts an non-medical id to a medical id
		/// </summary>
		internal static Func<string, string> IDToMedicalDelegate = nonMedicalID =>
		{
			// Maps a patient ID to a medical ID by appending a suffix chosen from the patient's
			// EMR data; IDFromMedicalDelegate reverses the mapping. The ID must parse as a long
			// and be present in IndexedPatients, otherwise long.Parse or the indexer throws.
			if (nonMedicalID == null)
				throw new ArgumentNullException(nameof(nonMedicalID));
			//will throw a KeyNotFoundException if it doesn't exist.
			Patient theBloke = IndexedPatients[long.Parse(nonMedicalID)];
			// Without an EMR ID the patient's own ID is used. More than 7 characters gets 'l' and
			// anything shorter gets 'lmr', so "12345" becomes "12345lmr" and "12345678" becomes
			// "12345678l".
			if (theBloke.EMRID == null)
			{
				if (nonMedicalID.Length > 7)
					return $"{nonMedicalID}l";
				return $"{nonMedicalID}lmr";
			}
			// For each recognised EMR software string the EMR ID is used instead: a short suffix
			// when it is longer than 5 characters, a long one otherwise, so a 4-character EMR ID
			// takes the long form. Any other software string throws NotImplementedException.
			if (object.Equals(theBloke.EMRSoftware, "Best Practice"))
			{
				if (theBloke.EMRID.Length > 5)
					return $"{theBloke.EMRID}lb";
				return $"{theBloke.EMRID}lmrbp";
			}
			if (object.Equals(theBloke.EMRSoftware, "Medical Director"))
			{
				if (theBloke.EMRID.Length > 5)
					return $"{theBloke.EMRID}lm";
				return $"{theBloke.EMRID}lmrmd";
			}
			if (object.Equals(theBloke.EMRSoftware, "Renmera"))
			{
				if (theBloke.EMRID.Length > 5)
					return $"{theBloke.EMRID}lz";
				return $"{theBloke.EMRID}lmrzm";
			}
			throw new NotImplementedException($"Not implemented for {theBloke.EMRSoftware} emr software");
		};
		/// <summary>
		/// The regex used to analyse medical ids
		/// </summary>
		private static readonly Regex MedicalPatientIDRegex = new Regex("^(\\w+)(l[a-km-zA-KM-Z0-9]*)$");
		/// <summary>
		/// This converts a medical id to a non-medical id
		/// </summary>
		internal static Func<string, string> IDFromMedicalDelegate = medicalID =>
		{
			if (medicalID == null)
				throw new ArgumentNullException(nameof(medicalID));
			// The pattern splits at the last lowercase 'l', because the suffix may contain no
			// further 'l' or 'L'. "12345lmr" gives base "12345" and suffix "lmr"; an ID with no
			// 'l' fails the match and throws.
			Match matches = MedicalPatientIDRegex.Match(medicalID);
			if (!matches.Success)
				throw new ArgumentException($"Argument is expected to be a valid medical ID", nameof(medicalID));
			string baseID = matches.Groups[1].Value,
				suffix = matches.Groups[2].Value;
			// Suffixes for a patient without EMR data return the base, which is the patient ID
			// itself; the 'e' variants are accepted here too.
			if (object.Equals(suffix, "lmr") || object.Equals(suffix, "lmre") || object.Equals(suffix, "l") || object.Equals(suffix, "le"))
				return baseID;
			// EMR suffixes look the base up in EMRIndexedPatients under the software string tied
			// to that suffix and return that patient's ID. A missing entry makes the indexer throw
			// KeyNotFoundException.
			if (object.Equals(suffix, "lmrbp") || object.Equals(suffix, "lb"))
				return Settings.EMRIndexedPatients[new Settings.EMRIdentification(baseID, "Best Practice")].ID;
			if (object.Equals(suffix, "lmrmd") || object.Equals(suffix, "lm"))
				return Settings.EMRIndexedPatients[new Settings.EMRIdentification(baseID, "Medical Director")].ID;
			if (object.Equals(suffix, "lmrzm") || object.Equals(suffix, "lz"))
				return Settings.EMRIndexedPatients[new Settings.EMRIdentification(baseID, "Renmera")].ID;
			throw new ArgumentException($"Slightly invalid medical ID", nameof(medicalID));
		};


		#region Database Functions
		/// <summary>
		/// Returns the path of the site database
		/// </summary>
		public static string GetSiteDatabasePath(string siteID = null)
		{
			// With no argument the path follows the current site from GetSiteID(); site ID "abc"
			// gives VALRARIX_abc.db inside DATA_FOLDER.
			if (siteID == null)
				siteID = GetSiteID();
			if (siteID == null)
				throw new InvalidOperationException($"Cannot get the site database path if we cannot access the site ID");
			return Path.Combine(DATA_FOLDER, $"VALRARIX_{siteID}.db");
		}
		/// <summary>
		/// DateTimeFormat=Ticks makes DateTime values travel as tick counts, which the tick
		/// arithmetic in GetWeeklyGraph and GetPercentageWeekChanged relies on. Foreign keys are
		/// enforced unless the caller passes false, as CreateLocalDatabase and BackupDatabase do.
		/// </summary>
		public static string GetConnectionString(bool enforceForeignKeys = true, string databaseLocation = null)
		{
			if (databaseLocation == null)
				databaseLocation = DATABASE_LOCATION;
			string result = $"Data Source={databaseLocation}; Version=3; DateTimeFormat=Ticks;";
			if (enforceForeignKeys)
				result += " foreign keys=true;";
			return result;
		}
		/// <summary>
		/// Same format as GetConnectionString, pointed at the site file; throws when no site ID can
		/// be found.
		/// </summary>
		public static string GetSiteConnectionString(bool enforceForeignKeys = true, string siteID = null)
		{
			if (siteID == null)
				siteID = GetSiteID();
			if (siteID == null)
				throw new InvalidOperationException($"Cannot get site connectionstring when no site is available");
			string result = $"Data Source={GetSiteDatabasePath(siteID)}; Version=3; DateTimeFormat=Ticks;";
			if (enforceForeignKeys)
				result += " foreign keys=true;";
			return result;
		}
		/// <summary>
		/// A key mapped to null counts as absent, so a setting cleared to null reads as not set.
		/// </summary>
		public static bool HasSetting(Dictionary<UserSettings, object> settings, UserSettings amIHere)
		{
			return settings.ContainsKey(amIHere) && settings[amIHere] != null;
		}
		/// <summary>
		/// Copies the VALRARIX database and, when present, the site database into BACKUP_FOLDER and
		/// returns the backup paths, VALRARIX first. A special backup gets a tick-stamped name, so
		/// every call makes new files. A normal backup is named by the day's date, so there is one
		/// per day: the earlier same-day copy is set aside as .old.db, put back if the new copy
		/// fails, and deleted once it succeeds.
		/// </summary>
		public static string[] BackupDatabase(bool specialBackup = false, string siteID = null)
		{
			#region Intial checks
			Shared.LoggingNote(2, $"BackupDatabase({specialBackup}, ?) starts");
			if (siteID == null)
				siteID = GetSiteID();
			// A site ID whose database file is missing is treated as no site, so only the VALRARIX
			// database is backed up.
			if (siteID != null && !File.Exists(GetSiteDatabasePath(siteID)))
				siteID = null;
			if (!File.Exists(DATABASE_LOCATION) && siteID == null)
			{
				Shared.LoggingNote(2, $"BackupDatabase ends (no database to backup)");
				return new string[0];
			}
			#endregion
			// One timestamp names both copies, so a VALRARIX backup and its site backup share the
			// same ticks or date.
			DateTime adjustDate = DateTime.Now;
			Directory.CreateDirectory(BACKUP_FOLDER);
			string dbBackupPath, dbSiteBackupPath = null, dbOldPath = null,
				dbSiteOldPath = null;
			if (specialBackup)	//move old backups to last until they expire
			{
				dbBackupPath = Path.Combine(BACKUP_FOLDER, $"{adjustDate.Ticks}.db");
				if (siteID != null)
					dbSiteBackupPath = Path.Combine(BACKUP_FOLDER, $"{siteID}{adjustDate.Ticks}.db");
			}
			else   //move old backups to .old, to be overwritten, or removed when saved properly
			{
				// Normal names are the date as yyyyMMdd, with the site ID prefixed for the site
				// copy. A second backup on the same day first moves the existing file to .old.db,
				// deleting any older .old.db in the way.
				dbBackupPath = Path.Combine(BACKUP_FOLDER, $"{adjustDate:yyyyMMdd}.db");
				if (File.Exists(dbBackupPath))
				{
					dbOldPath = Path.Combine(BACKUP_FOLDER, $"{adjustDate:yyyyMMdd}.old.db");
					if (File.Exists(dbOldPath))
						DeleteCommonFile(dbOldPath);
					MoveCommonFile(dbBackupPath, dbOldPath);
				}
				if (siteID != null)
				{
					dbSiteBackupPath = Path.Combine(BACKUP_FOLDER, $"{siteID}{adjustDate:yyyyMMdd}.db");
					if (File.Exists(dbSiteBackupPath))
					{
						dbSiteOldPath = Path.Combine(BACKUP_FOLDER, $"{siteID}{adjustDate:yyyyMMdd}.old.db");
						if (File.Exists(dbSiteOldPath))
							DeleteCommonFile(dbSiteOldPath);
						MoveCommonFile(dbSiteBackupPath, dbSiteOldPath);
					}
				}
			}
			Shared.LoggingNote(4, $"BackDatabase Handled count {HandledParameters.Count}");
			try
			{
				// A 10-second retry budget lets the copy wait out brief locks held by other
				// processes. On failure the set-aside .old.db is moved back so the day's earlier
				// backup survives, then the error is rethrown.
				CopyCommonFile(DATABASE_LOCATION, dbBackupPath, 10000);
			}
			catch
			{
				if (dbOldPath != null)
					MoveCommonFile(dbOldPath, dbBackupPath);
				Shared.LoggingNote(2, $"BackupDatabase ends (failed to copy VALRARIX database to the backup path)");
				throw;
			}
			// The set-aside copy is removed only after the new backup exists.
			if (dbOldPath != null && File.Exists(dbOldPath))
				DeleteCommonFile(dbOldPath);
			if (siteID != null)
			{
				// The site database is written ahead (WAL, see CreateLocalDatabase), and a command
				// left undisposed keeps its connection from folding the log back in on close: the
				// log is folded in first, so the copy holds the latest changes.
				using (SQLiteConnection conn = new SQLiteConnection(GetSiteConnectionString(false, siteID)))
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					conn.Open();
					cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
					cmd.ExecuteNonQuery();
				}
				try
				{
					CopyCommonFile(GetSiteDatabasePath(siteID), dbSiteBackupPath, 10000);
				}
				catch
				{
					if (dbSiteOldPath != null)
						MoveCommonFile(dbSiteOldPath, dbSiteBackupPath);
					Shared.LoggingNote(2, $"BackupDatabase ends (failed to copy VALRARIX site database to the backup path)");
					throw;
				}
				if (dbSiteOldPath != null && File.Exists(dbSiteOldPath))
					DeleteCommonFile(dbSiteOldPath);
			}
			// Retention sweep over every .db file in the folder, including .old.db files and
			// special backups. With the cutoff at now minus 7 days, a file last written 8 days ago
			// is deleted and one written 6 days ago is kept; the copies just made have a current
			// write time, so they stay.
			foreach (string backup in Directory.GetFiles(BACKUP_FOLDER, "*.db"))
			{
				if (File.GetLastWriteTime(backup) < DateTime.Now.AddDays(-7))
					File.Delete(backup);
			}
			Shared.LoggingNote(2, $"BackupDatabase ends successfully");
			// Two paths when a site copy was made, otherwise one; RedistributeDatabaseSettings
			// checks for the two-path form.
			if (dbSiteBackupPath != null)
				return new string[] { dbBackupPath, dbSiteBackupPath };
			return new string[] { dbBackupPath };
		}
		/// <summary>
		/// Dictionary key for one settings row: the user ID bytes plus the setting name. Equality
		/// compares the bytes by content, and the hash XORs each byte's hash with the name's hash,
		/// so equal keys always hash alike.
		/// </summary>
		private class SettingIdentification
		{
			public byte[] UserID;
			public string Name;
			public SettingIdentification(byte[] userID, string name)
			{
				UserID = userID ?? throw new ArgumentNullException(nameof(userID));
				Name = name ?? throw new ArgumentNullException(nameof(name));
			}

			public override bool Equals(object obj)
			{
				SettingIdentification identity = obj as SettingIdentification;
				if (identity == null)
					return false;
				if ((UserID == null ^ identity.UserID == null) || (UserID != null && !UserID.SequenceEqual(identity.UserID)))
					return false;
				return object.Equals(Name, identity.Name);
			}

			public override int GetHashCode()
			{
				int result = 0;
				if (UserID != null)
				{
					for (int i = 0; i < UserID.Length; i++)
						result ^= UserID[i].GetHashCode();
				}
				if (Name != null)
					result ^= Name.GetHashCode();
				return result;
			}
		}
		/// <summary>
		/// State and byte-array value of one LongSettings row, held in memory while
		/// RedistributeDatabaseSettings moves rows between databases.
		/// </summary>
		private class LongSettingDetails
		{
			public SettingState State;
			public byte[] Value;
			public LongSettingDetails(SettingState state, byte[] value)
			{
				State = state;
				Value = value ?? throw new ArgumentNullException(nameof(value));
			}
		}
		/// <summary>
		/// State and single-byte value of one ShortSettings row, used the same way.
		/// </summary>
		private class ShortSettingDetails
		{
			public SettingState State;
			public byte Value;
			public ShortSettingDetails(SettingState state, byte value)
			{
				State = state;
				Value = value;
			}
		}
		/// <summary>
		/// Key for EMRIndexedPatients: an EMR ID paired with an EMR software string. Two keys are
		/// equal when both strings match, null matching null, and the hash XORs the two string
		/// hashes.
		/// </summary>
		public class EMRIdentification
		{
			private readonly string ID;
			private readonly string Software;
			public EMRIdentification(string id, string software)
			{
				ID = id;
				Software = software;
			}

			public override bool Equals(object obj)
			{
				if (!(obj is EMRIdentification id))
					return false;
				return string.Equals(ID, id.ID) && string.Equals(Software, id.Software);
			}

			public override int GetHashCode()
			{
				int result = 0;
				if (ID != null)
					result ^= ID.GetHashCode();
				if (Software != null)
					result ^= Software.GetHashCode();
				return result;
			}
		}
		/// <summary>
		/// Site contact details decrypted from the blob stored in the SiteDetails table. Fields are
		/// read in a fixed order, with OrganisationName as the one nullable string, so whatever
		/// writes the blob must use the same order. GetSiteDetails treats a CryptographicException
		/// as unreadable details.
		/// </summary>
		public class SiteDetails
		{
			public string PracticeName;
			public string OrganisationName;
			public string ContactName;
			public string PhoneNumber;
			public string Email;
			public SiteDetails(byte[] encryptedBytes)
			{
				// Shared.GetKey is wired to Settings.GetKey by SetSharedProperties, so the local
				// key currently in use decrypts the details.
				using (RijndaelManaged aes = Misc.GetRijndael(Shared.GetKey()))
				using (MemoryStream stream = new MemoryStream(encryptedBytes))
				using (AESReader reader = AESReader.CreateAESReader(stream, aes, null))
				{
					PracticeName = reader.ReadString();
					OrganisationName = reader.ReadNullableString();
					ContactName = reader.ReadString();
					PhoneNumber = reader.ReadString();
					Email = reader.ReadString();
				}
			}
		}
		/// <summary>
		/// Retrieves the key that is currently being used to secure the database. Defaults to using the hard-code key when not logged in
		/// </summary>
		/// <returns></returns>
		public static byte[] GetKey()
		{
			// GetLocalKey returns TemporaryKey if set, the default key when not pinned in, and
			// null when the stored key is missing or fails its hash check. Only that null falls
			// back to the default key here, so GetKey returns null only if Shared.GetDefaultKey()
			// does.
			var result = GetLocalKey(null);
			return result ?? Shared.GetDefaultKey();
		}
		/// <summary>
		/// Installed as IOManager.SendQuery by SetSharedProperties. With no main form there is
		/// nothing to own the box, so Cancel is returned without showing anything.
		/// </summary>
		private static DialogResult ShowNote(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			if (Program.MainForm == null)
				return DialogResult.Cancel;
			return MessageBox.Show(Program.MainForm, text, caption, buttons, icon);
		}
		/// <summary>
		/// Connects the shared library to this program: key lookups, program name, data and logging
		/// folders, and the query dialog. It must run before anything uses Shared.GetKey or those
		/// folders; in diagnostic runs it also points CloudSql's diagnostic output at the logging
		/// folder.
		/// </summary>
		public static void SetSharedProperties()
		{
			Shared.GetKey = GetKey;
			Shared.ProgramName = PROGRAM_NAME;
			Shared.DataFolder = DATA_FOLDER;
			Shared.LoggingDataFolder = LOGGING_DATA_FOLDER;
			IOManager.SendQuery = ShowNote;
			if (Shared.IsDiagnostic)
				CloudSqlMisc.DiagnosticOutputDirectory = Shared.LoggingDataFolder;
		}
		/// <summary>
		/// Backslashes are doubled first so the backslashes added by the later replacements are not
		/// doubled again; a'b becomes a\'b and a newline becomes \n. Null becomes an empty string.
		/// </summary>
		public static string EscapeForJavascriptString(string escapeMe)
		{
			if (escapeMe == null)
				return string.Empty;
			return escapeMe.Replace("\\", "\\\\").Replace("`", "\\`").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\n", "\\n");
		}
		public static string EscapeForJsonString(string escapeMe)
		{
			if (escapeMe == null)
				return string.Empty;
			string escaped = escapeMe.Replace("\\", "\\\\").Replace("\"", "\\\"");
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < escaped.Length; i++)
			{
				if (escaped[i] < ' ')
					result.Append("\\u").Append(((int)escaped[i]).ToString("x4"));
				else
					result.Append(escaped[i]);
			}
			return result.ToString();
		}
		/// <summary>
		/// Flags naming which database a call targets. Both is VALRARIX | Site, and methods test
		/// single bits with &amp; rather than comparing whole values.
		/// </summary>
		[Flags]
		public enum DatabaseEnum
		{
			None = 0,
			VALRARIX = 1,
			Site = 2,
			Both = 3,
		}
		/// <summary>
		/// Each member is stored by its name (setting.ToString()) in the Setting column, not by
		/// number, so renaming a member orphans existing rows. _GetOnlySettings skips names that
		/// fail Enum.TryParse, while _GetLockedSettings uses Enum.Parse and throws on them.
		/// </summary>
		public enum UserSettings : byte
		{
			Key = 0,                        //byte[]    binary, either encrypted with a key that uses a password, or using a default key to convey a null password, 352 is length
			Username = 1,                   //string	length 30, text cannot be changed!
			SiteKeyHash = 2,				//byte[]	length 64
			SerialNumber = 3,                //byte[]	binary, null represents none assigned to this installation
			CloudAccessEnabled = 4,			//bool		null represents false
			[Obsolete("Will be phased out once everyone is passed version 2021.5.25.932.")]
			NextPatientID = 5,              //[DEPRECIATED] string or null
			Version = 6,					//unsigned long
			/// <summary>
			/// This is the OS caption at time of install
			/// </summary>
			OSVersion = 7,
			/// <summary>
			/// This is the version of Orthomedics supported at time of install (auto detected)
			/// </summary>
			OMVersion = 8,					// unsigned long		never changed with program updates
			DesiredVersion = 9,				//unsigned long
			HasBaseLicence = 10,
			COVIU_ServerAllow = 11,			//bool		null represents false
			LastTestSyncTicks = 12,			//long		0 represents never
			#region System configures this
			UploadLocalDatabases = 13,		//bool		null 
			#endregion
			#region Orthomedics stuff
			// from here the byte and then name matter. At least one of these has .Value.ToString() used... so the name matters.
			OM_ECG_MuscleFilterOn = 14,		//bool		
			OM_ECG_PowerFilterSet = 15,		//bool		off = false (0)
			OM_ECG_BeepOnLeadsOffOn = 16,	//bool		
			OM_ECG_AverageComplexesOn = 17,	//bool		
			OM_ECG_MeasurementsOn = 18,		//bool		
			OM_ECG_AudibleIndicateOn = 19,	//bool		
			OM_ECG_Hertz = 20,				//byte		50(0) and 60(1)
			OM_ECG_LeadGroup = 21,			//byte		
			OM_ECG_3PagePDF = 22,			//bool		
			OM_ECG_AutoInterpretOn = 23,	//bool		
			OM_IncludeECG_PDF = 24,			//bool		

			OM_Spiro_Adult1stChoice = 25,			//byte	max[74,75] 
			OM_Spiro_Adult2ndChoice = 26,			//byte	max[74,75] 
			OM_Spiro_Child1stChoice = 27,			//byte	max[74,75] 
			OM_Spiro_Child2ndChoice = 28,			//byte	max[74,75] 
			OM_Spiro_AdultMVVPrdictr = 29,			//byte 
			OM_Spiro_ChildMVVPrdictr = 30,			//byte 
			OM_Spiro_Incentive = 31,				//byte 
			OM_Spiro_InColour = 32,					//bool
			OM_Spiro_OptionFVC = 33,				//bool
			OM_Spiro_OptionFEV1 = 34,				//bool
			OM_Spiro_OptionFEV1_FVC = 35,			//bool
			OM_Spiro_OptionFEV6 = 36,				//bool
			OM_Spiro_OptionFEV1_FEV6 = 37,			//bool
			OM_Spiro_OptionFEV05 = 38,				//bool
			OM_Spiro_OptionFEV3 = 39,				//bool
			OM_Spiro_OptionFEV3_FVC = 40,			//bool
			OM_Spiro_OptionPEFR = 41,				//bool
			OM_Spiro_OptionPEFT = 42,				//bool
			OM_Spiro_OptionFEF25 = 43,				//bool
			OM_Spiro_OptionFEF50 = 44,				//bool
			OM_Spiro_OptionFEF75 = 45,				//bool
			OM_Spiro_OptionFEF25_75 = 46,			//bool
			OM_Spiro_OptionFIVC = 47,				//bool
			OM_Spiro_OptionFIV05 = 48,				//bool
			OM_Spiro_OptionFIV1 = 49,				//bool
			OM_Spiro_OptionFIV3 = 50,				//bool
			OM_Spiro_OptionFIV1_FIVC = 51,			//bool
			OM_Spiro_OptionFIV3_FIVC = 52,			//bool
			OM_Spiro_OptionPIFR = 53,				//bool
			OM_Spiro_OptionFIF50 = 54,				//bool
			OM_Spiro_OptionFIF25_75 = 55,			//bool
			OM_Spiro_OptionFIF2_1_2 = 56,			//bool
			OM_Spiro_OptionFVC_FIVC = 57,			//bool
			OM_Spiro_OptionEXTVOL = 58,				//bool
			OM_Spiro_OptionFET = 59,				//bool
			OM_Spiro_OptionEOTV = 60,				//bool
			OM_Spiro_OptionSVC = 61,				//bool
			OM_Spiro_OptionMVV = 62,				//bool
			OM_Spiro_OptionMTV = 63,				//bool
			OM_Spiro_OptionRR = 64,					//bool
			#endregion
			/// <summary>
			/// In no type list, so it is a ShortSettings byte. The factory default is
			/// UnitEnum.Metric, and IsMetric compares the stored byte against it.
			/// </summary>
			UnitType = 65,					//enum unitenum	imperial(0) or metric(1)
			IncludeSpirometry = 66,			//bool
			IncludeECG = 67,				//bool
			IncludeABPM = 68,				//bool	null represents false
			IncludeScheduled = 69,			//bool
			IncludeArchived = 70,           //bool
			COVIU_ClientAllow = 71,			//bool		null represents false
			AutoStartSoftware = 72,			//byte		0|1|2, no|with startup & hidden|with startup
			MinimiseAfterReport = 73,		//bool		default true
			Do_Login_Timeout = 74,			//bool      default false
			Login_Timeout_Duration = 75,	//int       default 5
			DeviceDescription = 76,			//string
			DefaultGender = 77,				//byte enum value	0, female|1, male.
			AutoStartTests = 78,			//bool		default true
			SetRprtHeadingsToSiteName = 79,	//bool		default true
			SiteName = 80,					//object encrypted || string	stores a string, encrypted
			HidePDFMessage = 81,			//bool		default false
			HideHelpMessage = 82,			//bool		default false
			DoNotShowEULA = 83,				//bool		default false
			DeviceIDVersion = 84,			//uint8		Default value should be 0 (the very first version)
			HideArchiveWarning = 85,		//bool		default false
			HideUploadWarning = 86,			//bool		default false
		}
		/// <summary>
		/// String used to reference strings
		/// </summary>
		private static readonly Regex WordRegex = new Regex(@"^\w{1,30}$");
		/// <summary>
		/// Private comment regex
		/// </summary>
		private static Regex CommentRegex = new Regex(@"/\*.*?\*/", RegexOptions.Singleline);
		/// <summary>
		/// Private space regex
		/// </summary>
		private static Regex SpaceRegex = new Regex(@"\s+");
		/// <summary>
		/// Regex used to read key value pairs from json
		/// </summary>
		private static readonly Regex rgxJSONKeyValue = new Regex(@"['""]?(\w+)['""]?\s*:\s*(['""]?[^,\}]+['""]?)");
		/// <summary>
		/// Reads every row of both settings tables through cmd into the two dictionaries, creating
		/// them when null. Dictionary.Add throws on a repeated user ID and name, so a row present
		/// in both databases ends the read with an ArgumentException.
		/// </summary>
		private static void AddDatabaseSettingsToDictionaries(SQLiteCommand cmd, ref Dictionary<SettingIdentification, LongSettingDetails> longSettings, ref Dictionary<SettingIdentification, ShortSettingDetails> shortSettings)
		{
			Shared.LoggingNote(3, $"AddDatabaseSettingsToDictionaries");
			if (longSettings == null)
				longSettings = new Dictionary<SettingIdentification, LongSettingDetails>();
			cmd.CommandText = $"SELECT * FROM [LongSettings];";
			using (SQLiteDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					longSettings.Add(new SettingIdentification((byte[])reader["UserID"], (string)reader["Setting"]), new LongSettingDetails((SettingState)(byte)reader["State"], (byte[])reader["Value"]));
			}
			if (shortSettings == null)
				shortSettings = new Dictionary<SettingIdentification, ShortSettingDetails>();
			cmd.CommandText = $"SELECT * FROM [ShortSettings];";
			using (SQLiteDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					shortSettings.Add(new SettingIdentification((byte[])reader["UserID"], (string)reader["Setting"]), new ShortSettingDetails((SettingState)(byte)reader["State"], (byte)reader["Value"]));
			}
		}
		/// <summary>
		/// Rewrites the settings of both databases so each row lands in the database that owns it:
		/// VALRARIXDatabaseSettings rows go to the VALRARIX database and all others go to the site
		/// database. The work is done on fresh special backup copies, and the live files are
		/// replaced only at the end.
		/// </summary>
		internal static void RedistributeDatabaseSettings(string siteID = null)
		{
			// The special backup names the VALRARIX copy "{ticks}.db" and the site copy
			// "{siteID}{ticks}.db". Anything other than exactly two paths means one of the
			// databases is missing.
			string[] backups = BackupDatabase(true, siteID);
			if (backups.Length != 2)
				throw new InvalidOperationException("Both site and valrarix databases must exist when this method is run");
			#region Prepare database parameters
			// Only the VALRARIX backup name is all digits before ".db", so this matches the VALRARIX copy
			// and not the site copy. The variables filled below are paired so that
			// siteBackup/valrarixConn hold the VALRARIX copy and valrarixBackup/siteConn hold the site copy.
			// The moves at the end of this method depend on that pairing.
			Regex rgxSpecial = new Regex(@"\\(\d+)\.db$");
			string siteBackup = null,
				valrarixBackup = null;
			SQLiteConnection valrarixConn = null,
				siteConn = null;
			for (int i = 0; i < backups.Length; i++)
			{
				if (rgxSpecial.IsMatch(backups[i]))
				{
					if (valrarixConn != null)
						throw new InvalidOperationException($"Regex didn't properly differentiate valrarix.db from site.db");
					siteBackup = backups[i];
					valrarixConn = new SQLiteConnection(GetConnectionString(true, siteBackup));
				}
				else
				{
					if (siteConn != null)
						throw new InvalidOperationException($"Regex didn't properly differentiate site.db from valrarix.db");
					valrarixBackup = backups[i];
					siteConn = new SQLiteConnection(GetConnectionString(true, valrarixBackup));
				}
			}
			if (valrarixConn == null || siteConn == null)
				throw new InvalidOperationException("Both site and valrarix databases must exist when this method is run");
			#endregion
			// Rows from both copies are gathered, keyed by user ID and name, before anything is
			// deleted.
			Dictionary<SettingIdentification, ShortSettingDetails> shortSettings = new Dictionary<SettingIdentification, ShortSettingDetails>();
			Dictionary<SettingIdentification, LongSettingDetails> longSettings = new Dictionary<SettingIdentification, LongSettingDetails>();
			try
			{
				#region Obtain the settings from both databases
				valrarixConn.Open();
				siteConn.Open();
				SQLiteCommand cmdVALRARIX = valrarixConn.CreateCommand(),
					cmdSite = siteConn.CreateCommand();
				AddDatabaseSettingsToDictionaries(cmdVALRARIX, ref longSettings, ref shortSettings);
				AddDatabaseSettingsToDictionaries(cmdSite, ref longSettings, ref shortSettings);
				#endregion
				#region Clear the settings from both databases

				// Both copies are emptied so every row can be written back into exactly one of
				// them.
				cmdVALRARIX.CommandText = $"DELETE FROM [LongSettings];";
				cmdVALRARIX.ExecuteNonQuery();
				cmdVALRARIX.CommandText = $"DELETE FROM [ShortSettings];";
				cmdVALRARIX.ExecuteNonQuery();
				cmdSite.CommandText = $"DELETE FROM [LongSettings];";
				cmdSite.ExecuteNonQuery();
				cmdSite.CommandText = $"DELETE FROM [ShortSettings];";
				cmdSite.ExecuteNonQuery();
				#endregion
				#region Redistribute the settings between each database properly
				// The same parameter objects go into both commands, so setting a Value once serves
				// whichever command then runs. The sizes match those SaveSettings and
				// SaveDBSetting use: 352 for long values, 64 for user IDs, 25 for names.
				SQLiteParameter shortValue = new SQLiteParameter("@ShortValue", DbType.Byte, 1, "Value"),
					longValue = new SQLiteParameter("@LongValue", DbType.Binary, 352, "Value"),
					setting = new SQLiteParameter("@Setting", DbType.String, 25, "Setting"),
					userID = new SQLiteParameter("@UserID", DbType.Binary, 64, "UserID"),
					state = new SQLiteParameter("@State", DbType.SByte, 1, "State");
				cmdVALRARIX.Parameters.AddRange(new SQLiteParameter[] { shortValue, longValue, setting, userID, state });
				cmdSite.Parameters.AddRange(new SQLiteParameter[] { shortValue, longValue, setting, userID, state });
				cmdVALRARIX.CommandText = $"INSERT INTO [LongSettings] ([UserID], [Setting], [State], [Value]) VALUES (@UserID, @Setting, @State, @LongValue);";
				cmdSite.CommandText = cmdVALRARIX.CommandText;
				foreach (KeyValuePair<SettingIdentification, LongSettingDetails> kvp in longSettings)
				{
					// Names that no longer parse as a UserSettings member are dropped from both
					// copies. Every other row goes to the VALRARIX copy if
					// VALRARIXDatabaseSettings lists it, otherwise to the site copy, keeping its
					// user ID, state and value.
					if (Enum.TryParse<UserSettings>(kvp.Key.Name, out UserSettings it))
					{
						userID.Value = kvp.Key.UserID;
						longValue.Value = kvp.Value.Value;
						setting.Value = kvp.Key.Name;
						state.Value = (byte)kvp.Value.State;
						if (VALRARIXDatabaseSettings.Contains(it))
							cmdVALRARIX.ExecuteNonQuery();
						else
							cmdSite.ExecuteNonQuery();
					}
				}
				cmdVALRARIX.CommandText = $"INSERT INTO [ShortSettings] ([UserID], [Setting], [State], [Value]) VALUES (@UserID, @Setting, @State, @ShortValue);";
				cmdSite.CommandText = cmdVALRARIX.CommandText;
				foreach (KeyValuePair<SettingIdentification, ShortSettingDetails> kvp in shortSettings)
				{
					if (Enum.TryParse<UserSettings>(kvp.Key.Name, out UserSettings it))
					{
						userID.Value = kvp.Key.UserID;
						shortValue.Value = kvp.Value.Value;
						setting.Value = kvp.Key.Name;
						state.Value = (byte)kvp.Value.State;
						if (VALRARIXDatabaseSettings.Contains(it))
							cmdVALRARIX.ExecuteNonQuery();
						else
							cmdSite.ExecuteNonQuery();
					}
				}
				#endregion
			}
			finally
			{
				// Both copies are closed here, before they are moved over the live files below.
				valrarixConn.Close();
				siteConn.Close();
			}
			#region ReBackup, delete original databases, move redistributed one into place
			// A second special backup keeps the untouched live files under new tick names before
			// they are deleted and replaced.
			BackupDatabase(true, siteID);
			DeleteCommonFile(DATABASE_LOCATION);
			DeleteCommonFile(GetSiteDatabasePath(siteID));
			// siteBackup holds the rewritten VALRARIX copy (see the regex above), so it becomes the
			// VALRARIX database. valrarixBackup holds the site copy and becomes the site database.
			MoveCommonFile(siteBackup, DATABASE_LOCATION);
			MoveCommonFile(valrarixBackup, GetSiteDatabasePath(siteID));
			#endregion
		}
		/// <summary>
		/// Deletes a file, retrying while the IOException message says the file is in use by
		/// another process, until timeout milliseconds have passed; any negative timeout retries
		/// forever. Retries follow at once with no pause. Any other IOException is reported and
		/// rethrown, and every call logs success or failure with its attempt count and elapsed
		/// time.
		/// </summary>
		private static void DeleteCommonFile(string path, int timeout = 5000)
		{
			long startedTicks = DateTime.UtcNow.Ticks,
				attempts = 0,
				failedOperations = -1;
			bool succeeded = false;
			try
			{
				while (true)
				{
					attempts++;
					try
					{
						File.Delete(path);
						succeeded = true;
						return;
					}
					catch (IOException errDelete)
					{
						// Ticks divide by 10,000 to give milliseconds, so 52,000,000 ticks is
						// 5,200 ms, past the default 5000 budget.
						failedOperations = (DateTime.UtcNow.Ticks - startedTicks) / 10000;
						// The in-use case is recognised by the ending of the exception message
						// text; any other wording takes the report-and-rethrow branch.
						if (errDelete.Message.EndsWith("because it is being used by another process."))
						{
							if (timeout > -1 && failedOperations >= timeout)
								throw;
							continue;
						}
						Shared.ReportError(errDelete, false, "DeleteCommonFile unexpected exception");   //this currently doesn't throw for unexpected exceptions...
						throw;
					}
				}
			}
			finally
			{
				// failedOperations is still -1 when the first attempt succeeds or a non-IO
				// exception escapes, so the elapsed time is worked out here instead.
				if (failedOperations == -1)
					failedOperations = (DateTime.UtcNow.Ticks - startedTicks) / 10000;
				Shared.LoggingNote((byte)(succeeded ? 3 : 1), $"DeleteCommonFile {(succeeded ? "succeeded" : "failed")} after {attempts} attempts, in {failedOperations} ms");
			}
		}
		/// <summary>
		/// Moves a file under the same retry rules as DeleteCommonFile, and also retries while the
		/// destination already exists, waiting for something else to clear it. failReason records
		/// why it gave up: 1 when the source stayed in use (logged as "pick up"), 2 when the
		/// destination stayed present ("put down"), and 3 for any other IOException, which is
		/// reported first.
		/// </summary>
		private static void MoveCommonFile(string source, string destination, int timeout = 5000)
		{
			long startedTicks = DateTime.UtcNow.Ticks,
				attempts = 0,
				failedOperations = -1;
			bool succeeded = false;
			byte failReason = 0;
			try
			{
				while (true)
				{
					attempts++;
					try
					{
						File.Move(source, destination);
						succeeded = true;
						return;
					}
					catch (IOException errMove)
					{
						failedOperations = (DateTime.UtcNow.Ticks - startedTicks) / 10000;
						if (errMove.Message.EndsWith("because it is being used by another process."))
						{
							if (timeout > -1 && failedOperations >= timeout)
							{
								failReason = 1;
								throw;
							}
							continue;
						}
						else if (errMove.Message.EndsWith("already exists."))
						{
							if (timeout > -1 && failedOperations >= timeout)
							{
								failReason = 2;
								throw;
							}
							continue;
						}
						else
						{
							failReason = 3;
							Shared.ReportError(errMove, false, "MoveCommonFile unexpected exception");   //this currently doesn't throw for unexpected exceptions...
							throw;
						}
					}
				}
			}
			finally
			{
				if (failedOperations == -1)
					failedOperations = (DateTime.UtcNow.Ticks - startedTicks) / 10000;
				// Reasons 0 and 3 use the plain succeeded or failed line. Reason 0 also covers
				// exceptions that are not IOExceptions, such as UnauthorizedAccessException, which
				// leave the loop without setting a reason.
				if (failReason == 0 || failReason == 3)
					Shared.LoggingNote((byte)(succeeded ? 3 : 1), $"MoveCommonFile({Path.GetFileName(source)}, {Path.GetFileName(destination)}) {(succeeded ? "succeeded" : "failed")} after {attempts} attempts, in {failedOperations} ms");
				else
					Shared.LoggingNote(1, $"MoveCommonFile({Path.GetFileName(source)}, {Path.GetFileName(destination)}) failed to {(failReason == 1 ? "pick up" : "put down")} after {attempts} attempts, in {failedOperations} ms");
			}
		}
		/// <summary>
		/// Copies in 8 KB blocks. The source is opened for exclusive read (FileShare.None) so no
		/// other handle can write to it during the copy, and the destination is created with
		/// CreateNew, so an existing destination raises the "already exists" IOException that is
		/// retried. Streams opened on an earlier attempt are reused on later ones and both are
		/// closed in finally; retry and logging rules match MoveCommonFile.
		/// </summary>
		private static void CopyCommonFile(string source, string destination, int timeout = 5000)
		{
			long startedTicks = DateTime.UtcNow.Ticks,
				attempts = 0,
				failedOperations = -1;
			bool succeeded = false;
			byte failReason = 0;
			FileStream src = null,
				dest = null;
			try
			{
				while (true)
				{
					attempts++;
					try
					{
						// Opening the source first means a busy source is waited on before any
						// destination file is created.
						if (src == null)
							src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None);
						if (dest == null)
							dest = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
						byte[] buffer = new byte[8192];
						int bytes = src.Read(buffer, 0, buffer.Length);
						while (bytes > 0)
						{
							dest.Write(buffer, 0, bytes);
							bytes = src.Read(buffer, 0, buffer.Length);
						}
						succeeded = true;
						return;
					}
					catch (IOException errCopy)
					{
						failedOperations = (DateTime.UtcNow.Ticks - startedTicks) / 10000;
						if (errCopy.Message.EndsWith("because it is being used by another process."))
						{
							if (timeout > -1 && failedOperations >= timeout)
							{
								failReason = 1;
								throw;
							}
							continue;
						}
						else if (errCopy.Message.EndsWith("already exists."))
						{
							if (timeout > -1 && failedOperations >= timeout)
							{
								failReason = 2;
								throw;
							}
							continue;
						}
						else
						{
							failReason = 3;
							Shared.ReportError(errCopy, false, "CopyCommonFile unexpected exception");   //this currently doesn't throw for unexpected exceptions...
							throw;
						}
					}
				}
			}
			finally
			{
				if (src != null)
					src.Close();
				if (dest != null)
					dest.Close();
				if (failedOperations == -1)
					failedOperations = (DateTime.UtcNow.Ticks - startedTicks) / 10000;
				if (failReason == 0 || failReason == 3)
					Shared.LoggingNote((byte)(succeeded ? 3 : 1), $"CopyCommonFile({Path.GetFileName(source)}, {Path.GetFileName(destination)}) {(succeeded ? "succeeded" : "failed")} after {attempts} attempts, in {failedOperations} ms");
				else
					Shared.LoggingNote(1, $"CopyCommonFile({Path.GetFileName(source)}, {Path.GetFileName(destination)}) failed to {(failReason == 1 ? "pick up" : "put down")} after {attempts} attempts, in {failedOperations} ms");
			}
		}

		/// <summary>
		/// Returns the byte[] representing the archive key
		/// </summary>
		/// <returns></returns>
		public static byte[] GetPasswordKey()
		{
			// Returns the live array, not a copy. SetPasswordKey zeroes that array in place, so a
			// caller that needs the bytes past the next key change must clone them, as SetPin
			// does.
			return _PasswordKey;
		}
		/// <summary>
		/// Passes null to the pin-file writer in place of a pin key.
		/// </summary>
		public static void ForgetPin()
		{
			SetPinKeyToFile(null);
		}
		/// <summary>
		/// Wipes the previous key's bytes before replacing it. Setting null also calls ForgetPin,
		/// so logging out or failing a pin check passes null to the pin file as well.
		/// </summary>
		public static void SetPasswordKey(byte[] value)
		{
			if (_PasswordKey != null)
				Array.Clear(_PasswordKey, 0, _PasswordKey.Length);
			if (value == null)
				ForgetPin();
			_PasswordKey = value;
		}
		/// <summary>
		/// The pinned state is read before the key is cleared, so PinExited fires only when a pin
		/// key was actually held.
		/// </summary>
		public static void ExitPin()
		{
			bool wasPinnedIn = IsPinnedIn();
			SetPasswordKey(null);
			if (wasPinnedIn)
				OnPinExited();
		}
		/// <summary>
		/// Pinned in only means a password key is held in memory; whether it is the right key is
		/// what GetLocalKey checks.
		/// </summary>
		public static bool IsPinnedIn()
		{
			return GetPasswordKey() != null;
		}
		/// <summary>
		/// Decrypts the local key with the pin key, and checks it against the site key hash
		/// </summary>
		public static byte[] GetLocalKey(SQLiteCommand cmdVALRARIX)
		{
			// TemporaryKey, when set, is returned as it is and skips the pin and hash checks.
			if (TemporaryKey != null)
				return TemporaryKey;
			// Not pinned in gives the default key, not null; the null returns below are the ones
			// that signal a missing key or a wrong pin.
			if (!IsPinnedIn())
				return Shared.GetDefaultKey();
			long key = SetupVALRARIXCommand(ref cmdVALRARIX);
			byte[] encryptedKey = null;
			try
			{
				SetupOpen(key, cmdVALRARIX);
				// Key is read from the default (LOCAL_SID) layer of the VALRARIX database; no row
				// returns null.
				encryptedKey = (byte[])GetDBSetting(UserSettings.Key, true, cmdVALRARIX);
				if (encryptedKey == null)
					return null;
				try
				{
					// The stored key is decrypted with the pin key, hashed twice with SHA-512 and
					// compared with the stored SiteKeyHash, the same double hash SaveSiteKeyHash
					// writes. A mismatch wipes the decrypted bytes and returns null, and a
					// decryption failure also returns null.
					byte[] localKey = AESReader.Decode(encryptedKey, typeof(byte[]), false, GetPasswordKey()) as byte[];
					using (SHA512Managed sha = new SHA512Managed())
					{
						if (!sha.ComputeHash(sha.ComputeHash(localKey)).SequenceEqual(GetSiteKeyHash(cmdVALRARIX)))
						{
							Array.Clear(localKey, 0, localKey.Length);
							return null;
						}
					}
					return localKey;
				}
				catch (CryptographicException)
				{
					return null;
				}
			}
			finally
			{
				// Runs on every path: it restores the caller's command and wipes the encrypted
				// copy.
				UnsetupCommand(key, cmdVALRARIX);
				if (encryptedKey != null)
					Array.Clear(encryptedKey, 0, encryptedKey.Length);
			}
		}
		/// <summary>
		/// Returns one SHA-512 of the current key, a single round unlike the stored double hash,
		/// while pinned in, or null otherwise; the key bytes it obtained are wiped afterwards.
		/// </summary>
		public static byte[] GetWeakHashKey()
		{
			if (!IsPinnedIn())
				return null;
			byte[] key = Shared.GetKey();
			if (key == null)
				return null;
			try
			{
				using (SHA512Managed sha = new SHA512Managed())
					return sha.ComputeHash(key);
			}
			finally
			{
				Array.Clear(key, 0, key.Length);
			}
		}

		/// <summary>
		/// Adds to adjustMe, without repeats, every setting whose row has State 1 in the chosen
		/// layer: LOCAL_SID for defaults, CURRENT_SID for the account. The connection must already
		/// be open, because SetupCommand here only stashes parameters and SetupOpen is never
		/// called. A name that no longer parses makes Enum.Parse throw.
		/// </summary>
		private static void _GetLockedSettings(bool isDefault, SQLiteCommand cmd, List<UserSettings> adjustMe)
		{
			#region Setup
			if (cmd == null)
				throw new ArgumentNullException(nameof(cmd));
			long key = SetupCommand(cmd.Connection.ConnectionString, ref cmd);
			SQLiteParameter userID = new SQLiteParameter("@SID", DbType.Binary, 64, "UserID");
			if (isDefault)
				userID.Value = Shared.LOCAL_SID;
			else
				userID.Value = Shared.CURRENT_SID;
			cmd.Parameters.Add(userID);
			#endregion
			UserSettings parsedSetting;
			void addToAdjusteMe(string sql)
			{
				cmd.CommandText = sql;
				using (SQLiteDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						parsedSetting = (UserSettings)Enum.Parse(typeof(UserSettings), (string)reader["Setting"]);
						if (!adjustMe.Contains(parsedSetting))
							adjustMe.Add(parsedSetting);
					}
				}
			}
			#region Reading
			try
			{
				addToAdjusteMe("SELECT [Setting] FROM [ShortSettings] WHERE [State] = 1 AND [UserID] = @SID;");
				addToAdjusteMe("SELECT [Setting] FROM [LongSettings] WHERE [State] = 1 AND [UserID] = @SID;");
			}
			finally
			{
				UnsetupCommand(key, cmd);
			}
			#endregion
		}
		/// <summary>
		/// Clears the pin key, the cached site ID and details, and the identity settings, then
		/// reloads CurrentSettings. The identity settings are saved as defaults, where the
		/// locked-setting skip does not apply, so they are written whatever their lock state.
		/// </summary>
		public static void Logout()
		{
			Shared.LoggingNote(3, $"Logout");
			IsPinnedIn();
			SetPasswordKey(null);
			_SiteID = null;
			_SiteDetails = null;
			//clears away all information, effectively logging them out
			SaveSettings(
				new Dictionary<UserSettings, object>
				{
					{UserSettings.Username, null},
					{UserSettings.HasBaseLicence, false},
					{UserSettings.SiteKeyHash, null},
					{UserSettings.Key, null},
					{UserSettings.DoNotShowEULA, false}
				}, null, null, null, true, false);
			// Settings are reloaded after the site ID was cleared, so only VALRARIX-database settings
			// and factory defaults are read. SaveSettings read the site ID back from the old settings,
			// so it is cleared again, there too.
			CurrentSettings?.Remove(UserSettings.Username);
			_SiteID = null;
			CurrentSettings = GetUserSettings(null, false);
			// Listeners run after CurrentSettings is reloaded, so they see the logged-out values.
			LoggedOut?.Invoke();
		}
		/// <summary>
		/// Turns a raw column value into its typed form. Null or DBNull gives null. Long values are
		/// decrypted if encrypted and then decoded by type list, with binary settings returned as
		/// raw bytes; short values become bool, where any non-zero byte is true, or stay a byte. 8
		/// bytes for Version decode as a little-endian ulong.
		/// </summary>
		internal static object GetFromDatabase(UserSettings setting, object value)
		{
			if (value == null || value == DBNull.Value)
				return null;
			if (IsBigSetting(setting))
			{
				if (EncryptedSettings.Contains(setting))
				{
					// Reading an encrypted setting needs the local key, so this throws instead of
					// returning ciphertext while not pinned in.
					if (!IsPinnedIn())
						throw new InvalidOperationException($"GetFromDatabase can only retrieve encrypted settings like \"{setting}\" when the user is pinned in");
					byte[] localKey = Shared.GetKey();
					if (localKey == null)
						throw new InvalidOperationException($"Couldn't get the local key to unlock \"{setting}\"");
					try
					{
						value = AESReader.Decode((byte[])value, typeof(byte[]), false, localKey);
					}
					catch (CryptographicException)
					{
						// A value that fails to decrypt is kept as it is and decoded as plain
						// text, so a SiteName stored unencrypted still reads.
						Shared.LoggingNote(2, $"Reading \"{{0}}\" as plain text", setting);
					}
					finally
					{
						Array.Clear(localKey, 0, localKey.Length); //purge key after use
					}
				}
				if (StringSettings.Contains(setting))
					return Encoding.UTF8.GetString((byte[])value);
				if (IntSettings.Contains(setting))
					return LittleEndianBitConverter.ToInt32((byte[])value, 0);
				if (LongSettings.Contains(setting))
					return LittleEndianBitConverter.ToInt64((byte[])value, 0);
				if (UnsignedLongSettings.Contains(setting))
					return LittleEndianBitConverter.ToUInt64((byte[])value, 0);
				if (DateSettings.Contains(setting))
					return new DateTime(LittleEndianBitConverter.ToInt64((byte[])value, 0), DateTimeKind.Utc);
			}
			else
			{
				if (BooleanSettings.Contains(setting))
					return ((byte)value) > 0;
				return (byte)value;
			}
			return value;
		}
		/// <summary>
		/// Converts a value from script into the type SetForDatabase expects. Strings and booleans
		/// pass through, numbers are parsed from their text, and any other short setting is parsed
		/// as a byte, so "1" for UnitType becomes (byte)1. The string "null" is refused, while a
		/// real null returns null.
		/// </summary>
		internal static object JavascriptObjectToSetting(UserSettings setting, object value)
		{
			if (object.Equals(value, "null"))
				throw new NotImplementedException($"This value should not be being used for null values");
			if (value == null)
				return null;
			if (IsBigSetting(setting))
			{
				if (StringSettings.Contains(setting))
					return value;
				if (IntSettings.Contains(setting))
					return int.Parse(value.ToString());
				if (LongSettings.Contains(setting))
					return long.Parse(value.ToString());
				if (UnsignedLongSettings.Contains(setting))
					return ulong.Parse(value.ToString());
				if (DateSettings.Contains(setting))
				{
					if (!DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime provided))
						throw new ArgumentException("Invalid json date provided by argument", "json");
					return provided;
				}
			}
			else
			{
				if (BooleanSettings.Contains(setting))
					return value;
				return byte.Parse(value.ToString());
			}
			throw new NotImplementedException($"Haven't implemented SettingToJSON for setting \"{setting}\"");
		}
		/// <summary>
		/// Writes a setting as a JSON literal: strings escaped and quoted, binary settings as
		/// quoted Misc.bin2hex text, numbers as plain digits, booleans as true or false, and enums
		/// as their byte value. A null value gives null; a type outside these cases throws.
		/// </summary>
		internal static string SettingToJSON(UserSettings setting, object value)
		{
			if (value == null)
				return "null";
			if (IsBigSetting(setting))
			{
				if (StringSettings.Contains(setting))
					return "\"" + EscapeForJsonString((string)value) + "\"";
				if (BinaryStringSettings.Contains(setting))
					return "\"" + Misc.bin2hex((byte[])value) + "\"";
				if (IntSettings.Contains(setting) || LongSettings.Contains(setting) || UnsignedLongSettings.Contains(setting))
					return value.ToString();
				if (DateSettings.Contains(setting))
					return $"\"{((DateTime)value).ToUniversalTime():yyyy-MM-dd HH:mm:ss.fffffff}\"";
			}
			else
			{
				if (BooleanSettings.Contains(setting))
					return value.ToString().ToLower();
				// Enums are unboxed as byte, which needs an enum whose underlying type is byte,
				// such as UnitEnum.
				if (value is Enum)
					return ((byte)value).ToString();
				if (value is byte || value is int || value is short)
					return value.ToString();
			}
			throw new NotImplementedException($"Haven't implemented SettingToJSON for setting \"{setting}\"");
		}
		/// <summary>
		/// Parses only a flat object. The braces are stripped and rgxJSONKeyValue picks key:value
		/// pairs, where a value ends at the first comma or closing brace. Quoted values become a
		/// DateTime when they match one of three formats (taken as UTC), or a string otherwise;
		/// bare values become int, then long, then bool, and anything else throws.
		/// {"a":5,"b":'x',"c":true} gives a=5 as int, b="x" and c=true.
		/// </summary>
		public static Dictionary<string, object> JSONToDictionary(string json)
		{
			if (json == null)
				throw new ArgumentNullException(nameof(json));
			Dictionary<string, object> result = new Dictionary<string, object>();
			if (!json.StartsWith("{") || !json.EndsWith("}"))
				throw new ArgumentException($"Passed json is invalid", nameof(json));
			json = json.Substring(1, json.Length - 2);
			MatchCollection matches = rgxJSONKeyValue.Matches(json);
			foreach (Match m in matches)
			{
				string key, jsonValue;
				key = m.Groups[1].Value;
				jsonValue = m.Groups[2].Value;
				if (jsonValue.StartsWith("\"") || jsonValue.StartsWith("'"))
				{
					// One leading and one trailing character are removed as the quotes. The date
					// formats are tried from most to least precise.
					jsonValue = jsonValue.Substring(1, jsonValue.Length - 2);
					DateTime provided = DateTime.MinValue;
					IFormatProvider fp = CultureInfo.InvariantCulture;
					DateTimeStyles dts = DateTimeStyles.AssumeUniversal;
					bool gotTime = false;
					if (!gotTime && DateTime.TryParseExact(jsonValue, "yyyy-MM-dd HH:mm:ss.fffffff", fp, dts, out provided))
						gotTime = true;
					if (!gotTime && DateTime.TryParseExact(jsonValue, "yyyy-MM-dd HH:mm:ss", fp, dts, out provided))
						gotTime = true;
					if (!gotTime && DateTime.TryParseExact(jsonValue, "yyyy-MM-dd", fp, dts, out provided))
						gotTime = true;
					if (gotTime)
						result.Add(key, provided);
					else
						result.Add(key, jsonValue);
				}
				else if (int.TryParse(jsonValue, out int numericKey))
					result.Add(key, numericKey);
				else if (long.TryParse(jsonValue, out long longKey))
					result.Add(key, longKey);
				else if (bool.TryParse(jsonValue, out bool boolKey))
					result.Add(key, boolKey);
				else
					throw new ArgumentException($"Passed json is invalid", nameof(json));
			}
			return result;
		}
		/// <summary>
		/// Inverse of GetFromDatabase. Null becomes DBNull. Long settings become bytes (UTF-8 for
		/// strings, LittleEndianBitConverter for numbers, UTC ticks for dates) and are then
		/// encrypted with the current key when listed in EncryptedSettings. Short settings become 1
		/// or 0 for booleans or a byte for enums; any other value passes through unchanged.
		/// </summary>
		internal static object SetForDatabase(UserSettings setting, object value)
		{
			if (value == null || value == DBNull.Value)
				return DBNull.Value;
			if (IsBigSetting(setting))
			{
				if (StringSettings.Contains(setting))
					value = Encoding.UTF8.GetBytes((string)value);
				else if (IntSettings.Contains(setting) || LongSettings.Contains(setting) || UnsignedLongSettings.Contains(setting))
					value = LittleEndianBitConverter.GetBytes(value);
				else if (DateSettings.Contains(setting))
				{
					DateTime adjust = (DateTime)value;
					adjust = adjust.ToUniversalTime();
					value = LittleEndianBitConverter.GetBytes(adjust.Ticks);
				}
				if (EncryptedSettings.Contains(setting))
				{
					// Encryption needs the local key, so an encrypted setting cannot be written
					// while not pinned in; SaveSettings skips such settings before calling here.
					if (!IsPinnedIn())
						throw new InvalidOperationException($"SetForDatabase can't encrypt \"{setting}\"");
					using (RijndaelManaged aes = Misc.GetRijndael(Shared.GetKey()))
						value = AESWriter.Encode((byte[])value, false, aes);
				}
			}
			else
			{
				if (BooleanSettings.Contains(setting))
					return (byte)((bool)value == true ? 1 : 0);
				// Byte-based enums unbox directly; for others the cast is retried through uint and
				// the result narrowed to a byte.
				if (value is Enum e)
				{
					try
					{
						return (byte)value;
					}
					catch (InvalidCastException)
					{
						return (byte)(uint)value;
					}
				}
			}
			return value;
		}
		/// <summary>
		/// Compares an incoming value with a stored one. Null equals only null, enums compare by
		/// byte value so UnitEnum.Metric matches a stored (byte)1, byte arrays compare by content,
		/// and anything else uses Equals, under which an int 5 does not equal a byte 5.
		/// </summary>
		internal static bool AreSettingsEqual(object lhs, object rhs)
		{
			if (lhs == null || rhs == null)
				return lhs == rhs;
			if (lhs is Enum || rhs is Enum)
				return ((byte)lhs).Equals((byte)rhs);
			if (lhs is byte[] alhs && rhs is byte[] arhs)
				return alhs.SequenceEqual(arhs);
			return lhs.Equals(rhs);
		}
		/// <summary>
		/// Saves the settings provided
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="lockedSettings">if null, leaves currentLockedSettings as is</param>
		public static void SaveSettings(Dictionary<UserSettings, object> settings, SQLiteCommand cmdSite, SQLiteCommand cmdVALRARIX,
			List<UserSettings> lockedSettings = null, bool saveAsDefault = false, bool enforceLocking = true)
		{
			#region Checks
			// Writes each given setting into the layer being saved, account values or defaults
			// when saveAsDefault, in the database that owns it. The values visible from the other
			// layer are loaded first: for an account save that is factory defaults plus stored
			// defaults, for a default save it is the account's own values. A value equal to that
			// other layer is not stored; the account row is deleted instead so the other layer
			// shows through. Locked rows get State 1, and the lock list is rewritten only when
			// lockedSettings was passed in.
			Shared.LoggingNote(3, "SaveSettings Start");
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));
			// Without a site only the VALRARIX database is touched: cmdSite becomes null and
			// keySite stays 0, and SetupOpen and UnsetupCommand return at once for key 0.
			string siteID = GetSiteID();
			long keySite = 0;
			if (siteID != null)
				keySite = SetupSiteCommand(ref cmdSite);
			else
				cmdSite = null;
			long keyVALRARIX = SetupVALRARIXCommand(ref cmdVALRARIX);
			#endregion
			#region SQLParameter setup
			// These parameter objects are shared by both commands, so each Value set in the loop
			// applies to whichever command runs next. @OnlyUserID is fixed to CURRENT_SID, so the
			// delete statements remove account rows only, never defaults.
			SQLiteParameter userID = new SQLiteParameter("@UserID", DbType.Binary, 64, "UserID"),
				state = new SQLiteParameter("@State", DbType.Byte, 1, "State")
				{
					Value = (byte)SettingState.Normal
				};
			SQLiteParameter
				settingName = new SQLiteParameter("@Setting", DbType.String, 25, "Setting") { Value = DBNull.Value },
				shortParam = new SQLiteParameter("@ShortValue", DbType.Byte, 1, "Value") { Value = DBNull.Value },
				longParam = new SQLiteParameter("@LongValue", DbType.Binary, 352, "Value") { Value = DBNull.Value },
				sameSameParam = new SQLiteParameter("@OnlyUserID", DbType.Binary, 64, "UserID");
			#endregion
			string sqlShort = $"DELETE FROM [ShortSettings] WHERE [UserID] = @OnlyUserID AND [Setting] = @Setting;",
				sqlLong = $"DELETE FROM [LongSettings] WHERE [UserID] = @OnlyUserID AND [Setting] = @Setting;",
				sqlClean,
				sqlInsert;
			SQLiteParameter currentParam;
			try
			{
				SetupOpen(keySite, cmdSite);
				SetupOpen(keyVALRARIX, cmdVALRARIX);
				#region Determine settings state
				List<UserSettings> currentExistingDefaults = null,
					currentLockedSettings = null;
				bool saveLockedSettings = lockedSettings != null;
				Dictionary<UserSettings, object> currentGlobalSettings = new Dictionary<UserSettings, object>();
				//requires currentGlobalSettings be empty to wipe everything but what we need to find all existing settings.
				if (!saveAsDefault)
					GetFactoryDefaultSettings(currentGlobalSettings, DatabaseEnum.Both);
				// getDefaults is !saveAsDefault, so this reads the layer opposite to the one being
				// written; reading the account layer skips machine-wide settings.
				if (cmdSite != null)
					_GetOnlySettings(!saveAsDefault, false, cmdSite, currentGlobalSettings);
				_GetOnlySettings(!saveAsDefault, false, cmdVALRARIX, currentGlobalSettings);
				sameSameParam.Value = Shared.CURRENT_SID;
				// Account save: currentExistingDefaults holds the defaults whose rows are locked,
				// currentLockedSettings holds the account's own locks or the list passed in, and
				// lockedSettings becomes their union. Defaults locking {UnitType} and the account
				// locking {IncludeECG} give {UnitType, IncludeECG}.
				if (!saveAsDefault)
				{
					currentExistingDefaults = new List<UserSettings>();
					if (cmdSite != null)
						_GetLockedSettings(true, cmdSite, currentExistingDefaults);
					_GetLockedSettings(true, cmdVALRARIX, currentExistingDefaults);
					currentLockedSettings = lockedSettings;
					if (currentLockedSettings == null)
					{
						currentLockedSettings = new List<UserSettings>();
						if (cmdSite != null)
							_GetLockedSettings(false, cmdSite, currentLockedSettings);
						_GetLockedSettings(false, cmdVALRARIX, currentLockedSettings);
					}
					lockedSettings = new List<UserSettings>(new List<UserSettings>(currentExistingDefaults).Union(currentLockedSettings));    //locks are subtractive, so combining the two lists into defaults and non-defaults will result in a proper state this instance of the program has run code
				}
				else
				{
					// Default save: the passed list, or else the defaults' current locks, names
					// the default locks, while the account's locks are always read from the
					// database.
					currentExistingDefaults = lockedSettings;
					if (currentExistingDefaults == null)
					{
						currentExistingDefaults = new List<UserSettings>();
						if (cmdSite != null)
							_GetLockedSettings(true, cmdSite, currentExistingDefaults);
						_GetLockedSettings(true, cmdVALRARIX, currentExistingDefaults);
						lockedSettings = currentExistingDefaults;       //by setting this var to the defaults, it saves the locked settings response, as well as save the account settings
					}
					//else the provided lockedSettings means nothing, as all we want to see is the non-defaults
					currentLockedSettings = new List<UserSettings>();       //always fetched since we just want to check what exists when saving account settings, and not require the caller to also pass a list of locked non-defaults
					if (cmdSite != null)
						_GetLockedSettings(false, cmdSite, currentLockedSettings);
					_GetLockedSettings(false, cmdVALRARIX, currentLockedSettings);
				}
				#endregion

				#region Query setup
				var queryParameters = new SQLiteParameter[] { userID, state, settingName, shortParam, longParam, sameSameParam };
				if (cmdSite != null)
					cmdSite.Parameters.AddRange(queryParameters);
				cmdVALRARIX.Parameters.AddRange(queryParameters);
				#endregion
				#region Write settings
				KeyValuePair<UserSettings, object>? currentSetting = null;
				try
				{
					foreach (var kvp in settings)
					{
						currentSetting = kvp;
						// With locking enforced, an account save leaves any locked setting alone,
						// whether the lock comes from the defaults or from the account.
						if (!saveAsDefault && enforceLocking && lockedSettings.Contains(kvp.Key))
							continue;
						if (IsBigSetting(kvp.Key))
						{
							sqlClean = sqlLong;
							sqlInsert = LONG_SETTING_INSERT_SQL;
							currentParam = longParam;
						}
						else
						{
							sqlClean = sqlShort;
							sqlInsert = SHORT_SETTING_INSERT_SQL;
							currentParam = shortParam;
						}
						// Machine-wide settings always go to LOCAL_SID, even in an account save;
						// any other setting goes to CURRENT_SID unless defaults are being saved.
						if (!saveAsDefault && !MachineWideSettings.Contains(kvp.Key))
							userID.Value = Shared.CURRENT_SID; //doesn't need changed each time, but it's irrelevant otherwise
						else
							userID.Value = Shared.LOCAL_SID;

						bool settingIsSame;
						if (currentGlobalSettings.ContainsKey(kvp.Key)) //settingIsSame doesn't need to be false if the global setting doesn't exist (already false)
							settingIsSame = AreSettingsEqual(kvp.Value, currentGlobalSettings[kvp.Key]);
						else
							settingIsSame = false;

						settingName.Value = kvp.Key.ToString();
						// Default save. Because && binds more loosely than |, this reads: the
						// account holds the setting and (its default is locked or the account
						// value equals the new default), and the account has not locked it. When
						// that holds, the account row is deleted from both databases and the loop
						// moves on without writing the default.
						if (saveAsDefault && (currentGlobalSettings.ContainsKey(kvp.Key) && currentExistingDefaults.Contains(kvp.Key) | settingIsSame) && !currentLockedSettings.Contains(kvp.Key))
						{
							if (cmdSite != null)
							{
								cmdSite.CommandText = sqlClean;
								cmdSite.ExecuteNonQuery();
							}
							cmdVALRARIX.CommandText = sqlClean;
							cmdVALRARIX.ExecuteNonQuery();
							continue;
						}
						else if (!saveAsDefault && !currentLockedSettings.Contains(kvp.Key) && (currentExistingDefaults.Contains(kvp.Key) | settingIsSame)) //inherit default (avoids duplication or unnecessary locking which leads to sync errors, and its unnecessary to store the value as well as the lock)
						{
							// Account save with no lock of the account's own, where the default is
							// locked or equal to the new value. Such a setting must have a value
							// in the other layer or this check throws. Saving UnitType = Metric
							// over a Metric default deletes the account row so the default
							// applies.
							if (!currentGlobalSettings.ContainsKey(kvp.Key))
								throw new NotImplementedException($"Default setting existance assertion failed");
							if (!settingIsSame) //a locked default that differs is left as it is
								continue;
							//the setting matches the default: delete the MAYBE (!) existing account setting, to allow defaults to take over
							if (cmdSite != null)
							{
								cmdSite.CommandText = sqlClean;
								cmdSite.ExecuteNonQuery();
							}
							cmdVALRARIX.CommandText = sqlClean;
							cmdVALRARIX.ExecuteNonQuery();
							continue;   //and don't save the setting, of course...
						}
						// Encrypted settings are skipped without notice while not pinned in, since
						// SetForDatabase could not encrypt them.
						if (!EncryptedSettings.Contains(kvp.Key) || IsPinnedIn())
						{
							currentParam.Value = SetForDatabase(kvp.Key, kvp.Value);
							// State 1 marks a locked row. The upsert replaces the value and state
							// of any existing row with the same user ID and name.
							state.Value = (byte)(lockedSettings.Contains(kvp.Key) ? SettingState.Locked : SettingState.Normal);
							// Site-owned settings are dropped when there is no site.
							if (VALRARIXDatabaseSettings.Contains(kvp.Key))
							{
								cmdVALRARIX.CommandText = sqlInsert;
								cmdVALRARIX.ExecuteNonQuery();
							}
							else if (cmdSite != null)
							{
								cmdSite.CommandText = sqlInsert;
								cmdSite.ExecuteNonQuery();
							}
						}
					}
				}
				catch (InvalidCastException casterr)
				{
					// currentSetting names the setting being converted, so the report shows which
					// value had the wrong type before the exception is rethrown.
					if (currentSetting.HasValue)
					{
						string errorMessage;
						errorMessage = $"Error converting setting for database: {currentSetting.Value.Key} = ";
						if (currentSetting.Value.Value is byte[] bytearr)
							errorMessage += Misc.bin2hex(bytearr);
						else
							errorMessage += currentSetting.Value.Value.ToString();
						Shared.ReportError(casterr, false, errorMessage);
					}
					throw;
				}
				catch (Exception ex)
				{
					Shared.ReportError(ex, false, "");
					throw;
				}
				#endregion
				#region Save locked settings when applicable
				// Lock states are rewritten only when the caller passed a list; SetLockedSettings
				// limits each database to the settings it owns.
				if (saveLockedSettings)
				{
					if (cmdSite != null)
						SetLockedSettings(saveAsDefault, lockedSettings, cmdSite);
					SetLockedSettings(saveAsDefault, lockedSettings, cmdVALRARIX);
				}
				#endregion
			}
			finally
			{
				// Setups are undone in reverse order of creation; UnsetupCommand ignores key 0 for
				// an absent site.
				UnsetupCommand(keyVALRARIX, cmdVALRARIX);
				UnsetupCommand(keySite, cmdSite);
			}
			Shared.LoggingNote(3, "SaveSettings End");
		}
		/// <summary>
		/// Reads one layer of one database into settings, overwriting keys already there, so
		/// callers stack sources by call order. Unknown names are skipped, the account layer skips
		/// machine-wide settings, hidden settings are skipped on request, and encrypted long
		/// settings are read only while pinned in.
		/// </summary>
		private static void _GetOnlySettings(bool getDefaults, bool hideHidden, SQLiteCommand cmd, Dictionary<UserSettings, object> settings)
		{
			#region Checking and preparation
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));
			if (cmd == null)
				throw new ArgumentNullException(nameof(cmd));
			// A null connection string needs a non-null cmd, whose parameters are stashed here.
			// SetupOpen then finds a stashed array and leaves the connection as the caller left
			// it, so the caller must have opened it.
			long key = SetupCommand(null, ref cmd);
			SQLiteDataReader reader = null;
			SQLiteParameter userID = new SQLiteParameter("@UserID", DbType.Binary, 64, "UserID")
			{
				Value = getDefaults ? Shared.LOCAL_SID : Shared.CURRENT_SID
			};
			cmd.Parameters.Add(userID);
			#endregion
			try
			{
				SetupOpen(key, cmd);
				#region Get short settings
				cmd.CommandText = $"SELECT * FROM [ShortSettings] WHERE [UserID] = @UserID;";
				reader = cmd.ExecuteReader();
				UserSettings type;
				while (reader.Read())
				{
					if (Enum.TryParse((string)reader["Setting"], out type))
					{
						if (hideHidden && HiddenSettings.Contains(type))
							continue;
						if (!getDefaults && MachineWideSettings.Contains(type))
							continue;
						settings[type] = GetFromDatabase(type, reader["Value"]);
					}
					//if not OK, we just don't use the setting, this is an internal database matter.
				}
				reader.Close();
				if (getDefaults)
				{
					// The default layer always reports the running OS version. The long-settings
					// loop below skips the stored OSVersion row so this value is not overwritten.
					settings[UserSettings.OSVersion] = BobsMethods.Win32.OSVersionInfoEx.CurrentOS.ToString();
				}
				#endregion
				#region Get long settings
				cmd.CommandText = $"SELECT * FROM [LongSettings] WHERE [UserID] = @UserID;";
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					if (Enum.TryParse((string)reader["Setting"], out type))
					{
						if (getDefaults && type == UserSettings.OSVersion)
							continue;
						if (hideHidden && HiddenSettings.Contains(type))
							continue;
						if (!getDefaults && MachineWideSettings.Contains(type))
							continue;
						if (IsPinnedIn() || !EncryptedSettings.Contains(type)) //if is not pinned in, cannot guarantee decryption can occur, only allow api to see setting if its not encrypted.
							settings[type] = GetFromDatabase(type, reader["Value"]);
					}
					//if not OK, we just don't use the setting, this is an internal database matter.
				}
				#endregion
			}
			finally
			{
				if (reader != null)
					reader.Close();
				UnsetupCommand(key, cmd);
			}
		}
		/// <summary>
		/// Fills settings from factory defaults (default layer only), then the VALRARIX database,
		/// then the site database; each later source overwrites earlier ones for the same setting.
		/// The site is read only when a site ID is found and whichDatabase includes Site.
		/// </summary>
		internal static void GetSettingsOnly(bool getDefaults, bool hideHidden, Dictionary<UserSettings, object> settings, DatabaseEnum whichDatabase = DatabaseEnum.Both, SQLiteCommand cmdSite = null, SQLiteCommand cmdVALRARIX = null)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));
			string siteID = null;
			if (getDefaults)
				GetFactoryDefaultSettings(settings, whichDatabase);
			if ((whichDatabase & DatabaseEnum.VALRARIX) != DatabaseEnum.None)
			{
				long key = SetupVALRARIXCommand(ref cmdVALRARIX);
				try
				{
					SetupOpen(key, cmdVALRARIX);
					// The site ID is read through the already-open VALRARIX command, which avoids
					// opening a second connection to find it.
					siteID = GetSiteID(cmdVALRARIX);
					_GetOnlySettings(getDefaults, hideHidden, cmdVALRARIX, settings);
				}
				finally
				{
					UnsetupCommand(key, cmdVALRARIX);
				}
			}
			// Either VALRARIX was not read or it held no site ID; GetSiteID checks its cache and
			// CurrentSettings before it opens the database itself.
			if (siteID == null)
				siteID = GetSiteID(null);
			if (siteID != null && (whichDatabase & DatabaseEnum.Site) != DatabaseEnum.None)
			{
				long key = SetupSiteCommand(ref cmdSite, siteID);
				try
				{
					SetupOpen(key, cmdSite);
					_GetOnlySettings(getDefaults, hideHidden, cmdSite, settings);
				}
				finally
				{
					UnsetupCommand(key, cmdSite);
				}
			}
		}
		/// <summary>
		/// Returns a new dictionary filled by the overload above; its parameter order differs from
		/// that overload's.
		/// </summary>
		internal static Dictionary<UserSettings, object> GetSettingsOnly(bool getDefaults, bool hideHidden, SQLiteCommand cmdSite = null, SQLiteCommand cmdVALRARIX = null, DatabaseEnum whichDatabase = DatabaseEnum.Both)
		{
			Dictionary<UserSettings, object> settings = new Dictionary<UserSettings, object>();
			GetSettingsOnly(getDefaults, hideHidden, settings, whichDatabase, cmdSite, cmdVALRARIX);
			return settings;
		}
		/// <summary>
		/// Gets the contents of LongSettings and ShortSettings
		/// </summary>
		/// <returns></returns>
		public static Dictionary<UserSettings, object> GetUserSettings(SQLiteCommand cmdSite, bool getDefaults = false)
		{
			// Builds the effective settings. Machine-wide settings come only from the default
			// layer; every other setting comes from the account layer when present, else the
			// default layer, and a setting found in neither is left out. Hidden settings are
			// excluded on every path. A UnitType default of Imperial with an account value of
			// Metric yields Metric.
			if (getDefaults)
				return GetSettingsOnly(getDefaults: true, hideHidden: true, cmdSite: cmdSite);

			Dictionary<UserSettings, object> defaults = GetSettingsOnly(true, true, cmdSite),
				nonDefaults = GetSettingsOnly(false, true, cmdSite);
			Dictionary<UserSettings, object> result = new Dictionary<UserSettings, object>();
			foreach (UserSettings setting in Enum.GetValues(typeof(UserSettings)))
			{
				if (MachineWideSettings.Contains(setting) && defaults.ContainsKey(setting))
					result.Add(setting, defaults[setting]);
				else if (!MachineWideSettings.Contains(setting))
				{
					if (nonDefaults.ContainsKey(setting))
						result.Add(setting, nonDefaults[setting]);
					else if (defaults.ContainsKey(setting))
						result.Add(setting, defaults[setting]);
				}
			}
			return result;
		}
		/// <summary>
		/// Sets the weakDefaults on site LongSettings and ShortSettings where keys in LongSettings and ShortSettings match the provided keys in weakDefaults
		/// </summary>
		/// <param name="weakDefaults"></param>
		internal static void SetNonExistantDefaults(Dictionary<UserSettings, object> weakDefaults, SQLiteCommand cmdSite, SQLiteCommand cmdVALRARIX)
		{
			// Writes each weak default only when neither database has a default row for it.
			// OSVersion always counts as present, because reading defaults fills it in; encrypted
			// settings are skipped while not pinned in, and site-owned ones when there is no site.
			// Each write goes to the owning database as a LOCAL_SID row with State Normal.
			Shared.LoggingNote(3, $"SetNonExistantDefaults Start");
			string siteID = GetSiteID();
			long keySite = 0;
			if (siteID != null)
				keySite = SetupCommand(GetSiteConnectionString(siteID: siteID), ref cmdSite);
			long keyVALRARIX = SetupVALRARIXCommand(ref cmdVALRARIX);
			Dictionary<UserSettings, object> settings = new Dictionary<UserSettings, object>();
			try
			{
				SetupOpen(keySite, cmdSite);
				SetupOpen(keyVALRARIX, cmdVALRARIX);
				//no locked settings, as all settings saved since referring to weak defaults must not be added anyway
				if (siteID != null)
					_GetOnlySettings(getDefaults: true, hideHidden: false, cmdSite, settings);
				_GetOnlySettings(getDefaults: true, hideHidden: false, cmdVALRARIX, settings);
				foreach (var kvp in weakDefaults)
				{
					if (!settings.ContainsKey(kvp.Key))
					{
						if (EncryptedSettings.Contains(kvp.Key) && !IsPinnedIn())
							continue;
						if (VALRARIXDatabaseSettings.Contains(kvp.Key) || siteID != null)
							SaveDBSetting(VALRARIXDatabaseSettings.Contains(kvp.Key) ? cmdVALRARIX : cmdSite, kvp.Key, true, (byte)SettingState.Normal, kvp.Value);
					}
				}
			}
			finally
			{
				UnsetupCommand(keySite, cmdSite);
				UnsetupCommand(keyVALRARIX, cmdVALRARIX);
			}
		}
		/// <summary>
		/// Prepares a command for one unit of work and returns a key for SetupOpen and
		/// UnsetupCommand. With no command it builds a connection and command from connectionString
		/// and records null, meaning open now and close later. With a command it moves the existing
		/// parameters aside and records them, so the work starts with an empty list and the
		/// originals return at UnsetupCommand; that lets methods call one another on the same
		/// command.
		/// </summary>
		private static long SetupCommand(string connectionString, ref SQLiteCommand cmd)
		{
			if (cmd == null && connectionString == null)    //only possible if cmd == null
				throw new ArgumentNullException(nameof(connectionString));
			if (cmd != null && cmd.Connection == null)
				throw new ArgumentException($"Cannot run SetupCommand with the cmd parameter being not-null and not having an attached Connection.", nameof(cmd));
			SQLiteParameter[] adjust;
			if (cmd == null)
			{
				SQLiteConnection conn = new SQLiteConnection(connectionString);
				cmd = conn.CreateCommand();
				adjust = null;
			}
			else
			{
				adjust = new SQLiteParameter[cmd.Parameters.Count];
				for (int i = 0; i < cmd.Parameters.Count; i++)
					adjust[i] = cmd.Parameters[i];
				cmd.Parameters.Clear();
			}

			//generates a new id.
			long currentTicks = DateTime.UtcNow.Ticks;
			// The key starts at the current UTC tick count and steps up by one until TryAdd
			// succeeds, so setups started in the same tick still get distinct keys. A real tick
			// count is never 0, the value callers use for nothing set up.
			for (; !HandledParameters.TryAdd(currentTicks, adjust); currentTicks++); //this "ticker" is a value that is virtually unique within 10,000 nanoseconds
			return currentTicks;
		}
		/// <summary>
		/// With a command given, whichDatabase is not checked and the command is used as it is.
		/// </summary>
		private static long SetupCommand(DatabaseEnum whichDatabase, ref SQLiteCommand cmd)
		{
			string connectionString = null;
			if (cmd == null)
			{
				bool isSite, isVALRARIX;
				isSite = (whichDatabase & DatabaseEnum.Site) > 0;
				isVALRARIX = (whichDatabase & DatabaseEnum.VALRARIX) > 0;
				// Exactly one of Site or VALRARIX must be set. Both and None are rejected because a
				// fresh command can point at only one file.
				if (isSite == isVALRARIX)
					throw new ArgumentException("Exactly one database must be specified", nameof(whichDatabase));
				// Site goes through GetSiteConnectionString(), which throws when no site ID is
				// known.
				connectionString = isSite ? GetSiteConnectionString() : GetConnectionString();
			}
			return SetupCommand(connectionString, ref cmd);
		}
		public static long SetupSiteCommand(ref SQLiteCommand cmd, string siteID)
		{
			return SetupCommand(GetSiteConnectionString(siteID: siteID), ref cmd);
		}
		public static long SetupSiteCommand(ref SQLiteCommand cmd)
		{
			return SetupCommand(DatabaseEnum.Site, ref cmd);
		}
		public static long SetupVALRARIXCommand(ref SQLiteCommand cmd)
		{
			return SetupCommand(DatabaseEnum.VALRARIX, ref cmd);
		}
		/// <summary>
		/// Be sure to call UnsetupCommand alongside whatever method you're opening the connection yourself (generally in a finally block to a try). You can provide null to cmd, to do nothing
		/// </summary>
		/// <param name="key"></param>
		/// <param name="cmd"></param>
		public static void SetupOpen(long key, SQLiteCommand cmd)
		{
			// Opens only connections that SetupCommand created; a caller's command is expected to
			// be open already. An unknown non-zero key throws, which catches a key reused after
			// UnsetupCommand.
			if (key == 0)
				return; // there isn't anything setupped
			if (HandledParameters.TryGetValue(key, out SQLiteParameter[] provided))
			{
				if (provided == null) //Open the connection. If provided is not null, the caller already has it open
					cmd.Connection.Open();
			}
			else
				throw new InvalidOperationException("Attempted to use a non-existing key (other than 0).");    //although not total, this test catches user errors
		}
		public static void UnsetupCommand(long key, SQLiteCommand cmd)
		{
			if (key == 0)
				return; //there isn't anything setupped
			// Removing the entry makes each key single-use. A fresh connection is closed, while a
			// caller's command has this setup's parameters cleared and the stashed ones put back
			// in their original order.
			if (HandledParameters.TryRemove(key, out SQLiteParameter[] provided))
			{
				if (provided == null)
					cmd.Connection.Close();
				else
				{
					cmd.Parameters.Clear();
					if (provided.Length > 0)
						cmd.Parameters.AddRange(provided);
				}
			}
			else
				throw new InvalidOperationException("Attempted to use a non-existing key (other than 0).");    //although not total, this test catches user errors
		}
		/// <summary>
		/// Saved as a default, so HasBaseLicence lands under LOCAL_SID in the VALRARIX database,
		/// then CurrentSettings is reloaded to show it.
		/// </summary>
		public static void LicenceSwitch(bool hasLicence)
		{
			SaveSettings(new Dictionary<UserSettings, object> { { UserSettings.HasBaseLicence, hasLicence } }, null, null, null, true, false);
			CurrentSettings = GetUserSettings(null);
		}
		#endregion


		/// <summary>
		/// One site command serves both loaders, so Patient.LoadPatients and
		/// ScheduledTest.RefreshScheduledTests share a connection; the closing log shows the
		/// resulting patient and scheduled-test counts.
		/// </summary>
		public static void RefreshPatients(SQLiteCommand cmdSite)
		{
			Shared.LoggingNote(2, $"RefreshPatients Start");
			var cmdSiteKey = SetupSiteCommand(ref cmdSite);
			try
			{
				SetupOpen(cmdSiteKey, cmdSite);
				Patient.LoadPatients(cmdSite);
				ScheduledTest.RefreshScheduledTests(cmdSite);
			}
			finally
			{
				UnsetupCommand(cmdSiteKey, cmdSite);
			}
			Shared.LoggingNote(2, $"RefreshPatients Ends ({Patients.Count}, {IndexedScheduledTests.Count})");
		}
		/// <summary>
		/// Clears patients from database if they've been archived for over 7 days
		/// </summary>
		internal static void ClearOldArchivedTests(SQLiteCommand cmdSite)
		{
			var cmdSiteKey = SetupSiteCommand(ref cmdSite);
			// Added after SetupSiteCommand, so it belongs to this setup and UnsetupCommand removes
			// it. The cutoff is UTC now minus 7 days, and a row whose ArchiveFlag is NULL never
			// compares as older, so rows that were never archived stay.
			SQLiteParameter cutoffDate = new SQLiteParameter("@Date", DbType.DateTime, "ArchiveFlag")
			{
				Value = DateTime.UtcNow.AddDays(-7)
			};
			cmdSite.Parameters.Add(cutoffDate);
			try
			{
				SetupOpen(cmdSiteKey, cmdSite);
				cmdSite.CommandText = $"DELETE FROM [Patient] WHERE [ArchiveFlag] < @Date;";
				int patients = cmdSite.ExecuteNonQuery();
				if (patients > 0)
					Shared.LoggingNote(2, $"{patients} patients cleared");
				cmdSite.CommandText = $"DELETE FROM [Test] WHERE [ArchiveFlag] < @Date;";
				int tests = cmdSite.ExecuteNonQuery();
				if (tests > 0)
					Shared.LoggingNote(2, $"{tests} tests cleared");
				// The in-memory lists are reloaded on the same command; RefreshPatients' own setup
				// moves @Date aside and restores it.
				RefreshPatients(cmdSite);
			}
			finally
			{
				UnsetupCommand(cmdSiteKey, cmdSite);
			}
		}
		/// <summary>
		/// Clears stored patients so new ones can be viewed
		/// </summary>
		public static void ClearPatients()
		{
			// Empties the in-memory patient and local-test collections; the database is left
			// alone.
			if (Patients != null)
				Patients.Clear();
			if (IndexedPatients != null)
				IndexedPatients.Clear();
			if (EMRIndexedPatients != null)
				EMRIndexedPatients.Clear();
			if (ArchivedPatients != null)
				ArchivedPatients.Clear();
			if (ActivePatients != null)
				ActivePatients.Clear();
			if (LocalTests != null)
				LocalTests.Clear();
		}
		#region Testing device usage
		/// <summary>
		/// Gets the last time this test was used (according to local databases)
		/// </summary>
		public static DateTime? GetLastUsed(this Test test, SQLiteCommand cmdVALRARIX = null)
		{
			// Reads the TestingDevice table in the VALRARIX database, keyed by the test's software
			// ID and test type name. No Software gives null, and a found time is marked UTC,
			// matching how SetLastUsed stores it.
			if (test.Software == null)
				return null;
			var cmdVALRARIXKey = SetupVALRARIXCommand(ref cmdVALRARIX);
			try
			{
				cmdVALRARIX.Parameters.Add(
					new SQLiteParameter("@Software", DbType.String, "Software") { Value = test.Software.ID });
				cmdVALRARIX.Parameters.Add(new SQLiteParameter("@TestType", DbType.String, "TestType")
				{ Value = test.TestType.ToString() });
				cmdVALRARIX.CommandText =
					$"SELECT \"LastUsed\" FROM \"TestingDevice\" WHERE \"Software\" = @Software AND \"TestType\" = @TestType;";
				SetupOpen(cmdVALRARIXKey, cmdVALRARIX);
				var result = cmdVALRARIX.ExecuteScalar() as DateTime?;
				if (result != null)
					result = DateTime.SpecifyKind((DateTime)result, DateTimeKind.Utc);
				return result;
			}
			finally
			{
				UnsetupCommand(cmdVALRARIXKey, cmdVALRARIX);
			}
		}
		/// <summary>
		/// Sets the last used value for a test
		/// </summary>
		/// <param name="test">The test to adjust</param>
		/// <param name="value">The value to adjust it to</param>
		/// <param name="cmdVALRARIX"></param>
		public static void SetLastUsed(this Test test, DateTime value, SQLiteCommand cmdVALRARIX = null)
		{
			// Upserts the row for this software ID and test type with the time converted to UTC;
			// an existing row keeps its key and takes the new LastUsed.
			if (test.Software == null)
				throw new ArgumentException($"Software property of test expected to be non-null", nameof(test));
			var cmdVALRARIXKey = SetupVALRARIXCommand(ref cmdVALRARIX);
			try
			{
				cmdVALRARIX.Parameters.Add(
					new SQLiteParameter("@Software", DbType.String, "Software") { Value = test.Software.ID });
				cmdVALRARIX.Parameters.Add(new SQLiteParameter("@TestType", DbType.String, "TestType")
				{ Value = test.TestType.ToString() });
				cmdVALRARIX.Parameters.Add(new SQLiteParameter("@LastUsed", DbType.DateTime, "LastUsed") { Value = value.ToUniversalTime() });
				cmdVALRARIX.CommandText =
					$"INSERT INTO \"TestingDevice\"(\"Software\", \"TestType\", \"LastUsed\") VALUES (@Software, @TestType, @LastUsed) ON CONFLICT DO UPDATE SET \"LastUsed\" = @LastUsed;";
				SetupOpen(cmdVALRARIXKey, cmdVALRARIX);
				cmdVALRARIX.ExecuteNonQuery();
			}
			finally
			{
				UnsetupCommand(cmdVALRARIXKey, cmdVALRARIX);
			}
		}
		#endregion

		public static bool IsMetric()
		{
			// Needs CurrentSettings loaded with UnitType, which the factory defaults supply; the
			// stored byte is compared with UnitEnum.Metric (1).
			return ((byte)CurrentSettings[UserSettings.UnitType]) == (byte)UnitEnum.Metric;
		}

		/// <summary>
		/// Determines if the specified setting is stored in the LongSettings table
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		internal static bool IsBigSetting(UserSettings setting)
		{
			// A setting in any of the long type lists lives in LongSettings as bytes; everything
			// else, including booleans and enum bytes, lives in ShortSettings.
			return StringSettings.Contains(setting) || UnsignedLongSettings.Contains(setting) || LongSettings.Contains(setting) || IntSettings.Contains(setting) || DateSettings.Contains(setting) || BinaryStringSettings.Contains(setting);
		}
		/// <summary>
		/// Inverse of IsBigSetting
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		internal static bool IsSmallSetting(UserSettings setting)
		{
			return !IsBigSetting(setting);
		}

		/// <summary>
		/// Returns a formatted version of the client's serial number
		/// </summary>
		/// <returns></returns>
		public static string GetFormattedSerialNumber()
		{
			// Needs CurrentSettings loaded. The serial is split after its first two bytes, each
			// part goes through Misc.bin2hex and is upper-cased, and the two are joined by '-'; a
			// missing value or one that is not a byte array gives null.
			if (CurrentSettings.ContainsKey(UserSettings.SerialNumber))
			{
				byte[] serial = CurrentSettings[UserSettings.SerialNumber] as byte[];
				if (serial != null)
					return $"{Misc.bin2hex(Misc.SubArray(serial, 0, 2)).ToUpper()}-{Misc.bin2hex(Misc.SubArray(serial, 2)).ToUpper()}";
			}
			return null;
		}

		#region Autorun settings and methods
		/// <summary>
		/// An enumeration for runOnStartup
		/// </summary>
		public enum AutoStartSoftwareEnum
		{
			/// <summary>
			/// Values match the AutoStartSoftware byte held in settings (0, 1, 2);
			/// ApplySettingsToRegistry casts that byte straight to this type.
			/// </summary>
			No = 0,
			YesButMinimized,
			Yes
		}
		internal static void RefreshAutoStartTestInfo(SQLiteCommand cmdSite)
		{
			// AutoStartTests must be present in CurrentSettings; its factory default of true puts
			// it there after a normal load. Only the first flagged scheduled test is taken, and
			// its Type text must be a TestTypeEnum name or Enum.Parse throws.
			if (!(bool)CurrentSettings[UserSettings.AutoStartTests])
			{
				AutoStartTestInfo = null;
				return;
			}
			var cmdSiteKey = SetupSiteCommand(ref cmdSite);
			try
			{
				SetupOpen(cmdSiteKey, cmdSite);
				cmdSite.CommandText = $"SELECT [PatientID], [Type] FROM [ScheduledTest] WHERE [DoAutomaticStart] = TRUE LIMIT 1;";
				using (var cmdReader = cmdSite.ExecuteReader())
				{
					if (!cmdReader.Read())
					{
						AutoStartTestInfo = null;
						return;
					}
					AutoStartTestInfo = new AutoStartTestDetails((long)cmdReader["PatientID"], (TestTypeEnum)Enum.Parse(typeof(TestTypeEnum), (string)cmdReader["Type"]));
					return;
				}
			}
			finally
			{
				UnsetupCommand(cmdSiteKey, cmdSite);
			}
		}
		/// <summary>
		/// Details of the pending automatic start; two instances are equal when patient ID and test
		/// type both match.
		/// </summary>
		public class AutoStartTestDetails
		{
			public long PatientID;
			public TestTypeEnum TestType;

			public AutoStartTestDetails(long patientID, TestTypeEnum testType)
			{
				PatientID = patientID;
				TestType = testType;
			}

			public override bool Equals(object obj)
			{
				if (!(obj is AutoStartTestDetails typedObj))
					return false;
				return object.Equals(PatientID, typedObj.PatientID) && object.Equals(TestType, typedObj.TestType);
			}

			public override int GetHashCode()
			{
				return PatientID.GetHashCode() ^ TestType.GetHashCode();
			}
		}

		internal static void CancelAutoStartTest(SQLiteCommand cmdSite)
		{
			var cmdSiteKey = SetupSiteCommand(ref cmdSite);
			try
			{
				SetupOpen(cmdSiteKey, cmdSite);
				// Clears the flag on every scheduled test, not only the one held in
				// AutoStartTestInfo.
				cmdSite.CommandText = $"UPDATE [ScheduledTest] SET [DoAutomaticStart] = FALSE;";
				cmdSite.ExecuteNonQuery();
			}
			finally
			{
				UnsetupCommand(cmdSiteKey, cmdSite);
			}
		}
		/// <summary>
		/// Sets the client to run on startup for a specific user (or all users) and including or not the shown UI
		/// </summary>
		/// <param name="forCurrentUser">Either current user, or all users, if true only current user and if false for all users</param>
		/// <param name="adjustToThis">Whether to turn off autostart or not</param>
		/// <returns></returns>
		public static bool SetupStartup(bool forCurrentUser, AutoStartSoftwareEnum adjustToThis)
		{
			// Yes registers the quoted program path, YesButMinimized adds the -m argument, and
			// anything else passes null as the command, after logging any value outside the enum.
			// YesButMinimized gives the quoted PROGRAM_PATH followed by -m, under the name in
			// PROGRAM_NAME.
			switch (adjustToThis)
			{
				case AutoStartSoftwareEnum.Yes:
					return Misc.SetAsStartupProgram(forCurrentUser, PROGRAM_NAME, $"\"{PROGRAM_PATH}\"");
				case AutoStartSoftwareEnum.YesButMinimized:
					return Misc.SetAsStartupProgram(forCurrentUser, PROGRAM_NAME, $"\"{PROGRAM_PATH}\" -m");
				default:
					if (adjustToThis != AutoStartSoftwareEnum.No)
						Shared.LoggingNote(1, $"Cannot run with adjustToThis parameter set to {adjustToThis}");
					return Misc.SetAsStartupProgram(forCurrentUser, PROGRAM_NAME, null);
			}
		}
		public static void ApplySettingsToRegistry()
		{
			// The current-user entry is always cleared first, so only the all-users entry, set
			// next from the AutoStartSoftware byte, takes effect. If that fails and the user
			// agrees to start the service, the request names the enum value, such as --startup
			// YesButMinimized.
			SetupStartup(true, AutoStartSoftwareEnum.No);
			AutoStartSoftwareEnum autoStart = (AutoStartSoftwareEnum)(byte)CurrentSettings[UserSettings.AutoStartSoftware];
			if (!SetupStartup(false, autoStart) && Shared.OfferStartVALRARIXService("The VALRARIX service must be running to change start-up settings. Would you like to start it now (UAC elevation required)?"))
			{
				string response = Shared.SendServiceRequest($"--startup {autoStart}");
				Shared.LoggingNote(4, $"Startup registry changes through service returned {response}");
			}
		}
		public static bool TurnOffTabletMode()
		{
			BobsMethods.Win32.OSVersionInfoEx currentOS = BobsMethods.Win32.OSVersionInfoEx.CurrentOS;
			// Applies only to workstation editions with major version 10 or above. TabletMode
			// under the current user's ImmersiveShell key is read, and a positive value is set to
			// 0 with true returned; a missing key, a missing value or a non-integer value counts
			// as off and returns false.
			if (currentOS.productType == BobsMethods.Win32.ProductType.Workstation && currentOS.majorVersion >= 10)
			{
				int? tabletMode = null;
				using (RegistryKey shellKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ImmersiveShell"))
				{
					if (shellKey == null)
						return false;
					tabletMode = shellKey.GetValue("TabletMode") as int?;
				}
				if (tabletMode.GetValueOrDefault() > 0)
				{
					Shared.LoggingNote(3, "Tablet Mode detected");
					using (RegistryKey shellKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ImmersiveShell", true))
						shellKey.SetValue("TabletMode", 0, RegistryValueKind.DWord);
					Shared.LoggingNote(3, "Tablet Mode turned off");
					return true;
				}
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Rewrites lock states for one layer of the database behind cmd: the listed settings that
		/// this database owns get State 1, and every other row of that layer gets 0. A null or
		/// empty list unlocks the whole layer. DetermineDatabase runs before the parameters are
		/// moved aside, so the connection must already be open.
		/// </summary>
		internal static void SetLockedSettings(bool onDefault, List<UserSettings> settingsToLock, SQLiteCommand cmd)
		{
			#region Checking and preparation
			Shared.LoggingNote(3, $"SetLockedSetting({onDefault}, ?, ?)");
			if (cmd == null)
				throw new ArgumentNullException(nameof(cmd));
			if (settingsToLock == null)
				settingsToLock = new List<UserSettings>();
			DatabaseEnum database = DetermineDatabase(cmd);
			long key = SetupCommand(null, ref cmd);
			SQLiteParameter userID = new SQLiteParameter("@SID", DbType.Binary, 64, "UserID")
			{
				Value = onDefault ? Shared.LOCAL_SID : Shared.CURRENT_SID
			};
			cmd.Parameters.Add(userID);
			#endregion
			try
			{
				List<UserSettings> longSettings = settingsToLock.FindAll(IsBigSetting),
					shortSettings = settingsToLock.FindAll(IsSmallSetting);
				if (database == DatabaseEnum.VALRARIX)
				{
					longSettings = new List<UserSettings>(longSettings.Intersect(VALRARIXDatabaseSettings));
					shortSettings = new List<UserSettings>(shortSettings.Intersect(VALRARIXDatabaseSettings));
				}
				else
				{
					longSettings = new List<UserSettings>(longSettings.Except(VALRARIXDatabaseSettings));
					shortSettings = new List<UserSettings>(shortSettings.Except(VALRARIXDatabaseSettings));
				}
				#region Reset all, note that this doesn't wait for the bootstrapping of something to happen (SaveSettings does this), instead it just makes the first setting saved afterward get proper treatment
				// The quoted names are enum member names, so locking SiteName builds UPDATE
				// [LongSettings] SET [State] = CASE WHEN [Setting] IN ('SiteName') THEN 1 ELSE 0
				// END WHERE [UserID] = @SID;. With no names for a table, every row of the layer is
				// set to 0.
				if (longSettings.Count > 0)
					cmd.CommandText = string.Format(
							   SQL_LOCK_CERTAIN_SETTINGS,
							   "LongSettings",
							   string.Join(
								   ",",
								   longSettings.ConvertAll(SettingToSingleQuotedString)
							   )
						   );
				else
				{
					cmd.CommandText = string.Format(
						SQL_LOCK_SETTINGS,
						"LongSettings"
					);
				}
				cmd.ExecuteNonQuery();
				if (shortSettings.Count > 0)
					cmd.CommandText = string.Format(
							   SQL_LOCK_CERTAIN_SETTINGS,
							   "ShortSettings",
							   string.Join(
								   ",",
								   shortSettings.ConvertAll(SettingToSingleQuotedString)
							   )
						   );
				else
				{
					cmd.CommandText = string.Format(
						SQL_LOCK_SETTINGS,
						"ShortSettings"
					);
				}
				cmd.ExecuteNonQuery();
				#endregion
			}
			finally
			{
				UnsetupCommand(key, cmd);
			}
		}
		/// <summary>
		/// A Patient table marks the site database; any other file counts as VALRARIX. This
		/// overwrites cmd.CommandText and runs on the open connection with whatever parameters the
		/// command holds.
		/// </summary>
		private static DatabaseEnum DetermineDatabase(SQLiteCommand cmd)
		{
			if (cmd == null)
				throw new ArgumentNullException(nameof(cmd));
			if (cmd.Connection == null)
				throw new ArgumentException($"cmd must not have a null Connection.", nameof(cmd));
			cmd.CommandText = $"SELECT COUNT(1) FROM [sqlite_master] WHERE [type] = 'table' AND [name] = 'Patient';";
			if ((long)cmd.ExecuteScalar() > 0)
				return DatabaseEnum.Site;
			return DatabaseEnum.VALRARIX;
		}
		private static string SettingToSingleQuotedString(UserSettings adjustMe)
		{
			return $"'{adjustMe}'";
		}

		/// <summary>
		/// Upserts keyed on user ID and setting name: an existing row takes the new state and value
		/// in place.
		/// </summary>
		private const string LONG_SETTING_INSERT_SQL = "INSERT INTO [LongSettings] ([UserID], [Setting], [State], [Value]) VALUES (@UserID, @Setting, @State, @LongValue) ON CONFLICT ([UserID], [Setting]) DO UPDATE SET [State] = @State, [Value] = @LongValue;";
		private const string SHORT_SETTING_INSERT_SQL = "INSERT INTO [ShortSettings] ([UserID], [Setting], [State], [Value]) VALUES (@UserID, @Setting, @State, @ShortValue) ON CONFLICT ([UserID], [Setting]) DO UPDATE SET [State] = @State, [Value] = @ShortValue;";
		/// <summary>
		/// Formatted with a table name and a comma-separated list of quoted setting names;
		/// SetLockedSettings fills in both.
		/// </summary>
		private const string SQL_LOCK_CERTAIN_SETTINGS = "UPDATE [{0}] SET [State] = CASE WHEN [Setting] IN ({1}) THEN 1 ELSE 0 END WHERE [UserID] = @SID;";
		private const string SQL_LOCK_SETTINGS = "UPDATE [{0}] SET [State] = 0 WHERE [UserID] = @SID;";
		public enum UnitEnum : byte
		{
			Imperial,
			Metric
		}

		/// <summary>
		/// Stored as the State byte; the code here writes 0 and 1 and queries for 1.
		/// </summary>
		public enum SettingState
		{
			Normal = 0,
			Locked = 1,
			ForceNormal = 2,
			ForceLocked = 3
		}
		public static int ScreenWidth
		{
			get
			{
				// The longer side of the primary screen, cached on first read, so portrait and
				// landscape give the same pair: a 768x1366 screen reads as width 1366 and height
				// 768.
				if (_ScreenWidth == 0)
					_ScreenWidth = Math.Max(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
				return _ScreenWidth;
			}
		}
		public static int ScreenHeight
		{
			get
			{
				// The shorter side of the primary screen; the fonts and ratios in this class scale
				// from it.
				if (_ScreenHeight == 0)
					_ScreenHeight = Math.Min(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
				return _ScreenHeight;
			}
		}
		public static float ResolutionDegree
		{
			get
			{
				// Height over 1080, such as 0.667 for a 720-high screen; cached once non-zero.
				if (_ResolutionDegree == 0)
					_ResolutionDegree = ScreenHeight / 1080f;
				return _ResolutionDegree;
			}
		}
		public static float ResolutionAndDPIDegree
		{
			get
			{
				// Like ResolutionDegree but also divided by WinMisc.GetDPI(): 1080 / 1.5 / 1080 ≈
				// 0.667 when GetDPI() returns 1.5.
				if (_ResolutionAndDPIDegree == 0)
					_ResolutionAndDPIDegree = ScreenHeight / WinMisc.GetDPI() / 1080f;
				return _ResolutionAndDPIDegree;
			}
		}
		public static int ShrinkScaleDegree
		{
			get
			{
				// Tests the cached sides against three narrow open ranges. Width 1364 to 1372 with
				// height 764 to 772, or width 1276 to 1284 with height 796 to 804, gives 1; width
				// 1916 to 1924 with height 1196 to 1204 gives -1; any other size gives 0. Rotation
				// does not change the answer because the sides come from max and min.
				if (ScreenWidth < 1373 && ScreenWidth > 1363 && ScreenHeight < 773 && ScreenHeight > 763)
				{
					return 1;
				}
				if (ScreenWidth < 1285 && ScreenWidth > 1275 && ScreenHeight < 805 && ScreenHeight > 795)
				{
					return 1;
				}
				if (ScreenWidth < 1925 && ScreenWidth > 1915 && ScreenHeight < 1205 && ScreenHeight > 1195)
				{
					return -1;
				}
				return 0;
			}
		}

		public static byte[] GeneratePinKey(byte[] pin)
		{

			// Runs on the calling thread, and the result depends on both the pin bytes and
			// Shared.ComputerID; GeneratePinKeyAsync runs the same call on a LongRunning task.
			return Misc.GetKeyFromPassword(pin, Shared.ComputerID, 250000, 32);
		}
		/// <summary>
		/// Takes the specified pin (converted to byte[]) and generates the pin key for you, returning the associated task. Task.Status == TaskStatus.RanToCompletion for success
		/// </summary>
		/// <param name="pin"></param>
		/// <returns></returns>
		public static Task<byte[]> GeneratePinKeyAsync(byte[] pin)
		{
			// The pin goes in as task state rather than a captured variable; the task result is
			// the key, and a failure shows as a faulted task.
			return Task.Factory.StartNew(state => GeneratePinKey((byte[])state), pin, TaskCreationOptions.LongRunning);
		}
		public static SiteDetails GetSiteDetails(SQLiteCommand cmdSite)
		{
			// A cached result is returned even after the pin is exited, until SetSiteDetails or
			// Logout clears it. Otherwise a pinned-in caller gets the single SiteDetails row
			// decrypted; no row or a CryptographicException gives null, and neither case is
			// cached.
			if (_SiteDetails != null)
				return _SiteDetails;
			if (!IsPinnedIn())
				return null;
			var cmdSiteKey = SetupSiteCommand(ref cmdSite);
			try
			{
				SetupOpen(cmdSiteKey, cmdSite);
				cmdSite.CommandText = $"SELECT [Details] FROM [SiteDetails];";
				byte[] provided = cmdSite.ExecuteScalar() as byte[];
				if (provided == null)
					return null;
				_SiteDetails = new SiteDetails(provided);
				return _SiteDetails;
			}
			catch (CryptographicException)
			{
				Shared.LoggingNote(1, $"GetSiteDetails couldn't decrypt site details");
				return null;
			}
			finally
			{
				UnsetupCommand(cmdSiteKey, cmdSite);
			}
		}
		public static void SetSiteDetails(string id, byte[] encryptedDetails, SQLiteCommand cmdSite)
		{
			// id and encryptedDetails must both be null, to clear the table, or both be set. The
			// cache is dropped first, and a caller's command has its parameters saved here
			// directly and restored in finally. An identical stored row ends the call early;
			// otherwise every row is deleted and the new one inserted, so the table keeps at most
			// one row.
			if ((id == null) ^ (encryptedDetails == null))
				throw new ArgumentNullException(id == null ? nameof(id) : nameof(encryptedDetails), "id and encryptedDetails must either be both null, or both not null");
			_SiteDetails = null;
			SQLiteConnection conn = null;
			List<SQLiteParameter> backup = null;
			#region Set command if needbe, and get previous parameters
			if (cmdSite == null)
			{
				conn = new SQLiteConnection(GetSiteConnectionString());
				cmdSite = conn.CreateCommand();
			}
			else if (cmdSite.Parameters.Count > 0)
			{
				backup = new List<SQLiteParameter>();
				for (int i = 0; i < cmdSite.Parameters.Count; i++)
					backup.Add(cmdSite.Parameters[i]);
				cmdSite.Parameters.Clear();
			}
			#endregion
			#region Setup parameters
			SQLiteParameter
				id_param = new SQLiteParameter("@SiteDetailsID", DbType.String, Settings.MAX_PIN_LENGTH, "ID")
				{
					Value = id
				},
				encryptedData = new SQLiteParameter("@SiteDetailsDetails", DbType.Binary, 464, "Details")
				{
					Value = encryptedDetails
				};
			cmdSite.Parameters.Add(id_param);
			cmdSite.Parameters.Add(encryptedData);
			#endregion
			try
			{
				if (conn != null)
					conn.Open();
				if (id != null)
				{
					#region If those exist as is, nothing to do here
					cmdSite.CommandText = $"SELECT COUNT(1) FROM [SiteDetails] WHERE [ID] = @SiteDetailsID AND [Details] = @SiteDetailsDetails;";
					if ((long)cmdSite.ExecuteScalar() == 1)
						return; //won't reach here for id == null
					#endregion
				}
				#region Save values
				cmdSite.CommandText = $"DELETE FROM [SiteDetails];";
				cmdSite.ExecuteNonQuery();
				if (id != null)
				{
					cmdSite.CommandText = $"INSERT INTO [SiteDetails]([ID], [Details]) VALUES (@SiteDetailsID, @SiteDetailsDetails);";
					cmdSite.ExecuteNonQuery();
				}
				#endregion
			}
			finally
			{
				#region cleanup
				if (conn != null)
					conn.Close();
				cmdSite.Parameters.Clear();
				if (backup != null)
					cmdSite.Parameters.AddRange(backup.ToArray());
				#endregion
			}
		}
		public static bool ValidatePin(byte[] pin)
		{
			// Checks the byte form: 8 to 40 bytes, which for the UTF-16 bytes from GetPinBytes is
			// 4 to 20 characters, matching MIN_PIN_LENGTH and MAX_PIN_LENGTH. The byte at index 6,
			// the low byte of the fourth character, must be non-zero; "1234" gives 8 bytes with
			// pin[6] = 0x34. The length checks run first, so short pins never reach the index.
			return pin != null && pin.Length <= 40 && pin.Length >= 8 && pin[6] != 0x00;
		}
		/// <summary>
		/// SiteKeyHash belongs to the VALRARIX database and is read from the default layer.
		/// </summary>
		internal static byte[] GetSiteKeyHash(SQLiteCommand cmdVALRARIX = null)
		{
			return (byte[])GetDBSetting(UserSettings.SiteKeyHash, true, cmdVALRARIX);
		}
		/// <summary>
		/// Stores SHA-512 applied twice to the key, the form GetLocalKey recomputes for its check,
		/// as a Normal default row.
		/// </summary>
		internal static void SaveSiteKeyHash(byte[] key, SQLiteCommand cmdVALRARIX)
		{
			using (SHA512Managed sha = new SHA512Managed())
				SaveDBSetting(cmdVALRARIX, UserSettings.SiteKeyHash, true, (byte)SettingState.Normal, sha.ComputeHash(sha.ComputeHash(key)));
		}
		/// <summary>
		/// UTF-16 little-endian with two bytes per character, the unit ValidatePin's limits count
		/// in.
		/// </summary>
		public static byte[] GetPinBytes(string pinString)
		{
			return Encoding.Unicode.GetBytes(pinString);
		}
		/// <summary>
		/// Enters the pin key (or the one remembered on file), optionally remembering it
		/// </summary>
		/// <param name="pinKey"></param>
		/// <param name="doRemember"></param>
		/// <returns></returns>
		internal static bool EnterPinKey(byte[] pinKey = null, bool doRemember = false)
		{
			// With no key given the remembered key from file is tried; no file key returns false
			// without touching the current key.
			if (pinKey == null)
				pinKey = GetPinKeyFromFile();
			if (pinKey == null)
				return false;
			// The pin key is installed first and then checked by asking for the local key (not
			// GetKey, which falls back to the default key). A null key means the PIN failed the
			// site key hash check, and the password key is removed again.
			SetPasswordKey(pinKey);
			byte[] key = GetLocalKey(null);
			if (key != null)
			{
				Array.Clear(key, 0, key.Length);
				if (doRemember)
				{
					SetPinKeyToFile(pinKey);
				}
				//always do this, is important to ensure this ugly code is run to validate all settings requirements
				OnPinEntered();
				return true;
			}
			else
			{
				SetPasswordKey(null); //that password was wrong; the account will remain locked, don't save to file!
				return false;
			}
		}
		public static bool EnterPin(byte[] pin, bool doRemember)
		{
			// Invalid pins return false before any key derivation runs.
			if (!ValidatePin(pin))
				return false;
			#region convert into pinkey
			return EnterPinKey(
				GeneratePinKey(pin),
				doRemember);
			#endregion
		}

		/// <summary>
		/// Sets the local key without setting those regrettable settings towards the end.                                  Does NOT invoke OnPinEntered, for this reason!            Requires a pinKey value before you use it. Will fail in it's checksum process without it 
		/// </summary>
		/// <param name="newPin"></param>
		/// <param name="oldPin"></param>
		/// <param name="cmdVALRARIX"></param>
		/// <returns></returns>
		public static bool SetPin(byte[] newPin, byte[] oldPin, SQLiteCommand cmdVALRARIX)
		{
			// Re-encrypts the local key under a new pin. The old pin is checked by installing its
			// key and asking GetLocalKey; on success the new pin key is installed and SetLocalKey
			// stores the local key encrypted with it. On failure the pin key held before the call
			// is put back and false is returned.
			if (newPin == null)
				throw new ArgumentNullException(nameof(newPin));
			if (oldPin == null)
				throw new ArgumentNullException(nameof(oldPin));
			if (!ValidatePin(newPin))
				throw new ArgumentException($"Argument must be a valid pin", nameof(oldPin));
			SQLiteConnection conn = null;
			if (cmdVALRARIX == null)
			{
				conn = new SQLiteConnection(GetConnectionString());
				cmdVALRARIX = conn.CreateCommand();
			}
			byte[] oldPinKey = null;
			try
			{
				if (conn != null)
					conn.Open();
				// The Key row must exist; without it there is nothing to re-encrypt.
				if (!IsLoggedIn(cmdVALRARIX))
					throw new InvalidOperationException($"Cannot re-encrypt the local key if there is no local key");
				//don't cache byte[]s, because we destroy them here.
				byte[] newPinKey = GeneratePinKey(newPin);
				// Cloned because SetPasswordKey zeroes the old array in place; the clone is what
				// gets restored on failure.
				oldPinKey = (byte[])GetPasswordKey().Clone();
				SetPasswordKey(GeneratePinKey(oldPin));
				byte[] localKey = GetLocalKey(cmdVALRARIX);
				if (localKey != null)
				{
					SetPasswordKey(newPinKey);
					// SetLocalKey wipes localKey after saving it.
					SetLocalKey(localKey, cmdVALRARIX, oldPinKey == null);
					return true;
				}
				else
				{
					SetPasswordKey(oldPinKey);
					// Set to null so the finally block does not wipe the array just restored as
					// the live key.
					oldPinKey = null;
					return false;
				}
			}
			finally
			{
				if (conn != null)
					conn.Close();
				if (oldPinKey != null)
					Array.Clear(oldPinKey, 0, oldPinKey.Length);
			}
		}
		/// <summary>
		/// Reads the remembered pin key from file, moving it from the old location when needed
		/// </summary>
		internal static byte[] GetPinKeyFromFile()
		{
			// The current location is tried first. A key found only at the old location is written
			// to the current one, which also deletes the old file.
			var result = Shared.ReadDecryptedContentFromFile(PIN_KEY_FILE_PATH, false, Shared.CREDENTIALS_SALT);
			if (result != null)
				return result;
			else
			{
				result = Shared.ReadDecryptedContentFromFile(OLD_PIN_KEY_FILE_PATH, true, Shared.CREDENTIALS_SALT);
				if (result != null)
				{
					//update
					SetPinKeyToFile(result);
				}
				return result;
			}
		}
		internal static void SetPinKeyToFile(byte[] pinKey)
		{
			Shared.WriteEncryptedContentToFile(pinKey, PIN_KEY_FILE_PATH, false, Shared.CREDENTIALS_SALT);
			//if OLD_PIN_KEY_FILE_PATH still exists, delete it always.
			if (File.Exists(OLD_PIN_KEY_FILE_PATH))
				File.Delete(OLD_PIN_KEY_FILE_PATH);
		}
		/// <summary>
		/// Returns true if a pin key is saved to file
		/// </summary>
		public static bool IsPinSaved
		{
			get
			{
				// Reads and decrypts the file only to test it, then wipes the bytes.
				byte[] key = GetPinKeyFromFile();
				if (key == null)
					return false;
				Array.Clear(key, 0, key.Length);
				return true;
			}
		}
		private static void OnPinEntered()
		{
			// Reloads CurrentSettings now that encrypted settings can be read and fills in
			// SiteName. The report title and unit choice are then pushed to each device
			// integration that uses them, and each one is saved. A failing integration is reported
			// and shown to the user but does not stop the rest, and PinEntered fires last.
			CurrentSettings = GetUserSettings(null);
			// A missing or empty SiteName falls back to the practice name from the site details.
			// GetSiteDetails returns null when the details are absent or undecryptable, in which
			// case an empty name is used.
			if (!HasSetting(CurrentSettings, UserSettings.SiteName) || object.Equals(CurrentSettings[UserSettings.SiteName], string.Empty))
				CurrentSettings[UserSettings.SiteName] = GetSiteDetails(null)?.PracticeName ?? string.Empty;

			foreach (var kvp in DeviceIntegrations)
			{
				if (kvp.Value.IsReportTitleUsed)
					kvp.Value.ReportTitle = (string)CurrentSettings[UserSettings.SiteName];
				if (kvp.Value.IsUseMetricUsed)
					kvp.Value.UseMetric = object.Equals((byte)UnitEnum.Metric, (byte)CurrentSettings[UserSettings.UnitType]);
				try
				{
					kvp.Value.SaveSettings();
				}
				catch (System.Security.SecurityException SecExcep)
				{
					Shared.LoggingNote(1, $"SaveSettings failed for {kvp.Key} with SecurityException: {SecExcep.Message}");
					Shared.ReportError(SecExcep, false, "");  //Changed so message doesn't break settings setting.
					MessageBox.Show(Program.MainForm, "VALRARIX needs UAC privileges to integrate with " + kvp.Value.Name + " (a one off process). Please contact VALRARIX Support on 1300 000 000 for assistance." + "\n\n" + SecExcep.Message);
				}
				catch (Exception Excep)
				{
					Shared.LoggingNote(1, $"SaveSettings failed for {kvp.Key} with { Excep.GetType().Name}: {Excep.Message}");
					Shared.ReportError(Excep, false, "");  //Changed so message doesn't break settings setting.
					MessageBox.Show(Program.MainForm, Excep.Message);
				}
			}
			PinEntered?.Invoke();
		}
		public static void OnPinExited()
		{
			PinExited?.Invoke();
		}

		/// <summary>
		/// Returns true at once for a male or female test. Otherwise the user picks from a list
		/// where index 0 sets male and 1 female; a cancelled list (-1) returns false.
		/// </summary>
		internal static bool RequestSpecificGender(Test forMe)
		{
			if (forMe.Gender != SexEnum.Male)
				if (forMe.Gender != SexEnum.Female)
				{
					List<string> l = new List<string>();
					l.Add("Male");
					l.Add("Female");
					int i = QueryListBox.GetInput(null, l, null, "The device vendor requires that a specific gender be selected to perform the test. Please choose from below", "Gender");
					if (i > -1)
					{
						switch (i)
						{
							case 0:
								forMe.Gender = SexEnum.Male;
								break;
							case 1:
								forMe.Gender = SexEnum.Female;
								break;
							default:
								Shared.LoggingNote(1, $"Invalid gender selected ({i})");
								return false;
						}
					}
					else
						return false;
				}
			return true;
		}
		internal static object GetDBSetting(UserSettings setting, bool forDefault, SQLiteCommand cmd = null)
		{
			// Reads one row from the layer chosen by forDefault and decodes it through
			// GetFromDatabase; no row gives null. The ownership test comes first, so reads of
			// VALRARIX-owned settings never call GetSiteID, which itself reads Username through
			// this method. With a command, DetermineDatabase must agree with the owner, so asking
			// for Key on a site command throws.
			if (!VALRARIXDatabaseSettings.Contains(setting) && GetSiteID() == null)
				throw new InvalidOperationException($"Tried to read from site database when not logged in");
			string connectionString = null;
			if (cmd == null)
				connectionString = VALRARIXDatabaseSettings.Contains(setting) ? GetConnectionString() : GetSiteConnectionString();
			else
			{
				if (VALRARIXDatabaseSettings.Contains(setting) ^ DetermineDatabase(cmd) == DatabaseEnum.VALRARIX)
					throw new InvalidOperationException($"cmd points to the wrong database for setting ({setting})");
			}
			long key = SetupCommand(connectionString, ref cmd);
			SQLiteParameter settingName = new SQLiteParameter("@Setting", DbType.String, 25, "Setting")
			{
				Value = setting.ToString()
			};
			cmd.Parameters.Add(settingName);
			SQLiteParameter userID = new SQLiteParameter("@UserID", DbType.Binary, 64, "UserID")
			{
				Value = forDefault ? Shared.LOCAL_SID : Shared.CURRENT_SID
			};
			cmd.Parameters.Add(userID);

			if (IsBigSetting(setting))
				cmd.CommandText = "SELECT [Value] FROM [LongSettings] WHERE [Setting] = @Setting AND [UserID] = @UserID;";
			else
				cmd.CommandText = "SELECT [Value] FROM [ShortSettings] WHERE [Setting] = @Setting AND [UserID] = @UserID;";
			try
			{
				SetupOpen(key, cmd);
				object provided = cmd.ExecuteScalar();
				return GetFromDatabase(setting, provided);
			}
			finally
			{
				UnsetupCommand(key, cmd);
			}
		}

		/// <summary>
		/// Retrieves the site id, and saves to CurrentSettings (Should hardly ever have to directly call this code, only when not logged in; which is never the case really...)
		/// </summary>
		/// <param name="cmdVALRARIX"></param>
		/// <returns></returns>
		internal static string GetSiteID(SQLiteCommand cmdVALRARIX = null)
		{
			// The site ID is the Username setting. It is taken from the cache, then
			// CurrentSettings, then the default layer of the VALRARIX database, and cached once
			// found; a null result is not cached, so later calls look again.
			if (_SiteID != null)
				return _SiteID;
			object temporary;
			if (CurrentSettings != null && CurrentSettings.TryGetValue(UserSettings.Username, out temporary))
			{
				_SiteID = (string)temporary;
				return _SiteID;
			}
			// With no VALRARIX database yet there is no site, and reading would create an empty file.
			if (!File.Exists(DATABASE_LOCATION))
			{
				return null;
			}
			_SiteID = (string)GetDBSetting(UserSettings.Username, true, cmdVALRARIX);
			return _SiteID;
		}

		/// <summary>
		/// Saves a setting to the LongSettings or ShortSettings table of the correct database. Automatically detects the correct connection for you, and should only be used before setting the database key (e.g. login pages)
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="setting"></param>
		/// <param name="asDefault"></param>
		/// <param name="state"></param>
		/// <param name="value"></param>
		internal static void SaveDBSetting(SQLiteCommand cmd, UserSettings setting, bool asDefault, byte state, object value)
		{
			// Writes one row directly, outside SaveSettings' default and lock rules. A command for
			// the wrong database is logged and replaced by a fresh connection to the right one,
			// and a machine-wide setting with asDefault false is logged and not saved. The value
			// goes through SetForDatabase and is upserted into the long or short table.
			if (!VALRARIXDatabaseSettings.Contains(setting) && GetSiteID() == null)
				throw new InvalidOperationException($"Tried to adjust site database when not logged in");
			if (cmd != null)
			{
				bool blownUpWrongCMD = false;
				//if the cmd has Patient as a table, go to database is site [checks valrarix only]
				if (DetermineDatabase(cmd) == DatabaseEnum.Site)
				{
					if (VALRARIXDatabaseSettings.Contains(setting))
					{
						Shared.FileNote($"site cmd passed for {setting}\n");
						blownUpWrongCMD = true;
					}
				}
				else
				{
					//database is VALRARIX, so pretty simple
					if (!VALRARIXDatabaseSettings.Contains(setting))
					{
						Shared.FileNote($"valrarix cmd passed for {setting}\n");
						blownUpWrongCMD = true;
					}
				}
				if (blownUpWrongCMD)
				{
					cmd = null;
					Shared.LoggingNote(1, $"SaveDBSetting used wrong cmd for \"{setting}\"");
				}
			}
			if (MachineWideSettings.Contains(setting) && !asDefault)
			{
				Shared.LoggingNote(1, "SaveDBSetting attempted (and failed) to save a machine-wide setting as user-wide");
				return;
			}
			long key = SetupCommand(VALRARIXDatabaseSettings.Contains(setting) ? GetConnectionString() : GetSiteConnectionString(), ref cmd);
			// Conversion happens after setup, so an encrypted setting needs the pin in place by
			// this point.
			value = SetForDatabase(setting, value);

			#region Query prep
			SQLiteParameter shortParam = new SQLiteParameter("@ShortValue", DbType.Byte, 1, "Value"),
				longParam = new SQLiteParameter("@LongValue", DbType.Binary, 352, "Value"),
				settingName = new SQLiteParameter("@Setting", DbType.String, 25, "Setting")
				{
					Value = setting.ToString()
				},
				userID = new SQLiteParameter("@UserID", DbType.Binary, 64, "UserID")
				{
					Value = asDefault ? Shared.LOCAL_SID : Shared.CURRENT_SID
				},
				stateParam = new SQLiteParameter("@State", DbType.SByte, 1, "State")
				{
					Value = state
				};
			cmd.Parameters.AddRange(new[] { shortParam, longParam, settingName, userID, stateParam });
			if (IsBigSetting(setting))
			{
				cmd.CommandText = LONG_SETTING_INSERT_SQL;
				longParam.Value = value;
			}
			else
			{
				cmd.CommandText = SHORT_SETTING_INSERT_SQL;
				shortParam.Value = value;
			}
			#endregion
			try
			{
				SetupOpen(key, cmd);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				UnsetupCommand(key, cmd);
			}
		}
		/// <summary>
		/// This only sets the local key. To write settings to the database, later on call SaveSettings()
		/// </summary>
		/// <param name="newKey"></param>
		/// <returns></returns>
		public static void SetLocalKey(byte[] newKey, SQLiteCommand cmdVALRARIX, bool invokePinnedIn = true)
		{
			// Encrypts newKey with the pin key and stores it as the Key default row. The caller's
			// array is wiped on every path, even when the pin check throws, and with
			// invokePinnedIn OnPinEntered then reloads the settings.
			Shared.LoggingNote(2, $"SetLocalKey start");
			if (newKey == null)
				throw new ArgumentNullException(nameof(newKey));
			try
			{
				if (!IsPinnedIn())
					throw new InvalidOperationException("The user must enter the correct pin before this method is called");
				SaveDBSetting(cmdVALRARIX, UserSettings.Key, true, (byte)SettingState.Normal,
							  AESWriter.Encode(newKey, false, GetPasswordKey()));
			}
			finally
			{
				Array.Clear(newKey, 0, newKey.Length);
			}
			if (invokePinnedIn)
				OnPinEntered();
			Shared.LoggingNote(2, $"SetLocalKey ends");
		}
		/// <summary>
		/// True when a Key row exists in the VALRARIX default layer, whether or not a pin is
		/// entered.
		/// </summary>
		public static bool IsLoggedIn(SQLiteCommand cmdVALRARIX = null)
		{
			return GetDBSetting(UserSettings.Key, true, cmdVALRARIX) != null;
		}
		/// <summary>
		/// Records the running program version as a locked default row.
		/// </summary>
		public static void SetVersion(SQLiteCommand cmdVALRARIX)
		{
			SaveDBSetting(cmdVALRARIX, UserSettings.Version, true, (byte)SettingState.Locked, FourPartVersion.GetVersionUnsignedLong(Shared.GetVersion()));
		}


		/// <summary>
		/// Builds CSV text with a date,total header and one line per day for the seven days ending
		/// today, each counting uploadable tests from local midnight for one day. 864000000000
		/// ticks is one day, added directly to the tick value the parameter is stored as under
		/// DateTimeFormat=Ticks.
		/// </summary>
		internal static string GetWeeklyGraph()
		{
			SQLiteParameter dateStart = new SQLiteParameter("@DateStart", DbType.DateTime, "Date");
			SQLiteConnection conn = new SQLiteConnection(GetSiteConnectionString());
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.Parameters.Add(dateStart);
			cmd.CommandText = $"SELECT COUNT(1) FROM [Test] WHERE [Date] >= @DateStart AND [Date] < @DateStart + 864000000000 AND [AllowUpload] = 1;";
			string result = $"date,total";
			try
			{
				conn.Open();
				DateTime day = DateTime.Today.AddDays(-6);
				for (int i = 0; i < 7; i++)
				{
					dateStart.Value = day.ToUniversalTime();
					result += $"\n{day:yyyy-MM-dd},{cmd.ExecuteScalar()}";
					day = day.AddDays(1);
				}
			}
			finally
			{
				conn.Close();
			}
			return result;
		}
		/// <summary>
		/// Counts uploadable tests dated from local midnight six days ago onward, the same start as
		/// GetWeeklyGraph's first line; the COUNT comes back as long and is narrowed to int.
		/// </summary>
		internal static int GetCompletedTestsRecorded()
		{
			SQLiteParameter dateStart = new SQLiteParameter("@DateStart", DbType.DateTime, "Date")
			{
				Value = DateTime.Today.AddDays(-6).ToUniversalTime()
			};
			SQLiteConnection conn = new SQLiteConnection(GetSiteConnectionString());
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.Parameters.Add(dateStart);
			cmd.CommandText = $"SELECT COUNT(1) FROM [Test] WHERE [Date] >= @DateStart AND [AllowUpload] = 1;";
			try
			{
				conn.Open();
				return (int)(long)(cmd.ExecuteScalar());
			}
			finally
			{
				conn.Close();
			}
		}
		/// <summary>
		/// Compares uploadable test counts for the seven days ending today with the seven days
		/// before, where 6048000000000 ticks is seven days. No tests this week returns 0 and none
		/// last week returns null; otherwise integer division truncates toward zero, so 10 then 15
		/// gives 50 and 10 then 7 gives -30.
		/// </summary>
		internal static int? GetPercentageWeekChanged()
		{
			SQLiteParameter dateStart = new SQLiteParameter("@DateStart", DbType.DateTime, "Date");
			SQLiteConnection conn = new SQLiteConnection(GetSiteConnectionString());
			SQLiteCommand cmd = conn.CreateCommand();
			cmd.Parameters.Add(dateStart);
			cmd.CommandText = $"SELECT COUNT(1) FROM [Test] WHERE [Date] >= @DateStart AND [Date] < @DateStart + 6048000000000 AND [AllowUpload] = 1;";
			try
			{
				conn.Open();
				dateStart.Value = DateTime.Today.AddDays(-13).ToUniversalTime();
				object lastWeek = cmd.ExecuteScalar();
				dateStart.Value = DateTime.Today.AddDays(-6).ToUniversalTime();
				object thisWeek = cmd.ExecuteScalar();
				if ((long)thisWeek == 0)
					return 0;
				if ((long)lastWeek == 0)
					return null;
				return (int)((100 * ((long)thisWeek - (long)lastWeek)) / (long)lastWeek);
			}
			finally
			{
				conn.Close();
			}
		}
		/// <summary>
		/// Built-in values under everything stored: GetSettingsOnly lays them down first when
		/// reading defaults, and SaveSettings compares against them in account saves. Version
		/// defaults to the running program's version.
		/// </summary>
		private static readonly IReadOnlyDictionary<UserSettings, object> _FactoryDefaultSettings = new ReadOnlyDictionary<UserSettings, object>(new Dictionary<UserSettings, object>
		{
			{UserSettings.IncludeSpirometry, true},
			{UserSettings.IncludeECG, true},
			{UserSettings.IncludeABPM, true},
			{UserSettings.IncludeScheduled, true },
			{UserSettings.IncludeArchived, false},
			{UserSettings.COVIU_ClientAllow, false},
			{UserSettings.COVIU_ServerAllow, false},
			{UserSettings.HasBaseLicence, false},
			{UserSettings.AutoStartTests, true},
			{UserSettings.SetRprtHeadingsToSiteName, true},
			{UserSettings.UnitType, UnitEnum.Metric},
			{UserSettings.AutoStartSoftware, (byte)AutoStartSoftwareEnum.YesButMinimized},
			{UserSettings.MinimiseAfterReport, true},
			{UserSettings.HidePDFMessage, false},
			{UserSettings.HideHelpMessage, false },
			{UserSettings.HideArchiveWarning, false},
			{UserSettings.HideUploadWarning, false},
			{UserSettings.DoNotShowEULA, false},
			{UserSettings.UploadLocalDatabases, false},
			{UserSettings.DeviceDescription, string.Empty },
			{UserSettings.DefaultGender, SexEnum.Male},
			{UserSettings.Do_Login_Timeout, false },
			{UserSettings.Login_Timeout_Duration, 5 },
			{UserSettings.Version, FourPartVersion.GetVersionUnsignedLong(Shared.GetVersion())},
			{UserSettings.DeviceIDVersion, (byte)0}
		});
		/// <summary>
		/// Acquire factory defaults into provided dictionary
		/// </summary>
		/// <param name="settings"></param>
		public static void GetFactoryDefaultSettings(Dictionary<UserSettings, object> settings, DatabaseEnum whichSettings = DatabaseEnum.Both)
		{
			// Overwrites any matching keys already in settings.
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));
			foreach (var kvp in _FactoryDefaultSettings)
			{
				// Site selects factory defaults owned by the site database, VALRARIX selects those
				// owned by the VALRARIX database, and Both selects all of them.
				if (((whichSettings & DatabaseEnum.Site) == DatabaseEnum.Site && !VALRARIXDatabaseSettings.Contains(kvp.Key)) || ((whichSettings & DatabaseEnum.VALRARIX) == DatabaseEnum.VALRARIX && VALRARIXDatabaseSettings.Contains(kvp.Key)))
					settings[kvp.Key] = kvp.Value;
			}
		}

		#region Database creation
		/// <summary>
		/// Diagnostic only: logs the row counts of both settings tables in each database, with the
		/// label followed by ": " as a prefix. The site database is counted only when a site ID is
		/// known.
		/// </summary>
		public static void DiagDoSettingsCount(SQLiteCommand cmdVALRARIX, SQLiteCommand cmdSite, string label)
		{
			if (!Shared.IsDiagnostic)
				return;
			bool hasSite = GetSiteID(cmdVALRARIX) != null;
			long keyVALRARIX = SetupVALRARIXCommand(ref cmdVALRARIX);
			long keySite = 0;
			if (hasSite)
				keySite = SetupSiteCommand(ref cmdSite);
			if (!string.IsNullOrEmpty(label))
				label += ": ";
			try
			{
				SetupOpen(keyVALRARIX, cmdVALRARIX);
				cmdVALRARIX.CommandText = "SELECT COUNT(1) FROM [LongSettings];";
				Shared.LoggingNote(4, $"{label}VALRARIX [LongSettings] count: {cmdVALRARIX.ExecuteScalar()}");
				cmdVALRARIX.CommandText = "SELECT COUNT(1) FROM [ShortSettings];";
				Shared.LoggingNote(4, $"{label}VALRARIX [ShortSettings] count: {cmdVALRARIX.ExecuteScalar()}");
			}
			finally
			{
				UnsetupCommand(keyVALRARIX, cmdVALRARIX);
			}
			if (hasSite)
			{
				try
				{
					SetupOpen(keySite, cmdSite);
					cmdSite.CommandText = "SELECT COUNT(1) FROM [LongSettings];";
					Shared.LoggingNote(4, $"{label}Site [LongSettings] count: {cmdSite.ExecuteScalar()}");
					cmdSite.CommandText = "SELECT COUNT(1) FROM [ShortSettings];";
					Shared.LoggingNote(4, $"{label}Site [ShortSettings] count: {cmdSite.ExecuteScalar()}");
				}
				finally
				{
					UnsetupCommand(keySite, cmdSite);
				}
			}
		}
		public static string AdjustSQLForComparison(string sql)
		{
			return SpaceRegex.Replace(CommentRegex.Replace(sql, string.Empty), " ");
		}
		/// <summary>
		/// Creates the table when missing. When present, its stored CREATE text with ';' appended
		/// must equal the expected statement after both are normalised, or the call throws, so the
		/// expected statement needs its trailing ';'. The name is checked by WordRegex (1 to 30
		/// word characters) because it is pasted into the query text.
		/// </summary>
		private static void CreateTableIfNotExist(SQLiteCommand cmd, string tableName, string createTableStatement)
		{
			if (cmd == null)
				throw new ArgumentNullException(nameof(cmd));
			if (tableName == null)
				throw new ArgumentNullException(nameof(tableName));
			if (createTableStatement == null)
				throw new ArgumentNullException(nameof(createTableStatement));
			if (!WordRegex.IsMatch(tableName))
				throw new ArgumentException($"\"{tableName}\" is an invalid table name", nameof(tableName));
			cmd.CommandText = $"SELECT COUNT(1) FROM [sqlite_master] WHERE [type] = 'table' AND [name] = '{tableName}';";
			if ((long)cmd.ExecuteScalar() == 0)
			{
				cmd.CommandText = createTableStatement;
				cmd.ExecuteNonQuery();
				return;
			}
			cmd.CommandText = $"SELECT [sql] FROM [sqlite_master] WHERE [type] = 'table' AND [name] = '{tableName}';";
			string existingSql = cmd.ExecuteScalar() as string;
			if (existingSql == null || string.IsNullOrWhiteSpace(existingSql))
			{
				Shared.LoggingNote(1, $"CreateTableIfNotExist: This shouldn't happen with '{tableName}'");
				throw new InvalidOperationException($"This shouldn't happen with '{tableName}'");
			}
			if (!object.Equals(AdjustSQLForComparison(createTableStatement), AdjustSQLForComparison(existingSql) + ";"))
			{
				Shared.LoggingNote(1, $"CreateTableIfNotExist: Table '{tableName}' has an unexpected design.");
				throw new InvalidOperationException($"Table '{tableName}' has an unexpected design.");
			}
		}
		public static void CreateLocalDatabase()
		{
			// Prepares both databases at start-up. A VALRARIX file without a LongSettings table is
			// treated as new and given the settings tables. For an existing file the site ID is
			// read, an older single-file layout is split into a site file and a fresh VALRARIX
			// file, and rows held by the wrong file mark the settings for redistribution. The site
			// file is then put in WAL mode and each expected table created or checked;
			// redistribution and a normal backup follow once every connection is closed.
			SQLiteConnection conn = null,
				siteConn = null;
			bool redistributeSettings = false,
				splitDatabase = false;
			string siteDatabasePath = null,
				siteID = null;
			bool isNewDatabase = true,
				siteDatabaseExists = false;
			// Quoted names of the VALRARIX-owned settings for the IN lists below, beginning
			// 'Key','SiteKeyHash'.
			string valrarixSettingNames = string.Join(",", Array.ConvertAll(VALRARIXDatabaseSettings, SettingToSingleQuotedString));
			try
			{
				// Foreign keys stay off while tables are created and files are moved.
				conn = new SQLiteConnection(GetConnectionString(false));
				SQLiteCommand cmd = conn.CreateCommand();
				conn.Open();
				// The VALRARIX database uses a rollback journal rather than WAL, so it stays a single
				// file that can be copied or moved.
				cmd.CommandText = "PRAGMA journal_mode=DELETE;";
				cmd.ExecuteNonQuery();
				// TestingDevice is created or checked first, in whichever file sits at
				// DATABASE_LOCATION at this point.
				CreateTableIfNotExist(cmd, "TestingDevice", Resources.CreateTestingDevice);
				cmd.CommandText = "SELECT COUNT(1) FROM [sqlite_master] WHERE [type] = 'table' AND [name] = 'LongSettings';";
				if ((long)cmd.ExecuteScalar() > 0)
					isNewDatabase = false;
				if (!isNewDatabase)
				{
					// GetDBSetting opens its own connection here, beside conn; an empty site ID
					// counts as none.
					siteID = (string)GetDBSetting(UserSettings.Username, true, null);
					if (!string.IsNullOrEmpty(siteID))
					{
						siteDatabasePath = GetSiteDatabasePath(siteID);
						siteDatabaseExists = File.Exists(siteDatabasePath);
						_SiteID = siteID;
					}
					// A Patient table inside the VALRARIX file is the older single-file layout. That
					// file becomes the site database, and a fresh VALRARIX database is created beside
					// it.
					cmd.CommandText = "SELECT COUNT(1) FROM [sqlite_master] WHERE [type] = 'table' AND [name] = 'Patient';";
					if ((long)cmd.ExecuteScalar() > 0)
					{
						if (siteID != null)
							redistributeSettings = true;
						splitDatabase = true;
					}
					// A split needs a site ID to name the new site file and must not overwrite a
					// site file that already exists.
					if (splitDatabase)
					{
						if (siteID == null)
							throw new InvalidOperationException("Must have a site id to split the database");
						if (siteDatabaseExists)
							throw new InvalidOperationException("Cannot split database if site db already exists");
					}
					if (siteID != null)
					{
						if (!redistributeSettings)
						{
							// Any settings row not owned by the VALRARIX database, or any VALRARIX-owned
							// row in the site database, means the two files need their settings
							// redistributed.
							cmd.CommandText = $"SELECT COUNT(1) FROM [LongSettings] WHERE [Setting] NOT IN ({valrarixSettingNames});";
							if ((long)cmd.ExecuteScalar() > 0)
								redistributeSettings = true;
						}
						if (!redistributeSettings)
						{
							cmd.CommandText = $"SELECT COUNT(1) FROM [ShortSettings] WHERE [Setting] NOT IN ({valrarixSettingNames});";
							if ((long)cmd.ExecuteScalar() > 0)
								redistributeSettings = true;
						}
						// Only when the VALRARIX file showed no stray rows is the site file opened
						// to look for VALRARIX-owned rows.
						if (!redistributeSettings & siteDatabaseExists)
						{
							siteConn = new SQLiteConnection(GetSiteConnectionString(false, siteID));
							SQLiteCommand cmdSite = siteConn.CreateCommand();
							siteConn.Open();
							cmdSite.CommandText = $"SELECT COUNT(1) FROM [LongSettings] WHERE [Setting] IN ({valrarixSettingNames});";
							if ((long)cmdSite.ExecuteScalar() > 0)
								redistributeSettings = true;
							if (!redistributeSettings)
							{
								cmdSite.CommandText = $"SELECT COUNT(1) FROM [ShortSettings] WHERE [Setting] IN ({valrarixSettingNames});";
								if ((long)cmdSite.ExecuteScalar() > 0)
									redistributeSettings = true;
							}
							siteConn.Close();
							siteConn = null;
						}
					}
					if (splitDatabase)
					{
						Shared.LoggingNote(2, "CreateLocalDatabase doing swap");
						// conn is closed before the move, because the file is moved out from under
						// it.
						conn.Close();
						conn = null;
						MoveCommonFile(DATABASE_LOCATION, siteDatabasePath);
						siteDatabaseExists = true;
						// The new VALRARIX file gets only the two settings tables; the moved file,
						// now the site database, keeps everything else it held.
						conn = new SQLiteConnection(GetConnectionString(false));
						cmd = conn.CreateCommand();
						conn.Open();
						cmd.CommandText = "PRAGMA journal_mode=DELETE;";
						cmd.ExecuteNonQuery();
						cmd.CommandText = Resources.CreateLongSettings;
						cmd.ExecuteNonQuery();
						cmd.CommandText = Resources.CreateShortSettings;
						cmd.ExecuteNonQuery();
					}
				}
				else
				{
					cmd.CommandText = Resources.CreateLongSettings;
					cmd.ExecuteNonQuery();
					cmd.CommandText = Resources.CreateShortSettings;
					cmd.ExecuteNonQuery();
				}
				conn.Close();
				conn = null;
				if (siteID != null)
				{
					conn = new SQLiteConnection(GetSiteConnectionString(false, siteID));
					cmd = conn.CreateCommand();
					conn.Open();
					// The site file is switched to WAL before its tables are checked;
					// BackupDatabase folds the log back in before copying it.
					cmd.CommandText = "PRAGMA journal_mode=WAL;";
					cmd.ExecuteNonQuery();
					CreateTableIfNotExist(cmd, "LongSettings", Resources.CreateLongSettings);
					CreateTableIfNotExist(cmd, "ShortSettings", Resources.CreateShortSettings);
					CreateTableIfNotExist(cmd, "Patient", Resources.CreatePatient);
					CreateTableIfNotExist(cmd, "ScheduledTest", Resources.CreateScheduledTest);
					CreateTableIfNotExist(cmd, "Test", Resources.CreateTest);
					CreateTableIfNotExist(cmd, "TestFile", Resources.CreateTestFile);
					CreateTableIfNotExist(cmd, "ECG", Resources.CreateECG);
					CreateTableIfNotExist(cmd, "Spirometry", Resources.CreateSpirometry);
					CreateTableIfNotExist(cmd, "SiteDetails", Resources.CreateSiteDetails);
					CreateTableIfNotExist(cmd, "UploadPatientIntent", Resources.CreateUploadPatientIntent);
				}
			}
			finally
			{
				if (conn != null)
					conn.Close();
				if (siteConn != null)
					siteConn.Close();
			}
			// Redistribution runs only after every connection here is closed, because it replaces
			// both files.
			if (redistributeSettings)
			{
				Shared.LoggingNote(2, "CreateLocalDatabase doing redist. settings");
				RedistributeDatabaseSettings(siteID);
				DiagDoSettingsCount(null, null, "locB");
			}
			// An IOException from the backup is logged and does not stop the method; other
			// exceptions propagate.
			try
			{
				Shared.LoggingNote(3, $"before backup: {HandledParameters.Count}");
				BackupDatabase(false, null);
				Shared.LoggingNote(3, $"after backup: {HandledParameters.Count}");
			}
			catch (IOException)
			{
				Shared.LoggingNote(3, $"after backup failed: {HandledParameters.Count}");
			}
		}
		#endregion
	}
}
