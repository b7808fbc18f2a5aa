/*
 * Runs one ECG test by exchanging GDT files with an external ECG application. Perform checks the
 * demographics, makes sure the shared working folders exist and can be read and written, and
 * writes a GDT request into the input folder. It then either launches the application with a
 * generated settings file and waits, or asks the user to close an instance that is already running
 * and tries again. After the application exits, it collects the SCP and PDF exports named after
 * the patient ID and a result GDT written after the start time, loads that result into the test,
 * and attaches the files. Around each launch, a fixed set of user preferences is copied between
 * the application's user.config and the generated settings file, so choices made during a test
 * carry over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using DeviceInterfaces;
using BobsMethods;
using TouchECGInterface.Properties;
using GDTInterface;


namespace TouchECGInterface
{
    public class TECG : ECG
    {
        /// <summary>
        /// Set once by ConstructionHelper from the shared TouchECG instance; every folder, path,
        /// log call and process lookup in this class goes through it.
        /// </summary>
        private TouchECG _Software;

        /// <summary>
        /// These limits are shared by all TECG instances and built in the static constructor; one
        /// numeric limit serves both height and weight.
        /// </summary>
        private static Limit<double> _MeasurementLimit;
        private static Limit<DateTime> _BirthDateLimit;
        /// <summary>
        /// One length limit is shared by the ID, first name and last name validations.
        /// </summary>
        private static Limit<string> _24StringValidation;

        public override DeviceSoftware Software
        {
            get
            {
                return _Software;
            }
        }

        private void ConstructionHelper()
        {
            // A TouchECG must already be registered with DeviceSoftware, otherwise Instance
            // returns null and construction fails here.
            if (TouchECG.Instance == null)
                throw new InvalidOperationException("You need to create an instance of TouchECG before you can create TECGs");

            _Software = TouchECG.Instance;
        }

        /// <summary>
        /// touchECG uses this file to apply certain preferences, and it also saves them here during a test :
        ///   <Cardioline.Properties.Settings>
        ///     <setting name="HDPLUS_SN" serializeAs="String">
        ///       <value>4</value>
        ///     </setting> 
        /// </summary>
        public readonly string[] ConfigKeysToTrack = new string[]
        {
            "HDPLUS_SN", "PRINT_LEADS_VIEW", "LEADS_VIEW",
            "FILTER_MUSCOLAR", "FILTER_AC", 
            "PRINT_RHYTHM_LEAD_1", "PRINT_RHYTHM_LEAD_2", "PRINT_RHYTHM_LEAD_3", "PROGRESSBAR_LEAD",
            "SIMPLE_UI", "FULLSCREEN"
        };

        /// <summary>
        /// Extra logic is used to re-install touchECG and patch the most recent settings file
        /// if the first attempt to PerformTest did not quite work.
        /// </summary>
        private bool PerformTest_FirstAttempt = true;

        public TECG()
            : base()
        {
            ConstructionHelper();
        }

        /// <summary>
        /// No device-specific state is kept, so serializing gives an empty array and
        /// SetExtraDetails ignores its input.
        /// </summary>
        public override byte[] GetExtraDetails()
        {
            return new byte[0];
        }

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            ; // nothing needs to be here.
        }

        public override string[] GetAvailableExportedFileTypes()
        {
            // These keys match the DataFiles entries Perform adds ("scp", "pdf"), plus gdt.
            return new string[] { "scp", "pdf", "gdt" };
        }

        /// <summary>
        /// Whether this device can be reviewed afterwards
        /// </summary>
        public override bool CanReview
        {
            get { return false; }
        }
        
        private void CreateNecessaryDirectories()
        {
            // set up 
            // TouchECGInterface
            // - gdt (in)
            // - gdt
            // - scp
            // - pdf
            // - (database - done automatically)
            // - conf
            // TouchECG
            // - (user.config - done automatically)

            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Each folder is created if absent and then probed by CheckPermissions, so a missing
            // or inaccessible folder raises a DeviceException before any request file is written.
            if (!Directory.Exists(common))
                Directory.CreateDirectory(common);
            CheckPermissions(common);

            if (!Directory.Exists(_Software.DatabaseDirectory))
                Directory.CreateDirectory(_Software.DatabaseDirectory);
            CheckPermissions(_Software.DatabaseDirectory);

            if (!Directory.Exists(_Software.SettingsConfigDirectory))
                Directory.CreateDirectory(_Software.SettingsConfigDirectory);
            CheckPermissions(_Software.SettingsConfigDirectory);

            if (!Directory.Exists(_Software.InputGDTDirectory))
                Directory.CreateDirectory(_Software.InputGDTDirectory);
            CheckPermissions(_Software.InputGDTDirectory);

            if (!Directory.Exists(_Software.OutputGDTDirectory))
                Directory.CreateDirectory(_Software.OutputGDTDirectory);
            CheckPermissions(_Software.OutputGDTDirectory);

            if (!Directory.Exists(_Software.SCPOutputDirectory))
                Directory.CreateDirectory(_Software.SCPOutputDirectory);
            CheckPermissions(_Software.SCPOutputDirectory);

            if (!Directory.Exists(_Software.PDFOutputDirectory))
                Directory.CreateDirectory(_Software.PDFOutputDirectory);
            CheckPermissions(_Software.PDFOutputDirectory);

            // UserConfigLocalAppDataPath names a file, so only its parent folder is created; the
            // file itself comes from the application or is copied in by Perform.
            string local = Path.GetDirectoryName(_Software.UserConfigLocalAppDataPath);
            if (!Directory.Exists(local))
                Directory.CreateDirectory(local);
            CheckPermissions(local);

            // The diagnostic folder is optional; when it is unset, no diagnostic copies are
            // written anywhere in Perform.
            if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
            {
                // need to create for diagnostic purposes
                if (!Directory.Exists(IOManager.DiagnosticDirectory))
                    Directory.CreateDirectory(IOManager.DiagnosticDirectory);
                CheckPermissions(IOManager.DiagnosticDirectory);
            }
        }

        /// <exception cref="DeviceException">Raised if folder is not enabled for read, or not enabled for Write</exception>
        protected virtual void CheckPermissions(string folder)
        {
            try
            {
                // Listing the folder is the read probe; any exception here, whatever its cause, is
                // reported as missing read permission.
                Directory.GetFiles(folder, "*.*");
            }
            catch
            {
                throw new DeviceException("Folder " + folder + " does not have read permission");
            }

            try
            {
                // The write probe creates or truncates an empty test.txt and then deletes it, so
                // an existing file with that name in the folder would be lost.
                string path = folder + @"\test.txt";
                using (StreamWriter writer = new StreamWriter(path, false))
                {
                }
                File.Delete(path);
            }
            catch
            {
                throw new DeviceException("Folder " + folder + " does not have write permission");
            }
        }

        /// <summary>
        /// Scans the output GDT folder for files last written strictly after startOfTest whose
        /// parsed ID equals patientID, and keeps the one with the latest TestDateTime. For example,
        /// two matching files with test times 10:00 and 10:05 yield the 10:05 one. It returns
        /// false, with outputPatient null, when nothing matches.
        /// </summary>
        private bool GetRelevantGDT(string patientID, DateTime startOfTest, out GDTPatient outputPatient)
        {
            string[] gdtfiles = Directory.GetFiles(_Software.OutputGDTDirectory, "*.GDT");
            List<FileInfo> gdtinfos = new List<FileInfo>();
            for (int g = 0; g < gdtfiles.Length; ++g)
                gdtinfos.Add(new FileInfo(gdtfiles[g]));

            outputPatient = null;
            for (int g = 0; g < gdtinfos.Count; ++g)
            {
                // has the gdt file been changed since test began?
                if (gdtinfos[g].LastWriteTimeUtc <= startOfTest)
                    continue;

                // Files are parsed only after passing the timestamp filter, so older GDT files
                // left in the folder are never opened.
                GDTPatient patient = new GDTPatient(gdtinfos[g].FullName, null);

                if (Object.Equals(patient.ID, patientID))
                {
                    if (outputPatient == null || outputPatient.TestDateTime < patient.TestDateTime)
                    {
                        outputPatient = patient;
                    }
                }
            }
            return outputPatient != null;
        }

        /// <summary>
        /// The application is expected to name its exports after the patient ID. For example, ID
        /// 123 with fileType ".PDF" is normalized to "pdf" and looked up as 123.pdf in
        /// outputDirectory. The path is returned only if that file exists and was written after
        /// dateOfStart, so an export left over from an earlier test yields null.
        /// </summary>
        private string GetOutputFile(string patientID, string outputDirectory, string fileType, DateTime dateOfStart)
        {
            if (patientID == null)
                throw new ArgumentNullException("patientID");

            if (fileType == null)
                throw new ArgumentNullException("fileType");


            fileType = fileType.TrimStart('.').ToLower();
            string newPath = Path.Combine(outputDirectory,
                patientID + "." + fileType);

            _Software.AddLog(2, "GetOutputFile is looking for newPath = " + newPath);
            _Software.AddLog(2, String.Format("GetOutputFile File.GetLastWriteTimeUtc(newPath) = {0}", File.GetLastWriteTimeUtc(newPath)));
            _Software.AddLog(2, String.Format("GetOutputFile dateOfStart = {0}", dateOfStart));

            if (!File.Exists(newPath) || File.GetLastWriteTimeUtc(newPath) <= dateOfStart)
                return null;
            

            return newPath; // works!
                
        }


        public override bool Perform()
        {
            // A test runs only once; any state other than ReadyToPerform is refused.
            if (!this.State.Equals(Test.StateEnum.ReadyToPerform))
                throw new InvalidOperationException("Cannot perform a TECG if it has already been performed.");

            DemographicEnum problem;

            // A failed validation and a reported demographic problem both abort before any folder
            // or file is touched.
            if (!Validate(out problem))
                return false;
            else if (problem != DemographicEnum.None)
                return false;

            //No longer run on starting of TouchECGInterface, as this might actually
            //be tripped up due to a perform attempt before all necessary files have been made.
            //This also would only really be run one time, and not subsequently.  This makes
            //it an ideally run, but doesn't solve the issue of subsequent perform attempts.
            CreateNecessaryDirectories();

            // The request is built from this test's demographics, with a fixed device mapping and
            // GDT version written into the file.
            GDTPatient patient = new GDTPatient();
            patient.PopulateFrom(this, this.Software);
            patient.DeviceMapping = "EKG01"; // make sure it is an ECG
            patient.Version = "2.10"; // Note, not the same as Figure on box, which is  3.20 (5.00 softwarecode)

            // write time stamped copies to local app data for diagnostic

            string filename =
                String.Format("{0}-{1}.gdt", patient.ID, DateTime.UtcNow.Ticks);

            // The file name joins the patient ID and the current UTC ticks, so repeated requests
            // for the same patient do not overwrite one another; the diagnostic copy reuses that
            // name.
            if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
                patient.WriteFile(Path.Combine(
                    IOManager.DiagnosticDirectory,
                    filename), CommandType.Create);

            // this is the actual command to activate the software to export
            patient.WriteFile(Path.Combine(
                _Software.InputGDTDirectory,
                filename), CommandType.Create);

            // dtStart is taken after the request is written and before any launch; SCP, PDF and
            // result GDT files written at or before it are treated as stale.
            Process process = null;
            DateTime dtStart = DateTime.UtcNow;
            // This fixed settings file is passed to the application with -c; it is generated once
            // and then reused by later tests.
            string newSettingsPath = Path.Combine(_Software.SettingsConfigDirectory, "valrarix.conf");
            try
            {

                // GetProcess looks only at instances in the current session; when none is running,
                // a fresh one is launched so that it reads the prepared settings.
                process = _Software.GetProcess();
                if (process == null)
                {
                    // don't try to relaunch, if this is the first attempt,
                    // after manually closing, to avoid repeatedly popping up configure settings dialog
                    if (!this.PerformTest_FirstAttempt)
                        this.PerformTest_FirstAttempt = true;


                    // new instance is needed always to make sure the new configuration file is used.
                    // inject a new configuration file if one hasn't been cooked up yet.
                    if (!File.Exists(newSettingsPath))
                        _Software.SaveSettingsConfig(newSettingsPath);

                    // Preferences held in the settings file are pushed into an existing
                    // user.config; when there is no user.config yet, the settings file is copied
                    // to become it.
                    if (File.Exists(_Software.UserConfigLocalAppDataPath) )
                        ReplaceTrackedSettings(newSettingsPath, _Software.UserConfigLocalAppDataPath);
                    else
                        File.Copy(newSettingsPath, _Software.UserConfigLocalAppDataPath);



                    // The executable is started with -a and -c plus the quoted settings path, from
                    // its own folder. WaitForExit blocks until this launched process ends, and
                    // then the current session is searched again for a running instance.
                    using (Process runProcess = new Process())
                    {
                        runProcess.StartInfo.FileName = _Software.RunPath;
                        runProcess.StartInfo.Arguments = string.Format(@"-a -c ""{0}""", newSettingsPath);
                        runProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(_Software.RunPath);

                        runProcess.Start();
                        runProcess.WaitForExit();
                    }
                    process = _Software.GetProcess();
                }
                else
                {
                    // don't try to close, if this is the second attempt,
                    // after manually closing, to avoid repeatedly popping up configure settings dialog
                    if (!this.PerformTest_FirstAttempt)
                    {
                        // This is the second pass and the application is still open: the flag is
                        // reset so the next Perform prompts again, and this test fails.
                        _Software.AddLog(2, "TouchECG.PerformTest - TouchECG is still open");

                        this.PerformTest_FirstAttempt = true;
                        return false;
                    }

                    // This is the first time a running instance was found. It cannot pick up new
                    // settings, so the flag goes false, the user is asked to close it, and Perform
                    // runs again; the recursive call hits the branch above if it is still open.
                    _Software.AddLog(2, "TouchECG.PerformTest - TouchECG is already open");

                    this.PerformTest_FirstAttempt = false;

                    Misc.Note("Please close TouchECG before you proceed.");
                    return Perform();
                }

                // Blocks until the user closes the application; results are read only after that.
                if (process != null)
                    process.WaitForExit();

                _Software.AddLog(2, "TECG.PerformTest - TouchECG exited");

                _Software.AddLog(2, " _Software.SCPOutputDirectory = " + _Software.SCPOutputDirectory);
                _Software.AddLog(2, " _Software.PDFOutputDirectory = " + _Software.PDFOutputDirectory);

                // Each export is optional on its own, but at least one must be fresh and a
                // matching result GDT must also be found, otherwise the test fails.
                string newSCPPath =
                    GetOutputFile(patient.ID, _Software.SCPOutputDirectory, "scp", dtStart);

                string newPDFPath =
                    GetOutputFile(patient.ID, _Software.PDFOutputDirectory, "pdf", dtStart);

                if (newSCPPath == null)
                    _Software.AddLog(2, "newSCPPath is null");

                if (newPDFPath == null)
                    _Software.AddLog(2, "newPDFPath is null");

                if (newSCPPath == null && newPDFPath == null)
                {
                    _Software.AddLog(2, "TouchECG.PerformTest - no scp or pdf found");

                    return false;
                }

                GDTPatient ooi;
                if (!GetRelevantGDT(patient.ID, dtStart, out ooi))
                {
                    _Software.AddLog(2, "TouchECG.PerformTest - no gdt found");

                    return false;
                }

                // write time stamped copies to local app data
                if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
                    File.Copy(ooi.FilePath, Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(ooi.FilePath)), true);

                // deserialize
                this.PopulateFromGDT( ooi );

                // Only exports written after dtStart are attached, under the same type keys that
                // GetAvailableExportedFileTypes lists.
                if (newSCPPath != null)
                    DataFiles.Add("scp", new DataFile("scp", newSCPPath));

                if (newPDFPath != null)
                    DataFiles.Add("pdf", new DataFile("pdf", newPDFPath));

                _Software.AddLog(2, "TouchECG.PerformTest - successful");

                return true;
            }
            finally
            {
                // hidden shutdown must be BEFORE restoration!
                if (process != null)
                    process.Dispose();

                // This runs on every exit path, including the early returns and the nested retry.
                // Preferences changed in user.config during the test are copied back into the
                // settings file, so the next launch starts with them.
                ReplaceTrackedSettings(_Software.UserConfigLocalAppDataPath, newSettingsPath);
            }

        }

        /// <param name="pathToBackup">Default uses date format followed by the file name</param>
        public void ReplaceTrackedSettings(string fromConfigPath, string toConfigPath, string pathToBackup = null, string pathToWrite = null)
        {
            // Copies each tracked key that has a value in fromConfigPath and a different value in
            // toConfigPath. For example, LEADS_VIEW 3 in from and 2 in to yields one update. A key
            // with no value in from is never removed from or cleared in to.
            _Software.AddLog(2, "ReplaceTrackedSettings");

            var fromConfigData = GetDataToTrackFromConfig(fromConfigPath);

            if (fromConfigData.Values.All(value => value == null))
            {
                _Software.AddLog(2, " from config has no settings to track");
                return; // nothing to update 
            }

            // A missing target file is skipped without error or log.
            if (!File.Exists(toConfigPath)) //Sometimes there can be a process conflict as a TouchECG Process
                return;                     //is first written to the toConfigPath

            var toConfigData = GetDataToTrackFromConfig(toConfigPath);

            var matchingVariables = new Dictionary<string, string>();

            foreach (string key in fromConfigData.Keys)
            {
                string value = fromConfigData[key];
                if (value != null)
                {
                    // GetDataToTrackFromConfig always returns every tracked key, so this lookup
                    // cannot fail; a null target value counts as different.
                    string toValue = toConfigData[key];
                    if (value != toValue)
                        matchingVariables.Add(key, value);
                }
            }

            if (matchingVariables.Keys.Count == 0)
            {
                _Software.AddLog(2, " config files tracking data matches");
                return; // nothing to update 
            }

            // The backup sits beside toConfigPath, with a local-time stamp down to the second.
            if (pathToBackup == null)
                pathToBackup = Path.Combine(Path.GetDirectoryName(toConfigPath), string.Format("{0:yyyyMMdd_HHmmss}{1}", DateTime.Now, Path.GetFileName(toConfigPath)));

            if (pathToWrite == null)
                pathToWrite = toConfigPath;

            // Overwrite is on, so a second backup taken within the same second replaces the first
            // one.
            File.Copy(toConfigPath, pathToBackup, true);

            // The comparison used toConfigPath, but the changes land in pathToWrite; when the
            // caller gives a different pathToWrite, that file is edited, not toConfigPath.
            SetTrackingDataToConfig(pathToWrite, matchingVariables);
            

        }

        public Dictionary<string, string> GetDataToTrackFromConfig(string path)
        {
            _Software.AddLog(2, " GetDataToTrackFromConfig '" + path + "'");
            
            // Every tracked key is present in the result: null when absent, empty or whitespace,
            // and trimmed otherwise. ReplaceTrackedSettings relies on this full key set.
            var results = new Dictionary<string, string>();

            foreach (string toBeTracked in this.ConfigKeysToTrack )
                results[toBeTracked] = null;

            XDocument settings;
            try
            {
                // Only malformed XML is turned into a DeviceException; other errors from Load,
                // such as a missing file, propagate unchanged.
                settings = XDocument.Load(path);
            }
            catch (System.Xml.XmlException exc)
            {
                throw new DeviceException("The xml document was invalid error : " + exc.Message);
            }

            // A missing userSettings or settings-group element yields the all-null result rather
            // than an error.
            var userSettingsElement = settings.Root.Element("userSettings");
            if (userSettingsElement == null)
                return results;

            var clSettingsElement = userSettingsElement.Element("Cardioline.Properties.Settings");
            if (clSettingsElement == null)
                return results;

            var clSettings =
                        clSettingsElement.Elements("setting")
                        .Where(e => ConfigKeysToTrack.Contains((string)e.Attribute("name")))
                        .ToArray();

            if (clSettings.Length == 0)
                return results;

            foreach (var settingElement in clSettings)
            {
                XElement valueElement = settingElement.Element("value");
                if (valueElement == null)
                    continue;

                string value = valueElement.Value;

                if (!String.IsNullOrWhiteSpace(value))
                {
                    string name = (string)settingElement.Attribute("name");
                    // If a name appears in more than one setting element, the last one read wins.
                    results[name] = value.Trim();
                }
            }

            return results;
        }

        public void SetTrackingDataToConfig(string toConfigPath, Dictionary<string, string> dataToUpdate)
        {
            _Software.AddLog(2, " SetTrackingDataToConfig");

            // Any failure here, including load or save errors, is logged and not rethrown, so
            // callers continue as if the update had happened.
            try
            {
                XDocument doc = XDocument.Load(toConfigPath);

                // Missing container elements are created, so a config without the settings group
                // still receives the values.
                var userSettings = doc.Root.Element("userSettings");
                if (userSettings == null)
                {
                    doc.Root.Add(new XElement("userSettings"));
                    userSettings = doc.Root.Element("userSettings");
                }

                var clSettings = userSettings.Element("Cardioline.Properties.Settings");
                if (clSettings == null)
                {
                    userSettings.Add(new XElement("Cardioline.Properties.Settings"));
                    clSettings = userSettings.Element("Cardioline.Properties.Settings");
                }

                foreach (string keyToUpdate in dataToUpdate.Keys)
                {
                    string value = dataToUpdate[keyToUpdate];
                    // A setting is matched by exact, case-sensitive name; the first match is
                    // updated.
                    var clSetting = clSettings
                                        .Elements("setting")
                                        .FirstOrDefault(e => ((string)e.Attribute("name")).Equals(keyToUpdate));

                    if (clSetting == null)
                    {
                        _Software.AddLog(2, "  adding setting tag with " + keyToUpdate + " " + value);
                        // A new setting element is given the same shape as the existing ones, with
                        // serializeAs set to String and a single value child.
                        clSettings.Add(
                            XElement.Parse("<setting name=\"" + keyToUpdate + "\" serializeAs=\"String\"> <value>" + value + "</value> </setting>")
                        );
                    }
                    else
                    {
                        XElement valueElement = clSetting.Element("value");
                        if (valueElement == null)
                        {
                            _Software.AddLog(2, "  adding value tag with " + value);
                            clSetting.Add(new XElement("value", value));
                        }
                        else
                        {
                            _Software.AddLog(2, "  updating value tag with " + value);
                            valueElement.Value = value;
                        }
                    }
                }

                // The file is rewritten only after every key has been applied.
                doc.Save(toConfigPath);
            }
            catch (Exception ex)
            {
                _Software.AddLog(2, "Error in SetTrackingDataToConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the subfolder with the newest LastWriteTime, or null when there are none. With
        /// ties, the one enumerated first is kept.
        /// </summary>
        public DirectoryInfo GetLatestDirectoryIn(string path)
        {
            var info = new DirectoryInfo(path);

            DirectoryInfo[] directories = info.GetDirectories();

            if (directories.Length == 0)
                return null;
            else if (directories.Length == 1)
                return directories[0];

            DirectoryInfo output = directories[0];

            foreach (var potential in directories)
            {
                if (potential.LastWriteTime > output.LastWriteTime)
                    output = potential;
            }

            return output;
        }

        public override bool Review()
        {
            // CanReview is false, so review is never offered for this test.
            throw new NotSupportedException();
        }

        static TECG()
        {

            // Height and weight share one range limit with bounds 0 and 9999, and the three
            // name-like fields share a length limit built with 24.
            _MeasurementLimit = new RangeLimit<double>(false, 0, true, 9999, true);
            _BirthDateLimit = new RangeLimit<DateTime>(true) { };
            _24StringValidation = new LengthLimit(false, null, 24);


            var birthLimits = ((RangeLimit<DateTime>)_BirthDateLimit);
            // Birth dates have a fixed minimum. The maximum is a delegate, so today's date is
            // re-read at each check instead of being fixed when the type loads.
            birthLimits.SetMinimumLimit(new DateTime(1900, 1, 1), true);
            birthLimits.SetMaximumLimit(() => { return DateTime.Today; }, true);

        }

        /// <summary>
        /// The validation overrides hand the base class the shared static limits, so no TECG builds
        /// its own.
        /// </summary>
        protected override Limit<string> LastNameValidation
        {
            get { return _24StringValidation; }
        }

        protected override Limit<string> IDValidation
        {
            get { return _24StringValidation; }
        }

        protected override Limit<string> FirstNameValidation
        {
            get { return _24StringValidation; }
        }

        protected override Limit<DateTime> BirthDateValidation
        {
            get { return _BirthDateLimit; }
        }

        protected override Limit<double> HeightValidation
        {
            get { return _MeasurementLimit; }
        }

        protected override Limit<double> WeightKGValidation
        {
            get { return _MeasurementLimit; }
        }

    }



}
