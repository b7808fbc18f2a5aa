using System;
using System.Diagnostics;
using System.IO;

namespace BobsMethods
{
    /// <summary>
    /// A Windows file version a.b.c.d (four 16-bit parts). Packed into one ulong, versions
    /// compare as numbers.
    /// </summary>
    public class FourPartVersion : IComparable<FourPartVersion>
    {
        public ushort Major { get; }
        public ushort Minor { get; }
        public ushort Build { get; }
        public ushort Revision { get; }

        public FourPartVersion(ushort major, ushort minor, ushort build, ushort revision)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        /// <summary>
        /// "a.b.c.d"; missing trailing parts count as 0.
        /// </summary>
        public FourPartVersion(string version) : this(GetVersionUnsignedLong(version))
        {
        }

        private FourPartVersion(ulong packed)
            : this((ushort)(packed >> 48), (ushort)(packed >> 32), (ushort)(packed >> 16), (ushort)packed)
        {
        }

        /// <summary>
        /// The file version of an executable; null when the file does not exist.
        /// </summary>
        public static FourPartVersion FromFile(string path)
        {
            if (path == null || !File.Exists(path))
                return null;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return new FourPartVersion((ushort)info.FileMajorPart, (ushort)info.FileMinorPart, (ushort)info.FileBuildPart, (ushort)info.FilePrivatePart);
        }

        public static string GetFileVersionString(string path) => FromFile(path)?.ToString();

        public static ulong GetVersionUnsignedLong(string version)
        {
            if (version == null) throw new ArgumentNullException(nameof(version));
            string[] parts = version.Split('.');
            if (parts.Length > 4)
                throw new FormatException("A version has at most four parts: " + version);
            ulong packed = 0;
            for (int i = 0; i < 4; i++)
                packed = (packed << 16) | (i < parts.Length ? ushort.Parse(parts[i].Trim()) : 0u);
            return packed;
        }

        public static string GetVersionString(ulong version) => new FourPartVersion(version).ToString();

        private ulong ToUnsignedLong() => ((ulong)Major << 48) | ((ulong)Minor << 32) | ((ulong)Build << 16) | Revision;

        /// <summary>
        /// Any version is greater than null (no file).
        /// </summary>
        public int CompareTo(FourPartVersion other) => other == null ? 1 : ToUnsignedLong().CompareTo(other.ToUnsignedLong());

        public override string ToString() => $"{Major}.{Minor}.{Build}.{Revision}";
    }
}
