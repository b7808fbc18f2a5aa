// Shared by the stand-in vendor programs in stubs/devices/BlueCherry, Veldano and UIADriven: GDT
// records as the programs exchange them, a one-page PDF report, and staying open, as the vendors'
// programs do, until closed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class StandIn
{
    static readonly Encoding Ansi = Encoding.GetEncoding(28591);

    /// <summary>The fields of a GDT file (each line: 3-digit length, 4-digit field, content), the first of each.</summary>
    public static Dictionary<string, string> ReadGdt(string path)
    {
        var fields = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(path, Ansi).Where(l => l.Length >= 7))
            if (!fields.ContainsKey(line.Substring(3, 4))) fields[line.Substring(3, 4)] = line.Substring(7);
        return fields;
    }

    /// <summary>A GDT record: the record type, its length (8100), then the fields in order.</summary>
    public static string GdtRecord(string recordType, IEnumerable<KeyValuePair<string, string>> fields)
    {
        string body = string.Concat(fields.Select(f => GdtLine(f.Key, f.Value)));
        string head = GdtLine("8000", recordType);
        return head + GdtLine("8100", (Ansi.GetByteCount(head) + 14 + Ansi.GetByteCount(body)).ToString("00000")) + body;
    }

    static string GdtLine(string field, string content) => (9 + Ansi.GetByteCount(content)).ToString("000") + field + content + "\r\n";

    public static void WriteGdt(string path, string records) => File.WriteAllText(path, records, Ansi);

    /// <summary>A one-page PDF showing the lines in Helvetica.</summary>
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

    /// <summary>
    /// Shows the program's main window until the user (or CloseMainWindow) closes it; without a
    /// display it runs until it is ended.
    /// </summary>
    public static void RunUntilClosed(string title)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Thread.Sleep(Timeout.Infinite);
        else
            Application.Run(new Form { Text = title, Width = 480, Height = 160 });
    }
}
