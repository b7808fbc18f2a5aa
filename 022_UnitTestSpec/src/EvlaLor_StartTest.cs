using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using BobsMethods;
using DeviceInterfaces;
using NUnit.Framework;
using VALRARIX.Client;

namespace UnitTestSpec
{
	/// <summary>
	/// The client's first start on a fresh machine: setup creates the local database
	/// (Settings.CreateLocalDatabase, as 032 and stubs/setup run it) and the client's Main reads
	/// it. These tests use the client's data folder; one already there is moved aside meanwhile.
	/// </summary>
	[NonParallelizable]
	public class EvlaLor_StartTest
	{
		private string MovedAside;

		[SetUp]
		public void MoveDataAside()
		{
			MovedAside = null;
			if (Directory.Exists(Settings.DATA_FOLDER))
			{
				MovedAside = Settings.DATA_FOLDER + ".beforetest";
				Directory.Move(Settings.DATA_FOLDER, MovedAside);
			}
			Directory.CreateDirectory(Settings.DATA_FOLDER);
		}

		[TearDown]
		public void PutDataBack()
		{
			SQLiteConnection.ClearAllPools();
			Directory.Delete(Settings.DATA_FOLDER, true);
			if (MovedAside != null)
				Directory.Move(MovedAside, Settings.DATA_FOLDER);
		}

		private static List<string> Tables(string databasePath)
		{
			List<string> result = new List<string>();
			using (SQLiteConnection connection = new SQLiteConnection(Settings.GetConnectionString(false, databasePath)))
			using (SQLiteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = "SELECT [name] FROM [sqlite_master] WHERE [type] = 'table' ORDER BY [name];";
				using (SQLiteDataReader reader = command.ExecuteReader())
					while (reader.Read())
						result.Add((string)reader["name"]);
			}
			return result;
		}

		[Test]
		public void SetupDatabaseIsReadAtStart()
		{
			Settings.CreateLocalDatabase();
			// Program.Main reads the settings; with none stored the factory defaults lead to the EULA page.
			Dictionary<Settings.UserSettings, object> settings = Settings.GetUserSettings(null);
			Assert.AreEqual(false, settings[Settings.UserSettings.DoNotShowEULA]);
			Assert.AreEqual((byte)Settings.AutoStartSoftwareEnum.YesButMinimized, settings[Settings.UserSettings.AutoStartSoftware]);
			// A second setup (an upgrade) accepts the tables it made.
			Settings.CreateLocalDatabase();
			CollectionAssert.AreEqual(new[] { "LongSettings", "ShortSettings", "TestingDevice" }, Tables(Settings.DATABASE_LOCATION));
		}

		[Test]
		public void SiteDatabaseMadeOnceASiteIsStoredAndItsDesignChecked()
		{
			Settings.CreateLocalDatabase();
			// Registration stores the site id, then makes the site database.
			Settings.SaveSettings(new Dictionary<Settings.UserSettings, object> { { Settings.UserSettings.Username, "STARTTEST" } }, null, null, null, true, false);
			try
			{
				Settings.CreateLocalDatabase();
				Settings.CreateLocalDatabase();
				string sitePath = Settings.GetSiteDatabasePath("STARTTEST");
				CollectionAssert.AreEqual(new[] { "ECG", "LongSettings", "Patient", "ScheduledTest", "ShortSettings", "SiteDetails", "Spirometry", "Test", "TestFile", "UploadPatientIntent" }, Tables(sitePath));

				using (SQLiteConnection connection = new SQLiteConnection(Settings.GetConnectionString(false, sitePath)))
				using (SQLiteCommand command = connection.CreateCommand())
				{
					connection.Open();
					command.CommandText = "ALTER TABLE [SiteDetails] ADD COLUMN [Extra] TEXT;";
					command.ExecuteNonQuery();
				}
				InvalidOperationException ex = Assert.Throws<InvalidOperationException>(Settings.CreateLocalDatabase);
				StringAssert.Contains("'SiteDetails' has an unexpected design", ex.Message);
			}
			finally
			{
				Settings.Logout();
			}
		}

		private static byte[] Unfill(PatientInfo patient)
		{
			using (MemoryStream stream = new MemoryStream())
			using (BlobWriter writer = new BlobWriter(6, stream, Encoding.UTF8, false))
			{
				PatientInfoExtension.UnfillPatientParameters(patient, writer);
				return stream.ToArray();
			}
		}

		[Test]
		public void PatientDetailsReadBackAsCloudAndPatientReadThem()
		{
			PatientInfo patient = new PatientInfo
			{
				FirstName = "Jane",
				LastName = "O'Doe",
				BirthDate = new DateTime(1960, 2, 29),
				Gender = SexEnum.Female,
				Height = 171.6,
				WeightKG = 64,
				Race = NationalityEnum.Asian,
				PackYears = 12,
				SmokingStatus = SmokingEnum.Quit,
			};
			byte[] details = Unfill(patient);

			// Cloud.cs reads the version, both names and the birth date for the identity hash.
			using (BlobReader reader = new BlobReader(6, new MemoryStream(details), Encoding.UTF8, false))
			{
				reader.ReadByte();
				Assert.AreEqual("Jane", reader.ReadString());
				Assert.AreEqual("O'Doe", reader.ReadString());
				Assert.AreEqual(patient.BirthDate, new DateTime(reader.ReadInt64()));
			}

			PatientInfo back = new PatientInfo();
			using (BlobReader reader = new BlobReader(6, new MemoryStream(details), Encoding.UTF8, false))
				PatientInfoExtension.FillPatientParameters(back, reader);
			// Height and weight are kept as whole numbers.
			patient.Height = 172;
			Assert.AreEqual(patient.ToString(), back.ToString());

			// Missing names and values come back missing.
			PatientInfo empty = new PatientInfo { BirthDate = patient.BirthDate };
			back = new PatientInfo();
			using (BlobReader reader = new BlobReader(6, new MemoryStream(Unfill(empty)), Encoding.UTF8, false))
				PatientInfoExtension.FillPatientParameters(back, reader);
			Assert.AreEqual(empty.ToString(), back.ToString());
			Assert.IsNull(back.FirstName);
		}
	}
}
