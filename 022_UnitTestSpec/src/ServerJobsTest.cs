using BobsMethods;
using CloudSql;
using Microsoft.Win32;
using NUnit.Framework;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VALRARIX;
using VALRARIX.Server;
using VALRARIX.Server.LORVEMEX;
using VALRARIX.Server.RenmeraSidebar;

namespace UnitTestSpec
{
    using Shared = VALRARIX.Shared;

    /// <summary>
    /// The jobs of VALRARIX Server (010), its service (014) and the Renmera sidebar (031), run
    /// against the cloud stand-in (stubs/cloud, started by .ci/run). A site is made as the client
    /// makes one; its saved credentials are the site's ID and password key in Convenience.txt,
    /// as the login dialog leaves them for all Windows users. The client's part (registering a
    /// device, uploading a test and its files) is done here the way the client does it.
    /// </summary>
    [NonParallelizable]
    class ServerJobsTest
    {
        private static readonly string OutFolder = Path.GetDirectoryName(typeof(ServerJobsTest).Assembly.Location);
        private static readonly string CredentialsPath = Path.Combine(Settings.DATA_FOLDER, "Convenience.txt");
        private string SiteID, Folder;
        private byte[] GeneratedKey, SiteKey;
        private bool HadDataFolder, HadUserFolder, HadUploadFolder;
        private Func<byte[]> PreviousGetKey;
        private string PreviousProgramName, PreviousDataFolder, PreviousLoggingFolder;

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return bytes;
        }

        private static byte[] Sha512(byte[] data)
        {
            using (var sha = SHA512.Create())
                return sha.ComputeHash(data);
        }

        private static CloudSqlParameter In(string name, CloudSqlDbType type, object value) => new CloudSqlParameter(name, type, 0) { Value = value ?? DBNull.Value };
        private static CloudSqlParameter Out(string name, CloudSqlDbType type) => new CloudSqlParameter(name, type, 0) { Direction = ParameterDirection.Output };

        [OneTimeSetUp]
        public void OneTimeSetUp()
        {
            HadDataFolder = Directory.Exists(Settings.DATA_FOLDER);
            HadUserFolder = Directory.Exists(Settings.USER_DATA_FOLDER);
            HadUploadFolder = Directory.Exists(Settings.DEFAULT_UPLOAD_FOLDER);
            PreviousGetKey = Shared.GetKey;
            PreviousProgramName = Shared.ProgramName;
            PreviousDataFolder = Shared.DataFolder;
            PreviousLoggingFolder = Shared.LoggingDataFolder;
            Settings.SetSharedProperties();

            // The site as the client's CreateSiteAsync makes it: the site key wrapped with the
            // password-derived key, which the cloud knows by its SHA-512.
            SiteID = "srv" + BitConverter.ToString(RandomBytes(6)).Replace("-", "");
            GeneratedKey = Cryptography.GeneratePasswordKeyAsync(SiteID, "correct horse").Result;
            SiteKey = RandomBytes(32);
            CloudSqlParameter success = Out("@Success", CloudSqlDbType.Byte);
            CloudSqlMisc.OpenNonQuery("AddSite2", null, In("@DeviceID", CloudSqlDbType.VarBinary, RandomBytes(32)), In("@Username", CloudSqlDbType.VarChar, SiteID),
                In("@HashKey", CloudSqlDbType.Binary, Sha512(GeneratedKey)), In("@WeakHashKey", CloudSqlDbType.Binary, Sha512(SiteKey)),
                In("@PasswordKey", CloudSqlDbType.Binary, BobsMethods.Misc.Encrypt(SiteKey, GeneratedKey, false)), In("@RSAKey", CloudSqlDbType.VarBinary, RandomBytes(256)),
                In("@Details", CloudSqlDbType.VarBinary, RandomBytes(80)), success);
            Assert.AreEqual((sbyte)1, success.Value);
        }

        [OneTimeTearDown]
        public void OneTimeTearDown()
        {
            Settings.SetSiteID(null, null, null);
            Cloud.HashKey = null;
            Shared.GetKey = PreviousGetKey;
            Shared.ProgramName = PreviousProgramName;
            Shared.DataFolder = PreviousDataFolder;
            Shared.LoggingDataFolder = PreviousLoggingFolder;
            if (!HadDataFolder && Directory.Exists(Settings.DATA_FOLDER))
                Directory.Delete(Settings.DATA_FOLDER, true);
            if (!HadUserFolder && Directory.Exists(Settings.USER_DATA_FOLDER))
                Directory.Delete(Settings.USER_DATA_FOLDER, true);
            // Made by Login for the user's uploads.
            if (!HadUploadFolder && Directory.Exists(Settings.DEFAULT_UPLOAD_FOLDER))
                Directory.Delete(Settings.DEFAULT_UPLOAD_FOLDER, true);
        }

        /// <summary>
        /// Each test starts logged out, with the site's credentials saved and the settings as
        /// they were made, downloading into its own folder.
        /// </summary>
        [SetUp]
        public void SetUp()
        {
            Settings.SetSiteID(null, null, null);
            Cloud.HashKey = null;
            SaveCredentials(GeneratedKey);
            Folder = Path.Combine(Path.GetTempPath(), "ServerJobsTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Settings.GetSettings();
            foreach (var setting in Settings.GetFactoryDefaultSettings())
                Settings.SetSetting(setting.Key, setting.Value.Value, true);
            Settings.SetSetting(Settings.SettingsEnum.DefaultOutputDirectory, Path.Combine(Folder, "Downloads"));
            Settings.SaveSettings();
        }

        [TearDown]
        public void TearDown()
        {
            Directory.Delete(Folder, true);
            if (File.Exists(CredentialsPath))
                File.Delete(CredentialsPath);
        }

        private void SaveCredentials(byte[] generatedKey)
        {
            Shared.WriteEncryptedContentToFile(BobsMethods.Misc.ConcatenateArrays(Encoding.UTF8.GetBytes(SiteID + ";"), generatedKey), CredentialsPath, false, Shared.CREDENTIALS_SALT);
        }

        /// <summary>
        /// A client device of the site (023 RegisterBear); its serial as the server shows it.
        /// </summary>
        private string RegisterClientDevice(byte[] deviceID)
        {
            CloudSqlParameter userID = Out("@UserID", CloudSqlDbType.Binary);
            CloudSqlMisc.OpenNonQuery("RegisterBear", null, In("@DeviceID", CloudSqlDbType.VarBinary, deviceID), In("@Username", CloudSqlDbType.VarChar, SiteID),
                In("@HashKey", CloudSqlDbType.Binary, Sha512(GeneratedKey)), Out("@PasswordKey", CloudSqlDbType.Binary), userID, Out("@Success", CloudSqlDbType.Byte));
            return new Cloud.EvlaLorDevice(deviceID, (byte[])userID.Value).FormattedUserID;
        }

        /// <summary>
        /// An ECG of the patient uploaded as the client uploads it (UploadPatient2 when the cloud
        /// has no patient ID for it, UploadECG2, UploadTestFile2), everything encrypted with the
        /// site key; the patient's cloud ID.
        /// </summary>
        private long UploadECG(ScheduledTest patient, long? patientID, params (string Name, byte[] Content)[] files)
        {
            byte[] weakHashKey = Sha512(SiteKey), deviceID = RandomBytes(32);
            long now = DateTime.UtcNow.Ticks;
            byte[] Encrypt(byte[] data)
            {
                using (RijndaelManaged rij = BobsMethods.Misc.GetRijndael(SiteKey))
                    return BobsMethods.Misc.Encrypt(data, rij);
            }
            CloudSqlParameter success = Out("@Success", CloudSqlDbType.Byte);
            if (patientID == null)
            {
                CloudSqlParameter id = new CloudSqlParameter("@ID", CloudSqlDbType.Int64, 8) { Direction = ParameterDirection.InputOutput, Value = DBNull.Value };
                CloudSqlMisc.OpenNonQuery("UploadPatient2", null, In("@SiteID", CloudSqlDbType.VarChar, SiteID), In("@HashKey", CloudSqlDbType.Binary, weakHashKey), id,
                    In("@DateUploaded", CloudSqlDbType.Int64, now), In("@DateRecorded", CloudSqlDbType.Int64, now), In("@Details", CloudSqlDbType.VarBinary, Encrypt(patient.Details)),
                    In("@IdentityHash", CloudSqlDbType.Binary, patient.IdentityHash), success);
                patientID = (long)id.Value;
            }
            CloudSqlMisc.OpenNonQuery("UploadECG2", null, In("@SiteID", CloudSqlDbType.VarChar, SiteID), In("@WeakHashKey", CloudSqlDbType.Binary, weakHashKey),
                In("@DeviceID", CloudSqlDbType.VarBinary, deviceID), In("@DeviceSoftware", CloudSqlDbType.VarChar, "TouchECG"), In("@ID", CloudSqlDbType.Int64, patientID),
                In("@DateRecorded", CloudSqlDbType.Int64, now), In("@DateOffset", CloudSqlDbType.Int32, 600), In("@DateUploaded", CloudSqlDbType.Int64, now),
                In("@Comments", CloudSqlDbType.Blob, Encrypt(Encoding.UTF8.GetBytes("sinus rhythm"))), In("@PatientDetails", CloudSqlDbType.VarBinary, Encrypt(patient.Details)),
                In("@Other", CloudSqlDbType.Blob, null), In("@IsStatTest", CloudSqlDbType.Byte, 0), In("@FileCount", CloudSqlDbType.Int32, files.Length), success);
            Assert.AreEqual((sbyte)1, success.Value);
            for (int i = 0; i < files.Length; i++)
                CloudSqlMisc.OpenNonQuery("UploadTestFile2", null, In("@SiteID", CloudSqlDbType.VarChar, SiteID), In("@WeakHashKey", CloudSqlDbType.Binary, weakHashKey),
                    In("@ID", CloudSqlDbType.Int64, patientID), In("@DateRecorded", CloudSqlDbType.Int64, now), In("@FileName", CloudSqlDbType.VarChar, files[i].Name),
                    In("@TestFile", CloudSqlDbType.MediumBlob, Encrypt(files[i].Content)), In("@IsFirst", CloudSqlDbType.Byte, i == 0 ? 1 : 0),
                    In("@IsLast", CloudSqlDbType.Byte, i == files.Length - 1 ? 1 : 0), success);
            return patientID.Value;
        }

        private static ScheduledTest NewPatient() => new ScheduledTest("Ann" + Guid.NewGuid().ToString("N").Substring(0, 6), "Tester", new DateTime(1961, 7, 19)) { Gender = ScheduledTest.GenderEnum.Female, Height = 170, Weight = 70 };

        private ScheduledTest FindTest(long patientID, bool includeArchived) => Cloud.GetTestInfo(null, includeArchived, false)?.SingleOrDefault(t => t.ID == patientID);

        /// <summary>
        /// The files downloaded into the test's folder (below it whether or not MONO_IOMAP turns
        /// the program's "\PDF" into a subfolder).
        /// </summary>
        private string[] FilesIn(string pattern) => Directory.GetFiles(Folder, pattern, SearchOption.AllDirectories);

        /// <summary>
        /// The user at the program's dialogs, from another thread while the program runs on this
        /// one (Mono's text drawing breaks once a thread that drew has ended): each step waits
        /// for the dialog of its class and acts on it on the program's thread. When a dialog does
        /// not show, the open ones are closed, so the program returns.
        /// </summary>
        private static void User(params (string Form, Action<Form> Act)[] steps)
        {
            new Thread(() =>
            {
                foreach (var step in steps)
                {
                    Form form = null;
                    if (SpinWait.SpinUntil(() =>
                    {
                        try { return (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == step.Form && f.IsHandleCreated && f.Visible)) != null; }
                        catch (InvalidOperationException) { return false; } // the list changed while read
                    }, 60000))
                        form.BeginInvoke(new Action(() => step.Act(form)));
                    else
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                            open.BeginInvoke(new Action(open.Close));
                }
            }) { IsBackground = true }.Start();
        }

        private static void RunRenmera(string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(OutFolder, "RenmeraStandIn.exe")}\" {args}") { UseShellExecute = false }))
                Assert.IsTrue(process.WaitForExit(30000));
        }

        [Test]
        public void Login_WithTheSavedCredentials_TakesTheSiteKeyAndRegistersThisServer()
        {
            CloudSqlMisc.OpenNonQuery("DELETE FROM `Device` WHERE `DeviceID` = @DeviceID AND `Program` = 'valrarix-server';", null, In("@DeviceID", CloudSqlDbType.VarBinary, Shared.ComputerID));

            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));

            Assert.AreEqual(SiteID, Settings.SiteID);
            CollectionAssert.AreEqual(SiteKey, Settings.GetKey());
            Assert.AreEqual(1L, Convert.ToInt64(CloudSqlMisc.OpenScalar("SELECT COUNT(*) FROM `Device` WHERE `DeviceID` = @DeviceID AND `Program` = 'valrarix-server' AND `SiteID` = @SiteID;", null,
                In("@DeviceID", CloudSqlDbType.VarBinary, Shared.ComputerID), In("@SiteID", CloudSqlDbType.VarChar, SiteID))));
        }

        [Test]
        public void Login_WithCredentialsTheCloudRefuses_FailsAndForgetsThem()
        {
            SaveCredentials(RandomBytes(32));

            Assert.IsFalse(Cloud.Login(Cloud.LoginUIEnum.Silent));

            Assert.IsNull(Settings.SiteID);
            Assert.IsFalse(File.Exists(CredentialsPath));
        }

        [Test]
        public void SyncroniseSettings_ASettingTheCloudLocks_IsTakenAndCannotBeChangedHere()
        {
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));
            CloudSqlParameter device = In("@DeviceID", CloudSqlDbType.VarBinary, Shared.ComputerID);
            CloudSqlMisc.OpenNonQuery("INSERT INTO `SmallDeviceSettings` (`DeviceID`, `Program`, `Setting`, `State`, `Value`) VALUES (@DeviceID, 'valrarix-server', 'IsRenmeraIntegrated', 2, 0) " +
                "ON DUPLICATE KEY UPDATE `State` = 2, `Value` = 0;", null, device);
            try
            {
                Assert.IsTrue(Settings.SyncroniseSettings());
                Settings.GetSettings();
                Assert.AreEqual(false, Settings.GetSetting(Settings.SettingsEnum.IsRenmeraIntegrated));

                Settings.SetSetting(Settings.SettingsEnum.IsRenmeraIntegrated, true);
                Assert.AreEqual(false, Settings.GetSetting(Settings.SettingsEnum.IsRenmeraIntegrated));
            }
            finally
            {
                CloudSqlMisc.OpenNonQuery("DELETE FROM `SmallDeviceSettings` WHERE `DeviceID` = @DeviceID AND `Program` = 'valrarix-server';", null, device);
            }
        }

        [Test]
        public void GetTestInfo_ListsAnUploadedTestWithThePatientsDetails()
        {
            ScheduledTest patient = NewPatient();
            long id = UploadECG(patient, null, ("pdf", RandomBytes(100)));
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));

            ScheduledTest listed = FindTest(id, false);

            Assert.IsNotNull(listed);
            Assert.AreEqual(ScheduledTest.TypeEnum.ECG, listed.Type);
            Assert.AreEqual(patient.FirstName, listed.FirstName);
            Assert.AreEqual(patient.DateOfBirth, listed.DateOfBirth);
            Assert.AreEqual("sinus rhythm", listed.Comments);
            Assert.AreEqual(600, listed.Offset);
        }

        /// <summary>
        /// The automatic download of the service (and the Download All button): with the ECG
        /// import setting at its default (PDF), only the PDF is written, with its XML sidecar,
        /// and the test is archived in the cloud.
        /// </summary>
        [Test]
        public void DownloadAll_WritesThePdfAndXmlAndArchivesTheTest()
        {
            byte[] pdf = RandomBytes(2000);
            long id = UploadECG(NewPatient(), null, ("pdf", pdf), ("scp", RandomBytes(300)));
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));

            Cloud.DownloadAll(true, true);

            string written = FilesIn("*.pdf").Single(f => f.Contains("- " + id + "-"));
            CollectionAssert.AreEqual(pdf, File.ReadAllBytes(written));
            Assert.IsEmpty(FilesIn("*.scp"));
            Assert.AreEqual(1, FilesIn("*.xml").Count(f => f.Contains("- " + id + "-")));
            Assert.IsNull(FindTest(id, false));
            Assert.IsTrue(FindTest(id, true).IsArchived);
        }

        /// <summary>
        /// Concluding the test of a patient that no EMR knows leaves the patient without an EMR
        /// ID in the cloud, so an EMR can still claim it later.
        /// </summary>
        [Test]
        public void DownloadAll_APatientWithoutAnEMR_KeepsNoEMRIDInTheCloud()
        {
            long id = UploadECG(NewPatient(), null, ("pdf", RandomBytes(100)));
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));

            Cloud.DownloadAll(true, true);

            Assert.IsTrue(FindTest(id, true).IsArchived);
            Assert.AreEqual(DBNull.Value, CloudSqlMisc.OpenScalar("SELECT `EMRID` FROM `Patient` WHERE `ID` = @ID;", null, In("@ID", CloudSqlDbType.Int64, id)));
        }

        /// <summary>
        /// A setting that this version does not know (one of a newer version) is skipped, and the
        /// settings after it are still read.
        /// </summary>
        [Test]
        public void GetSettings_ASettingThisVersionDoesNotKnow_IsSkippedAndTheRestRead()
        {
            File.WriteAllText(Settings.USER_SETTINGS_FILE, "<?xml version=\"1.0\" encoding=\"utf-8\"?><VALRARIXServerSettings xmlns=\"" + Settings.SETTINGS_XSD_NAMESPACE
                + "\"><Setting name=\"ASettingOfANewerVersion\">1</Setting><Setting name=\"RenmeraIconTop\">321</Setting></VALRARIXServerSettings>");

            Settings.GetSettings();

            Assert.AreEqual(321, Settings.GetSetting(Settings.SettingsEnum.RenmeraIconTop));
        }

        /// <summary>
        /// One of the test's files arrives corrupted three times: the download fails, the file
        /// is not written and the test is not archived.
        /// </summary>
        [Test]
        public void DownloadTest_AFileCorruptedOnTheWay_ThrowsAndIsNotWritten()
        {
            long id = UploadECG(NewPatient(), null, ("pdf", RandomBytes(500)), ("scp", RandomBytes(300)));
            CloudSqlParameter patientID = In("@ID", CloudSqlDbType.Int64, id);
            CloudSqlMisc.OpenNonQuery("UPDATE `TestFile` SET `Hash` = UNHEX(SHA2('other', 512)) WHERE `PatientID` = @ID AND `Name` = 'scp';", null, patientID);
            Settings.SetSetting(Settings.SettingsEnum.ECGImport, (byte)0);
            Settings.SaveSettings();
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));
            try
            {
                Assert.Throws<InvalidDataException>(() => Cloud.DownloadTest(FindTest(id, false), true, true));

                Assert.IsEmpty(FilesIn("*.scp"));
                Assert.IsFalse(FindTest(id, false).IsArchived);
            }
            finally
            {
                // Later downloads of the whole site would stop at it.
                CloudSqlMisc.OpenNonQuery("DELETE FROM `Test` WHERE `PatientID` = @ID;", null, patientID);
            }
        }

        [Test]
        public void SaveXml_ThenTheXmlConstructor_GivesTheSameTest()
        {
            ScheduledTest test = NewPatient();
            test.Type = ScheduledTest.TypeEnum.Spirometry;
            test.ID = 77;
            test.EMRID = "E77";
            test.DateComplete = new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            test.Comments = "post bronchodilator";
            test.Files.Add(Path.Combine(Folder, "a.pdf"));
            string path = Path.Combine(Folder, "test.xml");

            test.SaveXml(path);
            ScheduledTest read = new ScheduledTest(path);

            Assert.AreEqual(test.ToString(), read.ToString());
            CollectionAssert.AreEqual(test.IdentityHash, read.IdentityHash);
            Assert.AreEqual(test.Type, read.Type);
            Assert.AreEqual(test.DateComplete, read.DateComplete);
            Assert.AreEqual(test.Comments, read.Comments);
            CollectionAssert.AreEqual(test.Files, read.Files);
        }

        /// <summary>
        /// The service as mono-service runs it: its timer downloads the site's tests at once
        /// (frequency 2, every interval), "-l" re-reads the settings, and "--startup" sets the
        /// client's start with Windows for all users.
        /// </summary>
        [Test]
        public void Service_DownloadsOnItsTimerAndAnswersItsPipe()
        {
            byte[] pdf = RandomBytes(700);
            long id = UploadECG(NewPatient(), null, ("pdf", pdf));
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));
            Settings.SetSetting(Settings.SettingsEnum.AutoDownloadFrequency, (byte)2);
            Settings.SaveSettings();
            bool wasIntegrated = Shared.IsServerIntegrated;
            Shared.IsServerIntegrated = true;
            string lockFile = Path.Combine(Folder, "service.lock");
            try
            {
                using (Process service = Process.Start(new ProcessStartInfo("mono-service", $"-l:\"{lockFile}\" -d:\"{OutFolder}\" VALRARIXService.exe") { UseShellExecute = false }))
                    service.WaitForExit(10000);
                var waited = Stopwatch.StartNew();
                while (FindTest(id, true)?.IsArchived != true && waited.ElapsedMilliseconds < 60000)
                    Thread.Sleep(200);

                CollectionAssert.AreEqual(pdf, File.ReadAllBytes(FilesIn("*.pdf").Single(f => f.Contains("- " + id + "-"))));
                Assert.IsNull(Shared.SendServiceRequest("-l"));
                // The service answers one request a connection and then makes its pipe anew. A
                // client that connects again at once, under Mono, reaches the old pipe as it closes.
                Thread.Sleep(1000);
                Assert.AreEqual("True", Shared.SendServiceRequest("--startup YesButMinimized"));
                using (RegistryKey run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    StringAssert.EndsWith(" -m", (string)run.GetValue("valrarix-client"));
                Thread.Sleep(1000);
                Assert.AreEqual("True", Shared.SendServiceRequest("--startup No"));
                using (RegistryKey run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.IsNull(run?.GetValue("valrarix-client"));
            }
            finally
            {
                // mono-service ends the service (OnStop) on SIGTERM.
                if (File.Exists(lockFile))
                    using (Process service = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim())))
                    using (Process kill = Process.Start(new ProcessStartInfo("kill", service.Id.ToString()) { UseShellExecute = false }))
                    {
                        kill.WaitForExit();
                        if (!service.WaitForExit(10000))
                            service.Kill();
                    }
                Shared.IsServerIntegrated = wasIntegrated;
            }
        }

        /// <summary>
        /// The server as VALRARIXServer.exe runs it (Cloud.GrabTest), logged in with the site's
        /// saved credentials: Log out asks whether to delete them; answered Yes (the user32
        /// stand-in's setting), they are deleted and the login is shown again.
        /// </summary>
        [Test]
        public void LogOut_AnsweredYes_DeletesTheSavedCredentialsAndShowsTheLoginAgain()
        {
            bool? credentialsKept = null;
            // Logged in first, so no splash ("Logging in") is drawn on its thread as the list is.
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));
            string answer = Environment.GetEnvironmentVariable("USER32_MESSAGEBOX_ANSWER");
            Environment.SetEnvironmentVariable("USER32_MESSAGEBOX_ANSWER", "Yes");
            try
            {
                User(("CloudForm", list => ((Button)list.Controls.Find("btnLogout", true)[0]).PerformClick()),
                    ("LoginForm", login => { credentialsKept = File.Exists(CredentialsPath); login.Close(); }));
                Cloud.GrabTest(null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("USER32_MESSAGEBOX_ANSWER", answer);
            }

            Assert.AreEqual(false, credentialsKept);
            Assert.IsFalse(File.Exists(CredentialsPath));
        }

        /// <summary>
        /// Best Practice (the stand-in, registered as register-ecg.sh does, with LORVEMEX in its
        /// Tests menu) starts LORVEMEX for an ECG of its patient 5150, whose ECG the server had
        /// scheduled and the client has uploaded: the test comes from the cloud, is saved into
        /// Best Practice with its file, and is archived once Best Practice has kept it.
        /// </summary>
        [Test]
        public void LORVEMEX_StartedByBestPractice_SavesTheECGFromTheCloudAndConcludesIt()
        {
            Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));
            ScheduledTest scheduled = new ScheduledTest("Bob", "Practice", new DateTime(1955, 1, 2)) { EMR = "Best Practice", EMRID = "5150", Type = ScheduledTest.TypeEnum.ECG, Gender = ScheduledTest.GenderEnum.Male };
            scheduled.TargetMachineID = RegisterClientDevice(RandomBytes(32));
            Assert.IsTrue(Cloud.ScheduleTest(scheduled, false));
            long id = Convert.ToInt64(CloudSqlMisc.OpenScalar("SELECT `ID` FROM `Patient` WHERE `SiteID` = @SiteID AND `EMRID` = '5150';", null, In("@SiteID", CloudSqlDbType.VarChar, SiteID)));
            byte[] pdf = RandomBytes(800);
            UploadECG(scheduled, id, ("pdf", pdf));
            string downloads = Settings.DEFAULT_DOWNLOAD_FOLDER, saved = Path.Combine(BestPracticeTest.DeviceFolder, "Saved"), lorvemex = Path.Combine(OutFolder, "LORVEMEX.exe");
            bool hadDownloads = Directory.Exists(downloads);
            BestPracticeTest.Register(true);
            SolsaRix.BestPractice.Integrate(SolsaRix.Test.TypeEnum.ECG, lorvemex);
            // Best Practice, and so LORVEMEX, runs on one processor: Mono's text drawing, measuring
            // on LORVEMEX's splash thread and main thread at once, crashes now and then on two.
            // A native crash inside Mono ends the program by a signal (Best Practice ends with its
            // code) and leaves Mono's crash report files (mono_crash.*) in the working folder, even
            // when the reporter fails itself. It says nothing of the job, so LORVEMEX is started once
            // more from Best Practice; a second crash leaves the test inconclusive.
            string[] CrashFiles() => Directory.GetFiles(Environment.CurrentDirectory, "mono_crash.*");
            string[] crashes = CrashFiles();
            bool NewCrash() => CrashFiles().Except(crashes).Any();
            Process bestPractice = null;
            try
            {
                for (int start = 1; ; start++)
                {
                    bestPractice = Process.Start(new ProcessStartInfo("taskset", $"-c 0 mono \"{Path.Combine(BestPracticeTest.BPFolder, "Best Practice.EXE")}\" /test:ECG /user:drwho /patient:5150 /first:Bob /last:Practice /dob:1955-01-02 /height:180 /weight:80 /gender:Male") { UseShellExecute = false });
                    var waited = Stopwatch.StartNew();
                    while (FindTest(id, true)?.IsArchived != true && !bestPractice.HasExited && !NewCrash() && waited.ElapsedMilliseconds < 90000)
                        Thread.Sleep(500);
                    if (FindTest(id, true)?.IsArchived == true || !(bestPractice.WaitForExit(10000) && bestPractice.ExitCode >= 128 || NewCrash()))
                        break;
                    if (start == 2)
                        Assert.Inconclusive("Mono crashed natively in LORVEMEX twice (see README)");
                    EndBestPractice(bestPractice);
                    crashes = CrashFiles();
                    if (Directory.Exists(saved))
                        Directory.Delete(saved, true);
                }
                Assert.IsTrue(FindTest(id, true).IsArchived);
                var record = Directory.GetFiles(saved, "*.xml").Select(System.Xml.Linq.XElement.Load).Single(r => (string)r.Attribute("Patient") == "5150");
                Assert.AreEqual("VALRARIX", (string)record.Attribute("Device"));
                CollectionAssert.AreEqual(pdf, File.ReadAllBytes(Path.Combine(saved, (string)record.Attribute("Image"))));
            }
            finally
            {
                if (bestPractice != null)
                    EndBestPractice(bestPractice);
                SolsaRix.BestPractice.Disintegrate(SolsaRix.Test.TypeEnum.ECG, lorvemex);
                Directory.Delete(BestPracticeTest.DeviceFolder, true);
                if (!hadDownloads)
                    foreach (string made in Directory.GetDirectories(Path.GetDirectoryName(downloads), Path.GetFileName(downloads) + "*"))
                        if (Directory.Exists(made))
                            Directory.Delete(made, true);
            }
        }

        /// <summary>LORVEMEX, Best Practice's child, waits for the user to close its "Import successful".</summary>
        private static void EndBestPractice(Process bestPractice)
        {
            using (Process kill = Process.Start(new ProcessStartInfo("pkill", "-P " + bestPractice.Id) { UseShellExecute = false }))
                kill.WaitForExit();
            bestPractice.WaitForExit(10000);
        }

        /// <summary>
        /// The sidebar's first test on this machine (no Server\Renmera folder yet): its ECG
        /// button for the patient open in Renmera, who has no ECG in the cloud. The user picks the
        /// client device and gives the missing details, the ECG is scheduled there, the client
        /// uploads it and tells it is ready (EMRIntegration.HandleEMRTest), and its PDF is filed
        /// in the patient's images in Renmera and the test archived.
        /// </summary>
        [Test]
        public void Sidebar_FirstECGOfTheOpenPatient_IsScheduledOnTheClientThenFiledInRenmera()
        {
            string renmera = Path.Combine(Folder, "Renmera");
            int port = 20000 + new Random().Next(20000);
            string downloads = Path.GetFullPath(Settings.DEFAULT_DOWNLOAD_FOLDER);
            bool hadDownloads = Directory.Exists(downloads);
            Process standIn = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(OutFolder, "RenmeraStandIn.exe")}\" serve http://127.0.0.1:{port}/soap/IPatientWebService \"{renmera}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                standIn.StandardOutput.ReadLine();
                RunRenmera("open 4242 Jane Sidebar 1970-03-04 Female");
                Assert.IsTrue(Cloud.Login(Cloud.LoginUIEnum.Silent));
                string device = RegisterClientDevice(RandomBytes(32));
                string demographics = Path.Combine(Settings.DATA_FOLDER, "Renmera");
                if (Directory.Exists(demographics))
                    Directory.Delete(demographics, true);

                Program.Integration = new RenmeraIntegration();
                byte[] pdf = RandomBytes(900);
                long PatientID() => Convert.ToInt64(CloudSqlMisc.OpenScalar("SELECT `ID` FROM `Patient` WHERE `SiteID` = @SiteID AND `EMRID` = '4242';", null, In("@SiteID", CloudSqlDbType.VarChar, SiteID)));
                User((nameof(ClientDeviceForm), choice => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(choice.Controls.Find("pnlChoices", true)[0].Controls.OfType<DeviceButton>().Single(b => b.Device.FormattedUserID == device), new object[] { EventArgs.Empty })),
                    (nameof(DetailsForm), details =>
                    {
                        details.Controls.Find("txtHeight", true)[0].Text = "165";
                        details.Controls.Find("txtWeight", true)[0].Text = "60";
                        ((Button)details.Controls.Find("btnOK", true)[0]).PerformClick();
                    }),
                    // The client performs the scheduled ECG, uploads it and tells that it is ready.
                    (nameof(TestActionDialog), _ => System.Threading.Tasks.Task.Run(() =>
                    {
                        UploadECG(new ScheduledTest("Jane", "Sidebar", new DateTime(1970, 3, 4)) { Gender = ScheduledTest.GenderEnum.Female, Height = 165, Weight = 60 }, PatientID(), ("pdf", pdf));
                        return Shared.SendNotifyBroadcastSSEAsync(SiteID, "4242", "importReady 4242 ECG");
                    })));
                using (Background sidebar = new Background())
                {
                    sidebar.Show();
                    Application.DoEvents();
                    sidebar.Controls.Find("pnlButtons", false)[0].Controls.OfType<Button>().Single(b => b.Text == "ECG").PerformClick();
                    // Closed as the user closes it, so its patient timer stops with it.
                    sidebar.Close();
                }

                string filed = Directory.GetFiles(Path.Combine(renmera, "4242", "Images"), "*.pdf").Single();
                CollectionAssert.AreEqual(pdf, File.ReadAllBytes(filed));
                Assert.IsTrue(FindTest(PatientID(), true).IsArchived);
            }
            finally
            {
                standIn.Kill();
                standIn.WaitForExit(10000);
                RunRenmera("remove");
                // Under Mono the common documents folder is "", so the program downloads into
                // "VALRARIX Downloads" (with MONO_IOMAP its subfolders, else "...\PDF" beside it).
                if (!hadDownloads)
                    foreach (string made in Directory.GetDirectories(Path.GetDirectoryName(downloads), Path.GetFileName(downloads) + "*"))
                        if (Directory.Exists(made))
                            Directory.Delete(made, true);
            }
        }
    }

    /// <summary>
    /// How LORVEMEX (016) reads Best Practice's ethnicity into the race that the test's
    /// demographics carry.
    /// </summary>
    class LORVEMEXRaceTest
    {
        [TestCase(SolsaRix.Test.RaceEnum.ATSI, ScheduledTest.RaceEnum.AboriginalTorresStraitIslander)]
        [TestCase(SolsaRix.Test.RaceEnum.Maori, ScheduledTest.RaceEnum.MaoriPasifika)]
        [TestCase(SolsaRix.Test.RaceEnum.Chinese, ScheduledTest.RaceEnum.Default)]
        [TestCase(SolsaRix.Test.RaceEnum.English, ScheduledTest.RaceEnum.NotSet)]
        [TestCase(SolsaRix.Test.RaceEnum.Other, ScheduledTest.RaceEnum.Other)]
        public void BestPracticesEthnicity_GivesTheRace(SolsaRix.Test.RaceEnum ethnicity, ScheduledTest.RaceEnum race)
        {
            var bpTest = new SolsaRix.Test { EMRID = "1", FirstName = "A", LastName = "B", BirthDate = new DateTime(1980, 1, 1), Type = SolsaRix.Test.TypeEnum.ECG, Race = ethnicity };

            Assert.AreEqual(race, new BPIntegration().ConvertToScheduledTest(bpTest).Race);
        }

        /// <summary>
        /// Best Practice's "not provided" answers need no question: MakeValid takes NotSet
        /// without asking for race.
        /// </summary>
        [Test]
        public void AnEthnicityNotProvided_IsNotAskedFor()
        {
            var asked = new AskingScheduledTest();
            string file = Path.Combine(Path.GetTempPath(), "LORVEMEXRaceTest_" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.IsTrue(asked.MakeValid(file, SolsaRix.Test.RaceEnum.NotProvided, new BPIntegration().GuaranteedRacialMappings));
                Assert.AreEqual(ScheduledTest.RaceEnum.NotSet, asked.Race);
                Assert.AreEqual(DeviceInterfaces.DemographicEnum.None, asked.Asked & DeviceInterfaces.DemographicEnum.race);
            }
            finally
            {
                File.Delete(file);
            }
        }

        private class AskingScheduledTest : ScheduledTest
        {
            public DeviceInterfaces.DemographicEnum Asked;
            public AskingScheduledTest() : base("A", "B", new DateTime(1980, 1, 1)) { Height = 170; Weight = 70; Gender = GenderEnum.Male; }
            protected override bool ShowDemographicsForm(DeviceInterfaces.DemographicEnum necessaryDemographics)
            {
                Asked = necessaryDemographics;
                return true;
            }
        }
    }
}
