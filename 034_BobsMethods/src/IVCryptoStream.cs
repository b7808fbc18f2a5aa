using System;
using System.IO;
using System.Security.Cryptography;

namespace BobsMethods
{
    /// <summary>
    /// Decrypts a stream written as Misc.Encrypt(data, alg, true) writes it: a 16-byte IV, then
    /// the AES cipher text. Streams can be nested for data encrypted twice.
    /// </summary>
    public class IVCryptoStream : CryptoStream
    {
        private IVCryptoStream(Stream inner, ICryptoTransform transform, bool leaveOpen)
            : base(inner, transform, CryptoStreamMode.Read, leaveOpen)
        {
        }

        /// <param name="leaveOpen">When false, closing this stream closes inner too.</param>
        public static IVCryptoStream CreateReadDecryptionStream(Stream inner, RijndaelManaged alg, bool leaveOpen)
        {
            if (inner == null) throw new ArgumentNullException(nameof(inner));
            if (alg == null) throw new ArgumentNullException(nameof(alg));
            var iv = new byte[alg.BlockSize / 8];
            int read = 0;
            while (read < iv.Length)
            {
                int n = inner.Read(iv, read, iv.Length - read);
                if (n <= 0)
                    throw new CryptographicException("The stream is too short to hold an IV");
                read += n;
            }
            return new IVCryptoStream(inner, alg.CreateDecryptor(alg.Key, iv), leaveOpen);
        }
    }
}
