// Stands in for Welch Allyn CardioPerfect Workstation ("mdw.exe", driven by
// 011_BraraTixCPWSInterface through Welch Allyn's GDT Interface, see ../GDTInterface). Started by
// the GDT Interface with a patient ("mdw.exe /test:<EKG01|BDM01> /id:<ID> /last: /first: /dob:
// /sex:"), it shows its main window "Welch Allyn CardioPerfect", records the test (an ECG for
// EKG01, an ABPM read-out for BDM01) dated now, exports it as GDT into the ExportFolder of
// SOFTWARE\Cardio Control\MDW (CPW2EPS.GDT: 3000 = the patient, 8432/8439 the collection time,
// 6220 the findings) and hands it to the File Link plugin (the PDF report and XML), then stays
// open until it is closed. The findings are sample values. On Mono the plug-in finds it by the
// process name "mdw" only when it runs in a copy of mono named mdw (register-ecg.sh makes one).
using CardioPerfect.FileLink;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows.Forms;

[assembly: AssemblyCompany("Welch Allyn")]
[assembly: AssemblyProduct("CardioPerfect Workstation")]
[assembly: AssemblyVersion("1.6.7.0")]
[assembly: AssemblyFileVersion("1.6.7.0")]

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var a = args.Where(x => x.StartsWith("/") && x.Contains(':')).ToDictionary(x => x.Substring(1, x.IndexOf(':') - 1), x => x.Substring(x.IndexOf(':') + 1));
        if (a.ContainsKey("id"))
            Record(a);
        Application.Run(new Form { Text = "Welch Allyn CardioPerfect", Width = 800, Height = 600 });
        return 0;
    }

    static void Record(Dictionary<string, string> a)
    {
        Func<string, string> arg = name => a.ContainsKey(name) ? a[name] : "";
        bool abpm = arg("test") == "BDM01";
        DateTime taken = DateTime.Now;
        taken = taken.AddTicks(-(taken.Ticks % TimeSpan.TicksPerSecond));
        string[] findings = abpm ? new[] { "Average day 128/84 mmHg, HR 72", "Average night 112/70 mmHg, HR 61" } : StandIn.Findings;
        var patient = new Dictionary<string, string> { { "3000", arg("id") }, { "3101", arg("last") }, { "3102", arg("first") } };

        string exportFolder;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Cardio Control\MDW") ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cardio Control\MDW"))
            exportFolder = key?.GetValue("ExportFolder") as string;
        if (exportFolder != null)
        {
            exportFolder = StandIn.Native(exportFolder);
            Directory.CreateDirectory(exportFolder);
            StandIn.WriteGdt(Path.Combine(exportFolder, "CPW2EPS.GDT"), "6310", new[]
            {
                StandIn.F("9218", "2.10"), StandIn.F("3000", arg("id")), StandIn.F("3101", arg("last")), StandIn.F("3102", arg("first")),
                StandIn.F("3103", arg("dob")), StandIn.F("3110", arg("sex")), StandIn.F("8402", arg("test")),
                StandIn.F("8432", taken.ToString("ddMMyyyy", StandIn.Inv)), StandIn.F("8439", taken.ToString("HHmmss", StandIn.Inv)),
                StandIn.F("6200", taken.ToString("ddMMyyyy", StandIn.Inv)), StandIn.F("6201", taken.ToString("HHmmss", StandIn.Inv)),
                StandIn.F("6220", string.Join("\r\n", findings)),
            });
        }
        string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Test Type=\"" + (abpm ? "ABP" : "ECG") + "\" Date=\"" + taken.ToString("s", StandIn.Inv) + "\">\r\n"
            + "  <Patient ID=\"" + SecurityElement.Escape(arg("id")) + "\" LastName=\"" + SecurityElement.Escape(arg("last")) + "\" FirstName=\"" + SecurityElement.Escape(arg("first")) + "\" />\r\n"
            + string.Concat(findings.Select(f => "  <Finding>" + SecurityElement.Escape(f) + "</Finding>\r\n")) + "</Test>\r\n";
        List<string> report = StandIn.Report("CardioPerfect", patient, taken);
        if (abpm) report = new[] { "ABPM report (CardioPerfect stand-in)", report[1], report[2], "" }.Concat(findings).ToList();
        FileLinkPlugin.TestRecorded(arg("id"), taken, abpm ? "ABP" : "ECG", StandIn.Pdf(report), xml);
    }
}
