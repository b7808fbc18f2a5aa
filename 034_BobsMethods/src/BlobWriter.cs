using System;
using System.IO;
using System.Text;

namespace BobsMethods
{
    /// <summary>
    /// A BinaryWriter for versioned blobs. Each nullable value is a presence flag followed by the
    /// value when present, and a byte array carries its own length, so BlobReader reads it back
    /// without being told the count. Writes go straight to the stream (nothing is buffered), so the
    /// stream can be read before the writer is disposed.
    /// </summary>
    public class BlobWriter : BinaryWriter
    {
        /// <summary>
        /// The version is the caller's layout version, which its reader is built with too; the
        /// layout itself is the caller's, so the number is not written into the blob.
        /// </summary>
        public BlobWriter(int version, Stream output) : this(version, output, Encoding.UTF8, false) { }

        public BlobWriter(int version, Stream output, Encoding encoding, bool leaveOpen) : base(output, encoding, leaveOpen) { }

        /// <summary>
        /// Length-prefixed, so that BlobReader.ReadBytes() can read it back.
        /// </summary>
        public override void Write(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            Write7BitEncodedInt(buffer.Length);
            base.Write(buffer);
        }

        public void Write7BitEncodedIntPublic(int value) => Write7BitEncodedInt(value);

        public void WriteNullable(string value)
        {
            Write(value != null);
            if (value != null) Write(value);
        }
        public void WriteNullable(long? value)
        {
            Write(value.HasValue);
            if (value.HasValue) Write(value.Value);
        }
        public void WriteNullable(int? value)
        {
            Write(value.HasValue);
            if (value.HasValue) Write(value.Value);
        }
        public void WriteNullable(short? value)
        {
            Write(value.HasValue);
            if (value.HasValue) Write(value.Value);
        }
        public void WriteNullable(byte? value)
        {
            Write(value.HasValue);
            if (value.HasValue) Write(value.Value);
        }
        public void WriteNullable(float? value)
        {
            Write(value.HasValue);
            if (value.HasValue) Write(value.Value);
        }
        public void WriteNullable(double? value)
        {
            Write(value.HasValue);
            if (value.HasValue) Write(value.Value);
        }
    }
}
