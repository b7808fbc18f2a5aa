using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// The Misc helpers of the suite's small programs: the process restarter (005), service
    /// responder (007), process watcher (012), force closure (020) and setup (032).
    /// </summary>
    public static partial class Misc
    {
        #region Messages and arguments

        /// <summary>
        /// Tells the user something in an informational message box (string.Format of format and
        /// args). A plain Windows message box, so it may be called from any thread.
        /// </summary>
        public static void Note(string format, params object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Win32.MessageBox(IntPtr.Zero, text, "Note", Win32.MessageBoxType.Ok | Win32.MessageBoxType.InformationIcon | Win32.MessageBoxType.Topmost);
        }

        /// <summary>
        /// The exception for an argument without content: ArgumentNullException for null,
        /// otherwise ArgumentException (empty or white space). The caller throws it.
        /// </summary>
        public static Exception GetArgNoContentException(string paramName, string value)
        {
            if (value == null)
                return new ArgumentNullException(paramName);
            return new ArgumentException("Must have content", paramName);
        }

        /// <summary>
        /// Throws GetArgNoContentException's exception when value is null, empty or white space.
        /// </summary>
        public static void CheckArgHasContent(string paramName, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw GetArgNoContentException(paramName, value);
        }

        /// <summary>
        /// Splits a command line written by AddToArgsString into at most maxParts items (by the
        /// CommandLineToArgvW rules): the last item is the rest of the line as it stands. For
        /// example "EvlaLor.exe -m -x" in 2 parts gives "EvlaLor.exe" and "-m -x".
        /// </summary>
        public static string[] GetArgsFromString(this string args, int maxParts)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
            if (maxParts < 1) throw new ArgumentOutOfRangeException(nameof(maxParts));
            var parts = new List<string>();
            int at = 0;
            while (true)
            {
                while (at < args.Length && char.IsWhiteSpace(args[at]))
                    at++;
                if (at >= args.Length)
                    break;
                if (parts.Count == maxParts - 1)
                {
                    parts.Add(args.Substring(at));
                    break;
                }
                var item = new StringBuilder();
                bool quoted = false;
                while (at < args.Length && (quoted || !char.IsWhiteSpace(args[at])))
                {
                    int backslashes = 0;
                    while (at < args.Length && args[at] == '\\')
                    {
                        backslashes++;
                        at++;
                    }
                    if (at < args.Length && args[at] == '"')
                    {
                        // 2n backslashes before a quote are n backslashes and the quote toggles
                        // quoting; 2n+1 are n backslashes and a literal quote.
                        item.Append('\\', backslashes / 2);
                        if (backslashes % 2 == 1)
                            item.Append('"');
                        else
                            quoted = !quoted;
                        at++;
                    }
                    else
                    {
                        item.Append('\\', backslashes);
                        if (backslashes == 0 && at < args.Length)
                            item.Append(args[at++]);
                    }
                }
                parts.Add(item.ToString());
            }
            return parts.ToArray();
        }

        #endregion

        #region Processes and users

        /// <summary>
        /// Whether this process runs with administrator rights (elevated under UAC).
        /// </summary>
        public static bool IsCurrentUserAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The running process with that id that started at that time (DateTime ticks), so a
        /// later process that reuses the id is not taken for it; null when it has ended. The
        /// times match to within a second: where the system keeps start times in clock ticks
        /// since boot (Linux), each process works them out with a slightly different result.
        /// </summary>
        public static Process GetProcess(string processId, string startTimeTicks)
        {
            int id = int.Parse(processId);
            long ticks = long.Parse(startTimeTicks);
            Process process;
            try
            {
                process = Process.GetProcessById(id);
            }
            catch (ArgumentException)
            {
                return null;
            }
            try
            {
                if (!process.HasExited && Math.Abs(process.StartTime.Ticks - ticks) < TimeSpan.TicksPerSecond)
                    return process;
            }
            catch (InvalidOperationException) { } // ended meanwhile
            process.Dispose();
            return null;
        }

        /// <summary>
        /// The full path of the process's executable.
        /// </summary>
        public static string GetProcessFilePath(this Process process) => process.MainModule.FileName;

        /// <summary>
        /// Copies a program's files from sourceDir into destDir and starts the copy there, so the
        /// program keeps running while its source folder is replaced. Essential files must exist;
        /// optional ones (symbols) are copied when present and otherwise removed from destDir. The
        /// files are copied only when destDir's executable differs from sourceExePath (size or
        /// time written), so a copy that is already running is left as it is. configure sets up
        /// the process (arguments, events) before it starts. Returns the started process, or null
        /// when it did not start.
        /// </summary>
        public static Process CopyAcrossAndExecute(string sourceDir, string destDir, string[] essentialFiles, string[] optionalFiles, string exeName, Action<Process> configure, string sourceExePath)
        {
            string destExePath = Path.Combine(destDir, exeName);
            var source = new FileInfo(sourceExePath);
            var dest = new FileInfo(destExePath);
            if (!dest.Exists || dest.Length != source.Length || dest.LastWriteTimeUtc != source.LastWriteTimeUtc)
            {
                foreach (string file in essentialFiles)
                    File.Copy(Path.Combine(sourceDir, file), Path.Combine(destDir, file), true);
                foreach (string file in optionalFiles)
                {
                    string from = Path.Combine(sourceDir, file), to = Path.Combine(destDir, file);
                    if (File.Exists(from))
                        File.Copy(from, to, true);
                    else if (File.Exists(to))
                        File.Delete(to);
                }
            }
            var process = new Process();
            process.StartInfo.FileName = destExePath;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = destDir;
            configure?.Invoke(process);
            if (process.Start())
                return process;
            process.Dispose();
            return null;
        }

        #endregion
    }
}
