using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using BobsMethods;

namespace VALRARIX
{
    public static partial class Shared
    {
        #region Setup lock and forced closing

        private const string SETUP_LOCK_NAME = @"Global\ValrarixSetupLock";
        private const string FORCE_CLOSING_EVENT = "ForceClosing";
        private const int CLOSING_POLL_INTERVAL = 100;

        /// <summary>
        /// The programs that setup closes before it runs. The updater is left out: it starts
        /// setup and ends on its own.
        /// </summary>
        private static readonly string[] CLOSABLE_PROGRAMS = { "EvlaLor", "VALRARIXServer", "LORVEMEX", "VALRARIXSleepRestarter", "VALRARIXRenmeraSidebar" };

        /// <summary>
        /// True while setup holds its lock: the semaphore exists and its one slot is taken (as
        /// 005's copy). Programs do not start then.
        /// </summary>
        public static bool IsSetupLocked
        {
            get
            {
                if (!Semaphore.TryOpenExisting(SETUP_LOCK_NAME, out Semaphore s))
                    return false;
                try
                {
                    if (s.WaitOne(0))
                    {
                        s.Release();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    s.Close();
                }
            }
        }

        /// <summary>
        /// Takes the setup lock (whose semaphore the caller keeps open, and releases when done)
        /// and asks every watching program to close. True when the lock is held and those
        /// programs have ended within the timeout; otherwise the lock is given back.
        /// </summary>
        /// <param name="integratingClient">Setup will install the client. (Restarting the
        /// client afterwards, 005's ProcessRestarter, is not started from here.)</param>
        public static bool ObtainSetupLock(int timeoutMs, bool integratingClient = false)
        {
            Stopwatch waited = Stopwatch.StartNew();
            using (var setupLock = new Semaphore(1, 1, SETUP_LOCK_NAME, out _, DesiredSemaphoreSecurity))
            {
                if (!setupLock.WaitOne(timeoutMs))
                    return false;
                LoggingNote(2, "Setup lock taken; asking VALRARIX programs to close");
                using (EventWaitHandle forceClosing = GetGlobalEvent(FORCE_CLOSING_EVENT))
                {
                    forceClosing.Set();
                    try
                    {
                        while (CLOSABLE_PROGRAMS.Any(IsVALRARIXProcessOpen))
                        {
                            if (waited.ElapsedMilliseconds >= timeoutMs)
                            {
                                LoggingNote(2, "VALRARIX programs did not close in time");
                                setupLock.Release();
                                return false;
                            }
                            Thread.Sleep(CLOSING_POLL_INTERVAL);
                        }
                    }
                    finally
                    {
                        forceClosing.Reset();
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Set once this program has been asked to close for setup.
        /// </summary>
        public static bool ForcedClosingFlag { get; private set; }

        private static readonly object ForceClosingLock = new object();
        private static EventWaitHandle ForceClosingEvent;
        private static RegisteredWaitHandle ForceClosingWait;

        /// <summary>
        /// Runs onForceClose once when setup asks the suite's programs to close; on the
        /// synchronization context of the caller (the UI thread) when it has one.
        /// </summary>
        public static void WatchOnForceClosing(Action onForceClose)
        {
            if (onForceClose == null) throw new ArgumentNullException(nameof(onForceClose));
            SynchronizationContext context = SynchronizationContext.Current;
            lock (ForceClosingLock)
            {
                UnwatchOnForceClosing();
                ForceClosingEvent = GetGlobalEvent(FORCE_CLOSING_EVENT);
                ForceClosingWait = ThreadPool.RegisterWaitForSingleObject(ForceClosingEvent, (state, timedOut) =>
                {
                    ForcedClosingFlag = true;
                    LoggingNote(2, "Closing because setup asked");
                    if (context != null)
                        context.Post(_ => onForceClose(), null);
                    else
                        onForceClose();
                }, null, Timeout.Infinite, true);
            }
        }

        public static void UnwatchOnForceClosing()
        {
            lock (ForceClosingLock)
            {
                ForceClosingWait?.Unregister(null);
                ForceClosingWait = null;
                ForceClosingEvent?.Dispose();
                ForceClosingEvent = null;
            }
        }

        /// <summary>
        /// Whether a program of that name (without ".exe") runs, other than this process.
        /// </summary>
        public static bool IsVALRARIXProcessOpen(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            try
            {
                using (Process current = Process.GetCurrentProcess())
                    return processes.Any(p => p.Id != current.Id);
            }
            finally
            {
                foreach (Process process in processes)
                    process.Dispose();
            }
        }

        #endregion

        #region Setup, update and service

        public enum UISetupStateEnum : byte
        {
            Normal,
            Silent,
            WithResponder,
            /// <summary>Silent, asked for through the service.</summary>
            ForcedSilence,
            /// <summary>Asked for through the service: the UI goes through the responder.</summary>
            ForcedUI
        }

        /// <summary>
        /// Starts the installed setup (or the given package) with the flags 032 reads. False when
        /// it could not be started.
        /// </summary>
        public static bool StartSetup(UISetupStateEnum state, string PathToSetup = null)
        {
            string args = string.Empty;
            if (state == UISetupStateEnum.Silent || state == UISetupStateEnum.ForcedSilence)
                Misc.AddToArgsString(ref args, "--silent");
            else if (state == UISetupStateEnum.WithResponder || state == UISetupStateEnum.ForcedUI)
                Misc.AddToArgsString(ref args, "--with-responder");
            // Setup needs an administrator; through the service it already runs as one.
            bool fromService = state == UISetupStateEnum.ForcedSilence || state == UISetupStateEnum.ForcedUI;
            var startInfo = new ProcessStartInfo(PathToSetup ?? SETUP_PATH, args)
            {
                UseShellExecute = !fromService,
                Verb = fromService ? string.Empty : "runas"
            };
            try
            {
                Process.Start(startInfo)?.Dispose();
                return true;
            }
            catch (Win32Exception ex)
            {
                LoggingNote(1, "Setup did not start: {0}", ex.Message);
                return false;
            }
        }

        public enum RunSetupPackageEnum : byte
        {
            /// <summary>Run the package once it is downloaded.</summary>
            Always,
            DoNotRun,
            /// <summary>Run it only if it was downloaded before.</summary>
            IfAlreadyDownloaded,
            /// <summary>Always when no other VALRARIX program is open, else DoNotRun.</summary>
            IfNothingRunning,
            Never
        }

        /// <summary>
        /// Starts VALRARIXUpdate.exe with the flags 019 reads.
        /// </summary>
        public static void StartUpdate(bool silent = true, RunSetupPackageEnum runSetupPackage = RunSetupPackageEnum.Always)
        {
            if (runSetupPackage == RunSetupPackageEnum.IfNothingRunning)
                runSetupPackage = CLOSABLE_PROGRAMS.Any(IsVALRARIXProcessOpen) ? RunSetupPackageEnum.DoNotRun : RunSetupPackageEnum.Always;
            string args = string.Empty;
            if (silent)
                Misc.AddToArgsString(ref args, "--silent");
            if (runSetupPackage == RunSetupPackageEnum.DoNotRun || runSetupPackage == RunSetupPackageEnum.Never)
                Misc.AddToArgsString(ref args, "--do-not-run-package");
            else if (runSetupPackage == RunSetupPackageEnum.IfAlreadyDownloaded)
                Misc.AddToArgsString(ref args, "--run-package-if-already-present");
            LoggingNote(3, "StartUpdate {0}", args);
            Process.Start(new ProcessStartInfo(UPDATE_PATH, args) { UseShellExecute = false })?.Dispose();
        }

        /// <summary>
        /// Whether the VALRARIX service runs. False when it is not installed, and where there is
        /// no service control manager (Mono).
        /// </summary>
        public static bool IsServiceRunning()
        {
            try
            {
                using (var service = new ServiceController(SERVICE_NAME))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (NotImplementedException)
            {
                return false;
            }
        }

        /// <summary>
        /// When the service is not running, asks the user (question) and starts it through the
        /// elevated ServiceStarter (030). True when the service runs or was started.
        /// </summary>
        public static bool OfferStartVALRARIXService(string question)
        {
            if (IsServiceRunning())
                return true;
            if (MessageBox.Show(question, "VALRARIX Service", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;
            try
            {
                using (Process starter = Process.Start(new ProcessStartInfo(SERVICE_STARTER_PATH) { UseShellExecute = true, Verb = "runas" }))
                {
                    starter.WaitForExit();
                    LoggingNote(3, "ServiceStarter ended with {0}", starter.ExitCode);
                    return starter.ExitCode == 0;
                }
            }
            catch (Win32Exception ex)
            {
                // Also the user refusing elevation.
                LoggingNote(2, "ServiceStarter did not start: {0}", ex.Message);
                return false;
            }
        }

        #endregion
    }
}
