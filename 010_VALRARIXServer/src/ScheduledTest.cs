/*
 * Holds one patient's test (demographics, cloud and EMR identifiers, completion and upload times)
 * and converts it between several forms: a schema-validated XML file, an encrypted
 * temporary-demographics file, a versioned binary Details blob, cloud stored-procedure calls and
 * HL7 result files written to a directory. MakeValid ties the demographics code together: it loads
 * the temporary file, works out which values still need confirming, shows the details dialog, then
 * saves what was confirmed. For spirometry tests, the last-test time and offset are fetched from
 * the cloud on first read, hash-checked and decoded through one or two decryption layers.
 * ConcludeTest and CancelTest share one cloud procedure call, and ConcludeTest needs DateComplete
 * and DateUploaded set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Schema;
using CloudSql;
using BobsMethods;
using DeviceInterfaces;
using VALRARIX.Server.Properties;

namespace VALRARIX.Server
    {
    /// <summary>
    /// Stores information about a scheduled test by the clinic.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">Thrown if <code>identityHash</code> is null, throws <code>System.InvalidOperationException</code> if DateComplete is null and other methods are called.</exception> 
    public class ScheduledTest : ICloneable
        {
        /// <summary>
        /// The DateOfBirth is a special case because the time element should be ignored.
        /// It just reads or writes the date alone.
        /// </summary>
        public DateTime DateOfBirth
            {
            get
                { return _DateOfBirth; }
            set
                {
                // Only the date part is kept, so a value at 14:30 becomes midnight of the same
                // day; the XML loader, the Details setter and LoadTemporaryDemographics all assign
                // through here.
                _DateOfBirth = value.Date;
                }
            }
        private DateTime _DateOfBirth;
        /// <summary>
        /// Null and empty are treated as one value: setting an empty string stores null and reading
        /// null gives String.Empty, so callers never see null and can test for a missing EMR ID
        /// with IsNullOrEmpty or a comparison with String.Empty.
        /// </summary>
        public string EMRID
            {
            get
                {
                if (_EMRID == null)
                    return String.Empty;
                return _EMRID;
                }
            set
                {
                if (String.Equals(value, String.Empty))
                    _EMRID = null;
                else
                    _EMRID = value;
                }
            }
        //stores the EMRID
        private string _EMRID;
        public string EMR { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public RaceEnum Race { get; set; }
        /// <summary>
        /// The numeric values are written as bytes to the temporary demographics file and cast back
        /// on load, so member order is part of that file format; Details maps by member name to
        /// NationalityEnum instead, and the XML stores the name.
        /// </summary>
        public enum RaceEnum : byte
            { Asian, AfricanAmerican, Caucasian, Other, Hispanic, Unknown, AboriginalTorresStraitIslander, MaoriPasifika, White, Default, NotSet, NonWhiteHispanicBlack, WhiteNonHispanic }
        public TypeEnum Type { get; set; }
        public enum TypeEnum : byte
            { Unknown, ECG, Spirometry, ABPM }
        public GenderEnum Gender { get; set; }
        /// <summary>
        /// IsGenderValid accepts only Male and Female, so Unknown and Other make the gender field
        /// be asked for; the byte value is what the demographics file stores.
        /// </summary>
        public enum GenderEnum : byte
            { Unknown, Female, Male, Other }
        /// <summary>
        /// Zero or negative counts as missing in IsHeightValid, and SetPropertiesToDefault starts
        /// it at 0; Weight follows the same rule.
        /// </summary>
        public short Height { get; set; }
        public short Weight { get; set; }
        /// <summary>
        /// Cloud patient ID; while null, Unlock throws, the spirometry lookup does nothing, and HL7
        /// output throws unless EMRID is set.
        /// </summary>
        public long? ID { get; set; }
        /// <summary>
        /// Written as an XML attribute only when not null, and to Details as a nullable byte, so
        /// null round-trips through both.
        /// </summary>
        public SmokingEnum? SmokingStatus { get; set; }
        public int PackYears { get; set; }

        /// <summary>
        /// Written as a child Comments element only when non-empty, and read back from the text
        /// node that follows that start tag.
        /// </summary>
        public string Comments   //most recent comments about this test
            { get; set; }
        /// <summary>
        /// Gets the DateTime when this test was concluded.
        /// </summary>
        /// <value>When no DateTime is set, this instance is considered to not be as ready to upload.</value>
        public DateTime? DateComplete
            { get; set; }
        /// <summary>
        /// Specifies the number of minutes that the local time of the client is ahead(+) or behind(-) from UTC in the test setup site clinic's time zone.
        /// </summary>
        /// <value>When null, the assumption is made that DateComplete is in UTC (not a local time in a known timezone)</value>
        public int? Offset
            { get; set; }

        /// <summary>
        /// Converts the UTC completion time to the clinic's local time. With an Offset the minutes
        /// are added and the result is relabelled Local, so 14:00 UTC with Offset -300 gives 09:00.
        /// Without one, this machine's time zone is used. Null whenever DateComplete is null.
        /// </summary>
        public DateTime? LocalDateComplete
            {
            get
                {
                if (!DateComplete.HasValue)
                    return null;
                if (!Offset.HasValue)
                    {
                    Shared.LoggingNote(4, "ScheduledTest: Offset was null");
                    // A value whose Kind is already Local comes back unchanged; values loaded from
                    // XML or the binary file carry Kind Utc and are converted.
                    return DateComplete.Value.ToLocalTime();
                    }
                else
                    {
                    Shared.LoggingNote(4, "ScheduledTest: Offset used");
                    // Marking the shifted value Local keeps a later ToLocalTime call from shifting
                    // it a second time.
                    return DateTime.SpecifyKind(DateComplete.Value.AddMinutes(Offset.Value), DateTimeKind.Local);
                    }
                }
            }
        #region PopulateSpiroStuffFromBinaryTestFile methods
        // Returned value:
        //  true: the file stream was read, whether or not it matched this test
        //  false: read the file stream again, but use a different encryption method
        private bool? PopulateSpiroStuffFromBinaryTestFile_NoEncryption(Stream fileIn)
            {
            // The first byte is the format version, and only 0 is understood. ReadByte returns -1
            // at end of stream, which is how an empty stream is recognised.
            int versionFromFile = fileIn.ReadByte();
            if (versionFromFile > 0)
                {
                Shared.LoggingNote(2, string.Format("The version of the ST file is {0}, which has not been implemented here.", versionFromFile));
                // false makes the caller rewind and try the other decryption layout.
                return false;
                }
            else if (versionFromFile < 0)
                {
                Shared.LoggingNote(2, "The file didn't have a version (the file is empty)");
                return false;
                }

            // This UTF8Encoding throws on invalid byte sequences rather than substituting
            // characters, so text from a wrongly decrypted stream tends to raise an exception,
            // which the caller catches and treats as a failed attempt.
            using (BlobReader br = new BlobReader(6, fileIn, new UTF8Encoding(false, true), true))
                {
                // Every field must be read in file order even when its value is discarded, because
                // each read moves the stream on to the next field.
                br.ReadInt64();                                         // Test duration, unit is ticks
                long? patientID = br.ReadNullableInt64();
                string emrid = br.ReadNullableString();
                string emr = br.ReadNullableString();
                br.ReadNullableString();                                // What file to load for display
                br.ReadNullableString();                                // Comments, only for display
                br.ReadInt64();                                         // Test type, currently ignored
                DateTime testDateTime = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
                br.ReadString();                                        // Only user comments
                // The last-test time and offset are stored before the match check below, so they
                // take the file's values even when the file is then reported as not matching.
                this._LastSpiroTestDoneDateTime = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
                this._LastSpiroTestDoneOffset = br.ReadInt32();

                // Each identifier is compared only when the file carries one (EMR only when this
                // test has one too), but the test time must always match. Example: a file with the
                // same patient ID but a different tick count from DateComplete fails, and a null
                // DateComplete never matches.
                if ((patientID != null && this.ID != patientID)
                    || (emrid != null && !string.Equals(this.EMRID, emrid))
                    || (emr != null && this.EMR != null && !string.Equals(this.EMR, emr))
                    || (testDateTime != this.DateComplete))
                    {
                    Shared.LoggingNote(1, "PopulateFromBinaryTestFile testfile doesn't match");
                    Shared.ReportMessage(string.Format("PopulateFromBinaryTestFile testfile doesn't match" +
                      "\ncloud ID: {0}\nEMR ID: {1}\nEMR: {2}\ntestDateTime: {3: yyyy-MM-dd HH:mm:ss.fffffff}" +
                      "\nSession ID: {4}\nSession EMRID: {5}\nSession EMR: {6}\nSession DateComplete: {7}",
                      patientID, emrid, emr, testDateTime, this.ID, this.EMRID, this.EMR, this.DateComplete), true);
                    // A mismatch still returns true: the stream decoded correctly, so the other
                    // decryption layout would not help.
                    return true;
                    }

                // These trailing fields are read only to consume the rest of the record.
                br.ReadByte();                                          // Cloud uploaded
                br.ReadBoolean();                                       // Do cloud upload
                br.ReadByte();                                          // Computer software version
                br.ReadBytes();                                         // System information
                }
            return true;
            }

        /// <summary>
        /// Populates data from a Spirometry test
        /// </summary>
        /// <param name="testFileIn">The blob which represents the results of a Spirometry test</param>
        /// <returns>Returns true if there is a problem with versioning which does not appear to be the fault of the Server application</returns>
        /// <remarks>Does NOT save this object into the cloud. That's the other guy's job.</remarks>
        public bool PopulateSpiroStuffFromBinaryTestFile(Stream testFileIn)
            {
            if (testFileIn == null)
                throw new ArgumentNullException("testFileIn");

            IVCryptoStream plainStream = null, outerLayerStream = null;
            // The starting position is remembered so each attempt can rewind to the same place, so
            // the stream must support Seek whenever a second attempt is needed.
            long testFileInIntialPosition = testFileIn.Position;

            // One Rijndael instance built from Shared.GetKey() serves both attempts and every
            // decryption layer, and is disposed when the method ends.
            using (RijndaelManaged crypto = Misc.GetRijndael(Shared.GetKey(), (byte[])null))
                {
                // Attempt 0 reads through one decryption layer. Attempt 1 reads through two nested
                // layers, the outer stream feeding the inner. A false result or any exception on
                // attempt 0 moves on to attempt 1.
                for (int attempt = 0; attempt < 2; attempt++)
                    {
                    if (testFileIn.Position != testFileInIntialPosition)
                        testFileIn.Seek(testFileInIntialPosition, SeekOrigin.Begin);
                    try
                        {
                        if (attempt == 0)
                            plainStream = IVCryptoStream.CreateReadDecryptionStream(testFileIn, crypto, true);
                        else
                            {
                            outerLayerStream = IVCryptoStream.CreateReadDecryptionStream(testFileIn, crypto, false);
                            plainStream = IVCryptoStream.CreateReadDecryptionStream(outerLayerStream, crypto, false);
                            }

                        var rslt = PopulateSpiroStuffFromBinaryTestFile_NoEncryption(plainStream);
                        // A true result ends the method with true; null is returned as false. On
                        // false the loop goes on to the next attempt.
                        if (rslt == true || rslt == null)
                            return rslt ?? false;
                        }
                    catch { if (attempt == 1) return false; }
                    finally
                        {
                        // Runs after each attempt, including when a return above leaves the
                        // method. Any stream still readable is passed to Misc.WringStream, then
                        // cleared and dropped, so the next attempt builds fresh streams.
                        if (plainStream != null)
                            {
                            if (plainStream.CanRead)
                                Misc.WringStream(plainStream, 2000);
                            plainStream.Clear();
                            plainStream = null;
                            }
                        if (outerLayerStream != null)
                            {
                            if (outerLayerStream.CanRead)
                                Misc.WringStream(outerLayerStream, 2000);
                            outerLayerStream.Clear();
                            outerLayerStream = null;
                            }
                        }
                    }
                }
            // Reached when both attempts returned false without throwing, for example when neither
            // layout yields version byte 0; this is reported as true. The only false result comes
            // from an exception on the second attempt.
            return true;
            }

        /// <summary>
        /// Fetches the stored binary file for this patient and DateComplete through
        /// GetSpirometryTestFiles, checks its SHA-512 hash and parses it with
        /// PopulateSpiroStuffFromBinaryTestFile. WasSpiroInformationGathered is set only after a
        /// true parse result, so a procedure failure, a hash mismatch or a false parse result
        /// leaves it false, and the next property read repeats the whole call.
        /// </summary>
        private void GatherSpiroTestInformation()
            {
            //Only do something when needed
            if (this.Type != TypeEnum.Spirometry
                || this.WasSpiroInformationGathered
                || this.ID == null
                || this.DateComplete == null
                )
                return;

            // The site ID and cloud hash key authenticate the call; Unlock and _ConcludeTest send
            // the same pair.
            var argUser = new CloudSql.CloudSqlParameter("@Username", CloudSql.CloudSqlDbType.Str, 20)
                {
                Value = Settings.SiteID,
                };
            var argHash = new CloudSql.CloudSqlParameter("@HashKey", CloudSql.CloudSqlDbType.Blob, 64)
                {
                Value = Cloud.HashKey,
                };
            var argSuccess = new CloudSql.CloudSqlParameter("@Success", CloudSql.CloudSqlDbType.Int1, 8)
                {
                Value = 0,
                Direction = System.Data.ParameterDirection.Output,
                };
            var argPatientID = new CloudSqlParameter("@PatientID", CloudSqlDbType.Int8, 8)
                {
                Value = this.ID.Value,
                };
            // The test is identified by patient ID plus DateComplete ticks, so DateComplete must
            // equal the cloud's stored value exactly.
            var argTestDate = new CloudSqlParameter("@TestDate", CloudSqlDbType.Int8, 8)
                {
                Value = this.DateComplete.Value.Ticks,
                };
            // @Success is an output parameter and is checked before the record set is used.
            var get = CloudSqlMisc.OpenRecordSet("CALL `GetSpirometryTestFiles`(@Username, @HashKey, @PatientID, @TestDate, -1, @Success);",
                null, argUser, argHash, argPatientID, argTestDate, argSuccess);
            // Values below 1 mean the procedure reported failure; nothing is read and the cache
            // flag stays false.
            if ((sbyte) argSuccess.Value < 1)
                {
                Shared.LoggingNote(2, "GetSpirometryTestFiles procedure failed with {0}", argSuccess.Value);
                return;
                }

            // Create a hash to confirm that the file was received intact.
            using (var csp = new SHA512Managed())
                {
                // Only the first row is used, and its Hash column must equal the SHA-512 of its
                // File column, or nothing is parsed.
                get.Read();
                if (!((byte[]) get["Hash"]).SequenceEqual(csp.ComputeHash((byte[]) get["File"])))
                    {
                    Shared.LoggingNote(1, "Transmission corrupted test file (GetSpirometryTestFiles) ({0}, {1})",
                        this.ID.Value, this.DateComplete.Value.Ticks);
                    return;
                    }

                using (var stream = new MemoryStream((byte[])get["File"]))
                    {
                    // Only a true result marks the information as gathered; false leaves it to be
                    // fetched again.
                    if (this.PopulateSpiroStuffFromBinaryTestFile(stream))
                        this.WasSpiroInformationGathered = true;
                    return;
                    }
                }
            }
        public bool? HasSpiroPostTests { get; set; }

        /// <summary>
        /// Cache flag for GatherSpiroTestInformation. Clone does not copy it, so a clone fetches
        /// again on first read.
        /// </summary>
        private bool WasSpiroInformationGathered = false;
        /// <summary>
        /// Each read calls GatherSpiroTestInformation, which returns at once when the type is not
        /// Spirometry, the data was already gathered, or ID or DateComplete is null; the cached
        /// value, possibly null, is then returned.
        /// </summary>
        public DateTime? LastSpiroTestDoneDateTime
            {
            get
                {
                GatherSpiroTestInformation();
                return this._LastSpiroTestDoneDateTime;
                }
            }
        private DateTime? _LastSpiroTestDoneDateTime = null;
        /// <summary>
        /// The minute offset stored beside the last-test time in the binary file; loaded on demand
        /// in the same way.
        /// </summary>
        public int? LastSpiroTestDoneOffset
            {
            get
                {
                GatherSpiroTestInformation();
                return this._LastSpiroTestDoneOffset;
                }
            }
        private int? _LastSpiroTestDoneOffset = null;
        #endregion

        /// <summary>
        /// Computed again on each read from first name, last name and date of birth, so changing
        /// any of them changes the HL7 file names built by _GetHL7Path.
        /// </summary>
        public byte[] PatientIdentitySHA1              //gets the sha1 hash of the patient's identity
            {
            get
                {
                return Misc.GenerateGroupHash(BobsMethods.Misc.HashEnum.SHA1,
                        this.FirstName, this.LastName, this.DateOfBirth);
                }
            }
        /// <summary>
        /// When not null, written into the HL7 OBR segment through HL7Interface.GetHL7XCN.
        /// </summary>
        public string Doctor { get; set; }
        public string User { get; set; }
        /// <summary>
        /// Written to XML only when not null or empty.
        /// </summary>
        public string TargetMachineID
            { get; set; }
        public string DeviceSoftware
            { get; set; }
        /// <summary>
        /// Written to XML only when true, and reset to false by SetPropertiesToDefault.
        /// </summary>
        public bool IsScheduled
            { get; set; }
        /// <summary>
        /// Stored in XML as ticks read back with Kind Utc; ConcludeTest throws while it is null.
        /// </summary>
        public DateTime? DateUploaded
            { get; set; }
        /// <summary>
        /// Used by CompareByName, which sorts unarchived tests before archived ones.
        /// </summary>
        public bool IsArchived { get; set; }
		//readonly
		public readonly byte[] IdentityHash;
        /// <summary>
        /// The XML loader drops duplicate paths, and WriteHL7 attaches only entries that are
        /// existing .pdf files within its size limit.
        /// </summary>
        public List<string> Files
            { get; set; }

        /// <summary>
        /// Encrypts first name, last name and date of birth with the Settings key and returns the
        /// cipher bytes. The 240-byte limit is checked after encryption, so long names throw here
        /// rather than being cut short.
        /// </summary>
        public byte[] IdentityDetails
            {
            get
                {
                using (var rijndael = Misc.GetRijndael(Settings.GetKey(), (byte[])null))
                using (var memoryStream = new MemoryStream())
                    {
                    // The writer's using block ends before memoryStream.ToArray is called, so the
                    // array is taken only after the writer has been disposed.
                    using (var outputWriter = AESWriter.CreateAESWriter(memoryStream, rijndael, null))
                        {
                        outputWriter.Write(this.FirstName);
                        outputWriter.Write(this.LastName);
                        outputWriter.Write(this.DateOfBirth, false);
                        }

                    var result = memoryStream.ToArray();
                    if (result.Length > 240)
                        throw new Exception("IdentityDetails shouldn't be more than 240 bytes");
                    return result;
                    }
                }
            }

        /// <summary>
        /// Loads the stored temporary demographics and fixes omitted columns (when a file is found to be incompletely written).
        /// </summary>
        /// <returns>Returns the demographics which have now validated by this method.</returns>
        public DemographicEnum LoadTemporaryDemographics(string loadFilePath, Enum DefaultRace)
            {
            if (loadFilePath == null)
                throw new ArgumentNullException("loadFilePath");
            // A missing file means nothing was stored: None is returned, and MakeValid then falls
            // back to GetInvalid.
            if (!File.Exists(loadFilePath))
                return DemographicEnum.None;

            // The EMR race is reduced to its underlying numeric value as a byte; with no EMR race,
            // byte.MaxValue is used. SaveTemporaryDemographics computes the same value, so the
            // stored byte can be compared with the current one. An underlying value above 255
            // makes the conversion throw OverflowException.
            var byteRace = byte.MaxValue;
            if (DefaultRace != null)
                byteRace = (byte) Convert.ChangeType(Convert.ChangeType(DefaultRace, DefaultRace.GetTypeCode()), TypeCode.Byte);

            short? heightIn;
            short? weightIn;
            byte? genderIn;
            DateTime? dobIn;
            byte raceIn;
            RaceEnum raceEnum;   //not-null

            // Fields are read in the order SaveTemporaryDemographics writes them: height, weight,
            // gender, date of birth, the EMR race byte, then the chosen race. An IOException
            // returns None as though no file existed; other exceptions propagate to the caller.
            try
                {
                using (FileStream inputStream = File.Open(loadFilePath, FileMode.Open, FileAccess.Read))
                using (RijndaelManaged crypto = Misc.GetRijndael(Settings.GetKey(), (byte[])null))
                using (AESReader inputReader = AESReader.CreateAESReader(inputStream, crypto, null))
                    {
                    heightIn = inputReader.ReadNullableInt16();
                    weightIn = inputReader.ReadNullableInt16();
                    genderIn = inputReader.ReadNullableByte();
                    dobIn = inputReader.ReadNullableDateTime();
                    raceIn = inputReader.ReadByte();
                    raceEnum = (RaceEnum)inputReader.ReadByte();
                    }
                }
            catch (IOException)
                {
                return DemographicEnum.None;
                }

            // adjustFile marks that the file must be rewritten; noLongerUsed collects stored
            // fields that a valid current value now overrides; returnValue collects fields taken
            // from the file, plus race when it must be asked again. The local function below
            // updates all three.
            var adjustFile = false;
            var noLongerUsed = DemographicEnum.None;
            var returnValue = DemographicEnum.None;

            // Example: a stored height of 170 with Height 0 (invalid) sets Height to 170 and adds
            // height to the result. With Height 180 (valid), 180 stays, height joins noLongerUsed
            // and the file is rewritten. A field stored as null changes nothing.
            this.Height = (short) getLoadedDemographic(this.IsHeightValid, this.Height, heightIn, DemographicEnum.height);
            this.Weight = (short) getLoadedDemographic(this.IsWeightValid, this.Weight, weightIn, DemographicEnum.weight);
            this.Gender = (GenderEnum) getLoadedDemographic(this.IsGenderValid, this.Gender, genderIn, DemographicEnum.gender);
            this.DateOfBirth = (DateTime) getLoadedDemographic(this.IsDOBValid, this.DateOfBirth, dobIn, DemographicEnum.dob);
            //the stored race was saved for a different race value from the emr
            if (raceIn != byteRace)
                {
                // The stored choice was made for a different EMR race, so race is flagged to be
                // asked and the file rewritten, while this.Race is left as it is.
                adjustFile = true;
                returnValue |= DemographicEnum.race;
                }
            else if (this.Race != raceEnum)
                {
                // Same EMR race as when saved: the race confirmed earlier is restored and reported
                // as loaded.
                this.Race = raceEnum;
                returnValue |= DemographicEnum.race;
                }
            if (adjustFile)
                SaveTemporaryDemographics(loadFilePath, ~noLongerUsed, DefaultRace);
            return returnValue;

            // Returns the value to use: the current one, unless the file holds a value and the
            // current one is invalid. validationMethod checks the current property, never the
            // loaded value.
            object getLoadedDemographic(Func<bool> validationMethod, object currentDemographic, object loadedDemographic, DemographicEnum demographicType)
                {
                object demographic = currentDemographic;
                if (loadedDemographic != null)
                    {
                    if (validationMethod())
                        {
                        adjustFile = true;
                        noLongerUsed |= demographicType;
                        }
                    else
                        {
                        demographic = loadedDemographic;
                        returnValue |= demographicType;
                        }
                    }
                return demographic;
                }
            }

        /// <summary>
        /// Race is asked of every patient whose EMR race has no guaranteed mapping; the other
        /// demographics are asked when their current values are not valid (GetInvalid).
        /// </summary>
        public const DemographicEnum DemographicsNeededByAll = DemographicEnum.race;
        /// <summary>
        /// Exactly the four bits that GetInvalid can report; race is not among them and is added or
        /// removed separately in MakeValid.
        /// </summary>
        public const DemographicEnum DemographicsNeededForCurrentValues = DemographicEnum.height | DemographicEnum.weight | DemographicEnum.gender | DemographicEnum.dob;

        /// <summary>
        /// Used by GetInvalid and, as delegates, by LoadTemporaryDemographics; each checks only the
        /// current property value.
        /// </summary>
        protected bool IsHeightValid() { return this.Height > 0; }
        protected bool IsWeightValid() { return this.Weight > 0; }
        /// <summary>
        /// Other and Unknown both count as invalid, so they are always asked for.
        /// </summary>
        protected bool IsGenderValid() { return this.Gender == GenderEnum.Male || this.Gender == GenderEnum.Female; }
        /// <summary>
        /// An unset DateOfBirth holds DateTime.MinValue, the default of its backing field.
        /// </summary>
        protected bool IsDOBValid() { return this.DateOfBirth != DateTime.MinValue; }

        /// <summary>
        /// Example: Height 170, Weight 0, Gender Other and a set date of birth give weight |
        /// gender.
        /// </summary>
        protected DemographicEnum GetInvalid()
            {
            DemographicEnum invalidDemographics = DemographicEnum.None;
            if (!this.IsHeightValid())
                invalidDemographics |= DemographicEnum.height;
            if (!this.IsWeightValid())
                invalidDemographics |= DemographicEnum.weight;
            if (!this.IsGenderValid())
                invalidDemographics |= DemographicEnum.gender;
            if (!this.IsDOBValid())
                invalidDemographics |= DemographicEnum.dob;
            return invalidDemographics;
            }

        /// <summary>
        /// Creates a demographics form which displays the demographic information listed in the byte in the parameter.
        /// </summary>
        /// <param name="necessaryDemographics">The demographics which should be displayed on the form and return true when the DialogResult is OK.</param>
        protected virtual bool ShowDemographicsForm(DemographicEnum necessaryDemographics)
            {
            // The form receives this instance; the flags only choose which fields it shows.
            using (DetailsForm form = new DetailsForm(this))
                {
                if ((necessaryDemographics & DemographicEnum.race) != 0)
                    form.DoShowRace = true;
                if ((necessaryDemographics & DemographicEnum.height) != 0)
                    form.DoShowHeight = true;
                if ((necessaryDemographics & DemographicEnum.weight) != 0)
                    form.DoShowWeight = true;
                if ((necessaryDemographics & DemographicEnum.dob) != 0)
                    form.DoShowDOB = true;
                if ((necessaryDemographics & DemographicEnum.gender) != 0)
                    form.DoShowGender = true;
                // Any result other than OK, such as closing the window, shows the cancellation
                // message and returns false.
                if (form.ShowDialog() != DialogResult.OK)
                    {
                    Settings.ShowMessage("Test cancelled by user", "No test was attempted");
                    return false;
                    }
                return true;
                }
            }

        /// <summary>
        /// Makes sure the demographics needed for a test are confirmed. The set to ask for comes
        /// from the temporary file when that gives anything, and otherwise from GetInvalid, so a
        /// non-empty file result is used on its own. Race is then removed when DefaultRace has a
        /// guaranteed mapping (and set from it), or added otherwise. Returns false only when the
        /// user cancels the form.
        /// </summary>
        public bool MakeValid(string demographicFilePath, Enum DefaultRace, Dictionary<Enum, RaceEnum> guaranteedRacialMappings = null)
            {
            DemographicEnum demographicsToConfirm = DemographicEnum.None;

            if (demographicFilePath != null)
                demographicsToConfirm = this.LoadTemporaryDemographics(demographicFilePath, DefaultRace);

            if (demographicsToConfirm == DemographicEnum.None)
                demographicsToConfirm = GetInvalid();

            //Only ask for race when there isn't a guaranteed match.
            RaceEnum guaranteedRace;
            // Example: with a mapping from the EMR's race value to Caucasian, Race becomes
            // Caucasian and race is removed, so a file result of height | race shows only height.
            if (guaranteedRacialMappings != null && DefaultRace != null && guaranteedRacialMappings.TryGetValue(DefaultRace, out guaranteedRace))
                { 
                this.Race = guaranteedRace;
                demographicsToConfirm &= ~DemographicEnum.race;
                }
            else
                demographicsToConfirm |= DemographicEnum.race;

            // When there is nothing to confirm the dialog is skipped, and the file is still
            // rewritten below.
            if (demographicsToConfirm != DemographicEnum.None && !this.ShowDemographicsForm(demographicsToConfirm))
                return false;

            // Only the confirmed fields are saved with values, the rest as null; both race bytes
            // are always written.
            if (demographicFilePath != null)
                this.SaveTemporaryDemographics(demographicFilePath, demographicsToConfirm, DefaultRace);
            return true;
            }

        /// <summary>
        /// Versioned binary form of the demographics: a version byte 0, names, date-of-birth ticks,
        /// then nullable gender, height, weight, race, pack years and smoking status. Gender and
        /// race are converted by member name to SexEnum and NationalityEnum, and a name with no
        /// case-insensitive match is written as null.
        /// </summary>
        public byte[] Details
            {
            get
                {
                using (MemoryStream memoryStream = new MemoryStream())
                using (BlobWriter blobWriter = new BlobWriter(6, memoryStream, Encoding.UTF8, false))
                    {
                    // Version byte; the setter reads and discards it.
                    blobWriter.Write((byte)0);
                    blobWriter.Write(this.FirstName);
                    blobWriter.Write(this.LastName);
                    blobWriter.Write(this.DateOfBirth.Ticks);

                    SexEnum ByteGender;
                    SexEnum? bgender = null;
                    if (Enum.TryParse<SexEnum>(this.Gender.ToString(), true, out ByteGender))
                        bgender = ByteGender;

                    NationalityEnum ByteRace;
                    NationalityEnum? brace = null;
                    if (Enum.TryParse<NationalityEnum>(this.Race.ToString(), true, out ByteRace))
                        brace = ByteRace;

                    blobWriter.WriteNullable((byte?) bgender);
                    // Height, weight and pack years are passed as plain values, so none of them is
                    // written as null here, even when 0.
                    blobWriter.WriteNullable(this.Height);
                    blobWriter.WriteNullable(this.Weight);
                    blobWriter.WriteNullable((byte?) brace);
                    blobWriter.WriteNullable(this.PackYears);
                    blobWriter.WriteNullable((byte?) this.SmokingStatus);
                    return memoryStream.ToArray();
                    }
                }
            set
                {
                // Fields are read in the order the getter writes them.
                if (value == null)
                    throw new ArgumentNullException("value");

                using (MemoryStream memoryStream = new MemoryStream(value))
                using (BlobReader blobReader = new BlobReader(6, memoryStream, Encoding.UTF8, false))
                    {
                    // Version
                    blobReader.ReadByte();
                    this.FirstName = blobReader.ReadString();
                    this.LastName = blobReader.ReadString();
                    // Ticks are used as stored, and the DateOfBirth setter then drops any time
                    // part.
                    this.DateOfBirth = new DateTime(blobReader.ReadInt64());

                    GenderEnum gender;
                    SexEnum? genderObject;
                    RaceEnum raceEnum;
                    NationalityEnum? raceObject;

                    genderObject = (SexEnum?) blobReader.ReadNullableByte();
                    // Maps back by name: a null byte, or a SexEnum name with no GenderEnum member
                    // of the same name, gives Unknown. This parse is case-sensitive, unlike the
                    // one in the getter. Race below follows the same rule.
                    if (genderObject == null || !Enum.TryParse<GenderEnum>(genderObject.ToString(), out gender))
                        gender = GenderEnum.Unknown;
                    this.Gender = gender;
                    // A missing height or weight becomes 0, which the validity checks treat as
                    // invalid.
                    this.Height = blobReader.ReadNullableInt16().GetValueOrDefault();
                    this.Weight = blobReader.ReadNullableInt16().GetValueOrDefault();
                    raceObject = (NationalityEnum?) blobReader.ReadNullableByte();
                    if (raceObject == null || !Enum.TryParse<RaceEnum>(raceObject.ToString(), out raceEnum))
                        raceEnum = RaceEnum.Unknown;
                    this.Race = raceEnum;
                    this.PackYears = blobReader.ReadNullableInt32().GetValueOrDefault();
                    // Cast straight from the stored byte; null stays null.
                    this.SmokingStatus = (SmokingEnum?) blobReader.ReadNullableByte();
                    }
                }
            }

        /// <summary>
        /// Writes the encrypted file that LoadTemporaryDemographics reads. Height, weight, gender
        /// and date of birth get a value only when their bit is in demographicsToSave, and null
        /// otherwise; the EMR race byte and this.Race are always written. Example: height | race
        /// stores Height, three nulls, the EMR race byte and Race.
        /// </summary>
        public void SaveTemporaryDemographics(string filepath, DemographicEnum demographicsToSave, Enum emrRace)
            {
            if (filepath == null)
                throw new ArgumentNullException("filepath");

            short? heightOut = null;
            if ((demographicsToSave & DemographicEnum.height) != 0)
                heightOut = this.Height;
            short? weightOut = null;
            if ((demographicsToSave & DemographicEnum.weight) != 0)
                weightOut = this.Weight;
            byte? genderOut = null;
            if ((demographicsToSave & DemographicEnum.gender) != 0)
                genderOut = (byte)this.Gender;
            DateTime? dobOut = null;
            if ((demographicsToSave & DemographicEnum.dob) != 0)
                dobOut = this.DateOfBirth;
            byte raceOut = (byte)this.Race;
            // Same conversion as in LoadTemporaryDemographics, with byte.MaxValue when emrRace is
            // null, so the two methods agree on the stored byte.
            var byteRace = byte.MaxValue;
            if (emrRace != null)
                byteRace = (byte) Convert.ChangeType(Convert.ChangeType(emrRace, emrRace.GetTypeCode()), TypeCode.Byte);

            string directory = Path.GetDirectoryName(filepath);
            // A missing directory is created with Shared.DesiredDirectorySecurity.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory, Shared.DesiredDirectorySecurity);

            // An IOException while writing is caught and discarded, so the caller gets no signal
            // that the save failed.
            try
                {
                // FileMode.Create replaces any earlier file completely.
                using (FileStream saveStream = File.Open(filepath, FileMode.Create, FileAccess.Write))
                using (RijndaelManaged crypto = Misc.GetRijndael(Settings.GetKey(), (byte[])null))
                using (AESWriter outputWriter = AESWriter.CreateAESWriter(saveStream, crypto, null))
                    {
                    outputWriter.Write(heightOut, true);
                    outputWriter.Write(weightOut, true);
                    outputWriter.Write(genderOut, true);
                    outputWriter.Write(dobOut, true);
                    outputWriter.Write(byteRace);
                    outputWriter.Write(raceOut);
                    }
                }
            catch (IOException)
                {
                }
            }

        /// <summary>
        /// Resets the fields used by the demographics and XML code. Type, ID, names and dates are
        /// not touched, so on a new instance they keep their C# defaults. Files gets a new empty
        /// list, which WriteXml needs because it reads Files.Count directly.
        /// </summary>
        private void SetPropertiesToDefault()
            {
            this.IsScheduled = false;
            this.Gender = GenderEnum.Unknown;
            this.Race = RaceEnum.Unknown;
            this.SmokingStatus = null;
            this.PackYears = 0;
            this.Height = 0;
            this.Weight = 0;
            this.Files = new List<string>();
            }

        /// <summary>
        /// One field per line; EMRID shows as empty rather than null because of its getter, and a
        /// null ID prints as nothing.
        /// </summary>
        public override string ToString()
            {
            string[] lines = { "EMRID: " + this.EMRID, "First: " + this.FirstName,
            "Last: " + this.LastName, "DOB: " + this.DateOfBirth.ToString(), "Height: " + this.Height,
            "Weight: " + this.Weight, "Pack Years: " + this.PackYears, "Race: " + this.Race, "Gender: " + this.Gender,
            "Target Machine: " + this.TargetMachineID, "ID: " + this.ID, "Doctor: " + this.Doctor };
            return string.Join("\n", lines);
            }

        /// <summary>
        /// Sets the defaults, then stores the given hash array itself as IdentityHash; Clone passes
        /// the same array to its copy.
        /// </summary>
        public ScheduledTest(byte[] identityHash)
            {
            if (identityHash == null)
                throw new ArgumentNullException("identityHash");

            this.SetPropertiesToDefault();
            this.IdentityHash = identityHash;
            }

        /// <summary>
        /// The hash is computed by Shared.GenerateIdentityHash from the arguments as given; the
        /// properties are set afterwards, with DateOfBirth losing any time part.
        /// </summary>
        public ScheduledTest(string firstName, string lastName, DateTime dob)
            : this(Shared.GenerateIdentityHash(firstName, lastName, dob))
            {
            this.FirstName = firstName;
            this.LastName = lastName;
            this.DateOfBirth = dob;
            }

        /// <summary>
        /// Loads this class from an xml file at xmlPath.
        /// </summary>
        /// <param name="xmlPath">The path of the file to load.
        /// </param>
        public ScheduledTest(string xmlPath)
            {
            // Defaults are set first, then the file is read through a reader that validates it
            // against the schema held in Resources.CommandXsd.
            this.SetPropertiesToDefault();
            XmlSchemaSet schemas = new XmlSchemaSet();
            using (StringReader sReader = new StringReader(Resources.CommandXsd))
            using (XmlReader reader = XmlReader.Create(sReader))
                {
                schemas.Add("http://valrarix.com/ScheduledTest", reader);
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas = schemas;
                // Any validation event reports the exception and ends the whole process with exit
                // code 1, so an invalid file never returns control to the caller.
                settings.ValidationEventHandler += new ValidationEventHandler((s, e) =>
                    {
                    Shared.ReportError(e.Exception, false);
                    System.Environment.Exit(1);
                    });
                // IdentityHash is passed by ref, which a constructor may do with a readonly field,
                // so the identityHash attribute sets it; without that attribute it stays null.
                using (XmlReader validatingReader = XmlReader.Create(xmlPath, settings))
                    this.ReadXml(validatingReader, ref this.IdentityHash);
                }
            }

        /// <summary>
        /// Generates an xml file at the path specified containing data about the scheduled test in valid XML
        /// </summary>
        /// <param name="xmlPath">specifies the filepath at wich to create the XML file</param>
        public void SaveXml(string xmlPath)
            {
            // XmlWriter.Create overwrites any existing file at xmlPath; the content comes from
            // WriteXml.
            using (XmlWriter writer = XmlWriter.Create(xmlPath))
                {
                this.WriteXml(writer);
                }
            }

        /// <summary>
        /// Sort order: unarchived before archived, then last name and first name compared in lower
        /// case, then the later date of birth first and the later DateComplete first, since rhs and
        /// lhs are swapped in those two comparisons. Example: two tests with equal names put the
        /// younger patient first. Names must not be null, and DateComplete must be set on both when
        /// everything else ties.
        /// </summary>
        public static int CompareByName(ScheduledTest lhs, ScheduledTest rhs)
            {
            if (lhs.IsArchived != rhs.IsArchived)
                {
                if (!lhs.IsArchived)
                    return -1;
                return 1;
                }
            int result = string.Compare(lhs.LastName.ToLower(), rhs.LastName.ToLower());
            if (result == 0)
                result = string.Compare(lhs.FirstName.ToLower(), rhs.FirstName.ToLower());
            if (result == 0)
                result = DateTime.Compare(rhs.DateOfBirth, lhs.DateOfBirth);
            if (result == 0)
                result = DateTime.Compare((DateTime)rhs.DateComplete, (DateTime)lhs.DateComplete);
            return result;
            }

        /// <summary>
        /// Writes this object into an XML file specified by the XmlWriter.
        /// </summary>
        /// <param name="writeToMe">An XmlWriter object with which to write data about this ScheduledTest</param>
        public void WriteXml(XmlWriter writeToMe)
            {
            // Writes one ScheduledTest element. Type, names, dob (yyyy-MM-dd), height, weight and
            // the Base64 identity hash are always written; other attributes only when set. Both
            // dates are written as tick counts, which ReadXml reads back with Kind Utc.
            writeToMe.WriteStartDocument();
            writeToMe.WriteStartElement("ScheduledTest", "http://valrarix.com");

            writeToMe.WriteAttributeString("type", Type.ToString());
            writeToMe.WriteAttributeString("firstName", this.FirstName);
            writeToMe.WriteAttributeString("lastName", this.LastName);
            writeToMe.WriteAttributeString("dob", this.DateOfBirth.ToString("yyyy-MM-dd"));
            writeToMe.WriteAttributeString("height", this.Height.ToString());
            writeToMe.WriteAttributeString("weight", this.Weight.ToString());
            // Convert.ToBase64String throws on a null IdentityHash, as after loading a file
            // without that attribute.
            writeToMe.WriteAttributeString("identityHash", Convert.ToBase64String(this.IdentityHash));

            if (this.Gender != GenderEnum.Unknown)
                writeToMe.WriteAttributeString("gender", this.Gender.ToString());
            if (this.Race != RaceEnum.Unknown)
                writeToMe.WriteAttributeString("race", this.Race.ToString());
            if (this.SmokingStatus != null)
                writeToMe.WriteAttributeString("smokingStatus", this.SmokingStatus.ToString());
            if (this.PackYears > 0)
                writeToMe.WriteAttributeString("packYears", this.PackYears.ToString());
            if (this.IsScheduled == true)
                writeToMe.WriteAttributeString("isScheduled", "true");
            if (this.ID != null)
                writeToMe.WriteAttributeString("id", this.ID.Value.ToString());
            // Comparing with string.Empty is enough because the EMRID getter never returns null.
            if (this.EMRID != string.Empty)
                writeToMe.WriteAttributeString("emrid", this.EMRID);
            if (this.DateComplete != null)
                writeToMe.WriteAttributeString("dateComplete", this.DateComplete.Value.Ticks.ToString());
            if (this.DateUploaded != null)
                writeToMe.WriteAttributeString("dateUploaded", this.DateUploaded.Value.Ticks.ToString());
            if (!string.IsNullOrEmpty(this.TargetMachineID))
                writeToMe.WriteAttributeString("targetMachine", this.TargetMachineID);
            if (this.Comments != null && this.Comments.Length > 0)
                writeToMe.WriteElementString("Comments", this.Comments);

            // The Files wrapper is opened and closed only when there is at least one entry, so an
            // empty list writes no element at all.
            if (this.Files.Count > 0)
                writeToMe.WriteStartElement("Files");
            for (int i = 0; i < this.Files.Count; ++i)
                {
                writeToMe.WriteStartElement("File");
                writeToMe.WriteString(this.Files[i]);
                writeToMe.WriteEndElement();
                }
            if (this.Files.Count > 0)
                writeToMe.WriteEndElement();
            writeToMe.WriteEndElement();

            writeToMe.WriteEndDocument();
            }

        /// <summary>
        /// Reads scheduled test data from an XML file based on the data in the XmlReader.
        /// </summary>
        /// <param name="readFromMe">An XmlReader already initialized to read a valid scheduled test file</param>
        private void ReadXml(XmlReader readFromMe, ref byte[] identityHash)
            {
            this.Files = new List<string>();
            // skipRead keeps the loop from calling Read when the reader already stands on an
            // unread node. After a Comments or File start tag the next node is read to get its
            // text; if it is not text, for example an empty element's end or a nested tag, the
            // next pass must examine that node rather than skip past it.
            bool skipRead = false;
            this.SetPropertiesToDefault();
            while (skipRead || readFromMe.Read())
                {
                skipRead = false;
                if (readFromMe.NodeType == XmlNodeType.Element)
                    {
                    if (readFromMe.LocalName.Equals("Comments"))
                        {
                        readFromMe.Read();
                        if (readFromMe.NodeType == XmlNodeType.Text)
                            {
                            this.Comments = readFromMe.Value;
                            }
                        else
                            {
                            Shared.LoggingNote(1, false, "Comments alert: Text node expected, got {0}", readFromMe.NodeType);
                            skipRead = true;
                            }
                        }
                    else if (readFromMe.LocalName.Equals("File"))
                        {
                        readFromMe.Read();
                        if (readFromMe.NodeType == XmlNodeType.Text)
                            {
                            // A path already in Files is logged and dropped, so Files holds no
                            // duplicates.
                            if (this.Files.Contains(readFromMe.Value))
                                Shared.LoggingNote(1, "ReadXml: Attempt to add duplicate file to Files");
                            else
                                this.Files.Add(readFromMe.Value);
                            }
                        else
                            {
                            Shared.LoggingNote(1, false, "File alert: Text node expected, got {0}", readFromMe.NodeType);
                            skipRead = true;
                            }
                        }
                    else if (readFromMe.LocalName.Equals("ScheduledTest"))
                        {
                        // Attributes of the root element are matched by local name; unknown ones
                        // are ignored, and a malformed number or enum name throws from its Parse
                        // call.
                        while (readFromMe.MoveToNextAttribute())
                            {
                            // type, gender, race and smokingStatus must be exact member names
                            // (this Enum.Parse is case-sensitive); dateComplete and dateUploaded
                            // are tick counts given Kind Utc; dob goes through DateTime.Parse with
                            // the current culture and then the date-only setter.
                            if (readFromMe.LocalName.Equals("type"))
                                this.Type = (TypeEnum)Enum.Parse(typeof(TypeEnum), readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("id"))
                                this.ID = long.Parse(readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("emrid"))
                                this.EMRID = readFromMe.Value;
                            else if (readFromMe.LocalName.Equals("firstName"))
                                this.FirstName = readFromMe.Value;
                            else if (readFromMe.LocalName.Equals("lastName"))
                                this.LastName = readFromMe.Value;
                            else if (readFromMe.LocalName.Equals("dob"))
                                this.DateOfBirth = DateTime.Parse(readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("height"))
                                this.Height = short.Parse(readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("weight"))
                                this.Weight = short.Parse(readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("gender"))
                                this.Gender = (GenderEnum)Enum.Parse(typeof(GenderEnum), readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("race"))
                                this.Race = (RaceEnum)Enum.Parse(typeof(RaceEnum), readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("smokingStatus"))
                                this.SmokingStatus = (SmokingEnum)Enum.Parse(typeof(SmokingEnum), readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("packYears"))
                                this.PackYears = int.Parse(readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("dateComplete"))
                                this.DateComplete = new DateTime(long.Parse(readFromMe.Value), DateTimeKind.Utc);
                            else if (readFromMe.LocalName.Equals("dateUploaded"))
                                this.DateUploaded = new DateTime(long.Parse(readFromMe.Value), DateTimeKind.Utc);
                            else if (readFromMe.LocalName.Equals("isScheduled"))
                                this.IsScheduled = bool.Parse(readFromMe.Value);
                            else if (readFromMe.LocalName.Equals("targetMachine"))
                                this.TargetMachineID = readFromMe.Value;
                            else if (readFromMe.LocalName.Equals("identityHash"))
                                identityHash = Convert.FromBase64String(readFromMe.Value);
                            }
                        // Moves the reader from the last attribute back to the element, so the
                        // next Read continues with its children.
                        readFromMe.MoveToElement();
                        }
                    }
                }
            }

        /// <summary>
        /// Calls ConcludeTest2 in cancel mode: no DateComplete or DateUploaded checks, and the
        /// patient ID, identity hash and both dates are sent as DBNull.
        /// </summary>
        public void CancelTest()
            {
            this._ConcludeTest(null, true);
            }

        public void Unlock()
            {
            if (this.ID == null)
                throw new InvalidOperationException("Unlock cannot be run when ID is null");
            if (Settings.SiteID == null || Cloud.HashKey == null)
                throw new InvalidOperationException("Unlock cannot be run unless user is logged in");
            if (this.DateComplete == null)
                throw new InvalidOperationException("Unlock can only be run on a complete test");

            var argUser = new CloudSql.CloudSqlParameter("@Username", CloudSql.CloudSqlDbType.Str, 20) { Value = Settings.SiteID };
            var argHash = new CloudSql.CloudSqlParameter("@HashKey", CloudSql.CloudSqlDbType.Blob, 64) { Value = Cloud.HashKey };
            var argUserId = new CloudSql.CloudSqlParameter("@PatientID", CloudSql.CloudSqlDbType.Int8, 8) { Value = this.ID.Value };
            var argTestDate = new CloudSql.CloudSqlParameter("@TestDate", CloudSql.CloudSqlDbType.Int8, 8) { Value = this.DateComplete.Value.Ticks };
            var argSuccess = new CloudSql.CloudSqlParameter("@Success", CloudSql.CloudSqlDbType.Int1, 8) { Direction = System.Data.ParameterDirection.Output, Value = 0 };
            CloudSqlMisc.OpenNonQuery("SimpleUnlockTest", null, argUser, argHash, argUserId, argTestDate, argSuccess);

            Shared.LoggingNote(2, string.Format("ScheduledTest.Unlock - Patient ID: {0}; test date: {1}; success: {2}", this.ID, this.DateComplete.Value, argSuccess.Value));
            }

        /// <summary>
        /// likeTest, when given, supplies the EMR software, EMR ID and identity hash sent as the
        /// EMR fields in place of this test's own.
        /// </summary>
        public void ConcludeTest(ScheduledTest likeTest = null)
            {
            Shared.LoggingNote(3, "ConcludeTest starts");
            if (this.DateComplete == null)
                throw new InvalidOperationException("DateComplete is null in ScheduledTest");
            if (this.DateUploaded == null)
                throw new InvalidOperationException("DateUploaded is null in ScheduledTest");

            this._ConcludeTest(likeTest, false);

            Shared.LoggingNote(3, "ConcludeTest ends");
            }

        /// <summary>
        /// Builds the ConcludeTest2 call shared by ConcludeTest and CancelTest; the site ID, hash
        /// key, test type and EMR fields are sent in both modes.
        /// </summary>
        private void _ConcludeTest(ScheduledTest templateTest, bool doCancel)
            {
            var argUser = new CloudSql.CloudSqlParameter("@Username", CloudSql.CloudSqlDbType.Str, 20);
            var argHash = new CloudSql.CloudSqlParameter("@HashKey", CloudSql.CloudSqlDbType.Blob, 64);
            var argUserId = new CloudSql.CloudSqlParameter("@PatientID", CloudSql.CloudSqlDbType.Int8, 8);
            var argTestDate = new CloudSql.CloudSqlParameter("@TestDate", CloudSql.CloudSqlDbType.Int8, 8);
            var argTestType = new CloudSql.CloudSqlParameter("@TestType", CloudSql.CloudSqlDbType.Str, 10);
            var argDateTestUploaded = new CloudSql.CloudSqlParameter("@DateTestUploaded", CloudSql.CloudSqlDbType.Int8, 8);
            var argPHI = new CloudSql.CloudSqlParameter("@IdentityHash", CloudSql.CloudSqlDbType.Blob, 64);
            var argEMRSoftware = new CloudSql.CloudSqlParameter("@EMRSoftware", CloudSql.CloudSqlDbType.Str, 20);
            var argEMRID = new CloudSql.CloudSqlParameter("@EMRID", CloudSql.CloudSqlDbType.Str, 25);
            var argEMRIdentityHash = new CloudSql.CloudSqlParameter("@EMRIdentityHash", CloudSql.CloudSqlDbType.Blob, 64);

            argUser.Value = Settings.SiteID;
            argHash.Value = Cloud.HashKey;
            argUserId.Value = doCancel ? DBNull.Value : (object)this.ID;
            argPHI.Value = doCancel ? DBNull.Value : (object)this.IdentityHash;
            // Dates go as ticks, and a null date becomes DBNull even outside cancel mode.
            argTestDate.Value = doCancel || this.DateComplete == null ? DBNull.Value : (object)this.DateComplete.Value.Ticks;
            argDateTestUploaded.Value = doCancel || this.DateUploaded == null ? DBNull.Value : (object)this.DateUploaded.Value.Ticks;
            argTestType.Value = this.Type.ToString();

            // A template test takes priority over this test's own EMR details. Without a template
            // and without an EMR ID, nulls are sent for the EMR fields.
            if (templateTest == null && string.IsNullOrEmpty(this.EMRID))
                argEMRSoftware.Value = argEMRID.Value = argEMRIdentityHash.Value = DBNull.Value;
            else if (templateTest != null)
                {
                // The template's identity hash goes into @EMRIdentityHash, while @IdentityHash
                // still carries this test's own hash.
                argEMRSoftware.Value = templateTest.EMR;
                argEMRID.Value = templateTest.EMRID;
                argEMRIdentityHash.Value = templateTest.IdentityHash;
                }
            else
                {
                argEMRSoftware.Value = this.EMR;
                argEMRID.Value = this.EMRID;
                argEMRIdentityHash.Value = this.IdentityHash;
                }
            CloudSqlMisc.OpenNonQuery("ConcludeTest2", null, argUser, argHash, argEMRSoftware, argEMRID, argEMRIdentityHash, argUserId, argPHI, argTestDate, argDateTestUploaded, argTestType);
            }

        /// <summary>
        /// Copies demographics, identifiers, DateComplete, Type and DeviceSoftware into a new
        /// instance that shares the same IdentityHash array. Comments, Files (a new empty list),
        /// Offset, Doctor, User, TargetMachineID, IsScheduled, DateUploaded, IsArchived,
        /// HasSpiroPostTests and the spirometry cache are not copied.
        /// </summary>
        public object Clone()
            {
            var clone = new ScheduledTest(this.IdentityHash)
                {
                FirstName = this.FirstName,
                LastName = this.LastName,
                DateOfBirth = this.DateOfBirth,
                Gender = this.Gender,
                Race = this.Race,
                Height = this.Height,
                Weight = this.Weight,
                PackYears = this.PackYears,
                SmokingStatus = this.SmokingStatus,
                EMRID = this.EMRID,
                EMR = this.EMR,
                ID = this.ID,
                DateComplete = this.DateComplete,
                Type = this.Type,
                DeviceSoftware = this.DeviceSoftware,
                };
            return clone;
            }

        /// <summary>
        /// HL7 administrative sex codes; Unknown and any value not listed give U.
        /// </summary>
        static string GetHL7Gender(GenderEnum gender)
            {
            switch (gender)
                {
                case GenderEnum.Female:
                    return "F";
                case GenderEnum.Male:
                    return "M";
                case GenderEnum.Other:
                    return "O";
                default:
                    return "U";
                }
            }

        /// <summary>
        /// Joins the current ticks, the test date ticks and the EMR ID with hyphens, so ticks 5000
        /// and 4000 with EMR ID 12345 give 5000-4000-12345.
        /// </summary>
        static string _WriteHL7_CreateMessageID(long nowTicks, long testDateTicks, string emrID)
            {
            return nowTicks.ToString() + "-" + testDateTicks.ToString() + "-" + emrID;
            }

        /// <summary>
        /// Writes the MSH, PID, OBR and first OBX segments of one result message; WriteHL7 adds an
        /// OBX import segment after these when a file is attached.
        /// </summary>
        void _WriteHL7(StreamWriter hl7Writer, long dateTimeTicks, string description)
            {
            if (string.IsNullOrEmpty(this.EMRID) && !this.ID.HasValue)
                throw new InvalidOperationException("Expects scheduled test to have a either a non-null ID or a non-null EMRID.");
            if (!this.DateComplete.HasValue)
                throw new InvalidOperationException("Expects scheduled test to have a non-null DateComplete.");

            // HL7 v2 separates segments with a carriage return, so each WriteLine ends a segment
            // with \r alone.
            hl7Writer.NewLine = "\r";
            string messageID;
            // With no EMR ID, the cloud ID prefixed with "VALRARIX" takes its place in the message
            // ID.
            if (string.IsNullOrEmpty(this.EMRID) && this.ID.HasValue)
                messageID = _WriteHL7_CreateMessageID(dateTimeTicks, this.DateComplete.Value.Ticks, "VALRARIX" + this.ID.Value.ToString());
            else
                messageID = _WriteHL7_CreateMessageID(dateTimeTicks, this.DateComplete.Value.Ticks, this.EMRID);
            // The observation time is DateComplete shifted by Offset minutes when an Offset is
            // known, otherwise converted with this machine's time zone, as in LocalDateComplete.
            string dateComplete;
            if (!this.Offset.HasValue)
                dateComplete = HL7Interface.GetHL7DateTime(this.DateComplete.Value.ToLocalTime());
            else
                dateComplete = HL7Interface.GetHL7DateTime(this.DateComplete.Value, this.Offset.Value);

            // MSH carries the encoding characters ^~\&, a fixed sending-facility string, the
            // current local time, message type ORU^R01, the message ID, processing ID P and
            // version 2.3.
            hl7Writer.WriteLine("MSH|^~\\&||VALRARIX|||" + HL7Interface.GetHL7DateTime(DateTime.Now) + "||ORU^R01|" + messageID + "|P|2.3|");
            // PID-5 holds Last^First, PID-7 the date of birth and PID-8 the sex code from
            // GetHL7Gender.
            hl7Writer.WriteLine("PID|1||||" + this.LastName + "^" + this.FirstName + "||" + HL7Interface.GetHL7Date(this.DateOfBirth) + "|" + GetHL7Gender(this.Gender) + "||||||");
            // OBR-4 combines the message ID and test type, and OBR-7 holds the observation time.
            // The line is left open so the doctor can be written into OBR-16 before the segment is
            // finished.
            hl7Writer.Write(string.Format("OBR|1|||{0}-OBR1^{1} test available|||{2}|||||||||",
                messageID, this.Type, dateComplete));
            if (this.Doctor != null)
                hl7Writer.Write(HL7Interface.GetHL7XCN(this.Doctor));
            // Nine more separators reach OBR-25, the result status, which is set to F (final).
            hl7Writer.WriteLine("|||||||||F|");

            // OBX set ID 1 carries the description text with DateComplete as its time.
            HL7Interface.WriteOBXMessage(hl7Writer, 1, description, this.DateComplete.Value);
            }

        /// <summary>
        /// The file name is the Base64 of the patient identity SHA-1 and of the 8 little-endian
        /// tick bytes, with '/' replaced by '_' because it cannot appear in a file name; '+' and
        /// '=' are kept. Each message gets a different tick value, so names differ.
        /// </summary>
        string _GetHL7Path(string directoryPath, long dateTimeTicks)
            {
            return Path.Combine(directoryPath, Convert.ToBase64String(PatientIdentitySHA1).Replace('/', '_')
                    + "." + Convert.ToBase64String(LittleEndianBitConverter.GetBytes(dateTimeTicks)).Replace('/', '_')
                    + ".hl7");
            }

        /// <summary>
        /// Writes one .hl7 file per attachable PDF in Files, or a single file without an attachment
        /// when there is none. Before anything is written, the directory must exist, description
        /// must contain non-whitespace text, DateComplete must be set, and EMRID or ID must be
        /// present.
        /// </summary>
        public void WriteHL7(string hl7Directory, string description)
            {
            if (hl7Directory == null)
                throw new ArgumentNullException("hl7Directory");
            if (!Directory.Exists(hl7Directory))
                throw new InvalidOperationException("The parameter hl7Directory must refer to an existing directory");
            if (description == null)
                throw new ArgumentNullException("description");
            if (string.IsNullOrWhiteSpace(description))
                throw new ArgumentException("Must have non-whitespace content", "description");
            if (!this.DateComplete.HasValue)
                throw new InvalidOperationException("Expects scheduled test to have a non-null DateComplete.");
            if (string.IsNullOrEmpty(this.EMRID) && !this.ID.HasValue)
                throw new InvalidOperationException("Expects scheduled test to have a either a non-null ID or a non-null EMRID.");

            var files = new List<string>();
            if (this.Files != null)
                {
                // Kept only when the entry is not null, ends in .pdf (case-insensitive), exists
                // and is at most 3355443 bytes, which is 3.2 × 1,048,576 rounded down. Skipped
                // non-PDF entries are not logged.
                foreach (string file in this.Files)
                    {
                    if (file == null)
                        Shared.LoggingNote(2, "WriteHL7: Files element is null; skip");
                    else if (!file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        { }     // only pdf files are attached
                    else if (!File.Exists(file))
                        Shared.LoggingNote(2, "WriteHL7: Files element file doesn't exist; skip");
                    else if (new FileInfo(file).Length > 3355443L)
                        Shared.LoggingNote(2, "WriteHL7: Files element file > 3.2MB; skip");
                    else
                        files.Add(file);
                    }
                }

            // A null placeholder makes the loop below run once and write a message without an
            // attachment; otherwise the description gains a sentence noting the attachment.
            if (files.Count == 0)
                    files.Add(null);
            else
                description += "  A copy of this test is also attached to this HL7 message.";

            // One base tick value is taken, and file i uses startTicks + i for both its message ID
            // and its file name, so messages from one call never share a name or an ID.
            long startTicks = DateTime.UtcNow.Ticks;
            for (int i = 0; i < files.Count; ++i)
                {
                using (StreamWriter hl7Writer = new StreamWriter(_GetHL7Path(hl7Directory, startTicks + i)))
                    {
                    string file = files[i];
                    if (file != null)
                        Shared.LoggingNote(3, "Writing {0} to HL7", Path.GetFileName(file));
                    _WriteHL7(hl7Writer, startTicks + i, description);
                    if (file == null)
                        continue;

                    // Existence is checked again because the file may have been removed since the
                    // filter ran.
                    if (!File.Exists(file))
                        throw new FileNotFoundException("The file to import couldn't be found", Path.GetFileName(file));

                    // The extension without its dot, such as pdf, becomes the OBX data format, and
                    // its upper-case form appears in the display text.
                    String fileFormat = Path.GetExtension(file).TrimStart('.');
                    using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                        {
                        HL7Interface.WriteOBXImport(hl7Writer, 2, fileFormat, "Display segment as " + fileFormat.ToUpper(), DateComplete.Value, fileStream);
                        }
                    }
                }
            }
        }
    }
