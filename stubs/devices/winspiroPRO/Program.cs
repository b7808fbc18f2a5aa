// Stands in for MIR's spirometry programs winspiroPRO ("winspiroPRO.exe", driven by
// 017_WinSpiroPROInterface) and MIR Spiro ("MIR Spiro.exe", driven by
// 018_BraraTixMIRSpiroInterface; built from this file with MIR_SPIRO defined).
// Started as "<program> /X", it reads the Patient.srv that the plug-in wrote into its exchange
// folder (winspiroPRO: its own folder; MIR Spiro: HKLM\SOFTWARE\MIRSPIRO\VERS!Path), records a
// session for that patient dated now (or at the session the file names), writes the result files
// the plug-ins parse (Results.wsp, Results2ndBest.wsp, Results3rdBest.wsp, ResultsPostBd.wsp,
// SpiroResults.wsp) and the report SpiroResults.pdf, and exits. The measurements are sample values
// worked out from the patient's sex, age and height; no blow is measured.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

static class Program
{
#if MIR_SPIRO
    const string TimeFormat = "HH.mm.ss";
#else
    const string TimeFormat = "HH:mm:ss";
#endif
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static int Main(string[] args)
    {
        string folder = ExchangeFolder();
        string request = Path.Combine(folder, "Patient.srv");
        if (!File.Exists(request))
        {
            Console.Error.WriteLine("No patient file " + request);
            return 1;
        }
        var patient = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(request, Encoding.UTF8))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0) patient[line.Substring(0, tab)] = line.Substring(tab + 1).Trim();
        }

        DateTime session = DateTime.Now;
        if (patient.ContainsKey("SESSIONDATE") && patient.ContainsKey("SESSIONTIME"))
            session = DateTime.ParseExact(patient["SESSIONDATE"] + " " + patient["SESSIONTIME"], "dd/MM/yyyy HH:mm:ss", Inv);
        session = new DateTime(session.Year, session.Month, session.Day, session.Hour, session.Minute, session.Second);

        DateTime dob = DateTime.ParseExact(patient["BIRTHDATE"], "dd/MM/yyyy", Inv);
        int age = session.Year - dob.Year - (session.DayOfYear < dob.DayOfYear ? 1 : 0);
        double height = double.Parse(patient["HEIGHT"], CultureInfo.CurrentCulture);
        if (height <= 0) height = 170;
        bool female = patient["SEX"] == "1";
        double fvc = Math.Max(0.5, female ? 0.0491 * height - 0.0216 * age - 3.59 : 0.0600 * height - 0.0214 * age - 4.65);
        double fev1 = Math.Max(0.4, female ? 0.0342 * height - 0.0255 * age - 1.578 : 0.0414 * height - 0.0244 * age - 2.19);

        string head = "SESSIONDATE\t" + session.ToString("dd/MM/yyyy", Inv) + "\r\nSESSIONTIME\t" + session.ToString(TimeFormat, Inv) + "\r\n";
        var report = new List<string>
        {
            "Spirometry report (stand-in)",
            "Patient: " + patient["LASTNAME"] + ", " + patient["FIRSTNAME"] + "   ID: " + patient["ID"],
            "Born: " + patient["BIRTHDATE"] + "   Height: " + height.ToString("0", Inv) + " cm   Session: " + session.ToString("dd/MM/yyyy HH:mm:ss", Inv),
            ""
        };
        string[] files = { "Results.wsp", "Results2ndBest.wsp", "Results3rdBest.wsp", "ResultsPostBd.wsp" };
        double[] effort = { 1.00, 0.97, 0.94, 1.06 };
        for (int i = 0; i < files.Length; i++)
        {
            double f = fvc * effort[i], e1 = fev1 * effort[i], pef = f * 2.1;
            string wsp = head
                + Line("FVC", "L", f, "0.00") + Line("FEV1", "L", e1, "0.00") + Line("FEV1/FVC", "%", 100 * e1 / f, "0.0")
                + Line("PEF", "L/s", pef, "0.00") + Line("FEF2575", "L/s", e1 * 0.9, "0.00") + Line("FET", "s", 6.5, "0.0")
                + Line("FEV6", "L", f * 0.98, "0.00") + Line("FEV1/FEV6", "%", 100 * e1 / (f * 0.98), "0.0")
                + Line("FEV3", "L", f * 0.95, "0.00") + Line("FEV3/FVC", "%", 95, "0.0")
                + Line("FEF25", "L/s", pef * 0.85, "0.00") + Line("FEF50", "L/s", e1 * 1.1, "0.00") + Line("FEF75", "L/s", e1 * 0.4, "0.00");
            File.WriteAllText(Path.Combine(folder, files[i]), wsp);
            report.Add(files[i] + ":  FVC " + f.ToString("0.00", Inv) + " L   FEV1 " + e1.ToString("0.00", Inv) + " L   PEF " + pef.ToString("0.00", Inv) + " L/s");
        }
        File.WriteAllText(Path.Combine(folder, "SpiroResults.wsp"), head + "ID\t" + patient["ID"]
            + "\r\nPREDICTION EQUATIONS\tStand-in sample values\r\nSERIAL\tSTANDIN-0001\r\nBTPS\t1.09\r\nTEMPERATURE\t72\u00b0F\r\n");
        File.WriteAllBytes(Path.Combine(folder, "SpiroResults.pdf"), StandIn.Pdf(report));
        return 0;
    }

    static string Line(string name, string unit, double value, string format)
    {
        return name + "\t" + unit + "\t" + value.ToString(format, Inv) + "\r\n";
    }

    static string ExchangeFolder()
    {
#if MIR_SPIRO
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MIRSPIRO\VERS"))
            return (string)key.GetValue("Path");
#else
        return AppDomain.CurrentDomain.BaseDirectory;
#endif
    }
}
