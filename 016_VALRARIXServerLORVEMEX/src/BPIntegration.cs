/*
 * Converts test records between the EMR-side SolsaRix.Test shape and the server's ScheduledTest,
 * in both directions, and drives the handling of one incoming EMR test. HandleTest checks the
 * incoming test and converts it with ConvertToScheduledTest, which builds an identity-hashed
 * ScheduledTest and fills it through CopyEMRTestToScheduledTest. It then picks a display name for
 * the test type and passes the result to the base class's HandleEMRTest along with a validation
 * callback. ConvertToEMRTest goes the other way through CopyScheduledTestToEMRTest, creating the
 * Spirometry subclass first so that spirometry-only fields can be filled. Both copy methods map
 * most enums by member name, and pair ABPM with BP by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALRARIX.Server.LORVEMEX
{
	/// <summary>
	/// Specialises the generic EMR integration for SolsaRix.Test records, with its working folder
	/// set by the constructor to a "BP" subfolder of the data folder.
	/// </summary>
	public class BPIntegration : EMRIntegration<SolsaRix.Test>
	{
		/// <summary>
		/// Copies the specified test to the other object.
		/// </summary>
		/// <param name="copyMe">The test to copy from.</param>
		/// <param name="adjustMe">The test to adjust.</param>
		/// <exception cref="System.ArgumentNullException">copyMe or adjustMe</exception>
		/// <exception cref="System.InvalidOperationException">This method is not intended to overwrite adjustMe with a different patient's data</exception>
		private static void CopyEMRTestToScheduledTest(SolsaRix.Test copyMe, ScheduledTest adjustMe)
		{
			if (copyMe == null)
				throw new ArgumentNullException(nameof(copyMe));
			if (adjustMe == null)
				throw new ArgumentNullException(nameof(adjustMe));
			// An existing blank EMRID may be filled in, but a differing one is refused; for
			// example, "A1" against "B2" throws, and the comparison is ordinal and case-sensitive.
			if (!string.IsNullOrEmpty(adjustMe.EMRID) && !string.Equals(adjustMe.EMRID, copyMe.EMRID))
				throw new InvalidOperationException("This method is not intended to overwrite " + nameof(adjustMe) + " with a different patient's data");

			adjustMe.EMRID = copyMe.EMRID;
			adjustMe.Doctor = copyMe.Doctor;
			adjustMe.Comments = copyMe.Comments;
			adjustMe.Offset = copyMe.Offset;
			adjustMe.FirstName = copyMe.FirstName;
			adjustMe.LastName = copyMe.LastName;
			adjustMe.Height = copyMe.Height;
			adjustMe.Weight = copyMe.Weight;
			adjustMe.DateOfBirth = copyMe.BirthDate;
			// Gender is matched by member name; if the name has no same-named ScheduledTest
			// member, the zero value of GenderEnum is used instead of throwing.
			if (!Enum.TryParse(copyMe.Gender.ToString(), out ScheduledTest.GenderEnum gender))
				gender = 0;
			adjustMe.Gender = gender;
			// BP has no same-named ScheduledTest type, so it maps to ABPM; every
			// other type must share a name, or Enum.Parse throws ArgumentException.
			if (copyMe.Type == SolsaRix.Test.TypeEnum.BP)
				adjustMe.Type = ScheduledTest.TypeEnum.ABPM;
			else
				adjustMe.Type = (ScheduledTest.TypeEnum)Enum.Parse(typeof(ScheduledTest.TypeEnum), copyMe.Type.ToString());
			adjustMe.DateUploaded = copyMe.DateUploaded;
			// Files is cleared first so that a source with no DataFiles leaves null rather than a
			// stale list; duplicates are logged and skipped, so ["a","a","b"] becomes ["a","b"]
			// with one error entry.
			adjustMe.Files = null;
			if (copyMe.DataFiles != null)
			{
				adjustMe.Files = new List<string>();
				foreach (var f in copyMe.DataFiles)
					if (adjustMe.Files.Contains(f))
						Shared.LoggingNote(Shared.LogLevels.Error, nameof(CopyEMRTestToScheduledTest) + ": Attempt to add duplicate file to " + nameof(ScheduledTest.Files));
					else
						adjustMe.Files.Add(f);
			}

			switch (copyMe.Race)
			{
				// The three ATSI-related source values collapse into a single ScheduledTest value,
				// so this mapping cannot be reversed.
				case SolsaRix.Test.RaceEnum.ATSI:
				case SolsaRix.Test.RaceEnum.Aboroginal:
				case SolsaRix.Test.RaceEnum.TSI:
					adjustMe.Race = ScheduledTest.RaceEnum.AboriginalTorresStraitIslander;
					break;
				case SolsaRix.Test.RaceEnum.Other:
					adjustMe.Race = ScheduledTest.RaceEnum.Other;
					break;
				case SolsaRix.Test.RaceEnum.Maori:
					adjustMe.Race = ScheduledTest.RaceEnum.MaoriPasifika;
					break;
				case SolsaRix.Test.RaceEnum.White:
					adjustMe.Race = ScheduledTest.RaceEnum.White;
					break;
				default:
					// A race value outside the named cases is checked against a fixed list of
					// numeric codes; a listed code maps to Default and any other maps to NotSet.
					int iRace = (int)copyMe.Race;
					if (iRace == 139 || iRace == 181 || iRace == 160 || iRace == 175 ||
						iRace == 154 || iRace == 191 || iRace == 190 || iRace == 185 ||
						iRace == 128 || iRace == 140 || iRace == 173 || iRace == 176 ||
						iRace == 202 || iRace == 197 || iRace == 210 || iRace == 209 ||
						iRace == 199 || iRace == 100 || iRace == 103 || iRace == 82 ||
						iRace == 98 || iRace == 6 || iRace == 98 || iRace == 101 ||
						iRace == 41 || iRace == 66 || iRace == 20 || iRace == 16 ||
						iRace == 113 || iRace == 83 || iRace == 85 || iRace == 111 ||
						iRace == 95 || iRace == 92 || iRace == 84 || iRace == 48 ||
						iRace == 33 || iRace == 90 || iRace == 123
						)
						adjustMe.Race = ScheduledTest.RaceEnum.Default;
					else
						adjustMe.Race = ScheduledTest.RaceEnum.NotSet;
					break;
			}
			// TestDateTime equal to DateTime.MinValue means "not completed", so DateComplete stays
			// null; CopyScheduledTestToEMRTest writes MinValue back for a null DateComplete.
			adjustMe.DateComplete = null;
			if (copyMe.TestDateTime != DateTime.MinValue)
				adjustMe.DateComplete = copyMe.TestDateTime;

			// SmokingStatus stays null for Unknown or for a value with no same-named SmokingEnum
			// member.
			adjustMe.SmokingStatus = null;
			if (copyMe.SmokingStatus != SolsaRix.Test.SmokingStatusEnum.Unknown)
				if (Enum.TryParse(copyMe.SmokingStatus.ToString(), out DeviceInterfaces.SmokingEnum smoking))
					adjustMe.SmokingStatus = smoking;
		}

		/// <summary>
		/// Copies the specified test to the other object.
		/// </summary>
		/// <param name="copyMe">The test to copy from.</param>
		/// <param name="adjustMe">The test to adjust.</param>
		/// <exception cref="System.ArgumentNullException">copyMe or adjustMe</exception>
		private static void CopyScheduledTestToEMRTest(ScheduledTest copyMe, SolsaRix.Test adjustMe)
		{
			if (copyMe == null)
				throw new ArgumentNullException(nameof(copyMe));
			if (adjustMe == null)
				throw new ArgumentNullException(nameof(adjustMe));

			// Only a null EMRID is filled in, so an id already present on the target is kept; an
			// empty string counts as present.
			if (adjustMe.EMRID == null)
				adjustMe.EMRID = copyMe.EMRID;
			adjustMe.Doctor = copyMe.Doctor;
			adjustMe.Comments = copyMe.Comments;
			adjustMe.Offset = copyMe.Offset;
			adjustMe.DeviceSoftware = copyMe.DeviceSoftware;
			adjustMe.FirstName = copyMe.FirstName;
			adjustMe.LastName = copyMe.LastName;
			adjustMe.Height = copyMe.Height;
			adjustMe.Weight = copyMe.Weight;
			adjustMe.BirthDate = copyMe.DateOfBirth;
			// Unlike the reverse copy, this uses Enum.Parse, so a gender name with no same-named
			// SolsaRix member throws ArgumentException.
			adjustMe.Gender = (SolsaRix.Test.GenderEnum)Enum.Parse(typeof(SolsaRix.Test.GenderEnum), copyMe.Gender.ToString());
			// ABPM is the reverse of the BP-to-ABPM mapping, and it also sets a distinct Device
			// string; every other type is matched by name.
			if (copyMe.Type == ScheduledTest.TypeEnum.ABPM)
			{
				adjustMe.Device = "VALRARIX ABPM";
				adjustMe.Type = SolsaRix.Test.TypeEnum.BP;
			}
			else
			{
				adjustMe.Device = "VALRARIX";
				adjustMe.Type = (SolsaRix.Test.TypeEnum)Enum.Parse(typeof(SolsaRix.Test.TypeEnum), copyMe.Type.ToString());
			}

			// The spirometry fields are copied only when the target really is a
			// SolsaRix.Spirometry, which ConvertToEMRTest guarantees for Spirometry tests; for
			// other targets they are silently skipped.
			if (copyMe.Type == ScheduledTest.TypeEnum.Spirometry)
				if (adjustMe is SolsaRix.Spirometry spirometry)
				{
					if (copyMe.LastSpiroTestDoneDateTime != null)
						spirometry.LastTestAddedDateTime = (DateTime)copyMe.LastSpiroTestDoneDateTime;
					spirometry.LastTestAddedDateTimeOffset = copyMe.LastSpiroTestDoneOffset;
					if (copyMe.HasSpiroPostTests.HasValue)
						spirometry.HasPostTests = (bool)copyMe.HasSpiroPostTests;
				}

			adjustMe.TestDateTime = copyMe.DateComplete == null ? DateTime.MinValue : (DateTime)copyMe.DateComplete;
			adjustMe.DateUploaded = copyMe.DateUploaded;

			// The file names are copied into a new list, so later edits to either object's list do
			// not affect the other.
			adjustMe.DataFiles = copyMe.Files == null ? null : new List<string>(copyMe.Files);
			// Unknown is the default, kept when SmokingStatus is null or has no same-named member.
			adjustMe.SmokingStatus = SolsaRix.Test.SmokingStatusEnum.Unknown;
			if (copyMe.SmokingStatus != null)
				if (Enum.TryParse(copyMe.SmokingStatus.Value.ToString(), out SolsaRix.Test.SmokingStatusEnum smokingEnum))
					adjustMe.SmokingStatus = smokingEnum;
		}

		/// <summary>
		/// A new dictionary is built on every read; HandleTest passes it to MakeValid together with
		/// the raw source race.
		/// </summary>
		public override Dictionary<Enum, ScheduledTest.RaceEnum> GuaranteedRacialMappings =>
		new Dictionary<Enum, ScheduledTest.RaceEnum>
		{
			{ SolsaRix.Test.RaceEnum.NonATSI, ScheduledTest.RaceEnum.NotSet},
			{ SolsaRix.Test.RaceEnum.NotProvided, ScheduledTest.RaceEnum.NotSet},
			{ SolsaRix.Test.RaceEnum.PreferNotToSay, ScheduledTest.RaceEnum.NotSet}
		};

		public BPIntegration() : base(Path.Combine(Settings.DATA_FOLDER, "BP")) { }

		public override string GetHL7Description(ScheduledTest test) => $"A VALRARIX {test.Type} test has been imported into Clinical Images for patient: {test.FirstName} {test.LastName}, and needs to be reviewed by a doctor.";

		/// <summary>
		/// Convert SolsaRix test that was received from the BestPractice dll into EvlaLor test.
		/// </summary>
		/// <param name="convertMe"></param>
		/// <returns>The converted test.</returns>
		public override ScheduledTest ConvertToScheduledTest(SolsaRix.Test convertMe)
		{
			if (convertMe == null)
				throw new ArgumentNullException(nameof(convertMe));

			// The id is derived from first name, last name and birth date, and the EMR label is
			// set before the fields are copied in.
			ScheduledTest testToFill = new ScheduledTest(Shared.GenerateIdentityHash(convertMe.FirstName, convertMe.LastName, convertMe.BirthDate)) { EMR = "Best Practice" };
			CopyEMRTestToScheduledTest(convertMe, testToFill);
			return testToFill;
		}

		/// <summary>
		/// Convert EvlaLor test to SolsaRix in order to pass over to BestPractice.
		/// </summary>
		/// <param name="convertMe"></param>
		public SolsaRix.Test ConvertToEMRTest(ScheduledTest convertMe)
		{
			SolsaRix.Test test;
			// The subclass has to be chosen before copying, because CopyScheduledTestToEMRTest
			// fills spirometry fields only through a Spirometry instance.
			if (convertMe.Type == ScheduledTest.TypeEnum.Spirometry)
				test = new SolsaRix.Spirometry();
			else
				test = new SolsaRix.Test();
			CopyScheduledTestToEMRTest(convertMe, test);
			return test;
		}

		/// <summary>
		/// Called to deal with a notification from BestPractice.
		/// </summary>
		/// <param name="handleMe"></param>
		/// <returns>The tests stored in the database or null if not.</returns>
		public List<ScheduledTest> HandleTest(SolsaRix.Test handleMe)
		{
			if (handleMe == null)
				throw new ArgumentNullException(nameof(handleMe));
			// A non-blank EMRID is required because the validation callback below builds the
			// temporary demographics path from it.
			if (string.IsNullOrWhiteSpace(handleMe.EMRID))
				throw new ArgumentException(nameof(handleMe) + " is supposed to have an " + nameof(handleMe.EMRID), nameof(handleMe.EMRID));

			Shared.LoggingNote(Shared.LogLevels.Info, nameof(BPIntegration) + "." + nameof(HandleTest));
			ScheduledTest test = ConvertToScheduledTest(handleMe);
			string shortDescription;
			// The display name feeds the manual-import hint and is also passed to HandleEMRTest.
			switch (test.Type)
			{
				case ScheduledTest.TypeEnum.ECG:
					shortDescription = "Electrocardiogram";
					break;
				case ScheduledTest.TypeEnum.Spirometry:
					shortDescription = "Spirometry";
					break;
				case ScheduledTest.TypeEnum.ABPM:
					shortDescription = "Blood Pressure";
					break;
				default:
					// Only ECG, Spirometry and ABPM are handled; any other type throws
					// before anything is stored.
					throw new NotImplementedException("Not implemented for tests of type " + test.Type + ".");
			}
			string crossAccessMessage = @"You can manually import the test data later by going to Utilities > " + shortDescription + ".";
			string stateMessage = "After completing the 24-hour ABPM testing session, return to the patient record in Best Practice." +
			"\n\nThen select Utilities > Blood Pressure to open the testing software and import the data from the recorder.";
			string howToLink = "https://support.example/user-guides/bp-abpm";
			// The callback uses handleMe.Race, the unmapped source value, rather than the race
			// already mapped onto the test, so MakeValid sees the EMR's own code alongside the
			// guaranteed mappings.
			return HandleEMRTest(test, shortDescription, (adjustMe) => adjustMe.MakeValid(Path.Combine(TemporaryDemographicsDirectory, adjustMe.EMRID), handleMe.Race, GuaranteedRacialMappings), stateMessage, howToLink, @"Bp Premier", crossAccessMessage);
		}
	}
}
