/*
 * Drives the device software's windows through UI Automation, starting every lookup at the desktop
 * root and taking the first top-level window whose process ID matches the application. The window
 * checks return null or booleans, so callers can poll them until the Connect and Init windows
 * close and the Read Monitor pane appears. The pane helpers then read or overwrite the patient ID,
 * untick re-initialisation and start the read. The export methods work from the main window, and
 * SavePDF steps through Print Report, PDF and the Save As dialog, waiting for each with the
 * WaitProcessHelper. Most missing controls are only logged, but a disabled Start Read button and
 * missing GDT or PDF export controls throw DeviceException.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using BraraTix.WaitHelperNS;
using DeviceInterfaces;


namespace BraraTix.BenewareABPMInterface
{
	public static class UIAutomation
	{
		/// <summary>Check whether the Beneware Read Monitor window is still open</summary>
		/// <returns>True if the window is open, false if it is closed</returns>
		public static bool IsMainWindowOpen(Process process)
		{
			Diagnostic.Log("IsMainWindowOpen");
			// The search covers only direct children of the desktop root and matches on process ID
			// alone, so any top-level window of the process counts as open, a dialog included.
			if (AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id)) == null)
			{
				Diagnostic.Log("  mainWindow == null");
				return false;
			}
			return true;
		}

		/// <summary>Find and click the 'Export GDT' UI element</summary>
		/// <param name="wph">a WaitProcessHelper for the Beneware main UI</param>
		public static void SaveGDT(BraraTix.WaitHelperNS.WaitProcessHelper wph)
		{
			Diagnostic.Log("SaveGDT");
			var mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id));
			if (mainWindow == null)
				throw new DeviceException("mainWindow was null after finding patient info button");
			// Takes the first direct child pane of the main window, and the button search below
			// then covers every level beneath it.
			var firstPane = mainWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "pane"));
			if (firstPane == null)
				throw new DeviceException("firstPane was null after finding patient info button");
			var exportGdtButton = firstPane.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, "Export GDT"));
			if (exportGdtButton == null)
				throw new DeviceException("Export GDT button was null after finding patient info button");
			// Click calls Invoke on this thread, so the method returns only after the button has
			// handled the invoke.
			exportGdtButton.Click();
		}

		/// <summary>Find, open print dialog, click PDF, save PDF in temp dir with filename 'test.pdf'</summary>
		/// <param name="wph">a WaitProcessHelper for the Beneware application</param>
		/// <param name="TempPath">the path to the users's temporary folder</param>
		public static void SavePDF(BraraTix.WaitHelperNS.WaitProcessHelper wph, string TempPath)
		{
			Diagnostic.Log("SavePDF");
			var mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id));
			if (mainWindow == null)
			{
				Diagnostic.Log("  mainWindow == null");
				throw new DeviceException("mainWindow was null when saving PDF");
			}

			// Follows the path xtpBarTop, then RibbonBar, then Print Report, each step a direct
			// child of the one before.
			var barTop = mainWindow
				.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "xtpBarTop"));
			if (barTop == null)
				throw new DeviceException("xtpBarTop was null when saving PDF");
			var ribbonBar = barTop
				.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "RibbonBar"));
			if (ribbonBar == null)
				throw new DeviceException("RibbonBar was null when saving PDF");
			var printReportButton = ribbonBar
				.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Print Report"));
			if(printReportButton == null)
			{
				Diagnostic.Log("  printReportButton == null");
				throw new DeviceException("Print Report button was null when saving PDF");
			}
			// The synchronous click means the PDF search below starts only after Print Report's
			// invoke has returned.
			printReportButton.Click();

			var reportPane = mainWindow
				.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "pane"));
			if (reportPane == null)
				throw new DeviceException("firstPane was null after clicking Print Report");
			var pdfButton = reportPane
				.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, "PDF"));
			if (pdfButton == null)
			{
				Diagnostic.Log("  PDFButton == null");
				throw new DeviceException("PDF button was null after clicking Print Report");
			}
			// Clicked on a background task because PDF opens the modal Save As dialog, and a
			// blocking Invoke could wait for that dialog to close before the code below could find
			// it.
			pdfButton.ClickAsync();

			// The main window is looked up again on every poll because the dialog must be found as
			// its child. Matching both the title "Save As" and the standard Windows dialog class
			// #32770 avoids picking another window with the same title.
			AutomationElement saveAsDialog = wph.WaitTillExists(() => {
				Diagnostic.Log("  saveAsDialog getter");
				mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id));
				if (mainWindow == null)
				{
					Diagnostic.Log("    mainWindow == null");
					return null;
				}
				return mainWindow.FindFirst(TreeScope.Children, new AndCondition(new Condition[]
				{
					new PropertyCondition(AutomationElement.NameProperty, "Save As"),
					new PropertyCondition(AutomationElement.ClassNameProperty, "#32770")
				}));
			}, -1, null, 250, null);

			// The edit box is matched by name and type anywhere below the dialog, not only among
			// its direct children.
			AutomationElement fileNameEdit = wph.WaitTillExists(() => saveAsDialog.FindFirst(TreeScope.Descendants, new AndCondition(new Condition[]
				{
					new PropertyCondition(AutomationElement.NameProperty, "File name:"),
					new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "edit")
				})),
				-1, null, 250, null);
			Diagnostic.Log("  fileNameEdit found");

			// we need the filename to be focused for it to register SetText
			fileNameEdit.SetFocus();

			// we have to backspace once as SetText is not allowed to clear the filename
			SendKeys.SendWait("a{BACKSPACE}");

			// With TempPath "C:\Temp" the path is "C:\Temp\test.pdf", so every export writes to
			// the same file name.
			var fileName = System.IO.Path.Combine(TempPath, "test.pdf");
			fileNameEdit.SetText(fileName);
			Diagnostic.Log("  SetText to '" + fileName + "'");

			// Only a direct child of the dialog that is a Button named "Save" matches, so other
			// controls with that name are skipped.
			AutomationElement saveButton = wph.WaitTillExists(() => saveAsDialog.FindFirst(TreeScope.Children, new AndCondition(new Condition[]
			{
				new PropertyCondition(AutomationElement.NameProperty, "Save"),
				new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)
			})),
			-1, null, 250, null);
			Diagnostic.Log("  saveButton found");
			// The method returns right after this click and does not wait for the file to be
			// written.
			saveButton.Click();
			Diagnostic.Log("  saveButton clicked once");
		}

		/// <summary>Close a dialog asking to update VALRARIX Reminders</summary>
		public static void CloseValrarixReminderDialogIfExists()
		{
			// The whole desktop is searched by window title, not only the application's process,
			// so any top-level window titled "Beneware ABPM" is taken.
			var connectionDialog = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Beneware ABPM"));
			if (connectionDialog == null)
			{
				Diagnostic.Log("  connectionDialog == null");
				return;
			}
			// Both conditions must match, so only a button named "Close" is clicked, at any depth
			// in the dialog.
			var closeButton = connectionDialog.FindFirst(TreeScope.Descendants, new AndCondition(new Condition[]
			{
				new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "button"),
				new PropertyCondition(AutomationElement.NameProperty, "Close")
			}));
			if (closeButton == null)
			{
				Diagnostic.Log("  closeButton == null");
				return;
			}
			closeButton.Click();
		}

		/// <summary>Gets the connect/init window, which takes some time to appear</summary>
		/// <param name="process">the Beneware Read Monitor process</param>
		/// <returns>The connect/init window element</returns>
		public static AutomationElement GetWindowInitReadOrConnect(Process process)
		{
			Diagnostic.Log("GetWindowInitReadOrConnect");
			var mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));
			if (mainWindow == null)
			{
				Diagnostic.Log("  mainWindow == null");
				return null;
			}
			// Returns whichever of the three windows is found first. For example, while the device
			// connects this is "Connect to Monitor", and later "Read Monitor".
			var window = mainWindow.FindFirst(TreeScope.Children, new OrCondition(new Condition[]
			{
				new PropertyCondition(AutomationElement.NameProperty, "Read Monitor"),
				new PropertyCondition(AutomationElement.NameProperty, "Init Monitor"),
				new PropertyCondition(AutomationElement.NameProperty, "Connect to Monitor")
			}));
			// Returning null instead of throwing lets the caller keep polling until one of the
			// windows appears.
			if (window == null)
			{
				Diagnostic.Log("  window == null");
				return null;
			}
			return window;
		}

		/// <summary>Check if there is still a 'connect to device' window open</summary>
		/// <param name="process">the Beneware Read Monitor process</param>
		/// <returns>True if no connect window, false if connect window still open</returns>
		public static bool IsConnectWindowGone(Process process)
		{
			Diagnostic.Log("IsConnectWindowGone");
			var mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));
			if (mainWindow == null)
			{
				Diagnostic.Log("  mainWindow == null");
				// A missing main window counts as gone, so a wait on this check ends if the
				// application closes.
				return true;
			}
			var connectWindow = mainWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Connect to Monitor"));
			if (connectWindow == null)
			{
				return true;
			}
			Diagnostic.Log("  waiting for connectWindow to go");
			return false;
		}

		/// <summary>Check if the 'Init Monitor' window still exists</summary>
		/// <param name="process">the Beneware application process</param>
		/// <returns>True if the 'Init Monitor' window is missing, false otherwise</returns>
		public static bool IsInitWindowGone(Process process)
		{
			Diagnostic.Log("IsInitWindowGone");
			var mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));
			if (mainWindow == null)
			{
				Diagnostic.Log("  mainWindow == null");
				// As in IsConnectWindowGone, a closed application also ends the wait.
				return true;
			}
			var initWindow = mainWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Init Monitor"));
			if (initWindow == null)
			{
				return true;
			}
			Diagnostic.Log("  waiting for initWindow to go");
			return false;
		}

		/// <summary>Find and click the 'Import GDT' element in the Read Monitor window</summary>
		/// <param name="readImportWindow">the pane beneath the monitor window</param>
		public static void ClickImportGDT(AutomationElement readImportWindow)
		{
			Diagnostic.Log("ClickImportGDT");
			// Only direct children of the pane are searched, and a missing button is logged and
			// skipped, not thrown.
			var importGDTButton = readImportWindow.FindFirst(TreeScope.Children, new AndCondition(new Condition[]
			{
				new PropertyCondition(AutomationElement.NameProperty, "Import GDT"),
				new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "button")
			}));
			if (importGDTButton == null)
			{
				Diagnostic.Log("  importGDTButton == null");
				return;
			}
			importGDTButton.Click();
		}

		/// <summary>Set the Patient ID text in the 'Read Monitor' window to inputIdGDT</summary>
		/// <param name="readImportWindow">the 'Read Monitor' window pane</param>
		/// <param name="inputIdGDT">the patient ID to overwrite the device patient ID with</param>
		public static void OverwriteReadMonitorPatientId(AutomationElement readImportWindow, string inputIdGDT)
		{
			Diagnostic.Log("OverwriteReadMonitorPatientId");
			Diagnostic.Log("  inputIdGDT = " + inputIdGDT);
			// Writes to the second Edit child, index 1, in the order FindAll returns them.
			// GetDevicePatientID reads the same index, so both work on one field. If the pane has
			// fewer than two edit children, the indexer throws.
			readImportWindow.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit))[1].SetText(inputIdGDT);
		}
		
		/// <summary>Get patient ID label in the Beneware Read Monitor window</summary>
		/// <param name="readImportWindow">the 'Read Monitor' window pane</param>
		public static string GetDevicePatientID(AutomationElement readImportWindow)
		{
			Diagnostic.Log("GetDevicePatientID");
			// Uses the same index as OverwriteReadMonitorPatientId, so a value written there is
			// what this returns.
			return readImportWindow.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit))[1].GetText();
		}


		/// <summary>Unticks 'Init Monitor after reading data'</summary>
		/// <param name="wph">a WaitProcessHelper for the Beneware application</param>
		/// <param name="readImportWindow">the 'Read Monitor' window pane</param>
		public static void UntickInitMonitorAfterRead(WaitProcessHelper wph, AutomationElement readImportWindow)
		{
			Diagnostic.Log("UntickInitMonitorAfterRead");
			// Waits up to 2000 ms for the checkbox. On timeout, the handler from
			// WaitHelper.ThrowTimeout gets the given description.
			var initAfterReadCheckBox = wph.WaitTillExists(() => readImportWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Init Monitor after reading data")), 2000, WaitHelper.ThrowTimeout("Finding checkbox for 'Init Monitor after reading data'"), 250, null);
			Diagnostic.Log(string.Format("  initAfterReadCheckBox != null = {0}", initAfterReadCheckBox != null));
			// IsToggledOn returns false both for an unchecked box and for an element with no
			// toggle pattern. Toggle therefore runs only on a checked box, and a second call
			// leaves the box unticked.
			if (initAfterReadCheckBox.IsToggledOn())
			{
				initAfterReadCheckBox.Toggle();
			}
		}

		/// <summary>Find and click the 'Start Read' UI element</summary>
		/// <param name="readImportWindow">the 'Read Monitor' window pane</param>
		public static void ClickStartRead(AutomationElement readImportWindow)
		{
			Diagnostic.Log("ClickStartRead");
			var startReadButton = readImportWindow.FindFirst(TreeScope.Children, new AndCondition(new Condition[]
			{
				new PropertyCondition(AutomationElement.NameProperty, "Start Read"),
				new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "button")
			}));
			if (startReadButton == null)
			{
				Diagnostic.Log("  startReadButton == null");
				return;
			}
			// A present but disabled button throws, so the caller learns the read cannot start. An
			// absent button only returns.
			if (startReadButton.Current.IsEnabled == false)
			{
				throw new DeviceException("Beneware's Start Read button was disabled. This can happen for older devices. Please re-connect the device");
			}
			// Started on a background task so the caller is not held while the read runs and can
			// poll for the success dialog.
			startReadButton.ClickAsync();
		}

		/// <summary>Click OK on a success data dialog if it appears</summary>
		/// <param name="wph">a WaitProcessHelper for the Beneware application</param>
		/// <returns>True if success dialog and clicked OK, false otherwise</returns>
		public static bool IsSuccessDialogAndClickOK(WaitProcessHelper wph)
		{
			Diagnostic.Log("IsSuccessDialogAndClickOK");
			// Looks on the whole desktop for a top-level window titled "BeneABPMonitor" for up to
			// 2000 ms. No timeout handler is given, so a null result means no success dialog
			// appeared.
			var monitorDialog = wph.WaitTillExists(() => AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "BeneABPMonitor")), 2000, null, 250, null);
			if (monitorDialog == null)
			{
				Diagnostic.Log("  no success dialog after 2s");
				return false;
			}
			// Looks only at direct children of the dialog for an element named "OK".
			var okButton = wph.WaitTillExists(() => monitorDialog.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "OK")), -1, null, 250, null);
			if (okButton == null)
			{
				Diagnostic.Log("  okButton == null");
				return false;
			}
			okButton.Click();
			return true;
		}
	}
}
