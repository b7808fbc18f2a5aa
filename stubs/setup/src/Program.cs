// Stands in for the installer 032_VALRARIXSetup (VALRARIXSetup), for its client steps only:
// "Creating directories" and "(Re)creating database". The installer also sets the folders'
// access control (Directory.SetAccessControl), which throws under Mono, so it cannot be run
// here; this program makes the same folders without it and then creates the client's local
// database exactly as the installer does, through VALRARIX.Client.Settings.CreateLocalDatabase.
using System;
using System.Data.SQLite;
using System.IO;

namespace VALRARIX.SetupStandIn
{
	static class Program
	{
		static int Main()
		{
			Directory.CreateDirectory(Shared.BASE_DATA_FOLDER);
			Directory.CreateDirectory(Client.Settings.DATA_FOLDER);
			Directory.CreateDirectory(Client.Settings.LOGGING_DATA_FOLDER);
			Directory.CreateDirectory(Client.Settings.BACKUP_FOLDER);
			// The cache is always emptied on install by recreating the folder.
			if (Directory.Exists(Client.Settings.CACHE_FOLDER))
				Directory.Delete(Client.Settings.CACHE_FOLDER, true);
			Directory.CreateDirectory(Client.Settings.CACHE_FOLDER);
			try
			{
				Client.Settings.CreateLocalDatabase();
				Client.Settings.DiagDoSettingsCount(null, null, "setupA");
			}
			catch (SQLiteException ex)
			{
				Shared.ReportError(ex);
				Console.Error.WriteLine("Couldn't create database: " + ex.Message);
				return 1;
			}
			Console.WriteLine("Created database " + Client.Settings.DATABASE_LOCATION);
			return 0;
		}
	}
}
