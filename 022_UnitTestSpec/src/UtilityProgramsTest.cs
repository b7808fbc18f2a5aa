using BobsMethods;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnitTestSpec
{
    /// <summary>
    /// The suite's small programs (005, 007, 012, 013, 019, 020, 024, 030), run as the suite runs
    /// them: as programs under mono, or through their Program classes.
    /// </summary>
    class UtilityProgramsTest
    {
        private static readonly string OutFolder = Path.GetDirectoryName(typeof(UtilityProgramsTest).Assembly.Location);
        private static bool IsRoot => BobsMethods.Misc.IsCurrentUserAdministrator();
        private string Folder;

        [SetUp]
        public void SetUp()
        {
            Folder = Path.Combine(Path.GetTempPath(), "UtilityProgramsTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        [TearDown]
        public void TearDown() => Directory.Delete(Folder, true);

        private static ProcessStartInfo MonoStart(string exe, string args, IDictionary<string, string> environment)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(OutFolder, exe)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                if (variable.Value == null)
                    start.EnvironmentVariables.Remove(variable.Key);
                else
                    start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            return start;
        }

        /// <summary>
        /// Runs one of the suite's programs to its end: its exit code and its output (standard
        /// output, then standard error).
        /// </summary>
        private static (int ExitCode, string Output) Run(string exe, string args, IDictionary<string, string> environment = null, int timeoutMs = 60000)
        {
            using (Process process = Process.Start(MonoStart(exe, args, environment)))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    Assert.Fail(exe + " did not end");
                }
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        private static void WaitFor(Func<bool> condition, int timeoutMs = 30000)
        {
            var waited = Stopwatch.StartNew();
            while (!condition() && waited.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(100);
        }

        /// <summary>
        /// A stand-in for a program that a tested program starts: it writes its arguments into
        /// started.txt beside it.
        /// </summary>
        private static string WriteRecordingProgram(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, $"#!/bin/sh\necho \"{name} $@\" > \"{folder}/started.txt\"\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
            return Path.Combine(folder, "started.txt");
        }

        #region 005 ProcessRestarter (TalriVex.exe)

        [Test]
        public void ProcessRestarter_StartRefusesWithoutTheSetupLock()
        {
            Assert.Throws<InvalidOperationException>(() => VALRARIX.ProcessRestarter.Program.Start("-m"));
        }

        /// <summary>
        /// While setup holds its lock, Start copies the restarter into its folder under
        /// %ProgramData% and runs the copy. (Under Mono the copy cannot see Start's semaphores,
        /// which belong to this process, so it ends at once and Start returns.)
        /// </summary>
        [Test]
        public void ProcessRestarter_StartRunsACopyOfTheRestarter()
        {
            string copyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALRARIX", VALRARIX.ProcessRestarter.Program.DIRECTORY_NAME);
            // Mono cannot set the folder's access control, which Start does when it makes it.
            Directory.CreateDirectory(copyFolder);
            try
            {
                using (var setupLock = new Semaphore(1, 1, @"Global\ValrarixSetupLock"))
                {
                    Assert.IsTrue(setupLock.WaitOne(0));
                    try
                    {
                        VALRARIX.ProcessRestarter.Program.Start("-m");
                    }
                    finally
                    {
                        setupLock.Release();
                    }
                }
                Assert.IsTrue(File.Exists(Path.Combine(copyFolder, "TalriVex.exe")));
                Assert.IsTrue(File.Exists(Path.Combine(copyFolder, "BobsMethods.dll")));
                string log = File.ReadAllText(Path.Combine(copyFolder, $"TalriVex_{Environment.UserName}_log.txt"));
                StringAssert.Contains("Exited with", log);
            }
            finally
            {
                Directory.Delete(copyFolder, true);
            }
        }

        [Test]
        public void ProcessRestarter_QueuedCommandLineSplitsIntoProgramAndItsArguments()
        {
            string queued = string.Empty;
            BobsMethods.Misc.AddToArgsString(ref queued, @"C:\Program Files\VALRARIX\EvlaLor.exe");
            queued += " -m \"a b\"";
            CollectionAssert.AreEqual(new[] { @"C:\Program Files\VALRARIX\EvlaLor.exe", "-m \"a b\"" }, queued.GetArgsFromString(2));
            CollectionAssert.AreEqual(new[] { "EvlaLor.exe" }, "EvlaLor.exe".GetArgsFromString(2));
            CollectionAssert.AreEqual(new[] { "a\"b", @"c\d\", "e" }, @"""a\""b"" ""c\d\\"" e".GetArgsFromString(5));
        }

        #endregion

        #region 007 ServiceResponder

        [Test]
        public void ServiceResponder_RefusesToRunElevated()
        {
            if (!IsRoot)
                Assert.Ignore("Runs as an administrator only");
            var (exitCode, output) = Run("ServiceResponder.exe", "-p SomePipe");
            Assert.AreEqual(1, exitCode);
            StringAssert.Contains("cannot be run from an elevated", output);
        }

        /// <summary>
        /// Starts one of the suite's programs as a user without administrator rights: when the
        /// tests run as root, as nobody, who is given this test's folder (with the pipes' sockets
        /// made in it) and the display. Windows lets every account use the setup's pipe.
        /// </summary>
        private Process StartUnprivileged(string exe, string args, Dictionary<string, string> environment = null)
        {
            environment = environment ?? new Dictionary<string, string>();
            string user = string.Empty;
            if (IsRoot)
            {
                string xauthority = Environment.GetEnvironmentVariable("XAUTHORITY");
                if (xauthority != null)
                {
                    environment["XAUTHORITY"] = Path.Combine(Folder, "Xauthority");
                    File.Copy(xauthority, environment["XAUTHORITY"], true);
                }
                Process.Start("chmod", $"-R a+rwX \"{Folder}\"").WaitForExit();
                environment["HOME"] = Folder;
                user = "setpriv --reuid=nobody --regid=nogroup --clear-groups ";
            }
            string env = string.Concat(environment.Select(v => $"{v.Key}=\"{v.Value}\" "));
            // Its output goes to <exe>.txt in this test's folder.
            return Process.Start(new ProcessStartInfo("sh", $"-c 'exec {user}env {env}mono \"{Path.Combine(OutFolder, exe)}\" {args} > \"{Folder}/{exe}.txt\" 2>&1'") { UseShellExecute = false });
        }

        /// <summary>
        /// The responder connects to the setup's pipe, passes on its request and shows the
        /// setup's steps and notes (in its log, as in its window).
        /// </summary>
        [Test]
        public void ServiceResponder_ShowsWhatTheSetupSends()
        {
            string pipeName = "UtilityProgramsTest_" + Guid.NewGuid().ToString("N");
            string log = Path.Combine(Folder, "responder.txt");
            using (var server = VALRARIX.Shared.CreateNewInOutServerStream(pipeName))
            {
                // Mono's pipe is a socket in the temporary folder.
                if (IsRoot)
                    Process.Start("chmod", $"a+rw \"{Path.GetTempPath()}CoreFxPipe_{pipeName}\"").WaitForExit();
                using (Process responder = StartUnprivileged("ServiceResponder.exe", $"-p {pipeName} -l \"{log}\" --title Install -r --install-client"))
                {
                    try
                    {
                        IAsyncResult connecting = server.BeginWaitForConnection(null, null);
                        Assert.IsTrue(connecting.AsyncWaitHandle.WaitOne(30000), "the responder did not connect");
                        server.EndWaitForConnection(connecting);
                        var setup = new SetupServerPipe(server, Path.Combine(Folder, "setup.txt"), false);
                        Assert.AreEqual("--install-client", setup.Request);
                        setup.SetSteps(new[] { "Confirm prerequisites", "Finalise install" });
                        setup.FinishStep("Prerequisites met", true);
                        setup.AddNote("Running version {0}", "1.2.3.4");
                        WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Running version 1.2.3.4"));
                        string shown = File.ReadAllText(log);
                        StringAssert.Contains("Steps: Confirm prerequisites, Finalise install", shown);
                        StringAssert.Contains("[Confirm prerequisites] Prerequisites met (finished)", shown);
                        StringAssert.Contains("Running version 1.2.3.4", shown);
                    }
                    finally
                    {
                        // The responder waits for the user to close its window.
                        responder.Kill();
                        responder.WaitForExit(10000);
                    }
                }
            }
        }

        #endregion

        #region 012 ProcessWatcher (SeldeZa.exe)

        /// <summary>
        /// The watcher knows its process by id and start time, so a later process that reuses
        /// the id is not watched. (Watching itself cannot be run under Mono: there,
        /// WaitForExit on a process that another process started returns at once.)
        /// </summary>
        [Test]
        public void ProcessWatcher_FindsTheWatchedProcessByIdAndStartTime()
        {
            using (Process watched = Process.Start(new ProcessStartInfo("sleep", "10") { UseShellExecute = false }))
            {
                string id = watched.Id.ToString();
                using (Process found = BobsMethods.Misc.GetProcess(id, watched.StartTime.Ticks.ToString()))
                    Assert.AreEqual(watched.Id, found?.Id);
                Assert.IsNull(BobsMethods.Misc.GetProcess(id, watched.StartTime.AddSeconds(-2).Ticks.ToString()));
                watched.Kill();
                watched.WaitForExit();
                Assert.IsNull(BobsMethods.Misc.GetProcess(id, watched.StartTime.Ticks.ToString()));
            }
        }

        #endregion

        #region 013 SelfUnzip

        /// <summary>
        /// The package's settings, as files in %TEMP%\SelfUnzip\SelfUnzip (Program.cacheDir).
        /// </summary>
        private Dictionary<string, string> WriteSelfUnzipSettings(params (string Name, string Content)[] settings)
        {
            string cacheDir = Path.Combine(Folder, "temp", "SelfUnzip", "SelfUnzip");
            Directory.CreateDirectory(cacheDir);
            foreach (var setting in settings)
                File.WriteAllText(Path.Combine(cacheDir, setting.Name), setting.Content);
            return new Dictionary<string, string> { ["TMPDIR"] = Path.Combine(Folder, "temp"), ["MONO_IOMAP"] = "all" };
        }

        [Test]
        public void SelfUnzip_UnzipsItsPackageIntoTheGivenFolder()
        {
            string target = Path.Combine(Folder, "target");
            Directory.CreateDirectory(target);
            var (exitCode, output) = Run("SelfUnzip.exe", string.Empty, WriteSelfUnzipSettings(("UnzipDirectory", target)));

            Assert.AreEqual(0, exitCode, output);
            using (Stream package = Assembly.LoadFile(Path.Combine(OutFolder, "SelfUnzip.exe")).GetManifestResourceStream("SelfUnzip.Resources.EncryptedData.bin"))
            using (var zip = new ZipArchive(package, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length > 0))
                    Assert.AreEqual(entry.Length, new FileInfo(Path.Combine(target, entry.FullName)).Length, entry.FullName);
            }
        }

        [Test]
        public void SelfUnzip_SetupPackageNeedsTheFrameworkAndIsThenMarkedAsFailed()
        {
            string releaseKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(releaseKey))
                if (key?.GetValue("Release") != null)
                    Assert.Ignore("This machine records a .NET Framework release");
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALRARIX");
            // The package's version flag is named after the running executable's version (the
            // Mono runtime's, under Mono).
            string version = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;
            string[] flags = { Path.Combine(dataFolder, "VALRARIX_" + version), Path.Combine(dataFolder, "UpdateIssue") };
            string[] flagsBefore = flags.Where(File.Exists).ToArray();
            string target = Path.Combine(Folder, "setup");
            // The package's window stays open on a failure, for the user to read.
            Process package = Process.Start(MonoStart("SelfUnzip.exe", string.Empty, WriteSelfUnzipSettings(("RunSetup", ""), ("IsSilent", ""), ("UnzipDirectory", target))));
            try
            {
                WaitFor(() => flags.All(File.Exists));
                Assert.IsTrue(flags.All(File.Exists));
                Assert.IsFalse(Directory.Exists(target));
            }
            finally
            {
                package.Kill();
                package.Dispose();
                foreach (string flag in flags.Except(flagsBefore))
                    File.Delete(flag);
            }
        }

        /// <summary>
        /// A setup package: unzipped into a new folder, its setup (032's, from the package) run
        /// with the package's arguments, its result passed on, and the folder removed.
        /// </summary>
        [Test]
        public void SelfUnzip_RunsTheSetupInItsPackage()
        {
            string target = Path.Combine(Folder, "setup");
            var environment = WriteSelfUnzipSettings(("RunSetup", ""), ("UnzipDirectory", target), ("ArgumentString.dat", "--silent"));
            environment["ProgramFiles"] = Path.Combine(Folder, "ProgramFiles");
            environment["ProgramData"] = Path.Combine(Folder, "ProgramData");
            var (exitCode, output) = WithFrameworkRelease(() => Run("SelfUnzip.exe", string.Empty, environment));

            Assert.AreEqual(0, exitCode, output);
            // Nothing was installed before and nothing was asked for.
            StringAssert.Contains("Installation was cancelled", File.ReadAllText(Path.Combine(Folder, "temp", "lemrsetuplog.txt")));
            Assert.IsFalse(Directory.Exists(target));
        }

        /// <summary>
        /// A setup package does not unzip into a folder that is already there, and leaves it and
        /// its files as they are.
        /// </summary>
        [Test]
        public void SelfUnzip_LeavesASetupFolderThatAlreadyExists()
        {
            string target = Path.Combine(Folder, "setup");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "kept.txt"), "kept");
            var (exitCode, output) = WithFrameworkRelease(() => Run("SelfUnzip.exe", string.Empty, WriteSelfUnzipSettings(("RunSetup", ""), ("UnzipDirectory", target))));

            Assert.AreEqual(1, exitCode, output);
            Assert.IsTrue(File.Exists(Path.Combine(target, "kept.txt")));
        }

        /// <summary>
        /// Runs with the registry's record of the .NET Framework 4.8 that Mono stands for (a setup
        /// package needs it).
        /// </summary>
        private static T WithFrameworkRelease<T>(Func<T> action)
        {
            string releaseKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            object releaseBefore;
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(releaseKey))
            {
                releaseBefore = key.GetValue("Release");
                key.SetValue("Release", 528040);
            }
            try
            {
                return action();
            }
            finally
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(releaseKey))
                {
                    if (releaseBefore == null)
                        key.DeleteValue("Release");
                    else
                        key.SetValue("Release", releaseBefore);
                }
            }
        }

        #endregion

        #region 019 VALRARIXUpdate

        private string CloudUpdates => Path.Combine(Environment.GetEnvironmentVariable("CLOUD_DIR") ?? "/tmp/valrarix-cloud", "web", "updates", "valrarix");

        /// <summary>
        /// Signs copies of a program with a test certificate made here (Mono's makecert, cert2spc
        /// and signcode), as the suite's setup and its packages are signed.
        /// </summary>
        private void SignAs(string certificateName, params string[] files)
        {
            string cert = Path.Combine(Folder, certificateName);
            if (!File.Exists(cert + ".spc"))
            {
                Assert.AreEqual(0, Tool($"makecert -n \"CN={certificateName}\" -r -sv \"{cert}.pvk\" \"{cert}.cer\""));
                Assert.AreEqual(0, Tool($"cert2spc \"{cert}.cer\" \"{cert}.spc\""));
            }
            foreach (string file in files)
                Assert.AreEqual(0, Tool($"signcode -spc \"{cert}.spc\" -v \"{cert}.pvk\" \"{file}\""));

            int Tool(string command)
            {
                using (Process tool = Process.Start(new ProcessStartInfo("sh", $"-c '{command}'") { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    tool.StandardOutput.ReadToEnd();
                    tool.WaitForExit();
                    return tool.ExitCode;
                }
            }
        }

        /// <summary>
        /// Runs the updater against the cloud stand-in, with the suite installed (setup and all)
        /// in a folder here; returns its exit code and the update log.
        /// </summary>
        private (int ExitCode, string Log) RunUpdate(string args)
        {
            if (Environment.GetEnvironmentVariable("CLOUDSQL_SERVER") == null)
                Assert.Ignore("Needs the cloud stand-in (stubs/cloud/start.sh)");
            string temp = Path.Combine(Folder, "temp");
            Directory.CreateDirectory(temp);
            var environment = new Dictionary<string, string>
            {
                ["ProgramFiles"] = Path.Combine(Folder, "ProgramFiles"),
                ["ProgramData"] = Path.Combine(Folder, "ProgramData"),
                ["TMPDIR"] = temp,
                ["MONO_IOMAP"] = "all"
            };
            var (exitCode, output) = Run("VALRARIXUpdate.exe", args, environment);
            string log = Path.Combine(temp, "lemrupdatelog.txt");
            return (exitCode, File.Exists(log) ? File.ReadAllText(log) : output);
        }

        private string InstalledSetup => Path.Combine(Folder, "ProgramFiles", "VALRARIX", "VALRARIXSetup.exe");

        /// <summary>
        /// The whole update: the cloud offers a newer package (013's SelfUnzip.exe, which holds
        /// the suite) signed like the installed setup; its download, cut short earlier, is
        /// resumed, checked and run silently,
        /// and runs the setup inside it (nothing is installed, so that has nothing to do).
        /// </summary>
        [Test]
        public void Update_DownloadsANewerSignedPackageAndRunsIt()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledSetup));
            Directory.CreateDirectory(CloudUpdates);
            string package = Path.Combine(CloudUpdates, "UtilityProgramsTest_2099.1.2.3.exe");
            File.Copy(Path.Combine(OutFolder, "VALRARIXSetup.exe"), InstalledSetup);
            File.Copy(Path.Combine(OutFolder, "SelfUnzip.exe"), package);
            // The package's settings (013 Program.cacheDir, named after the package).
            string unzipped = Path.Combine(Folder, "unzipped"), packageSettings = Path.Combine(Folder, "temp", Path.GetFileNameWithoutExtension(package), "SelfUnzip");
            Directory.CreateDirectory(packageSettings);
            File.WriteAllText(Path.Combine(packageSettings, "RunSetup"), string.Empty);
            File.WriteAllText(Path.Combine(packageSettings, "UnzipDirectory"), unzipped);
            File.WriteAllText(Path.Combine(packageSettings, "ArgumentString.dat"), "--silent");
            string setupLog = Path.Combine(Folder, "temp", "lemrsetuplog.txt");
            try
            {
                SignAs("VALRARIX Test", InstalledSetup, package);
                // An earlier download cut short: the updater resumes it (a Range request).
                byte[] packageBytes = File.ReadAllBytes(package);
                File.WriteAllBytes(Path.Combine(Folder, "temp", Path.GetFileName(package) + ".part"), packageBytes.Take(packageBytes.Length / 2).ToArray());
                WithFrameworkRelease(() =>
                {
                    var (exitCode, log) = RunUpdate("--silent");

                    Assert.AreEqual(0, exitCode, log);
                    StringAssert.Contains("A newer version is available", log);
                    StringAssert.Contains("Verified package", log);
                    CollectionAssert.AreEqual(packageBytes, File.ReadAllBytes(Path.Combine(Folder, "temp", Path.GetFileName(package))));
                    // The updater does not wait for the package.
                    WaitFor(() => File.Exists(setupLog) && File.ReadAllText(setupLog).Contains("Concluded") && !Directory.Exists(unzipped), 60000);
                    return log;
                });
                StringAssert.Contains("Installation was cancelled", File.ReadAllText(setupLog));
                Assert.IsFalse(Directory.Exists(unzipped));
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Test]
        public void Update_RefusesAPackageOfAnotherSignatureAndLeavesTheSameVersionAlone()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledSetup));
            Directory.CreateDirectory(CloudUpdates);
            string package = Path.Combine(CloudUpdates, "UtilityProgramsTest_2099.1.2.3.exe");
            File.Copy(Path.Combine(OutFolder, "ServiceStarter.exe"), InstalledSetup);
            File.Copy(Path.Combine(OutFolder, "ForceClosure.exe"), package);
            try
            {
                SignAs("VALRARIX Test", InstalledSetup);
                SignAs("Someone Else", package);
                var (exitCode, log) = RunUpdate("--silent");
                Assert.AreEqual(0, exitCode, log);
                StringAssert.Contains("Our signature isn't detected on new package", log);
                StringAssert.DoesNotContain("Verified package", log);
                File.Delete(package);

                // The installed setup's version (0.0.0.0 here) is not older than the offer.
                package = Path.Combine(CloudUpdates, "UtilityProgramsTest_0.0.0.0.exe");
                File.Copy(Path.Combine(OutFolder, "ForceClosure.exe"), package);
                File.Delete(Path.Combine(Folder, "temp", "lemrupdatelog.txt"));
                (exitCode, log) = RunUpdate("--silent");
                StringAssert.Contains("We have the offered version or greater", log);
                StringAssert.DoesNotContain("Downloading new version", log);
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Test]
        public void Update_RefusesContradictoryRunFlags()
        {
            // Without a display: the error box that the updater shows (before it reads --silent)
            // cannot wait for a click.
            var (exitCode, _) = Run("VALRARIXUpdate.exe", "--silent --do-not-run-package --run-package-if-already-present", new Dictionary<string, string> { ["TMPDIR"] = Folder, ["DISPLAY"] = null });
            Assert.AreEqual(1, exitCode);
        }

        #endregion

        #region 032 VALRARIXSetup

        [Test]
        public void Setup_RefusesWithoutAdministratorRights()
        {
            if (!IsRoot)
                Assert.Ignore("Needs a user without administrator rights");
            var environment = new Dictionary<string, string> { ["TMPDIR"] = Folder, ["ProgramData"] = Path.Combine(Folder, "ProgramData") };
            Directory.CreateDirectory(environment["ProgramData"]);
            using (Process setup = StartUnprivileged("VALRARIXSetup.exe", "--silent --install-client", environment))
            {
                Assert.IsTrue(setup.WaitForExit(60000));
                Assert.AreEqual(5, setup.ExitCode);
            }
        }

        /// <summary>
        /// Setup run by the system (--with-responder) shows its progress through the responder in
        /// the user's session: it checks the internet and the cloud (the stand-in), then makes the
        /// server's folders, which under Mono ends the install (it cannot set their access
        /// control).
        /// </summary>
        [Test]
        public void Setup_ShowsItsProgressThroughTheResponder()
        {
            if (Environment.GetEnvironmentVariable("CLOUDSQL_SERVER") == null)
                Assert.Ignore("Needs the cloud stand-in (stubs/cloud/start.sh)");
            string temp = Path.Combine(Folder, "temp"), log = Path.Combine(Folder, "responder.txt");
            Directory.CreateDirectory(temp);
            var environment = new Dictionary<string, string>
            {
                ["TMPDIR"] = temp,
                ["ProgramFiles"] = Path.Combine(Folder, "ProgramFiles"),
                ["ProgramData"] = Path.Combine(Folder, "ProgramData")
            };
            using (Process setup = Process.Start(MonoStart("VALRARIXSetup.exe", "--with-responder --install-server", environment)))
            {
                string socket = Path.Combine(temp, "CoreFxPipe_VALRARIXServiceResponder_In");
                WaitFor(() => File.Exists(socket));
                using (Process responder = StartUnprivileged("ServiceResponder.exe", $"-p VALRARIXServiceResponder_In -l \"{log}\"", new Dictionary<string, string> { ["TMPDIR"] = temp }))
                {
                    try
                    {
                        WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Concluded"), 60000);
                        string shown = File.ReadAllText(log);
                        Assert.IsFalse(responder.HasExited, File.ReadAllText(Path.Combine(Folder, "ServiceResponder.exe.txt")));
                        StringAssert.Contains("Steps: Confirm prerequisites, Creating local database, Create program files and folders, Integrate with EMRs, Finalise install", shown);
                        StringAssert.Contains("[Confirm prerequisites] Prerequisites met (finished)", shown);
                        StringAssert.Contains("Creating directories", shown);
                        StringAssert.Contains("Concluded", shown);
                    }
                    finally
                    {
                        // The responder waits for the user to close its window; setup then ends.
                        responder.Kill();
                        responder.WaitForExit(10000);
                        if (!setup.WaitForExit(30000))
                            setup.Kill();
                    }
                }
            }
        }

        #endregion

        #region 020 ForceClosure, 024 VALRARIXSleepRestarter, 030 ServiceStarter

        [Test]
        public void ForceClosure_TellsThatTheProgramsAreClosed()
        {
            var (exitCode, output) = Run("ForceClosure.exe", string.Empty, new Dictionary<string, string> { ["ProgramData"] = Folder, ["USER32_MESSAGEBOX_ANSWER"] = "OK" });
            Assert.AreEqual(0, exitCode, output);
            // The note is a message box (the user32 stand-in prints it, and is answered OK).
            StringAssert.Contains("All VALRARIX programs have been closed", output);
        }

        /// <summary>
        /// The client's call (023 Program.StartSleepRestarter) when it was put to sleep by force:
        /// the client is started again at once, with its arguments; no other program is started.
        /// </summary>
        [Test]
        public void SleepRestarter_StartsTheClientAgain()
        {
            string programFolder = Path.Combine(Folder, "ProgramFiles", "VALRARIX");
            string started = WriteRecordingProgram(programFolder, "EvlaLor.exe");
            WriteRecordingProgram(programFolder, "Other.exe");
            var environment = new Dictionary<string, string> { ["ProgramFiles"] = Path.Combine(Folder, "ProgramFiles"), ["ProgramData"] = Folder };

            Assert.AreEqual(0, Run("VALRARIXSleepRestarter.exe", "-p Other.exe", environment).ExitCode);
            Thread.Sleep(1000);
            Assert.IsFalse(File.Exists(started));

            Assert.AreEqual(0, Run("VALRARIXSleepRestarter.exe", "-p EvlaLor.exe -a -m", environment).ExitCode);
            WaitFor(() => File.Exists(started));
            Assert.AreEqual("EvlaLor.exe -m", File.ReadAllText(started).Trim());
        }

        [Test]
        public void ServiceStarter_ReportsAServiceItCouldNotStart()
        {
            // Mono has no service control manager: the start fails, and says why.
            var (exitCode, output) = Run("ServiceStarter.exe", string.Empty);
            Assert.AreEqual(1, exitCode);
            StringAssert.StartsWith("\t", output);
        }

        #endregion
    }
}
