using System;

namespace BobsMethods
{
    /// <summary>
    /// BitConverter that always reads and writes little-endian, whatever the machine's byte order.
    /// </summary>
    public static class LittleEndianBitConverter
    {
        private static byte[] Ordered(byte[] bytes)
        {
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        private static byte[] Slice(byte[] value, int startIndex, int count)
        {
            var bytes = new byte[count];
            Array.Copy(value, startIndex, bytes, 0, count);
            return Ordered(bytes);
        }

        public static byte[] GetBytes(ushort value) => Ordered(BitConverter.GetBytes(value));
        public static byte[] GetBytes(int value) => Ordered(BitConverter.GetBytes(value));
        public static byte[] GetBytes(long value) => Ordered(BitConverter.GetBytes(value));
        public static byte[] GetBytes(ulong value) => Ordered(BitConverter.GetBytes(value));

        /// <summary>
        /// Dispatches on the boxed value's own type.
        /// </summary>
        public static byte[] GetBytes(object value)
        {
            switch (value)
            {
                case ushort u16: return GetBytes(u16);
                case int i32: return GetBytes(i32);
                case long i64: return GetBytes(i64);
                case ulong u64: return GetBytes(u64);
                default: throw new ArgumentException("Unsupported type " + value?.GetType(), nameof(value));
            }
        }

        public static ushort ToUInt16(byte[] value, int startIndex) => BitConverter.ToUInt16(Slice(value, startIndex, 2), 0);
        public static int ToInt32(byte[] value, int startIndex) => BitConverter.ToInt32(Slice(value, startIndex, 4), 0);
        public static long ToInt64(byte[] value, int startIndex) => BitConverter.ToInt64(Slice(value, startIndex, 8), 0);
        public static ulong ToUInt64(byte[] value, int startIndex) => BitConverter.ToUInt64(Slice(value, startIndex, 8), 0);
    }
}
