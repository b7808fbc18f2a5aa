/*
 * Starts EvlaLor.exe from Shared.PROGRAM_FOLDER once the user session is available, passing along
 * any text given with "-a". Main reads the switches, refuses any other executable name, and
 * registers a force-close callback. It then blocks in WaitUntilUnlocked, which subscribes to
 * session-switch events and waits on a manual-reset event. SystemEvents_SessionSwitch sets that
 * event when a logon, unlock or connect arrives, and the static flag lets only one event set it
 * per wait. RunBeforeExit does the cleanup on both the normal and the force-close path.
 */
using BobsMethods;
using VALRARIX;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace VALRARIXSleepRestarter
{
    class Program
    {
        /// <summary>
        /// Used as an Aggregate step that joins items with single spaces: "" then "-p" gives "-p",
        /// then "EvlaLor.exe" gives "-p EvlaLor.exe".
        /// </summary>
        private static string AggregateConcat(string previous, string now)
        {
            if (previous.Length > 0)
                previous += ' ';

            return previous + now;
        }

        /// <summary>
        /// Errors here are reported rather than thrown, so a failure in Main's finally does not
        /// replace the exception Main is already propagating.
        /// </summary>
        private static void RunBeforeExit()
        {
            try
            {
                Shared.UnwatchOnForceClosing();
                Shared.LoggingNote(ELogLevel.INFO, "VALRARIXSleepRestarter.exe ended with {0}", Environment.ExitCode);
                Shared.FlushLogger();
            }
            catch (Exception ex)
            {
                Shared.ReportError(ex);
            }
        }

        static EventWaitHandle WaitLogin;
        /// <summary>
        /// 0 means the event has not yet been set for the current wait; the handler swaps in 1 so
        /// later matching events do nothing.
        /// </summary>
        static int SystemEvents_SessionSwitch_Lock;
        /// <summary>
        /// When exitIfAlreadyUnlocked is false, this waits for the next matching session event even
        /// if the session is already unlocked.
        /// </summary>
        static void WaitUntilUnlocked(bool exitIfAlreadyUnlocked)
        {
            // Reset before subscribing, so a flag left at 1 by an earlier wait does not make the
            // handler ignore this one.
            Interlocked.Exchange(ref SystemEvents_SessionSwitch_Lock, 0);
            if (!exitIfAlreadyUnlocked || Misc.IsLockedOut())
            {
                {
                    try
                    {
                        WaitLogin = new(false, EventResetMode.ManualReset);
                        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

                        // Checked again after subscribing: an unlock that happened before the
                        // handler was attached is seen here instead of leaving WaitOne blocked.
                        if (!exitIfAlreadyUnlocked || Misc.IsLockedOut())
                        {
                            Shared.LoggingNote(ELogLevel.DEBUG, "VALRARIXSleepRestarter waits");
                            WaitLogin.WaitOne();
                        }
                    }
                    finally
                    {
                        SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                        WaitLogin?.Dispose();
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            // Returns before the try block, so RunBeforeExit does not run on this path.
            if (Shared.IsSetupLocked)
                return;

            try
            {
                Shared.LoggingNote(ELogLevel.DEBUG, "VALRARIXSleepRestarter starts(" + args.Aggregate(string.Empty, AggregateConcat) + ')');

                if (args.Length == 0)
                {
                    Shared.LoggingNote(ELogLevel.WARN, "No arguments");
                    return;
                }

                string processName = default;
                bool watchNow = false;
                string processArguments = string.Empty;

                // Unknown switches are ignored, "-a" or "-p" as the last argument is ignored, and
                // a repeated switch keeps its last value.
                for (int at = 0; at < args.Length; at++)
                {
                    if (Equals(args[at], "-l"))
                    {
                        watchNow = true;
                    }
                    else if (Equals(args[at], "-a") && at + 1 < args.Length)
                    {
                        processArguments = args[++at];
                    }
                    else if (Equals(args[at], "-p") && at + 1 < args.Length)
                    {
                        processName = args[++at];
                    }
                }

                // Only EvlaLor.exe may be started, whatever the case; a missing "-p" leaves
                // processName null and also ends here.
                if (!string.Equals(processName, "EvlaLor.exe", StringComparison.OrdinalIgnoreCase))
                {
                    Shared.LoggingNote(ELogLevel.WARN, "VALRARIXSleepRestarter attempted for unexpected executable");
                    return;
                }

                // A forced close still logs and flushes, then exits with code 0.
                Shared.WatchOnForceClosing(() =>
                {
                    RunBeforeExit();
                    Environment.Exit(0);
                });

                // Without "-l", this returns at once unless Misc.IsLockedOut reports a locked
                // session.
                WaitUntilUnlocked(!watchNow);

                string processExe = Path.Combine(Shared.PROGRAM_FOLDER, processName);

                string _0 = string.Empty;
                if (processArguments.Length > 0)
                    _0 = "\n\t" + processArguments;

                Shared.LoggingNote(ELogLevel.DEBUG, "VALRARIXSleepRestarter starts process\n\t" + processExe + _0);

                // Disposing the Process object only releases this program's handle; the started
                // program keeps running.
                using (Process process = new())
                {
                    process.StartInfo.FileName = processExe;

                    if (processArguments.Length > 0)
                        process.StartInfo.Arguments = processArguments;

                    process.Start();
                }
            }
            finally
            {
                RunBeforeExit();
            }
        }

        private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            Shared.LoggingNote(ELogLevel.DEBUG, $"SystemEvents_SessionSwitch({e.Reason})");
            try
            {
                // Other reasons, such as lock or disconnect, do not end the wait.
                if (e.Reason == SessionSwitchReason.ConsoleConnect || e.Reason == SessionSwitchReason.RemoteConnect || e.Reason == SessionSwitchReason.SessionLogon || e.Reason == SessionSwitchReason.SessionUnlock)
                {
                    // Exchange returns the previous value, so only the first matching event in a
                    // wait reaches Set.
                    if (Interlocked.Exchange(ref SystemEvents_SessionSwitch_Lock, 1) == 1)
                        return;

                    Shared.LoggingNote(ELogLevel.DEBUG, $"SystemEvents_SessionSwitch sets WaitLogin event");
                    WaitLogin.Set();
                }
            }
            catch (Exception ex)
            {
                Shared.ReportError(ex, exitProgram: true);
            }
        }
    }
}
