/*
 * Drives an external spirometry program through GDT files exchanged in a folder under the temp
 * directory. IsInstalled must run first: it finds the executable through the 32-bit uninstall
 * registry and stores it in the static RunPath, which StartProcess and Version need. Run validates
 * the test, archives old output files, writes the input GDT, and attaches to or starts the
 * program. It then blocks until the program's window closes and the process exits, reads the
 * single output file and fills the test through PopulateResultsFromGDTs. One directory serves as
 * the input, output and PDF folder.
 */
namespace BraraTix.BlueCherryInterface
{
    using BobsMethods;
    using DeviceInterfaces;
    using GDTInterface;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using BraraTix.BlueCherryInterface.Properties;

    public class BlueCherry : DeviceSoftware
    {
        public static string BackupFilenamePrefix = "GerathermB";
        private const string PROCESS_FILENAME = "HealthManager.exe";
        private const string PROCESS_NAME = "HealthManager";
        public static string PatientDetailsFilenamePrefix = "GerathermP";
        /// <summary>
        /// These names are searched for here and are also written into the import settings given to
        /// the program when this class starts it. A program that is already running keeps whatever
        /// names it was started with.
        /// </summary>
        public static string InputGDTFilename = "input";
        public static string OutputGDTFilename = "output";
        private const string WATCHDOG_PROCESS_NAME = "BlueCherryStarter";
        private string _Version;
        /// <summary>
        /// Caches the outcome of IsInstalled, false included, for the life of this object.
        /// </summary>
        private bool? _IsInstalled;

        public BlueCherry(string prefix, string diagnosticDirectory = null, Action<int, string> log = null) : base(prefix, diagnosticDirectory, log)
        {
        }

        public BlueCherry(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null) : base(idToMedical, idFromMedical, diagnosticDirectory, log)
        {
        }

        /// <summary>
        /// Only spirometry is accepted. The returned test binds to the shared Instance, which is
        /// not necessarily this object.
        /// </summary>
        public override Test CreateTest(TestTypeEnum testType)
        {
            if (testType != TestTypeEnum.Spirometry)
            {
                throw new ArgumentException("BlueCherry only supports spirometry tests.", "testType");
            }
            return new BCSpirometry();
        }

        private static string ArchiveDirectory =>
            Path.Combine(DataDirectory, "Archived");

        private static string CallingSoftwareName =>
            "VALRARIX";

        /// <summary>
        /// A fixed folder under the user's temp path. The input, output and PDF directories all
        /// resolve here, with Archived beneath it.
        /// </summary>
        private static string DataDirectory =>
            Path.Combine(Path.GetTempPath(), "VALRARIX\\BlueCherry");

        /// <summary>
        /// Whatever the base lookup returns for this type, cast. It can be null, which the test
        /// constructor checks for.
        /// </summary>
        public static BlueCherry Instance =>
            (BlueCherry) DeviceSoftware.GetInstance(typeof(BlueCherry));

        public override bool IsInstalled()
        {
            if (this._IsInstalled != null)
            {
                return this._IsInstalled.Value;
            }
            // RunPath is static, so clearing it here affects every instance until a match is found
            // below.
            RunPath = null;
            // The 32-bit registry view is read, so entries written only under the 64-bit view are
            // not seen.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey uninstallKey = key.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                {
                    if (uninstallKey == null)
                    {
                        base.AddLog(2, "Couldn't get location of Blue Cherry (Uninstall key not found)");
                        this._IsInstalled = false;
                        return this._IsInstalled.Value;
                    }
                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        Guid guid;
                        // Only subkeys named as GUIDs are examined.
                        if (!Guid.TryParse(subKeyName, out guid))
                        {
                            continue;
                        }
                        using (RegistryKey entryKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            // This is an exact, case-sensitive string match on DisplayName. A
                            // missing value is null and is skipped.
                            if (!object.Equals(entryKey.GetValue("DisplayName"), "Blue Cherry"))
                            {
                                continue;
                            }
                            string path = (string) entryKey.GetValue("InstallLocation");
                            if (path == null)
                            {
                                continue;
                            }
                            string runPath = Path.Combine(path, "HealthManager.exe");
                            // An entry whose location lacks the executable is skipped rather than
                            // treated as an error, so a stale uninstall entry cannot win. The
                            // first entry that passes every check ends the search.
                            if (!File.Exists(runPath))
                            {
                                continue;
                            }
                            RunPath = runPath;
                            break;
                        }
                    }
                }
            }
            if (RunPath == null)
            {
                base.AddLog(2, "Couldn't get location of Blue Cherry");
                this._IsInstalled = false;
                return this._IsInstalled.Value;
            }
            else
            {
                this._IsInstalled = true;
                return this._IsInstalled.Value;
            }
        }

        public override bool IsOpen()
        {
            // Unlike GetProcess, this counts processes in every session, so another logged-in
            // user's copy makes it return true. The handles are disposed first, and the array
            // length still gives the count.
            Process[] processesByName = Process.GetProcessesByName("HealthManager");
            for (int i = 0; i < processesByName.Length; i++)
            {
                processesByName[i].Dispose();
            }
            return processesByName.Length != 0;
        }

        public override string Name =>
            "BlueCherry";

        public override string ID =>
            "BlueCherry";

        public static string OUTPUT_GDT_SEARCH_PATTERN =>
            (OutputGDTFilename + "*");

        public static string OutputGDTDirectory =>
            DataDirectory;

        public static string OutputPDFDirectory =>
            DataDirectory;

        public void PopulateResultsFromGDTs(List<MemoryStream> results, Test testMe, string outputFilePath)
        {
            // The first split section supplies the patient, so an empty list throws here.
            GDTPatient patient = new GDTPatient(results[0]);
            DateTime testDateTime = patient.TestDateTime;
            // The test's own time is kept unless it was never set (MinValue), in which case the
            // file's time is used. For example, a test stamped 10:15 keeps 10:15 whatever the file
            // says.
            DateTime time2 = (testMe.TestDateTime == DateTime.MinValue) ? patient.TestDateTime : testMe.TestDateTime;
            patient.FilePath = outputFilePath;
            patient.TestDateTime = time2;
            if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
            {
                // Overwrites any earlier diagnostic copy, so only the latest output is kept there.
                File.Copy(patient.FilePath, Path.Combine(IOManager.DiagnosticDirectory, OutputGDTFilename + ".gdt"), true);
            }
            testMe.PopulateFromGDT(patient);
            // Restores the file's own time after PopulateFromGDT, so the per-section parsing below
            // sees the patient as the file described it.
            patient.TestDateTime = testDateTime;
            foreach (MemoryStream stream in results)
            {
                if (IOManager.IsDiagnostic)
                {
                    base.AddLog(2, "*** result:");
                }
                if (IOManager.IsDiagnostic)
                {
                    base.AddLog(2, Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
            // Each section fills the formatted results and then the spirometry data. The cast
            // requires the test to be a Spirometry.
            foreach (MemoryStream stream in results)
            {
                GDTInterfaceExtensions.PopulateBlueCherryFormattedResults(patient, stream);
                GDTInterfaceExtensions.PopulateBlueCherrySpiroTest(patient, (Spirometry) testMe);
            }
        }

        /// <summary>
        /// Set only by IsInstalled. Null means the executable was not found or has not been
        /// searched for yet.
        /// </summary>
        public static string RunPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns false when the demographics fail validation or when zero or several output files
        /// are found, and true once the test is filled. Exceptions from starting the program or
        /// parsing the files propagate.
        /// </summary>
        internal bool Run(Test testMe, CommandType command)
        {
            Process proGeratherm = null;
            Process proWatchDog = null;

            // Polls every 300 ms. Refresh is needed because Process caches MainWindowHandle after
            // its first read. There is no timeout, so a program that never shows a window blocks
            // this thread.
            void WaitForWindowInitialise()
            {
                while (proGeratherm.MainWindowHandle == IntPtr.Zero)
                {
                    Thread.Sleep(300);
                    proGeratherm.Refresh();
                }
            }

            void WaitForTestToConclude()
            {
                // The loop ends once the main window handle is zero again, for example when that
                // window has closed.
                while (proGeratherm.MainWindowHandle != IntPtr.Zero)
                {
                    Thread.Sleep(300);
                    proGeratherm.Refresh();
                }
            }

            void ShowSplashOnExit()
            {
                // Shows a wait splash for the time between the window closing and the process
                // exiting. The output is read only after the process exits.
                using (MiniSplashManager.Create(Resources.splashIcon, "Please wait...", false, null, false, false))
                {
                    proGeratherm.WaitForExit();
                }
            }

            void WriteGDT()
            {
                GDTPatient patient = GDTPatient.CreateFrom(testMe, testMe.Software);
                patient.Version = "2.10";
                patient.DeviceMapping = "LUFU02";
                if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
                {
                    patient.WriteFile(Path.Combine(IOManager.DiagnosticDirectory, InputGDTFilename + ".gdt"), command, new KeyValuePair<ParameterType, object>[0]);
                }
                DateTime localTestDate = testMe.TestDateTime.ToLocalTime();
                // The command is chosen by date, not by the command argument, which only reaches
                // the diagnostic copy. A test dated yesterday is written as REVIEW, while a date
                // of today or an unset MinValue gives NEW_TEST.
                if (localTestDate.Date < DateTime.Today && testMe.TestDateTime != DateTime.MinValue)
                {
                    patient.WriteFile(INPUT_GDT_Path, CommandType.REVIEW, new KeyValuePair<ParameterType, object>[0]);
                    base.AddLog(2, "the input gdt was written as a review see input2.gdt in DiagnosticDirectory");
                }
                else
                {
                    patient.WriteFile(INPUT_GDT_Path, CommandType.NEW_TEST, new KeyValuePair<ParameterType, object>[0]);
                    base.AddLog(2, "the input gdt was written as a new test see input2.gdt in DiagnosticDirectory");
                }
                try
                {
                    // No overwrite is requested, so an existing copy or a missing diagnostic
                    // directory makes this fail. The failure is only logged.
                    File.Copy(INPUT_GDT_Path, Path.Combine(IOManager.DiagnosticDirectory, InputGDTFilename + "2.gdt"));
                }
                catch
                {
                    base.AddLog(2, "failed to copy the newer gdt file to the diagnostic directory");
                }
            }

            void StartBlueCherry()
            {
                proGeratherm = GetProcess(PROCESS_NAME);
                proWatchDog = GetProcess(WATCHDOG_PROCESS_NAME);
                // Settings are passed only when this code starts the program itself. A program
                // that is already running is reused as it is.
                if ((proGeratherm == null) && (proWatchDog == null))
                {
                    base.AddLog(2, "Neither Blue Cherry nor Watch Dog was running; need to start Blue Cherry");
                    bool adjustSettings = true;
                    proGeratherm = StartProcess(adjustSettings, true);
                }
                else if (proGeratherm == null)
                {
                    base.AddLog(2, "Only Watch Dog was running; confirm the start of Blue Cherry");
                    // Waits 3000 ms for the watchdog to launch the program on its own before
                    // starting one directly.
                    Thread.Sleep(0xbb8);
                    proGeratherm = GetProcess(PROCESS_NAME);
                    if (proGeratherm == null)
                    {
                        base.AddLog(2, "Watch Dog hasn't started Blue Cherry after 3 seconds; start it manually");
                        bool adjustSettings = true;
                        proGeratherm = StartProcess(adjustSettings, true);
                    }
                    else
                    {
                        base.AddLog(2, "Watch Dog successfully started Blue Cherry on its own");
                    }
                }
            }

            if (testMe == null)
            {
                throw new ArgumentNullException("testMe");
            }
            if (!(testMe is BCSpirometry))
            {
                throw new ArgumentException("Expects a Test object of type BCSpirometry.", "testMe");
            }
            base.AddLog(2, "BlueCherry.Run ({0})", new object[] { command });
            DemographicEnum enum2 = DemographicEnum.None;
            // The test is rejected if Validate fails or reports any exceeded field, even when
            // Validate returns true.
            if (!testMe.Validate(out enum2) || (enum2 != DemographicEnum.None))
            {
                MessageBox.Show(string.Format("BlueCherry Spirometry Software can't start a test with the specified demographics.The limit(s) exceeded are as follows:\n\n{0}", enum2), enum2.ToString());
                base.AddLog(1, "BlueCherry.Run({0}) should pass a BlueCherry-valid test");
                return false;
            }
            // The directories must exist before archiving lists them and before the input file is
            // written. Archiving runs before the program does, so afterwards the only file
            // matching the output pattern is the new one.
            CreateNecessaryDirectories();
            ArchivePreviousTests();
            WriteGDT();
            try
            {
                StartBlueCherry();
                WaitForWindowInitialise();
                WaitForTestToConclude();
                ShowSplashOnExit();
                List<MemoryStream> results = new List<MemoryStream>();
                string[] files = Directory.GetFiles(DataDirectory, OUTPUT_GDT_SEARCH_PATTERN);
                // More than one match means archiving left files behind. No match means the
                // program exited without writing any output.
                if (files.Length > 1)
                {
                    base.AddLog(1, "BlueCherryInterface is unable to determine the right output GDT file. Please ensure archiving was completed successfully.");
                    return false;
                }
                if (files.Length == 0)
                {
                    return false;
                }
                string outputFilePath = files[0];
                new GDTPatient(outputFilePath);
                results = GDTInterfaceExtensions.SplitBlueCherryGDTFile(outputFilePath);
                this.PopulateResultsFromGDTs(results, testMe, outputFilePath);
                // Each diagnostic read below catches its own exceptions, so a failed lookup only
                // adds a log line and the run still returns true.
                try
                {
                    foreach (KeyValuePair<string, DataFile> pair in testMe.DataFiles)
                    {
                        base.AddLog(2, string.Format(" DataFiles[\"{0}\"].Content.Length =  {1}", pair.Key, pair.Value.Content.Length));
                    }
                }
                catch (Exception exception)
                {
                    base.AddLog(2, string.Format("error getting DataFiles content: {0}", exception));
                }
                if (IOManager.IsDiagnostic)
                {
                    base.AddLog(2, string.Format("SpirometryTests.Count = {0}", ((Spirometry) testMe).SpirometryTests.Count));
                }
                try
                {
                    if (IOManager.IsDiagnostic)
                    {
                        base.AddLog(2, string.Format("BestPostTest = {0}", ((Spirometry) testMe).BestPostTest.TestSequenceNumber));
                    }
                }
                catch (Exception exception2)
                {
                    base.AddLog(2, string.Format("error getting BestPostTest: {0}", exception2));
                }
                try
                {
                    if (IOManager.IsDiagnostic)
                    {
                        base.AddLog(2, string.Format("BestPreTest = {0}", ((Spirometry) testMe).BestPreTest.TestSequenceNumber));
                    }
                }
                catch (Exception exception3)
                {
                    base.AddLog(2, string.Format("error getting BestPreTest: {0}", exception3));
                }
                return true;
            }
            finally
            {
                // Dispose releases the handles only; it does not end either process.
                if (proGeratherm != null)
                {
                    proGeratherm.Dispose();
                }
                if (proWatchDog != null)
                {
                    proWatchDog.Dispose();
                }
            }
        }

        private void CreateNecessaryDirectories()
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(DataDirectory))
            {
                Directory.CreateDirectory(DataDirectory);
            }
            if (!Directory.Exists(ArchiveDirectory))
            {
                Directory.CreateDirectory(ArchiveDirectory);
            }
        }

        private static Process StartProcess(bool adjustSettings, bool openUserInterface)
        {
            if (RunPath == null)
            {
                throw new InvalidOperationException("Cannot start Blue Cherry before running IsInstalled()");
            }
            // With both flags false, no process is started and null is returned.
            if (!adjustSettings && !openUserInterface)
            {
                return null;
            }
            string arguments = null;
            if (adjustSettings)
            {
                string settingsPath = Path.Combine(Path.GetTempPath(), CallingSoftwareName + "GBCImportSettings.xml");
                using (StreamWriter writer = new StreamWriter(settingsPath))
                {
                    // The resource is a composite format. Its placeholders receive, in order, the
                    // input directory, input name, output directory, output name and PDF
                    // directory, and all three directories here are the same folder.
                    writer.Write(Resources.ImportableSettings, new object[] { InputGDTDirectory, InputGDTFilename, OutputGDTDirectory, OutputGDTFilename, OutputPDFDirectory });
                }
                // For example, with the user interface requested, the arguments are -e followed by
                // the quoted settings path. Without it, -x is put in front.
                arguments = "-e \"" + settingsPath + "\"";
                if (!openUserInterface)
                {
                    arguments = "-x " + arguments;
                }
            }
            Process process = new Process();
            process.StartInfo.FileName = RunPath;
            if (arguments != null)
            {
                process.StartInfo.Arguments = arguments;
            }
            process.Start();
            return process;
        }

        private static Process GetProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            List<Process> sameSession = new List<Process>();
            // Only processes in the caller's session are kept, so other users' copies are ignored
            // and their handles disposed.
            int sessionId = Process.GetCurrentProcess().SessionId;
            for (int i = 0; i < processes.Length; i++)
            {
                if (processes[i].SessionId == sessionId)
                {
                    sameSession.Add(processes[i]);
                }
                else
                {
                    processes[i].Dispose();
                }
            }
            if (sameSession.Count == 1)
            {
                return sameSession[0];
            }
            if (sameSession.Count == 0)
            {
                return null;
            }
            // With several matches, the one with the earliest StartTime is kept and the rest are
            // disposed. For instance, of copies started at 09:00 and 09:05, the 09:00 one is
            // returned.
            Process oldest = sameSession[0];
            for (int i = 1; i < sameSession.Count; i++)
            {
                if (oldest.StartTime > sameSession[i].StartTime)
                {
                    oldest.Dispose();
                    oldest = sameSession[i];
                }
                else
                {
                    sameSession[i].Dispose();
                }
            }
            return oldest;
        }

        /// <summary>
        /// Each output file is renamed by patient and test time, for example
        /// Jane_Doe_05_03_2024_02_30.gdt. The HH format is 24-hour, so morning and afternoon runs
        /// get distinct names; a failed move, such as an existing target, deletes the file
        /// instead, so the output directory is always emptied.
        /// </summary>
        private static void ArchivePreviousTests()
        {
            string[] files = Directory.GetFiles(OutputGDTDirectory, OUTPUT_GDT_SEARCH_PATTERN);
            for (int i = 0; i < files.Length; i++)
            {
                new FileInfo(files[i]);
                GDTPatient patient = new GDTPatient(files[i]);
                string destFileName = Path.Combine(ArchiveDirectory, patient.FirstName + "_" + patient.LastName + "_" + patient.TestDateTime.ToString("dd_MM_yyyy_HH_mm") + ".gdt");
                try
                {
                    File.Move(files[i], destFileName);
                }
                catch
                {
                    File.Delete(files[i]);
                }
            }
        }

        public override string Vendor =>
            "Geratherm";

        public override string Version
        {
            get
            {
                // The value is cached only once a path is known. Before IsInstalled finds the
                // executable this returns null, and the next call tries again.
                if (this._Version == null)
                {
                    if (RunPath == null)
                    {
                        return null;
                    }
                    this._Version = MultiPartVersion.GetFileVersionString(RunPath);
                }
                return this._Version;
            }
        }

        /// <summary>
        /// Resolves to input.gdt inside the data folder while InputGDTFilename keeps its default.
        /// </summary>
        private static string INPUT_GDT_Path =>
            Path.Combine(InputGDTDirectory, InputGDTFilename + ".gdt");

        public static string InputGDTDirectory =>
            DataDirectory;

        public override TestTypeEnum[] TestTypes =>
            new TestTypeEnum[] { TestTypeEnum.Spirometry };
    }
}
