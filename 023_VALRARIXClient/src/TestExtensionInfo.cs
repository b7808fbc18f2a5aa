/*
 * Stores and restores a test's database row and its data files in the SQLite site database, and
 * keeps the in-memory patient lists and archive/upload state in step with it. It also renders the
 * test as JSON. Rows are keyed by the patient ID from GetNumericID together with the test's date
 * and time. Each database method prepares its command through Settings.SetupSiteCommand, opens it
 * with SetupOpen, and releases it with UnsetupCommand in a finally block. Files stay in memory
 * until the test is saved; after that they are stored encrypted and replaced by entries that
 * reload their content through GetFileFromDatabase when needed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Linq;
using BobsMethods;
using DeviceInterfaces;
using Sql;
using Shared;

namespace VALRARIX.Client
{
	/// <summary>
	/// Adds persistence, file storage, archive handling and upload handling to a Test, which the
	/// base class exposes as Instance.
	/// </summary>
	internal class TestExtensionInfo : PatientInfoExtensionInfo<Test>
	{

		#region Construction

		public TestExtensionInfo(Test test)
			: base(test)
		{
		}
		#endregion

		#region Common Extension objects
		/// <summary>
		/// Joins the test time in ticks with the patient ID, so tests of one patient differ by
		/// time. For example, ticks 638000000000000000 and ID 42 give "638000000000000000-42".
		/// </summary>
		public string GetLocalID()
		{
			return string.Format("{0}-{1}", Instance.TestDateTime.Ticks, GetNumericID());
		}

		/// <summary>
		/// Null means the test has not been uploaded. GetPerformUpload returns true only while this
		/// is null.
		/// </summary>
		private Nullable<DateTime> _DateUploaded;
		public Nullable<DateTime> GetDateUploaded()
		{
			return _DateUploaded;
		}
		public void SetDateUploaded(Nullable<DateTime> value)
		{
			_DateUploaded = value;
		}

		#region ToJSON
		/// <summary>
		/// Builds the JSON text by hand with string.Format, where doubled braces stand for literal
		/// braces. A test with no files gives "fileType":[]. A null upload date formats as an empty
		/// string, giving "dateUploaded":"". A null Software gives a bare JSON null. The booleans
		/// are lowercased so they read as JSON true and false.
		/// </summary>
		public override string ToJSON()
		{
			string sTestType = Instance.TestType.ToString();
			string[] names = Instance.DataFiles.Keys.ToArray();
			string sFileType = String.Empty;
			if (names.Length > 0)
			{
				sFileType = "\"" + String.Join("\",\"", names) + "\"";
			}
            var allowUpload = GetPerformUpload();
			string software = "null";
			if (Instance.Software != null)
				software = "\"" + Settings.EscapeForJavascriptString(Instance.Software.ID) + "\"";
			return string.Format("{{" +
				"\"id\":\"{0}\"," +
				"\"date\":\"{1:yyyy-MM-dd HH:mm:ss.fff}\"," +
				"\"type\":\"{2}\"," +
				"\"dateUploaded\":\"{3:yyyy-MM-dd HH:mm:ss.fff}\"," +
				"\"fileType\":[{4}]," +
				"\"isArchived\":{5}," +
				"\"software\":{6}," +
				"\"canReview\":{7}," +
				"\"allowUpload\":{8}," +
				"\"patientID\":{9}" +
			"}}",
				GetLocalID(),
				Instance.TestDateTime,
				sTestType,
				GetDateUploaded(),
				sFileType,
				GetIsArchived().ToString().ToLower(),
				software,
				Instance.CanReview.ToString().ToLower(),
				allowUpload.ToString().ToLower(),
				((PatientInfo)Instance).ID
			);
		}
		#endregion

		/// <summary>
		/// Deletes the test row first and removes the test from its patient only after that
		/// succeeds. If the query throws, the in-memory patient is left as it was.
		/// </summary>
		public override void Delete(SQLiteCommand cmdSite)
		{
			// cmdSite is passed by ref, so the rest of the method uses the command exactly as this
			// call leaves it.
			var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);

			var idParameter = new SQLiteParameter("@ID", System.Data.DbType.Int64, 8, "PatientID");
			idParameter.Value = GetNumericID();
			cmdSite.Parameters.Add(idParameter);
			var dateParameter = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "Date");
			dateParameter.Value = Instance.TestDateTime;
			cmdSite.Parameters.Add(dateParameter);

			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);

				cmdSite.CommandText = "DELETE FROM [Test] WHERE [PatientID] = @ID AND [Date] = @Date;";
				cmdSite.ExecuteNonQuery();
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}

			GetPatient().RemoveTest(Instance);
		}

		/// <summary>
		/// Passes a null command, so the one-argument form fits places that supply only a file
		/// name.
		/// </summary>
		internal byte[] GetFileFromDatabase(string fileID)
		{
			return this.GetFileFromDatabase(fileID, null);
		}
		internal byte[] GetFileFromDatabase(string fileID, SQLiteCommand cmdSite)
		{
			if (fileID == null)
				throw new ArgumentNullException(nameof(fileID));
			// Names are lowercased because SetFile and Save store every file name in lowercase.
			fileID = fileID.ToLower();
			const string retrieveFileCommand = @"SELECT [Content] FROM [TestFile] WHERE [PatientID] = @ID AND [TestDate] = @Date AND [Name] = @FileName;";
			var idParameter = new SQLiteParameter("@ID", System.Data.DbType.Int64, 8, "PatientID");
			idParameter.Value = this.GetNumericID();
			var dateParameter = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "TestDate");
			dateParameter.Value = Instance.TestDateTime;
			var nameParameter = new SQLiteParameter("@FileName", System.Data.DbType.String, 10, "Name");
			nameParameter.Value = fileID;
			var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			cmdSite.CommandText = retrieveFileCommand;
			cmdSite.Parameters.Add(idParameter);
			cmdSite.Parameters.Add(dateParameter);
			cmdSite.Parameters.Add(nameParameter);
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				var encrypted = cmdSite.ExecuteScalar() as byte[];

				// Returns null when no row matches or when Content is not a byte array.
				if (encrypted == null)
					return null;

				byte[] bKey = null;
				try
				{
					bKey = Shared.GetKey();
					return (byte[])AESReader.Decode(encrypted, typeof(byte[]), false, bKey);
				}
				finally
				{
					// The key is cleared in finally so that its bytes do not stay in memory after
					// decoding, whether decoding succeeds or throws.
					if (bKey != null)
						Array.Clear(bKey, 0, bKey.Length);
				}
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}
		/// <summary>
		/// Reads only the in-memory dictionary, using fileID as given with no lowercasing. The
		/// caller must therefore use the stored case, such as "pdf".
		/// </summary>
		internal byte[] GetFile(string fileID)
		{
			DataFile dataFile;
			if (!Instance.DataFiles.TryGetValue(fileID, out dataFile))
				return null;
			return dataFile.Content;
		}
		internal void SetFile(string fileID, byte[] fileContent, SQLiteCommand cmdSite)
		{
			if (fileID == null)
				throw new ArgumentNullException(nameof(fileID));
			if (fileContent == null)
				throw new ArgumentNullException(nameof(fileContent));
			fileID = fileID.ToLower();

			Shared.LoggingNote(Logging.TestStuff, "TestExtensionInfo.SetFile({0})", fileID);
			// An unsaved test only holds the file in memory; Save writes it to the database later.
			// A saved test is written straight away below.
			if (!GetSaved())
				Instance.AddFile(fileID, fileContent);
			if (GetSaved())
			{
				// The upsert replaces the content when the patient, date and name already exist,
				// so a second SetFile with the same name overwrites the first.
				const string storeFileCommand = @"INSERT INTO [TestFile] ([PatientID], [TestDate], [Name], [Content]) VALUES (@ID, @Date, @FileName, @Content) ON CONFLICT ([PatientID], [TestDate], [Name]) DO UPDATE SET [Content] = @Content;";
				var idParameter = new SQLiteParameter("@ID", System.Data.DbType.Int64, 8, "PatientID");
				idParameter.Value = this.GetNumericID();
				var dateParameter = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "TestDate");
				dateParameter.Value = Instance.TestDateTime;
				var nameParameter = new SQLiteParameter("@FileName", System.Data.DbType.String, 10, "Name");
				nameParameter.Value = fileID;
				var contentParameter = new SQLiteParameter("@Content", System.Data.DbType.Binary, -1, "Content");

				byte[] bKey = null;
				try
				{
					bKey = Shared.GetKey();
					contentParameter.Value = AESWriter.Encode(fileContent, false, bKey);
				}
				finally
				{
					if (bKey != null)
						Array.Clear(bKey, 0, bKey.Length);
				}
				var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);

				try
				{
					cmdSite.CommandText = storeFileCommand;
					cmdSite.Parameters.Add(idParameter);
					cmdSite.Parameters.Add(dateParameter);
					cmdSite.Parameters.Add(nameParameter);
					cmdSite.Parameters.Add(contentParameter);
					Settings.SetupOpen(siteConnectionID, cmdSite);
					cmdSite.ExecuteNonQuery();
				}
				finally
				{
					Settings.UnsetupCommand(siteConnectionID, cmdSite);
				}

				// After storing, the in-memory entry is switched to one that loads its content
				// from the database when needed.
				Instance.AddFile(fileID, GetFileFromDatabase);
			}
		}
		public override void Save(SQLiteCommand cmdSite, System.Security.Cryptography.RijndaelManaged rij)
		{
			Shared.LoggingNote(Logging.Severe, "Test.Save(SQLiteCommand) starts");

            // Save refuses to run unless Settings.IsPinnedIn reports true.
            if (!Settings.IsPinnedIn())
                throw new InvalidOperationException("Test.Save assumes logged in");

			var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);

			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);

				// A missing or unindexed patient ID is only logged here; the save still goes
				// ahead.
				if ((GetNumericID() == -1l) || (!Settings.IndexedPatients.ContainsKey(GetNumericID())))
					Shared.LoggingNote(Logging.TestSeriousWarning, "Test.Save(SQLiteCommand) {0} {1}", GetNumericID(), !Settings.IndexedPatients.ContainsKey(GetNumericID()));

				var idParameter = new SQLiteParameter("@ID", System.Data.DbType.Int64, 8, "PatientID");
				idParameter.Value = GetNumericID();
				cmdSite.Parameters.Add(idParameter);
				var dateParameter = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8);
				dateParameter.Value = Instance.TestDateTime;
				cmdSite.Parameters.Add(dateParameter);

				var rec = TestExtension.GetRecording(Instance);

				if (rec != null)
				{
					Shared.LoggingNote(Logging.Simplify, String.Format("Recorder.Save Use recorder {0}", rec.UsesIRecorder));
					Shared.LoggingNote(Logging.Simplify, String.Format("Recorder.TestDateTime {0:yyyy-MM-dd HH:mm:ss.fffffff}", Instance.TestDateTime));
					Shared.LoggingNote(Logging.Simplify, String.Format("Recorder.StartRecordingDateTime {0:yyyy-MM-dd HH:mm:ss.fffffff}", rec.StartRecordingDateTime));
					// When recording started at a time other than TestDateTime, the stored row is
					// keyed by the start time. @DateStarted finds that row so the UPDATE below can
					// re-key it. When the two times are equal, rec is cleared and the normal
					// upsert path runs.
					if (!rec.StartRecordingDateTime.Equals(Instance.TestDateTime))
					{
						var startingDate = new SQLiteParameter("@DateStarted", System.Data.DbType.DateTime, 8);
						startingDate.Value = rec.StartRecordingDateTime;
						cmdSite.Parameters.Add(startingDate);
					}
					else
					{
						rec = null;
					}
				}

				// DateOffset appears only in the INSERT column list. An upsert on an existing row,
				// or the recording UPDATE, keeps the offset that was saved first.
				var dateOffsetParameter = new SQLiteParameter("@DateOffset", System.Data.DbType.Int32, "DateOffset");
				dateOffsetParameter.Value = Shared.GetDateTimeOffset(Instance.TestDateTime);
				cmdSite.Parameters.Add(dateOffsetParameter);

				var archiveFlagParameter = new SQLiteParameter("@ArchiveFlag", System.Data.DbType.DateTime, 8, "ArchiveFlag");
				archiveFlagParameter.Value = GetDateArchived() ?? (object)DBNull.Value;
				cmdSite.Parameters.Add(archiveFlagParameter);
				var dateUploadedParameter = new SQLiteParameter("@DateUploaded", System.Data.DbType.DateTime, 8, "DateUploaded");
				dateUploadedParameter.Value = GetDateUploaded() ?? (object)DBNull.Value;
				cmdSite.Parameters.Add(dateUploadedParameter);

				var softwareParameter = new SQLiteParameter("@Software", System.Data.DbType.String, 20, "Software");
				softwareParameter.Value = Instance.Software.ID;
				cmdSite.Parameters.Add(softwareParameter);

				var testTypeParameter = new SQLiteParameter("@TestType", System.Data.DbType.String, 10, "TestType");
				testTypeParameter.Value = Instance.TestType;
				cmdSite.Parameters.Add(testTypeParameter);

				var otherParameter = new SQLiteParameter("@Other", System.Data.DbType.Binary, -1, "Other");
				otherParameter.Value = Misc.Encrypt(Instance.GetExtraDetails(), rij);
				cmdSite.Parameters.Add(otherParameter);

				var allowUploadParameter = new SQLiteParameter("@AllowUpload", System.Data.DbType.Boolean, 1, "AllowUpload");
				// The column stores the derived GetPerformUpload result, not _AllowUpload itself.
				// After Populate, _AllowUpload therefore holds that derived value.
				allowUploadParameter.Value = GetPerformUpload();
				cmdSite.Parameters.Add(allowUploadParameter);

				var patientDetailsParameter = new SQLiteParameter("@PatientDetails", System.Data.DbType.Binary, 272, "PatientDetails");
				{
					byte[] blob;
					using (var blobStream = new MemoryStream())
					{
						// The leading 6 must match the BlobReader in Populate, which reads these
						// patient fields back.
						using (var bw = new BlobWriter(6, blobStream, Encoding.UTF8, false))
						{
							PatientInfoExtension.UnfillPatientParameters(Instance, bw);
							blob = blobStream.ToArray();
						}
					}
					var enBytes = Misc.Encrypt(blob, rij);
					patientDetailsParameter.Value = enBytes;
				}
				cmdSite.Parameters.Add(patientDetailsParameter);

				var commentsParameter = new SQLiteParameter("@Comments", System.Data.DbType.Binary, -1, "Comments");
				commentsParameter.Value = DBNull.Value;
				// A null or empty comment is stored as DBNull. Populate reads DBNull back as null,
				// so an empty comment comes back as null.
				if (!string.IsNullOrEmpty(Instance.Comments))
				{
					commentsParameter.Value = Misc.Encrypt(Encoding.UTF8.GetBytes(Instance.Comments), rij);
				}
				cmdSite.Parameters.Add(commentsParameter);

				if (rec == null)
				{
					cmdSite.CommandText = @"INSERT INTO [Test] ([PatientID], [Date], [DateOffset], [Software], [TestType], [Comments], [PatientDetails], [AllowUpload], [ArchiveFlag], [DateUploaded], [Other]) VALUES (@ID, @Date, @DateOffset, @Software, @TestType, @Comments, @PatientDetails, @AllowUpload, @ArchiveFlag, @DateUploaded, @Other) ON CONFLICT ([PatientID], [Date]) DO UPDATE SET [Software] = @Software, [TestType] = @TestType, [Comments] = @Comments, [PatientDetails] = @PatientDetails, [AllowUpload] = @AllowUpload, [ArchiveFlag] = @ArchiveFlag, [DateUploaded] = @DateUploaded, [Other] = @Other;";
					cmdSite.ExecuteNonQuery();
				}
				else
				{
					//if we are getting to here, we're saving the test with a different datetime that ends up having to be ignored due to different timestamps.  This can screw up the next time we save this test, since we might add another entry and end up with multiple entries that point to the same date probably.
					if (GetSaved())
					{
						cmdSite.CommandText = @"UPDATE [Test] SET [Date] = @Date, [Software] = @Software, [TestType] = @TestType, [Comments] = @Comments, [PatientDetails] = @PatientDetails, [AllowUpload] = @AllowUpload, [ArchiveFlag] = @ArchiveFlag, [DateUploaded] = @DateUploaded, [Other] = @Other WHERE [PatientID] = @ID AND [Date] = @DateStarted;";
						var changed = cmdSite.ExecuteNonQuery();
						// Zero changed rows means no row had the recording start date, so the
						// re-keying failed. The code throws instead of leaving a second row
						// behind.
						if (changed == 0)
							throw new InvalidOperationException("TestRecorded stuff was already saved, but the update had no effect");
					}
					else
						throw new InvalidOperationException("TestRecorded stuff was not already saved, but had differing date started and date of test");
				}

				var fileName = new SQLiteParameter("@FileName", System.Data.DbType.String, 10, "Name");
				cmdSite.Parameters.Add(fileName);

				var fileContent = new SQLiteParameter("@FileContent", System.Data.DbType.Binary, -1, "Content");
				cmdSite.Parameters.Add(fileContent);

				var sOthers = new List<string>();

				foreach (var kvp in Instance.DataFiles)
				{
					// Files already marked hidden are skipped, since they were stored before.
					if (kvp.Value.HasHiddenData)
						continue;
					fileName.Value = kvp.Key.ToLower();
					fileContent.Value = Misc.Encrypt(kvp.Value.Content, rij);

					cmdSite.CommandText = @"INSERT INTO [TestFile] ([PatientID], [TestDate], [Name], [Content]) VALUES (@ID, @Date, @FileName, @FileContent) ON CONFLICT ([PatientID], [TestDate], [Name]) DO UPDATE SET [Content] = @FileContent;";
					cmdSite.ExecuteNonQuery();
					// Writing the updated entries back inside the foreach would modify
					// Instance.DataFiles while it is being enumerated, which throws. The names are
					// collected here and the entries replaced after the loop.
					kvp.Value.SetToHidden(GetFileFromDatabase);
					sOthers.Add(kvp.Key.ToLower());
				}
				for (int i = 0; i != sOthers.Count; ++i)
				{
					Instance.DataFiles[sOthers[i]] = new DataFile(sOthers[i], GetFileFromDatabase);

				}
				// Drops the last encrypted file buffer held by the parameter.
				fileContent.Value = null;
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}

			// The test is marked saved only after every write has succeeded. If any write throws,
			// the saved flag stays as it was.
			SetSaved();
            Shared.LoggingNote(Logging.Severe, "Test.Save(SQLiteCommand) ends");
        }

		public bool GetHasPDF()
		{
			// Only the lowercase key "pdf" is checked, which matches how SetPDF stores the file.
			return Instance.DataFiles.ContainsKey("pdf");
		}
		public byte[] GetPDF()
		{
			return GetFile("pdf");
		}
		public void SetPDF(byte[] value, SQLiteCommand cmdSite)
		{
			SetFile("pdf", value, cmdSite);
		}

		#region Sql Stuff
		
		/// <summary>
		/// Marks the test as saved and loads its fields from a Test row that reader already points
		/// at. Then it runs a second query to list the test's files. Comments, PatientDetails and
		/// Other are decrypted with rij.
		/// </summary>
		protected internal override void Populate(SQLiteDataReader reader, SQLiteCommand cmdSite, System.Security.Cryptography.RijndaelManaged rij)
		{
			//must be saved, since we came from the database
			SetSaved();

			SetNumericID((Int64)reader["PatientID"]);

			Instance.TestDateTime = (DateTime)reader["Date"];

			var encBytes = reader["Comments"] as Byte[];
			if (encBytes == null)
				Instance.Comments = null;
			else
				Instance.Comments = Encoding.UTF8.GetString(Misc.Decrypt(encBytes, rij));

			using (var encReader = new MemoryStream((Byte[])reader["PatientDetails"]))
				using (var crr = IVCryptoStream.CreateReadDecryptionStream(encReader, rij, false))
					using (var br = new BlobReader(6, crr, Encoding.UTF8, false))
						PatientInfoExtension.FillPatientParameters(Instance, br);

			SetDateArchived(reader["ArchiveFlag"] as DateTime?);
			SetDateUploaded(reader["DateUploaded"] as DateTime?);
			// The cast throws if AllowUpload is DBNull, so a stored row must always have this
			// column set.
			SetPerformUpload((bool)reader["AllowUpload"]);
			Instance.SetExtraDetails(Misc.Decrypt((byte[])reader["Other"], rij));

			var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			const string dataFilesCommand = @"SELECT * FROM [TestFile] WHERE [PatientID] = @ID AND [TestDate] = @Date;";
			cmdSite.CommandText = dataFilesCommand;
			var idParameter = new SQLiteParameter("@ID", System.Data.DbType.Int64, 8, "PatientID");
			idParameter.Value = this.GetNumericID();
			cmdSite.Parameters.Add(idParameter);
			var dateParameter = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "TestDate");
			dateParameter.Value = Instance.TestDateTime;
			cmdSite.Parameters.Add(dateParameter);
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				using (var otherReader = cmdSite.ExecuteReader())
				{
					while (otherReader.Read())
					{
						var name = ((String)otherReader["Name"]).ToLower();
						// Only names are loaded here; content is fetched later through
						// GetFileFromDatabase. Add throws on a name that already exists, so
						// DataFiles must not already hold these files. SetArchiveFlag clears it
						// before it calls Populate for this reason.
						Instance.DataFiles.Add(name, new DataFile(name, GetFileFromDatabase));
					}
				}
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}

		
		/// <summary>
		/// Reloads this test's row by patient ID and TestDateTime, then hands the reader to the
		/// reader-based Populate.
		/// </summary>
		protected internal override void Populate(SQLiteCommand cmdSite, System.Security.Cryptography.RijndaelManaged rij)
		{
			Shared.LoggingNote(Logging.Severe, "TestExtensionInfo.Populate");
			SetSaved();

			const string fillTestCommand = @"SELECT * FROM [Test] WHERE [PatientID] = @PatientID AND [Date] = @Date;";
			var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);

			var patientIDParameter = new SQLiteParameter("@PatientID", System.Data.DbType.Int64, 8, "PatientID");
			patientIDParameter.Value = GetNumericID();
			cmdSite.Parameters.Add(patientIDParameter);
			var dateParameter = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "Date");
			dateParameter.Value = Instance.TestDateTime;
			cmdSite.Parameters.Add(dateParameter);

			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				cmdSite.CommandText = fillTestCommand;
				using (var testReader = cmdSite.ExecuteReader())
				{
					testReader.Read();
					// The result of Read is not checked. A null command is passed because cmdSite
					// still has testReader open, so the file query needs a command of its own.
					this.Populate(testReader, null, rij);
				}
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}

		#endregion
		
		#region Archive flag
	    /// <summary>
	    /// GetIsArchived already reflects the new state when this runs. An archived test moves from
	    /// the active list to the archived list, and an unarchived test moves back. The test is
	    /// added to the target list before it is removed from the source list.
	    /// </summary>
	    protected void ChangeArchiveStatus()
	    {
		    Patient thePatient = GetPatient();
		    List<Test> source, dest;
		    if (GetIsArchived())
		    {
			    source = thePatient.GetActiveTests();
			    dest = thePatient.GetArchivedTests();
		    }
		    else
		    {
			    source = thePatient.GetArchivedTests();
			    dest = thePatient.GetActiveTests();
		    }

		    dest.AddSorted(Instance);
		    source.Remove(Instance);
	    }

	    /// <summary>
	    /// Passing the current date does nothing; two nulls also count as equal.
	    /// </summary>
	    public override void SetArchiveFlag(DateTime? toArchiveDate, SQLiteCommand cmdSite)
		{
			if (!GetSaved())
				throw new InvalidOperationException("Must be stored in the database before calling SetArchiveFlag(DateTime?, SQLiteCommand)");
			if (Equals(toArchiveDate, GetDateArchived()))
				return;
			// Archived-ness is compared as a yes/no state. Changing one archive date to another
			// updates only the row and leaves the patient's lists alone.
			var oldState = GetDateArchived() != null;
			var newState = toArchiveDate != null;
			SetDateArchived(toArchiveDate);
			try
			{
				SaveArchiveFlag(cmdSite);
			}
			catch
			{
				// If the save fails, the test is reloaded from the database to undo the in-memory
				// change to the archive and upload dates. DataFiles is cleared first because
				// Populate adds every file name again.
				Instance.DataFiles.Clear();
				using (var rij = Misc.GetRijndael(Shared.GetKey(), null))
					Populate(cmdSite, rij);
				throw;
			}
			if (oldState != newState)
			{
				ChangeArchiveStatus();
				
				// Unarchiving a test also unarchives its patient.
				if (!GetIsArchived())
                {
				    GetPatient().SetArchiveFlag(null, cmdSite);
                }
			}
		}
		/// <summary>
		/// Writes only ArchiveFlag, plus DateUploaded when the test is being unarchived.
		/// Unarchiving clears the upload date, so the test can be uploaded again.
		/// </summary>
		protected virtual void SaveArchiveFlag(SQLiteCommand cmdSite)
		{
			if (!GetSaved())
				throw new InvalidOperationException("Must be stored in the database before calling SaveArchiveFlag(SQLiteCommand)");
			var idParameter = new SQLiteParameter("@PatientID", System.Data.DbType.Int64, 8, "PatientID");
			idParameter.Value = GetNumericID();
			var dateParameter = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "Date");
			dateParameter.Value = Instance.TestDateTime;
			var archiveFlagParameter = new SQLiteParameter("@ArchiveFlag", System.Data.DbType.DateTime, 8, "ArchiveFlag");
			archiveFlagParameter.Value = GetDateArchived() ?? (object)DBNull.Value;

			var oldUpload = GetDateUploaded();
			var cmdString = @"UPDATE [Test] SET [ArchiveFlag] = @ArchiveFlag";
			//Reset fields when un-archiving
			if (GetDateArchived() == null)
			{
				SetDateUploaded(null);
				cmdString += @", [DateUploaded] = NULL";
			}
			cmdString += @" WHERE [PatientID] = @PatientID AND [Date] = @Date;";

			var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);

			cmdSite.CommandText = cmdString;
			cmdSite.Parameters.Add(idParameter);
			cmdSite.Parameters.Add(dateParameter);
			cmdSite.Parameters.Add(archiveFlagParameter);
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				cmdSite.ExecuteNonQuery();
			}
			catch
			{
				// Puts back the in-memory upload date that was cleared above, so memory matches
				// the row that failed to update.
				if (GetDateArchived() == null)
					SetDateUploaded(oldUpload);
				throw;
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}

        public void SetToUpload(SQLiteCommand cmdSite)
        {
            if (!GetSaved())
                throw new InvalidOperationException($"Must be stored in the database before calling {nameof(SetToUpload)}(SQLiteCommand)");
            if (!CanUpload())
                throw new InvalidOperationException($"This can only be called when {nameof(CanUpload)}() returns true");

			Shared.LoggingNote(Logging.QuickReceiving, "SetToUpload Starts");
			// Nothing is written when the test is already unuploaded, unarchived and allowed to
			// upload.
			if (GetDateUploaded() == null && _AllowUpload && !GetIsArchived())
			{
				Shared.LoggingNote(Logging.QuickReceiving, "SetToUpload Ends (already set to upload)");
				return;
			}
			var siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
            const string cmdString = @"UPDATE [Test] SET [DateUploaded] = NULL, [ArchiveFlag] = NULL, [AllowUpload] = 1 WHERE [PatientID] = @ID AND [Date] = @Date";
            cmdSite.Parameters.Add(new SQLiteParameter("@ID", System.Data.DbType.Int64, 8, "PatientID") { Value = GetNumericID() });
            cmdSite.Parameters.Add(new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "Date") { Value = Instance.TestDateTime });
            try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				cmdSite.CommandText = cmdString;
				cmdSite.ExecuteNonQuery();
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}

			// Memory is updated only after the database update succeeds, so a failed query leaves
			// these values unchanged.
			SetDateArchived(null);
			SetDateUploaded(null);
			SetPerformUpload(true);
			Shared.LoggingNote(Logging.QuickReceiving, "SetToUpload Ends");
		}
		#endregion
		#region Helpers

		/// <summary>
		/// Looks up the test's owner in Settings.IndexedPatients by the shared patient ID.
		/// </summary>
		public Patient GetPatient()
		{
			return Settings.IndexedPatients[GetNumericID()];
		}

		public bool CanUpload()
        {
            // Only the Video and Unknown states block uploading.
            return Instance.State != Test.StateEnum.Video && 
                   Instance.State != Test.StateEnum.Unknown;
        }
		public bool GetPerformUpload()
		{
			if (!CanUpload())
				return false;
			// Even when upload is allowed, an uploaded date or an archived state always gives
			// false. Otherwise it is true if _AllowUpload is set, the state is Recording, or the
			// test is a Colposcopy in the ComplexPDF state. For example, a test with no upload
			// date, not archived, _AllowUpload false and state Recording returns true.
			return GetDateUploaded() == null && !GetIsArchived() && (_AllowUpload || Instance.State == Test.StateEnum.Recording || (Instance.TestType == TestTypeEnum.Colposcopy && Instance.State == Test.StateEnum.ComplexPDF));
        }
		/// <summary>
		/// Holds the AllowUpload column as read back by Populate. SetToUpload sets it to true.
		/// </summary>
		private bool _AllowUpload;
		public void SetPerformUpload(bool value)
		{
			_AllowUpload = value;
        }
        #endregion
    }
	#endregion
}
