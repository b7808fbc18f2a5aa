/*
 * Copies this program and its library into a fixed subfolder of a caller-given folder, starts that
 * copy with command-line arguments, and blocks until the copy signals that it is running; the
 * copy's Main parses those arguments and runs a SetupClientPipe splash. Two global named
 * semaphores, keyed by a hash of the copied exe's path, coordinate concurrent starters: one
 * serializes the copy step, and the other is taken once and never released, so copying is skipped
 * while any process still holds a handle to it. A third semaphore, named with the parent's process
 * id, carries the child's "started" signal back to the parent. Both entry points refuse to run for
 * an administrator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BobsMethods;

namespace ServiceResponder
{
	/// <summary>
	/// Provides methods that start a very simple service, which in turn starts a program.
	/// </summary>
	public static class Program
	{
		#region Constants and variables

		private const string DIRECTORY_NAME = "BraraTix_ServiceResponder";
		private const int DEFAULT_TIMEOUT = 1000;
		private const string DEFAULT_REQUEST = null;
		private const string DEFAULT_TITLE = null;
		private const string DEFAULT_LOGFILE = null;

		private static string _CurrentDirectory = null;
		private static string CurrentDirectory
		{
			get
			{
				if (_CurrentDirectory == null)
				{
					// CodeBase is a file URI, so LocalPath turns it into a filesystem path before
					// the folder is taken; the result is cached for every later call.
					_CurrentDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
				}
				return _CurrentDirectory;
			}
		}

		#endregion


		#region Functions that return semaphore identifiers

		private static string GetHashFromPath(string path)
		{
			var hash = default(byte[]);
			using (var sha = new SHA256Managed())
			{
				// Slashes and case are normalized first so paths that differ only in case or slash
				// direction give the same semaphore names.
				hash = sha.ComputeHash(Encoding.UTF8.GetBytes(path.Replace('/', '\\').ToLower()));
			}
			// Only the first five hash bytes are kept and passed to Misc.bin2hex to build the name
			// suffix.
			var rtn = new byte[5];
			Array.Copy(hash, 0, rtn, 0, rtn.Length);
			return Misc.bin2hex(rtn);
		}

		private static string GetDidCopySemaphoreName(string path)
		{
			// The Global\ prefix makes the semaphore visible across sessions, so starters in
			// different sessions share it.
			return string.Format(@"Global\BraraTixServiceResponder_DidCopy_{0}",
					GetHashFromPath(path));
		}

		private static string GetWaitForCopySemaphoreName(string path)
		{
			return string.Format(@"Global\BraraTixServiceResponder_WaitForCopy_{0}",
					GetHashFromPath(path));
		}

		#endregion


		#region Normal methods

		private static void CopyAcross(string oldDirectory, string newDirectory, string fileName, bool isEssential)
		{
			string oldFN = Path.Combine(oldDirectory, fileName);
			string newFN = Path.Combine(newDirectory, fileName);
			// An optional file with no source copy has any stale destination copy deleted, so a
			// leftover file cannot sit beside a newer exe.
			if (!isEssential && !File.Exists(oldFN))
			{
				if (File.Exists(newFN))
					File.Delete(newFN);
				return;
			}
			try
			{
				// Overwrites an existing destination; for an essential file a missing source
				// surfaces here as FileNotFoundException.
				File.Copy(oldFN, newFN, true);
			}
			catch (FileNotFoundException)
			{
				// Also covers a source that disappears between the File.Exists check and the copy.
				if (isEssential)
					throw;
				else
				{
					if (File.Exists(newFN))
						File.Delete(newFN);
				}
			}
		}

		/// <summary>
		/// Creates and runs a small service, which then runs the given program.
		/// </summary>
		/// <param name="destinationFolder">
		/// The folder to put these files
		/// </param>
		/// <param name="pipeName">
		/// IPC signalling
		/// </param>
		/// <param name="title">
		/// The title of the splash screen.
		/// </param>
		/// <param name="logFile">
		/// The file where subsequent output will be recorded (valid paths only).
		/// Default is "log.txt" in the folder where the executable is.
		/// </param>
		/// <param name="timeout">
		/// Wait up to "timeout" milliseconds for the installer to respond.  Must be non-negative, or "-1" for indefinite.
		/// </param>
		/// <param name="request">
		/// Command-line arguments to send to the installer.
		/// </param>
		public static void Start(string destinationFolder,
				string pipeName,
				string title = DEFAULT_TITLE,
				string logFile = DEFAULT_LOGFILE,
				int timeout = DEFAULT_TIMEOUT,
				string request = DEFAULT_REQUEST)
		{
			if (Misc.IsCurrentUserAdministrator())
				throw new InvalidOperationException("ServiceResponder cannot be run from an elevated (UAC) assembly");
			Misc.CheckArgHasContent("destinationFolder", destinationFolder);
			if (!Directory.Exists(destinationFolder))
				throw new ArgumentException("Must be an existing folder", "destinationFolder");
			Misc.CheckArgHasContent("pipeName", pipeName);
			// Only -1 is accepted below zero; for example -5 throws here, while 0 and -1 pass.
			if (timeout < 0 && timeout != -1)
				throw new ArgumentOutOfRangeException("timeout", timeout, string.Format("Timeout must be a positive value, or {0}", -1));

			destinationFolder = Path.Combine(destinationFolder, DIRECTORY_NAME);
			Directory.CreateDirectory(destinationFolder);
			var mainExe = Path.Combine(destinationFolder, "ServiceResponder.exe");
			var didCopySemaphoreName = GetDidCopySemaphoreName(mainExe);
			var waitForCopySemaphoreName = GetWaitForCopySemaphoreName(mainExe);
			// Initial count 1 applies only when the name is new; an existing semaphore is opened
			// with whatever count it already has.
			using (var didCopySemaphone = new Semaphore(1, 1, didCopySemaphoreName))
			{
				using (var waitForCopySemaphone = new Semaphore(1, 1, waitForCopySemaphoreName))
				{
					// Blocks until any other starter finishes copying, so this caller never
					// launches an exe that is still being written.
					waitForCopySemaphone.WaitOne();
					try
					{
						// Non-blocking take that is never released: the first starter copies, and
						// later starters see a count of zero and skip copying while any handle,
						// including the child's, keeps the semaphore alive.
						if (didCopySemaphone.WaitOne(0))  // ensure only one copies
						{
							CopyAcross(CurrentDirectory, destinationFolder, "ServiceResponder.exe", true);
							CopyAcross(CurrentDirectory, destinationFolder, "ServiceResponder.pdb", false);
							CopyAcross(CurrentDirectory, destinationFolder, "BobsMethods.dll", true);
							CopyAcross(CurrentDirectory, destinationFolder, "BobsMethods.pdb", false);
						}
					}
					finally
					{
						waitForCopySemaphone.Release();
					}
				}
				// The process id is passed as --twist so the child can build the same twist
				// semaphore name.
				var currentProcessId = default(int);
				using (var currentProcess = Process.GetCurrentProcess())
				{
					currentProcessId = currentProcess.Id;
				}

				using (var process = new Process())
				{
					// Tell this helper process to run the ServiceResponder with arguments.

					process.StartInfo.FileName = Path.Combine(destinationFolder,	// Where the program will be
						"ServiceResponder.exe");
					string args = string.Empty;

					Misc.AddToArgsString(ref args, "-p");	// Use the IPC named-pipes server
					Misc.AddToArgsString(ref args, pipeName);
					Misc.AddToArgsString(ref args, "--timeout");
					Misc.AddToArgsString(ref args, timeout.ToString());
					Misc.AddToArgsString(ref args, "--twist");
					Misc.AddToArgsString(ref args, currentProcessId.ToString());
					if (title != null)
					{
						Misc.AddToArgsString(ref args, "--title");
						Misc.AddToArgsString(ref args, title);
					}
					if (logFile != null)
					{
						Misc.AddToArgsString(ref args, "-l");
						Misc.AddToArgsString(ref args, logFile);
					}
					if (request != null)
					{
						Misc.AddToArgsString(ref args, "-r");
						Misc.AddToArgsString(ref args, request);
					}

					process.StartInfo.Arguments = args;

					// Created with count zero before the child starts, so the child opens this
					// same object and its Release is what unblocks the wait below.
					using (var twistSemaphore = new Semaphore(0, 1, string.Format("BraraTixServiceResponder_{0}_Twist", currentProcessId)))
					{
						process.Start();
						#region Now wait for the off-spring to signal

						// Waits with no time limit; it returns only after the child releases the
						// twist semaphore.
						twistSemaphore.WaitOne();

						#endregion
					}
				}
			}
		}

		private static string _GetNextArg(string[] args, ref int index)
		{
			// Throws when a flag has no value after it, e.g. args {"-p"} with index 0 gives length
			// 1 <= 1.
			if (args.Length <= (index + 1))
				throw new InvalidOperationException("Invalid arguments given to command");
			++index;
			return args[index];
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		/// <param name="args">Command-line arguments</param>
		private static void Main(string[] args)
		{
			// Any unhandled exception sets exit code 1 and writes the exception text to standard
			// error.
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
				Environment.ExitCode = 1;
				Console.Error.WriteLine(e.ExceptionObject.ToString());
			};
			if (Misc.IsCurrentUserAdministrator())
				throw new InvalidOperationException("ServiceResponder cannot be run from an elevated (UAC) assembly");

			var pipeName = default(string);
			var title = default(string);
			var logFile = default(string);
			var timeout = DEFAULT_TIMEOUT;
			var request = default(string);
			var twist = default(string);

			// Flags are matched exactly and case-sensitively; unknown arguments are skipped
			// without error.
			for (int i = 0; i < args.Length; ++i)
			{
				if (string.Equals(args[i], "-p"))
				{
					pipeName = _GetNextArg(args, ref i);
				}
				else if (string.Equals(args[i], "--title"))
				{
					title = _GetNextArg(args, ref i);
				}
				else if (string.Equals(args[i], "-l"))
				{
					logFile = _GetNextArg(args, ref i);
				}
				else if (string.Equals(args[i], "--timeout"))
				{
					// TryParse failure and out-of-range values both become the same
					// InvalidOperationException, with the range error kept as the inner exception.
					if (!int.TryParse(_GetNextArg(args, ref i), out timeout))
						throw new InvalidOperationException("Invalid arguments given to command");
					if (timeout < 0 && timeout != -1)
						throw new InvalidOperationException("Invalid arguments given to command",
							new ArgumentOutOfRangeException("timeout", timeout, string.Format("Timeout must be a positive value, or {0}", -1)));
				}
				else if (string.Equals(args[i], "-r"))
				{
					request = _GetNextArg(args, ref i);
				}
				else if (string.Equals(args[i], "--twist"))
				{
					twist = _GetNextArg(args, ref i);
				}
			}

			// Without -l the log goes to log.txt beside the running executable.
			if (logFile == null)
				logFile = Path.Combine(CurrentDirectory, "log.txt");
			if (string.IsNullOrWhiteSpace(pipeName))
				throw new InvalidOperationException("Invalid arguments given to command");

			ParameteredMain(pipeName, title, logFile, timeout, request, twist);
		}

		private static void ParameteredMain(
				string pipeName,
				string title,
				string logFile,
				int timeout,
				string request,
				string twist)
		{
			var copyingSemaphore = default(Semaphore);
			try
			{
				// A twist value is present only when the process was launched by Start; otherwise
				// no semaphores are touched.
				if (twist != null)
				{
					using (var currentProcess = Process.GetCurrentProcess())
					{
						// The running copy's own path hashes to the same name Start used, and it
						// is opened before the twist signal so the semaphore stays alive after the
						// parent disposes its handle.
						copyingSemaphore = new Semaphore(1, 1, GetDidCopySemaphoreName(currentProcess.MainModule.FileName));
					}
					using (var twistSemaphore = new Semaphore(1, 1, "BraraTixServiceResponder_" + twist + "_Twist"))
					{
						// Releasing the parent's count-zero semaphore lets the parent's WaitOne
						// return.
						twistSemaphore.Release();
					}
				}
				// The pipe client is disposed once Splash returns or throws.
				using (var setup = new SetupClientPipe(pipeName, request, timeout))
				{
					setup.Splash(title, logFile, Properties.Resources.SetupImage, null);
				}
			}
			finally
			{
				// The copy semaphore handle is held for the whole run and closed only here, even
				// when Splash throws.
				if (copyingSemaphore != null)
					copyingSemaphore.Dispose();
			}
		}

		#endregion

	}
}
