using Microsoft.Win32;
using NUnit.Framework;
using SolsaRix;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace UnitTestSpec
{
    /// <summary>
    /// The Best Practice library (001 SolsaRix) against the stand-in Best Practice
    /// (stubs/devices/BestPractice, built into out/devices/BestPractice/) and its BPDevice library
    /// (stubs/BPDevice, out/BPDevice.dll), registered as register-ecg.sh does.
    /// </summary>
    class BestPracticeTest
    {
        const string BPKey = @"SOFTWARE\Best Practice Software";
        internal static string BPFolder => Path.Combine(TestContext.CurrentContext.TestDirectory, "devices", "BestPractice");
        internal static string DeviceFolder => Path.Combine(BPFolder, "Device");

        internal static void Register(bool installed)
        {
            using (RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                hklm32.DeleteSubKeyTree(BPKey, false);
                if (!installed) return;
                using (RegistryKey general = hklm32.CreateSubKey(BPKey + @"\Best Practice\General"))
                    general.SetValue("EXEPath", BPFolder);
            }
        }

        [OneTimeSetUp]
        public void RegisterBestPractice()
        {
            Register(true);
            if (Directory.Exists(DeviceFolder)) Directory.Delete(DeviceFolder, true);
        }

        [Test]
        public void IsInstalled_ReadsBestPracticesVersion()
        {
            Assert.IsTrue(BestPractice.IsInstalled);
            Assert.AreEqual("1.11.1.0", BestPractice.Version);
        }

        /// <summary>IsInstalled is worked out once per process, so a fresh application domain asks.</summary>
        [Test]
        public void NotInstalled_IsSaid()
        {
            Register(false);
            AppDomain domain = AppDomain.CreateDomain("NotInstalled", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("installed", BestPractice.IsInstalled));
                Assert.AreEqual(false, domain.GetData("installed"));
            }
            finally
            {
                AppDomain.Unload(domain);
                Register(true);
            }
        }

        [Test]
        public void Integrate_RegistersTheProgramInTheTestsMenuUntilDisintegrated()
        {
            string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "LORVEMEX.exe");

            BestPractice.Integrate(Test.TypeEnum.ECG, exe);
            Assert.IsTrue(BestPractice.IsIntegrated(Test.TypeEnum.ECG, exe));
            Assert.IsFalse(BestPractice.IsIntegrated(Test.TypeEnum.Spirometry, exe));

            BestPractice.Disintegrate(Test.TypeEnum.ECG, exe);
            Assert.IsFalse(BestPractice.IsIntegrated(Test.TypeEnum.ECG, exe));
        }

        /// <summary>
        /// Best Practice starts an ECG for its open patient; the integration hands the patient to
        /// the device program's handler, saves the two files it returns zipped into Best Practice
        /// and, once Best Practice has the test, concludes and removes the files.
        /// </summary>
        [Test]
        public void RunIntegration_SavesTheDeviceTestIntoBestPractice()
        {
            using (var bp = Process.Start(Path.Combine(BPFolder, "Best Practice.EXE"),
                "/test:ECG /user:drwho /patient:1234 /title:Ms /first:Anna /last:Example /dob:1970-04-03 /height:168.4 /weight:64 /smoking:ExSmoker /ethnicity:Australian /gender:Female"))
                bp.WaitForExit();
            string pdf = Path.Combine(Path.GetTempPath(), "bp-test.pdf"), scp = Path.Combine(Path.GetTempPath(), "bp-test.scp");
            File.WriteAllText(pdf, "%PDF-1.4");
            File.WriteAllText(scp, "SCP");
            Test started = null;
            List<Test> concluded = null;
            string message = null;
            BestPractice.ShowMessageDelegate = (text, heading) => message = heading + ": " + text;

            Exception error = BestPractice.RunIntegration(template =>
            {
                started = template;
                template.DataFiles = new List<string> { pdf, scp };
                template.DeviceSoftware = "TouchECG";
                template.TestDateTime = new DateTime(2024, 3, 5, 9, 30, 0, DateTimeKind.Utc);
                return new List<Test> { template };
            }, tests => concluded = tests);

            Assert.IsNull(error);
            Assert.AreEqual("1234", started.EMRID);
            Assert.AreEqual(Test.TypeEnum.ECG, started.Type);
            Assert.AreEqual(168, started.Height);
            Assert.AreEqual(Test.SmokingStatusEnum.ExSmoker, started.SmokingStatus);
            Assert.AreEqual(Test.GenderEnum.Female, started.Gender);
            Assert.AreSame(started, concluded.Single());
            StringAssert.StartsWith("Import successful: Imported electrocardiogram for Anna Example", message);
            XElement record = XElement.Load(Directory.GetFiles(Path.Combine(DeviceFolder, "Saved"), "*.xml").Single());
            StringAssert.Contains("Device software: TouchECG", record.Element("Comment").Value);
            StringAssert.EndsWith("file type: ZIP", record.Element("Comment").Value);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(DeviceFolder, "Saved", (string)record.Attribute("Image"))))
                CollectionAssert.AreEquivalent(new[] { "bp-test.pdf", "bp-test.scp" }, zip.Entries.Select(e => e.Name));
            Assert.IsFalse(File.Exists(pdf) || File.Exists(scp));
            Assert.IsFalse(File.Exists(Path.Combine(DeviceFolder, "CurrentTest.xml")));
        }

        /// <summary>
        /// A patient with no spirometry yet, in a time zone west of UTC, is still described.
        /// </summary>
        [Test]
        public void Spirometry_ToString_WithOffsetWestOfUtcAndNoLastTest()
        {
            var spirometry = new Spirometry { LastTestAddedDateTimeOffset = -300 };
            StringAssert.Contains("Has post tests: False", spirometry.ToString());
        }
    }
}
