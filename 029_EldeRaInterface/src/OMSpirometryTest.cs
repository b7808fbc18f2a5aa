/*
 * Builds one spirometry test from a tab-separated SpTest.txt row and the matching block of
 * SpGraph.txt. The constructor stores the owning session, and Populate checks the row's patient
 * ID, names and session time against it. Populate then decodes the test position and type and
 * copies the measurement columns into nullable fields. Finally, PopulateFromSpGraph reads the next
 * graph block, checks it against the same session and test times, and packs its point pairs into
 * GraphData. Any mismatch throws InvalidOperationException, which OMSpirometry.PopulateTests turns
 * into a logged failure.
 */
using System;
using System.IO;
using System.Linq;
using DeviceInterfaces;

namespace EldeRaInterface
{
    public class OMSpirometryTest : SpirometryTest
    {
        /// <summary>
        /// Custom TimeSpan pattern in which hh is the hour count, so "14:05:09" parses as 14 hours,
        /// 5 minutes and 9 seconds.
        /// </summary>
        private const string TIME_FORMAT_STRING = @"hh\:mm\:ss";
        /// <summary>
        /// Consumes one block from the shared reader: a patient ID line, two skipped lines, the
        /// session date and time, one skipped line, the test date and time, a pair count, then that
        /// many point lines. The next test starts where this one stops, so reading must stay in
        /// step with SpTest.txt.
        /// </summary>
        private void PopulateFromSpGraph(StreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            string patientID = EldeRa.Instance.PatientIDFromMedicalSoftware(reader.ReadLine());
            reader.ReadLine();
            reader.ReadLine();
            string[] tmp = reader.ReadLine().Split(' ');
            reader.ReadLine();
            string[] spirometry_date = reader.ReadLine().Split(' ');
            // Dates use the current culture's short date pattern and are taken as local time. They
            // are then combined with the time part so they can be converted to UTC for comparison.
            var date = DateTime.ParseExact(tmp[0], "d", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal);
            date = date.Add(TimeSpan.ParseExact(tmp[1], TIME_FORMAT_STRING, System.Globalization.CultureInfo.CurrentCulture));
            var spDate = DateTime.ParseExact(spirometry_date[0], "d", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal);
            spDate = spDate.Add(TimeSpan.ParseExact(spirometry_date[1], TIME_FORMAT_STRING, System.Globalization.CultureInfo.CurrentCulture));
            // TestDate must already be set by Populate, which is why this method runs last.
            if (!this.Session.ID.Equals(patientID) || (!this.Session.TestDateTime.Equals(date.ToUniversalTime())) || !this.TestDate.Equals(spDate.ToUniversalTime()))
            {
                throw new InvalidOperationException("The data in SpTest.txt is not in the same order as that in SpGraph.txt");
            }
            int numberOfPairs = int.Parse(reader.ReadLine());
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    for (int i = 0; i < numberOfPairs; ++i)
                    {
                        // Spaces and dots are removed before parsing, so the line "1.234\t56" is
                        // stored as the integers 1234 and 56. Each pair takes 8 bytes of
                        // GraphData, as two little-endian ints.
                        string[] data = reader.ReadLine().Replace(" ", "").Replace(".", "").Split('\t');
                        writer.Write(int.Parse(data[0]));
                        writer.Write(int.Parse(data[1]));
                    }
                    this.GraphData = ms.ToArray();
                }
            }
        }
        private void Populate(string exportFileLine, StreamReader spgraphReader)
        {
            if (exportFileLine == null)
            {
                throw new ArgumentNullException("exportFileLine");
            }
            if (spgraphReader == null)
            {
                throw new ArgumentNullException("spgraphReader");
            }
            // Fields are trimmed first, so the comparisons and empty checks below ignore
            // surrounding spaces.
            string[] parts = exportFileLine.Split('\t');
            for (int i = 0; i < parts.Length; ++i)
            {
                parts[i] = parts[i].Trim();
            }
            Func<string, float?> returnNullIfEmptyFloat = delegate (string value)
            {
                float result;
                // Empty or unparseable text gives null rather than an exception.
                if (string.IsNullOrWhiteSpace(value) || !float.TryParse(value, out result))
                {
                    return null;
                }
                return result;
            };
            Func<string, int?> returnNullIfEmptyInt32 = delegate (string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }
                // Non-empty text must be a valid integer, otherwise int.Parse throws
                // FormatException, which PopulateTests does not catch.
                return int.Parse(value);
            };
            Func<string, float?> returnNullIfZero = delegate (string value)
            {
                // Used for FVC, FIVC, MVV and SVC. A value of 0 becomes null, while empty or
                // non-numeric text makes float.Parse throw.
                float result = float.Parse(value);
                if (result == 0)
                {
                    return null;
                }
                return result;
            };
            // The row must belong to the owning session: the same ID after
            // PatientIDFromMedicalSoftware, the same names, and the same time in UTC.
            if (!object.Equals(this.Session.ID, this.Session.Software.PatientIDFromMedicalSoftware(parts[0])) || !object.Equals(this.Session.LastName, parts[1]) || !object.Equals(this.Session.FirstName, parts[2]) || !object.Equals(this.Session.TestDateTime, DateTime.Parse(parts[3]).ToUniversalTime()))
            {
                throw new InvalidOperationException("Incorrect patient data found");
            }
            // Column 4 names the test: its suffix gives the position and its prefix gives the
            // type. For example, text starting with "MVV" and ending with "Post" gives MVV and
            // After. The suffix is checked first.
            if (parts[4].EndsWith("Pre"))
            {
                this.Position = SpirometryTestPositionEnum.Before;
            }
            else if (parts[4].EndsWith("Post"))
            {
                this.Position = SpirometryTestPositionEnum.After;
            }
            else
            {
                throw new InvalidOperationException("Invalid test type");
            }
            if (parts[4].StartsWith("FVC"))
            {
                this.Type = SpirometryTestTypeEnum.Traditional;
            }
            else if (parts[4].StartsWith("MVV"))
            {
                this.Type = SpirometryTestTypeEnum.MVV;
            }
            else if (parts[4].StartsWith("SVC"))
            {
                this.Type = SpirometryTestTypeEnum.SlowVC;
            }
            else
            {
                throw new InvalidOperationException("Invalid test type");
            }
            this.TestSequenceNumber = int.Parse(parts[5]);
            this.TestDate = DateTime.Parse(parts[6]).ToUniversalTime();
            // MouthpieceID is cut to 10 characters and PhysicianName to 60. A blank physician name
            // stays null.
            if (parts[7].Length > 10)
            {
                parts[7] = parts[7].Substring(0, 10);
            }
            this.MouthpieceID = parts[7];
            this.PhysicianName = null;
            if (!string.IsNullOrWhiteSpace(parts[8]))
            {
                if (parts[8].Length > 60)
                {
                    parts[8] = parts[8].Substring(0, 60);
                }
                this.PhysicianName = parts[8];
            }
            this.FVC = returnNullIfZero(parts[9]);
            this.FEV05 = returnNullIfEmptyFloat(parts[10]);
            this.FEV1 = returnNullIfEmptyFloat(parts[11]);
            this.FEV3 = returnNullIfEmptyFloat(parts[12]);
            this.FEV1_FVC = returnNullIfEmptyFloat(parts[13]);
            this.FEV3_FVC = returnNullIfEmptyFloat(parts[14]);
            this.PEFR = returnNullIfEmptyFloat(parts[15]);
            this.FEF25 = returnNullIfEmptyFloat(parts[16]);
            this.FEF50 = returnNullIfEmptyFloat(parts[17]);
            this.FEF75 = returnNullIfEmptyFloat(parts[18]);
            this.FEF25_75 = returnNullIfEmptyFloat(parts[19]);
            this.FIVC = returnNullIfZero(parts[20]);
            this.FIV05 = returnNullIfEmptyFloat(parts[21]);
            this.FIV1 = returnNullIfEmptyFloat(parts[22]);
            this.FIV3 = returnNullIfEmptyFloat(parts[23]);
            this.FIV1_FIVC = returnNullIfEmptyFloat(parts[24]);
            this.FIV3_FIVC = returnNullIfEmptyFloat(parts[25]);
            this.PIFR = returnNullIfEmptyFloat(parts[26]);
            this.FIF50 = returnNullIfEmptyFloat(parts[27]);
            this.FIF25_75 = returnNullIfEmptyFloat(parts[28]);
            this.FIF2_1_2 = returnNullIfEmptyFloat(parts[29]);
            this.FVC_FIVC = returnNullIfEmptyFloat(parts[30]);
            this.EXT_VOL = returnNullIfEmptyFloat(parts[31]);
            this.FEV6 = returnNullIfEmptyFloat(parts[32]);
            this.FEV1_FEV6 = returnNullIfEmptyFloat(parts[33]);
            this.PEFT = returnNullIfEmptyFloat(parts[34]);
            this.FET = returnNullIfEmptyFloat(parts[35]);
            this.EOTV = returnNullIfEmptyFloat(parts[36]);
            this.SamplesPerSecond = returnNullIfEmptyInt32(parts[37]);
            this.MVV = returnNullIfZero(parts[38]);
            this.MTV = returnNullIfEmptyFloat(parts[39]);
            this.RR = returnNullIfEmptyFloat(parts[40]);
            this.SVC = returnNullIfZero(parts[41]);
            this.BTPS = null;
            // BTPS text is cut to 20 characters before parsing. Blank or unparseable text leaves
            // BTPS null.
            if (!string.IsNullOrWhiteSpace(parts[42]))
            {
                if (parts[42].Length > 20)
                {
                    parts[42] = parts[42].Substring(0, 20);
                }
                float tmpFloat;
                if (float.TryParse(parts[42], out tmpFloat))
                {
                    this.BTPS = tmpFloat;
                }
            }
            this.Temperature = returnNullIfEmptyInt32(parts[43]);
            // Graph data is read after all row fields so that the SpGraph.txt check can use
            // TestDate.
            this.PopulateFromSpGraph(spgraphReader);
        }
        public OMSpirometryTest(OMSpirometry session, string exportFileLine, StreamReader spgraphReader)
        {
            // Session is set first because Populate compares the row with its fields.
            this.Session = session ?? throw new System.ArgumentNullException("session");
            this.Populate(exportFileLine, spgraphReader);
        }
    }
}
