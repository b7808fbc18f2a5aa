using NUnit.Framework;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using VALRARIX;

namespace UnitTestSpec
{
    // Inside the namespace, so that it comes before the client's namespace Shared.
    using Shared = VALRARIX.Shared;

    /// <summary>
    /// The jobs of VALRARIX.Shared that every program relies on: its log file, files only it can
    /// read back, pipe requests between programs and the setup lock.
    /// </summary>
    class SharedJobsTest
    {
        private string Folder;

        [SetUp]
        public void SetUp()
        {
            Folder = Path.Combine(Path.GetTempPath(), "SharedJobsTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Shared.LoggingDataFolder = Folder;
        }

        [TearDown]
        public void TearDown()
        {
            Shared.FlushLogger();
            Shared.ProgramName = null;
            Shared.LoggingDataFolder = null;
            Directory.Delete(Folder, true);
        }

        [Test]
        public void LoggingNoteAtEachLevelLandsInTheProgramsLogFile()
        {
            Shared.ProgramName = "LoggingProgram";
            Shared.LoggingNote(1, "an error {0}", 1);
            Shared.LoggingNote(2, false, "an important note");
            Shared.LoggingNote(Shared.DebugLevel.INFO, "a normal {note}");
            Shared.LoggingNote(ELogLevel.DEBUG, "a debug note");
            Shared.FlushLogger();

            string[] logs = Directory.GetFiles(Folder, "ln*.txt");
            Assert.AreEqual(1, logs.Length);
            StringAssert.Contains("LoggingProgram", Path.GetFileName(logs[0]));
            string[] lines = File.ReadAllLines(logs[0]);
            Assert.AreEqual(4, lines.Length);
            StringAssert.EndsWith("an error 1", lines[0]);
            StringAssert.Contains(" ERROR ", lines[0]);
            StringAssert.Contains(" IMPORTANT ", lines[1]);
            // Text without arguments is written as it is, braces and all.
            StringAssert.EndsWith("a normal {note}", lines[2]);
            StringAssert.Contains(" DEBUG ", lines[3]);
        }

        [Test]
        public void EncryptedContentReadsBackOnlyWithItsSalt()
        {
            string path = Path.Combine(Folder, "sub", "Convenience.txt");
            byte[] content = { 1, 2, 3, 250 };
            Shared.WriteEncryptedContentToFile(content, path, false, Shared.CREDENTIALS_SALT);

            CollectionAssert.AreNotEqual(content, File.ReadAllBytes(path));
            CollectionAssert.AreEqual(content, Shared.ReadDecryptedContentFromFile(path, false, Shared.CREDENTIALS_SALT));
            Assert.IsNull(Shared.ReadDecryptedContentFromFile(path, false, new byte[] { 9, 9, 9 }));
            // Null content forgets the file.
            Shared.WriteEncryptedContentToFile(null, path, false, Shared.CREDENTIALS_SALT);
            Assert.IsFalse(File.Exists(path));
            Assert.IsNull(Shared.ReadDecryptedContentFromFile(path, false, Shared.CREDENTIALS_SALT));
        }

        [Test]
        public void PipeRequestFromAnotherProcessIsAnswered()
        {
            string pipeName = "SharedJobsTest_" + Guid.NewGuid().ToString("N");
            using (NamedPipeServerStream server = Shared.CreateNewInOutServerStream(pipeName))
            {
                IAsyncResult connecting = server.BeginWaitForConnection(null, null);
                string requester = Path.Combine(Path.GetDirectoryName(typeof(SharedJobsTest).Assembly.Location), "SharedPipeRequester.exe");
                using (Process client = Process.Start(new ProcessStartInfo("mono", $"\"{requester}\" {pipeName} \"show hidden\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    Assert.IsTrue(connecting.AsyncWaitHandle.WaitOne(30000), "the other process did not connect");
                    server.EndWaitForConnection(connecting);
                    string request = Shared.GetMessageFromPipe(server, 100);
                    BobsMethods.Misc.SendPipeMessage(server, "reply to " + request, false);

                    string output = client.StandardOutput.ReadToEnd();
                    Assert.IsTrue(client.WaitForExit(30000));
                    Assert.AreEqual(0, client.ExitCode);
                    Assert.AreEqual("show hidden", request);
                    Assert.AreEqual("reply to show hidden", output);
                }
            }
        }

        [Test]
        public void ObtainingTheSetupLockClosesWatchingProgramsAndLocksSetup()
        {
            using (var closed = new ManualResetEvent(false))
            using (var setupLock = new Semaphore(1, 1, @"Global\ValrarixSetupLock", out _, Shared.DesiredSemaphoreSecurity))
            {
                Shared.WatchOnForceClosing(() => closed.Set());
                try
                {
                    Assert.IsFalse(Shared.IsSetupLocked);
                    Assert.IsTrue(Shared.ObtainSetupLock(5000));
                    Assert.IsTrue(Shared.IsSetupLocked);
                    Assert.IsTrue(closed.WaitOne(5000), "the watching program was not asked to close");
                    Assert.IsTrue(Shared.ForcedClosingFlag);
                    // Another setup cannot take the lock while it is held.
                    Assert.IsFalse(Shared.ObtainSetupLock(100));
                    setupLock.Release();
                    Assert.IsFalse(Shared.IsSetupLocked);
                }
                finally
                {
                    Shared.UnwatchOnForceClosing();
                }
            }
        }
    }
}
