/*
 * Holds one test record: patient demographics, device and test details, and the paths of its data
 * files. TestDateTime is always stored as UTC. GetLocalDateTimeUsingOffset turns a UTC time plus
 * an optional minute offset into a local time, and it also serves timestamps in subclasses.
 * GetAllDataFiles merges this record's files with those of ExtraIncludedTests. The protected
 * string helpers build ToString output that subclasses can extend. InformationDictionary maps test
 * types to a short name and a menu name.
 */
using System;
using System.Collections.Generic;

namespace SolsaRix
{
    public class Test
    {
        public enum GenderEnum : byte { Unknown, Female, Male, Other }

        /// <summary>
        /// Unknown is 0, so it is the value of an unset Type field. InformationDictionary has
        /// entries for ECG, Spirometry, BP and BG only.
        /// </summary>
        public enum TypeEnum : byte
        {
            Unknown,
            ECG,
            Spirometry,
            BG,
            BP,
            INR
        }

        public enum SmokingStatusEnum : byte { Unknown, NonSmoker, ExSmoker, Smoker };

        /// <summary>
        /// Values are positional bytes with Other as 0, so an unset Race reads as Other. Inserting
        /// or reordering a member changes the number of every later member, and any saved numeric
        /// value would then decode to a different race.
        /// </summary>
        public enum RaceEnum : byte {
            Other,
            /// <summary>Aboriginal Australian</summary>
            Aboroginal,
            /// <summary>Torres Strait Island Australian</summary>
            TSI,
            /// <summary>Aborigignial & Torres Strait Islander Australian</summary>
            ATSI,
            /// <summary>Non-Aboriginal & Torres Strait Islander Australian</summary>
            NonATSI,
            Acehnese,
            Afghan,
            AfricanAmerican,
            Afrikaner,
            Akan,
            American,
            Amhara,
            AngloBurmese,
            AngloIndian,
            Angolan,
            Argentinian,
            Armenian,
            Assyrian,
            Australian,
            Austrian,
            Azeri,
            Balinese,
            Barbadian,
            Basque,
            Batswana,
            Belarusan,
            Belgian,
            Bengali,
            Berber,
            Bermudan,
            Bolivian,
            Bosnian,
            Brazilian,
            Bruneian,
            Bulgarian,
            Burgher,
            Burmese,
            Canadian,
            Catalan,
            ChannelIslander,
            Chilean,
            Chinese,
            Colombian,
            CookIslander,
            Coptic,
            CostaRican,
            Croatian,
            Cuban,
            Cypriot,
            Czech,
            Danish,
            Dinka,
            Dutch,
            Ecuadorian,
            Egyptian,
            English,
            Eritrean,
            Estonian,
            Ethiopian,
            Fijian,
            Filipino,
            Finnish,
            Flemish,
            French,
            FrenchCanadian,
            Frisian,
            Georgian,
            German,
            Ghanaian,
            Gibraltarian,
            Greek,
            Guatemalan,
            Gujarati,
            Guyanese,
            Hawaiian,
            Hazara,
            Hispanic,
            Hmong,
            Hungarian,
            Hutu,
            Icelandic,
            iKiribati,
            Indian,
            Indonesian,
            Iranian,
            Iraqi,
            Irish,
            Italian,
            Ivorean,
            Jamaican,
            Japanese,
            Javanese,
            Jordanian,
            Kadazan,
            Karen,
            Kazakh,
            Kenyan,
            Khmer,
            Korean,
            Kurdish,
            Kuwaiti,
            Lao,
            Latvian,
            Lebanese,
            Liberian,
            Libyan,
            Lithuanian,
            Luxembourg,
            Macedonian,
            Madurese,
            Malawian,
            Malay,
            Malayali,
            Maldivian,
            Maltese,
            Manx,
            Maori,
            Masai,
            Mauritian,
            Mayan,
            Mexican,
            Moldovan,
            Mon,
            Mongolian,
            Montenegrin,
            Moroccan,
            Mozambican,
            Nauruan,
            Nepalese,
            NewCaledonian,
            NewZealander,
            Nicaraguan,
            Nigerian,
            Niuean,
            NiVanuatu,
            NorthAmericanIndian,
            Norwegian,
            Nuer,
            Oromo,
            Pakistani,
            Palestinian,
            PapuaNewGuinean,
            Paraguayan,
            Pathan,
            Peruvian,
            Polish,
            Portuguese,
            PuertoRican,
            Punjabi,
            RomaGypsy,
            Romanian,
            Russian,
            Salvadoran,
            Samoan,
            SaudiArabian,
            Scottish,
            Serbian,
            Seychellois,
            SierraLeonean,
            Sikh,
            Singaporean,
            Sinhalese,
            Slovak,
            Slovene,
            SolomonIslander,
            Somali,
            SorbWend,
            SouthAfrican,
            Spanish,
            Sudanese,
            Sundanese,
            Swedish,
            Swiss,
            Syrian,
            Tahitian,
            Taiwanese,
            Tajik,
            Tamil,
            Tanzanian,
            Tatar,
            Temoq,
            Thai,
            Tibetan,
            Tigrayan,
            Tigre,
            Timorese,
            Tokelauan,
            Tongan,
            Trinidadian,
            Tunisian,
            Turkish,
            Turkmen,
            Tuvaluan,
            Ugandan,
            Uighur,
            Ukrainian,
            Uruguayan,
            Uzbek,
            Venezuelan,
            Vietnamese,
            Vlach,
            Welsh,
            Yemeni,
            Yoruba,
            Zambian,
            Zimbabwean,
            Zulu,
            /// <summary>
            /// These members come after Zulu rather than in alphabetical order, which leaves the
            /// numbers of all earlier members unchanged.
            /// </summary>
            Albanian,
            Algerian,
            Israeli,
            SriLankan,
            White,
            NotProvided,
            PreferNotToSay
        };
        
        public string EMRID;

        public string FirstName;

        public string LastName;

        public string Title;

        public string Doctor;

        public string Device;

        public string DeviceSoftware;

        public string Comments;

        /// <summary>
        /// May be null; GetAllDataFiles and GetDataFileString both check for this.
        /// </summary>
        public List<string> DataFiles;

        public Int16 Height;

        public Int16 Weight;

        public DateTime BirthDate;

        private DateTime _TestDateTime;
        public DateTime TestDateTime
        {
            get { return _TestDateTime; }
            // Normalises every assigned value to UTC, so the getter returns a UTC-kind value for
            // anything set through it.
            set
            {
                // An Unspecified value is taken as already UTC and only relabelled, so 10:00 stays
                // 10:00. A Local value is shifted instead: 10:00 Local on a UTC+10 machine becomes
                // 00:00 UTC.
                if (value.Kind == DateTimeKind.Unspecified)
                    value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
                else
                    value = value.ToUniversalTime();

                _TestDateTime = value;
            }
        }

        /// <summary>
        /// Minutes added to the UTC TestDateTime to give the test's local time. When null,
        /// LocalTestDateTime falls back to the running machine's time zone.
        /// </summary>
        public int? Offset;
        /// <summary>
        /// Takes the Offset into account. Note that this isn't guaranteed to convert it to local time properly ever, but it an upgraded application you can use this rather than TestDateTime.ToLocalTime() to get more accurate results.
        /// </summary>
        public DateTime LocalTestDateTime { get { return GetLocalDateTimeUsingOffset(TestDateTime, Offset); } }

        /// <summary>
        /// Returns the UTC time converted by this machine's zone when offset is null. Otherwise it
        /// returns dateTime shifted by offset minutes, labelled Local. The result reflects the zone
        /// the test was recorded in, not the zone of the computer reading it.
        /// </summary>
        protected static DateTime GetLocalDateTimeUsingOffset(DateTime dateTime, int? offset)
        {
            if (offset == null)
            {
                // Records that the machine-zone fallback was used before the conversion.
                BestPractice.SendNote(2, "Test: Offset was null");
                return dateTime.ToLocalTime();
            }
            else
            {
                BestPractice.SendNote(2, "Test: Offset used");
                // A negative offset on a time near MinValue would make AddMinutes throw, so such
                // results are clamped. With offset -600 and dateTime MinValue plus 5 hours, the
                // bound is MinValue plus 10 hours; dateTime is below it, so the result is
                // MinValue.
                DateTime shifted = offset.Value < 0 && dateTime < DateTime.MinValue.AddMinutes(-(double)offset.Value) ? DateTime.MinValue : dateTime.AddMinutes(offset.Value);
                // The clock value comes from the offset alone and is labelled Local, so
                // ToLocalTime will not shift it again.
                return DateTime.SpecifyKind(shifted, DateTimeKind.Local);
            }
        }

        public DateTime? DateUploaded;

        public SmokingStatusEnum SmokingStatus;

        public GenderEnum Gender;

        public TypeEnum Type;

        public RaceEnum Race;

        /// <summary>
        /// Use this if you wish to return multiple tests in the one callback (eg data readings are split into different tests to represent moments in time, or vital signs)
        /// </summary>
        public List<Test> ExtraIncludedTests;

        /// <summary>
        /// With no extra tests, this returns the DataFiles list itself, which may be null, and
        /// changes to it change the record. Otherwise it builds a new list: this record's files
        /// first, then each extra test's files in list order, skipping null lists. The extra tests'
        /// own ExtraIncludedTests are not followed.
        /// </summary>
        public List<string> GetAllDataFiles()
        {
            if (ExtraIncludedTests == null || ExtraIncludedTests.Count == 0)
                return DataFiles;
            else
            {
                List<string> dataFiles = new List<string>();
                if (DataFiles != null)
                    dataFiles.AddRange(DataFiles);
                for (int i = 0; i < ExtraIncludedTests.Count; i++)
                    if (ExtraIncludedTests[i].DataFiles != null)
                        dataFiles.AddRange(ExtraIncludedTests[i].DataFiles);
                return dataFiles;
            }
        }
        
        protected string GetGeneralDemographicsString()
        {
            // Each field ends in a newline so that subclasses can append more lines. TestDateTime
            // is printed as its stored UTC value, not as LocalTestDateTime.
            return string.Format("EMRID: {0}\nFirst Name: {1}\nLast Name: {2}\nHeight: {3}\nWeight: {4}\nBirth Date: {5}\nTest DateTime: {6}\nSmoking: {7}\nType: {8}\nGender: {9}\nRace: {10}\nDoctor: {11}\nDevice: {12}\n", EMRID, FirstName, LastName, Height, Weight, BirthDate, TestDateTime, SmokingStatus, Type, Gender, Race, Doctor, Device);
        }
        
        /// <summary>
        /// Joins only this record's files, not those of extra tests. For example, ["a.pdf",
        /// "b.xml"] gives "Data files: a.pdf; b.xml", and a null or empty list gives "Data files:
        /// ". There is no trailing newline, so it must come last in ToString output.
        /// </summary>
        protected string GetDataFileString()
        {
            string dataFilesString = "Data files: ";
            if (DataFiles != null)
                for (int i = 0; i < DataFiles.Count; i++)
                {
                    if (i > 0)
                        dataFilesString += "; ";
                    dataFilesString += DataFiles[i];
                }
            return dataFilesString;
        }

        public override string ToString()
        {
            return GetGeneralDemographicsString() + GetDataFileString();
        }

        /// <summary>
        /// Pairs a test type's short name with the longer name used for menus.
        /// </summary>
        internal class Information
        {
            public readonly string Name;
            public readonly string MenuName;

            public Information(string name, string menuName)
            {
                Name = name;
                MenuName = menuName;
            }
        }

#pragma warning disable
        /// <summary>
        /// Holds no entry for Unknown or INR, so using the indexer with those types throws
        /// KeyNotFoundException; TryGetValue avoids the exception.
        /// </summary>
        internal static Dictionary<TypeEnum, Information> InformationDictionary = new Dictionary<TypeEnum, Information>() {
        { TypeEnum.ECG, new Information("ECG", "Electrocardiogram")},
        { TypeEnum.Spirometry, new Information("Spiro", "Spirometry")},
        { TypeEnum.BP, new Information("BP", "Blood Pressure")},
        { TypeEnum.BG, new Information("BG", "Blood Glucose")},
        };
#pragma warning restore
    }
}
