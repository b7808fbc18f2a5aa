/*
 * Detects an installed video consultation app through its per-user uninstall registry entry,
 * launches it, then waits for its main window and raises that window. IsInstalled records the
 * executable path that Start launches, and ExePath is assigned nowhere else, so Start relies on an
 * earlier successful IsInstalled call.
 */
using System;
using BobsMethods;
using System.Diagnostics;
using System.IO;

namespace VALRARIX.Client
{
    public static class Electron
    {
        const string REGISTRY_UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\coviu";
        static string ExePath = null;
        static bool _IsInstalled = false;
        /// <summary>
        /// Only a positive result is cached. A missing key, value or file returns false, and the
        /// registry is read again on the next call. The lookup uses the current-user hive in its
        /// 64-bit view.
        /// </summary>
        public static bool IsInstalled()
        {
            // Skip checking each time
            if (_IsInstalled)
                return true;

            // Get details
            using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
            {
                using (var rk = root.OpenSubKey(REGISTRY_UNINSTALL))
                {
                    if (rk != null)
                    {
                        var uninstallstring = (String)rk.GetValue("UninstallString");
                        if (uninstallstring == null)
                            return false;
                        // Keeps the shortest prefix ending in .exe, so an uninstall string such as
                        // C:\x\Update.exe --uninstall gives C:\x\Update.exe.
                        ExePath = System.Text.RegularExpressions.Regex.Match(uninstallstring, @"^.*?\.exe").Value;
                        if (ExePath == null || ExePath.Length == 0 || !File.Exists(ExePath))
                            return false;
                    }
                    _IsInstalled = rk != null;
                    return _IsInstalled;
                }
            }
        }

        static Process GetProcess()
        {
            Process[] processes = Process.GetProcessesByName("COVIU");
            for (Int32 i = 0; i < processes.Length; i++)
                if (processes[i].MainWindowHandle != IntPtr.Zero)
                    return processes[i];
            return null;
        }
        static bool IsOpen()
        {
            return Process.GetProcessesByName("COVIU").Length != 0;
        }
        public static bool Start()
        {
            // Any running process with that name counts as open, even one without a main window,
            // and in that case the window is not raised.
            if (IsOpen())
                return true;
            // Start process
            using (Process process = new Process())
            {
                process.StartInfo.FileName = ExePath;
                process.StartInfo.Arguments = "--processStart COVIU.exe";
                process.Start();
            }

            Process coviuProcess = null;
            Int32 waitedMs = 0;

            // Wait, "GetProcess" gets the main window
            coviuProcess = GetProcess();
            // Polls every 100 ms, with waitedMs counting elapsed milliseconds. After 14 sleeps, about 1.4
            // seconds, without a main window, Start returns false.
            while (coviuProcess == null || coviuProcess.MainWindowHandle == IntPtr.Zero)
            {
                // If we exceed the alloted time
                if (waitedMs >= 1400)
                    return false;
                waitedMs += 100;
                System.Threading.Thread.Sleep(100);
                coviuProcess = GetProcess();
            }

            // Put it in the front
            Win32.SetWindowPos(coviuProcess.MainWindowHandle, new IntPtr(-1), 0, 0, 0, 0, 67u);
            return true;
        }
    }
}
