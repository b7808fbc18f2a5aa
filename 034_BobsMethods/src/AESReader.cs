using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// Reads what AESWriter writes. A wrong key shows as CryptographicException.
    /// </summary>
    public class AESReader : BinaryReader
    {
        private AESReader(Stream decrypted) : base(decrypted, Encoding.UTF8)
        {
        }

        public static AESReader CreateAESReader(Stream input, RijndaelManaged alg, byte[] iv = null)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (alg == null) throw new ArgumentNullException(nameof(alg));
            if (iv == null)
            {
                iv = new byte[alg.BlockSize / 8];
                int read = 0;
                while (read < iv.Length)
                {
                    int n = input.Read(iv, read, iv.Length - read);
                    if (n <= 0)
                        throw new CryptographicException("The data is too short to hold an IV");
                    read += n;
                }
            }
            return new AESReader(new CryptoStream(input, alg.CreateDecryptor(alg.Key, iv), CryptoStreamMode.Read));
        }

        public string ReadNullableString() => ReadBoolean() ? ReadString() : null;

        public short? ReadNullableInt16() => ReadBoolean() ? ReadInt16() : (short?)null;

        public byte? ReadNullableByte() => ReadBoolean() ? ReadByte() : (byte?)null;

        public DateTime ReadDateTime() => new DateTime(ReadInt64());

        public DateTime? ReadNullableDateTime() => ReadBoolean() ? ReadDateTime() : (DateTime?)null;

        /// <summary>
        /// Reads a value that AESWriter.Encode wrote. Only byte arrays are encoded.
        /// </summary>
        public static object Decode(byte[] data, Type resultType, bool nullable, byte[] key, byte[] iv = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (resultType != typeof(byte[]))
                throw new NotSupportedException("Decode reads byte arrays only");
            using (RijndaelManaged alg = Misc.GetRijndael(key))
            using (var input = new MemoryStream(data))
            using (AESReader reader = CreateAESReader(input, alg, iv))
            {
                if (nullable && !reader.ReadBoolean())
                    return null;
                using (var bytes = new MemoryStream())
                {
                    reader.BaseStream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
