// Stand-in for CefSharp.dll's custom schemes, CefSharp.SchemeHandler.FolderSchemeHandlerFactory
// and CefSharpSettings (CefSharp, the Chromium embedding). A registered scheme maps an address
// such as internal://local/pin.html?x=1 to the file pin.html of its folder, as the factory serves
// it to Chromium; a browser reads that mapping to know which page it has loaded.
using CefSharp.SchemeHandler;
using System;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CefSharp.Core")]
[assembly: InternalsVisibleTo("CefSharp.WinForms")]

namespace CefSharp.SchemeHandler
{
	public class FolderSchemeHandlerFactory
	{
		private readonly string rootFolder;
		private readonly string schemeName;
		private readonly string hostName;
		private readonly string defaultPage;
		private readonly FileShare resourceFileShare;

		public FolderSchemeHandlerFactory(string rootFolder, string schemeName = null, string hostName = null, string defaultPage = "index.html", FileShare resourceFileShare = FileShare.Read)
		{
			this.rootFolder = Path.GetFullPath(rootFolder);
			this.schemeName = schemeName;
			this.hostName = hostName;
			this.defaultPage = defaultPage;
			this.resourceFileShare = resourceFileShare;
		}

		/// <summary>
		/// The file of the folder that answers the address (the default page for the bare
		/// address), or null when the scheme or host is not this factory's, the path leaves the
		/// folder or no such file exists.
		/// </summary>
		internal string GetFilePath(Uri uri)
		{
			if (this.schemeName != null && !String.Equals(uri.Scheme, this.schemeName, StringComparison.OrdinalIgnoreCase))
				return null;
			if (this.hostName != null && !String.Equals(uri.Host, this.hostName, StringComparison.OrdinalIgnoreCase))
				return null;

			string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
			if (relative.Length == 0)
				relative = this.defaultPage;
			string filePath = Path.GetFullPath(Path.Combine(this.rootFolder, relative.Replace('/', Path.DirectorySeparatorChar)));
			if (!filePath.StartsWith(this.rootFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
				return null;
			if (!File.Exists(filePath))
				return null;
			// The page is served as it is read: a file locked against the factory's sharing mode is not.
			try
			{
				using (new FileStream(filePath, FileMode.Open, FileAccess.Read, this.resourceFileShare)) { }
			}
			catch (IOException)
			{
				return null;
			}
			return filePath;
		}
	}
}

namespace CefSharp
{
	public class CefCustomScheme
	{
		public string SchemeName { get; set; }
		public string DomainName { get; set; }
		public FolderSchemeHandlerFactory SchemeHandlerFactory { get; set; }

		/// <summary>The file this scheme serves for the address, or null when it serves none.</summary>
		internal string GetFilePath(Uri uri)
		{
			if (!String.Equals(uri.Scheme, this.SchemeName, StringComparison.OrdinalIgnoreCase))
				return null;
			if (!String.IsNullOrEmpty(this.DomainName) && !String.Equals(uri.Host, this.DomainName, StringComparison.OrdinalIgnoreCase))
				return null;
			return this.SchemeHandlerFactory?.GetFilePath(uri);
		}
	}

	public static class CefSharpSettings
	{
		public static bool ShutdownOnExit { get; set; } = true;
		public static bool ConcurrentTaskExecution { get; set; }
	}
}
