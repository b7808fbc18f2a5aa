/*
 * Checks that spirometry test records round-trip through their binary file form, both plain and
 * encrypted, and that a record's date offset can be set and read back. A one-time setup creates a
 * pretend device, a patient, a spirometry session and two test records, which every test then
 * shares through static fields. The round-trip tests write a record to bytes, load those bytes
 * into a fresh record created from the same session, write it again and compare the two outputs.
 */
using DeviceInterfaces;
using VALRARIX.Client;
using NUnit.Framework;
using System;
using System.Linq;
using UnitTestSpec.Properties;

namespace UnitTestSpec
{
    public class SpirometryTestExtension_Test
    {
        /// <summary>
        /// Static fields are filled once in OneTimeSetUp and shared by every test in the fixture,
        /// so a test that changed them would affect the tests that follow.
        /// </summary>
        static Patient Patient;
        static Spirometry Session;
        /// <summary>
        /// Holds exactly two records, which the TestCase(0) and TestCase(1) attributes below index
        /// directly.
        /// </summary>
        static SpirometryTest[] TestItems = new SpirometryTest[2];

        [OneTimeSetUp]
        public void OneTimeSetUp()
        {
            new PretendDevice("tst", null, null);

            Patient = Patient.CreatePatient();
            Patient.SetNumericID(5);
            Patient.FirstName = "Jane";
            Patient.LastName = "Doe";
            Patient.BirthDate = new DateTime(2020, 5, 5);
            Patient.CloudID = 3;
            Patient.EMRID = "2";
            Patient.EMRSoftware = "PretendEMR";

            Session = PretendDevice.Instance.CreateTest(TestTypeEnum.Spirometry) as Spirometry;
            Session.SetNumericID(5);
            Session.FirstName = "Jane";
            Session.LastName = "Doe";
            Session.BirthDate = new DateTime(2020, 5, 5);
            // A fixed UTC time keeps the session date the same on every run, whatever the local
            // time zone.
            Session.TestDateTime = new DateTime(2023, 9, 30, 0, 0, 0, DateTimeKind.Utc);

            // Every numeric field gets a distinct value and the byte fields are non-empty, so each
            // field takes part in the serialized output.
            TestItems[0] = new SpirometryTest()
            {
                Session = Session,
                TestDate = DateTime.UtcNow,
                Type = SpirometryTestTypeEnum.BEST,
                Position = SpirometryTestPositionEnum.STANDING,
                TestSequenceNumber = 1,
                FVC = 2,
                SVC = 3,
                FEV1 = 4,
                FEV05 = 5,
                FEV3 = 6,
                FEV6 = 7,
                FEF25 = 8,
                FEF50 = 9,
                FEF75 = 10,
                FEF25_75 = 11,
                FIF50 = 12,
                FIF25_75 = 13,
                FIF2_1_2 = 14,
                FIVC = 15,
                FIV05 = 16,
                FIV1 = 17,
                FIV3 = 18,
                PEFR = 19,
                PEFT = 20,
                PIFR = 21,
                FET = 22,
                EOTV = 23,
                EXT_VOL = 24,
                RR = 25,
                MVV = 26,
                MTV = 27,
                BTPS = 28,
                PhysicianName = "James",
                MouthpieceID = "1111-1111",
                SamplesPerSecond = 31,
                Temperature = 29,
                O2Saturation = 30,
                GraphData = new byte[] { 26, 41, 62 },
            };
            // Only the first record gets extra details; the second is written without any.
            TestItems[0].SetExtraDetails(new byte[] { 46, 87, 15 });
            // Alternating fields are null here, so the round trip also covers absent values,
            // including null MouthpieceID and GraphData.
            TestItems[1] = new SpirometryTest()
            {
                Session = Session,
                TestDate = DateTime.UtcNow,
                Type = SpirometryTestTypeEnum.BEST,
                Position = SpirometryTestPositionEnum.STANDING,
                TestSequenceNumber = 1,

                FVC = null,
                SVC = 3,
                FEV1 = null,
                FEV05 = 5,
                FEV3 = null,
                FEV6 = 7,
                FEF25 = null,
                FEF50 = 9,
                FEF75 = null,
                FEF25_75 = 11,
                FIF50 = null,
                FIF25_75 = 13,
                FIF2_1_2 = null,
                FIVC = 15,
                FIV05 = null,
                FIV1 = 17,
                FIV3 = null,
                PEFR = 19,
                PEFT = null,
                PIFR = 21,
                FET = null,
                EOTV = 23,
                EXT_VOL = null,
                RR = 25,
                MVV = null,
                MTV = 27,
                BTPS = null,
                PhysicianName = "James",
                MouthpieceID = null,
                SamplesPerSecond = 31,
                Temperature = null,
                O2Saturation = 30,
                GraphData = null,
            };
        }


        [Test]
        public void ReadOffsetGreaterZero()
        {
            // When the local UTC offset is zero, the test returns early and passes without
            // asserting anything.
            if ((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes == 0)
                return;
            var obj = Session.CreateSpirometryTest();
            obj.TestDate = DateTime.UtcNow;
            // NUnit's Less(0, x) passes only when 0 < x, so a strictly positive offset is
            // expected.
            Assert.Less(0, obj.GetDateOffset());
        }

        [Test, Obsolete]
        public void ReadOldUnsetOffsetGreaterZero()
        {
            if ((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes == 0)
                return;
            var obj = Session.CreateSpirometryTest();
            obj.TestDate = DateTime.UtcNow;
            // Storing 0 must still give a positive value back, so a stored zero is not returned as
            // it is.
            obj.SetDateOffset(0);
            Assert.Less(0, obj.GetDateOffset());
        }

        [Test]
        public void GetRetrievesSetOffsetValue()
        {
            var obj = Session.CreateSpirometryTest();
            obj.TestDate = DateTime.UtcNow;
            // Any explicitly set non-zero offset, such as 600, must come back unchanged.
            obj.SetDateOffset(600);
            Assert.AreEqual(600, obj.GetDateOffset());
        }

        [Test]
        public void ConfirmTestItemsUnique()
        {
            byte[] bf1 = TestItems[0].WriteAsFile();
            byte[] bf2 = TestItems[1].WriteAsFile();
            // The two records differ in which fields are null, so equal bytes would mean the nulls
            // are lost in writing.
            Assert.IsTrue(!bf1.SequenceEqual(bf2), "The binary for TestItem's 0 and 1 are identical");
        }

        [TestCase(0)]
        [TestCase(1)]
        public void ConfirmBinaryAndBackIsEqual(int spiroTestIndex)
        {
            // Index 0 checks the fully populated record and index 1 the one with null fields.
            SpirometryTest obj = TestItems[spiroTestIndex];
            Assert.IsNotNull(obj);
            byte[] bf1 = obj.WriteAsFile();
            SpirometryTest result = Session.CreateSpirometryTest();
            result.PopulateFromFile(bf1);
            byte[] bf2 = result.WriteAsFile();
            // NUnit compares the two arrays element by element, so any field that doesn't survive
            // PopulateFromFile makes the bytes differ.
            Assert.AreEqual(bf1, bf2, "Binary doesn't rebuild the same as it unbuilds");
        }

        [TestCase(0)]
        [TestCase(1)]
        public void ConfirmCanReadEncrypted(int spiroTestIndex)
        {
            SpirometryTest obj = TestItems[spiroTestIndex];
            Assert.IsNotNull(obj);
            // The encrypted bytes go straight to PopulateFromFile, so this test requires it to
            // accept encrypted input.
            byte[] ef1 = BobsMethods.Misc.Encrypt(obj.WriteAsFile(), VALRARIX.Shared.GetKey(), true);
            SpirometryTest result = Session.CreateSpirometryTest();
            result.PopulateFromFile(ef1);
            byte[] ef2 = BobsMethods.Misc.Encrypt(result.WriteAsFile(), VALRARIX.Shared.GetKey(), true);
            // Only the decrypted bytes are compared, so the check does not depend on two
            // encryptions of equal data producing the same ciphertext.
            Assert.IsTrue(BobsMethods.Misc.Decrypt(ef1, VALRARIX.Shared.GetKey(), true).SequenceEqual(BobsMethods.Misc.Decrypt(ef2, VALRARIX.Shared.GetKey(), true)), "Binary doesn't rebuild the same as it unbuilds");
        }
    }
}
