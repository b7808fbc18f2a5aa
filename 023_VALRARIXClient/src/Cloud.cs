/*
 * Synchronises a local SQLite site database with a cloud database reached through stored
 * procedures, and handles device registration, site creation, sign-out, licence, deactivation,
 * credential and clock checks. SynchroniseDataAsync drives the main path: pull scheduled patients
 * and tests down, settle interrupted patient uploads, check uploaded patients still exist
 * remotely, upload new patients, upload tests by type, then merge settings through
 * UpdateSettingsAsync. It creates the static parameter fields and binds them to its commands; the
 * upload helpers and setter callbacks only write values into them, so they work only inside a
 * sync. Methods taking a caller's command save its parameters, clear them, and restore them in
 * finally.
 */
using BobsMethods;
using DeviceInterfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using CloudSql;
using System.Data.SQLite;
using System.Data;
using System.IO;

namespace VALRARIX.Client
{
	/// <summary>
	/// Every field below is static, and SynchroniseDataAsync reassigns the parameter fields at the
	/// start of each run, so the upload helpers always write into whichever set the latest run
	/// bound to its commands.
	/// </summary>
	public static class Cloud
	{
		#pragma warning disable CS1591
		/// <summary>
		/// Result of UploadPatientAsync: the cloud ID the server settled on and the UTC instant
		/// sent as the upload date; a null result instead of an instance means every attempt
		/// failed.
		/// </summary>
		private class PatientCloudDetails
		{
			public Int64 CloudID;
			public DateTime DateUploaded;

			public PatientCloudDetails() { }
			public PatientCloudDetails(Int64 cloudID, DateTime dateUploaded) { this.CloudID = cloudID; this.DateUploaded = dateUploaded; }

			public override bool Equals(object obj)
			{
				PatientCloudDetails @object = obj as PatientCloudDetails;
				if (@object == null) { return false; }
				// Compares both fields by value through boxing; DateTime equality looks at ticks
				// alone, so two instants with a different Kind but the same ticks count as equal.
				return object.Equals(this.CloudID, @object.CloudID) && object.Equals(this.DateUploaded, @object.DateUploaded);
			}

			/// <summary>
			/// XOR of the two field hashes; equal instances have equal fields and so equal hashes,
			/// which keeps this consistent with Equals.
			/// </summary>
			public override int GetHashCode() { return this.CloudID.GetHashCode() ^ this.DateUploaded.GetHashCode(); }
		}
		#pragma warning restore CS1591

		/// <summary>
		/// Number of times UploadPatientAsync calls the upload procedure before giving up and
		/// returning null; a try is only counted when the server reports failure, since an
		/// exception leaves the loop at once.
		/// </summary>
		public const Int32 MAX_TRIES = 3;
		public static ConcurrentQueue<Object> DeleteScheduledPatientList = new ConcurrentQueue<Object>();
		public static String NetworkStatus = "Idle";

		/// <summary>
		/// Null until SynchroniseDataAsync creates fresh instances and adds them to cmdSite;
		/// _UploadTestAsync and the patient passes then set their values between commands, so the
		/// same bound objects feed many statements.
		/// </summary>
		private static SQLiteParameter sqliteprmID = null;
		private static SQLiteParameter sqliteprmCloudID = null;
		private static SQLiteParameter sqliteprmDateUploaded = null;
		private static SQLiteParameter sqliteprmDateRecorded = null;
		private static SQLiteParameter sqliteprmArchiveFlag = null;
		private static SQLiteParameter sqliteprmDate = null;
		private static SQLiteParameter sqliteprmDetails = null;
		private static SQLiteParameter sqliteprmIdentityHash = null;
		private static SQLiteParameter sqliteprmEMRSoftware = null;
		private static SQLiteParameter sqliteprmEMRID = null;
		/// <summary>
		/// Unlike the fields above, these three are created once when the class is initialised;
		/// each sync resets their values to DBNull and adds the same instances to cmdSite again,
		/// and the sync's finally block clears cmdSite so they are detached afterwards.
		/// </summary>
		private static SQLiteParameter sqliteprmSchedulingDeviceID = new SQLiteParameter("@SchedulingDeviceID", DbType.Binary);
		private static SQLiteParameter sqliteprmDateScheduled = new SQLiteParameter("@DateScheduled", DbType.DateTime);
		private static SQLiteParameter sqliteprmLastModified = new SQLiteParameter("@LastModified", DbType.DateTime, "LastModified");

		/// <summary>
		/// Also created per sync and added to cmdCloud; each cloud CALL names only the placeholders
		/// it needs, and the helpers fill in values row by row before each call.
		/// </summary>
		private static CloudSqlParameter cloudprmID = null;
		private static CloudSqlParameter cloudprmDateRecorded = null;
		private static CloudSqlParameter cloudprmDateUploaded = null;
		private static CloudSqlParameter cloudprmDateOffset = null;
		private static CloudSqlParameter cloudprmSiteID = null;
		private static CloudSqlParameter cloudprmWeakHashKey = null;
		private static CloudSqlParameter cloudprmDeviceID = null;
		private static CloudSqlParameter cloudprmSuccess = null;
		private static CloudSqlParameter cloudprmPatientDetails = null;
		private static CloudSqlParameter cloudprmTestFile = null;
		private static CloudSqlParameter cloudprmDeviceSoftware = null;
		private static CloudSqlParameter cloudprmOther = null;
		private static CloudSqlParameter cloudprmComments = null;
		private static CloudSqlParameter cloudprmFileCount = null;
		private static CloudSqlParameter cloudprmFileName = null;
		private static CloudSqlParameter cloudprmIsStatTest = null;
		private static CloudSqlParameter cloudprmSessionDate = null;
		private static CloudSqlParameter cloudprmSpirometryTestDetails = null;
		private static CloudSqlParameter cloudprmBestPre = null;
		private static CloudSqlParameter cloudprmBestPost = null;
		private static CloudSqlParameter cloudprmPredictors = null;
		private static CloudSqlParameter cloudprmSpirometryType = null;
		private static CloudSqlParameter cloudprmSpirometryPosition = null;
		private static CloudSqlParameter cloudprmSequenceNumber = null;
		private static CloudSqlParameter cloudprmGraph = null;
		private static CloudSqlParameter cloudprmTicks = null;

		/// <summary>
		/// Lets ConfirmTimeAsync ask about a wrong clock only once: accepting the prompt sets it
		/// false, and the next check that finds the clock correct sets it true again, so a later
		/// drift prompts anew.
		/// </summary>
		private static Boolean _ShowIncorrectTimeWarning = true;

		#pragma warning disable CS1591
		public enum LicenceEnum
		{
			None = 0,
			Disabled = -1,
			Valid = 1,
		}

		/// <summary>
		/// These numbers are not the procedure codes: RegisterDeviceAsync maps a returned -1 to
		/// NoLicences, -2 to SiteCredentials and -3 to WrongSite by hand, and CreateSiteAsync maps
		/// any non-1 result of site creation to SiteCredentials.
		/// </summary>
		public enum SiteResultEnum
		{
			Failure = 0,
			SiteCredentials = -1,
			NoLicences = -2,
			WrongSite = -3,
			Success = 1,
		}
		#pragma warning restore CS1591

		/// <summary>
		/// Sorts every row of one settings reader into six dictionaries by two columns: IsDefault
		/// above 0 marks a device-wide value, otherwise a user value, and State picks the strength,
		/// 2 or more locked, 1 firm, 0 weak. Example: IsDefault 1 with State 1 lands in
		/// firmDeviceSettings; IsDefault 0 with State 2 lands in lockedUserSettings. Values pass
		/// through Settings.GetFromDatabase first. Dictionary.Add throws if a setting lands twice
		/// in the same dictionary, including across the small and big readers UpdateSettingsAsync
		/// feeds in turn.
		/// </summary>
		private static void _AddCloudSettings(CloudSqlDataReader rstSettings, ref Dictionary<Settings.UserSettings, Object> lockedDeviceSettings, ref Dictionary<Settings.UserSettings, Object> firmDeviceSettings, ref Dictionary<Settings.UserSettings, Object> weakDeviceSettings, ref Dictionary<Settings.UserSettings, Object> lockedUserSettings, ref Dictionary<Settings.UserSettings, Object> firmUserSettings, ref Dictionary<Settings.UserSettings, Object> weakUserSettings)
		{
			Shared.LoggingNote(4, "_AddCloudSetting starts");

			while (rstSettings.Read())
			{
				// Names that don't parse to a Settings.UserSettings member are logged and skipped
				// rather than failing the whole read.
				if (Enum.TryParse<Settings.UserSettings>((String)rstSettings["Setting"], out Settings.UserSettings setting) == false)
				{ Shared.LoggingNote(4, "_AddCloudSetting not found: \"{0}\"", rstSettings["Setting"]); continue; }

				Shared.LoggingNote(4, "AddCloudSetting state: \"{0}\" setting: \"{1}\" isdefault: \"{2}\"", rstSettings["State"], rstSettings["Setting"], rstSettings["IsDefault"]);

				// The casts unbox, so IsDefault must arrive as a signed byte and State as an
				// unsigned byte; any other column type throws InvalidCastException.
				if ((SByte)rstSettings["IsDefault"] > 0)
				{
					if ((Byte)rstSettings["State"] > 1)
					{ lockedDeviceSettings.Add(setting, Settings.GetFromDatabase(setting, rstSettings["Value"])); }
					else if ((Byte)rstSettings["State"] > 0)
					{ firmDeviceSettings.Add(setting, Settings.GetFromDatabase(setting, rstSettings["Value"])); }
					else { weakDeviceSettings.Add(setting, Settings.GetFromDatabase(setting, rstSettings["Value"])); }
				}
				else if (Settings.MachineWideSettings.Contains(setting))
				{ Shared.LoggingNote(4, "_AddCloudSetting not default device-wide: \"{0}\"", rstSettings["Setting"]); }
				else if ((Byte)rstSettings["State"] > 1)
				{ lockedUserSettings.Add(setting, Settings.GetFromDatabase(setting, rstSettings["Value"])); }
				else if ((Byte)rstSettings["State"] > 0)
				{ Shared.LoggingNote(4, "_AddCloudSetting user firm: \"{0}\"", rstSettings["Setting"]); firmUserSettings.Add(setting, Settings.GetFromDatabase(setting, rstSettings["Value"])); }
				else { weakUserSettings.Add(setting, Settings.GetFromDatabase(setting, rstSettings["Value"])); }
			}

			Shared.LoggingNote(4, "_AddCloudSetting ends");
		}

		/// <summary>
		/// Records that local patient patientID now corresponds to cloudID, uploaded at
		/// dateUploaded. The locals named like the static parameter fields shadow them, so the
		/// sync's static parameters are untouched. The statements run in a fixed order: release the
		/// cloud ID from any other local patient so it maps to one row, stamp this patient, and
		/// only then delete its UploadPatientIntent row, which is what marks the upload as
		/// finished.
		/// </summary>
		private static void SetLocalPatientToEnclouded(SQLiteCommand cmdSite, Int64 patientID, Int64 cloudID, DateTime dateUploaded)
		{
			Shared.LoggingNote(3, "SetLocalPatientToEnclouded");

			// SetupSiteCommand prepares the command and returns an ID that SetupOpen and
			// UnsetupCommand are later given; UnsetupCommand sits in finally so it runs even when
			// one of the statements throws.
			Int64 siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);

			SQLiteParameter sqliteprmCloudID = new SQLiteParameter("@CloudID", DbType.Int64, 8) { Value = cloudID };
			cmdSite.Parameters.Add(sqliteprmCloudID);
			SQLiteParameter sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8) { Value = patientID };
			cmdSite.Parameters.Add(sqliteprmID);
			SQLiteParameter sqliteprmDateUploaded = new SQLiteParameter("@DateUploaded", DbType.DateTime, 8) { Value = dateUploaded };
			cmdSite.Parameters.Add(sqliteprmDateUploaded);

			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);

				cmdSite.CommandText = "UPDATE [Patient] SET [CloudID] = NULL, [DateUploaded] = NULL WHERE [ID] != @ID AND [CloudID] = @CloudID;";
				cmdSite.ExecuteNonQuery();
				cmdSite.CommandText = "UPDATE [Patient] SET [DateUploaded] = @DateUploaded, [CloudID] = @CloudID WHERE [ID] = @ID;";
				cmdSite.ExecuteNonQuery();
				// Deleted last: if an earlier UPDATE throws, the intent row stays and the next
				// sync's failed-intent pass resolves this patient again.
				cmdSite.CommandText = "DELETE FROM [UploadPatientIntent] WHERE [PatientID] = @ID;";
				cmdSite.ExecuteNonQuery();
			}
			finally { Settings.UnsetupCommand(siteConnectionID, cmdSite); }
		} //End SetLocalPatientToEnclouded

		/// <summary>
		/// Sends one patient's encrypted details to the cloud and returns the cloud ID and upload
		/// instant, or null after MAX_TRIES failed attempts. Before the network call it writes an
		/// UploadPatientIntent row dated with the exact upload instant, so if the process stops
		/// after the server accepts, SynchroniseDataAsync can later find the patient by that date.
		/// cmdCloud must be non-null with an open connection; a null cmdSite gets a private
		/// connection used only for the intent insert. Both commands get their former parameter
		/// lists back before it returns.
		/// </summary>
		private static async Task<PatientCloudDetails> UploadPatientAsync(SQLiteCommand cmdSite, CloudSqlCommand cmdCloud, Int64? cloudID, Int64 patientID, String siteID, DateTime dateRecorded, Byte[] details)
		{
			Shared.LoggingNote(3, "UploadPatient(id: {0}, cloud: {1}) Start", patientID, cloudID.HasValue ? cloudID.Value.ToString() : "null");

			SQLiteConnection cnnSite = null;
			List<SQLiteParameter> oldSQLiteParameters = null;
			if (cmdSite == null)
			{
				cnnSite = new SQLiteConnection(Settings.GetSiteConnectionString(true));
				cmdSite = cnnSite.CreateCommand();
			}
			else if (cmdSite.Parameters.Count > 0)
			{
				// A borrowed cmdSite keeps its parameter objects in this list and gets them back
				// in the inner finally, so a caller such as SynchroniseDataAsync keeps its bound
				// static parameters.
				oldSQLiteParameters = new List<SQLiteParameter>();
				for (Int32 i = 0; i < cmdSite.Parameters.Count; i++)
				{ oldSQLiteParameters.Add(cmdSite.Parameters[i]); }
				cmdSite.Parameters.Clear();
			}
			SQLiteParameter sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8) { Value = patientID };
			cmdSite.Parameters.Add(sqliteprmID);
			SQLiteParameter sqliteprmDateUploaded = new SQLiteParameter("@DateUploaded", DbType.DateTime, 8, "DateUploaded");
			cmdSite.Parameters.Add(sqliteprmDateUploaded);

			// Saved before clearing and re-added in the outer finally, so the caller's cloud
			// parameters survive any exit, including a thrown exception.
			CloudSqlParameter[] oldCloudParameters = cmdCloud.Parameters.ToArray();
			cmdCloud.Parameters.Clear(); //For when this function is in the middle of a big SynchroniseData call

			DateTime dateUploaded;
			try
			{
				// InputOutput so the call can send the known cloud ID, or DBNull for a patient
				// never uploaded, and read back the ID the server actually used.
				CloudSqlParameter myprmID = new CloudSqlParameter("@ID", CloudSqlDbType.Int64, 8) { Direction = System.Data.ParameterDirection.InputOutput, Value = (Object)cloudID ?? DBNull.Value };
				cmdCloud.Parameters.Add(myprmID);
				// Dates travel to the cloud as Int64 tick counts rather than DateTime values; both
				// the recorded date here and the upload date below follow that rule.
				CloudSqlParameter prmDateRecorded = new CloudSqlParameter("@DateRecorded", CloudSqlDbType.Int64, 8) { Value = dateRecorded.Ticks };
				cmdCloud.Parameters.Add(prmDateRecorded);
				CloudSqlParameter prmDateUploaded = new CloudSqlParameter("@DateUploaded", CloudSqlDbType.Int64, 8);
				cmdCloud.Parameters.Add(prmDateUploaded);
				CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = siteID };
				cmdCloud.Parameters.Add(prmSiteID);
				CloudSqlParameter myprmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = System.Data.ParameterDirection.Output };
				cmdCloud.Parameters.Add(myprmSuccess);
				CloudSqlParameter prmHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = Settings.GetWeakHashKey() };
				cmdCloud.Parameters.Add(prmHashKey);
				CloudSqlParameter prmIdentityHash = new CloudSqlParameter("@IdentityHash", CloudSqlDbType.Binary, 64);
				cmdCloud.Parameters.Add(prmIdentityHash);
				CloudSqlParameter prmDetails = new CloudSqlParameter("@Details", CloudSqlDbType.VarBinary, 272) { Value = details };
				cmdCloud.Parameters.Add(prmDetails);

				try
				{
					// Decrypts the details blob with Shared.GetKey to read first name, last name
					// and birth date; an exception here leaves before any intent row is written,
					// and the outer finally still restores cmdCloud.
					using (MemoryStream memoryStream = new MemoryStream(details))
					using (RijndaelManaged cryptography = Misc.GetRijndael(Shared.GetKey(), null))
					using (IVCryptoStream cryptoStream = IVCryptoStream.CreateReadDecryptionStream(memoryStream, cryptography, false))
					using (BlobReader reader = new BlobReader(6, cryptoStream, Encoding.UTF8, false))
					{
						reader.ReadByte(); //Skip version number
						String firstName = reader.ReadString();
						String lastName = reader.ReadString();
						DateTime birthday = new DateTime(reader.ReadInt64());
						// The cloud receives a hash of name and birth date beside the encrypted
						// details, computed here on the client from the decrypted fields.
						prmIdentityHash.Value = Misc.GenerateGroupHash(Misc.HashEnum.FName_LName_DoB, firstName, lastName, birthday);
					}
					// Captured once and used for the cloud ticks, the local intent row and the
					// return value, so all three hold the same instant;
					// GetPatientIDFromDateUploaded in SynchroniseDataAsync depends on that match.
					dateUploaded = DateTime.UtcNow;
					prmDateUploaded.Value = dateUploaded.Ticks;
					sqliteprmDateUploaded.Value = dateUploaded;

					try
					{
						// Only a private connection is opened here; a borrowed cmdSite is used on
						// whatever connection it already has.
						if (cnnSite != null) { cnnSite.Open(); }
						cmdSite.CommandText = "INSERT INTO [UploadPatientIntent] ([PatientID], [Date]) VALUES (@ID, @DateUploaded);";
						cmdSite.ExecuteNonQuery();
					}
					catch (SQLiteException ex)
					{
						// A second intent for the same patient hits the table's UNIQUE constraint,
						// recognised by the message prefix; the existing row is kept unchanged and
						// the upload continues. Any other SQLite error is reported and rethrown.
						if (!ex.Message.StartsWith("constraint failed" + Environment.NewLine + "UNIQUE constraint failed:"))
						{ Shared.ReportError(ex, false, "", true); throw; }
						Shared.LoggingNote(2, "Prevented duplicate of PatientIntent being added");
					}
				}
				finally
				{
					// Restores cmdSite right after the intent insert, before the network loop,
					// since nothing below uses the site command.
					if (cnnSite != null) { cnnSite.Close(); }
					cmdSite.Parameters.Clear();
					if (oldSQLiteParameters != null) { cmdSite.Parameters.AddRange(oldSQLiteParameters.ToArray()); }
				}

				// Each attempt resets @Success to 0 and calls the upload procedure; a result below
				// 1 is logged and retried. Example: results 0, 0, 1 break with tries at 2 and
				// succeed; results 0, 0, 0 leave tries at 3 and return null. A success on the
				// third attempt leaves tries at 2, so the check below never mistakes it for
				// failure.
				Int32 tries = 0;
				while (tries < MAX_TRIES)
				{
					myprmSuccess.Value = 0;
					cmdCloud.CommandText = "CALL `UploadPatient2`(@SiteID, @HashKey, @ID, @DateUploaded, @DateRecorded, @Details, @IdentityHash, @Success);";
					await cmdCloud.ExecuteNonQueryAsync().ConfigureAwait(false);
					// The cast unboxes, so the provider must return the output as a signed byte.
					if ((SByte)myprmSuccess.Value < 1)
					{ Shared.LoggingNote(1, "Patient Corruption ({0}): {1}", myprmID.Value, myprmSuccess.Value); }
					else
					{
						// Nullable<Int64>.Equals compares against the boxed returned value, so
						// this logs both first-time assignments and cases where the server chose a
						// different ID.
						if (cloudID.HasValue == false || cloudID.Equals(myprmID.Value) == false)
						{ Shared.LoggingNote(2, false, "UploadPatient: Reassigned ID to {0}", myprmID.Value); }

						cloudID = (Int64)myprmID.Value;
						break;
					}
					tries++;
				}
				if (tries == MAX_TRIES)
				{
					Shared.LoggingNote(1, "UploadPatient ends (Couldn't upload patient successfully)");
					return null;
				}
			}
			finally
			{
				cmdCloud.Parameters.Clear(); //because of this function's parameter table sharing behaviour
				cmdCloud.Parameters.AddRange(oldCloudParameters);
			}

			Shared.LoggingNote(3, "UploadPatient ends");
			// cloudID has a value here because the only way out of the loop without returning null
			// is the success branch that assigns it.
			return new PatientCloudDetails(cloudID.Value, dateUploaded);
		} //End UploadPatientAsync

		/// <summary>
		/// Uploads every pending test of one type. Rows come from sql read through cmdSite2 on its
		/// own connection, leaving cmdSite free for updates while that reader stays open. An
		/// already-uploaded test is only checked for existence on the cloud and archived locally if
		/// gone; any other test gets the shared cloud parameters, the type-specific ones from
		/// specificTestParameters, a call to uploadSQL, its files streamed, and then its local
		/// DateUploaded stamped. Relies on the static parameters bound by SynchroniseDataAsync.
		/// Returns false at the first test the server rejects, skipping the rest.
		/// </summary>
		private static async Task<Boolean> _UploadTestAsync(TestTypeEnum testType, SQLiteCommand cmdSite, SQLiteCommand cmdSite2, CloudSqlCommand cmdCloud, String sql, Action<SQLiteDataReader> specificTestParameters, String uploadSQL)
		{
			Shared.LoggingNote(3, "_UploadTestAsync started");

			cmdSite2.CommandText = sql;
			using (SQLiteDataReader rstData = cmdSite2.ExecuteReader())
			{
				while (rstData.Read())
				{
					// @ID and @Date on the site side and @ID and @DateRecorded on the cloud side
					// together identify this test, since tests are keyed by patient and date.
					sqliteprmID.Value = rstData["PatientID"];
					cloudprmID.Value = rstData["CloudID"];
					// SpecifyKind labels the stored date as UTC without shifting it, so the ticks
					// sent to the cloud equal the stored value.
					DateTime dateRecorded = DateTime.SpecifyKind((DateTime)rstData["Date"], DateTimeKind.Utc);
					sqliteprmDate.Value = dateRecorded;
					cloudprmDateRecorded.Value = dateRecorded.Ticks;

					// A non-null DateUploaded means this test was sent in an earlier run; it is
					// never re-sent, and continue skips the upload steps.
					if (rstData["DateUploaded"].Equals(DBNull.Value) == false)
					{
						cmdCloud.CommandText = "SELECT `DoesTestExist`(@SiteID, @ID, @DateRecorded);";
						if ((SByte)await cmdCloud.ExecuteScalarAsync().ConfigureAwait(false) == 0)
						{
							// Archives the local copy only when the cloud reports the test no
							// longer exists; the archive date is the current UTC time.
							sqliteprmArchiveFlag.Value = DateTime.UtcNow;
							cmdSite.CommandText = "UPDATE [Test] SET [ArchiveFlag] = @ArchiveFlag WHERE [PatientID] = @ID AND [Date] = @Date;";
							cmdSite.ExecuteNonQuery();
						}
						continue;
					}

					cloudprmDateOffset.Value = rstData["DateOffset"];
					cloudprmDeviceSoftware.Value = rstData["Software"];
					cloudprmPatientDetails.Value = rstData["PatientDetails"];
					cloudprmComments.Value = rstData["Comments"];
					cloudprmOther.Value = rstData["Other"];
					cloudprmFileCount.Value = rstData["FileCount"];
					// The callback runs after the shared values are set, which the spirometry
					// setter relies on to copy DateRecorded; ABPM passes null and sets nothing
					// extra.
					specificTestParameters?.Invoke(rstData);

					// The same instant feeds the cloud ticks here and the local UPDATE after the
					// files, so both sides record one upload time.
					sqliteprmDateUploaded.Value = DateTime.UtcNow;
					cloudprmDateUploaded.Value = ((DateTime)sqliteprmDateUploaded.Value).Ticks;
					cloudprmSuccess.Value = 0;
					cmdCloud.CommandText = uploadSQL;
					await cmdCloud.ExecuteNonQueryAsync().ConfigureAwait(false);

					// A rejected test returns false before its files or local stamp are touched,
					// so it stays pending for the next sync; SynchroniseDataAsync also stops
					// before later test types.
					if ((SByte)cloudprmSuccess.Value < 1)
					{
						Shared.LoggingNote(1, "Test corruption ({0}): {1}", cloudprmID.Value, cloudprmSuccess.Value);
						Shared.LoggingNote(2, "_UploadTestAsync ends with false (Couldn't upload test successfully)");
						return false;
					}

					// Reads the test's files through cmdSite while the cmdSite2 reader is still
					// open, which works because the two commands use different connections.
					cmdSite.CommandText = "SELECT * FROM [TestFile] WHERE [PatientID] = @ID AND [TestDate] = @Date;";
					using (SQLiteDataReader fileReader = cmdSite.ExecuteReader())
					{
						// These two flags exist only for the file procedure, so they are added
						// here and removed in finally to keep them out of cmdCloud's table for the
						// next test's upload call.
						CloudSqlParameter cloudprmIsFirst = new CloudSqlParameter("@IsFirst", CloudSqlDbType.Byte, 8) { Value = 1 };
						CloudSqlParameter cloudprmIsLast = new CloudSqlParameter("@IsLast", CloudSqlDbType.Byte, 8) { Value = 0 };
						cmdCloud.Parameters.Add(cloudprmIsFirst);
						cmdCloud.Parameters.Add(cloudprmIsLast);
						try
						{
							// Read-ahead loop: the next row is read before the current file is
							// sent, so the last file can be flagged. Example: three files send
							// (IsFirst, IsLast) as (1,0), (0,0), (0,1); a single file sends (1,1);
							// no files send nothing.
							if (fileReader.Read())
							{
								Boolean nextExists;
								do
								{
									cloudprmTestFile.Value = fileReader["Content"];
									cloudprmFileName.Value = fileReader["Name"];
									cloudprmSuccess.Value = 0;

									nextExists = fileReader.Read();
									if (!nextExists) { cloudprmIsLast.Value = 1; }

									cmdCloud.CommandText = "CALL `UploadTestFile2`(@SiteID, @WeakHashKey, @ID, @DateRecorded, @FileName, @TestFile, @IsFirst, @IsLast, @Success);";
									await cmdCloud.ExecuteNonQueryAsync().ConfigureAwait(false);

									// Any result but exactly 1 throws a plain Exception, which
									// leaves the test unstamped and reaches SynchroniseDataAsync's
									// catch, where it is reported and the sync returns false.
									if ((SByte)cloudprmSuccess.Value != 1)
									{
										Shared.LoggingNote(1, "`UploadTestFile2` returned \"{0}\"", cloudprmSuccess.Value);
										throw new Exception("This isn't supposed to happen");
									}
									cloudprmIsFirst.Value = 0;
								}
								while (nextExists == true);
							}
						}
						finally
						{
							cmdCloud.Parameters.Remove(cloudprmIsFirst);
							cmdCloud.Parameters.Remove(cloudprmIsLast);
						}
					}

					// Stamped only after the test and all its files succeed, so any failure above
					// leaves the whole test, files included, to be sent again next sync.
					cmdSite.CommandText = "UPDATE [Test] SET [DateUploaded] = @DateUploaded WHERE [PatientID] = @ID AND [Date] = @Date;";
					cmdSite.ExecuteNonQuery();
					// EMRID comes from the patient row; a null or non-string value sends no
					// notification. The notification's task is not awaited, so the loop moves on
					// at once.
					String emrid = rstData["EMRID"] as String;
					if (emrid != null)
					{ Shared.SendNotifyBroadcastSSEAsync(Settings.GetSiteID(), emrid, "importReady " + emrid + " " + testType); }

					emrid = Misc.WriteStringOrNull(emrid);
					Shared.LoggingNote(4, false, "Test for {0} ({1}; {2}) at {3} Uploaded Successfully", sqliteprmID.Value, cloudprmID.Value, emrid, cloudprmDateRecorded.Value);
				}
			}

			Shared.LoggingNote(3, "_UploadTestAsync ends with true");
			return true;
		} //End _UploadTestAsync

		/// <summary>
		/// Unboxes IsStatTest as a Boolean and sends it as byte 1 or 0.
		/// </summary>
		private static void _UploadECGAsync_SetTestSpecificParameters(SQLiteDataReader reader)
		{
			cloudprmIsStatTest.Value = ((Boolean)reader["IsStatTest"] == true) ? 1 : 0;
		} //End _UploadECGAsync_SetTestSpecificParameters

		private static async Task<Boolean> _UploadECGAsync(SQLiteCommand cmdSite, SQLiteCommand cmdSite2, CloudSqlCommand cmdCloud)
		{
			Shared.LoggingNote(4, "_UploadECGAsync Starts");
			// One row per test through GROUP BY patient and date, limited to tests with no
			// ArchiveFlag, AllowUpload = 1 and a matching ECG row. The LEFT JOIN lets tests
			// without files through with FileCount 0, and the selected DateUploaded lets
			// _UploadTestAsync tell new tests from sent ones.
			String sql = "SELECT [b].[DateUploaded], [b].[PatientID], [a].[CloudID], [a].[EMRID], [b].[Date], [b].[DateOffset], [b].[PatientDetails], [c].[IsStatTest], [b].[Comments], [b].[Other], [b].[Software], COUNT([d].[PatientID]) AS [FileCount] FROM [Patient] AS [a] INNER JOIN [Test] AS [b] ON [a].[ID] = [b].[PatientID] INNER JOIN [ECG] AS [c] ON [b].[PatientID] = [c].[PatientID] AND [b].[Date] = [c].[Date] LEFT JOIN [TestFile] AS [d] ON [b].[PatientID] = [d].[PatientID] AND [b].[Date] = [d].[TestDate] WHERE [b].[ArchiveFlag] IS NULL AND [b].[AllowUpload] = 1 GROUP BY [b].[PatientID], [b].[Date];";
			String uploadSQL = "CALL `UploadECG2`(@SiteID, @WeakHashKey, @DeviceID, @DeviceSoftware, @ID, @DateRecorded, @DateOffset, @DateUploaded, @Comments, @PatientDetails, @Other, @IsStatTest, @FileCount, @Success);";

			Boolean ret = await _UploadTestAsync(TestTypeEnum.ECG, cmdSite, cmdSite2, cmdCloud, sql, _UploadECGAsync_SetTestSpecificParameters, uploadSQL).ConfigureAwait(false);
			Shared.LoggingNote(4, "_UploadECGAsync Ends with {0}", ret);
			return ret;
		} //End _UploadECGAsync

		/// <summary>
		/// Sets the spirometry-only cloud values. SessionDate copies DateRecorded, which
		/// _UploadTestAsync has already set for this row. BestPre and BestPost are reset to DBNull
		/// first so a value from the previous row cannot carry over, then replaced by ticks when
		/// the column holds a date.
		/// </summary>
		private static void _UploadSpirometryAsync_SetTestSpecificParameters(SQLiteDataReader reader)
		{
			cloudprmSessionDate.Value = cloudprmDateRecorded.Value;
			cloudprmPredictors.Value = reader["Predictors"];
			cloudprmBestPre.Value = DBNull.Value;
			if (!reader["BestPre"].Equals(DBNull.Value))
			{ cloudprmBestPre.Value = ((DateTime)reader["BestPre"]).Ticks; }
			cloudprmBestPost.Value = DBNull.Value;
			if (!reader["BestPost"].Equals(DBNull.Value))
			{ cloudprmBestPost.Value = ((DateTime)reader["BestPost"]).Ticks; }
		} //End _UploadSpirometryAsync_SetTestSpecificParameters

		private static async Task<Boolean> _UploadSpirometryAsync(SQLiteCommand cmdSite, SQLiteCommand cmdSite2, CloudSqlCommand cmdCloud)
		{
			Shared.LoggingNote(4, "_UploadSpirometryAsync Starts");
			// Same shape as the ECG query, joined to Spirometry instead, but FileCount counts
			// distinct file names rather than file rows.
			String sql = "SELECT [b].[DateUploaded], [b].[PatientID], [a].[CloudID], [a].[EMRID], [b].[Date], [b].[DateOffset], [b].[PatientDetails], [b].[Comments], [b].[Other], [b].[Software], [c].[BestPre], [c].[BestPost], [c].[Predictors], COUNT(DISTINCT [d].[Name]) AS [FileCount] FROM [Patient] AS [a] INNER JOIN [Test] AS [b] ON [a].[ID] = [b].[PatientID] INNER JOIN [Spirometry] AS [c] ON [b].[PatientID] = [c].[PatientID] AND [b].[Date] = [c].[Date] LEFT JOIN [TestFile] AS [d] ON [b].[PatientID] = [d].[PatientID] AND [b].[Date] = [d].[TestDate] WHERE [b].[ArchiveFlag] IS NULL AND [b].[AllowUpload] = 1 GROUP BY [b].[PatientID], [b].[Date];";
			String uploadSQL = "CALL `UploadSpirometry2`(@SiteID, @WeakHashKey, @DeviceID, @DeviceSoftware, @ID, @DateRecorded, @DateOffset, @DateUploaded, @Comments, @PatientDetails, @BestPre, @BestPost, @Predictors, @Other, @FileCount, @Success);";

			Boolean ret = await _UploadTestAsync(TestTypeEnum.Spirometry, cmdSite, cmdSite2, cmdCloud, sql, _UploadSpirometryAsync_SetTestSpecificParameters, uploadSQL).ConfigureAwait(false);
			Shared.LoggingNote(4, "_UploadSpirometryAsync Ends with {0}", ret);
			return ret;
		} //End _UploadSpirometryAsync

		private static async Task<Boolean> _UploadABPMAsync(SQLiteCommand cmdSite, SQLiteCommand cmdSite2, CloudSqlCommand cmdCloud)
		{
			Shared.LoggingNote(4, "_UploadABPMAsync Starts");
			String sql = "SELECT [b].[DateUploaded], [b].[PatientID], [a].[CloudID], [a].[EMRID], [b].[Date], [b].[DateOffset], [b].[PatientDetails], [b].[Comments], [b].[Other], [b].[Software], COUNT([d].[PatientID]) AS [FileCount] FROM [Patient] AS [a] INNER JOIN [Test] AS [b] ON [a].[ID] = [b].[PatientID] LEFT JOIN [TestFile] AS [d] ON [b].[PatientID] = [d].[PatientID] AND [b].[Date] = [d].[TestDate] WHERE [b].[ArchiveFlag] IS NULL AND [b].[AllowUpload] = 1 GROUP BY [b].[PatientID], [b].[Date];";
			String uploadSQL = "CALL `UploadABPM2`(@SiteID, @WeakHashKey, @DeviceID, @DeviceSoftware, @ID, @DateRecorded, @DateOffset, @DateUploaded, @Comments, @PatientDetails, @Other, @FileCount, @Success);";

			// No type-specific setter is passed, so only the shared parameters are filled for each
			// row.
			Boolean ret = await _UploadTestAsync(TestTypeEnum.ABPM, cmdSite, cmdSite2, cmdCloud, sql, null, uploadSQL).ConfigureAwait(false);
			Shared.LoggingNote(4, "_UploadABPMAsync Ends with {0}", ret);
			return ret;
		} //End _UploadABPMAsync

		/// <summary>
		/// Returns false only when the clock is judged wrong and either no main form exists to ask
		/// or the user declines. IsLocalTimeCorrectAsync answers true on any error, so an
		/// unreachable server never blocks a sync here.
		/// </summary>
		internal static async Task<Boolean> ConfirmTimeAsync()
		{
			if (await IsLocalTimeCorrectAsync().ConfigureAwait(false) == false)
			{
				if (_ShowIncorrectTimeWarning == true)
				{
					if (Program.MainForm == null || await Program.MainForm.ConfirmJavascriptAsync("VALRARIX has detected that your computer's clock is wrong, and was unable to fix it.\n\nThis can cause strange issues. Do you wish to continue with the cloud sync?").ConfigureAwait(false) == false)
					{ return false; }
					_ShowIncorrectTimeWarning = false;
				}
			}
			else if (_ShowIncorrectTimeWarning == false)
			{ _ShowIncorrectTimeWarning = true; }
			return true;
		} //End ConfirmTimeAsync

		/// <summary>
		/// Downloads and uploads all of VALRARIX's patients, tests, and settings
		/// </summary>
		/// <param name="cmdSite">A command associated with the site database. Optional. If provided, only has it's parameter table restored at the end</param>
		/// <param name="cmdCloud">A command associated with an open cloud database connection. Optional. If provided, only has it's parameter table restored at the end</param>
		/// <returns>True if success in creating link and if no fatal error with SQL code occurred</returns>
		public static async Task<Boolean> SynchroniseDataAsync(SQLiteCommand cmdSite, CloudSqlCommand cmdCloud = null)
		{
			// Runs the sync in a fixed order: scheduled patients and tests come down first, then
			// leftover upload intents are settled, uploaded patients are checked against the
			// cloud, new patients with tests are uploaded, and only then are ECG, spirometry and
			// ABPM tests sent, since the test queries read each patient's CloudID for @ID and a
			// patient uploaded in this run must already have one. Then auto-start info is
			// refreshed, the sync is marked and settings are merged. Non-cloud exceptions return
			// false; CloudSqlException propagates after parameters are restored.
			Shared.LoggingNote(2, false, "SynchroniseDataAsync Start");
			SQLiteConnection cnnSite = null;
			List<SQLiteParameter> oldSQLiteParameters = null;

			// Same ownership rule as UploadPatientAsync: a null cmdSite gets a private connection
			// opened below and closed in finally; a borrowed one has its parameters stashed and
			// restored.
			if (cmdSite == null)
			{
				cnnSite = new SQLiteConnection(Settings.GetSiteConnectionString(true));
				cmdSite = cnnSite.CreateCommand();
			}
			else if (cmdSite.Parameters.Count > 0)
			{
				oldSQLiteParameters = new List<SQLiteParameter>();
				for (Int32 i = 0; i < cmdSite.Parameters.Count; i++) { oldSQLiteParameters.Add(cmdSite.Parameters[i]); }
				cmdSite.Parameters.Clear();
			}

			CloudSqlConnection cnnCloud = null;
			CloudSqlParameter[] oldCloudParameters = null;
			CloudSqlDataReader rstSite = null;
			// A borrowed cmdCloud is used on its existing connection, since only a connection
			// created here is opened below.
			if (cmdCloud == null)
			{
				cnnCloud = new CloudSqlConnection();
				cmdCloud = new CloudSqlCommand { Connection = cnnCloud };
			}
			else
			{
				oldCloudParameters = cmdCloud.Parameters.ToArray();
				cmdCloud.Parameters.Clear(); //This function may adversely affect things in the middle of other cloud database operations
			}

			try
			{
				try
				{
					if (cnnSite != null) { cnnSite.Open(); }

					SQLiteConnection cnnSite2;
					SQLiteCommand cmdSite2;

					// New parameter objects each run, stored in the static fields so helpers
					// outside this method can write their values; the placeholder names must match
					// those in every statement below.
					sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8);
					cmdSite.Parameters.Add(sqliteprmID);
					sqliteprmCloudID = new SQLiteParameter("@CloudID", DbType.Int64, 8, "CloudID");
					cmdSite.Parameters.Add(sqliteprmCloudID);
					sqliteprmDateUploaded = new SQLiteParameter("@DateUploaded", DbType.DateTime, 8, "DateUploaded");
					cmdSite.Parameters.Add(sqliteprmDateUploaded);
					sqliteprmDateRecorded = new SQLiteParameter("@DateRecorded", DbType.DateTime, 8, "DateRecorded");
					cmdSite.Parameters.Add(sqliteprmDateRecorded);
					sqliteprmArchiveFlag = new SQLiteParameter("@ArchiveFlag", DbType.DateTime, 8, "ArchiveFlag");
					cmdSite.Parameters.Add(sqliteprmArchiveFlag);
					sqliteprmDate = new SQLiteParameter("@Date", DbType.DateTime, 8);
					cmdSite.Parameters.Add(sqliteprmDate);
					sqliteprmDetails = new SQLiteParameter("@Details", DbType.Binary, 272, "Details");
					cmdSite.Parameters.Add(sqliteprmDetails);
					sqliteprmEMRSoftware = new SQLiteParameter("@EMRSoftware", DbType.String, "EMRSoftware");
					cmdSite.Parameters.Add(sqliteprmEMRSoftware);
					sqliteprmEMRID = new SQLiteParameter("@EMRID", DbType.String, "EMRID");
					cmdSite.Parameters.Add(sqliteprmEMRID);
					sqliteprmIdentityHash = new SQLiteParameter("@IdentityHash", DbType.Binary, 64, "IdentityHash");
					cmdSite.Parameters.Add(sqliteprmIdentityHash);
					// The three long-lived parameters still hold the last run's values, so they
					// are reset before being bound again.
					sqliteprmDateScheduled.Value = DBNull.Value;
					cmdSite.Parameters.Add(sqliteprmDateScheduled);
					sqliteprmSchedulingDeviceID.Value = DBNull.Value;
					cmdSite.Parameters.Add(sqliteprmSchedulingDeviceID);
					sqliteprmLastModified.Value = DBNull.Value;
					cmdSite.Parameters.Add(sqliteprmLastModified);

					// Second connection for readers that stay open while cmdSite writes; it is
					// opened only for the patient passes and, separately, for the test uploads.
					cnnSite2 = new SQLiteConnection(Settings.GetSiteConnectionString(true));
					cmdSite2 = cnnSite2.CreateCommand();

					cloudprmID = new CloudSqlParameter("@ID", CloudSqlDbType.Int64, 8);
					cmdCloud.Parameters.Add(cloudprmID);
					cloudprmDateRecorded = new CloudSqlParameter("@DateRecorded", CloudSqlDbType.Int64, 8);
					cmdCloud.Parameters.Add(cloudprmDateRecorded);
					cloudprmDateUploaded = new CloudSqlParameter("@DateUploaded", CloudSqlDbType.Int64, 8);
					cmdCloud.Parameters.Add(cloudprmDateUploaded);
					cloudprmDateOffset = new CloudSqlParameter("@DateOffset", CloudSqlDbType.Int32, 8);
					cmdCloud.Parameters.Add(cloudprmDateOffset);
					// A null site ID throws here inside the try, so the catch below reports it and
					// the sync returns false rather than throwing.
					cloudprmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.GetSiteID() ?? throw new InvalidOperationException("Cannot run SynchroniseDataAsync when siteid is null") };
					cmdCloud.Parameters.Add(cloudprmSiteID);
					cloudprmWeakHashKey = new CloudSqlParameter("@WeakHashKey", CloudSqlDbType.Binary, 64) { Value = Settings.GetWeakHashKey() };
					cmdCloud.Parameters.Add(cloudprmWeakHashKey);
					cloudprmDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
					cmdCloud.Parameters.Add(cloudprmDeviceID);
					// One output parameter shared by the upload procedures in _UploadTestAsync,
					// which resets it to 0 before each call that reads it.
					cloudprmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = System.Data.ParameterDirection.Output };
					cmdCloud.Parameters.Add(cloudprmSuccess);
					cloudprmTestFile = new CloudSqlParameter("@TestFile", CloudSqlDbType.MediumBlob, 8);
					cmdCloud.Parameters.Add(cloudprmTestFile);
					cloudprmPatientDetails = new CloudSqlParameter("@PatientDetails", CloudSqlDbType.VarBinary, 272);
					cmdCloud.Parameters.Add(cloudprmPatientDetails);
					cloudprmDeviceSoftware = new CloudSqlParameter("@DeviceSoftware", CloudSqlDbType.VarChar, 20);
					cmdCloud.Parameters.Add(cloudprmDeviceSoftware);
					cloudprmOther = new CloudSqlParameter("@Other", CloudSqlDbType.Blob, 8);
					cmdCloud.Parameters.Add(cloudprmOther);
					cloudprmComments = new CloudSqlParameter("@Comments", CloudSqlDbType.Blob, 8);
					cmdCloud.Parameters.Add(cloudprmComments);
					cloudprmFileCount = new CloudSqlParameter("@FileCount", CloudSqlDbType.Byte, 8);
					cmdCloud.Parameters.Add(cloudprmFileCount);
					cloudprmFileName = new CloudSqlParameter("@FileName", CloudSqlDbType.VarChar, 10);
					cmdCloud.Parameters.Add(cloudprmFileName);
					cloudprmIsStatTest = new CloudSqlParameter("@IsStatTest", CloudSqlDbType.Byte, 8);
					cmdCloud.Parameters.Add(cloudprmIsStatTest);
					cloudprmSessionDate = new CloudSqlParameter("@SessionDate", CloudSqlDbType.Int64, 8);
					cmdCloud.Parameters.Add(cloudprmSessionDate);
					cloudprmSpirometryTestDetails = new CloudSqlParameter("@SpirometryTestDetails", CloudSqlDbType.VarBinary, 288);
					cmdCloud.Parameters.Add(cloudprmSpirometryTestDetails);
					cloudprmBestPre = new CloudSqlParameter("@BestPre", CloudSqlDbType.Int64, 8);
					cmdCloud.Parameters.Add(cloudprmBestPre);
					cloudprmBestPost = new CloudSqlParameter("@BestPost", CloudSqlDbType.Int64, 8);
					cmdCloud.Parameters.Add(cloudprmBestPost);
					cloudprmPredictors = new CloudSqlParameter("@Predictors", CloudSqlDbType.Blob, 8);
					cmdCloud.Parameters.Add(cloudprmPredictors);
					cloudprmSpirometryType = new CloudSqlParameter("@SpirometryType", CloudSqlDbType.Byte, 8);
					cmdCloud.Parameters.Add(cloudprmSpirometryType);
					cloudprmSpirometryPosition = new CloudSqlParameter("@SpirometryPosition", CloudSqlDbType.Byte, 8);
					cmdCloud.Parameters.Add(cloudprmSpirometryPosition);
					cloudprmSequenceNumber = new CloudSqlParameter("@SequenceNumber", CloudSqlDbType.UByte, 8);
					cmdCloud.Parameters.Add(cloudprmSequenceNumber);
					cloudprmGraph = new CloudSqlParameter("@Graph", CloudSqlDbType.Blob, 8);
					cmdCloud.Parameters.Add(cloudprmGraph);
					cloudprmTicks = new CloudSqlParameter("@Ticks", CloudSqlDbType.VarBinary, 352);
					cmdCloud.Parameters.Add(cloudprmTicks);

					// Only a connection created here is opened, after every parameter is bound.
					if (cnnCloud != null) { await cnnCloud.OpenAsync().ConfigureAwait(false); }
					Shared.LoggingNote(4, "SynchroniseDataAsync connections set up");

					// Each returned row carries both patient fields and one scheduled TestType,
					// and the same patient ID can appear on several rows; patient-level work below
					// runs once per ID through the cloudIDs list, while the scheduled test upsert
					// runs for every row.
					cmdCloud.CommandText = "CALL `GetScheduledPatients2`(@SiteID, @WeakHashKey, @DeviceID);";
					rstSite = await cmdCloud.ExecuteReaderAsync().ConfigureAwait(false);

					List<Int64> cloudIDs = new List<Int64>();
					// Taken before any scheduled test is written; every upsert below stamps
					// LastModified with a later time, so the delete after the loop, which removes
					// rows older than this moment, leaves every row this pass touched.
					DateTime lastModified = DateTime.UtcNow;
					while (rstSite.Read())
					{
						Int64 cloudid = (Int64)rstSite["ID"];
						sqliteprmIdentityHash.Value = rstSite["IdentityHash"];
						sqliteprmCloudID.Value = rstSite["ID"];
						// Cloud dates arrive as tick counts and are rebuilt as UTC DateTime values
						// for the local table.
						sqliteprmDateRecorded.Value = new DateTime((Int64)rstSite["DateRecorded"], DateTimeKind.Utc);
						sqliteprmDetails.Value = rstSite["Details"];
						sqliteprmEMRSoftware.Value = rstSite["EMRSoftware"];
						sqliteprmEMRID.Value = rstSite["EMRID"];
						sqliteprmDateUploaded.Value = new DateTime((Int64)rstSite["DateUploaded"], DateTimeKind.Utc);
						sqliteprmDateScheduled.Value = new DateTime((Int64)rstSite["DateScheduled"], DateTimeKind.Utc);
						sqliteprmSchedulingDeviceID.Value = rstSite["SchedulingDeviceID"];
						sqliteprmArchiveFlag.Value = DateTime.UtcNow;

						// The first row for a cloud ID reconciles the patient itself; later rows
						// with the same ID only schedule further tests.
						if (cloudIDs.IndexOf(cloudid) == -1)
						{
							cloudIDs.Add(cloudid);
							// A local patient counts as the same person only when both CloudID and
							// IdentityHash match; the scalar is its DateRecorded, or not a
							// DateTime when no row matches.
							cmdSite.CommandText = "SELECT [DateRecorded] FROM [Patient] WHERE [CloudID] = @CloudID AND [IdentityHash] = @IdentityHash;";
							Object scalar = cmdSite.ExecuteScalar();
							if (scalar is DateTime)
							{
								DateTime dateRecorded = (DateTime)scalar;
								// A differing DateRecorded is only logged; the update below
								// overwrites the local copy with the cloud's details and dates
								// either way.
								if (dateRecorded.Equals(sqliteprmDateRecorded.Value) == false)
								{ Shared.LoggingNote(2, "SynchroniseDataAsync: patient (cloudID: {0}) must have been archived, then re-scheduled", rstSite["ID"]); }

								// Clears ArchiveFlag, so a patient archived locally but scheduled
								// again on the cloud becomes active once more.
								cmdSite.CommandText = "UPDATE [Patient] SET [ArchiveFlag] = NULL, [Details] = @Details, [DateRecorded] = @DateRecorded, [DateUploaded] = @DateUploaded WHERE [CloudID] = @CloudID AND [IdentityHash] = @IdentityHash;";
								cmdSite.ExecuteNonQuery();
							}
							else
							{
								// No local patient with this cloud ID and identity: any local
								// patient still holding the cloud ID has its tests archived and
								// loses the ID, then a new local patient is inserted. COALESCE
								// keeps an existing archive date instead of overwriting it.
								cmdSite.CommandText = "UPDATE [Test] SET [ArchiveFlag] = COALESCE([Test].[ArchiveFlag], @ArchiveFlag) FROM [Patient] WHERE [Test].[PatientID] = [Patient].[ID] AND [Patient].[CloudID] = @CloudID;";
								cmdSite.ExecuteNonQuery();
								cmdSite.CommandText = "UPDATE [Patient] SET [CloudID] = NULL, [ArchiveFlag] = COALESCE([ArchiveFlag], @ArchiveFlag) WHERE [CloudID] = @CloudID;";
								if (cmdSite.ExecuteNonQuery() > 0)
								{ Shared.LoggingNote(3, "SynchroniseDataAsync: Removed cloudID {0} from a patient", sqliteprmCloudID.Value); }
								// When the cloud row names both an EMR ID and EMR software, any
								// local patient already linked to that pair has its scheduled
								// tests deleted and the link removed, turning it into a manual
								// patient, so the new row below is the only one with that link.
								if (sqliteprmEMRID.Value is String && sqliteprmEMRSoftware.Value is String)
								{
									cmdSite.CommandText = "SELECT COUNT(1) FROM [Patient] WHERE [EMRID] = @EMRID AND [EMRSoftware] = @EMRSoftware;";
									if ((Int64)cmdSite.ExecuteScalar() > 0L)
									{
										cmdSite.CommandText = "DELETE FROM [ScheduledTest] WHERE _ROWID_ IN (SELECT [a]._ROWID_ FROM [ScheduledTest] AS [a] INNER JOIN [Patient] AS [b] ON [a].[PatientID] = [b].[ID] WHERE [b].[EMRID] = @EMRID AND [b].[EMRSoftware] = @EMRSoftware);";
										cmdSite.ExecuteNonQuery();
										cmdSite.CommandText = "UPDATE [Patient] SET [EMRID] = NULL, [EMRSoftware] = NULL WHERE [EMRID] = @EMRID AND [EMRSoftware] = @EMRSoftware;";
										if (cmdSite.ExecuteNonQuery() > 0)
										{ Shared.LoggingNote(3, "SynchroniseDataAsync: Made manual the previous patient for EMRID {0} {1}", sqliteprmEMRID.Value, sqliteprmEMRSoftware.Value); }
									}
								}

								// The semaphore is held across reading, inserting and advancing
								// the patient counter, so two allocations can't read the same
								// number; the release sits in finally. Example: GetNextID returns
								// 41, the counter becomes 42, and the stored setting is updated
								// only when CurrentSettings already has a NextPatientID entry.
								await Patient.IncrementIDSemephore.WaitAsync().ConfigureAwait(false);
								try
								{
									Int64 next = Patient.GetNextID();
									sqliteprmID.Value = next;
									cmdSite.CommandText = "INSERT INTO [Patient] ([CloudID], [DateUploaded], [DateRecorded], [Details], [IdentityHash], [EMRSoftware], [EMRID]) VALUES (@CloudID, @DateUploaded, @DateRecorded, @Details, @IdentityHash, @EMRSoftware, @EMRID);";
									cmdSite.ExecuteNonQuery();
									next++;
									Patient.SetNextID(next);
									if (Settings.CurrentSettings.ContainsKey(Settings.UserSettings.NextPatientID) == true)
									{ Settings.SaveDBSetting(cmdSite, Settings.UserSettings.NextPatientID, true, 1, next); }
								}
								finally { Patient.IncrementIDSemephore.Release(); }
							}
						}

						// Enum.Parse throws on a type name it can't match, which the catch below
						// turns into a false result for the whole sync.
						TestTypeEnum testType = (TestTypeEnum)Enum.Parse(typeof(TestTypeEnum), (String)rstSite["TestType"]);
						Boolean wasPerformed = (Int64)rstSite["TestPerformedCount"] > 0L;
						// The test type's name and TRUE or FALSE are spliced into the SQL text;
						// every other value goes through parameters.
						String enumsAsBool = wasPerformed.ToString().ToUpper();
						// Upsert keyed on (PatientID, Type). The SELECT finds the local patient
						// through CloudID, so nothing is inserted when no local patient holds it.
						// On conflict, DoAutomaticStart stays true if it was, and turns true when
						// the cloud's schedule date is later than the stored one. Example: stored
						// 09:00 and cloud 10:00 turns it on; equal dates leave a false value
						// false.
						cmdSite.CommandText = String.Format("INSERT INTO [ScheduledTest] ([PatientID], [Type], [DateScheduled], [WasTestPerformed], [DoAutomaticStart], [SchedulingDeviceID], [LastModified]) SELECT [a].[ID], '{0}', @DateScheduled, {1}, TRUE, @SchedulingDeviceID, @LastModified FROM [Patient] AS [a] WHERE [a].[CloudID] = @CloudID ON CONFLICT([PatientID], [Type]) DO UPDATE SET [DateScheduled] = excluded.[DateScheduled], [WasTestPerformed] = excluded.[WasTestPerformed], [DoAutomaticStart] = [DoAutomaticStart] OR [DateScheduled] < excluded.[DateScheduled], [SchedulingDeviceID] = excluded.[SchedulingDeviceID], [LastModified] = @LastModified;", testType, enumsAsBool);
						// Set just before execution so this row's stamp is later than lastModified
						// and survives the prune below.
						sqliteprmLastModified.Value = DateTime.UtcNow;
						cmdSite.ExecuteNonQuery();
					}
					if (rstSite != null) { rstSite = null; }

					// Removes every scheduled test not refreshed in the pass above, so tests the
					// cloud no longer returns disappear locally.
					cmdSite.CommandText = "DELETE FROM [ScheduledTest] WHERE [LastModified] < @LastModified;";
					sqliteprmLastModified.Value = lastModified;
					cmdSite.ExecuteNonQuery();

					Shared.LoggingNote(4, "SynchroniseDataAsync: added cloud patients to device");

					// Intent rows exist only for uploads UploadPatientAsync started but
					// SetLocalPatientToEnclouded never finished, so the server may or may not hold
					// the patient. Each is resolved by asking the cloud for a patient uploaded at
					// that exact tick: none means the upload is redone, a match means the returned
					// ID is adopted.
					cmdSite2.CommandText = "SELECT [a].[PatientID], [b].[CloudID], [a].[Date] FROM [UploadPatientIntent] AS [a] INNER JOIN [Patient] AS [b] ON [a].[PatientID] = [b].[ID];";
					try
					{
						cnnSite2.Open();
						using (SQLiteDataReader failedUploadReader = cmdSite2.ExecuteReader())
						{
							while (failedUploadReader.Read())
							{
								Int64 patientID = (Int64)failedUploadReader["PatientID"];
								// as Int64? gives null for a DBNull CloudID, which
								// UploadPatientAsync then sends as DBNull.
								Int64? cloudID = failedUploadReader["CloudID"] as Int64?;
								Shared.LoggingNote(2, false, "SynchroniseDataAsync: reading failed-intent patient id: {0} cloud: {1}", patientID, cloudID == null ? "null" : cloudID.Value.ToString());

								// The intent's Date is the instant UploadPatientAsync sent as
								// @DateUploaded, so its ticks match the cloud record exactly when
								// that upload reached the server.
								DateTime dateUploaded = DateTime.SpecifyKind((DateTime)failedUploadReader["Date"], DateTimeKind.Utc);
								cloudprmDateUploaded.Value = dateUploaded.Ticks;
								sqliteprmID.Value = patientID;

								cmdCloud.CommandText = "SELECT GetPatientIDFromDateUploaded(@SiteID, @DateUploaded);";
								Object scalar = await cmdCloud.ExecuteScalarAsync().ConfigureAwait(false);

								if (scalar == null || scalar.Equals(DBNull.Value))
								{
									Shared.LoggingNote(2, false, "SynchroniseDataAsync: Patient upload had failed");
									cmdSite.CommandText = "SELECT * FROM [Patient] WHERE [ID] = @ID;";
									DateTime dateRecorded;
									Byte[] details;
									using (SQLiteDataReader rstSite2 = cmdSite.ExecuteReader())
									{
										// Read's result isn't checked; the intent query's INNER
										// JOIN showed the patient row exists.
										rstSite2.Read();
										dateRecorded = (DateTime)rstSite2["DateRecorded"];
										details = (Byte[])rstSite2["Details"];
									}

									// Given cmdSite, UploadPatientAsync stashes and restores this
									// run's static parameters around its own. A null result ends
									// the whole sync with false, leaving the intent row for the
									// next run.
									PatientCloudDetails newcloud = await UploadPatientAsync(cmdSite, cmdCloud, cloudID, patientID, (String)cloudprmSiteID.Value, dateRecorded, details).ConfigureAwait(false);
									if (newcloud == null)
									{
										Shared.LoggingNote(1, false, "SynchroniseDataAsync ends (reupload patient failed id: {0} cloud: {1})", patientID, cloudID);
										return false;
									}
									cloudID = newcloud.CloudID;
									dateUploaded = newcloud.DateUploaded;

									SetLocalPatientToEnclouded(cmdSite, patientID, cloudID.Value, dateUploaded);
								}
								else
								{
									Shared.LoggingNote(2, false, "SynchroniseDataAsync: Patient upload had succeeded");

									// The scalar is unboxed as Int64, so the cloud function must
									// return a 64-bit integer ID.
									SetLocalPatientToEnclouded(cmdSite, patientID, (Int64)scalar, dateUploaded);
								}
								cloudID = null;
							}
						}
						Shared.LoggingNote(4, "SynchroniseDataAsync: Checked for any previously failed patient uploads");

						// Patients marked uploaded and not archived are checked one by one against
						// the cloud by ID and DateRecorded ticks.
						cmdSite2.CommandText = "SELECT * FROM [Patient] WHERE [DateUploaded] IS NOT NULL AND [ArchiveFlag] IS NULL;";
						using (SQLiteDataReader rstLocalUploadedPatients = cmdSite2.ExecuteReader())
						{
							while (rstLocalUploadedPatients.Read())
							{
								sqliteprmID.Value = rstLocalUploadedPatients["ID"];
								cloudprmID.Value = rstLocalUploadedPatients["CloudID"];
								cloudprmDateRecorded.Value = ((DateTime)rstLocalUploadedPatients["DateRecorded"]).Ticks;

								// Set to Input before each query here, and again after these
								// passes, so cloudprmID is sent as plain input.
								cloudprmID.Direction = System.Data.ParameterDirection.Input;
								cmdCloud.CommandText = "SELECT `DoesPatientExist`(@SiteID, @ID, @DateRecorded);";
								// 0 means the cloud no longer has the patient. GetTestCount and
								// ArchiveUploadedTests receive cmdSite with @ID and @ArchiveFlag
								// already set for this patient. With no tests the patient is
								// logged as archived and ArchiveUploadedTests runs with true;
								// otherwise it runs with false and the patient is uploaded again
								// so its remaining tests have a cloud record.
								if ((SByte)await cmdCloud.ExecuteScalarAsync().ConfigureAwait(false) == 0)
								{
									if (Patient.GetTestCount(cmdSite, false) == 0)
									{
										Shared.LoggingNote(4, false, "SynchroniseDataAsync: Archive patient {0} (no longer on cloud)", sqliteprmID.Value);
										sqliteprmArchiveFlag.Value = DateTime.UtcNow;
										Patient.ArchiveUploadedTests(cmdSite, true);
									}
									else
									{
										Shared.LoggingNote(1, "SynchroniseDataAsync: Re-upload patient {0} (no-cloud patient still has tests)", sqliteprmID.Value);
										sqliteprmArchiveFlag.Value = DateTime.UtcNow;
										Patient.ArchiveUploadedTests(cmdSite, false);
										Int64 patientID = (Int64)sqliteprmID.Value;
										Int64? oldcloud = rstLocalUploadedPatients["CloudID"] as Int64?;
										DateTime dateUploaded = DateTime.MinValue;

										PatientCloudDetails newcloud = await UploadPatientAsync(cmdSite, cmdCloud, oldcloud, patientID, (String)cloudprmSiteID.Value, DateTime.SpecifyKind((DateTime)rstLocalUploadedPatients["DateRecorded"], DateTimeKind.Utc), (Byte[])rstLocalUploadedPatients["Details"]).ConfigureAwait(false);
										if (newcloud == null)
										{
											Shared.LoggingNote(2, "SynchroniseDataAsync ends (UploadPatient failed C)");
											return false;
										}
										oldcloud = newcloud.CloudID;
										dateUploaded = newcloud.DateUploaded;

										SetLocalPatientToEnclouded(cmdSite, patientID, oldcloud.Value, dateUploaded);
									}
								}
							}
						}
						Shared.LoggingNote(4, false, "SynchroniseDataAsync: dealt with patients no longer on cloud");

						// Patients never uploaded and not archived are sent only when GetTestCount
						// with true reports more than zero, so any other patient stays local for
						// now.
						cmdSite2.CommandText = "SELECT * FROM [Patient] WHERE [DateUploaded] IS NULL AND [ArchiveFlag] IS NULL;";
						using (SQLiteDataReader newpatientReader = cmdSite2.ExecuteReader())
						{
							while (newpatientReader.Read())
							{
								sqliteprmID.Value = newpatientReader["ID"];
								cloudprmID.Value = newpatientReader["CloudID"];
								cloudprmDateRecorded.Value = ((DateTime)newpatientReader["DateRecorded"]).Ticks;

								if (Patient.GetTestCount(cmdSite, true) > 0)
								{
									Int64 patientID = (Int64)sqliteprmID.Value;
									Int64? oldcloud = newpatientReader["CloudID"] as Int64?;

									PatientCloudDetails newcloud = await UploadPatientAsync(cmdSite, cmdCloud, oldcloud, patientID, (String)cloudprmSiteID.Value, DateTime.SpecifyKind((DateTime)newpatientReader["DateRecorded"], DateTimeKind.Utc), (Byte[])newpatientReader["Details"]).ConfigureAwait(false);
									if (newcloud == null)
									{
										Shared.LoggingNote(4, false, "SynchroniseDataAsync ends (patient upload failed)");
										return false;
									}
									oldcloud = newcloud.CloudID;
									DateTime dateUploaded = newcloud.DateUploaded;

									SetLocalPatientToEnclouded(cmdSite, patientID, oldcloud.Value, dateUploaded);
								}
							}
						}
						Shared.LoggingNote(4, false, "SynchroniseDataAsync: finished uploading patients");
					}
					finally { cnnSite2.Close(); }

					// cloudprmID goes back to Input for the test uploads, which send it as plain
					// input for each test row.
					cloudprmID.Direction = System.Data.ParameterDirection.Input;

					// Test types go in this order and the first failure returns false, so later
					// types wait for the next sync; cnnSite2 is reopened here for the helpers'
					// readers.
					try
					{
						cnnSite2.Open();
						if (await _UploadECGAsync(cmdSite, cmdSite2, cmdCloud).ConfigureAwait(false) == false)
						{
							Shared.LoggingNote(3, "SynchroniseDataAsync ends in failure for ECGs");
							return false;
						}
						if (await _UploadSpirometryAsync(cmdSite, cmdSite2, cmdCloud).ConfigureAwait(false) == false)
						{
							Shared.LoggingNote(3, "SynchroniseDataAsync ends in failure for Spirometries");
							return false;
						}
						if (await _UploadABPMAsync(cmdSite, cmdSite2, cmdCloud).ConfigureAwait(false) == false)
						{
							Shared.LoggingNote(3, "SynchroniseDataAsync ends in failure for ABPMs");
							return false;
						}
					}
					finally { cnnSite2.Close(); }

					// Runs after every ScheduledTest change above has been written.
					Settings.RefreshAutoStartTestInfo(cmdSite);
					Shared.LoggingNote(4, "SynchroniseDataAsync: refreshed ScheduledTests");

					// The current UTC ticks go to MarkSync as little-endian bytes, eight of them
					// for an Int64.
					cloudprmTicks.Value = LittleEndianBitConverter.GetBytes(DateTime.UtcNow.Ticks);
					cmdCloud.CommandText = "CALL `MarkSync`(@DeviceID, 'valrarix-client', @Ticks);";
					await cmdCloud.ExecuteNonQueryAsync().ConfigureAwait(false);

					// Cleared so UpdateSettingsAsync, which saves and restores the command's
					// parameters, starts from an empty table and hands back an empty one.
					cmdCloud.Parameters.Clear();

					// The merged settings replace CurrentSettings and are saved back through
					// cmdSite.
					Dictionary<Settings.UserSettings, Object> newSettings = await UpdateSettingsAsync(cmdSite, cmdCloud).ConfigureAwait(false);
					Settings.CurrentSettings = newSettings;

					Settings.SaveSettings(Settings.CurrentSettings, cmdSite, null, null, false, true);
				}
				catch (Exception ex)
				{
					// CloudSqlException escapes to the caller after the finally below restores
					// both commands; any other error is reported and becomes false.
					if (ex is CloudSqlException) { throw; }
					Shared.ReportError(ex, false, "", true);
					Shared.LoggingNote(2, "SynchroniseDataAsync ends (fails A)");
					return false;
				}
			}
			finally
			{
				// Closes only connections created here and puts each borrowed command's parameters
				// back; the static fields keep references to this run's parameter objects, now
				// detached.
				if (cnnSite != null) { cnnSite.Close(); }
				cmdSite.Parameters.Clear();
				if (oldSQLiteParameters != null) { cmdSite.Parameters.AddRange(oldSQLiteParameters.ToArray()); }
				if (cnnCloud != null) { cnnCloud.Close(); }
				cmdCloud.Parameters.Clear();
				if (oldCloudParameters != null) { cmdCloud.Parameters.AddRange(oldCloudParameters); }
			}

			// Reached only after a sync that returned no failure and threw nothing.
			Shared.StartUpdate();
			Shared.LoggingNote(2, false, "SynchroniseDataAsync Ends successfully");
			return true;
		} //End SynchroniseDataAsync

		#region local database management
		/// <summary>
		/// Returns the computer's user name, prefixed with its domain if available
		/// </summary>
		public static String UserName
		{
			// Computed once and cached in _UserName. With a domain it becomes the domain, a hyphen
			// and the user name; any exception while reading the domain is swallowed, leaving the
			// bare user name.
			get
			{
				if (_UserName != null) { return _UserName; }
				_UserName = Environment.UserName;
				try { if (Environment.UserDomainName != null) { _UserName = Environment.UserDomainName + "-" + _UserName; } }
				catch (Exception) { }
				return _UserName;
			}
		} //End UserName
		/// <summary>
		/// Null until the first read of UserName.
		/// </summary>
		private static String _UserName = null;

		/// <summary>
		/// Uses CURRENT_SID, DeviceID and Site's credentials to access this device's user-settings, both device and user-wide
		/// </summary>
		/// <param name="cmdSite">Optional. A command with reference to the site database</param>
		/// <param name="cmdCloud">Optional. A command with reference to an open cloud database connection</param>
		public static async Task<Dictionary<Settings.UserSettings, Object>> UpdateSettingsAsync(SQLiteCommand cmdSite, CloudSqlCommand cmdCloud = null)
		{
			// Merges this device's and user's settings between the cloud and the local databases,
			// then returns the local user settings. Small and big cloud settings are sorted into
			// locked, firm and weak groups for device and user, and the locked and firm ones are
			// saved locally. While pinned in, the site details and SiteName are refreshed. Local
			// values are then sent back wherever they differ from the cloud's weak value or are
			// firm. A non-cloud error returns the stored local user settings instead.
			Shared.LoggingNote(3, false, "UpdateSettings Start");

			SQLiteConnection cnnSite;
			SQLiteCommand cmdSite2;
			Int64 siteConnectionID = 0;
			// Without a site ID cmdSite is set to null and siteConnectionID stays 0, and those are
			// what SetupOpen and UnsetupCommand receive.
			if (Settings.GetSiteID() != null)
			{ siteConnectionID = Settings.SetupSiteCommand(ref cmdSite); }
			else { cmdSite = null; }
			// A separate connection from Settings.GetConnectionString, not the site connection
			// string; its command is the second command passed to the Settings calls, and it is
			// closed in the outer finally.
			cnnSite = new SQLiteConnection(Settings.GetConnectionString(true));
			cmdSite2 = cnnSite.CreateCommand();

			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				cnnSite.Open();

				Shared.SynchroniseErrorReporting();

				Shared.LoggingNote(3, false, "UpdateSettings updating settings");
				CloudSqlConnection cnnCloud = null;
				CloudSqlParameter[] oldCloudParameters = null;
				// Same ownership rule as the other cloud methods: a created connection is opened
				// below and closed in finally, a borrowed command gets its parameters back.
				if (cmdCloud == null)
				{
					cnnCloud = new CloudSqlConnection();
					cmdCloud = new CloudSqlCommand { Connection = cnnCloud };
				}
				else
				{
					oldCloudParameters = cmdCloud.Parameters.ToArray();
					cmdCloud.Parameters.Clear(); //This function may adversely affect things in the middle of other cloud database operations
				}
				cmdCloud.Parameters.Add(new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID });
				cmdCloud.Parameters.Add(new CloudSqlParameter("@UserSID", CloudSqlDbType.Binary, 64) { Value = Shared.CURRENT_SID });
				CloudSqlParameter prmSetting = new CloudSqlParameter("@Setting", CloudSqlDbType.VarChar, 25);
				cmdCloud.Parameters.Add(prmSetting);
				CloudSqlParameter prmByteValue = new CloudSqlParameter("@ByteValue", CloudSqlDbType.UByte, 1);
				cmdCloud.Parameters.Add(prmByteValue);
				CloudSqlParameter prmEncryptedValue = new CloudSqlParameter("@EncryptedValue", CloudSqlDbType.VarBinary, 352);
				cmdCloud.Parameters.Add(prmEncryptedValue);

				CloudSqlDataReader rstSettings = null;

				Dictionary<Settings.UserSettings, Object> lockedDeviceSettings = new Dictionary<Settings.UserSettings, Object>();
				Dictionary<Settings.UserSettings, Object> firmDeviceSettings = new Dictionary<Settings.UserSettings, Object>();
				Dictionary<Settings.UserSettings, Object> weakDeviceSettings = new Dictionary<Settings.UserSettings, Object>();
				Dictionary<Settings.UserSettings, Object> lockedUserSettings = new Dictionary<Settings.UserSettings, Object>();
				Dictionary<Settings.UserSettings, Object> firmUserSettings = new Dictionary<Settings.UserSettings, Object>();
				Dictionary<Settings.UserSettings, Object> weakUserSettings = new Dictionary<Settings.UserSettings, Object>();
				try
				{
					if (cnnCloud != null) { cnnCloud.Open(); }
					cmdCloud.CommandText = "CALL `GetSmallSettings`(@DeviceID, @UserSID, 'valrarix-client');";
					// Both requests are issued before either is awaited; the small settings are
					// sorted first, then the big ones, into the same six dictionaries.
					Task<CloudSqlDataReader> srSmall = cmdCloud.ExecuteReaderAsync();
					cmdCloud.CommandText = "CALL `GetBigSettings`(@DeviceID, @UserSID, 'valrarix-client');";
					Task<CloudSqlDataReader> srBig = cmdCloud.ExecuteReaderAsync();

					rstSettings = await srSmall.ConfigureAwait(false);
					_AddCloudSettings(rstSettings, ref lockedDeviceSettings, ref firmDeviceSettings, ref weakDeviceSettings, ref lockedUserSettings, ref firmUserSettings, ref weakUserSettings);
					rstSettings = await srBig.ConfigureAwait(false);
					_AddCloudSettings(rstSettings, ref lockedDeviceSettings, ref firmDeviceSettings, ref weakDeviceSettings, ref lockedUserSettings, ref firmUserSettings, ref weakUserSettings);

					// Both device calls and both user calls pass the locked keys of their level as
					// the list argument to SaveSettings.
					Settings.SaveSettings(lockedDeviceSettings, cmdSite, cmdSite2, lockedDeviceSettings.Keys.ToList(), true, false);
					Settings.SaveSettings(firmDeviceSettings, cmdSite, cmdSite2, lockedDeviceSettings.Keys.ToList(), true, false);
					Settings.SetNonExistantDefaults(weakDeviceSettings, cmdSite, cmdSite2);
					Settings.SaveSettings(lockedUserSettings, cmdSite, cmdSite2, lockedUserSettings.Keys.ToList(), false, false);
					Settings.SaveSettings(firmUserSettings, cmdSite, cmdSite2, lockedUserSettings.Keys.ToList(), false, false);
					#region SiteNames
					// Site details are refreshed only while pinned in. The site ID is the locked
					// device Username value; without it the stored site details are cleared. Cloud
					// errors from the fetch are reported, not thrown; AggregateException.Handle
					// rethrows any inner exception that isn't a CloudSqlException.
					if (Settings.IsPinnedIn())
					{
						String siteID = null;
						if (lockedDeviceSettings.ContainsKey(Settings.UserSettings.Username)) { siteID = (String)lockedDeviceSettings[Settings.UserSettings.Username]; }
						String oldPracticeName = Settings.GetSiteDetails(cmdSite)?.PracticeName;

						if (siteID == null)
						{
							Shared.LoggingNote(2, false, "UpdateSettings- null: null");
							Settings.SetSiteDetails(null, null, cmdSite);
						}
						else
						{
							try { await Cloud.SetSiteDetailsFromCloudAsync(cmdCloud, siteID, cmdSite2, cmdSite).ConfigureAwait(false); }
							catch (CloudSqlException ex) { Shared.ReportError(ex, false, "", false); }
							catch (AggregateException aggregate) { aggregate.Handle((ex) => { if (ex is CloudSqlException) { Shared.ReportError(ex, false, "", false); return true; } return false; }); }
						}

						Settings.SiteDetails newDetails = Settings.GetSiteDetails(cmdSite);
						if (newDetails != null)
						{
							Dictionary<Settings.UserSettings, Object> userSettings = Settings.GetSettingsOnly(false, true, cmdSite, null, Settings.DatabaseEnum.Both);
							Boolean changed = false;
							// SiteName follows the practice name only when it isn't locked and the
							// user hasn't chosen their own: it is absent, null or empty, or it
							// still equals the old practice name while that name changed. Example:
							// old practice name A, SiteName A, new name B sets B; a SiteName of C
							// stays C.
							if (!lockedUserSettings.ContainsKey(Settings.UserSettings.SiteName) && (!userSettings.ContainsKey(Settings.UserSettings.SiteName) || userSettings[Settings.UserSettings.SiteName] == null || userSettings[Settings.UserSettings.SiteName].Equals("") || (userSettings[Settings.UserSettings.SiteName].Equals(oldPracticeName) && !oldPracticeName.Equals(newDetails.PracticeName))))
							{ userSettings[Settings.UserSettings.SiteName] = newDetails.PracticeName; changed = true; }
							if (changed)
							{
								Shared.LoggingNote(2, "SiteName change made");
								Settings.SaveSettings(userSettings, cmdSite, cmdSite2, null, false, true);
							}
						}
						else { Shared.LoggingNote(2, "No SiteDetails Stored"); }
					}
					#endregion

					// Local user settings after the saves above; these are the values considered
					// for upload.
					Dictionary<Settings.UserSettings, Object> oldSettings = Settings.GetSettingsOnly(false, false, cmdSite, null, Settings.DatabaseEnum.Both);

					foreach (KeyValuePair<Settings.UserSettings, Object> firm in firmUserSettings) //Need to send this off to the cloud now incase it was changed on device
					{ weakUserSettings.Add(firm.Key, firm.Value); }

					Shared.LoggingNote(3, false, "UpdateSettings upload commands being sent");
					List<Task<Int32>> tasks = new List<Task<Int32>>();
					// Covers every setting known locally or in the cloud's weak and firm lists;
					// one known only on the cloud is sent as DBNull.
					foreach (Settings.UserSettings setting in Enum.GetValues(typeof(Settings.UserSettings)))
					{
						if (oldSettings.ContainsKey(setting) || weakUserSettings.ContainsKey(setting))
						{
							prmSetting.Value = setting.ToString();
							Object value = null;
							if (!oldSettings.ContainsKey(setting)) { value = DBNull.Value; }
							else
							{
								// Skips a setting the cloud already holds as the same weak value;
								// firm settings never take this skip, so they are always sent.
								// Encrypted settings are skipped while not pinned in. Example:
								// local A with cloud weak A is skipped; local B with cloud weak A
								// sends B.
								if (!firmUserSettings.ContainsKey(setting) && weakUserSettings.ContainsKey(setting) && Settings.AreSettingsEqual(oldSettings[setting], weakUserSettings[setting])) { continue; }
								else if (Settings.EncryptedSettings.Contains(setting) && !Settings.IsPinnedIn()) { continue; }
								value = Settings.SetForDatabase(setting, oldSettings[setting]);
							}
							// IsBigSetting chooses between the big procedure with its
							// VarBinary(352) value and the small one with a single unsigned byte.
							if (Settings.IsBigSetting(setting))
							{
								prmEncryptedValue.Value = value;
								cmdCloud.CommandText = "CALL `SetBigSetting`(@DeviceID, @UserSID, 'valrarix-client', @Setting, @EncryptedValue);";
								// The task is collected rather than awaited, so all setting calls
								// are in flight together and Task.WhenAll below surfaces the first
								// failure.
								tasks.Add(cmdCloud.ExecuteNonQueryAsync());
							}
							else
							{
								prmByteValue.Value = value;
								cmdCloud.CommandText = "CALL `SetSmallSetting`(@DeviceID, @UserSID, 'valrarix-client', @Setting, @ByteValue);";
								tasks.Add(cmdCloud.ExecuteNonQueryAsync());
							}
						}
					}
					await Task.WhenAll(tasks).ConfigureAwait(false);
					Shared.LoggingNote(3, false, "UpdateSettings uploading");

					// The device pass mirrors the user pass with device-wide local values and the
					// device procedures, which take no user SID.
					Dictionary<Settings.UserSettings, Object> deviceSettings = Settings.GetSettingsOnly(true, false, cmdSite, null, Settings.DatabaseEnum.Both);

					foreach (KeyValuePair<Settings.UserSettings, Object> firm in firmDeviceSettings) //Need to send this off to the cloud now incase it was changed on device
					{ weakDeviceSettings.Add(firm.Key, firm.Value); }

					tasks.Clear();
					foreach (Settings.UserSettings setting in Enum.GetValues(typeof(Settings.UserSettings)))
					{
						if (deviceSettings.ContainsKey(setting) || weakDeviceSettings.ContainsKey(setting))
						{
							prmSetting.Value = setting.ToString();
							Object value = null;
							if (!deviceSettings.ContainsKey(setting)) { value = DBNull.Value; }
							else
							{
								if (!firmDeviceSettings.ContainsKey(setting) && weakDeviceSettings.ContainsKey(setting) && Settings.AreSettingsEqual(deviceSettings[setting], weakDeviceSettings[setting])) { continue; }
								else if (Settings.EncryptedSettings.Contains(setting) && !Settings.IsPinnedIn()) { continue; }
								value = Settings.SetForDatabase(setting, deviceSettings[setting]);
							}
							if (Settings.IsBigSetting(setting))
							{
								prmEncryptedValue.Value = value;
								cmdCloud.CommandText = "CALL `SetBigDeviceSetting`(@DeviceID, 'valrarix-client', @Setting, @EncryptedValue);";
								tasks.Add(cmdCloud.ExecuteNonQueryAsync());
							}
							else
							{
								prmByteValue.Value = value;
								cmdCloud.CommandText = "CALL `SetSmallDeviceSetting`(@DeviceID, 'valrarix-client', @Setting, @ByteValue);";
								tasks.Add(cmdCloud.ExecuteNonQueryAsync());
							}
						}
					}
					await Task.WhenAll(tasks).ConfigureAwait(false);
					Shared.LoggingNote(3, false, "UpdateSettings uploading finished");

					rstSettings = null;
				}
				catch (Exception ex)
				{
					// CloudSqlException is rethrown after the inner finally restores cmdCloud;
					// other errors are reported and the caller gets the stored local user
					// settings.
					if (ex is CloudSqlException) { throw; }
					Shared.ReportError(ex, false, "", false);
					Shared.LoggingNote(3, false, "UpdateSettings Finished with Exception");
					return Settings.GetUserSettings(cmdSite, false);
				}
				finally
				{
					if (rstSettings != null) { rstSettings = null; }
					if (cnnCloud != null) { cnnCloud.Close(); }
					cmdCloud.Parameters.Clear();
					if (oldCloudParameters != null) { cmdCloud.Parameters.AddRange(oldCloudParameters); }
				}

				Dictionary<Settings.UserSettings, Object> reportedSettings = Settings.GetUserSettings(cmdSite, false);
				Shared.LoggingNote(3, false, "UpdateSettings Finished");
				return reportedSettings;
			}
			finally
			{
				// Runs on every path, including the early return in the catch above; it receives 0
				// and null when no site ID was set.
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
				cnnSite.Close();
			}
		} //End UpdateSettingsAsync

		public static async Task<Boolean> DeleteScheduledAsync(Int64 cloudID, Byte[] identityHash, TestTypeEnum? scheduledTestType = null)
		{
			if (scheduledTestType != null && (scheduledTestType != TestTypeEnum.ECG && scheduledTestType != TestTypeEnum.Spirometry && scheduledTestType != TestTypeEnum.ABPM))
			{ throw new ArgumentException(String.Format("Invalid value for argument ({0})", scheduledTestType), nameof(scheduledTestType)); }

			CloudSqlParameter prmID = new CloudSqlParameter("@ID", CloudSqlDbType.Int64, 8) { Value = cloudID };
			CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.CurrentSettings[Settings.UserSettings.Username] };
			CloudSqlParameter prmIdentityHash = new CloudSqlParameter("@IdentityHash", CloudSqlDbType.Binary, 64) { Value = identityHash };
			CloudSqlParameter prmTestType = new CloudSqlParameter("@TestType", CloudSqlDbType.VarChar, 10);
			if (scheduledTestType == null)
			{ prmTestType.Value = DBNull.Value; }
			else { prmTestType.Value = scheduledTestType.ToString(); }
			CloudSqlParameter prmDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
			CloudSqlParameter prmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = System.Data.ParameterDirection.Output };
			CloudSqlParameter prmHashKey = new CloudSqlParameter("@WeakHashKey", CloudSqlDbType.Binary, 64);
			Byte[] hashKey = null;
			try
			{
				hashKey = Settings.GetWeakHashKey();
				prmHashKey.Value = hashKey;
				await CloudSqlMisc.OpenNonQueryAsync("DeleteScheduledTest2", null, prmID, prmSiteID, prmHashKey, prmIdentityHash, prmTestType, prmDeviceID, prmSuccess).ConfigureAwait(false);
			}
			finally { if (hashKey != null) { Array.Clear(hashKey, 0, hashKey.Length); } }
			return (SByte)prmSuccess.Value > 0;
		} //End DeleteScheduledAsync

		/// <summary>
		/// Connects to the cloud, tells it that this device is no longer running, then clears this device's stored password key
		/// </summary>
		public static async Task<Boolean> SignOutAsync()
		{
			// Tells the cloud this device is signing out; only a @Success of exactly 1 leads to
			// Settings.Logout, and any other value returns false with local state untouched.
			CloudSqlParameter prmDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
			CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.GetSiteID() };
			CloudSqlParameter prmHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = Settings.GetWeakHashKey() };
			CloudSqlParameter prmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 1) { Value = 0, Direction = System.Data.ParameterDirection.Output };

			await CloudSqlMisc.OpenNonQueryAsync("CALL `SignOutBearClient`(@DeviceID, @SiteID, @HashKey, @Success);", null, prmDeviceID, prmSiteID, prmHashKey, prmSuccess).ConfigureAwait(false);
			Shared.LoggingNote(2, "SignOutAsync prmSuccess: {0}", prmSuccess.Value);
			if ((SByte)prmSuccess.Value != 1) { return false; }

			Settings.Logout();
			return true;
		}

		/// <summary>
		/// Registers the computer with it's preassigned ID under the given username on the database
		/// </summary>
		/// <param name="username">The site's username</param>
		/// <param name="hashKey">The hashKey of the site's username and password that the database uses to identify a site</param>
		/// <param name="generatedKey">The site's (weak;) password key</param>
		/// <param name="pin">The user's pin</param>
		/// <param name="encryptedSiteDetails">The site's encrypted site details, if acquired from cloud</param>
		/// <returns>The result of registering the device with the server</returns>
		public static async Task<SiteResultEnum> RegisterDeviceAsync(String username, Byte[] hashKey, Byte[] generatedKey, Byte[] pin, Byte[] encryptedSiteDetails = null)
		{
			// Registers this device with the site. If the DeviceIDVersion setting is absent or not
			// 1 and the old computer ID differs from the current one, the cloud is first asked to
			// move the registration to the new ID. Registration follows: -1 (no free licence)
			// still counts as registered, while -2, -3 and other failures return at once. Then the
			// username, serial number, licence flag and site key hash are saved, the local
			// database created, site details, pin key and local key set, and SetCloudSyncSSE
			// called on the main form.
			Shared.LoggingNote(2, "RegisterDeviceAsync start");
			if (username == null) { throw new ArgumentNullException(nameof(username)); }
			if (hashKey == null) { throw new ArgumentNullException(nameof(hashKey)); }
			if (generatedKey == null) { throw new ArgumentNullException(nameof(generatedKey)); }
			if (pin == null) { throw new ArgumentNullException(nameof(pin)); }
			if (Settings.ValidatePin(pin) == false) { throw new ArgumentException("Argument must be a valid pin", nameof(pin)); }

			CloudSqlParameter prmDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
			CloudSqlParameter prmUsername = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20) { Value = username };
			CloudSqlParameter prmHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = hashKey };
			CloudSqlParameter prmPasswordKey = new CloudSqlParameter("@PasswordKey", CloudSqlDbType.Binary, 64) { Direction = System.Data.ParameterDirection.Output };
			CloudSqlParameter prmUserID = new CloudSqlParameter("@UserID", CloudSqlDbType.Binary, 4) { Direction = System.Data.ParameterDirection.Output };
			CloudSqlParameter prmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 1) { Direction = System.Data.ParameterDirection.Output, Value = 0 };
			SiteResultEnum returnValue = SiteResultEnum.Success;

			Object isDID0 = null;
			// (Byte)isDID0 unboxes, so a stored DeviceIDVersion must be a Byte; when the two IDs
			// are equal no migration call is made and the setting stays as it is.
			if (Settings.CurrentSettings.TryGetValue(Settings.UserSettings.DeviceIDVersion, out isDID0) == false || (Byte)isDID0 != 1)
			{
				if (Shared.OldComputerID.SequenceEqual(Shared.ComputerID) == false)
				{
					CloudSqlParameter prmOldDeviceID = new CloudSqlParameter("@OldDeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.OldComputerID };
					CloudSqlParameter prmProgram = new CloudSqlParameter("@Program", CloudSqlDbType.VarChar, 15) { Value = "valrarix-client" };
					await CloudSqlMisc.OpenNonQueryAsync("UpdateDeviceID", null, prmUsername, prmHashKey, prmProgram, prmOldDeviceID, prmDeviceID, prmSuccess).ConfigureAwait(false);
					SByte idsuccess = (SByte)prmSuccess.Value;
					// -2 means the site's credentials were rejected; any other non-1 result is a
					// plain failure, and registration isn't attempted.
					if (idsuccess != 1)
					{
						Shared.LoggingNote(1, "Failed to adjust ID (returned {0})", prmSuccess.Value);
						if (idsuccess == -2)
						{ return SiteResultEnum.SiteCredentials; }
						return SiteResultEnum.Failure;
					}
					// Saved both in memory and in the database so the migration runs once.
					Settings.CurrentSettings[Settings.UserSettings.DeviceIDVersion] = (Byte)1;
					Settings.SaveDBSetting(null, Settings.UserSettings.DeviceIDVersion, true, 1, (Byte)1);
					// Reset because the same @Success parameter is reused for the registration
					// call below.
					prmSuccess.Value = 0;
				}
			}

			await CloudSqlMisc.OpenNonQueryAsync("RegisterBear", null, prmDeviceID, prmUsername, prmHashKey, prmPasswordKey, prmUserID, prmSuccess).ConfigureAwait(false);
			if ((SByte)prmSuccess.Value != 1)
			{
				// No free licence: the result is recorded but the method goes on, so the device is
				// still set up locally with HasBaseLicence false.
				if ((SByte)prmSuccess.Value == -1)
				{
					Shared.LoggingNote(2, "RegisterBear returns false (all site's licences already in use)");
					returnValue = SiteResultEnum.NoLicences;
				}
				else if ((SByte)prmSuccess.Value == -2)
				{
					Shared.LoggingNote(2, "RegisterBear returns false (site's credentials are invalid)");
					Shared.LoggingNote(2, "RegisterDeviceAsync ends with {0}", SiteResultEnum.SiteCredentials);
					return SiteResultEnum.SiteCredentials;
				}
				else if ((SByte)prmSuccess.Value == -3)
				{
					Shared.LoggingNote(2, "RegisterBear returns false (device belongs to another site)");
					Shared.LoggingNote(2, "RegisterDeviceAsync ends with {0}", SiteResultEnum.WrongSite);
					return SiteResultEnum.WrongSite;
				}
				else
				{
					Shared.LoggingNote(2, "RegisterBear returns false (couldn't register device on cloud)");
					Shared.LoggingNote(2, "RegisterDeviceAsync ends with {0}", SiteResultEnum.Failure);
					return SiteResultEnum.Failure;
				}
			}

			// Everything from here is local setup after the cloud accepted the device; an
			// exception is reported and rethrown, leaving the cloud registration in place, and the
			// decrypted key is zeroed on every path.
			Byte[] key = null;
			try
			{
				SQLiteConnection cnnSite = new SQLiteConnection(Settings.GetConnectionString(true));
				SQLiteCommand cmdSite = cnnSite.CreateCommand();
				try
				{
					cnnSite.Open();

					Settings.SaveDBSetting(cmdSite, Settings.UserSettings.Username, true, 1, username);
					Settings.SaveDBSetting(cmdSite, Settings.UserSettings.SerialNumber, true, 1, prmUserID.Value);
					Settings.SaveDBSetting(cmdSite, Settings.UserSettings.HasBaseLicence, true, 1, returnValue == SiteResultEnum.Success);

					// The cloud returns the site key encrypted with the generated password key;
					// the decrypted key is stored as a hash here and set as the local key below.
					key = Misc.Decrypt(prmPasswordKey.Value as Byte[], generatedKey, false);
					Settings.SaveSiteKeyHash(key, cmdSite);
				}
				finally { cnnSite.Close(); }

				Settings.CreateLocalDatabase();

				// Without supplied details they are fetched from the cloud, with hashKey passed as
				// the weakHashKey argument.
				if (encryptedSiteDetails == null) { await Cloud.SetSiteDetailsFromCloudAsync(null, username, null, null, hashKey).ConfigureAwait(false); }
				else { Settings.SetSiteDetails(username, encryptedSiteDetails, null); }

				Settings.SetPasswordKey(await Settings.GeneratePinKeyAsync(pin).ConfigureAwait(false));
				Settings.SetLocalKey(key, null, true);

				Program.MainForm.SetCloudSyncSSE();
			}
			catch (Exception ex) { Shared.ReportError(ex, false, "", true); throw; }
			finally
			{
				if (key != null) { Array.Clear(key, 0, key.Length); }
			}

			Shared.LoggingNote(2, "RegisterDeviceAsync ends with {0}", returnValue);
			return returnValue;
		} //End RegisterDeviceAsync
		#endregion

		/// <summary>
		/// Uploads this computer's database files to the cloud
		/// </summary>
		/// <param name="databasePaths">Paths to the databases on this computer that must be uploaded</param>
		/// <returns>True if success</returns>
		public static Boolean UploadLocalDatabases(String[] databasePaths)
		{
			// Uploads each given database file to the cloud over one connection, synchronously.
			// For every path it sends the file name, its contents read through Misc.WringStream,
			// and a SHA1 group hash over name, device ID, site ID and contents. A @Success of 0 is
			// logged and the loop continues, so true means no exception was thrown, not that every
			// file was accepted. The site ID is read by indexer from CurrentSettings.
			CloudSqlParameter prmName = new CloudSqlParameter("@Name", CloudSqlDbType.VarChar, 48);
			CloudSqlParameter prmDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
			CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.CurrentSettings[Settings.UserSettings.Username] };
			CloudSqlParameter prmHashKey = new CloudSqlParameter("@WeakHashKey", CloudSqlDbType.Binary, 64) { Value = Settings.GetWeakHashKey() };
			CloudSqlParameter prmDatabase = new CloudSqlParameter("@Database", CloudSqlDbType.LongBlob, 8);
			CloudSqlParameter prmHash = new CloudSqlParameter("@Hash", CloudSqlDbType.Binary, 20);
			CloudSqlParameter prmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = System.Data.ParameterDirection.Output };

			CloudSqlConnection cnnCloud = new CloudSqlConnection();
			CloudSqlCommand cmdCloud = new CloudSqlCommand { Connection = cnnCloud, CommandText = "CALL `AddLocalDatabase`(@Name, @DeviceID, @SiteID, @WeakHashKey, @Database, @Hash, @Success)" };
			cmdCloud.Parameters.AddRange(new CloudSqlParameter[] { prmName, prmDeviceID, prmSiteID, prmHashKey, prmDatabase, prmHash, prmSuccess });
			try
			{
				cnnCloud.Open();
				for (Int32 i = 0; i < databasePaths.Length; i++)
				{
					// Only the file name goes to the cloud, without its directory.
					prmName.Value = Path.GetFileName(databasePaths[i]);
					using (FileStream fileStream = new FileStream(databasePaths[i], FileMode.Open, FileAccess.Read)) //Databases must be sent to cloud because it knows nothing about this computer
					{ prmDatabase.Value = Misc.WringStream(fileStream, 2000); }
					prmHash.Value = Misc.GenerateGroupHash(Misc.HashEnum.SHA1, prmName.Value, prmDeviceID.Value, prmSiteID.Value, prmDatabase.Value);

					prmSuccess.Value = 0;
					cmdCloud.ExecuteNonQuery();
					if ((SByte)prmSuccess.Value == 0)
					{ Shared.LoggingNote(1, false, "Local database upload failed"); }
				}
				return true;
			}
			catch (Exception ex)
			{
				// Failures whose text mentions an unresolvable remote name are not reported, but
				// every exception is rethrown.
				if (!ex.ToString().Contains("remote name could not be resolved")) { Shared.ReportError(ex, false, "", false); }
				throw;
			}
			finally { if (cnnCloud != null) { cnnCloud.Close(); } }
		} //End UploadLocalDatabases

		#region Licencing Region
		/// <summary>
		/// Asks the server whether this device's site is pending deactivation, and stores the date and reason if so
		/// </summary>
		/// <returns>True if the server reported success</returns>
		public static async Task<Boolean> GetPendingDeactivationStatusAsync()
		{
			// Asks the cloud whether the site is pending deactivation. A returned row gives the
			// date as UTC ticks and the reason, both stored in Settings; no row clears both.
			// Returns true when @Success is above 0. A null site ID throws before the try, so it
			// isn't reported; other non-cloud errors are reported and all are rethrown.
			Shared.LoggingNote(2, "GetPendingDeactivationStatusAsync, started");
			CloudSqlConnection cnnCloud = new CloudSqlConnection();
			CloudSqlCommand cmdCloud = new CloudSqlCommand(cnnCloud);
			CloudSqlParameter prmUserHash = new CloudSqlParameter("@UserHash", CloudSqlDbType.Binary, 64) { Value = null };
			cmdCloud.Parameters.Add(prmUserHash);
			CloudSqlParameter prmHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = Settings.GetWeakHashKey() };
			cmdCloud.Parameters.Add(prmHashKey);
			CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.GetSiteID() ?? throw new InvalidOperationException("Cannot run GetPendingDeactivationStatusAsync when siteid is null") };
			cmdCloud.Parameters.Add(prmSiteID);
			CloudSqlParameter prmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 1) { Direction = System.Data.ParameterDirection.Output, Value = 0 };
			cmdCloud.Parameters.Add(prmSuccess);

			try
			{
				cnnCloud.Open();
				cmdCloud.CommandText = "CALL `GetSitePendingDeactivationStatus`(@UserHash, @HashKey, @SiteID, @Success);";
				CloudSqlDataReader rstStatus = await cmdCloud.ExecuteReaderAsync().ConfigureAwait(false);
				Shared.LoggingNote(3, "GetSitePendingDeactivationStatus returns {0} (cloud response)", prmSuccess.Value);
				if (rstStatus.Read())
				{
					Int64 deactivationTicks = (Int64)rstStatus["DeactivationDate"];
					DateTime deactivationDate = new DateTime(deactivationTicks, DateTimeKind.Utc);
					String reason = (String)rstStatus["Reason"];
					Shared.LoggingNote(3, "Site Pending Deactivation: Date: {0} Reason: {1}", deactivationDate, reason);
					Settings.PendingDeactivationDate = deactivationDate;
					Settings.PendingDeactivationReason = reason;
				}
				else
				{
					Shared.LoggingNote(3, "Site Not Pending Deactivation");
					Settings.PendingDeactivationDate = null;
					Settings.PendingDeactivationReason = null;
				}
				return (SByte)prmSuccess.Value > 0;
			}
			catch (Exception ex)
			{
				if (!(ex is CloudSqlException)) { Shared.ReportError(ex, false, String.Empty, false); }
				throw;
			}
			finally
			{
				cnnCloud.Close();
				cmdCloud.Parameters.Clear();
			}
		} //End GetPendingDeactivationStatusAsync

		/// <summary>
		/// Asks the server for a client licence for this device
		/// </summary>
		/// <param name="cmdCloud">Optional. A command with reference to an open cloud database connection</param>
		/// <returns>The licence status the server reported</returns>
		public static async Task<LicenceEnum> GetLicenceStatusAsync(CloudSqlCommand cmdCloud = null)
		{
			// Returns None without contacting the cloud when no site ID is set. Otherwise it asks
			// the cloud for a client licence for this device and casts the returned @Success
			// straight to LicenceEnum: -1 Disabled, 0 None, 1 Valid.
			Shared.LoggingNote(2, "GetLicenceStatusAsync(CloudSqlCommand) started");
			String siteID = Settings.GetSiteID();
			if (String.IsNullOrWhiteSpace(siteID))
			{
				Shared.LoggingNote(3, "IsClientComponentLicenced returns false (not registered to a site)");
				return LicenceEnum.None;
			}

			CloudSqlConnection cnnCloud = null;
			CloudSqlParameter[] oldCloudParameters = null;
			// A borrowed command is used on its existing connection; its parameters are stashed
			// here and restored in finally.
			if (cmdCloud == null)
			{
				cnnCloud = new CloudSqlConnection();
				cmdCloud = new CloudSqlCommand(cnnCloud);
			}
			else
			{
				oldCloudParameters = cmdCloud.Parameters.ToArray();
				cmdCloud.Parameters.Clear();
			}

			CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = siteID };
			cmdCloud.Parameters.Add(prmSiteID);
			CloudSqlParameter prmDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
			cmdCloud.Parameters.Add(prmDeviceID);
			CloudSqlParameter prmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 1) { Direction = System.Data.ParameterDirection.Output, Value = 0 };
			cmdCloud.Parameters.Add(prmSuccess);

			try
			{
				if (cnnCloud != null) { cnnCloud.Open(); }
				cmdCloud.CommandText = "CALL `ObtainClientLicence`(@SiteID, @DeviceID, @Success);";
				await cmdCloud.ExecuteNonQueryAsync().ConfigureAwait(false);
				// The output is unboxed as a signed byte before the enum cast, so any other
				// returned type throws InvalidCastException.
				LicenceEnum licence = (LicenceEnum)(SByte)prmSuccess.Value;
				Shared.LoggingNote(3, "GetLicenceStatusAsync returns {0} (cloud response)", licence);
				return licence;
			}
			catch (Exception ex)
			{
				if (!(ex is CloudSqlException)) { Shared.ReportError(ex, false, String.Empty, false); }
				throw;
			}
			finally
			{
				if (cnnCloud != null) { cnnCloud.Close(); }
				cmdCloud.Parameters.Clear();
				if (oldCloudParameters != null) { cmdCloud.Parameters.AddRange(oldCloudParameters); }
			}
		} //End GetLicenceStatusAsync

		/// <summary>
		/// Checks with the server to confirm that this device's site's credential's are still valid
		/// </summary>
		/// <returns>True if site credentials are good</returns>
		public static async Task<Boolean> ValidateCurrentSiteKeyAsync()
		{
			Shared.LoggingNote(4, "ValidateCurrentSiteKeyAsync()");
			// Throws unless pinned in. Sends the current username and weak hash key; the
			// function's result is unboxed as a Byte, and above 0 returns true.
			if (Settings.IsPinnedIn() == false) { throw new InvalidOperationException("'ValidateCurrentSiteKey' cannot be called before the user has entered their pin"); }

			CloudSqlParameter prmUsername = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20) { Value = Settings.CurrentSettings[Settings.UserSettings.Username] };
			CloudSqlParameter prmHashKey = new CloudSqlParameter("@WeakHashKey", CloudSqlDbType.Binary, 64) { Value = Settings.GetWeakHashKey() };

			return (Byte)await CloudSqlMisc.OpenScalarAsync("SELECT ValidateWeakSiteCredentials(@Username, @WeakHashKey);", null, prmUsername, prmHashKey).ConfigureAwait(false) > 0;
		} //End ValidateCurrentSiteKeyAsync

		/// <summary>
		/// Logs user into an account on the server, if password authorises them
		/// </summary>
		/// <param name="username">The site's username</param>
		/// <param name="password">The site's password</param>
		/// <returns>If true, password key, then site hash key</returns>
		public static async Task<Tuple<Byte[], Byte[]>> ValidateSiteAsync(String username, Byte[] password)
		{
			// Derives the password key from username and password and takes its SHA-512 hash, 64
			// bytes to match the Binary(64) parameter, as the site hash key. When the cloud
			// accepts the pair both arrays are returned, password key first; otherwise null. The
			// returned arrays are not zeroed here, so the caller owns them.
			Byte[] generatedKey = await Cryptography.GeneratePasswordKeyAsync(username, password).ConfigureAwait(false);
			Byte[] hashKey;
			using (SHA512Managed hasher = new SHA512Managed()) { hashKey = hasher.ComputeHash(generatedKey); }

			CloudSqlParameter prmUsername = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20);
			CloudSqlParameter prmHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64);

			prmUsername.Value = username;
			prmHashKey.Value = hashKey;
			if ((Byte)await CloudSqlMisc.OpenScalarAsync("SELECT `ValidateSiteCredentials`(@Username, @HashKey);", null, prmUsername, prmHashKey).ConfigureAwait(false) > 0)
			{ return new Tuple<Byte[], Byte[]>(generatedKey, hashKey); }
			return null;
		} //End ValidateSiteAsync

		/// <summary>
		/// Sets/changes the given site's password in the Licence Server
		/// </summary>
		/// <param name="oldPassword">The original password</param>
		/// <param name="newPassword">The desired new password</param>
		/// <returns>True if the licence server received and accepted the password sent. Could still return false if there was an issue with communication</returns>
		public static async Task<Boolean> SetSitePasswordAsync(Byte[] oldPassword, Byte[] newPassword)
		{
			#region Arguments
			// Changes the site password by re-wrapping the site key. Keys are derived from the
			// current username with the old and new passwords and hashed with SHA-512. The
			// encrypted site key is fetched with the old hash, decrypted with the old derived key,
			// encrypted with the new one, and sent with both hashes. The two derived keys are
			// zeroed on every exit.
			if (oldPassword == null) { throw new ArgumentNullException(nameof(oldPassword)); }
			if (newPassword == null) { throw new ArgumentNullException(nameof(newPassword)); }
			#endregion

			CloudSqlConnection cnn = new CloudSqlConnection();
			CloudSqlCommand cmd = new CloudSqlCommand() { Connection = cnn };

			Byte[] oldGeneratedKey = null;
			Byte[] newGeneratedKey = null;
			try
			{
				oldGeneratedKey = await Cryptography.GeneratePasswordKeyAsync((String)Settings.CurrentSettings[Settings.UserSettings.Username], oldPassword).ConfigureAwait(false);
				newGeneratedKey = await Cryptography.GeneratePasswordKeyAsync((String)Settings.CurrentSettings[Settings.UserSettings.Username], newPassword).ConfigureAwait(false);

				CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = Settings.CurrentSettings[Settings.UserSettings.Username] };
				cmd.Parameters.Add(prmSiteID);
				CloudSqlParameter prmOldHashKey = new CloudSqlParameter("@OldHashKey", CloudSqlDbType.Binary, 64);
				cmd.Parameters.Add(prmOldHashKey);
				CloudSqlParameter prmNewHashKey = new CloudSqlParameter("@NewHashKey", CloudSqlDbType.Binary, 64);
				cmd.Parameters.Add(prmNewHashKey);
				CloudSqlParameter prmNewPasswordKey = new CloudSqlParameter("@NewPasswordKey", CloudSqlDbType.Binary, 64);
				cmd.Parameters.Add(prmNewPasswordKey);

				using (SHA512Managed hasher = new SHA512Managed())
				{
					prmOldHashKey.Value = hasher.ComputeHash(oldGeneratedKey);
					prmNewHashKey.Value = hasher.ComputeHash(newGeneratedKey);
				}

				cnn.Open();

				cmd.CommandText = "SELECT `GetPasswordKey`(@SiteID, @OldHashKey);";
				// as Byte[] turns DBNull or any non-array result into null, which returns false
				// without changing anything.
				Byte[] encryptedKey = await cmd.ExecuteScalarAsync().ConfigureAwait(false) as Byte[];
				if (encryptedKey != null)
				{
					prmNewPasswordKey.Value = Misc.Encrypt(Misc.Decrypt(encryptedKey, oldGeneratedKey, false), newGeneratedKey, false);
					cmd.CommandText = "CALL `SetSitePassword`(@SiteID, @OldHashKey, @NewHashKey, @NewPasswordKey);";
					// True when the call reports more than zero affected rows.
					return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0;
				}
				return false;
			}
			finally
			{
				if (oldGeneratedKey != null) { Array.Clear(oldGeneratedKey, 0, oldGeneratedKey.Length); }
				if (newGeneratedKey != null) { Array.Clear(newGeneratedKey, 0, newGeneratedKey.Length); }
				if (cnn != null) { cnn.Close(); }
			}
		} //End SetSitePasswordAsync

		/// <summary>
		/// Creates a site and registers this device to it. A fresh AES key and IV encrypt the
		/// practice and contact details; an all-whitespace organisation name is written as null.
		/// The site key is then sent three ways: encrypted with the password-derived key,
		/// RSA-encrypted through CloudSqlMisc, and as a SHA-512 hash. If the site is created,
		/// RegisterDeviceAsync runs, no free licence still counts as success, and the details are
		/// stored locally; any other creation result returns SiteCredentials.
		/// </summary>
		public static async Task<SiteResultEnum> CreateSiteAsync(String username, String password, String pin, String practiceName, String organisationName, String contactName, String phoneNumber, String emailAddress)
		{
			Shared.LoggingNote(3, "CreateSiteAsync starts");

			Byte[] details;
			Byte[] key;
			using (RijndaelManaged RJinstance = new RijndaelManaged())
			{
				RJinstance.GenerateKey();
				RJinstance.GenerateIV();

				using (MemoryStream compressed = new MemoryStream())
				{ using (AESWriter writer = AESWriter.CreateAESWriter(compressed, RJinstance)) { writer.Write(practiceName); writer.Write(String.IsNullOrWhiteSpace(organisationName) ? null : organisationName, true); writer.Write(contactName); writer.Write(phoneNumber); writer.Write(emailAddress); } details = compressed.ToArray(); }

				// Read after writing the details, still inside the using, so it is the key that
				// encrypted them.
				key = RJinstance.Key;
			}
			Byte[] rsaKey = null;
			Byte[] passwordKey = null;
			Byte[] generatedKey = null;
			try
			{
				generatedKey = await Cryptography.GeneratePasswordKeyAsync(username, password).ConfigureAwait(false);
				passwordKey = Misc.Encrypt(key, generatedKey, false);

				Byte[] hashKey;
				using (SHA512Managed hasher = new SHA512Managed()) { hashKey = hasher.ComputeHash(generatedKey); }
				// A cloud error while RSA-encrypting the key ends with Failure before the site is
				// created; finally still zeroes the arrays.
				try { rsaKey = await CloudSqlMisc.RSAEncryptBytesAsync(null, key).ConfigureAwait(false); }
				catch (CloudSqlException) { Shared.LoggingNote(3, "CreateSiteAsync ends with {0}", SiteResultEnum.Failure); return SiteResultEnum.Failure; }

				CloudSqlParameter prmDeviceID = new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID };
				CloudSqlParameter prmUsername = new CloudSqlParameter("@Username", CloudSqlDbType.VarChar, 20) { Value = username };
				CloudSqlParameter prmHashKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = hashKey };
				CloudSqlParameter prmWeakHashKey = new CloudSqlParameter("@WeakHashKey", CloudSqlDbType.Binary, 64);
				using (SHA512Managed hasher = new SHA512Managed()) { prmWeakHashKey.Value = hasher.ComputeHash(key); }
				CloudSqlParameter prmPasswordKey = new CloudSqlParameter("@PasswordKey", CloudSqlDbType.Binary, 64) { Value = passwordKey };
				CloudSqlParameter prmRSAKey = new CloudSqlParameter("@RSAKey", CloudSqlDbType.VarBinary, 512) { Value = rsaKey };
				CloudSqlParameter prmDetails = new CloudSqlParameter("@Details", CloudSqlDbType.VarBinary, 464) { Value = details };
				CloudSqlParameter prmSuccess = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 8) { Direction = System.Data.ParameterDirection.Output };

				await CloudSqlMisc.OpenNonQueryAsync("AddSite2", null, prmDeviceID, prmUsername, prmHashKey, prmWeakHashKey, prmPasswordKey, prmRSAKey, prmDetails, prmSuccess).ConfigureAwait(false);
				SiteResultEnum success;
				if ((SByte)prmSuccess.Value == 1)
				{
					success = await RegisterDeviceAsync(username, hashKey, generatedKey, Settings.GetPinBytes(pin)).ConfigureAwait(false);
					// The site exists and the device is registered even without a free licence, so
					// CreateSiteAsync reports success.
					if (success == SiteResultEnum.NoLicences) { success = SiteResultEnum.Success; }
					// This must run after RegisterDeviceAsync, which otherwise overwrites these
					// details, and only once it registered the device to this site.
					if (success == SiteResultEnum.Success) { Settings.SetSiteDetails(username, details, null); } //After RegisterDevice or it gets overwritten
				}
				else { success = SiteResultEnum.SiteCredentials; }

				Shared.LoggingNote(3, "CreateSiteAsync ends with {0}", success);
				return success;
			}
			finally
			{
				// Zeroes every secret array that was created, on every exit path.
				if (rsaKey != null) { Array.Clear(rsaKey, 0, rsaKey.Length); }
				if (passwordKey != null) { Array.Clear(passwordKey, 0, passwordKey.Length); }
				if (key != null) { Array.Clear(key, 0, key.Length); }
				if (generatedKey != null) { Array.Clear(generatedKey, 0, generatedKey.Length); }
			}
		} //End CreateSiteAsync
		#endregion

		/// <summary>
		/// Fetches the encrypted site details and stores them through Settings.SetSiteDetails.
		/// siteID defaults to the stored site ID and the hash key to GetWeakHashKey. A null or
		/// non-array result is passed on as null. A borrowed command gets its parameters back; one
		/// created here keeps them and is discarded.
		/// </summary>
		private static async Task SetSiteDetailsFromCloudAsync(CloudSqlCommand cmdCloud, String siteID = null, SQLiteCommand cmdVALRARIX = null, SQLiteCommand cmdSite = null, Byte[] weakHashKey = null)
		{
			if (siteID == null) { siteID = Settings.GetSiteID(cmdVALRARIX); }

			CloudSqlConnection cnnCloud = null;
			CloudSqlParameter[] oldParameters = null;
			if (cmdCloud == null)
			{
				cnnCloud = new CloudSqlConnection();
				cmdCloud = new CloudSqlCommand { Connection = cnnCloud };
			}
			else
			{
				oldParameters = cmdCloud.Parameters.ToArray();
				cmdCloud.Parameters.Clear();
			}
			CloudSqlParameter prmSiteID = new CloudSqlParameter("@SiteID", CloudSqlDbType.VarChar, 20) { Value = siteID };
			cmdCloud.Parameters.Add(prmSiteID);
			CloudSqlParameter prmKey = new CloudSqlParameter("@HashKey", CloudSqlDbType.Binary, 64) { Value = weakHashKey ?? Settings.GetWeakHashKey() };
			cmdCloud.Parameters.Add(prmKey);
			try
			{
				if (cnnCloud != null) { await cnnCloud.OpenAsync().ConfigureAwait(false); }
				cmdCloud.CommandText = "SELECT `GetSiteDetails`(@SiteID, @HashKey);";
				Byte[] details = await cmdCloud.ExecuteScalarAsync().ConfigureAwait(false) as Byte[];
				Settings.SetSiteDetails(siteID, details, cmdSite);
			}
			finally
			{
				if (cnnCloud != null) { cnnCloud.Close(); }
				if (oldParameters != null)
				{
					cmdCloud.Parameters.Clear();
					cmdCloud.Parameters.AddRange(oldParameters);
				}
			}
		} //End SetSiteDetailsFromCloudAsync

		/// <summary>
		/// Checks if the computer's time is up to day, then returns the result of the check
		/// </summary>
		public async static Task<Boolean> IsLocalTimeCorrectAsync()
		{
			// Compares the device clock with the server's UTC_TIMESTAMP and calls it correct when
			// they differ by less than 10 minutes in either direction. Example: server 12:00 with
			// device 12:09 is correct, 12:11 is not. Any exception returns true, so an unreachable
			// server never marks the clock wrong.
			CloudSqlConnection cnn = new CloudSqlConnection();
			CloudSqlCommand cmd = new CloudSqlCommand(cnn) { CommandText = "SELECT UTC_TIMESTAMP();" };

			try
			{
				// SpecifyKind labels the server value as UTC without shifting it, so the
				// subtraction compares like with like.
				DateTime serverUTCTime = DateTime.SpecifyKind((DateTime)await cmd.ExecuteScalarAsync().ConfigureAwait(false), DateTimeKind.Utc);
				DateTime clientTime = DateTime.UtcNow;
				TimeSpan difference = clientTime.Subtract(serverUTCTime);
				difference = difference.Duration();
				return (difference.TotalMinutes < 10);
			}
			catch { return true; }
			finally { if (cnn != null) { cnn.Close(); } }
		} //End IsLocalTimeCorrectAsync
	}
} //End VALRARIX.Client
