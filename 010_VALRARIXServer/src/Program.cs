using System;
using System.Windows.Forms;

namespace VALRARIX.Server
{
	static class Program
	{
		/// <summary>
		/// VALRARIX Server: logs in to the cloud (the login dialog when no credentials are saved)
		/// and opens the site's list of uploaded tests with Download, Download All, Options and
		/// Log out (CloudForm). It ends when that window closes.
		/// </summary>
		[STAThread]
		static void Main()
		{
			if (Shared.IsSetupLocked)
				return;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Settings.SetSharedProperties();
			Shared.WarnIfUpdateIssue();
			Shared.LoggingNote(LoggingLevel.Important, false, "VALRARIXServer.exe starts ({0})", Shared.CurrentVersion);
			Shared.WatchOnForceClosing(() =>
			{
				Settings.CloseSplashAsync();
				Shared.FlushLogger();
				Environment.Exit(0);
			});
			try
			{
				Cloud.GrabTest(null);
			}
			catch (Exception exception)
			{
				Environment.ExitCode = 1;
				Shared.ReportError(exception, true);
			}
			finally
			{
				Settings.CloseSplashAsync();
				Shared.UnwatchOnForceClosing();
				Shared.LoggingNote(LoggingLevel.Important, false, "VALRARIXServer.exe ended with {0}", Environment.ExitCode);
				Shared.FlushLogger();
			}
		}
	}
}
