using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BobsMethods;
using DeviceInterfaces;

namespace BraraTix.BenewareABPMInterface
{
	/// <summary>
	/// The Beneware ABPM program (BeneABPMonitor.exe), which programs and reads the ABPM recorder.
	/// </summary>
	public class Beneware : DeviceSoftware
	{
		private const string PROCESS_NAME = "BeneABPMonitor";
		private const string DISPLAY_NAME = "Beneware ABPM";

		private bool? _IsInstalled;
		private string _Version;

		public Beneware(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null)
			: base(idToMedical, idFromMedical, diagnosticDirectory, log)
		{
		}

		public static Beneware Instance => (Beneware)GetInstance(typeof(Beneware));

		public override string ID => "Beneware";
		public override string Name => DISPLAY_NAME;
		public override string Vendor => "Beneware";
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
				throw new ArgumentException("Beneware only supports ABPM tests.", nameof(testType));
			}
			return new BABPM();
		}

		/// <summary>
		/// Installed when an Uninstall entry mentioning "Beneware ABPM" has an InstallLocation holding
		/// BeneABPMonitor.exe. The answer is kept for later calls.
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
