using DeviceInterfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GDTInterface
{
    /// <summary>
    /// One GDT record: a request written for a device program, or the program's answer read back.
    /// Each line is a 3-digit length (of the whole line, CRLF included), a 4-digit field number and
    /// the content.
    /// </summary>
    public class GDTPatient
    {
        private const string DATE_FORMAT = "ddMMyyyy", TIME_FORMAT = "HHmmss";
        /// <summary>
        /// Windows' ANSI text of German GDT files, unless the caller names another encoding.
        /// </summary>
        private static readonly Encoding DefaultEncoding = Encoding.GetEncoding(28591);

        /// <summary>
        /// The patient number as the device program knows it (3000).
        /// </summary>
        public string ID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// MinValue when not known (3103).
        /// </summary>
        public DateTime BirthDate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// In centimetres (3622) and kilograms (3623).
        /// </summary>
        public double? Height { get; set; }
        public double? Weight { get; set; }
        public Sex Gender { get; set; } = Sex.unknown;
        /// <summary>
        /// When the examination was taken, in local time (6200, 6201); MinValue when not known.
        /// </summary>
        public DateTime TestDateTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// When a recording was collected from the patient, in local time (8432, 8439); MinValue
        /// when not known.
        /// </summary>
        public DateTime TestCollectionDateTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The device and procedure code, e.g. "EKG01" (8402).
        /// </summary>
        public string DeviceMapping { get; set; }
        /// <summary>
        /// The GDT version, e.g. "2.10" (9218).
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// The file this record was read from, if any.
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// The result text lines (6220), joined by CRLF; null when there are none.
        /// </summary>
        public string FormattedResults { get; set; }
        /// <summary>
        /// The paths of the result files the record refers to (6305).
        /// </summary>
        public List<string> TestFiles { get; } = new List<string>();

        public GDTPatient() { }

        public GDTPatient(string path) : this(path, null) { }

        /// <summary>
        /// Reads a GDT file; a null encoding reads ANSI (ISO 8859-1).
        /// </summary>
        public GDTPatient(string path, Encoding encoding)
        {
            FilePath = path;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                Read(stream, encoding);
        }

        public GDTPatient(Stream stream)
        {
            Read(stream, null);
        }

        /// <summary>
        /// A request for the patient, under the ID the device software knows them by. A test also
        /// gives its date when it has one.
        /// </summary>
        public static GDTPatient CreateFrom(PatientInfo patient, DeviceSoftware software)
        {
            var gdt = new GDTPatient();
            gdt.PopulateFrom(patient, software);
            return gdt;
        }

        public void PopulateFrom(PatientInfo patient, DeviceSoftware software)
        {
            ID = software == null ? patient.ID : software.PatientIDToMedicalSoftware(patient.ID);
            FirstName = patient.FirstName;
            LastName = patient.LastName;
            BirthDate = patient.BirthDate;
            Height = patient.Height;
            Weight = patient.WeightKG;
            Gender = patient.Gender == SexEnum.Male ? Sex.male : patient.Gender == SexEnum.Female ? Sex.female : Sex.unknown;
            if (patient is Test test && test.TestDateTime != DateTime.MinValue)
                TestDateTime = test.TestDateTime.ToLocalTime();
        }

        /// <summary>
        /// Writes the record (ANSI) as a request of the given type, with any extra fields.
        /// </summary>
        public void WriteFile(string path, CommandType command, params KeyValuePair<ParameterType, object>[] parameters)
        {
            var fields = new List<KeyValuePair<int, string>>();
            void Add(int field, string content)
            {
                if (!string.IsNullOrEmpty(content))
                    fields.Add(new KeyValuePair<int, string>(field, content));
            }
            Add(9218, Version);
            Add(3000, ID);
            Add(3101, LastName);
            Add(3102, FirstName);
            if (BirthDate != DateTime.MinValue)
                Add(3103, BirthDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
            if (Gender != Sex.unknown)
                Add(3110, ((int)Gender).ToString(CultureInfo.InvariantCulture));
            Add(3622, Height?.ToString("0.##", CultureInfo.InvariantCulture));
            Add(3623, Weight?.ToString("0.##", CultureInfo.InvariantCulture));
            Add(8402, DeviceMapping);
            AddDateTime(Add, 6200, 6201, TestDateTime);
            AddDateTime(Add, 8432, 8439, TestCollectionDateTime);
            foreach (var parameter in parameters ?? new KeyValuePair<ParameterType, object>[0])
                Add((int)parameter.Key, Convert.ToString(parameter.Value, CultureInfo.InvariantCulture));

            var body = new StringBuilder();
            foreach (var field in fields)
                body.Append(Line(field.Key, field.Value));
            string recordType = Line(8000, ((int)command).ToString(CultureInfo.InvariantCulture));
            // The record length counts every line, its own 14-byte line included.
            int length = DefaultEncoding.GetByteCount(recordType) + 14 + DefaultEncoding.GetByteCount(body.ToString());
            string text = recordType + Line(8100, length.ToString("00000", CultureInfo.InvariantCulture)) + body;
            File.WriteAllText(path, text, DefaultEncoding);
        }

        private static void AddDateTime(Action<int, string> add, int dateField, int timeField, DateTime value)
        {
            if (value == DateTime.MinValue) return;
            if (value.Kind == DateTimeKind.Utc) value = value.ToLocalTime();
            add(dateField, value.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
            add(timeField, value.ToString(TIME_FORMAT, CultureInfo.InvariantCulture));
        }

        private static string Line(int field, string content)
        {
            int length = 3 + 4 + DefaultEncoding.GetByteCount(content) + 2;
            return length.ToString("000", CultureInfo.InvariantCulture) + field.ToString("0000", CultureInfo.InvariantCulture) + content + "\r\n";
        }

        private void Read(Stream stream, Encoding encoding)
        {
            string testDate = null, testTime = null, collectionDate = null, collectionTime = null;
            var results = new List<string>();
            using (var reader = new StreamReader(stream, encoding ?? DefaultEncoding, false, 1024, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length < 7) continue;
                    string content = line.Substring(7);
                    switch (line.Substring(3, 4))
                    {
                        case "9218": Version = content; break;
                        case "8402": DeviceMapping = content; break;
                        case "3000": ID = content; break;
                        case "3101": LastName = content; break;
                        case "3102": FirstName = content; break;
                        case "3103": BirthDate = ParseDateTime(content, null); break;
                        case "3110": Gender = content == "1" || content == "M" ? Sex.male : content == "2" || content == "W" || content == "F" ? Sex.female : Sex.unknown; break;
                        case "3622": Height = ParseNumber(content); break;
                        case "3623": Weight = ParseNumber(content); break;
                        case "6200": testDate = content; break;
                        case "6201": testTime = content; break;
                        case "8432": collectionDate = content; break;
                        case "8439": collectionTime = content; break;
                        case "6220": results.Add(content); break;
                        case "6305": TestFiles.Add(content); break;
                    }
                }
            }
            if (testDate != null)
                TestDateTime = DateTime.SpecifyKind(ParseDateTime(testDate, testTime), DateTimeKind.Local);
            if (collectionDate != null)
                TestCollectionDateTime = DateTime.SpecifyKind(ParseDateTime(collectionDate, collectionTime), DateTimeKind.Local);
            if (results.Count > 0)
                FormattedResults = string.Join("\r\n", results);
        }

        /// <summary>
        /// A date ddMMyyyy, plus a time HHmmss or HHmm when given.
        /// </summary>
        private static DateTime ParseDateTime(string date, string time)
        {
            DateTime result = DateTime.ParseExact(date.Trim(), DATE_FORMAT, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(time))
                result = result.Add(TimeSpan.ParseExact(time.Trim(), new[] { "hhmmss", "hhmm" }, CultureInfo.InvariantCulture));
            return result;
        }

        private static double? ParseNumber(string content)
        {
            return double.TryParse(content.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : (double?)null;
        }
    }
}
