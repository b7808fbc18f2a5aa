using System.Diagnostics;
using System.IO;

namespace BobsMethods
{
    /// <summary>
    /// Versions of other vendors' programs, which need not have four numeric parts.
    /// </summary>
    public static class MultiPartVersion
    {
        /// <summary>
        /// The file's own version text; null when the file does not exist.
        /// </summary>
        public static string GetFileVersionString(string path)
        {
            if (path == null || !File.Exists(path))
                return null;
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
    }
}
