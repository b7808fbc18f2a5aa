using BobsMethods;
using DeviceInterfaces;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace EldeRaInterface
{
    /// <summary>
    /// The EldeRa ECG and spirometry software. Its installer registers its folder as
    /// HKLM\SOFTWARE\EldeRa!Path (holding EldeRa.exe). A test is taken by starting EldeRa.exe with
    /// the mode (/ecg, /ecgreview, /spirometry or /spirometryreview), the exchange folder and the patient on its
    /// command line; EldeRa writes what it recorded into the exchange folder and exits: an ECG as
    /// CAPTURE_SCP_PATH (a reviewed one as REVIEW_SCP_PATH) with its report ECG.pdf, a spirometry
    /// session as Session.txt, SpTest.txt, SpGraph.txt and Report.pdf in SPIROMETRY_FOLDER.
    /// </summary>
    public class EldeRa : DeviceSoftware
    {
        private const string REGISTRY_KEY = @"SOFTWARE\EldeRa";
        private const string PROCESS_NAME = "EldeRa";
        private const string PROCESS_FILENAME = "EldeRa.exe";

        public static readonly Limit<string> NAME_LIMIT = new LengthLimit(true, 1, 30);

        public static readonly string EXCHANGE_FOLDER = Path.Combine(Path.GetTempPath(), "VALRARIX", "EldeRa");
        public static readonly string CAPTURE_SCP_PATH = Path.Combine(EXCHANGE_FOLDER, "Capture.scp");
        public static readonly string REVIEW_SCP_PATH = Path.Combine(EXCHANGE_FOLDER, "Review.scp");
        public static readonly string ECG_PDF_PATH = Path.Combine(EXCHANGE_FOLDER, "ECG.pdf");
        public static readonly string SPIROMETRY_FOLDER = Path.Combine(EXCHANGE_FOLDER, "Spirometry");

        public static EldeRa Instance => (EldeRa)GetInstance(typeof(EldeRa));

        /// <summary>
        /// When EldeRa was last started (UTC); files written before it belong to earlier runs.
        /// </summary>
        internal DateTime _DateOfStart = DateTime.MinValue;

        public string RunPath { get; private set; }

        public override string ID => "EldeRa";
        public override string Name => "EldeRa";
        public override string Vendor => "EldeRa";
        public override string Version => MultiPartVersion.GetFileVersionString(RunPath);
        public override TestTypeEnum[] TestTypes => new[] { TestTypeEnum.ECG, TestTypeEnum.Spirometry };

        public EldeRa(string prefix, string diagnosticDirectory = null, Action<int, string> log = null) : base(prefix, diagnosticDirectory, log) { }
        public EldeRa(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null) : base(idToMedical, idFromMedical, diagnosticDirectory, log) { }

        public override bool IsInstalled()
        {
            RunPath = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
            {
                string folder = key?.GetValue("Path") as string;
                if (!string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, PROCESS_FILENAME)))
                    RunPath = Path.Combine(folder, PROCESS_FILENAME);
            }
            Diagnostic.Log("IsInstalled: " + (RunPath ?? "not found"));
            return RunPath != null;
        }

        public override bool IsOpen()
        {
            Process[] processes = Process.GetProcessesByName(PROCESS_NAME);
            foreach (Process process in processes)
                process.Dispose();
            return processes.Length > 0;
        }

        public override Test CreateTest(TestTypeEnum testType)
        {
            switch (testType)
            {
                case TestTypeEnum.ECG: return new OMECG();
                case TestTypeEnum.Spirometry: return new OMSpirometry();
                default: throw new ArgumentException("EldeRa takes ECG and spirometry tests only.", nameof(testType));
            }
        }

        public bool PerformTest(OMECG test)
        {
            if (!Run(test, "/ecg"))
                return false;
            if (!test.Populate())
                return false;
            AddPdf(test, ECG_PDF_PATH);
            return true;
        }

        public bool PerformTest(OMSpirometry test)
        {
            if (!Run(test, "/spirometry"))
                return false;
            if (!test.Populate())
                return false;
            AddPdf(test, Path.Combine(SPIROMETRY_FOLDER, "Report.pdf"));
            return true;
        }

        /// <summary>
        /// Opens the ECG in EldeRa (as REVIEW_SCP_PATH) and takes it back with any changes saved.
        /// </summary>
        public bool Review(OMECG test)
        {
            Directory.CreateDirectory(EXCHANGE_FOLDER);
            File.WriteAllBytes(REVIEW_SCP_PATH, test.DataFiles["scp"].Content);
            if (!Run(test, "/ecgreview"))
                return false;
            if (!test.Populate())
                return false;
            AddPdf(test, ECG_PDF_PATH);
            return true;
        }

        /// <summary>
        /// Opens the patient's spirometry session in EldeRa, which exports it again.
        /// </summary>
        public bool Review(OMSpirometry test)
        {
            if (!Run(test, "/spirometryreview"))
                return false;
            if (!test.Populate())
                return false;
            AddPdf(test, Path.Combine(SPIROMETRY_FOLDER, "Report.pdf"));
            return true;
        }

        /// <summary>
        /// Starts EldeRa for the patient and waits until it exits; false when the patient's
        /// details do not suit EldeRa.
        /// </summary>
        private bool Run(Test test, string mode)
        {
            if (!test.Validate(out DemographicEnum invalid) || invalid != DemographicEnum.None)
            {
                Diagnostic.Log("Run(" + mode + ") should pass an EldeRa-valid test, invalid fields: " + invalid);
                return false;
            }
            Directory.CreateDirectory(EXCHANGE_FOLDER);
            Directory.CreateDirectory(SPIROMETRY_FOLDER);
            var arguments = new[]
            {
                mode,
                "/folder:" + EXCHANGE_FOLDER,
                "/id:" + PatientIDToMedicalSoftware(test.ID),
                "/last:" + test.LastName,
                "/first:" + test.FirstName,
                "/dob:" + test.BirthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "/sex:" + (test.Gender == SexEnum.Male ? "M" : "F"),
                "/height:" + test.Height?.ToString(CultureInfo.InvariantCulture),
                "/weight:" + test.WeightKG?.ToString(CultureInfo.InvariantCulture),
                "/race:" + test.Race,
            };
            string args = null;
            Misc.AddToArgsString(ref args, arguments);
            _DateOfStart = DateTime.UtcNow;
            Diagnostic.Log("Starting " + RunPath + " " + args);
            using (var process = new Process())
            {
                process.StartInfo.FileName = RunPath;
                process.StartInfo.Arguments = args;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(RunPath);
                process.Start();
                process.WaitForExit();
            }
            return true;
        }

        private void AddPdf(Test test, string path)
        {
            if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= _DateOfStart)
                test.AddFile("pdf", File.ReadAllBytes(path));
            else
                Diagnostic.Log("No report written to " + path);
        }
    }
}
