/*
 * Turns Renmera patient records into scheduled tests and hands them to the shared EMR integration
 * flow. ConvertToScheduledTest checks the patient, builds a ScheduledTest keyed by a hash of first
 * name, surname and birth date, and logs all of its public properties. HandleTest then requires an
 * EMR id and passes the test to HandleEMRTest. It supplies Renmera-specific messages and a
 * callback that validates demographics in a temporary folder named after that id.
 */
using VALRARIX;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OldShared = global::VALRARIX.Shared;
using MiroTra;
using VALRARIX.Server;
using System.Reflection;

namespace VALRARIX.Server.RenmeraSidebar
{
    public class RenmeraIntegration : EMRIntegration<Renmera.Patient>
    {
        /// <summary>
        /// Reads every public instance property by reflection and writes one Info line of "Name:
        /// value, " pairs. A test with FirstName Ann gives "...FirstName: Ann, ..." with a trailing
        /// comma and space. Null values format as empty text.
        /// </summary>
        public static void LogProperties(object obj)
        {
            var props = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            var sb = new StringBuilder();
            foreach (var prop in props)
            {
                var value = prop.GetValue(obj);
                sb.AppendFormat("{0}: {1}, ", prop.Name, value);
            }
            OldShared.LoggingNote(OldShared.LogLevelEnum.Info, sb.ToString());
        }

        /// <summary>
        /// Keeps Renmera data in its own subfolder of the shared data folder.
        /// </summary>
        public RenmeraIntegration() : base(Path.Combine(Settings.DATA_FOLDER, "Renmera")) { }

        public override string GetHL7Description(ScheduledTest test)
        {
            return $"A VALRARIX {test.Type} test has been imported into Images/ECG for patient: " +
                $"{test.FirstName} {test.LastName}, and needs to be reviewed by a doctor.";
        }

        public override ScheduledTest ConvertToScheduledTest(Renmera.Patient convertMe)
        {
            if (convertMe == null) throw new ArgumentNullException(nameof(convertMe), "Patient must be set");
            // A birth date equal to Renmera.DEFAULT_DOB counts as unset and is rejected, because
            // the birth date feeds the identity hash below.
            if (convertMe.DateOfBirth.Equals(Renmera.DEFAULT_DOB)) throw new ArgumentException("Date of birth must be set", nameof(convertMe));

            var test = new ScheduledTest(OldShared.GenerateIdentityHash(convertMe.FirstName, convertMe.Surname, convertMe.DateOfBirth))
            {
                EMR = "Renmera",
                FirstName = convertMe.FirstName,
                LastName = convertMe.Surname,
                DateOfBirth = convertMe.DateOfBirth,
                EMRID = convertMe.ID.ToString(),
                Height = 0,
                Weight = 0,
            };
            // Every gender value other than Sex.Male maps to Female.
            test.Gender = convertMe.Gender == Sex.Male ? ScheduledTest.GenderEnum.Male : ScheduledTest.GenderEnum.Female;

            LogProperties(test);
            return test;
        }

        public List<ScheduledTest> HandleTest(ScheduledTest handleMe)
        {
            if (handleMe == null) throw new ArgumentNullException(nameof(handleMe));
            // The EMR id names the patient's folder under TemporaryDemographicsDirectory in the
            // callback below. Path.Combine with an empty id would return the shared directory
            // itself.
            if (string.IsNullOrEmpty(handleMe.EMRID)) throw new ArgumentException("Must have an EMRID", nameof(handleMe));

            OldShared.LoggingNote(OldShared.LogLevelEnum.Debug, "RenmeraIntegration.HandleTest");

            var manual = $"You can manually import the test data later by opening VALRARIX > {handleMe.Type}.";
            var postNote = $"After completing the 24-hour ABPM testing session, return to the patient record in Renmera." +
                    "\n\nThen select ABPM on the Sidebar and import the data from the recorder.";
            var helpSite = "https://wiki.example/en/support/user-guides";

            // HandleEMRTest receives the test type name and the callback that makes the test valid
            // using that per-patient folder and the guaranteed racial mappings. It also gets the
            // post-session note, the help site, the EMR name and the manual-import hint, and its
            // returned list is passed straight back.
            return HandleEMRTest(handleMe, handleMe.Type.ToString(),
                adjustMe => adjustMe.MakeValid(Path.Combine(TemporaryDemographicsDirectory, adjustMe.EMRID), null, GuaranteedRacialMappings), postNote, helpSite,
                "Renmera", manual);
        }
    }

}
