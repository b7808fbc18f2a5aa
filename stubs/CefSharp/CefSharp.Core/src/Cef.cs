// Stand-in for CefSharp.Core.dll's Cef and CefSettings (CefSharp, the Chromium embedding). No
// Chromium starts: Cef.Initialize keeps the settings, so browsers can serve addresses from the
// schemes registered there, and Cef.Shutdown lets them go.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CefSharp.WinForms")]

namespace CefSharp
{
	public enum LogSeverity
	{
		Verbose = 1,
		Info = 2,
	}

	public class CefSettings : IDisposable
	{
		internal readonly List<CefCustomScheme> CefCustomSchemes = new List<CefCustomScheme>();

		public string LogFile { get; set; }
		public LogSeverity LogSeverity { get; set; }
		public string CachePath { get; set; }
		public int RemoteDebuggingPort { get; set; }
		public string BrowserSubprocessPath { get; set; }
		public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

		public void RegisterScheme(CefCustomScheme scheme)
		{
			if (scheme == null)
				throw new ArgumentNullException("scheme");
			this.CefCustomSchemes.Add(scheme);
		}

		public void Dispose()
		{
		}
	}

	public static class Cef
	{
		private static volatile CefSettings settings;

		public static bool Initialize(CefSettings cefSettings)
		{
			if (cefSettings == null)
				throw new ArgumentNullException("cefSettings");
			if (settings != null)
				throw new InvalidOperationException("Cef.Initialize can only be called once (until Cef.Shutdown)");
			settings = cefSettings;
			return true;
		}

		public static void Shutdown()
		{
			settings = null;
		}

		/// <summary>
		/// The file that the registered schemes serve for the address, or null when none serves
		/// it (not initialized, another scheme, no such file).
		/// </summary>
		internal static string GetFilePath(string address)
		{
			CefSettings current = settings;
			Uri uri;
			if (current == null || !Uri.TryCreate(address, UriKind.Absolute, out uri))
				return null;
			foreach (CefCustomScheme scheme in current.CefCustomSchemes)
			{
				string filePath = scheme.GetFilePath(uri);
				if (filePath != null)
					return filePath;
			}
			return null;
		}
	}
}
