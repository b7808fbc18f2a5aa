using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using BobsMethods;
using Microsoft.Win32;

namespace SolsaRix
{
    /// <summary>
    /// Class to integrate devices with Best Practice.
    /// </summary>
    public static class BestPractice
    {
        /// <summary>
        /// Directory where Best Practice Software is installed by default.
        /// </summary>
        private const string DEFAULT_BASE_DIRECTORY = @"C:\Program Files\Best Practice Software\BPS\";

        /// <summary>
        /// The registry directory that contains things such as the [Best Practice][SettingsPath] registry settings.
        /// </summary>
        private const string BASE_REGISTRY_KEY = @"SOFTWARE\Best Practice Software";

        /// <summary>
        /// The window class name that is hard-coded into BPtoOMproxy.exe
        /// </summary>
        private const string CLASS = "WindowsForms10.Window.8.app.0.2fa83a4_r11_ad1";

        /// <summary>
        /// The window name that is hard-coded into BPtoOMproxy.exe
        /// </summary>
        private const string NAME = "Signal";

        /// <summary>
        /// Stores the current process' icon so that it can be used by the BP interface.
        /// </summary>
        internal static Icon FormIcon
        {
            // Lazily extracts the icon of the running executable once and caches it for the life
            // of the process, so every BestPracticeForm shares the same Icon instance.
            get
            {
                if(_FormIcon==null)
                {
                    using(Process CurrentProcess=Process.GetCurrentProcess())
                        _FormIcon=Icon.ExtractAssociatedIcon(CurrentProcess.MainModule.FileName);
                }
                return _FormIcon;
            }
        }
        static Icon _FormIcon = null;

        /// <summary>
        /// This variable saves whether or not Best Practice is installed and the path to it.
        /// </summary>
        private static string BaseDirectory = null;

        /// <summary>
        /// This variable saves the version of Best Practice if installed.
        /// </summary>
        private static string _Version = null;

        /// <summary>
        /// Gets the version number of Best Practice if Best Practice IsInstalled or null otherwise.
        /// </summary>
        public static string Version
        {
            get
            {
                if(!IsInstalled)
                    return null;
                return _Version;
            }
        }

        /// <summary>
        /// This variable saves whether or not BP is installed so the system doesn't have to keep checking unnecessarily.
        /// </summary>
        static bool? _IsInstalled = null;

        /// <summary>
        /// Gets a value indicating whether or not Best Practice is installed
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                // The result is computed once per process and then cached. A later install or
                // uninstall of Best Practice is not seen until restart.
                if(_IsInstalled.HasValue)
                    return _IsInstalled.Value;
                // BaseDirectory is only assigned here, on the first evaluation. Repair depends on
                // IsInstalled having run first so that BaseDirectory is set.
                BaseDirectory=BestPractice.DEFAULT_BASE_DIRECTORY;
                // The 32-bit registry view is used, so on 64-bit Windows these keys are read from
                // the WOW6432Node branch.
                using(RegistryKey HKLM32=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using(RegistryKey BPKey=HKLM32.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice"))
                    {
                        if(BPKey==null)
                        {
                            SendNote(2, "BP not installed (registry key missing)");
                            _IsInstalled=false;
                            return _IsInstalled.Value;
                        }
                    }
                    using(RegistryKey Settings=HKLM32.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice\General"))
                    {
                        if(Settings!=null)
                        {
                            string EXEPath=Settings.GetValue("EXEPath") as string;
                            // EXEPath replaces the default only when it names an existing
                            // directory. AddSlash gives BaseDirectory a trailing separator, which
                            // Repair needs when it appends "BPSupport" directly.
                            if(EXEPath!=null && Directory.Exists(EXEPath))
                                BaseDirectory=EXEPath.AddSlash();
                        }
                    }
                }
                if(!Directory.Exists(BaseDirectory))
                {
                    SendNote(2, "BP not installed (base directory missing)");
                    _IsInstalled=false;
                    return _IsInstalled.Value;
                }
                string EXE=Path.Combine(BaseDirectory, "Best Practice.EXE");
                if(!File.Exists(EXE))
                {
                    SendNote(2, "BP not installed (\"Best Practice.EXE\" missing)");
                    _IsInstalled=false;
                    return _IsInstalled.Value;
                }
                // _Version is only set on this success path, so Version stays null whenever the
                // install check failed.
                _Version=FourPartVersion.GetFileVersionString(EXE);
                SendNote(2, "BP install successfully verified");
                _IsInstalled=true;
                return _IsInstalled.Value;
            }
        }

        /// <summary>
        /// This delegate shows messages.
        /// </summary>
        public static Action<string, string> ShowMessageDelegate = (message, heading)=>
        {
            // A null message falls back to the heading, so ShowMessage(null, "Import failed")
            // shows "Import failed" as both the body and the caption.
            if(message==null)
                message=heading;
            Win32.MessageBox(
                IntPtr.Zero
                , message
                , heading
                , Win32.MessageBoxType.Ok
                  |Win32.MessageBoxType.InformationIcon
                  |Win32.MessageBoxType.Topmost
                  |Win32.MessageBoxType.SetForeground
            );
        };

        /// <summary>
        /// Shows a message to the user using the ShowMessageDelegate.
        /// </summary>
        /// <param name="message">Text to show to the user</param>
        /// <param name="heading">Heading to show to the user</param>
        public static void ShowMessage(string message, string heading)
        {
            // Setting ShowMessageDelegate to null suppresses all user messages without throwing.
            ShowMessageDelegate?.Invoke(message, heading);
        }

        /// <summary>
        /// This is included ONLY because it's shadowed in BP v9.4.2.
        /// Please don't use!
        /// </summary>
        public static Action<int, string> AddLog = null;

        /// <summary>
        /// Just in case the AddLog is shadowed, use this to send notes.
        /// </summary>
        /// <param name="priority">The message priority</param>
        /// <param name="content">The content of the message</param>
        internal static void SendNote(int priority, string content, params object[] args)
        {
            // content is always run through string.Format, even with no args, so literal braces in
            // a note must be doubled. Nothing is formatted when AddLog is null.
            if(AddLog!=null)
                AddLog(priority, string.Format(content, args));
        }

        /// <summary>
        /// Launches a message box to query the user
        /// </summary>
        /// <param name="message">Text to show to the user</param>
        /// <param name="caption">Heading to show to the user</param>
        /// <returns>Whether or not the user clicked yes</returns>
        public static bool ShowQuery(string message, string caption)
        {
            // A Win32 MessageBox returns 6 (IDYES) when Yes is clicked. Any other result,
            // including closing the box, counts as No.
            return 6==(int)Win32.MessageBox(
                IntPtr.Zero
                , message
                , caption
                , Win32.MessageBoxType.YesNo
                  |Win32.MessageBoxType.Topmost
                  |Win32.MessageBoxType.SetForeground
            );
        }

        /// <summary>
        /// Repair the Best Practice system if an installation has failed. Make sure to close BP first.
        /// </summary>
        public static void Repair()
        {
            if(!IsInstalled)
                return;
            // Give administrators control over the registry keys so the system forgets about any DLL bindings that were made.
            using(RegistryKey HKLM32=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // The key is opened writable, so this needs administrative rights. The access rule
                // lets Administrators fully control the key and its subkeys (ContainerInherit).
                using(RegistryKey BaseKey=HKLM32.OpenSubKey(BASE_REGISTRY_KEY, true))
                {
                    RegistrySecurity BaseSecurity=BaseKey.GetAccessControl();
                    BaseSecurity.SetAccessRule(
                        new RegistryAccessRule(
                            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                            RegistryRights.FullControl,
                            InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow
                        )
                    );
                    BaseKey.SetAccessControl(BaseSecurity);
                }
            }

            // BaseDirectory already ends with a separator, so this gives "<base>\BPSupport".
            string RepairDirectory=BaseDirectory+@"BPSupport";
            string GAC_Directory=Environment.GetFolderPath(Environment.SpecialFolder.Windows)+@"\Microsoft.NET\assembly";
            // This changes the working directory for the whole process, and it is not restored
            // when Repair returns.
            Environment.CurrentDirectory=RepairDirectory;

            // Run the BPDeviceUninstall.exe program
            if(File.Exists(RepairDirectory+@"\BPDeviceUninstall.exe"))
            {
                using(Process BPDeviceUninstall=new Process())
                {
                    BPDeviceUninstall.StartInfo.FileName=RepairDirectory+@"\BPDeviceUninstall.exe";
                    BPDeviceUninstall.Start();
                    BPDeviceUninstall.WaitForExit();
                    // The steps run in a fixed order: uninstall, clear the GAC folders, reinstall,
                    // register COM. Any nonzero exit code here stops the repair before anything is
                    // deleted from the GAC.
                    if(BPDeviceUninstall.ExitCode!=0)
                    {
                        SendNote(1, "BPDeviceUninstall.exe didn't run successfully");
                        return;
                    }
                }
            }
            else
            {
                SendNote(1, "BPDeviceUninstall.exe couldn't be found");
                return;
            }

            // Empty the Global Assembly directories (GAC) of the old DLLs
            if(Directory.Exists(GAC_Directory+@"\GAC_MSIL\BPDevice"))
                Directory.Delete(GAC_Directory+@"\GAC_MSIL\BPDevice", true);
            // Each BPDevice and BPDevice.Data folder is removed recursively, for MSIL, 32-bit and
            // 64-bit alike. A missing folder is simply skipped.
            if(Directory.Exists(GAC_Directory+@"\GAC_MSIL\BPDevice.Data"))
                Directory.Delete(GAC_Directory+@"\GAC_MSIL\BPDevice.Data", true);
            if(Directory.Exists(GAC_Directory+@"\GAC_32\BPDevice"))
                Directory.Delete(GAC_Directory+@"\GAC_32\BPDevice", true);
            if(Directory.Exists(GAC_Directory+@"\GAC_32\BPDevice.Data"))
                Directory.Delete(GAC_Directory+@"\GAC_32\BPDevice.Data", true);
            if(Directory.Exists(GAC_Directory+@"\GAC_64\BPDevice"))
                Directory.Delete(GAC_Directory+@"\GAC_64\BPDevice", true);
            if(Directory.Exists(GAC_Directory+@"\GAC_64\BPDevice.Data"))
                Directory.Delete(GAC_Directory+@"\GAC_64\BPDevice.Data", true);

            // Reinstall the BPDevice DLLs for .Net
            if(File.Exists(RepairDirectory+@"\BPDeviceInstall.exe"))
            {
                using(Process BPDeviceInstall=new Process())
                {
                    BPDeviceInstall.StartInfo.FileName=RepairDirectory+@"\BPDeviceInstall.exe";
                    BPDeviceInstall.Start();
                    BPDeviceInstall.WaitForExit();
                    // Failure here returns before COM registration, leaving the GAC folders
                    // already emptied.
                    if(BPDeviceInstall.ExitCode!=0)
                    {
                        SendNote(1, "BPDeviceInstall.exe didn't run successfully");
                        return;
                    }
                }
            }
            else
            {
                SendNote(1, "BPDeviceInstall.exe couldn't be found");
                return;
            }

            // Register all of the COM objects
            if(File.Exists(RepairDirectory+@"\RegisterAll.bat"))
            {
                using(Process RegisterAll=new Process())
                {
                    RegisterAll.StartInfo.FileName=RepairDirectory+@"\RegisterAll.bat";
                    RegisterAll.StartInfo.CreateNoWindow=true;
                    RegisterAll.StartInfo.UseShellExecute=false;
                    RegisterAll.Start();
                    RegisterAll.WaitForExit();
                    // Unlike the earlier steps, a nonzero exit from RegisterAll.bat is only logged
                    // at priority 2 and does not count as a failed repair.
                    if(RegisterAll.ExitCode!=0)
                    {
                        SendNote(2, "RegisterAll.bat didn't run successfully");
                    }
                }
            }
            else
            {
                SendNote(1, "RegisterAll.bat couldn't be found");
                return;
            }
        }

        /// <summary>
        /// This integrates the device with Best Practice so that it shows up in the "Tests" menu.
        /// </summary>
        /// <param name="exePath">The full absolute path to the executable file of the device to be integrated</param>
        public static void Integrate(Test.TypeEnum forTestType, string exePath)
        {
            if(!IsInstalled)
                return;
            if(exePath==null)
                throw new ArgumentNullException(nameof(exePath));

            using(RegistryKey HKLM32=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // CreateSubKey creates the Device key if it is absent and opens it writable. The
                // three values are prefixed by the test type's Info.Name: for a name X they are
                // XPath, XName and XClass.
                using(RegistryKey RegKey=HKLM32.CreateSubKey(BestPractice.BASE_REGISTRY_KEY+@"\Best Practice\Device"))
                {
                    // This throws KeyNotFoundException when forTestType has no entry in
                    // InformationDictionary.
                    Test.Information Info=Test.InformationDictionary[forTestType];
                    // Name and Class must equal NAME and CLASS exactly, because IsIntegrated
                    // compares against them and BPtoOMproxy looks for a window with that class and
                    // name.
                    RegKey.SetValue(Info.Name+"Path", exePath, RegistryValueKind.String);
                    RegKey.SetValue(Info.Name+"Name", NAME, RegistryValueKind.String);
                    RegKey.SetValue(Info.Name+"Class", CLASS, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// This removes the integration from Best Practice so that it doesn't show up in the "Tests" menu.
        /// </summary>
        /// <param name="exePath">The full absolute path to the executable file of the device to be disintegrated</param>
        public static void Disintegrate(Test.TypeEnum forTestType, string exePath)
        {
            if(!IsInstalled)
                return;
            if(exePath==null)
                throw new ArgumentNullException(nameof(exePath));

            using(RegistryKey HKLM32=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using(RegistryKey RegKey=HKLM32.OpenSubKey(BASE_REGISTRY_KEY+@"\Best Practice\Device", true))
                {
                    if(RegKey==null)
                        return;
                    Test.Information Info=Test.InformationDictionary[forTestType];
                    // Values are only removed when the registered path equals exePath, ignoring
                    // case, so another executable's registration for the same test type is left
                    // intact. A missing Path value compares as not equal.
                    if(exePath.Equals((string)RegKey.GetValue(Info.Name+"Path"), StringComparison.OrdinalIgnoreCase))
                    {   // don't need to check anything else...
                        // DeleteValue throws if Name or Class was removed separately while Path
                        // remained.
                        RegKey.DeleteValue(Info.Name+"Name");
                        RegKey.DeleteValue(Info.Name+"Path");
                        RegKey.DeleteValue(Info.Name+"Class");
                        // Only processes whose full module path matches exePath are killed.
                        // Same-named executables from other folders are left running, but every
                        // Process object is disposed.
                        Process[] Processes=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath));
                        for(int i = 0; i<Processes.Length; i++)
                        {
                            if(exePath.Equals(Processes[i].MainModule.FileName, StringComparison.OrdinalIgnoreCase))
                                Processes[i].Kill();
                            Processes[i].Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This allows you to check if the device's integration is currently present in the registry as required by BP.
        /// </summary>
        /// <param name="exePath">The full absolute path to the executable file of the device to check</param>
        /// <returns>Whether or not the device has BPS device integration</returns>
        public static bool IsIntegrated(Test.TypeEnum forTestType, string exePath)
        {
            if(!IsInstalled)
                return false;
            if(exePath==null)
                throw new ArgumentNullException(nameof(exePath));

            // Check that it's integrated
            using(RegistryKey HKLM32=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using(RegistryKey RegKey=HKLM32.OpenSubKey(BASE_REGISTRY_KEY+@"\Best Practice\Device"))
                {
                    if(RegKey==null)
                        return false;
                    Test.Information Info=Test.InformationDictionary[forTestType];
                    // All three values must match. Class and Name use object Equals, so a value
                    // stored with a non-string registry kind also fails the check.
                    if(!exePath.Equals((string)RegKey.GetValue(Info.Name+"Path"), StringComparison.OrdinalIgnoreCase)
                    || !BestPractice.CLASS.Equals(RegKey.GetValue(Info.Name+"Class"))
                    || !BestPractice.NAME.Equals(RegKey.GetValue(Info.Name+"Name")))
                        return false;
                    return true;
                }
            }
        }

        /// <summary>
        /// This method creates a Best Practice Window object that Best Practice recognizes and borrows its operating system process. During its lifetime the startTestHandler is queried until it is not null. At which point the test subjected to the BP procedure indicated by the result property.
        /// *REM:* If this function throws an exception, *BE SURE TO CATCH IT* and record it so you can learn about bugs in your program.
        /// </summary>
        /// <param name="startTestHandler">Method pointer to handle starting a test.
        /// This method should take a Test (the template for the new test) as a parameter and *perform some additional action(s) on the patient* to get measures and return a list of measurements that are new for the user. e.g. throw up a form or begin listening to the port for sensor data.
        /// The method should throw a UserCancelledException if the user cancels after starting the test but before doing anything important (and thereby cancels the test). The system should handle this properly, which involves re-closing the BestPractice window, so don't swallow it!
        /// </param>
        /// <param name="concludeTestHandler">Method pointer to handle the conclusion of a full test after it has completed successfully and been shown to the user, i.e. after BP has performed an action on this test.
        /// This method should accept a Test parameter which contains details of the full test and conducts whatever operations are desired post-test, such as registering (completing) the test so it won't show up again in GetNewTests.
        /// This method is only ever called once per BP process and only when the user's action is to save the test. This handler is not called when the user cancels, discards, or merely views tests.
        /// Note that it's possible to create a condition where this handler returns successfully but the test data has not been recorded because BP itself defers the recording until after your program closes, during which process an error ("References") will pop up on BP's screen due to the absence of this DLL.</param>
        public static Exception RunIntegration(Func<Test, List<Test>> startTestHandler, Action<List<Test>> concludeTestHandler)
        {
            // Errors are returned rather than thrown, so callers must inspect the result: null
            // means the run finished without a recorded exception.
            if(startTestHandler==null)
                return new ArgumentNullException(nameof(startTestHandler));

            // First, identify the current process ID. We'll need this to figure out if there are any lingering BPtoOMproxy processes to eliminate, because otherwise the window we launch in this process says that the window class is unavailable.
            int CurrentProcessSessionID;
            using(Process CurrentProcess=Process.GetCurrentProcess())
                CurrentProcessSessionID=CurrentProcess.SessionId;              // we might kill any BPtoOMproxy processes that match this process' session ID
            // Only BPtoOMproxy instances in this process's session are killed, which leaves other
            // users' sessions untouched. Exceptions are ignored, for example when a process exits
            // between the check and Kill.
            Process[] Processes=Process.GetProcessesByName("BPtoOMproxy");
            for(int i = 0; i<Processes.Length; i++)
            {
                try
                {
                    if(Processes[i].SessionId==CurrentProcessSessionID && !Processes[i].HasExited)
                        Processes[i].Kill();
                }
                catch { }
                Processes[i].Dispose();
            }
            try
            {
                using(BestPracticeForm Form=new BestPracticeForm(startTestHandler, concludeTestHandler))
                {
                    // ShowDialog blocks until the form closes. That happens either in OnLoad when
                    // device setup fails or at the end of Device_eOnNewTest.
                    Form.ShowDialog();
                    return Form.ResultantException;
                }
            }
            catch(Exception ex)
            {
                return ex;
            }
        }
    }

    /// <summary>
    /// This is the main form of the DLL, which is spawned to create a window with the appropriate name/class so that BPtoOMproxy recognizes it. The window is otherwise invisible.
    /// For convenience, the applicable methods Device_eOnNewTest and Device_eOnTestComplete are both included here but were implemented separately before. Although the implementation was different, the two should function exactly the same.
    /// </summary>
    class BestPracticeForm:Form
    {
        /// <summary>
        /// This is the signaling form which floats in the center of the screen for the millisecond or so that its lifespan occurs. Its method is to OS-synchronously create a window with the appropriate window class and name to appease to BPtoOMproxy into thinking the invisible BestPractice Form in the process is valid.
        /// </summary>
        Signal SentSignal;

        /// <summary>
        /// The default test value that's empty. This is the template for every test the user will see, e.g. if they perform 2 spirometry tests, each test has all the same data, and then additional data beyond that is added from above.
        /// </summary>
        Test TemplateTest;

        /// <summary>
        /// The set of new tests to be shown to the user upon completion. If you return more than one test in the pointer that you use then this will include all the tests.
        /// </summary>
        List<Test> CompletedTests;

        /// <summary>
        /// This is the BP device. It's referenced because eventually we need to operate on it.
        /// </summary>
        object Device;

        #region Constant Instance References into BPS API

        readonly Assembly BPAssembly;
        readonly Type BPDeviceType;
        readonly Type ITestType;
        readonly Type ISpiroType;
        readonly Type IPatientType;
        readonly Type INameType;
        readonly Type IUserType;
        readonly Type EthnicityType;
        readonly Type GenderType;
        readonly Type DeviceEventHandlerType;
        readonly Delegate OnNewTest;
        readonly Delegate OnTestComplete;

        #endregion
        #region Test Handlers

        readonly Func<Test, List<Test>> StartTestHandler;
        readonly Action<List<Test>> ConcludeTestHandler;

        #endregion

        /// <summary>
        /// This will hold any exception that happens over the entire course of things.
        /// </summary>
        public Exception ResultantException;

        internal BestPracticeForm(Func<Test, List<Test>> startTestHandler, Action<List<Test>> concludeTestHandler)
        {
            // Unlike RunIntegration, the constructor throws on a null handler. ConcludeTestHandler
            // may be null, and then concluding only deletes the data files.
            StartTestHandler = startTestHandler ?? throw new ArgumentNullException(nameof(startTestHandler));
            ConcludeTestHandler=concludeTestHandler;

            // Load the BPDevice module
            try
            {
                // Version 1.1.9 was the only version that shipped with v9.1.0
                BPAssembly=Assembly.Load("BPDevice, Version=1.1.9.0, Culture=neutral, PublicKeyToken=093d1fdeef495a0c, processorArchitecture=MSIL");
            }
            catch(FileNotFoundException)
            {
                // This fallback is tried only when the first version is absent. Any other load
                // failure propagates out of the constructor and is returned by RunIntegration's
                // catch.
                BPAssembly=Assembly.Load("BPDevice, Version=1.0.5.0, Culture=neutral, PublicKeyToken=093d1fdeef495a0c, processorArchitecture=MSIL");
            }
            BPDeviceType=BPAssembly.GetType("BPS.BPDevice");
            ITestType=BPAssembly.GetType("BPS.ITest");
            ISpiroType=BPAssembly.GetType("BPS.ISpiro");
            IPatientType=BPAssembly.GetType("BPS.IPatient");
            INameType=BPAssembly.GetType("BPS.IName");
            IUserType=BPAssembly.GetType("BPS.IUser");
            EthnicityType=BPAssembly.GetType("BPS.Ethnicity");
            GenderType=BPAssembly.GetType("BPS.Gender");

            // Register for the events
            DeviceEventHandlerType=BPDeviceType.GetEvent("eOnNewTest").EventHandlerType;
            // The handlers are bound by method name through reflection. Renaming Device_eOnNewTest
            // or Device_eOnTestComplete breaks this at runtime, not at compile time.
            OnNewTest=Delegate.CreateDelegate(DeviceEventHandlerType, this, "Device_eOnNewTest");
            OnTestComplete=Delegate.CreateDelegate(DeviceEventHandlerType, this, "Device_eOnTestComplete");

            // Make our window invisible and just off-screen of the main display so we can hit Show (which must be done but will throw an error on 2 monitors)
            ShowInTaskbar=false;
            Icon=BestPractice.FormIcon;
            StartPosition=FormStartPosition.Manual;
            // Placing the form at twice the primary screen's width and height keeps it off every
            // monitor while still allowing it to be shown. For example, on a 1920x1080 primary
            // screen it sits at (3840, 2160).
            this.Left=Screen.PrimaryScreen.Bounds.Width*2;
            this.Top=Screen.PrimaryScreen.Bounds.Height*2;
        }

        #region Event Handlers

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // Create a BP device and register for its events
                Device=BPAssembly.CreateInstance("BPS.BPDevice");
                // Both events are subscribed before the Signal window is created, so a test start
                // triggered by the signal cannot be missed.
                BPDeviceType.GetEvent("eOnNewTest").AddEventHandler(Device, OnNewTest);
                BPDeviceType.GetEvent("eOnTestComplete").AddEventHandler(Device, OnTestComplete);
            }
            catch(Exception ex)
            {
                ResultantException=ex;
                // Closing here ends ShowDialog without ever creating a Signal. The error then
                // reaches the caller through ResultantException.
                Close();
                return;
            }

            SentSignal=new Signal();
            SentSignal.Show();
        }

        /// <summary>
        /// Method to automatically get the file-path for a zip file which will contain the import files of a given test, which is determined from the test's DataFiles.
        /// </summary>
        /// <returns></returns>
        string GetZipPath() => Path.Combine(Path.GetDirectoryName(TemplateTest.DataFiles[0]), Path.GetFileNameWithoutExtension(TemplateTest.DataFiles[0])+".zip");

        /// <summary>
        /// Callback function on test completion.
        /// This function concludes the BestPracticeForm and does not return a result, so the corresponding test from BP isn't stored but you should have saved it yourself elsewhere (good)
        /// </summary>
        private void Device_eOnTestComplete()
        {
            BestPractice.SendNote(2, "Device_eOnTestComplete");
            try
            {
                if(ConcludeTestHandler!=null)
                {
                    // When the start handler returned null, the conclude handler still receives a
                    // one-item list holding the template test.
                    if(CompletedTests!=null)
                        ConcludeTestHandler(CompletedTests);
                    else
                        ConcludeTestHandler(new List<Test>(1) { TemplateTest });
                }
                // The data files are deleted only after the conclude handler returns. If that
                // handler throws, the files are kept and the exception is stored.
                if(TemplateTest.DataFiles!=null)
                {
                    // Delete the data files for this test:
                    for(int i = 0; i<TemplateTest.DataFiles.Count; i++)
                    {
                        if(File.Exists(TemplateTest.DataFiles[i]))
                            File.Delete(TemplateTest.DataFiles[i]);
                    }
                    // Delete the combined file, if it exists:
                    if(TemplateTest.DataFiles.Count>1)
                    {
                        string ZipFilePath=GetZipPath();
                        if(File.Exists(ZipFilePath))
                            File.Delete(ZipFilePath);
                    }
                }
            }
            catch(Exception ex)
            {
                ResultantException=ex;
            }
        }

        /// <summary>
        /// Callback function on beginning of test process.
        /// This function performs the MIDSTREAM. First it calls the registered Handler to run a test with the given template from the device-specific instance, and then puts the new test and templated test in the BP format for direct BestPractice storage (via OnTestComplete).
        /// </summary>
        private void Device_eOnNewTest()
        {
            BestPractice.SendNote(2, "Device_eOnNewTest");
            try
            {
                object CurrentTest = BPDeviceType.GetProperty("CurrentTest").GetValue(Device, null);
                object CurrentPatient = ITestType.GetProperty("Patient").GetValue(CurrentTest, null);

                object TestType = ITestType.GetProperty("TestType").GetValue(CurrentTest, null);
                Test.TypeEnum ParsedForTestType;
                // Best Practice's test type maps to Test.TypeEnum by its name, so an enum member
                // added on either side without the other stops at this check.
                if(!Enum.TryParse(TestType.ToString(), out ParsedForTestType))
                    throw new NotImplementedException($"Tests of type {TestType} are not yet implemented");
                if(ParsedForTestType==Test.TypeEnum.Unknown)
                    throw new InvalidOperationException("Test type needs to be known");
                // Spirometry gets its own subclass so that BuildComments can add the pre/post-test
                // wording.
                if(ParsedForTestType==Test.TypeEnum.Spirometry)
                    TemplateTest=new Spirometry();
                else
                    TemplateTest=new Test();

                TemplateTest.EMRID=IPatientType.GetProperty("InternalId").GetValue(CurrentPatient, null).ToString();
                // Adding 0.5 before the cast rounds to the nearest whole number, because the cast
                // truncates. For example, 172.5 becomes 173 and 172.4 becomes 172. A value outside
                // the short range throws OverflowException.
                TemplateTest.Height=(short)((decimal)IPatientType.GetProperty("Height").GetValue(CurrentPatient, null)+0.5m);
                TemplateTest.Weight=(short)((decimal)IPatientType.GetProperty("Weight").GetValue(CurrentPatient, null)+0.5m);
                TemplateTest.FirstName=(string)INameType.GetProperty("First").GetValue(IPatientType.GetProperty("Name").GetValue(CurrentPatient, null), null);
                TemplateTest.LastName=(string)INameType.GetProperty("Last").GetValue(IPatientType.GetProperty("Name").GetValue(CurrentPatient, null), null);
                TemplateTest.BirthDate=(DateTime)IPatientType.GetProperty("DOB").GetValue(CurrentPatient, null);
                TemplateTest.Title=(string)INameType.GetProperty("Title").GetValue(IPatientType.GetProperty("Name").GetValue(CurrentPatient, null), null);
                TemplateTest.Type=ParsedForTestType;
                Test.SmokingStatusEnum SmokingStatus;
                // Unmatched values fall back to a default: Unknown for smoking status, Other for
                // race and Unknown for gender.
                if(!Enum.TryParse(IPatientType.GetProperty("Smoking").GetValue(CurrentPatient, null).ToString(), out SmokingStatus))
                    SmokingStatus=Test.SmokingStatusEnum.Unknown;
                TemplateTest.SmokingStatus=SmokingStatus;
                Test.RaceEnum CurrentRace;
                if(!Enum.TryParse(IPatientType.GetProperty("Ethnicity").GetValue(CurrentPatient, null).ToString(), out CurrentRace))
                    CurrentRace=Test.RaceEnum.Other;
                TemplateTest.Race=CurrentRace;
                Test.GenderEnum CurrentGender;
                if(!Enum.TryParse<Test.GenderEnum>(IPatientType.GetProperty("Gender").GetValue(CurrentPatient, null).ToString(), out CurrentGender))
                    CurrentGender=Test.GenderEnum.Unknown;
                TemplateTest.Gender=CurrentGender;

                // The placeholders are swapped on purpose: {1} is the test type and {0} is the
                // test itself.
                BestPractice.SendNote(3, "Before {1} test:\n{0}", TemplateTest, TemplateTest.Type);
                // A UserCancelledException thrown by the handler lands in the catch below. The
                // form still closes, so the BestPractice window is dismissed.
                CompletedTests=StartTestHandler(TemplateTest);
                BestPractice.SendNote(3, "After test:\n{0}", TemplateTest);

                if(CompletedTests!=null && CompletedTests.Count>0)
                {
                    List<string> CompletedFiles = new List<string>();
                    // Files from all returned tests are merged into the first test, and only that
                    // test's other details are saved. The later tests contribute files alone.
                    for(int i = 0; i<CompletedTests.Count; i++)
                        if(CompletedTests[i].DataFiles!=null)
                            CompletedFiles.AddRange(CompletedTests[i].DataFiles);
                    if(CompletedFiles.Count>0)
                    {
                        // TemplateTest now points at the first completed test, so GetZipPath and
                        // the cleanup in Device_eOnTestComplete work on the merged file list. That
                        // test's DataFiles list is replaced.
                        TemplateTest=CompletedTests[0];
                        TemplateTest.DataFiles=CompletedFiles;
                        // Save the results:
                        SaveTest();
                    }
                    else
                        BestPractice.SendNote(2, "No test found");
                }
            }
            catch(Exception ex)
            {
                ResultantException=ex;
            }
            // Close runs on every path, including after an exception, so ShowDialog in
            // RunIntegration always returns.
            this.Close();
        }

        /// <summary>
        /// Makes a new test for transfer to DB and does all data processing
        /// </summary>
        private void SaveTest()
        {
            // Nothing is saved, and nothing is shown to the user, when the first data file no
            // longer exists.
            if(TemplateTest==null || TemplateTest.DataFiles==null || TemplateTest.DataFiles.Count==0 || !File.Exists(TemplateTest.DataFiles[0]))
                return;
            string WaveformFilePath=TemplateTest.DataFiles[0];

            // Workaround for BP limit of 1 data file per test:
            // Zip all files together and move zipped directory (by setting imageFile prop):
            if(TemplateTest.DataFiles.Count>1)
            {   // We're gating on >1 because presumably if it's zero then we have nothing, and if it's 1 we don't need to bother to zip up just one of them...
                // If any secondary file is missing, the save is abandoned silently with no zip
                // created.
                for(int i=1; i<TemplateTest.DataFiles.Count; i++)
                    if(!File.Exists(TemplateTest.DataFiles[i]))
                        return;
                // Since zipping requires us to use a new zip path, we'll reset the primary path to this:
                WaveformFilePath=GetZipPath();
                // From here on the zip path, not the original first file, becomes the image file
                // and sets the file type named in the comment.
                if(!ZipFiles.Program.ZipFiles(WaveformFilePath, TemplateTest.DataFiles.ToArray()))
                {
                    BestPractice.ShowMessage("Couldn't zip files", "Import failed");
                    return;
                }
            }

            if(!Test.InformationDictionary.TryGetValue(TemplateTest.Type, out Test.Information Info))
                throw new NotImplementedException(string.Format("Not yet implemented for tests of type \"{0}\".", TemplateTest.Type));

            // The Best Practice test class is found by the name "BPS." plus Info.Name, so
            // Info.Name must match a type in the BPDevice assembly.
            object NewTest = BPAssembly.CreateInstance("BPS."+Info.Name);
            object CurrentTest = BPDeviceType.GetProperty("CurrentTest").GetValue(Device, null);
            object CurrentUser = BPDeviceType.GetProperty("CurrentUser").GetValue(Device, null);
            string Username = (string)IUserType.GetProperty("UserName").GetValue(CurrentUser, null);

            // Setup the test info
            ITestType.GetProperty("User").SetValue(NewTest, CurrentUser, null);
            // The patient object is taken from Best Practice's current test rather than rebuilt
            // from TemplateTest, which keeps the record linked to the same patient.
            ITestType.GetProperty("Patient").SetValue(NewTest, ITestType.GetProperty("Patient").GetValue(CurrentTest, null), null);
            ITestType.GetProperty("DateTime").SetValue(NewTest, TemplateTest.LocalTestDateTime, null);
            if(TemplateTest.Device!=null && TemplateTest.Device.Length>0)
                ITestType.GetProperty("Device").SetValue(NewTest, TemplateTest.Device, null);
            ITestType.GetProperty("Comment").SetValue(NewTest, BuildComments(TemplateTest, Username, WaveformFilePath), null);
            ITestType.GetProperty("ImageFile").SetValue(NewTest, WaveformFilePath, null);

            // Save the test to the DB
            bool DidSaveTest = false;    // Guilty until proven innocent...
            bool CurrentTestFailed = false;
            try
            {
                // Reflection wraps exceptions from SaveTest in TargetInvocationException. Only the
                // locked-file error recognised by GetFileLocked is retried, and every other error
                // is rethrown.
                DidSaveTest=(bool)ITestType.GetMethod("SaveTest").Invoke(NewTest, null);
            }
            catch(System.Reflection.TargetInvocationException inv)
            {
                string FileInUse = GetFileLocked(inv);
                if(FileInUse==null)
                    throw;
                else
                {
                    // This is a workaround for a strange BP issue that causes the test to fail when we first try to copy the file, but most times succeed if we do it a second try.
                    CurrentTestFailed=true;
                    BestPractice.SendNote(2, "Couldn't save test to database because '"+FileInUse+"' is locked.");
                    // ShowMessage blocks until the user closes the box, which gives them time to
                    // release the file before the single retry.
                    BestPractice.ShowMessage("Couldn't save test to database because '"+FileInUse+"' is locked. Unlock this file and close message to try again.", "Import issue");
                    try
                    {
                        // TRY IT AGAIN
                        DidSaveTest=(bool)ITestType.GetMethod("SaveTest").Invoke(NewTest, null);
                    }
                    catch(System.Reflection.TargetInvocationException inv2)
                    {   // Check to see if there was a locked file the second time, too:
                        string StillFileInUse=GetFileLocked(inv2);
                        if(StillFileInUse==null)
                            throw;
                        else
                        {
                            BestPractice.SendNote(2, "Couldn't save test to database a second time because '"+StillFileInUse+"' is locked. Giving up.");
                            BestPractice.ShowMessage("Couldn't save test to database a second time because '"+StillFileInUse+"' is locked. Giving up.\nPlease note that there are likely 2 invalid records because it failed to import twice.", "Import failed");
                            // After a second locked-file failure the method gives up without
                            // notifying the device that the test completed.
                            return;
                        }
                    }
                }
            }
            if(DidSaveTest)
            {
                // Best Practice's OnTestComplete is only invoked after a confirmed save. A false
                // result shows "Import failed" instead.
                BPDeviceType.GetMethod("OnTestComplete").Invoke(Device, null);
                string Note = string.Empty;
                if(CurrentTestFailed)
                    Note="\nPlease note that there is likely an invalid record because it failed to import the first time.";
                BestPractice.ShowMessage("Imported "+Test.InformationDictionary[TemplateTest.Type].MenuName.ToLower()+" for "+TemplateTest.FirstName+" "+TemplateTest.LastName+Note, "Import successful");
            }
            else
                BestPractice.ShowMessage(null, "Import failed");
        }
        /// <summary>
        /// Builds the record comment. For spirometry it is, for example, "PRE TESTS ONLY - Device
        /// software: ..., session date/time: ..., imported by: user, file type: ZIP" followed by
        /// any test comments.
        /// </summary>
        static string BuildComments(Test test, string username, string importFilePath)
        {
            string Comments = string.Empty;
            Spirometry Spirometry = test as Spirometry;
            if(Spirometry!=null)
            {
                if(Spirometry.HasPostTests)
                    Comments+="PRE AND POST TEST(S) - ";
                else
                    Comments+="PRE TESTS ONLY - ";
            }
            Comments+="Device software: "+test.DeviceSoftware+", ";
            if(Spirometry!=null)
            {
                Comments+=$"session date/time: {test.LocalTestDateTime:g}, ";
                // DateTime.MinValue marks that no later test was added, so the "last test added"
                // part is omitted.
                if(Spirometry.LastTestAddedDateTime!=DateTime.MinValue)
                    Comments+=$"last test added: {Spirometry.LocalLastTestAddedDateTime:g}, ";
            }
            else
                Comments+=$"date/time performed: {test.LocalTestDateTime:g}, ";
            // The file type is the extension without its dot, in upper case. For example,
            // "C:\T\a.zip" gives "ZIP".
            string FileType = Path.GetExtension(importFilePath).TrimStart('.').ToUpper();
            Comments+="imported by: "+username+", file type: "+FileType;
            if(!string.IsNullOrEmpty(test.Comments))
                Comments+=", "+test.Comments;
            // Quotes are stripped from the whole comment, including the user's own test comments.
            return Comments.Replace("'", "");   // make sure to eliminate single quotes, because they cause errors with BestPractice
        }

        /// <summary>
        /// Determines if a file passed to BP is already locked.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        internal static string GetFileLocked(System.Reflection.TargetInvocationException ex)
        {
            // Only the inner exception's message is examined. A null exception or a missing
            // message means no locked file.
            if(ex==null || ex.InnerException?.Message==null)
                return null;
            // The message must begin with exactly this text. Group 1 captures the path between the
            // single quotes.
            System.Text.RegularExpressions.Match Matches = new System.Text.RegularExpressions.Regex("^Error saving clinical image to BPSDocuments database\\. The process cannot access the file '([^']+)'").Match(ex.InnerException.Message);
            if(!Matches.Success)
                return null;
            return Matches.Groups[1].Value;
        }

        #endregion

        /// <summary>
        /// Clean up the resources, disconnecting the events
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if(Device!=null)
            {
                // Best Practice's Dispose is called before the handlers are detached. Device is
                // null when creation failed in OnLoad, and then nothing is detached.
                BPDeviceType.GetMethod("Dispose").Invoke(Device, null);
                BPDeviceType.GetEvent("eOnNewTest").RemoveEventHandler(Device, OnNewTest);
                BPDeviceType.GetEvent("eOnTestComplete").RemoveEventHandler(Device, OnTestComplete);
            }
            base.OnFormClosed(e);
        }
    }
}
