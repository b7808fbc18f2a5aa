/*
 * Connects this program to a cloud SQL service to log in, choose a client device, schedule tests,
 * check and list tests, and download test files. Login computes the shared HashKey, a SHA-512
 * digest of the generated key, and caches the site ID in Settings. The other public methods call
 * Login when HashKey is null, then pass Settings.SiteID and HashKey to server procedures or
 * functions. ChooseVALRARIXDevice rebuilds a device index that GetClientDevice reads, and
 * last-used times are kept in a map saved to a text file. GetTestInfo stores its template in a
 * static field that CompareByLike reads while sorting, and DownloadAll runs DownloadTest on each
 * test that GetTestInfo lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms;

using BobsMethods;
using CloudSql;

namespace VALRARIX.Server {
	public static class Cloud {
		/// <summary>
		/// Matches a backtick-quoted constraint name such as `FK_UserSettings_Device` anywhere in
		/// an error message. Login treats such a match as the server not knowing this device.
		/// </summary>
		private static readonly Regex rgxSettingDeviceFK = new Regex(@"\`FK_\w+Settings_Device\`");
		/// <summary>
		/// Raised only when Login runs its full path to the end; the early return for an already
		/// cached site ID does not raise it.
		/// </summary>
		public static event Action LoggedIn = null;
		/// <summary>
		/// Holds the 64-byte SHA-512 digest of the generated key. Other methods treat null as "log
		/// in first". Login assigns it on each pass of its loop before asking the server, so a
		/// non-null value shows that a hash was computed, not that the server accepted it.
		/// </summary>
		public static byte[] HashKey = null;

		/// <summary>
		/// Keyed by FormattedUserID. ChooseVALRARIXDevice clears and refills it on each call, and
		/// every access holds _ClientDeviceIndexLock.
		/// </summary>
		private static Dictionary<string, EvlaLorDevice> EvlaLorDeviceIndex = new Dictionary<string, EvlaLorDevice>();
		/// <summary>
		/// Do not do anything other than lock on this object.
		/// </summary>
		private static object _ClientDeviceIndexLock = new object();
		/// <summary>
		/// Returns null for an unknown ID, and also before ChooseVALRARIXDevice has filled the
		/// index in this process.
		/// </summary>
		public static EvlaLorDevice GetClientDevice(string userID) {
			lock(_ClientDeviceIndexLock) {
				if(EvlaLorDeviceIndex.TryGetValue(userID, out EvlaLorDevice clientDevice)) {
					return clientDevice;
				}
			}
			return null;
		}

		/// <summary>
		/// Maps a formatted device user ID to its last-used UTC time. It is loaded from the file on
		/// first read, and every access locks the dictionary itself.
		/// </summary>
		private static Dictionary<string, DateTime> ClientDeviceLastUsedIndex = new Dictionary<string, DateTime>();
		private static readonly string TargetDeviceListFilePath = Path.Combine(Settings.USER_DATA_FOLDER, "TargetDeviceList.txt");
		private static bool _ClientDeviceLastUsedIndex_WasPopulated = false;
		/// <summary>
		/// Reads one entry per line in the form "key:ticks", the same form
		/// SaveClientDeviceLastUsedIndex writes. A missing file leaves the map empty.
		/// </summary>
		private static void PopulateClientDeviceLastUsedIndex() {
			// Note: These operations on ClientDeviceLastUsedIndex are not locked because they are done only in the
			// functions that lock.
			ClientDeviceLastUsedIndex.Clear();
			if(File.Exists(TargetDeviceListFilePath)) {
				try {
					using(StreamReader reader = new StreamReader(TargetDeviceListFilePath)) {
						string line = reader.ReadLine();
						// Reading stops at the first empty line as well as at end of file, so
						// entries after a blank line are ignored. A short line or bad tick text
						// throws out of this method with the populated flag still false, so the
						// next read tries again.
						while((line != null) && (line.Length > 0)) {
							// The key is taken as exactly 9 characters, which is the length of a
							// FormattedUserID for a 4-byte user ID (8 hex digits plus a dash).
							// Index 9 holds the ':' separator, so the ticks start at index 10.
							string key = line.Substring(0, 9);
							long ticks = long.Parse(line.Substring(10));
							// Ticks are saved in UTC, so they are rebuilt with the Utc kind to
							// give back the same instant.
							ClientDeviceLastUsedIndex[key] = new DateTime(ticks, DateTimeKind.Utc);
							line = reader.ReadLine();
						}
					}
				} catch(FileNotFoundException) {
					Shared.LoggingNote(Shared.DebugLevel.WARN, "PopulateClientDeviceLastUsedIndex: file suddenly ceased existing");
					ClientDeviceLastUsedIndex.Clear();
				}
			}
			// Set even when the file is absent, so later reads do not go back to the disk.
			_ClientDeviceLastUsedIndex_WasPopulated = true;
		}
		/// <summary>
		/// Note that this is not locked, and this is used within functions that lock for safety.
		/// </summary>
		private static void SaveClientDeviceLastUsedIndex() {
			// Rewrites the whole file from the in-memory map on each save, replacing its earlier
			// content.
			using(StreamWriter writer = new StreamWriter(TargetDeviceListFilePath)) {
				foreach(KeyValuePair<string, DateTime> lastSeen in ClientDeviceLastUsedIndex) {
					// ToUniversalTime leaves Utc values unchanged and converts Local or
					// Unspecified values, so every stored tick count is in UTC.
					writer.WriteLine("{0}:{1}", lastSeen.Key, lastSeen.Value.ToUniversalTime().Ticks);
				}
			}
		}
		/// <summary>
		/// Loads the map on its first use, then answers from memory. It returns null when the ID
		/// has no entry.
		/// </summary>
		private static DateTime? GetClientDeviceLastUsedDate(string userID) {
			bool lastUsedInIndex = false;
			DateTime lastUsed;
			// Both last-used methods lock on the dictionary itself, not on _ClientDeviceIndexLock.
			// ChooseVALRARIXDevice calls in here while holding _ClientDeviceIndexLock, so the order
			// is always index lock first, then dictionary lock.
			lock(ClientDeviceLastUsedIndex) {
				if(!_ClientDeviceLastUsedIndex_WasPopulated) {
					PopulateClientDeviceLastUsedIndex();
				}
				lastUsedInIndex = ClientDeviceLastUsedIndex.TryGetValue(userID, out lastUsed);
			}
			if(lastUsedInIndex) {
				return lastUsed;
			}
			return (DateTime?)null;
		}
		/// <summary>
		/// A null date removes the entry and any other date stores it. Either way the whole map is
		/// written to the file before the lock is released.
		/// </summary>
		internal static void SetClientDeviceLastUsedDate(string userID, DateTime? date) {
			lock(ClientDeviceLastUsedIndex) {
				if(date == null) {
					ClientDeviceLastUsedIndex.Remove(userID);
				} else {
					ClientDeviceLastUsedIndex[userID] = date.Value;
				}
				SaveClientDeviceLastUsedIndex();
			}
		}

		/// <summary>
		/// Silent never shows a form and returns false when the login form would be needed. GUI
		/// shows the form only when no credential file is found. GUIMandatory shows it even when a
		/// file supplies the credentials.
		/// </summary>
		public enum LoginUIEnum {
			Silent = 0,
			GUI = 1,
			GUIMandatory = 2,
		}

		/// <summary>
		/// Mutable holder that Login shares with LoginForm, so values filled in by the form are
		/// seen by Login. Login zeroes GeneratedKey when it finishes, and IsWindowsUserEncrypted is
		/// passed on to Logout to pick which credential file to delete.
		/// </summary>
		internal class CredentialsSet {
			public string SiteID;
			public byte[] GeneratedKey;
			public bool? IsWindowsUserEncrypted;
			public CredentialsSet(string siteID, byte[] generatedKey, bool? isWindowsUserEncrypted) {
				SiteID = siteID;
				GeneratedKey = generatedKey;
				IsWindowsUserEncrypted = isWindowsUserEncrypted;
			}
		}

		/// <summary>
		/// Logs into the cloud using the user's setup or particular userinput (depending on userInputLevel)
		/// </summary>
		/// <param name="userInputLevel">userInputLevel specifies how much GUI interaction is allowed in Login</param>
		/// <returns><c>true</c> if the Login attempt was successful, <c>false</c> otherwise.</returns>
		public static bool Login(LoginUIEnum userInputLevel = LoginUIEnum.GUI) {
			Shared.LoggingNote(Shared.DebugLevel.INFO, "Login() Start");
			// this all has been separated by the SetSiteID function, look there to check for consistency
			if(Settings.SiteID != null) {
				Shared.LoggingNote(Shared.DebugLevel.INFO, "Login() Already logged in; Return true");
				return true;
			}
			Settings.ClearOldLogs();
			Settings.GetSettings();

			// check if key settings are good (e.g. User has changed since settings a week old)
			bool isDeviceEnclouded = true; // we smugly assume it is (in the anti-optimistic way that most people aren't)
			try {
				Settings.SyncroniseSettings();
			} catch(CloudSqlException exc) {
				// A message matching the FK_...Settings_Device constraint means the server does
				// not know this device, whether it arrives directly or in an AggregateException.
				if(rgxSettingDeviceFK.IsMatch(exc.Message)) {
					isDeviceEnclouded = false;
				} else {
					// Any other cloud error escapes Login before credentials are read.
					throw;
				}
			} catch(AggregateException exc) {
				// Handle rethrows an AggregateException holding every inner exception the
				// predicate returns false for. So any inner error other than the device
				// foreign-key error still escapes Login.
				exc.Handle(e => {
					Shared.FileNote("Ag exception type: {0}", e.GetType().Name);
					if((e is CloudSqlException) && rgxSettingDeviceFK.IsMatch(e.Message)) {
						isDeviceEnclouded = false; // wishful thinking, i know
						return true;
					}
					return false;
				});
			}
			// see if there's a file containing your credentials, and attempt to send them to the server
			// but only if the device checks out (because otherwise one would needlessly get a fatal error
			if(!isDeviceEnclouded && Settings.GetCredentialsFromFile(out string wrpUser, out byte[] wrpGenKey, out bool wrpUserIsFileOwner)) {
				try {
					if(!RegisterServer(wrpUser, wrpGenKey)) {
						Logout(wrpUserIsFileOwner);
					}
				} catch(CloudSqlException exc) {
					Shared.ReportError(exc, false, "", false);
					Shared.LoggingNote(Shared.DebugLevel.ERROR, false, "Login() ended with false (couldn't resend device information)");
					return false;
				} finally {
					// Zeroes the key read from the file whether registration succeeds, fails or
					// throws.
					Array.Clear(wrpGenKey, 0, wrpGenKey.Length);
				}
			}
			Settings.GetSettings(); // if the device was registered this time, we need to update the settings (to not be consider "new" anymore)
			if(!Shared.IsSystemUser && !Directory.Exists(Settings.DEFAULT_UPLOAD_FOLDER)) {
				Directory.CreateDirectory(Settings.DEFAULT_UPLOAD_FOLDER);
			}

			// actually try to login
			CredentialsSet wrpCredentials = new CredentialsSet(null, null, null);

			// Returns true only for OK. Abort is turned into a CloudSqlException, which leaves
			// Login while the outer finally still clears the key.
			bool ShowLoginUI() {
				DialogResult loginResult;
				using(LoginForm frm = new LoginForm(wrpCredentials)) {
					frm.Shown += (s, e) => Settings.HideSplashAsync();
					loginResult = frm.ShowDialog();
				}
				if(loginResult == DialogResult.Abort) {
					throw new CloudSqlException("Couldn't sync with cloud");
				}
				return loginResult == DialogResult.OK;
			}

			try {
				// The loop repeats only when credentials from a file are rejected: Logout deletes
				// that file and the next pass tries again. Every other path returns, throws or
				// breaks.
				while(true) {
					bool isLoginRequiresGUI = false;
					// this happens where:
					// - a registry user exists on this machine; force validation
					// - no user logged yet (no file or registry)
					if(!Settings.GetCredentialsFromFile(out string fileSiteID, out byte[] fileGeneratedKey, out bool fileIsWindowsUserEncrypted)) {
						isLoginRequiresGUI = true;
						if(userInputLevel == LoginUIEnum.Silent) {
							Shared.LoggingNote(Shared.DebugLevel.DEBUG, false, "Login ended with false (GUI required to accept credentials)");
							return false;
						} else if(!ShowLoginUI()) {
							return false;
						}
					} else {
						wrpCredentials.SiteID = fileSiteID;
						wrpCredentials.GeneratedKey = fileGeneratedKey;
						wrpCredentials.IsWindowsUserEncrypted = fileIsWindowsUserEncrypted;
						// The file's values are placed in wrpCredentials before the form is shown,
						// and whatever the form leaves there is what gets sent.
						if(userInputLevel == LoginUIEnum.GUIMandatory) { // if user logged in through GUI, don't keep asking for credentials
							isLoginRequiresGUI = true;
							if(!ShowLoginUI()) {
								return false;
							}
						}
					}
					if(userInputLevel != LoginUIEnum.Silent) {
						Settings.ShowSplashAsync("Logging in");
					}
					// prepare database calls
					CloudSqlParameter inUser = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20) { Value = wrpCredentials.SiteID };
					CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64);
					// SHA-512 yields 64 bytes, which matches the Binary(64) parameter. Only this
					// digest is sent; the raw generated key stays local.
					using(SHA512Managed hashProvider = new SHA512Managed()) {
						inHashKey.Value = hashProvider.ComputeHash(wrpCredentials.GeneratedKey);
					}
					if(userInputLevel == LoginUIEnum.Silent) {
						Shared.LoggingNote(Shared.DebugLevel.DEBUG, false, "before hashKey set");
					}
					HashKey = (byte[])inHashKey.Value;

					// get encrypted password key
					byte[] enEncryptedPasswordKey;
					try {
						// The cast yields null when the function returns a NULL or non-binary
						// value, and the code below treats null as rejected credentials.
						enEncryptedPasswordKey = CloudSqlMisc.OpenScalar("SELECT `GetPasswordKey`(@Username, @HashKey);", null, inUser, inHashKey) as byte[];
					} catch(CloudSqlException exc) {
						Shared.ReportError(exc, false, "", false);
						Shared.LoggingNote(Shared.DebugLevel.ERROR, false, "Login() ended with false (Couldn't get the password key)");
						return false;
					}

					// if the login was unsuccessful, and there's no chance of creating an alternative source of credentials, log out
					if(enEncryptedPasswordKey == null) {
						// Credentials that came from the form are not retried, so the form is not
						// shown again in a loop.
						if(isLoginRequiresGUI) {
							Shared.LoggingNote(Shared.DebugLevel.ERROR, "Login() ended with false (credentials (already validated in CloudForm) are not valid from the Cloud)");
							return false;
						} else {
							Shared.LoggingNote(Shared.DebugLevel.INFO, "Login() invalid credentials");
							Logout(wrpCredentials.IsWindowsUserEncrypted);
						}
					} else {
						// Moves the server's record of this device from the old computer ID to the
						// current one. If the two IDs are equal, only the version is recorded. If
						// the server does not report success, the version stays unset and the
						// update is tried again at the next login.
						if(Settings.GetSetting(Settings.SettingsEnum.DeviceIDVersion) as byte? != 1) {
							if(Shared.ComputerID.SequenceEqual(Shared.OldComputerID)) {
								Settings.SetSetting(Settings.SettingsEnum.DeviceIDVersion, (byte)1);
								Settings.SaveSettings();
							} else {
								CloudSqlParameter inOldDeviceID = new CloudSqlParameter("@OldDeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.OldComputerID };
								CloudSqlParameter inDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
								CloudSqlParameter inProgram = new CloudSqlParameter("@Program", CloudSqlDbType.VarChar, 15) { Value = "valrarix-server" };
								// Starts as sbyte 0 because the check below casts the returned
								// value to sbyte.
								CloudSqlParameter outSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = ParameterDirection.Output, Value = (sbyte)0 };

								CloudSqlMisc.OpenNonQuery("UpdateDeviceID", null, inUser, inHashKey, inProgram, inOldDeviceID, inDeviceID, outSuccess);

								if((sbyte)outSuccess.Value == 1) {
									Settings.SetSetting(Settings.SettingsEnum.DeviceIDVersion, (byte)1);
									Settings.SaveSettings();
								}
							}
						}

						// store the login information in the cache
						Settings.SetSiteID(wrpCredentials.SiteID, wrpCredentials.IsWindowsUserEncrypted, Misc.Decrypt(enEncryptedPasswordKey, wrpCredentials.GeneratedKey, false));
						break;
					}
				}
			} finally {
				// Runs on every exit from the loop, so the generated key is zeroed after its one
				// use at SetSiteID and on every failure path.
				if(wrpCredentials.GeneratedKey != null) {
					Array.Clear(wrpCredentials.GeneratedKey, 0, wrpCredentials.GeneratedKey.Length);
				}
			}
			// Shows the expiry reminders only when a UI is allowed. For each date, a past date
			// gives the "has expired" message and a date within one month of now gives the dated
			// warning; for example, an expiry 20 days ahead gives the warning. The empty catch
			// keeps any sync or reminder failure from failing a login that has already succeeded.
			if(userInputLevel != LoginUIEnum.Silent) {
				try {
					Settings.SyncroniseSettings();
					// The type pattern skips the reminder when the date setting is missing or not
					// a DateTime. A missing reminder flag would throw on the bool cast and be
					// absorbed by the catch below.
					if(Settings.GetSetting(Settings.SettingsEnum.AccountExpiryDate) is DateTime acExpiry && (bool)Settings.GetSetting(Settings.SettingsEnum.AccountExpiryReminderOn)) {
						if(acExpiry < DateTime.UtcNow) {
							using(ReminderForm rmf = new ReminderForm("Your VALRARIX has expired.\n\n To continue using this service, please contact VALRARIX Support on 1300 000 000.", Settings.SettingsEnum.AccountExpiryReminderOn)) {
								rmf.ShowDialog();
							}
						} else if(acExpiry < DateTime.UtcNow.AddMonths(1)) {
							using(ReminderForm rmf = new ReminderForm(string.Format("Your VALRARIX account will expire on the {0}.\n\nIf you wish to continue this service without impact, please contact VALRARIX Support on 1300 000 000.", acExpiry.ToString("D")), Settings.SettingsEnum.AccountExpiryReminderOn)) {
								rmf.ShowDialog();
							}
						}
					}
					if(Settings.GetSetting(Settings.SettingsEnum.SupportExpiryDate) is DateTime supExpiry && (bool)Settings.GetSetting(Settings.SettingsEnum.SupportExpiryReminderOn)) {
						if(supExpiry < DateTime.UtcNow) {
							using(ReminderForm rmf = new ReminderForm("Your VALRARIX premium support has expired.\n\n To continue using this service, please contact VALRARIX Support on 1300 000 000.", Settings.SettingsEnum.SupportExpiryReminderOn)) {
								rmf.ShowDialog();
							}
						} else if(supExpiry < DateTime.UtcNow.AddMonths(1)) {
							using(ReminderForm rmf = new ReminderForm(string.Format("Your VALRARIX premium support will expire on the {0}.\n\nIf you wish to continue this service without impact, please contact VALRARIX Support on 1300 000 000.", supExpiry.ToString("D")), Settings.SettingsEnum.SupportExpiryReminderOn)) {
								rmf.ShowDialog();
							}
						}
					}
				} catch { }
			}
			LoggedIn?.Invoke();
			Shared.LoggingNote(Shared.DebugLevel.INFO, "Login() ended with true");
			return true;
		}
		/// <summary>
		/// A null argument means there is no credential file to delete. Clearing the site ID makes
		/// the next Login run the full path; HashKey is left as it was.
		/// </summary>
		internal static void Logout(bool? isUserFile) {
			Shared.LoggingNote(Shared.DebugLevel.INFO, "Logout({0})", !isUserFile.HasValue ? "null" : isUserFile.Value.ToString());
			if(isUserFile.HasValue) {
				Settings.DeleteCredentialFiles(isUserFile.Value);
			}
			Settings.SetSiteID(null, null, null);
		}

		/// <summary>
		/// `templateTest does not need its `ID` property set.
		/// </summary>
		public static List<ScheduledTest> GrabTest(ScheduledTest templateTest) {
			Shared.LoggingNote(Shared.DebugLevel.INFO, "GrabTest(ScheduledTest)");
			if(HashKey == null && !Login(LoginUIEnum.GUI)) {
				return null;
			}
			Wrapper<List<ScheduledTest>> wrpResult = new Wrapper<List<ScheduledTest>>(null);
			using(Form form = (templateTest == null) ? (Form)new CloudForm(templateTest, wrpResult) : (Form)new TestListForm(templateTest, wrpResult)) {
				form.Shown += (s, e) => Settings.HideSplashAsync();
				form.ShowDialog();
			}
			Shared.LoggingNote(Shared.DebugLevel.INFO, "GrabTest(ScheduledTest) Ends");
			return wrpResult.Value;
		}

		public enum ChooseVALRARIXDeviceResultEnum {
			Canceled,
			DeviceChosen,
			ImportNow,
		}
		/// <summary>
		/// Requires a test with no TargetMachineID and a non-blank EMR. It logs in if needed, loads
		/// the site's client devices from the server into the shared index, marks last-used dates,
		/// and lets the user pick a device. Only the DeviceChosen result writes
		/// test.TargetMachineID.
		/// </summary>
		public static ChooseVALRARIXDeviceResultEnum ChooseVALRARIXDevice(ScheduledTest test) {
			if(test == null) {
				throw new ArgumentNullException(nameof(test));
			}
			if(test.TargetMachineID != null) {
				throw new ArgumentException(nameof(test.TargetMachineID) + " property of test parameter must not yet be set");
			}
			if(HashKey == null && !Login(LoginUIEnum.GUI)) {
				return ChooseVALRARIXDeviceResultEnum.Canceled;
			}
			CloudSqlConnection conn = new CloudSqlConnection();
			CloudSqlCommand comm = new CloudSqlCommand { Connection = conn };
			if(string.IsNullOrWhiteSpace(test.EMR)) {
				throw new InvalidOperationException("EMRSoftware is expected to be set");
			}

			CloudSqlParameter inSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.SiteID };
			comm.Parameters.Add(inSiteID);
			CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = HashKey };
			comm.Parameters.Add(inHashKey);
			CloudSqlParameter outSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Value = (sbyte)0, Direction = ParameterDirection.Output };
			comm.Parameters.Add(outSuccess);

			try {
				conn.Open();
				comm.CommandText = "CALL `GetEvlaLorDevices`(@SiteID, @HashKey, @Success);";
				List<EvlaLorDevice> clientDevices;
				CloudSqlDataReader reader = comm.ExecuteReader();
				// While this lock is held the index is cleared and refilled, so GetClientDevice
				// waits and then sees the complete new set rather than a partial one.
				lock(_ClientDeviceIndexLock) {
					string lastTargetDevice = (string)Settings.GetSetting(Settings.SettingsEnum.LastTargetDevice);
					EvlaLorDeviceIndex.Clear();
					while(reader.Read()) {
						EvlaLorDevice clientDevice = new EvlaLorDevice((byte[])reader["DeviceID"], (byte[])reader["UserID"]);
						// A NULL or empty nickname becomes null, so ToString then shows only the
						// formatted ID.
						clientDevice.NickName = (reader["NickName"] == DBNull.Value || ((byte[])reader["NickName"]).Length == 0) ? null : Encoding.UTF8.GetString((byte[])reader["NickName"]);
						DateTime? lastUsed = GetClientDeviceLastUsedDate(clientDevice.FormattedUserID);
						if(lastUsed != null) {
							clientDevice.LastUsed = lastUsed;
						} else if(object.Equals(clientDevice.FormattedUserID, lastTargetDevice)) {
							clientDevice.LastUsed = DateTime.MinValue;
						}
						// Add throws on a duplicate formatted ID. The catch below reports it and
						// returns Canceled.
						EvlaLorDeviceIndex.Add(clientDevice.FormattedUserID, clientDevice);
					}
					clientDevices = EvlaLorDeviceIndex.Values.ToList();
				}
				string valrarixSoftDefault = null;
				// Picks the default text passed to the device form by test type; any other type
				// leaves it null.
				switch(test.Type) {
					case ScheduledTest.TypeEnum.ECG:
						valrarixSoftDefault = "Starting electrocardiogram";
						break;
					case ScheduledTest.TypeEnum.Spirometry:
						valrarixSoftDefault = "Starting spirometry";
						break;
					case ScheduledTest.TypeEnum.ABPM:
						valrarixSoftDefault = "Starting ABPM";
						break;
				}
				using(ClientDeviceForm frm = new ClientDeviceForm(valrarixSoftDefault, clientDevices)) {
					frm.Shown += (o, s) => Settings.HideSplashAsync();
					if(frm.ShowDialog() == DialogResult.Cancel) {
						Shared.LoggingNote(Shared.DebugLevel.WARN, "ChooseVALRARIXDevice: User cancelled");
						return ChooseVALRARIXDeviceResultEnum.Canceled;
					}
					// ImportNow is checked before the device choice, so it wins even if a device
					// was selected.
					if(frm.DoImportNow) {
						return ChooseVALRARIXDeviceResultEnum.ImportNow;
					}
					test.TargetMachineID = frm.DeviceChoice.FormattedUserID;
					return ChooseVALRARIXDeviceResultEnum.DeviceChosen;
				}
			} catch(Exception x) {
				Shared.ReportMessage(x.ToString(), true);
				return ChooseVALRARIXDeviceResultEnum.Canceled;
			} finally {
				// Closes the connection on every exit, including the returns inside the using
				// block.
				conn?.Close();
			}
		} // ChooseEvlaLorDevice

		public class EvlaLorDevice {
			public readonly byte[] ID;
			public string NickName;
			public DateTime? LastUsed;

			public readonly byte[] UserID;
			private string _FormattedUserID = null;
			/// <summary>
			/// Built once and then cached, since UserID is readonly. It is the hex text of UserID
			/// with a dash after the fourth character; for example, hex "AB12CD34" becomes
			/// "AB12-CD34". This is the key used by both indexes and the file.
			/// </summary>
			public string FormattedUserID {
				get {
					if(_FormattedUserID == null) {
						string tmp = Misc.bin2hex(UserID);
						_FormattedUserID = tmp.Substring(0, 4) + "-" + tmp.Substring(4);
					}
					return _FormattedUserID;
				}
			}

			public EvlaLorDevice(byte[] id, byte[] userID) {
				ID = id;
				UserID = userID;
			}
			/// <summary>
			/// Gives "Nickname (AB12-CD34)" or just "AB12-CD34". ScheduleTest's splash text uses
			/// this through string.Format.
			/// </summary>
			public override string ToString() {
				return (NickName == null) ? FormattedUserID : NickName + " (" + FormattedUserID + ")";
			}
		}

		/// <summary>
		/// Assumes that `test` its `ID` and `DateComplete` properties are set. See `ScheduledTest`
		/// documentation for details,
		/// </summary>
		/// <returns>False if it was not successfully scheduled</returns>
		/// <exception cref="ArgumentNullException"></exception>
		public static bool ScheduleTest(ScheduledTest test, bool allowUI) {
			// The target device must already be chosen (for example by ChooseVALRARIXDevice), and
			// EMR must be non-blank. The EMR check throws after a login attempt and outside the
			// try, so that exception reaches the caller.
			if(test == null) {
				throw new ArgumentNullException("test");
			}
			if(test.TargetMachineID == null) {
				throw new ArgumentException($"{nameof(test.TargetMachineID)} property of test must be set", nameof(test));
			}
			if(HashKey == null && !Login(LoginUIEnum.GUI)) {
				return false;
			}
			Shared.LoggingNote(Shared.DebugLevel.INFO, "ScheduleTest(" + Misc.WriteStringOrNull(test.ID) + ")");
			CloudSqlConnection conn = new CloudSqlConnection();
			CloudSqlCommand scheduleTestComm = new CloudSqlCommand { Connection = conn };
			if(string.IsNullOrWhiteSpace(test.EMR)) {
				throw new InvalidOperationException("EMRSoftware is expected to be set");
			}

			CloudSqlParameter inUser = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.SiteID };
			scheduleTestComm.Parameters.Add(inUser);
			CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = HashKey };
			scheduleTestComm.Parameters.Add(inHashKey);
			CloudSqlParameter inEMRID = new CloudSqlParameter("@EMRID", CloudSqlDbType.VarChar, 25) { Value = test.EMRID };
			scheduleTestComm.Parameters.Add(inEMRID);
			CloudSqlParameter inEMR = new CloudSqlParameter("@EMRSoftware", CloudSqlDbType.VarChar, 20) { Value = test.EMR };
			scheduleTestComm.Parameters.Add(inEMR);
			CloudSqlParameter inDetails = new CloudSqlParameter("@Details", CloudSqlDbType.VarBinary, 272);
			// Details are encrypted locally with Shared.GetKey, so the server stores only
			// ciphertext, sized here as VarBinary(272).
			using(RijndaelManaged rmKey = Misc.GetRijndael(Shared.GetKey.Invoke(), null)) {
				inDetails.Value = Misc.Encrypt(test.Details, rmKey, true);
			}
			scheduleTestComm.Parameters.Add(inDetails);
			CloudSqlParameter inIdentityHash = new CloudSqlParameter("@IdentityHash", CloudSqlDbType.Binary, 64) { Value = test.IdentityHash };
			scheduleTestComm.Parameters.Add(inIdentityHash);
			CloudSqlParameter inType = new CloudSqlParameter("@TestType", CloudSqlDbType.VarChar, 10) { Value = test.Type.ToString() };
			scheduleTestComm.Parameters.Add(inType);
			CloudSqlParameter inTargetMachineID = new CloudSqlParameter("@TargetMachineID", CloudSqlDbType.VarChar, 10) { Value = test.TargetMachineID };
			scheduleTestComm.Parameters.Add(inTargetMachineID);
			CloudSqlParameter outSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Value = (sbyte)0, Direction = ParameterDirection.Output };
			scheduleTestComm.Parameters.Add(outSuccess);

			try {
				conn.Open();
				if(allowUI) {
					// GetClientDevice returns null when the device is not in the index, and
					// string.Format then writes an empty name.
					Settings.ShowSplashAsync("Launching " + test.Type.ToString().ToLower(), string.Format("Transferring data to VALRARIX Client on {0}", GetClientDevice(test.TargetMachineID)));
				}
				scheduleTestComm.CommandText = "CALL `ScheduleTest4`(@SiteID, @HashKey, @EMRID, @EMRSoftware, @Details, @IdentityHash, @TestType, @TargetMachineID, @Success);";
				scheduleTestComm.ExecuteNonQuery();
				// Any Success value below 1 is a failure; -3 gets the duplicate-data note and
				// other values show their number. Both paths report the failure and return false.
				if((sbyte)outSuccess.Value < 1) {
					Shared.ReportMessage(string.Format("Adding Scheduled Test failed ({0})", outSuccess.Value), true);
					if((sbyte)outSuccess.Value == -3) {
						Misc.Note("Scheduling of test failed due to duplicate data issue");
					} else {
						Misc.Note("Scheduling of test failed ({0})", outSuccess.Value);
					}
					return false;
				}
			} catch(Exception x) {
				Shared.ReportMessage(x.ToString(), true);
				return false;
			} finally {
				conn?.Close();
			}
			Shared.LoggingNote(Shared.DebugLevel.INFO, "ScheduleTest({0}) successful", test.ID);
			return true;
		}


		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="UnauthorizedAccessException">Wrong SiteID/Password combination</exception>
		public static void HasTest(ref ScheduledTest patient, ScheduledTest.TypeEnum type, out bool hasScheduledTest, out int possibleMatches, out int definiteMatches) {
			// Calls Login on each use, which returns at once when a site ID is cached. The server
			// call fills the three outputs and patient.ID. There is no catch, so server errors and
			// the Success checks below reach the caller after the connection is closed.
			if(patient == null) {
				throw new ArgumentNullException(nameof(patient));
			}
			Shared.LoggingNote(Shared.DebugLevel.INFO, "HasTest");
			// can't proceed without login
			if(!Login(LoginUIEnum.GUI)) {
				throw new InvalidOperationException("Was not able to log in (and wasn't already logged in)");
			}
			CloudSqlConnection conn = new CloudSqlConnection();
			CloudSqlCommand comm = new CloudSqlCommand { Connection = conn };
			CloudSqlParameter inSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.SiteID };
			comm.Parameters.Add(inSiteID);
			CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = HashKey };
			comm.Parameters.Add(inHashKey);
			// A null EMRID is sent as SQL NULL rather than left unset.
			CloudSqlParameter inEMRID = new CloudSqlParameter("@EMRID", CloudSqlDbType.VarChar, 25) { Value = (object)patient.EMRID ?? DBNull.Value };
			comm.Parameters.Add(inEMRID);
			CloudSqlParameter inIdentityHash = new CloudSqlParameter("@IdentityHash", CloudSqlDbType.Binary, 64) { Value = patient.IdentityHash };
			comm.Parameters.Add(inIdentityHash);
			CloudSqlParameter inType = new CloudSqlParameter("@TestType", CloudSqlDbType.VarChar, 10) { Value = type.ToString() };
			comm.Parameters.Add(inType);

			CloudSqlParameter outWasScheduled = new CloudSqlParameter("@WasScheduled", CloudSqlDbType.Byte, 8) { Direction = ParameterDirection.Output };
			comm.Parameters.Add(outWasScheduled);
			CloudSqlParameter outPatientID = new CloudSqlParameter("@PatientID", CloudSqlDbType.Int64, 8) { Direction = ParameterDirection.Output };
			comm.Parameters.Add(outPatientID);
			CloudSqlParameter outPossibleMatches = new CloudSqlParameter("@PossibleMatches", CloudSqlDbType.Int32, 8) { Direction = ParameterDirection.Output };
			comm.Parameters.Add(outPossibleMatches);
			CloudSqlParameter outPerfectMatches = new CloudSqlParameter("@PerfectMatches", CloudSqlDbType.Int32, 8) { Direction = ParameterDirection.Output };
			comm.Parameters.Add(outPerfectMatches);
			CloudSqlParameter outSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = ParameterDirection.Output };
			comm.Parameters.Add(outSuccess);
			try {
				conn.Open();
				comm.CommandText = "CALL `HasTest`(@SiteID, @HashKey, @EMRID, @IdentityHash, @TestType, @WasScheduled, @PatientID, @PossibleMatches, @PerfectMatches, @Success);";
				comm.ExecuteNonQuery();

				sbyte res = (sbyte)outSuccess.Value;
				// Success -2 means the site is not authorised for this data, and any value other
				// than 1 is unsupported; both throw.
				if(res == -2) {
					throw new UnauthorizedAccessException("Can't access scheduled patient information without authorization");
				} else if(res != 1) {
					throw new NotImplementedException($"This program cannot cope with `HasScheduledTest` returning {res}.");
				}

				hasScheduledTest = ((sbyte)outWasScheduled.Value > 0);
				// can't ever return a string, tested cloud function
				if(outPatientID.Value is string) {
					Shared.LoggingNote(Shared.DebugLevel.ERROR, $"hastest patient id type was a string: {outPatientID.Value}");
				} else {
					Shared.LoggingNote(Shared.DebugLevel.INFO, "hastest patient id type (should never be string): {0}", outPatientID.Value == null ? "null" : outPatientID.Value.GetType().Name);
				}
				// The as-cast gives null when the output is DBNull or not a boxed long, so
				// patient.ID is cleared in that case rather than throwing.
				patient.ID = outPatientID.Value as long?;
				// These casts throw if the server returns NULL for either count.
				possibleMatches = (int)outPossibleMatches.Value;
				definiteMatches = (int)outPerfectMatches.Value;
			} finally {
				conn?.Close();
			}
		} // HasTest()

		/// <summary>
		/// Holds the template from the most recent GetTestInfo call, and CompareByLike reads it
		/// while that call sorts its results.
		/// </summary>
		[SuppressMessage("Style", "IDE1006:Naming Styles")]
		private static ScheduledTest TemplateTest = null;
		// used by GetTestInfo function only
		internal static int CompareByLike(ScheduledTest lhs, ScheduledTest rhs) {
			if(TemplateTest == null) {
				return ScheduledTest.CompareByName(lhs, rhs);
			}

			if((lhs.Type == TemplateTest.Type) ^ (rhs.Type == TemplateTest.Type)) {
				return (lhs.Type == TemplateTest.Type) ? -1 : 1;
			}

			if(lhs.IsArchived != rhs.IsArchived) {
				return lhs.IsArchived ? 1 : -1;
			}

			// Only applies when the template has an ID, so a template without one skips this rule.
			if(TemplateTest.ID.HasValue && ((TemplateTest.ID == lhs.ID) ^ (TemplateTest.ID == rhs.ID))) {
				return lhs.ID != TemplateTest.ID ? 1 : -1;
			}

			// object.Equals treats two null EMRIDs as equal, so a null template EMRID prefers rows
			// that also have none.
			if(object.Equals(TemplateTest.EMRID, lhs.EMRID) ^ object.Equals(TemplateTest.EMRID, rhs.EMRID)) {
				return !object.Equals(TemplateTest.EMRID, lhs.EMRID) ? 1 : -1;
			}

			int lhsMatching = 0, rhsMatching = 0;
			if(lhs.DateOfBirth.Equals(TemplateTest.DateOfBirth)) {
				lhsMatching += 6;
			}
			if(lhs.LastName.Equals(TemplateTest.LastName)) {
				lhsMatching += 5;
			}
			if(lhs.FirstName.Equals(TemplateTest.FirstName)) {
				lhsMatching += 4;
			}
			if(rhs.DateOfBirth.Equals(TemplateTest.DateOfBirth)) {
				rhsMatching += 6;
			}
			if(rhs.LastName.Equals(TemplateTest.LastName)) {
				rhsMatching += 5;
			}
			if(rhs.FirstName.Equals(TemplateTest.FirstName)) {
				rhsMatching += 4;
			}
			// For example, lhs matching date of birth and first name scores 10 and rhs matching
			// last name scores 5. The result 5 - 10 = -5 places lhs first.
			if(lhsMatching != rhsMatching) {
				return rhsMatching - lhsMatching;
			}

			// Arguments are reversed so later dates sort first. GetTestInfo sets DateComplete on
			// every row it keeps, so .Value is present for its list.
			return DateTime.Compare(rhs.DateComplete.Value, lhs.DateComplete.Value);
		}

		/// <param name="template">Patient, device id, login, device id type, date complete, and date uploaded are ignored</param>
		public static List<ScheduledTest> GetTestInfo(ScheduledTest template, bool includeArchived, bool showUserProgress = true, bool strictCompare = false) {
			Shared.LoggingNote(Shared.DebugLevel.INFO, false, "GetTestInfo(ScheduledTest, bool, bool)");
			// Set before any work and left in place after return, because the sort at the end
			// reads it.
			TemplateTest = template;
			// prepare parameters - sorry for the pyramid of doom
			List<ScheduledTest> res;
			CloudSqlDataReader rd = null;
			{
				CloudSqlParameter inUser = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20);
				CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64);
				CloudSqlParameter inAllowArchived = new CloudSqlParameter("@AllowArchived", CloudSqlDbType.Byte, 8);
				CloudSqlParameter outSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8);

				inAllowArchived.Value = includeArchived ? 1 : 0;
				inUser.Value = Settings.SiteID;
				inHashKey.Value = HashKey;
				outSuccess.Direction = ParameterDirection.Output;
				outSuccess.Value = 0;

				try {
					if(showUserProgress) {
						Settings.ShowSplashAsync("Getting test information");
					}
					rd = CloudSqlMisc.OpenRecordSet("GetTestInfo2", null, inUser, inHashKey, inAllowArchived, outSuccess);
					// A non-positive Success gives null without reading any rows.
					if((sbyte)outSuccess.Value <= 0) {
						Shared.LoggingNote(Shared.DebugLevel.ERROR, "Couldn't download test information ({0})", outSuccess.Value);
						return null;
					}
					if(showUserProgress) {
						Settings.HideSplashAsync();
					}
					res = new List<ScheduledTest>();
					// if it has an assigned patient, but the decryption of the information fails
					// this seems a weird way of reporting this particular error, but this seems to be the most logical that way without any additional dependencies
					bool isCorruption = false; 
					while(rd.Read()) {
						// Enum.Parse throws on an unknown test type name, and the catch below then
						// makes the whole call return null.
						ScheduledTest elmnt = new ScheduledTest((byte[])rd["PatientIdentityHash"]) {
							Type = (ScheduledTest.TypeEnum)Enum.Parse(typeof(ScheduledTest.TypeEnum), (string)rd["TestType"])
						};
						// A null template or one with Unknown type keeps every type; otherwise
						// only rows of the template's type are kept.
						if(TemplateTest == null || TemplateTest.Type == ScheduledTest.TypeEnum.Unknown || TemplateTest.Type == elmnt.Type) {
							elmnt.EMRID = rd["EMRID"] as string;
							elmnt.EMR = rd["EMRSoftware"] as string;
							// Strict mode drops rows whose EMRID differs from a non-null template
							// EMRID, and rows whose identity hash differs from the template's.
							if(TemplateTest != null && strictCompare) {
								if((TemplateTest.EMRID != null && !object.Equals(TemplateTest.EMRID, elmnt.EMRID)) || !TemplateTest.IdentityHash.SequenceEqual(elmnt.IdentityHash)) {
									continue;
								}
							}
							elmnt.ID = (long)rd["PatientID"];
							// Test and upload dates come as UTC tick counts.
							elmnt.DateComplete = new DateTime((long)rd["TestDate"], DateTimeKind.Utc);
							elmnt.Offset = rd["TestDateOffset"] as int?;
							elmnt.IsScheduled = ((sbyte)rd["IsScheduled"] > 0);
							elmnt.DateUploaded = new DateTime((long)rd["DateUploaded"], DateTimeKind.Utc);
							elmnt.IsArchived = ((sbyte)rd["IsArchived"] > 0);
							elmnt.DeviceSoftware = (string)rd["DeviceSoftware"];
							if(elmnt.Type == ScheduledTest.TypeEnum.Spirometry) {
								elmnt.HasSpiroPostTests = ((sbyte)rd["SpiroHasPosts"] != 0);
							}
							byte[] encPatientDetails = (byte[])rd["PatientDetails"];
							byte[] encFirstName = rd["ExtraDetails"] as byte[];
							// A failure to decrypt comments aborts the whole listing through the
							// outer catch, unlike detail or name failures, which skip only that
							// row.
							if(rd["Comments"] != DBNull.Value) {
								using(RijndaelManaged rmKey = Misc.GetRijndael(Settings.GetKey(), null)) {
									try {
										elmnt.Comments = Encoding.UTF8.GetString(Misc.Decrypt((byte[])rd["Comments"], rmKey));
									} catch(Exception x) {
										throw new Exception("Couldn't decrypt comments", x);
									}
								}
							}
							// A detail decryption error is reported, flagged as corruption, and
							// the row is skipped so the rest of the list still loads.
							try {
								elmnt.Details = Misc.Decrypt(encPatientDetails, Misc.GetRijndael(Settings.GetKey(), null));
							} catch(CryptographicException x) {
								Shared.ReportError(x, false, "", true);
								isCorruption = true;
								Shared.ReportMessage(string.Format("Patient {0} of site {1} has corruption (possible key issue)", rd["PatientID"], inUser.Value), true);
								continue;
							}
							// The extra details are an AES stream holding first name, last name
							// and date of birth, and they must be read in that order. Rows without
							// them keep default name and birth-date values.
							if(encFirstName != null && encFirstName.Length > 0) {
								try {
									using(MemoryStream strm = new MemoryStream(encFirstName)) {
										using(RijndaelManaged rmKey = Misc.GetRijndael(Settings.GetKey(), null)) {
											using(AESReader aesReader = AESReader.CreateAESReader(strm, rmKey, null)) {
												elmnt.FirstName = aesReader.ReadString();
												elmnt.LastName = aesReader.ReadString();
												elmnt.DateOfBirth = aesReader.ReadDateTime();
											}
										}
									}
								} catch(CryptographicException x) {
									Shared.ReportError(x, false, "", true);
									isCorruption = true;
									Shared.ReportMessage(string.Format("Patient {0} of site {1} has corruption (possible key issue)", rd["PatientID"], inUser.Value), true);
									continue;
								}
							}
							res.Add(elmnt);
						}
					}
					// One combined note covers every corrupt row, and it is shown only when
					// progress is visible to the user.
					if(isCorruption && showUserProgress) {
						Misc.Note("There's a problem with the data of at least one of the patients. Please contact VALRARIX Support on 1300 000 000.");
					}
					res.Sort(CompareByLike);
				} // try
				catch(Exception x) {
					Shared.ReportError(x, false, "", true);
					return null;
				} // catch
				finally {
					if(rd != null) {
						rd = null;
					}
				} // finally
			}
			Shared.LoggingNote(Shared.DebugLevel.INFO, false, "GetTestInfo end");
			return res;
		} // GetTestInfo()

		/// <summary>
		/// Checks the credentials with the server, then registers this machine's ID under them.
		/// Like Login, it sends only the SHA-512 digest of the generated key. It returns false when
		/// validation fails or registration reports no success; server errors propagate, and Login
		/// catches CloudSqlException.
		/// </summary>
		internal static bool RegisterServer(string username, byte[] generatedHash) {
			Shared.LoggingNote(Shared.DebugLevel.WARN, "RegisterServer starts");
			CloudSqlConnection conn = new CloudSqlConnection();
			CloudSqlCommand comm = new CloudSqlCommand { Connection = conn, CommandText = "SELECT `ValidateSiteCredentials`(@Username, @HashKey);" };

			CloudSqlParameter inMachineID = new CloudSqlParameter("@MachineID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
			comm.Parameters.Add(inMachineID);
			CloudSqlParameter inUsername = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20) { Value = username };
			comm.Parameters.Add(inUsername);
			CloudSqlParameter outSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = ParameterDirection.Output, Value = 0 };
			comm.Parameters.Add(outSuccess);
			CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64);
			using(SHA512Managed hashProvider = new SHA512Managed()) {
				inHashKey.Value = hashProvider.ComputeHash(generatedHash);
			}
			comm.Parameters.Add(inHashKey); // must be added before opening or there'll be errors
			try {
				conn.Open();
				// The same command and parameter list are reused for the second call, so the
				// validation function gets only the two parameters its text names.
				if((byte)comm.ExecuteScalar() > 0) {
					comm.CommandText = "CALL `RegisterServer2`(@MachineID, @Username, @HashKey, @Success);";
					comm.ExecuteNonQuery();
					Shared.LoggingNote(Shared.DebugLevel.WARN, "RegisterServer attempted; ends with {0}", (sbyte)outSuccess.Value > 0);
					return ((sbyte)outSuccess.Value > 0);
				}
				Shared.LoggingNote(Shared.DebugLevel.WARN, "RegisterServer ends with false");
				return false;
			} finally {
				conn?.Close();
			}
		}

		/// <summary>
		/// Strips the characters Windows forbids in file names, plus apostrophes and double quotes;
		/// for example, "O'Brien" becomes "OBrien".
		/// </summary>
		private static readonly Regex rgxInvalidFileParts = new Regex(@"[\\/:*?""'<>|]+");

		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ArgumentException">"test must have a non null DateComplete property</exception>
		/// <exception cref="DirectoryNotFoundException"></exception>
		public static void DownloadTest(ScheduledTest test, bool includeXML, bool isSaveLocationImportant) {
			// Resolves and creates the output folders, downloads the test's encrypted files,
			// checks each against its SHA-512 hash, decrypts and writes them, and records the
			// paths in test.Files. It can optionally save an XML copy of the test.
			Shared.LoggingNote(Shared.DebugLevel.INFO, false, "DownloadTest start");
			if(test == null) {
				throw new ArgumentNullException("test");
			}
			if(test.DateComplete == null) {
				throw new ArgumentException("The test parameter must have a non-null DateComplete property");
			}
			// Defaults sit under the download folder. With isSaveLocationImportant, the configured
			// folders are used, and an empty subfolder setting falls back to the root plus its
			// name; for example, root "D:\Out" with an empty SCP setting gives "D:\Out\SCP".
			string rt = Settings.DEFAULT_DOWNLOAD_FOLDER, scp = rt + @"\SCP", xml = rt + @"\XML", pdf = rt + @"\PDF", abi = rt + @"\ABI";
			if(isSaveLocationImportant) {
				rt = (string)Settings.GetSetting(Settings.SettingsEnum.DefaultOutputDirectory);
				scp = (string)Settings.GetSetting(Settings.SettingsEnum.SCPOutputDirectory);
				xml = (string)Settings.GetSetting(Settings.SettingsEnum.XMLOutputDirectory);
				pdf = (string)Settings.GetSetting(Settings.SettingsEnum.PDFOutputDirectory);
				abi = (string)Settings.GetSetting(Settings.SettingsEnum.ABIOutputDirectory);
				if(scp.Length == 0) {
					scp = rt + @"\SCP";
				}
				if(xml.Length == 0) {
					xml = rt + @"\XML";
				}
				if(pdf.Length == 0) {
					pdf = rt + @"\PDF";
				}
				if(abi.Length == 0) {
					abi = rt + @"\ABI";
				}
			}
			if(!Directory.Exists(scp))
				Directory.CreateDirectory(scp);
			if(!Directory.Exists(xml))
				Directory.CreateDirectory(xml);
			if(!Directory.Exists(pdf))
				Directory.CreateDirectory(pdf);
			if(!Directory.Exists(abi))
				Directory.CreateDirectory(abi);

			CloudSqlDataReader rd = null;
			CloudSqlParameter inUser = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20);
			CloudSqlParameter inHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64);
			CloudSqlParameter inPatientID = new CloudSqlParameter("@PatientID", CloudSqlDbType.Int64, 8);
			CloudSqlParameter inTestDate = new CloudSqlParameter("@TestDate", CloudSqlDbType.Int64, 8);
			CloudSqlParameter inWhichFiles = new CloudSqlParameter("@WhichFiles", CloudSqlDbType.VarChar, 10);
			inUser.Value = Settings.SiteID;
			inHashKey.Value = HashKey;
			inPatientID.Value = test.ID;
			inTestDate.Value = test.DateComplete.Value.Ticks;
			inWhichFiles.Value = DBNull.Value;

			// For ECG, preference 1 asks only for the PDF and 2 only for the SCP file. Any other
			// value, or any other test type, leaves NULL so the server returns all files.
			if(test.Type == ScheduledTest.TypeEnum.ECG) {
				byte ecgPref = (byte)Settings.GetSetting(Settings.SettingsEnum.ECGImport);
				if(ecgPref == 1) {
					inWhichFiles.Value = "pdf";
				} else if(ecgPref == 2) {
					inWhichFiles.Value = "scp";
				}
			}
			// Starting true makes the retry loop below run at least once.
			bool isCorruption = true, enDetailed = (bool)Settings.GetSetting(Settings.SettingsEnum.UseDetailedFilename);
			string downloadedFileType = null, downloadedFile = null, downloadedFileName = null, downloadedFilePath = null /* written to file */;
			do {
				using(SHA512Managed sha = new SHA512Managed()) {
					// Tries up to 3 times, stopping after the first pass with no hash mismatch.
					// Files already written in an earlier pass are found on disk and kept, not
					// downloaded again.
					for(int i = 0; isCorruption && i < 3; ++i) {
						isCorruption = false;
						if(rd != null) {
							rd = null;
						}
						rd = CloudSqlMisc.OpenRecordSet("GetTestFiles", null, inUser, inHashKey, inPatientID, inTestDate, inWhichFiles);
						while(rd.Read()) {
							if(enDetailed) {
								string type;
								switch(test.Type) {
									case ScheduledTest.TypeEnum.ECG:
										type = "ECG";
										break;
									case ScheduledTest.TypeEnum.Spirometry:
										type = "SPIRO";
										break;
									case ScheduledTest.TypeEnum.ABPM:
										type = "ABPM";
										break;
									default:
										throw new NotImplementedException(string.Format("Not implemented for {0}.", test.Type));
								}
								DateTime date = test.DateComplete.Value;
								// Gives EMRID_Last_First_BirthDate_TestDate_ID-Ticks_TYPE.ext,
								// with both dates as yyyyMMdd. The tick count makes names unique
								// per test time.
								downloadedFileName =
									string.Format(
										"{0}_{1}_{2}_{3:yyyyMMdd}_{4:yyyyMMdd}_{5}-{6}_{7}.{8}",
										rgxInvalidFileParts.Replace(test.EMRID, ""),
										rgxInvalidFileParts.Replace(test.LastName, ""),
										rgxInvalidFileParts.Replace(test.FirstName, ""),
										test.DateOfBirth,
										date,
										test.ID,
										date.Ticks,
										type,
										rd["Type"]
									);
							} else {
								// Gives "Last, First (Type) - ID-Ticks.ext".
								downloadedFileName =
									string.Format(
										"{0}, {1} ({2}) - {3}-{4}.{5}",
										rgxInvalidFileParts.Replace(test.LastName, ""),
										rgxInvalidFileParts.Replace(test.FirstName, ""),
										test.Type,
										test.ID,
										test.DateComplete.Value.Ticks,
										rd["Type"]
									);
							}
							// The file type picks the folder. Only SCP, PDF and ABI are accepted,
							// and the XML folder is used only by SaveXml below.
							downloadedFileType = ((string)rd["Type"]).ToUpper();
							if(downloadedFileType.Equals("SCP")) {
								downloadedFilePath = scp;
							} else if(downloadedFileType.Equals("PDF")) {
								downloadedFilePath = pdf;
							} else if(downloadedFileType.Equals("ABI")) {
								downloadedFilePath = abi;
							} else {
								throw new NotImplementedException(string.Format("Downloads not implemented for '{0}'", downloadedFileType));
							}
							downloadedFile = Path.Combine(downloadedFilePath, downloadedFileName);
							// check if we already have a particular file
							if(File.Exists(downloadedFile)) {
								Shared.LoggingNote(Shared.DebugLevel.INFO, "Downloaded {0} file already exists", rd["Type"]);
								if(!test.Files.Contains(downloadedFile)) {
									test.Files.Add(downloadedFile);
								} else {
									Shared.LoggingNote(Shared.DebugLevel.ERROR, "Attempted to re-add already existing file: {0}", downloadedFile);
								}
							} else if(!((byte[])rd["Hash"]).SequenceEqual(sha.ComputeHash((byte[])rd["File"]))) {
								isCorruption = true;
								Shared.LoggingNote(Shared.DebugLevel.ERROR, "Transmission corrupted test file (DownloadTest) ({0}, {1})", test.ID.Value, test.DateComplete.Value.Ticks);
							} else {
								// FileMode.Create writes the decrypted bytes, replacing any file
								// with this name.
								using(RijndaelManaged rmKey = Misc.GetRijndael(Settings.GetKey(), null)) {
									byte[] decryptedBytes = Misc.Decrypt((byte[])rd["File"], rmKey);
									using(FileStream fstr = new FileStream(downloadedFile, FileMode.Create, FileAccess.Write)) {
										fstr.Write(decryptedBytes, 0, decryptedBytes.Length);
									}
								}
								if(!test.Files.Contains(downloadedFile)) {
									test.Files.Add(downloadedFile);
								} else {
									Shared.LoggingNote(Shared.DebugLevel.ERROR, "Attempted to re-add already existing file: {0}", downloadedFile);
								}
							}
						} // while
					}
					// Having no files at all is reported as locked files. DownloadAll skips tests
					// that fail this way.
					if(test.Files.Count == 0) {
						Shared.LoggingNote(Shared.DebugLevel.WARN, "Couldn't grab test files because they are locked (DownloadTest)");
						throw new InvalidOperationException("Couldn't grab test files because they are locked (DownloadTest)");
					}
				} // using (SHA512Managed sha = new SHA512Managed())
				// Reached only when all 3 passes found a mismatch. This check comes after the
				// empty-file check, so a test with no saved files throws InvalidOperationException
				// instead.
				if(isCorruption) {
					Shared.LoggingNote(Shared.DebugLevel.ERROR, "Couldn't download uncorrupted test file");
					throw new InvalidDataException("Couldn't download uncorrupted test file");
				}
				if(includeXML) {
					// The XML takes its name from the last file processed in the final pass.
					test.SaveXml(xml + @"\" + Path.GetFileNameWithoutExtension(downloadedFile) + ".xml");
				}
				Shared.LoggingNote(Shared.DebugLevel.INFO, false, "DownloadTest end");
			} while(false);
		}

		/// <exception cref="DirectoryNotFoundException"></exception>
		public static void DownloadAll(bool includeXML, bool isSaveLocationImportant) {
			// Downloads every non-archived test of the site and concludes each one that downloads.
			// A test with no obtainable files is skipped. A missing output folder stops the run
			// and is rethrown, and any other error also ends the loop.
			Shared.LoggingNote(Shared.DebugLevel.WARN, false, "DownloadAll start");
			// With no template, TemplateTest is null, so every test type is listed and sorted by
			// name.
			List<ScheduledTest> tests = GetTestInfo(null, false, showUserProgress: false);
			if(tests == null) { // GetTestInfo failed
				Shared.LoggingNote(Shared.DebugLevel.WARN, false, "DownloadAll ended early (GetTestInfo failed)");
				return;
			}
			foreach(ScheduledTest test in tests) {
				try {
					DownloadTest(test, includeXML, isSaveLocationImportant);
					test.ConcludeTest(null);
				} catch(DirectoryNotFoundException dx) {
					Shared.LoggingNote(Shared.DebugLevel.ERROR, "Output directory path doesn't exist (this should never happen) (DownloadAll)");
					Shared.ReportError(dx, false, "", true);
					throw;
				} catch(InvalidOperationException) {
				}
			}
			Shared.LoggingNote(Shared.DebugLevel.WARN, false, "DownloadAll end");
		}
	} // static class Cloud
} // namespace
