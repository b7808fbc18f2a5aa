// Stands in for AMEDTEC ECGpro ("s05Main.exe", driven by 004_ECGProInterface).
// "s05Main.exe -importsettings <file>" merges the settings file (INI sections, keys) into the
// program's own settings (Settings.cnf beside it) and prints "\r\nImport done\r\n".
// "s05Main.exe" reads the GDT request named by [GDT] ImportFile (environment variables expanded)
// and answers by the request's device code (8402):
//   EKG01 (resting ECG): records an ECG dated now and writes the answer GDT to [GDT] ExportFile
//     (3000 = the request's ID, 6200/6201, 6220 findings) and the ECG as [Export] SCPFile and
//     PDFFile;
//   BDM01/EKG04 (ABPM/Holter recorder): a first request programs the recorder for the patient
//     (kept in Recorder.gdt beside the program) and writes no answer; a later request for the
//     patient the recorder holds reads it out: the answer GDT with the collection time
//     (8432/8439 = when it was programmed) and the report as PDFFile.
// Then it exits. Without imported settings it knows no exchange files and exits with 2. The
// findings and readings are sample values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

[assembly: AssemblyCompany("AMEDTEC")]
[assembly: AssemblyProduct("ECGpro")]
[assembly: AssemblyVersion("5.20.0.0")]
[assembly: AssemblyFileVersion("5.20.0.0")]

static class Program
{
    static string Folder => AppDomain.CurrentDomain.BaseDirectory;
    static string SettingsPath => Path.Combine(Folder, "Settings.cnf");

    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "-importsettings")
        {
            var settings = File.Exists(SettingsPath) ? ReadIni(SettingsPath) : new Dictionary<string, string>();
            foreach (var setting in ReadIni(StandIn.Native(args[1])))
                settings[setting.Key] = setting.Value;
            File.WriteAllLines(SettingsPath, settings.GroupBy(s => s.Key.Split('/')[0])
                .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Key.Substring(g.Key.Length + 1) + "=" + s.Value))));
            Console.Write("\r\nImport done\r\n");
            return 0;
        }
        if (!File.Exists(SettingsPath))
        {
            Console.Error.WriteLine("ECGpro has no exchange settings");
            return 2;
        }
        var ini = ReadIni(SettingsPath);
        Func<string, string> path = key => StandIn.Native(Environment.ExpandEnvironmentVariables(ini[key]));
        string requestPath = path("GDT/ImportFile");
        if (!File.Exists(requestPath))
            return 0; // opened without a request: nothing to do
        Dictionary<string, string> patient = StandIn.ReadGdt(requestPath);
        File.Delete(requestPath);
        string id = patient.Field("3000"), code = patient.Field("8402");
        DateTime now = DateTime.Now;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));

        var answer = new List<KeyValuePair<string, string>>
        {
            StandIn.F("9218", "2.10"), StandIn.F("3000", id), StandIn.F("3101", patient.Field("3101")), StandIn.F("3102", patient.Field("3102")),
            StandIn.F("3103", patient.Field("3103")), StandIn.F("3110", patient.Field("3110")), StandIn.F("8402", code),
        };
        if (code == "EKG01")
        {
            File.WriteAllBytes(path("Export/SCPFile"), StandIn.Scp(id, patient.Field("3102"), patient.Field("3101"), StandIn.GdtDate(patient.Field("3103")),
                StandIn.ScpSex(patient.Field("3110")), StandIn.Number(patient.Field("3622")), StandIn.Number(patient.Field("3623")), now));
            File.WriteAllBytes(path("Export/PDFFile"), StandIn.Pdf(StandIn.Report("ECGpro", patient, now)));
            answer.Add(StandIn.F("6200", now.ToString("ddMMyyyy", StandIn.Inv)));
            answer.Add(StandIn.F("6201", now.ToString("HHmmss", StandIn.Inv)));
            answer.Add(StandIn.F("6220", string.Join("\r\n", StandIn.Findings)));
        }
        else
        {
            string recorder = Path.Combine(Folder, "Recorder.gdt");
            if (!File.Exists(recorder) || StandIn.ReadGdt(recorder).Field("3000") != id)
            {
                StandIn.WriteGdt(recorder, "6302", new[] { StandIn.F("3000", id), StandIn.F("8402", code),
                    StandIn.F("8432", now.ToString("ddMMyyyy", StandIn.Inv)), StandIn.F("8439", now.ToString("HHmmss", StandIn.Inv)) });
                return 0; // recorder programmed; read out on the patient's return
            }
            var programmed = StandIn.ReadGdt(recorder);
            File.Delete(recorder);
            string[] readings = { "Average day 128/84 mmHg, HR 72", "Average night 112/70 mmHg, HR 61", "Readings 52 of 54 valid" };
            File.WriteAllBytes(path("Export/PDFFile"), StandIn.Pdf(new[] { "ABPM report (ECGpro stand-in)", "Patient: " + patient.Field("3101") + ", " + patient.Field("3102") + "   ID: " + id, "" }.Concat(readings)));
            answer.Add(StandIn.F("8432", programmed.Field("8432")));
            answer.Add(StandIn.F("8439", programmed.Field("8439")));
            answer.Add(StandIn.F("6200", programmed.Field("8432")));
            answer.Add(StandIn.F("6201", programmed.Field("8439")));
            answer.Add(StandIn.F("6220", string.Join("\r\n", readings)));
        }
        StandIn.WriteGdt(path("GDT/ExportFile"), "6310", answer);
        return 0;
    }

    /// <summary>The settings of an INI file as "section/key" → value.</summary>
    static Dictionary<string, string> ReadIni(string file)
    {
        var settings = new Dictionary<string, string>();
        string section = "";
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (line.Contains("=")) settings[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
        return settings;
    }
}
