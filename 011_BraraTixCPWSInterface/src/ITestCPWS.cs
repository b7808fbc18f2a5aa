using DeviceInterfaces;
using GDTInterface;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Automation;

namespace BraraTix.CPWSInterface
{
    /// <summary>
    /// A test taken through CardioPerfect: the software, the CardioPerfect and GDT Interface
    /// processes it runs against, CardioPerfect's main window and the kind of test.
    /// </summary>
    public interface ITestCPWS
    {
        CPWS SoftwareCPWS { get; }
        Process ProcessCPWS { get; set; }
        Process ProcessGDT { get; set; }
        AutomationElement MainCPWSWindow { get; }
        TestTypeEnum TestType { get; }
    }

    /// <summary>
    /// The run that CPWS_ECG and CPWS_ABPM share, built from TestCPWSExtension's steps.
    /// </summary>
    internal static class TestCPWSRun
    {
        /// <summary>
        /// Hands the patient to CardioPerfect through the GDT Interface (tbn.gdt), waits for
        /// CardioPerfect and brings it to the front; once CardioPerfect has exported the test
        /// (CPW2EPS.GDT for this patient) keeps it open until its PDF and XML reports are written,
        /// then closes it and takes the test's details and reports. False when the patient's
        /// details do not suit, CardioPerfect shows no window, or it closes without an export.
        /// </summary>
        internal static bool Run(this ITestCPWS testCPWS, Test test, string deviceMapping, Action<AutomationElement> setMainWindow)
        {
            CPWS software = testCPWS.SoftwareCPWS;
            if (!test.Validate(out DemographicEnum invalid) || invalid != DemographicEnum.None)
            {
                software.AddLog(LogType.Diagnostic, "CPWS Run should pass a valid test, invalid fields: " + invalid);
                return false;
            }
            testCPWS.CreateNecessaryDirectories();
            if (!testCPWS.ArchivePreviousGDTFiles())
                return false;
            testCPWS.ClearPreviousPDFFiles();

            GDTPatient request = GDTPatient.CreateFrom(test, software);
            request.DeviceMapping = deviceMapping;
            request.Version = "2.10";
            if (!string.IsNullOrWhiteSpace(IOManager.DiagnosticDirectory))
                request.WriteFile(Path.Combine(IOManager.DiagnosticDirectory, Path.GetFileName(CPWS.InputGDTPath)), CommandType.Create);
            request.WriteFile(CPWS.InputGDTPath, CommandType.Create);
            DateTime start = DateTime.UtcNow;

            testCPWS.StartGDTInterface();
            testCPWS.GetCPWS();
            try
            {
                testCPWS.ShowSplash();
                AutomationElement mainWindow = testCPWS.BringCPWSToFront(testCPWS.ProcessCPWS);
                if (mainWindow == null)
                {
                    software.AddLog(1, "CardioPerfect's window 'Welch Allyn CardioPerfect' did not appear");
                    return false;
                }
                setMainWindow(mainWindow);

                GDTPatient export = null;
                while (export == null)
                {
                    if (File.Exists(CPWS.OutputGDTPath) && File.GetLastWriteTimeUtc(CPWS.OutputGDTPath) >= start)
                        export = new GDTPatient(CPWS.OutputGDTPath);
                    else if (testCPWS.ProcessCPWS.HasExited)
                        break;
                    else
                        Thread.Sleep(500);
                }
                if (export == null)
                {
                    software.AddLog(LogType.Diagnostic, "CPWS closed without exporting a test");
                    return false;
                }
                if (export.ID != request.ID)
                {
                    software.AddLog(1, "CardioPerfect exported patient " + export.ID + ", not " + request.ID);
                    return false;
                }
                var reports = testCPWS.KeepOpenUntilFilesFound(export);
                test.PopulateFromGDT(export);
                if (export.TestCollectionDateTime != DateTime.MinValue)
                    test.TestDateTime = export.TestCollectionDateTime.ToUniversalTime();
                foreach (var report in reports)
                    test.AddFile(report.Key, File.ReadAllBytes(report.Value));
                return true;
            }
            finally
            {
                testCPWS.CloseSoftware();
            }
        }
    }
}
