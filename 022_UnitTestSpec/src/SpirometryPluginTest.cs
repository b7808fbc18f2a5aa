using DeviceInterfaces;
using Microsoft.Win32;
using NUnit.Framework;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnitTestSpec
{
    /// <summary>
    /// The spirometry plug-ins 017 (WinSpiro) and 018 (MIRSpiro), loaded from out/ as the client
    /// loads them, driving the stand-in vendor programs of stubs/devices (built into out/devices/).
    /// </summary>
    class SpirometryPluginTest
    {
        const string WinSpiroPlugin = "WinSpiroPROInterface.dll", MIRSpiroPlugin = "BraraTix.MIRSpiroInterface.dll";
        const string WspKey = @"SOFTWARE\WSP\VERS", MirKey = @"SOFTWARE\MIRSPIRO\VERS", MirUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MIR Spiro";
        static string Devices => Path.Combine(TestContext.CurrentContext.TestDirectory, "devices");

        /// <summary>What stubs/devices/register.sh registers, so the plug-ins find the stand-ins.</summary>
        static void Register()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(WspKey)) key.SetValue("Path", Path.Combine(Devices, "winspiroPRO"));
            using (var key = Registry.LocalMachine.CreateSubKey(MirUninstallKey))
            {
                key.SetValue("DisplayName", "Mir Spiro");
                key.SetValue("InstallLocation", Path.Combine(Devices, "MIRSpiro"));
            }
            Directory.CreateDirectory(Path.Combine(Devices, "MIRSpiro", "Data"));
            using (var key = Registry.LocalMachine.CreateSubKey(MirKey)) key.SetValue("Path", Path.Combine(Devices, "MIRSpiro", "Data"));
        }

        static void Unregister()
        {
            foreach (string key in new[] { WspKey, MirKey, MirUninstallKey })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        [OneTimeSetUp]
        public void RegisterStandIns() => Register();

        /// <summary>
        /// As the client's loader: the plug-in's DeviceSoftware built through the
        /// (idToMedical, idFromMedical, diagnosticDirectory, log) constructor; null when IsInstalled
        /// says no, as the client then does not offer it.
        /// </summary>
        static DeviceSoftware Load(string plugin)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(TestContext.CurrentContext.TestDirectory, plugin));
            Type type = assembly.GetExportedTypes().Single(t => typeof(DeviceSoftware).IsAssignableFrom(t));
            var software = (DeviceSoftware)type.GetConstructor(new[] { typeof(Func<string, string>), typeof(Func<string, string>), typeof(string), typeof(Action<int, string>) })
                .Invoke(new object[] { (Func<string, string>)(id => "VX" + id), (Func<string, string>)(id => id.Substring(2)), null, (Action<int, string>)((priority, text) => TestContext.WriteLine(text)) });
            return software.IsInstalled() ? software : null;
        }

        static Spirometry NewSession(DeviceSoftware software, double? height = 172)
        {
            var session = (Spirometry)software.CreateTest(TestTypeEnum.Spirometry);
            session.ID = "4711";
            session.FirstName = "Anna";
            session.LastName = "Example";
            session.BirthDate = new DateTime(1970, 4, 3);
            session.Gender = SexEnum.Female;
            session.Height = height;
            session.WeightKG = 64;
            return session;
        }

        static string ExchangeFolder(string plugin) => plugin == WinSpiroPlugin ? Path.Combine(Devices, "winspiroPRO") : Path.Combine(Devices, "MIRSpiro", "Data");

        [Test, Order(0)]
        [TestCase(WinSpiroPlugin), TestCase(MIRSpiroPlugin)]
        public void NotInstalled_IsNotOffered(string plugin)
        {
            Unregister();
            try
            {
                // Asked in a fresh domain, as a new client would: WinSpiro keeps what its install
                // check found for the whole process.
                Assert.IsFalse(ECGPluginTest.IsOfferedInFreshDomain(plugin));
            }
            finally
            {
                Register();
            }
        }

        [TestCase(WinSpiroPlugin), TestCase(MIRSpiroPlugin)]
        public void Perform_ImportsTheProgramsResultsAndPdf(string plugin)
        {
            Spirometry session = NewSession(Load(plugin));

            Assert.IsTrue(session.Perform());

            StringAssert.Contains("VX4711", File.ReadAllText(Path.Combine(ExchangeFolder(plugin), "Patient.srv")));
            Assert.AreEqual(4, session.SpirometryTests.Count);
            Assert.AreEqual(DateTime.Today, session.TestDateTime.ToLocalTime().Date);
            Assert.AreEqual(Test.StateEnum.Done, session.State);
            Assert.AreEqual("%PDF", Encoding.ASCII.GetString(session.DataFiles["pdf"].Content, 0, 4));
            Assert.AreEqual(72f, session.SpirometryTests[0].Temperature);
            Assert.AreEqual("Stand-in sample values", Encoding.UTF8.GetString(session.GetExtraDetails()));
        }

        /// <summary>
        /// The program reads dates with slashes and writes its values with dots, whatever the
        /// machine's culture.
        /// </summary>
        [TestCase(WinSpiroPlugin), TestCase(MIRSpiroPlugin), SetCulture("de-DE")]
        public void Perform_UnderACommaCulture_WritesSlashDatesAndReadsDotValues(string plugin)
        {
            Spirometry session = NewSession(Load(plugin));

            Assert.IsTrue(session.Perform());

            StringAssert.Contains("BIRTHDATE\t03/04/1970", File.ReadAllText(Path.Combine(ExchangeFolder(plugin), "Patient.srv")));
            Assert.Less(session.SpirometryTests[0].FVC.Value, 10f);
            Assert.AreEqual(1.09f, session.SpirometryTests[0].BTPS);
        }

        [TestCase(WinSpiroPlugin), TestCase(MIRSpiroPlugin)]
        public void Review_ReplacesTheReportAndKeepsTheTests(string plugin)
        {
            Spirometry session = NewSession(Load(plugin));
            Assert.IsTrue(session.Perform());
            File.Delete(Path.Combine(ExchangeFolder(plugin), "SpiroResults.pdf"));

            Assert.IsTrue(session.Review());

            Assert.AreEqual(4, session.SpirometryTests.Count);
            Assert.IsTrue(File.Exists(Path.Combine(ExchangeFolder(plugin), "SpiroResults.pdf")));
            // The program is asked for the reviewed session, not a new one.
            StringAssert.Contains("SESSIONTIME\t" + session.TestDateTime.ToLocalTime().ToString("HH:mm:ss"), File.ReadAllText(Path.Combine(ExchangeFolder(plugin), "Patient.srv")));
        }

        [TestCase(WinSpiroPlugin), TestCase(MIRSpiroPlugin)]
        public void MissingHeight_IsReportedAndNoTestStarts(string plugin)
        {
            Spirometry session = NewSession(Load(plugin), height: null);
            string request = Path.Combine(ExchangeFolder(plugin), "Patient.srv");
            File.Delete(request);

            Assert.IsFalse(session.Validate(out DemographicEnum invalid));
            Assert.AreEqual(DemographicEnum.Height, invalid);
            Assert.IsFalse(session.Perform());
            Assert.IsFalse(File.Exists(request));
        }
    }
}
