namespace BraraTix.BlueCherryInterface
{
    using DeviceInterfaces;
    using GDTInterface;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Reads Blue Cherry's output: a GDT file of one or more records, each carrying the spirometry
    /// report as result text (6220) in fixed 12-character columns, and the files it refers to
    /// (6305), among them the report's PDF.
    /// </summary>
    public static class GDTInterfaceExtensions
    {
        /// <summary>
        /// Cuts the file into its records: each starts at a record type line (field 8000).
        /// </summary>
        public static List<MemoryStream> SplitBlueCherryGDTFile(string path)
        {
            byte[] content = File.ReadAllBytes(path);
            var records = new List<MemoryStream>();
            MemoryStream current = null;
            int start = 0;
            while (start < content.Length)
            {
                int end = Array.IndexOf(content, (byte)'\n', start);
                end = end < 0 ? content.Length : end + 1;
                bool isRecordType = end - start >= 7 && content[start + 3] == '8' && content[start + 4] == '0' && content[start + 5] == '0' && content[start + 6] == '0';
                if (current == null || isRecordType)
                {
                    current = new MemoryStream();
                    records.Add(current);
                }
                current.Write(content, start, end - start);
                start = end;
            }
            foreach (MemoryStream record in records)
            {
                record.Position = 0;
            }
            return records;
        }

        /// <summary>
        /// Takes the record's result text and file references as the patient's (replacing those of
        /// an earlier record).
        /// </summary>
        public static void PopulateBlueCherryFormattedResults(GDTPatient patient, MemoryStream record)
        {
            record.Position = 0;
            GDTPatient part = new GDTPatient(record);
            patient.FormattedResults = part.FormattedResults;
            patient.TestFiles.Clear();
            patient.TestFiles.AddRange(part.TestFiles);
        }

        /// <summary>
        /// The report's best pre and post (Base and Post1) manoeuvres become the session's tests,
        /// replacing those it held, and its PDF the session's "pdf" file. A record without a
        /// spirometry table or a PDF leaves the session as it was.
        /// </summary>
        public static void PopulateBlueCherrySpiroTest(GDTPatient patient, Spirometry test)
        {
            if (patient.FormattedResults != null)
            {
                // preFEV1, preFVC, postFEV1, postFVC, base PEF, post PEF
                string[] values = new ResultTables(patient.FormattedResults, true).RetrieveSpiroParameters();
                DateTime testDate = (patient.TestDateTime == DateTime.MinValue ? test.TestDateTime : patient.TestDateTime).ToUniversalTime();
                SpirometryTest pre = CreateTest(test, SpirometryTestPositionEnum.Pre, 1, testDate, values[0], values[1], values[4]);
                SpirometryTest post = CreateTest(test, SpirometryTestPositionEnum.Post, 2, testDate, values[2], values[3], values[5]);
                if (pre != null || post != null)
                {
                    test.SpirometryTests.Clear();
                    if (pre != null) test.SpirometryTests.Add(pre);
                    if (post != null) test.SpirometryTests.Add(post);
                }
            }
            string pdf = patient.TestFiles.FirstOrDefault(file => string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(file));
            if (pdf != null)
            {
                test.AddFile("pdf", pdf);
            }
        }

        /// <summary>
        /// A manoeuvre from the report's FEV1 and FVC (litres) and PEF (l/min, kept in l/s); null
        /// when the report gives neither FEV1 nor FVC for it.
        /// </summary>
        private static SpirometryTest CreateTest(Spirometry session, SpirometryTestPositionEnum position, int sequenceNumber, DateTime testDate, string fev1, string fvc, string pefPerMinute)
        {
            float? FEV1 = Parse(fev1), FVC = Parse(fvc), PEF = Parse(pefPerMinute) / 60;
            if (FEV1 == null && FVC == null)
            {
                return null;
            }
            SpirometryTest test = session.CreateSpirometryTest();
            test.Position = position;
            test.Type = SpirometryTestTypeEnum.Forced;
            test.TestSequenceNumber = sequenceNumber;
            test.TestDate = testDate;
            test.FEV1 = FEV1;
            test.FVC = FVC;
            test.PEFR = PEF;
            return test;
        }

        private static float? Parse(string value)
        {
            return float.TryParse(value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ? parsed : (float?)null;
        }
    }
}
