using BobsMethods;
using System;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using static VALRARIX.Server.Settings;
using static VALRARIX.Server.Settings.SettingsEnum;

namespace VALRARIX.Service {
	public class Service1 : ServiceBase {
		NamedPipeServerStream svrRequestReceiver;
		static Regex rgxUnescapedString = new Regex("(?:[^\" ]+|\"[^\"]+\")");     //matches non quoted terms or quoted terms.

		Object TimerLock = new Object();
		Object SameTimeLock = new Object();
		Timer tmrAutoDownload;
		DateTime AutoDownloadStopTime;
		byte AutoDownloadFrequency;
		byte AutoDownloadType;

		private System.ComponentModel.IContainer components = null;

		public Service1() {
			InitializeComponent();
		}

		protected override void OnStart(string[] args) {
			try {
				if (Shared.IsServerIntegrated) {
					VALRARIX.Server.Settings.GetSettings(false);
				}

				svrRequestReceiver = Shared.CreateNewInOutServerStream(@"VALRARIXService_In");
				svrRequestReceiver.BeginWaitForConnection(new AsyncCallback(Listen), null);

				if (Shared.IsServerIntegrated) {
					RefreshTimer();
				}
			} catch (Exception e) {
				Shared.LoggingNote(1, "OnStart Exception");
				Shared.ReportError(e);
				throw;
			}
		}

		protected override void OnStop() {
			svrRequestReceiver.Dispose();
		}

		void PerformAutomaticDownload(object state) {   //will connect & disconnect but only if we periodically perform an upload
			#region Lock checks
			if (Shared.IsSetupLocked) {
				return;
			}
			Monitor.Enter(SameTimeLock);
			bool rebootTimer = false;
			try {
				Shared.LoggingNote(3, "PerformAutomaticDownload: Entered SameTimeLock");

				if (!Monitor.TryEnter(TimerLock)) {	//if it's already locked, simply don't bother to lock it again
					Shared.LoggingNote(1, "Timer already in progress (AutomaticDownload)");
					return;
				}
				try {
					Shared.LoggingNote(3, "PerformAutomaticDownload: Entered TimerLock");

					if (!Server.Cloud.Login(Server.Cloud.LoginUIEnum.Silent)) {
						//Auto download can't fork to log in.
						return;
					}

					if (AutoDownloadFrequency == 1 && DateTime.Now >= AutoDownloadStopTime) {//auto download one time (the other ran and exited on minutely re-timing)
						tmrAutoDownload.Change(-1, -1);
						rebootTimer = true;
					} else {
						#endregion

						if (AutoDownloadType == 0/*Full*/) {
							try {
								Server.Cloud.DownloadAll(true, true);
							} catch (Exception e) {
								Shared.LoggingNote(1, "PerformAutomaticDownload 0 Exception");
								Shared.ReportError(e);
								return;
							}
						} else {    //incremental isn't implemented
							throw new NotImplementedException($"We don't currently implement auto-downloads for {AutoDownloadType}.");
						}
					}

				} catch (Exception e) {	//"top-level" exception handling for automatic, background actions that should stop if they're having trouble, because they're time-sensitive.
					Shared.LoggingNote(1, "PerformAutomaticDownload Exception");
					Shared.ReportError(e);
				} finally {
					Monitor.Exit(TimerLock);
				}
			} finally {
				Monitor.Exit(SameTimeLock);
			}
			//as a best practice, don't call into other Classes while engaged in a lock.  Even if we knew the class probably wouldn't call right back to a locked piece of our code, that's hard to guarantee.
			Shared.LoggingNote(3, "PerformAutomaticDownload: Exited TimerLock");
			Shared.LoggingNote(3, "PerformAutomaticDownload: Exited SameTimeLock");
			if (rebootTimer) {
				RefreshTimer();
			}
			Shared.LoggingNote(3, "PerformAutomaticDownload finished");
		}

		void RefreshTimer() {
			Monitor.Enter(TimerLock);
			Shared.LoggingNote(3, "RefreshTimer: enter TimerLock");
			try {
				VALRARIX.Server.Settings.GetSettings(false);

				Shared.LoggingNote(3, "RefreshTimer");
				if (tmrAutoDownload != null) {
					tmrAutoDownload.Change(-1, -1);
					tmrAutoDownload.Dispose();
					tmrAutoDownload = null;
				}

				AutoDownloadFrequency = (byte)VALRARIX.Server.Settings.GetSetting(SettingsEnum.AutoDownloadFrequency);
				AutoDownloadType = (byte)VALRARIX.Server.Settings.GetSetting(SettingsEnum.AutoDownloadType); //Keep this before OpenTime/CloseTime, because it may change the Frequency setting. (can't move it after because it passes byte by ref in the functions where we change it.)
																					//if they've ever done an incremental, silently adjust these & save the settings.  They were really never functional anyway, we just didn't test for them before.
				if (AutoDownloadType == 1) {
					AutoDownloadType = 0;
					SetSetting(SettingsEnum.AutoDownloadType, AutoDownloadType);
					AutoDownloadFrequency = 0;
					SetSetting(SettingsEnum.AutoDownloadFrequency, AutoDownloadFrequency);
				}
				if (AutoDownloadFrequency != 0 && AutoDownloadType == 0) {  //if we are using the auto download
					int Until = 0;
					if (AutoDownloadFrequency == 1) {//one time
						AutoDownloadStopTime = DateTime.Today.Add(TimeSpan.Parse((string)VALRARIX.Server.Settings.GetSetting(SettingsEnum.AutoDownloadStopTime)));
						DateTime Next = DateTime.Today.Add(TimeSpan.Parse((string)VALRARIX.Server.Settings.GetSetting(SettingsEnum.AutoDownloadStartTime)));
						if (DateTime.Now > AutoDownloadStopTime) {
							AutoDownloadStopTime = AutoDownloadStopTime.AddDays(1);
							Next = Next.AddDays(1);
						}
						Until = (int)Next.Subtract(DateTime.Now).TotalMilliseconds;
						if (Until < 0) {
							Until = 0;
						}
					}
					tmrAutoDownload = new Timer(
						new TimerCallback(PerformAutomaticDownload),
						null,
						Until,
						(int)VALRARIX.Server.Settings.GetSetting(SettingsEnum.AutoDownloadInterval)
					);
				}
				Shared.LoggingNote(3, "RefreshTimer End");
			} catch (Exception e) {
				Shared.LoggingNote(1, "RefreshTimer Exception");
				Shared.ReportError(e);
				throw;
			} finally {
				Monitor.Exit(TimerLock);
			}
			Shared.LoggingNote(3, "RefreshTimer: exit TimerLock");
		}

		void Listen(IAsyncResult ar) {
			//This will run in its own thread, but as it has no error conditions to return to a user on, there's no need to off-load it like it was a GUI.
			try {
				svrRequestReceiver.EndWaitForConnection(ar);    //if we're aborting the open stream repeatedly it'd lead to an exception
			} catch (ObjectDisposedException) {
				Shared.LoggingNote(1, "pipe has been closed; stop service");
				this.Stop();
				/*It's likely that a race condition occurs here.
				 *I.e.: 
				 * if the Service Stops (due to its manual activation or Windows Update downloading)
				 * and Setup happens to initiate in the same cycle (you can time it right before the Service stops to test this),
				 * we'll get this ObjectDisposedException.
				 * And the regular error handler doesn't carry a whole lot of information about what causes it, so we won't mention it in the documentation for this version.
				 * It doesn't incur a loss of functionality anyway.
				 * If we figure out a better way to do it, sure we'll fix it, but leaving the system locked down is a larger risk than leaving a miniscule timing issue unresolved. */
				return;
			}

			try {
				string param = Shared.GetMessageFromPipe(svrRequestReceiver, 100);
				string response = PerformRequest(param);
				BobsMethods.Misc.SendPipeMessage(svrRequestReceiver, response, false);
			} catch (Exception e) {
				Shared.FileNote(e.ToString());
				Shared.ReportError(e);
			}

			svrRequestReceiver.Dispose();
			svrRequestReceiver = Shared.CreateNewInOutServerStream(@"VALRARIXService_In");
			svrRequestReceiver.BeginWaitForConnection(new AsyncCallback(Listen), null);
		}

		string PerformRequest(string parameterString) {
			Shared.LoggingNote(3, "PerformRequest: " + BobsMethods.Misc.WriteStringOrNull(parameterString));
			MatchCollection matches = rgxUnescapedString.Matches(parameterString);
			string param_0 = matches[0].Value;

			if (param_0.Equals("-t")) {//TestingTimeConformation
				throw new InvalidOperationException("We are currently not allowing the service to correct the local time");
			} else if (param_0.Equals("--startup")) {	//In Setup, we used this to unpack the service installer after perfoming said installation.  This restarts the service.
				if (matches.Count != 2) {
					throw new InvalidOperationException("--startup command expects exactly 1 argument");
				}
				if (!Enum.TryParse(matches[1].Value, true, out VALRARIX.Client.Settings.AutoStartSoftwareEnum result)) {
					throw new InvalidOperationException("--startup argument must be a valid AutoStartSoftwareEnum");
				}
				return(VALRARIX.Client.Settings.SetupStartup(false, result).ToString());
			}
			//parsing here rather than Program in order to facilitate adding in-code references later.
			else if (param_0.StartsWith("-s")) {	//call setup (which will become blocked unless we're fresh-installing)
				System.Boolean isSilent = false;
				string Path = null;
				for (int i = 1; i < matches.Count; i++) {
					var Arg = matches[i].Value.Trim('\"');
					if (Equals(Arg, "--silent")) {
						isSilent = true;
					} else if (Equals(Arg, "--path")) {
						if (matches.Count <= (i + 1)) {
							return ("--path specified but no argument given");
						}
						Path = matches[i + 1].Value.Trim('\"');
						if (!System.IO.File.Exists(Path)) {//don't allow mistyping silently, don't allow force-commands they wouldn't expect anyway.
							Shared.LoggingNote(1, "Given path doesn't point to anything");
							return ("Given path doesn't point to anything");
						}
					}
				} 
				Shared.UISetupStateEnum SetupState = isSilent ? Shared.UISetupStateEnum.ForcedSilence : Shared.UISetupStateEnum.ForcedUI;

				Shared.LoggingNote(4, $"Was path included: {Path != null}");
				if (!Shared.StartSetup(SetupState, PathToSetup: Path)) {
					return ("Couldn't start setup");
				}
			}
			//load settings with application running
			else if (param_0.Equals("-l")) {//LoadSettings
				RefreshTimer();
			}
			return (null);
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "Service1";
		}
	}
	public static class Program {
		/// The main entry point for the application.
		static void Main() {
			AppDomain.CurrentDomain.UnhandledException += delegate (Object sender, UnhandledExceptionEventArgs e) {
				try {
					Shared.FileNote(e.ExceptionObject.ToString());
					Shared.ReportError((Exception)e.ExceptionObject);
				} finally {
					Environment.Exit(1);
				}
			};

			//Initialize Global Variables
			Func<Byte[]> getKey;
			if (Shared.IsClientIntegrated) {
				getKey = VALRARIX.Client.Settings.GetKey;
			} else {
				getKey = VALRARIX.Server.Settings.GetKey;
			}
			Shared.ResetSharedProperties(getKey);

			ServiceBase.Run(new ServiceBase[] { new Service1() });
		}
	}
}
