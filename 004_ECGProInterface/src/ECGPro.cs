/*
 * Drives the external ECG program named by PROCESS_NAME as a DeviceSoftware. IsInstalled finds its
 * executable through the registry or fixed folders and stores it in the static RunPath, which
 * Version, AdjustSettings and Run all depend on. Run writes the patient to a GDT file in the temp
 * folder and starts or raises the program. It then polls for an output GDT written after
 * DateOfStart, checks that the patient matches, and fills the test from it. For EPABPM tests a
 * serial port is found first and imported as a setting, but only when IsAdjustSettings judges the
 * database usable.
 */
using BobsMethods;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.ServiceProcess;
using GDTInterface;
using System.Threading.Tasks;
using System.Threading;

namespace ECGProInterface
{
    public class ECGPro : DeviceInterfaces.DeviceSoftware
    {
        /// <summary>
        /// Casts whatever the base class holds for this type. EPABPM checks the result for null
        /// before it keeps it.
        /// </summary>
        public static ECGPro Instance { get { return (ECGPro)DeviceInterfaces.DeviceSoftware.GetInstance(typeof(ECGPro)); } }

        /// <summary>
        /// Static, so it is shared by every instance. Only IsInstalled assigns it, and it stays
        /// null until a call finds an existing executable.
        /// </summary>
        public static string RunPath { get; private set; } = null;

        public static bool NeedsClosure { get; private set; } = false;

        public override string Name { get { return "ECGpro"; } }
        public override string ID { get { return "ECGPro"; } }

        const string PROCESS_NAME = "s05Main";
        const string PROCESS_FILENAME = "s05Main.exe";

        /// <summary>
        /// Fixed exchange files in the user's temp folder. Run writes the input GDT and waits for
        /// the program to write the output GDT, and EPABPM reads the PDF report. The names are
        /// reused on every run, so fresh files are told apart from older ones by comparing write
        /// times with DateOfStart.
        /// </summary>
        public static readonly string InputGDTPath = Environment.ExpandEnvironmentVariables(@"%TEMP%\AmedTecInput.gdt");
        public static readonly string OutputGDTPath = Environment.ExpandEnvironmentVariables(@"%TEMP%\AmedTecOutput.gdt");
        public static readonly string OutputPDFPath = Environment.ExpandEnvironmentVariables(@"%TEMP%\AmedTecTest.pdf");
        public static readonly string OutputSCPPath = Environment.ExpandEnvironmentVariables(@"%TEMP%\AmedTecTest.scp");
        public override string Vendor { get { return "AMEDTEC"; } }


        public override bool IsOpen()
        {
            // Finds matching processes in every session. Disposing them only releases the handles,
            // and the array length still counts them.
            Process[] processes = Process.GetProcessesByName(PROCESS_NAME);
            for (int i = 0; i < processes.Length; i++) 
                processes[i].Dispose();
            return processes.Length != 0;
        }
        
        /// <summary>
        /// Guards and caches IsInstalled per instance. Once a result is stored, later calls return
        /// it without searching again, even if the program is installed or removed in between.
        /// </summary>
        private object IsInstalledLock = new object();
        private bool? _IsInstalled = null;

        private string _Version = null;
        public override string Version
        {
            get
            {
                // Reads the file version lazily from RunPath. A null result is not cached, so a
                // call made before IsInstalled has found the program can still succeed later.
                if (_Version == null)
                {
                    if (RunPath == null)
                        return null;
                    _Version = MultiPartVersion.GetFileVersionString(RunPath);
                }
                return _Version;
            }
        }
        public ECGPro(string prefix, string diagnosticDirectory = null, Action<int, string> log = null) : base(prefix, diagnosticDirectory, log) { }

        public ECGPro(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null) : base(idToMedical, idFromMedical, diagnosticDirectory, log) { }

        /// <summary>
        /// Display names for GetECGTypeName. Its indexer throws KeyNotFoundException for any
        /// ECGTypeEnum value missing from this table.
        /// </summary>
        private static readonly Dictionary<ECGTypeEnum, string> indexECGNames = new Dictionary<ECGTypeEnum, string>()
        {
            { ECGTypeEnum.Resting12,                           "Resting 12" },
            { ECGTypeEnum.HolterRR,                            "Holter RR" },
            { ECGTypeEnum.HolterECG,                           "Holter ECG" },
            { ECGTypeEnum.RestingEmergencyECG,                 "Resting Emergency ECG" },
            { ECGTypeEnum.RhythmEmergencyECG,                  "Rhythm Emergency ECG" },
            { ECGTypeEnum.Resting6,                            "Resting 6" },
            { ECGTypeEnum.Nehb,                                "Nehb" },
            { ECGTypeEnum.Frank,                               "Frank" },
            { ECGTypeEnum.Rhythm12,                            "Rhythm 12" },
            { ECGTypeEnum.Rhythm6,                             "Rhythm 6" },
            { ECGTypeEnum.BicycleStressTestStandard,           "Bicycle Stress Test Standard" },
            { ECGTypeEnum.TreadmillStressTestStandard,         "Treadmill Stress Test Standard" },
            { ECGTypeEnum.RestingDorsal,                       "Resting Dorsal" },
            { ECGTypeEnum.RestingRightPrecordial,              "Resting Right Precordial" },
            { ECGTypeEnum.RhythmDorsal,                        "Rhythm Dorsal" },
            { ECGTypeEnum.RhythmRightPrecordial,               "Rhythm Right Precordial" },
            { ECGTypeEnum.RhythmNehb,                          "Rhythm Nehb" },
            { ECGTypeEnum.BicycleStressTestDorsal,             "Bicycle Stress Test Dorsal" },
            { ECGTypeEnum.BicycleStressTestRightPrecordial,    "Bicycle Stress Test Right Precordial" },
            { ECGTypeEnum.ImportedTest,                        "Imported Test" },

            { ECGTypeEnum.FukudaDenshi12LeadRestingECGExamination, "Fukuda Denshi 12 Lead Resting ECG Examination" },
            { ECGTypeEnum.FukudaDenshiArrhytmiaECG, "Fukuda Denshi Arrhytmia ECG" },
            { ECGTypeEnum.FukudaDenshiRhythmECG, "Fukuda Denshi Rhythm ECG" },
            { ECGTypeEnum.FukudaDenshiPostLoadExamination, "Fukuda Denshi Post-Load Examination" },
        };

        private static readonly Dictionary<ECGCodeEnum, ECGTypeEnum> IndexECGCodeType_In = new Dictionary<ECGCodeEnum, ECGTypeEnum>();
        private static readonly Dictionary<ECGCodeEnum, ECGTypeEnum> IndexECGCodeType_Out = new Dictionary<ECGCodeEnum, ECGTypeEnum>();
        /// <summary>
        /// Supplies the GDT device mapping that Run writes. Types absent here, such as Resting6,
        /// map to null.
        /// </summary>
        private static readonly Dictionary<ECGTypeEnum, ECGCodeEnum> IndexECGTypeCode_Out = new Dictionary<ECGTypeEnum, ECGCodeEnum>()
        {
            { ECGTypeEnum.Resting12,         ECGCodeEnum.EKG01 },
            { ECGTypeEnum.HolterECG,         ECGCodeEnum.EKG04 },
            { ECGTypeEnum.HolterRR,          ECGCodeEnum.BDM01 },
        };
        
        private static readonly Dictionary<ECGTypeEnum, ECGCodeEnum> IndexECGTypeCode_In = new Dictionary<ECGTypeEnum, ECGCodeEnum>()
        {
            { ECGTypeEnum.Resting12,         ECGCodeEnum.EKG01 },
            { ECGTypeEnum.HolterECG,         ECGCodeEnum.EKG04 },
            { ECGTypeEnum.HolterRR,          ECGCodeEnum.BDM01 },
        };

        /// <summary>
        /// Builds the code-to-type tables by reversing the type-to-code ones. Dictionary.Add throws
        /// on a repeated code, so if two types shared a code, type initialization would fail.
        /// </summary>
        static ECGPro()
        {
            foreach (var item in IndexECGTypeCode_In)
            {
                IndexECGCodeType_In.Add(item.Value, item.Key);
            }
            foreach (var item in IndexECGTypeCode_Out)
            {
                IndexECGCodeType_Out.Add(item.Value, item.Key);
            }
        }

        public static string GetECGTypeName(ECGTypeEnum type) => indexECGNames[type];
        /// <summary>
        /// Returns null instead of throwing when the code has no entry.
        /// </summary>
        public static ECGTypeEnum? GetECGCodeOutputType(ECGCodeEnum code)
        {
            if (IndexECGCodeType_Out.ContainsKey(code))
                return IndexECGCodeType_Out[code];
            return null;
        }
        public static ECGCodeEnum? GetECGTypeOutputCode(ECGTypeEnum type)
        {
            if (IndexECGTypeCode_Out.ContainsKey(type))
                return IndexECGTypeCode_Out[type];
            return null;
        }

        /// <summary>
        /// Searches the registry's 32-bit view, then the 64-bit view on 64-bit systems, then the
        /// fallback folders. The first place where the executable actually exists sets RunPath.
        /// </summary>
        public override bool IsInstalled()
        {
            bool rtn = false; // not installed
            try
            {
                // Holding the lock across the whole search means concurrent callers wait and then
                // read the stored result, rather than searching twice.
                Monitor.Enter(IsInstalledLock);
                if (_IsInstalled.HasValue)
                    return rtn = _IsInstalled.Value;

                List<RegistryView> views = new List<RegistryView> { RegistryView.Registry32 };
                if (Environment.Is64BitOperatingSystem)
                    views.Add(RegistryView.Registry64);

                foreach (var view in views)
                {
                    using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        using (RegistryKey registryKey = localMachineKey.OpenSubKey(@"SOFTWARE\AMEDTEC\S05"))
                        {
                            if (registryKey == null)
                                continue;
                            // The Path value holds a folder. The executable name is appended and
                            // the file must exist, otherwise the next view is tried.
                            string imagePath = (string)registryKey.GetValue("Path");
                            if (string.IsNullOrEmpty(imagePath))
                                continue;
                            string path = Path.Combine(imagePath, PROCESS_FILENAME);
                            if (File.Exists(path))
                            {
                                RunPath = path;
                                break;
                            }
                        }
                    }
                }
                // Because RunPath is static, a path found by an earlier call on any instance also
                // counts as installed here.
                if (RunPath != null)
                {
                    rtn = true;
                    return true;
                }
                // Tried in order, and the first existing file wins. The special-folder paths come
                // before the literal drive paths.
                var fallbackPaths = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"AMEDTEC ECGpro\s05Main.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"AMEDTEC ECGpro\s05Main.exe"),
                    @"C:\Program Files\AMEDTEC ECGpro\s05Main.exe",
                    @"C:\Program Files (x86)\AMEDTEC ECGpro\s05Main.exe",
                };
                foreach (var path in fallbackPaths)
                {
                    if (File.Exists(path))
                    {
                        RunPath = path;
                        rtn = true;
                        return rtn;
                    }
                }
                rtn = false; // not installed.
                return rtn;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the cached early return, so the cache always holds
                // the last answer. An exception leaves rtn false, which is then stored as not
                // installed.
                _IsInstalled = rtn;

                Monitor.Exit(IsInstalledLock);
            }
        }

        /// <summary>
        /// Imports the full settings resource through a temp file, but only when IsAdjustSettings
        /// approves.
        /// </summary>
        public override void SaveSettings()
        {
            string settingsFilePath = Path.Combine(Path.GetTempPath(), "PC_Settings.cnf");
            if (IsAdjustSettings())
            {
                AdjustSettings(settingsFilePath, Properties.Resources.Full_Settings);
            }
        }

        public bool IsAdjustSettings()
        {
            string databaseServer = null;
            // Reset on every call, because Run reads this field right after calling this method to
            // choose between showing a warning and going on.
            isMainDatabaseServerBlank = false;

            List<RegistryView> views = new List<RegistryView> { RegistryView.Registry32 };
            if (Environment.Is64BitOperatingSystem)
                views.Add(RegistryView.Registry64);

            // A blank MainDatabaseServer in one view sets the flag and moves to the next view. A
            // non-blank value resets the flag and stops the search. A missing key or value leaves
            // the flag as the previous view set it.
            foreach (var view in views)
            {
                using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (RegistryKey registryKey = localMachineKey.OpenSubKey(@"SOFTWARE\AMEDTEC\DB05\Database1"))
                    {
                        if (registryKey != null)
                        {
                            string val = registryKey.GetStringDataFromName("MainDatabaseServer");
                            if (val != null)
                            {
                                if (val.Equals(""))
                                {
                                    isMainDatabaseServerBlank = true;
                                    continue;
                                }
                                isMainDatabaseServerBlank = false;
                                databaseServer = val;
                                break;
                            }
                        }
                    }
                }
            }

            // With no server name the result rests on the flag: a blank value refuses and logs,
            // while a missing key or value allows the adjustment.
            if (databaseServer == null)
            {
                if (isMainDatabaseServerBlank)
                {
                    Diagnostic.Log("settings not applied as MainDatabaseServer data is blank");
                    return false;
                }
                else
                {
                    return true;
                }
            }

            // Only a local server yields a service name. A remote server gives null and falls
            // through to return true without any check.
            if (GetServiceName(databaseServer) is string serviceName)
            {
                try
                {
                    using (var service = new ServiceController(serviceName))
                    {
                        ServiceControllerStatus status = service.Status;
                        Diagnostic.Log("Service status: " + status);
                        // Allowed only while the local database service is running.
                        // ServiceController throws InvalidOperationException when the named
                        // service does not exist, and that case refuses.
                        return service.Status == ServiceControllerStatus.Running;
                    }
                }
                catch (InvalidOperationException)
                {
                    Diagnostic.Log("The service '" + serviceName + "' doesn't exist");
                    return false;
                }
            }

            return true;
        }

        public string GetServiceName(string databaseServer)
        {
            if (databaseServer == null)
                throw new ArgumentNullException("databaseServer is null in GetServiceName");
            var parts = databaseServer.Split('\\');
            var hostname = parts[0];

            // The comparison is exact and case-sensitive, so "LOCALHOST" counts as remote and
            // returns null.
            if (!hostname.Equals("localhost") && !hostname.Equals("127.0.0.1"))
                return null;

            if (parts.Length == 1)
                return "MSSQLSERVER";

            var instance = parts[1];
            if (string.IsNullOrEmpty(instance))
                return "MSSQLSERVER";
            return "MSSQL$" + instance;
        }

        /// <summary>
        /// Writes the settings text to the given file, overwriting it, and has the program import
        /// it in a hidden window. RunPath must already be set by IsInstalled. Any exception,
        /// including a failed start, is logged and not rethrown.
        /// </summary>
        public void AdjustSettings(string settingsFilePath, string settings)
        {
            try
            {
                using (var writer = new StreamWriter(settingsFilePath))
                    writer.Write(settings);
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = RunPath;
                    process.StartInfo.Arguments = "-importsettings \"" + settingsFilePath + "\"";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();

                    // Reading the output to the end before WaitForExit keeps the child from
                    // blocking on a full output pipe while this process waits.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Only this exact output counts as success. Anything else, including the same
                    // words with other spacing, is logged as rejected.
                    if (output.Equals("\r\nImport done\r\n"))
                        return;
                    Diagnostic.Log("WARNING. The new settings were not accepted. output='" + output.Trim() + "'");
                }
            }
            catch (Exception ex)
            {
                Diagnostic.Log($"WARNING. The new settings failed. exception:'{ex}'");
            }
        }

        /// <summary>
        /// Only the two types listed in TestTypes can be created. Any other value throws.
        /// </summary>
        public override DeviceInterfaces.Test CreateTest(DeviceInterfaces.TestTypeEnum testType)
        {
            if (testType == DeviceInterfaces.TestTypeEnum.ECG)
                return new EPECG();
            if (testType == DeviceInterfaces.TestTypeEnum.ABPM)
                return new EPABPM();
            throw new ArgumentException($"Cannot create a test of type {testType} using the {nameof(ECGPro)} software.", nameof(testType));
        }

        public override DeviceInterfaces.TestTypeEnum[] TestTypes => new DeviceInterfaces.TestTypeEnum[]
        {
            DeviceInterfaces.TestTypeEnum.ECG,
            DeviceInterfaces.TestTypeEnum.ABPM,
        };

        /// <summary>
        /// Makes sure the folders of both GDT paths and the diagnostic folder exist before Run
        /// writes to them.
        /// </summary>
        private void CreateNecessaryDirectories()
        {
            string directory = Path.GetDirectoryName(InputGDTPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            directory = Path.GetDirectoryName(OutputGDTPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            if (!string.IsNullOrWhiteSpace(DeviceInterfaces.IOManager.DiagnosticDirectory) &&
                !Directory.Exists(DeviceInterfaces.IOManager.DiagnosticDirectory))
                Directory.CreateDirectory(DeviceInterfaces.IOManager.DiagnosticDirectory);
        }

        /// <summary>
        /// Public and set by IsAdjustSettings. It is meaningful only right after that call.
        /// </summary>
        public bool isMainDatabaseServerBlank = false;

        /// <summary>
        /// UTC time taken just after the input GDT is written. Output GDT and PDF files are
        /// accepted only if they were written at or after it.
        /// </summary>
        internal DateTime DateOfStart;

        private DeviceConnectionForm deviceConnectionForm;

        /// <summary>
        /// Returns true when an output GDT for the same patient was read into the test, or when a
        /// recorder test with no recording start closes the program without exporting. It blocks
        /// until the program exits.
        /// </summary>
        internal bool Run(DeviceInterfaces.Test test, CommandType command)
        {
            DeviceInterfaces.DemographicEnum demographic = DeviceInterfaces.DemographicEnum.None;
            if (test == null)
                throw new ArgumentNullException("test");
            IECGProTest ecgProTest = test as IECGProTest;
            if (ecgProTest == null)
                throw new ArgumentException($"Expected test to implement {nameof(IECGProTest)}.", nameof(test));
            // An EPABPM may only be run with Begin. Any other command throws before anything is
            // written.
            if (test is EPABPM && command != CommandType.Begin)
                throw new ArgumentException($"{nameof(command)} must be ${nameof(CommandType.Begin)} if {nameof(test)} is an {nameof(EPABPM)}.", nameof(command));

            // Device search has three outcomes. With no port and no skip, Run fails. A skipped
            // search goes on without a serial setting. A found port is written into the settings
            // template and imported.
            if (test is EPABPM)
            {
                string port = null;
                deviceConnectionForm = DeviceConnectionForm.CreateDeviceConnectionForm();
                port = deviceConnectionForm.Search();
                deviceConnectionForm.Join();
                // prioritize discovered device over failure
                if (port == null && !deviceConnectionForm.skipped)
                {
                    Diagnostic.Log("No Device Found");
                    return false;
                }
                else if (port == null && deviceConnectionForm.skipped)
                {
                    Diagnostic.Log("Device Discovery Skipped");
                }
                else
                {
                    Diagnostic.Log("Device Found: " + port);

                    string settingsFilePath = Path.Combine(Path.GetTempPath(), "ABPM_COM_Port_Settings.cnf");
                    if (IsAdjustSettings())
                    {
                        // The template receives the port as argument 0 and 9600 as argument 1.
                        AdjustSettings(settingsFilePath, String.Format(Properties.Resources.SerialPortSettingTemplate, port, 9600));
                    }
                    else if (!isMainDatabaseServerBlank)
                    {
                        Application.Run(new WarningForm("The AMEDTEC database instance is not running. Please try restarting the computer or contacting VALRARIX Support for assistance."));
                        return false;
                    }

                }

                // These warnings run on background tasks, so Run goes on without waiting for them
                // to be closed.
                if (deviceConnectionForm.isW11UnsupportedWarningShowing)
                {
                    WarningForm w11UnsupportedWarningForm = new WarningForm(DeviceConnectionForm.W11WarningMessage, DeviceConnectionForm.W11WarningLink);
                    Task.Run(() => {
                        Application.Run(w11UnsupportedWarningForm);
                    });
                }

                if (deviceConnectionForm.isPortNumberWarningShowing)
                {
                    WarningForm portNumberMissingWarningForm = new WarningForm(deviceConnectionForm.portNumberWarningMessage);
                    Task.Run(() => {
                        Application.Run(portNumberMissingWarningForm);
                    });
                }
            }

            CreateNecessaryDirectories();
            Diagnostic.Log($"Run ({command})");

            // The test must validate and also report no demographic problem, otherwise nothing is
            // sent to the program.
            if (!test.Validate(out demographic) || demographic != DeviceInterfaces.DemographicEnum.None)
            {
                AddLog(1, $"ECGPro.Run({command}) should pass an ECGPro-valid test");
                return false;
            }

            GDTPatient gdt = GDTPatient.CreateFrom(test, test.Software);
            // A type with no output code gives a null nullable, whose ToString is an empty string.
            gdt.DeviceMapping = GetECGTypeOutputCode(ecgProTest.ECGTestType).ToString();
            gdt.Version = "2.10";
            if (command == CommandType.Continue && ecgProTest.DateCollected != DateTime.MinValue)
            {
                gdt.TestCollectionDateTime = ecgProTest.DateCollected.ToLocalTime();
            }
            if (!string.IsNullOrWhiteSpace(DeviceInterfaces.IOManager.DiagnosticDirectory))
            {
                // A copy for diagnostics, written before the real input file.
                gdt.WriteFile(Path.Combine(DeviceInterfaces.IOManager.DiagnosticDirectory, Path.GetFileName(InputGDTPath)), command);
            }
            gdt.WriteFile(InputGDTPath, command);
            // Taken after the input file is written, so the output check cannot mistake this run's
            // own writes for an export.
            this.DateOfStart = DateTime.UtcNow;
            
            var exportDetected = false;

            {
                // Sets exportDetected once and never clears it. With no output file at the start,
                // any file that appears counts. Otherwise Refresh rereads the cached timestamp,
                // and the file counts only once it is rewritten at or after DateOfStart. For
                // example, a file stamped 09:00 with DateOfStart at 10:00 is ignored until it is
                // rewritten.
                Action<FileInfo> detectExport = (FileInfo outputGDTInfo) =>
                {
                    if (exportDetected)
                        return;
                    if (outputGDTInfo != null)
                        outputGDTInfo.Refresh();

                    exportDetected = (outputGDTInfo == null && File.Exists(OutputGDTPath)) || 
                        outputGDTInfo != null && outputGDTInfo.LastWriteTimeUtc >= DateOfStart;
                };
                FileInfo outputGDTInfo = null;
                if (File.Exists(OutputGDTPath))
                    outputGDTInfo = new FileInfo(OutputGDTPath);
                Process process = null;
                try
                {
                    // Reuses a running copy in this session and brings its window forward, or
                    // starts RunPath when none is running. A failed BringToFront raises a
                    // Win32Exception.
                    process = GetProcess();
                    if (process == null)
                    {
                        process = new Process();
                        process.StartInfo.FileName = RunPath;
                        process.Start();
                    }
                    else if (!Win32.BringToFront(process.MainWindowHandle))
                    {
                        throw new Win32Exception();
                    }
                    // Polls every 500 ms until the program exits or an export is seen.
                    while (!process.HasExited && !exportDetected)
                    {
                        Thread.Sleep(500);
                        detectExport(outputGDTInfo);
                    }
                    // One last check catches a file written just before the program exited.
                    detectExport(outputGDTInfo);
                    // Even after an export is seen, Run waits here until the user closes the
                    // program.
                    if (process != null)
                        process.WaitForExit();
                }
                finally
                {
                    if (process != null)
                        process.Dispose();
                }
            }

            var recorder = test as DeviceInterfaces.IRecorder;
            // With no export, only a recorder test with no recording start yet succeeds. It gets
            // the current UTC time as its test time.
            if (!exportDetected)
            {
                if (recorder == null)
                    return false;
                if (recorder.StartRecordingDateTime != DateTime.MinValue)
                    return false;
                else
                { test.TestDateTime = DateTime.UtcNow; return true; }
            }

            if (!string.IsNullOrWhiteSpace(DeviceInterfaces.IOManager.DiagnosticDirectory))
            {
                // Overwrites any earlier diagnostic copy.
                File.Copy(OutputGDTPath, Path.Combine(DeviceInterfaces.IOManager.DiagnosticDirectory, Path.GetFileName(OutputGDTPath)), true);
            }
            GDTPatient output = new GDTPatient(OutputGDTPath);
            // Compares the ID as converted for the medical software with the ID in the output.
            // object.Equals also handles either side being null.
            if (!object.Equals(test.Software.PatientIDToMedicalSoftware(test.ID), output.ID))
            {
                Diagnostic.Log("Patient mismatch: input " + test.ID + " (" + test.Software.PatientIDToMedicalSoftware(test.ID) + ") doesn't match output " + output.ID);
                return false;
            }
            test.PopulateFromGDT(output);
            if (recorder != null)
            {
                // The first successful read fixes the recorder's start at the test time taken from
                // the output, and later reads keep that value.
                if (recorder.StartRecordingDateTime == DateTime.MinValue)
                    recorder.StartRecordingDateTime = test.TestDateTime;
            }
            if (output.TestCollectionDateTime != DateTime.MinValue)
            {
                ecgProTest.DateCollected = output.TestCollectionDateTime.ToUniversalTime();
            }
            return true;
        }

        /// <summary>
        /// Returns the matching process in this user's session that started earliest, or null if
        /// there is none. Every other process object is disposed. For example, copies started at
        /// 09:00, 08:00 and 10:00 yield the 08:00 one.
        /// </summary>
        private static Process GetProcess()
        {
            Process[] processes = Process.GetProcessesByName(PROCESS_NAME);
            List<Process> runningProcesses = new List<Process>();
            int sessionID = Process.GetCurrentProcess().SessionId;
            for (int i = 0; i < processes.Length; i++)
            {
                if (processes[i].SessionId == sessionID)
                {
                    runningProcesses.Add(processes[i]);
                    continue;
                }
                processes[i].Dispose();
            }
            if (runningProcesses.Count == 1)
                return runningProcesses[0];
            if (runningProcesses.Count == 0)
                return null;
            Process firstProcess = runningProcesses[0];
            for (int i = 1; i < runningProcesses.Count; i++)
            {
                if (firstProcess.StartTime > runningProcesses[i].StartTime)
                {
                    firstProcess.Dispose();
                    firstProcess = runningProcesses[i];
                    continue;
                }
                else
                {
                    runningProcesses[i].Dispose();
                }
            }
            return firstProcess;
        }
    }
}
