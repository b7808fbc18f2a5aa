/*
 * Drives an external spirometry program as a device. It reads and rewrites the program's two ini
 * files to learn and enforce its exchange paths, starts or reuses its process, hands it a patient
 * file and collects the results. DoSpiro2000Ini and DoVeldanoIni fill RunPath, OutputPDFDirectory
 * and the static exchange paths, which Version, CreateDirectories, PerformTest and ReviewTest then
 * rely on, so a reading call such as IsInstalled has to come first. A test writes an input file,
 * waits until the program has taken it, and finds the measurement window through UI Automation. It
 * then waits for Output_report.xml, closes the program, waits for Output.xml and attaches the
 * newest PDF. DateOfStart is shared by all these waits so that files from earlier runs are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using BobsMethods;
using DeviceInterfaces;
using GDTInterface;
using MireTro;
using System.Windows.Automation;
using System.Windows.Forms;

namespace MireTro
{
    public class Veldano : DeviceSoftware
    {
        #region Constants

        /// <summary>
        /// Written to the ActionEnabled key of the session-saving PDF action. The naming constants
        /// below are enforced the same way, overwriting whatever value the ini held.
        /// </summary>
        private const string ACTION_ENABLED_SETTING = "1";
        /// <summary>
        /// The default exchange paths live under the machine-wide application data folder and are
        /// used when the ini leaves a path blank. The GDT3 paths have no defaults of their own and
        /// fall back to these GDT paths.
        /// </summary>
        private static readonly string DEFAULT_INPUT_GDT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Veldano\Datatransfer\Input.gdt");
        private static readonly string DEFAULT_INPUT_XML_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Veldano\Datatransfer\Input.xml");
        private static readonly string DEFAULT_OUTPUT_GDT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Veldano\Datatransfer\Output.gdt");
        private static readonly string DEFAULT_OUTPUT_XML_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Veldano\Datatransfer\Output.xml");
        /// <summary>
        /// Used when the DestinationFolder of the session-saving PDF action is blank. ReviewTest
        /// and PerformTest search this folder for the newest PDF.
        /// </summary>
        private static readonly string DEFAULT_OUTPUT_PDF_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Veldano\Datatransfer\PDF export\Session save");
        private const string AUTO_FILE_NAMING_SETTING = "1";
        private const string NAME_ELEMENT_1_SETTING = "LASTNAMEFIRSTNAME";
        private const string NAME_ELEMENT_2_SETTING = "PERSONID";
        private const string NAME_ELEMENT_3_SETTING = "SESSIONDATEANDTIME";
        /// <summary>
        /// An empty string, so NameElement4 is cleared whenever it holds anything.
        /// </summary>
        private const string NAME_ELEMENT_4_SETTING = "";
        /// <summary>
        /// These two HIS values are forced by DoVeldanoIni in every mode, not only when saving.
        /// </summary>
        private const string AUTO_EXPORT_OPTION_SETTING = "0";
        private const string EXPORT_SESSION_DATA_SETTING = "0";
        /// <summary>
        /// Process name without extension, as Process.GetProcessesByName expects. It matches the
        /// file name in DEFAULT_RUN_PATH.
        /// </summary>
        private const string PROCESS_NAME = "PersonsAndStudies";
        /// <summary>
        /// Both ini locations are fixed and are not derived from RunPath or from the default
        /// folders above.
        /// </summary>
        private const string SPIRO_INI_PATH = @"C:\Veldano\Spiro2000\Spiro2000.ini";
        private const string VELDANO_INI_PATH = @"C:\ProgramData\Veldano\Veldano.ini";

        #endregion

        /// <summary>
        /// UTC time taken just before the program is started or brought forward. The output waits
        /// and the PDF search accept only files written after it, so results of earlier runs are
        /// ignored.
        /// </summary>
        internal DateTime DateOfStart;

        #region Public Enumerations

        /// <summary>
        /// The numeric values are what DoVeldanoIni writes to and parses from the HIS system key,
        /// so renumbering them changes what the ini contains.
        /// </summary>
        public enum AutoImportExportSystemEnum
        {
            None = 0,
            GDT = 1,
            GDT3 = 2,
            XML = 3
        }

        #endregion //Public Enumerations

        #region Private Constants

        /// <summary>
        /// Fallback for Spiro2000.ini's ExternalPersonBrowserPath when that key is blank.
        /// </summary>
        private const string DEFAULT_RUN_PATH = @"C:\Program Files\Veldano\Applications\PersonsAndStudies.exe";

        #endregion //Private Constants

        #region Public Properties

        /// <summary>
        /// Only spirometry is offered. CreateTest throws for any other type.
        /// </summary>
        public override TestTypeEnum[] TestTypes { get { return new TestTypeEnum[] { TestTypeEnum.Spirometry }; } }

        public override string Name { get { return "Veldano"; } }

        public override string ID { get { return "Veldano"; } }

        public override string Vendor { get { return "Veldano"; } }

        /// <summary>
        /// Set only by DoSpiro2000Ini when it reads, and null until then. The test methods start
        /// the program from this path.
        /// </summary>
        public static string RunPath { get; private set; } = null;

        private string _Version;
        public override string Version
        {
            get
            {
                // Computed once from the file version of RunPath and then cached. While RunPath is
                // unset it returns null without caching, so a call made after the settings are
                // read can still succeed.
                if (_Version is null)
                {
                    if (Veldano.RunPath is null)
                    {
                        return null;
                    }

                    _Version = MultiPartVersion.GetFileVersionString(RunPath);
                }
                return _Version;
            }
        }

        #endregion //Public Properties

        #region Public Static Properties

        /// <summary>
        /// Fetched from GetInstance, keyed by this type. ReviewTest and PerformTest pass it when
        /// they build the exchange files.
        /// </summary>
        public static Veldano Instance { get { return (Veldano)GetInstance(typeof(Veldano)); } }

        /// <summary>
        /// These paths are filled by DoSpiro2000Ini and DoVeldanoIni when they read, with
        /// backslashes unescaped. The same methods write them back when saving.
        /// </summary>
        public static string OutputPDFDirectory { get; private set; } = null;

        public static string InputGDTPath { get; private set; } = null;

        public static string OutputGDTPath { get; private set; } = null;

        public static string InputGDT3Path { get; private set; } = null;

        public static string OutputGDT3Path { get; private set; } = null;

        public static string InputXMLPath { get; private set; } = null;

        public static string OutputXMLPath { get; private set; } = null;

        /// <summary>
        /// Starts as None. DoVeldanoIni reads a None from the ini as XML, and the test methods
        /// switch the value to GDT3 or XML before launching.
        /// </summary>
        public static AutoImportExportSystemEnum AutoImportExportSystem { get; set; } = AutoImportExportSystemEnum.None;

        #endregion  //Public Static Properties

        #region Public Methods

        public override bool IsOpen()
        {
            // Counts matching processes in every session, whereas GetProcess looks only at the
            // current one. Each Process handle is disposed before answering, because only the
            // count is needed.
            Process[] arProVeldanos = Process.GetProcessesByName(PROCESS_NAME);

            for (int i = 0; i < arProVeldanos.Length; i++)
            {
                arProVeldanos[i].Dispose();
            }

            return arProVeldanos.Length != 0;
        }

        #endregion //Public Methods

        #region Private Methods

        /// <summary>
        /// The process that owns the measurement window. SetTestProcess sets it, CloseSoftware ends
        /// it, and it may differ from the launched process.
        /// </summary>
        private Process SpiroTestProcess { get; set; }

        private bool PopulateSettings()
        {
            // Reads both ini files without writing (doSave false), which fills RunPath,
            // OutputPDFDirectory and the exchange paths. Defaults chosen for blank keys stay in
            // memory only. Spiro2000.ini is read first, and a false from it skips Veldano.ini.
            if (!DoSpiro2000Ini(doSave: false, throwOnFileNotFound: false) ||
                !DoVeldanoIni(doSave: false))
            {
                return false;
            }
            return true;
        }

        private bool DoSpiro2000Ini(bool? doSave, bool throwOnFileNotFound)
        {
            // doSave has three meanings. False reads into the static properties and writes
            // nothing; true writes the static values into the ini; null reads like false but also
            // writes defaults and forced values back. The method returns false, or throws when
            // throwOnFileNotFound is set, if the ini is missing or, in the reading modes, the
            // configured program is missing.
            Diagnostic.Log("Veldano.DoSpiro2000Ini({0})", doSave);

            if (!File.Exists(SPIRO_INI_PATH))
            {
                Diagnostic.Log("Veldano.DoSpiro2000Ini returns false (Spiro2000.ini doesn't exist)");
                if (throwOnFileNotFound)
                {
                    throw new FileNotFoundException($"Spiro2000.ini file not found (C:\\Veldano\\Spiro2000\\Spiro2000.ini).");
                }
                return false;
            }

            bool needUpdateIni = false;

            FileStream newIni = null;
            string newIniPath = null;
            // The finally closes the temp stream even when reading throws or returns early.
            try
            {
                // A temporary copy is created for true and null. In pure read mode newIni stays
                // null and no output is produced.
                if (doSave != false)
                {
                    newIniPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    newIni = File.Open(newIniPath, FileMode.Create, FileAccess.Write);
                }

                // The enumerator gets newIni as its output, and the temp file later replaces the
                // original, so edits are made by assigning CurrentValue while reading.
                using (FileStream readIni = File.Open(SPIRO_INI_PATH, FileMode.Open, FileAccess.Read))
                using (IniEnumerator iniWriter = new IniEnumerator(readIni, newIni)) //in read mode still has an output FileStream i.e. newIni, which is disposed at the end of the method
                {
                    #region PDF_Image

                    // Headers are visited in file order. Only PDF_Image and Environment are acted
                    // on, and their settings are consumed by the inner loops.
                    while (iniWriter.ReadToNextHeader())
                    {
                        if (iniWriter.CurrentHeader.Equals("PDF_Image"))
                        {
                            while (true)
                            {
                                // Skips settings until an ActionName key whose value is
                                // SAVING_SESSION. The scan also stops at end of file or at the
                                // next header, which the following check turns into leaving this
                                // section.
                                if (iniWriter.ReadSetting() && !iniWriter.IsHeader && (!iniWriter.CurrentSetting.StartsWith("ActionName") || !iniWriter.CurrentValue.Equals("SAVING_SESSION"))) continue;
                                if (iniWriter.IsEOF || iniWriter.IsHeader) break;
                                // Remembered so that the action's other keys, which may come
                                // before its ImageFormat key, can be read again after the search.
                                IniEnumerator.Position positionInIni = iniWriter.GetCurrentPosition();

                                // The suffix after ActionName identifies one action. For example,
                                // ActionName3 gives "3", so the keys to handle are ImageFormat3,
                                // ActionEnabled3, DestinationFolder3, NameElement1_3 and so on.
                                string postfix = iniWriter.CurrentSetting.Substring("ActionName".Length);
                                while (iniWriter.ReadSetting() && !iniWriter.CurrentSetting.Equals("ImageFormat" + postfix)) ;
                                // Only an action with a blank ImageFormat is taken over. An action
                                // whose ImageFormat has a value is left untouched.
                                if (iniWriter.CurrentValue.Length <= 0)
                                {
                                    iniWriter.Back(positionInIni);

                                    // Up to seven recognised keys are handled, one per enforced
                                    // setting. Unrelated keys are skipped without being counted.
                                    int count = 0;
                                    while (iniWriter.ReadSetting() && count < 7)
                                    {
                                        if (iniWriter.CurrentSetting.Equals("ActionEnabled" + postfix))
                                        {
                                            if (!iniWriter.CurrentValue.Equals(ACTION_ENABLED_SETTING))
                                            {
                                                iniWriter.CurrentValue = ACTION_ENABLED_SETTING;
                                                // Any changed value sets needUpdateIni, which later
                                                // decides whether the temp file replaces the ini.
                                                needUpdateIni = true;
                                            }
                                        }
                                        else if (iniWriter.CurrentSetting.Equals("DestinationFolder" + postfix))
                                        {
                                            // When saving, the folder held in OutputPDFDirectory
                                            // is written. When reading, the ini value is adopted,
                                            // and a blank value is replaced by the default.
                                            if (doSave == true)
                                            {
                                                if (!iniWriter.CurrentValue.Equals(OutputPDFDirectory))
                                                {
                                                    iniWriter.CurrentValue = OutputPDFDirectory;
                                                    needUpdateIni = true;
                                                }
                                            }
                                            else
                                            {
                                                OutputPDFDirectory = iniWriter.CurrentValue;
                                                if (string.IsNullOrWhiteSpace(OutputPDFDirectory))
                                                {
                                                    OutputPDFDirectory = DEFAULT_OUTPUT_PDF_DIRECTORY;
                                                    iniWriter.CurrentValue = OutputPDFDirectory;
                                                    needUpdateIni = true;
                                                }

                                                Diagnostic.Log("Spiro2000.ini: OutputPDFDirectory: {0}", iniWriter.CurrentValue);
                                            }
                                        }
                                        else if (iniWriter.CurrentSetting.Equals("AutoFileNaming" + postfix))
                                        {
                                            if (!iniWriter.CurrentValue.Equals(AUTO_FILE_NAMING_SETTING))
                                            {
                                                iniWriter.CurrentValue = AUTO_FILE_NAMING_SETTING;
                                                needUpdateIni = true;
                                            }
                                        }
                                        else if (iniWriter.CurrentSetting.Equals("NameElement1_" + postfix))
                                        {
                                            if (!iniWriter.CurrentValue.Equals(NAME_ELEMENT_1_SETTING))
                                            {
                                                iniWriter.CurrentValue = NAME_ELEMENT_1_SETTING;
                                                needUpdateIni = true;
                                            }
                                        }
                                        else if (iniWriter.CurrentSetting.Equals("NameElement2_" + postfix))
                                        {
                                            if (!iniWriter.CurrentValue.Equals(NAME_ELEMENT_2_SETTING))
                                            {
                                                iniWriter.CurrentValue = NAME_ELEMENT_2_SETTING;
                                                needUpdateIni = true;
                                            }
                                        }
                                        else if (iniWriter.CurrentSetting.Equals("NameElement3_" + postfix))
                                        {
                                            if (!iniWriter.CurrentValue.Equals(NAME_ELEMENT_3_SETTING))
                                            {
                                                iniWriter.CurrentValue = NAME_ELEMENT_3_SETTING;
                                                needUpdateIni = true;
                                            }
                                        }
                                        else if (iniWriter.CurrentSetting.Equals("NameElement4_" + postfix))
                                        {
                                            if (!iniWriter.CurrentValue.Equals(NAME_ELEMENT_4_SETTING))
                                            {
                                                iniWriter.CurrentValue = NAME_ELEMENT_4_SETTING;
                                                needUpdateIni = true;
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                        count++;
                                    }
                                }

                                // After one action is handled, the scan goes on looking for
                                // another SAVING_SESSION action until the section or the file
                                // ends.
                                if (iniWriter.IsEOF) break;
                                if (iniWriter.IsHeader) break;
                            }
                        }
                        else if (iniWriter.CurrentHeader.Equals("Environment"))
                        {
                            // Two keys matter in this section, and the loop stops once both have
                            // been seen.
                            int count = 0;
                            while (iniWriter.ReadSetting() && count < 2)
                            {
                                if (iniWriter.CurrentSetting.Equals("ExternalPersonBrowserPath"))
                                {
                                    count++;

                                    // In save mode RunPath is written as it is and is not checked
                                    // for existence.
                                    if (doSave == true)
                                    {
                                        if (!iniWriter.CurrentValue.Equals(RunPath))
                                        {
                                            iniWriter.CurrentValue = RunPath;
                                            needUpdateIni = true;
                                        }
                                        continue;
                                    }

                                    // A blank path becomes DEFAULT_RUN_PATH and is then checked
                                    // like any other path.
                                    if (string.IsNullOrWhiteSpace(iniWriter.CurrentValue))
                                    {
                                        RunPath = DEFAULT_RUN_PATH;
                                        iniWriter.CurrentValue = RunPath;
                                        needUpdateIni = true;
                                    }

                                    Diagnostic.Log("Spiro2000.ini: RunPath: {0}", iniWriter.CurrentValue);

                                    // A missing program makes the device count as not installed.
                                    if (!File.Exists(iniWriter.CurrentValue))
                                    {
                                        Diagnostic.Log($"Veldano.DoSpiro2000Ini returns false (Spiro2000.ini's ExternalPersonBrowserPath file not found)");
                                        if (throwOnFileNotFound)
                                        {
                                            throw new FileNotFoundException($"ExternalPersonBrowserPath file not found ({iniWriter.CurrentValue}).");
                                        }
                                        return false;
                                    }

                                    // A non-blank ini value becomes RunPath only after its file
                                    // has been found.
                                    RunPath = iniWriter.CurrentValue;
                                }
                                else if (iniWriter.CurrentSetting.Equals("WindowStartupSize"))
                                {
                                    count++;
                                    if (doSave == true)
                                    {
                                        // Forced only when saving. In the reading modes the value
                                        // is left as it is.
                                        string WINDOW_STARTUP_SIZE_SETTING = "2";
                                        if (!iniWriter.CurrentValue.Equals(WINDOW_STARTUP_SIZE_SETTING))
                                        {
                                            iniWriter.CurrentValue = WINDOW_STARTUP_SIZE_SETTING;
                                            needUpdateIni = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion //PDF_Image
                }
            }
            finally
            {
                // The temp stream must be closed before the file is copied over the ini below.
                if (newIni is not null)
                {
                    newIni.Dispose();
                }
            }

            // No temp file exists in pure read mode, so nothing is written then. In the other
            // modes the ini is replaced only when a value changed, and the temp file is deleted
            // either way.
            if (newIniPath is not null)
            {
                if (needUpdateIni)
                {
                    // When a diagnostic folder is set, the before and after versions of the ini
                    // are kept there as .txt copies.
                    if (IOManager.DiagnosticDirectory is not null)
                    {
                        File.Copy(SPIRO_INI_PATH, Path.Combine(IOManager.DiagnosticDirectory, "Spiro2000.old.ini.txt"), true);
                        File.Copy(newIniPath, Path.Combine(IOManager.DiagnosticDirectory, "Spiro2000.new.ini.txt"), true);
                    }
                    File.Copy(newIniPath, SPIRO_INI_PATH, true);
                }

                File.Delete(newIniPath);
            }
            Diagnostic.Log($"Veldano.DoSpiro2000Ini returns true");
            return true;
        }

        /// <summary>
        /// Reads or rewrites Veldano.ini using the same doSave meaning as DoSpiro2000Ini. It
        /// handles the UI section and then the HIS section, so the order of the two ReadToHeader
        /// calls matters. Returns false only when the file is missing.
        /// </summary>
        private bool DoVeldanoIni(bool? doSave)
        {
            Diagnostic.Log("Veldano.DoVeldanoIni({0})", doSave.WriteStringOrNull());



            if (!File.Exists(VELDANO_INI_PATH))
            {
                Diagnostic.Log("Veldano.DoVeldanoIni returns false (Veldano.ini not found)");
                return false;
            }

            string newIniPath = null;
            bool needUpdateIni = false;
            FileStream newIni = null;
            try
            {
                if (doSave != false)
                {
                    newIniPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    newIni = File.Open(newIniPath, FileMode.Create, FileAccess.Write);
                }

                using (FileStream readIni = File.Open(VELDANO_INI_PATH, FileMode.Open, FileAccess.Read))
                using (IniEnumerator iniWriter = new IniEnumerator(readIni, newIni)) //in read mode still has an output FileStream i.e. newIni, which is disposed at the end of the method
                {
                    #region UI
                    // The UI loop stops after both of its keys, and the HIS search then continues
                    // from that point in the file.
                    iniWriter.ReadToHeader("UI");

                    int count = 0;
                    // enable_statusbar and default_geometry are forced only when saving. Reading
                    // leaves them unchanged.
                    while (iniWriter.ReadSetting() && count < 2)
                    {
                        if (iniWriter.CurrentSetting.Equals("enable_statusbar"))
                        {
                            count++;
                            if (doSave == true)
                            {
                                const string ENABLE_STATUS_BAR_SETTING = "false";
                                if (!iniWriter.CurrentValue.Equals(ENABLE_STATUS_BAR_SETTING))
                                {
                                    iniWriter.CurrentValue = ENABLE_STATUS_BAR_SETTING;
                                    needUpdateIni = true;
                                }
                            }
                        }
                        else if (iniWriter.CurrentSetting.Equals("default_geometry"))
                        {
                            count++;
                            if (doSave == true)
                            {
                                const string DEFAULT_GEOMETRY_SETTING = "0";
                                if (!iniWriter.CurrentValue.Equals(DEFAULT_GEOMETRY_SETTING))
                                {
                                    iniWriter.CurrentValue = DEFAULT_GEOMETRY_SETTING;
                                    needUpdateIni = true;
                                }
                            }
                        }
                    }
                    #endregion //UI

                    #region HIS

                    iniWriter.ReadToHeader("HIS");

                    count = 0;
                    // Five HIS keys are handled, and the loop stops once all five have been
                    // counted.
                    while (iniWriter.ReadSetting() && count < 5)
                    {
                        if (iniWriter.CurrentSetting.Equals("input_files"))
                        {
                            count++;
                            // The group value is split into parts. Indices 1, 2 and 3 feed the
                            // GDT, GDT3 and XML properties, and index 0 is never changed here.
                            string[] oldInput = iniWriter.CurrentGroupValues;
                            if (doSave == true)
                            {
                                // Only the GDT and XML entries are compared. When either one
                                // differs, all three entries are rewritten, and a null property
                                // falls back to its default.
                                if (!Equals(InputGDTPath, oldInput[1]) || !Equals(InputXMLPath, oldInput[3]))
                                {
                                    needUpdateIni = true;

                                    // Backslashes are doubled for the ini. For example,
                                    // C:\Data\In.gdt is stored as C:\\Data\\In.gdt and halved
                                    // again when read.
                                    oldInput[1] = (InputGDTPath is not null ? InputGDTPath : DEFAULT_INPUT_GDT_PATH).Replace(@"\", @"\\");
                                    // GDT3 shares the GDT default, so both formats point at the
                                    // same file unless the ini says otherwise.
                                    oldInput[2] = (InputGDT3Path is not null ? InputGDT3Path : DEFAULT_INPUT_GDT_PATH).Replace(@"\", @"\\");
                                    oldInput[3] = (InputXMLPath is not null ? InputXMLPath : DEFAULT_INPUT_XML_PATH).Replace(@"\", @"\\");
                                    iniWriter.CurrentGroupValues = oldInput;
                                }
                            }
                            else
                            {
                                // Set when any entry was blank, so the defaults filled in below
                                // are also written into the group.
                                bool writeOldInputToIniWriter = false;

                                // Each entry is unescaped into its property. A blank entry takes
                                // the default, and the escaped default goes back into the array.
                                InputGDTPath = oldInput[1].Replace(@"\\", @"\");
                                if (string.IsNullOrWhiteSpace(InputGDTPath))
                                {
                                    writeOldInputToIniWriter = true;
                                    InputGDTPath = DEFAULT_INPUT_GDT_PATH;
                                    oldInput[1] = InputGDTPath.Replace(@"\", @"\\");
                                }

                                InputGDT3Path = oldInput[2].Replace(@"\\", @"\");
                                if (string.IsNullOrWhiteSpace(InputGDT3Path))
                                {
                                    writeOldInputToIniWriter = true;
                                    InputGDT3Path = DEFAULT_INPUT_GDT_PATH;
                                    oldInput[2] = InputGDT3Path.Replace(@"\", @"\\");
                                }

                                InputXMLPath = oldInput[3].Replace(@"\\", @"\");
                                if (string.IsNullOrWhiteSpace(InputXMLPath))
                                {
                                    writeOldInputToIniWriter = true;
                                    InputXMLPath = DEFAULT_INPUT_XML_PATH;
                                    oldInput[3] = InputXMLPath.Replace(@"\", @"\\");
                                }

                                if (writeOldInputToIniWriter)
                                {
                                    needUpdateIni = true;
                                    iniWriter.CurrentGroupValues = oldInput;
                                }

                                Diagnostic.Log("Veldano.ini: InputGDTPath: {0}", InputGDTPath);
                                Diagnostic.Log("Veldano.ini: InputGDT3Path: {0}", InputGDT3Path);
                                Diagnostic.Log("Veldano.ini: InputXMLPath: {0}", InputXMLPath);
                            }
                        }
                        else if (iniWriter.CurrentSetting.Equals("output_files"))
                        {
                            count++;
                            // Same layout and handling as input_files, applied to the output
                            // paths.
                            string[] oldOutput = iniWriter.CurrentGroupValues;
                            if (doSave == true)
                            {
                                if (!Equals(OutputGDTPath, oldOutput[1]) || !Equals(OutputXMLPath, oldOutput[3]))
                                {
                                    needUpdateIni = true;

                                    oldOutput[1] = (OutputGDTPath is not null ? OutputGDTPath : DEFAULT_OUTPUT_GDT_PATH).Replace(@"\", @"\\");
                                    oldOutput[2] = (OutputGDT3Path is not null ? OutputGDT3Path : DEFAULT_OUTPUT_GDT_PATH).Replace(@"\", @"\\");
                                    oldOutput[3] = (OutputXMLPath is not null ? OutputXMLPath : DEFAULT_OUTPUT_XML_PATH).Replace(@"\", @"\\");
                                    iniWriter.CurrentGroupValues = oldOutput;
                                }
                            }
                            else
                            {
                                bool writeOldOutputToIniWriter = false;

                                OutputGDTPath = oldOutput[1].Replace(@"\\", @"\");
                                if (string.IsNullOrWhiteSpace(OutputGDTPath))
                                {
                                    writeOldOutputToIniWriter = true;
                                    OutputGDTPath = DEFAULT_OUTPUT_GDT_PATH;
                                    oldOutput[1] = OutputGDTPath.Replace(@"\", @"\\");
                                }

                                OutputGDT3Path = oldOutput[2].Replace(@"\\", @"\");
                                if (string.IsNullOrWhiteSpace(OutputGDT3Path))
                                {
                                    writeOldOutputToIniWriter = true;
                                    OutputGDT3Path = DEFAULT_OUTPUT_GDT_PATH;
                                    oldOutput[2] = OutputGDT3Path.Replace(@"\", @"\\");
                                }

                                OutputXMLPath = oldOutput[3].Replace(@"\\", @"\");
                                if (string.IsNullOrWhiteSpace(OutputXMLPath))
                                {
                                    writeOldOutputToIniWriter = true;
                                    OutputXMLPath = DEFAULT_OUTPUT_XML_PATH;
                                    oldOutput[3] = OutputXMLPath.Replace(@"\", @"\\");
                                }

                                if (writeOldOutputToIniWriter)
                                {
                                    needUpdateIni = true;
                                    iniWriter.CurrentGroupValues = oldOutput;
                                }

                                Diagnostic.Log("Veldano.ini: OutputGDTPath: {0}", OutputGDTPath);
                                Diagnostic.Log("Veldano.ini: OutputGDT3Path: {0}", OutputGDT3Path);
                                Diagnostic.Log("Veldano.ini: OutputXMLPath: {0}", OutputXMLPath);
                            }
                        }
                        else if (iniWriter.CurrentSetting.Equals("auto_export_option"))
                        {
                            count++;
                            // Forced in every mode. With doSave false the change is only recorded,
                            // because no temp file exists to receive it.
                            if (!iniWriter.CurrentValue.Equals(AUTO_EXPORT_OPTION_SETTING))
                            {
                                needUpdateIni = true;
                                iniWriter.CurrentValue = AUTO_EXPORT_OPTION_SETTING;
                            }
                        }
                        else if (iniWriter.CurrentSetting.Equals("export_session_data"))
                        {
                            count++;
                            if (!iniWriter.CurrentValue.Equals(EXPORT_SESSION_DATA_SETTING))
                            {
                                needUpdateIni = true;
                                iniWriter.CurrentValue = EXPORT_SESSION_DATA_SETTING;
                            }
                        }
                        else if (iniWriter.CurrentSetting.Equals("system"))
                        {
                            count++;
                            // With doSave false or null the ini value is read; with true the
                            // static value is written.
                            if (doSave == true)
                            {
                                // Saving writes the enum's number; for example, GDT3 becomes "2".
                                string mAIEStr = ((int)Veldano.AutoImportExportSystem).ToString();
                                if (!Equals(mAIEStr, iniWriter.CurrentValue))
                                {
                                    needUpdateIni = true;
                                    iniWriter.CurrentValue = mAIEStr;
                                }
                            }
                            else
                            {
                                // int.Parse throws on a non-numeric value. A number outside the
                                // enum is kept by the cast as an unnamed value.
                                Diagnostic.Log("Veldano.ini: AutoImportExportSystem: {0}", (Veldano.AutoImportExportSystemEnum)int.Parse(iniWriter.CurrentValue));
                                Veldano.AutoImportExportSystem = (Veldano.AutoImportExportSystemEnum)int.Parse(iniWriter.CurrentValue);
                                // A None read from the ini is turned into XML, and that choice is
                                // written back when a temp file exists.
                                if (Veldano.AutoImportExportSystem == Veldano.AutoImportExportSystemEnum.None)
                                {
                                    needUpdateIni = true;
                                    Veldano.AutoImportExportSystem = AutoImportExportSystemEnum.XML;
                                    iniWriter.CurrentValue = ((int)Veldano.AutoImportExportSystem).ToString();
                                }
                            }
                        }
                    }
                    #endregion //HIS
                }
            }
            finally
            {
                if (newIni is not null)
                {
                    newIni.Dispose();
                }
            }

            if (newIniPath is not null)
            {
                if (needUpdateIni)
                {
                    if (IOManager.DiagnosticDirectory is not null)
                    {
                        File.Copy(VELDANO_INI_PATH, Path.Combine(IOManager.DiagnosticDirectory, "Veldano.old.ini.txt"), true);
                        File.Copy(newIniPath, Path.Combine(IOManager.DiagnosticDirectory, "Veldano.new.ini.txt"), true);
                    }

                    File.Copy(newIniPath, VELDANO_INI_PATH, true);
                }

                File.Delete(newIniPath);
            }

            Diagnostic.Log($"Veldano.DoVeldanoIni returns true");
            return true;
        }

        private static Process GetProcess()
        {
            // Returns the program's process in the current session, or null if there is none. When
            // several run there, the one with the earliest StartTime wins; for example, starts at
            // 9:00, 8:55 and 9:10 give the 8:55 process. The caller owns the returned handle.
            Process[] arProVeldanos = Process.GetProcessesByName(PROCESS_NAME);
            List<Process> correctSession = new List<Process>();
            // Processes whose session ID differs from the caller's are disposed and ignored.
            int sessionid = Process.GetCurrentProcess().SessionId;
            for (int i = 0; i < arProVeldanos.Length; i++)
            {
                if (arProVeldanos[i].SessionId == sessionid)
                {
                    correctSession.Add(arProVeldanos[i]);
                }
                else
                {
                    arProVeldanos[i].Dispose();
                }
            }

            if (correctSession.Count == 1)
            {
                return correctSession[0];
            }
            if (correctSession.Count == 0)
            {
                return null;
            }
            Process earliest = correctSession[0];
            for (int i = 1; i < correctSession.Count; i++)
            {
                if (earliest.StartTime > correctSession[i].StartTime)
                {
                    // A handle is disposed as soon as it loses, so only the returned one stays
                    // open.
                    earliest.Dispose();
                    earliest = correctSession[i];
                }
                else
                {
                    correctSession[i].Dispose();
                }
            }
            return earliest;
        }

        private void CreateDirectories()
        {
            // Needs the exchange paths loaded by DoVeldanoIni. A null path gives a null directory,
            // and Directory.CreateDirectory then throws. The output GDT folder is not created
            // here.
            string directory = Path.GetDirectoryName(InputGDTPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            directory = Path.GetDirectoryName(InputXMLPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            directory = Path.GetDirectoryName(OutputXMLPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory) && !Directory.Exists(IOManager.DiagnosticDirectory))
            {
                Directory.CreateDirectory(IOManager.DiagnosticDirectory);
            }
        }

        #endregion //Private Methods

        #region Internal Methods

        internal bool ReviewTest(Test reviewMe)
        {
            #region Validation

            // Shows a stored test in the program. The patient is passed as a GDT file with GDT3
            // selected, and once the program has taken that file the format is switched back to
            // XML. Returns true when Output.xml appeared and Populate succeeded; a PDF is attached
            // when one is found.
            if (reviewMe is null)
            {
                throw new ArgumentNullException("reviewMe");
            }

            #endregion //Validation

            Diagnostic.Log($"Veldano.ReviewTest");

            // Veldano.ini is rewritten only when the format has to change.
            if (Veldano.AutoImportExportSystem != Veldano.AutoImportExportSystemEnum.GDT3)
            {
                Veldano.AutoImportExportSystem = Veldano.AutoImportExportSystemEnum.GDT3;
                DoVeldanoIni(true);
            }

            CreateDirectories();

            VeldanoSpirometry spiro = reviewMe as VeldanoSpirometry;
            if (spiro is not null)
            {
                spiro.ArchiveFiles();
            }

            // reviewMe must be a PatientInfo here and a VeldanoSpirometry further down. The direct
            // casts throw InvalidCastException otherwise.
            GDTInterface.GDTPatient GTest = GDTInterface.GDTPatient.CreateFrom((PatientInfo)reviewMe, Instance);
            GTest.Version = "3.00";
            GTest.DeviceMapping = "LUFU02";
            // The GDT file carries the session date of the stored test, taken from
            // FlawedSessionDate.
            GTest.TestDateTime = ((VeldanoSpirometry)reviewMe).FlawedSessionDate;

            if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
            {
                // A copy of the same GDT content goes to the diagnostic folder under the input
                // file's name.
                GTest.WriteFile(Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(InputGDTPath)), CommandType.NewPatient,
                    new KeyValuePair<ParameterType, object>(ParameterType.Measurement, 1),
                    new KeyValuePair<ParameterType, object>(ParameterType.Ergospirometry, 1));
            }

            // The real input file is written last, because its disappearance is what the wait
            // below watches for.
            GTest.WriteFile(InputGDTPath, CommandType.NewPatient,
                    new KeyValuePair<ParameterType, object>(ParameterType.Measurement, 1),
                    new KeyValuePair<ParameterType, object>(ParameterType.Ergospirometry, 1));

            Process proVeldano = null;
            // Taken before launching, so that any file the program writes for this run is newer.
            DateOfStart = DateTime.UtcNow;
            try
            {
                // A running instance is reused and brought forward. A Win32Exception without
                // arguments reports the last Windows error.
                proVeldano = GetProcess();
                if (proVeldano is null)
                {
                    proVeldano = new Process();
                    proVeldano.StartInfo.FileName = RunPath;
                    proVeldano.Start();
                }
                else if (!Win32.BringToFront(proVeldano.MainWindowHandle))
                {
                    throw new Win32Exception();
                }
                // The input file disappearing is taken as the sign that the program has read it.
                // The wait has no time limit and also ends if the program exits.
                while (File.Exists(InputGDTPath) && proVeldano is not null && !proVeldano.HasExited)
                {
                    System.Threading.Thread.Sleep(500);
                }
                if (proVeldano.HasExited)
                {
                    return false;
                }

                // The format is switched back to XML only after the GDT file was taken, so the
                // result is then read from OutputXMLPath.
                Veldano.AutoImportExportSystem = Veldano.AutoImportExportSystemEnum.XML;
                DoVeldanoIni(true);

                // Order matters here: the test window process must be stored before CloseSoftware,
                // which may kill it.
                if (!SetTestProcess(proVeldano))
                {
                    return false;
                }

                if (!WaitForOutputReportXML(proVeldano))
                {
                    return false;
                }

                if (!CloseSoftware(proVeldano))
                {
                    return false;
                }
            }
            finally
            {
                // Disposing releases the handle only and does not end the program.
                if (proVeldano is not null)
                {
                    proVeldano.Dispose();
                }
            }

            // Output.xml is looked for only after the program has closed.
            bool isExported = WaitForOutputXML();
            // The host's first open form is brought back to the front whatever the outcome.
            if (Application.OpenForms.Count > 0)
            {
                WinMisc.BringToFront(Application.OpenForms[0]);
            }

            if (isExported)
            {
                if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
                {
                    File.Copy(OutputXMLPath, Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(OutputXMLPath)), true);
                }

                // Picks the newest PDF written after DateOfStart. For example, with the start at
                // 10:05 UTC, files from 10:00, 10:06 and 10:07 give the 10:07 one. If none
                // qualifies, no PDF is attached but the method still returns true.
                DateTime openTime = DateTime.MinValue;
                // OutputPDFDirectory must have been loaded from Spiro2000.ini and must exist, or
                // Directory.GetFiles throws.
                string[] files = Directory.GetFiles(OutputPDFDirectory);
                string chosenPath = null;
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo fi = new FileInfo(files[i]);

                    if (!(fi.LastWriteTimeUtc > DateOfStart))
                    {
                        continue;
                    }

                    if (openTime < fi.LastWriteTime)
                    {
                        openTime = fi.LastWriteTime;
                        chosenPath = files[i];
                    }
                }

                if (!((VeldanoSpirometry)reviewMe).Populate())
                {
                    return false;
                }
                if (chosenPath is not null)
                {
                    reviewMe.AddFile("pdf", chosenPath);
                }
                return true;
            }

            return false;
        }

        internal bool PerformTest(Test performMe)
        {
            // Runs a new measurement. Demographics are validated, the patient is written as a new
            // study to InputXMLPath, and the program goes through the same launch, wait and close
            // sequence as in ReviewTest.
            if (performMe is null)
            {
                throw new ArgumentNullException("performMe");
            }
            Diagnostic.Log($"Veldano.PerformTest");

            // Fails both when Validate returns false and when it reports any invalid field.
            if (!((PatientInfo)performMe).Validate(out DemographicEnum invalidFields) || invalidFields != DemographicEnum.None)
            {
                Diagnostic.Log($"Veldano.PerformTest() should pass a Veldano-valid test, invalid fields: {invalidFields.ToString()}");
                return false;
            }

            // Only rewrite Veldano.ini when the format differs, which avoids an ini write on every
            // test.
            if (Veldano.AutoImportExportSystem != Veldano.AutoImportExportSystemEnum.XML)
            {
                Veldano.AutoImportExportSystem = Veldano.AutoImportExportSystemEnum.XML;
                DoVeldanoIni(true);
            }

            CreateDirectories();

            VeldanoSpirometry spiro = performMe as VeldanoSpirometry;
            if (spiro is not null)
            {
                spiro.ArchiveFiles();
            }

            // performMe must be a PatientInfo here and a VeldanoSpirometry later. The direct casts
            // throw otherwise.
            SpiroXML2 f = new SpiroXML2((PatientInfo)performMe, Instance);

            if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
            {
                f.WriteNewStudy(Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(InputXMLPath)));
            }

            // The real input file is written after the diagnostic copy, since its disappearance
            // marks the pickup.
            f.WriteNewStudy(InputXMLPath);

            Process proVeldano = null;
            DateOfStart = DateTime.UtcNow;
            try
            {
                proVeldano = GetProcess();
                if (proVeldano is null)
                {
                    proVeldano = new Process();
                    proVeldano.StartInfo.FileName = RunPath;
                    proVeldano.Start();
                }
                else if (!Win32.BringToFront(proVeldano.MainWindowHandle))
                {
                    throw new Win32Exception();
                }
                // Same wait without a time limit as in ReviewTest, here on the XML input file.
                while (File.Exists(InputXMLPath) && proVeldano is not null && !proVeldano.HasExited)
                {
                    System.Threading.Thread.Sleep(500);
                }
                if (proVeldano.HasExited)
                {
                    return false;
                }

                if (!SetTestProcess(proVeldano))
                {
                    return false;
                }

                if (!WaitForOutputReportXML(proVeldano))
                {
                    return false;
                }

                if (!CloseSoftware(proVeldano))
                {
                    return false;
                }
            }
            finally
            {
                if (proVeldano is not null)
                {
                    proVeldano.Dispose();
                }
            }

            bool isExported = WaitForOutputXML();
            if (Application.OpenForms.Count > 0)
            {
                WinMisc.BringToFront(Application.OpenForms[0]);
            }

            if (isExported)
            {
                if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
                {
                    File.Copy(OutputXMLPath, Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(OutputXMLPath)), true);
                }

                DateTime openTime = DateTime.MinValue;
                string[] files = Directory.GetFiles(OutputPDFDirectory);
                string chosenPath = null;
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo fi = new FileInfo(files[i]);

                    if (!(fi.LastWriteTimeUtc > DateOfStart))
                    {
                        continue;
                    }

                    if (openTime < fi.LastWriteTime)
                    {
                        openTime = fi.LastWriteTime;
                        chosenPath = files[i];
                    }
                }

                // Populate runs only when Output.xml was found, and its failure makes the test
                // fail even when a PDF exists.
                if (!((VeldanoSpirometry)performMe).Populate())
                {
                    return false;
                }
                if (chosenPath is not null)
                {
                    performMe.AddFile("pdf", chosenPath);
                }
                else
                {
                    // Unlike ReviewTest, a missing PDF is logged here.
                    Diagnostic.Log("Test: no pdf found");
                }
                return true;
            }

            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Finds the measurement window, which may belong to a different process than proVeldano.
        /// That process is kept so CloseSoftware can end it too. The window is polled about once a
        /// second for 30 tries, and a timeout throws.
        /// </summary>
        private bool SetTestProcess(Process proVeldano)
        {
            Diagnostic.Log("Test: About to save the test window process ...");

            AutomationElement testWindow = null;
            // Countdown of tries: the 30th miss throws, after 29 sleeps of one second each.
            int i = 30;
            while (!proVeldano.HasExited) //or timeout
            {
                testWindow = GetPatientTestWindow();
                if (testWindow is not null)
                {
                    break;
                }
                i--;
                if (i > 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                else
                {
                    throw new TimeoutException($"GetTestWindow could not find test after waiting considerable time");
                }
            }

            // If the program exits during the search, the result is false instead of an exception.
            if (proVeldano.HasExited) 
            {
                return false;
            }

            if (testWindow is null)
            {
                throw new DeviceException("When trying to find the Spiro process, test window was not found after 30s");
            }

            // A handle kept from an earlier test is disposed before it is replaced.
            SpiroTestProcess?.Dispose();
            // Process.GetProcessById throws ArgumentException if that process ended in the
            // meantime.
            SpiroTestProcess = Process.GetProcessById(testWindow.Current.ProcessId);
            Diagnostic.Log("Test: test window process was saved");

            return true;
        }

        private bool WaitForOutputReportXML(Process proVeldano)
        {
            // Waits with no time limit and ends early with false only when proVeldano exits. It
            // first waits for an Output_report.xml newer than DateOfStart, then until that file
            // can be opened for reading.
            Diagnostic.Log("Test: about to check for Output_report.xml ...");
            // The report sits in the folder of OutputXMLPath; with the defaults that is the
            // Datatransfer folder next to Output.xml.
            FileInfo XMLReport = new FileInfo(Path.Combine(Directory.GetParent(OutputXMLPath).FullName, @"Output_report.xml"));
            while (!proVeldano.HasExited)
            {
                if (XMLReport.Exists)
                {
                    if (XMLReport.LastWriteTimeUtc > DateOfStart)
                    {
                        break;
                    }
                }

                Thread.Sleep(500);
                // FileInfo caches Exists and LastWriteTimeUtc, so Refresh is needed for each poll
                // to see new data.
                XMLReport.Refresh();
            }
            if (proVeldano.HasExited)
            {
                return false;
            }

            Diagnostic.Log("Test: found Output_report.xml");

            Diagnostic.Log("Test: about to check if Output_report.xml is unlocked ...");
            while (!proVeldano.HasExited)
            {
                FileStream reader = null;
                try
                {
                    // An IOException is taken to mean the file is still locked.
                    // FileShare.ReadWrite lets the open succeed alongside other handles that allow
                    // sharing.
                    reader = XMLReport.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (IOException)
                {
                    Thread.Sleep(500);
                    XMLReport.Refresh();
                    continue;
                }
                reader.Close();
                break;
            }
            if (proVeldano.HasExited)
            {
                return false;
            }

            Diagnostic.Log("Test: success Output_report.xml is unlocked");

            return true;
        }

        private bool WaitForOutputXML()
        {
            // Unlike WaitForOutputReportXML, this wait has fixed limits. It makes up to 20 checks
            // 500 ms apart (about 9.5 s) for an Output.xml newer than DateOfStart, then up to 10
            // opens one second apart until the file is unlocked. Returns false when either limit
            // runs out.
            Diagnostic.Log("Test: about to check for Output.xml ...");

            FileInfo XMLoutput = new FileInfo(OutputXMLPath);

            int attempts = 20;
            while (attempts > 0)
            {
                if (XMLoutput.Exists)
                {
                    if (XMLoutput.LastWriteTimeUtc > DateOfStart)
                    {
                        break;
                    }
                }
                attempts--;
                // Trace: the 20th miss brings attempts to 0 and breaks, while a hit on that last
                // check leaves attempts at 1 and goes on.
                if (attempts <= 0)
                {
                    break;
                }
                Thread.Sleep(500);
                XMLoutput.Refresh();
            }

            if (attempts <= 0)
            {
                return false;
            }

            Diagnostic.Log("Test: found recent Output.xml");
            Diagnostic.Log("Test: about to check if Output.xml is unlocked ...");
            // Each IOException costs one attempt, with a one-second sleep between attempts. A
            // successful open returns true at once.
            attempts = 10;
            while (attempts > 0)
            {
                try
                {
                    using (FileStream reader = XMLoutput.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        reader.Close();
                    }
                    Diagnostic.Log("Test: success Output.xml is unlocked");
                }
                catch (IOException)
                {
                    attempts--;
                    if (attempts > 0)
                    {
                        Thread.Sleep(1000);
                        XMLoutput.Refresh();
                    }
                    else
                    {
                        break;
                    }
                    continue;
                }
                // Reached only after a successful open, since the catch continues the loop
                // instead.
                return true;
            }
            return false;
        }

        private bool CloseSoftware(Process proVeldano)
        {
            // Ends the program once the user has left the measurement tab. CloseMainWindow gets 10
            // s to take effect; otherwise both the launched process and SpiroTestProcess are
            // killed. SpiroTestProcess then gets 4 s before it is killed. SetTestProcess must have
            // run first.
            using (MiniSplashManager.Create((Image)null, "Please wait...", false, (Icon)null, true, true))
            {
                if (!WaitTillMeasurementTabGone(proVeldano))
                {
                    return false;
                }

                Diagnostic.Log("getting ready to close main window");

                // The return value only says whether a close message was sent. Whether the program
                // actually exited is checked by WaitForExit.
                bool isClose = proVeldano.CloseMainWindow();
                
                Diagnostic.Log($"after calling CloseMainWindow, isClosed = {isClose}");

                // Waits up to 10 seconds and returns false if the process is still running.
                bool isVeldanoExited = proVeldano.WaitForExit(10000);

                Diagnostic.Log($"proVeldano.WaitForExit finished");

                if (!isVeldanoExited)
                {
                    Diagnostic.Log($"about to kill proVeldano");

                    proVeldano.Kill();

                    Diagnostic.Log($"kill sent proVeldano");
                    Diagnostic.Log($"about to kill SpiroTestProcess");

                    SpiroTestProcess.Kill();

                    Diagnostic.Log($"kill sent SpiroTestProcess");
                }

                // Checked after a normal close as well, because the measurement window can belong
                // to a separate process that outlives the main one.
                bool isSpiroTestProcessExited = SpiroTestProcess.WaitForExit(4000);

                Diagnostic.Log($"SpiroTestProcess.WaitForExit finished, isRightWindowExited = {isSpiroTestProcessExited}");

                if (!isSpiroTestProcessExited)
                {
                    Diagnostic.Log($"about to kill SpiroTestProcess");

                    SpiroTestProcess.Kill();

                    Diagnostic.Log($"kill sent SpiroTestProcess");
                }
            }
            return true;
        }

        private AutomationElement GetPatientTestWindow()
        {
            // Scans only top-level desktop windows and returns the first whose title contains the
            // measurement window text, from any process.
            AutomationElementCollection rootWindows = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
            foreach (AutomationElement window in rootWindows)
            {
                try
                {
                    // Reading Current.Name can throw for a window that closed during the scan. Any
                    // exception skips that window.
                    string wName = window.Current.Name;

                    if (!wName.Contains(@"Veldano Measurements and Results - "))
                    {
                        continue;
                    }

                    return window;
                }
                catch { }
            }
            return null;
        }

        private bool WaitTillMeasurementTabGone(Process proVeldano)
        {
            // Polls once a second while the program runs. The 60th check that still finds the tab
            // throws TimeoutException, after 59 sleeps. Returns false if the program exits first.
            Diagnostic.Log("Test: checking that the measurement tab is closed ...");
            int i = 60;
            while (!proVeldano.HasExited)
            {
                AutomationElement measurementTab = GetMeasurementTab(proVeldano.MainWindowHandle);
                if (measurementTab is null)
                {
                    break;
                }
                i--;
                if (i > 0)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                else
                {
                    throw new TimeoutException($"Measurement tab still visible after waiting considerable time");
                }
            }
            if (proVeldano.HasExited)
            {
                return false;
            }
            Diagnostic.Log("Test: the measurement tab was closed");
            return true;
        }

        private AutomationElement GetMeasurementTab(nint handle)
        {
            // Walks the main window's UI tree: an unnamed child, then its tool bar, then a button
            // named Measurement. Null at any step counts as the tab being gone. The
            // LocalizedControlType values are compared with English text.
            AutomationElement window = AutomationElement.FromHandle(handle);
            AutomationElement blankTemp = window.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, ""));
            if (blankTemp is null)
            {
                Diagnostic.Log($"GetMeasurementTab blank is null");
                return null;
            }
            AutomationElement toolBar = blankTemp.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "tool bar"));
            if (toolBar is null)
            {
                Diagnostic.Log($"GetMeasurementTab toolbar is null");
                return null;
            }

            AutomationElement measurementTab = toolBar.FindFirst(TreeScope.Children, new AndCondition(
                new PropertyCondition(AutomationElement.NameProperty, "Measurement"),
                new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "button")));

            return measurementTab;
        }

        #endregion //Private Methods

        #region Public Methods

        public override Test CreateTest(TestTypeEnum testType)
        {
            // Each call returns a new VeldanoSpirometry.
            if (TestTypeEnum.Spirometry == testType)
            {
                return new VeldanoSpirometry();
            }
            throw new ArgumentException("Only Spirometry tests are supported by the Veldano software.", "testType");
        }

        public override bool IsInstalled()
        {
            // Installed means that both ini files exist and the program named in Spiro2000.ini is
            // present. As a side effect, the static paths are loaded in memory.
            Diagnostic.Log("Veldano.IsInstalled() started");
            if (!PopulateSettings())
            {
                Diagnostic.Log("Veldano.IsInstalled() returned false");
                return false;
            }
            Diagnostic.Log("Veldano.IsInstalled() returned true");
            return true;
        }

        public override void SaveSettings()
        {
            // Writes the static values back. Unlike IsInstalled, this reports missing files as
            // exceptions.
            if (!DoVeldanoIni(doSave: true))
            {
                // Veldano.ini is saved first. Spiro2000.ini throws on its own if it or the program
                // is missing.
                throw new FileNotFoundException($"Veldano.ini file not found (C:\\ProgramData\\Veldano\\Veldano.ini).");
            }
            DoSpiro2000Ini(doSave: true, throwOnFileNotFound: true);
        }

        #endregion //Public Methods

        /// <summary>
        /// Both constructors only forward to the base class, and no settings are read here.
        /// </summary>
        public Veldano(string prefix, string diagnosticDirectory = null, Action<int, string> log = null) : base(prefix, diagnosticDirectory, log)
        {
        }
        public Veldano(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null) : base(idToMedical, idFromMedical, diagnosticDirectory, log)
        {
        }
    }
}
