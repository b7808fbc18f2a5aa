using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// A BinaryWriter whose output is AES encrypted. Without a given IV a random one is written
    /// in clear before the cipher text, which AESReader reads back. The nullable forms write a
    /// presence flag first when nullable is true.
    /// </summary>
    public class AESWriter : BinaryWriter
    {
        private AESWriter(Stream encrypted) : base(encrypted, Encoding.UTF8)
        {
        }

        public static AESWriter CreateAESWriter(Stream output, RijndaelManaged alg, byte[] iv = null)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            if (alg == null) throw new ArgumentNullException(nameof(alg));
            if (iv == null)
            {
                iv = new byte[alg.BlockSize / 8];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(iv);
                output.Write(iv, 0, iv.Length);
            }
            return new AESWriter(new CryptoStream(output, alg.CreateEncryptor(alg.Key, iv), CryptoStreamMode.Write));
        }

        public void Write(string value, bool nullable)
        {
            if (WritePresence(value != null, nullable))
                Write(value);
        }

        public void Write(short? value, bool nullable)
        {
            if (WritePresence(value.HasValue, nullable))
                Write(value.Value);
        }

        public void Write(byte? value, bool nullable)
        {
            if (WritePresence(value.HasValue, nullable))
                Write(value.Value);
        }

        public void Write(DateTime? value, bool nullable)
        {
            if (WritePresence(value.HasValue, nullable))
                Write(value.Value.Ticks);
        }

        /// <summary>
        /// The bytes as they are, up to the end of the data (as Misc.Encrypt writes them), so the
        /// client reads the test files that Save wrote with Misc.Encrypt through AESReader.Decode.
        /// </summary>
        public void Write(byte[] value, bool nullable)
        {
            if (WritePresence(value != null, nullable))
                Write(value);
        }

        private bool WritePresence(bool hasValue, bool nullable)
        {
            if (nullable)
                Write(hasValue);
            else if (!hasValue)
                throw new ArgumentNullException("value", "Only nullable values may be null");
            return hasValue;
        }

        /// <summary>
        /// Encrypts data as one byte array written by an AESWriter with a random IV.
        /// </summary>
        public static byte[] Encode(byte[] data, bool nullable, RijndaelManaged alg)
        {
            using (var output = new MemoryStream())
            {
                using (AESWriter writer = CreateAESWriter(output, alg))
                    writer.Write(data, nullable);
                return output.ToArray();
            }
        }

        public static byte[] Encode(byte[] data, bool nullable, byte[] key)
        {
            using (RijndaelManaged alg = Misc.GetRijndael(key))
                return Encode(data, nullable, alg);
        }
    }
}
