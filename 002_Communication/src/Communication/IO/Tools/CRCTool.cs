/*
 * Computes a 16-bit CRC with polynomial 0x1021, processing each byte most-significant bit first.
 * The public overload starts the sum at 0xFFFF and reads the stream from its current position to
 * the end in 8192-byte blocks. It feeds each block's result back in as the next block's starting
 * sum, so the CRC does not depend on how the reads split the data.
 */
using System;
using System.IO;

namespace Communication.IO.Tools
{
    public static class CRCTool
    {

        /// <summary>
        /// A positive offset moves both the start and the end of the window. The end is clamped to
        /// the array length. Bits above 16 can build up in the UInt32, but only bit 15 is tested
        /// and the cast drops the rest.
        /// </summary>
        private static UInt16 CalcCRCITT(Byte[] p, Int32 offset, Int32 length, UInt32 uiCRCITTSum)
        {
            int iCounter = 0;
            if (offset > 0)
            {
                iCounter = offset;
                length += offset;
            }
            if (length > (p.Length)) length = p.Length;
            while (iCounter < length)
            {
                UInt32 uiBPart = (((UInt32)p[iCounter]) << 8);
                for (Int32 i = 0; i < 8; i++)
                {
                    if (((uiCRCITTSum ^ uiBPart) & 0x00008000) != 0)
                    {
                        uiCRCITTSum = (uiCRCITTSum << 1) ^ 0x1021;
                    }
                    else
                    {
                        uiCRCITTSum <<= 1;
                    }
                    uiBPart <<= 1;
                }
                iCounter += 1;
            }
            return ((ushort)uiCRCITTSum);
        }

        public static UInt16 CalcCRCITT(Stream inputStream)
        {
            UInt32 sum = 0xFFFF;
            byte[] buffer = new byte[8192];
            Int32 readSize = inputStream.Read(buffer, 0, buffer.Length);
            while (readSize > 0)
            {
                sum = CalcCRCITT(buffer, 0, readSize, sum);
                readSize = inputStream.Read(buffer, 0, buffer.Length);
            }
            return (UInt16)sum;
        }

    }
}
