using DeviceInterfaces;
using Microsoft.Win32;
using NUnit.Framework;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace UnitTestSpec
{
    /// <summary>
    /// The CardioPerfect plug-in (011), loaded from out/ as the client loads it, against the
    /// stand-in CardioPerfect, GDT Interface and File Link plugin (stubs/devices/CardioPerfect,
    /// built into out/devices/CardioPerfect/), installed as register-ecg.sh installs them.
    /// </summary>
    class CPWSPluginTest
    {
        const string CPWSPlugin = "BraraTix.CPWSInterface.dll", Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        static string Folder => Path.Combine(TestContext.CurrentContext.TestDirectory, "devices", "CardioPerfect") + "/";
        static string SettingsXml => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welch Allyn", "GDT Interface", "Settings.xml");

        [DllImport("libc", SetLastError = true)]
        static extern int chmod(string path, uint mode);

        /// <summary>
        /// CardioPerfect's, the GDT Interface's and File Link's uninstall entries, the GDT
        /// Interface's Settings.xml, and (for Mono) a copy of mono named mdw beside mdw.exe.
        /// </summary>
        static void Install(bool installed)
        {
            foreach (string name in new[] { "Welch Allyn CardioPerfect", "Welch Allyn GDT Interface", "Welch Allyn CardioPerfect File Link" })
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall + name, false);
            if (!installed) return;
            foreach (string name in new[] { "Welch Allyn CardioPerfect", "Welch Allyn GDT Interface" })
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall + name))
                    key.SetValue("UninstallString", Folder + "UNWISE.EXE " + Folder + "INSTALL.LOG");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall + "Welch Allyn CardioPerfect File Link"))
            {
                key.SetValue("DisplayName", "Welch Allyn CardioPerfect File Link");
                key.SetValue("InstallLocation", Folder);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsXml));
            File.WriteAllText(SettingsXml, "<SETTINGS>\r\n\t<INCOMING_GDT_FILE_DIRECTORY>\r\n\t\t<VALUE>C:\\GDT</VALUE>\r\n\t</INCOMING_GDT_FILE_DIRECTORY>\r\n"
                + "\t<OUTGOING_GDT_FILE_DIRECTORY>\r\n\t\t<VALUE>C:\\GDT\\Output</VALUE>\r\n\t</OUTGOING_GDT_FILE_DIRECTORY>\r\n</SETTINGS>\r\n");
            string host = Folder + "mdw";
            if (!File.Exists(host))
            {
                using (Process self = Process.GetCurrentProcess())
                    File.Copy(self.MainModule.FileName, host);
                chmod(host, Convert.ToUInt32("755", 8));
            }
        }

        [Test]
        public void NotInstalled_IsNotOffered()
        {
            Install(false);
            Assert.IsFalse(ECGPluginTest.IsOfferedInFreshDomain(CPWSPlugin));
        }

        [Test]
        public void Installed_PointsTheGDTInterfaceAndFileLinkAtVALRARIX()
        {
            Install(true);

            Assert.IsNotNull(ECGPluginTest.Load(CPWSPlugin));

            string gdtFolder = Path.Combine(Path.GetTempPath(), "VALRARIX\\WelchAllyn\\GDT");
            StringAssert.Contains("<VALUE>" + gdtFolder + "</VALUE>", File.ReadAllText(SettingsXml));
            StringAssert.Contains("<VALUE>" + Path.Combine(gdtFolder, "Output") + "</VALUE>", File.ReadAllText(SettingsXml));
            using (RegistryKey fileLink = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Cardio Control\MDW\Plugins\File Link"))
            {
                Assert.AreEqual(Path.Combine(Path.GetTempPath(), "VALRARIX\\WelchAllyn\\PDF"), fileLink.GetValue("FileOutputDirectory"));
                Assert.AreEqual(1, fileLink.GetValue("XMLTestRecorded"));
            }
            Assert.IsTrue(File.Exists(Path.Combine(Path.GetDirectoryName(SettingsXml), "GDT.xml")));
        }

        /// <summary>
        /// The request goes through the GDT Interface to CardioPerfect, which the plug-in finds by
        /// its process name; then it waits (60 s) for CardioPerfect's window, which the UI
        /// Automation stand-in's empty desktop never shows, gives up and closes CardioPerfect.
        /// </summary>
        [Test]
        public void Perform_WithoutCardioPerfectsWindow_GivesUpAndClosesIt()
        {
            Install(true);
            DeviceSoftware cpws = ECGPluginTest.Load(CPWSPlugin);
            var ecg = ECGPluginTest.NewTest<ECG>(cpws, TestTypeEnum.ECG);
            var run = (BraraTix.CPWSInterface.ITestCPWS)ecg;
            try
            {
                Assert.IsFalse(ecg.Perform());

                Assert.IsNotNull(run.ProcessCPWS); // found by its name, mdw
                // Killed (no main window to close under Mono), it is gone once its parent has reaped it.
                Assert.That(() => cpws.IsOpen(), Is.False.After(10000, 200));
                Assert.IsFalse(File.Exists(BraraTix.CPWSInterface.CPWS.InputGDTPath)); // taken by the GDT Interface
                Assert.AreEqual(Test.StateEnum.NotDone, ecg.State);
            }
            finally
            {
                if (run.ProcessGDT != null && !run.ProcessGDT.HasExited) run.ProcessGDT.Kill();
            }
        }
    }
}
