using BobsMethods;
using DeviceInterfaces;
using NUnit.Framework;
using System;

namespace UnitTestSpec
{
    /// <summary>
    /// A spirometry session with the demographic rules a spirometry plug-in sets (as MSpirometry's).
    /// </summary>
    class ValidatedSpirometry : PretendSpirometry
    {
        protected override Limit<string> LastNameValidation => new LengthLimit(true, 1, 25);
        protected override Limit<double> HeightValidation => new RangeLimit<double>(true, 1, true, 250, true);
        protected override Limit<DateTime> BirthDateValidation => new RangeLimit<DateTime>(true, () => DateTime.Today.AddYears(-150), true, () => DateTime.Today, true);
        protected override Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;
    }

    class DeviceInterfacesTest
    {
        [OneTimeSetUp]
        public void CreateDevice() => new PretendDevice("tst");

        [Test]
        public void ValidatesDemographicsForATestType()
        {
            var test = new ValidatedSpirometry { ID = "7", LastName = "Doe", BirthDate = new DateTime(1980, 2, 1), Height = 170, Gender = SexEnum.Female };
            Assert.IsTrue(test.Validate(out DemographicEnum invalid));
            Assert.AreEqual(DemographicEnum.None, invalid);

            test.Height = 300;
            Assert.IsFalse(test.Validate(out invalid));
            Assert.AreEqual(DemographicEnum.Height, invalid);
        }

        [Test]
        public void PicksTheBestPreAndPostTestsOfASession()
        {
            var session = new PretendSpirometry();
            DateTime start = new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc);
            SpirometryTest Blow(SpirometryTestPositionEnum position, int minute, float fvc, float fev1)
            {
                var test = session.CreateSpirometryTest();
                test.Position = position;
                test.TestDate = start.AddMinutes(minute);
                test.FVC = fvc;
                test.FEV1 = fev1;
                session.SpirometryTests.Add(test);
                return test;
            }
            // The plug-ins name the positions differently (018, 025, 029); the best is the highest
            // FVC + FEV1, and of equal ones the later.
            Blow(SpirometryTestPositionEnum.PreBronchodilation, 1, 3.0f, 2.5f);
            Blow(SpirometryTestPositionEnum.PrePhase, 2, 3.25f, 2.5f);
            SpirometryTest bestPre = Blow(SpirometryTestPositionEnum.Before, 3, 3.5f, 2.25f);
            SpirometryTest bestPost = Blow(SpirometryTestPositionEnum.After, 4, 3.5f, 2.75f);
            Blow(SpirometryTestPositionEnum.PostBronchodilation, 5, 3.25f, 2.75f);
            session.AddFile("pdf", new byte[] { 1 });

            Assert.AreSame(bestPre, session.BestPreTest);
            Assert.AreSame(bestPost, session.BestPostTest);
            Assert.AreEqual(Test.StateEnum.Completed, session.State);
        }

        [Test]
        public void BinaryFormRoundTripsAndHashChangesWithAResult()
        {
            var session = new PretendSpirometry { ID = "7", FirstName = "Jane", TestDateTime = new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc) };
            SpirometryTest test = session.CreateSpirometryTest();
            test.TestDate = session.TestDateTime.AddMinutes(2);
            test.Position = SpirometryTestPositionEnum.Post;
            test.FVC = 3.5f;
            test.FEV1 = 2.75f;
            test.MouthpieceID = "M9264-200";
            test.GraphData = new byte[] { 26, 41, 62 };
            test.SetExtraDetails(new byte[] { 46 });
            session.SpirometryTests.Add(test);
            session.AddFile("pdf", new byte[] { 1, 2 });

            byte[] binary = test.ToBinary();
            SpirometryTest copy = session.CreateSpirometryTest(binary);
            Assert.AreEqual(binary, copy.ToBinary());
            Assert.AreEqual(2.75f, copy.FEV1);
            Assert.IsNull(copy.FEV6);

            byte[] hash = session.GetHash();
            Assert.AreEqual(hash, session.GetHash());
            test.FEV1 = 2.5f;
            Assert.AreNotEqual(hash, session.GetHash());
        }
    }
}
