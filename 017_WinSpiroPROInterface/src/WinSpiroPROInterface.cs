/*
 * Drives an external spirometry program for one session: the patient's details are written to an
 * input file in the program's install folder, and the program is started and waited on. If a copy
 * is already open in this login session, it is brought forward and waited on instead. Its result
 * files are then read back into the session. IsInstalled must run first, because it finds the
 * executable and sets the static RunPath and InstallFolder that every path property and Run rely
 * on. WinSpiroXP turns patient details into the input file. Diagnostic prefixes log lines with the
 * name of the first DeviceSoftware subclass in this assembly.
 */
using BobsMethods;
using DeviceInterfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;


namespace WinSpiroPROInterface {
    
    public class WinSpiro : DeviceSoftware {
        private const string PROCESS_NAME = "winspiroPRO";
        private const string PROCESS_FILENAME = "winspiroPRO.exe";

        
        /// <summary>
        /// Cached file version of the executable, filled on the first Version read after RunPath is
        /// known.
        /// </summary>
        private string _Version;

        
        /// <summary>
        /// Cached result of IsInstalled for this instance: null until the first call, after which
        /// the registry and file checks are not repeated, even when the answer was false.
        /// </summary>
        private bool? _IsInstalled;

        
        /// <summary>
        /// Shared by all instances and built once, on the first read of OutputFilePaths.
        /// </summary>
        private static string[] _OutputFilePaths;

        
        /// <summary>
        /// Set only by SetRunPath, and only to a file that existed at that moment; static, so once
        /// any instance finds the executable every instance sees it.
        /// </summary>
        public static string RunPath { get; private set; } = null;

        
        /// <summary>
        /// Folder of the executable; input, settings and output paths are all combined with it, and
        /// Path.Combine throws while it is still null.
        /// </summary>
        public static string InstallFolder { get; private set; }

        public static string InputWSPPath {
            get {
                return Path.Combine(InstallFolder, "Patient.srv");
            }
        }

        /// <summary>
        /// Run reads this array by position: entries 0 to 3 are single-effort result files, 4 the
        /// session summary and 5 the PDF report. It is built once from InstallFolder, so a later
        /// change of folder does not reach it.
        /// </summary>
        public static string[] OutputFilePaths {
            get {
                if (_OutputFilePaths == null) {
                    _OutputFilePaths = new string[] { Path.Combine(InstallFolder, "Results.wsp"), Path.Combine(InstallFolder, "Results2ndBest.wsp"), Path.Combine(InstallFolder, "Results3rdBest.wsp"), Path.Combine(InstallFolder, "ResultsPostBd.wsp"), Path.Combine(InstallFolder, "SpiroResults.wsp"), Path.Combine(InstallFolder, "SpiroResults.pdf") };
                }

                return _OutputFilePaths;
            }
        }

        public static string SettingsPath {
            get {
                return Path.Combine(InstallFolder, "WS_init.ini");
            }
        }

        public static string OutputPDFPath {
            get {
                return Path.Combine(InstallFolder, "SpiroResults.pdf");
            }
        }

        public static readonly string InvalidTimeMessage = "Invalid session time specified. Please create a new spirometry test session to proceed";

        public static readonly string InvalidIdMessage = "WinSpiro Patient ID in specified file does not match session patient ID.";

        public override TestTypeEnum[] TestTypes {
            get {
                return new TestTypeEnum[1] { TestTypeEnum.Spirometry };
            }
        }

        public override string ID {
            get {
                return "WinSpiro";
            }
        }

        public override string Name {
            get {
                return "WinSpiroPRO";
            }
        }

        public override string Vendor {
            get {
                return "MIR";
            }
        }

        /// <summary>
        /// Returns null without caching while RunPath is unset, so a read after IsInstalled can
        /// still fill the cache.
        /// </summary>
        public override string Version {
            get {
                if (_Version == null) {
                    if (RunPath == null) {
                        return null;
                    }

                    _Version = MultiPartVersion.GetFileVersionString(RunPath);
                }

                return _Version;
            }
        }

        /// <summary>
        /// Hides the base Instance with one typed as WinSpiro by casting what GetInstance returns
        /// for this type.
        /// </summary>
        public new static WinSpiro Instance {
            get {
                return (WinSpiro)GetInstance(typeof(WinSpiro));
            }
        }

        public WinSpiro(string prefix, string diagnosticDirectory = null, Action<int, string> log = null)
            : base(prefix, diagnosticDirectory, log) {
        }

        public WinSpiro(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null)
            : base(idToMedical, idFromMedical, diagnosticDirectory, log) {
        }

        /// <summary>
        /// Returns true only when a PDF report written during this run was found and attached to
        /// the test. New efforts from the result files are appended to SpirometryTests with rising
        /// sequence numbers. Review mode also writes the session date and time into the input file.
        /// Errors while the program runs, or while reading result files, are logged and give false,
        /// apart from the mismatch messages tolerated below.
        /// </summary>
        internal bool Run(Test test, CommandTypeEnum command) {
            Diagnostic.Log("{0} {1}", "Run", command);
            DemographicEnum demographicIssue = default(DemographicEnum);
            bool reviewMode = false;
            if (command == CommandTypeEnum.Review) {
                reviewMode = true;
            }

            if (test == null) {
                throw new ArgumentNullException("test");
            }

            // The local functions below capture wSpirometry, which is checked for null before
            // either is called.
            WSpirometry wSpirometry = test as WSpirometry;

            bool testDateNotSet() {
                return wSpirometry.LastTestDate == DateTime.MinValue;
            }

            bool testIsMoreRecent(SpirometryTest spiroTest) {
                return spiroTest.TestDate > wSpirometry.LastTestDate;
            }

            if (wSpirometry == null) {
                throw new ArgumentException("Expects a Test object of type WSpirometry.", "test");
            }

            // Only raises LastTestDate, with MinValue meaning unset; e.g. tests dated 09:00 and
            // 09:05 leave 09:05, so efforts added later can be dated after every existing one.
            foreach (SpirometryTest spiroTest in wSpirometry.SpirometryTests) {
                if (testDateNotSet()) {
                    wSpirometry.LastTestDate = spiroTest.TestDate;
                }
                else if (testIsMoreRecent(spiroTest)) {
                    wSpirometry.LastTestDate = spiroTest.TestDate;
                }

            }

            // A failed validation and a reported demographic issue both stop the run before any
            // file is written.
            if (!test.Validate(out demographicIssue) || demographicIssue != DemographicEnum.None) {
                Diagnostic.Log("should pass a winspiroPRO-valid test, invalid demographic: {0}", demographicIssue);
                return false;
            }

            WinSpiroXP newXPStudy = new WinSpiroXP(test, test.Software);
            // When a diagnostic directory is configured, a copy of the input file is written there
            // under the same file name.
            if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory)) {
                newXPStudy.WriteStudy(Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(InputWSPPath)), reviewMode);
            }

            // Replaces the input file the program reads when it starts.
            newXPStudy.WriteStudy(InputWSPPath, reviewMode);
            Process process = null;
            // Each entry is {path, exists flag (unused here), FileInfo or null}; FileInfo is
            // captured only after the program closes.
            List<object[]> outputFiles = OutputFilePaths.Select(s => new object[] { s, false, null }).ToList<object[]>();
            // Taken before the program starts; the PDF counts only if last written at or after
            // this moment, so a report left by an earlier session is not attached.
            DateTime nowDate = DateTime.Now;
            try {
                // GetProcess only returns an instance from this login session; the finally block
                // disposes whichever process ends up here.
                process = GetProcess();
                if (process == null) {
                    process = new Process();
                    process.StartInfo.FileName = RunPath;
                    process.StartInfo.Arguments = "/X";
                    process.Start();
                    // Blocks until the program exits. An instance already open is brought forward
                    // and waited on the same way.
                    process.WaitForExit();
                }
                else if (!Win32.BringToFront(process.MainWindowHandle)) {
                    // A Win32Exception built without arguments carries the last Win32 error and
                    // its message, which the catch below writes to the log.
                    throw new Win32Exception();
                }
                else {
                    process.WaitForExit();
                }

                // FileInfo is recorded only for files present after the program closed; a null
                // entry makes every later step skip that file.
                foreach (object[] outputFile in outputFiles) {
                    string outputPath2 = (string)outputFile[0];
                    if (System.IO.File.Exists(outputPath2)) {
                        outputFile[2] = new FileInfo(outputPath2);
                    }
                }
            }
            catch (Exception ex) {
                base.AddLog(1, ex.Message);
                return false;
            }
            finally {
                process?.Dispose();
            }

            // Starts from the highest existing TestSequenceNumber, or 0 for an empty list; e.g.
            // existing 1, 2 and 3 make the next added efforts 4, 5 and so on.
            int sequence = 0;
            if (wSpirometry.SpirometryTests.Count > 0) {
                sequence = wSpirometry.SpirometryTests.OrderByDescending((SpirometryTest spiroTest) => spiroTest.TestSequenceNumber).FirstOrDefault()
                    .TestSequenceNumber;
            }

            // Only the first four output files, the three best pre results and the post result,
            // are read as single efforts.
            for (int k = 0; k < 4; k++) {
                if (outputFiles[k][2] == null) {
                    continue;
                }

                string outputPath2 = (string)outputFiles[k][0];
                try {

                    WinSpiroXPSpirometryTest tempTest = new WinSpiroXPSpirometryTest(outputPath2, (WSpirometry)test);
                    // When the session has a latest date, each added effort is dated one second
                    // after it, e.g. 10:00:00 gives 10:00:01 then 10:00:02, keeping new efforts in
                    // order; otherwise the date parsed from the file stands.
                    if (wSpirometry.LastTestDate != DateTime.MinValue) {
                        tempTest.TestDate = wSpirometry.LastTestDate.AddSeconds(1.0);
                    }

                    bool hasMatch(SpirometryTest _test) {
                        return tempTest.HasMatchingValues(_test);
                    }

                    // An effort whose type and every measured value match an existing test within
                    // NotEqual's tolerance counts as already imported, so reading the same files
                    // again adds nothing.
                    if (!wSpirometry.SpirometryTests.Any(hasMatch)) {
                        tempTest.TestSequenceNumber = ++sequence;
                        wSpirometry.SpirometryTests.Add(tempTest);
                        wSpirometry.LastTestDate = tempTest.TestDate; //TEST DATE UPDATE
                    }
                }
                catch (Exception ex) {
                    // A time or ID mismatch skips only this file; any other error ends the run
                    // with false, and efforts already added stay in the list.
                    if (!ex.Message.Equals(InvalidTimeMessage) && !ex.Message.Equals(InvalidIdMessage)) {
                        base.AddLog(1, ex.Message);
                        return false;
                    }
                }
            }

            // The summary file's temperature, mouthpiece, BTPS and extra details are copied onto
            // every test in the session, older ones included.
            if (outputFiles[4][2] != null) {
                string outputPath2 = (string)outputFiles[4][0];
                WinSpiroXPSpirometryTest resultsTest;
                try {
                    resultsTest = new WinSpiroXPSpirometryTest(outputPath2, (WSpirometry)test);
                    foreach (SpirometryTest spiroTest in wSpirometry.SpirometryTests) {
                        spiroTest.Temperature = resultsTest.Temperature;
                        spiroTest.MouthpieceID = resultsTest.MouthpieceID;
                        spiroTest.BTPS = resultsTest.BTPS;
                        spiroTest.Session.SetExtraDetails(resultsTest.Session.GetExtraDetails());
                    }
                }
                catch (Exception ex) {
                    // Only the time mismatch is tolerated here; an ID mismatch, which the summary
                    // file is checked for, ends the run with false.
                    if (ex.Message != InvalidTimeMessage) {
                        base.AddLog(1, ex.Message);
                        return false;
                    }
                }
            }

            if (outputFiles[5][2] != null) {
                string outputPath2 = (string)outputFiles[5][0];
                // A PDF older than the start of this run is ignored, and the method falls through
                // to false.
                if (((FileInfo)outputFiles[5][2]).LastWriteTime >= nowDate) {
                    using (FileStream fileStream = new FileStream(outputPath2, FileMode.Open)) {
                        // The file type passed is the extension without its dot, e.g. "pdf".
                        test.AddFile(Path.GetExtension(outputPath2).Substring(1), Misc.WringStream(fileStream));
                    }

                    return true;
                }
            }

            Diagnostic.Log("SpiroResults.pdf not found");
            return false;
        }

        /// <summary>
        /// Chooses the program instance to reuse: only processes in the caller's login session
        /// count, and among several the earliest started is kept. Every process not returned is
        /// disposed, and the caller owns the returned one. Null means none is running in this
        /// session.
        /// </summary>
        private static Process GetProcess() {
            Process[] processesByName = Process.GetProcessesByName(PROCESS_NAME);
            List<Process> sessionProcesses = new List<Process>();
            int sessionNumber = Process.GetCurrentProcess().SessionId;
            for (int i = 0; i < processesByName.Length; i++) {
                if (processesByName[i].SessionId == sessionNumber) {
                    sessionProcesses.Add(processesByName[i]);
                }
                else {
                    processesByName[i].Dispose();
                }
            }

            if (sessionProcesses.Count == 1) {
                return sessionProcesses[0];
            }

            if (sessionProcesses.Count == 0) {
                return null;
            }

            Process oldestProcess = sessionProcesses[0];
            for (int j = 1; j < sessionProcesses.Count; j++) {
                // Keeps whichever started earlier, e.g. 09:00 wins over 09:10; on equal start
                // times the one already held stays.
                if (oldestProcess.StartTime > sessionProcesses[j].StartTime) {
                    oldestProcess.Dispose();
                    oldestProcess = sessionProcesses[j];
                }
                else {
                    sessionProcesses[j].Dispose();
                }
            }

            return oldestProcess;
        }

        /// <summary>
        /// Unlike GetProcess, this counts instances in every login session; the Process objects are
        /// disposed, but the array length still gives the count.
        /// </summary>
        public override bool IsOpen() {
            Process[] processesByName = Process.GetProcessesByName(PROCESS_NAME);
            for (int i = 0; i < processesByName.Length; i++) {
                processesByName[i].Dispose();
            }

            return processesByName.Length > 0;
        }

        /// <summary>
        /// Only an existing file is accepted; otherwise RunPath and InstallFolder keep their
        /// previous values.
        /// </summary>
        private bool SetRunPath(string runPath, bool adjustInstallFolder) {
            if (File.Exists(runPath)) {
                RunPath = runPath;
                if (adjustInstallFolder) {
                    InstallFolder = new FileInfo(runPath).DirectoryName;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The install folder is taken from the 32-bit registry view first and from a fixed default
        /// folder second; the first place holding the executable sets RunPath and InstallFolder. If
        /// RunPath was already set, for example by another instance, the result is true without a
        /// file check.
        /// </summary>
        public override bool IsInstalled() {
            if (_IsInstalled.HasValue) {
                return _IsInstalled.Value;
            }

            // Registry32 selects the 32-bit view, where keys written by 32-bit installers are
            // stored on 64-bit Windows.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                using (RegistryKey winSpiro = hklm.OpenSubKey("SOFTWARE\\WSP\\VERS")) {
                    if (winSpiro != null) {
                        string installFolder = (string)winSpiro.GetValue("Path");
                        // A missing or empty value, or a folder without the executable, falls
                        // through to the default-folder check.
                        if (!string.IsNullOrEmpty(installFolder) && SetRunPath(Path.Combine(installFolder, "winspiroPRO.exe"), adjustInstallFolder: true)) {
                            _IsInstalled = true;
                            return _IsInstalled.Value;
                        }
                    }
                }
            }

            if (RunPath == null) {
                _IsInstalled = SetRunPath(Path.Combine("C:\\MIR\\winspiroPRO", "winspiroPRO.exe"), adjustInstallFolder: true);
                return _IsInstalled.Value;
            }

            _IsInstalled = true;
            return _IsInstalled.Value;
        }

        /// <summary>
        /// Spirometry is the only supported type; any other type throws.
        /// </summary>
        public override Test CreateTest(TestTypeEnum testType) {
            if (testType == TestTypeEnum.Spirometry) {
                return new WSpirometry();
            }

            throw new ArgumentException("Only Spirometry tests are supported by the winspiroPRO software.", "testType");
        }
    }

    /// <summary>
    /// Sends log lines to the AddLog of the owning DeviceSoftware instance at level 2, prefixed
    /// with the short class name, and only while IOManager.IsDiagnostic is on.
    /// </summary>
    public static class Diagnostic {
        /// <summary>
        /// Static initialisers run in declaration order, so this field is set before InnerLog's
        /// delegate can use it.
        /// </summary>
        private static readonly Type DerrivedSoftwareType = GetDerrivedSoftwareType();

        /// <summary>
        /// Replaceable sink; the default drops messages unless diagnostic mode is on.
        /// </summary>
        public static Action<string> InnerLog { get; set; } = delegate (string message) {
            if (IOManager.IsDiagnostic) {
                DeviceSoftware.GetInstance(DerrivedSoftwareType).AddLog(2, message);
            }
        };


        private static readonly string DerrivedSoftwareClassName = GetDerrivedSoftwareClassName();

        private static Type GetDerrivedSoftwareType() {
            bool predicate(Type x) {
                 return x.IsSubclassOf(typeof(DeviceSoftware));
            }
            // First throws InvalidOperationException when the assembly has no DeviceSoftware
            // subclass; with several, the first in GetTypes order is used.
            return Assembly.GetExecutingAssembly().GetTypes().First(predicate);
        }

        /// <summary>
        /// Strips the namespace, e.g. "WinSpiroPROInterface.WinSpiro" becomes "WinSpiro".
        /// </summary>
        private static string GetDerrivedSoftwareClassName() {
            string fullName = GetDerrivedSoftwareType().ToString();
            int dotIndex = fullName.LastIndexOf('.');
            if (dotIndex >= 0) {
                return fullName.Substring(dotIndex + 1);
            }

            return fullName;
        }

        public static void Log(string log, params object[] args) {
            if (log == null) {
                throw new ArgumentNullException("log");
            }

            // The prefix is added before formatting, and the placeholders in log still line up
            // with args.
            log = DerrivedSoftwareClassName + " " + log;
            // Without args the text is not passed through string.Format, so literal braces need no
            // escaping.
            if (args.Length == 0) {
                InnerLog(log);
            }
            else {
                string message = string.Format(log, args);
                InnerLog(message);
            }
        }
    }
    /// <summary>
    /// Patient details converted to the program's own codes, which WriteStudy writes into the input
    /// file.
    /// </summary>
    public class WinSpiroXP {

        public readonly string FirstName;

        public readonly string LastName;

        public readonly string ID;

        public readonly DateTime BirthDate;

        public readonly NationalityEnum Race;

        public readonly SexEnum Gender = SexEnum.Unknown;

        public readonly float Weight;

        public readonly float Height;

        public readonly SmokingEnum SmokerStatus = SmokingEnum.Unknown;

        /// <summary>
        /// Stays at default(DateTime) when the source is not a Test or has no session time; only
        /// the review template uses it.
        /// </summary>
        public readonly DateTime sessionDateTime;

        public enum SexEnum {

            Male,
            Female,

            Unknown
        }

        /// <summary>
        /// These numbers are cast to int and written into the input file as they are.
        /// </summary>
        public enum NationalityEnum {

            Unknown = 0,

            Caucasian = 1,

            Oriental = 2,

            African = 9,

            OtherOrMixed = 10
        }

        public enum SmokingEnum {

            NonSmoker,

            Smoker,

            Unknown
        }

        public WinSpiroXP(PatientInfo copyFrom, DeviceSoftware software) {
            FirstName = copyFrom.FirstName;
            LastName = copyFrom.LastName;
            BirthDate = copyFrom.BirthDate;
            if (software != null) {
                // The ID is mapped into the program's form when software is given; the results
                // parser compares the file's ID against the same mapping.
                ID = software.PatientIDToMedicalSoftware(copyFrom.ID);
            }
            else {
                ID = copyFrom.ID;
            }

            // Matches by member name, ignoring case; a gender with no member of the same name
            // leaves Unknown.
            if (Enum.TryParse(copyFrom.Gender.ToString(), ignoreCase: true, out SexEnum result)) {
                Gender = result;
            }

            // PackYears above 0 means smoker, 0 or below means non-smoker, and null means unknown.
            if (copyFrom.PackYears.HasValue) {
                if (copyFrom.PackYears > 0) {
                    SmokerStatus = SmokingEnum.Smoker;
                }
                else {
                    SmokerStatus = SmokingEnum.NonSmoker;
                }
            }
            else {
                SmokerStatus = SmokingEnum.Unknown;
            }

            // A missing height or weight becomes 0.
            Height = (float)copyFrom.Height.GetValueOrDefault();
            Weight = (float)copyFrom.WeightKG.GetValueOrDefault();

            if (copyFrom is Test sessionTest && sessionTest.TestDateTime != DateTime.MinValue) {
                // Converted to local time for the file; the parser converts the time it reads back
                // with ToUniversalTime before comparing it with the session time.
                sessionDateTime = sessionTest.TestDateTime.ToLocalTime();
            }

            // Without a race value, Race keeps its default Unknown (0); any value not listed maps
            // to OtherOrMixed.
            if (copyFrom.Race.HasValue) {
                switch (copyFrom.Race.Value) {
                    case DeviceInterfaces.NationalityEnum.African:
                        Race = NationalityEnum.African;
                        break;

                    case DeviceInterfaces.NationalityEnum.MiddleEast:
                    case DeviceInterfaces.NationalityEnum.Asiatic:
                    case DeviceInterfaces.NationalityEnum.Oriental:
                        Race = NationalityEnum.Oriental;
                        break;

                    case DeviceInterfaces.NationalityEnum.Caucasian:
                        Race = NationalityEnum.Caucasian;
                        break;
                    default:
                        Race = NationalityEnum.OtherOrMixed;
                        break;
                }
            }
        }

        public void WriteStudy(string inputPath, bool review) {
            // append: false replaces any earlier input file.
            using (StreamWriter writer = new StreamWriter(inputPath, append: false)) {
                if (review) {
                    // Quoted separators keep '/' and ':' literal in any current culture, e.g. 5
                    // March 1970 becomes 05/03/1970. The review template takes the session date
                    // and time as two extra arguments.
                    writer.Write(Properties.Resources.ReviewStudyTemplate, ID, LastName, FirstName, BirthDate.ToString("dd'/'MM'/'yyyy"), (int)Gender, (int)Race, Height, Weight, (int)SmokerStatus, sessionDateTime.ToString("dd'/'MM'/'yyyy"), sessionDateTime.ToString("HH':'mm':'ss"));
                    return;
                }

                writer.Write(Properties.Resources.NewStudyTemplate, ID, LastName, FirstName, BirthDate.ToString("dd'/'MM'/'yyyy"), (int)Gender, (int)Race, Height, Weight, (int)SmokerStatus);
            }
        }
    }
}
