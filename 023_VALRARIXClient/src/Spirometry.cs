/*
 * Persists a Spirometry session. Save writes each test as a file named "sp" plus its sequence
 * number and upserts the session row, while Populate reads those files back into SpirometryTests
 * and moves any rows from a SpirometryTest table into files. Both require a pinned-in user and an
 * Instance that is a Spirometry. Both run their work between Settings.SetupSiteCommand/SetupOpen
 * and Settings.UnsetupCommand in a finally block, so the command is released even when a query
 * throws. ExtensionMapping links a Spirometry object to its extension by reference.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Security.Cryptography;
using DeviceInterfaces;

namespace VALRARIX.Client
{
	public static class SpirometryExtension {
		/// <summary>
		/// Because the comparer uses reference identity, two Spirometry objects that would compare
		/// equal still get separate entries.
		/// </summary>
		internal static Dictionary<Spirometry, SpirometryExtensionInfo> ExtensionMapping
			= new Dictionary<Spirometry, SpirometryExtensionInfo>(BobsMethods.ReferenceEqualityComparer.Instance);
	}

	internal class SpirometryExtensionInfo: TestExtensionInfo {
		public SpirometryExtensionInfo(Spirometry test): base(test) {}

		public override void Save(SQLiteCommand cmdSite, RijndaelManaged rij) {
			Shared.LoggingNote(2, "Spirometry.Save(SQLiteCommand) starts");
			if(!Settings.IsPinnedIn())
				throw new InvalidOperationException("Spirometry.Save assumes logged in");

			Spirometry spirometry = Instance as Spirometry;
			if(spirometry == null)
				throw new InvalidOperationException("Expects Instance to be a Spirometry");

			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			try {
				Settings.SetupOpen(siteConnectionID, cmdSite);

				// Clears the old test files sp1, sp2, ... in order and stops at the first number
				// not found; with sp1, sp2 and sp4 present, sp1 and sp2 are removed and sp4 stays.
				for(int i = 1; spirometry.DataFiles.Remove("sp" + i); i++) {}
				for(int i = 0; i < spirometry.SpirometryTests.Count; i++) {
					// Files are named by TestSequenceNumber, not list position, so a test with
					// sequence number 3 is stored as "sp3" even if it is first in the list.
					SetFile("sp" + spirometry.SpirometryTests[i].TestSequenceNumber,
						spirometry.SpirometryTests[i].WriteAsFile(), cmdSite);
				}

				base.Save(cmdSite, rij);

				SQLiteParameter parPatientID = new SQLiteParameter("@PatientID", System.Data.DbType.Int64, 8, "PatientID")
					{ Value = GetNumericID() };
				cmdSite.Parameters.Add(parPatientID);

				SQLiteParameter parSessionDate = new SQLiteParameter("@SessionDate", System.Data.DbType.DateTime, 8)
					{ Value = Instance.TestDateTime };
				cmdSite.Parameters.Add(parSessionDate);

				SQLiteParameter parBestPre = new SQLiteParameter("@BestPre", System.Data.DbType.DateTime, 8, "BestPre")
					{ Value = spirometry.BestPreTest?.TestDate ?? (object)DBNull.Value };
				cmdSite.Parameters.Add(parBestPre);

				SQLiteParameter parBestPost = new SQLiteParameter("@BestPost", System.Data.DbType.DateTime, 8, "BestPost")
					{ Value = spirometry.BestPostTest?.TestDate ?? (object)DBNull.Value };
				cmdSite.Parameters.Add(parBestPost);

				// The upsert keys on PatientID and Date, so saving the same session again updates
				// its best pre/post dates, stored as NULL when there is no such test, and resets
				// Predictors to NULL.
				cmdSite.CommandText =
					"INSERT INTO [Spirometry] ([PatientID], [Date], [BestPre], [BestPost], [Predictors])"
					+ " VALUES (@PatientID, @SessionDate, @BestPre, @BestPost, NULL)"
					+ " ON CONFLICT ([PatientID], [Date]) DO UPDATE"
					+ " SET [BestPre] = @BestPre, [BestPost] = @BestPost, [Predictors] = NULL;";
				cmdSite.ExecuteNonQuery();
			} finally {
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
			Shared.LoggingNote(2, "Spirometry.Save(SQLiteCommand) ends");
		}

		protected internal override void Populate(SQLiteDataReader reader, SQLiteCommand cmdSite, RijndaelManaged rij) {
			Shared.LoggingNote(2, "SpirometryExtensionInfo.Populate");

			if(!Settings.IsPinnedIn())
				throw new InvalidOperationException("Spirometry.Populate assumes logged in");

			Spirometry spirometry = Instance as Spirometry;
			if(spirometry == null)
				throw new InvalidOperationException("Expects Instance to be a Spirometry");

			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			try {
				Settings.SetupOpen(siteConnectionID, cmdSite);

				base.Populate(reader, cmdSite, rij);

				// The list is rebuilt from the files, reading sp1, sp2, ... until GetFile returns
				// null, so a gap in the numbering ends the read.
				spirometry.SpirometryTests.Clear();
				for(int i = 1; true; i++) {
					byte[] fileContent = spirometry.GetFile("sp" + i, cmdSite);
					if(fileContent == null)
						break;
					spirometry.AddFile("sp" + i, fileContent);

					SpirometryTest spiroTest = spirometry.CreateSpirometryTest();
					spiroTest.PopulateFromFile(fileContent);
					spirometry.SpirometryTests.Add(spiroTest);
				}

				// Older data may sit in a SpirometryTest table; the count from sqlite_master shows
				// whether that table exists before it is queried.
				cmdSite.CommandText = "SELECT COUNT(1) FROM [sqlite_master] WHERE [type] = 'table'"
					+ " AND [name] = 'SpirometryTest';";
				if((long)cmdSite.ExecuteScalar() > 0) {
					SQLiteParameter parID = new SQLiteParameter("@ID", System.Data.DbType.Int64, 8, "PatientID")
						{ Value = GetNumericID() };
					cmdSite.Parameters.Add(parID);
					SQLiteParameter parSessionDate = new SQLiteParameter("@SessionDate", System.Data.DbType.DateTime,
						8, "SessionDate") { Value = Instance.TestDateTime };
					cmdSite.Parameters.Add(parSessionDate);

					cmdSite.CommandText = "SELECT * FROM [SpirometryTest] WHERE [PatientID] = @ID"
						+ " AND [SessionDate] = @SessionDate;";
					List<SpirometryTest> oldTests = new List<SpirometryTest>();
					using(SQLiteDataReader subR = cmdSite.ExecuteReader()) {
						while(subR.Read()) {
							SpirometryTest spiroTest = spirometry.CreateSpirometryTest();
							spiroTest.Populate(spirometry, subR, rij);
							spirometry.SpirometryTests.Add(spiroTest);
							oldTests.Add(spiroTest);
						}
					}

					// parDate is added once and its value changed per row; each row is first
					// written to its "sp" file, then deleted by PatientID, SessionDate and Date.
					SQLiteParameter parDate = new SQLiteParameter("@Date", System.Data.DbType.DateTime, 8, "Date");
					cmdSite.Parameters.Add(parDate);
					for(int i = 0; i < oldTests.Count; i++) {
						spirometry.SetFile("sp" + oldTests[i].TestSequenceNumber, oldTests[i].WriteAsFile(), cmdSite);
						cmdSite.CommandText = "DELETE FROM [SpirometryTest] WHERE [PatientID] = @ID"
							+ " AND [SessionDate] = @SessionDate AND [Date] = @Date;";
						parDate.Value = oldTests[i].TestDate;
						cmdSite.ExecuteNonQuery();
					}
				}
			} finally {
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}
	}
}
