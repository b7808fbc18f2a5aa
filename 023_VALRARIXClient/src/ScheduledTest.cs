/*
 * Represents one ScheduledTest row and manages the table's in-memory index. RefreshScheduledTests
 * rebuilds Settings.IndexedScheduledTests from the table, keyed by LocalID. Delete removes one
 * schedule and archives that patient's open tests of the same type. It also archives the patient
 * when nothing else remains. Both methods bracket the command with Settings.SetupSiteCommand,
 * SetupOpen and UnsetupCommand.
 */
using DeviceInterfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace VALRARIX.Client
{
	public class ScheduledTest
	{
		/// <summary>
		/// Built as "PatientID-TestType", so patient 42 gives "42-" plus the type name. Rows
		/// sharing both values overwrite each other in the index.
		/// </summary>
		public string LocalID
		{
			get
			{
				return string.Format("{0}-{1}", PatientID, TestType);
			}
		}
		public readonly TestTypeEnum TestType;
		public readonly long PatientID;
		public bool WasTestPerformed;
		public DateTime DateScheduled;
		/// <summary>
		/// Compares type, patient and the performed flag but not DateScheduled; GetHashCode uses
		/// the same three fields, so equal objects hash alike.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is ScheduledTest other))
				return false;
			return TestType == other.TestType && PatientID == other.PatientID && WasTestPerformed == other.WasTestPerformed;
		}
		public override int GetHashCode()
		{
			return TestType.GetHashCode() ^ PatientID.GetHashCode() ^ WasTestPerformed.GetHashCode();
		}
		public ScheduledTest(TestTypeEnum testType, long patientID)
		{
			TestType = testType;
			PatientID = patientID;
		}
		public ScheduledTest(SQLiteDataReader reader)
		{
			// An unparsable Type string leaves TestType at its default value; the casts below
			// throw if a column holds another type or DBNull.
			if (Enum.TryParse<TestTypeEnum>((string)reader["Type"], out TestTypeEnum type))
				TestType = type;
			WasTestPerformed = (bool)reader["WasTestPerformed"];
			PatientID = (long)reader["PatientID"];
			DateScheduled = (DateTime)reader["DateScheduled"];
		}
		public static void RefreshScheduledTests(SQLiteCommand cmdSite)
		{
			// The dictionary is replaced before the query, so a failed read leaves it empty or
			// partly filled.
			Settings.IndexedScheduledTests = new Dictionary<string, ScheduledTest>();
			// May swap in another command through ref; the returned ID pairs the SetupOpen and
			// UnsetupCommand calls.
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			cmdSite.CommandText = $"SELECT * FROM [ScheduledTest];";
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				using (SQLiteDataReader reader = cmdSite.ExecuteReader())
				{
					while (reader.Read())
					{
						ScheduledTest scheduledTest = new ScheduledTest(reader);
						Settings.IndexedScheduledTests[scheduledTest.LocalID] = scheduledTest;
					}
				}
			}
			finally
			{
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}
		public void Delete(SQLiteCommand cmdSite)
		{
			long siteConnectionID = Settings.SetupSiteCommand(ref cmdSite);
			// @ID and one @ArchiveFlag timestamp are shared by the ScheduledTest, Test and Patient
			// statements, so the tests and the patient are archived with the same time.
			SQLiteParameter _ID = new SQLiteParameter("@ID", DbType.Int64, 8)
			{
				Value = PatientID
			};
			cmdSite.Parameters.Add(_ID);
			SQLiteParameter _Type = new SQLiteParameter("@Type", DbType.String, 10)
			{
				Value = TestType.ToString()
			};
			cmdSite.Parameters.Add(_Type);
			SQLiteParameter _ArchiveFlag = new SQLiteParameter("@ArchiveFlag", DbType.DateTime, "ArchiveFlag")
			{
				Value = DateTime.UtcNow
			};
			cmdSite.Parameters.Add(_ArchiveFlag);
			SQLiteTransaction trans = null;
			try
			{
				Settings.SetupOpen(siteConnectionID, cmdSite);
				// A transaction is opened, committed and rolled back here only when the caller did
				// not supply one; otherwise the caller controls it.
				if (cmdSite.Transaction == null)
				{
					trans = cmdSite.Connection.BeginTransaction(IsolationLevel.Serializable);
					cmdSite.Transaction = trans;
				}
				cmdSite.CommandText = $"DELETE FROM [ScheduledTest] WHERE [PatientID] = @ID AND [Type] = @Type;";
				cmdSite.ExecuteNonQuery();
				cmdSite.CommandText = $"UPDATE [Test] SET [ArchiveFlag] = @ArchiveFlag WHERE [PatientID] = @ID AND [ArchiveFlag] IS NULL AND [TestType] = @Type;";
				cmdSite.ExecuteNonQuery();
				// Counts the patient's unarchived tests plus remaining schedules. For example, 0
				// tests and 1 other schedule gives 1 and the patient is kept; 0 and 0 archives the
				// patient.
				int remaining = 0;
				cmdSite.CommandText = $"SELECT COUNT(1) FROM [Test] WHERE [PatientID] = @ID AND [ArchiveFlag] IS NULL;";
				remaining += (int)(long)cmdSite.ExecuteScalar();
				cmdSite.CommandText = $"SELECT COUNT(1) FROM [ScheduledTest] WHERE [PatientID] = @ID;";
				
				if ((remaining += (int)(long)cmdSite.ExecuteScalar()) == 0)
				{
					cmdSite.CommandText = $"UPDATE [Patient] SET [ArchiveFlag] = @ArchiveFlag WHERE [ID] = @ID;";
					cmdSite.ExecuteNonQuery();
				}
				trans?.Commit();
			}
			catch
			{
				if (trans != null)
					trans.Rollback();
				throw;
			}
			finally
			{
				// Clears the command's Transaction only when this method created it.
				if (trans != null)
				{
					trans.Dispose();
					cmdSite.Transaction = null;
				}
				Settings.UnsetupCommand(siteConnectionID, cmdSite);
			}
		}
		public override string ToString()
		{
			return string.Format("{0} {1}", PatientID, TestType);
		}
	}
}
