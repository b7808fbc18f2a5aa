using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BobsMethods
{
    /// <summary>
    /// The Misc helpers that VALRARIX.Shared and its callers use: AES with and without a leading
    /// IV, hex, key derivation, hashing of record groups, command lines and the pipe wire format.
    /// </summary>
    public static partial class Misc
    {
        #region AES

        private const int IV_LENGTH = 16;

        /// <summary>
        /// AES (Rijndael with a 128-bit block) in CBC mode. Without an IV the IV is all zeros, so a
        /// value encrypted without a leading IV decrypts again with only the key.
        /// </summary>
        public static RijndaelManaged GetRijndael(byte[] key, byte[] iv = null)
        {
            var rijndael = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                Key = key,
                IV = iv ?? new byte[IV_LENGTH]
            };
            return rijndael;
        }

        /// <summary>
        /// With withIV a random IV is made for this call and written before the cipher text;
        /// otherwise the algorithm's own IV is used and nothing is prefixed.
        /// </summary>
        public static byte[] Encrypt(byte[] data, RijndaelManaged alg, bool withIV = true)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            byte[] iv = alg.IV;
            if (withIV)
            {
                iv = new byte[IV_LENGTH];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(iv);
            }
            using (var output = new MemoryStream())
            {
                if (withIV)
                    output.Write(iv, 0, iv.Length);
                using (ICryptoTransform encryptor = alg.CreateEncryptor(alg.Key, iv))
                using (var crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                {
                    crypto.Write(data, 0, data.Length);
                    crypto.FlushFinalBlock();
                    return output.ToArray();
                }
            }
        }

        public static byte[] Encrypt(byte[] data, byte[] key, bool withIV)
        {
            using (RijndaelManaged alg = GetRijndael(key))
                return Encrypt(data, alg, withIV);
        }

        /// <summary>
        /// The inverse of Encrypt. A wrong key throws CryptographicException (bad padding).
        /// </summary>
        public static byte[] Decrypt(byte[] data, RijndaelManaged alg, bool withIV = true)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            byte[] iv = alg.IV;
            int offset = 0;
            if (withIV)
            {
                if (data.Length < IV_LENGTH)
                    throw new CryptographicException("The data is too short to hold an IV");
                iv = SubArray(data, 0, IV_LENGTH);
                offset = IV_LENGTH;
            }
            using (ICryptoTransform decryptor = alg.CreateDecryptor(alg.Key, iv))
                return decryptor.TransformFinalBlock(data, offset, data.Length - offset);
        }

        public static byte[] Decrypt(byte[] data, byte[] key, bool withIV)
        {
            using (RijndaelManaged alg = GetRijndael(key))
                return Decrypt(data, alg, withIV);
        }

        /// <summary>
        /// PBKDF2 (as 013's getKeyFromPassword).
        /// </summary>
        public static byte[] GetKeyFromPassword(byte[] password, byte[] salt, int iterations, int keyLength)
        {
            using (var deriveBytes = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                return deriveBytes.GetBytes(keyLength);
            }
        }

        #endregion

        #region Arrays, hex and paths

        /// <summary>
        /// Throws if startIndex plus length is past the end of the array.
        /// </summary>
        public static T[] SubArray<T>(T[] array, int startIndex, int length)
        {
            var newArray = new T[length];
            Array.Copy(array, startIndex, newArray, 0, length);
            return newArray;
        }

        /// <summary>
        /// Takes everything from startIndex to the end.
        /// </summary>
        public static T[] SubArray<T>(T[] array, int startIndex)
        {
            return SubArray(array, startIndex, array.Length - startIndex);
        }

        /// <summary>
        /// Lower-case hex; callers upper-case it where they need to.
        /// </summary>
        public static string bin2hex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Case-insensitive, and an optional "0x" prefix is accepted. An odd length throws.
        /// </summary>
        public static byte[] hex2bin(string hex)
        {
            hex = hex.ToLower();
            if ((hex.Length >= 2) && hex.Substring(0, 2).Equals("0x")) hex = hex.Substring(2);
            if (!Regex.IsMatch(hex, "^[a-f0-9]*$")) throw new FormatException("Hex must be a valid string");
            if (hex.Length % 2 != 0) throw new FormatException("Hex must have an even number of digits");

            var byteArray = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                byteArray[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return byteArray;
        }

        /// <summary>
        /// Keeps the trailing separator. For example, "C:\a\b\" gives "C:\a\". A short path
        /// containing a colon, such as "C:\", gives null.
        /// </summary>
        public static string GetParentDirectory(string path)
        {
            if (path.Length <= 3 && path.IndexOf(':') >= 0) return null; //This is probably a drive letter root (C:)
            var seperators = new char[] { '\\', '/' };
            //If last character is a path seperator, strip it off.
            if (path.LastIndexOfAny(seperators) == path.Length - 1) path = path.Substring(0, path.Length - 1);

            return path.Substring(0, path.LastIndexOfAny(seperators) + 1); //Then get everything up to and including the last path seperator.
        }

        #endregion

        #region Hashes of record groups

        public enum HashEnum : byte
        {
            SHA1,
            SHA512,
            /// <summary>
            /// SHA-512 of first name, last name and date of birth, with the names trimmed and
            /// upper-cased and only the date of the birth date, so one person gives one hash
            /// whoever typed the details.
            /// </summary>
            FName_LName_DoB
        }

        /// <summary>
        /// Hashes the parts in order. Each part is written with a type byte, so ("ab", "c") and
        /// ("a", "bc") differ. Strings are UTF-8, dates are ticks, byte arrays are raw bytes.
        /// </summary>
        public static byte[] GenerateGroupHash(HashEnum kind, params object[] parts)
        {
            if (parts == null) throw new ArgumentNullException(nameof(parts));
            if (kind == HashEnum.FName_LName_DoB)
            {
                if (parts.Length != 3)
                    throw new ArgumentException("FName_LName_DoB takes a first name, a last name and a date of birth", nameof(parts));
                parts = new object[] {
                    ((string)parts[0])?.Trim().ToUpperInvariant(),
                    ((string)parts[1])?.Trim().ToUpperInvariant(),
                    ((DateTime)parts[2]).Date };
            }
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    foreach (object part in parts)
                    {
                        switch (part)
                        {
                            case null:
                            case DBNull _:
                                writer.Write((byte)0);
                                break;
                            case string s:
                                writer.Write((byte)1);
                                writer.Write(s);
                                break;
                            case DateTime d:
                                writer.Write((byte)2);
                                writer.Write(d.Ticks);
                                break;
                            case byte[] b:
                                writer.Write((byte)3);
                                writer.Write(b.Length);
                                writer.Write(b);
                                break;
                            default:
                                writer.Write((byte)4);
                                writer.Write(Convert.ToString(part, System.Globalization.CultureInfo.InvariantCulture));
                                break;
                        }
                    }
                }
                stream.Position = 0;
                using (HashAlgorithm hash = kind == HashEnum.SHA1 ? (HashAlgorithm)SHA1.Create() : SHA512.Create())
                    return hash.ComputeHash(stream);
            }
        }

        #endregion

        #region Command lines and text

        /// <summary>
        /// Appends each item to a Windows command line, one space apart, quoting (by the
        /// CommandLineToArgvW rules) only items that need it.
        /// </summary>
        public static void AddToArgsString(ref string args, params string[] items)
        {
            if (items == null) return;
            var sb = new StringBuilder(args ?? string.Empty);
            foreach (string item in items)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                if (item.Length > 0 && item.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                {
                    sb.Append(item);
                    continue;
                }
                sb.Append('"');
                int backslashes = 0;
                foreach (char c in item)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    // Backslashes before a quote are doubled, and the quote itself is escaped.
                    sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                    backslashes = 0;
                    sb.Append(c);
                }
                // Backslashes before the closing quote are doubled.
                sb.Append('\\', backslashes * 2);
                sb.Append('"');
            }
            args = sb.ToString();
        }

        /// <summary>
        /// "null" for null, a string in double quotes (JSON and log text), anything else as
        /// ToString().
        /// </summary>
        public static string WriteStringOrNull(this object value)
        {
            if (value == null)
                return "null";
            if (value is string s)
                return "\"" + s + "\"";
            return value.ToString();
        }

        #endregion

        #region Pipes

        /// <summary>
        /// One message on a byte-mode pipe: a little-endian Int32 length (-1 for null), then that
        /// many UTF-8 bytes. Shared.SendPipeRequest, Shared.GetMessageFromPipe and GetPipeReply
        /// use the same format.
        /// </summary>
        public static void SendPipeMessage(PipeStream pipe, string message, bool waitForPipeDrain)
        {
            if (pipe == null) throw new ArgumentNullException(nameof(pipe));
            byte[] content = message == null ? new byte[0] : Encoding.UTF8.GetBytes(message);
            byte[] buffer = new byte[4 + content.Length];
            Array.Copy(LittleEndianBitConverter.GetBytes(message == null ? -1 : content.Length), buffer, 4);
            Array.Copy(content, 0, buffer, 4, content.Length);
            pipe.Write(buffer, 0, buffer.Length);
            pipe.Flush();
            if (waitForPipeDrain)
                pipe.WaitForPipeDrain();
        }

        /// <summary>
        /// Reads one message written by SendPipeMessage, bufferSize bytes at a time. Throws
        /// EndOfStreamException if the other end closes first.
        /// </summary>
        public static string GetPipeReply(this PipeStream pipe, int bufferSize = 4096)
        {
            if (pipe == null) throw new ArgumentNullException(nameof(pipe));
            int length = LittleEndianBitConverter.ToInt32(ReadExactly(pipe, 4, 4), 0);
            if (length < 0)
                return null;
            return Encoding.UTF8.GetString(ReadExactly(pipe, length, bufferSize));
        }

        private static byte[] ReadExactly(Stream stream, int count, int bufferSize)
        {
            var result = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(result, read, Math.Min(Math.Max(bufferSize, 1), count - read));
                if (n <= 0)
                    throw new EndOfStreamException("The pipe closed before the whole message arrived");
                read += n;
            }
            return result;
        }

        #endregion
    }
}
