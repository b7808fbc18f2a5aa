/*
 * Relaunches selected programs after setup has finished. Start is called by a process that holds
 * the global setup lock. It copies TalriVex.exe and its library into a shared ProgramData folder
 * and runs that copy with the caller's exe name and arguments. If a copy already holds the
 * TalriVex semaphore, Start sends the same request over the session's named pipe instead. The
 * launched copy checks through the TalriVex_Twist semaphore that Start launched it, queues
 * requests, waits for the SetupClosed event, then relaunches each allowed program that isn't
 * running and exits.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Security.AccessControl;
using BobsMethods;

namespace VALRARIX.ProcessRestarter
{
    public static class Program
    {
        private static readonly string VALRARIX_PROGRAM_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VALRARIX");
        private const string PROGRAM_EXE = "TalriVex.exe";
        /// <summary>
        /// Directory, in %PROGRAMDATA%\VALRARIX, to which TalriVex.exe will be copied;
        /// And in which it will run copies of this utility as appropriate.
        /// </summary>
        public const string DIRECTORY_NAME = "VALRARIX_ProcessRestarter";

        /// <summary>
        /// Named semaphore with a count of one, taken by Start and kept by the running copy until
        /// Exit, so a second Start can tell that a restarter is already running.
        /// </summary>
        private const string PROCESS_STARTING_SEMAPHORE_NAME = "TalriVex";
        /// <summary>
        /// Handshake semaphore: Start creates it with count zero, and the launched copy's Main
        /// releases it to signal that it has taken over.
        /// </summary>
        private const string PROCESS_STARTING_TWIST_SEMAPHORE_NAME = "TalriVex_Twist";

        private static string _SourceFolder = null;
        private static string SourceFolder { get
            {
                if (_SourceFolder == null)
                {
                    // CodeBase is a file URI, so it is converted to a local path before taking the
                    // folder that holds this assembly.
                    _SourceFolder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                }
                return _SourceFolder;
            } }

        private static Semaphore ProcessOpenedSemaphore = null;
        private static ConcurrentBag<string> RestartUs = null;
        private static readonly PipeSecurity EverybodyPipeSecurity;

        static Program()
        {
            EverybodyPipeSecurity = new PipeSecurity();
            // Everyone gets read/write on the pipe, so callers in other security contexts within
            // the session can send restart requests.
            EverybodyPipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            EverybodyEventWaitHandleSecurity = new EventWaitHandleSecurity();
            EverybodyEventWaitHandleSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
        }
        private static MiniSplash ProgressIndicator = null;
        private static BasicLogger Logger = null;

        /// <summary>
        /// The lock counts as taken only if the global semaphore exists and has no free count. If
        /// it doesn't exist, or WaitOne(0) succeeds, the result is false; a successful wait is
        /// released at once so the probe doesn't keep the lock.
        /// </summary>
        private static bool IsSetupLocked()
        {
            Semaphore s;
            if (!Semaphore.TryOpenExisting(SetupLockName, out s))
                return false;
            try
            {
                if (s.WaitOne(0))
                {
                    s.Release();
                    return false;
                }
                return true;
            }
            finally
            {
                s.Close();
            }
        }

        private static EventWaitHandle SetupClosed = null;
        private static RegisteredWaitHandle SetupClosedWait = null;
        private static EventWaitHandle GetSetupClosedHandle()
        {
            // This will create the slot if it needs to, but since we might be in an elevated context, we'll do this thing where if the lock isn't taken we set it to closed, based on the assumption that if the lock wasn't taken when we tried to check, it had probably been released since then.
            EventWaitHandle h = GetGlobalEvent("SetupClosed");
            // When the lock is taken, the event stays as it is, and the handler runs only once it
            // is set.
            if (!IsSetupLocked())
                h.Set();
            return h;
        }

        private const string SetupLockName = @"Global\ValrarixSetupLock";
        private static EventWaitHandle GetGlobalEvent(string localName, out bool createdNew) =>
        
            new EventWaitHandle(false, EventResetMode.ManualReset, GetGlobalEventName(localName), out createdNew, EverybodyEventWaitHandleSecurity);
        private static EventWaitHandle GetGlobalEvent(string localName) =>
            GetGlobalEvent(localName, out _);
        /// <summary>
        /// The Global prefix puts the event in the machine-wide namespace, e.g. "SetupClosed"
        /// becomes Global\VALRARIX_event_SetupClosed.
        /// </summary>
        private static string GetGlobalEventName(string localName) =>
            "Global\\VALRARIX_event_" + localName;
        private static readonly EventWaitHandleSecurity EverybodyEventWaitHandleSecurity;
        private static string _ProcessRestarterPipeName = null;
        private static string ProcessRestarterPipeName
        {
            get
            {
                if (_ProcessRestarterPipeName == null)
                {
                    using (Process currentProcess = Process.GetCurrentProcess())
                    {
                        // One pipe per session, e.g. session 1 gives "TalriVex_1_In", so
                        // restarters in different sessions don't receive each other's requests.
                        _ProcessRestarterPipeName = string.Format("TalriVex_{0}_In", currentProcess.SessionId);
                    }
                }
                return _ProcessRestarterPipeName;
            }
        }

        /// <summary>
        /// Precondition: the caller holds the setup lock, otherwise this throws before doing
        /// anything.
        /// </summary>
        public static void Start(string argsForProcessToRestart = null)
        {
            if (!IsSetupLocked())
                throw new InvalidOperationException("Start assumes that the SetupLock is taken.");

            string newFilesLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALRARIX", DIRECTORY_NAME);
            if (!Directory.Exists(newFilesLocation))
            {
                DirectorySecurity directorySecurity = new DirectorySecurity();
                // ObjectInherit with InheritOnly applies the Everyone rule to files created inside
                // the folder, not to the folder object itself.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                Directory.CreateDirectory(newFilesLocation).SetAccessControl(directorySecurity);
            }

            string exeName;
            using (Process current = Process.GetCurrentProcess())
            {
                exeName = Path.GetFileName(current.MainModule.FileName);
            }
            string newArgs = string.Empty;
            // The launched copy gets the caller's own exe name as its first argument, followed by
            // any extra arguments, and rebuilds them in Main as the first restart request.
            Misc.AddToArgsString(ref newArgs, exeName);
            if (!string.IsNullOrEmpty(argsForProcessToRestart))
                newArgs += " " + argsForProcessToRestart;

            bool startProcess;
            using (Semaphore openCheckSemaphore = new Semaphore(1, 1, PROCESS_STARTING_SEMAPHORE_NAME))
            {
                // A zero timeout makes this a non-blocking test. Success means no restarter holds
                // the semaphore, so one is launched; failure falls through to the pipe path.
                startProcess = openCheckSemaphore.WaitOne(0);
                if (startProcess)
                {
                    bool created;
                    using (Semaphore twistCheckSemaphore = new Semaphore(0, 1, PROCESS_STARTING_TWIST_SEMAPHORE_NAME, out created))
                    {
                        // A twist semaphore that already exists would let a stale signal end the
                        // wait below early, so this case is rejected.
                        if (!created)
                            throw new InvalidOperationException("Start cannot be run if the TalriVex_Twist semaphore already exists");
                        using (EventWaitHandle processExited = new EventWaitHandle(false, EventResetMode.ManualReset))
                        {
                            // Takes the name up to the first dot, so "TalriVex.exe" gives
                            // "TalriVex.pdb".
                            string pdbName = PROGRAM_EXE.Substring(0, PROGRAM_EXE.IndexOf('.')) + ".pdb";
                            using (Process waitOnSemaphoreProcess = Misc.CopyAcrossAndExecute(SourceFolder, newFilesLocation, new[] { PROGRAM_EXE, "BobsMethods.dll" }, new[] { pdbName, "BobsMethods.pdb" }, PROGRAM_EXE, process =>
                                {
                                    process.StartInfo.Arguments = newArgs;
                                    process.EnableRaisingEvents = true;
                                    // The Exited handler can run after the using block has
                                    // disposed processExited, which is why ObjectDisposedException
                                    // is swallowed.
                                    process.Exited += (sender, e) =>
                                    {
                                        try
                                        {
                                            processExited.Set();
                                        }
                                        catch (ObjectDisposedException)
                                        {

                                        }
                                    };
                                }, Path.Combine(SourceFolder, PROGRAM_EXE)))
                            {
                                // Returns once the child has released the twist semaphore (it
                                // started and took over) or once it has exited, so Start never
                                // blocks on a child that died early.
                                WaitHandle.WaitAny(new WaitHandle[] { twistCheckSemaphore, processExited });
                            }
                        }
                    }
                }
            }
            // A restarter is already running, so the request is queued in it over the pipe rather
            // than starting another copy.
            if (!startProcess)
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", ProcessRestarterPipeName, PipeDirection.Out))
                {
                    string pipeContent = string.Empty;
                    Misc.AddToArgsString(ref pipeContent, "-a");
                    Misc.AddToArgsString(ref pipeContent, exeName);
                    if (!string.IsNullOrEmpty(argsForProcessToRestart))
                        pipeContent += " " + argsForProcessToRestart;

                    // Waits up to 120000 ms (two minutes) for the server; Connect throws if none
                    // becomes free in that time.
                    pipeClient.Connect(120000);
                    using (BinaryWriter pipeWriter = new BinaryWriter(pipeClient, Encoding.UTF8))
                    {
                        // BinaryWriter writes a length-prefixed UTF-8 string, matching the single
                        // ReadString call on the server side.
                        pipeWriter.Write(pipeContent);
                        pipeClient.WaitForPipeDrain();
                    }
                }
        }

        /// <summary>
        /// Releasing ProcessOpenedSemaphore before ending the process lets a later Start take it
        /// and launch a fresh copy.
        /// </summary>
        private static void Exit(int exitCode)
        {
            SetupClosedWait?.Unregister(null);
            SetupClosed?.Dispose();
            AddLog(string.Format("Exited with {0}\n", exitCode));
            Logger.FlushNotes();
            ProcessOpenedSemaphore?.Release();
            ProcessOpenedSemaphore?.Dispose();
            ProcessOpenedSemaphore = null;
            Environment.Exit(exitCode);
        }

        private static void AddLog(string content) => 
            Logger.AddNote(string.Format("{0:yyyy-MM-dd HH:mm:ss.fffffff}: {1}", DateTime.Now, content));

        private static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
            Logger = new BasicLogger(Path.Combine(SourceFolder, string.Format("TalriVex_{0}_log.txt", Environment.UserName)));
            Logger.AddNote("--------------------");
            try
            {
                bool notStartedWithStart;
                // If Start launched this copy, the semaphore already exists with count zero and
                // Release succeeds. Otherwise it is created here with count one, and Release
                // throws SemaphoreFullException.
                using (Semaphore twistCheckSemaphore = new Semaphore(1, 1, PROCESS_STARTING_TWIST_SEMAPHORE_NAME))
                {
                    // Opens the semaphore that Start is holding, so it stays taken while this
                    // process lives.
                    ProcessOpenedSemaphore = new Semaphore(1, 1, PROCESS_STARTING_SEMAPHORE_NAME);
                    try
                    {
                        twistCheckSemaphore.Release();
                        notStartedWithStart = false;
                    }
                    catch (SemaphoreFullException)
                    {
                        // A copy not launched by Start must not release this semaphore on exit, so
                        // it is dropped here.
                        ProcessOpenedSemaphore.Dispose();
                        ProcessOpenedSemaphore = null;
                        notStartedWithStart = true;
                    }
                }

                if (notStartedWithStart)
                {
                    AddLog("Not started using Start");
                    Exit(1);
                    return;
                }

                if (args.Length < 1)
                {
                    AddLog("Invalid parameters");
                    Exit(1);
                    return;
                }

                // Rebuilds the command line as one string; e.g. args { "EvlaLor.exe", "x" }
                // becomes a request whose first part is EvlaLor.exe.
                string initialMessage = args[0];
                for (int a = 1; a < args.Length; a++)
                    Misc.AddToArgsString(ref initialMessage, args[a]);

                RestartUs = new ConcurrentBag<string>();
                RestartUs.Add(initialMessage);

                ProgressIndicator = MiniSplash.Splash(Properties.Resources.Loading, "Running setup");

                SetupClosed = GetSetupClosedHandle();
                // executeOnlyOnce is true, so the handler runs at most once, when setup closes;
                // until then this thread serves the pipe.
                SetupClosedWait = ThreadPool.RegisterWaitForSingleObject(SetupClosed, RestartEventHandler, null, Timeout.Infinite, true);

                // The loop never ends on its own: the process ends through Exit from the handler
                // or from the catch below.
                while (true)
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(ProcessRestarterPipeName, PipeDirection.In, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, EverybodyPipeSecurity))
                    {
                        pipeServer.WaitForConnection();
                        using (BinaryReader pipeReader = new BinaryReader(pipeServer, Encoding.UTF8))
                        {
                            string pipeContent = pipeReader.ReadString();

                            // Clients send "-a" before the request, and only the text after the
                            // three-character prefix is queued.
                            if (!pipeContent.StartsWith("-a "))
                                throw new ArgumentException("The first argument must be -a");
                            RestartUs.Add(pipeContent.Substring(3));
                        }
                    }
            }
            catch (Exception ex)
            {
                AddLog(ex.ToString());
                Exit(1);
            }
        }

        private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            AddLog(e.ExceptionObject.ToString());
            Exit(1);
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        private static bool DoesProcessExist(string processName, string matchExactPath)
        {
            if (processName == null)
                throw new ArgumentNullException(nameof(processName));
            bool exists = false;
            using (Process current = Process.GetCurrentProcess())
            {
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
                for (int a = 0; a < processes.Length; a++)
                {
                    // A match must be in the same session and, when matchExactPath is given, have
                    // that path (case-insensitive). Once found, exists stays true, and the loop
                    // keeps going only to dispose every Process object.
                    if (!exists && processes[a].SessionId == current.SessionId && (matchExactPath == null || string.Equals(processes[a].GetProcessFilePath(), matchExactPath, StringComparison.OrdinalIgnoreCase)))
                        exists = true;
                    processes[a].Dispose();
                }
            }
            return exists;
        }

        private static int _RestartEventHandler_Flag = 0;
        private static void RestartEventHandler(object state, bool timedOut)
        {
            // Guards against running twice. The first call swaps the flag from 0 to 1, and any
            // later call sees 1 and returns.
            if (Interlocked.Exchange(ref _RestartEventHandler_Flag, 1) > 0)
                return;

            bool fail = false;
            try
            {
                ProgressIndicator.Unsplash();

                // The event may have been set by GetSetupClosedHandle's early check; if setup took
                // the lock again in the meantime, the queue is abandoned and the process exits
                // with code 1.
                if (IsSetupLocked())
                {
                    AddLog("Setup lock was still taken when RestartEventHandler was called.");
                    fail = true;
                    return;
                }

                while (!RestartUs.IsEmpty)
                    if (RestartUs.TryTake(out string itm))
                    {
                        AddLog(string.Format("Consider restarting ({0})", itm));

                        // Part 0 is the exe name; a second part, if present, becomes the arguments
                        // passed to the relaunched program.
                        string[] itemParts = itm.GetArgsFromString(2);
                        string exeName = itemParts[0];
                        string argsForExe = itemParts.Length > 1 ? itemParts[1] : null;

                        string exePath = Path.Combine(VALRARIX_PROGRAM_DIRECTORY, exeName);

                        // Only these three programs are ever relaunched, and always from the
                        // Program Files VALRARIX folder, whatever path the request came from.
                        if (!exeName.Equals(@"EvlaLor.exe", StringComparison.OrdinalIgnoreCase) &&
                            !exeName.Equals(@"VALRARIXSleepRestarter.exe", StringComparison.OrdinalIgnoreCase) &&
                            !exeName.Equals(@"VALRARIXRenmeraSidebar.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            AddLog("Will only restart EvlaLor.exe, VALRARIXSleepRestarter.exe, or VALRARIXRenmeraSidebar.exe; not " + exeName);
                            continue;
                        }

                        // Skips programs already running from that exact path in this session, so
                        // a program that stayed open isn't started twice.
                        if (DoesProcessExist(Path.GetFileNameWithoutExtension(exeName), exePath))
                        {
                            AddLog(string.Format("Won't restart still open ({0})", itm));
                            continue;
                        }

                        AddLog(string.Format("Restarting ({0})", itm));

                        using (Process relaunchProcess = new Process())
                        {
                            relaunchProcess.StartInfo.FileName = exePath;
                            if (argsForExe != null)
                                relaunchProcess.StartInfo.Arguments = argsForExe;
                            relaunchProcess.Start();
                        }
                    }
                Exit(0);
            }
            catch (Exception ex)
            {
                fail = true;
                AddLog(ex.ToString());
                return;
            }
            finally
            {
                // Runs on the early returns too: the exit code is 1 after a held setup lock or an
                // exception, and 0 otherwise.
                Exit(fail ? 1 : 0);
            }
        }
    }
}
