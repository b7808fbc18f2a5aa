/*
 * Reads one tab-separated result file and fills a SpirometryTest from it. The constructor picks a
 * file kind from the exact file name, then PopulateFromStream scans the file line by line. Every
 * kind supplies the session date and time; Pre and Post files supply the measured values, and the
 * session results file supplies details stored on the shared MSpirometry. The first file to carry
 * a time fixes Session.TestDateTime, and later files of the same session must agree with it.
 */
using DeviceInterfaces;
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
namespace BraraTix.MIRSpiroInterface
{
    public class MIRSpiroXPSpirometryTest : SpirometryTest
    {
        /// <summary>
        /// The name check is exact and case-sensitive, and any other name throws before the file is
        /// opened. Session is assigned before parsing because parsing writes into it.
        /// </summary>
        public MIRSpiroXPSpirometryTest(string wspPath, MSpirometry session)
        {
            InitialiseDefaultValues();
            Session = session;
            MIRSpiroXPTestTypeEnum type;
            string file = Path.GetFileName(wspPath);
            if (file == "Results.wsp" || file == "Results2ndBest.wsp" || file == "Results3rdBest.wsp")
            {
                type = MIRSpiroXPTestTypeEnum.Pre;
                Position = SpirometryTestPositionEnum.PreBronchodilation;
            }
            else if (file == "ResultsPostBd.wsp")
            {
                type = MIRSpiroXPTestTypeEnum.Post;
                Position = SpirometryTestPositionEnum.PostBronchodilation;
            }
            else if (file == "SpiroResults.wsp")
            {
                // The session results file sets no Position; it is read only for session-level
                // details.
                type = MIRSpiroXPTestTypeEnum.Results;
            }
            else
            {
                throw new ArgumentException("Invalid filename, must be either Results/2ndBest/3rdBest.wsp or ResultsPostBd.wsp", wspPath);
            }
            FileStream stream = new FileStream(wspPath, FileMode.Open, FileAccess.Read);
            PopulateFromStream(stream, type);
            stream.Dispose();
        }

        void InitialiseDefaultValues()
        {
            TestDate = DateTime.MinValue;
        }

        /// <summary>
        /// Compares Type and thirteen measurements through NotEqual, so a pair of nulls counts as a
        /// match and numbers within 0.005 of each other count as equal. Position and TestDate are
        /// not compared.
        /// </summary>
        public bool HasMatchingValues(SpirometryTest spirometryTest)
        {
            if (Type != spirometryTest.Type) return false;
            if (NotEqual(FVC, spirometryTest.FVC)) return false;
            if (NotEqual(FEV1, spirometryTest.FEV1)) return false;
            if (NotEqual(FEV1_FVC, spirometryTest.FEV1_FVC)) return false;
            if (NotEqual(PEFR, spirometryTest.PEFR)) return false;
            if (NotEqual(FEF25_75, spirometryTest.FEF25_75)) return false;
            if (NotEqual(FET, spirometryTest.FET)) return false;
            if (NotEqual(FEV6, spirometryTest.FEV6)) return false;
            if (NotEqual(FEV1_FEV6, spirometryTest.FEV1_FEV6)) return false;
            if (NotEqual(FEV3, spirometryTest.FEV3)) return false;
            if (NotEqual(FEV3_FVC, spirometryTest.FEV3_FVC)) return false;
            if (NotEqual(FEF25, spirometryTest.FEF25)) return false;
            if (NotEqual(FEF50, spirometryTest.FEF50)) return false;
            if (NotEqual(FEF75, spirometryTest.FEF75)) return false;
            return true;
        }

        /// <summary>
        /// True only when exactly one side is null or the values lie more than threshold apart;
        /// both comparisons are strict. Example: 3.120 and 3.124 give neither 3.120 &lt; 3.119 nor
        /// 3.129 &lt; 3.120, so the result is false.
        /// </summary>
        public static bool NotEqual(float? float1, float? float2, float threshold = 0.005f)
        {
            if (float1 == null && float2 == null)
            {
                return false;
            }
            if (float1 == null || float2 == null)
            {
                return true;
            }
            if (float1 < float2 - threshold)
            {
                return true;
            }

            if (float2 + threshold < float1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches name, tab, a one-to-three character unit of word characters, '/' or '%', tab,
        /// number, and parses the third tab field with the invariant culture. Because a tab must
        /// follow the name directly, "FEV1" does not match a "FEV1/FVC" line and "FEF25" does not
        /// match "FEF2575", so the caller's else-if order does not matter. A zero value is reported
        /// as not found and leaves the field null.
        /// </summary>
        private bool FindValueFromParam(string paramName, string currentLine, out float? result)
        {
            result = null;
            Match m = Regex.Match(currentLine, @"^" + paramName + @"\t[\w/%]{1,3}\t[\d.]+");
            if (!m.Success) return false;
            string temp = currentLine.Split('\t')[2];
            float floatValue;
            if (float.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out floatValue))
            {
                if (floatValue != 0)
                {
                    result = floatValue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Disposing the StreamReader also closes the stream. Each line is checked for session date
        /// and time first, then, by type, for session details or measurements; unmatched lines are
        /// skipped.
        /// </summary>
        void PopulateFromStream(Stream fromMe, MIRSpiroXPTestTypeEnum type)
        {
            using (var sr = new StreamReader(fromMe))
            {
                string line = sr.ReadLine();
                DateTime date = DateTime.MinValue;
                while (line != null)
                {
                    // "SESSIONDATE" plus its tab is 12 characters, so Substring(12) leaves the
                    // dd/MM/yyyy text; any other layout makes ParseExact throw FormatException.
                    Match m = Regex.Match(line, @"SESSIONDATE" + "\t" + @"[\d/]+");
                    if (m.Success)
                    {
                        date = DateTime.ParseExact(line.Substring(12), "dd/MM/yyyy", CultureInfo.InvariantCulture);
                    }
                    // A time is applied only after a date has been seen, so SESSIONDATE must
                    // precede SESSIONTIME. For example "14.30.05" adds 14 hours, 30 minutes and 5
                    // seconds to the midnight date, which is then converted from local time to
                    // UTC.
                    m = Regex.Match(line, @"SESSIONTIME" + "\t" + @"[\d/]+");
                    if (m.Success && date != DateTime.MinValue)
                    {
                        DateTime time = DateTime.ParseExact(line.Substring(12), "HH.mm.ss", CultureInfo.InvariantCulture);
                        date = date.AddHours(time.Hour);
                        date = date.AddMinutes(time.Minute);
                        date = date.AddSeconds(time.Second);
                        date = date.ToUniversalTime();
                        TestDate = date;
                        // Every later file must produce exactly the same UTC instant as the first
                        // one, otherwise parsing stops with a DeviceException.
                        if (Session.TestDateTime != DateTime.MinValue)
                        {
                            if (date != Session.TestDateTime)
                            {
                                throw new DeviceException(MIRSpiro.InvalidTimeMessage);
                            }
                        }
                        else
                        {
                            Session.TestDateTime = date;
                        }
                    }
                    // Each matched line here reads the next line and continues, bypassing the read
                    // at the end of the loop; the patterns match anywhere in a line, so the order
                    // of the checks decides which one wins.
                    if (type == MIRSpiroXPTestTypeEnum.Results)
                    {
                        m = Regex.Match(line, @"PREDICTION EQUATIONS");
                        if (m.Success)
                        {
                            // "PREDICTION EQUATIONS" is 20 characters plus one separator; the
                            // remainder becomes the session's prediction equation.
                            Session.SetExtraDetails(System.Text.Encoding.UTF8.GetBytes(line.Substring(21)));
                            line = sr.ReadLine();
                            continue;
                        }
                        m = Regex.Match(line, @"SERIAL");
                        if (m.Success)
                        {
                            MouthpieceID = line.Substring(7);
                            line = sr.ReadLine();
                            continue;
                        }
                        m = Regex.Match(line, @"BTPS");
                        if (m.Success)
                        {
                            float value;
                            // Only the four letters are skipped; NumberStyles.Float accepts the
                            // whitespace that follows. On a parse failure BTPS keeps its value.
                            if (float.TryParse(line.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                                BTPS = value;
                            line = sr.ReadLine();
                            continue;
                        }
                        m = Regex.Match(line, @"TEMPERATURE");
                        if (m.Success)
                        {
                            float value;
                            // Only a Fahrenheit reading is taken: digits or dots, a degree sign or
                            // U+FFFD, then F. For example "98.6°F" loses its last two characters
                            // and parses as 98.6; a failed parse stores 0.
                            Match f = Regex.Match(line, @"[\d.]{1,5}[°�]F");
                            if (f.Success)
                            {
                                float.TryParse(f.Value.Remove(f.Value.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                                Temperature = value;
                            }
                            line = sr.ReadLine();
                            continue;
                        }
                    }
                    else
                    {
                        // An FVC line marks the test as Forced; the other values leave Type
                        // unchanged.
                        if (FindValueFromParam("FVC", line, out float? result))
                        {
                            Type = SpirometryTestTypeEnum.Forced;
                            FVC = result;
                        }
                        else if (FindValueFromParam("FEV1", line, out result))
                        {
                            FEV1 = result;
                        }
                        else if (FindValueFromParam("FEV1/FVC", line, out result))
                        {
                            FEV1_FVC = result;
                        }
                        else if (FindValueFromParam("PEF", line, out result))
                        {
                            PEFR = result;
                        }
                        else if (FindValueFromParam("FEF2575", line, out result))
                        {
                            FEF25_75 = result;
                        }
                        else if (FindValueFromParam("FET", line, out result))
                        {
                            FET = result;
                        }
                        else if (FindValueFromParam("FEV6", line, out result))
                        {
                            FEV6 = result;
                        }
                        else if (FindValueFromParam("FEV1/FEV6", line, out result))
                        {
                            FEV1_FEV6 = result;
                        }
                        else if (FindValueFromParam("FEV3", line, out result))
                        {
                            FEV3 = result;
                        }
                        else if (FindValueFromParam("FEV3/FVC", line, out result))
                        {
                            FEV3_FVC = result;
                        }
                        else if (FindValueFromParam("FEF25", line, out result))
                        {
                            FEF25 = result;
                        }
                        else if (FindValueFromParam("FEF50", line, out result))
                        {
                            FEF50 = result;
                        }
                        else if (FindValueFromParam("FEF75", line, out result))
                        {
                            FEF75 = result;
                        }
                    }
                    line = sr.ReadLine();
                }
            }
        }
    }
}
