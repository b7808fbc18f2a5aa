// Stands in for Cardioline touchECG ("touchECG.exe", driven by 003_TouchECGInterface). Started as
// "touchECG.exe -a -c <configuration file>", it reads its folders from the configuration the
// plug-in wrote (userSettings/Cardioline.Properties.Settings: GDT_INPUT_PATH, GDT_OUTPUT_PATH,
// SCP_OUTPUT_PATH, PDF_OUTPUT_PATH), takes the newest GDT request in the input folder (and removes
// it, as handled), records a resting ECG for that patient dated now and writes <ID>.scp,
// <ID>.pdf and the answer <ID>.GDT (3000 = the request's ID, 6200/6201 the recording time, 6220
// the findings, 6305 the files), then exits. The findings are sample values; no signal is taken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

// touchECGInterface reads these through FileVersionInfo and AssemblyName to find its user.config.
[assembly: AssemblyCompany("Cardioline")]
[assembly: AssemblyProduct("touchECG")]
[assembly: AssemblyVersion("2.5.0.0")]
[assembly: AssemblyFileVersion("2.5.0.0")]

static class Program
{
    static int Main(string[] args)
    {
        int c = Array.IndexOf(args, "-c");
        if (c < 0 || c + 1 >= args.Length)
        {
            Console.Error.WriteLine("usage: touchECG.exe -a -c <configuration file>");
            return 1;
        }
        var settings = XDocument.Load(StandIn.Native(args[c + 1])).Root.Element("userSettings").Element("Cardioline.Properties.Settings")
            .Elements("setting").ToDictionary(s => (string)s.Attribute("name"), s => StandIn.Native(s.Element("value").Value.Trim()));

        string input = settings["GDT_INPUT_PATH"];
        FileInfo request = new DirectoryInfo(input).GetFiles().Where(f => f.Extension.ToLowerInvariant() == ".gdt")
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (request == null)
        {
            Console.Error.WriteLine("No GDT request in " + input);
            return 1;
        }
        Dictionary<string, string> patient = StandIn.ReadGdt(request.FullName);
        request.Delete();

        string id = patient.Field("3000");
        DateTime taken = DateTime.Now;
        taken = taken.AddTicks(-(taken.Ticks % TimeSpan.TicksPerSecond));
        string scp = Path.Combine(settings["SCP_OUTPUT_PATH"], id + ".scp");
        string pdf = Path.Combine(settings["PDF_OUTPUT_PATH"], id + ".pdf");
        File.WriteAllBytes(scp, StandIn.Scp(id, patient.Field("3102"), patient.Field("3101"), StandIn.GdtDate(patient.Field("3103")),
            StandIn.ScpSex(patient.Field("3110")), StandIn.Number(patient.Field("3622")), StandIn.Number(patient.Field("3623")), taken));
        File.WriteAllBytes(pdf, StandIn.Pdf(StandIn.Report("touchECG", patient, taken)));
        StandIn.WriteGdt(Path.Combine(settings["GDT_OUTPUT_PATH"], id + ".GDT"), "6310", new[]
        {
            StandIn.F("9218", "2.10"), StandIn.F("3000", id), StandIn.F("3101", patient.Field("3101")), StandIn.F("3102", patient.Field("3102")),
            StandIn.F("3103", patient.Field("3103")), StandIn.F("3110", patient.Field("3110")), StandIn.F("8402", patient.Field("8402")),
            StandIn.F("6200", taken.ToString("ddMMyyyy", StandIn.Inv)), StandIn.F("6201", taken.ToString("HHmmss", StandIn.Inv)),
            StandIn.F("6220", string.Join("\r\n", StandIn.Findings)), StandIn.F("6305", scp + "\r\n" + pdf),
        });
        return 0;
    }
}
