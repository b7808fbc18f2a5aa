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
        /// The responder, run as a user without administrator rights, connects to the setup's pipe,
        /// passes on its request and shows the setup's steps and notes (in its log, as in its
        /// window).
        /// </summary>
        [Test]
        public void ServiceResponder_ShowsWhatTheSetupSends()
        {
            string pipeName = "UtilityProgramsTest_" + Guid.NewGuid().ToString("N");
            string log = Path.Combine(Folder, "responder.txt");
            var environment = new Dictionary<string, string>();
            string user = string.Empty;
            using (var server = VALRARIX.Shared.CreateNewInOutServerStream(pipeName))
            {
                if (IsRoot)
                {
                    // Windows lets every account use the setup's pipe; here the responder runs as
                    // nobody, who needs the pipe's socket, the folder and the display.
                    Process.Start("chmod", $"777 \"{Folder}\" \"{Path.GetTempPath()}CoreFxPipe_{pipeName}\"").WaitForExit();
                    string xauthority = Environment.GetEnvironmentVariable("XAUTHORITY");
                    if (xauthority != null)
                    {
                        environment["XAUTHORITY"] = Path.Combine(Folder, "Xauthority");
                        File.Copy(xauthority, environment["XAUTHORITY"]);
                        Process.Start("chmod", $"644 \"{environment["XAUTHORITY"]}\"").WaitForExit();
                    }
                    environment["HOME"] = Folder;
                    user = "setpriv --reuid=nobody --regid=nogroup --clear-groups ";
                }
                string env = string.Concat(environment.Select(v => $"{v.Key}=\"{v.Value}\" "));
                var start = new ProcessStartInfo("sh", $"-c 'exec {user}env {env}mono \"{Path.Combine(OutFolder, "ServiceResponder.exe")}\" -p {pipeName} -l \"{log}\" --title Install -r --install-client'") { UseShellExecute = false };
                using (Process responder = Process.Start(start))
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

        [Test]
        public void ProcessWatcher_EndsWhenTheWatchedProcessEnds()
        {
            using (Process watched = Process.Start(new ProcessStartInfo("sleep", "3") { UseShellExecute = false }))
            using (Process watcher = Process.Start(MonoStart("SeldeZa.exe", $"{watched.Id} {watched.StartTime.Ticks} VALRARIX_test_event", null)))
            {
                Assert.IsFalse(watcher.WaitForExit(1500), "the watcher ended before the watched process");
                Assert.IsTrue(watcher.WaitForExit(20000));
                Assert.IsTrue(watched.HasExited);
            }
        }

        [Test]
        public void ProcessWatcher_DoesNotWatchAnotherProcessWithTheSameId()
        {
            using (Process watched = Process.Start(new ProcessStartInfo("sleep", "10") { UseShellExecute = false }))
            {
                var stopwatch = Stopwatch.StartNew();
                Run("SeldeZa.exe", $"{watched.Id} {watched.StartTime.AddSeconds(-2).Ticks} VALRARIX_test_event");
                Assert.Less(stopwatch.ElapsedMilliseconds, 8000);
                Assert.IsFalse(watched.HasExited);
                watched.Kill();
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
                ["TMPDIR"] = temp
            };
            var (exitCode, output) = Run("VALRARIXUpdate.exe", args, environment);
            string log = Path.Combine(temp, "lemrupdatelog.txt");
            return (exitCode, File.Exists(log) ? File.ReadAllText(log) : output);
        }

        private string InstalledSetup => Path.Combine(Folder, "ProgramFiles", "VALRARIX", "VALRARIXSetup.exe");

        [Test]
        public void Update_DownloadsANewerPackageSignedLikeTheInstalledSetup()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledSetup));
            Directory.CreateDirectory(CloudUpdates);
            string package = Path.Combine(CloudUpdates, "UtilityProgramsTest_2099.1.2.3.exe");
            File.Copy(Path.Combine(OutFolder, "ServiceStarter.exe"), InstalledSetup);
            File.Copy(Path.Combine(OutFolder, "ForceClosure.exe"), package);
            try
            {
                SignAs("VALRARIX Test", InstalledSetup, package);
                var (exitCode, log) = RunUpdate("--silent --do-not-run-package");

                Assert.AreEqual(0, exitCode, log);
                StringAssert.Contains("A newer version is available", log);
                StringAssert.Contains("Verified package", log);
                CollectionAssert.AreEqual(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(Folder, "temp", Path.GetFileName(package))));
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

        #region 020 ForceClosure, 024 VALRARIXSleepRestarter, 030 ServiceStarter

        [Test]
        public void ForceClosure_TellsThatTheProgramsAreClosed()
        {
            var (exitCode, output) = Run("ForceClosure.exe", string.Empty, new Dictionary<string, string> { ["ProgramData"] = Folder });
            Assert.AreEqual(0, exitCode, output);
            // The note is a message box (the user32 stand-in prints it).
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
