using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BobsMethods;
using DeviceInterfaces;

namespace BraraTix.HuntleighInterface
{
	/// <summary>
	/// Huntleigh's Dopplex DR4 program (DR4.exe), which runs ABI tests on the Dopplex Ability.
	/// </summary>
	public class Huntleigh : DeviceSoftware
	{
		private const string PROCESS_NAME = "DR4";
		private const string DISPLAY_NAME = "Dopplex DR4";

		private bool? _IsInstalled;
		private string _Version;

		public Huntleigh(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null)
			: base(idToMedical, idFromMedical, diagnosticDirectory, log)
		{
		}

		public static Huntleigh Instance => (Huntleigh)GetInstance(typeof(Huntleigh));

		/// <summary>
		/// Where the program saves its ABI test files (*.abi).
		/// </summary>
		public static string DocumentsDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DISPLAY_NAME);

		public override string ID => "Huntleigh";
		public override string Name => DISPLAY_NAME;
		public override string Vendor => "Huntleigh";
		// The ABI test is built on ABPM (HuntleighTestABI : ABPM), so that is the type it offers.
		public override TestTypeEnum[] TestTypes => new TestTypeEnum[] { TestTypeEnum.ABPM };

		/// <summary>
		/// The program's path, found by IsInstalled; null until then or when it is not installed.
		/// </summary>
		public string RunPath { get; private set; }

		public override string Version
		{
			get
			{
				if (_Version == null && RunPath != null)
				{
					_Version = MultiPartVersion.GetFileVersionString(RunPath);
				}
				return _Version;
			}
		}

		public override Test CreateTest(TestTypeEnum testType)
		{
			if (testType != TestTypeEnum.ABPM)
			{
				throw new ArgumentException("Huntleigh only supports ABI tests (as ABPM).", nameof(testType));
			}
			return new HuntleighTestABI();
		}

		/// <summary>
		/// Installed when an Uninstall entry mentioning "Dopplex DR4" has an InstallLocation holding
		/// DR4.exe. The answer is kept for later calls.
		/// </summary>
		public override bool IsInstalled()
		{
			if (!_IsInstalled.HasValue)
			{
				RunPath = RegistryKeyExtension.GetRunPathSearchingUninstall(DISPLAY_NAME, PROCESS_NAME + ".exe", message => Diagnostic.Log(message));
				_IsInstalled = RunPath != null;
			}
			return _IsInstalled.Value;
		}

		/// <summary>
		/// The running program in this session (the oldest if several run), or null.
		/// </summary>
		public Process GetProcess()
		{
			int sessionId = Process.GetCurrentProcess().SessionId;
			List<Process> running = Process.GetProcessesByName(PROCESS_NAME).ToList();
			Process oldest = running.Where(p => p.SessionId == sessionId).OrderBy(p => p.StartTime).FirstOrDefault();
			foreach (Process other in running.Where(p => p != oldest))
			{
				other.Dispose();
			}
			return oldest;
		}

		public override bool IsOpen()
		{
			Process[] running = Process.GetProcessesByName(PROCESS_NAME);
			foreach (Process p in running)
			{
				p.Dispose();
			}
			return running.Length != 0;
		}
	}
}
