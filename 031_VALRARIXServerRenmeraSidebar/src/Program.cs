/*
 * Runs a Windows Forms app whose window is a Background form. If setup is locked it exits at once.
 * Otherwise it installs process-wide and UI-thread exception handlers, applies shared settings,
 * starts the update check, creates the shared Renmera integration and runs the message loop. A
 * normal close, a forced close, an unhandled exception or a UI-thread exception that ends the loop
 * all reach RunBeforeExit, which logs the exit code and flushes the log.
 */
using VALRARIX;
using System;
using System.Windows.Forms;
using OldShared = global::VALRARIX.Shared;


namespace VALRARIX.Server.RenmeraSidebar
{
    public static class Program
    {
        public static RenmeraIntegration Integration;

        /// <summary>
        /// Only the first two cleanup steps are wrapped, so a failure in either still lets the
        /// logging and flush that follow run.
        /// </summary>
        static void RunBeforeExit()
        {
            try { Settings.CloseSplashAsync(); }
            catch { }
            try { OldShared.UnwatchOnForceClosing(); }
            catch { }
            Application.ThreadException -= HandleThreadException;
            OldShared.LoggingNote(OldShared.LogLevelEnum.Info, $"JalvoZo.exe closed with {Environment.ExitCode}");
            OldShared.FlushLogger();
        }

        static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The exit code is set before reporting, so RunBeforeExit logs 1 and Environment.Exit
            // uses 1 even if reporting throws.
            Environment.ExitCode = 1;
            try { OldShared.ReportError((Exception) e.ExceptionObject, true); }
            finally
            {
                // The nested finally blocks make Environment.Exit run even when reporting or
                // cleanup throws.
                try { RunBeforeExit();}
                finally { Environment.Exit(Environment.ExitCode); }
            }
        }

        static void HandleThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Environment.ExitCode = 1;
            try { OldShared.ReportError(e.Exception, true); }
            catch { }

            // Ending the message loop returns control to Main after Application.Run, which then
            // calls RunBeforeExit and logs exit code 1.
            Application.Exit();
        }

        [STAThread]
        static void Main()
        {
            if (OldShared.IsSetupLocked) return;
            // Handlers are attached before any setup work, so failures during startup are reported
            // too.
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
            Application.ThreadException += HandleThreadException;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings.SetSharedProperties();

            OldShared.WarnIfUpdateIssue();

            OldShared.LoggingNote(OldShared.LogLevelEnum.Info, false, "JalvoZo.exe starts (" + OldShared.CurrentVersion + ")");
            OldShared.WatchOnForceClosing(() =>
            {
                RunBeforeExit();
                Environment.Exit(0);
            });
            OldShared.StartUpdate(true);
            Integration = new RenmeraIntegration();

            
            Application.Run(new Background());
            RunBeforeExit();
        }


    }
}
