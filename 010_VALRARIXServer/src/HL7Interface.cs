/*
 * Static helpers that format values as HL7 v2 text: dates, timestamps with a UTC offset, person
 * names as XCN fields, and OBX segments written straight to a StreamWriter. WriteOBXImport streams
 * a file's bytes into its segment as Base64 in fixed blocks, so the file is never held in memory
 * whole.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VALRARIX.Server
{
    public static class HL7Interface
    {
        /// <summary>
        /// Splits on any run of whitespace, so repeated spaces between name parts give no empty
        /// parts.
        /// </summary>
        private static readonly Regex rgxSpace = new Regex(@"\s+");

        public static string GetHL7Date(DateTime dateTime)
        {
            // Only year, month and day, with no time or zone.
            return dateTime.ToString("yyyyMMdd");
        }

        public static string GetHL7DateTime(DateTime dateTime)
        {
            // Printing a time needs a known zone offset; Unspecified has none, so it is refused.
            if (dateTime.Kind == DateTimeKind.Unspecified)
                throw new InvalidOperationException("GetHL7Date cannot cope with a DateTime with an unspecified kind");
            if (dateTime.Kind == DateTimeKind.Utc)
                return dateTime.ToString("yyyyMMddHHmmss") + "+0000";
            else
                return dateTime.ToString("yyyyMMddHHmmsszz") + dateTime.ToString("zzz").Substring(4);
        }

        public static string GetHL7DateTime(DateTime dateTime, int totalMinutesOffset)
        {
            // Up to 5999 minutes keeps the hour part at two digits, 99 at most.
            if (Math.Abs(totalMinutesOffset) >= 6000)
                throw new ArgumentOutOfRangeException("totalMinutesOffset", "Must have a magnitude of less than 6000");
            // The offset is added to the time itself, so the input must be UTC or unspecified, not
            // already local.
            if (dateTime.Kind == DateTimeKind.Local)
                throw new ArgumentException("Must not have a Kind of Local", "dateTime");
            dateTime = dateTime.AddMinutes(totalMinutesOffset);
            string offset = totalMinutesOffset < 0 ? "-" : "+";
            totalMinutesOffset = Math.Abs(totalMinutesOffset);
            // For -330 the time moves back 330 minutes, hours becomes 5, mins 30, and the offset
            // text "-0530".
            int hours = (int)Math.Truncate(totalMinutesOffset / 60.0);
            int mins = totalMinutesOffset - hours * 60;
            offset += string.Format("{0:D2}{1:D2}", hours, mins);
            return dateTime.ToString("yyyyMMddHHmmss") + offset;
        }

        public static string GetHL7XCN(string normalName)
        {
            // Only space, newline, carriage return and tab are trimmed from the ends.
            normalName = normalName.Trim(new char[] { ' ', '\n', '\r', '\t' });
            string[] parts = rgxSpace.Split(normalName);
            int partCount = parts.Length;
            string title = "";
            string last = ""; string first = ""; string firstex = "";
            int index = 0;
            // Only an exact "dr", in any case, becomes the title; "Dr." with a period is treated
            // as a name part.
            if (parts[index].ToLower().Equals("dr"))
            {
                title = parts[index];
                partCount--;
                index++;
            }
            // The last part is always the family name; e.g. "Dr A B C D" gives family D, given
            // name A, middle "B C", title Dr, and the result "Dr A B C D^D^A^B C^^Dr^".
            if (partCount > 0)
            {
                last = parts[parts.Length - 1];
                partCount--;
            }
            if (partCount > 0)
            {
                first = parts[index];
                partCount--;
                index++;
            }
            if (partCount > 0)
            {
                for (int i = 0; i < partCount; i++)
                {
                    firstex += parts[index + i];
                    if (i < partCount - 1)
                        firstex += " ";
                }
            }
            // The first component keeps the whole trimmed name as given.
            return normalName + "^" + last + "^" + first + "^" + firstex + "^^" + title + "^";
        }

        public static void WriteOBXMessage(StreamWriter outputStream, int id, string description, DateTime observationDateTime)
        {
            string identifier = string.Format("messageID-OBX{0}", id);
            // The timestamp goes through GetHL7DateTime, so a DateTime of Unspecified kind throws
            // here.
            outputStream.WriteLine(string.Format("OBX|{0}|ST|{1}^{2}|||||N|||F|||{3}|", id, identifier, description, GetHL7DateTime(observationDateTime)));

        }

        public static void WriteOBXImport(StreamWriter outputStream, int id, string fileType, string description, DateTime observationDateTime, Stream dataStream)
        {
            string typeNum;
            string dataType;
            string dataSubType;
            // Only PDF is supported; any other type throws before anything is written to the
            // stream.
            if (string.Equals(fileType, "pdf", StringComparison.OrdinalIgnoreCase))
            {
                typeNum = "PDF";
                dataType = "TEXT^PDF";
                dataSubType = "AUSPDI";
            }
            else
            {
                throw new NotImplementedException("WriteOBXImport has no implementation for file types of " + fileType);
            }
            outputStream.Write(string.Format("OBX|{0}|ED|{1}^{2}^{3}||^{4}^Base64^", id, typeNum, description, dataSubType, dataType));

            // 4095 is a multiple of 3, so each block encodes to Base64 with no padding and the
            // pieces join into one valid string. Short reads are topped up until the block is full
            // or the stream ends, so padding can only come at the end.
            int blocksize = 4095;
            // a block size that is a multiple of 3 rolls over evenly into Base64, with no remainder to carry over.
            byte[] buffer = new byte[blocksize];
            // Reading starts at the stream's current position, and the stream is left open.
            int bytesRead = dataStream.Read(buffer, 0, buffer.Length);
            while (bytesRead > 0)
            {
                int more;
                while (bytesRead < buffer.Length && (more = dataStream.Read(buffer, bytesRead, buffer.Length - bytesRead)) > 0)
                    bytesRead += more;
                outputStream.Write(Convert.ToBase64String(buffer, 0, bytesRead));
                bytesRead = dataStream.Read(buffer, 0, buffer.Length);
            }
            // Written only after the whole Base64 payload, so the data field and the rest of the
            // segment end up on one line.
            outputStream.WriteLine("||||||F|||" + GetHL7DateTime(observationDateTime) + "|");
        }
    }
}
