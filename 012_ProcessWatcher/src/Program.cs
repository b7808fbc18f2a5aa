/*
 * Launches a separate watcher executable that waits for a given process to end and then signals a
 * named event. Start runs in the caller: it validates its inputs and passes the watched process's
 * id, start-time ticks and event name to Misc.CopyAcrossAndExecute, along with the watcher's
 * executable, library and symbol file names. Main runs in the launched watcher. It expects those
 * three arguments in that order, waits on the process they identify, and then calls Notify to set
 * the event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BobsMethods;

namespace ProcessWatcher
{
    public class Program
    {
        /// <summary>
        /// Base file name shared by the watcher's .exe and .pdb entries below.
        /// </summary>
        private const string PROCESS_WATCHER_NAME = "SeldeZa";

        public static bool Start(Process processToWatch, string directorytoWatchFrom, string notificationEventName)
        {
            if (processToWatch == null)
                throw new ArgumentNullException(nameof(processToWatch));
            if (string.IsNullOrWhiteSpace(directorytoWatchFrom))
                throw Misc.GetArgNoContentException(nameof(directorytoWatchFrom), directorytoWatchFrom);
            if (string.IsNullOrWhiteSpace(notificationEventName))
                throw Misc.GetArgNoContentException(nameof(notificationEventName), notificationEventName);
            if (!Directory.Exists(directorytoWatchFrom))
                throw new DirectoryNotFoundException("Expected directory (given by " + nameof(directorytoWatchFrom) + " to exist");

            // The running executable's directory is the source directory handed to the copy step.
            string assemblyDirectory;
            using (var proc = Process.GetCurrentProcess())
                assemblyDirectory = Path.GetDirectoryName(proc.MainModule.FileName);

            string args = string.Empty;
            // Argument order matters: Main reads index 0 as the process id, index 1 as the ticks
            // and index 2 as the event name.
            Misc.AddToArgsString(ref args,
                processToWatch.Id.ToString(),
                processToWatch.StartTime.Ticks.ToString(),
                notificationEventName
            );

            using (var proc = Misc.CopyAcrossAndExecute(assemblyDirectory, directorytoWatchFrom, new[]
                {
                    PROCESS_WATCHER_NAME + ".exe", "BobsMethods.dll"
                }, new[]
                {
                    PROCESS_WATCHER_NAME + ".pdb", "BobsMethods.pdb"
                }, PROCESS_WATCHER_NAME + ".exe",
                x => { x.StartInfo.Arguments = args; },
                Path.Combine(assemblyDirectory, PROCESS_WATCHER_NAME + ".exe")
            ))
            {
                // False is returned only when the copy-and-execute call yields null. Disposing the
                // Process object releases its handle but does not end the launched watcher.
                if (proc == null) return false;
            }

            return true;
        }

        private static void Notify(string name)
        {
            EventWaitHandle evHandle = null;
            try
            {
                // TryOpenExisting returns false when no event has that name, so nothing is created
                // or set in that case.
                if (EventWaitHandle.TryOpenExisting(name, out evHandle))
                    evHandle.Set();
            }
            finally
            {
                // Closed in finally so the handle is released even if Set throws.
                evHandle?.Close();
            }
        }

        private static void Main(string[] args)
        {
            try
            {
                // Any other argument count ends the watcher without notifying.
                if (args.Length != 3) return;

                //index 0 is process id
                //index 1 is ticks
                if (Misc.GetProcess(args[0], args[1]) is Process proc)
                    proc.WaitForExit();

                //Notifying using index 2, which is the name of the event that needs notifying.
                Notify(args[2]);
            }
            catch { }
        }
    }
}
