/*
 * Runs the client's startup and shutdown. Main allows one instance per session through a named
 * local semaphore and one across all sessions through a Global\ semaphore, waiting in a message
 * box while another user's session holds the global one. It then sets up CefSharp with an internal
 * scheme that serves the HTML folder, loads device plugin DLLs, and runs VALRARIXForm. A session
 * lock or disconnect calls SetToSleep, which closes the form or cancels the waiting box and sets
 * AlreadySetToSleep. After that, Main runs RunBeforeExit and launches VALRARIXSleepRestarter.exe.
 * RunBeforeExit saves settings, shuts CEF down, backs up the database once and releases the
 * semaphores it took.
 */
using BobsMethods;
using CefSharp;
using CefSharp.SchemeHandler;
using CefSharp.WinForms;
using CloudSql;
using DeviceInterfaces;
using VALRARIX.Properties;
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static BobsMethods.Win32;
using MessageBox = System.Windows.Forms.MessageBox;

namespace VALRARIX.Client
{
	static class Program
	{
		/// <summary>
		/// Assigned in Main just before Application.Run, so it is null on every earlier path;
		/// SetToSleep, SetVisibleNotificationStateAsync and RunBeforeExit all allow for that.
		/// </summary>
		internal static VALRARIXForm MainForm;
		/// <summary>
		/// Set only after Cef.Initialize succeeds and cleared by CefShutdown, so RunBeforeExit
		/// shuts CEF down only when it was actually started.
		/// </summary>
		static bool WasCefSharpSetup;
		/// <summary>
		/// A 0/1 flag set once CEF is up. RunBeforeExit swaps it back to 0 with
		/// Interlocked.Exchange, so the backup runs at most once even if RunBeforeExit is called
		/// more than once.
		/// </summary>
		static int DoDatabaseBackupOnClose;
		static Semaphore ProgramRunningLocalSemaphore;
		static Semaphore ProgramRunningGlobalSemaphore;
		/// <summary>
		/// These flags record whether WaitOne succeeded, so RunBeforeExit releases only a semaphore
		/// this process holds.
		/// </summary>
		static bool GotLocalSemaphore;
		static bool GotGlobalSemaphore;

		/// <summary>
		/// Handles assembly names that start with "CefSharp". It keeps the text before the first
		/// comma, so "CefSharp.Core, Version=…" becomes "CefSharp.Core.dll", and looks for that
		/// file in the x64 or x86 folder that matches the process bitness. Returning null lets the
		/// load fail as usual.
		/// </summary>
		private static Assembly CefSharpResolver(object sender, ResolveEventArgs args)
		{
			if (args.Name.StartsWith("CefSharp"))
			{
				string pattern = args.Name.Split(new char[] { ',' }, 2)[0] + ".dll";
				string filePath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, (Environment.Is64BitProcess ? "x64" : "x86"), pattern);
				return (File.Exists(filePath)) ? Assembly.LoadFile(filePath) : null;
			}
			return null;
		}

		/// <summary>
		/// NoInlining keeps CefSharp types out of Main's compiled body, so they are resolved only
		/// when this method runs, after CefSharpResolver is registered, and a load failure surfaces
		/// at the call that Main filters.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void SetupCefSharp(string baseHtmlDirectory)
		{
			CefSettings settings = new CefSettings();
			// Stays true until the settings are handed to Cef.Initialize; the finally block
			// disposes them only if setup failed before that point.
			bool exceptionTransfer = true;
			try
			{
				string logPathForCef;
				// In diagnostic mode each run gets its own log named with user name and UTC ticks.
				// Otherwise one file per user is deleted and reused, and an IOException on delete,
				// such as a locked file, falls back to the tick-suffixed name.
				if (Shared.IsDiagnostic)
					logPathForCef = Path.Combine(Settings.LOGGING_DATA_FOLDER, string.Format(CultureInfo.InvariantCulture, "cef_log_{0}_{1}.log", Environment.UserName, DateTime.UtcNow.Ticks));
				else
				{
					try
					{
						logPathForCef = Path.Combine(Settings.LOGGING_DATA_FOLDER, "cef_log_" + Environment.UserName + ".log");
						if (File.Exists(logPathForCef))
							File.Delete(logPathForCef);
					}
					catch (IOException ex)
					{
						Shared.ReportError(ex, false, "Will add ticks to log filename", true);
						logPathForCef = Path.Combine(Settings.LOGGING_DATA_FOLDER, string.Format(CultureInfo.InvariantCulture, "cef_log_{0}_{1}.log", Environment.UserName, DateTime.UtcNow.Ticks));
					}
				}
				settings.LogFile = logPathForCef;
				settings.LogSeverity = Shared.IsDiagnostic ? LogSeverity.Verbose : LogSeverity.Info;
				settings.CachePath = Settings.CACHE_FOLDER;
				if (Shared.IsDiagnostic)
					settings.RemoteDebuggingPort = 8088;
				//this is what made localhost:8088 work.
				if (Shared.IsDiagnostic)
					settings.CefCommandLineArgs.Add("remote-allow-origins", "http://localhost:8088");
				//makes clocks work, but not requestAnimationFrame
				settings.CefCommandLineArgs.Add("disable-backgrounding-occluded-windows", string.Empty);
				// The browser subprocess comes from the same bitness folder that CefSharpResolver
				// uses for the DLLs.
				settings.BrowserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, (Environment.Is64BitProcess ? "x64" : "x86"), "CefSharp.BrowserSubprocess.exe");
				settings.RegisterScheme(new CefCustomScheme
				{
					SchemeName = "internal",
					DomainName = "local",
					SchemeHandlerFactory = new FolderSchemeHandlerFactory(baseHtmlDirectory, null, null, "index.html", FileShare.Read)
				});
				// CEF is not shut down automatically at process exit; RunBeforeExit does it
				// explicitly through CefShutdown.
				CefSharpSettings.ShutdownOnExit = false;
				CefSharpSettings.ConcurrentTaskExecution = true;
				exceptionTransfer = false;
				if (!Cef.Initialize(settings))
					throw new InvalidOperationException("CefSharp could not be initialized");
			}
			finally
			{
				if (exceptionTransfer)
					settings.Dispose();
			}
			WasCefSharpSetup = true;
		}

		/// <summary>
		/// Fires for each assembly loaded after Main registers it, which is how the plugin scan in
		/// Main ends up here. Every exported type derived from DeviceSoftware is built through its
		/// constructor with two string mappers, a log path (null outside diagnostic mode) and a log
		/// callback. Types that report as installed are added to Settings.DeviceIntegrations under
		/// their ID. An exception on any type, for example one without that constructor, ends the
		/// loop for that assembly and is logged.
		/// </summary>
		static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			try
			{
				string LogPath = Shared.IsDiagnostic ? Settings.LOGGING_DATA_FOLDER : null;
				foreach (Type type in args.LoadedAssembly.GetExportedTypes().Where(p => typeof(DeviceSoftware).IsAssignableFrom(p) && !p.Equals(typeof(DeviceSoftware))).ToArray())
				{
					DeviceSoftware di = (DeviceSoftware)type.GetConstructor(new Type[]{ typeof(Func<string, string>)
						, typeof(Func<string, string>)
						, typeof(string)
						, typeof(Action<int, string>)}).Invoke(new object[]{ Settings.IDToMedicalDelegate
						, Settings.IDFromMedicalDelegate
						, LogPath
						, Settings.LogFunctionDelegate});
					if (di.IsInstalled())
					{
						Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "{0} is installed", di.Name);
						Settings.DeviceIntegrations.Add(di.ID, di);
					}
					else
						Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "{0} is not installed", di.Name);
				}
			}
			catch (Exception ex)
			{
				Shared.LoggingNote(Shared.NotableTypeEnum.ERROR, "Couldn't load plugin ({0})", args.LoadedAssembly.FullName);
				Shared.ReportError(ex, false, "plugin error", true);
			}
		}

		/// <summary>
		/// A 0/1 flag set through Interlocked.Exchange in SetToSleep. Main checks it to skip or end
		/// the form and to start the sleep restarter.
		/// </summary>
		internal static int AlreadySetToSleep;
		//CALLED FROM UI THREAD ONLY
		//return: false means action has been cancelled, and sleep-restarter will not run
		internal static bool SetToSleep()
		{
			// If the form exists and its TestOccurringSemaphore cannot be taken at once, a test is
			// running. The sleep is cancelled and OnSessionSwitch_IsIn is reset so a later lock
			// can try again. With no form, the ?? true lets it proceed.
			if (!(MainForm?.TestOccurringSemaphore.Wait(0) ?? true))
			{
				Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "Sleep-restarter prevented due to test occurring semaphore", Array.Empty<object>());
				Interlocked.Exchange(ref OnSessionSwitch_IsIn, 0);
				return false;
			}

			// Only the first caller gets past this point.
			if (Interlocked.Exchange(ref AlreadySetToSleep, 1) == 1)
				return false;
			try
			{
				// With the global semaphore held, closing MainForm ends Application.Run in Main,
				// which then cleans up and starts the restarter. Otherwise Main is still waiting
				// in the NonDialogMessageBox. Cancelling that box makes WaitOnSemaphore return,
				// and Main then sees AlreadySetToSleep == 1. OpenForms[0] with no open forms
				// throws ArgumentOutOfRangeException, which is caught below.
				if (GotGlobalSemaphore)
					MainForm?.Close();
				else if (Application.OpenForms[0] is NonDialogMessageBox nondialog && nondialog.Modal)
				{
					if (nondialog.InvokeRequired)
						Shared.LoggingNote(Shared.NotableTypeEnum.ERROR, "SetToSleep should be on the UI thread");
					nondialog.DialogResult = DialogResult.Cancel;
				}
			}
			catch (ObjectDisposedException) { } //If MainForm is already disposed of, it's likely that the computer has woken up from sleep
			catch (InvalidOperationException) { }
			catch (ArgumentOutOfRangeException) { }
			return true;
		}

		static bool _IsVisibleNotificationState;
		internal static bool IsVisibleNotificationState
		{
			get { return _IsVisibleNotificationState; }
		}
		internal static async Task SetVisibleNotificationStateAsync(bool setToVisible)
		{
			Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "SetVisibleNotificationStateAsync({0}) starts", setToVisible);
			// Stored before the refresh so the form reads the new value; ConfigureAwait(false)
			// lets the end of the method run without returning to the UI context.
			_IsVisibleNotificationState = setToVisible;
			if (MainForm?.IsDisposed == false)
			{
				try
				{
					await MainForm.RefreshNotificationStateAsync().ConfigureAwait(false);
				}
				catch (NullReferenceException) { }
				catch (ObjectDisposedException) { }
			}
			Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "SetVisibleNotificationStateAsync ends");
		}

		/// <summary>
		/// A 0/1 gate so only one lock or disconnect event calls SetToSleep; only SetToSleep's
		/// cancel path resets it.
		/// </summary>
		static int OnSessionSwitch_IsIn;
		static void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, "OnSessionSwitch({0}) starts", e.Reason);
			try
			{
				// Only console disconnect, remote disconnect and lock lead to sleep; logon, unlock
				// and other reasons return early.
				if (e.Reason == SessionSwitchReason.ConsoleDisconnect ||
					e.Reason == SessionSwitchReason.RemoteDisconnect ||
					e.Reason == SessionSwitchReason.SessionLock)
				{
					if (Interlocked.Exchange(ref OnSessionSwitch_IsIn, 1) == 1)
					{
						Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, "OnSessionSwitch({0}) ends (already sending to sleep)", e.Reason);
						return;
					}

					SetToSleep();
				}
				else
				{
					Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, "OnSessionSwitch({0}) ends (not applicable)", e.Reason);
					return;
				}
			}
			catch (Exception ex)
			{
				Shared.ReportError(ex);
			}
			Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, "OnSessionSwitch({0}) ends", e.Reason);
			return;
		}

		/// <summary>
		/// Sends "showhidden" over the running instance's pipe and reads the reply as an integer
		/// window handle. A timeout or a zero handle returns false; otherwise that window is
		/// brought to the foreground. Main ignores the result.
		/// </summary>
		static bool SetFocusIfMultipleOpen()
		{
			NamedPipeClientStream pipe = null;
			IntPtr mainForm;
			try
			{
				try
				{
					pipe = Shared.SendPipeRequest(VALRARIXForm.VALRARIXInstancePipeName, "showhidden");
				}
				catch (TimeoutException) { return false; }
				mainForm = new IntPtr(int.Parse(pipe.GetPipeReply()));
			}
			finally { pipe?.Dispose(); }

			if (mainForm == IntPtr.Zero)
				return false;
			SetForegroundWindow(mainForm);
			return true;
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			if (Shared.IsSetupLocked)
				return;
			// Count 1 with WaitOne(0) does not block. If another instance in this session holds
			// it, that instance is focused and this one closes its handle without releasing,
			// because it never acquired it.
			ProgramRunningLocalSemaphore = new Semaphore(1, 1, "EvlaLor_Running");
			if (!ProgramRunningLocalSemaphore.WaitOne(0))
			{
				SetFocusIfMultipleOpen();
				ProgramRunningLocalSemaphore.Close();
				return;
			}
			try
			{
				// Set inside the try so that RunBeforeExit, reached through HandleUnhandled on a
				// failure below, releases the semaphore.
				GotLocalSemaphore = true;
				SystemEvents.SessionSwitch += OnSessionSwitch;
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Settings.SetSharedProperties();
				Directory.CreateDirectory(Settings.DATA_FOLDER);
				AppDomain.CurrentDomain.UnhandledException += HandleUnhandled;
			}
			catch (Exception ex)
			{
				HandleUnhandled(ex);
				return;
			}
			Shared.LoggingNote(Shared.NotableTypeEnum.BEGINNING, "EvlaLor.exe started (" + Shared.CurrentVersion + ")");
			// Loaded before the global semaphore check because StartSleepRestarter, reachable from
			// that check, reads CurrentSettings.
			Settings.CurrentSettings = Settings.GetUserSettings(null);

			// The Global\ prefix spans all sessions; Shared.DesiredSemaphoreSecurity is applied
			// when the semaphore is created.
			ProgramRunningGlobalSemaphore = new Semaphore(1, 1, "Global\\EvlaLor_RunningAtAll", out bool notExisted, Shared.DesiredSemaphoreSecurity);

			// Another session holds the global semaphore. The first EvlaLor process found in a
			// different session names that session's user in a box that waits for the semaphore. A
			// sleep during the wait, or a dismissed wait, ends this run through the sleep
			// restarter. A successful wait breaks out with the semaphore held.
			if (!ProgramRunningGlobalSemaphore.WaitOne(0))
			{
				Process current = null, clientProcess;
				Process[] processes = null;
				try
				{
					processes = Process.GetProcessesByName("EvlaLor");
					current = Process.GetCurrentProcess();
					bool semaphoreWaited = false;
					for (int i = 0; i < processes.Length; i++)
					{
						clientProcess = processes[i];
						if (clientProcess.SessionId != current.SessionId)
						{
							string location = "another Windows user";
							IntPtr ptr = IntPtr.Zero;
							int returned = 0;
							// WTSFreeMemory is called only when a name buffer was returned.
							if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, clientProcess.SessionId, WTS_INFO_CLASS.WTSUserName, ref ptr, ref returned))
							{
								if (returned > 0)
								{
									location = $"another Windows user ({Marshal.PtrToStringAnsi(ptr)})";
									WTSFreeMemory(ptr);
								}
							}
							Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "EvlaLor already open on {0}", location);
							semaphoreWaited = NonDialogMessageBox.WaitOnSemaphore(ProgramRunningGlobalSemaphore, $"A test is in progress for {location}. Please log back on as that user to complete the testing. VALRARIX will not open (on this user) until this has been completed.");
							if (AlreadySetToSleep == 1)
							{
								RunBeforeExit();
								StartSleepRestarter();
								return;
							}
							if (!semaphoreWaited)
							{
								ProgramRunningGlobalSemaphore.Close();
								RunBeforeExit();
								StartSleepRestarter();
								return;
							}
							break;
						}
					}
					// Reached when no other-session process was found or the wait did not run; one
					// more non-blocking try is made, and failure ends the run with an error box.
					if (!semaphoreWaited)
					{
						if (!ProgramRunningGlobalSemaphore.WaitOne(0))
						{
							Shared.LoggingNote(Shared.NotableTypeEnum.ERROR, "EvlaLor couldn't take the global semaphore");
							MessageBox.Show("Something went wrong with the global semaphore.");
							RunBeforeExit();
							return;
						}
					}
				}
				finally
				{
					current?.Dispose();
					if (processes != null)
						for (int i = 0; i < processes.Length; i++)
							processes[i].Dispose();
				}
			}
			// Reached only once the global semaphore is held, either at once or after the wait.
			GotGlobalSemaphore = true;
			// "-m" starts the notification state hidden. StartSleepRestarter passes it when
			// AutoStartSoftware is 1.
			_IsVisibleNotificationState = !args.Contains("-m");
			// Application.Exit is handed to the force-closing watcher; RunBeforeExit unregisters
			// it.
			Shared.WatchOnForceClosing(Application.Exit);

			Shared.StartUpdate();
			// Must be registered before SetupCefSharp, whose first use of CefSharp types triggers
			// resolution.
			AppDomain.CurrentDomain.AssemblyResolve += CefSharpResolver;
			try
			{
				SetupCefSharp(Path.Combine(Path.GetDirectoryName(Shared.CurrentLocation), "HTML"));
			}
			catch (FileNotFoundException ex) when (ex.Message.Contains("Could not load file or assembly 'CefSharp.Core"))
			{
				if (File.Exists(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, (Environment.Is64BitProcess ? "x64" : "x86"), "CefSharp.Core.dll")))
				{
					if (DialogResult.Yes == MessageBox.Show("The Microsoft Visual C++ Redistributable (2015-2019) is required for this to run, but is not installed. Run the setup to install it now?", "Dependency", MessageBoxButtons.YesNo))
					{
						RunBeforeSetup();
						return;
					}
					else
					{
						RunBeforeExit();
						return;
					}
				}
				throw;
			}
			// The backup is enabled only from here, so every exit before this point skips it.
			Interlocked.Exchange(ref DoDatabaseBackupOnClose, 1);
			Shared.OfferStartVALRARIXService($"The VALRARIX service must be running for VALRARIX to run properly. Would you like to start it now (UAC elevation required)?");
			Settings.ApplySettingsToRegistry();
			// True means changes need a re-login. Both answers run the cleanup and end Main; "Yes"
			// also calls Misc.Shutdown.
			if (Settings.TurnOffTabletMode())
			{
				if (DialogResult.Yes == MessageBox.Show("Changes have been made that need a re-login to take effect. Would you like to log out now?", "Action", MessageBoxButtons.YesNo))
				{
					RunBeforeExit();
					Misc.Shutdown(0, false);
				}
				else
				{
					RunBeforeExit();
				}
				return;
			}
			// Registered only now, so exceptions on the form's UI thread go to HandleThread.
			Application.ThreadException += HandleThread;
			//not until all DLLs that are about to be loaded are not loaded
			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
			// Lets the reflection-only inspection below resolve the plugins' dependencies.
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;

			// Each *Interface.dll is inspected in the reflection-only context against a
			// DeviceSoftware type loaded in that same context. Only files that export a subtype
			// are loaded for real with LoadFrom, which raises CurrentDomain_AssemblyLoad to
			// construct and register the devices. Any exception during inspection logs the file as
			// a non-plugin.
			string[] plugins = Directory.GetFiles(Shared.PROGRAM_FOLDER, "*Interface.dll");
			Type diType = Assembly.ReflectionOnlyLoadFrom(Path.Combine(Shared.PROGRAM_FOLDER, "DeviceInterfaces.dll")).GetType("DeviceInterfaces.DeviceSoftware");
			foreach (string plugin in plugins)
			{
				try
				{
					if (Assembly.ReflectionOnlyLoadFrom(plugin).GetExportedTypes().
						Count(p => diType.IsAssignableFrom(p) && !p.Equals(diType)) > 0)
					{
						Assembly.LoadFrom(plugin);
						Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "Found plugin dll: {0}", plugin);
					}
				}
				catch
				{
					Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "Found non-plugin dll: {0}", plugin);
				}
			}

			// A session lock during startup has already set the flag, so the form is not created.
			if (AlreadySetToSleep == 0)
			{
				MainForm = new VALRARIXForm();
				Application.Run(MainForm);
				Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, "VALRARIXForm exited");
			}
			// Runs once the form's message loop ends; the restarter is started only if SetToSleep
			// caused the exit.
			RunBeforeExit();
			if (AlreadySetToSleep == 1)
				StartSleepRestarter();
		}

		/// <summary>
		/// Builds the restarter's arguments: "-p EvlaLor.exe" always, "-l" unless this was a sleep
		/// exit, and "-a" with "-m" when AutoStartSoftware is 1. For example, a sleep exit with
		/// AutoStartSoftware 1 gives -p, then -a carrying -m. Disposing the Process object
		/// afterwards does not end the started process.
		/// </summary>
		static void StartSleepRestarter()
		{
			bool forceLogout = AlreadySetToSleep == 1;
			// The unboxing cast requires the setting to be stored as a byte.
			byte minimize = (byte)Settings.CurrentSettings[Settings.UserSettings.AutoStartSoftware];
			string evlaLorArgs = string.Empty;
			if (minimize == 1)
				Misc.AddToArgsString(ref evlaLorArgs, "-m");
			string sleepRestarterArgs = string.Empty;
			Misc.AddToArgsString(ref sleepRestarterArgs, "-p", "EvlaLor.exe");
			if (!forceLogout)
				Misc.AddToArgsString(ref sleepRestarterArgs, "-l");
			if (evlaLorArgs.Length > 0)
				Misc.AddToArgsString(ref sleepRestarterArgs, "-a", evlaLorArgs);
			using (Process process = new Process())
			{
				process.StartInfo = new ProcessStartInfo(Path.Combine(Shared.PROGRAM_FOLDER, "VALRARIXSleepRestarter.exe"), sleepRestarterArgs);
				process.Start();
			}
		}

		static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly assembly = Assembly.ReflectionOnlyLoad(args.Name);
			if (assembly == null)
				Shared.LoggingNote(Shared.NotableTypeEnum.BEGINNING, "Cannot find '{0}'\n", args.Name);
			return assembly;
		}

		static void HandleUnhandled(object sender, UnhandledExceptionEventArgs e)
		{
			Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, $"HandleUnhandled {e.GetType()} {e.IsTerminating}");
			HandleUnhandled((Exception)e.ExceptionObject);
		}
		/// <summary>
		/// Sets exit code 1 and swallows logging failures so cleanup still runs. Environment.Exit
		/// in the finally block ends the process with that code even if RunBeforeExit throws.
		/// </summary>
		static void HandleUnhandled(Exception e)
		{
			Environment.ExitCode = 1;
			try
			{
				try
				{
					Shared.LoggingNote(Shared.NotableTypeEnum.BEGINNING, $"EvlaLor.exe closed (killed) with {Environment.ExitCode}");
					Shared.ReportError(e, true, "Unhandled Exception", true);
				}
				catch { }
				RunBeforeExit();
			}
			finally
			{
				Environment.Exit(Environment.ExitCode);
			}
		}

		static void HandleThread(object sender, ThreadExceptionEventArgs e)
		{
			// Application.Exit in the finally block ends the message loop, so Main goes on to
			// RunBeforeExit.
			Environment.ExitCode = 1;
			try
			{
				Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "HandleThread");
				// Reported without ending the program here, so the user then sees the error (its
				// details a click away) before the finally block ends it: a dialog shown once the
				// program is exiting is dismissed at once.
				Shared.ReportError(e.Exception, false, "Handled Exception", true);
				using (ErrorForm errorForm = new ErrorForm(e.Exception.ToString()))
					errorForm.ShowDialog();
			}
			catch { }
			finally
			{
				Application.Exit();
			}
		}

		/// <summary>
		/// Kept out of line for the same reason as SetupCefSharp; RunBeforeExit marshals it to the
		/// form's thread when needed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void CefShutdown()
		{
			Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, "CefShutdown starts");
			Cef.Shutdown();
			WasCefSharpSetup = false;
			Shared.LoggingNote(Shared.NotableTypeEnum.DEBUG, "CefShutdown ends");
		}

		/// <summary>
		/// Reached from Main, the error handlers and RunBeforeSetup. In order, it unhooks the
		/// handlers, saves settings, drops an empty SpirometryTest table, shuts CEF down,
		/// unwatches, backs up once and flushes the log. The semaphores are released last, so a
		/// waiting instance starts only after all of this is done.
		/// </summary>
		internal static void RunBeforeExit()
		{
			Shared.LoggingNote(Shared.NotableTypeEnum.NORMAL, "RunBeforeExit");
			using (MiniSplashManager.Create(Resources.Loading, "Please wait..."))
			{
				Application.ThreadException -= HandleThread;
				SystemEvents.SessionSwitch -= OnSessionSwitch;
				if (Settings.CurrentSettings != null)
					Settings.SaveSettings(Settings.CurrentSettings, null, null);
				if (Settings.GetSiteID() != null)
				{
					// First checks that the table exists, then drops it only when it has zero
					// rows; any database error is ignored.
					SQLiteConnection cnSite = new SQLiteConnection(Settings.GetSiteConnectionString(true));
					SQLiteCommand cmdSite = cnSite.CreateCommand();
					cmdSite.CommandText = "SELECT COUNT(1) FROM [sqlite_master] WHERE [type] = 'table' AND [name] = 'SpirometryTest';";
					try
					{
						cnSite.Open();
						if ((long)cmdSite.ExecuteScalar() > 0)
						{
							cmdSite.CommandText = "SELECT COUNT(1) FROM [SpirometryTest];";
							if ((long)cmdSite.ExecuteScalar() == 0)
							{
								Shared.LoggingNote(Shared.NotableTypeEnum.BEGINNING, "SpirometryTest table is empty, now dropping");
								cmdSite.CommandText = $"DROP TABLE [SpirometryTest];";
								cmdSite.ExecuteNonQuery();
								Shared.LoggingNote(Shared.NotableTypeEnum.BEGINNING, "SpirometryTest table dropped");
							}
							else
							{
								Shared.LoggingNote(Shared.NotableTypeEnum.ERROR, "SpirometryTest table is NOT empty; dropping cancelled");
							}
						}
					}
					catch { }
					finally { cmdSite.Dispose(); cnSite.Dispose(); }
				}
				try
				{
					// If the form exists and this call is on another thread, CefShutdown is
					// invoked on the form's thread, and skipped if the form is disposed. With no
					// form it runs directly. ObjectDisposedException from a disposed form is not
					// logged.
					if (WasCefSharpSetup)
					{
						if (MainForm == null)
						{
							Shared.LoggingNote(Shared.NotableTypeEnum.ERROR, "RunBeforeExit: MainForm == null; WasCefSharpSetup == true");
							CefShutdown();
						}
						else if (MainForm?.InvokeRequired ?? false)
						{
							if (MainForm?.IsDisposed == false)
								MainForm.Invoke(new Action(CefShutdown));
						}
						else
							CefShutdown();
					}
				}
				catch (Exception ex) { if (!(ex is ObjectDisposedException) || MainForm?.IsDisposed != true) Shared.FileNote(ex.ToString()); }
				try
				{
					Shared.UnwatchOnForceClosing();
				}
				catch (Exception ex) { Shared.FileNote(ex.ToString()); }
				try
				{
					// The swap to 0 makes the backup run at most once, and it is skipped when
					// Shared.ForcedClosingFlag is set.
					if (Interlocked.Exchange(ref DoDatabaseBackupOnClose, 0) == 1)
					{
						if (!Shared.ForcedClosingFlag)
							Settings.BackupDatabase(false);
					}
				}
				catch { }
				try
				{
					Shared.LoggingNote(Shared.NotableTypeEnum.BEGINNING, $"EvlaLor.exe closed with {Environment.ExitCode}");
					Shared.FlushLogger();
				}
				catch { }
				// Release is called only when this process acquired the semaphore; it is disposed
				// either way.
				if (ProgramRunningGlobalSemaphore != null)
				{
					if (GotGlobalSemaphore)
						ProgramRunningGlobalSemaphore.Release();
					ProgramRunningGlobalSemaphore.Dispose();
				}
				if (ProgramRunningLocalSemaphore != null)
				{
					if (GotLocalSemaphore)
						ProgramRunningLocalSemaphore.Release();
					ProgramRunningLocalSemaphore.Dispose();
				}
			}
		}

		/// <summary>
		/// Cleanup runs first, so the semaphores are free and CEF is down before the setup program
		/// starts.
		/// </summary>
		public static void RunBeforeSetup()
		{
			RunBeforeExit();
			using (Process process = new Process())
			{
				process.StartInfo = new ProcessStartInfo
				{
					FileName = Shared.SETUP_PATH
				};
				process.Start();
			}
		}
	}
}
