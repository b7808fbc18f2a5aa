using BobsMethods;
using DeviceInterfaces;
using GDTInterface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;

namespace BraraTix.CPWSInterface
{
    /// <summary>
    /// Contains the extension methods for a CPWS test.
    /// </summary>
    public static class TestCPWSExtension
    {
        /// <summary>
        /// Closes the CPWS software gracefully, saving any new data.
        /// </summary>
        /// <param name="testCPWS">The test CPWS object.</param>
        public static void CloseSoftware(this ITestCPWS testCPWS)
        {
            // Closes the workstation process, first asking its main window to close and then
            // forcing it if needed.
            CPWS CPWS = testCPWS.SoftwareCPWS;
            CPWS.AddLog(LogType.Diagnostic, "CPWS CloseSoftware");
            // Nothing to do if the process has already exited; calling CloseMainWindow on an
            // exited process would throw.
            if (testCPWS.ProcessCPWS.HasExited)
            {
                return;
            }

            using (MiniSplashManager.Create(Properties.Resources.splashIcon, "CPWS closing. Please Wait...", false))
            {
                testCPWS.ProcessCPWS.CloseMainWindow();
                // The process gets 10 seconds to save and exit on its own. After that it is
                // killed, and any data not yet saved is lost.
                if (!testCPWS.ProcessCPWS.WaitForExit(10000))
                {
                    CPWS.AddLog(LogType.Diagnostic, "about to kill ProcessCPWS");
                    testCPWS.ProcessCPWS.Kill();
                }
            }
        }

        /// <summary>
        /// KeepOpenUntilFilesFound
        /// </summary>
        /// <param name="newReadGDT">A GDT object.</param>
        /// <returns>
        /// A Dictionary&lt;string, string&gt; object.
        /// </returns>
        /// <exception cref="Exception">PDF and/or XML was not found in time</exception>
        public static Dictionary<string, string> KeepOpenUntilFilesFound(this ITestCPWS testCPWS, GDTPatient newReadGDT)
        {
            // Polls for the PDF and XML report pair for up to about 30 seconds (60 checks, 500 ms
            // apart). It throws if either file is still missing at the end.
            CPWS CPWS = testCPWS.SoftwareCPWS;

            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS KeepOpenUntilFilesFound");
            }

            string testTypeCPWS = GetTestTypeCPWS(testCPWS.TestType);
            bool pdfFound = false;
            bool xmlFound = false;

            // The name must match the one the workstation writes, for example
            // "WelchAllynPDF_123_20240131093000_ECG.PDF" for ID 123, an ECG test and a collection
            // time of 31 Jan 2024 09:30:00.
            var pdfToFind = Path.Combine(CPWS.PDFOutputFolder, "WelchAllynPDF_" + newReadGDT.ID + "_"
                + newReadGDT.TestCollectionDateTime.ToString("yyyyMMddHHmmss") + "_" + testTypeCPWS + ".PDF");
            // This drops the last three characters, "PDF", and keeps the dot, so "...ECG.PDF"
            // becomes "...ECG.xml".
            var xmlToFind = pdfToFind.Substring(0, pdfToFind.Length - 3) + "xml";
            using (var splash = MiniSplashManager.Create(Properties.Resources.splashIcon, "Waiting for PDF...", false))
            {
                // Position 6 of the window's system menu is greyed out while waiting, so the user
                // cannot close the workstation before the reports are written. It is re-enabled
                // afterwards in the same block.
                var hMenu = Win32.GetSystemMenu((IntPtr)testCPWS.MainCPWSWindow.Current.NativeWindowHandle, false);
                Win32.EnableMenuItem(hMenu, 6, Win32.MF.BYPOSITION | Win32.MF.GRAYED); // C button, disable it
                Win32.DrawMenuBar(hMenu);

                if (IOManager.IsDiagnostic)
                {
                    CPWS.AddLog(LogType.Diagnostic, "CPWS disabled close button");
                }

                if (IOManager.IsDiagnostic)
                {
                    CPWS.AddLog(LogType.Diagnostic, "CPWS start pdf/xml search");
                }

                // Each flag stays true once its file has been seen, so the two files may appear in
                // either order and at different times.
                for (int i = 0; i < 60; i++)
                {
                    if (!pdfFound && File.Exists(pdfToFind))
                        pdfFound = true;
                    if (!xmlFound && File.Exists(xmlToFind))
                        xmlFound = true;

                    if (IOManager.IsDiagnostic)
                    {
                        CPWS.AddLog(LogType.Diagnostic, $"CPWS pdf/xml search attempt={i}, pdfFound={pdfFound}, xmlFound={xmlFound}");
                    }

                    if (pdfFound && xmlFound)
                        break;
                    else
                        Thread.Sleep(500);
                }

                if (IOManager.IsDiagnostic)
                {
                    CPWS.AddLog(LogType.Diagnostic, "CPWS finished pdf/xml search");
                }

                // This runs after the loop whether or not the files were found, so the close
                // button is never left disabled.
                Win32.EnableMenuItem(hMenu, 6, Win32.MF.BYPOSITION | Win32.MF.ENABLED); // C button, enable it
                Win32.DrawMenuBar(hMenu);

                if (IOManager.IsDiagnostic)
                {
                    CPWS.AddLog(LogType.Diagnostic, "CPWS re-enable close button");
                }
            }
            if (pdfFound && xmlFound)
            {
                if (IOManager.IsDiagnostic)
                {
                    CPWS.AddLog(LogType.Diagnostic, "CPWS pdf/xml were found");
                }

                return new Dictionary<string, string> { { "pdf", pdfToFind }, { "xml", xmlToFind } };
            }
            else
            {
                throw new Exception("PDF and/or XML was not found in time");
            }
        }

        /// <summary>
        /// Shows a little splash screen, to keep the user happy while CPWS is loading
        /// </summary>
        /// <param name="testCPWS"></param>
        public static void ShowSplash(this ITestCPWS testCPWS)
        {
            using (var splash = MiniSplashManager.Create(Properties.Resources.splashIcon, "Loading Software", false))
            {
                // Waits until the workstation is ready for input. The extra 300 ms keeps the
                // splash visible a little longer.
                testCPWS.ProcessCPWS.WaitForInputIdle();
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Gets the CPWS.
        /// </summary>
        /// <param name="testCPWS">The test CPWS.</param>
        public static void GetCPWS(this ITestCPWS testCPWS)
        {
            CPWS CPWS = testCPWS.SoftwareCPWS;

            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS GetCPWS");
            }

            // Blocks until an "mdw" process exists, with no time limit. If the workstation never
            // starts, this method never returns.
            testCPWS.ProcessCPWS = CPWS.GetProcess("mdw");
            while (testCPWS.ProcessCPWS is null)
            {
                testCPWS.ProcessCPWS = CPWS.GetProcess("mdw");
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Starts the GDT interface.
        /// </summary>
        /// <param name="testCPWS">The test CPWS.</param>
        public static void StartGDTInterface(this ITestCPWS testCPWS)
        {
            CPWS CPWS = testCPWS.SoftwareCPWS;

            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS StartGDTInterface");
            }

            // Any GDTInterface process that is already running is killed and a new one is started,
            // so each test always runs against a fresh instance.
            testCPWS.ProcessGDT = CPWS.GetProcess("GDTInterface");
            if (testCPWS.ProcessGDT is null)
            {
                createGDTProcess();
            }

            // we need a fresh copy of GDT Interface when running the test, because of CPWS weirdness
            else
            {
                testCPWS.ProcessGDT.Kill();
                // Short pause so the killed process can finish exiting before the new one starts.
                Thread.Sleep(500);
                createGDTProcess();
            }

            void createGDTProcess()
            {
                testCPWS.ProcessGDT = new Process();
                testCPWS.ProcessGDT.StartInfo.FileName = CPWS.GDTInterfaceRunPath;
                // The working directory is set to the executable's own folder, so paths it
                // resolves relative to that folder still work.
                testCPWS.ProcessGDT.StartInfo.WorkingDirectory = Path.GetDirectoryName(CPWS.GDTInterfaceRunPath);
                testCPWS.ProcessGDT.Start();
            }
        }

        /// <summary>
        /// Gets the test type CPWS.
        /// </summary>
        /// <param name="testType">Type of the test.</param>
        /// <returns>
        /// A string object.
        /// </returns>
        public static string GetTestTypeCPWS(TestTypeEnum testType)
        {
            // Gives the test-type suffix used in report file names. Test types other than these
            // three throw an ArgumentException.
            switch (testType)
            {
                case TestTypeEnum.ECG:
                    return "ECG";
                case TestTypeEnum.Spirometry:
                    return "Spiro";
                case TestTypeEnum.ABPM:
                    return "ABP";
                default:
                    throw new ArgumentException($"{testType} not recognised as a type in CPWS", nameof(testType));
            }
        }

        /// <summary>
        /// Creates the necessary directories.
        /// </summary>
        /// <param name="testCPWS">The test CPWS.</param>
        public static void CreateNecessaryDirectories(this ITestCPWS testCPWS)
        {
            CPWS CPWS = testCPWS.SoftwareCPWS;

            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS CreateNecessaryDirectories");
            }

            // The archive folder must exist before ArchivePreviousGDTFiles moves files into it.
            CreateAndCheckPermissions(CPWS.GDTFolder);
            CreateAndCheckPermissions(CPWS.GDTOutputFolder);
            CreateAndCheckPermissions(CPWS.GDTOutputArchiveFolder);
            CreateAndCheckPermissions(CPWS.PDFOutputFolder);
        }

        private static void CreateAndCheckPermissions(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            CheckPermissions(directoryPath);
        }

        /// <summary>
        /// Checks the permissions.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <exception cref="Exception">
        /// Folder {folder} does not have read permission
        /// or
        /// Folder {folder} does not have write permission
        /// </exception>
        public static void CheckPermissions(string folder)
        {
            // Checks read access by listing files and write access by creating and deleting
            // "test.txt" in the folder. Any failure is rethrown as a plain Exception with a
            // message, and the original cause is lost.
            try
            {
                Directory.GetFiles(folder, "*.*");
            }
            catch
            {
                throw new Exception("Folder " + folder + " does not have read permission");
            }
            try
            {
                var testFile = folder + "\\test.txt";
                using (var fs = new StreamWriter(testFile, false))
                {
                }

                // A failed delete is only logged. Another process watching the folder may already
                // have moved the file, and that is not a permission failure.
                try
                {
                    File.Delete(testFile);
                }
                catch
                {
                    CPWS.Instance.AddLog(LogType.Diagnostic, "Warning, CheckPermissions could not delete the file as it may have been moved");
                }
            }
            catch
            {
                throw new Exception("Folder " + folder + " does not have write permission");
            }
        }

        /// <summary>
        /// Archives the previous gdt files.
        /// </summary>
        /// <param name="testCPWS">The test CPWS.</param>
        /// <returns>
        /// A bool object.
        /// </returns>
        public static bool ArchivePreviousGDTFiles(this ITestCPWS testCPWS)
        {
            // Moves every file from the output folder into the archive, removes any stale input
            // GDT file and deletes the failed folder. Returns false, after logging, on the first
            // exception, so some steps may already have run by then.
            CPWS CPWS = testCPWS.SoftwareCPWS;

            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS ArchivePreviousGDTFiles");
            }

            try
            {
                // Note: We need to archive ALL GDT files (they have a plugin to stop the TSV_MASTER from doing this)
                ArchiveFromFolderWithPattern(CPWS.GDTOutputFolder, "*.*", CPWS.GDTOutputArchiveFolder);

                // Note: We need to delete any stale data already in the input folder (this might get created by the interface if the test ID doesn't match the software)
                if (File.Exists(CPWS.InputGDTPath))
                {
                    File.Delete(CPWS.InputGDTPath);
                }

                // remove the GDTFailedFolder. This is ok to do, as GDTFailedFolder doesn't contain any relavent data
                // we need to do this or CPWS might get confused and think the last thing it tried to do was fail
                if (Directory.Exists(CPWS.GDTFailedFolder))
                {
                    Directory.Delete(CPWS.GDTFailedFolder, recursive: true);
                }

                return true;
            }
            catch (Exception ex)
            {
                CPWS.AddLog(LogType.Diagnostic, $"CPWS error archiving gdt = '{ex}'");
                return false;
            }
        }

        /// <summary>
        /// Archives the files from folder with pattern.
        /// </summary>
        /// <param name="outputFolder">The output folder.</param>
        /// <param name="pattern">The pattern.</param>
        /// <param name="archiveFolder">The archive folder.</param>
        public static void ArchiveFromFolderWithPattern(string outputFolder, string pattern, string archiveFolder)
        {
            foreach (var filePath in Directory.GetFiles(outputFolder, pattern))
            {
                var date = new FileInfo(filePath).LastWriteTime;
                // The file's last-write time is added as a prefix. For example, "result.gdt"
                // written 31 Jan 2024 09:30:00 becomes "240131T093000result.gdt". Seconds
                // resolution means two files with the same name and the same second would collide,
                // and File.Move then throws.
                var archivePath = Path.Combine(archiveFolder, $"{date:yyMMddTHHmmss}" + Path.GetFileName(filePath));
                File.Move(filePath, archivePath);
            }
        }

        /// <summary>
        /// Archives the files from a single file name.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        /// <param name="archiveFolder">The archive folder.</param>
        /// <returns>
        /// The new file path, in the archive folder.
        /// </returns>
        public static string ArchiveFromFile(string outputPath, string archiveFolder)
        {
            // Uses the same naming rule as ArchiveFromFolderWithPattern. File.Move throws if the
            // target name already exists.
            var date = new FileInfo(outputPath).LastWriteTime;
            var archivePath = Path.Combine(archiveFolder, $"{date:yyMMddTHHmmss}" + Path.GetFileName(outputPath));
            File.Move(outputPath, archivePath);

            return archivePath;
        }

        /// <summary>
        /// In case CPWS gets confused, clear any files that were created more than 14 days ago.
        /// </summary>
        /// <param name="testCPWS">The test CPWS.</param>
        /// <returns>
        /// A bool object.
        /// </returns>
        public static bool ClearPreviousPDFFiles(this ITestCPWS testCPWS)
        {
            CPWS CPWS = testCPWS.SoftwareCPWS;

            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS ClearPreviousPDFFiles");
            }

            try
            {
                if (Directory.Exists(CPWS.PDFOutputFolder))
                {
                    foreach (var filePath in Directory.GetFiles(CPWS.PDFOutputFolder))
                    {
                        // Only files created before the start of the day 14 days ago are deleted.
                        // Newer reports stay, so a report the workstation is still writing is not
                        // removed.
                        if (new FileInfo(filePath).CreationTime < DateTime.Today.AddDays(-14))
                        {
                            File.Delete(filePath);
                        }
                    }
                }
                return true;
            }
            catch
            {
                // Any error, such as a locked file, stops the sweep and returns false. Files later
                // in the list are not looked at.
                return false;
            }
        }

        /// <summary>
        /// Brings the CPWS application to front.
        /// </summary>
        /// <param name="testCPWS">The test CPWS.</param>
        /// <param name="processCPWS">The process CPWS.</param>
        /// <returns>
        /// A AutomationElement object.
        /// </returns>
        public static AutomationElement BringCPWSToFront(this ITestCPWS testCPWS, Process processCPWS)
        {
            CPWS CPWS = testCPWS.SoftwareCPWS;

            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS BringCPWSToFront");
            }

            // retry, as CPWS is being weird and would sometimes not be found
            if (IOManager.IsDiagnostic)
            {
                CPWS.AddLog(LogType.Diagnostic, "CPWS could not find 'Welch Allyn CardioPerfect' window from root");
            }

            // Can block for up to about 60 seconds (120 checks, 500 ms apart) and returns null if
            // the window never appears. In that case nothing is brought to front.
            AutomationElement mainWindowElement = getMainWindowElement();

            if (mainWindowElement != (AutomationElement)null)
            {
                // Refresh is needed because Process caches MainWindowHandle, which may still be
                // zero from before the window existed.
                processCPWS.Refresh();
                IntPtr mainWindowHandle = processCPWS.MainWindowHandle;
                if (mainWindowHandle != IntPtr.Zero)
                {
                    IntPtr _dummy = new IntPtr();
                    uint activeThreadId = Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), ref _dummy);
                    uint currentThreadId = Win32.GetCurrentThreadId();
                    // Briefly sharing input state with the foreground thread lets this process
                    // raise another application's window, which Windows otherwise tends to refuse.
                    // The threads are detached again straight away.
                    if (activeThreadId != currentThreadId)
                    {
                        Win32.AttachThreadInput(activeThreadId, currentThreadId, true);
                        Win32.BringWindowToTop(mainWindowHandle);
                        Win32.ShowWindow(mainWindowHandle, 5);
                        Win32.AttachThreadInput(activeThreadId, currentThreadId, false);
                    }
                    else
                    {
                        Win32.BringWindowToTop(mainWindowHandle);
                        Win32.ShowWindow(mainWindowHandle, 5);
                    }
                }
            }

            return mainWindowElement;

            // retry, as CPWS is being weird and would sometimes not be found
            static AutomationElement getMainWindowElement()
            {
                for (int i = 0; i < 120; i++)
                {
                    // Only top-level windows with exactly this title are matched.
                    AutomationElement mainWindowElement = AutomationElement.RootElement.FindFirst(
                        TreeScope.Children,
                        new PropertyCondition(AutomationElement.NameProperty, "Welch Allyn CardioPerfect"));

                    if (mainWindowElement != null)
                        return mainWindowElement;

                    Thread.Sleep(500);
                }

                return null;
            }
        }
    }
}
