// Shared by the stand-in programs of stubs/devices (touchECG, s05Main, Norav, EldeRa,
// CardioPerfect; Blue Cherry, Veldano, UIADriven with ../StandIn.cs; winspiroPRO and MIR Spiro
// for its PDF): what a vendor program does with files.
// Reads and writes GDT 2.10 records (the German device-exchange format: lines "LLLFFFFcontent" in
// ISO 8859-1), writes an SCP-ECG file (header, section 0 with the section pointers, section 1 with
// the patient and test fields, CRC-CCITT over each) and a one-page PDF report, and turns the
// Windows paths that the plug-ins write into paths of this machine. It stands in for no program of
// its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

static partial class StandIn
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>A Windows path (backslashes) as a path of this machine.</summary>
    public static string Native(string path)
    {
        return Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', '/');
    }

    /// <summary>The fields of a GDT file: field number → contents (repeated fields joined by CRLF).</summary>
    public static Dictionary<string, string> ReadGdt(string path)
    {
        var fields = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(path, Latin1))
        {
            if (line.Length < 7) continue;
            string field = line.Substring(3, 4), content = line.Substring(7);
            fields[field] = fields.ContainsKey(field) ? fields[field] + "\r\n" + content : content;
        }
        return fields;
    }

    public static string Field(this Dictionary<string, string> fields, string number)
    {
        string value;
        return fields.TryGetValue(number, out value) ? value : null;
    }

    /// <summary>
    /// Writes a GDT record of the given type (8000) with its length (8100) and the fields in order;
    /// a field whose content has several lines becomes one line per content line.
    /// </summary>
    public static void WriteGdt(string path, string recordType, IEnumerable<KeyValuePair<string, string>> fields)
    {
        var body = new StringBuilder();
        foreach (var field in fields)
            if (!string.IsNullOrEmpty(field.Value))
                foreach (string content in field.Value.Split(new[] { "\r\n" }, StringSplitOptions.None))
                    body.Append(GdtLine(field.Key, content));
        string head = GdtLine("8000", recordType);
        int length = Latin1.GetByteCount(head) + 14 + Latin1.GetByteCount(body.ToString());
        File.WriteAllText(path, head + GdtLine("8100", length.ToString("00000", Inv)) + body, Latin1);
    }

    static string GdtLine(string field, string content)
    {
        return (9 + Latin1.GetByteCount(content)).ToString("000", Inv) + field + content + "\r\n";
    }

    public static KeyValuePair<string, string> F(string field, string content)
    {
        return new KeyValuePair<string, string>(field, content);
    }

    /// <summary>GDT date ddMMyyyy (3103, 6200); MinValue when absent.</summary>
    public static DateTime GdtDate(string value)
    {
        DateTime date;
        return value != null && DateTime.TryParseExact(value.Trim(), "ddMMyyyy", Inv, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
    }

    /// <summary>Sample ECG measurements, the same for every recording.</summary>
    public static readonly string[] Findings =
    {
        "Heart rate 72 bpm",
        "PR 156 ms, QRS 92 ms, QT/QTc 384/412 ms",
        "Axis P 54, QRS 38, T 41",
        "Sinus rhythm (stand-in sample values)",
    };

    /// <summary>
    /// An SCP-ECG file holding the patient (sex 1 male, 2 female, 0 unknown; height in cm and
    /// weight in kg, 0 for unknown), the acquisition date and time and, when given, comments.
    /// </summary>
    public static byte[] Scp(string id, string firstName, string lastName, DateTime birthDate, int sex, int height, int weight, DateTime taken, string comments = null)
    {
        var s1 = new List<byte>(SectionHeader(1, 0));
        ScpField(s1, 0x00, Ascii(lastName));
        ScpField(s1, 0x01, Ascii(firstName));
        ScpField(s1, 0x02, Ascii(id));
        if (birthDate != DateTime.MinValue)
            ScpField(s1, 0x05, Le16(birthDate.Year).Concat(new[] { (byte)birthDate.Month, (byte)birthDate.Day }).ToArray());
        if (height > 0) ScpField(s1, 0x06, Le16(height).Concat(new byte[] { 1 }).ToArray());
        if (weight > 0) ScpField(s1, 0x07, Le16(weight).Concat(new byte[] { 1 }).ToArray());
        ScpField(s1, 0x08, (byte)sex);
        ScpField(s1, 0x19, Le16(taken.Year).Concat(new[] { (byte)taken.Month, (byte)taken.Day }).ToArray());
        ScpField(s1, 0x1A, (byte)taken.Hour, (byte)taken.Minute, (byte)taken.Second);
        if (comments != null) ScpField(s1, 0xCA, Ascii(comments));
        s1.AddRange(new byte[] { 0xFF, 0, 0 });
        if (s1.Count % 2 != 0) s1.Add(0);
        byte[] section1 = s1.ToArray();
        Array.Copy(Le32(section1.Length), 0, section1, 4, 4);
        SetCrc(section1);

        const int section0Length = 16 + 2 * 10;
        var s0 = new List<byte>(SectionHeader(0, section0Length));
        int pointer = 7;
        foreach (var section in new[] { new[] { 0, section0Length }, new[] { 1, section1.Length } })
        {
            s0.AddRange(Le16(section[0])); s0.AddRange(Le32(section[1])); s0.AddRange(Le32(pointer));
            pointer += section[1];
        }
        byte[] section0 = s0.ToArray();
        SetCrc(section0);

        var file = new List<byte> { 0, 0 };
        file.AddRange(Le32(6 + section0.Length + section1.Length));
        file.AddRange(section0);
        file.AddRange(section1);
        byte[] bytes = file.ToArray();
        SetCrc(bytes);
        return bytes;
    }

    static byte[] Le16(int value) { return BitConverter.GetBytes((ushort)value); }
    static byte[] Le32(int value) { return BitConverter.GetBytes(value); }
    static byte[] Ascii(string text) { return Encoding.ASCII.GetBytes((text ?? "") + "\0"); }

    static byte[] SectionHeader(int id, int length)
    {
        var header = new List<byte> { 0, 0 };
        header.AddRange(Le16(id));
        header.AddRange(Le32(length));
        header.AddRange(new byte[] { 20, 20, 0, 0, 0, 0, 0, 0 });
        return header.ToArray();
    }

    static void ScpField(List<byte> section, int tag, params byte[] data)
    {
        section.Add((byte)tag);
        section.AddRange(Le16(data.Length));
        section.AddRange(data);
    }

    /// <summary>CRC-CCITT (polynomial 0x1021, start 0xFFFF) of the block after its first two bytes, stored in them.</summary>
    static void SetCrc(byte[] block)
    {
        ushort crc = 0xFFFF;
        for (int i = 2; i < block.Length; i++)
        {
            crc ^= (ushort)(block[i] << 8);
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        Array.Copy(Le16(crc), block, 2);
    }

    /// <summary>A one-page PDF showing the given lines in Helvetica.</summary>
    public static byte[] Pdf(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 11 Tf 50 780 Td 14 TL");
        foreach (string line in lines)
            text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
        text.Append(" ET");
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>The report lines of an ECG for the patient of a GDT request.</summary>
    public static List<string> Report(string program, Dictionary<string, string> patient, DateTime taken)
    {
        var lines = new List<string>
        {
            "Resting ECG report (" + program + " stand-in)",
            "Patient: " + patient.Field("3101") + ", " + patient.Field("3102") + "   ID: " + patient.Field("3000"),
            "Recorded: " + taken.ToString("dd/MM/yyyy HH:mm:ss", Inv),
            ""
        };
        lines.AddRange(Findings);
        return lines;
    }

    /// <summary>The patient's sex as SCP codes it, from GDT field 3110 (1 male, 2 female).</summary>
    public static int ScpSex(string gdtSex)
    {
        return gdtSex == "1" || gdtSex == "M" ? 1 : gdtSex == "2" || gdtSex == "W" || gdtSex == "F" ? 2 : 0;
    }

    public static int Number(string value)
    {
        double number;
        return value != null && double.TryParse(value.Replace(',', '.'), NumberStyles.Float, Inv, out number) ? (int)Math.Round(number) : 0;
    }
}
