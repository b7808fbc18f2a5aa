// Stands in for the vendor programs that the plug-ins drive only through UI Automation: Beneware
// ABPM ("BeneABPMonitor.exe", 008_BraraTixBenewareABPMInterface), A&D's ABPM Data Manager
// ("AND.Client.exe", 009_BraraTixANDMedicalInterface) and Huntleigh's Dopplex DR4 ("DR4.exe",
// 027_BraraTixHuntleighInterface); stubs/devices/register-more.sh installs a copy under each name.
// Those programs read and write their exchange files only when their windows' buttons are clicked,
// and the UI Automation stand-in (stubs/UIAutomation) shows an empty desktop, so the plug-ins find
// none of its windows: it only runs, with a main window named after the program, until it is closed.
using System.IO;
using System.Reflection;

static class Program
{
    static void Main()
    {
        StandIn.RunUntilClosed(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
    }
}
