/*
 * Holds one spirometry session for the EldeRa software: patient details, predicted values and the
 * tests read from three exported text files. Populate() requires Session.txt, SpTest.txt and
 * SpGraph.txt in the spirometry folder to exist and to be no older than the software's start time.
 * It then reads the patient row and sixteen groups of PredVal, PredLLN and Pred from Session.txt.
 * Finally it builds one OMSpirometryTest per SpTest.txt row, and each test consumes its own block
 * of SpGraph.txt. GetExtraDetails and SetExtraDetails carry the predicted groups through a binary
 * blob in a fixed order. A session can only be built once EldeRa.Instance exists, and Perform and
 * Review hand their work to that instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DeviceInterfaces;
using SCPInterface;
using BobsMethods;

namespace EldeRaInterface
{
    /// <summary>
    /// A class which implements the LANRIREN Spirometry interface for the EldeRa software.
    /// </summary>
    public class OMSpirometry : Spirometry
    {
        private static Limit<double> _WeightKGLimit = new Limit<double>(0.0, 400.0);

        private static Limit<int> _PackYearsLimit = new Limit<int>(0, 150);

        /// <summary>
        /// The birth date range is given as functions of DateTime.Today, from 130 years before
        /// today up to one year before today, rather than as fixed dates.
        /// </summary>
        private static Limit<DateTime> _DOBLimit = new Limit<DateTime>(() => DateTime.Today.AddYears(-130), () => DateTime.Today.AddYears(-1));

        private static Limit<double> _HeightLimit = new Limit<double>(0.0, 300.0);

        private static Limit<NationalityEnum> _RaceLimit = new Limit<NationalityEnum>(NationalityEnum.Caucasian, NationalityEnum.Other);

        /// <summary>
        /// Set once by the constructor to EldeRa.Instance. Perform, Review and CheckFileTime cast
        /// it back to EldeRa.
        /// </summary>
        private EldeRa _Software;

        /// <summary>
        /// First and last names are checked against the same EldeRa.NAME_LIMIT.
        /// </summary>
        protected override Limit<string> FirstNameValidation
        {
            get
            {
                return EldeRa.NAME_LIMIT;
            }
        }

        protected override Limit<string> LastNameValidation
        {
            get
            {
                return EldeRa.NAME_LIMIT;
            }
        }

        protected override Limit<DateTime> BirthDateValidation
        {
            get
            {
                return OMSpirometry._DOBLimit;
            }
        }

        protected override Limit<double> HeightValidation
        {
            get
            {
                return OMSpirometry._HeightLimit;
            }
        }

        protected override Limit<double> WeightKGValidation
        {
            get
            {
                return OMSpirometry._WeightKGLimit;
            }
        }

        protected override Limit<SexEnum> GenderValidation
        {
            get
            {
                // Gender uses the shared PatientInfo.SPECIFIC_GENDER limit instead of a limit held
                // by this class.
                return PatientInfo.SPECIFIC_GENDER;
            }
        }

        protected override Limit<NationalityEnum> RaceValidation
        {
            get
            {
                return OMSpirometry._RaceLimit;
            }
        }

        protected override Limit<int> PackYearsValidation
        {
            get
            {
                return OMSpirometry._PackYearsLimit;
            }
        }

        /// <summary>
        /// Only pdf is offered as an export type.
        /// </summary>
        public override string[] GetAvailableExportedFileTypes()
        {
            return new string[]{
                "pdf"
            };
        }

        /// <summary>
        /// Predicted values for each measurement are filled from Session.txt columns 12 to 59, in
        /// groups of PredVal, PredLLN and Pred. Null means the column was empty.
        /// </summary>
        public float? FVCPredVal = null;

        public float? FEV05PredVal = null;

        public float? FEV1PredVal = null;

        public float? FEV3PredVal = null;

        public float? FEV1_FVCPredVal = null;

        public float? FEV3_FVCPredVal = null;

        public float? PEFPredVal = null;

        public float? FEF25PredVal = null;

        public float? FEF50PredVal = null;

        public float? FEF75PredVal = null;

        public float? FEF25_75PredVal = null;

        public float? FIVCPredVal = null;

        public float? FEV6PredVal = null;

        public float? FEV1_FEV6PredVal = null;

        public float? FETPredVal = null;

        public float? MVVPredVal = null;

        public float? FVCPredLLN = null;

        public float? FEV05PredLLN = null;

        public float? FEV1PredLLN = null;

        public float? FEV3PredLLN = null;

        public float? FEV1_FVCPredLLN = null;

        public float? FEV3_FVCPredLLN = null;

        public float? PEFPredLLN = null;

        public float? FEF25PredLLN = null;

        public float? FEF50PredLLN = null;

        public float? FEF75PredLLN = null;

        public float? FEF25_75PredLLN = null;

        public float? FIVCPredLLN = null;

        public float? FEV6PredLLN = null;

        public float? FEV1_FEV6PredLLN = null;

        public float? FETPredLLN = null;

        public float? MVVPredLLN = null;

        /// <summary>
        /// These are the text members of each group. An empty column becomes null, not an empty
        /// string.
        /// </summary>
        public string FVCPred = null;

        public string FEV05Pred = null;

        public string FEV1Pred = null;

        public string FEV3Pred = null;

        public string FEV1_FVCPred = null;

        public string FEV3_FVCPred = null;

        public string PEFPred = null;

        public string FEF25Pred = null;

        public string FEF50Pred = null;

        public string FEF75Pred = null;

        public string FEF25_75Pred = null;

        public string FIVCPred = null;

        public string FEV6Pred = null;

        public string FEV1_FEV6Pred = null;

        public string FETPred = null;

        public string MVVPred = null;




        /// <summary>
        /// Writes the 48 predicted members as nullable entries, measurement by measurement from FVC
        /// to MVV, each as PredVal, PredLLN, then Pred. SetExtraDetails reads them back by
        /// position. Adding, removing or reordering a write here needs the same change there, or
        /// every later value lands in the wrong member.
        /// </summary>
        public override byte[] GetExtraDetails()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // BlobReader in SetExtraDetails is built with the same arguments. Keep the two in
                // step.
                using (BlobWriter writer = new BlobWriter(48, ms, Encoding.UTF8, false))
                {
                    writer.WriteNullable(this.FVCPredVal);
                    writer.WriteNullable(this.FVCPredLLN);
                    writer.WriteNullable(this.FVCPred);

                    writer.WriteNullable(this.FEV05PredVal);
                    writer.WriteNullable(this.FEV05PredLLN);
                    writer.WriteNullable(this.FEV05Pred);

                    writer.WriteNullable(this.FEV1PredVal);
                    writer.WriteNullable(this.FEV1PredLLN);
                    writer.WriteNullable(this.FEV1Pred);

                    writer.WriteNullable(this.FEV3PredVal);
                    writer.WriteNullable(this.FEV3PredLLN);
                    writer.WriteNullable(this.FEV3Pred);

                    writer.WriteNullable(this.FEV1_FVCPredVal);
                    writer.WriteNullable(this.FEV1_FVCPredLLN);
                    writer.WriteNullable(this.FEV1_FVCPred);

                    writer.WriteNullable(this.FEV3_FVCPredVal);
                    writer.WriteNullable(this.FEV3_FVCPredLLN);
                    writer.WriteNullable(this.FEV3_FVCPred);

                    writer.WriteNullable(this.PEFPredVal);
                    writer.WriteNullable(this.PEFPredLLN);
                    writer.WriteNullable(this.PEFPred);

                    writer.WriteNullable(this.FEF25PredVal);
                    writer.WriteNullable(this.FEF25PredLLN);
                    writer.WriteNullable(this.FEF25Pred);

                    writer.WriteNullable(this.FEF50PredVal);
                    writer.WriteNullable(this.FEF50PredLLN);
                    writer.WriteNullable(this.FEF50Pred);

                    writer.WriteNullable(this.FEF75PredVal);
                    writer.WriteNullable(this.FEF75PredLLN);
                    writer.WriteNullable(this.FEF75Pred);

                    writer.WriteNullable(this.FEF25_75PredVal);
                    writer.WriteNullable(this.FEF25_75PredLLN);
                    writer.WriteNullable(this.FEF25_75Pred);

                    writer.WriteNullable(this.FIVCPredVal);
                    writer.WriteNullable(this.FIVCPredLLN);
                    writer.WriteNullable(this.FIVCPred);

                    writer.WriteNullable(this.FEV6PredVal);
                    writer.WriteNullable(this.FEV6PredLLN);
                    writer.WriteNullable(this.FEV6Pred);

                    writer.WriteNullable(this.FEV1_FEV6PredVal);
                    writer.WriteNullable(this.FEV1_FEV6PredLLN);
                    writer.WriteNullable(this.FEV1_FEV6Pred);

                    writer.WriteNullable(this.FETPredVal);
                    writer.WriteNullable(this.FETPredLLN);
                    writer.WriteNullable(this.FETPred);

                    writer.WriteNullable(this.MVVPredVal);
                    writer.WriteNullable(this.MVVPredLLN);
                    writer.WriteNullable(this.MVVPred);

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// This is the inverse of GetExtraDetails. It reads in exactly the same order and
        /// overwrites all 48 members, storing null wherever null was written.
        /// </summary>
        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            using (MemoryStream ms = new MemoryStream(serializedExtraData))
            {
                using (BlobReader reader = new BlobReader(48, ms, Encoding.UTF8, false))
                {
                    this.FVCPredVal = reader.ReadNullableSingle();
                    this.FVCPredLLN = reader.ReadNullableSingle();
                    this.FVCPred = reader.ReadNullableString();

                    this.FEV05PredVal = reader.ReadNullableSingle();
                    this.FEV05PredLLN = reader.ReadNullableSingle();
                    this.FEV05Pred = reader.ReadNullableString();

                    this.FEV1PredVal = reader.ReadNullableSingle();
                    this.FEV1PredLLN = reader.ReadNullableSingle();
                    this.FEV1Pred = reader.ReadNullableString();

                    this.FEV3PredVal = reader.ReadNullableSingle();
                    this.FEV3PredLLN = reader.ReadNullableSingle();
                    this.FEV3Pred = reader.ReadNullableString();

                    this.FEV1_FVCPredVal = reader.ReadNullableSingle();
                    this.FEV1_FVCPredLLN = reader.ReadNullableSingle();
                    this.FEV1_FVCPred = reader.ReadNullableString();

                    this.FEV3_FVCPredVal = reader.ReadNullableSingle();
                    this.FEV3_FVCPredLLN = reader.ReadNullableSingle();
                    this.FEV3_FVCPred = reader.ReadNullableString();

                    this.PEFPredVal = reader.ReadNullableSingle();
                    this.PEFPredLLN = reader.ReadNullableSingle();
                    this.PEFPred = reader.ReadNullableString();

                    this.FEF25PredVal = reader.ReadNullableSingle();
                    this.FEF25PredLLN = reader.ReadNullableSingle();
                    this.FEF25Pred = reader.ReadNullableString();

                    this.FEF50PredVal = reader.ReadNullableSingle();
                    this.FEF50PredLLN = reader.ReadNullableSingle();
                    this.FEF50Pred = reader.ReadNullableString();

                    this.FEF75PredVal = reader.ReadNullableSingle();
                    this.FEF75PredLLN = reader.ReadNullableSingle();
                    this.FEF75Pred = reader.ReadNullableString();

                    this.FEF25_75PredVal = reader.ReadNullableSingle();
                    this.FEF25_75PredLLN = reader.ReadNullableSingle();
                    this.FEF25_75Pred = reader.ReadNullableString();

                    this.FIVCPredVal = reader.ReadNullableSingle();
                    this.FIVCPredLLN = reader.ReadNullableSingle();
                    this.FIVCPred = reader.ReadNullableString();

                    this.FEV6PredVal = reader.ReadNullableSingle();
                    this.FEV6PredLLN = reader.ReadNullableSingle();
                    this.FEV6Pred = reader.ReadNullableString();

                    this.FEV1_FEV6PredVal = reader.ReadNullableSingle();
                    this.FEV1_FEV6PredLLN = reader.ReadNullableSingle();
                    this.FEV1_FEV6Pred = reader.ReadNullableString();

                    this.FETPredVal = reader.ReadNullableSingle();
                    this.FETPredLLN = reader.ReadNullableSingle();
                    this.FETPred = reader.ReadNullableString();

                    this.MVVPredVal = reader.ReadNullableSingle();
                    this.MVVPredLLN = reader.ReadNullableSingle();
                    this.MVVPred = reader.ReadNullableString();
                }
            }
        }



        /// <summary>
        /// Delegates the run to the owning EldeRa instance.
        /// </summary>
        public override bool Perform()
        {
            Diagnostic.Log(GetType().Name + ".Perform()");
            // The cast holds because the constructor stores only EldeRa.Instance in _Software.
            return ((EldeRa)this.Software).PerformTest(this);
        }

        public override DeviceSoftware Software
        {
            get
            {
                return this._Software;
            }
        }

        public override bool CanReview
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Binds the session to the single EldeRa instance, which must exist before any
        /// OMSpirometry is constructed.
        /// </summary>
        private void ConstructionHelper()
        {
            // Throwing here stops a session from being created with a null Software, which
            // Perform, Review and CheckFileTime would otherwise cast and use.
            if (EldeRa.Instance == null)
            {
                throw new InvalidOperationException("You need to create an instance of EldeRa before you can create OMSpirometries");
            }
            this._Software = EldeRa.Instance;
        }

        public OMSpirometry()
        {
            ConstructionHelper();
        }

        public override bool Review()
        {
            Diagnostic.Log(GetType().Name + ".Review()");
            return ((EldeRa)this.Software).Review(this);
        }

        /// <summary>
        /// Accepts a file only if it exists and its last UTC write time is not earlier than
        /// EldeRa's _DateOfStart, so exports left from before the start are rejected. Each failure
        /// is logged by file name.
        /// </summary>
        private bool CheckFileTime(string path)
        {
            if (!File.Exists(path))
            {
                Diagnostic.Log(Path.GetFileName(path) + " doesn't exist");
                return false;
            }
            DateTime write_time = File.GetLastWriteTimeUtc(path);
            if (write_time < ((EldeRa)this.Software)._DateOfStart)
            {
                Diagnostic.Log(Path.GetFileName(path) + " file is out of date");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Rebuilds SpirometryTests from SpTest.txt, one test per row after the header, stopping at
        /// the first blank line or at end of file. Each OMSpirometryTest reads its matching block
        /// from spGraphReader. Both readers therefore advance together, and the two files must list
        /// tests in the same order.
        /// </summary>
        protected bool PopulateTests(StreamReader spTestReader, StreamReader spGraphReader)
        {
            Diagnostic.Log("OMSpirometry PopulateTests");
            // Cleared first so that a repeated Populate never keeps tests from an earlier read.
            this.SpirometryTests.Clear();
            // Skips the header row.
            spTestReader.ReadLine();
            for (string tmp = spTestReader.ReadLine(); !string.IsNullOrWhiteSpace(tmp); tmp = spTestReader.ReadLine())
            {
                try
                {
                    OMSpirometryTest test = new OMSpirometryTest(this, tmp, spGraphReader);
                    this.SpirometryTests.Add(test);
                }
                catch (InvalidOperationException e)
                {
                    // Only InvalidOperationException is caught here: it is logged and false is
                    // returned, leaving the tests added before it in the list. Parse errors such
                    // as FormatException propagate to the caller.
                    this.Software.AddLog(LogLevelEnum.Warning, "Wrong test (or invalid data) in SpTest.txt (or SpGraph.txt)");
                    this.Software.AddLog(LogLevelEnum.Error, e.Message);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads the current export. The three fixed files under EldeRa.SPIROMETRY_FOLDER must all
        /// pass CheckFileTime, otherwise nothing is read and false is returned.
        /// </summary>
        protected internal bool Populate()
        {
            Diagnostic.Log("OMSpirometry Populate");
            string sessionPath = Path.Combine(EldeRa.SPIROMETRY_FOLDER, "Session.txt");
            string testPath = Path.Combine(EldeRa.SPIROMETRY_FOLDER, "SpTest.txt");
            string graphPath = Path.Combine(EldeRa.SPIROMETRY_FOLDER, "SpGraph.txt");
            // The || stops at the first stale or missing file, so only that file is logged before
            // the summary line.
            if (!CheckFileTime(sessionPath) || !CheckFileTime(testPath) || !CheckFileTime(graphPath))
            {
                Diagnostic.Log(string.Format("Time issue for spiro for {0} (at {1:yyyy-MM-dd HH:mm:ss.fffffff})", ID, this.TestDateTime));
                return false;
            }
            return this.Populate(sessionPath, testPath, graphPath);
        }
        /// <summary>
        /// Session.txt holds a header and one tab-separated data row. Column 0 is the patient ID, 1
        /// and 2 the last and first names, 3 the test time, 4 and 5 height and weight, 7 race, 8
        /// birth date, 10 gender, 11 comments, and 12 to 59 the predicted groups. Columns 6 and 9
        /// are not read, and a row with fewer than 60 columns makes indexing throw.
        /// </summary>
        protected bool Populate(string sessionPath, string testPath, string graphPath)
        {
            // Maps an empty string to null. Callers trim first, so whitespace-only fields also
            // become null.
            string returnNullIfEmpty(string value)
            {
                if (value.Length == 0)
                {
                    return null;
                }
                return value;
            }
            // Empty text gives null. Anything else goes through float.Parse, which throws on
            // non-numeric text, so one bad predicted value stops the whole Populate.
            float? returnNullIfEmptyFloat(string value)
            {
                if (value.Length == 0)
                {
                    return null;
                }
                return float.Parse(value);
            }
            Diagnostic.Log("OMSpirometry.Populate(string, string, string)");
            string sessionLine;
            using (StreamReader sessionReader = new StreamReader(sessionPath))
            {
                sessionReader.ReadLine();
                // Only the first data row is used. If the file has no second line, sessionLine is
                // null and the Split call below throws.
                sessionLine = sessionReader.ReadLine();
            }
            string[] sessionData = sessionLine.Split('\t');
            // The ID check runs before any field is assigned, so a file for another patient leaves
            // this session unchanged.
            if (!object.Equals(this.ID, this.Software.PatientIDFromMedicalSoftware(sessionData[0])))
            {
                Diagnostic.Log("Populate: ID " + this.ID + " doesn't match Session.txt");
                return false;
            }
            this.LastName = sessionData[1];
            this.FirstName = sessionData[2];
            // Stored in UTC because OMSpirometryTest converts the times in SpTest.txt and
            // SpGraph.txt to UTC and compares them with this value.
            this.TestDateTime = DateTime.Parse(sessionData[3]).ToUniversalTime();
            this.Height = Double.Parse(sessionData[4]);
            this.WeightKG = Double.Parse(sessionData[5]);
            NationalityEnum raceEnum;
            // Race is parsed by enum name, and Enum.TryParse also accepts a numeric string. Blank
            // or unknown text leaves Race null instead of failing.
            if (String.IsNullOrWhiteSpace(sessionData[7]) || !Enum.TryParse(sessionData[7], out raceEnum))
            {
                this.Race = null;
            }
            else
            {
                this.Race = raceEnum;
            }
            // Unlike TestDateTime, the birth date is kept as parsed, without conversion to UTC.
            this.BirthDate = DateTime.Parse(sessionData[8]);
            this.Gender = null;
            // Gender needs exactly "M" or "F". Any other text, including lower case, leaves it
            // null.
            if (object.Equals("M", sessionData[10]))
            {
                this.Gender = SexEnum.Male;
            }
            else if (object.Equals("F", sessionData[10]))
            {
                this.Gender = SexEnum.Female;
            }
            this.Comments = sessionData[11].Trim();
            // Each measurement takes three consecutive columns for PredVal, PredLLN and Pred: for
            // example FVC uses 12, 13 and 14, and MVV uses 57, 58 and 59.
            this.FVCPredVal = returnNullIfEmptyFloat(sessionData[12].Trim());
            this.FVCPredLLN = returnNullIfEmptyFloat(sessionData[13].Trim());
            this.FVCPred = returnNullIfEmpty(sessionData[14].Trim());
            this.FEV05PredVal = returnNullIfEmptyFloat(sessionData[15].Trim());
            this.FEV05PredLLN = returnNullIfEmptyFloat(sessionData[16].Trim());
            this.FEV05Pred = returnNullIfEmpty(sessionData[17].Trim());
            this.FEV1PredVal = returnNullIfEmptyFloat(sessionData[18].Trim());
            this.FEV1PredLLN = returnNullIfEmptyFloat(sessionData[19].Trim());
            this.FEV1Pred = returnNullIfEmpty(sessionData[20].Trim());
            this.FEV3PredVal = returnNullIfEmptyFloat(sessionData[21].Trim());
            this.FEV3PredLLN = returnNullIfEmptyFloat(sessionData[22].Trim());
            this.FEV3Pred = returnNullIfEmpty(sessionData[23].Trim());
            this.FEV1_FVCPredVal = returnNullIfEmptyFloat(sessionData[24].Trim());
            this.FEV1_FVCPredLLN = returnNullIfEmptyFloat(sessionData[25].Trim());
            this.FEV1_FVCPred = returnNullIfEmpty(sessionData[26].Trim());
            this.FEV3_FVCPredVal = returnNullIfEmptyFloat(sessionData[27].Trim());
            this.FEV3_FVCPredLLN = returnNullIfEmptyFloat(sessionData[28].Trim());
            this.FEV3_FVCPred = returnNullIfEmpty(sessionData[29].Trim());
            this.PEFPredVal = returnNullIfEmptyFloat(sessionData[30].Trim());
            this.PEFPredLLN = returnNullIfEmptyFloat(sessionData[31].Trim());
            this.PEFPred = returnNullIfEmpty(sessionData[32].Trim());
            this.FEF25PredVal = returnNullIfEmptyFloat(sessionData[33].Trim());
            this.FEF25PredLLN = returnNullIfEmptyFloat(sessionData[34].Trim());
            this.FEF25Pred = returnNullIfEmpty(sessionData[35].Trim());
            this.FEF50PredVal = returnNullIfEmptyFloat(sessionData[36].Trim());
            this.FEF50PredLLN = returnNullIfEmptyFloat(sessionData[37].Trim());
            this.FEF50Pred = returnNullIfEmpty(sessionData[38].Trim());
            this.FEF75PredVal = returnNullIfEmptyFloat(sessionData[39].Trim());
            this.FEF75PredLLN = returnNullIfEmptyFloat(sessionData[40].Trim());
            this.FEF75Pred = returnNullIfEmpty(sessionData[41].Trim());
            this.FEF25_75PredVal = returnNullIfEmptyFloat(sessionData[42].Trim());
            this.FEF25_75PredLLN = returnNullIfEmptyFloat(sessionData[43].Trim());
            this.FEF25_75Pred = returnNullIfEmpty(sessionData[44].Trim());
            this.FIVCPredVal = returnNullIfEmptyFloat(sessionData[45].Trim());
            this.FIVCPredLLN = returnNullIfEmptyFloat(sessionData[46].Trim());
            this.FIVCPred = returnNullIfEmpty(sessionData[47].Trim());
            this.FEV6PredVal = returnNullIfEmptyFloat(sessionData[48].Trim());
            this.FEV6PredLLN = returnNullIfEmptyFloat(sessionData[49].Trim());
            this.FEV6Pred = returnNullIfEmpty(sessionData[50].Trim());
            this.FEV1_FEV6PredVal = returnNullIfEmptyFloat(sessionData[51].Trim());
            this.FEV1_FEV6PredLLN = returnNullIfEmptyFloat(sessionData[52].Trim());
            this.FEV1_FEV6Pred = returnNullIfEmpty(sessionData[53].Trim());
            this.FETPredVal = returnNullIfEmptyFloat(sessionData[54].Trim());
            this.FETPredLLN = returnNullIfEmptyFloat(sessionData[55].Trim());
            this.FETPred = returnNullIfEmpty(sessionData[56].Trim());
            this.MVVPredVal = returnNullIfEmptyFloat(sessionData[57].Trim());
            this.MVVPredLLN = returnNullIfEmptyFloat(sessionData[58].Trim());
            this.MVVPred = returnNullIfEmpty(sessionData[59].Trim());
            // Tests are read last because OMSpirometryTest checks each row against the ID, names
            // and TestDateTime just set from Session.txt.
            using (StreamReader testReader = new StreamReader(testPath))
            {
                using (StreamReader graphReader = new StreamReader(graphPath))
                {
                    return this.PopulateTests(testReader, graphReader);
                }
            }
        }
    }
}
