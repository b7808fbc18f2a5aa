using System.IO;

namespace BobsMethods
{
    /// <summary>
    /// The Misc helpers that DeviceInterfaces and the device plug-ins use.
    /// </summary>
    public static partial class Misc
    {
        /// <summary>
        /// Reads the stream from its current position to its end and returns every byte read.
        /// The buffer size is only the size of each read, not a limit.
        /// </summary>
        public static byte[] WringStream(this Stream stream, int bufferSize = 2000)
        {
            using (var content = new MemoryStream())
            {
                byte[] buffer = new byte[bufferSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    content.Write(buffer, 0, read);
                return content.ToArray();
            }
        }
    }
}
