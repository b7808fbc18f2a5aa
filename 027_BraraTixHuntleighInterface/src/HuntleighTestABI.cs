/*
 * Runs an ABI test through an external Huntleigh program. It writes the patient as a GDT file into
 * a temp folder, then starts or focuses the program and steers its dialogs with UI automation.
 * Once the test ends, it gathers the saved GDT, the ABI file and any test files the GDT lists into
 * the test's data files. Perform chains four stages, and each stage returns false, after closing
 * the program where needed, to stop the chain. The stages share the process field, PerformWPH
 * (created in LoadingTest) and DateOfStart, which decides whether an output file on disk counts as
 * new. Review writes the stored ABI back to disk and opens it in the same program for viewing
 * only.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using DeviceInterfaces;
using BobsMethods;
using GDTInterface;
using BraraTix.WaitHelperNS;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BraraTix.HuntleighInterface
{
	/// <summary>
	/// The test is tied to the single Huntleigh software instance, and all file exchange with that
	/// program happens through fixed paths under TempPath.
	/// </summary>
	public class HuntleighTestABI : ABPM
	{
		/// <summary>
		/// Native MessageBox is imported so a system-modal box can be shown above the external
		/// program's windows; its return value is not used.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "MessageBox")]
		private static extern int MessageBoxUser32(int hWnd, string text, string caption, uint type);
		const uint MB_SYSTEMMODAL = 0x1000;
		/// <summary>
		/// newGDT is parsed from the program's output GDT in SaveFiles, while patient is what
		/// PrepareGDTInputFile writes as input.
		/// </summary>
		protected GDTPatient newGDT;
		protected GDTPatient patient;

		/// <summary>
		/// UTC time stamped at the end of InitTest; any file last written before it is treated as
		/// left over from an earlier run.
		/// </summary>
		protected DateTime DateOfStart;

		/// <summary>
		/// UTC time the results were stored, with DateTime.MinValue meaning not collected; it
		/// round-trips through GetExtraDetails and SetExtraDetails.
		/// </summary>
		public DateTime DateCollected { get; set; }

		private readonly DeviceSoftware software;
		public override DeviceSoftware Software => software;

		/// <summary>
		/// Every GDT and ABI exchange file lives in this folder, which is archived and emptied at
		/// the start of each Perform.
		/// </summary>
		protected readonly string TempPath = Path.Combine(Path.GetTempPath(), @"VALRARIX\Huntleigh");

		protected string ArchivePath => Path.Combine(TempPath, "Archive");
		// ABI
		protected string InputGDTPath => Path.Combine(TempPath, "input.gdt");
		/// <summary>
		/// The program writes this file when UIAutomation.SaveGDT runs, and SaveFiles waits for a
		/// fresh copy before parsing it.
		/// </summary>
		protected string OutputGDTPath => Path.Combine(TempPath, "DR4.gdt");
		/// <summary>
		/// The newest ABI found in Huntleigh.DocumentsDataFolder is copied here, and AddFilesToDB
		/// stores it as the "abi" data file.
		/// </summary>
		protected string OutputABIPath => Path.Combine(TempPath, "test.abi");

		/// <summary>
		/// Shared by every stage and both close methods; it is set by OpenSoftware and reassigned
		/// by CloseSoftwareForReview.
		/// </summary>
		protected Process process;
		/// <summary>
		/// Written into the input GDT by PrepareGDTInputFile unless it is set to null.
		/// </summary>
		protected string DeviceMapping = "BDM01";
		/// <summary>
		/// Ready means an "abi" file is already stored: CheckStateReady uses this to refuse a
		/// second Perform, and Review needs it to read DataFiles["abi"].
		/// </summary>
		public override DeviceInterfaces.Test.StateEnum State
		{
			get
			{
				return DataFiles.ContainsKey("abi") ? Test.StateEnum.Ready : Test.StateEnum.Created;
			}
		}

		public override string[] GetAvailableExportedFileTypes() => new string[] { "pdf", "gdt" };
		public override bool UsesIRecorder => false;

		protected string GDTFileVersion => "2.10";

		protected WaitProcessHelper PerformWPH { get; set; }

		protected WaitProcessHelper ReviewWPH { get; set; }

		public override bool CanReview => true;

		/// <summary>
		/// These limits feed Validate in IsPatientValid: names must be 1 to 25 characters, height
		/// and weight 1 to 300, and the birth date within the last 150 years up to today.
		/// </summary>
		protected override Limit<string> FirstNameValidation => new LengthLimit(true, 1, 25);
		protected override Limit<string> LastNameValidation => new LengthLimit(true, 1, 25);
		protected override Limit<double> HeightValidation => new RangeLimit<double>(true, 1, true, 300, true);
		protected override Limit<double> WeightKGValidation => new RangeLimit<double>(true, 1, true, 300, true);
		protected override Limit<DateTime> BirthDateValidation => new RangeLimit<DateTime>(true, DateTime.Today.AddYears(-150), true, DateTime.Today, true);
		protected override Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;

		/// <summary>
		/// Software and the program's run path both come from Huntleigh.Instance, so it must exist
		/// before any test is built.
		/// </summary>
		public HuntleighTestABI()
		{
			if (Huntleigh.Instance == null) throw new DeviceException("You need to create an instance of derrived DeviceSoftware before you can create HuntleighTestABIs");
			software = Huntleigh.Instance;
		}

		/// <summary>
		/// Writes the stored ABI bytes to DR4Review.abi and launches the program with that quoted
		/// path. After the window opens, it shows a system-modal warning and then blocks until
		/// UIAutomation reports the test window gone. It returns false both when the process exits
		/// early and when review completes normally.
		/// </summary>
		public override bool Review()
		{
			using (MiniSplashManager.Create(null, "Loading Test for Patient"))
			{
				if (!IsPatientValid()) return false;
				CreateNecessaryDirectories();

				// File.Create overwrites any review copy left from a previous call.
				var reviewPath = Path.Combine(TempPath, "DR4Review.abi");
				using (BinaryWriter outWriter = new BinaryWriter(File.Create(reviewPath)))
				{
					outWriter.Write(DataFiles["abi"].Content);
				}
				var reviewProcess = new Process();
				reviewProcess.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(Huntleigh.Instance.RunPath);
				reviewProcess.StartInfo.FileName = Huntleigh.Instance.RunPath;
				reviewProcess.StartInfo.Arguments = "\"" + reviewPath + "\"";
				reviewProcess.EnableRaisingEvents = true;
				reviewProcess.Start();

				ReviewWPH = new WaitProcessHelper(reviewProcess);
				if (!ReviewWPH.WhenProcessOpen(() =>
				{
					reviewProcess.WaitForInputIdle();
					UIAutomation.SetReviewPatientInformationFocus(ReviewWPH); //needed to ensure the test window opens with focus; also read-only mode is set
					UIAutomation.CheckForCommunicationWarning(ReviewWPH);
					UIAutomation.SetTestWindowFocus(ReviewWPH);
				}
					))
				{
					Diagnostic.Log("process exited during review");
					return false;
				}

				// The system-modal box blocks this lambda until the user dismisses it, so focus is
				// reset only afterwards.
				if (!ReviewWPH.WhenProcessOpen(() => //wait till we know the user has interacted with window, user was blocked with MessageBoxUser32
					{
						ShowTOPMessageBox("Warining any changes made won't be saved in VALRARIX while reviewing Huntleigh tests", "VALRARIX Warning");
						UIAutomation.SetTestWindowFocus(ReviewWPH);
						ReviewWPH.WaitForTrigger(() => UIAutomation.IsTestWindowGone(reviewProcess), -1, null, 500);
					}
						))
				{
					Diagnostic.Log("process exited during review");
					return false;
				}
			}
			// Reached only after both waits complete; an early exit returns before the
			// close-and-kill step.
			CloseSoftwareForReview();
			return false; //return false so pcp doesn't setStatus based on this
		}

		/// <summary>
		/// Note that when Exception or false is returned the UI needs to be closed before returning
		/// </summary>
		/// <returns></returns>
		public override bool Perform()
		{
			Diagnostic.Log("Perform");

			// The order matters: LoadingTest creates PerformWPH, which every later stage and
			// CloseSoftwareForPerform use.
			if (!LoadingTest()) return false;
			if (!StartingTest()) return false;
			if (!FinishingTest()) return false;
			if (!SubmittingTest()) return false;

			return true;
		}

		/// <summary>
		/// SetupSoftware validates the patient, writes input.gdt and launches or focuses the
		/// program. This method then wraps the process in PerformWPH and clears the communication
		/// warning and patient-info dialog. It returns false on an invalid patient or if the
		/// process exits.
		/// </summary>
		protected bool LoadingTest()
		{
			using (MiniSplashManager.Create(null, "Loading Test for Patient"))
			{
				if (!SetupSoftware()) return false;

				PerformWPH = new WaitProcessHelper(process);

				if (!PerformWPH.WhenProcessOpen(() =>
				{
					process.WaitForInputIdle();
					UIAutomation.CheckForCommunicationWarning(PerformWPH);
					UIAutomation.ClickPatientInfoOK(PerformWPH);
				}
				))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Shows StartInstruction while a worker waits for the test window. If the user cancels the
		/// instruction, the ConditionAction cancels the worker, testWindow stays null and the
		/// program is closed.
		/// </summary>
		protected bool StartingTest()
		{
			AutomationElement testWindow = null;
			if (!PerformWPH.WhenProcessOpen(() =>
			{
				var startInstruction = new StartInstruction(); //not really necessary, but including it will cause the user to see the startInstruction if the client is slow, but the worker succeeds afterwards
				testWindow = startInstruction.Open(
				() =>
				{
					return PerformWPH.WaitTillExists(() => UIAutomation.GetTestWindowGDTNotEnabled(process), -1, null, 250,
					new List<IConditionAction> { new ConditionAction(() => startInstruction.IsWorkerToCancel, () => startInstruction.CancelWorker()) });
				});
			}
			))
			{
				Diagnostic.Log("StartingTest detected a process exited");
				return false;
			}
			// A null window means the wait ended without the test window appearing, for example
			// because the worker was cancelled.
			if (testWindow == null)
			{
				Diagnostic.Log("StartInstruction finished with null testWindow");
				using (MiniSplashManager.Create(null, "Closing Huntleigh. Please Wait"))
				{
					CloseSoftwareForPerform();
				}
				return false;
			}
			UIAutomation.SetTestWindowFocus(PerformWPH); //OK can be clicked and gdt can be modified and saved one minute into the test
			//startInstruction is now closed
			return true;
		}

		/// <summary>
		/// Waits for the program to report how the test ended. "finished" lets Perform go on to
		/// SubmittingTest. "cancelled" closes the program and returns false. "cuff-warning" lets
		/// the user clear every warning, then closes the program and returns false. Any other value
		/// throws.
		/// </summary>
		protected bool FinishingTest()
		{
			string action = null;
			using (MiniSplashManager.Create(null, "Test in progress"))
			{
				if (!PerformWPH.WhenProcessOpen(() =>
				{
					action = PerformWPH.WaitTillExists(() => UIAutomation.GetTestFinishAction(PerformWPH.WaitProcess));
					Diagnostic.Log("action = " + action);
				}))
					return false;
			}

			if (action.Equals("finished"))
			{
				return true;
			}
			else if (action.Equals("cancelled"))
			{
				using (MiniSplashManager.Create(null, "Closing Huntleigh. Please Wait"))
				{
					CloseSoftwareForPerform();
				}
				return false;
			}
			else if (action.Equals("cuff-warning"))
			{
				if (!PerformWPH.WhenProcessOpen(() =>
				{
					UIAutomation.SetTestWindowFocus(PerformWPH);
					UIAutomation.SetAnyWarningFocus(process);
					PerformWPH.WaitForTrigger(() => UIAutomation.IsAllWarningsGone(process)); //wait until all warnings are gone
				}
				))
				{
					return false;
				}
				using (MiniSplashManager.Create(null, "Closing Huntleigh. Please Wait"))
				{
					CloseSoftwareForPerform(); //close it down
				}
				return false;
			}
			else throw new DeviceException("TestFinishAction " + action + " is not accounted for");
		}

		/// <summary>
		/// The output files are saved while the program is still open; the program is then closed
		/// before the files are gathered and stored.
		/// </summary>
		public bool SubmittingTest()
		{
			using (MiniSplashManager.Create(null, "Saving Test Results"))
			{
				if (!PerformWPH.WhenProcessOpen(SaveFiles))
					return false;

				CloseSoftwareForPerform();
				AddFilesAndFinish();
			}
			return true;
		}

		/// <summary>
		/// Passing hWnd 0 with MB_SYSTEMMODAL gives an ownerless box that blocks the calling thread
		/// until dismissed; a null title becomes empty.
		/// </summary>
		static void ShowTOPMessageBox(string message, string title = null)
		{
			MessageBoxUser32(0, message, title ?? string.Empty, MB_SYSTEMMODAL);
		}

		/// <summary>
		/// Returns false only when InitTest does; a failure in OpenSoftware throws instead.
		/// </summary>
		protected bool SetupSoftware()
		{
			if (!InitTest()) return false;
			OpenSoftware();
			return true;
		}

		/// <summary>
		/// Step order: save the GDT, wait for a fresh DR4.gdt and parse it into newGDT, then wait
		/// for the test files it lists. Then save the ABI, find the newest .abi in the documents
		/// folder written since DateOfStart, and copy it over OutputABIPath. Each GDT and ABI step
		/// throws after 30 seconds, but the test-file wait only warns.
		/// </summary>
		protected void SaveFiles()
		{
			Diagnostic.Log("SaveFiles");

			PerformWPH.WaitForMethod(() =>
			{
				UIAutomation.SaveGDT(process);
			}, timeoutMilliSeconds: 30000, timeoutAction: WaitHelper.ThrowTimeout("Saving GDT"));
			PerformWPH.WaitForTrigger(() => RecentExistingFileTrigger(OutputGDTPath), 30000, timeoutAction: WaitHelper.ThrowTimeout("Finding recent existing gdt"));
			newGDT = MakeGDTPatient();

			// The callback receives the timeout in milliseconds, so 30000 becomes 30 and then "30
			// seconds" via ToMinsSecs.
			PerformWPH.WaitForTrigger(() => RecentExistingFileTrigger(newGDT.TestFiles), 30000, (timeoutMilliSeconds) => //if this times out just warn the user. This could be because there is no docuPrinter
			{
				int timeoutSeconds = timeoutMilliSeconds / 1000;
				// Task.Run keeps this box from blocking SaveFiles, and the TopMost owner form
				// keeps it in front of the program.
				Task.Run(() => MessageBox.Show(new Form { TopMost = true }, "Warning: Creating the required output files timed out after " + ToMinsSecs(timeoutSeconds) + ".\n" +
							 "This is likely due to a pdf not being produced.\nOn test completion, you can manually produce your own pdf by:\n" +
							 "  clicking 'review' > clicking the print icon > \n  open the 'Name' dropdown and select docuPrinter > click OK.\n" +
							 "Alternatively contact VALRARIX support on 1300 000 000 to set up your document printer."));
			});

			PerformWPH.WaitForMethod(() =>
			{
				UIAutomation.SaveABI(PerformWPH);
			}, timeoutMilliSeconds: 30000, timeoutAction: WaitHelper.ThrowTimeout("Saving ABI"));
			String abiGDTFileSource = PerformWPH.WaitTillExists(() => GetRecentExistingFilePath(Huntleigh.DocumentsDataFolder, ".abi"), timeoutMilliSeconds: 30000,
				timeoutAction: WaitHelper.ThrowTimeout("Finding recent existing abi"));
			File.Copy(abiGDTFileSource, OutputABIPath,overwrite: true);
		}

		///<summary>returns the most recently written file within parentFolder with a given extension, if its LastWriteTimeUtc is not before DateOfStart, otherwise null</summary>
		public string GetRecentExistingFilePath(string parentFolder, string extension)
		{
			Diagnostic.Log("HuntleighTestABI GetRecentExistingFilePath");
			// Directory.GetFiles throws if parentFolder does not exist; the pattern is "*" plus
			// the extension, for example "*.abi".
			var paths = Directory.GetFiles(parentFolder, "*" + extension);

			if (paths.Length == 0)
			{
				Diagnostic.Log("  HuntleighTestABI null: no '" + extension + "' file generated yet");
				return null;
			}
			string latestFilePath = paths[0];
			if (paths.Length > 1)
			{
				// A linear scan for the greatest LastWriteTimeUtc; on ties the file listed earlier
				// is kept.
				for (int i = 1; i<paths.Length; i++)
				{
					FileInfo current = new FileInfo(paths[i]);
					if (current.LastWriteTimeUtc > new FileInfo(latestFilePath).LastWriteTimeUtc)
					{
						latestFilePath = paths[i];
					}
				}
			}
			var fileInfo = new FileInfo(latestFilePath);
			// Both sides are UTC, since DateOfStart comes from DateTime.UtcNow.
			if (fileInfo.LastWriteTimeUtc < DateOfStart)
			{
				Diagnostic.Log($"  {nameof(HuntleighTestABI)} null: {latestFilePath} not up to date {fileInfo.LastWriteTimeUtc} < {DateOfStart}");
				return null;
			}
			return latestFilePath;
		}


		/// <summary>
		/// Gathers the GDT, the ABI and those of newGDT.TestFiles that are fresh in TempPath, so a
		/// file that never appeared, such as a timed-out pdf, is left out. It waits up to 30
		/// seconds for all of them to open, then checks the patient, stores the files and stamps
		/// DateCollected.
		/// </summary>
		protected void AddFilesAndFinish()
		{
			List<string> outFilePaths = new List<string>() { OutputGDTPath, OutputABIPath };
			var requiredpaths = newGDT.TestFiles.Where(path => RecentExistingFileTrigger(path)).ToList(); //will be added when there is a file there
			foreach (var path in requiredpaths)
			{
				outFilePaths.Add(path);
			}
			// WaitHelper.ThrowTimeout makes the wait throw if any file is still unopenable after
			// 30 seconds.
			new WaitHelper().WaitForTrigger(() => UnlockedFileTrigger(outFilePaths), 30000, WaitHelper.ThrowTimeout("Ensuring all outfiles unlocked"));

			CheckCorrectPatient(newGDT);
			AddFilesToDB(newGDT, requiredpaths);
			SaveTimes();
		}

		protected void SaveTimes()
		{
			DateCollected = DateTime.UtcNow;
		}

		/// <summary>
		/// The diagnostic copy is written before parsing, so it exists even if GDTPatient fails to
		/// read the file.
		/// </summary>
		protected GDTPatient MakeGDTPatient()
		{
			if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
			{
				File.Copy(OutputGDTPath, Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(OutputGDTPath)), overwrite: true);
			}
			return new GDTPatient(OutputGDTPath, null);
		}

		/// <summary>
		/// Looks up the running process through Software rather than reusing the one Review
		/// started. Kill is still attempted after CloseMainWindow, and any error from it is only
		/// logged.
		/// </summary>
		public void CloseSoftwareForReview()
		{
			Diagnostic.Log("CloseSoftwareForReview");
			process = ((Huntleigh)Software).GetProcess();
			process.CloseMainWindow();
			try
			{
				process.Kill(); //sometimes CloseMainWindow results in a save to document, Kill handles that
			}
			catch (Exception e)
			{
				Diagnostic.Log($"  Error during process.Kill() {e}");
			}
			Diagnostic.Log("  CloseSoftwareForReview finished");
		}

		/// <summary>
		/// Within WhenProcessOpen, it asks the main window to close, then waits up to 2000 ms for
		/// IsClickNoSaveToDisk to answer the save prompt with no. Kill then runs in every case, and
		/// any exception from it is swallowed.
		/// </summary>
		public void CloseSoftwareForPerform()
		{
			Diagnostic.Log("CloseSoftwareForPerform");
			//PerformWPH doesnt know about the secondary window finish_options that pops up on closing the app so we'll have to 
			PerformWPH.WhenProcessOpen(() =>
			{
				process.CloseMainWindow();
				Diagnostic.Log("  CloseMainWindow finished");
				PerformWPH.WaitForTrigger(() => UIAutomation.IsClickNoSaveToDisk(PerformWPH.WaitProcess), 2000);
				Diagnostic.Log("  finished clicking popup no");
			});
            try
			{
				process.Kill();
				Diagnostic.Log("  finished Kill");
			}
			catch
			{
				Diagnostic.Log("  unable to kill huntliegh, possibly killed already");
			}
			Diagnostic.Log("  CloseSoftwareForPerform finished");
		}

		//Creates necessary directories on the computer, archives and deletes all files in the creation directory, generates input.gdt with base values.
		protected bool InitTest()
		{
			CheckStateReady();
			if (!IsPatientValid()) return false;
			CreateNecessaryDirectories();
			ArchiveAndDeleteTempFiles();
			PrepareGDTInputFile(CommandType.SENDPATIENTSTAMMDATEN); //should be SENDPATIENTSTAMMDATEN (6310) not ANFORDERUNGZURUECKUEBERTRA GUNGALLERDATENSAETZE (6303) as were only ssetting the patient info
			// Stamped after input.gdt is written, so that file counts as old and only files the
			// program writes later count as fresh.
			DateOfStart = DateTime.UtcNow;
			return true;
		}

		/// <summary>
		/// Reuses a running instance by bringing its main window to front, and starts a new process
		/// only when GetProcess returns null.
		/// </summary>
		protected void OpenSoftware()
		{
			Diagnostic.Log("OpenSoftware");
			process = Huntleigh.Instance.GetProcess();
			if (process == null) //create process and launch it
			{
				process = new Process();
				process.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(Huntleigh.Instance.RunPath);
				process.StartInfo.FileName = Huntleigh.Instance.RunPath;
				process.EnableRaisingEvents = true;
				process.Start();
			}
			else //process exists, bring it to front
			{
				if (!Win32.BringToFront(process.MainWindowHandle))
				{
					Diagnostic.Log("Failed to bring window to front");
					// The parameterless Win32Exception takes the last Win32 error code.
					throw new System.ComponentModel.Win32Exception();
				}
				return;
			}

		}

		/// <summary>
		/// Compares the ID converted by PatientIDToMedicalSoftware with the output GDT's ID using
		/// object.Equals, so the values must match in both type and value.
		/// </summary>
		protected void CheckCorrectPatient(GDTPatient newGDT)
		{
			Diagnostic.Log("CheckCorrectPatient"); //should never fail
			if (!object.Equals(Software.PatientIDToMedicalSoftware(ID), newGDT.ID))
			{
				throw new DeviceException("ERROR: The test was interrupted as VALRARIX cant verify that the patient id matches with the output gdt's patient id");
			}
		}

		/// <summary>
		/// Fills this test from the output GDT, stores the ABI under "abi", then stores each test
		/// file keyed by its lowercase extension without the dot, then logs every stored file's
		/// length.
		/// </summary>
		protected void AddFilesToDB(GDTPatient newGDT, IEnumerable<string> testFiles)
		{
			Diagnostic.Log("AddFilesToDB");
			this.PopulateFromGDT(newGDT);

			using (FileStream fileStream = new FileStream(OutputABIPath, FileMode.Open, FileAccess.Read))
			{
				this.AddFile("abi", fileStream.WringStream(2000));
			}
			// Each named file under its extension, e.g. the report as "pdf".
			foreach (var path in testFiles)
			{
				using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					this.AddFile(Path.GetExtension(path).TrimStart('.').ToLowerInvariant(), fileStream.WringStream(2000));
				}
			}
			Diagnostic.Log("DataFiles = ");
			foreach (var kvp in DataFiles)
			{
				Diagnostic.Log($" DataFiles[\"{kvp.Key}\"].Content.Length =  {kvp.Value.Content.Length}");
			}
		}

		/// <summary>
		/// Serializes only DateCollected, as its ticks or as null when it is MinValue, with blob
		/// version 2; SetExtraDetails must read the same layout.
		/// </summary>
		public override byte[] GetExtraDetails()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BlobWriter writer = new BlobWriter(2, ms, Encoding.UTF8, false))
				{
					writer.WriteNullable(DateCollected == DateTime.MinValue ? null : (long?)DateCollected.Ticks);
					return ms.ToArray();
				}
			}
		}

		public override void SetExtraDetails(byte[] serializedExtraData)
		{
			using (MemoryStream ms = new MemoryStream(serializedExtraData))
			{
				using (BlobReader reader = new BlobReader(2, ms, Encoding.UTF8, false))
				{
					var dateTimeTicks = reader.ReadNullableInt64();
					// Ticks are rebuilt as UTC, which matches SaveTimes using DateTime.UtcNow; a
					// null value restores MinValue.
					DateCollected = dateTimeTicks == null ? DateTime.MinValue : new DateTime((long)dateTimeTicks, DateTimeKind.Utc);
				}
			}
		}

		/// <summary>
		/// Throws rather than returning false, so Perform ends with an exception.
		/// </summary>
		protected virtual void CheckStateReady()
		{
			Diagnostic.Log("CheckStateReady");
			if (State == Test.StateEnum.Ready)
			{
				throw new DeviceException("Cannot perform an " + GetType().Name + " if it has already been performed.");
			}
		}


		/// <summary>
		/// Valid only when Validate succeeds and reports DemographicEnum.None; the failing result
		/// is logged only in diagnostic mode.
		/// </summary>
		protected virtual bool IsPatientValid()
		{
			Diagnostic.Log("IsPatientValid");
			var valid = Validate(out var result) && result == DeviceInterfaces.DemographicEnum.None;
			if (!valid && IOManager.IsDiagnostic)
			{
				Diagnostic.Log($"{nameof(Validate)} fails with {result}");
			}
			return valid;
		}

		/// <summary>
		/// Creates TempPath, ArchivePath and, if configured, the diagnostic folder, and checks each
		/// one; CheckPermissions throws DeviceException on the first folder that fails.
		/// </summary>
		protected virtual void CreateNecessaryDirectories()
		{
			Diagnostic.Log("CreateNecessaryDirectories");
			if (!Directory.Exists(TempPath)) Directory.CreateDirectory(TempPath);
			CheckPermissions(TempPath);
			if (!Directory.Exists(ArchivePath)) Directory.CreateDirectory(ArchivePath);
			CheckPermissions(ArchivePath);
			if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
			{
				if (!Directory.Exists(IOManager.DiagnosticDirectory)) Directory.CreateDirectory(IOManager.DiagnosticDirectory);
				CheckPermissions(IOManager.DiagnosticDirectory);
			}
		}

		/// <summary>
		/// Reading is tested by listing the folder's files, and writing by creating and deleting
		/// test.txt inside it. Any exception becomes a DeviceException, so the original error type
		/// is lost.
		/// </summary>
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
				var testPath = folder + "\\test.txt";
				using (TextWriter textWriter = new StreamWriter(testPath,false)) { }
				File.Delete(testPath);
			}
			catch
			{
				throw new DeviceException("Folder " + folder + " does not have write permission");
			}
		}

		/// <summary>
		/// Splits seconds into minutes and remaining seconds, leaving out zero parts: 30 gives "30
		/// seconds", 61 gives "1 minute and 1 second", 120 gives "2 minutes", and 0 gives "".
		/// Negative input matches no case, so it also gives "".
		/// </summary>
		protected static string ToMinsSecs(int seconds)
		{
			int remainSeconds = seconds % 60;
			int mins = (seconds - remainSeconds) / 60;

			string minsAsString = "";
			switch (mins)
			{
				case 0: break;
				case 1: minsAsString = $"1 minute"; break;
				default: if (mins > 1) minsAsString = $"{mins} minutes"; break;
			}

			string remainSecsAsString = "";
			switch (remainSeconds)
			{
				case 0: break;
				case 1: remainSecsAsString = $"1 second"; break;
				default: if (remainSeconds > 1) remainSecsAsString = $"{remainSeconds} seconds"; break;
			}

			if (string.IsNullOrEmpty(remainSecsAsString)) return minsAsString ?? "";
			if (string.IsNullOrEmpty(minsAsString)) return remainSecsAsString ?? "";
			return minsAsString + " and " + remainSecsAsString;
		}

		/// <summary>
		/// GetFiles is not recursive, so the Archive subfolder is not touched. Each file is copied
		/// under a prefix of its local last-write time in yyMMddTHHmmss form, and a same-named file
		/// from the same second overwrites the older copy.
		/// </summary>
		protected void ArchiveAndDeleteTempFiles() //contains in gdt and out files
		{
			Diagnostic.Log("ArchiveAndDeleteTempFiles");
			string[] paths = Directory.GetFiles(TempPath, "*.*");
			foreach (var path in paths)
			{
				DateTime lastModifiedTime = new FileInfo(path).LastWriteTime;
				string archiveName = $"{lastModifiedTime:yyMMddTHHmmss}" + Path.GetFileName(path);
				File.Copy(path, Path.Combine(ArchivePath, archiveName), overwrite: true);
				File.Delete(path);
			}
		}

		/// <summary>
		/// True only when every path passes; an empty list passes at once.
		/// </summary>
		protected bool RecentExistingFileTrigger(List<string> requiredFilePaths)   //file exists on disk and is a recent file that was created after DateOfStart
		{
			return requiredFilePaths.All(path => RecentExistingFileTrigger(path));
		}

		/// <summary>
		/// The path must match an entry of the TempPath listing exactly, so a file outside TempPath
		/// or written in another path form never passes. A match must also have a last write no
		/// earlier than DateOfStart.
		/// </summary>
		protected bool RecentExistingFileTrigger(string requiredFilePath)   //file exists on disk and is a recent file that was created after DateOfStart
		{
			Diagnostic.Log("RecentExistingFileTrigger");
			if (!Directory.GetFiles(TempPath, "*.*").Contains(requiredFilePath))
			{
				Diagnostic.Log("false: " + requiredFilePath + " not does not exist yet");
				return false;
			}
			FileInfo fileInfo = new FileInfo(requiredFilePath);
			if (fileInfo.LastWriteTimeUtc < DateOfStart) //we look that the file exists but is not up to date
			{
				Diagnostic.Log($"false: {requiredFilePath} not up to date {fileInfo.LastWriteTimeUtc} < {DateOfStart}");
				return false; //we have to wait till it's up to date.
			}
			return true;
		}

		/// <summary>
		/// The private overload returns true when a file cannot be opened, so this returns true
		/// only when every file opens; an empty list gives true.
		/// </summary>
		protected bool UnlockedFileTrigger(List<string> requiredFilePaths)
		{
			return requiredFilePaths.All(path => !UnlockedFileTrigger(path));
		}

		/// <summary>
		/// Only IOException counts as locked or missing; other exceptions, such as access denial,
		/// propagate to the caller.
		/// </summary>
		private bool UnlockedFileTrigger(string filePath)
		{
			Diagnostic.Log("UnlockedFileTrigger");
			try
			{
				FileInfo file = new FileInfo(filePath);
				using (FileStream fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					fileStream.Close();
				}
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}

			//file is not locked
			return false;
		}

		/// <summary>
		/// Builds the GDT patient from this test and sets its device mapping and version. The
		/// collection time, converted to local time, is added only for the
		/// ANFORDERUNGZURUECKUEBERTRAGUNGALLERDATENSAETZE command and only when DateCollected is
		/// set. The diagnostic copy is written before input.gdt.
		/// </summary>
		protected virtual void PrepareGDTInputFile(CommandType command)
		{
			Diagnostic.Log("PrepareGDTInputFile");
			patient = GDTPatient.CreateFrom(this, Software);
			if (DeviceMapping != null)
			{
				patient.DeviceMapping = DeviceMapping;
			}
			patient.Version = GDTFileVersion;

			if (command == CommandType.ANFORDERUNGZURUECKUEBERTRAGUNGALLERDATENSAETZE && DateCollected != DateTime.MinValue)
			{
				patient.TestCollectionDateTime = DateCollected.ToLocalTime();
			}
			if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
			{
				patient.WriteFile(Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(InputGDTPath)), command);
			}
			patient.WriteFile(InputGDTPath, command);


		}

	}
}
