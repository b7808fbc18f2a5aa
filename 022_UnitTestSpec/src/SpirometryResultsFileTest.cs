using BraraTix.MIRSpiroInterface;
using DeviceInterfaces;
using NUnit.Framework;
using System;
using System.IO;
using WinSpiroPROInterface;

namespace UnitTestSpec
{
    /// <summary>
    /// How the spirometry plug-ins 017 and 018 read the .wsp files of MIR's programs into
    /// SpirometryTests, and which of them a session takes as its best pre and post tests.
    /// </summary>
    class SpirometryResultsFileTest
    {
        string Folder;

        [SetUp]
        public void CreateFolder() => Directory.CreateDirectory(Folder = Path.Combine(Path.GetTempPath(), "SpirometryResultsFileTest-" + Guid.NewGuid().ToString("N")));

        [TearDown]
        public void DeleteFolder() => Directory.Delete(Folder, true);

        string Write(string name, params string[] lines)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        static Spirometry Session(bool winSpiro)
        {
            if (winSpiro)
            {
                new WinSpiro("VX");
                return new WSpirometry { ID = "4711" };
            }
            new MIRSpiro("VX");
            return new MSpirometry { ID = "4711" };
        }

        static SpirometryTest Read(bool winSpiro, string path, Spirometry session)
        {
            return winSpiro ? (SpirometryTest)new WinSpiroXPSpirometryTest(path, (WSpirometry)session) : new MIRSpiroXPSpirometryTest(path, (MSpirometry)session);
        }

        [TestCase(true, "10:20:30"), TestCase(false, "10.20.30")]
        public void ResultsFile_GivesEachMeasureItsValue(bool winSpiro, string time)
        {
            Spirometry session = Session(winSpiro);
            string path = Write("Results.wsp", "SESSIONDATE\t05/03/2024", "SESSIONTIME\t" + time,
                "FVC\tL\t3.45", "FEV1\tL\t2.80", "FEV1/FVC\t%\t81.2", "PEF\tL/s\t7.10", "FEF2575\tL/s\t2.50",
                "FEF25\tL/s\t6.00", "FEV3\tL\t0", "FEV1/FEV6\t%\t84.0", "COMMENT\tnone");

            SpirometryTest test = Read(winSpiro, path, session);

            Assert.AreEqual(3.45f, test.FVC);
            Assert.AreEqual(2.80f, test.FEV1);
            Assert.AreEqual(81.2f, test.FEV1_FVC);
            Assert.AreEqual(7.10f, test.PEFR);
            Assert.AreEqual(2.50f, test.FEF25_75);
            Assert.AreEqual(6.00f, test.FEF25);
            Assert.AreEqual(84.0f, test.FEV1_FEV6);
            Assert.IsNull(test.FEV3, "0 means not measured");
            Assert.AreEqual(SpirometryTestPositionEnum.Pre, test.Position);
            Assert.AreEqual(SpirometryTestTypeEnum.Forced, test.Type);
            DateTime taken = new DateTime(2024, 3, 5, 10, 20, 30, DateTimeKind.Local).ToUniversalTime();
            Assert.AreEqual(taken, test.TestDate);
            Assert.AreEqual(taken, session.TestDateTime);
        }

        [TestCase(true, "10:20:30"), TestCase(false, "10.20.30")]
        public void ResultsFile_OfAnotherSessionIsRejected(bool winSpiro, string time)
        {
            Spirometry session = Session(winSpiro);
            session.TestDateTime = new DateTime(2024, 3, 5, 9, 0, 0, DateTimeKind.Utc);
            string path = Write("ResultsPostBd.wsp", "SESSIONDATE\t06/03/2024", "SESSIONTIME\t" + time, "FVC\tL\t3.45");

            Exception ex = Assert.Catch(() => Read(winSpiro, path, session));
            Assert.AreEqual(winSpiro ? WinSpiro.InvalidTimeMessage : MIRSpiro.InvalidTimeMessage, ex.Message);
        }

        [Test]
        public void WinSpiroSummary_OfAnotherPatientIsRejected()
        {
            Spirometry session = Session(true);
            string path = Write("SpiroResults.wsp", "ID\tVX0815", "BTPS\t1.09");

            Exception ex = Assert.Catch(() => Read(true, path, session));
            Assert.AreEqual(WinSpiro.InvalidIdMessage, ex.Message);
        }

        [TestCase(true), TestCase(false)]
        public void Summary_GivesTheSessionDetails(bool winSpiro)
        {
            Spirometry session = Session(winSpiro);
            string path = Write("SpiroResults.wsp", "ID\tVX4711", "PREDICTION EQUATIONS\tGLI 2012", "SERIAL\tMP-77", "BTPS\t1.09", "TEMPERATURE\t71.5\u00b0F");

            SpirometryTest summary = Read(winSpiro, path, session);

            Assert.AreEqual("MP-77", summary.MouthpieceID);
            Assert.AreEqual(1.09f, summary.BTPS);
            Assert.AreEqual(71.5f, summary.Temperature);
            Assert.AreEqual("GLI 2012", System.Text.Encoding.UTF8.GetString(session.GetExtraDetails()));
        }

        [TestCase(true, "10:20:30"), TestCase(false, "10.20.30")]
        public void BestPreAndPost_ComeFromTheValuesNotTheFileNames(bool winSpiro, string time)
        {
            Spirometry session = Session(winSpiro);
            string[] head = { "SESSIONDATE\t05/03/2024", "SESSIONTIME\t" + time };
            SpirometryTest programsBest = Read(winSpiro, Write("Results.wsp", head[0], head[1], "FVC\tL\t3.50", "FEV1\tL\t2.60"), session);
            SpirometryTest better = Read(winSpiro, Write("Results2ndBest.wsp", head[0], head[1], "FVC\tL\t3.40", "FEV1\tL\t2.90"), session);
            SpirometryTest post = Read(winSpiro, Write("ResultsPostBd.wsp", head[0], head[1], "FVC\tL\t3.00", "FEV1\tL\t2.00"), session);
            better.TestDate = programsBest.TestDate.AddSeconds(1);
            post.TestDate = programsBest.TestDate.AddSeconds(2);
            session.SpirometryTests.AddRange(new[] { programsBest, better, post });

            Assert.AreSame(better, session.BestPreTest);
            Assert.AreSame(post, session.BestPostTest);
        }
    }
}
