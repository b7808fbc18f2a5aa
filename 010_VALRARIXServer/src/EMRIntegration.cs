/*
 * Base for EMR-specific integrations that turn an EMR's record into a ScheduledTest and bring the
 * matching VALRARIX results back into the patient record. HandleEMRTest logs in to the cloud and
 * looks for an existing matching test. Failing that, it schedules one and waits, through a
 * server-sent event subscription and a wait dialog, for the recording to become importable, then
 * downloads or grabs the tests and drops those without files. The expected order is HandleEMRTest,
 * then ConcludeTest for each returned test, then CloseSplash, which the list overload of
 * ConcludeTest calls itself. InitialPatientData and WasTestImported carry state between these
 * calls, and CloseSplash uses them to decide whether to write an HL7 message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VALRARIX.Server
{
    /// <summary>
    /// TestType is the EMR's own record type; subclasses map it through ConvertToScheduledTest.
    /// </summary>
    public abstract class EMRIntegration<TestType>
    {
        /// <summary>
        /// Cleared at the start of HandleEMRTest and set by ConcludeTest; CloseSplash writes HL7
        /// only when it is true.
        /// </summary>
        public bool WasTestImported
        {
            get;
            private set;
        }

        /// <summary>
        /// A copy of the caller's test taken before the cloud lookup; it survives HandleEMRTest
        /// only when tests are returned, and ConcludeTest dereferences it, so ConcludeTest must
        /// follow a successful HandleEMRTest.
        /// </summary>
        public ScheduledTest InitialPatientData
        {
            get;
            private set;
        }

        /// <summary>
        /// Set your EMR software's temporary demographics directory. This is where we'll write the JSON interface.
        /// </summary>
        public string TemporaryDemographicsDirectory
        {
            get;
            private set;
        }

        public abstract ScheduledTest ConvertToScheduledTest(TestType convertMe);

        /// <summary>
        /// Text that CloseSplash puts into the HL7 message; subclasses may override it.
        /// </summary>
        public virtual string GetHL7Description(ScheduledTest test)
        {
            return $"A VALRARIX {test.Type} test has been performed for patient: {test.FirstName} {test.LastName}, and needs to be reviewed by a doctor.";
        }

        public virtual Dictionary<Enum, ScheduledTest.RaceEnum> GuaranteedRacialMappings
        {
            get { return null; }
        }

        public EMRIntegration(string temporaryDemographicsDirectory)
        {
            this.TemporaryDemographicsDirectory = temporaryDemographicsDirectory;
        }

        /// <summary>
        /// Any exception, for example from ID.Value when ID has no value, is swallowed so that
        /// logging never stops the caller.
        /// </summary>
        public void LogNoFileDownload(ScheduledTest logMe)
        {
            try
            {
                string extraInfo = logMe.ID.Value.ToString();
                if (logMe.EMRID != null)
                    extraInfo += ", EMR ID: " + logMe.EMRID;
                if (logMe.EMR != null)
                    extraInfo += ", EMR Software: " + logMe.EMR;
                // The completion time is logged as raw ticks.
                if (logMe.DateComplete.HasValue) extraInfo += ", " + logMe.DateComplete.Value.Ticks;
                Shared.LoggingNote(1, "No files were downloaded that the test can use ({0})", extraInfo);
            }
            catch { }
        }

        /// <summary>
        /// Returns a list of the tests in descending order, even if only one test happens to be in the list.
        /// </summary>
        /// <returns>A list of the tests in descending order, even if only one test happens to be in the list.</returns>
        protected List<ScheduledTest> HandleEMRTest(ScheduledTest handleMe, string testTypeString, Func<ScheduledTest, bool> adjustForScheduling, string abpmMessage, string abpmMessageLink, string softwareName, string manualImportInstructions)
        {
            if (softwareName == null) throw new ArgumentNullException("softwareName");
            // Stays false on every early return or exception, so the finally block clears
            // InitialPatientData.
            bool setInitialPatientData = false;
            WasTestImported = false;
            InitialPatientData = null;
            CancellationTokenSource cts = null;
            // Hooked to the splash closing so that a user who closes it also cancels the pending
            // event subscription; the source may already be disposed, hence the
            // ObjectDisposedException catch.
            Action<string> CloseCTS = (string text) =>
            {
                try
                {
                    if (cts != null) cts.Cancel();
                    Shared.LoggingNote(4, string.Format("closeCTS (no exception) | cts = {0} | {1}", cts != null, text));
                }
                catch (ObjectDisposedException)
                {
                    Shared.LoggingNote(4, string.Format("closeCTS (ODE) | cts = {0} | {1}", cts != null, text));
                }
            };
            // Subscribed before the splash is shown so a close at any later point reaches
            // CloseCTS.
            Settings.SplashClosed += CloseCTS;
            Settings.ShowSplashAsync("Starting " + testTypeString);
            try
            {
                bool showTest = false;
                bool showImporter = false;
                if (!Cloud.Login(Cloud.LoginUIEnum.GUI))
                {
                    Shared.LoggingNote(2, "HandleEMRTest: Couldn't log in");
                    return null;
                }
                // Cloned before HasTest because handleMe is passed by ref and may be replaced or
                // changed there.
                InitialPatientData = (ScheduledTest)handleMe.Clone();
                int score;
                int perfectMatchCount;
                Cloud.HasTest(ref handleMe, handleMe.Type, out _, out score, out perfectMatchCount);

                bool importRecordingLater = false;
                System.Threading.Tasks.Task SSETask = null;

                if (Settings.DidUserCloseSplash)
                {
                    Shared.LoggingNote(3, "HandleEMRTest returned null (splash was closed A)");
                    return null;
                }
                // Exactly one match takes the direct download path, which recomputes the importer
                // flag later; two or more matches go straight to the importer.
                if (perfectMatchCount > 0)
                {
                    Shared.LoggingNote(3, string.Format("HandleEMRTest: perfect match count = {0}", perfectMatchCount));
                    showTest = perfectMatchCount == 1;
                    showImporter = true;
                }
                else
                {
                    // With no match the user picks a device: Canceled aborts, ImportNow opens the
                    // importer, and any other result schedules a new test.
                    Cloud.ChooseVALRARIXDeviceResultEnum choiceResult = Cloud.ChooseVALRARIXDevice(handleMe);
                    if (choiceResult == Cloud.ChooseVALRARIXDeviceResultEnum.Canceled)
                    {
                        Shared.LoggingNote(3, "HandleEMRTest returned null (Device Choice Canceled... Canceling Scheduling of Test)");
                        return null;
                    }
                    else if (choiceResult == Cloud.ChooseVALRARIXDeviceResultEnum.ImportNow)
                        showImporter = true;
                    else
                    {
                        // The optional hook can adjust handleMe for scheduling or veto it by
                        // returning false.
                        if (adjustForScheduling != null && !adjustForScheduling(handleMe))
                        {
                            Shared.LoggingNote(3, "HandleEMRTest returned null (adjustForScheduling returned false)");
                            return null;
                        }

                        cts = new CancellationTokenSource();
                        try
                        {
                            // Subscribing before ScheduleTest means an event sent right after
                            // scheduling can still be received. The callback returns false only
                            // for an exact "importReady" or "importNotYetRequired" message naming
                            // this EMR ID and test type; null and any other message return true,
                            // and the second message also sets importRecordingLater.
                            SSETask = Shared.SubscribeSSEAsync(Settings.SiteID, handleMe.EMRID, (message) =>
                                {
                                    if (message != null)
                                    {

                                        Shared.LoggingNote(3, "SSE Message: " + message);
                                        bool readyToImport = message.Equals(string.Format("importReady {0} {1}", handleMe.EMRID, handleMe.Type));
                                        bool importLaterIsOk = message.Equals(string.Format("importNotYetRequired {0} {1}", handleMe.EMRID, handleMe.Type));
                                        if (importLaterIsOk)
                                            importRecordingLater = true;
                                        return !readyToImport && !importLaterIsOk;
                                    }
                                    return true;
                                }, cts.Token);

                            // A failed schedule cancels the subscription before giving up.
                            if (!Cloud.ScheduleTest(handleMe, true))
                            {
                                cts.Cancel();
                                Shared.LoggingNote(3, "ScheduleTest returned null... Canceling Scheduling of Test");
                                return null;
                            }

                            // The task may already have finished during scheduling, in which case
                            // the wait dialog is skipped.
                            if (SSETask.Status == TaskStatus.RanToCompletion)
                            {
                                showTest = true;
                            }
                            else
                            {
                                //show wait while importing form
                                if (Settings.DidUserCloseSplash)
                                {
                                    Shared.LoggingNote(3, "HandleEMRTest returned null (splash was closed B)");
                                    return null;
                                }
                                // The dialog is given SSETask, and the task's status is read only
                                // after the dialog closes.
                                using (TestActionDialog waitForImportDialog = new TestActionDialog(testTypeString, softwareName, manualImportInstructions, SSETask))
                                {
                                    waitForImportDialog.Shown += (object o, EventArgs ev) =>
                                    {
                                        //The server may import the test before we can call ShowDialog
                                        //That closes the splash, so call ShowDialog anyway and
                                        //close the splash when the form shows.
                                        Settings.HideSplashAsync();
                                    };
                                    DialogResult result = waitForImportDialog.ShowDialog();
                                    TaskStatus SSEStatus = SSETask.Status;
                                    // Any status other than RanToCompletion, such as the dialog
                                    // closing while still waiting, cancels the subscription.
                                    if (SSEStatus == TaskStatus.RanToCompletion)
                                    {
                                        showTest = true;
                                    }
                                    else
                                    {
                                        Shared.LoggingNote(3, string.Format("SSETask = {0}; DialogResult = {1}", SSEStatus, result));
                                        cts.Cancel();

                                    }

                                    // Yes with no completed import means the user chose manual
                                    // import: the just-scheduled test, which must not yet be
                                    // complete, is cancelled and the importer opens.
                                    if (result == DialogResult.Yes && !showTest)
                                    {
                                        showImporter = true;
                                        if (handleMe.DateComplete.HasValue)
                                            throw new InvalidOperationException("Expects DateComplete to be null");
                                        handleMe.CancelTest();
                                    }
                                }
                            }



                            if (Settings.DidUserCloseSplash)
                            {
                                Shared.LoggingNote(3, "HandleEMRTest returned null (splash was closed C)");
                                return null;
                            }
                        }
                        finally
                        {
                            // Detached before disposing cts so a later splash close cannot reach
                            // the disposed source through CloseCTS.
                            Settings.SplashClosed -= CloseCTS;
                            cts.Dispose();
                        }
                    }
                }

                List<ScheduledTest> newTests = null;
                // An importNotYetRequired message also completes the task and sets showTest, so
                // this check must stay ahead of the showTest branch; it shows the ABPM message and
                // imports nothing.
                if (importRecordingLater)
                {
                    using (MessageForm abpmMsg = new MessageForm("ABPM Programming Finished", null, MessageBoxButtons.OK,
                        abpmMessage, abpmMessageLink))
                    {
                        abpmMsg.Shown += (object s, EventArgs ev) => Settings.HideSplashAsync();
                        abpmMsg.ShowDialog();
                    }
                    return null;
                }
                if (!showTest && !showImporter)
                {
                    Shared.LoggingNote(3, "HandleEMRTest: nothing shown or imported");
                }
                if (showTest)
                {
                    Settings.ShowSplashAsync("Importing test", "Downloading test results from VALRARIX cloud to patient record.");
                    newTests = Cloud.GetTestInfo(handleMe, false, false, true);
                    // Falls back to the importer unless exactly one test is found, and downloads
                    // only in that case.
                    showImporter = newTests == null || newTests.Count != 1;
                    if (!showImporter)
                        Cloud.DownloadTest(newTests[0], false, false);
                }

                if (showImporter)
                {
                    newTests = Cloud.GrabTest(handleMe);
                }


                if (newTests == null || newTests.Count == 0)
                {
                    Shared.LoggingNote(3, "HandleEMRTest returned null (no test found)");
                    return null;
                }


                // May remove every test, hence the second emptiness check.
                ProcessGrabbedTests(newTests);
                
                if (newTests.Count == 0) return null;

                // Taken from the first element; the returned list is documented as descending.
                InitialPatientData.DateComplete = newTests[0].DateComplete;

                setInitialPatientData = true;
                return newTests;
            }
            catch (ObjectDisposedException)
            {
                Shared.LoggingNote(3, "ObjectDisposedException (returns null)");
                return null;
            }
            finally
            {
                // Keeps InitialPatientData only for a call that returned tests.
                if (!setInitialPatientData)
                    InitialPatientData = null;
                Settings.SplashClosed -= CloseCTS;
            }
        }

        private void ProcessGrabbedTests(List<ScheduledTest> tests)
        {
            if (tests == null) throw new ArgumentNullException(nameof(tests));
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = tests.Count - 1; i >= 0; i--)
            {
                if (tests[i].Files.Count == 0)
                {
                    LogNoFileDownload(tests[i]);
                    // Removed tests are logged and unlocked; tests with files stay in the list
                    // untouched.
                    tests[i].Unlock();
                    tests.RemoveAt(i);
                }
            }
        }

        public void ConcludeTest(ScheduledTest concludeMe)
        {
            if (concludeMe == null) throw new ArgumentNullException(nameof(concludeMe));
            // Set before the file loop, so CloseSplash treats the test as imported even if none of
            // its files exist.
            WasTestImported = true;

            foreach (string file in concludeMe.Files) {
                // Paths missing on disk are skipped silently; existing ones already in
                // InitialPatientData are logged and not added twice.
                if (File.Exists(file))
                {
                    if (InitialPatientData.Files.Contains(file))
                        Shared.LoggingNote(1, "ConcludeTest: Attempt to add duplicate file to Files");
                    else
                        InitialPatientData.Files.Add(file);
                }
            }
            // Concluded with the accumulated patient data, which by now holds files from every
            // test concluded so far.
            concludeMe.ConcludeTest(InitialPatientData);
        }

        public void ConcludeTest(List<ScheduledTest> concludeUs)
        {
            if (concludeUs == null) throw new ArgumentNullException(nameof(concludeUs));
            for (int i = 0; i < concludeUs.Count; i++)
            {
                this.ConcludeTest(concludeUs[i]);
            }
            // Closing the splash here makes this overload the end of the flow.
            this.CloseSplash();
        }

        /// <summary>
        /// Only call this method when you're done taking tests.
        /// </summary>
        public void CloseSplash()
        {
            Settings.CloseSplashAsync();

            // HL7 output needs both a concluded test and the HL7OutputEnabled setting.
            if (this.WasTestImported && (bool)Settings.GetSetting(Settings.SettingsEnum.HL7OutputEnabled))
            {
                BobsMethods.Wrapper<string> nameWrapper = new BobsMethods.Wrapper<string>(null);

                // DoctorList fills nameWrapper; leaving it null skips the HL7 message entirely.
                using (DoctorList lexi = new DoctorList(nameWrapper)) lexi.ShowDialog();
                if (nameWrapper.Value != null) {
                    string dir = (string)Settings.GetSetting(Settings.SettingsEnum.HL7DirectoryPath);
                    bool directoryExists = Directory.Exists(dir);
                    // A missing folder is created only if the user agrees; a failed creation shows
                    // the error and leaves directoryExists false, which leads to the second
                    // message.
                    if (!directoryExists && System.Windows.Forms.DialogResult.Yes == MessageBox.Show("The HL7 folder does not exist, would you like to create it now?", "Create Folder", MessageBoxButtons.YesNo))
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(dir, Shared.DesiredDirectorySecurity);
                            directoryExists = true;
                        }
                        catch (Exception ex) { MessageBox.Show(ex.Message, "Couldn't create directory"); }
                    }
                    if (directoryExists)
                    {
                        // The doctor is set on the same object that WriteHL7 is then called on.
                        this.InitialPatientData.Doctor = nameWrapper.Value;
                        this.InitialPatientData.WriteHL7(dir, GetHL7Description(InitialPatientData));
                    }
                    else
                    {
                        MessageBox.Show("The HL7 directory doesn't exist, so no message could be sent.");
                    }
                }
            }
        }
    }
}
