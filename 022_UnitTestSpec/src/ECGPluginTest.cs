using DeviceInterfaces;
using Microsoft.Win32;
using NUnit.Framework;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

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

        /// <summary>
        /// Whether the client would offer the plug-in, asked in a fresh application domain: some
        /// plug-ins keep what their install check found for the whole process.
        /// </summary>
        internal static bool IsOfferedInFreshDomain(string plugin)
        {
            AppDomain domain = AppDomain.CreateDomain(plugin, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("plugin", Path.Combine(Out, plugin));
                domain.DoCallBack(IsOfferedHere);
                return (bool)domain.GetData("offered");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void IsOfferedHere()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            Type type = Assembly.LoadFrom((string)domain.GetData("plugin")).GetExportedTypes().Single(t => typeof(DeviceSoftware).IsAssignableFrom(t) && !t.IsAbstract);
            var software = (DeviceSoftware)type.GetConstructor(new[] { typeof(Func<string, string>), typeof(Func<string, string>), typeof(string), typeof(Action<int, string>) })
                .Invoke(new object[] { (Func<string, string>)(id => id), (Func<string, string>)(id => id), null, null });
            domain.SetData("offered", software.IsInstalled());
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

        /// <summary>
        /// touchECG keeps the user's display and filter choices in its user.config; after a test
        /// the tracked ones are carried into VALRARIX's configuration (with a dated backup), so the
        /// next start keeps them. Untracked settings are not carried; a broken file is reported.
        /// </summary>
        [Test]
        public void TouchECG_TrackedSettings_AreCarriedIntoTheConfiguration()
        {
            InstallTouchECG(true);
            var ecg = (TouchECGInterface.TECG)NewTest<ECG>(Load(TouchECGPlugin), TestTypeEnum.ECG);
            string folder = Path.Combine(Path.GetTempPath(), "touchecg-settings");
            Directory.CreateDirectory(folder);
            foreach (string old in Directory.GetFiles(folder)) File.Delete(old);
            string user = Path.Combine(folder, "user.config"), conf = Path.Combine(folder, "valrarix.conf");
            string Config(string leads, string other) => "<configuration><userSettings><Cardioline.Properties.Settings>"
                + "<setting name=\"LEADS_VIEW\" serializeAs=\"String\"><value>" + leads + "</value></setting>"
                + "<setting name=\"LANGUAGE\" serializeAs=\"String\"><value>" + other + "</value></setting>"
                + "</Cardioline.Properties.Settings></userSettings></configuration>";
            File.WriteAllText(user, Config("12x1", "de"));
            File.WriteAllText(conf, Config("3x4", "en"));

            ecg.ReplaceTrackedSettings(user, conf);

            Assert.AreEqual("12x1", ecg.GetDataToTrackFromConfig(conf)["LEADS_VIEW"]);
            StringAssert.Contains("<value>en</value>", File.ReadAllText(conf));
            Assert.AreEqual(3, Directory.GetFiles(folder).Length); // and the dated backup of valrarix.conf
            File.WriteAllText(user, "<configuration><userSettings>");
            Assert.Throws<DeviceException>(() => ecg.GetDataToTrackFromConfig(user));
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

        [Test]
        public void ECGPro_NotInstalled_IsNotOffered()
        {
            InstallECGPro(false);
            Assert.IsFalse(IsOfferedInFreshDomain(ECGProPlugin));
        }

        [Test]
        public void ECGPro_IsInstalled_StaysTrueWhenAskedAgain()
        {
            InstallECGPro(true);
            DeviceSoftware ecgPro = Load(ECGProPlugin);
            Assert.IsTrue(ecgPro.IsInstalled());
            Assert.IsTrue(ecgPro.IsInstalled());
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

        /// <summary>
        /// An ABPM recorder: the first perform programs it for the patient, the second, on the
        /// patient's return, reads it out with its report. Each perform first looks for the
        /// recorder's serial cable; with no serial port the user presses Skip. Where a port exists
        /// Mono stops that search at its WMI query, so the test cannot run there.
        /// </summary>
        [Test]
        public void ECGPro_ABPM_ProgramsTheRecorderThenReadsItOutWithItsReport()
        {
            Assume.That(SerialPort.GetPortNames(), Is.Empty, "a serial port: Mono has no WMI for the search of the recorder's cable");
            InstallECGPro(true);
            DeviceSoftware ecgPro = Load(ECGProPlugin);
            ecgPro.SaveSettings();
            File.Delete(Path.Combine(Devices, "s05Main", "Recorder.gdt")); // the recorder holds no patient
            var abpm = NewTest<ABPM>(ecgPro, TestTypeEnum.ABPM);

            Assert.IsTrue(PerformSkippingTheCableSearch(abpm));
            Assert.AreEqual(Test.StateEnum.NotDone, abpm.State);
            abpm.StartRecordingDateTime = abpm.TestDateTime; // as the client keeps the recording started
            Assert.IsTrue(PerformSkippingTheCableSearch(abpm));

            Assert.AreEqual(Test.StateEnum.Done, abpm.State);
            AssertPdf(abpm);
        }

        /// <summary>Perform, with Skip pressed in its window looking for the recorder's cable.</summary>
        static bool PerformSkippingTheCableSearch(Test test)
        {
            MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            Task skip = Task.Run(() => Assert.IsTrue(SpinWait.SpinUntil(() =>
            {
                try
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DeviceConnectionForm" && f.IsHandleCreated && f.Visible);
                    form?.BeginInvoke(new Action(() => click.Invoke(form.Controls.Find("skipLabel", true)[0], new object[] { EventArgs.Empty })));
                    return form != null;
                }
                catch (InvalidOperationException) { return false; } // the list changed while read
            }, 20000), "no search for the recorder"));
            bool performed = test.Perform();
            skip.Wait();
            return performed;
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

        #region 015 Norav

        const string NoravPlugin = "BraraTix.NoravInterface.dll";
        /// <summary>
        /// Norav's folder under Program Files, which Mono names "": the plug-in looks for its
        /// programs in "Norav Medical\PCECG" of the current directory, one folder of that name on
        /// Linux, and Mono starts them in "Norav Medical/PCECG" (it turns the backslashes of a
        /// working directory round). Like register-ecg.sh, the test links both to the stand-in's
        /// folder (with libc, since MONO_IOMAP would read the backslash as a separator). The
        /// plug-in starts the programs by name, so their folder is on PATH.
        /// </summary>
        static string[] NoravFolders => new[] { Path.Combine(Environment.CurrentDirectory, @"Norav Medical\PCECG"), Path.Combine(Environment.CurrentDirectory, "Norav Medical", "PCECG") };

        [DllImport("libc", SetLastError = true)]
        static extern int symlink(string target, string linkPath);
        [DllImport("libc", SetLastError = true)]
        static extern int unlink(string path);

        static void InstallNorav(bool installed)
        {
            string programs = Path.Combine(Devices, "Norav");
            foreach (string folder in NoravFolders)
            {
                unlink(folder);
                if (!installed) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(folder));
                Assert.AreEqual(0, symlink(programs, folder));
            }
            string path = Environment.GetEnvironmentVariable("PATH");
            if (installed && !path.Split(Path.PathSeparator).Contains(programs))
                Environment.SetEnvironmentVariable("PATH", programs + Path.PathSeparator + path);
        }

        [Test]
        public void Norav_NotInstalled_IsNotOffered()
        {
            InstallNorav(false);
            Assert.IsNull(Load(NoravPlugin));
        }

        [Test]
        public void Norav_Perform_ImportsTheRecording()
        {
            InstallNorav(true);
            var ecg = NewTest<ECG>(Load(NoravPlugin), TestTypeEnum.ECG);

            Assert.IsTrue(ecg.Perform());

            Assert.AreEqual(Test.StateEnum.Done, ecg.State);
            Assert.AreEqual("VX4711", new SCPInterface.SCP(ecg.DataFiles["scp"].Content).ID);
            AssertPdf(ecg);
            StringAssert.Contains(ecg.TestDateTime.ToLocalTime().ToString("yyyyMMddHHmmss"), Encoding.UTF8.GetString(ecg.DataFiles["xml"].Content));
        }

        [Test]
        public void Norav_HeightOutOfRange_IsReportedAndNothingStarts()
        {
            InstallNorav(true);
            var ecg = NewTest<ECG>(Load(NoravPlugin), TestTypeEnum.ECG);
            ecg.Height = 400;

            Assert.IsFalse(ecg.Perform());

            Assert.IsFalse(ecg.Validate(out DemographicEnum invalid));
            Assert.AreEqual(DemographicEnum.Height, invalid);
            Assert.AreEqual(0, ecg.DataFiles.Count);
        }

        #endregion

        #region 029 EldeRa

        const string EldeRaPlugin = "EldeRaInterface.dll", EldeRaKey = @"SOFTWARE\EldeRa";

        /// <summary>Where EldeRa's installer registers it (what register-ecg.sh writes).</summary>
        static void InstallEldeRa(bool installed)
        {
            if (!installed) { Registry.LocalMachine.DeleteSubKeyTree(EldeRaKey, false); return; }
            using (var key = Registry.LocalMachine.CreateSubKey(EldeRaKey)) key.SetValue("Path", Path.Combine(Devices, "EldeRa"));
        }

        static T NewEldeRaTest<T>(TestTypeEnum type) where T : Test
        {
            InstallEldeRa(true);
            var test = NewTest<T>(Load(EldeRaPlugin), type);
            test.Race = NationalityEnum.Caucasian;
            test.PackYears = 0;
            return test;
        }

        [Test]
        public void EldeRa_NotInstalled_IsNotOffered()
        {
            InstallEldeRa(false);
            Assert.IsNull(Load(EldeRaPlugin));
        }

        [Test]
        public void EldeRa_PerformECG_ImportsTheScp()
        {
            var ecg = NewEldeRaTest<ECG>(TestTypeEnum.ECG);

            Assert.IsTrue(ecg.Perform());

            Assert.AreEqual(Test.StateEnum.Done, ecg.State);
            Assert.AreEqual("VX4711", new SCPInterface.SCP(ecg.DataFiles["scp"].Content).ID);
            Assert.AreEqual(DateTime.Today, ecg.TestDateTime.ToLocalTime().Date);
            AssertPdf(ecg);
        }

        [Test]
        public void EldeRa_ReviewECG_TakesTheConfirmedECG()
        {
            var ecg = NewEldeRaTest<ECG>(TestTypeEnum.ECG);
            Assert.IsTrue(ecg.Perform());
            DateTime taken = ecg.TestDateTime;

            Assert.IsTrue(ecg.Review());

            StringAssert.StartsWith("Reviewed", ecg.Comments);
            Assert.AreEqual(taken, ecg.TestDateTime);
        }

        [Test]
        public void EldeRa_PerformSpirometry_ImportsTheSession()
        {
            var session = NewEldeRaTest<Spirometry>(TestTypeEnum.Spirometry);

            Assert.IsTrue(session.Perform());

            Assert.AreEqual(Test.StateEnum.Done, session.State);
            Assert.AreEqual(4, session.SpirometryTests.Count);
            Assert.AreEqual(SpirometryTestPositionEnum.Post, session.BestPostTest.Position);
            Assert.AreEqual(50 * 8, session.SpirometryTests[0].GraphData.Length);
            Assert.AreEqual(DateTime.Today, session.TestDateTime.ToLocalTime().Date);
            AssertPdf(session);
        }

        /// <summary>
        /// EldeRa's spirometry export: a session of another patient is refused and leaves the test
        /// as it was; a graph file not in the order of the tests is refused; a zero volume means
        /// the manoeuvre was not done. The session EldeRa keeps is edited, then opened again.
        /// </summary>
        [Test]
        public void EldeRa_SpirometryExport_Rules()
        {
            var session = NewEldeRaTest<Spirometry>(TestTypeEnum.Spirometry);
            Assert.IsTrue(session.Perform());
            string kept = Path.Combine(Devices, "EldeRa", "Sessions", "VX4711");
            string sessionFile = Path.Combine(kept, "Session.txt"), tests = Path.Combine(kept, "SpTest.txt"), graph = Path.Combine(kept, "SpGraph.txt");
            string[] original = { File.ReadAllText(sessionFile), File.ReadAllText(tests), File.ReadAllText(graph) };
            try
            {
                var rows = File.ReadAllLines(tests);
                var first = rows[1].Split('\t');
                first[9] = "0"; // FVC
                rows[1] = string.Join("\t", first);
                File.WriteAllLines(tests, rows);
                Assert.IsTrue(session.Review());
                Assert.IsNull(session.SpirometryTests.Single(t => t.TestSequenceNumber == 1).FVC);

                File.WriteAllText(sessionFile, original[0].Replace("\nVX4711\t", "\nVX4712\t"));
                session.Comments = "kept";
                Assert.IsFalse(session.Review());
                Assert.AreEqual("kept", session.Comments);

                File.WriteAllText(sessionFile, original[0]);
                var blocks = original[2].Split(new[] { "VX4711\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                File.WriteAllText(graph, "VX4711\r\n" + blocks[1] + "VX4711\r\n" + blocks[0] + string.Concat(blocks.Skip(2).Select(b => "VX4711\r\n" + b)));
                Assert.IsFalse(session.Review());
            }
            finally
            {
                File.WriteAllText(sessionFile, original[0]);
                File.WriteAllText(tests, original[1]);
                File.WriteAllText(graph, original[2]);
            }
        }

        [Test]
        public void EldeRa_HeightOutOfRange_IsReportedAndNothingStarts()
        {
            var ecg = NewEldeRaTest<ECG>(TestTypeEnum.ECG);
            ecg.Height = 120;

            Assert.IsFalse(ecg.Perform());

            Assert.IsFalse(ecg.Validate(out DemographicEnum invalid));
            Assert.AreEqual(DemographicEnum.Height, invalid);
            Assert.AreEqual(0, ecg.DataFiles.Count);
        }

        #endregion
    }
}
