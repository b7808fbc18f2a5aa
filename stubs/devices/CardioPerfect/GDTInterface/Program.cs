// Stands in for Welch Allyn's GDT Interface ("GDTInterface.exe", which 011_BraraTixCPWSInterface
// configures and starts): the resident program that links GDT files with CardioPerfect. It reads
// its folders from %ProgramData%\Welch Allyn\GDT Interface\Settings.xml
// (<INCOMING_GDT_FILE_DIRECTORY><VALUE>…</VALUE>), and for each request that appears there
// (tbn.gdt) it takes the patient, removes the request and starts CardioPerfect
// (HKLM\…\Uninstall\Welch Allyn CardioPerfect: the folder of its UninstallString, mdw.exe) for
// that patient. It runs until it is ended. On Mono it starts mdw.exe in the copy of mono named
// "mdw" beside it when there is one, so that CardioPerfect's process is named mdw as on Windows.
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: AssemblyCompany("Welch Allyn")]
[assembly: AssemblyProduct("GDT Interface")]
[assembly: AssemblyVersion("2.3.0.0")]
[assembly: AssemblyFileVersion("2.3.0.0")]

static class Program
{
    static int Main()
    {
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welch Allyn", "GDT Interface", "Settings.xml");
        Match incoming = Regex.Match(File.ReadAllText(settings), @"<INCOMING_GDT_FILE_DIRECTORY>\s+<VALUE>(.+)</VALUE>");
        if (!incoming.Success)
        {
            Console.Error.WriteLine("No INCOMING_GDT_FILE_DIRECTORY in " + settings);
            return 1;
        }
        string request = Path.Combine(StandIn.Native(incoming.Groups[1].Value.Trim()), "tbn.gdt");
        while (true)
        {
            if (File.Exists(request))
            {
                var patient = StandIn.ReadGdt(request);
                File.Delete(request);
                StartCardioPerfect(patient);
            }
            Thread.Sleep(500);
        }
    }

    static void StartCardioPerfect(System.Collections.Generic.Dictionary<string, string> patient)
    {
        string folder;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Welch Allyn CardioPerfect"))
            folder = ((string)key.GetValue("UninstallString")).Split(new[] { "UNWISE" }, StringSplitOptions.None)[0];
        string mdw = Path.Combine(folder, "mdw.exe"), host = Path.Combine(folder, "mdw");
        string args = "/test:" + patient.Field("8402") + " /id:" + patient.Field("3000") + " \"/last:" + patient.Field("3101") + "\" \"/first:" + patient.Field("3102")
            + "\" /dob:" + patient.Field("3103") + " /sex:" + patient.Field("3110");
        var start = File.Exists(host) ? new ProcessStartInfo(host, "\"" + mdw + "\" " + args) : new ProcessStartInfo(mdw, args);
        start.UseShellExecute = false;
        start.WorkingDirectory = folder;
        Process.Start(start).Dispose();
    }
}
