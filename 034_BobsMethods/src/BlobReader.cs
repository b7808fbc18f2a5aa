using System;
using System.IO;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// Reads what BlobWriter writes: nullable values behind a presence flag, and length-prefixed
    /// byte arrays.
    /// </summary>
    public class BlobReader : BinaryReader
    {
        /// <summary>
        /// The version is the layout version the writer was built with; it is not stored in the
        /// blob.
        /// </summary>
        public BlobReader(int version, Stream input) : this(version, input, Encoding.UTF8, false) { }

        public BlobReader(int version, Stream input, Encoding encoding, bool leaveOpen) : base(input, encoding, leaveOpen) { }

        /// <summary>
        /// Reads a byte array that BlobWriter.Write(byte[]) wrote, with its length.
        /// </summary>
        public byte[] ReadBytes()
        {
            int count = Read7BitEncodedInt();
            byte[] bytes = ReadBytes(count);
            if (bytes.Length != count) throw new EndOfStreamException();
            return bytes;
        }

        public string ReadNullableString() => ReadBoolean() ? ReadString() : null;
        public long? ReadNullableInt64() => ReadBoolean() ? ReadInt64() : (long?)null;
        public int? ReadNullableInt32() => ReadBoolean() ? ReadInt32() : (int?)null;
        public short? ReadNullableInt16() => ReadBoolean() ? ReadInt16() : (short?)null;
        public byte? ReadNullableByte() => ReadBoolean() ? ReadByte() : (byte?)null;
        public float? ReadNullableSingle() => ReadBoolean() ? ReadSingle() : (float?)null;
    }
}
