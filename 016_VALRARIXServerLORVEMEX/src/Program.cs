using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace VALRARIX.Server.LORVEMEX
{
	static partial class Program
	{
		static BPIntegration Integration;

		/// <summary>
		/// Add a log message to this process's log file.
		/// </summary>
		/// <param name="priority">Between 1 and 3, where 1 is for errors, 2 is info and 3 is debug information that shouldn't be written unless the EXE is startedwith the IsDiagnostic argument set to true (you can use VALRARIX.Shard.IsDiagnostic to determine this).</param>
		/// <param name="message">The message. It must not have any Environment.NewLine(s) included in it.</param>
		static void AddLog(int priority, string message)
		{
			// Priority 3 is only reported in diagnostic mode, and any priority other than 1, 2 or
			// 3 is dropped.
			if (priority == 1)
				Shared.LoggingNote(Shared.LogLevels.Error, message);
			else if (priority == 2)
				Shared.LoggingNote(Shared.LogLevels.Info, message);
			else if (priority == 3 && Shared.IsDiagnostic)
				Shared.ReportMessage(message + "\n", false);
		}

		static void RunBeforeExit()
		{
			Shared.LoggingNote(Shared.LogLevels.Info, $"{nameof(RunBeforeExit)}");
			try
			{
				Settings.CloseSplashAsync();
			}
			catch (Exception exception)
			{
				Shared.ReportError(exception, false);
			}
			Shared.UnwatchOnForceClosing();

			// An update only starts after a successful exit, and only when a test was imported or
			// EvlaLor is not running.
			if (Environment.ExitCode == (int)ExitStates.Success)
				if ((Integration?.WasTestImported ?? false) || !Shared.IsVALRARIXProcessOpen("EvlaLor"))
					try
					{
						Shared.StartUpdate(true, Shared.RunSetupPackageEnum.IfNothingRunning);
					}
					catch { }
			Shared.LoggingNote(Shared.LogLevels.ProgramStartStop, "LORVEMEX.exe ended with {0}", Environment.ExitCode);
			Shared.FlushLogger();
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			try
			{
				if (Shared.IsSetupLocked)
					return;

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Settings.SetSharedProperties();

				//tell user about anything that might have gone wrong updating
				Shared.WarnIfUpdateIssue();

				Shared.LoggingNote(Shared.LogLevels.ProgramStartStop, false, $"LORVEMEX.exe starts ({Shared.CurrentVersion})");

				// On a forced close the same cleanup runs before the process ends with a success
				// code.
				Shared.WatchOnForceClosing(() =>
				{
					RunBeforeExit();
					Environment.Exit((int)ExitStates.Success);
				});

				// The update check here passes Never, so it must not run a setup package while the
				// integration is active.
				Shared.StartUpdate(true, Shared.RunSetupPackageEnum.Never);
				Settings.ShowSplashAsync("Loading");
				Settings.GetSettings(false);
				Exception exceptionReceived = null;

				// The logging and message callbacks are set before RunIntegration, which calls
				// them.
				SolsaRix.BestPractice.AddLog = AddLog;
				SolsaRix.BestPractice.ShowMessageDelegate = showBPMessage;
				Integration = new BPIntegration();

				// Keys are the converted EMR tests, so a lookup in concludeUs only works with the
				// same instances that were returned by the first callback.
				Dictionary<SolsaRix.Test, ScheduledTest> maybeConcludeUs = new Dictionary<SolsaRix.Test, ScheduledTest>();

				exceptionReceived = SolsaRix.BestPractice.RunIntegration(
					handleMe =>
					{
						List<ScheduledTest> handledTest = Integration.HandleTest(handleMe);
						if (handledTest == null)
							return null;

						List<SolsaRix.Test> eMRTests = new List<SolsaRix.Test>();
						for (int i = 0; i < handledTest.Count; i++)
						{
							SolsaRix.Test t =
							Integration.ConvertToEMRTest(handledTest[i]);
							eMRTests.Add(t);
							maybeConcludeUs.Add(t, handledTest[i]);
						}
						return eMRTests;
					},
					concludeUs =>
					{
						//exit if not concluding
						if (Integration.InitialPatientData == null)
							return;

						List<ScheduledTest> tests = new List<ScheduledTest>(concludeUs.Count);
						for (int i = 0; i < concludeUs.Count; i++)
						{
							tests.Add(maybeConcludeUs[concludeUs[i]]);
							// After the loop, the map holds only tests that were returned but not
							// concluded, and those are unlocked.
							maybeConcludeUs.Remove(concludeUs[i]);
						}
						foreach (var concludeMeaning in maybeConcludeUs)
							concludeMeaning.Value.Unlock();
						Integration.ConcludeTest(tests);
					});

				if (exceptionReceived != null)
				{
					Environment.ExitCode = (int)ExitStates.Error;
					Shared.ReportError(exceptionReceived, false);
					// A missing file or a reflection invocation failure is reported to the user as
					// a Best Practice dll issue.
					if (exceptionReceived is FileNotFoundException || exceptionReceived is TargetInvocationException)
						SolsaRix.BestPractice.ShowMessage("An issue occurred with a Best Practice dll", "Issue");
					else
						SolsaRix.BestPractice.ShowMessage("An error has occurred.\nPlease contact VALRARIX Support on 1300 000 111.", "Issue");
				}
			}
			//Show message box for bugs out of scope of this class
			catch (Exception exception)
			{
				Environment.ExitCode = (int)ExitStates.Error;
				Shared.ReportError(exception, true);
			}
			finally
			{
				// RunBeforeExit runs here even after an early return for a locked setup.
				RunBeforeExit();
			}

			void showBPMessage(string message, string heading)
			{
				string postMessage = null;
				if (Equals(heading, "Import successful"))
					postMessage = "Test results stored in \"Clinical Images\".";
				Settings.ShowMessage(message, heading, postMessage);
			}
		}
	}
}
