// Stands in for Geratherm Blue Cherry ("HealthManager.exe", driven by 026_BraraTixBlueCherryInterface).
// Started as "HealthManager.exe [-x] -e <settings.xml>", it takes its GDT settings from that file
// (input and output folders and file names, PDF folder), reads the request <input>.gdt (8000 6302
// new test or 6311 review; patient 3000, 3101, 3102, 3103, 3110, 3622, 3623; a reviewed test's
// date 6200/6201), records a spirometry session for that patient (dated now, or at the reviewed
// test's date), writes the report as a PDF into the PDF folder and the result as <output>.gdt: one
// GDT record 6310 with the patient, the session's date (6200/6201), the report's tables as result
// lines (6220) in 12-character columns (Stage/Test/FEV1/PEF/FVC for each blow, "+" marking the best
// of the Base and Post1 stages; Index/Base/Post1 with the PEF in l/min) and the PDF's path (6305);
// then it exits. The measurements are sample values worked out from the patient's sex, age and
// height; no blow is measured.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

static class Program
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static int Main(string[] args)
    {
        int e = Array.IndexOf(args, "-e");
        if (e < 0 || e + 1 >= args.Length)
        {
            Console.Error.WriteLine("Usage: HealthManager.exe [-x] -e <settings.xml>");
            return 1;
        }
        var settings = new XmlDocument();
        settings.Load(args[e + 1]);
        string Setting(string name) => settings.SelectSingleNode("//GDT/" + name).InnerText;
        string request = Path.Combine(Setting("InputDirectory"), Setting("InputFileName") + ".gdt");
        Dictionary<string, string> patient = StandIn.ReadGdt(request);

        DateTime session = DateTime.Now;
        if (patient.TryGetValue("8000", out string type) && type == "6311" && patient.ContainsKey("6200"))
            session = DateTime.ParseExact(patient["6200"] + (patient.TryGetValue("6201", out string time) ? time : "000000"), "ddMMyyyyHHmmss", Inv);
        session = new DateTime(session.Year, session.Month, session.Day, session.Hour, session.Minute, session.Second);

        DateTime dob = DateTime.ParseExact(patient["3103"], "ddMMyyyy", Inv);
        int age = session.Year - dob.Year - (session.DayOfYear < dob.DayOfYear ? 1 : 0);
        double height = patient.TryGetValue("3622", out string h) ? double.Parse(h, Inv) : 170;
        bool female = patient.TryGetValue("3110", out string sex) && sex == "2";
        double fvc = Math.Max(0.5, female ? 0.0491 * height - 0.0216 * age - 3.59 : 0.0600 * height - 0.0214 * age - 4.65);
        double fev1 = Math.Max(0.4, female ? 0.0342 * height - 0.0255 * age - 1.578 : 0.0414 * height - 0.0244 * age - 2.19);

        // Three blows before and two after the bronchodilator; the best of each stage is repeated as "+".
        var blows = new List<string[]>();
        foreach (var stage in new[] { new { Name = "Base", Efforts = new[] { 0.94, 1.00, 0.97 } }, new { Name = "Post1", Efforts = new[] { 1.04, 1.07 } } })
        {
            for (int i = 0; i < stage.Efforts.Length; i++)
                blows.Add(Blow(stage.Name, (i + 1).ToString(Inv), fvc * stage.Efforts[i], fev1 * stage.Efforts[i]));
            double best = stage.Efforts.Max();
            blows.Add(Blow(stage.Name, "+", fvc * best, fev1 * best));
        }
        string[] basePef = blows.First(b => b[0] == "Base" && b[1] == "+"), postPef = blows.First(b => b[0] == "Post1" && b[1] == "+");
        var results = new List<string> { Row("Stage", "Test", "FEV1", "PEF", "FVC"), new string('-', 60) };
        results.AddRange(blows.Select(b => Row(b)));
        results.Add(Row("Index", "Base", "Post1"));
        results.Add(new string('-', 36));
        results.Add(Row("PEF", PerMinute(basePef[3]), PerMinute(postPef[3])));

        string name = patient["3101"] + ", " + patient["3102"];
        string pdf = Path.Combine(Setting("PdfDirectory"), patient["3000"] + "_" + session.ToString("yyyyMMddHHmmss", Inv) + ".pdf");
        File.WriteAllBytes(pdf, StandIn.Pdf(new[] { "Spirometry report (stand-in)", "Patient: " + name + "   ID: " + patient["3000"],
            "Session: " + session.ToString("dd/MM/yyyy HH:mm:ss", Inv), "" }.Concat(results)));

        var fields = new List<KeyValuePair<string, string>>();
        void Add(string field, string content) => fields.Add(new KeyValuePair<string, string>(field, content));
        Add("9218", "2.10");
        foreach (string field in new[] { "3000", "3101", "3102", "3103", "3110", "3622", "3623" })
            if (patient.ContainsKey(field)) Add(field, patient[field]);
        Add("8402", patient.TryGetValue("8402", out string device) ? device : "LUFU02");
        Add("6200", session.ToString("ddMMyyyy", Inv));
        Add("6201", session.ToString("HHmmss", Inv));
        foreach (string line in results) Add("6220", line);
        Add("6305", pdf);
        StandIn.WriteGdt(Path.Combine(Setting("OutputDirectory"), Setting("OutputFileName") + ".gdt"), StandIn.GdtRecord("6310", fields));
        return 0;
    }

    static string[] Blow(string stage, string test, double fvc, double fev1)
    {
        return new[] { stage, test, fev1.ToString("0.00", Inv), (fvc * 2.1).ToString("0.00", Inv), fvc.ToString("0.00", Inv) };
    }

    static string PerMinute(string litresPerSecond) => (double.Parse(litresPerSecond, Inv) * 60).ToString("0", Inv) + " l/min";

    static string Row(params string[] cells) => string.Concat(cells.Select(c => c.PadRight(12)));
}
