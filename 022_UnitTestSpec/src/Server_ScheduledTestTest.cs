using DeviceInterfaces;
using VALRARIX.Server;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.IO;

using BobsMethods;

namespace UnitTestSpec
{
    class PretendServerScheduledTest : ScheduledTest
	{
		public PretendServerScheduledTest(byte[] identityHash) : base(identityHash) { }
		public PretendServerScheduledTest(string firstName, string lastName, DateTime dob)
			: base(firstName, lastName, dob)
		{ }

		/// <summary>
		/// Stands in for the interactive form. It only accepts a request that, combined with the
		/// current-values flags, equals every flag. It then fills in the same values as TestA.
		/// </summary>
		protected override bool ShowDemographicsForm(DemographicEnum necessaryDemographics)
		{
			// Both sides are OR'ed with DemographicsNeededForCurrentValues, so it does not matter
			// whether the caller includes those flags.
			if ((necessaryDemographics | DemographicsNeededForCurrentValues) == (DemographicsNeededByAll | DemographicsNeededForCurrentValues))
			{
				// The incoming race must be the Other default that StoreDemographics passes.
				Assert.AreEqual(Race, RaceEnum.Other);
				Race = RaceEnum.NonWhiteHispanicBlack;
				Height = 15;
				Weight = 13;
				DateOfBirth = new DateTime(year: 2000, month: 1, day: 1);
				Gender = GenderEnum.Male;
				return true;
			}
			Assert.Fail($"Unexpected parameter {necessaryDemographics}");
			return false;
		}
	}
    class Server_ScheduledTestTest
	{
		private string BaseDirectory;
		private List<string> DataFilePaths;
		/// <summary>
		/// A property, not a field, so every read returns a fresh object and one test cannot change
		/// another's data.
		/// </summary>
		private PretendServerScheduledTest TestA => new PretendServerScheduledTest("TestA", "TestA", DateTime.Today.Subtract(TimeSpan.FromDays(10000)))
		{
			ID = 2,
			DateComplete = DateTime.MinValue,
			Gender = ScheduledTest.GenderEnum.Male,
			Race = ScheduledTest.RaceEnum.NonWhiteHispanicBlack,
			Height = 15,
			Weight = 13,
			PackYears = 12,
			SmokingStatus = DeviceInterfaces.SmokingEnum.CurrentEveryDay,
			EMR = "PretendEMR",
			EMRID = "1"
		};
		/// <summary>
		/// Unknown, Other and zero values stand for missing demographics. This is the object
		/// MakeValid has to complete.
		/// </summary>
		private PretendServerScheduledTest TestB => new PretendServerScheduledTest("TestA", "TestA", DateTime.MinValue)
		{
			ID = 3,
			Gender = ScheduledTest.GenderEnum.Unknown,
			Race = ScheduledTest.RaceEnum.Other,
			Height = 0,
			Weight = 0,
			PackYears = 12,
			SmokingStatus = DeviceInterfaces.SmokingEnum.CurrentEveryDay,
			EMR = "PretendEMR",
			EMRID = "1"
		};

		[OneTimeSetUp]
		public void OneTimeSetUp()
		{
			// The whole folder is deleted first so that FileMode.CreateNew below cannot meet a
			// leftover file.
			BaseDirectory = Path.Combine(Path.GetTempPath(), "SolsaRixTestSpec");
			if (Directory.Exists(BaseDirectory))
				Directory.Delete(BaseDirectory, true);
			Directory.CreateDirectory(BaseDirectory);

			DataFilePaths = new List<string>
			{
				Path.Combine(BaseDirectory, "A.pdf"),
				Path.Combine(BaseDirectory, "A.scp"),
				Path.Combine(BaseDirectory, "B.pdf"),
				Path.Combine(BaseDirectory, "B.scp"),
				Path.Combine(BaseDirectory, "C.pdf"),
				Path.Combine(BaseDirectory, "C.scp")
			};
			// Each pdf/scp pair shares one size. The two larger sizes differ by one byte, so both
			// sides of a size boundary are covered.
			int[] scpLength = { 10, 3355443, 3355444 };

			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 2; j++)
				{
					// Pairs are laid out as pdf, then scp, so i selects the pair and j the
					// extension. For example, i=2 and j=1 gives index 5, C.scp.
					int index = j + i * 2;
					using var fs = new FileStream(DataFilePaths[index], FileMode.CreateNew, FileAccess.Write);
					// SetLength makes a file of that size without writing any content.
					fs.SetLength(scpLength[i]);
				}
		}

		[OneTimeTearDown]
		public void OneTimeTearDown()
		{
			if (BaseDirectory != null && Directory.Exists(BaseDirectory))
				Directory.Delete(BaseDirectory, true);
		}

		[Test]
		public void GetAndSetDetails()
		{
			var t1 = new ScheduledTest("Test", "Tester", new DateTime(2000, 5, 3))
			{
				ID = 1,
				DateComplete = DateTime.UtcNow,
				Gender = ScheduledTest.GenderEnum.Female,
				Race = ScheduledTest.RaceEnum.WhiteNonHispanic,
				Height = 5,
				Weight = 3,
				PackYears = 2,
				SmokingStatus = DeviceInterfaces.SmokingEnum.Current
			};
			var t2 = TestA;
			// Details carries the demographics, not ID or DateComplete. The assert checks that
			// those two stay different while everything else is copied.
			t2.Details = t1.Details;
			Assert.IsTrue(t1.ID != t2.ID && t1.DateComplete != t2.DateComplete && t1.FirstName == t2.FirstName && t1.LastName == t2.LastName && t1.DateOfBirth == t2.DateOfBirth && t1.Gender == t2.Gender && t1.Race == t2.Race && t1.Height == t2.Height && t1.Weight == t2.Weight && t1.PackYears == t2.PackYears && t1.SmokingStatus == t2.SmokingStatus);
		}

		[Test]
		public void WriteHL7Files()
		{
			var scheduledTest = new ScheduledTest("Test", "Tester", new DateTime(2000, 5, 3))
			{
				ID = 1,
				DateComplete = DateTime.UtcNow,
				Files = DataFilePaths
			};
			scheduledTest.WriteHL7(BaseDirectory, "an hl7 file");

			var filesWritten = Directory.GetFiles(BaseDirectory, "*.hl7");
			// With attached files, two HL7 files are expected. With no files, only one is
			// expected.
			Assert.AreEqual(2, filesWritten.Length);
			// Delete these so that the second count only sees the output of the next call.
			for (int i = 0; i < filesWritten.Length; i++)
				File.Delete(filesWritten[i]);

			scheduledTest.Files.Clear();
			scheduledTest.WriteHL7(BaseDirectory, "an hl7 file");
			filesWritten = Directory.GetFiles(BaseDirectory, "*.hl7");
			Assert.AreEqual(1, filesWritten.Length);
		}

		[Test]
		public void StoreDemographics()
		{
			string tempFile = Path.Combine(BaseDirectory, "StoreDemographicsFile");
			var test = TestB;
			// MakeValid goes through ShowDemographicsForm and also writes the entered values to
			// tempFile.
			Assert.AreEqual(true, test.MakeValid(tempFile, DefaultRace: BPRaceEnum.Other));

			Assert.AreEqual(new DateTime(year: 2000, month: 1, day: 1), test.DateOfBirth);
			Assert.AreEqual(ScheduledTest.GenderEnum.Male, test.Gender);
			Assert.AreEqual(ScheduledTest.RaceEnum.NonWhiteHispanicBlack, test.Race);
			Assert.AreEqual(15, test.Height);
			Assert.AreEqual(13, test.Weight);
			// A fresh TestB, so the values below can only come from the file.
			test = TestB;

			var which = test.LoadTemporaryDemographics(tempFile, DefaultRace: BPRaceEnum.Other);
			// The returned flags report which demographics were loaded from the file.
			Assert.AreEqual(ScheduledTest.DemographicsNeededByAll | ScheduledTest.DemographicsNeededForCurrentValues, which);
			Assert.AreEqual(new DateTime(year: 2000, month: 1, day: 1), test.DateOfBirth);
			Assert.AreEqual(ScheduledTest.GenderEnum.Male, test.Gender);
			Assert.AreEqual(ScheduledTest.RaceEnum.NonWhiteHispanicBlack, test.Race);
			Assert.AreEqual(15, test.Height);
			Assert.AreEqual(13, test.Weight);
		}

#if ORIGINAL_ST_FILE_KEY
		// The two fixtures below are ST files written with the original BlobWriter/IVCryptoStream
		// formats and key, which the repository does not hold; under any other key the method
		// returns true without reading them, so these cases would test nothing and stay out.
		[Test]
		public void PopulateFromFileTest()
		{
			ScheduledTest test = new PretendServerScheduledTest("Jane", "Doe", DateTime.MinValue)
			{
				ID = 3,
				Gender = ScheduledTest.GenderEnum.Unknown,
				Race = ScheduledTest.RaceEnum.Other,
				Height = 0,
				Weight = 0,
				PackYears = 12,
				SmokingStatus = DeviceInterfaces.SmokingEnum.CurrentEveryDay,
				EMR = "PretendEMR",
				EMRID = "2",
				DateComplete = new DateTime(2023, 9, 30, 0, 0, 0, DateTimeKind.Utc)
			};
			var file = BobsMethods.Misc.hex2bin(
"25c941debe88a0dda5094e32f4239b38c46f1f369d4c45a229ce3fffdf31e5efae5f70e5f9e40d95f312aaa60953ff5fafadac57e0ac34f89ff878faeebfae2a81"
+
"6a74b03ac3b7c20a6301eabb2eadc472d980b5830b29a1aab5a1754cfd51dc69ed5ba1c4ac65a2bdedc90905d0ad4d779b39abc546ecdf59e7d5fd1f2f0d6f3d218"
+
"306462f1bdc938d94fb4d957a3da758378038e2dc898deddd94140b65a24dd27124032dd1e1eebb4134694e0931d17e4bf24252c1a1194833dda19f5689c465cc876"
+
"c799d2d66791b649fc3c54c08bd0665d5472ff331ec27ad1b2c833bddac96466ea2981e2714eea012a50fa823585e6b72f6d2265ab09f1c5d1e1b7a");
			using var memoryStream = new MemoryStream(file);
			// Only a true result is checked; the spirometry fields it fills in are not examined.
			Assert.IsTrue(test.PopulateSpiroStuffFromBinaryTestFile(memoryStream));

		}
		[Test]
		public void PopulateFromDoubleEncryptedFileTest()
		{
			ScheduledTest test = new PretendServerScheduledTest("Jane", "Doe", DateTime.MinValue)
			{
				ID = 3,
				Gender = ScheduledTest.GenderEnum.Unknown,
				Race = ScheduledTest.RaceEnum.Other,
				Height = 0,
				Weight = 0,
				PackYears = 12,
				SmokingStatus = DeviceInterfaces.SmokingEnum.CurrentEveryDay,
				EMR = "PretendEMR",
				EMRID = "2",
				DateComplete = new DateTime(2023, 9, 30, 0, 0, 0, DateTimeKind.Utc)
			};
			var file = BobsMethods.Misc.hex2bin(
"dfacfaed9ab3908faa3755c36085ff1cf7a270394fee8f8692eb60b99c6b5273af04e3776cfb2e0c6401ffbf7895b7695fb814bacdc5d1574d8fdc0b8b13e625f56460f9dfe5b16a4d0146e2d7aeb79ffd6bb323d876f68b1021db71fccf33c4d6a9de3e839bfe4b7840a50cfda9da080db048e38bcbff1796f7eec252215f8abda9018af1e225bbab64ac136ec3895678cd069440c99a8b5a75a91e68119cbf433d6b0c5c0662e20db42bd1718f9af76c8bf3b91aafe39722d37b406d14e762e7506498f696a882c03aa6673042035574ff33c27dd6550cc359285724c978b06ae883ad1d474a3e5d02e46dff397c267db93eee0ec9a089e66e6792e1d2b7eaf74fa33c71167f3e2c6b55e30a8a36571400789c16e3760aa27128d5430d316a");
			using var memoryStream = new MemoryStream(file);
			// This input carries an extra layer of encryption but goes through the same call.
			Assert.IsTrue(test.PopulateSpiroStuffFromBinaryTestFile(memoryStream));

		}
#endif
	}
}
