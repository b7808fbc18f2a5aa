/*
 * Installs, updates and uninstalls the client and server components of VALRARIX on Windows. Main
 * reads the command-line flags and hands off to ParameteredMain, which checks for admin rights,
 * takes the global setup lock and builds the progress interface (form, responder pipe or silent
 * log) for the chosen UI mode. PerformSetup then settles which components to add or remove, from
 * the flags, the user's ticks and what is already integrated. It runs PerformInstall and then
 * PerformUninstall, either or both. The steps share state through the static fields, so
 * SetupInterface must exist before PerformSetup runs. RunBeforeExit always ends the run: it
 * releases the lock, offers a reboot or schedules deletion of the program folder, and signals a
 * global event.
 */
using IWshRuntimeLibrary;
using BobsMethods;
using CloudSql;
using Microsoft.Win32;
using System;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Data.SQLite;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Security.AccessControl;
using E = System.Environment;
using EWX = BobsMethods.Win32.EWX;
using File = System.IO.File;
using SolsaRix;
using MiroTra;

namespace VALRARIX.Setup
{
    public static class Program
    {
        #region "Fields"
        /// <summary>
        /// Progress log written by the setup interface, kept in the user's temp folder so it
        /// survives a whole uninstall of the program folder.
        /// </summary>
        private static readonly string SETUP_LOG_FILE = Path.Combine(Path.GetTempPath(), "lemrsetuplog.txt");
        /// <summary>
        /// Set only when the Visual C++ installer exits with 3010. RunBeforeExit reads it to offer
        /// a reboot, and only in Normal UI mode.
        /// </summary>
        private static bool RestartRequiredFlag = false;
        private static Shared.UISetupStateEnum UIState = Shared.UISetupStateEnum.Normal;
        /// <summary>
        /// Created in ParameteredMain to match UIState and disposed in RunBeforeExit. Every
        /// progress step and note in the install and uninstall paths goes through it, so those
        /// paths fail with a null reference if they run before it is assigned.
        /// </summary>
        private static ISetup SetupInterface = null;
        /// <summary>
        /// Set only at the end of a whole uninstall. RunBeforeExit then launches a delayed deletion
        /// of the program folder instead of signalling the closed event.
        /// </summary>
        private static bool DoSelfDelete = false;
        /// <summary>
        /// Backing cache for IsRunningFromProgramFolder. It stays null until the property is first
        /// read.
        /// </summary>
        private static bool? _IsRunningFromProgramFolder = null;
        /// <summary>
        /// Set only when an install finishes from outside the program folder. RunBeforeExit copies
        /// it into Shared.WasLastUpdateIssueFree for those same runs.
        /// </summary>
        private static bool WasPackageSuccessful = false;
        private static FourPartVersion OldVersion = null;
        private static FourPartVersion NewVersion = null;
        /// <summary>
        /// Tri-state per component: true means install, false means uninstall, null means leave
        /// alone. Main seeds them from the flags and PerformSetup may overwrite them from the
        /// user's ticks or the current integration state.
        /// </summary>
        private static bool? DoInstallClient = null, DoInstallServer = null;
        private static Semaphore SetupLockSemaphore = null;
        /// <summary>
        /// Records whether ObtainSetupLock succeeded. RunBeforeExit releases the semaphore only
        /// when this is true, because releasing a count-1 semaphore that was never taken throws
        /// SemaphoreFullException.
        /// </summary>
        private static bool TookLock = false;
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. AddToRegistry writes this key and RemoveFromRegistry
        /// deletes it.
        /// </summary>
        private const string UNINSTALL_STRING = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VALRARIX";
        #endregion

        /// <summary>
        /// True when setup runs from the installed program folder rather than from a package
        /// folder. That case skips the file-copy phase, reuses the installed version as NewVersion
        /// and allows components to be unticked for uninstall.
        /// </summary>
        private static bool IsRunningFromProgramFolder
        {
            get
            {
                // Evaluated once and cached. The folder comparison ignores case, so C:\Prog and
                // c:\prog count as the same folder.
                if (!_IsRunningFromProgramFolder.HasValue)
                    _IsRunningFromProgramFolder = Shared.CurrentDirectory.Equals(Shared.PROGRAM_FOLDER, StringComparison.InvariantCultureIgnoreCase);
                return _IsRunningFromProgramFolder.Value;
            }
        }

        /// <summary>
        /// IsInstall and IsUninstall are not opposites: with client true and server false both are
        /// true, and PerformSetup then runs the install before the uninstall.
        /// </summary>
        private static bool IsInstall => DoInstallClient == true || DoInstallServer == true;
        private static bool IsUninstall => DoInstallClient == false || DoInstallServer == false;

        /// <summary>
        /// Final clean-up that Main's finally always calls, and that the fatal exception handler
        /// also calls. It releases and disposes the lock, saves the package-success flag, flushes
        /// the log, then takes at most one of: reboot, delayed self-delete, or signalling the
        /// global SetupClosed event.
        /// </summary>
        private static void RunBeforeExit()
        {
            Shared.LoggingNote(3, false, "RunBeforeExit starts");
            // Dispose of the semaphore here
            if (SetupLockSemaphore != null)
            {
                // The semaphore is disposed even when the lock was not taken. Only the release
                // depends on TookLock.
                if (TookLock)
                    SetupLockSemaphore.Release();
                SetupLockSemaphore.Dispose();
                SetupLockSemaphore = null;
            }
            // Save settings for whether we were a successful package install
            if (!IsRunningFromProgramFolder)
                Shared.WasLastUpdateIssueFree = WasPackageSuccessful;
            // Say goodbye
            Shared.LoggingNote(2, false, $"VALRARIXSetup ends with {E.ExitCode}");
            // Flushed before the reboot or self-delete below, because either can end the machine
            // or folder state before any later log write.
            Shared.FlushLogger();
            // Start doing end tasks
            Application.ThreadException -= _HandleUnhandledException;
            try
            {
                // The reboot prompt appears only in Normal mode. Silent and responder runs never
                // reboot here, even when the flag is set.
                if (RestartRequiredFlag && (UIState == Shared.UISetupStateEnum.Normal) && (DialogResult.Yes == MessageBox.Show("A restart is required. Restart now?", "Restart", MessageBoxButtons.YesNo)))
                {
                    Misc.Shutdown(EWX.Shutdown | EWX.Reboot, false);
                    // This return and the one below skip the SetupClosed signal at the end. The
                    // finally block still disposes the interface on both paths.
                    return;
                }
                else if (DoSelfDelete)
                {
                    // Eleven pings give roughly ten seconds of delay, which lets this process exit
                    // before cmd removes the folder it was running from.
                    DeleteMeAfter(Shared.PROGRAM_FOLDER, 11);
                    return;
                }
            }
            finally
            {
                SetupInterface?.Dispose();
            }
            // Because this process does all of the work itself (no spawning off to mspexec.exe), this will only be a problem if the uninstall part is required, or
            // if the setup spawns anything that the uninstall might be trying to delete
            using (EventWaitHandle CLOSEDEVT = Shared.GetGlobalEvent("SetupClosed"))
                CLOSEDEVT.Set();
        }

        #region Error Handling
        /// <summary>
        /// Shared by Application.ThreadException (non-fatal, the run ends with Application.Exit)
        /// and AppDomain.UnhandledException (fatal, RunBeforeExit runs and then Environment.Exit).
        /// In both cases the exit code is set to 1 first.
        /// </summary>
        private static void _HandleUnhandledException(object sender, EventArgs e)
        {
            E.ExitCode = 1;
            bool fatal = false;
            Exception rootExc = null;
            if (e is ThreadExceptionEventArgs)
                rootExc = (e as ThreadExceptionEventArgs).Exception;
            else if (e is UnhandledExceptionEventArgs)
            {
                rootExc = (Exception)(e as UnhandledExceptionEventArgs).ExceptionObject;
                fatal = true;
            }
            try
            {
                // The finally block still runs on this early return, so the application exits even
                // when no exception object could be recovered.
                if (rootExc is null)
                    return;
                Shared.ReportError(rootExc);
                if (UIState != Shared.UISetupStateEnum.Silent)
                    SetupInterface?.ShowMessage(rootExc.ToString());
                if (fatal)
                    RunBeforeExit();
                return;
            }
            catch (TypeInitializationException)
            {
                // Reached when touching Shared's static members fails with a type-initialization
                // error. The handler then skips Shared altogether and appends the exception text
                // to a file named after the process in the temp folder.
                string procName;
                using (Process P = Process.GetCurrentProcess())
                    procName = P.ProcessName;
                using (StreamWriter SW = new StreamWriter(Path.Combine(Path.GetTempPath(), procName + @"error.txt"), true))
                    SW.WriteLine(rootExc.ToString());
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                // A fatal exception already ends the process, so it exits with the recorded code.
                // A UI-thread exception only ends the message loop.
                if (fatal)
                    Environment.Exit(E.ExitCode);
                else
                    Application.Exit();
            }
        }
        #endregion


        /// <summary>
        /// Entry point. Both exception handlers are hooked before any work starts. Whatever
        /// happens, RunBeforeExit runs and the returned value is Environment.ExitCode: 0 unless a
        /// step set 1, 2 or 5.
        /// </summary>
        private static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += _HandleUnhandledException;
            Application.ThreadException += _HandleUnhandledException;

            try
            {
                string argsString = string.Empty;
                Misc.AddToArgsString(ref argsString, args);
                Shared.LoggingNote(2, false, $"VALRARIXSetup.exe starts ({Shared.CurrentVersion}) ({argsString})");
                // Each flag is accepted in dash and slash forms. Arguments are matched whole and
                // case-sensitively, so "-S" is not recognised.
                bool isSilent = args.Contains("-s") || args.Contains("--silent") || args.Contains("/s") || args.Contains("/silent");
                bool isWithResponder = args.Contains("--with-responder") || args.Contains("/with-responder");
                if (isWithResponder && isSilent)
                    throw new InvalidOperationException("Cannot be run both silently and with-responder");
                Shared.UISetupStateEnum uiState = Shared.UISetupStateEnum.Normal;
                if (isWithResponder)
                    uiState = Shared.UISetupStateEnum.WithResponder;
                else if (isSilent)
                    uiState = Shared.UISetupStateEnum.Silent;
                // If this was asked to continue from an update, then sign off on "the lock", which was assigned prior to this program's launch.
                if (args.Contains("-u") || args.Contains("--from-update") || args.Contains("/u") || args.Contains("/from-update"))
                {
                    // Both semaphores must already exist, created by whatever launched this
                    // update. If either is missing, OpenExisting throws, the catch below sets exit
                    // code 1 and setup never reaches ParameteredMain.
                    using (Semaphore OTHERLOCK = Semaphore.OpenExisting("Global\\ValrarixTwistLock"))
                    using (Semaphore SETUPLOCK = Semaphore.OpenExisting("Global\\ValrarixSetupLock"))
                    {
                        // Each handle releases one count. The setup lock is released before the
                        // other lock, so this process can then take the setup lock itself in
                        // ParameteredMain.
                        SETUPLOCK.Release();
                        OTHERLOCK.Release();
                    }
                }
                // "--install-client" wins when both install and uninstall flags are given. A
                // component named by neither flag stays null.
                bool? doInstallClient = null;
                if (args.Contains("--install-client"))
                    doInstallClient = true;
                else if (args.Contains("--uninstall-client"))
                    doInstallClient = false;
                bool? doInstallServer = null;
                if (args.Contains("--install-server"))
                    doInstallServer = true;
                else if (args.Contains("--uninstall-server"))
                    doInstallServer = false;
                // Any exception escaping setup lands in the catch below, which reports it and
                // leaves exit code 1.
                ParameteredMain(uiState, doInstallClient, doInstallServer);
            }
            catch (Exception e)
            {
                E.ExitCode = 1;
                Shared.ReportError(e);
            }
            finally
            {
                RunBeforeExit();
            }
            return E.ExitCode;
        }

        /// <summary>
        /// Validates the environment, takes the single-instance lock, builds the setup interface
        /// for the UI mode and then runs PerformSetup. Early returns leave SetupInterface null and
        /// set exit code 5 (not admin), 1 (Normal mode under the system account) or 2 (lock not
        /// obtained).
        /// </summary>
        private static void ParameteredMain(Shared.UISetupStateEnum uiState, bool? doInstallClient = null, bool? doInstallServer = null)
        {
            Shared.LoggingNote(3, $"ParameteredMain({uiState}, {Misc.WriteStringOrNull(doInstallClient)}, {Misc.WriteStringOrNull(doInstallServer)})");

            // The first thing to do is ensure that the user is an admin

            if (!Misc.IsCurrentUserAdministrator())
            {
                E.ExitCode = 5;
                Shared.LoggingNote(1, "Must be an administator to run this");
                return;
            }

            // Cannot run in normal mode on a system account as we can't display select-able messages unless we started under a regular user

            if (uiState == Shared.UISetupStateEnum.Normal && Shared.IsSystemUser)
            {
                E.ExitCode = 1;
                Shared.LoggingNote(1, "Cannot run in a system user context with a ui state of normal");
                return;
            }

            // Set the variables

            UIState = uiState;
            // The static fields are assigned only after both checks pass, so an early return
            // leaves UIState at its Normal default.
            DoInstallClient = doInstallClient;
            DoInstallServer = doInstallServer;
            TookLock = false;

            // The next thing to do is ensure that now, we are the only running copy of VALRARIX
            // This is a global semaphore that allows only one VALRARIX program to run at a time
            // This is to avoid the chance of corruption of the settings and database files.

            bool integratingClient = (DoInstallClient != false && Shared.IsClientIntegrated);
            // Count 1 of 1 makes this a named global mutex shared by all VALRARIX programs; it is
            // acquired in Shared.ObtainSetupLock.
            SetupLockSemaphore = new Semaphore(1, 1, @"Global\ValrarixSetupLock", out _, Shared.DesiredSemaphoreSecurity);
            if (!Shared.ObtainSetupLock(10000, integratingClient))
            {
                Shared.LoggingNote(2, "Setup couldn't obtain the lock");
                // In Normal mode the user gets a message box. In Silent mode nothing is shown and
                // only the exit code reports the failure.
                if (UIState == Shared.UISetupStateEnum.Normal)
                    Misc.Note("Setup cannot run while other VALRARIX programs are running");
                else if (UIState == Shared.UISetupStateEnum.WithResponder)
                {
                    // A responder that connects within one second gets a SetupServerPipe built on
                    // the pipe and disposed at once. If none connects in time, the wait is
                    // abandoned and the pipe is not disposed here.
                    NamedPipeServerStream inStream = Shared.CreateNewInOutServerStream(@"VALRARIXServiceResponder_In");
                    var task = inStream.WaitForConnectionAsync();
                    task.Wait(1000);
                    if (task.Status == TaskStatus.RanToCompletion)
                        new SetupServerPipe(inStream, SETUP_LOG_FILE, true).Dispose();
                }
                E.ExitCode = 2;
                return;
            }
            // Set straight after success, so RunBeforeExit releases the lock on every later path,
            // including exceptions.
            TookLock = true;
            Shared.LoggingNote(3, "Setup obtained the lock");

            // Save version of this file
            // Probably only pertinent for those coming through "ValrarixTwist"

            OldVersion = FourPartVersion.FromFile(Shared.SETUP_PATH);

            // Get this program's version
            // Needed to see if we should perform the upgrade

            if (IsRunningFromProgramFolder)
                NewVersion = OldVersion;
            else
                NewVersion = FourPartVersion.FromFile(Shared.CurrentLocation);

            Shared.ResetSharedProperties(Shared.GetKey);

            // Although this is the run that will be doing the setup, if UI state is WithResponder then this form isn't shown to at all to the user
            // instead, there will be a spawned instance of VALRARIXServiceResponder.exe that's showing a dialog to the user.
            // That spawned process connects to the PIPE VALRARIXServiceResponder_In with which to send messages to us, and so we should wait...
            // ...for it to connect now.
            if (UIState == Shared.UISetupStateEnum.WithResponder)
            {
                NamedPipeServerStream inStream = Shared.CreateNewInOutServerStream(@"VALRARIXServiceResponder_In");
                // Blocks with no timeout until the responder process connects. If it never
                // connects, setup waits here indefinitely.
                inStream.WaitForConnection();
                try
                {
                    SetupInterface = new SetupServerPipe(inStream, SETUP_LOG_FILE, true);
                }
                catch
                {
                    // The pipe is disposed only when building the interface fails. On success,
                    // SetupServerPipe owns it and RunBeforeExit disposes it.
                    inStream.Dispose();
                    throw;
                }
            }
            // Otherwise, this is a regular run-setup
            else if (UIState == Shared.UISetupStateEnum.Normal)
            {
                // The form's item images are static, so they must be set before SplashAsync
                // creates the form that uses them.
                SetupForm.CurrentItemImage = Properties.Resources.Gear;
                SetupForm.FailureImage = Properties.Resources.CircleCross;
                SetupForm.SuccessImage = Properties.Resources.CircleTick;
                SetupForm.UnfinishedItemImage = Properties.Resources.Right;
                SetupInterface = SetupForm.SplashAsync("Install", SETUP_LOG_FILE, Properties.Resources.Box.GetThumbnailImage(100, 100, null, IntPtr.Zero), Shared.FormIcon);
            }
            // Or, this is a silent-run (which creates no console)
            else if (UIState == Shared.UISetupStateEnum.Silent)
            {
                SetupInterface = new SilentSetup(SETUP_LOG_FILE);
            }
            // Any other types are invalid
            else
                throw new NotImplementedException($"ParameteredMain is not implemented for {nameof(uiState)} of \"{UIState}\"");
            SetupInterface.AddNote("Running VALRARIXSetup version " + Shared.CurrentVersion);
            // Up to here, messages go only to the shared logger. From here on, progress also goes
            // to SETUP_LOG_FILE through the interface.
            Shared.LoggingNote(3, "Will now be logging to lemrsetuplog.txt");

            PerformSetup();
        }

        /// <summary>
        /// Starts a hidden cmd.exe that sleeps by pinging localhost and then deletes the folder
        /// tree without prompting. The process is not waited on, and disposing the Process object
        /// does not stop it.
        /// </summary>
        private static void DeleteMeAfter(string folderToDelete, int secondsToWait)
        {
            using (Process P = new Process())
            {
                P.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                P.StartInfo.CreateNoWindow = true;
                P.StartInfo.FileName = Path.Combine(E.SystemDirectory, "cmd.exe");
                // ping sends its echoes about a second apart, so "-n 11" waits about ten seconds.
                // The quoted path keeps folders with spaces intact.
                P.StartInfo.Arguments = $@"/C ping localhost -n {secondsToWait} > nul & rmdir /S /Q ""{folderToDelete}""";
                P.Start();
            }
        }

        private static void RemoveFromRegistry()
        {
            // The key must exist and have no subkeys, since DeleteSubKey throws otherwise. This is
            // called only on a whole uninstall.
            Registry.LocalMachine.DeleteSubKey(UNINSTALL_STRING);
        }

        private static void AddToRegistry()
        {
            // Creates or opens the uninstall entry under HKLM. Every value is overwritten on each
            // install, so repeat runs refresh the version and the date.
            using (RegistryKey K = Registry.LocalMachine.CreateSubKey(UNINSTALL_STRING))
            {
                K.SetValue("DisplayName", "VALRARIX", RegistryValueKind.String);
                K.SetValue("DisplayIcon", Shared.SETUP_PATH, RegistryValueKind.String);
                K.SetValue("DisplayVersion", Shared.GetVersion(), RegistryValueKind.String);
                string programFolder = Shared.PROGRAM_FOLDER;
                // Install location always ends with a backslash: for example, C:\VALRARIX becomes
                // C:\VALRARIX\.
                if (!programFolder.EndsWith(@"\"))
                    programFolder = programFolder + @"\";
                K.SetValue("InstallLocation", programFolder, RegistryValueKind.String);
                // Records the folder the running package was launched from.
                K.SetValue("InstallSource", Misc.GetParentDirectory(Shared.CurrentLocation), RegistryValueKind.String);
                K.SetValue("Publisher", "BraraTix Health Pty Ltd", RegistryValueKind.String);
                // Quoted so that a setup path containing spaces is read as one command.
                K.SetValue("UninstallString", "\"" + Shared.SETUP_PATH + "\"", RegistryValueKind.String);
                // Uses today's local date in yyyyMMdd form, such as 20240105 for 5 January 2024.
                K.SetValue("InstallDate", DateTime.Today.ToString("yyyyMMdd"), RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Runs the install phases in a fixed order: prerequisites, folders, client database,
        /// service stop and file copy, server settings clean-up, service install, EMR integration,
        /// shortcuts and registry. A failing phase calls FinishStep with false and returns, so
        /// later phases are skipped.
        /// </summary>
        private static void PerformInstall()
        {
            // Waits up to ten seconds for the connectivity check. Blocking on Result is used
            // because this method is synchronous.
            if (!CloudSqlMisc.IsConnectionActiveAsync(10000).Result)
            {
                // Only a Normal-mode user who answers Yes can go on without a detected connection.
                // Silent and responder runs stop here.
                if (UIState != Shared.UISetupStateEnum.Normal || (DialogResult.Yes != MessageBox.Show(SetupInterface as Form, "This setup can only complete if you have an internet connection. Do you have an internet connection?", "Internet?", MessageBoxButtons.YesNo)))
                {
                    SetupInterface.FinishStep("Setup needs the internet", false);
                    return;
                }
            }
            Exception serverPathEx = null;
            try
            {
                // In a mixed run that also uninstalls a component, a failed server-path check is
                // logged as a failed step but the install continues.
                if (!CloudSqlMisc.IsValidServerPath(null, ref serverPathEx))
                {
                    if (!IsUninstall)
                    {
                        SetupInterface.FinishStep("Couldn't retrieve valid server path", false);
                        return;
                    }
                    else
                        SetupInterface.FinishStep("Couldn't connect to cloud, continuing anyway", false);
                }
            }
            finally
            {
                if (serverPathEx != null)
                {
                    string exText = serverPathEx.ToString();
                    // Exceptions whose text matches one of these four known connectivity messages
                    // are not reported. Any other exception from the path check is reported even
                    // when setup continues.
                    if (!exText.Contains("Could not establish trust relationship") && !exText.Contains("error: (404) Not Found") && !exText.Contains("Could not find file") && !exText.Contains("remote name could not be resolved"))
                        Shared.ReportError(serverPathEx, false, "", false);
                }
            }

            // Do prerequisites
            if (DoInstallClient == true)
            {
                string arch;
                // Chooses the redistributable folder and registry key for the process bitness, for
                // example x64\vc_redist.x64.exe in a 64-bit process.
                if (E.Is64BitProcess)
                    arch = "x64";
                else
                    arch = "x86";
                string installer = Path.Combine(Shared.CurrentDirectory, $@"{arch}\vc_redist.{arch}.exe");
                
                bool redistMayBeNeeded = true;
                // The runtime version is always read from the 32-bit registry view, for either
                // architecture.
                using (RegistryKey localMachine_32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey installedVersions = localMachine_32.OpenSubKey($@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\{arch}"))
                {
                    if (installedVersions != null)
                    {
                        // Each missing value defaults to -1. The version is compared only if at
                        // least one value is present.
                        int major = (int)installedVersions.GetValue("Major", -1);
                        int minor = (int)installedVersions.GetValue("Minor", -1);
                        int build = (int)installedVersions.GetValue("Bld", -1);
                        int rbuild = (int)installedVersions.GetValue("Rbld", -1);
                        if (major > -1 || minor > -1 || build > -1 || rbuild > -1)
                        {
                            FourPartVersion installedVersion = new FourPartVersion((ushort)major, (ushort)minor, (ushort)build, (ushort)rbuild);
                            FourPartVersion newVersion = FourPartVersion.FromFile(installer);
                            // The installer is skipped when the installed runtime is the same or
                            // newer. For example, installed 14.38.33135.0 against a packaged
                            // 14.38.33130.0 gives CompareTo below 0, so nothing is installed.
                            if (newVersion.CompareTo(installedVersion) <= 0)
                                redistMayBeNeeded = false;
                        }
                    }
                }

                if (redistMayBeNeeded)
                {
                    SetupInterface.UpdateStep("Installing Visual C++ redistributable", null);
                    using (Process P = new Process())
                    {
                        P.StartInfo.FileName = installer;
                        P.StartInfo.Arguments = "/quiet /norestart";
                        P.Start();
                        P.WaitForExit();
                        // 3010 counts as success that needs a reboot, 0 as plain success, and any
                        // other code stops the install.
                        if (P.ExitCode == 3010)
                        {
                            SetupInterface.AddNote("{0} installed correctly (with reboot required)", Path.GetFileName(installer));
                            RestartRequiredFlag = true;
                        }
                        else if (P.ExitCode == 0)
                            SetupInterface.AddNote("{0} installed correctly", Path.GetFileName(installer));
                        else
                        {
                            SetupInterface.AddNote("{0} failed with {1}", Path.GetFileName(installer), P.ExitCode);
                            SetupInterface.FinishStep("Visual C++ redistributable failed to install", false);
                            return;
                        }
                    }
                }
            }
            SetupInterface.FinishStep("Prerequisites met", true);

            // Create folders
            SetupInterface.UpdateStep("Creating directories", null);
            // The base data folder gets the shared access-control list. The start-menu and program
            // folders keep their inherited permissions.
            Directory.CreateDirectory(Shared.BASE_DATA_FOLDER).SetAccessControl(Shared.DesiredDirectorySecurity);
            Directory.CreateDirectory(Shared.START_MENU_FOLDER);
            Directory.CreateDirectory(Shared.PROGRAM_FOLDER);
            if (DoInstallClient == true)
            {
                Directory.CreateDirectory(VALRARIX.Client.Settings.DATA_FOLDER).SetAccessControl(Shared.DesiredDirectorySecurity);
                Directory.CreateDirectory(VALRARIX.Client.Settings.LOGGING_DATA_FOLDER).SetAccessControl(Shared.DesiredDirectorySecurity);

                // Migrate from older version to current version of VALRARIX data locations
                string oldDatabasePath = Path.Combine(Shared.BASE_DATA_FOLDER, "VALRARIX.db");
                // The old database is moved into the new client location only if the old file
                // still exists. File.Move throws if the destination file already exists.
                if (File.Exists(oldDatabasePath))
                    File.Move(oldDatabasePath, VALRARIX.Client.Settings.DATABASE_LOCATION);
                string oldBackupFolder = Path.Combine(Shared.BASE_DATA_FOLDER, "Backup");
                // The old backup folder is moved only when the new one does not exist yet, so
                // existing backups are never merged or overwritten.
                if (Directory.Exists(oldBackupFolder) && !Directory.Exists(VALRARIX.Client.Settings.BACKUP_FOLDER))
                    Directory.Move(oldBackupFolder, VALRARIX.Client.Settings.BACKUP_FOLDER);
                Directory.CreateDirectory(VALRARIX.Client.Settings.BACKUP_FOLDER).SetAccessControl(Shared.DesiredDirectorySecurity);
                // Deleting the cache folder and recreating it leaves every install with an empty
                // cache.
                if (Directory.Exists(VALRARIX.Client.Settings.CACHE_FOLDER))
                    Directory.Delete(VALRARIX.Client.Settings.CACHE_FOLDER, true);
                Directory.CreateDirectory(VALRARIX.Client.Settings.CACHE_FOLDER).SetAccessControl(Shared.DesiredDirectorySecurity);
            }
            if (DoInstallServer == true)
            {
                Directory.CreateDirectory(VALRARIX.Server.Settings.DATA_FOLDER).SetAccessControl(Shared.DesiredDirectorySecurity);
                Directory.CreateDirectory(VALRARIX.Server.Settings.LOGGING_DATA_FOLDER).SetAccessControl(Shared.DesiredDirectorySecurity);
                Directory.CreateDirectory(Path.Combine(VALRARIX.Server.Settings.DEFAULT_DOWNLOAD_FOLDER, "XML"));
                Directory.CreateDirectory(Path.Combine(VALRARIX.Server.Settings.DEFAULT_DOWNLOAD_FOLDER, "SCP"));
                Directory.CreateDirectory(VALRARIX.Server.Settings.DEFAULT_UPLOAD_FOLDER);
                // The per-user server folder is skipped under the system account.
                if (!Shared.IsSystemUser)
                    Directory.CreateDirectory(VALRARIX.Server.Settings.USER_DATA_FOLDER);
            }

            // VALRARIX Client settings
            if (DoInstallClient == true)
            {
                try
                {
                    SetupInterface.UpdateStep("(Re)creating database", null);
                    // Runs before the file copy. A SQLiteException stops the install here, before
                    // any services are stopped.
                    VALRARIX.Client.Settings.CreateLocalDatabase();
                    VALRARIX.Client.Settings.DiagDoSettingsCount(null, null, "setupA");
                    SetupInterface.FinishStep("Created database", true);
                }
                catch (SQLiteException Ex)
                {
                    Shared.ReportError(Ex);
                    SetupInterface.AddNote(Ex.ToString());
                    SetupInterface.FinishStep("Couldn't created database", false);
                    return;
                }
            }

            // Files and settings

            if (!IsRunningFromProgramFolder)
            {
                SetupInterface.UpdateStep("Stopping services", null);
                try
                {
                    // The extra service is removed only on a server install. The other service is
                    // removed, and the main service stopped, on every package install, so the
                    // program files are free to overwrite.
                    if (DoInstallServer == true)
                        UninstallService("GartetroDelugeService");
                    UninstallService("GartetroBearService");
                    StopService(Shared.SERVICE_NAME);
                }
                catch (Win32Exception Ex)
                {
                    Shared.ReportError(Ex);
                    SetupInterface.FinishStep("Couldn't stop service: " + Ex.Message, false);
                    return;
                }

                SetupInterface.UpdateStep("Remove old unused files", null);
                string[] F;

                // Remove old BraraTix.Interface.* files
                F = Directory.GetFiles(Shared.PROGRAM_FOLDER, "BraraTix.*Interface*");
                for (int i = 0; i <= F.Length - 1; i++)
                {
                    SetupInterface.AddNote($"Removing {F[i]}");
                    File.Delete(F[i]);
                }

                // Remove Zip.exe
                string filePath;
                filePath = Path.Combine(Shared.PROGRAM_FOLDER, "Zip.exe");
                if (File.Exists(filePath))
                {
                    SetupInterface.AddNote($"Removing {filePath}");
                    File.Delete(filePath);
                }

                // Remove Zip.pdb
                filePath = Path.Combine(Shared.PROGRAM_FOLDER, "Zip.pdb");
                if (File.Exists(filePath))
                {
                    SetupInterface.AddNote($"Removing {filePath}");
                    File.Delete(filePath);
                }

                // Remove ECGProABPMInterface.dll
                filePath = Path.Combine(Shared.PROGRAM_FOLDER, "ECGProABPMInterface.dll");
                if (File.Exists(filePath))
                {
                    SetupInterface.AddNote($"Removing {filePath}");
                    File.Delete(filePath);
                }

                SetupInterface.UpdateStep("Adding files", null);
                // Only top-level files are copied here. Subdirectories are handled in the next
                // loop.
                F = Directory.GetFiles(Shared.CurrentDirectory);
                for (int i = 0; i <= F.Length - 1; i++)
                {
                    SetupInterface.AddNote("\t{0}", Path.GetFileName(F[i]));
                    // Retries once a second, with no limit, while the destination file is reported
                    // as in use. Any other IO error escapes to PerformSetup's catch.
                    while (true)
                    {
                        try
                        {
                            File.Copy(F[i], Path.Combine(Shared.PROGRAM_FOLDER, Path.GetFileName(F[i])), true);
                        }
                        catch (IOException ex) when (ex.Message.Contains("being used by another process"))
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                        break;
                    }
                }
                SetupInterface.UpdateStep("Adding directories", null);
                string ArchString;
                // ArchString holds the opposite architecture: x86 in a 64-bit process, x64 in a
                // 32-bit one. That folder is the one not copied.
                if (E.Is64BitProcess)
                    ArchString = "x86";
                else
                    ArchString = "x64";
                string[] D;
                D = Directory.GetDirectories(Shared.CurrentDirectory);
                foreach (string CurDirPath in D)
                {
                    string CurDirName = Misc.GetDirectoryNameFromDirectoryPath(CurDirPath);
                    string NewDirPath = Path.Combine(Shared.PROGRAM_FOLDER, CurDirName);
                    // Every destination folder matching a source subfolder is deleted first,
                    // including the other-architecture one. In a 64-bit process, x86 is removed
                    // from the program folder and not copied back, while x64 is replaced.
                    if (Directory.Exists(NewDirPath))
                        Directory.Delete(NewDirPath, true);
                    if (!string.Equals(ArchString, CurDirName, StringComparison.InvariantCultureIgnoreCase))
                        Misc.CopyDirectory(CurDirPath, NewDirPath);
                }
            }
            if (DoInstallServer == true)
            {
                // Since the 64BIT version introduced an application-wide setting
                // for GeneratedKey, the 32BIT version may be upgrading to 64BIT
                // Therefore we need to rid ourselves of the prior per-user settings
                // Or VALRARIX may complain it doesn't recognise a user-setting
                var RX = new Regex("<Setting name=\"GeneratedKey\">([0-9a-f]{64})</Setting>");
                if (File.Exists(VALRARIX.Server.Settings.DEVICE_SETTINGS_FILE))
                {
                    using (FileStream S = new FileStream(VALRARIX.Server.Settings.DEVICE_SETTINGS_FILE, FileMode.Open, FileAccess.ReadWrite))
                    {
                        // The file text is decoded as ASCII, so character positions from the match
                        // equal byte offsets in the stream.
                        var asString = Encoding.ASCII.GetString(Misc.WringStream(S, 2000));
                        var IDX = RX.Match(asString);
                        if (IDX.Success)
                        {
                            SetupInterface.AddNote("Removed GeneratedKey setting from application-wide settings");
                            // Writing the text that follows the match at the match's start, then
                            // truncating at the new position, removes the matched element. For
                            // example, a 100-byte file with a 90-byte match at offset 5 ends up 10
                            // bytes long.
                            S.Seek(IDX.Index, SeekOrigin.Begin);
                            var newText = Encoding.ASCII.GetBytes(asString.Substring(IDX.Index + IDX.Length));
                            S.Write(newText, 0, newText.Length);
                            S.SetLength(S.Position);
                        }
                    }
                }
            }

            try
            {
                SetupInterface.UpdateStep("Installing service", null);
                // InstallService returns false when the service exists but would not start. That
                // only adds a note, while an exception ends the install.
                if (!InstallService(Shared.SERVICE_NAME, "VALRARIX Service", Shared.SERVICE_PATH))
                    SetupInterface.AddNote("Couldn't start service");
            }
            catch (Exception Ex)
            {
                Shared.ReportError(Ex);
                SetupInterface.FinishStep("Couldn't install/start service: " + Ex.Message, false);
                return;
            }
            SetupInterface.FinishStep("Created VALRARIX folders and files", true);

            // Integration.
            // Must be after program files created
            if (DoInstallServer == true)
            {
                // Loads the server settings before integration, since each integration change
                // below updates a setting and SaveSettings writes them at the end.
                VALRARIX.Server.Settings.GetSettings(false);
                SetupInclusion bpInjectECG = null;
                SetupInclusion bpInjectSpiro = null;
                SetupInclusion bpInjectMonitor = null;
                SetupInclusion renmeraInject = null;
                bool? isInjected_bpECG = null;
                bool? isInjected_bpSpiro = null;
                bool? isInjected_bpMonitor = null;
                bool? isInjected_renmera = null;
                List<SetupInclusion> integrations = new List<SetupInclusion>();
                // Each integration option starts ticked if it is currently integrated, and is
                // offered only when its EMR reports as installed.
                if (BestPractice.IsInstalled)
                {
                    isInjected_bpECG = BestPractice.IsIntegrated(SolsaRix.Test.TypeEnum.ECG, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                    isInjected_bpSpiro = BestPractice.IsIntegrated(SolsaRix.Test.TypeEnum.Spirometry, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                    isInjected_bpMonitor = BestPractice.IsIntegrated(SolsaRix.Test.TypeEnum.BP, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                    bpInjectECG = new SetupInclusion("Best Practice Integration (ECG)", isInjected_bpECG.Value, true);
                    bpInjectSpiro = new SetupInclusion("Best Practice Integration (Spirometry)", isInjected_bpSpiro.Value, true);
                    bpInjectMonitor = new SetupInclusion("Best Practice Integration (Blood Pressure)", isInjected_bpMonitor.Value, true);
                    integrations.Add(bpInjectECG);
                    integrations.Add(bpInjectSpiro);
                    integrations.Add(bpInjectMonitor);
                }
                if (Renmera.IsInstalled())
                {
                    isInjected_renmera = Renmera.IsIntegrated(VALRARIX.Server.Settings.RENMERA_BACKGROUND_PATH, null, null);
                    renmeraInject = new SetupInclusion("Renmera Integration", isInjected_renmera.Value, true);
                    integrations.Add(renmeraInject);
                }
                bool errorsOccurrred = false;
                if (integrations.Count > 0)
                {
                    // In Silent mode the user is never asked, so each option keeps its current
                    // state and integrations are left as they are.
                    if (UIState != Shared.UISetupStateEnum.Silent)
                        SetupInterface.SetInclusions("Which EMRs should VALRARIX integrate with?", integrations.ToArray());
                    if (BestPractice.IsInstalled)
                    {
                        // Regardless of whether we're injecting, we may want to repair the file afterwards in case a Best Practice update has removed previous injections
                        bool hasRepaired = false;
                        // Repair runs when any of the three options is ticked. If repair fails,
                        // hasRepaired stays false and the ticked options are not integrated, but
                        // unticked ones can still be removed.
                        if ((bpInjectECG.IsIncluded) || (bpInjectSpiro.IsIncluded) || (bpInjectMonitor.IsIncluded))
                        {
                            try
                            {
                                SetupInterface.UpdateStep("Repair Best Practice", null);
                                BestPractice.Repair();
                                hasRepaired = true;
                            }
                            catch (Exception ex)
                            {
                                Shared.ReportError(ex);
                                errorsOccurrred = true;
                                SetupInterface.AddNote("\tFailed to repair Best Practice");
                            }
                        }
                        // The call sits left of the ||, so every integration runs even after an
                        // earlier failure.
                        errorsOccurrred = !IntegrateWithBestPractice(SolsaRix.Test.TypeEnum.ECG, VALRARIX.Server.Settings.SettingsEnum.IsBPECGIntegrated, "Best Practice (for ECGs)", bpInjectECG, hasRepaired, isInjected_bpECG) || errorsOccurrred;
                        errorsOccurrred = !IntegrateWithBestPractice(SolsaRix.Test.TypeEnum.Spirometry, VALRARIX.Server.Settings.SettingsEnum.IsBPSpiroIntegrated, "Best Practice (for Spirometries)", bpInjectSpiro, hasRepaired, isInjected_bpSpiro) || errorsOccurrred;
                        errorsOccurrred = !IntegrateWithBestPractice(SolsaRix.Test.TypeEnum.BP, VALRARIX.Server.Settings.SettingsEnum.IsBPABPMIntegrated, "Best Practice (for Blood Pressure tests)", bpInjectMonitor, hasRepaired, isInjected_bpMonitor) || errorsOccurrred;
                    }
                    if (Renmera.IsInstalled())
                    {
                        try
                        {
                            // Ticked means integrate and set the flag. An unticked option that was
                            // integrated is removed. An unticked option that never was integrated
                            // is left alone.
                            if (renmeraInject.IsIncluded)
                            {
                                SetupInterface.UpdateStep("Integrate with Renmera", null);
                                Renmera.Integrate(VALRARIX.Server.Settings.RENMERA_BACKGROUND_PATH, !Shared.IsSystemUser, null, null);
                                VALRARIX.Server.Settings.SetSetting(VALRARIX.Server.Settings.SettingsEnum.IsRenmeraIntegrated, true, true);
                            }
                            else if (isInjected_renmera == true)
                            {
                                SetupInterface.UpdateStep("Remove integration with Renmera", null);
                                Renmera.DisintegrateBackground(VALRARIX.Server.Settings.RENMERA_BACKGROUND_PATH);
                                VALRARIX.Server.Settings.SetSetting(VALRARIX.Server.Settings.SettingsEnum.IsRenmeraIntegrated, false, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Shared.LoggingNote(1, ex.Message);
                            Shared.ReportError(ex);
                            errorsOccurrred = true;
                            if (renmeraInject.IsIncluded)
                                SetupInterface.AddNote("\tFailed to integrate with Renmera");
                            else
                                SetupInterface.AddNote("\tFailed to remove integration with Renmera");
                        }
                    }
                }
                if (errorsOccurrred)
                {
                    SetupInterface.FinishStep("Some integrations failed", false);
                }
                else
                {
                    SetupInterface.FinishStep("Integrations were successful", true);
                }
                // Saves on every server install, whether or not any integration changed.
                VALRARIX.Server.Settings.SaveSettings();
            }

            // Registry settings

            if (DoInstallClient == true)
                Shared.IsClientIntegrated = true;
            if (DoInstallServer == true)
                Shared.IsServerIntegrated = true;
            
            SetupInterface.UpdateStep("Adding shortcuts", null);
            WshShell WShell = null;
            try
            {
                // Creates the Windows Script Host shell through its COM class ID. If that fails,
                // only a note is added and every shortcut is skipped.
                WShell = (WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            }
            catch (Exception Ex)
            {
                SetupInterface.AddNote("Creating shortcuts failed\n" + Ex.Message);
            }
            if (WShell != null)
            {
                if (DoInstallClient == true)
                {
                    SetupInterface.AddNote("Creating EvlaLor shortcut");
                    try
                    {
                        // Each component gets two shortcuts, one on the all-users desktop and one
                        // in the start-menu folder. If creating one fails, only that component's
                        // shortcuts are affected.
                        var thisSC = (IWshShortcut)WShell.CreateShortcut(Path.Combine(E.GetFolderPath(E.SpecialFolder.CommonDesktopDirectory), "VALRARIX Client.lnk"));
                        thisSC.TargetPath = Path.Combine(Shared.PROGRAM_FOLDER, "EvlaLor.exe");
                        thisSC.Save();
                        thisSC = (IWshShortcut)WShell.CreateShortcut(Path.Combine(Shared.START_MENU_FOLDER, "VALRARIX Client.lnk"));
                        thisSC.TargetPath = Path.Combine(Shared.PROGRAM_FOLDER, "EvlaLor.exe");
                        thisSC.Save();
                        SetupInterface.AddNote("Created EvlaLor shortcut");
                    }
                    catch (Exception Ex)
                    {
                        SetupInterface.AddNote("Creating shortcut failed\n" + Ex.Message);
                    }
                }
                if (DoInstallServer == true)
                {
                    SetupInterface.AddNote("Creating VALRARIXServer shortcut");
                    try
                    {
                        var thisSC = (IWshShortcut)WShell.CreateShortcut(Path.Combine(E.GetFolderPath(E.SpecialFolder.CommonDesktopDirectory), "VALRARIX Server.lnk"));
                        thisSC.TargetPath = Path.Combine(Shared.PROGRAM_FOLDER, "VALRARIXServer.exe");
                        thisSC.Save();
                        thisSC = (IWshShortcut)WShell.CreateShortcut(Path.Combine(Shared.START_MENU_FOLDER, "VALRARIX Server.lnk"));
                        thisSC.TargetPath = Path.Combine(Shared.PROGRAM_FOLDER, "VALRARIXServer.exe");
                        thisSC.Save();
                        SetupInterface.AddNote("Created VALRARIXServer shortcut");
                    }
                    catch (Exception Ex)
                    {
                        SetupInterface.AddNote("Creating shortcut failed\n" + Ex.Message);
                    }
                }
            }

            // The registry entry is written after the shortcuts. Errors from it or from SetVersion
            // go to PerformSetup's catch.
            AddToRegistry();
            if (DoInstallClient == true)
                VALRARIX.Client.Settings.SetVersion(null);
            SetupInterface.FinishStep("Finalised install", true);
            // Only package runs from outside the program folder count as a successful package for
            // RunBeforeExit.
            if (!IsRunningFromProgramFolder)
                WasPackageSuccessful = true;
        }

        /// <summary>
        /// Integrates or removes one test type for one EMR and records the result in the given
        /// setting. It returns false only if an exception was reported, so a skipped integration or
        /// a no-op still returns true.
        /// </summary>
        private static bool IntegrateWithBestPractice(
            SolsaRix.Test.TypeEnum testType,
            VALRARIX.Server.Settings.SettingsEnum setting,
            string integrationName,
            SetupInclusion inclusion,
            bool okayToIntegrate,
            bool? wasIntegrated)
        {
            try
            {
                if (inclusion.IsIncluded)
                {
                    // okayToIntegrate carries the result of the repair step, so a ticked option
                    // does nothing when the repair failed.
                    if (okayToIntegrate)
                    {
                        SetupInterface.UpdateStep($"Integrate with {integrationName}", null);
                        BestPractice.Integrate(testType, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                        VALRARIX.Server.Settings.SetSetting(setting, true, true);
                    }
                }
                else if (wasIntegrated == true)
                {
                    SetupInterface.UpdateStep($"Remove integration with {integrationName}", null);
                    BestPractice.Disintegrate(testType, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                    VALRARIX.Server.Settings.SetSetting(setting, false, true);
                }
                return true;
            }
            catch (Exception Ex)
            {
                Shared.ReportError(Ex);
                if (inclusion.IsIncluded)
                    SetupInterface.AddNote($"\tFailed to integrate with {integrationName}");
                else
                    SetupInterface.AddNote($"\tFailed to remove integration with {integrationName}");
                return false;
            }
        }

        /// <summary>
        /// Kills every process with the given name without waiting for it to exit. Kill throws if a
        /// process has already ended or cannot be opened.
        /// </summary>
        private static void ClearProcesses(string name)
        {
            foreach (Process P in Process.GetProcessesByName(name))
            {
                P.Kill();
                P.Dispose();
            }
        }

        /// <summary>
        /// Deletes the desktop and start-menu links with this name. A link that does not exist is
        /// skipped.
        /// </summary>
        private static void RemoveShortcuts(string shortcutNameWithoutExtension)
        {
            string path;
            string link = shortcutNameWithoutExtension + ".lnk";
            path = Path.Combine(E.GetFolderPath(E.SpecialFolder.CommonDesktopDirectory), link);
            if (File.Exists(path))
                File.Delete(path);
            path = Path.Combine(Shared.START_MENU_FOLDER, link);
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Removes the components whose flag is false. When neither flag is true, the whole product
        /// goes, including the service, start-menu folder, registry entry and the program folder by
        /// delayed self-delete. It throws unless at least one flag is false.
        /// </summary>
        private static void PerformUninstall()
        {
            // File logging is turned off before any data folders are deleted.
            Shared.AllowFileLogging = false;
            // Whole uninstall: for example, client false and server null gives true, but client
            // false and server true gives false.
            bool uninstallOnWhole = DoInstallClient != true && DoInstallServer != true;
            if (DoInstallClient != false && DoInstallServer != false)
                throw new InvalidOperationException($"{nameof(PerformUninstall)} expects at least one component to be set for uninstalling");
            if (DoInstallClient == false)
                ClearProcesses("TalriVex");
            // Answering Yes to keeping data, or running outside Normal mode, sets this to true.
            // Data is then deleted only after a No in Normal mode.
            bool deleteSettings = UIState != Shared.UISetupStateEnum.Normal || DialogResult.Yes == MessageBox.Show(SetupInterface as Form, "Do you want to keep settings and data?", "Keep Settings?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (uninstallOnWhole)
                UninstallService(Shared.SERVICE_NAME);
            if (DoInstallServer == false)
            {
                // These deletes are not recursive and their errors are swallowed, so only empty
                // folders are removed, inner ones before outer ones.
                try { Directory.Delete(VALRARIX.Server.Settings.DEFAULT_UPLOAD_FOLDER); } catch { }
                try { Directory.Delete(Path.Combine(VALRARIX.Server.Settings.DEFAULT_DOWNLOAD_FOLDER, "PDF")); } catch { }
                try { Directory.Delete(Path.Combine(VALRARIX.Server.Settings.DEFAULT_DOWNLOAD_FOLDER, "SCP")); } catch { }
                try { Directory.Delete(Path.Combine(VALRARIX.Server.Settings.DEFAULT_DOWNLOAD_FOLDER, "XML")); } catch { }
                try { Directory.Delete(VALRARIX.Server.Settings.DEFAULT_DOWNLOAD_FOLDER); } catch { }
            }
            if (!deleteSettings)
            {
                SetupInterface.UpdateStep("Deleting Settings files", null);
                if (DoInstallServer == false)
                {
                    if (Directory.Exists(VALRARIX.Server.Settings.USER_DATA_FOLDER))
                        Directory.Delete(VALRARIX.Server.Settings.USER_DATA_FOLDER, true);
                    if (Directory.Exists(VALRARIX.Server.Settings.DATA_FOLDER))
                        Directory.Delete(VALRARIX.Server.Settings.DATA_FOLDER, true);
                }
                if (DoInstallClient == false && Directory.Exists(VALRARIX.Client.Settings.DATA_FOLDER))
                    Directory.Delete(VALRARIX.Client.Settings.DATA_FOLDER, true);
                if (uninstallOnWhole)
                {
                    // Matching processes are killed before the base folder is deleted.
                    foreach (var P in Process.GetProcessesByName("SeldeZa"))
                    {
                        P.Kill();
                        P.Close();
                    }
                    // Up to 50 attempts 100 ms apart, about five seconds, retrying only
                    // access-denied errors. Any other error escapes, and the loop stops once the
                    // folder is gone.
                    for (int i = 0; i < 50; ++i)
                    {
                        if (!Directory.Exists(Shared.BASE_DATA_FOLDER))
                            break;
                        try
                        {
                            Directory.Delete(Shared.BASE_DATA_FOLDER, true);
                        }
                        catch (UnauthorizedAccessException ex) when (ex.Message.EndsWith(" is denied."))
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        break;
                    }
                }
                SetupInterface.AddNote("Settings files removed");
            }

            // Remove integration
            if (DoInstallServer == false)
            {
                // If any test type is integrated, all three are disintegrated.
                if (BestPractice.IsIntegrated(SolsaRix.Test.TypeEnum.ECG, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH) || BestPractice.IsIntegrated(SolsaRix.Test.TypeEnum.Spirometry, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH) || BestPractice.IsIntegrated(SolsaRix.Test.TypeEnum.BP, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH))
                {
                    SetupInterface.UpdateStep("Removing Best Practice integration", null);
                    BestPractice.Disintegrate(SolsaRix.Test.TypeEnum.ECG, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                    BestPractice.Disintegrate(SolsaRix.Test.TypeEnum.Spirometry, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                    BestPractice.Disintegrate(SolsaRix.Test.TypeEnum.BP, VALRARIX.Server.Settings.BESTPRACTICE_INTEGRATION_PATH);
                    SetupInterface.AddNote("Removed Best Practice integration");
                }
                if (Renmera.IsIntegrated(VALRARIX.Server.Settings.RENMERA_BACKGROUND_PATH, null, null))
                {
                    SetupInterface.UpdateStep("Removing Renmera Integration", null);
                    Renmera.DisintegrateBackground(VALRARIX.Server.Settings.RENMERA_BACKGROUND_PATH);
                    SetupInterface.AddNote("Removed Renmera integration");
                }
                SetupInterface.FinishStep("Removed integration components", true);
            }

            // Turns off the client's automatic start before its shortcuts are removed.
            if (DoInstallClient == false)
                VALRARIX.Client.Settings.SetupStartup(false, VALRARIX.Client.Settings.AutoStartSoftwareEnum.No);

            // Start menu shortcuts
            if (DoInstallClient == false)
            {
                SetupInterface.UpdateStep("Removing EvlaLor shortcuts", null);
                RemoveShortcuts("VALRARIX Client");
                SetupInterface.AddNote("Removed EvlaLor shortcuts");
            }

            if (DoInstallServer == false)
            {
                SetupInterface.UpdateStep("Removing VALRARIXServer shortcuts", null);
                RemoveShortcuts("VALRARIX Server");
                SetupInterface.AddNote("Removed VALRARIXServer shortcuts");
            }

            if (uninstallOnWhole && Directory.Exists(Shared.START_MENU_FOLDER))
                Directory.Delete(Shared.START_MENU_FOLDER, true);
            SetupInterface.AddNote("Removed shortcuts");

            if (uninstallOnWhole)
            {
                SetupInterface.UpdateStep("Removing from registry", null);
                RemoveFromRegistry();
            }
            
            // Partial uninstall clears the integration flags for the removed components, provided
            // the base data folder still exists to hold them. A whole uninstall instead schedules
            // the program folder deletion in RunBeforeExit.
            if (!uninstallOnWhole && Directory.Exists(Shared.BASE_DATA_FOLDER))
            {
                if (DoInstallClient == false)
                    Shared.IsClientIntegrated = false;
                if (DoInstallServer == false)
                    Shared.IsServerIntegrated = false;
            }
            else if (uninstallOnWhole)
                DoSelfDelete = true;
            SetupInterface.FinishStep("Finalised Uninstall", true);
        }

        /// <summary>
        /// Decides what the run does, announces the steps, runs the install and/or uninstall, and
        /// always waits for the interface to conclude. Exceptions are shown and logged through the
        /// interface rather than rethrown, so Main's catch never sees them.
        /// </summary>
        private static void PerformSetup()
        {
            try
            {
                bool clientIsCurrentlyIntegrated = Shared.IsClientIntegrated;
                bool serverIsCurrentlyIntegrated = Shared.IsServerIntegrated;
                // A component already integrated but not named on the command line is reinstalled,
                // which makes an unflagged silent run a repair or update.
                if ((!DoInstallClient.HasValue) && (clientIsCurrentlyIntegrated))
                    DoInstallClient = true;
                if ((!DoInstallServer.HasValue) && (serverIsCurrentlyIntegrated))
                    DoInstallServer = true;
                if (UIState == Shared.UISetupStateEnum.Normal)
                {
                    // From a package folder, an integrated component's box is passed false as the
                    // third argument, while a non-integrated one gets true. From the program
                    // folder, both get true.
                    SetupInclusion clientInclusion = new SetupInclusion("Client component", clientIsCurrentlyIntegrated, IsRunningFromProgramFolder || !clientIsCurrentlyIntegrated);
                    SetupInclusion serverInclusion = new SetupInclusion("Server component", serverIsCurrentlyIntegrated, IsRunningFromProgramFolder || !serverIsCurrentlyIntegrated);
                    string inclusionsQuestion;
                    if (IsRunningFromProgramFolder)
                        inclusionsQuestion = "Please tick items you want to install, and untick items you want to uninstall";
                    else
                        inclusionsQuestion = "Please tick items you want to install";
                    string doDeleteQuestion;
                    do
                    {
                        SetupInterface.SetInclusions(inclusionsQuestion, clientInclusion, serverInclusion);
                        // A box that was never integrated and is left unticked keeps its earlier
                        // value, usually null, so it is neither installed nor uninstalled.
                        if (clientInclusion.IsIncluded || clientIsCurrentlyIntegrated)
                            DoInstallClient = clientInclusion.IsIncluded;
                        if (serverInclusion.IsIncluded || serverIsCurrentlyIntegrated)
                            DoInstallServer = serverInclusion.IsIncluded;
                        // No removal was chosen, so no confirmation is needed. Otherwise the user
                        // must confirm, and answering No shows the choices again.
                        if (DoInstallClient != false && DoInstallServer != false)
                            break;
                        doDeleteQuestion = "Are you sure you want to delete {0}?";
                        if (DoInstallClient == false && DoInstallServer == false)
                            doDeleteQuestion = string.Format(doDeleteQuestion, "VALRARIX Client and VALRARIX Server");
                        else if (DoInstallClient == false)
                            doDeleteQuestion = string.Format(doDeleteQuestion, "VALRARIX Client");
                        else if (DoInstallServer == false)
                            doDeleteQuestion = string.Format(doDeleteQuestion, "VALRARIX Server");
                    }
                    while (DialogResult.Yes != MessageBox.Show(SetupInterface as Form, doDeleteQuestion, "Uninstall?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning));
                    if (!DoInstallClient.HasValue && !DoInstallServer.HasValue && DialogResult.Yes == MessageBox.Show(SetupInterface as Form, "Are you sure you want to cancel the install?", "Cancel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                    {
                        SetupInterface.FinishStep("Installation was cancelled", true);
                        return;
                    }
                }
                // With neither component chosen, the run ends as cancelled. This covers unflagged
                // Silent or responder runs with nothing integrated.
                if (!DoInstallClient.HasValue && !DoInstallServer.HasValue)
                {
                    SetupInterface.FinishStep("Installation was cancelled", true);
                    return;
                }
                // The step names feed SetSteps and follow the same order as the phases inside
                // PerformInstall and PerformUninstall.
                List<string> steps = new List<string>();
                if ((IsInstall))
                {
                    steps.Add("Confirm prerequisites");
                    steps.Add("Creating local database");
                    steps.Add("Create program files and folders");
                    if (DoInstallServer == true)
                        steps.Add("Integrate with EMRs");
                    steps.Add("Finalise install");
                }
                if ((IsUninstall))
                {
                    steps.Add("Remove file and registry settings");
                    steps.Add("Remove integration components");
                    steps.Add("Finalise uninstall");
                }

                SetupInterface.SetSteps(steps.ToArray());

                if ((IsInstall))
                    PerformInstall();
                if ((IsUninstall))
                    PerformUninstall();
            }
            catch (Exception e)
            {
                // A thread abort from the user closing the form is only noted, and no failed step
                // is recorded.
                if (e is ThreadAbortException)
                    SetupInterface.AddNote("User closed the setup");
                else
                {
                    if (Shared.IsDiagnostic && (UIState != Shared.UISetupStateEnum.Silent))
                        SetupInterface.ShowMessage(e.ToString().Replace("{", "{{").Replace("}", "}}"));
                    SetupInterface.AddNote(e.ToString().Replace("{", "{{").Replace("}", "}}"));
                    SetupInterface.FinishStep("Exception occurred", false);
                }
            }
            finally
            {
                // Blocks until the interface concludes, even after an exception, so the user sees
                // the final state before RunBeforeExit disposes it.
                SetupInterface.ConcludeAsync().Wait();
            }
        }

        /// <summary>
        /// Requests a stop without waiting for the service to reach Stopped. A service that does
        /// not exist raises InvalidOperationException, which makes this a no-op.
        /// </summary>
        private static void StopService(string serviceName)
        {
            using (ServiceController SC = new ServiceController(serviceName))
            {
                try
                {
                    if (SC.Status != ServiceControllerStatus.Stopped)
                        SC.Stop();
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true when the service does not exist. Otherwise it requests a stop and deletes
        /// the service with sc.exe, returning true only if sc.exe exits with 0.
        /// </summary>
        private static bool UninstallService(string serviceName)
        {
            using (ServiceController SC = new ServiceController(serviceName))
            {
                try
                {
                    if (SC.Status != ServiceControllerStatus.Stopped)
                        SC.Stop();
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            }
            using (Process P = new Process())
            {
                P.StartInfo = new ProcessStartInfo(Path.Combine(E.SystemDirectory, "sc.exe"), "delete " + serviceName);
                P.Start();
                P.WaitForExit();
                return P.ExitCode == 0;
            }
        }

        private static bool InstallService(string serviceName, string displayName, string servicePath)
        {
            // Starting first means an existing service is simply restarted. Only the "not found"
            // message leads to creating the service.
            try
            {
                Misc.StartService(serviceName);
            }
            catch (InvalidOperationException Ex)
            {
                if (!Ex.Message.Contains(" was not found on computer"))
                {
                    SetupInterface.AddNote(Ex.Message);
                    return false;
                }
                // A newly created service is started once more and the method returns here, so the
                // reset settings below apply only to a service that already existed.
                Misc.InstallService(serviceName, displayName, servicePath);
                try
                {
                    Misc.StartService(serviceName);
                }
                catch (Exception Ex2) when (Ex2 is InvalidOperationException || Ex2 is Win32Exception)
                {
                    SetupInterface.AddNote(Ex2.Message);
                    return false;
                }
                return true;
            }
            catch (Win32Exception Ex)
            {
                SetupInterface.AddNote(Ex.Message);
                return false;
            }
            // Reached only after the first start succeeded.
            Misc.ModifyServiceAutomaticResetSettings(serviceName, true);
            return true;
        }
    }
}
