using System;
using System.IO;

namespace BobsMethods
{
    /// <summary>
    /// The Misc helpers that the Best Practice library (SolsaRix) uses.
    /// </summary>
    public static partial class Misc
    {
        /// <summary>
        /// The folder path with a directory separator at its end, e.g. "C:\BPS" gives "C:\BPS\".
        /// A path already ending in a separator is returned as it is.
        /// </summary>
        public static string AddSlash(this string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (path.EndsWith("\\") || path.EndsWith("/"))
                return path;
            return path + Path.DirectorySeparatorChar;
        }
    }
}
