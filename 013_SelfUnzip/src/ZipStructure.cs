using System;
using System.IO;
using System.IO.Compression;

namespace SelfUnzip
{
    /// <summary>
    /// A zip archive read from a stream, extracted into a folder with its sub-folders.
    /// </summary>
    public class ZipStructure : IDisposable
    {
        private readonly ZipArchive Archive;

        public ZipStructure(Stream stream, ZipArchiveMode mode, bool leaveOpen)
        {
            Archive = new ZipArchive(stream, mode, leaveOpen);
        }

        /// <summary>
        /// Writes every entry under directory, replacing files of the same name.
        /// </summary>
        public void Extract(string directory)
        {
            string root = Path.GetFullPath(directory);
            foreach (ZipArchiveEntry entry in Archive.Entries)
            {
                string path = Path.Combine(root, entry.FullName);
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, true);
            }
        }

        public void Dispose() => Archive.Dispose();
    }
}
