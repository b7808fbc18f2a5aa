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
    /// The ECG plug-ins 003 (TouchECG), 004 (ECGpro), 015 (Norav) and 029 (EldeRa), loaded from out/
    /// as the client loads them, driving the stand-in vendor programs of stubs/devices (built into
    /// out/devices/; the tests install and register them as stubs/devices/register-ecg.sh does).
    /// </summary>
    class ECGPluginTest
    {
        static string Out => TestContext.CurrentContext.TestDirectory;
        static string Devices => Path.Combine(Out, "devices");

        /// <summary>
        /// As the client's loader: the plug-in's DeviceSoftware built through the
        /// (idToMedical, idFromMedical, diagnosticDirectory, log) constructor; null when IsInstalled
        /// says no, as the client then does not offer it.
        /// </summary>
        internal static DeviceSoftware Load(string plugin)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Out, plugin));
            Type type = assembly.GetExportedTypes().Single(t => typeof(DeviceSoftware).IsAssignableFrom(t) && !t.IsAbstract);
            var software = (DeviceSoftware)type.GetConstructor(new[] { typeof(Func<string, string>), typeof(Func<string, string>), typeof(string), typeof(Action<int, string>) })
                .Invoke(new object[] { (Func<string, string>)(id => "VX" + id), (Func<string, string>)(id => id.Substring(2)), null, (Action<int, string>)((priority, text) => TestContext.WriteLine(text)) });
            return software.IsInstalled() ? software : null;
        }

        internal static T NewTest<T>(DeviceSoftware software, TestTypeEnum type) where T : Test
        {
            var test = (T)software.CreateTest(type);
            test.ID = "4711";
            test.FirstName = "Anna";
            test.LastName = "Example";
            test.BirthDate = new DateTime(1970, 4, 3);
            test.Gender = SexEnum.Female;
            test.Height = 168;
            test.WeightKG = 64;
            return test;
        }

        static void AssertPdf(Test test) => Assert.AreEqual("%PDF", Encoding.ASCII.GetString(test.DataFiles["pdf"].Content, 0, 4));

        #region 003 TouchECG

        const string TouchECGPlugin = "TouchECGInterface.dll";
        static string TouchECGFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cardioline", "touchECG");
        static string TouchECGData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALRARIX", "TouchECGInterface");

        /// <summary>Where touchECG's installer puts it (what register-ecg.sh copies).</summary>
        static void InstallTouchECG(bool installed)
        {
            string exe = Path.Combine(TouchECGFolder, "touchECG.exe");
            if (!installed) { File.Delete(exe); return; }
            Directory.CreateDirectory(TouchECGFolder);
            File.Copy(Path.Combine(Devices, "touchECG", "touchECG.exe"), exe, true);
        }

        [Test]
        public void TouchECG_NotInstalled_IsNotOffered()
        {
            InstallTouchECG(false);
            Assert.IsNull(Load(TouchECGPlugin));
        }

        [Test]
        public void TouchECG_Perform_ImportsTheRecording()
        {
            InstallTouchECG(true);
            var ecg = NewTest<ECG>(Load(TouchECGPlugin), TestTypeEnum.ECG);

            Assert.IsTrue(ecg.Perform());

            Assert.AreEqual(Test.StateEnum.Done, ecg.State);
            Assert.AreEqual(DateTime.Today, ecg.TestDateTime.ToLocalTime().Date);
            Assert.AreEqual("VX4711", new SCPInterface.SCP(ecg.DataFiles["scp"].Content).ID);
            AssertPdf(ecg);
            Assert.IsTrue(File.Exists(Path.Combine(TouchECGData, "conf", "valrarix.conf")));
        }

        [Test]
        public void TouchECG_TooLongName_IsFlaggedAndNoRequestWritten()
        {
            InstallTouchECG(true);
            var ecg = NewTest<ECG>(Load(TouchECGPlugin), TestTypeEnum.ECG);
            ecg.LastName = new string('x', 25);
            string input = Path.Combine(TouchECGData, "gdt", "input");
            int requests = Directory.Exists(input) ? Directory.GetFiles(input).Length : 0;

            Assert.IsFalse(ecg.Perform());

            Assert.AreEqual(24, ecg.LastName.Length); // cut to touchECG's limit, and the user asked again
            Assert.AreEqual(requests, Directory.Exists(input) ? Directory.GetFiles(input).Length : 0);
        }

        #endregion

        #region 004 ECGpro

        const string ECGProPlugin = "ECGProInterface.dll", ECGProKey = @"SOFTWARE\AMEDTEC\S05";

        /// <summary>
        /// ECGpro's exchange files are in %TEMP%, which Linux does not set; and where its installer
        /// registers it (what register-ecg.sh writes).
        /// </summary>
        static void InstallECGPro(bool installed)
        {
            if (Environment.GetEnvironmentVariable("TEMP") == null)
                Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath().TrimEnd('/'));
            if (!installed) { Registry.LocalMachine.DeleteSubKeyTree(ECGProKey, false); return; }
            using (var key = Registry.LocalMachine.CreateSubKey(ECGProKey)) key.SetValue("Path", Path.Combine(Devices, "s05Main"));
        }

        [Test, Order(0)]
        public void ECGPro_NotInstalled_IsNotOffered()
        {
            InstallECGPro(false);
            Assert.IsNull(Load(ECGProPlugin));
        }

        [Test]
        public void ECGPro_SettingsThenPerform_ImportsTheECG()
        {
            InstallECGPro(true);
            DeviceSoftware ecgPro = Load(ECGProPlugin);
            File.Delete(Path.Combine(Devices, "s05Main", "Settings.cnf"));
            ecgPro.SaveSettings();
            var ecg = NewTest<ECG>(ecgPro, TestTypeEnum.ECG);

            Assert.IsTrue(ecg.Perform());

            Assert.AreEqual(Test.StateEnum.Done, ecg.State);
            Assert.AreEqual(DateTime.Today, ecg.TestDateTime.ToLocalTime().Date);
            Assert.AreEqual("VX4711", new SCPInterface.SCP(ecg.DataFiles["scp"].Content).ID);
            AssertPdf(ecg);
        }

        [Test]
        public void ECGPro_NoGender_IsReportedAndNoRequestWritten()
        {
            InstallECGPro(true);
            var ecg = NewTest<ECG>(Load(ECGProPlugin), TestTypeEnum.ECG);
            ecg.Gender = null;
            string request = Environment.ExpandEnvironmentVariables(@"%TEMP%/AmedTecInput.gdt");
            File.Delete(request);

            Assert.IsFalse(ecg.Perform());

            Assert.IsFalse(ecg.Validate(out DemographicEnum invalid));
            Assert.AreEqual(DemographicEnum.Gender, invalid);
            Assert.IsFalse(File.Exists(request));
        }

        #endregion
    }
}
