using System;
using System.IO;
using System.IO.Compression;

namespace ZipFiles
{
    public static class Program
    {
        /// <summary>
        /// Puts the files into a new zip file at zipPath (each under its own name, replacing any
        /// zip file there); false when the zip file could not be written.
        /// </summary>
        public static bool ZipFiles(string zipPath, string[] files)
        {
            try
            {
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    foreach (string file in files)
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
