/*
 * Holds one patient's demographics and spirometry tests so they can move between SpiroXML2 files
 * and PatientInfo objects. The file constructor reads an XML document and walks fixed E-element
 * paths to fill the patient fields, the session time and one test per signal record. WriteNewStudy
 * goes the other way, filling a resource template with the patient fields. PopulateFrom and CopyTo
 * convert to and from PatientInfo by matching enum names, and pass IDs through the DeviceSoftware
 * ID mapping when one is given. Setting Race can also set Predictor, and the two predictor
 * dictionaries translate between Predictor values and the numeric codes the files carry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using BobsMethods;
using DeviceInterfaces;
using MireTro.Properties;


namespace MireTro
{
    /// <summary>
    /// Spirometry test that also carries the serial number taken from its InstrumentInfo element;
    /// the extra-details blob stores it after one leading zero byte.
    /// </summary>
    public class SpiroXML2SpirometryTest : SpirometryTest
    {
        public string DeviceSerialNumber;
        /// <summary>
        /// A null serial yields a null blob, which SetExtraDetails turns back into a null serial.
        /// </summary>
        public override byte[] GetExtraDetails()
        {
            if (DeviceSerialNumber == null) return null;
            using (var ms = new MemoryStream())
            using (BlobWriter Writer = new BlobWriter(0, ms, Encoding.UTF8, false))
            {
                Writer.Write((byte)0); //skip allotting bytes if you're adding or removing vars
                Writer.Write(DeviceSerialNumber);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads fields in the order GetExtraDetails writes them: the leading byte is consumed and
        /// discarded before the string, so the two methods must change together.
        /// </summary>
        public override void SetExtraDetails(byte[] details)
        {
            if (details == null)
            {
                DeviceSerialNumber = null;
                return;
            }
            using (var memoryStream = new MemoryStream(details))
            using (var readerWriter = new BlobReader(0, memoryStream, Encoding.UTF8, false))
            {
                readerWriter.ReadByte();
                DeviceSerialNumber = readerWriter.ReadString();
            }
        }
    }
    public class SpiroXML2
    {
        /// <summary>
        /// Captures the run of word characters after DeviceFullSerial=; when nothing matches, group
        /// 1 is empty and the test gets an empty serial rather than null.
        /// </summary>
        private static readonly Regex DeviceIDRegex = new Regex(@"DeviceFullSerial=(\w+)");

        /// <summary>
        /// The file path this was loaded from or saved to, or null if not applicable.
        /// </summary>
        public string FilePath;

        public enum SexEnum
        {
            Female = 0, Male = 1, Unknown = 2
        }

        public enum SmokerStatusEnum
        {
            Yes = 0, No = 1, Unknown = 2, Quit = 3
        }

        public enum PredictorEnum
        {
            None = 0,
            GLI2012AfricanAmerican = 1,
            GLI2012Caucasian = 2,
            GLI2012NorthEastAsian = 3,
            GLI2012SouthEastAsian = 4,
            GLI2012OtherOrMixed = 5
        };

        public SexEnum Gender = SexEnum.Unknown;
        public string ID;
        public string FirstName;
        public string LastName;
        public string Comment;
        public float Height = 0;
        public float Weight = 0;
        public DateTime BirthDate;
        /// <summary>
        /// Holds the SessionTimeUTC value from the file; TestDateTime starts from it and may be
        /// lowered by earlier test start times.
        /// </summary>
        public DateTime FlawedSessionDateTime = new DateTime(0, DateTimeKind.Utc);
        /// <summary>
        /// Zero ticks equals DateTime.MinValue under == whatever the Kind, which is how parsing and
        /// ToString tell that no time has been set.
        /// </summary>
        public DateTime TestDateTime = new DateTime(0, DateTimeKind.Utc);
        public PredictorEnum Predictor = PredictorEnum.None;
        private NationalityEnum _Race = NationalityEnum.Unknown;
        public SmokerStatusEnum SmokerStatus = SmokerStatusEnum.Unknown;
        public List<SpirometryTest> SpirometryTests = new List<SpirometryTest>();

        /// <summary>
        /// Setting a known race derives Predictor only while Predictor is still None, so an
        /// explicit predictor is never overwritten, and Unknown leaves Predictor untouched. For
        /// example, MexicanAmerican maps to GLI2012Caucasian, while Hispanic has no case and falls
        /// to GLI2012OtherOrMixed.
        /// </summary>
        public NationalityEnum Race
        {
            get
            {
                return _Race;
            }
            set
            {
                _Race = value;
                if (_Race != NationalityEnum.Unknown)
                {
                    if (Predictor == PredictorEnum.None)
                    {
                        switch (value)
                        {
                            case NationalityEnum.AfricanAmerican:
                                Predictor = PredictorEnum.GLI2012AfricanAmerican;
                                break;
                            case NationalityEnum.Caucasian:
                                Predictor = PredictorEnum.GLI2012Caucasian;
                                break;
                            case NationalityEnum.MexicanAmerican:
                                Predictor = PredictorEnum.GLI2012Caucasian;
                                break;
                            case NationalityEnum.NorthEastAsian:
                                Predictor = PredictorEnum.GLI2012NorthEastAsian;
                                break;
                            case NationalityEnum.SouthEastAsian:
                                Predictor = PredictorEnum.GLI2012SouthEastAsian;
                                break;
                            case NationalityEnum.HongKongChinese:
                                Predictor = PredictorEnum.GLI2012SouthEastAsian;
                                break;
                            case NationalityEnum.Asian:
                                Predictor = PredictorEnum.GLI2012SouthEastAsian;
                                break;
                            default:
                                Predictor = PredictorEnum.GLI2012OtherOrMixed;
                                break;
                        }
                    }
                }
            }
        }
        #region Enums

        public enum NationalityEnum
        {
            Unknown = 0,
            AfricanAmerican = 1,
            Asian = 2,
            Caucasian = 3,
            Hispanic = 4,
            HongKongChinese = 5,
            JapaneseAmerican = 6,
            Polynesian = 7,
            NorthIndianOrParkstani = 8,
            SouthIndian = 9,
            AfricanDescent = 10,
            Japanese = 11,
            MexicanAmerican = 12,
            NorthEastAsian = 13,
            SouthEastAsian = 14,
            OtherOrMixed = 15,
        }
        #endregion

        /// <summary>
        /// NDJ is Nul Jeden i.a. 0,1 = 20121, 1,1 = 20123 , 2,1 = 201213 , 3,1 = 201214 , 4,1 = 201215.
        /// </summary>
        private static readonly Dictionary<PredictorEnum, int> indexPredictorCodeOut = new Dictionary<PredictorEnum, int>()
    {
        { PredictorEnum.GLI2012AfricanAmerican, 20121 },
        { PredictorEnum.GLI2012Caucasian, 20123 },
        { PredictorEnum.GLI2012NorthEastAsian, 201213 },
        { PredictorEnum.GLI2012SouthEastAsian, 201214 },
        { PredictorEnum.GLI2012OtherOrMixed, 201215 },
    };

        /// <summary>
        /// Reverse of indexPredictorCodeOut, used to turn RefSetID codes read from a file back into
        /// Predictor values.
        /// </summary>
        private static readonly Dictionary<int, PredictorEnum> indexPredictorCodeIn;
        /// <summary>
        /// Builds the reverse map once; Add would throw when the type loads if two predictors
        /// shared a code.
        /// </summary>
        static SpiroXML2()
        {
            indexPredictorCodeIn = new Dictionary<int, PredictorEnum>();
            foreach (var kvp in indexPredictorCodeOut)
            {
                indexPredictorCodeIn.Add(kvp.Value, kvp.Key);
            }
        }

        /// <summary>
        /// Loads the patient from a file, retrying while the file cannot yet be opened or read.
        /// </summary>
        public SpiroXML2(string filePath)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (System.IO.FileStream inny = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        PopulateFromStream(inny);
                        // Set only after parsing finishes, so a failed load never records the
                        // path.
                        FilePath = filePath;
                    }
                    break;
                }
                catch (IOException e)
                {
                    // Only the low 16 bits of HResult are compared. With the limit of 20 attempts
                    // there are at most 19 sleeps of 500 ms, about 9.5 seconds, before the
                    // exception is rethrown; any other IOException is rethrown at once.
                    if (attempt < 20 && ((e.HResult & 0xFFFF) == 32 || (e.HResult & 0xFFFF) == 33))
                        System.Threading.Thread.Sleep(500);
                    else
                        throw;
                }
            }
            
        }
        /// <summary>
        /// Builds the object from patient data alone; no tests or file path are set.
        /// </summary>
        public SpiroXML2(PatientInfo createFrom, DeviceSoftware software)
        {
            PopulateFrom(createFrom, software);
        }

        /// <summary>
        /// Gender and Race are matched by enum name, case-insensitively, so a name absent from the
        /// DeviceInterfaces enums cannot be transferred.
        /// </summary>
        public void CopyTo(PatientInfo copyTo, DeviceSoftware software)
        {
            if (software != null)
                copyTo.ID = software.PatientIDFromMedicalSoftware(ID);
            else
                copyTo.ID = ID;
            copyTo.LastName = LastName;
            copyTo.FirstName = FirstName;
            copyTo.BirthDate = BirthDate;
            copyTo.Height = Height;
            copyTo.WeightKG = Weight;
            // Cleared first so that a failed name match leaves Gender null instead of a stale
            // value.
            copyTo.Gender = null;
            DeviceInterfaces.SexEnum sex;
            if (Enum.TryParse(Gender.ToString(), true, out sex))
                copyTo.Gender = sex;

            // Unknown becomes null; a name that fails to parse leaves copyTo.Race as it was.
            if (Race == NationalityEnum.Unknown)
                copyTo.Race = null;
            else if (Enum.TryParse(Race.ToString(), true, out DeviceInterfaces.NationalityEnum race))
                copyTo.Race = race;
        }

        public PatientInfo ConvertToPatient(DeviceSoftware software)
        {
            var retval = new PatientInfo();
            CopyTo(retval, software);
            return retval;
        }

        /// <summary>
        /// Mirror of CopyTo: resets Gender, SmokerStatus and Race to Unknown, then fills in
        /// whatever the source provides.
        /// </summary>
        public void PopulateFrom(PatientInfo copyFrom, DeviceSoftware software)
        {
            Diagnostic.Log("SpiroXML2.PopulateFrom");
            Gender = SexEnum.Unknown;
            // A null Gender on the source formats as an empty string, fails TryParse and keeps
            // Unknown.
            if (Enum.TryParse(copyFrom.Gender.ToString(), true, out SexEnum gender))
                Gender = gender;
            // The ID passes through the software's mapping toward the medical software, the
            // reverse direction of the mapping in CopyTo.
            if (software != null)
                ID = software.PatientIDToMedicalSoftware(copyFrom.ID);
            else
                ID = copyFrom.ID;
            FirstName = copyFrom.FirstName;
            LastName = copyFrom.LastName;
            BirthDate = copyFrom.BirthDate;
            // A null height or weight on the source is stored as 0.
            Height = (float?)copyFrom.Height ?? 0;
            Weight = (float?)copyFrom.WeightKG ?? 0;
            SmokerStatus = SmokerStatusEnum.Unknown;
            // A smoking value with no case here leaves Unknown.
            if (copyFrom.SmokingStatus != null)
                switch (copyFrom.SmokingStatus)
                {
                    case DeviceInterfaces.SmokingEnum.No:
                        SmokerStatus = SmokerStatusEnum.No;
                        break;
                    case DeviceInterfaces.SmokingEnum.Quit:
                        SmokerStatus = SmokerStatusEnum.Quit;
                        break;
                    case DeviceInterfaces.SmokingEnum.Yes:
                        SmokerStatus = SmokerStatusEnum.Yes;
                        break;
                }
            // Goes through the Race setter, so a known race also derives Predictor if none is set;
            // a race name with no local match becomes OtherOrMixed.
            Race = NationalityEnum.Unknown;
            if (copyFrom.Race != null)
            {
                if (Enum.TryParse<NationalityEnum>(copyFrom.Race.ToString(), true, out NationalityEnum race))
                    Race = race;
                else
                    Race = NationalityEnum.OtherOrMixed;
            }

        }

        /// <summary>
        /// Loads all the data from an SpiroXML2 file.
        /// </summary>
        /// <param name="fromMe"></param>
        private void PopulateFromStream(Stream fromMe)
        {
            // DTDs are parsed, but with no resolver, so external DTD files and entities are not
            // fetched.
            var xmlReaderSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Parse,
                XmlResolver = null
            };

            // Only the tests, the test time and the smoker status are reset; other fields keep
            // their prior values when the file lacks them.
            SpirometryTests.Clear();
            TestDateTime = new DateTime(0, DateTimeKind.Utc);
            SmokerStatus = SmokerStatusEnum.Unknown;

            using (var reader = XmlReader.Create(fromMe, xmlReaderSettings))
            {
                var doc = new XPathDocument(reader);
                var navigator = doc.CreateNavigator();
                // Person fields are the children of the first E under the Person element of the
                // T='D' element; each is matched by its N attribute and its value read from the V
                // attribute.
                var iterator = navigator.Select("/SpiroXML2/E[@T='D']/E[@N='Person']/E[1]/E");
                while (iterator.MoveNext())
                {
                    if (iterator.Current.Matches("E[@N='PersonalID']"))
                        ID = iterator.Current.GetAttribute("V", "");
                    else if (iterator.Current.Matches("E[@N='LastName']"))
                        LastName = iterator.Current.GetAttribute("V", "");
                    else if (iterator.Current.Matches("E[@N='FirstName']"))
                        FirstName = iterator.Current.GetAttribute("V", "");
                    else if (iterator.Current.Matches("E[@N='BirthDate']"))
                        BirthDate = DateTime.ParseExact(iterator.Current.GetAttribute("V", ""), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    else if (iterator.Current.Matches("E[@N='Gender']"))
                        Gender = (SexEnum)int.Parse(iterator.Current.GetAttribute("V", ""));
                    else if (iterator.Current.Matches("E[@N='EthnicGroupID']"))//veldano one
                        _Race = (NationalityEnum)int.Parse(iterator.Current.GetAttribute("V", ""));
                    else if (iterator.Current.Matches("E[@N='Session']"))
                    {
                        // Session entries also sit under the element's first E child, and each
                        // branch below reads one kind of entry.
                        var sIterator = iterator.Current.Select("E[1]/E");
                        while (sIterator.MoveNext())
                        {
                            if (sIterator.Current.Matches("E[@N='SessionTimeUTC']"))
                            {
                                FlawedSessionDateTime = DateTime.ParseExact(sIterator.Current.GetAttribute("V", ""), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                                TestDateTime = FlawedSessionDateTime;
                            }
                            else if (sIterator.Current.Matches("E[@N='Data']"))
                            {
                                var eIterator = sIterator.Current.Select("E[1]/E");
                                while (eIterator.MoveNext())
                                {
                                    if (eIterator.Current.Matches("E[@N='Height']"))
                                        Height = float.Parse(eIterator.Current.GetAttribute("V", ""), CultureInfo.InvariantCulture);
                                    else if (eIterator.Current.Matches("E[@N='Weight']"))
                                        Weight = float.Parse(eIterator.Current.GetAttribute("V", ""), CultureInfo.InvariantCulture);
                                    else if (eIterator.Current.Matches("E[@N='RefSetID']"))
                                        Predictor = indexPredictorCodeIn.TryGetValue(int.Parse(eIterator.Current.GetAttribute("V", "")), out PredictorEnum predictor) ? predictor : PredictorEnum.None;
                                    else if (eIterator.Current.Matches("E[@N='Smoking']"))
                                    {
                                        // A non-numeric Smoking value is ignored and keeps the
                                        // status reset above.
                                        if (int.TryParse(eIterator.Current.GetAttribute("V", ""), out int result))
                                            SmokerStatus = (SmokerStatusEnum)result;
                                    }
                                    else if (eIterator.Current.Matches("E[@N='Comment']"))
                                        Comment = eIterator.Current.GetAttribute("V", "");
                                    else if (eIterator.Current.Matches("E[@N='EthnicGroupID']"))//spirotic one
                                        _Race = (NationalityEnum)int.Parse(eIterator.Current.GetAttribute("V", ""));
                                }
                            }
                            else if (sIterator.Current.Matches("E[@N='Signal']"))
                            {
                                // Each child E with T='R' becomes one test, added to the list
                                // before its fields are read.
                                var slIterator = sIterator.Current.Select("E[@T='R']");
                                while (slIterator.MoveNext())
                                {
                                    // Every test starts as a Standard test with a fixed mouthpiece
                                    // ID.
                                    var currentTest = new SpiroXML2SpirometryTest() { Type = SpirometryTestTypeEnum.Standard, MouthpieceID = "M9264-200" };
                                    SpirometryTests.Add(currentTest);
                                    // The flags record which of the five fields have been seen. A
                                    // repeat of one before all five are found throws
                                    // InvalidDataException, and once all five are set the loop
                                    // stops and ignores any later elements.
                                    bool deviceSerialNumber = false;
                                    bool testDate = false;
                                    bool position = false;
                                    bool order = false;
                                    bool data = false;
                                    var vIterator = slIterator.Current.Select("E");
                                    while ((testDate == false || position == false || order == false || data == false || deviceSerialNumber == false) && vIterator.MoveNext())
                                    {
                                        if (vIterator.Current.Matches("E[@T='C' and @N='InstrumentInfo']"))
                                        {
                                            if (deviceSerialNumber == true)
                                                throw new InvalidDataException("SpiroXML2 data was invalid (E)");
                                            var groups = DeviceIDRegex.Match(vIterator.Current.GetAttribute("V", "")).Groups;
                                            currentTest.DeviceSerialNumber = groups[1].Value;
                                            deviceSerialNumber = true;
                                        }
                                        else
                                            if (vIterator.Current.Matches("E[@T='C' and @N='StartTime']"))
                                        {
                                            if (testDate == true)
                                                throw new InvalidDataException("SpiroXML2 data was invalid (A)");
                                            // Unlike the person and session times, the start time
                                            // is read as local time and converted to UTC.
                                            DateTime startTime = DateTime.ParseExact(vIterator.Current.GetAttribute("V", ""), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal);
                                            currentTest.TestDate = startTime;
                                            // Keeps the earliest start across all tests and
                                            // replaces the session time if a start is earlier; for
                                            // example, a session at 10:00 with starts at 09:58 and
                                            // 10:03 UTC leaves 09:58.
                                            if (TestDateTime == DateTime.MinValue || startTime < TestDateTime)
                                                TestDateTime = startTime;
                                            testDate = true;
                                        }
                                        else
                                            if (vIterator.Current.Matches("E[@T='C' and @N='Phase']"))
                                        {
                                            if (position == true)
                                                throw new InvalidDataException("SpiroXML2 data was invalid (B)");
                                            // Any other phase text leaves Position at its default.
                                            if ("Pre Phase".Equals(vIterator.Current.GetAttribute("V", "")))
                                                currentTest.Position = SpirometryTestPositionEnum.PrePhase;
                                            else
                                            if ("Post Phase".Equals(vIterator.Current.GetAttribute("V", "")))
                                                currentTest.Position = SpirometryTestPositionEnum.PostPhase;
                                            position = true;
                                        }
                                        else
                                            if (vIterator.Current.Matches("E[@T='C' and @N='Order']")) // I'm not sure what this is about. It always seems to match the test number, but there sometimes appear more than one per transmitted test.
                                        {
                                            if (order == true)
                                                throw new InvalidDataException("SpiroXML2 data was invalid (C)");
                                            // The zero-based order value becomes a one-based
                                            // sequence number, so 0 gives 1.
                                            currentTest.TestSequenceNumber = 1 + int.Parse(vIterator.Current.GetAttribute("V", ""));
                                            order = true;
                                        }
                                        else
                                            if (vIterator.Current.Matches("E[@T='C' and @N='Data']"))
                                        {
                                            if (data == true)
                                                throw new InvalidDataException("SpiroXML2 data was invalid (D)");
                                            // Colon-separated integers such as 12:-3:40 are each
                                            // written in order through Write7BitEncodedIntPublic,
                                            // and the resulting bytes become GraphData; a
                                            // non-numeric piece makes int.Parse throw.
                                            var sa = vIterator.Current.GetAttribute("V", "").Split(':');
                                            using (var ms = new MemoryStream())
                                            using (var Writer = new BlobWriter(0, ms, Encoding.UTF8, false))
                                            {
                                                for (int i = 0; i < sa.Length; i++)
                                                {
                                                    Writer.Write7BitEncodedIntPublic(int.Parse(sa[i]));
                                                }
                                                currentTest.GraphData = ms.ToArray();
                                            }
                                            data = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Logged after parsing, so the counts and dates reflect the whole file.
            Diagnostic.Log("Patient ID: {0}", ID);
            Diagnostic.Log("Patient Date: {0} {1}", TestDateTime, TestDateTime.Kind);
            Diagnostic.Log("Patient Latest Date: {0} {1}", FlawedSessionDateTime, FlawedSessionDateTime.Kind);
            Diagnostic.Log("Spirometry Test count: {0}", SpirometryTests.Count);
        }

        #region Output

        /// <summary>
        /// Null text fields and an unset TestDateTime are left out; numeric and enum fields always
        /// appear, one per line, each ending in a newline.
        /// </summary>
        public override string ToString()
        {
            string retval = string.Empty;
            if (ID != null)
                retval += string.Format("ID:        {0}\n", ID);
            if (FirstName != null)
                retval += string.Format("FirstName: {0}\n", FirstName);
            if (LastName != null)
                retval += string.Format("LastName:  {0}\n", LastName);
            if (Comment != null)
                retval += string.Format("Comment:   {0}\n", Comment);
            if (!TestDateTime.Equals(DateTime.MinValue))
                retval += string.Format("TestTime:  {0:yyyy-MM-dd HH:mm:ss}\n", TestDateTime);
            retval += string.Format("Height:    {0}\n", Height);
            retval += string.Format("Weight:    {0}\n", Weight);
            retval += string.Format("BirthDate: {0:yyyy-MM-dd}\n", BirthDate);
            retval += string.Format("Gender:    {0}\n", Gender);
            retval += string.Format("Predictor: {0}\n", Predictor);
            retval += string.Format("Race:      {0}\n", Race);
            return retval;
        }

        /// <summary>
        /// Overwrites the file at path with Resources.NewStudyTemplate filled from the patient
        /// fields, using the invariant culture so decimals are written with a period.
        /// </summary>
        public void WriteNewStudy(string path)
        {
            using (var output = new StreamWriter(path, false))
            {
                // Names and ID are XML-escaped and enums are written as their numbers; a None
                // predictor is written as the OtherOrMixed code, so the dictionary lookup always
                // finds a key.
                output.Write(string.Format(CultureInfo.InvariantCulture, Resources.NewStudyTemplate, SecurityElement.Escape(FirstName), SecurityElement.Escape(LastName),
                BirthDate,
                SecurityElement.Escape(ID),
                (int)Gender, (int)Race,
                Height, Weight,
                indexPredictorCodeOut[Predictor == PredictorEnum.None ? PredictorEnum.GLI2012OtherOrMixed : Predictor],
                    (int)SmokerStatus));
            }
        }
        #endregion
    }
}
