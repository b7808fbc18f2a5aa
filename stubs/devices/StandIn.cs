// Shared by the stand-in vendor programs in stubs/devices/BlueCherry, Veldano and UIADriven, beside
// common/StandIn.cs (reading GDT, the PDF report): GDT records as these programs write them, and
// staying open, as the vendors' programs do, until closed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static partial class StandIn
{
    /// <summary>A GDT record: the record type, its length (8100), then the fields in order.</summary>
    public static string GdtRecord(string recordType, IEnumerable<KeyValuePair<string, string>> fields)
    {
        string body = string.Concat(fields.Select(f => GdtLine(f.Key, f.Value)));
        string head = GdtLine("8000", recordType);
        return head + GdtLine("8100", (Latin1.GetByteCount(head) + 14 + Latin1.GetByteCount(body)).ToString("00000")) + body;
    }

    public static void WriteGdt(string path, string records) => File.WriteAllText(path, records, Latin1);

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
