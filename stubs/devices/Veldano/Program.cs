// Stands in for Veldano's PersonsAndStudies.exe with its Spiro2000 measurement program (driven by
// 025_MireTro). Started without arguments, it takes its settings where the real one keeps them
// (C:\ProgramData\Veldano\Veldano.ini and C:\Veldano\Spiro2000\Spiro2000.ini, which under Mono are
// files of those names in the current folder): from [HIS] the exchange system (1 GDT, 2 GDT 3,
// 3 XML) and the input and output file lists, from [PDF_Image] the folder and name elements of the
// SAVING_SESSION export. It reads and deletes the request (Input.xml: SpiroXML2 with PersonalID,
// names, BirthDate, Gender, EthnicGroupID, Height, Weight, RefSetID, Smoking; or Input.gdt:
// 3000, 3101, 3102, 3103, 3110, 3622, 3623 and the reviewed session's date 6200/6201), records a
// session for that patient (dated now, or at the reviewed session's date), writes Output_report.xml
// beside the XML output, the session as SpiroXML2 (Output.xml: the patient, SessionTimeUTC, Data,
// and one Signal record per blow with InstrumentInfo, StartTime, Phase, Order and the flow curve)
// and its PDF report, and then shows "Veldano Measurements and Results - <last>, <first>" until it
// is closed. The blows are sample curves; nothing is measured.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

static class Program
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static int Main()
    {
        Dictionary<string, string> his = ReadIni(@"C:\ProgramData\Veldano\Veldano.ini", "HIS");
        Dictionary<string, string> pdfImage = ReadIni(@"C:\Veldano\Spiro2000\Spiro2000.ini", "PDF_Image");
        int system = int.Parse(his["system"], Inv);
        string input = Group(his["input_files"])[system], outputXml = Group(his["output_files"])[3];

        var patient = new Dictionary<string, string>();
        DateTime session = DateTime.Now;
        if (system == 3)
        {
            var request = new XmlDocument();
            request.Load(input);
            foreach (string name in new[] { "PersonalID", "LastName", "FirstName", "BirthDate", "Gender", "EthnicGroupID", "Height", "Weight", "RefSetID", "Smoking" })
                patient[name] = request.SelectSingleNode("//E[@N='" + name + "']/@V")?.Value ?? "";
        }
        else
        {
            Dictionary<string, string> gdt = StandIn.ReadGdt(input);
            string Field(string f) => gdt.TryGetValue(f, out string v) ? v : "";
            patient["PersonalID"] = Field("3000");
            patient["LastName"] = Field("3101");
            patient["FirstName"] = Field("3102");
            patient["BirthDate"] = DateTime.ParseExact(Field("3103"), "ddMMyyyy", Inv).ToString("yyyy-MM-dd HH:mm:ss", Inv);
            patient["Gender"] = Field("3110") == "2" ? "0" : Field("3110") == "1" ? "1" : "2";
            patient["EthnicGroupID"] = "3";
            patient["Height"] = Field("3622");
            patient["Weight"] = Field("3623");
            patient["RefSetID"] = "20123";
            patient["Smoking"] = "2";
            if (gdt.ContainsKey("6200"))
                session = DateTime.ParseExact(Field("6200") + (Field("6201") == "" ? "000000" : Field("6201")), "ddMMyyyyHHmmss", Inv);
        }
        File.Delete(input);
        session = new DateTime(session.Year, session.Month, session.Day, session.Hour, session.Minute, session.Second, DateTimeKind.Local);

        // Three blows before and one after the bronchodilator, a second apart, numbered through the session.
        var signal = new StringBuilder();
        string[] phases = { "Pre Phase", "Pre Phase", "Pre Phase", "Post Phase" };
        for (int i = 0; i < phases.Length; i++)
        {
            string curve = string.Join(":", Enumerable.Range(0, 40).Select(t => ((int)(8000 * t * Math.Exp(-t / (6.0 + i)) / (6.0 + i))).ToString(Inv)));
            signal.Append("<E T=\"R\">" + Element("InstrumentInfo", "DeviceFullSerial=STANDIN0001;Model=Stand-in") + Element("StartTime", session.AddSeconds(i).ToString("yyyy-MM-dd HH:mm:ss", Inv))
                + Element("Phase", phases[i]) + Element("Order", i.ToString(Inv)) + Element("Data", curve) + "</E>");
        }
        string V(string name) => SecurityElement.Escape(patient[name]);
        string person = "<E N=\"PersonalID\" T=\"C\" V=\"" + V("PersonalID") + "\"/><E N=\"LastName\" T=\"C\" V=\"" + V("LastName") + "\"/>"
            + "<E N=\"FirstName\" T=\"C\" V=\"" + V("FirstName") + "\"/><E N=\"BirthDate\" T=\"D\" V=\"" + V("BirthDate") + "\"/>"
            + "<E N=\"Gender\" T=\"I\" V=\"" + V("Gender") + "\"/><E N=\"EthnicGroupID\" T=\"I\" V=\"" + V("EthnicGroupID") + "\"/>"
            + "<E N=\"Session\"><E><E N=\"SessionTimeUTC\" T=\"D\" V=\"" + session.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", Inv) + "\"/>"
            + "<E N=\"Data\"><E><E N=\"Height\" T=\"F\" V=\"" + V("Height") + "\"/><E N=\"Weight\" T=\"F\" V=\"" + V("Weight") + "\"/>"
            + "<E N=\"RefSetID\" T=\"I\" V=\"" + V("RefSetID") + "\"/><E N=\"Smoking\" T=\"I\" V=\"" + V("Smoking") + "\"/>"
            + "<E N=\"Comment\" T=\"C\" V=\"Stand-in session\"/></E></E>"
            + "<E N=\"Signal\">" + signal + "</E></E></E>";

        string folder = Path.GetDirectoryName(outputXml);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Output_report.xml"), "<Report><PersonalID>" + V("PersonalID") + "</PersonalID><Session>"
            + session.ToString("yyyy-MM-dd HH:mm:ss", Inv) + "</Session><Blows>" + phases.Length + "</Blows></Report>");
        File.WriteAllText(outputXml, "<SpiroXML2 appProtocol=\"2.0.5\" appVersion=\"1.0.12.0\" creatorDescr=\"Spiro2000 (stand-in)\"><E T=\"D\"><E N=\"Person\"><E>"
            + person + "</E></E></E></SpiroXML2>");

        string action = pdfImage.First(s => s.Key.StartsWith("ActionName") && s.Value == "SAVING_SESSION").Key.Substring("ActionName".Length);
        var nameParts = Enumerable.Range(1, 4).Select(n => pdfImage.TryGetValue("NameElement" + n + "_" + action, out string element) ? element : "")
            .Select(element => element == "LASTNAMEFIRSTNAME" ? patient["LastName"] + patient["FirstName"] : element == "PERSONID" ? patient["PersonalID"]
                : element == "SESSIONDATEANDTIME" ? session.ToString("yyyyMMddHHmmss", Inv) : "").Where(part => part != "");
        string pdfFolder = pdfImage["DestinationFolder" + action];
        Directory.CreateDirectory(pdfFolder);
        File.WriteAllBytes(Path.Combine(pdfFolder, string.Join("_", nameParts) + ".pdf"), StandIn.Pdf(new[] { "Spirometry session (stand-in)",
            "Patient: " + patient["LastName"] + ", " + patient["FirstName"] + "   ID: " + patient["PersonalID"], "Session: " + session.ToString("dd/MM/yyyy HH:mm:ss", Inv),
            "Blows: 3 pre, 1 post bronchodilator" }));

        StandIn.RunUntilClosed("Veldano Measurements and Results - " + patient["LastName"] + ", " + patient["FirstName"]);
        return 0;
    }

    static string Element(string name, string value) => "<E T=\"C\" N=\"" + name + "\" V=\"" + SecurityElement.Escape(value) + "\"/>";

    /// <summary>A Qt-style list value: "a, b, c", with backslashes doubled.</summary>
    static string[] Group(string value) => value.Split(',').Select(v => v.Trim().Replace(@"\\", @"\")).ToArray();

    /// <summary>The settings of one [section] of an ini file.</summary>
    static Dictionary<string, string> ReadIni(string path, string section)
    {
        var settings = new Dictionary<string, string>();
        string current = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) current = line.Trim('[', ']');
            else if (current == section && line.Contains("="))
                settings[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
        return settings;
    }
}
