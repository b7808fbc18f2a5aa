/*
 * Turns a PatientInfo, plus its test time when it is a Test, into a read-only set of fields coded
 * the way the study input file expects. It then writes them into one of two resource text
 * templates. The constructor does all the conversion: it routes the ID through the device software
 * when one is given, maps enums to fixed integer codes, and falls back to Unknown or zero for
 * missing values. WriteStudy only formats and writes, so it can be called repeatedly.
 */
using DeviceInterfaces;
using System;
using System.Globalization;
using BraraTix.MIRSpiroInterface.Properties;

namespace BraraTix.MIRSpiroInterface
{
    public class MIRSpiroXP
    {
        /// <summary>
        /// WriteStudy writes these numeric values through (int) casts, so renumbering a member
        /// changes the code that appears in the file.
        /// </summary>
        public enum NationalityEnum
        {
            African = 9,
            Caucasian = 1,
            OtherOrMixed = 10,
            Oriental = 2,
            Unknown = 0
        }
        public enum SexEnum
        {
            Female = 1,
            Male = 0,
            Unknown = 2
        }
        public enum SmokingEnum
        {
            NonSmoker = 0,
            Smoker = 1,
            Unknown = 2
        }
        public readonly String FirstName;
        public readonly String LastName;
        public readonly String ID;
        public readonly DateTime BirthDate;
        public readonly NationalityEnum Race;
        public readonly SexEnum Gender = SexEnum.Unknown;
        public readonly SmokingEnum SmokerStatus;
        public readonly Single Weight, Height;
        public readonly DateTime sessionDateTime;      


        public MIRSpiroXP(PatientInfo copyFrom, DeviceSoftware software)
        {
            FirstName = copyFrom.FirstName;
            LastName = copyFrom.LastName;
            BirthDate = copyFrom.BirthDate;

            // At some places in this project, software can be null (tests, for example); the ID is
            // then copied unchanged.
            if (software != null)
            {
                ID = software.PatientIDToMedicalSoftware(copyFrom.ID);
            }
            else
            {
                ID = copyFrom.ID;
            }

            SexEnum testGenderEnum;
            // Matches by name and ignores case. A source value whose name has no counterpart here
            // leaves the Unknown set by the field initializer.
            if (Enum.TryParse(copyFrom.Gender.ToString(), true, out testGenderEnum))
            {
                Gender = testGenderEnum;
            }

            // Null PackYears gives Unknown. Any positive value, such as 0.5, gives Smoker, and
            // zero or a negative value gives NonSmoker.
            if (copyFrom.PackYears != null)
            {
                if (copyFrom.PackYears > 0)
                {
                    SmokerStatus = SmokingEnum.Smoker;
                }
                else
                {
                    SmokerStatus = SmokingEnum.NonSmoker;
                }
            }
            else
            {
                SmokerStatus = SmokingEnum.Unknown;
            }

            // Missing measurements are written as 0.
            Height = (Single)(copyFrom.Height ?? 0);
            Weight = (Single)(copyFrom.WeightKG ?? 0);

            Test drivedTest = copyFrom as Test;

            // Only a Test with a set time fills sessionDateTime. Otherwise it keeps the default
            // DateTime value, which the review template would then receive.
            if (drivedTest != null && drivedTest.TestDateTime != DateTime.MinValue)
            {
                sessionDateTime = drivedTest.TestDateTime.ToLocalTime();
            }

            // A null Race, or any value not listed, leaves the field at its default, Unknown (0).
            // The source Unknown maps to OtherOrMixed, not to Unknown.
            if (copyFrom.Race != null)
            {
                switch (copyFrom.Race)
                {
                    case DeviceInterfaces.NationalityEnum.Asian:
                    case DeviceInterfaces.NationalityEnum.Oriental_Chinese:
                    case DeviceInterfaces.NationalityEnum.Oriental_Japanese:
                        Race = NationalityEnum.Oriental;
                        break;
                    case DeviceInterfaces.NationalityEnum.WhiteCaucasian:
                        Race = NationalityEnum.Caucasian;
                        break;
                    case DeviceInterfaces.NationalityEnum.Unknown:
                    case DeviceInterfaces.NationalityEnum.Mixed_or_other:
                    case DeviceInterfaces.NationalityEnum.Mixed_Hispanic_Latino:
                        Race = NationalityEnum.OtherOrMixed;
                        break;
                    case DeviceInterfaces.NationalityEnum.AfroAmerican_Black:
                        Race = NationalityEnum.African;
                        break;
                }
            }
        }

        public void WriteStudy(String inputPath, Boolean review)
        {
            // Passing false overwrites any existing file at inputPath.
            using (var sw = new System.IO.StreamWriter(inputPath, false))
            {
                // Review adds the session date and time as format arguments 9 and 10 after the
                // nine arguments shared with a new study. Dates use the invariant culture, while
                // Height and Weight go through the writer's own format provider.
                if (review)
                {
                    //MIR SPIRO expects DATES in the format "dd/MM/yyyy".
                    sw.Write(Resources.ReviewStudyTemplate, ID, LastName, FirstName, BirthDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), (int)Gender, (int)Race, Height, Weight, (int)SmokerStatus, sessionDateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), sessionDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                }
                else
                {
                    sw.Write(Resources.NewStudyTemplate, ID, LastName, FirstName, BirthDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), (int)Gender, (int)Race, Height, Weight, (int)SmokerStatus);
                }
            }
        }
    }
}
