using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using BobsMethods;
using DeviceInterfaces;
using GDTInterface;
using BraraTix.WaitHelperNS;
using Test = DeviceInterfaces.Test;

namespace BraraTix.BenewareABPMInterface
{
	public class BABPM : ABPM
	{
		public static readonly string TempPath = Path.Combine(Path.GetTempPath(), "VALRARIX\\BenewareABPM");
		public static readonly string InputGDTPath = Path.Combine(TempPath, "BENEWAREINPUT.gdt");
		public static readonly string OutputGDTPath = Path.Combine(TempPath, "BENEWAREOUTPUT.GDT");
		public static readonly string OUTPUT_REPORT_PATH = Path.Combine(TempPath, "BenewareReport.txt");

		protected DateTime DateOfStart;
		protected Process process;

		private readonly DeviceSoftware software;
		protected GDTPatient patient;

		private string OutputPDFPath { get; set; }
		protected string ArchivePath => Path.Combine(TempPath, "Archive");
		protected string GDTFileVersion => "2.10";
		protected string ArchiveFilesOfPattern => "*.*";
		protected WaitProcessHelper PerformWPH { get; set; }

		public override bool CanReview => false;

		protected override Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;

		protected override Limit<DateTime> BirthDateValidation
			=> new RangeLimit<DateTime>(true, DateTime.Today.AddYears(-150), true, DateTime.Today, true);

		public DateTime DateCollected { get; set; }

		public override DeviceSoftware Software => software;

		protected string DeviceMapping = "BDM01";

		public BABPM() : base()
		{
			// The vendor software singleton must exist first, since Software and the process
			// lookup both depend on it.
			if (Beneware.Instance == null)
			{
				throw new InvalidOperationException(
					"You need to create an instance of derrived DeviceSoftware before you can create BABPMs");
			}

			software = Beneware.Instance;
		}

		public override bool Review()
		{
			throw new NotImplementedException("Review's aren't implemented for Beneware ABPM tests");
		}

		public override bool Perform()
		{
			Diagnostic.Log("Perform");
			//start perform
			if (State == StateEnum.Overdue || State == StateEnum.Complete)
			{
				Diagnostic.Log("  returned false because you can't start a test that is in the " + State + " state");
				return false;
			}

			//show the instruction and allow the user to exit if it appears	
			using (InstructionForm instructionForm = new InstructionForm())
			{
				if (instructionForm.ShowDialog() == DialogResult.Cancel)
				{
					return false;
				}
			}

			using (MiniSplashManager.Create(null, "Preparing Test for Patient"))
			{
				CheckStateReady();
				if (!IsPatientValid())
				{
					//abandon test
					return false;
				}

				CreateNecessaryDirectories(new string[] { TempPath });//create directories required for performing an ABPM
				// Emptying TempPath first means the newest-PDF and output-GDT searches only see
				// files from this session.
				ArchiveTempFiles(); //clear the old files from the temp path

				CreateNewTestGDTFile();

				// Taken after ArchiveTempFiles and the input file are written, so every output
				// file the vendor writes afterwards is newer than this and older leftovers are
				// rejected.
				DateOfStart = DateTime.UtcNow;

				//perform the test
				OpenSoftware();
				PerformWPH = new WaitProcessHelper(process);
				if (!PerformWPH.WhenProcessOpen(() =>
					{
						//when idle the main window will be open, otherwise we should wait till it opens
						process.WaitForInputIdle();
						PerformWPH.WaitForTrigger(() => UIAutomation.IsMainWindowOpen(process));
					}))
				{
					return false;
				}
			}
				
			return PerformInitOrRead();
		}

		protected bool PerformInitOrRead()
		{
			Diagnostic.Log("PerformInitOrRead");

			//either the init or read window should appear don't like that process.WaitForInputIdle doesnt seem to work anymore :(
			AutomationElement window = null;
			if (!PerformWPH.WhenProcessOpen(() => window = PerformWPH.WaitTillExists(() => UIAutomation.GetWindowInitReadOrConnect(process))))
			{
				return false;
			}

			// The branch is chosen by window title: Init programs a fresh monitor and Read
			// downloads a finished recording.
			if (window.Current.Name == "Init Monitor")
			{
				//not already initialized
				return PerformInit(window);
			}
			if (window.Current.Name == "Read Monitor")
			{
				//already initialized
				return PerformRead(window);
			}
			// Waits until the connect window closes and then retries from the start; this
			// recursion only ends when Init or Read appears or the wait gives up.
			if (window.Current.Name == "Connect to Monitor")
			{
				//happens if the patient hasnt disconnected the beltpack from the monitor, or they just did and need to let them reconnect
				if (!PerformWPH.WhenProcessOpen(() => PerformWPH.WaitForTrigger(() => UIAutomation.IsConnectWindowGone(process))))
				{
					return false;
				}
				return PerformInitOrRead();
			}

			throw new InvalidOperationException("importWindow name must be Init Monitor or Read Monitor");
		}

		protected bool PerformInit(AutomationElement initImportWindow)
		{
			using (MiniSplashManager.Create(null, "Importing patient details..."))
			{
				if (!PerformWPH.WhenProcessOpen(() =>
				{
					// The input file may have been consumed or removed between attempts, so it is
					// recreated before each import.
					if (!File.Exists(InputGDTPath))
					{
						CreateNewTestGDTFile();
					}

					UIAutomation.ClickImportGDT(initImportWindow);
				}))
				{
					return false;
				}
			}

			bool isInitSuccess = false;
			if (!PerformWPH.WhenProcessOpen(() =>
				{
					PerformWPH.WaitForTrigger(() => UIAutomation.IsInitWindowGone(process));
					isInitSuccess = UIAutomation.IsSuccessDialogAndClickOK(PerformWPH);
				}))
			{
				return false;
			}

			// Without the success dialog the programming is treated as failed and the Init/Read
			// detection starts again, so the user can retry.
			if (!isInitSuccess)
			{
				return PerformInitOrRead();
			}

			using (MiniSplashManager.Create(null, "Finishing device programming"))
			{
				CloseSoftware();

				//hmm I dont think DateTimeOfStart is actually a datetime of start, its a datetime for where as the beltpack was initialized - although this works out the same for all intents and purposes really :)
				StartRecordingDateTime = DateTime.UtcNow;

				TestDateTime = StartRecordingDateTime;
			}
			return true;
		}

		protected bool PerformRead(AutomationElement readImportWindow)
		{
			UIAutomation.UntickInitMonitorAfterRead(PerformWPH, readImportWindow);

			if (!File.Exists(InputGDTPath))
			{
				CreateNewTestGDTFile();
			}

			UIAutomation.ClickImportGDT(readImportWindow);

			//the id on the device doesnt match the id in valrarix (on mac the /US gets truncated)
			//I think that it does update the id on the window if you read more than once
			if(UIAutomation.GetDevicePatientID(readImportWindow) != Software.PatientIDToMedicalSoftware(ID))
			{
				//would be like to not have to override the id, but its the only way to get the test to pair with the patient in the db
				if(Warning.Show(this) == DialogResult.Yes)
				{
					if (!PerformWPH.WhenProcessOpen(() =>
					{
						GDTPatient gdt = new GDTPatient(InputGDTPath);
						UIAutomation.OverwriteReadMonitorPatientId(readImportWindow, gdt.ID);
					}))
					{
						return false;
					}
				}
			}
			

			if (!PerformWPH.WhenProcessOpen(() => UIAutomation.ClickStartRead(readImportWindow)))
			{
				return false;
			}

			if (!SubmittingTest())
			{
				return false;
			}

			return true;
		}

		private AutomationElement GetReadElement()
		{
			//check for error dialog
			AutomationElement beneAbpmDialog = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new PropertyCondition(AutomationElement.NameProperty, "BeneABPMonitor"));
			// The "Record open failed!" dialog is returned in place of the button so
			// SubmittingTest can detect a failed read rather than wait forever.
			if (beneAbpmDialog != (AutomationElement)null)
			{
				Diagnostic.Log("  dialog exists");
				if (beneAbpmDialog.FindFirst(TreeScope.Children,
						new PropertyCondition(AutomationElement.NameProperty, "Record open failed!")) != (AutomationElement)null)
				{
					Diagnostic.Log("  text exists");
					return beneAbpmDialog;
				}
			}

			AutomationElement mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));
			if (mainWindow == (AutomationElement)null)
			{
				Diagnostic.Log("  mainWindow == null");
				return null;
			}
			AutomationElementCollection mainPanes = mainWindow.FindAll(TreeScope.Children,
				new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "pane"));
			if (mainPanes == null)
			{
				Diagnostic.Log("  mainPanes == null");
				return null;
			}

			// The Patient Info button is looked for in the third top-level pane, so fewer than
			// three panes means the main window is not fully built yet.
			if (mainPanes.Count < 3)
			{
				Diagnostic.Log(" mainPanes.Count=" + mainPanes.Count);
				return null;
			}

			AutomationElement patientInfoButton = mainPanes[2].FindFirst(TreeScope.Descendants,
				new PropertyCondition(AutomationElement.NameProperty, "Patient Info."));
			if (patientInfoButton == (AutomationElement)null)
			{
				Diagnostic.Log("  patientInfoButton == null");
				return null;
			}
			// The button only becomes enabled once the read has finished, which is what marks the
			// data as ready to save.
			if (patientInfoButton.Current.IsEnabled == false)
			{
				Diagnostic.Log("  patientInfoButton not enabled");
				return null;
			}
			return patientInfoButton;
		}

		protected bool SubmittingTest()
		{
			AutomationElement readElement = null;
			using (MiniSplashManager.Create(null, "Saving Test Results"))
			{
				if (!PerformWPH.WhenProcessOpen(() => { readElement = PerformWPH.WaitTillExists(GetReadElement); }))
				{
					return false;
				}
			}

			if (readElement.Current.Name.Equals("BeneABPMonitor"))
			{
				if (!PerformWPH.WhenProcessOpen(() =>
					{
						Diagnostic.Log("  wait for dialog to dismiss");
						PerformWPH.WaitForTrigger(() =>
						{
							AutomationElement beneAbpmDialog = AutomationElement.RootElement.FindFirst(TreeScope.Children,
								new PropertyCondition(AutomationElement.NameProperty, "BeneABPMonitor"));
							if (beneAbpmDialog != (AutomationElement)null)
							{
								Diagnostic.Log("  dialog still exists");
							}

							return beneAbpmDialog == (AutomationElement)null;
						});
					}))
				{
					return false;
				}
				using (MiniSplashManager.Create(null, "Closing Beneware"))
				{
					CloseSoftware();
				}
				// After a failed read the vendor dialog must be dismissed by the user first; the
				// software is then closed and the perform reports failure.
				return false;
			}
				
			if (readElement.Current.Name.Equals("Patient Info."))
			{
				using (MiniSplashManager.Create(null, "Saving Test Results"))
				{
					//get the results
					if (!PerformWPH.WhenProcessOpen(() =>
					{
						UIAutomation.SaveGDT(PerformWPH);
						UIAutomation.SavePDF(PerformWPH, TempPath);

						PerformWPH.WaitForTrigger(() => RecentFilesExistTrigger(new List<string> { OutputGDTPath }), 30000, WaitHelper.ThrowTimeout("Finding recent existing gdt"));
						OutputPDFPath = PerformWPH.WaitTillExists(GetRecentExistingPDFFilePath, 30000, WaitHelper.ThrowTimeout("Finding recent existing pdf"));
					}))
					{
						return false;
					}

					CloseSoftware();

					//parse the results and populate the Test object
					AddFilesAndFinish();
				}

				return true;
			}
				
			throw new DeviceException("readElement name '" + readElement.Current.Name + "' not expected");
				
		}

		/// <summary>
		/// Parses the GDT into this Test Object, then adds the PDF.
		/// </summary>
		protected void AddFilesAndFinish()
		{
			Diagnostic.Log("AddFilesAndFinish");

			GDTPatient newGDT = CreateGDTPatientFromOutputGDT();

			List<string> outFilePaths = new List<string>() { OutputGDTPath, OutputPDFPath };
			foreach (string testFile in newGDT.TestFiles)
			{
				outFilePaths.Add(testFile);
			}
			// The vendor may still be writing the GDT, the PDF or the extra test files, so reading
			// waits until all of them can be opened, up to 30 s.
			new WaitHelper().WaitForTrigger(
				() =>	outFilePaths.All(filePath => !IsFileLocked(filePath)),
									30000, 
									WaitHelper.ThrowTimeout("Ensuring all outfiles unlocked"));

			// Checked before any results are copied into this test, so data for another patient is
			// never attached.
			CheckCorrectPatient(newGDT);
			CustomPopulateTestFromGDT(newGDT);

			//add the etsr report
			using (FileStream fileStream = new FileStream(OutputPDFPath, FileMode.Open, FileAccess.Read))
			{
				AddFile("pdf", fileStream.WringStream(2000));
			}

			//create a nice looking output for the readings
			ResultsReport resultsReport = new ResultsReport(newGDT);
			using (StreamWriter streamWriter = new StreamWriter(OUTPUT_REPORT_PATH))
			{
				streamWriter.Write(resultsReport.Report);
			}
			using (FileStream fileStream = new FileStream(OUTPUT_REPORT_PATH, FileMode.Open, FileAccess.Read))
			{
				AddFile("txt", fileStream.WringStream(2000));
			}

			DateCollected = DateTime.UtcNow;
			// Overwrites the initialisation time with the recording start parsed from the results.
			StartRecordingDateTime = TestDateTime;
		}

		protected void CustomPopulateTestFromGDT(GDTPatient newGDT)
		{
			Diagnostic.Log("CustomPopulateTestFromGDT");
			Diagnostic.Log("  ID = " + ID);
			Diagnostic.Log("  LastName = " + LastName);
			Diagnostic.Log("  FirstName = " + FirstName);
			Diagnostic.Log(string.Format("  BirthDate = {0}", BirthDate));
			Diagnostic.Log(string.Format("  Height = {0}", Height));
			Diagnostic.Log(string.Format("  WeightKG = {0}", WeightKG));
			RetrieveTestDateTimeFromFinishedRecording(newGDT);
		}

		/// <summary>
		/// Gets the record collected from the GDTFormatted results
		/// This is stored internally as local time!
		/// </summary>
		/// <param name="newGDT"></param>
		protected void RetrieveTestDateTimeFromFinishedRecording(GDTPatient newGDT)
		{
			string[] formattedResultSplit = newGDT.FormattedResults.Split(new string[] { "\r\n" }, StringSplitOptions.None);
			string startTimeString = null;
			foreach (string line in formattedResultSplit)
			{
				if (line.StartsWith("1,", StringComparison.Ordinal) && line.Length >= 19)
				{
					// Lines of the form "1,?yyyy-MM-dd HH:mm..." carry the recording start:
					// skipping the first three characters and taking 16 gives exactly "yyyy-MM-dd
					// HH:mm", so "1, 2024-03-05 21:30,..." yields "2024-03-05 21:30". Shorter
					// lines are ignored so Substring cannot throw.
					startTimeString = line.Substring(3, 16);
					break;
				}
			}
			Diagnostic.Log("  startTimeString = " + startTimeString);
			if (startTimeString == null)
			{
				Diagnostic.Log("  WARNING no start time string was found in the beneware output gdt FormattedResults");
				// With no start line the test time falls back to one second before this session
				// began, which keeps it earlier than the files checked against DateOfStart.
				TestDateTime = DateOfStart.Subtract(new TimeSpan(0, 0, 0, 1));
			}
			else
			{
				// The vendor writes local time, so it is converted to UTC to match DateOfStart and
				// the other stored times. A string that matches the prefix but not the format
				// makes ParseExact throw.
				TestDateTime = TimeZone.CurrentTimeZone.ToUniversalTime(
					DateTime.ParseExact(startTimeString, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
			}
		}

		protected string GetRecentExistingPDFFilePath()
		{
			Diagnostic.Log("GetRecentExistingPDFFilePath");
			string[] existingFiles = Directory.GetFiles(TempPath, "*.pdf");
			if (existingFiles.Length == 0)
			{
				Diagnostic.Log("  null: no pdf file generated yet");
				return null;
			}
			string recentFilePath = existingFiles[0];
			if (existingFiles.Length > 1)
			{
				for (int i = 1; i < existingFiles.Length; i++)
				{
					FileInfo fileInfo = new FileInfo(existingFiles[i]);
					if (fileInfo.LastWriteTimeUtc > new FileInfo(recentFilePath).LastWriteTimeUtc)
					{
						recentFilePath = existingFiles[i];
					}
				}
			}

			FileInfo f = new FileInfo(recentFilePath);
			// A PDF older than DateOfStart belongs to an earlier session, so it is treated as not
			// generated yet and the wait keeps polling.
			if (f.LastWriteTimeUtc < DateOfStart)
			{
				Diagnostic.Log(string.Format("  null: {0} not up to date {1} < {2}", recentFilePath, f.LastWriteTimeUtc, DateOfStart));
				return null;
			}

			return recentFilePath;
		}

		protected virtual void CreateNewTestGDTFile()
		{
			CreateGDTInputFile(CommandType.Stop);
		}

		public override byte[] GetExtraDetails()
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (BlobWriter blobWriter = new BlobWriter(2, output, Encoding.UTF8, false))
				{
					// The format version is 2: a nullable collection time (null while not
					// collected), the start ticks, then one reserved byte. SetExtraDetails must
					// read in the same order.
					blobWriter.WriteNullable(DateCollected == DateTime.MinValue ? null : (long?)DateCollected.Ticks);
					blobWriter.Write(StartRecordingDateTime.Ticks);

					blobWriter.Write((byte)0); //space for another long variable -> when we push to the server add this in aswell
					return output.ToArray();
				}
			}
		}

		public override void SetExtraDetails(byte[] serializedExtraData)
		{
			using (MemoryStream ms = new MemoryStream(serializedExtraData))
			{
				using (BlobReader blobReader = new BlobReader(2, ms, Encoding.UTF8, false))
				{
					long? dateCollected = blobReader.ReadNullableInt64();
					// Ticks are read back as UTC, matching the UtcNow values they were written
					// from.
					DateCollected = dateCollected == null ? DateTime.MinValue : new DateTime(dateCollected.Value, DateTimeKind.Utc);
					StartRecordingDateTime = new DateTime(blobReader.ReadInt64(), DateTimeKind.Utc);

					blobReader.ReadByte();
				}
			}
		}

		public override string[] GetAvailableExportedFileTypes()
		{
			return new string[] { "pdf", "txt" };
		}

		public override StateEnum State
		{
			get
			{
				// A test counts as complete only once a PDF has been attached; until then it stays
				// Remote, which lets Perform run again for the read.
				if (DataFiles.TryGetValue("pdf", out _))
				{
					return StateEnum.Complete;
				}
				else
				{
					return StateEnum.Remote;
				}
			}
		}

		public void CloseSoftware()
		{
			Diagnostic.Log("CloseSoftware");
			if(process == null)
			{
				return;
			}
			process.CloseMainWindow();
			// The vendor application gets 30 s to close normally before it is killed; a failed
			// kill, for example when the process has already exited, is ignored.
			if (!process.WaitForExit(30000))
			{
				Diagnostic.Log("  pre Kill");
				try
				{
					process.Kill();
				}
				catch
				{

				}
			}
		}

		protected virtual void CheckStateReady()
		{
			Diagnostic.Log("CheckStateReady");
			if (State == StateEnum.Complete)
			{
				throw new InvalidOperationException("Cannot perform an " + GetType().Name +
													" if it has already been performed.");
			}
		}

		protected virtual bool IsPatientValid()
		{
			Diagnostic.Log("IsPatientValid");
			DemographicEnum failures;
			bool isValid = Validate(out failures) && failures == DemographicEnum.None;
			if (!isValid && IOManager.IsDiagnostic)
			{
				Diagnostic.Log(string.Format("{0} fails with {1}", "Validate", failures));
			}
			return isValid;
		}

		/// <summary>
		/// Also throws a device exception if the folder does not have write permission
		/// </summary>
		/// <param name="outputDirectories"></param>
		private void CreateNecessaryDirectories(string[] outputDirectories)
		{
			//ensure that these directories exist
			foreach (string requiredFolder in outputDirectories)
			{
				if (!Directory.Exists(requiredFolder))
				{
					Directory.CreateDirectory(requiredFolder);
				}
				CheckPermissions(requiredFolder);
			}

			if (IOManager.IsDiagnostic)
			{
				if (!Directory.Exists(IOManager.DiagnosticDirectory))
				{
					Directory.CreateDirectory(IOManager.DiagnosticDirectory);
				}
				CheckPermissions(IOManager.DiagnosticDirectory);
			}

			if (!Directory.Exists(ArchivePath))
			{
				Directory.CreateDirectory(ArchivePath);
			}
			CheckPermissions(ArchivePath);
		}

		protected virtual void CheckPermissions(string folder)
		{
			try
			{
				Directory.GetFiles(folder, "*.*");
			}
			catch
			{
				throw new DeviceException("Folder " + folder + " does not have read permission");
			}

			try
			{
				// Writes and deletes a probe file, so a folder that can be listed but not written
				// to is still rejected.
				string filePath = folder + "\\test.txt";
				using (new StreamWriter(filePath, false)) { }

				File.Delete(filePath);
			} catch
			{
				throw new DeviceException("Folder " + folder + " does not have write permission");
			}
		}

		protected void ArchiveTempFiles()
		{
			//take everything in the folder and archive it
			Diagnostic.Log("ArchiveTempFiles");
			foreach (string filePath in Directory.GetFiles(TempPath, ArchiveFilesOfPattern))
			{
				DateTime lastWrite = new FileInfo(filePath).LastWriteTime;
				// The local last-write time prefix, for example "240305T213000BENEWAREOUTPUT.GDT",
				// keeps archived copies from colliding; File.Copy still throws if two files share
				// both the name and the second.
				string savePath = string.Format("{0:yyMMddTHHmmss}", lastWrite) + Path.GetFileName(filePath);
				File.Copy(filePath, Path.Combine(ArchivePath, savePath));
				File.Delete(filePath);
			}
		}

		protected void OpenSoftware()
		{
			Diagnostic.Log("OpenSoftware");
			//open the program//
			process = Beneware.Instance.GetProcess();
			if (process == null)
			{
				Diagnostic.Log("  OpenSoftware about to open application");
				process = new Process();
				process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Beneware.Instance.RunPath);
				process.StartInfo.FileName = Path.GetFileName(Beneware.Instance.RunPath);
				process.EnableRaisingEvents = true;
				process.Start();
				return;
			}
			if (!Win32.BringToFront(process.MainWindowHandle))
			{
				Diagnostic.Log("  Failed to bring window to front");
				throw new Win32Exception();
			}
		}

		protected bool RecentFilesExistTrigger(List<string> requiredFilePaths)
		{
			Diagnostic.Log("RecentFilesExistTrigger");
			string[] existingFiles = Directory.GetFiles(TempPath, "*.*");
			foreach (string requiredFilePath in requiredFilePaths)
			{
				// Directory.GetFiles returns paths built from TempPath, so this exact string match
				// only works while requiredFilePaths are built from TempPath the same way.
				if (!existingFiles.Contains(requiredFilePath))
				{
					Diagnostic.Log("false: " + requiredFilePath + " does not exist yet");
					return false;
				}

				FileInfo f = new FileInfo(requiredFilePath);
				// Both presence and freshness are required, so a stale output GDT left from a
				// previous run cannot satisfy the wait.
				if (f.LastWriteTimeUtc < DateOfStart)
				{
					Diagnostic.Log(string.Format("false: {0} not up to date {1} < {2}", requiredFilePath, f.LastWriteTimeUtc, DateOfStart));
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// From
		/// https://stackoverflow.com/a/1304270
		///</summary>
		///<param name="filePath"></param>
		///<returns></returns>
		private bool IsFileLocked(string filePath)
		{
			try
			{
				FileInfo file = new FileInfo(filePath);
				using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					stream.Close();
				}
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				Diagnostic.Log("  file in use: " + filePath);
				return true;
			}

			return false;
		}

		protected virtual void CreateGDTInputFile(CommandType command)
		{
			Diagnostic.Log("CreateGDTInputFile");
			patient = GDTPatient.CreateFrom(this, Software);
			if (DeviceMapping != null)
			{
				patient.DeviceMapping = DeviceMapping;
			}
			patient.Version = GDTFileVersion;

			//we need to put the patient dates back to local otherwise Beneware will get confused (ie it will think that the patient's birth date is say 11pm instead of 12am) - actually dont do this, beneware doesnt actually read dates at all!
			//beneware always uses the sytem date for the recording, not the recording date in the local file so use the local computer system time to test whether its working!
			if (command == CommandType.Start && DateCollected != DateTime.MinValue)
			{
				patient.TestCollectionDateTime = DateCollected.ToLocalTime();
			}
			// A copy is written to the diagnostic folder as well whenever one is configured, which
			// is separate from IOManager.IsDiagnostic.
			if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
			{
				patient.WriteFile(
					Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(InputGDTPath)),
					command);
			}
			patient.WriteFile(InputGDTPath, command);
		}

		protected GDTPatient CreateGDTPatientFromOutputGDT()
		{
			if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
			{
				File.Copy(OutputGDTPath, Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(OutputGDTPath)), true);
			}

			return new GDTPatient(OutputGDTPath);
		}

		protected void CheckCorrectPatient(GDTPatient newGDT)
		{
			Diagnostic.Log("CheckCorrectPatient");
			// The ID is compared after the same conversion used for the input file, so the output
			// GDT's ID must match that converted form exactly.
			if (!string.Equals(Software.PatientIDToMedicalSoftware(ID), newGDT.ID))
			{
				//I dont know how to get beneware to use a different input gdt file each time so just throw exception
				//i verified that it does not delete the read file (could not test with the init file).
				throw new DeviceException(
					"ERROR: The test was interrupted as VALRARIX cant verify that the patient id matches with the output gdt's patient id");
			}
		}
	}
}
