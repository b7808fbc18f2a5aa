/*
 * Keeps one patient's record in a local SQLite site database and in the shared indexes on
 * Settings: demographics go into an encrypted Details blob, alongside an identity hash, an archive
 * date and EMR keys. Tests are held in Tests and split by archive state into an active and an
 * archived list, and each is registered in Settings.LocalTests. Loading runs LoadPatients, then
 * CreatePatient, then Populate, which decrypts the blob and calls AddTest for each Test row, and
 * then IncludePatient, which files the patient into Patients, the EMR index and the active or
 * archived lists. Most database methods need a pinned-in user and wrap their work in
 * Settings.SetupSiteCommand, SetupOpen and UnsetupCommand.
 */
using BobsMethods;
using DeviceInterfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VALRARIX.Client
{
	public class Patient : PatientInfo
	{
		/// <summary>
		/// Recomputed on every read as today minus forty years, so the default moves with the
		/// clock; like the constants below, it hides the PatientInfo member of the same name when
		/// reached through Patient.
		/// </summary>
		public new static DateTime DEFAULT_DATE_OF_BIRTH
		{
			get
			{
				DateTime today = DateTime.Today;
				return today.AddYears(-40);
			}
		}

		/// <summary>
		/// A single-slot semaphore shared by all patients; Save holds it across reading the next
		/// ID, inserting the row and storing the incremented ID, so two concurrent first saves
		/// cannot claim the same number.
		/// </summary>
		public static SemaphoreSlim IncrementIDSemephore = new SemaphoreSlim(1, 1);

		public new const short DEFAULT_HEIGHT = 160;

		public new const short DEFAULT_WEIGHT_KG = 70;

		public new const short DEFAULT_WEIGHT_LB = 154;

		public new const NationalityEnum DEFAULT_RACE = NationalityEnum.Caucasian;

		public string EMRSoftware;

		public string EMRID;

		/// <summary>
		/// The full list of tests; _ActiveTests and _ArchiveTests split the same objects by archive
		/// state, and AddTest, RemoveTest and ClearTests change all three together.
		/// </summary>
		public List<Test> Tests = new List<Test>();

		public long? CloudID;

		public DateTime DateRecorded;

		public string? Address;

		public string? Suburb;

		private readonly List<Test> _ArchiveTests = [];

		private readonly List<Test> _ActiveTests = [];

		/// <summary>
		/// Set only by Populate, from whether any ScheduledTest rows exist for this patient; ToJSON
		/// reports Scheduled or Manual from it.
		/// </summary>
		private bool _HasScheduledTests;

		/// <summary>
		/// A null date means active; GetIsArchived is derived from this field.
		/// </summary>
		private DateTime? _DateArchived;

		/// <summary>
		/// Marks that the patient came from, or has a row in, the database; AddTest-style callers
		/// such as IncludePatient save the patient first when this is false.
		/// </summary>
		private bool _IsSaved;

		/// <summary>
		/// Private, so instances come only from the CreatePatient and CreateStatPatient factories,
		/// which decide the saved flag.
		/// </summary>
		private Patient(bool isSaved)
		{
			if (isSaved)
			{
				SetSaved();
			}
		}

		/// <summary>
		/// Returns the live list rather than a copy, so callers such as DeleteScheduledTests change
		/// the patient's state through it.
		/// </summary>
		public List<Test> GetActiveTests()
		{
			return _ActiveTests;
		}

		public List<Test> GetArchivedTests()
		{
			return _ArchiveTests;
		}

		public bool GetHasScheduledTests()
		{
			return _HasScheduledTests;
		}

		private void SetHasScheduledTests(bool value)
		{
			_HasScheduledTests = value;
		}

		/// <summary>
		/// Scans Tests rather than the archived list, returning on the first archived test; with no
		/// tests it returns false.
		/// </summary>
		public bool GetHasArchivedTests()
		{
			for (int i = 0; i < Tests.Count; i++)
			{
				if (Tests[i].GetIsArchived())
				{
					return true;
				}
			}
			return false;
		}

		public bool GetHasActiveTests()
		{
			for (int i = 0; i < Tests.Count; i++)
			{
				if (!Tests[i].GetIsArchived())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A session counts as incomplete when the test could be uploaded but is not marked to
		/// upload; with no tests the result is false.
		/// </summary>
		public bool GetHasIncompleteSessions()
		{
			foreach (Test test in Tests)
			{
				if (!test.GetPerformUpload() && test.CanUpload())
				{
					return true;
				}
			}
			return false;
		}

		public byte[] IdentityHash
		{
			get
			{
				// The hash covers only name and birth date, so it matches the same person across
				// records with different IDs. It is the identity the patient is uploaded and
				// scheduled under (Cloud.UploadPatientAsync, the server), which the sync and the
				// cloud match it by.
				return Misc.GenerateGroupHash(Misc.HashEnum.FName_LName_DoB, new object[3] { FirstName, LastName, BirthDate });
			}
		}

		public string GetMedicalName()
		{
			return LastName + ", " + FirstName;
		}

		/// <summary>
		/// ID is stored as a string; null or non-numeric text yields -1, which Save treats as never
		/// inserted.
		/// </summary>
		public long GetNumericID()
		{
			if (long.TryParse(ID, out var numeric))
			{
				return numeric;
			}
			return -1L;
		}

		/// <summary>
		/// ID can be assigned once: a matching value returns early, and any existing ID, numeric or
		/// not, makes the call throw.
		/// </summary>
		public void SetNumericID(long value)
		{
			if (GetNumericID() == value)
			{
				return;
			}
			if (ID != null)
			{
				throw new InvalidOperationException("Cannot set Patient's numeric ID after it has already been set");
			}
			if (value == -1L)
			{
				throw new InvalidOperationException("This shouldn't happen");
            }
			// Registration in IndexedPatients happens before ID is assigned, so a clash with
			// another patient throws and leaves this patient's ID null.
			if (!Settings.IndexedPatients.TryAdd(value, this))
			{
				throw new InvalidOperationException("Cannot set Patient's numeric ID to an numeric ID of an already existing patient");
			}
			ID = value.ToString();
		}

		public DateTime? GetDateArchived()
		{
			return _DateArchived;
		}

		protected void SetDateArchived(DateTime? value)
		{
			_DateArchived = value;
		}

		public bool GetIsArchived()
		{
			return GetDateArchived().HasValue;
		}

		/// <summary>
		/// True stamps the current UTC time as the archive date; false clears it, making the
		/// patient active again.
		/// </summary>
		protected void SetIsArchived(bool value)
		{
			if (value)
			{
				SetDateArchived(DateTime.UtcNow);
			}
			else
			{
				SetDateArchived(null);
			}
		}

		public bool GetSaved()
		{
			return _IsSaved;
		}

		public void SetSaved()
		{
			_IsSaved = true;
		}

		public string ToJSON()
		{
			// Missing values are written as the bare word null; gender, race and smoking status are
			// still quoted, so a missing one becomes the string "null".
			object missing = "null";
            var gender = Gender.HasValue ? (object)Gender.Value : missing;
            var height = Height.HasValue ? (object)Height.Value : missing;
            var weight = WeightKG.HasValue ? (object)WeightKG.Value : missing;
            var race = Race.HasValue ? (object)Race.Value : missing;
			var packYears = PackYears.HasValue ? (object)PackYears.Value : missing;

            // Doubled braces in the format produce literal JSON braces; only the names and
            // software are escaped, dob is written as a date only, dateAdded to milliseconds,
            // isArchived as lowercase true or false, and doctor is always empty.
            return string.Format("{{\"id\":{0},\"lastName\":\"{1}\",\"firstName\":\"{2}\",\"gender\":\"{3}\",\"dob\":\"{4:yyyy-MM-dd}\",\"status\":\"{5}\",\"dateAdded\":\"{6:yyyy-MM-dd HH:mm:ss.fff}\",\"isArchived\":{7},\"height\":{8},\"weightKG\":{9},\"race\":\"{10}\",\"packYears\":{11},\"software\":\"{12}\",\"doctor\":\"{13}\",\"smokingStatus\":\"{14}\"}}", new object[15]{
                        GetNumericID(),
                        Settings.EscapeForJsonString(LastName),
                        Settings.EscapeForJsonString(FirstName),
                        gender,
                        BirthDate,
                        GetHasScheduledTests() ? ScheduleStatusEnum.Scheduled : ScheduleStatusEnum.Manual,
                        DateRecorded,
                        GetIsArchived().ToString().ToLower(),
                        height,
                        weight,
                        race,
                        packYears,
                        Settings.EscapeForJsonString(EMRSoftware),
                        string.Empty,
                        SmokingStatus.HasValue ? (object)SmokingStatus.Value : missing
                    });
		}

		/// <summary>
		/// Produces newline-separated key/value lines for display or logging rather than a JSON
		/// object; values are not escaped, null nullable fields print as empty text, and isArchived
		/// prints as True or False.
		/// </summary>
		public string ToExtendedString()
		{
			return string.Format("\"id\":{0}\n\"lastName\":\"{1}\"\n\"firstName\":\"{2}\"\n\"gender\":\"{3}\"\n\"dob\":\"{4:yyyy-MM-dd HH:mm:ss.fffffff}\"\n\"status\":\"{5}\"\n\"dateAdded\"\n\"{6:yyyy-MM-dd HH:mm:ss.fffffff}\"\n\"isArchived\":{7}\n\"height\":{8}\n\"weightKG\":{9}\n\"race\":\"{10}\"\n\"packYears\":{11}\n\"software\":\"{12}\"\n\"doctor\":\"{13}\"", new object[14]
			{
				GetNumericID(),
                LastName,
                FirstName,
                Gender,
				BirthDate,
                GetHasScheduledTests() ? ScheduleStatusEnum.Scheduled : ScheduleStatusEnum.Manual,
                DateRecorded,
                GetIsArchived(),
                Height,
                WeightKG,
                Race,
                PackYears,
                EMRSoftware, 
                string.Empty
            });
		}

		public bool ValidateForVALRARIX()
		{
			return ValidateForVALRARIX(LastName, FirstName, BirthDate, Height, WeightKG, PackYears);
		}

		/// <summary>
		/// Equality covers the ID and demographic fields only; tests, address, EMR keys and archive
		/// state are ignored, so two unsaved patients with null IDs and the same details compare
		/// equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			Patient patient = obj as Patient;
			if (patient == null)
			{
				return false;
			}
			return ID == patient.ID
				&& object.Equals(LastName, patient.LastName)
				&& object.Equals(FirstName, patient.FirstName)
				&& BirthDate == patient.BirthDate
				&& Gender == patient.Gender
				&& Race == patient.Race
				&& object.Equals(Height, patient.Height)
				&& object.Equals(WeightKG, patient.WeightKG)
				&& PackYears == patient.PackYears
				&& object.Equals(SmokingStatus, patient.SmokingStatus);
		}

		/// <summary>
		/// Combines field hash codes by XOR, using the numeric form of the ID and skipping null
		/// strings and empty nullable values in the second half.
		/// </summary>
		public override int GetHashCode()
		{
			int num = GetNumericID().GetHashCode() ^ BirthDate.GetHashCode() ^ Gender.GetHashCode() ^ Race.GetHashCode() ^ Height.GetHashCode() ^ WeightKG.GetHashCode() ^ PackYears.GetHashCode();
			if (LastName != null)
			{
				num ^= LastName.GetHashCode();
			}
			if (FirstName != null)
			{
				num ^= FirstName.GetHashCode();
			}
			if (Height.HasValue)
			{
				num ^= Height.GetHashCode();
			}
			if (WeightKG.HasValue)
			{
				num ^= WeightKG.GetHashCode();
			}
			if (SmokingStatus.HasValue)
			{
				num ^= SmokingStatus.GetHashCode();
			}
			return num;
		}

		/// <summary>
		/// Writes the patient row, as an INSERT with a freshly allocated ID when the numeric ID is
		/// -1 and otherwise as an UPDATE, and then saves every test with the same command.
		/// </summary>
		public void Save(SQLiteCommand cmdSite, RijndaelManaged rij)
		{
			if (!Settings.IsPinnedIn())
			{
				throw new InvalidOperationException("Patient.Save needs IsPinnedIn to be true");
			}
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			SQLiteParameter sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8, "ID")
			{
				Value = GetNumericID()
			};
			// The Details value is filled further down from the encrypted serialised demographics
			// rather than set here.
			SQLiteParameter sqliteprmDetails = new SQLiteParameter("@Details", DbType.Binary, 272, "Details");
			SQLiteParameter sqliteprmIdentityHash = new SQLiteParameter("@IdentityHash", DbType.Binary, 64, "IdentityHash")
			{
				Value = IdentityHash
			};
			// A null archive date is sent as DBNull so the column stores NULL.
			SQLiteParameter sqliteprmArchiveFlag = new SQLiteParameter("@ArchiveFlag", DbType.DateTime, 8, "ArchiveFlag")
			{
				Value = (object)GetDateArchived() ?? DBNull.Value
			};
			SQLiteParameter sqliteprmDateRecorded = new SQLiteParameter("@DateRecorded", DbType.DateTime, 8, "DateRecorded");
			SQLiteParameter sqliteprmEMRSoftware = new SQLiteParameter("@Software", DbType.String, 20, "EMRSoftware")
			{
				Value = EMRSoftware
			};
			SQLiteParameter sqliteprmEMRID = new SQLiteParameter("@EMRID", DbType.String, 25, "EMRID")
			{
				Value = (object)EMRID ?? DBNull.Value
			};
			using (MemoryStream mStream = new MemoryStream())
			{
				using BlobWriter writer = new BlobWriter(6, mStream, Encoding.UTF8, false);
				// The demographics are serialised into the memory stream and the resulting bytes
				// are encrypted with the supplied Rijndael instance before being bound.
				PatientInfoExtension.UnfillPatientParameters(this, writer);
				sqliteprmDetails.Value = Misc.Encrypt(mStream.ToArray(), rij, true);
			}
			cmdSite.Parameters.AddRange(new SQLiteParameter[] { sqliteprmID, sqliteprmDetails, sqliteprmIdentityHash, sqliteprmArchiveFlag, sqliteprmDateRecorded, sqliteprmEMRSoftware, sqliteprmEMRID });
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				if (GetNumericID() == -1)
				{
					// The semaphore is taken only for new patients and released in the finally
					// block even if the insert throws.
					IncrementIDSemephore.Wait();
					try
					{
						// For example, if GetNextID returns 42, the row is inserted with ID 42,
						// the patient becomes "42", and 43 is stored as the next ID.
						long newNextID = Patient.GetNextID();
						sqliteprmID.Value = newNextID;
						DateRecorded = DateTime.UtcNow;
						sqliteprmDateRecorded.Value = DateRecorded;
						cmdSite.CommandText = "INSERT INTO [Patient] ([ID], [DateRecorded], [Details], [IdentityHash], [EMRSoftware], [EMRID], [ArchiveFlag]) VALUES (@ID, @DateRecorded, @Details, @IdentityHash, @Software, @EMRID, @ArchiveFlag);";
						cmdSite.ExecuteNonQuery();

						// The ID is assigned only after the insert succeeds, so a failed insert
						// leaves the patient unnumbered and unindexed.
						SetNumericID(newNextID);

                        newNextID++;
						Patient.SetNextID(newNextID);
						if (Settings.CurrentSettings.ContainsKey(Settings.UserSettings.NextPatientID))
						{
							// When the setting key exists, the incremented value is also written
							// to the database setting, in addition to the file written by
							// SetNextID.
							Settings.SaveDBSetting(cmdSite, Settings.UserSettings.NextPatientID, true, 1, newNextID);
						}
					}
					finally
					{
						IncrementIDSemephore.Release();
                    }
				}
				else
				{
					cmdSite.CommandText = "SELECT COUNT(1) FROM [Patient] WHERE [ID] = @ID;";
					// An existing patient must match exactly one row; otherwise it is logged and
					// the method throws before anything is changed.
					if ((long)cmdSite.ExecuteScalar() != 1)
					{
						Shared.LoggingNote(1, "Patient not found on save");
						throw new InvalidOperationException("Patient not found on save");
					}
					// Clearing DateUploaded marks the edited patient as not yet uploaded;
					// DateRecorded and EMRID are left as they are.
					cmdSite.CommandText = "UPDATE [Patient] SET [Details] = @Details, [IdentityHash] = @IdentityHash, [EMRSoftware] = @Software, [DateUploaded] = NULL, [ArchiveFlag] = @ArchiveFlag WHERE [ID] = @ID;";
					cmdSite.ExecuteNonQuery();
				}
				// Tests are saved after the patient row exists and inside the try block, so the
				// command is still released if a test save throws.
				foreach (Test test in Tests)
				{
					test.Save(cmdSite, rij);
				}
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}

		/// <summary>
		/// Moves the patient between archived and active in the database and in the Settings lists;
		/// archiving a patient that has no tests deletes it outright.
		/// </summary>
		public void SetArchiveFlag(DateTime? dateArchived, SQLiteCommand cmdSite)
		{
			// A boxed comparison of the two nullable dates, so an unchanged value, including null
			// to null, returns without touching the database.
			if (object.Equals(dateArchived, GetDateArchived()))
			{
				return;
			}
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			// True only for a switch between archived and active, not for a change from one
			// archive date to another; it decides below whether the Settings lists are updated.
			bool dateArchivedModified = dateArchived.HasValue ^ GetDateArchived().HasValue;
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				if (dateArchived.HasValue && Tests.Count == 0)
				{
					Delete(cmdSite);
					return;
				}
				// The in-memory date changes before the database does; if anything after this
				// throws, the catch block reloads the patient from its row.
				SetDateArchived(dateArchived);
				if (GetIsArchived())
				{
					// The loop runs backwards so it stays valid if archiving a test removes it
					// from the active list.
					for (int i = GetActiveTests().Count - 1; i >= 0; i--)
					{
						GetActiveTests()[i].SetArchiveFlag(GetDateArchived(), cmdSite);
					}
				}
				SQLiteParameter sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8)
				{
					Value = GetNumericID()
				};
				cmdSite.Parameters.Add(sqliteprmID);
				SQLiteParameter sqliteprmArchiveFlag = new SQLiteParameter("@ArchiveFlag", DbType.DateTime, 8, "ArchiveFlag")
				{
					Value = (object)GetDateArchived() ?? DBNull.Value
				};
				cmdSite.Parameters.Add(sqliteprmArchiveFlag);
				if (GetIsArchived())
				{
					// Archiving drops the patient's scheduled tests before the archive flag is
					// written.
					cmdSite.CommandText = "DELETE FROM [ScheduledTest] WHERE [PatientID] = @ID;";
					cmdSite.ExecuteNonQuery();
					cmdSite.CommandText = "UPDATE [Patient] SET [ArchiveFlag] = @ArchiveFlag WHERE [ID] = @ID;";
				}
				else
				{
					// Unarchiving also clears DateUploaded so the patient is uploaded again.
					cmdSite.CommandText = "UPDATE [Patient] SET [ArchiveFlag] = @ArchiveFlag, [DateUploaded] = NULL WHERE [ID] = @ID;";
				}
				cmdSite.ExecuteNonQuery();
			}
			catch
			{
				using (RijndaelManaged rij = Misc.GetRijndael(Shared.GetKey()))
				{
					// The in-memory state is restored from the stored row, using a Rijndael
					// instance built from Shared.GetKey, before the exception is rethrown.
					Populate(cmdSite, rij);
				}
				throw;
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
			if (!dateArchivedModified)
			{
				return;
			}
			if (GetIsArchived())
			{
				Settings.ActivePatients.Remove(this);
				if (!Settings.ArchivedPatients.Contains(this))
				{
					Settings.ArchivedPatients.Add(this);
				}
			}
			else
			{
				// A patient that becomes active stays in ArchivedPatients while it still holds
				// archived tests.
				if (GetArchivedTests().Count == 0)
				{
					Settings.ArchivedPatients.Remove(this);
				}
				if (!Settings.ActivePatients.Contains(this))
				{
					Settings.ActivePatients.Add(this);
				}
			}
		}

		/// <summary>
		/// Deletes the patient's scheduled tests and stamps one archive time on the patient row and
		/// all its Test rows, in its own serializable transaction unless the command already
		/// carries one.
		/// </summary>
		public void DeleteScheduledTests(SQLiteCommand cmdSite)
		{
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			SQLiteParameter sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8, "PatientID")
			{
				Value = GetNumericID()
			};
			cmdSite.Parameters.Add(sqliteprmID);
			SQLiteParameter sqliteprmArchiveFlag = new SQLiteParameter("@ArchiveFlag", DbType.DateTime, 8, "ArchiveFlag")
			{
				Value = DateTime.UtcNow
			};
			cmdSite.Parameters.Add(sqliteprmArchiveFlag);
			SQLiteTransaction trans = null;
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				if (cmdSite.Transaction == null)
				{
					trans = cmdSite.Connection.BeginTransaction(IsolationLevel.Serializable);
					cmdSite.Transaction = trans;
				}
				cmdSite.CommandText = "DELETE FROM [ScheduledTest] WHERE [PatientID] = @ID;";
				cmdSite.ExecuteNonQuery();
				cmdSite.CommandText = "UPDATE [Patient] SET [ArchiveFlag] = @ArchiveFlag WHERE [ID] = @ID;";
				cmdSite.ExecuteNonQuery();
				cmdSite.CommandText = "UPDATE [Test] SET [ArchiveFlag] = @ArchiveFlag WHERE [PatientID] = @ID;";
				cmdSite.ExecuteNonQuery();
				// A transaction the caller supplied is left for the caller to commit.
				trans?.Commit();
				// The in-memory archive date is taken from the parameter value only after the
				// statements succeed, so memory and database carry the same timestamp.
				SetDateArchived((DateTime?)sqliteprmArchiveFlag.Value);
				// Every active test is moved to the archived list while Tests keeps all of them;
				// the test objects themselves are not changed here.
				for (int i = GetActiveTests().Count - 1; i >= 0; i--)
				{
					GetArchivedTests().Add(GetActiveTests()[i]);
					GetActiveTests().RemoveAt(i);
				}
			}
			catch
			{
				// Only a transaction begun here is rolled back; a caller's transaction is left to
				// the caller.
				if (trans != null)
				{
					cmdSite.Transaction.Rollback();
				}
				throw;
			}
			finally
			{
				if (trans != null)
				{
					trans.Dispose();
					// The command is detached from the disposed transaction so it can be reused.
					cmdSite.Transaction = null;
				}
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}

		/// <summary>
		/// Deletes each test, clears the in-memory test lists, deletes the patient row and then
		/// removes the patient from every Settings collection that indexes it.
		/// </summary>
		public void Delete(SQLiteCommand cmdSite)
		{
			for (int i = Tests.Count - 1; i >= 0; i--)
			{
				Tests[i].Delete(cmdSite);
			}
			ClearTests();
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			SQLiteParameter sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8, "ID")
			{
				Value = GetNumericID()
			};
			cmdSite.Parameters.Add(sqliteprmID);
			cmdSite.CommandText = "DELETE FROM [Patient] WHERE [ID] = @ID;";
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				cmdSite.ExecuteNonQuery();
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
			Settings.Patients.Remove(this);
			// The numeric ID is still set at this point, so the IndexedPatients entry added by
			// SetNumericID is removed.
			Settings.IndexedPatients.TryRemove(GetNumericID(), out var _);
			Settings.ActivePatients.Remove(this);
			Settings.ArchivedPatients.Remove(this);
			// Only patients with both EMR fields were put into the EMR index by IncludePatient, so
			// only they are removed from it.
			if (EMRID != null && EMRSoftware != null)
			{
				Settings.EMRIdentification key = new Settings.EMRIdentification(EMRID, EMRSoftware);
				Settings.EMRIndexedPatients.Remove(key);
			}
		}

		/// <summary>
		/// Fills this patient from a Patient row: it drops the current tests, reads the plain
		/// columns, decrypts the demographics blob and reloads the tests and the scheduled flag.
		/// </summary>
		protected internal void Populate(SQLiteDataReader rstPatient, SQLiteCommand cmdSite, RijndaelManaged rij)
		{
			Shared.LoggingNote(2, "Patient.Populate");
			if (!Settings.IsPinnedIn())
			{
				throw new InvalidOperationException("Cannot Populate patients without being pinned in");
			}
			// Reloading discards the test objects, so every one must already be saved or its
			// changes would be lost; the loop runs backwards because RemoveTest shrinks Tests.
			for (int i = Tests.Count - 1; i >= 0; i--)
			{
				if (!Tests[i].GetSaved())
				{
					throw new InvalidOperationException("Expects all the Patient's Tests to be saved in the database");
				}
				RemoveTest(Tests[i]);
			}
			// On a reload of the same patient the ID matches and SetNumericID returns at once; any
			// different ID throws because one is already set.
			SetNumericID((long)rstPatient["ID"]);
			// The as casts turn DBNull columns into null rather than throwing.
			CloudID = rstPatient["CloudID"] as long?;
			SetDateArchived(rstPatient["ArchiveFlag"] as DateTime?);
			DateRecorded = (DateTime)rstPatient["DateRecorded"];
			EMRSoftware = rstPatient["EMRSoftware"] as string;
			EMRID = rstPatient["EMRID"] as string;
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				try
				{
					using MemoryStream mStreamPatient = new(rstPatient["Details"] as byte[]);
					using IVCryptoStream cryptoStreamPatient = IVCryptoStream.CreateReadDecryptionStream(mStreamPatient, rij, false);
					using BlobReader reader = new BlobReader(6, cryptoStreamPatient, Encoding.UTF8, false);
					// this fills in patient info
					PatientInfoExtension.FillPatientParameters(this, reader);
				}
				catch (CryptographicException theE)
				{
					// The decryption failure is rethrown with the local and cloud IDs so the
					// damaged record can be identified.
					throw new CryptographicException(string.Format("Corruption in patient (local: {0}, cloud: {1})", GetNumericID(), CloudID), theE);
				}
				using SQLiteConnection cnSite = new SQLiteConnection(Settings.GetSiteConnectionString(true));
				using SQLiteCommand cmdTest = cnSite.CreateCommand();
				// The test queries run on a separate connection and command of their own, bound to
				// this patient's ID.
				SQLiteParameter parameterIdTest = new SQLiteParameter("@ID", DbType.Int64, 8, "ID")
				{
					Value = GetNumericID()
				};
				cmdTest.Parameters.Add(parameterIdTest);
				try
				{
					cnSite.Open();
					// determines if any tests in here are scheduled tests for patient
					cmdTest.CommandText = "SELECT COUNT(1) FROM [ScheduledTest] WHERE [PatientID] = @ID;";
					// Any scheduled row, even for a single test, marks the patient as scheduled.
					SetHasScheduledTests((long)cmdTest.ExecuteScalar() > 0);
					cmdTest.CommandText = "SELECT * FROM [Test] WHERE [PatientID] = @ID;";
					using SQLiteDataReader rstTest = cmdTest.ExecuteReader();
					while (rstTest.Read())
					{
						// add this test to the patient
						AddTest(TestExtension.CreateTest(rstTest, cmdSite, rij));
					}
				}
                finally
				{
					if (cnSite != null) { cnSite.Close(); }
                }
            }
            finally	
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
			Shared.LoggingNote(2, "Patient.Populate End");
		}

		/// <summary>
		/// Rereads this patient's own row by numeric ID and passes it to the reader-based overload;
		/// SetArchiveFlag uses this to undo in-memory changes after a failure.
		/// </summary>
		protected internal void Populate(SQLiteCommand cmdSite, RijndaelManaged rij)
		{
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			SQLiteParameter sqliteprmID = new SQLiteParameter("@ID", DbType.Int64, 8, "ID")
			{
				Value = GetNumericID()
			};
			cmdSite.Parameters.Add(sqliteprmID);
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				cmdSite.CommandText = "SELECT * FROM [Patient] WHERE [ID] = @ID;";
				using SQLiteDataReader rstPatient = cmdSite.ExecuteReader();
				rstPatient.Read();
				Populate(rstPatient, null, rij);
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}
		/// <summary>
		/// Attaches a test: an unsaved test is saved first so it has a local ID, duplicates are
		/// rejected, and the test is then registered globally and added in sorted order to Tests
		/// and to the list matching its archive state.
		/// </summary>
		public bool AddTest(Test addMe)
		{
			if (addMe == null)
			{
				throw new ArgumentNullException(
				paramName: "addMe");
			}
			if (!addMe.GetSaved())
			{
				using RijndaelManaged rij = Misc.GetRijndael(Shared.GetKey());
				addMe.Save(null, rij);
			}
			string localID = addMe.GetLocalID();
			// A local ID already registered anywhere in Settings.LocalTests rejects the test, even
			// if it belongs to another patient.
			if (Settings.LocalTests.ContainsKey(localID))
			{
				Shared.LoggingNote(4, "AddTest: Test already added");
				return false;
			}
			if (addMe.GetIsArchived() && this.GetArchivedTests().IndexOf(addMe) > -1)
			{
				Shared.LoggingNote(1, "Test already in Archived list");
				return false;
			}
			if (!addMe.GetIsArchived() && this.GetActiveTests().IndexOf(addMe) > -1)
			{
				Shared.LoggingNote(1, "Test already in Active list");
				return false;
			}
			Settings.LocalTests.Add(localID, addMe);
			// A false result from AddSorted is only logged; the method still returns true because
			// the global registration has already happened.
			if (Misc.AddSorted(Tests, addMe) == false)
			{
				Shared.LoggingNote(1, "X Test already in list");
			}
			if (addMe.GetIsArchived())
			{
				if (Misc.AddSorted(this.GetArchivedTests(), addMe) == false)
				{
					Shared.LoggingNote(1, "X Test already in Archived list");
				}
			}
			else if (Misc.AddSorted(this.GetActiveTests(), addMe) == false)
			{
				Shared.LoggingNote(1, "X Test already in Active list");
			}
			Shared.LoggingNote(4, "AddTest Finished with true");
			return true;
		}

        /// <summary>
        /// Removes the test from the list matching its current archive state and, when Tests held
        /// it, from Settings.LocalTests; the result reports whether Tests contained it.
        /// </summary>
        public bool RemoveTest(Test removeMe)
		{
			if (removeMe.GetIsArchived())
			{
				this.GetArchivedTests().Remove(removeMe);
			}
			else
			{
				this.GetActiveTests().Remove(removeMe);
			}
			if (Tests.Remove(removeMe))
			{
				Settings.LocalTests.Remove(removeMe.GetLocalID());
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unregisters every test from Settings.LocalTests and empties all three lists; the log
		/// line notes whenever there was anything to clear.
		/// </summary>
		public void ClearTests()
		{
			bool removedSomething = false;
			for (int i = 0; i < Tests.Count; i++)
			{
				if (Settings.LocalTests.Remove(Tests[i].GetLocalID()))
				{
					removedSomething = true;
				}
			}
			if (removedSomething || Tests.Count > 0 || GetArchivedTests().Count > 0 || GetActiveTests().Count > 0)
			{
				Shared.LoggingNote(1, "ClearTests IS NEEDED");
			}
			Tests.Clear();
			GetArchivedTests().Clear();
			GetActiveTests().Clear();
		}

		/// <summary>
		/// Returns the first test whose TestDateTime has exactly the same ticks as testDate, or
		/// null if none matches.
		/// </summary>
		public Test GetTest(DateTime testDate)
		{
			for (int i = 0; i < Tests.Count; i++)
			{
				if (Tests[i].TestDateTime.Equals(testDate))
				{
					return Tests[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Names must be 1 to 53 characters, birth dates must fall between this day 200 years ago
		/// and today, height must be in [0, 275) and weight and pack-years in [0, 999]; a null
		/// height, weight or pack-years passes because comparisons with null are false.
		/// </summary>
		public static bool ValidateForVALRARIX(string lastName, string firstName, DateTime dob, double? height, double? weight, int? packYears)
		{
			// The bound starts from the first of the month and adds the day offset, so on 29
			// February, in a year 200 years back that has no leap day, it becomes 1 March instead
			// of throwing.
			DateTime startCentury = new DateTime(DateTime.Today.Year - 200, DateTime.Today.Month, 1).AddDays(DateTime.Today.Day - 1);
			return lastName.Length > 0 && lastName.Length <= 53 && firstName.Length > 0 && firstName.Length <= 53 && dob <= DateTime.Today && dob >= startCentury && !(height < 0.0) && !(height >= 275.0) && !(weight < 0.0) && !(weight > 999.0) && !(packYears < 0) && !(packYears > 999);
		}

		/// <summary>
		/// The next ID comes from the per-site file if it exists, otherwise from a nonzero value in
		/// the settings, and otherwise it is 1.
		/// </summary>
		public static long GetNextID()
		{
			string SiteID = Settings.GetSiteID();
			if (SiteID == null)
			{
				throw new InvalidOperationException("GetNextID is only expected to be called when the user is pinned in");
			}
			var FileReaderVar = Shared.GetFileLong(SiteID + "_NextID");
			if (FileReaderVar.HasValue)
			{
				return FileReaderVar.Value;
			}
			if (Settings.CurrentSettings.ContainsKey(Settings.UserSettings.NextPatientID))
			{
				long num = (long)Settings.CurrentSettings[Settings.UserSettings.NextPatientID];
				if (num != 0)
				{
					return num;
				}
			}
			return 1L;
		}

		/// <summary>
		/// Zeroing the in-memory setting makes GetNextID rely on the per-site file written just
		/// after.
		/// </summary>
		public static void SetNextID(long value)
		{
			string SiteID = Settings.GetSiteID();
			if (SiteID == null)
			{
				throw new InvalidOperationException("SetNextID is only expected to be called when the user is pinned in");
			}
			if (Settings.CurrentSettings.ContainsKey(Settings.UserSettings.NextPatientID))
			{
				Settings.CurrentSettings[Settings.UserSettings.NextPatientID] = 0L;
			}
			Shared.SetFileLong(SiteID + "_NextID", value);
		}

		/// <summary>
		/// Saves the patient if needed and files it into the Settings collections; an active
		/// patient with archived tests is listed as both active and archived, and an archived
		/// patient without archived tests is in neither list.
		/// </summary>
		internal static void IncludePatient(Patient patient, SQLiteCommand cmdSite = null)
		{
			if (!patient.GetSaved())
			{
				using RijndaelManaged rij = Misc.GetRijndael(Shared.GetKey());
				patient.Save(cmdSite, rij);
			}
			if (!Settings.Patients.Contains(patient))
			{
				Settings.Patients.Add(patient);
			}
			if (patient.EMRID != null && patient.EMRSoftware != null)
			{
				Settings.EMRIdentification key = new Settings.EMRIdentification(patient.EMRID, patient.EMRSoftware);
				// Reusing the same EMR identity for a different patient ID throws; the same
				// patient simply replaces its own entry.
				if (Settings.EMRIndexedPatients.TryGetValue(key, out var value2) && !string.Equals(value2.ID, patient.ID))
				{
					throw new InvalidOperationException("A patient with the designated EMR-Identification already exists");
				}
				Settings.EMRIndexedPatients[key] = patient;
			}
			if (!patient.GetIsArchived())
			{
				if (!Settings.ActivePatients.Contains(patient))
				{
					Settings.ActivePatients.Add(patient);
				}
				if (patient.GetHasArchivedTests() && !Settings.ArchivedPatients.Contains(patient))
				{
					Settings.ArchivedPatients.Add(patient);
				}
			}
			else if (patient.GetHasArchivedTests() && !Settings.ArchivedPatients.Contains(patient))
			{
				Settings.ArchivedPatients.Add(patient);
			}
		}

		/// <summary>
		/// Empties the Settings collections and rebuilds them from every Patient row, reading
		/// through a separate connection and using one Rijndael instance for all rows.
		/// </summary>
		public static void LoadPatients(SQLiteCommand cmdSite)
		{
			if (!Settings.IsPinnedIn())
			{
				throw new InvalidOperationException("LoadPatients can only be run when the user has successfully entered their pin");
			}
			Settings.ClearPatients();
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			SQLiteConnection cnSite = new SQLiteConnection(Settings.GetSiteConnectionString(true));
			SQLiteCommand cmdPatient = cnSite.CreateCommand();
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				cnSite.Open();
				cmdPatient.CommandText = "SELECT * FROM [Patient];";
				using SQLiteDataReader rstPatient = cmdPatient.ExecuteReader();
				using RijndaelManaged rij = Misc.GetRijndael(Shared.GetKey());
				while (rstPatient.Read())
				{
					Patient.IncludePatient(Patient.CreatePatient(rstPatient, cmdSite, rij), cmdSite);
				}
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
				cnSite.Close();
			}
		}

		/// <summary>
		/// A patient built from a row is marked saved, so IncludePatient does not insert it again.
		/// </summary>
		public static Patient CreatePatient(SQLiteDataReader rstPatient, SQLiteCommand cmdSite, RijndaelManaged rij)
		{
			Patient newPatient = new Patient(isSaved: true);
			newPatient.Populate(rstPatient, cmdSite, rij);
			return newPatient;
		}

		public static Patient CreatePatient()
		{
			return new Patient(isSaved: false);
		}

		/// <summary>
		/// Returns an unsaved placeholder patient with default demographics for a test run without
		/// a real patient.
		/// </summary>
		public static Patient CreateStatPatient()
		{
			return new Patient(isSaved: false)
			{
				BirthDate = Patient.DEFAULT_DATE_OF_BIRTH,
				FirstName = "STAT",
				LastName = "TEST",
				Gender = SexEnum.Male,
				Height = 160.0,
				Race = NationalityEnum.Caucasian,
				WeightKG = 70.0
			};
		}

		internal static int GetTestCount(SQLiteCommand cmdSite, bool requireAllowUpload)
		{
			string AppendSQL = string.Empty;
			if (requireAllowUpload) { AppendSQL = " AND [AllowUpload] = 1"; }
			cmdSite.CommandText = "SELECT COUNT(1) FROM [Test] WHERE [PatientID] = @ID" + AppendSQL + " AND [DateUploaded] IS NULL AND [ArchiveFlag] IS NULL;";
			Shared.LoggingNote(4, "GetTestCount: " + cmdSite.CommandText);
			return (int)(long)cmdSite.ExecuteScalar();
		}

		public static void ArchiveUploadedTests(SQLiteCommand cmdSite, bool archivingPatientAlso)
		{
			string ArchivedPatient = "";
			if (!archivingPatientAlso) { ArchivedPatient = " AND [DateUploaded] IS NOT NULL"; }
			cmdSite.CommandText = "UPDATE [Test] SET [ArchiveFlag] = @ArchiveFlag WHERE [PatientID] = @ID AND [ArchiveFlag] IS NULL" + ArchivedPatient + ";";
			cmdSite.ExecuteNonQuery();
			if (archivingPatientAlso)
			{
				cmdSite.CommandText = "UPDATE [Patient] SET [ArchiveFlag] = @ArchiveFlag WHERE [ID] = @ID;";
				cmdSite.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Sorts by last name and then first name, both compared after ToLower, then newest birth
		/// date first, then the ID string, then the remaining fields with nulls ordered first by
		/// Nullable.Compare.
		/// </summary>
		public class NameComparer : Comparer<Patient>
		{
			public static Comparison<Patient> Comparison
			{
				get
				{
					return _Compare;
				}
			}

			private static int _Compare(Patient x, Patient y)
			{
				int LenderCheck = x.LastName.ToLower().CompareTo(y.LastName.ToLower());
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				LenderCheck = x.FirstName.ToLower().CompareTo(y.FirstName.ToLower());
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				LenderCheck = -x.BirthDate.CompareTo(y.BirthDate);
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				// IDs are compared as strings, so "10" sorts before "9".
				LenderCheck = x.ID.CompareTo(y.ID);
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				LenderCheck = Nullable.Compare<SexEnum>(x.Gender, y.Gender);
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				LenderCheck = Nullable.Compare<NationalityEnum>(x.Race, y.Race);
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				LenderCheck = Nullable.Compare<double>(x.Height, y.Height);
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				LenderCheck = Nullable.Compare<double>(x.WeightKG, y.WeightKG);
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				LenderCheck = Nullable.Compare<int>(x.PackYears, y.PackYears);
				if (LenderCheck != 0)
				{
					return LenderCheck;
				}
				return Nullable.Compare<SmokingEnum>(x.SmokingStatus, y.SmokingStatus);
			}

			private NameComparer()
			{
			}

			/// <summary>
			/// The constructor is private, so this shared instance and the static Comparison
			/// delegate are the ways to use the comparer.
			/// </summary>
			public static Patient.NameComparer Instance = new Patient.NameComparer();

			public override int Compare(Patient? x, Patient? y)  
			{
				return _Compare(x, y);
			}
		}
	}
}
