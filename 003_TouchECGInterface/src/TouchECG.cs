/*
 * Represents the installed external ECG application to the device framework. It locates the
 * executable, works out where that program keeps its per-user user.config, supplies the fixed
 * shared folders for GDT, SCP, PDF, database and settings files, and finds the running process in
 * the current session. IsInstalled must succeed before RunPath, Version or
 * UserConfigLocalAppDataPath are used, because it sets RunPath and derives the config path from
 * it. TECG objects made by CreateTest reach this object through Instance and use its folders,
 * settings generation and process lookup.
 */
using BobsMethods;
using DeviceInterfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using TouchECGInterface.Properties;
using System.Linq;
using System.Security.Permissions;


namespace TouchECGInterface
{
    public class TouchECG :  DeviceSoftware
    {
        /// <summary>
        /// The name of the process of touchECG
        /// </summary>
        private const string PROCESS_NAME = "touchECG";

        /// <summary>
        /// The database name used by this interface which doesn't need the patient names to have DICOM mappings
        /// </summary>
        public const string NORMAL_DATABASE_NAME = "touchECG.db3";

        /// <summary>
        /// The default database directory when used without an actual database
        /// </summary>
        public static readonly string DEFAULT_DATABASE_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VALRARIX\\TouchECGInterface\\database\\");


        /// <summary>
        /// Filled on first use of Version from RunPath and then cached, so a later change to
        /// RunPath does not refresh it.
        /// </summary>
        private string _Version;

        public string RunPath { get; set; }

        private readonly TestTypeEnum[] _TestTypes = new TestTypeEnum[1];


        public static TouchECG Instance
        {
            get
            {
                // Returns whatever DeviceSoftware has registered for this type; TECG construction
                // fails when this is null.
                return (TouchECG)DeviceSoftware.GetInstance( typeof(TouchECG));
            }
        }

        public override string Version 
        {
            get 
            {
                // this is a full version                
                return _Version ?? (_Version = MultiPartVersion.GetFileVersionString(RunPath));
            } 
        }

        public override string Vendor 
        {
            get 
            { 
                return "Cardioline"; 
            }
        }

        /// <summary>
        /// Location of the user.config file touchECG reads its settings from
        /// </summary>
        public string UserConfigLocalAppDataPath { get; set; }


        public override bool IsOpen()
        {
            // Only whether a process was found matters, so the handle is disposed at once; the
            // local reference stays non-null for the test below.
            Process process = this.GetProcess();
            if (process != null) process.Dispose();
            return process != null;
        }

        /// <summary>
        /// This is the 32-symbol alphabet, indexed by a 5-bit value from 0 to 31.
        /// </summary>
        private static char[] s_Base32Char = {
         'a', 'b', 'c', 'd', 'e', 'f', 'g', 'h',
         'i', 'j', 'k', 'l', 'm', 'n', 'o', 'p',
         'q', 'r', 's', 't', 'u', 'v', 'w', 'x',
         'y', 'z', '0', '1', '2', '3', '4', '5' };


        /// <summary>
        /// Encodes bytes in groups of five as eight characters: the low five bits of each byte give
        /// five characters, and the three high bits of each byte are packed into the last three. A
        /// short final group is padded with zero bytes, so a 20-byte SHA-1 hash gives exactly 32
        /// characters, and empty input still gives eight.
        /// </summary>
        private static String ToBase32StringSuitableForDirName(byte[] buff)
        {
            StringBuilder sb = new StringBuilder();
            byte b0, b1, b2, b3, b4;
            int l = buff.Length;
            int i = 0;

            do
            {
                b0 = (i < l) ? buff[i++] : (byte)0;
                b1 = (i < l) ? buff[i++] : (byte)0;
                b2 = (i < l) ? buff[i++] : (byte)0;
                b3 = (i < l) ? buff[i++] : (byte)0;
                b4 = (i < l) ? buff[i++] : (byte)0;

                sb.Append(s_Base32Char[b0 & 0x1F]);
                sb.Append(s_Base32Char[b1 & 0x1F]);
                sb.Append(s_Base32Char[b2 & 0x1F]);
                sb.Append(s_Base32Char[b3 & 0x1F]);
                sb.Append(s_Base32Char[b4 & 0x1F]);
                // The sixth character takes b0's top three bits as bits 0 to 2 and b3's bits 5 and
                // 6 as bits 3 and 4; the seventh does the same with b1 and b4.
                sb.Append(s_Base32Char[((b0 & 0xE0) >> 5) | ((b3 & 0x60) >> 2)]);
                sb.Append(s_Base32Char[((b1 & 0xE0) >> 5) | ((b4 & 0x60) >> 2)]);

                // The eighth character takes b2's top three bits as bits 0 to 2, b3's bit 7 as bit
                // 3 and b4's bit 7 as bit 4, which keeps the index at 31 or below.
                b2 >>= 5;
                if ((b3 & 0x80) != 0)
                    b2 |= 0x08;
                if ((b4 & 0x80) != 0)
                    b2 |= 0x10;

                sb.Append(s_Base32Char[b2]);

            } while (i < l);

            return sb.ToString();
        }

        /// <summary>
        /// Checks a per-user copy under local application data and a shared copy under common
        /// application data, and keeps the one with the higher file version; on equal versions the
        /// per-user copy wins. It returns false, leaving RunPath unchanged, when neither file
        /// exists.
        /// </summary>
        public override bool IsInstalled()
        {
            string lpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Cardioline\touchECG\touchECG.exe";
            string versionA = GetVersion(lpath);

            string apath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\VALRARIX\TouchECGInterface\application\touchECG.exe";
            string versionB = GetVersion(apath);


            if (versionA == null && versionB == null)
                return false;

            try
            {
                if (versionA == null)
                {
                    RunPath = apath;
                    return true;
                }

                if (versionB == null)
                {
                    RunPath = lpath;
                    return true;
                }


                // A negative result means the per-user copy is older, so the shared copy is
                // chosen.
                if (CompareVersions(versionA, versionB) < 0)
                {
                    RunPath = apath;
                    return true;
                }

                // else versionA >= versionB
                RunPath = lpath;
                return true;
            }
            finally
            {
                // build custom configuration filePath
                string appLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                FileVersionInfo oVersionInfo = FileVersionInfo.GetVersionInfo(RunPath);
                string companyName = oVersionInfo.CompanyName.Replace(' ', '_');
                string appName = oVersionInfo.OriginalFilename;
                string appVersion = AssemblyName.GetAssemblyName(RunPath).Version.ToString();

                string mapUrl = string.Format("file:///{0}", RunPath);
                mapUrl = mapUrl.ToUpperInvariant();

                // Hash it
                byte[] hash;
                using (MemoryStream stream = new MemoryStream())
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(stream, mapUrl);
                    stream.Position = 0;

                    using (SHA1CryptoServiceProvider csp = new SHA1CryptoServiceProvider())
                    {
                        hash = csp.ComputeHash(stream);
                    }
                }

                string urlHash = ToBase32StringSuitableForDirName(hash);

                UserConfigLocalAppDataPath = Path.Combine(new string[]
                                {
                                    appLocal,
                                    companyName,
                                    string.Format("{0}_Url_{1}", appName, urlHash),
                                    appVersion,
                                    "user.config"
                                });

                base.AddLog( 2, "TouchECG config1.FilePath (ExeConfiguration) = " + UserConfigLocalAppDataPath);
            }
        }


        private string GetVersion(string runPath)
        {
            // A null result marks a location as not installed.
            if (!File.Exists(runPath))
                return null;

            return MultiPartVersion.GetFileVersionString(runPath);
        }

        /// <summary>
        /// Compares dot-separated parts from left to right, treating a missing part as 0. Parts
        /// compare as integers when both parse, and as strings otherwise. For example, "1.10"
        /// against "1.9" is positive because 10 &gt; 9, and "2.0" against "2" is 0.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); ++i)
            {
                string sa = i < pa.Length ? pa[i] : "0";
                string sb = i < pb.Length ? pb[i] : "0";
                int x, y;
                int c = (int.TryParse(sa, out x) && int.TryParse(sb, out y)) ? x.CompareTo(y) : String.Compare(sa, sb);
                if (c != 0)
                    return c;
            }
            return 0;
        }


        public override TestTypeEnum[] TestTypes
        {
            get { return _TestTypes; }
        }

        /// <summary>
        /// Gets the name of this device
        /// </summary>
        public override string Name
        {
            get { return "TouchECG"; }
        }

        public override string ID
        {
            get { return "TouchECG"; }
        }
        /// <summary>
        /// For backwards compatibility -- if sites install the old
        /// TouchECG, then we'll need to continue being able to process
        /// output gdt files from their older product installation locations.
        /// </summary>
        public readonly string SCPOutputDirectory
            = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VALRARIX\\TouchECGInterface\\scp" );

        public readonly string PDFOutputDirectory
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VALRARIX\\TouchECGInterface\\pdf" );

        public readonly string InputGDTDirectory
            = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VALRARIX\\TouchECGInterface\\gdt\\input" );

        public readonly string OutputGDTDirectory
            = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VALRARIX\\TouchECGInterface\\gdt\\output");

        /// <summary>
        /// DatabaseDirectory is writable, unlike the other folders, and its value is what
        /// SaveSettingsConfig writes for the database.
        /// </summary>
        public string DatabaseDirectory = DEFAULT_DATABASE_DIRECTORY;


        /// <summary>
        /// Keeps its trailing separator; Path.Combine in TECG works with or without it.
        /// </summary>
        internal string SettingsConfigDirectory
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                 "VALRARIX\\TouchECGInterface\\conf\\");


        public TouchECG(string prefix,  string diagnosticDirectory = null, Action<int, string> log = null) : base( prefix, diagnosticDirectory, log) { }
        public TouchECG(Func<string, string> idToMedical, Func<string, string> idFromMedical, string diagnosticDirectory = null, Action<int, string> log = null) : base(idToMedical, idFromMedical, diagnosticDirectory, log) { }
        
        /// <summary>
        /// Only ECG is supported; each call returns a new TECG bound to Instance.
        /// </summary>
        public override Test CreateTest(TestTypeEnum testType)
        {
            switch (testType)
            {
                case TestTypeEnum.ECG:
                    return new TECG();
                default:
                    throw new ArgumentException("Argument must be ECG.", "testType");
            }
        }

        /// <summary>
        /// Adds a trailing backslash if one is missing, for example "...\scp" becomes "...\scp\",
        /// so every folder written to the config ends the same way.
        /// </summary>
        private static string AdjustDirectoryPathForConfig(string directoryPath)
        {
            if (directoryPath == null)
                throw new ArgumentNullException("directoryPath");

            if (!directoryPath.EndsWith(@"\")) 
                directoryPath += @"\";

            return directoryPath;
        }

        /// <summary>
        /// Writes the configuration file touchECG is started with, filled in with this interface's directories.
        /// </summary>
        internal void SaveSettingsConfig( string path )
        {
            // The resource text is used as a format string, with SCP, PDF, input GDT, output GDT
            // and database folders as arguments 0 to 4. Any existing file at path is overwritten.
            if (path == null)
                throw new ArgumentNullException("path");

            using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                writer.Write( Properties.Resources.ConfigurationFile,
                    AdjustDirectoryPathForConfig( SCPOutputDirectory ),
                    AdjustDirectoryPathForConfig( PDFOutputDirectory ),
                    AdjustDirectoryPathForConfig( InputGDTDirectory ),
                    AdjustDirectoryPathForConfig( OutputGDTDirectory ),
                    AdjustDirectoryPathForConfig( DatabaseDirectory ) );
            }
        }

        /// <summary>
        /// Returns an instance running in the current user session, or null. Instances in other
        /// sessions are disposed. When several are found, the count is logged and the first one is
        /// returned. The caller owns the returned object and disposes it, as TECG.Perform and
        /// IsOpen do.
        /// </summary>
        internal Process GetProcess()
        {
            var processes = Process.GetProcessesByName(TouchECG.PROCESS_NAME);

            var relevantProcesses = new List<Process>();

            int sessionID = Process.GetCurrentProcess().SessionId;

            for (int p = 0; p < processes.Length; ++p)
            {
                if (processes[p].SessionId == sessionID)

                    relevantProcesses.Add(processes[p]);
                else
                    processes[p].Dispose();
            }


            if (relevantProcesses.Count == 1)
                return relevantProcesses[0];

            if (relevantProcesses.Count == 0)
                return null;

            AddLog(1, "{0} touchECGs open for this user", relevantProcesses.Count);

            return relevantProcesses[0];
        }
    }
}
