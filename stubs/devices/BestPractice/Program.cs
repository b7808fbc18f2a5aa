// Stands in for Best Practice (Bp Premier, "Best Practice.EXE"), the GP software that the Best
// Practice library (001 SolsaRix) integrates with. Its installation is what SolsaRix reads: the
// registry key HKLM\SOFTWARE\Best Practice Software\Best Practice, General!EXEPath = this folder,
// and this program's file version. What it does is start a device test from its Tests menu for
// the open patient:
//   "Best Practice.EXE" /test:<ECG|Spirometry|BP|BG> /user:<user name> /patient:<internal id>
//       /title:<t> /first:<name> /last:<name> /dob:<yyyy-MM-dd> /height:<cm> /weight:<kg>
//       /smoking:<Unknown|NonSmoker|ExSmoker|Smoker> /ethnicity:<name> /gender:<Female|Male|…>
// records that test as Device\CurrentTest.xml (which the BPDevice library of the device program
// reads, see stubs/BPDevice) and starts the program registered for that test in
// ...\Best Practice\Device (<name>Path, <name> being ECG, Spiro, BP or BG), waiting until it
// exits, and ends with its exit code (128 + the signal's number when a signal ended it); with none
// registered it leaves the test open for the device program started otherwise.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

[assembly: AssemblyCompany("Best Practice Software")]
[assembly: AssemblyProduct("Best Practice")]
[assembly: AssemblyVersion("1.11.1.0")]
[assembly: AssemblyFileVersion("1.11.1.0")]

static class Program
{
    static readonly Dictionary<string, string> MenuNames = new Dictionary<string, string> { { "ECG", "ECG" }, { "Spirometry", "Spiro" }, { "BP", "BP" }, { "BG", "BG" } };

    static int Main(string[] args)
    {
        var a = args.Where(x => x.StartsWith("/") && x.Contains(':')).ToDictionary(x => x.Substring(1, x.IndexOf(':') - 1), x => x.Substring(x.IndexOf(':') + 1));
        if (!a.ContainsKey("test") || !MenuNames.ContainsKey(a["test"]) || !a.ContainsKey("patient"))
        {
            Console.Error.WriteLine("usage: \"Best Practice.EXE\" /test:<ECG|Spirometry|BP|BG> /user:<name> /patient:<id> /first:… /last:… /dob:yyyy-MM-dd …");
            return 1;
        }
        Func<string, string> arg = name => a.ContainsKey(name) ? a[name] : "";
        string device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device");
        Directory.CreateDirectory(device);
        new XElement("CurrentTest", new XAttribute("Type", a["test"]), new XAttribute("User", arg("user")),
            new XElement("Patient", new XAttribute("InternalId", a["patient"]), new XAttribute("Title", arg("title")),
                new XAttribute("First", arg("first")), new XAttribute("Last", arg("last")), new XAttribute("DOB", arg("dob")),
                new XAttribute("Height", arg("height") == "" ? "0" : arg("height")), new XAttribute("Weight", arg("weight") == "" ? "0" : arg("weight")),
                new XAttribute("Smoking", arg("smoking")), new XAttribute("Ethnicity", arg("ethnicity")), new XAttribute("Gender", arg("gender"))))
            .Save(Path.Combine(device, "CurrentTest.xml"));

        string program;
        using (RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        using (RegistryKey key = hklm32.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice\Device"))
            program = key?.GetValue(MenuNames[a["test"]] + "Path") as string;
        if (program == null || !File.Exists(program))
            return 0;
        using (Process process = Process.Start(program))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
