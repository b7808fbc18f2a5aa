using BraraTix.BenewareABPMInterface;
using BraraTix.BlueCherryInterface;
using DeviceInterfaces;
using GDTInterface;
using Microsoft.Win32;
using MireTro;
using NUnit.Framework;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UnitTestSpec
{
    /// <summary>
    /// The plug-ins 008 (Beneware ABPM), 009 (A&amp;D ABPM Data Manager), 025 (Veldano), 026 (Blue
    /// Cherry) and 027 (Huntleigh Dopplex DR4), loaded from out/ as the client loads them and
    /// registered as stubs/devices/register-more.sh does, against the stand-in programs built into
    /// out/devices/. UI Automation's stand-in shows an empty desktop, so the plug-ins that wait for
    /// the program's windows go on until the program closes.
    /// </summary>
    class DevicePluginTest
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string BlueCherryKey = "{6A5E8F44-0B3D-4C59-9D1E-3B7C2F1A0C26}";
        static string Devices => Path.Combine(TestContext.CurrentContext.TestDirectory, "devices");
        static string Tmp(string path) => Path.Combine(Path.GetTempPath(), path);

        [OneTimeSetUp]
        public void InstallStandIns()
        {
            // What register-more.sh does: the UI-Automation-driven programs under their names, the
            // Uninstall entries and the folder of the programs started by file name on PATH.
            string program = Path.Combine(Devices, "UIADriven", "UIADriven.exe");
            foreach (string copy in new[] { Path.Combine(Devices, "Beneware", "BeneABPMonitor.exe"), Path.Combine(Devices, "Huntleigh", "DR4.exe"), Path.Combine("ANDTools", "AND.Client.exe") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(program, copy, true);
                Process.Start("chmod", "+x \"" + copy + "\"").WaitForExit(); // found on PATH only when executable
            }
            SetUninstallEntry(BlueCherryKey, "Blue Cherry", Path.Combine(Devices, "BlueCherry"));
            SetUninstallEntry("Beneware ABPM", "Beneware ABPM", Path.Combine(Devices, "Beneware"));
            SetUninstallEntry("Dopplex DR4", "Dopplex DR4", Path.Combine(Devices, "Huntleigh"));
            Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ":" + Path.Combine(Devices, "Beneware") + ":" + Path.GetFullPath("ANDTools"));
        }

        static void SetUninstallEntry(string key, string displayName, string location)
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(Uninstall + key))
            {
                entry.SetValue("DisplayName", displayName);
                entry.SetValue("InstallLocation", location);
            }
        }

        /// <summary>
        /// As the client's loader: the plug-in's DeviceSoftware built through the
        /// (idToMedical, idFromMedical, diagnosticDirectory, log) constructor; null when not installed.
        /// </summary>
        static DeviceSoftware Load(string plugin, string diagnosticDirectory = null)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(TestContext.CurrentContext.TestDirectory, plugin));
            Type type = assembly.GetExportedTypes().Single(t => typeof(DeviceSoftware).IsAssignableFrom(t));
            var software = (DeviceSoftware)type.GetConstructor(new[] { typeof(Func<string, string>), typeof(Func<string, string>), typeof(string), typeof(Action<int, string>) })
                .Invoke(new object[] { (Func<string, string>)(id => "VX" + id), (Func<string, string>)(id => id.Substring(2)), diagnosticDirectory, (Action<int, string>)((priority, text) => TestContext.WriteLine(text)) });
            return software.IsInstalled() ? software : null;
        }

        static T NewTest<T>(DeviceSoftware software, TestTypeEnum type) where T : Test
        {
            var test = (T)software.CreateTest(type);
            test.ID = "4711";
            test.FirstName = "Anna";
            test.LastName = "Example";
            test.BirthDate = new DateTime(1970, 4, 3);
            test.Gender = SexEnum.Female;
            test.Height = 168;
            test.WeightKG = 64;
            test.Race = NationalityEnum.Caucasian;
            return test;
        }

        /// <summary>Runs Perform on a thread of its own (it may open dialogs); its result once it returns.</summary>
        static Thread StartPerform(Test test, Action<bool> result)
        {
            var thread = new Thread(() => result(test.Perform())) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>Answers the plug-in's instruction dialog with OK, as the user would.</summary>
        static void PressInstructionOK()
        {
            Assert.IsTrue(SpinWait.SpinUntil(() =>
            {
                try
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "InstructionForm" && f.IsHandleCreated && f.Visible);
                    form?.BeginInvoke(new Action(() => ((Button)form.AcceptButton).PerformClick()));
                    return form != null;
                }
                catch (InvalidOperationException) { return false; } // the list changed while read
            }, 20000), "no instruction dialog");
        }

        /// <summary>The running stand-in program started as this file (under mono, by its command line).</summary>
        static Process WaitForProgram(string file)
        {
            Process found = null;
            Assert.IsTrue(SpinWait.SpinUntil(() => (found = Process.GetProcesses().FirstOrDefault(p => CommandLine(p.Id).Contains(file))) != null, 20000), file + " was not started");
            return found;
        }

        static string CommandLine(int pid) => TextOf("/proc/" + pid + "/cmdline");

        /// <summary>The file's text; "" while it is missing, being written (a sharing violation) or not readable.</summary>
        static string TextOf(string file)
        {
            try { return File.ReadAllText(file); }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        [Test]
        public void Beneware_Perform_WritesTheRequestAndWaitsForTheProgramsWindowsUntilItCloses()
        {
            var test = NewTest<BABPM>(Load("BraraTix.BenewareABPMInterface.dll"), TestTypeEnum.ABPM);
            bool? performed = null;
            Thread perform = StartPerform(test, r => performed = r);
            PressInstructionOK();
            Process program = WaitForProgram("BeneABPMonitor.exe");

            var request = new GDTPatient(BABPM.InputGDTPath);
            Assert.AreEqual("VX4711", request.ID);
            Assert.AreEqual("BDM01", request.DeviceMapping);
            Assert.AreEqual("2.10", request.Version);
            Assert.IsTrue(perform.IsAlive);
            program.Kill();

            Assert.IsTrue(perform.Join(20000));
            Assert.IsFalse(performed);
            Assert.AreEqual(Test.StateEnum.NotDone, test.State);
        }

        [Test]
        public void ANDMedical_Perform_StartsTheProgramAndWaitsForItsWindowsUntilItCloses()
        {
            var test = NewTest<ABPM>(Load("BraraTix.ANDMedicalInterface.dll"), TestTypeEnum.ABPM);
            bool? performed = null;
            Thread perform = StartPerform(test, r => performed = r);
            PressInstructionOK();
            Process program = WaitForProgram("AND.Client.exe");
            Thread.Sleep(1000);
            Assert.IsTrue(perform.IsAlive);
            program.Kill();

            Assert.IsTrue(perform.Join(20000));
            Assert.IsFalse(performed);
            Assert.AreEqual(Test.StateEnum.NotDone, test.State);
        }

        [Test]
        public void Huntleigh_Perform_SendsThePatientAndWaitsForThePatientInformationDialog()
        {
            var test = NewTest<ABPM>(Load("BraraTix.HuntleighInterface.dll"), TestTypeEnum.ABPM);
            string request = Tmp(@"VALRARIX\Huntleigh\input.gdt");
            File.Delete(request);
            bool? performed = null;
            Thread perform = StartPerform(test, r => performed = r);
            Process program = WaitForProgram("DR4.exe");

            var patient = new GDTPatient(request);
            Assert.AreEqual("VX4711", patient.ID);
            Assert.AreEqual("Example", patient.LastName);
            Assert.AreEqual("BDM01", patient.DeviceMapping);
            Assert.AreEqual("6310", RecordType(request));
            program.Kill();

            Assert.IsTrue(perform.Join(20000));
            Assert.IsFalse(performed);
            Assert.IsFalse(test.DataFiles.ContainsKey("abi"));
        }

        [Test]
        public void Huntleigh_Review_OpensTheTestsAbiFileInTheProgram()
        {
            var test = NewTest<ABPM>(Load("BraraTix.HuntleighInterface.dll"), TestTypeEnum.ABPM);
            test.AddFile("abi", Encoding.ASCII.GetBytes("stand-in ABI test"));
            // An earlier review's longer file is replaced whole.
            Directory.CreateDirectory(Tmp(@"VALRARIX\Huntleigh"));
            File.WriteAllText(Tmp(@"VALRARIX\Huntleigh\DR4Review.abi"), "an earlier review's much longer ABI test");
            bool? reviewed = null;
            var review = new Thread(() => reviewed = test.Review()) { IsBackground = true };
            review.Start();
            Process program = WaitForProgram("DR4.exe");

            StringAssert.Contains("DR4Review.abi", CommandLine(program.Id));
            Assert.AreEqual("stand-in ABI test", File.ReadAllText(Tmp(@"VALRARIX\Huntleigh\DR4Review.abi")));
            program.Kill();

            Assert.IsTrue(review.Join(20000));
            Assert.IsFalse(reviewed);
        }

        /// <summary>
        /// Perform's last step, once DR4 has saved: its answer (DR4.gdt, naming the report it
        /// printed), the report and the test's .abi are taken. UI Automation's empty desktop ends a
        /// perform before, so the step runs on files of the test's own.
        /// </summary>
        [Test]
        public void Huntleigh_AddFilesAndFinish_StoresTheAbiAndTheReportDR4sGDTNames()
        {
            var test = NewTest<ABPM>(Load("BraraTix.HuntleighInterface.dll"), TestTypeEnum.ABPM);
            const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
            string folder = Tmp(@"VALRARIX\Huntleigh"), report = Path.Combine(folder, "ABI report.pdf");
            Directory.CreateDirectory(folder);
            test.GetType().GetField("DateOfStart", Own).SetValue(test, DateTime.UtcNow.AddSeconds(-1));
            File.WriteAllText(Path.Combine(folder, "DR4.gdt"), Gdt("80006310", "3000VX4711", "3101Example", "3102Anna", "6305" + report));
            File.WriteAllBytes(report, Encoding.ASCII.GetBytes("%PDF-1.4 ABI report"));
            File.WriteAllText(Path.Combine(folder, "test.abi"), "stand-in ABI test");
            test.GetType().GetField("newGDT", Own).SetValue(test, test.GetType().GetMethod("MakeGDTPatient", Own).Invoke(test, null));

            test.GetType().GetMethod("AddFilesAndFinish", Own).Invoke(test, null);

            Assert.AreEqual("stand-in ABI test", Encoding.ASCII.GetString(test.DataFiles["abi"].Content));
            Assert.AreEqual("%PDF-1.4 ABI report", Encoding.ASCII.GetString(test.DataFiles["pdf"].Content));
        }

        static string RecordType(string gdtFile) => File.ReadAllLines(gdtFile).First(line => line.Substring(3, 4) == "8000").Substring(7);

        [Test]
        public void BlueCherry_Perform_HandsThePatientToTheProgram_AndItsResultIsImported()
        {
            var software = (BlueCherry)Load("BraraTix.BlueCherryInterface.dll");
            var test = NewTest<Spirometry>(software, TestTypeEnum.Spirometry);
            string output = Path.Combine(BlueCherry.OutputGDTDirectory, "output.gdt");
            File.Delete(output);
            Thread perform = StartPerform(test, r => { });

            Assert.IsTrue(SpinWait.SpinUntil(() => File.Exists(output) && WaitForNoProgram("HealthManager.exe"), 30000), "Blue Cherry wrote no result");
            var request = new GDTPatient(Path.Combine(BlueCherry.InputGDTDirectory, "input.gdt"));
            Assert.AreEqual("VX4711", request.ID);
            Assert.AreEqual("LUFU02", request.DeviceMapping);
            // Mono gives no process a main window handle, so Run keeps waiting for Blue Cherry's window.
            Assert.IsTrue(perform.IsAlive);
            perform.Abort();

            var session = NewTest<Spirometry>(software, TestTypeEnum.Spirometry);
            software.PopulateResultsFromGDTs(GDTInterfaceExtensions.SplitBlueCherryGDTFile(output), session, output);
            Assert.AreEqual(2, session.SpirometryTests.Count);
            Assert.AreEqual(SpirometryTestPositionEnum.Pre, session.BestPreTest.Position);
            Assert.Greater(session.BestPostTest.FEV1, session.BestPreTest.FEV1);
            Assert.AreEqual(DateTime.Today, session.TestDateTime.ToLocalTime().Date);
            Assert.AreEqual("%PDF", Encoding.ASCII.GetString(session.DataFiles["pdf"].Content, 0, 4));
            Assert.AreEqual(Test.StateEnum.Done, session.State);
        }

        /// <summary>
        /// Results of one patient from the morning and the afternoon of one day are both archived.
        /// </summary>
        [Test]
        public void BlueCherry_ArchivesAMorningAndAnAfternoonResultOfOneDay()
        {
            const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Static;
            string archive = (string)typeof(BlueCherry).GetProperty("ArchiveDirectory", Own).GetValue(null);
            Directory.CreateDirectory(archive);
            foreach (string old in Directory.GetFiles(archive, "Anna_Example_05_03_2024_*")) File.Delete(old);
            File.WriteAllText(Path.Combine(BlueCherry.OutputGDTDirectory, "output-am.gdt"), Gdt("80006310", "30004711", "3101Example", "3102Anna", "620005032024", "6201023000"));
            File.WriteAllText(Path.Combine(BlueCherry.OutputGDTDirectory, "output-pm.gdt"), Gdt("80006310", "30004711", "3101Example", "3102Anna", "620005032024", "6201143000"));

            typeof(BlueCherry).GetMethod("ArchivePreviousTests", Own).Invoke(null, null);

            Assert.AreEqual(2, Directory.GetFiles(archive, "Anna_Example_05_03_2024_*").Length);
        }

        static bool WaitForNoProgram(string file) => !Process.GetProcesses().Any(p => CommandLine(p.Id).Contains(file));

        static string Gdt(params string[] fields) => string.Concat(fields.Select(f => (f.Length + 5).ToString("000") + f + "\r\n"));

        static string BlueCherryResults(string pdf, params string[] lines) => Gdt(new[] { "80006310", "30004711", "3101Example", "620005032024", "6201103000" }.Concat(lines.Select(l => "6220" + l)).Concat(pdf == null ? new string[0] : new[] { "6305" + pdf }).ToArray());

        [Test]
        public void BlueCherryResults_GiveTheBestBaseAndPost1Blows_PEFInLitresPerSecond()
        {
            var software = (BlueCherry)Load("BraraTix.BlueCherryInterface.dll");
            string pdf = Tmp("bluecherry-test.pdf"), file = Tmp("bluecherry-test.gdt");
            File.WriteAllText(pdf, "%PDF-1.4");
            string row(params string[] cells) => string.Concat(cells.Select(c => c.PadRight(12)));
            File.WriteAllText(file, BlueCherryResults(pdf,
                row("Stage", "Test", "FEV1", "PEF", "FVC"), new string('-', 60),
                row("Base", "1", "2.10", "5.00", "3.00"), row("Base", "+", "2.50", "6.10", "3.40"), row("Post1", "+", "2.90", "6.90", "3.60"),
                row("Index", "Base", "Post1"), new string('-', 36), row("PEF", "366 l/min", "414 l/min"))
                + BlueCherryResults(null, "Interpretation: normal"), Encoding.GetEncoding(28591));
            var session = NewTest<Spirometry>(software, TestTypeEnum.Spirometry);

            var records = GDTInterfaceExtensions.SplitBlueCherryGDTFile(file);
            software.PopulateResultsFromGDTs(records, session, file);

            Assert.AreEqual(2, records.Count);
            Assert.AreEqual(2, session.SpirometryTests.Count);
            Assert.AreEqual(2.5f, session.BestPreTest.FEV1);
            Assert.AreEqual(3.4f, session.BestPreTest.FVC);
            Assert.AreEqual(6.1f, session.BestPreTest.PEFR.Value, 1e-5);
            Assert.AreEqual(3.6f, session.BestPostTest.FVC);
            Assert.AreEqual(6.9f, session.BestPostTest.PEFR.Value, 1e-5);
            Assert.AreEqual(new DateTime(2024, 3, 5, 10, 30, 0), session.TestDateTime.ToLocalTime());
            Assert.IsTrue(session.DataFiles.ContainsKey("pdf"));
        }

        [Test]
        public void BlueCherryResults_WithoutAPost1Blow_LeaveTheSessionLikelyNotDone()
        {
            var software = (BlueCherry)Load("BraraTix.BlueCherryInterface.dll");
            string pdf = Tmp("bluecherry-test.pdf"), file = Tmp("bluecherry-test.gdt");
            File.WriteAllText(pdf, "%PDF-1.4");
            File.WriteAllText(file, BlueCherryResults(pdf, "Stage       Test        FEV1        PEF         FVC         ", new string('-', 60),
                "Base        +           2.50        6.10        3.40        "));
            var session = NewTest<Spirometry>(software, TestTypeEnum.Spirometry);

            software.PopulateResultsFromGDTs(GDTInterfaceExtensions.SplitBlueCherryGDTFile(file), session, file);

            Assert.AreEqual(1, session.SpirometryTests.Count);
            Assert.IsNull(session.BestPreTest.PEFR);
            Assert.AreEqual(Test.StateEnum.LikelyNotDone, session.State);
        }

        /// <summary>
        /// The report of three readings (21:30, 23:30 and 07:00) that Beneware gives back for a
        /// patient of this first name, with or without its interpretation.
        /// </summary>
        static string BenewareReport(string firstName, bool interpreted = true)
        {
            string file = Tmp("beneware-test.gdt");
            File.WriteAllText(file, Gdt(new[] { "80006310", "30004711", "3101Example", "3102" + firstName, "310303041970", "31102",
                "6220Beneware ABPM results", "6220Anna Example", "6220No, Date Time, SBP DBP, MBP, HR",
                "62201, 2024-03-05 21:30, 128 84, 99, 72", "62202, 2024-03-05 23:30, 110 70, 83, 60", "62203, 2024-03-06 07:00, 132 86, 101, 75" }
                .Concat(interpreted ? new[] { "6220", "6220Interpretation:", "6220Normal 24 hour blood pressure." } : new string[0]).ToArray()));
            return new ResultsReport(new GDTPatient(file)).Report;
        }

        [Test]
        public void BenewareResults_MakeAReportWithDayAndNightSummaries()
        {
            string report = BenewareReport("Anna");

            StringAssert.Contains("Total (2024-03-05 21:30 --> 2024-03-06 07:00)", report);
            StringAssert.Contains("SBP (mmHg)  110 (23:30) 123.33      132 (07:00) ", report);
            // Day readings: 21:30 and 07:00; night: 23:30 alone.
            StringAssert.Contains("HR (BPM)    72  (21:30) 73.50       75  (07:00) ", report);
            StringAssert.Contains("HR (BPM)    60  (23:30) 60.00       60  (23:30) ", report);
            StringAssert.Contains("Normal 24 hour blood pressure.", report);
        }

        [Test]
        public void BenewareResults_WithALongFirstNameStillMakeAReport()
        {
            string report = BenewareReport("Annabelle-Christina");

            StringAssert.Contains("First name: Annabelle-Christina", report);
        }

        [Test]
        public void BenewareResults_WithoutAnInterpretationStillMakeAReport()
        {
            string report = BenewareReport("Anna", interpreted: false);

            StringAssert.Contains("SBP (mmHg)  110 (23:30) 123.33      132 (07:00) ", report);
        }

        /// <summary>
        /// Veldano's two ini files, as register-more.sh writes them, in the working folder: Veldano
        /// opens "C:\…\x.ini", which MONO_IOMAP reads as that name but writes as "C:/…/x.ini", so
        /// the one is a link to the other.
        /// </summary>
        static string RegisterVeldano(string statusBar = "false", string windowSize = "2")
        {
            string exchange = Path.Combine(Devices, "Veldano", "Datatransfer");
            Directory.CreateDirectory(Path.Combine(exchange, "PDF"));
            foreach (string ini in new[] { "C:/Veldano/Spiro2000/Spiro2000.ini", "C:/ProgramData/Veldano/Veldano.ini" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ini)));
                Process.Start("ln", "-sfn \"" + Path.GetFullPath(ini) + "\" \"" + ini.Replace('/', '\\') + "\"").WaitForExit();
            }
            File.WriteAllText("C:/Veldano/Spiro2000/Spiro2000.ini", "[Environment]\r\nExternalPersonBrowserPath=" + Path.Combine(Devices, "Veldano", "PersonsAndStudies.exe")
                + "\r\nWindowStartupSize=" + windowSize + "\r\n[PDF_Image]\r\nActionName1=SAVING_SESSION\r\nActionEnabled1=1\r\nDestinationFolder1=" + Path.Combine(exchange, "PDF")
                + "\r\nAutoFileNaming1=1\r\nNameElement1_1=LASTNAMEFIRSTNAME\r\nNameElement2_1=PERSONID\r\nNameElement3_1=SESSIONDATEANDTIME\r\nNameElement4_1=\r\nImageFormat1=\r\n");
            string x = Path.Combine(exchange, "Input.xml"), g = Path.Combine(exchange, "Input.gdt");
            File.WriteAllText("C:/ProgramData/Veldano/Veldano.ini", "[UI]\nenable_statusbar=" + statusBar + "\ndefault_geometry=0\n[HIS]\ninput_files=, " + g + ", " + g + ", " + x
                + "\noutput_files=, " + Path.Combine(exchange, "Output.gdt") + ", " + Path.Combine(exchange, "Output.gdt") + ", " + Path.Combine(exchange, "Output.xml")
                + "\nauto_export_option=0\nexport_session_data=0\nsystem=3\n");
            return exchange;
        }

        [Test]
        public void Veldano_Perform_HandsThePatientToTheProgramAndWaitsForItsMeasurementWindow()
        {
            string exchange = RegisterVeldano(), diagnostic = Tmp("veldano-diagnostic");
            Directory.CreateDirectory(diagnostic);
            var test = NewTest<VeldanoSpirometry>(Load("MireTroInterface.dll", diagnostic), TestTypeEnum.Spirometry);
            string output = Path.Combine(exchange, "Output.xml");
            File.Delete(output);
            bool? performed = null;
            Thread perform = StartPerform(test, r => performed = r);
            Process program = WaitForProgram("PersonsAndStudies.exe");

            Assert.IsTrue(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(exchange, "Input.xml")), 20000), "Veldano did not take the request");
            StringAssert.Contains("N=\"PersonalID\" T=\"C\" V=\"VX4711\"", File.ReadAllText(Path.Combine(diagnostic, "Input.xml")));
            Assert.IsTrue(perform.IsAlive);
            Assert.IsTrue(SpinWait.SpinUntil(() => TextOf(output).EndsWith("</SpiroXML2>"), 20000), "Veldano wrote no session");
            program.Kill();

            Assert.IsTrue(perform.Join(20000));
            Assert.IsFalse(performed);
            Assert.AreEqual(0, test.SpirometryTests.Count);
            // The session as the plug-in imports it once Veldano closes: each blow under a number of its own.
            test.PopulateFromSpiroXML(new SpiroXML2(output));
            CollectionAssert.AreEquivalent(new[] { 1, 2, 3, 4 }, test.SpirometryTests.Select(blow => blow.TestSequenceNumber));
        }

        [Test]
        public void Veldano_Review_HandsTheSessionOverAsGDT3ThenGoesBackToXML()
        {
            string exchange = RegisterVeldano(), diagnostic = Tmp("veldano-diagnostic"), output = Tmp("veldano-output.xml");
            Directory.CreateDirectory(diagnostic);
            var test = NewTest<VeldanoSpirometry>(Load("MireTroInterface.dll", diagnostic), TestTypeEnum.Spirometry);
            File.WriteAllText(output, string.Format(VeldanoOutput, ""));
            test.PopulateFromSpiroXML(new SpiroXML2(output));
            bool? reviewed = null;
            var review = new Thread(() => reviewed = test.Review()) { IsBackground = true };
            review.Start();
            Process program = WaitForProgram("PersonsAndStudies.exe");

            // The program, reading "system=2" (GDT 3), took the GDT request; then Veldano is set back to XML.
            Assert.IsTrue(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(exchange, "Input.gdt")) && TextOf(@"C:\ProgramData\Veldano\Veldano.ini").Contains("\nsystem=3\n"), 20000));
            var request = new GDTPatient(Path.Combine(diagnostic, "Input.gdt"));
            Assert.AreEqual("VX4711", request.ID);
            Assert.AreEqual("3.00", request.Version);
            Assert.AreEqual("LUFU02", request.DeviceMapping);
            Assert.AreEqual(new DateTime(2024, 3, 5, 10, 0, 0), request.TestDateTime.ToUniversalTime());
            program.Kill();

            Assert.IsTrue(review.Join(20000));
            Assert.IsFalse(reviewed);
        }

        [Test]
        public void Veldano_SaveSettings_WritesTheIntegrationsSettingsIntoBothIniFiles()
        {
            RegisterVeldano(statusBar: "true", windowSize: "0");
            Load("MireTroInterface.dll").SaveSettings();

            string veldano = File.ReadAllText(@"C:\ProgramData\Veldano\Veldano.ini"), spiro = File.ReadAllText(@"C:\Veldano\Spiro2000\Spiro2000.ini");
            StringAssert.Contains("\nenable_statusbar=false\n", veldano);
            StringAssert.Contains("\nsystem=3\n", veldano);
            StringAssert.Contains("\r\nWindowStartupSize=2\r\n", spiro);
            StringAssert.Contains("\r\nNameElement3_1=SESSIONDATEANDTIME\r\n", spiro);
        }

        const string VeldanoOutput = "<SpiroXML2><E T=\"D\"><E N=\"Person\"><E>"
            + "<E N=\"PersonalID\" V=\"VX4711\"/><E N=\"LastName\" V=\"Example\"/><E N=\"FirstName\" V=\"Anna\"/><E N=\"BirthDate\" V=\"1970-04-03 00:00:00\"/>"
            + "<E N=\"Gender\" V=\"0\"/><E N=\"EthnicGroupID\" V=\"3\"/><E N=\"Session\"><E><E N=\"SessionTimeUTC\" V=\"2024-03-05 10:00:00\"/>"
            + "<E N=\"Data\"><E><E N=\"Height\" V=\"168\"/><E N=\"RefSetID\" V=\"20123\"/><E N=\"Comment\" V=\"fine\"/></E></E><E N=\"Signal\">"
            + "<E T=\"R\"><E T=\"C\" N=\"InstrumentInfo\" V=\"DeviceFullSerial=SN42;x\"/><E T=\"C\" N=\"StartTime\" V=\"2024-03-05 10:05:00\"/><E T=\"C\" N=\"Phase\" V=\"Pre Phase\"/><E T=\"C\" N=\"Order\" V=\"0\"/><E T=\"C\" N=\"Data\" V=\"0:5:9\"/></E>"
            + "<E T=\"R\"><E T=\"C\" N=\"StartTime\" V=\"2024-03-05 10:20:00\"/><E T=\"C\" N=\"Phase\" V=\"Post Phase\"/><E T=\"C\" N=\"Order\" V=\"0\"/>{0}</E>"
            + "</E></E></E></E></E></E></SpiroXML2>";

        [Test]
        public void VeldanoOutput_GivesThePatientAndEveryBlowWithItsPhase()
        {
            RegisterVeldano();
            var software = Load("MireTroInterface.dll");
            string file = Tmp("veldano-output.xml");
            File.WriteAllText(file, string.Format(VeldanoOutput, ""));
            var session = NewTest<VeldanoSpirometry>(software, TestTypeEnum.Spirometry);

            session.PopulateFromSpiroXML(new SpiroXML2(file));

            Assert.AreEqual("4711", session.ID);
            Assert.AreEqual(2, session.SpirometryTests.Count);
            Assert.AreEqual(SpirometryTestPositionEnum.Post, session.SpirometryTests[1].Position);
            Assert.AreEqual(1, session.SpirometryTests[0].TestSequenceNumber);
            Assert.AreEqual("SN42", ((SpiroXML2SpirometryTest)session.SpirometryTests[0]).DeviceSerialNumber);
            Assert.AreEqual(new DateTime(2024, 3, 5, 10, 5, 0), session.SpirometryTests[0].TestDate.ToLocalTime());
            Assert.AreEqual("fine", session.Comments);
            CollectionAssert.AreEqual(new[] { "xml" }, session.DataFiles.Keys);
        }

        [Test]
        public void VeldanoOutput_WithAFieldTwiceInOneBlow_IsRefused()
        {
            string file = Tmp("veldano-output.xml");
            File.WriteAllText(file, string.Format(VeldanoOutput, "<E T=\"C\" N=\"Phase\" V=\"Pre Phase\"/>"));
            Assert.Throws<InvalidDataException>(() => new SpiroXML2(file));
        }

        /// <summary>
        /// A reference set that the plug-in does not map, and a session without its time, still
        /// give a session, dated by its first blow.
        /// </summary>
        [Test]
        public void VeldanoOutput_WithoutSessionTimeOrAKnownReferenceSet_IsDatedByItsFirstBlow()
        {
            string file = Tmp("veldano-output.xml");
            File.WriteAllText(file, string.Format(VeldanoOutput, "").Replace("V=\"20123\"", "V=\"0\"").Replace("<E N=\"SessionTimeUTC\" V=\"2024-03-05 10:00:00\"/>", ""));

            var session = new SpiroXML2(file);

            Assert.AreEqual(SpiroXML2.PredictorEnum.None, session.Predictor);
            Assert.AreEqual(new DateTime(2024, 3, 5, 10, 5, 0), session.TestDateTime.ToLocalTime());
        }

        /// <summary>A patient whose race is unknown is handed to Veldano with the "other or mixed" reference set.</summary>
        [Test]
        public void VeldanoNewStudy_ForAnUnknownRace_TakesTheOtherOrMixedReferenceSet()
        {
            string file = Tmp("veldano-input.xml");

            new SpiroXML2(new PatientInfo { FirstName = "Anna", LastName = "Example", BirthDate = new DateTime(1970, 4, 3), Race = NationalityEnum.Unknown }, null).WriteNewStudy(file);

            StringAssert.Contains("<E N=\"RefSetID\" T=\"I\" V=\"201215\"/>", File.ReadAllText(file));
        }
    }
}
