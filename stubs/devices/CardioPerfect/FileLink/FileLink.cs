// Stands in for Welch Allyn CardioPerfect's File Link plugin ("CPFileLinkPlugins.dll", which
// 011_BraraTixCPWSInterface looks for and configures). CardioPerfect (stand-in: mdw.exe) hands it
// each recorded test; it writes the test's report and XML where the File Link settings say
// (HKCU, else HKLM, SOFTWARE\Cardio Control\MDW\Plugins\File Link): FileOutputDirectory, named by
// FileOutputPattern (%PATIENTID%, %TESTDATE% yyyyMMddHHmmss, %TESTTYPE%) with EXTFileExtension for
// the report (when EXTTestRecorded is 1) and "xml" for the XML (when XMLTestRecorded is 1).
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;

namespace CardioPerfect.FileLink
{
    public static class FileLinkPlugin
    {
        const string KEY = @"SOFTWARE\Cardio Control\MDW\Plugins\File Link";

        static object Setting(string name)
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                using (RegistryKey key = hive.OpenSubKey(KEY))
                    if (key?.GetValue(name) is object value)
                        return value;
            return null;
        }

        /// <summary>Writes a recorded test's report and XML; returns the paths written.</summary>
        public static string[] TestRecorded(string patientId, DateTime testDate, string testType, byte[] report, string xml)
        {
            string folder = Setting("FileOutputDirectory") as string, pattern = Setting("FileOutputPattern") as string;
            if (folder == null || pattern == null)
                return new string[0];
            folder = Path.DirectorySeparatorChar == '\\' ? folder : folder.Replace('\\', '/');
            Directory.CreateDirectory(folder);
            string name = pattern.Replace("%PATIENTID%", patientId).Replace("%TESTDATE%", testDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).Replace("%TESTTYPE%", testType);
            var written = new System.Collections.Generic.List<string>();
            if (Equals(Setting("EXTTestRecorded"), 1))
            {
                string path = Path.Combine(folder, name + "." + (Setting("EXTFileExtension") as string ?? "PDF"));
                File.WriteAllBytes(path, report);
                written.Add(path);
            }
            if (Equals(Setting("XMLTestRecorded"), 1))
            {
                string path = Path.Combine(folder, name + ".xml");
                File.WriteAllText(path, xml);
                written.Add(path);
            }
            return written.ToArray();
        }
    }
}
