using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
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

        #region Folders

        /// <summary>
        /// The folder's own name: "C:\a\b\" and "C:\a\b" give "b".
        /// </summary>
        public static string GetDirectoryNameFromDirectoryPath(string directoryPath) =>
            Path.GetFileName(directoryPath.TrimEnd('\\', '/'));

        /// <summary>
        /// Copies a folder with its files and sub-folders, replacing files of the same name.
        /// </summary>
        public static void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);
            foreach (string file in Directory.GetFiles(sourceDirectory))
                File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), true);
            foreach (string directory in Directory.GetDirectories(sourceDirectory))
                CopyDirectory(directory, Path.Combine(destinationDirectory, GetDirectoryNameFromDirectoryPath(directory)));
        }

        #endregion

        #region Windows services

        private const int SERVICE_START_TIMEOUT = 30000;

        /// <summary>
        /// Starts the service unless it runs, and waits until it does. A service that is not
        /// installed throws the InvalidOperationException that says it "was not found on
        /// computer"; one that cannot start throws InvalidOperationException or Win32Exception.
        /// </summary>
        public static void StartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status == ServiceControllerStatus.Running)
                    return;
                if (service.Status != ServiceControllerStatus.StartPending)
                    service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(SERVICE_START_TIMEOUT));
            }
        }

        /// <summary>
        /// Runs sc.exe; a failure throws Win32Exception with its exit code.
        /// </summary>
        private static void RunServiceControl(string args)
        {
            using (var sc = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                sc.WaitForExit();
                if (sc.ExitCode != 0)
                    throw new Win32Exception(sc.ExitCode, "sc.exe " + args + " failed with " + sc.ExitCode);
            }
        }

        /// <summary>
        /// Installs the program as a service that starts with Windows.
        /// </summary>
        public static void InstallService(string serviceName, string displayName, string exePath)
        {
            string args = string.Empty;
            AddToArgsString(ref args, "create", serviceName, "binPath=", exePath, "DisplayName=", displayName, "start=", "auto");
            RunServiceControl(args);
        }

        /// <summary>
        /// What Windows does when the service fails: restart it after a minute (each time, the
        /// count reset daily), or nothing.
        /// </summary>
        public static void ModifyServiceAutomaticResetSettings(string serviceName, bool restartOnFailure)
        {
            string args = string.Empty;
            AddToArgsString(ref args, "failure", serviceName, "reset=", "86400", "actions=", restartOnFailure ? "restart/60000/restart/60000/restart/60000" : string.Empty);
            RunServiceControl(args);
        }

        #endregion
    }
}
