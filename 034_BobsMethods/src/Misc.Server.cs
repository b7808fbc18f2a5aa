using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace BobsMethods
{
    /// <summary>
    /// The Misc helpers of VALRARIX Server (010): arrays, XML text, zipped strings and the
    /// account a Windows service runs under.
    /// </summary>
    public static partial class Misc
    {
        /// <summary>
        /// One new array holding the arrays' elements in order.
        /// </summary>
        public static T[] ConcatenateArrays<T>(params T[][] arrays)
        {
            T[] result = new T[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (T[] array in arrays)
            {
                Array.Copy(array, 0, result, offset, array.Length);
                offset += array.Length;
            }
            return result;
        }

        /// <summary>
        /// True when the value is one of the values given.
        /// </summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return Array.IndexOf(values, value) >= 0;
        }

        /// <summary>
        /// Replaces the five characters that XML reserves by their entities; UnescapeXML undoes it.
        /// </summary>
        public static string EscapeXML(string text)
        {
            if (text == null)
                return null;
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        public static string UnescapeXML(string text)
        {
            if (text == null)
                return null;
            return text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// The text in the given encoding, gzip-compressed; UnzipString undoes it.
        /// </summary>
        public static byte[] ZipString(string text, Encoding encoding)
        {
            byte[] plain = encoding.GetBytes(text);
            using (MemoryStream zipped = new MemoryStream())
            {
                using (GZipStream zipper = new GZipStream(zipped, CompressionMode.Compress, true))
                    zipper.Write(plain, 0, plain.Length);
                return zipped.ToArray();
            }
        }

        public static string UnzipString(byte[] zipped, Encoding encoding)
        {
            using (GZipStream unzipper = new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(unzipper, encoding))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// The account a Windows service runs under (its ObjectName, e.g. "LocalSystem"), or null
        /// when the service is not installed.
        /// </summary>
        public static string GetServiceUserName(string serviceName)
        {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
                return service?.GetValue("ObjectName") as string;
        }
    }
}
