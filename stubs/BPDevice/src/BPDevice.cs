// Stands in for Best Practice's device library BPDevice (namespace BPS; the real one is in the
// GAC of a Best Practice installation, strong-named). SolsaRix (001) loads it by name
// ("BPDevice, Version=1.1.9.0, …"; Mono takes this unsigned copy from the program's folder) and
// drives it by reflection: BPDevice tells of the test Best Practice started for its open patient
// (eOnNewTest, CurrentTest, CurrentUser), the test classes save the result into Best Practice, and
// OnTestComplete ends the test (eOnTestComplete).
// Best Practice's side is files in its folder (HKLM\SOFTWARE\Best Practice Software\Best
// Practice\General!EXEPath): Device\CurrentTest.xml, the test Best Practice started (written by
// the stand-in "Best Practice.EXE"), and Device\Saved\, the tests saved: the image file and a
// record (<name>.xml) with the patient, user, date, device and comment.
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

[assembly: AssemblyVersion("1.1.9.0")]
[assembly: AssemblyFileVersion("1.1.9.0")]
[assembly: AssemblyCompany("Best Practice Software")]

namespace BPS
{
    public delegate void DeviceEventHandler();

    public enum TestType { ECG, Spirometry, BP, BG, INR }
    public enum Gender { Unknown, Female, Male, Other }
    public enum Smoking { Unknown, NonSmoker, ExSmoker, Smoker }
    /// <summary>A few of Best Practice's ethnicities; others read as Other.</summary>
    public enum Ethnicity { Other, Aboroginal, TSI, ATSI, NonATSI, Australian, English, Chinese, Indian }

    public interface IName
    {
        string First { get; }
        string Last { get; }
        string Title { get; }
    }

    public interface IUser
    {
        string UserName { get; }
    }

    public interface IPatient
    {
        object InternalId { get; }
        IName Name { get; }
        DateTime DOB { get; }
        decimal Height { get; }
        decimal Weight { get; }
        Smoking Smoking { get; }
        Ethnicity Ethnicity { get; }
        Gender Gender { get; }
    }

    public interface ITest
    {
        IUser User { get; set; }
        IPatient Patient { get; set; }
        TestType TestType { get; }
        DateTime DateTime { get; set; }
        string Device { get; set; }
        string Comment { get; set; }
        string ImageFile { get; set; }
        bool SaveTest();
    }

    class Name : IName
    {
        public string First { get; set; }
        public string Last { get; set; }
        public string Title { get; set; }
    }

    class User : IUser
    {
        public string UserName { get; set; }
    }

    class Patient : IPatient
    {
        public object InternalId { get; set; }
        public IName Name { get; set; }
        public DateTime DOB { get; set; }
        public decimal Height { get; set; }
        public decimal Weight { get; set; }
        public Smoking Smoking { get; set; }
        public Ethnicity Ethnicity { get; set; }
        public Gender Gender { get; set; }
    }

    /// <summary>
    /// A test for Best Practice's records; SaveTest files it (the image and its record) in
    /// Device\Saved.
    /// </summary>
    public abstract class Test : ITest
    {
        public IUser User { get; set; }
        public IPatient Patient { get; set; }
        public TestType TestType { get; protected set; }
        public DateTime DateTime { get; set; }
        public string Device { get; set; }
        public string Comment { get; set; }
        public string ImageFile { get; set; }

        public bool SaveTest()
        {
            if (Patient == null || User == null || ImageFile == null)
                throw new InvalidOperationException("A test needs its patient, user and image file before it is saved");
            string saved = Path.Combine(BPDevice.DeviceFolder, "Saved");
            Directory.CreateDirectory(saved);
            string name = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmss}_{1}_{2}", DateTime, Patient.InternalId, TestType);
            try
            {
                File.Copy(ImageFile, Path.Combine(saved, name + Path.GetExtension(ImageFile)), true);
            }
            catch (IOException ex)
            {
                throw new IOException("Error saving clinical image to BPSDocuments database. " + ex.Message, ex);
            }
            new XElement("Test",
                new XAttribute("Type", TestType), new XAttribute("Patient", Patient.InternalId), new XAttribute("User", User.UserName),
                new XAttribute("DateTime", DateTime.ToString("s", CultureInfo.InvariantCulture)), new XAttribute("Device", Device ?? ""),
                new XAttribute("Image", name + Path.GetExtension(ImageFile)), new XElement("Comment", Comment ?? "")).Save(Path.Combine(saved, name + ".xml"));
            return true;
        }
    }

    public class ECG : Test { public ECG() { TestType = TestType.ECG; } }
    public class Spiro : Test { public Spiro() { TestType = TestType.Spirometry; } }
    public class BP : Test { public BP() { TestType = TestType.BP; } }
    public class BG : Test { public BG() { TestType = TestType.BG; } }
    /// <summary>The test Best Practice started, of the type it names.</summary>
    class StartedTest : Test { public StartedTest(TestType type) { TestType = type; } }

    /// <summary>
    /// The link with Best Practice. When Best Practice has started a test (Device\CurrentTest.xml),
    /// eOnNewTest is raised once the creator's message loop runs on (so its handlers are
    /// attached first); OnTestComplete ends that test and raises eOnTestComplete.
    /// </summary>
    public class BPDevice : IDisposable
    {
        public event DeviceEventHandler eOnNewTest;
        public event DeviceEventHandler eOnTestComplete;

        public ITest CurrentTest { get; private set; }
        public IUser CurrentUser { get; private set; }

        internal static string DeviceFolder
        {
            get
            {
                using (RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey general = hklm32.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice\General"))
                {
                    string folder = general?.GetValue("EXEPath") as string;
                    if (folder == null)
                        throw new InvalidOperationException("Best Practice is not installed");
                    return Path.Combine(folder, "Device");
                }
            }
        }

        static string CurrentTestPath => Path.Combine(DeviceFolder, "CurrentTest.xml");

        public BPDevice()
        {
            if (!File.Exists(CurrentTestPath))
                return;
            XElement test = XElement.Load(CurrentTestPath), patient = test.Element("Patient");
            CurrentUser = new User { UserName = (string)test.Attribute("User") };
            Func<string, string> text = name => (string)patient.Attribute(name) ?? "";
            CurrentTest = new StartedTest((TestType)Enum.Parse(typeof(TestType), (string)test.Attribute("Type")))
            {
                User = CurrentUser,
                DateTime = DateTime.Now,
                Patient = new Patient
                {
                    InternalId = int.Parse(text("InternalId"), CultureInfo.InvariantCulture),
                    Name = new Name { First = text("First"), Last = text("Last"), Title = text("Title") },
                    DOB = DateTime.ParseExact(text("DOB"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Height = decimal.Parse(text("Height"), CultureInfo.InvariantCulture),
                    Weight = decimal.Parse(text("Weight"), CultureInfo.InvariantCulture),
                    Smoking = Parse<Smoking>(text("Smoking")),
                    Ethnicity = Parse<Ethnicity>(text("Ethnicity")),
                    Gender = Parse<Gender>(text("Gender")),
                },
            };
            // Best Practice tells of the test with a message to a window of the creating thread,
            // so the event runs in that thread's message loop (Mono's WinForms synchronization
            // context would post it to the thread that made the process's first window).
            var window = new Control();
            window.CreateControl();
            window.BeginInvoke((Action)(() =>
            {
                window.Dispose();
                eOnNewTest?.Invoke();
            }));
        }

        static T Parse<T>(string name) where T : struct
        {
            return Enum.TryParse(name, out T value) ? value : default(T);
        }

        public void OnTestComplete()
        {
            File.Delete(CurrentTestPath);
            eOnTestComplete?.Invoke();
        }

        public void Dispose() { }
    }
}
