/*
 * Finds a CardioPerfect workstation install, its companion GDT interface app and its File Link
 * plugin, then sets up files and registry values so tests are exchanged through GDT and PDF files
 * under the user's temp folder. IsInstalled caches the result of GetIsInstalled under a lock.
 * GetIsInstalled looks up each program in the uninstall registry entries, or in Program Files if
 * that fails, and stores the paths in static properties before calling AdjustSettings.
 * AdjustSettings removes the GDT interface's startup shortcut and stops its running copy in this
 * session. It then rewrites the app's Settings.xml directories, writes GDT.xml and Strings.xml
 * from resources, and writes registry values under both CurrentUser and LocalMachine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BobsMethods;
using DeviceInterfaces;
using Microsoft.Win32;
using BraraTix.CPWSInterface.Properties;
using AutomationElement = System.Windows.Automation.AutomationElement;

namespace BraraTix.CPWSInterface
{
    /// <summary>
    /// Device wrapper for the CardioPerfect workstation. The install paths are static, so every
    /// instance shares them, while the installed flag and the version string are cached per
    /// instance.
    /// </summary>
    public class CPWS : DeviceSoftware
    {
        /// <summary>
        ///  e.g. C:\Program Files (x86)\Welch Allyn\CardioPerfect Workstation (CPWS)\Program\mdw.exe
        /// </summary>
        public static string RunPath
        {
            get
            {
                return _RunPath;
            }
            private set
            {
                _RunPath = value;
            }
        }
        /// <summary>
        ///  e.g. C:\Program Files (x86)\Welch Allyn\GDT Interface\GDTInterface.exe
        /// </summary>
        public static string GDTInterfaceRunPath
        {
            get
            {
                return _GDTInterfaceRunPath;
            }
            private set
            {
                _GDTInterfaceRunPath = value;
            }
        }

        /// <summary>
        /// Casts whatever the base GetInstance returns for this type; if that object is not a CPWS,
        /// the cast throws InvalidCastException.
        /// </summary>
        public static CPWS Instance
        {
            get
            {
                return (CPWS)GetInstance(typeof(CPWS));
            }
        }

        private const string CPWS_REG_NAME = "Welch Allyn CardioPerfect";
        private const string CPWS_GDT_REG_NAME = "Welch Allyn GDT Interface";
        private const string PROCESS_FILENAME = "mdw.exe";
        public const string PROCESS_NAME = "mdw";
        private const string GDT_PROCESS_FILENAME = "GDTInterface.exe";
        public const string GDT_PROCESS_NAME = "GDTInterface";
        private const string GDT_LNK_FILE = @"GDT Interface.lnk";
        private const string FILE_LINK_FILENAME = @"CPFileLinkPlugins.dll";
        private const string REG_FILE_LINK_PATH = @"SOFTWARE\Cardio Control\MDW\Plugins\File Link";
        private const string REG_CONN_STRING_PATH = @"SOFTWARE\Cardio Control\MDW\ConnectionString";
        private const string REG_MDW_PATH = @"SOFTWARE\Cardio Control\MDW";
        private const string REG_CARDIO_PERFECT_PATH = @"SOFTWARE\Cardio Control\MDW\Modules\Cardio Perfect";
        private const string REG_ABP_PERFECT_PATH = @"SOFTWARE\Cardio Control\MDW\Modules\ABP Perfect";
        private const string REG_SPIRO_PERFECT_PATH = @"SOFTWARE\Cardio Control\MDW\Modules\Spiro Perfect";
        private const string REG_CP_MONITOR_PATH = @"SOFTWARE\Cardio Control\MDW\Modules\Cardio Perfect\Monitor";
        private const string GET_CP_MAIN_FORM_PATH = @"SOFTWARE\Cardio Control\MDW\Modules\Cardio Perfect\MainForm";
        private const string REG_FILE_EXTENSION_KEY = "EXTFileExtension";
        private const string REG_PDF_OUTPUT_PATTERN_KEY = "FileOutputPattern";
        private const string REG_PDF_DIRECTORY_KEY = "FileOutputDirectory";
        private const string REG_AUTHENTICATION_KEY = "AuthenticationMode";
        private const string REG_AUTO_LOGIN_KEY = "AutoLogin";
        private const string REG_TITLE_KEY = "PrintoutTitle";
        private const string REG_SUB_TITLE_KEY = "PrintoutSubTitle";
        private const string REG_EXPORT_FOLDER_KEY = "ExportFolder";
        /// <summary>
        /// these are the settings that the FileLink reg key (REG_FILE_LINK_PATH)
        /// takes and sets to 1 to cause them to notify us.  This simplifies the
        /// registration process
        /// </summary>
        public static readonly string[] FileLinkBoolSettings = new[]  
        {
            "EXTInterpAdded", 
            "EXTTestRecorded", 
            "EXTTestUpdated", 
            "XMLInterpAdded", 
            "XMLTestRecorded", 
            "XMLTestUpdated" 
        };

        // path to the GDT files we generate - Incoming/outgoing file directory
        public static readonly string GDTFolder = Path.Combine(Path.GetTempPath(), "VALRARIX\\WelchAllyn\\GDT");
        /// <summary>
        /// All GDT paths hang off the per-user temp path, for example C:\Temp gives
        /// C:\Temp\VALRARIX\WelchAllyn\GDT\Output here and ...\Output\CPW2EPS.GDT for
        /// OutputGDTPath.
        /// </summary>
        public static readonly string GDTOutputFolder = Path.Combine(GDTFolder, "Output");
        public static readonly string GDTOutputArchiveFolder = Path.Combine(GDTOutputFolder, "Archive");
        public static readonly string GDTFailedFolder = Path.Combine(GDTOutputFolder, "FAILED");
        /// <summary>
        /// InputGDTPath sits in the folder AdjustSettings writes as the GDT interface's incoming
        /// directory. OutputGDTPath sits in the folder written as its outgoing directory and as the
        /// MDW ExportFolder.
        /// </summary>
        public static readonly string InputGDTPath = Path.Combine(GDTFolder, "tbn.gdt");
        public static readonly string OutputGDTPath = Path.Combine(GDTOutputFolder,"CPW2EPS.GDT");
        // path to the settings.xml file the GDT interface app uses
        public static readonly string SettingsPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Welch Allyn\\GDT Interface\\Settings.xml");
        // path to the GDT.xml defintion file the GDT interface app uses
        private static readonly string GDTXMLSpecificationPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Welch Allyn\\GDT Interface\\GDT.xml");
        // path to the strings.xml file the GDT interface app uses
        private static readonly string StringsXMLSpecificationPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Welch Allyn\\GDT Interface\\Strings.xml");
        // output PDF folder
        public static readonly string PDFOutputFolder = Path.Combine(Path.GetTempPath(), "VALRARIX\\WelchAllyn\\PDF");


        /// <summary>
        /// Both stay null until GetIsInstalled finds the executables; Version depends on _RunPath
        /// being set first.
        /// </summary>
        private static string _RunPath = null;
        private static string _GDTInterfaceRunPath = null;
        /// <summary>
        /// Null means the install check has not run yet; it is set once, under IsInstalledLock.
        /// </summary>
        private bool? _IsInstalled;
        private string _Version;

        public override string Name
        {
            get
            {
                return "CardioPerfect";
            }
        }

        public override string ID
        {
            get
            {
                return "CPWS";
            }
        }

        public override string Vendor
        {
            get
            {
                return "Welch Allyn";
            }
        }

        public override string Version
        {
            get
            {
                // When RunPath is still null, this returns null without caching, so a later call
                // made after IsInstalled has found the path can still compute the version.
                if (_Version == null)
                {
                    if (RunPath == null)
                        return null;
                    _Version = MultiPartVersion.GetFileVersionString(RunPath);
                }
                return _Version;
            }
        }

        public override TestTypeEnum[] TestTypes
        {
            get
            {
                // A fresh array on each call, so a caller changing it cannot affect other callers.
                return new[] { TestTypeEnum.ECG, TestTypeEnum.ABPM };
            }
        }

        public CPWS(string prefix, string diagnosticDirectory = null, Action<int, string> log = null) 
            : base(prefix, diagnosticDirectory, log)
        { }

        public CPWS(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null) 
            : base(idToMedical, idFromMedical, diagnosticDirectory, log)
        { }

        /// <summary>
        /// Counts mdw processes in every session, unlike GetProcess, which filters by session. The
        /// handles are disposed before Length is read, but the array itself remains valid for
        /// counting.
        /// </summary>
        public override bool IsOpen()
        {
            var processes = Process.GetProcessesByName(CPWS.PROCESS_NAME);
            foreach (var process in processes)
                process.Dispose();
            return processes.Length > 0;
        }

        /// <summary>
        /// Any type other than ECG or ABPM ends in an ArgumentException.
        /// </summary>
        public override Test CreateTest(TestTypeEnum testType)
        {
            if (testType == TestTypeEnum.ECG)
            {
                return new CPWS_ECG();
            }
            else if (testType == TestTypeEnum.ABPM)
            {
                return new CPWS_ABPM();
            }
            throw new ArgumentException("Invalid test type specified. Only ECG, ABPM and Spirometry tests are currently supported.", "testType");
        }

        /// <summary>
        /// Tries the Program Files folder, then the x86 folder, then the two literal C: paths,
        /// returning the first file that exists or null. The literal paths still cover the 64-bit
        /// folder when ProgramFiles resolves to the x86 folder, as it does for a 32-bit process on
        /// 64-bit Windows.
        /// </summary>
        private string GetRunPathFromProgFiles(string relativePathFromProgFiles)
        {
            var checkPaths = new []
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    relativePathFromProgFiles),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    relativePathFromProgFiles),
                ("C:\\Program Files\\" + relativePathFromProgFiles),
                ("C:\\Program Files (x86)\\" + relativePathFromProgFiles)
            };
            foreach (var path in checkPaths)
                if (File.Exists(path))
                    return path;
            return null;
        }

        readonly object IsInstalledLock = new object();
        /// <summary>
        /// The first caller runs GetIsInstalled while any others wait on the lock, and later
        /// callers get the cached value. A false result is cached too, so an install made
        /// afterwards is not seen by this instance. The finally releases the lock even on the early
        /// return inside the try.
        /// </summary>
        public override bool IsInstalled()
        {
            try
            {
                Monitor.Enter(IsInstalledLock);
                if (_IsInstalled != null)
                    return _IsInstalled.Value;
                _IsInstalled = GetIsInstalled();
            }
            finally
            {
                Monitor.Exit(IsInstalledLock);
            }

            // Read again outside the lock; if GetIsInstalled threw, the exception has already
            // propagated and this line is not reached.
            if (_IsInstalled != null)
                return _IsInstalled.Value;
            return false;
        }

        // NOTE this is a totally separate app (under Welch Allyn)
        // C:\Program Files (x86)\Welch Allyn\CardioPerfect Workstation (CPWS)
        public bool GetIsInstalled()
        {
            
            // Each of the three components must be found, and AdjustSettings must succeed, for
            // this to return true. Paths are written to the static properties as they are found,
            // so an early false can leave some of them set.
            AddLog(2, "Checking " + Name + " Is Installed");

            // The 32-bit view is searched first; the 64-bit view is added only on a 64-bit OS. The
            // loop stops at the first view whose entry yields an existing file.
            List<RegistryView> views = new List<RegistryView>() { RegistryView.Registry32 };
            if (Environment.Is64BitOperatingSystem)
                views.Add(RegistryView.Registry64);
            foreach (var view in views)
            {
                using (var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var subKey = rk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Welch Allyn CardioPerfect"))
                {
                    if (subKey == null)
                        continue;
                    var uninstallString = subKey.GetStringDataFromName("UninstallString");
                    if (uninstallString == null)
                        continue;
                    // Everything before "UNWISE" is taken as the install folder. For example,
                    // "D:\MDW\UNWISE.EXE D:\MDW\INSTALL.LOG" gives "D:\MDW\", and then
                    // D:\MDW\mdw.exe. A string without "UNWISE" is used whole, and one that starts
                    // with it gives an empty folder and is skipped.
                    var folder = uninstallString.Split(new[] { "UNWISE" }, StringSplitOptions.None)[0];
                    if (string.IsNullOrEmpty(folder))
                        continue;
                    folder = Path.Combine(folder, PROCESS_FILENAME);
                    if (File.Exists(folder))
                    {
                        AddLog(2, Name + " Install Location: " + folder);
                        RunPath = folder;
                        break;
                    }
                }
            }
            // RunPath is static, so a path found by an earlier call on any instance also skips
            // this Program Files fallback.
            if (RunPath == null)
            {
                RunPath = GetRunPathFromProgFiles("Cardio Control\\MDW\\mdw.exe");
                if (RunPath == null)
                {
                    AddLog(2, ("Welch Allyn CardioPerfect is not Installed"));
                    return false;
                }
            }

            // Same lookup as for mdw.exe, repeated for the GDT interface's uninstall entry.
            foreach (var view in views)
            {
                using (var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var subKey = rk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Welch Allyn GDT Interface"))
                {
                    if (subKey == null)
                        continue;
                    var uninstallString = subKey.GetStringDataFromName("UninstallString");
                    if (uninstallString == null)
                        continue;
                    var folder = uninstallString.Split(new[] { "UNWISE" }, StringSplitOptions.None)[0];
                    if (string.IsNullOrEmpty(folder))
                        continue;
                    folder = Path.Combine(folder, GDT_PROCESS_FILENAME);
                    if (File.Exists(folder))
                    {
                        AddLog(2, Name + " GDT Install Location: " + folder);
                        GDTInterfaceRunPath = folder;
                        break;
                    }
                }
            }
            if (GDTInterfaceRunPath == null)
            {
                GDTInterfaceRunPath = GetRunPathFromProgFiles("Welch Allyn\\GDT Interface\\" + GDT_PROCESS_FILENAME);
                if (GDTInterfaceRunPath == null)
                {
                    AddLog(2, Name + " GDT is not Installed");
                    return false;
                }
            }
            // the uninstall path is used to find the FileLink plugin
            var pluginPath = 
                RegistryKeyExtension.GetRunPathSearchingUninstall("Welch Allyn CardioPerfect File Link", FILE_LINK_FILENAME);
            if (pluginPath == null)
            {
                pluginPath = GetRunPathFromProgFiles(
                    "Cardio Control\\MDW\\plugins\\CPFileLinkPlugins.dll");

                if (pluginPath == null)
                {
                    AddLog(2, (Name + " FileLink is not Installed"));
                    return false;
                }
            }
            AddLog(2, Name + " FileLink Install Location: " + pluginPath);

            // make sure our registry inside Cardio Perfect are as we need them to be
            if (!AdjustSettings())
                return false;
            return true;
        }
        /// <summary>
        /// Any exception from the file, process or registry steps lands in the single catch below
        /// and makes the method return false.
        /// </summary>
        private bool AdjustSettings()
        {
            // handle cleaning up the gdt app
            try
            {
                // delete it all the time, since it could have been made by CWP after we verify it does not exist
                // remove GDT interface for currently logged in user (CommonStartup refreshed upon login/logout)
                var path = Path.Combine(new[]{
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft\Windows\Start Menu\Programs\Startup\" + GDT_LNK_FILE});
                // The shortcut lives in the current user's own Startup folder under
                // ApplicationData, so only that user's copy is removed.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    if (IOManager.IsDiagnostic)
                        AddLog(2, $"GDT Interface File Deleted: {path}");
                }
                // clean up the starter for the GDT interface
                using (var process = GetProcess(GDT_PROCESS_NAME))
                if (process != null)
                {
                    process.Kill();
                    if (IOManager.IsDiagnostic)
                            AddLog(2, ($"GDT Interface Killed"));
                }

                // set up the GDT interface settings we use
                var xmlStr = File.ReadAllText(SettingsPath);
                // \s+ needs at least one whitespace run between the tags. The greedy .+ does not
                // cross newlines, so it replaces up to the last </VALUE> on that line. If the
                // pattern does not match, the text is left unchanged without any error.
                xmlStr = System.Text.RegularExpressions.Regex.Replace(xmlStr, 
                    @"<INCOMING_GDT_FILE_DIRECTORY>\s+<VALUE>.+<\/VALUE>",
                    String.Format("<INCOMING_GDT_FILE_DIRECTORY>\r\n\t\t<VALUE>{0}</VALUE>", GDTFolder));
                xmlStr = System.Text.RegularExpressions.Regex.Replace(xmlStr, 
                    @"<OUTGOING_GDT_FILE_DIRECTORY>\s+<VALUE>.+<\/VALUE>",
                    String.Format("<OUTGOING_GDT_FILE_DIRECTORY>\n\t\t<VALUE>{0}</VALUE>", GDTOutputFolder));
                File.WriteAllText(SettingsPath, xmlStr);
                // Both definition files are overwritten with the embedded resource text on every
                // run, replacing whatever the GDT app had there.
                using (var sw = new StreamWriter(GDTXMLSpecificationPath))
                    sw.Write(Resources.GDT);
                using (var sw = new StreamWriter(StringsXMLSpecificationPath))
                    sw.Write(Resources.Strings);

                // On a 64-bit OS this picks the 32-bit view, which maps under WOW6432Node. On a
                // 32-bit OS, .NET falls back to the 32-bit view when 64 is requested, so the
                // writes always go to the 32-bit view. In the return below, && runs the three
                // steps in order and stops at the first false.
                RegistryView view;
                if (Environment.Is64BitOperatingSystem)
                    view = RegistryView.Registry32;
                else
                    view = RegistryView.Registry64;
                // current user and local machine both need to be set up
                return CurrentUserAndLocalMachineSettings(view) && CurrentUserSettings(view) && LocalMachineSettings(view);
            }
            catch(Exception ex)
            {
                // Access-denied errors add a level-1 message naming the GDT data folder and the
                // registry location, so a user can grant rights there. Every error logs its
                // message, and the full exception only in diagnostic mode.
                if(ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    RegistryView view;
                    string MLamRegPath;
                    if (Environment.Is64BitOperatingSystem)
                    {
                        view = RegistryView.Registry32;
                        // RegistryKey.ToString gives the key name, so this reads like
                        // "HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Cardio Control", the location
                        // where the 32-bit view's writes land.
                        MLamRegPath = $@"{RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)}\SOFTWARE\WOW6432Node\Cardio Control";
                    }
                    else
                    {
                        view = RegistryView.Registry64;
                        MLamRegPath = $@"{RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)}\SOFTWARE\Cardio Control";
                    }
                    string gdtPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welch Allyn\\GDT Interface");
                    AddLog(1, string.Format(Resources.UnauthorizedAccessMessage, Vendor, Name, gdtPath, MLamRegPath));
                }
                AddLog(2, Vendor + " Error: " + ex.Message);
                if (IOManager.IsDiagnostic)
                    AddLog(2, ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// thse settings are needed according to the vendor documentation; not all
        /// are used by us, but still must be done for other Welch Allyn products to work
        /// </summary>
        private bool CurrentUserAndLocalMachineSettings(RegistryView view)
        {
            // The same keys are written first to CurrentUser and then to LocalMachine. An
            // exception in either hive propagates to the catch in AdjustSettings.
            var hives = new List<RegistryHive> { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            foreach (var hive in hives)
            using (RegistryKey rk = RegistryKey.OpenBaseKey(hive, view))
            {
                // Integer values such as the 1 for each File Link flag are stored as REG_DWORD,
                // and strings as REG_SZ.
                using (var fileLink = rk.CreateOrOpenSubKeyWriteable(REG_FILE_LINK_PATH))
                {
                    // allow all of our desired configurations to get enabled
                    foreach (string settingName in FileLinkBoolSettings)
                        fileLink.SetValue(settingName, 1);
                    // configure our PDF output options/requirements
                    foreach (string[] settingValue in new[] 
                    {
                        new[] { REG_FILE_EXTENSION_KEY, "PDF" },
                        new[] { REG_PDF_DIRECTORY_KEY, PDFOutputFolder },
                        new[] { REG_PDF_OUTPUT_PATTERN_KEY, 
                            "WelchAllynPDF_%PATIENTID%_%TESTDATE%_%TESTTYPE%" },
                    })
                        fileLink.SetValue(settingValue[0], settingValue[1]);
                }
                // configure our headers and trigger GDT interface path
                using (var mdw = rk.CreateOrOpenSubKeyWriteable(REG_MDW_PATH))
                {
                    // ExportFolder points at GDTOutputFolder, the same folder Settings.xml names
                    // as the GDT interface's outgoing directory.
                    foreach (string[] settingValue in new[] 
                    {
                        // headers of our outgoing output
                        new[] { REG_TITLE_KEY, Vendor + " " + Name + " ECG" }, 
                        new[] { REG_SUB_TITLE_KEY, "VALRARIX" },
                        new[] { REG_EXPORT_FOLDER_KEY, GDTOutputFolder }
                    })
                        mdw.SetValue(settingValue[0], settingValue[1]);
                }
                // configure the report templates the plugin will send to us
                using (var cardioPerfect = rk.CreateOrOpenSubKeyWriteable(REG_CARDIO_PERFECT_PATH))
                {
                    // Template lists are CRLF-separated names ending in a trailing CRLF; only the
                    // 4x3 template is selected for ECG.
                    cardioPerfect.SetValue("SelectedTemplates", "4x3\r\n\r\n");
                    cardioPerfect.SetValue("ShowNewEcgDialog", 1);
                }
                using (var abpPerfect = rk.CreateOrOpenSubKeyWriteable(REG_ABP_PERFECT_PATH))
                    abpPerfect.SetValue("SelectedTemplates", "Exceeding Norms\r\nFrequency distributions\r\nHourly Intervals\r\nMeasurements\r\nRise and Fall\r\nScatter Points\r\nSummary\r\nTrends\r\n");
                using (var spiroPerfect = rk.CreateOrOpenSubKeyWriteable(REG_SPIRO_PERFECT_PATH))
                    spiroPerfect.SetValue("SelectedTemplates", "All Plus Best Efforts FV\r\nBest Three FVC\r\nMeasurements\r\nTrend\r\n");
                using (var monitor = rk.CreateOrOpenSubKeyWriteable(REG_CP_MONITOR_PATH))
                {
                    // SetValue stores a bool with ToString as a REG_SZ, so these values read back
                    // as "True", not as a DWORD.
                    monitor.SetValue("cbMuscleFilter.Checked", true);
                    monitor.SetValue("cbNotchFilter.Checked", true);
                }
                // used to configure the backend database connection (configured on install of the software)
                // and login auth/no login on start ("auto login" set to 1 and "auth" to 0)
                using (var conn = rk.CreateOrOpenSubKeyWriteable(REG_CONN_STRING_PATH))
                {
                    // Returning here leaves the values already written in this hive, and in
                    // CurrentUser when this is the LocalMachine pass, in place.
                    if (conn == null)
                        return false;
                    // The boxed ints are stored as REG_DWORD; element 0 supplies the value name
                    // through ToString.
                    foreach (object[] settingValue in new[] 
                    {
                        new object[] { REG_AUTO_LOGIN_KEY, 1 },
                        new object[] { REG_AUTHENTICATION_KEY, 0 },
                    })
                        conn.SetValue(settingValue[0].ToString(), settingValue[1]);
                }
            }
            return true;
        }
        /// <summary>
        /// Writes only to CurrentUser, in the view chosen by AdjustSettings. Failures surface as
        /// exceptions, not as false.
        /// </summary>
        private bool CurrentUserSettings(RegistryView view)
        {
            using (RegistryKey currentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            {
                // configure the main form to not turn off the muscle filter on stop of the program
                using (var programOptions = currentUserKey.CreateOrOpenSubKeyWriteable(GET_CP_MAIN_FORM_PATH))
                {
                    programOptions.SetValue("AcMuscleFilter.Checked", true);
                }
            }
            return true;
        }
        private bool LocalMachineSettings(RegistryView view)
        {
            return true;
        }

        


        /// <summary>
        /// Keeps only processes in the caller's session and disposes the others. It returns null if
        /// none are left, the one match if there is one, and otherwise the earliest-started. For
        /// example, with start times 9:00, 8:00 and 8:30, 9:00 is replaced by 8:00 and disposed,
        /// 8:30 is disposed, and 8:00 is returned. On a tie the earlier-listed process wins. The
        /// caller owns the returned Process and must dispose it.
        /// </summary>
        public static Process GetProcess(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            var sessions = new List<Process>();
            var currentSession = Process.GetCurrentProcess().SessionId;
            foreach (var p in processes)
                if (p.SessionId == currentSession)
                    sessions.Add(p);
                else
                    p.Dispose();
            if (sessions.Count == 1)
                return sessions[0];
            else if (sessions.Count == 0)
                return null;
            var ret = sessions[0];
            for (int i = 1; i < sessions.Count; ++i)
            {
                if (ret.StartTime > sessions[i].StartTime)
                {
                    ret.Dispose();
                    ret = sessions[i];
                }
                else
                    sessions[i].Dispose();
            }
            return ret;
        }

#pragma warning disable 0169
        public AutomationElement mainCPWSWindow;

    }
}
