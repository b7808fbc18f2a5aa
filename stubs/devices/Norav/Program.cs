// Stands in for Norav PC-ECG's resting ECG program ("RestEcg.exe", driven by
// 015_BraraTixNoravInterface; the installation also holds Hrv.exe, Stress.exe, Monitor.exe and
// LpEcg.exe, copies of this program that the build makes, since the plug-in looks for all five). It reads Norav's Settings.ini (%ProgramData%\NoravMedical\Settings\Settings.ini): the
// GDT request is [Resting ECG\GDTBDT] Directory\InputFile; it records a resting ECG for that
// patient dated now, writes the report PDF into [Resting ECG\PdfFile] Directory, the FDA XML
// (HL7 aECG, with the recording time as effectiveTime/low) into [Resting ECG\FDAXMLFile]
// Directory and the SCP-ECG into [Resting ECG\SCPFile] Directory (each named
// <ID>_<yyyyMMddHHmmss>), answers with the GDT file Directory\OutputFile, and exits. Like the
// real program it is open while the ECG is taken (here three seconds; the plug-in waits for it to
// be ready for input, then for it to close). The findings are sample values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;

[assembly: AssemblyCompany("Norav Medical")]
[assembly: AssemblyProduct("PC-ECG")]
[assembly: AssemblyVersion("5.2.0.0")]
[assembly: AssemblyFileVersion("5.2.0.0")]

static class Program
{
    static int Main(string[] args)
    {
        string iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NoravMedical", "Settings", "Settings.ini");
        if (!File.Exists(iniPath))
        {
            Console.Error.WriteLine("No settings " + iniPath);
            return 1;
        }
        var ini = new Dictionary<string, string>();
        string section = "";
        foreach (string raw in File.ReadAllLines(iniPath))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (line.Contains("=")) ini[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
        Func<string, string> folder = name => StandIn.Native(ini[@"Resting ECG\" + name + "/Directory"]);

        string request = Path.Combine(folder("GDTBDT"), ini[@"Resting ECG\GDTBDT/InputFile"]);
        if (!File.Exists(request))
            return 0; // started without a patient: nothing recorded
        Dictionary<string, string> patient = StandIn.ReadGdt(request);
        System.Threading.Thread.Sleep(3000); // recording
        string id = patient.Field("3000");
        DateTime now = DateTime.Now;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        string name = id + "_" + now.ToString("yyyyMMddHHmmss", StandIn.Inv);

        File.WriteAllBytes(Path.Combine(folder("PdfFile"), name + ".pdf"), StandIn.Pdf(StandIn.Report("Norav PC-ECG", patient, now)));
        File.WriteAllBytes(Path.Combine(folder("SCPFile"), name + ".scp"), StandIn.Scp(id, patient.Field("3102"), patient.Field("3101"), StandIn.GdtDate(patient.Field("3103")),
            StandIn.ScpSex(patient.Field("3110")), StandIn.Number(patient.Field("3622")), StandIn.Number(patient.Field("3623")), now));
        string time = now.ToString("yyyyMMddHHmmss.fff", StandIn.Inv), end = now.AddSeconds(10).ToString("yyyyMMddHHmmss.fff", StandIn.Inv);
        File.WriteAllText(Path.Combine(folder("FDAXMLFile"), name + ".xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<AnnotatedECG xmlns=\"urn:hl7-org:v3\">\r\n"
            + "  <effectiveTime><low value=\"" + time + "\"/><high value=\"" + end + "\"/></effectiveTime>\r\n"
            + "  <componentOf><timepointEvent><componentOf><subjectAssignment><subject><trialSubject>\r\n"
            + "    <id extension=\"" + SecurityElement.Escape(id) + "\"/>\r\n"
            + "    <subjectDemographicPerson><name><given>" + SecurityElement.Escape(patient.Field("3102")) + "</given><family>" + SecurityElement.Escape(patient.Field("3101")) + "</family></name></subjectDemographicPerson>\r\n"
            + "  </trialSubject></subject></subjectAssignment></componentOf></timepointEvent></componentOf>\r\n"
            + "  <annotation><code code=\"MDC_ECG_INTERPRETATION\"/><value>" + SecurityElement.Escape(string.Join("; ", StandIn.Findings)) + "</value></annotation>\r\n"
            + "</AnnotatedECG>\r\n");
        StandIn.WriteGdt(Path.Combine(folder("GDTBDT"), ini[@"Resting ECG\GDTBDT/OutputFile"]), "6310", new[]
        {
            StandIn.F("9218", "2.10"), StandIn.F("3000", id), StandIn.F("3101", patient.Field("3101")), StandIn.F("3102", patient.Field("3102")),
            StandIn.F("8402", patient.Field("8402")), StandIn.F("6200", now.ToString("ddMMyyyy", StandIn.Inv)), StandIn.F("6201", now.ToString("HHmmss", StandIn.Inv)),
            StandIn.F("6220", string.Join("\r\n", StandIn.Findings)),
        });
        return 0;
    }
}
