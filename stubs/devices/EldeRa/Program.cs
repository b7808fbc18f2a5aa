// Stands in for the EldeRa ECG and spirometry software ("EldeRa.exe", driven by
// 029_EldeRaInterface). Started as "EldeRa.exe <mode> /folder:<exchange folder> /id:<ID>
// /last:<name> /first:<name> /dob:<yyyy-MM-dd> /sex:<M|F> /height:<cm> /weight:<kg> /race:<race>":
//   /ecg               records a resting ECG dated now: <folder>/Capture.scp and ECG.pdf;
//   /ecgreview         opens <folder>/Review.scp, confirms it (comment "Reviewed <time>") and
//                      saves it back, keeping its recording time, with ECG.pdf;
//   /spirometry        records a spirometry session dated now (three tests before and one after
//                      the bronchodilator) and exports it into <folder>/Spirometry: Session.txt,
//                      SpTest.txt, SpGraph.txt (tab-separated, this machine's number and date
//                      formats) and Report.pdf; the session is kept in Sessions/<ID>/ beside the
//                      program;
//   /spirometryreview  exports the patient's kept session again;
// then exits. The measurements are sample values worked out from the patient's sex, age and
// height; no signal or blow is taken.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

[assembly: AssemblyCompany("EldeRa")]
[assembly: AssemblyProduct("EldeRa")]
[assembly: AssemblyVersion("3.1.0.0")]
[assembly: AssemblyFileVersion("3.1.0.0")]

static class Program
{
    static Dictionary<string, string> Args = new Dictionary<string, string>();

    static int Main(string[] args)
    {
        foreach (string arg in args.Skip(1))
        {
            int colon = arg.IndexOf(':');
            if (arg.StartsWith("/") && colon > 0) Args[arg.Substring(1, colon - 1)] = arg.Substring(colon + 1);
        }
        string folder = StandIn.Native(Args["folder"]), id = Args["id"];
        DateTime now = DateTime.Now;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        DateTime dob = DateTime.ParseExact(Args["dob"], "yyyy-MM-dd", StandIn.Inv);
        var patient = new Dictionary<string, string> { { "3000", id }, { "3101", Args["last"] }, { "3102", Args["first"] } };
        switch (args.Length > 0 ? args[0] : "")
        {
            case "/ecg":
                WriteEcg(Path.Combine(folder, "Capture.scp"), now, null);
                File.WriteAllBytes(Path.Combine(folder, "ECG.pdf"), StandIn.Pdf(StandIn.Report("EldeRa", patient, now)));
                return 0;
            case "/ecgreview":
                string review = Path.Combine(folder, "Review.scp");
                DateTime taken = RecordingTime(File.ReadAllBytes(review));
                WriteEcg(review, taken, "Reviewed " + now.ToString("yyyy-MM-dd HH:mm", StandIn.Inv));
                File.WriteAllBytes(Path.Combine(folder, "ECG.pdf"), StandIn.Pdf(StandIn.Report("EldeRa", patient, taken)));
                return 0;
            case "/spirometry":
                string[] files = Session(id, dob, now);
                string kept = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sessions", id);
                Directory.CreateDirectory(kept);
                string[] names = { "Session.txt", "SpTest.txt", "SpGraph.txt" };
                for (int i = 0; i < names.Length; i++)
                    File.WriteAllText(Path.Combine(kept, names[i]), files[i]);
                Export(kept, Path.Combine(folder, "Spirometry"), patient, now);
                return 0;
            case "/spirometryreview":
                string session = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sessions", id);
                if (!Directory.Exists(session)) return 1;
                Export(session, Path.Combine(folder, "Spirometry"), patient, now);
                return 0;
            default:
                Console.Error.WriteLine("usage: EldeRa.exe /ecg|/ecgreview|/spirometry|/spirometryreview /folder:<folder> /id:<id> ...");
                return 1;
        }
    }

    static void WriteEcg(string path, DateTime taken, string comments)
    {
        File.WriteAllBytes(path, StandIn.Scp(Args["id"], Args["first"], Args["last"], DateTime.ParseExact(Args["dob"], "yyyy-MM-dd", StandIn.Inv),
            Args["sex"] == "M" ? 1 : 2, StandIn.Number(Args["height"]), StandIn.Number(Args["weight"]), taken, comments));
    }

    /// <summary>The acquisition date (tag 0x19) and time (0x1A) of an SCP-ECG file's section 1.</summary>
    static DateTime RecordingTime(byte[] scp)
    {
        int section0 = BitConverter.ToInt32(scp, 6 + 4);
        int at = 6 + section0 + 16, end = 6 + section0 + BitConverter.ToInt32(scp, 6 + section0 + 4);
        DateTime date = DateTime.MinValue;
        TimeSpan time = TimeSpan.Zero;
        while (at + 3 <= end && scp[at] != 0xFF)
        {
            int tag = scp[at], length = BitConverter.ToUInt16(scp, at + 1), data = at + 3;
            if (tag == 0x19) date = new DateTime(BitConverter.ToUInt16(scp, data), scp[data + 2], scp[data + 3]);
            if (tag == 0x1A) time = new TimeSpan(scp[data], scp[data + 1], scp[data + 2]);
            at = data + length;
        }
        return date + time;
    }

    static void Export(string from, string to, Dictionary<string, string> patient, DateTime now)
    {
        Directory.CreateDirectory(to);
        foreach (string name in new[] { "Session.txt", "SpTest.txt", "SpGraph.txt" })
            File.WriteAllBytes(Path.Combine(to, name), File.ReadAllBytes(Path.Combine(from, name)));
        var report = new List<string> { "Spirometry report (EldeRa stand-in)", "Patient: " + patient["3101"] + ", " + patient["3102"] + "   ID: " + patient["3000"], "Exported: " + now.ToString("dd/MM/yyyy HH:mm:ss", StandIn.Inv), "" };
        report.AddRange(File.ReadAllLines(Path.Combine(from, "SpTest.txt")).Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')).Select(p => p[4] + " #" + p[5] + ":  FVC " + p[9] + " L   FEV1 " + p[11] + " L   PEF " + p[15] + " L/s"));
        File.WriteAllBytes(Path.Combine(to, "Report.pdf"), StandIn.Pdf(report));
    }

    /// <summary>Session.txt, SpTest.txt and SpGraph.txt of a new session.</summary>
    static string[] Session(string id, DateTime dob, DateTime start)
    {
        var c = CultureInfo.CurrentCulture;
        double height = double.Parse(Args["height"], StandIn.Inv), weight = double.Parse(Args["weight"], StandIn.Inv);
        bool female = Args["sex"] != "M";
        int age = start.Year - dob.Year - (start.DayOfYear < dob.DayOfYear ? 1 : 0);
        double fvc = Math.Max(0.5, female ? 0.0491 * height - 0.0216 * age - 3.59 : 0.0600 * height - 0.0214 * age - 4.65);
        double fev1 = Math.Max(0.4, female ? 0.0342 * height - 0.0255 * age - 1.578 : 0.0414 * height - 0.0244 * age - 2.19);
        string session = start.ToString(c);
        Func<double, string> n = v => Math.Round(v, 2).ToString(c);

        var columns = new List<string> { id, Args["last"], Args["first"], session, n(height), n(weight), "", Args["race"], dob.ToString("d", c), "", female ? "F" : "M", "Stand-in session" };
        double[] predicted = { fvc, fvc * 0.6, fev1, fvc * 0.95, 100 * fev1 / fvc, 95, fvc * 2.1, fvc * 1.8, fev1 * 1.1, fev1 * 0.4, fev1 * 0.9, fvc, fvc * 0.98, 100 * fev1 / (fvc * 0.98), 6, fev1 * 35 };
        foreach (double p in predicted) { columns.Add(n(p)); columns.Add(n(p * 0.8)); columns.Add("pred"); }
        string sessionFile = "ID\tLast\tFirst\tSession\tHeight\tWeight\tAge\tRace\tDOB\tSmoker\tSex\tComments\t" + string.Join("\t", Enumerable.Range(0, 48).Select(i => "P" + i)) + "\r\n"
            + string.Join("\t", columns) + "\r\n";

        var tests = new StringBuilder("ID\tLast\tFirst\tSession\tKind\tNo\tDate\t" + string.Join("\t", Enumerable.Range(7, 37).Select(i => "C" + i)) + "\r\n");
        var graph = new StringBuilder();
        double[] effort = { 0.94, 1.00, 0.97, 1.06 };
        for (int i = 0; i < effort.Length; i++)
        {
            DateTime taken = start.AddMinutes(i < 3 ? i + 1 : 20);
            double f = fvc * effort[i], e1 = fev1 * effort[i], pef = f * 2.1;
            var row = new List<string> { id, Args["last"], Args["first"], session, i < 3 ? "FVCPre" : "FVCPost", (i + 1).ToString(c), taken.ToString(c), "MP-01", "",
                n(f), n(e1 * 0.6), n(e1), n(f * 0.95), n(100 * e1 / f), n(95), n(pef), n(pef * 0.85), n(e1 * 1.1), n(e1 * 0.4), n(e1 * 0.9),
                n(f * 0.97), n(f * 0.5), n(f * 0.8), n(f * 0.95), n(82), n(97), n(pef * 0.9), n(pef * 0.7), n(pef * 0.6), n(f * 0.7), n(103),
                n(0.12), n(f * 0.98), n(100 * e1 / (f * 0.98)), n(0.08), n(6.5), n(0.03), "100", "0", "", "", "0", n(1.09), "22" };
            tests.Append(string.Join("\t", row)).Append("\r\n");
            graph.Append(id).Append("\r\nFVC\r\n").Append(row[4]).Append("\r\n")
                .Append(start.ToString("d", c)).Append(' ').Append(start.ToString("HH:mm:ss", StandIn.Inv)).Append("\r\n#\r\n")
                .Append(taken.ToString("d", c)).Append(' ').Append(taken.ToString("HH:mm:ss", StandIn.Inv)).Append("\r\n");
            const int points = 50;
            graph.Append(points).Append("\r\n");
            for (int p = 0; p < points; p++)
            {
                double t = p / 10.0, volume = f * (1 - Math.Exp(-t * 1.5));
                graph.Append((int)(t * 1000)).Append('\t').Append((int)(volume * 1000)).Append("\r\n");
            }
        }
        tests.Append("\r\n");
        return new[] { sessionFile, tests.ToString(), graph.ToString() };
    }
}
