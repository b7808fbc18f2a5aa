/*
 * Drives an external ECG program: it locates the installation, prepares the program's settings
 * file, exchanges patient data through GDT files in a temp folder, and collects the PDF, XML and
 * SCP results into an NECG test. IsInstalled must run first, because it fills RunPathDirectory and
 * rewrites the settings so the program writes its output into OutputFileDirectory. Run then
 * archives old output, writes the input GDT, starts the executable for the chosen ECG variant and
 * blocks until it exits. Output counts only if it was written after DateOfStart, which Run sets
 * just before launch and GetRecentFile filters on.
 */
using BobsMethods;
using DeviceInterfaces;
using GDTInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using BraraTix.NoravInterface.Properties;
using System.Globalization;
using System.Text.RegularExpressions;


namespace BraraTix.NoravInterface
{
    public enum NoravECGType
    {
        HeartRateVariability = 0,
        StressECG = 1,
        MonitoringECG = 2,
        RestingECG = 3,
        LatePotential = 4,
    }

    public class Norav : DeviceSoftware
    {
        /// <summary>
        /// Caches GetIsInstalled's result, so the folder search and the settings rewrite happen at
        /// most once per instance.
        /// </summary>
        private bool? _IsInstalled;

        public override string ID => "Norav";
        public override string Name => "Norav ECG";
        public override string Vendor => "Norav";
        public override TestTypeEnum[] TestTypes => new[]
        {
            TestTypeEnum.ECG
        };

        public static Norav Instance
        {
            get
            {
                return (Norav)GetInstance(typeof(Norav));
            }
        }

        public string RunPathDirectory { get; private set; }

        /// <summary>
        /// Reads the file version of the resting-ECG executable; it throws until IsInstalled has
        /// set RunPathDirectory, since Path.Combine rejects null.
        /// </summary>
        public override string Version => MultiPartVersion.GetFileVersionString(Path.Combine(RunPathDirectory, ProcessFileNames[NoravECGType.RestingECG]));

        /// <summary>
        /// Shared exchange folder under the user's temp path for the input GDT, the output GDT and
        /// the result files; the settings rewrite points the program's output here.
        /// </summary>
        public static string OutputFileDirectory => Path.Combine(Path.GetTempPath(), @"VALRARIX\Norav");
        public static string ArchiveDirectory => Path.Combine(OutputFileDirectory, @"Archive");
        public static string InputGDTPath => Path.Combine(OutputFileDirectory, @"PEKG_in.gdt");
        public static string OutputGDTPath => Path.Combine(OutputFileDirectory, @"in__PEKG.gdt");

        /// <summary>
        /// UTC time taken just before launch; any result whose last write time is not later than
        /// this is treated as stale.
        /// </summary>
        public DateTime DateOfStart { get; set; }

        private static readonly string SettingsPath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "NoravMedical", "Settings", "Settings.ini");

        /// <summary>
        /// Device-mapping code written into the input GDT for each ECG variant.
        /// </summary>
        private static readonly Dictionary<NoravECGType, string> IndexECGTypeCodes = new Dictionary<NoravECGType, string>()
        {
            [NoravECGType.HeartRateVariability] = "EKG02",
            [NoravECGType.LatePotential] = "EKG03",
            [NoravECGType.MonitoringECG] = "EKG00",
            [NoravECGType.RestingECG] = "EKG01",
            [NoravECGType.StressECG] = "ERGO01",
        };

        /// <summary>
        /// Executable for each variant; IsOpen watches all of them, and an install folder counts
        /// only if it holds every one.
        /// </summary>
        private static readonly Dictionary<NoravECGType, string> ProcessFileNames = new Dictionary<NoravECGType, string>()
        {
            [NoravECGType.HeartRateVariability] = "Hrv.exe",
            [NoravECGType.StressECG] = "Stress.exe",
            [NoravECGType.MonitoringECG] = "Monitor.exe",
            [NoravECGType.RestingECG] = "RestEcg.exe",
            [NoravECGType.LatePotential] = "LpEcg.exe",
        };

        public DiagnosticLogger Diagnostic { get; }

        /// <summary>
        /// This overload logs diagnostics straight to the console instead of through the software
        /// log.
        /// </summary>
        public Norav(string prefix, string diagnosticDirectory = null, Action<int, string> log = null)
            : base(prefix, diagnosticDirectory, log)
        {
            Diagnostic = new DiagnosticLogger(this, innerLog: (message) =>
            {
                Console.WriteLine(message);
            }, prefix: "Norav");
        }

        public Norav(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null) : base(idToMedical, idFromMedical, diagnosticDirectory, log)
        {
            // Uses the logger's default sink, which writes to this software's log only while
            // diagnostics are enabled.
            Diagnostic = new DiagnosticLogger(this, prefix: "Norav");
        }

        public override bool IsInstalled()
        {
            if(_IsInstalled == null)
            {
                _IsInstalled = GetIsInstalled();
            }

            return _IsInstalled.Value;
        }

        public override bool IsOpen()
        {
            // Process names omit the extension, so "RestEcg.exe" is looked up as "RestEcg"; the
            // process handles are disposed before the method returns.
            foreach(var processName in ProcessFileNames.Values)
            {
                var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
                foreach(var process in processes)
                {
                    process.Dispose();
                }


                if(processes.Length > 0)
                {
                    return true;
                }
            }


            return false;
        }

        public override Test CreateTest(TestTypeEnum testType)
        {
            if (testType == TestTypeEnum.ECG)
            {
                return new NECG();
            }
            throw new ArgumentException("Only ECG tests are supported by the Norav software.", nameof(testType));
        }

        #region Run Test

        /// <summary>
        /// Returns false without launching when validation fails. After the program exits it also
        /// returns false if the output GDT, PDF, XML or SCP file is missing or stale. Only when all
        /// four are present does it attach the files, set the test time and return true.
        /// </summary>
        internal bool Run(NECG test, NoravECGType testType, CommandType command)
        {
            test.Diagnostic.Log($"Run {command}");

            var errors = default(DemographicEnum);
            // Both the return value and the reported error flags must be clean; a true result with
            // any flag set still rejects the test.
            if (!test.Validate(out errors)
                || errors != DemographicEnum.None)
            {
                test.Diagnostic.Log("NECG.Run({0}) should pass a Norav-valid test, invalid fields: {1}", command, errors.ToString());
                return false;
            }
            
            CreateNecessaryDirectories();
            // Archiving before launch clears earlier results, so they can't be picked up as this
            // run's output.
            ArchiveFiles();

            var patient = GDTPatient.CreateFrom(test, Instance);
            patient.DeviceMapping = IndexECGTypeCodes[testType];

            patient.Version = "2.10";

            // When a diagnostic folder is configured, a copy of the input GDT goes there under the
            // same file name.
            if (!String.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
            {
                patient.WriteFile(Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(InputGDTPath)), command);
            }

            patient.WriteFile(InputGDTPath, command);


            // Taken before Start, so any file the program writes has a later timestamp.
            DateOfStart = DateTime.UtcNow;
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    WorkingDirectory = RunPathDirectory,
                    FileName = ProcessFileNames[testType],
                };
                process.Start();

                // The splash is shown only until the program first waits for input and is then
                // disposed; the wait for exit follows without it.
                using (var manager = MiniSplashManager.Create(Resources.splashIcon, "Loading"))
                {
                    //wait until device is initialized before continuing
                    process.WaitForInputIdle();
                }

                process.WaitForExit();
                test.Diagnostic.Log("WaitForExit finished");
            }


            bool gdtDetected = false;
            // The output GDT being present is not enough; it must also be newer than DateOfStart,
            // otherwise the run is treated as not completed.
            if (File.Exists(OutputGDTPath) && new FileInfo(OutputGDTPath).LastWriteTimeUtc > DateOfStart)
            {
                gdtDetected = true;
            }

            test.Diagnostic.Log($"gdtDetected='{gdtDetected}'");

            if (!gdtDetected)
            {
                return false;
            }

            // Each result type is the newest matching file written after launch; a missing one
            // aborts the run before any file is attached.
            var pdfPath = GetRecentFile(OutputFileDirectory, "*.pdf");
            if (pdfPath == null)
            {
                test.Diagnostic.Log("No pdf found, cancel test");
                return false;
            }

            var xmlPath = GetRecentFile(OutputFileDirectory, "*.xml");
            if (xmlPath == null)
            {
                test.Diagnostic.Log("No xml found, cancel test");
                return false;
            }

            var scpPath = GetRecentFile(OutputFileDirectory, "*.scp");
            if (scpPath == null)
            {
                test.Diagnostic.Log("No scp found, cancel test");
                return false;
            }

            // Files are attached only after all three were found, so the method adds none unless
            // it can add all three.
            using (var pdfFile = new FileStream(pdfPath, FileMode.Open, FileAccess.Read))
            {
                test.AddFile("pdf", pdfFile.WringStream());
            }

            using (var xmlFile = new FileStream(xmlPath, FileMode.Open, FileAccess.Read))
            {
                test.AddFile("xml", xmlFile.WringStream());
            }

            using (var scpFile = new FileStream(scpPath, FileMode.Open, FileAccess.Read))
            {
                test.AddFile("scp", scpFile.WringStream());
            }


            test.Diagnostic.Log("DataFiles = ");
            foreach (string key in test.DataFiles.Keys)
            {
                var item = test.DataFiles[key];
                test.Diagnostic.Log($" DataFiles[\"{key}\"] has a content byte length = {item.Content.Length}");
            }


            // gets date from xml
            test.TestDateTime = GetTimeFromXML(xmlPath);

            return true;
        }

        /// <summary>
        /// Takes the first value attribute of a low element, such as &lt;low value="..."&gt;, and
        /// parses it as exactly fourteen digits, a dot and three digits (yyyyMMddHHmmss.fff,
        /// invariant culture). It then converts the result from local time to UTC. A missing or
        /// unparsable stamp throws DeviceException, which leaves Run after the files have already
        /// been attached.
        /// </summary>
        private DateTime GetTimeFromXML(string xmlPath)
		{
            string content = null;
			using (StreamReader reader = new StreamReader(xmlPath))
			{
				content = reader.ReadToEnd();
			}

            // The 100 ms timeout makes a runaway match throw RegexMatchTimeoutException instead of
            // hanging.
            Regex regex = new Regex(@"<low\s*value\s*=\s*['""]([^'""]*)['""]", RegexOptions.None, TimeSpan.FromMilliseconds(100));
		    var localtimeMatch = regex.Match(content);
            if (! localtimeMatch.Success)
			{
                throw new DeviceException("Error getting time from output xml");
			}
			var localTimeStamp = localtimeMatch.Groups[1].Value;

			CultureInfo culture = CultureInfo.InvariantCulture;
			const DateTimeStyles styles = DateTimeStyles.None;

			const string pattern = @"yyyyMMddHHmmss.fff";

			DateTime localTime;
			if (! DateTime.TryParseExact(localTimeStamp, pattern, culture, styles, out localTime))
			{
                Diagnostic.Log("ERROR parsing localTimeStamp=" + localTimeStamp + " with pattern=" + pattern);
                throw new DeviceException("Error parsing time from output xml");
            }

            // With DateTimeStyles.None the parsed value has Unspecified kind, which
            // ToUniversalTime treats as local time.
            return localTime.ToUniversalTime();
	    }

        /// <summary>
        /// Returns the full path of the most recently written file that matches pattern and is
        /// newer than DateOfStart, or null when none qualifies; ties on write time keep directory
        /// order.
        /// </summary>
        private string GetRecentFile(string folder, string pattern)
        {
            return Directory.GetFiles(folder, pattern)
                .Select((filePath) =>
                {
                    return new FileInfo(filePath);
                })
                //also, just ignore all files before start
                //to avoid conflicts with others. Technically
                //this should not be necessary
                .Where((fileInfo) =>
                {

                    return fileInfo.LastWriteTimeUtc > DateOfStart;
                })
                .OrderByDescending((fileInfo) =>
                {
                    return fileInfo.LastWriteTimeUtc;
                })
                .Select((fileInfo) =>
                {
                    return fileInfo.FullName;
                })
                .FirstOrDefault();
        }

        /// <summary>
        /// Picks the first candidate folder that contains all five executables, then rewrites the
        /// settings. The result is false if no folder qualifies or the rewrite fails, and
        /// RunPathDirectory stays null in the first case.
        /// </summary>
        private bool GetIsInstalled()
        {
            var potentialRunPaths = new[]
            {
                @"C:\Program Files (x86)\Norav Medical\PCECG",
                @"C:\Program Files\Norav Medical\PCECG",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Norav Medical\PCECG"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Norav Medical\PCECG"),
            };

            RunPathDirectory = potentialRunPaths.FirstOrDefault((potentialRunPath) =>
            {
                return ProcessFileNames.Values.All((fileName) =>
                {
                    return File.Exists(Path.Combine(potentialRunPath, fileName));
                });
            });

            if (RunPathDirectory == null)
            {
                Diagnostic.Log("Unable to find Norav installation");
                return false;
            }

            return AdjustSettings();
        }
        #endregion

        /// <summary>
        /// Ensures the settings file exists, then handles three cases. An empty file is filled from
        /// the bundled template. If the file has no "Resting ECG" text, the template minus its
        /// first two lines is appended after the existing content. Otherwise the four Resting ECG
        /// output sections are replaced. Any exception is logged and gives false.
        /// </summary>
        private bool AdjustSettings()
		{
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            if (!File.Exists(SettingsPath))
			{
                File.Create(SettingsPath).Close();
			}

            try
            {
                string tmpSettings;

                // Replaces a whole section, from its header up to the next "[", with the
                // replacement plus the "[" the match consumed, so the following header stays
                // intact; a section that isn't found is appended to the end instead.
                void changeSettings(string regex, string replacement)
                {
                    Regex regexObj = new Regex(regex, RegexOptions.None, TimeSpan.FromMilliseconds(100));
                    var settingMatch = regexObj.Match(tmpSettings);
                    if (settingMatch.Success)
                    {
                        var prevString = settingMatch.Value;
                        tmpSettings = tmpSettings.Replace(prevString, replacement + "[");
                    }
                    else
                    {
                        tmpSettings += replacement;
                    }
                }

				using (FileStream internalFile = new FileStream(SettingsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
				{
					using (StreamReader readerSettings = new StreamReader(internalFile))
					{
                        tmpSettings = readerSettings.ReadToEnd();

                        // An empty file gets the template with {PdfDir} and {DataDir} set to
                        // OutputFileDirectory, and the method returns true without the section
                        // edits below.
                        if (string.IsNullOrEmpty(tmpSettings))
						{
							using (StringReader stringReader = new StringReader(Resources.settings))
							{
								string content = stringReader.ReadToEnd();
								content = content.Replace("{PdfDir}", OutputFileDirectory);
								content = content.Replace("{DataDir}", OutputFileDirectory);

								using (StreamWriter streamWrite = new StreamWriter(internalFile))
								{
									streamWrite.Write(content);
								}
							}
							return true;
						}
						else
						{
                            Regex regexRestingEcg = new Regex("Resting ECG", RegexOptions.None, TimeSpan.FromMilliseconds(100));
                            var restingEcgMatch = regexRestingEcg.Match(tmpSettings);
							bool isContained = restingEcgMatch.Success;
                            if (!isContained)
                            {
                                Diagnostic.Log("WARNING. Could not find heading with 'Resting ECG' in ini file, this may produce hardcoded paths");
                                using (StringReader stringReader = new StringReader(Resources.settings))
                                {
                                    stringReader.ReadLine();
									stringReader.ReadLine();
									string content = stringReader.ReadToEnd();

                                    using (StreamWriter streamWrite = new StreamWriter(internalFile))
                                    {
                                        streamWrite.Write(content);
                                    }
                                }
                                return true;
                            }
						}
                    }
                }

                // Each replacement is a resource template formatted with OutputFileDirectory, so
                // the program's PDF, GDT, XML and SCP output lands where Run looks for it.
                changeSettings(@"\[Resting ECG\\PdfFile\][\s\w\d\W]+?\[", string.Format(Resources.PDFSettings, OutputFileDirectory));
                changeSettings(@"\[Resting ECG\\GDTBDT\][\s\w\d\W]+?\[", string.Format(Resources.GDTSettings, OutputFileDirectory));
                changeSettings(@"\[Resting ECG\\FDAXMLFile\][\s\w\d\W]+?\[", string.Format(Resources.XMLSettings, OutputFileDirectory));
                changeSettings(@"\[Resting ECG\\SCPFile\][\s\w\d\W]+?\[", string.Format(Resources.SCPSettings, OutputFileDirectory));

                // FileMode.Create truncates the file, so the edited text replaces its whole
                // content.
                using (FileStream internalFile = new FileStream(SettingsPath, FileMode.Create))
                {
                    try
                    {
                        using (StreamWriter streamWrite = new StreamWriter(internalFile))
                        {
                            streamWrite.Write(tmpSettings);
                        }
                    }
                    catch
                    {
						// If the first write throws, the method retries by path up to ten times,
						// pausing 500 ms after each failure (about five seconds in all), then
						// gives up with false.
						for (int i = 0; i < 10; i++)
						{
							try
							{
                                using (StreamWriter streamWrite = new StreamWriter(SettingsPath))
                                {
                                    streamWrite.Write(tmpSettings);
                                }
                                return true;
							}
							catch
							{
                                Thread.Sleep(500); // sleep for .5 seconds
                            }
						}
						return false;
					}
				}
                return true;
            }
			catch
			{
                Diagnostic.Log("ERROR. Settings not modified");
                return false;
            }
		}

		/// <summary>
		/// Run calls this before archiving; it throws DeviceException when either exchange folder
		/// can't be read or written.
		/// </summary>
		private void CreateNecessaryDirectories()
		{
            Diagnostic.Log("CPWS CreateNecessaryDirectories");
            CreateAndCheckPermissions(OutputFileDirectory);
            CreateAndCheckPermissions(ArchiveDirectory);

            if (IOManager.IsDiagnostic)
            {
                Directory.CreateDirectory(IOManager.DiagnosticDirectory);
            }
        }

        private void ArchiveFiles()
        {
            Diagnostic.Log("ArchiveFiles");

            // Old GDT files are deleted rather than archived, so the output-GDT check in Run can't
            // see a previous result.
            foreach (var path in Directory.GetFiles(OutputFileDirectory, "*.gdt"))
            {
                File.Delete(path);
            }

            // PDFs keep their names in the archive, while XML and SCP files get their local write
            // time prefixed in yyMMddTHHmmss form with no separator.
            ArchiveFilesWithTimestamp(OutputFileDirectory, "*.pdf", ArchiveDirectory, prependTime: false);

            ArchiveFilesWithTimestamp(OutputFileDirectory, "*.xml", ArchiveDirectory);
            ArchiveFilesWithTimestamp(OutputFileDirectory, "*.scp", ArchiveDirectory);
        }

		private void CreateAndCheckPermissions(string directoryPath)
		{
			if (!Directory.Exists(directoryPath))
			{
				Directory.CreateDirectory(directoryPath);
			}
			CheckPermissions(directoryPath);
		}

		/// <summary>
		/// Read access is tested by listing the folder, and write access by creating and deleting a
		/// test.txt inside it; either failure becomes a DeviceException naming the folder.
		/// </summary>
		private void CheckPermissions(string folder)
		{
			//check for directory permission
			try
			{
				Directory.GetFiles(folder, "*.*");
			}
			catch
			{
				throw new DeviceException($"Folder {folder} does not have read permission");
			}

			//check for write permission by creating
			//a temporary file 
			try
			{
				string testPath = folder + @"\test.txt";
				using (var writer = new StreamWriter(testPath, append: false))
				{
				}
				File.Delete(testPath);
			}
			catch
			{
				throw new DeviceException($"Folder {folder} does not have write permission");
			}
		}

		/// <summary>
		/// Moves every file matching pattern into archiveFolder; File.Move throws IOException if a
		/// file with the destination name already exists, which stops the loop.
		/// </summary>
		private static void ArchiveFilesWithTimestamp(
            string sourceFolder,
            string pattern,
            string archiveFolder,
            bool prependTime = true)
        {
            foreach (var path in Directory.GetFiles(sourceFolder, pattern))
            {
                string destPath;
                if (prependTime)
                {
                    DateTime time = (new FileInfo(path)).LastWriteTime;

                    destPath = Path.Combine(archiveFolder, $"{time:yyMMddTHHmmss}" + Path.GetFileName(path));
                }
                else
                {
                    destPath = Path.Combine(archiveFolder, Path.GetFileName(path));
                }
                File.Move(path, destPath);
            }
        }
    }
}
