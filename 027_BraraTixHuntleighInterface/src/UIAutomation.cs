/*
 * Drives a desktop test application through Windows UI Automation. Each method starts from the
 * desktop root, usually finds the process's top-level window whose AutomationId is
 * AbilityTestForm, then walks down by name to dialogs, tool strip buttons and edit fields. Methods
 * that take a WaitProcessHelper pass finder lambdas to its WaitTillExists and act on the element
 * it returns. Methods that take a Process do one lookup and report state as null, a bool or a
 * string. The class has no fields, so every call finds its elements again from the root, and tool
 * strip buttons are picked by position: index 1 for save-as and index 4 for the GDT button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using BraraTix.WaitHelperNS;
using DeviceInterfaces;

namespace BraraTix.HuntleighInterface
{
	public static class UIAutomation
	{
		public static void CheckForCommunicationWarning(WaitProcessHelper wph)
		{
			// Clicks OK on an optional warning dialog. The finder returns null at the first
			// missing level, and the 2000 ms timeout callback only logs, so a missing dialog
			// leaves commOkButton null and nothing is clicked.
			AutomationElement commOkButton = wph.WaitTillExists(() => {

				Diagnostic.Log("CheckForCommunicationWarning");
				
				// The NotCondition skips the test form, so this matches another top-level window
				// of the same process and looks for the warning under it, not under the test form.
				AutomationElement mainWindow1 = AutomationElement.RootElement.FindFirst(TreeScope.Children, new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id),
					new NotCondition(new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm"))));

				Diagnostic.Log($"  comm mainWindow != null = {mainWindow1 != null}");

				if (mainWindow1 == null) return null;

				// The same title is used by the cuff warning and the save prompt elsewhere in this
				// class; here only the presence of an OK child matters.
				AutomationElement commWarningDialog1 = mainWindow1.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Dopplex DR4"));

				Diagnostic.Log($"  comm Dialog != null = {commWarningDialog1 != null}");

				if (commWarningDialog1 == null) return null;

				AutomationElement commOkButton1 = commWarningDialog1.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "OK"));

				Diagnostic.Log($"  comm _okButton != null = {commOkButton1 != null}");
				
				return commOkButton1;

			}, 2000, (milliSec) => {

				Diagnostic.Log("  comm timeout and continue");

			});

			if (commOkButton != null) commOkButton.Click();
		}

		public static void ClickPatientInfoOK(WaitProcessHelper wph)
		{
			Diagnostic.Log("ClickPatientInfoOK");
			// Unlike the warning check, this takes the process's first top-level window with no
			// test-form exclusion, waits up to 30000 ms, and uses a timeout callback built by
			// ThrowTimeout. The returned element is clicked directly.
			wph.WaitTillExists(() => {
				
				Diagnostic.Log($"trigger okButton");
				
				AutomationElement mainWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, 
					new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id));

				Diagnostic.Log($"  mainWindow != null = {mainWindow != null}");

				if (mainWindow == null) return null;

				AutomationElement patientInfoWindow = mainWindow.FindFirst(TreeScope.Children, 
					new PropertyCondition(AutomationElement.NameProperty, "Patient Information")); 

				Diagnostic.Log($"  patientInfoWindow != null = {patientInfoWindow != null}");

				if (patientInfoWindow == null) return null;

				AutomationElement okButton = patientInfoWindow.FindFirst(TreeScope.Children, 
					new PropertyCondition(AutomationElement.NameProperty, "OK"));

				Diagnostic.Log($"  _okButton != null = {okButton != null}");
				
				return okButton;

			}, 30000, WaitHelper.ThrowTimeout("Finding Huntleigh Patient Info Dialog")).Click();
		}

		/// <summary>
		/// Win32 call used by SetAnyWarningFocus to bring the cuff warning dialog to the front by
		/// its native handle.
		/// </summary>
		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);
		
		/// <summary>
		/// Returns the test form only while its fifth tool strip button is disabled; any missing
		/// level gives null.
		/// </summary>
		public static AutomationElement GetTestWindowGDTNotEnabled(Process process)
		{
			Diagnostic.Log("GetTestWindowGDTNotEnabled");

			AutomationElement testWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id),
					new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));

			if (testWindow == null)
			{
				Diagnostic.Log("  null: no testWindow");
				return null;
			}

			AutomationElement toolStrip = testWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "toolStrip1"));

			if (toolStrip == null)
			{
				Diagnostic.Log("  null: no tool strip");
				return null;
			}

			AutomationElementCollection toolStripButtons = toolStrip.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));

			// Index 4 is the fifth Button-type child in the order FindAll returns them. Unlike
			// GetTestFinishAction, this method does not check Count first.
			AutomationElement gdtButton = toolStripButtons[4];

			if (gdtButton != null)
			{
				// The second argument, true, is ignoreDefaultValue. An enabled button, like a null
				// one, falls through to the final return null.
				if (!(bool)gdtButton.GetCurrentPropertyValue(AutomationElement.IsEnabledProperty, true))
				{
					return testWindow;
				}
				else
				{
					Diagnostic.Log("  null: gdtButton enabled");
				}
			}
			else
			{
				Diagnostic.Log("  null: gdtButton null");
			}

			return null;
		}

		/// <summary>
		/// Maps the window state to a result. No test form gives "cancelled". A cuff warning gives
		/// "cuff-warning". A missing tool strip, fewer than five buttons, or a disabled fifth
		/// button gives null. Otherwise it returns "finished". For example, a tool strip with five
		/// buttons whose fifth is enabled returns "finished".
		/// </summary>
		public static string GetTestFinishAction(Process process)
		{
			Diagnostic.Log("GetTestFinishAction");

			AutomationElement testWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id),
					new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));

			if (testWindow == null)
			{
				Diagnostic.Log(" false: no testWindow");
				return "cancelled";
			}

			Diagnostic.Log(" testWindow exists");

			// Checked before the tool strip, so a cuff warning takes priority over the button
			// state while both are present.
			if (GetCuffWarningDialog(process) != null)
			{
				return "cuff-warning";
			}

			AutomationElement toolStrip = testWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "toolStrip1"));

			if (toolStrip == null)
			{
				Diagnostic.Log(" false: no toolStrip1");
				return null;
			}

			Diagnostic.Log(" toolStrip exists");

			AutomationElementCollection toolStripButtons = toolStrip.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));

			// Guards the fixed index below: with four buttons, index 4 would be out of range.
			if (toolStripButtons.Count < 5)
			{
				Diagnostic.Log(" null: toolStripButtons.Count < 5");
				return null;
			}

			Diagnostic.Log(" toolStripButtons available");

			AutomationElement gdtButton = toolStripButtons[4];

			if (!(bool)gdtButton.GetCurrentPropertyValue(AutomationElement.IsEnabledProperty, true))
			{
				Diagnostic.Log(" GDT button not enabled");
				return null;
			}

			Diagnostic.Log(" finished");
			return "finished";
		}

		/// <summary>
		/// Returns the first dialog with the warning title whose direct text children mention
		/// "cuff" in any letter case, or null.
		/// </summary>
		public static AutomationElement GetCuffWarningDialog(Process process)
		{
			// The desktop root is searched first, then the test form if it exists. A desktop-level
			// dialog therefore wins, and the desktop search matches by title only, not by process.
			List<AutomationElement> rootWindows = new List<AutomationElement> { AutomationElement.RootElement };

			AutomationElement testWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id),
					new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));

			if (testWindow != null) { rootWindows.Add(testWindow); }

			foreach (AutomationElement rootWindow in rootWindows)
			{
				AutomationElement warningDialog = rootWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Dopplex DR4"));

				Diagnostic.Log($"  warningDialog exists = {warningDialog != null}");

				if (warningDialog != null)
				{
					AutomationElementCollection textElements = warningDialog.FindAll(TreeScope.Children,
						new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "text"));

					foreach (AutomationElement textElement in textElements)
					{
						// ToLower makes the match case-insensitive. For example, "Check Cuff"
						// becomes "check cuff", which contains "cuff".
						if (textElement.Current.Name.ToLower().Contains("cuff"))
						{
							return warningDialog;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Uses the same two search roots as GetCuffWarningDialog, but any dialog with the warning
		/// title counts, whatever its text. It returns false on the first one found.
		/// </summary>
		public static bool IsAllWarningsGone(Process process)
		{
			List<AutomationElement> rootWindows = new List<AutomationElement> { AutomationElement.RootElement };

			AutomationElement testWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id),
					new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));

			if (testWindow != null) { rootWindows.Add(testWindow); }

			foreach (AutomationElement rootWindow in rootWindows)
			{
				AutomationElement warningDialog = rootWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Dopplex DR4"));

				Diagnostic.Log($"  warningDialog exists = {warningDialog != null}");

				if (warningDialog != null)
				{
					return false;
				}
			}

			return true;
		}

		public static void SetReviewPatientInformationFocus(WaitProcessHelper reviewWPH)
		{
			Diagnostic.Log("SetReviewPatientInformationFocus");

			// The second wait searches only the test form's direct children, so it cannot start
			// until the first wait has returned the form. A null at either step logs a warning and
			// returns without focusing anything.
			AutomationElement testWindow = reviewWPH.WaitTillExists(() =>
			{
				return AutomationElement.RootElement.FindFirst(TreeScope.Children,
					new AndCondition(
						new PropertyCondition(AutomationElement.ProcessIdProperty, reviewWPH.WaitProcess.Id),
						new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));
			});

			if (testWindow == null)
			{
				Diagnostic.Log("WARNING SetReviewPatientInformationFocus stopped as testWindow was null");
				return;
			}

			AutomationElement patientInfoWindow = reviewWPH.WaitTillExists(() =>
			{
				return testWindow.FindFirst(TreeScope.Children,
					new PropertyCondition(AutomationElement.NameProperty, "Patient Information"));
			});

			if (patientInfoWindow == null)
			{
				Diagnostic.Log("WARNING SetReviewPatientInformationFocus stopped as patientInfoWindow was null");
				return;
			}

			patientInfoWindow.SetFocus();
		}

		public static bool IsTestWindowGone(Process process)
		{
			Diagnostic.Log("IsTestWindowGone");

			AutomationElementCollection windows = AutomationElement.RootElement.FindAll(TreeScope.Children,
				new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));

			// No top-level windows at all for the process means the form is gone.
			if (windows.Count == 0) { return true; }
			// A single top-level window for the process is counted as the test window being gone
			// unless that window is the test form itself; otherwise the check below decides.
			if (windows.Count == 1 && windows[0].Current.AutomationId != "AbilityTestForm") { return true; }

			// Reached when the process has two or more top-level windows, or exactly one that is
			// the test form. The result is true only when no child with the test form's
			// AutomationId exists.
			AutomationElement testWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id),
					new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));

			Diagnostic.Log($"  {nameof(IsTestWindowGone)} testWindow != null = {testWindow != null}");

			return testWindow == null;
		}

		public static void SetTestWindowFocus(WaitProcessHelper wph)
		{
			Diagnostic.Log("SetTestWindowFocus");

			// If the process has no test form, the method logs and returns without throwing.
			AutomationElement testWindow = wph.WaitTillExists(() =>
			{
				return AutomationElement.RootElement.FindFirst(TreeScope.Children,
					new AndCondition(
						new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id),
						new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));
			});

			if (testWindow == null)
			{
				Diagnostic.Log("WARNING SetTestWindowFocus stopped as testWindow was null");
				return;
			}
			else
			{
				// First tries to restore the window to its Normal visual state. GetCurrentPattern
				// throws if WindowPattern is unsupported, and a null result from the as-cast would
				// throw on the call. Either failure drops into the catch, which falls back to
				// SetFocus. A second failure is only logged, so this method does not throw on
				// focus errors.
				try
				{
					(testWindow.GetCurrentPattern(WindowPattern.Pattern) as WindowPattern).SetWindowVisualState(WindowVisualState.Normal);
				}
				catch
				{
					Diagnostic.Log("WARNING in SetTestWindowFocus. SetWindowVisualState failed");
					try
					{
						testWindow.SetFocus();
					}
					catch
					{
						Diagnostic.Log("WARNING in SetTestWindowFocus. SetFocus failed");
					}
				}
			}
		}

		public static void SetAnyWarningFocus(Process process)
		{
			Diagnostic.Log("SetAnyWarningFocus");

			// Only the cuff warning is considered. A warning dialog whose text lacks "cuff" is not
			// focused.
			AutomationElement warningDialog = GetCuffWarningDialog(process);

			if (warningDialog == null)
			{
				Diagnostic.Log("  no warning dialog was found to set focus to");
				return;
			}

			IntPtr warningHandle = new IntPtr(warningDialog.Current.NativeWindowHandle);

			// NativeWindowHandle is 0 for elements without a native window, so SetForegroundWindow
			// is called only for a real handle.
			if (warningHandle != IntPtr.Zero)
			{
				Diagnostic.Log("  about to SetForegroundWindow on warningDialog");
				SetForegroundWindow(warningHandle);
			}
		}

		/// <summary>
		/// Clicks save-as, waits for the save dialog under the test form, finds its Save button and
		/// file name box, logs the current path, then clicks Save. A missing test form or tool
		/// strip throws DeviceException.
		/// </summary>
		public static void SaveABI(WaitProcessHelper wph)
		{
			Diagnostic.Log("SaveABI");

			AutomationElement testWindow = wph.WaitTillExists(() =>
			{
				return AutomationElement.RootElement.FindFirst(TreeScope.Children,
					new AndCondition(
						new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id),
						new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));
			});

			if (testWindow == null)
			{
				throw new DeviceException("ERROR SaveABI found null testWindow");
			}

			AutomationElement toolStrip = testWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "toolStrip1"));

			if (toolStrip == null)
			{
				throw new DeviceException("ERROR SaveABI found null toolStrip");
			}

			AutomationElementCollection toolStripButtons = toolStrip.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));

			// Index 1 is the second Button-type child of the tool strip, taken by position.
			AutomationElement saveAsButton = toolStripButtons[1];

			Diagnostic.Log($"  saveAsButton != null = {saveAsButton != null}");

			saveAsButton.Click();

			// The save dialog is looked up as a direct child of the test form, so this wait must
			// come after the save-as click above.
			AutomationElement saveAsDialog = wph.WaitTillExists(() =>
			{
				return testWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Save an Ability test"));
			});

			Diagnostic.Log($"  saveAsDialog != null = {saveAsDialog != null}");

			AutomationElement saveButton = wph.WaitTillExists(() =>
			{
				return saveAsDialog.FindFirst(TreeScope.Children,
					new AndCondition(
						new PropertyCondition(AutomationElement.NameProperty, "Save"),
						new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)));
			});

			Diagnostic.Log("  saveButton found");

			// The file name box is searched at any depth, not just among direct children. Its text
			// is read only for the log and never changed, so the dialog saves under the name it
			// already shows.
			AutomationElement fileNameEdit = wph.WaitTillExists(() =>
			{
				return saveAsDialog.FindFirst(TreeScope.Descendants,
					new AndCondition(
						new PropertyCondition(AutomationElement.NameProperty, "File name:"),
						new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "edit")));
			});

			Diagnostic.Log("  fileNameEdit found");

			Diagnostic.Log("  fileNameEdit path = " + fileNameEdit.GetText());

			saveButton.Click();
		}

		public static void SaveGDT(Process process)
		{
			Diagnostic.Log("SaveGDT");

			// Clicks whatever GetGDTEnabledButton returns, then sleeps 500 ms before returning.
			GetGDTEnabledButton(process).Click();

			Thread.Sleep(500);
		}

		/// <summary>
		/// Returns the fifth tool strip button only while it is enabled. A missing form or tool
		/// strip, or a disabled button, gives null.
		/// </summary>
		public static AutomationElement GetGDTEnabledButton(Process process)
		{
			AutomationElement testWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id),
					new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));

			if (testWindow == null)
			{
				Diagnostic.Log("  false: no testWindow");
				return null;
			}

			AutomationElement toolStrip = testWindow.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "toolStrip1"));

			if (toolStrip == null)
			{
				return null;
			}

			AutomationElementCollection toolStripButtons = toolStrip.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));

			AutomationElement gdtButton = toolStripButtons[4];

			if (!(bool)gdtButton.GetCurrentPropertyValue(AutomationElement.IsEnabledProperty, true))
			{
				return null;
			}

			return gdtButton;
		}

		/// <summary>
		/// Looks for the warning-titled dialog only among the test form's direct children, not on
		/// the desktop. It clicks its "No" button and returns true only when that click happened;
		/// any missing level gives false.
		/// </summary>
		public static bool IsClickNoSaveToDisk(Process process)
		{
			Diagnostic.Log("IsClickNoSaveToDisk");

			AutomationElement testWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children,
				new AndCondition(
					new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id),
					new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));

			if (testWindow == null)
			{
				Diagnostic.Log("  no test window");
				return false;
			}

			AutomationElement dopplexWindow = testWindow.FindFirst(TreeScope.Children,
				new PropertyCondition(AutomationElement.NameProperty, "Dopplex DR4"));

			if (dopplexWindow == null)
			{
				Diagnostic.Log("  no dopplex window");
				return false;
			}

			AutomationElement button = dopplexWindow.FindFirst(TreeScope.Children,
				new PropertyCondition(AutomationElement.NameProperty, "No"));

			if (button == null)
			{
				Diagnostic.Log("  no dopplex button");
				return false;
			}

			button.Click();

			return true;			
		}

		/// <summary>
		/// Differs from ClickPatientInfoOK: it searches under the test form instead of the first
		/// top-level window, also filters on localized control type, and returns quietly when the
		/// dialog is missing instead of throwing.
		/// </summary>
		public static void ClickPatientInfoOKForReview(WaitProcessHelper wph)
		{
			Diagnostic.Log("ClickPatientInfoOKForReview");

			AutomationElement testWindow = wph.WaitTillExists(() =>
			{
				return AutomationElement.RootElement.FindFirst(TreeScope.Children,
					new AndCondition(
						new PropertyCondition(AutomationElement.ProcessIdProperty, wph.WaitProcess.Id),
						new PropertyCondition(AutomationElement.AutomationIdProperty, "AbilityTestForm")));
			});

			Diagnostic.Log($"  testWindow != null = {testWindow != null}");

			// The finder reads testWindow inside the lambda, so it depends on the first wait
			// having returned the form.
			AutomationElement patientWindow = wph.WaitTillExists(() =>
			{
				return testWindow.FindFirst(TreeScope.Children, 
					new AndCondition(
						new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "window"),
						new PropertyCondition(AutomationElement.NameProperty, "Patient Information")));
			});

			if(patientWindow == null)
				{
				Diagnostic.Log("WARNING ClickPatientInfoOKForReview stopped as patientWindow was null");
				return;
				}


			AutomationElement okButton = patientWindow.FindFirst(TreeScope.Children, 
							new AndCondition(
						new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "button"),
						new PropertyCondition(AutomationElement.NameProperty, "OK")));

			Diagnostic.Log($"  okButton != null = {okButton != null}");

			okButton.Click();
		}
	}
}
