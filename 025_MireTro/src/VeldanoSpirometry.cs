/*
 * A spirometry session run through the shared Veldano instance: the constructor binds it to that
 * instance, and Perform and Review hand the session to it. Populate reads Veldano's output XML and
 * rejects a file that is missing, older than the software's start, for another patient or holding
 * no tests; otherwise it copies the results in through PopulateFromSpiroXML. ArchiveFiles moves
 * Veldano's PDF reports into a temp archive folder after checking that the folder can be read and
 * written. GetExtraDetails and SetExtraDetails persist FlawedSessionDate as a version byte
 * followed by its ticks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DeviceInterfaces;
using System.Diagnostics.CodeAnalysis;

namespace MireTro
{
    [SuppressMessage("Naming", "CA1724:The type name VeldanoSpirometry conflicts in whole or in part with the namespace name 'MireTro'", Justification = "By Design")]
    public class VeldanoSpirometry : Spirometry
    {
        #region property-like methods
        /// <summary>
        /// Set once in the constructor from Veldano.Instance; Perform and Review cast it back to
        /// Veldano.
        /// </summary>
        private readonly Veldano _Software;

        public static readonly DateTime DOB_MINIMUM = new DateTime(1700, 1, 1, 0, 0, 0, DateTimeKind.Local);
        public static readonly DateTime DOB_MAXIMUM = DateTime.Today;

        /// <summary>
        /// The upper bound is supplied through a delegate that reads DOB_MAXIMUM.
        /// </summary>
        private static readonly BobsMethods.Limit<DateTime> _DOBLimit = new BobsMethods.Limit<DateTime>(DOB_MINIMUM, () => VeldanoSpirometry.DOB_MAXIMUM);
        private static readonly BobsMethods.Limit<double> _HeightLimit = new BobsMethods.Limit<double>(50, 300);
        private static readonly BobsMethods.Limit<double> _WeightLimit = new BobsMethods.Limit<double>(1, 150);
        private static BobsMethods.Limit<NationalityEnum> _RaceValidation = new BobsMethods.Limit<NationalityEnum>(NationalityEnum.Unknown, NationalityEnum.Caucasian);

        protected override BobsMethods.Limit<DateTime> BirthDateValidation => _DOBLimit;
        protected override BobsMethods.Limit<double> HeightValidation => _HeightLimit;
        protected override BobsMethods.Limit<double> WeightKGValidation => _WeightLimit;
        protected override BobsMethods.Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;
        protected override BobsMethods.Limit<NationalityEnum> RaceValidation => _RaceValidation;
        public override DeviceSoftware Software => _Software;

        public override bool CanReview => true;
        /// <summary>
        /// PDF is the type ArchiveFiles moves, and XML is the type Populate reads.
        /// </summary>
        public override string[] GetAvailableExportedFileTypes() => new string[]
        {"pdf", "xml" };
        #endregion

        /// <summary>
        /// Filled from the XML's flawed-session time and kept across serialization by the
        /// extra-details methods.
        /// </summary>
        protected internal DateTime FlawedSessionDate { get; set; }

        public string ArchiveDirectory
        {
            get
            {
                // Path.GetTempPath ends with a separator, so the plain concatenation forms a valid
                // path; with a single argument, Path.Combine returns it unchanged.
                return Path.Combine(Path.GetTempPath() + @"VALRARIX\Veldano\Spirometry\Archive");
            }
        }

        public VeldanoSpirometry()
        {
            // The session takes its software from the shared Veldano instance, so that instance
            // must exist first.
            if (Veldano.Instance == null)
            {
                throw new InvalidOperationException(@"You need to create an instance of Veldano before you can create MSpirometries");
            }
            else
            {
                _Software = Veldano.Instance;
            }
        }

        /// <summary>
        /// If the permission check throws, no PDF is moved.
        /// </summary>
        public void ArchiveFiles()
        {
            CreateAndCheckPermissions(ArchiveDirectory);
            ArchiveFromFolderWithPattern(Veldano.OutputPDFDirectory, @"*.pdf");
        }

        private void CreateAndCheckPermissions(string directoryPath)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(directoryPath);
            CheckPermissions(directoryPath);
        }

        private void CheckPermissions(string folder)
        {
            try
            {
                // Listing the folder tests read access; any failure becomes a DeviceException.
                Directory.GetFiles(folder, @"*.*");
            }
            catch
            {
                throw new DeviceException("Folder " + folder + " does not have read permission");
            }

            // Write access is tested by creating an empty test.txt, overwriting any existing one,
            // and deleting it again.
            var testFile = folder + @"\test.txt";
            try
            {
                using (StreamWriter tw = new StreamWriter(testFile, false))
                {
                }

                File.Delete(testFile);
            }
            catch
            {
                throw new DeviceException("Folder " + folder + " does not have write permission");
            }
        }

        private void ArchiveFromFolderWithPattern(string folder, string pattern)
        {
            foreach (var fi in Directory.GetFiles(folder, pattern))
            {
                var lastwritetime = new FileInfo(fi).LastWriteTime;
                // The prefix is a two-digit year, month, day, a literal T, then hours, minutes and
                // seconds; File.Move throws if a file with the resulting name is already in the
                // archive.
                var datename = string.Format(@"{0:yyMMddTHHmmss}", lastwritetime);
                var destinationFile = Path.Combine(ArchiveDirectory, datename + Path.GetFileName(fi));

                System.IO.File.Move(fi, destinationFile);
            }
        }


        /// <summary>
        /// Returns false after logging why, and leaves the session unchanged, whenever the output
        /// XML cannot be used.
        /// </summary>
        internal bool Populate()
        {
            string xmlpath;
            if (File.Exists(Veldano.OutputXMLPath))
            {
                xmlpath = Veldano.OutputXMLPath;
            }
            else
            {
                Diagnostic.Log("Couldn't populate VeldanoSpirometry from non-existant xml file");
                return false;
            }
            var lastFileChange = File.GetLastWriteTimeUtc(xmlpath);
            // An XML written before Veldano.Instance.DateOfStart is treated as output from an
            // earlier run.
            if (lastFileChange < Veldano.Instance.DateOfStart)
            {
                Diagnostic.Log("XML file ({0}) is out of date", Path.GetFileName(xmlpath));
                return false;
            }
            SpiroXML2 results;
            try
            {
                results = new SpiroXML2(xmlpath);
            }
            catch (FileNotFoundException)
            {
                Diagnostic.Log("Couldn't populate VeldanoSpirometry from non-existant XML file");
                return false;
            }
            // The output's ID is mapped back through the software before comparison; object.Equals
            // also handles null on either side.
            var resultPatientID = Software.PatientIDFromMedicalSoftware(results.ID);
            if (!object.Equals(ID, resultPatientID))
            {
                Diagnostic.Log("Patient mismatch: input " + ID + " doesn't match output " + results.ID + " (" + resultPatientID + ")");
                return false;
            }
            else if (results.SpirometryTests.Count == 0)
            {
                Diagnostic.Log("No tests done in session");
                return false;
            }
            // The session is overwritten only once every check has passed.
            this.PopulateFromSpiroXML(results);
            return true;
        }

        public override SpirometryTest CreateSpirometryTest()
        {
            return new SpiroXML2SpirometryTest { Session = this };
        }

        #region Serialization
        public override byte[] GetExtraDetails()
        {
            using (var stream = new MemoryStream())
            using (var bw = new BobsMethods.BlobWriter(0, stream))
            {
                // Layout is one byte (0), then FlawedSessionDate.Ticks as an Int64;
                // SetExtraDetails reads them back in the same order.
                bw.Write((byte)0); // serialization version
                bw.Write(FlawedSessionDate.Ticks);
                return stream.ToArray();
            }
        }

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            using (var stream = new MemoryStream(serializedExtraData))
            using (var br = new BobsMethods.BlobReader(0, stream))
            {
                // The version byte is read and ignored.
                br.ReadByte();
                // The ticks are restored with Kind set to Utc, whatever kind the value had when it
                // was saved.
                FlawedSessionDate = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
            }
        }
        #endregion

        #region Device methods
        public override bool Perform()
        {
            Diagnostic.Log(GetType().Name + ".Perform()");
            Diagnostic.Log($" Perform SmokingStatus = {SmokingStatus}");

            // Only an Idle session can be performed; any other state throws.
            if (State != StateEnum.Idle)
            {
                throw new InvalidOperationException("Cannot perform a " + GetType().Name + " if it has already been performed.");
            }
            return ((Veldano)Software).PerformTest(this);
        }

        public override bool Review()
        {
            Diagnostic.Log(GetType().Name + ".Review()");
            // Review has no state check.
            return ((Veldano)Software).ReviewTest(this);
        }
        #endregion
    }
}
