/*
 * Represents a test whose result exists only as stored data files and database columns, and saves
 * its archive and upload dates. HiddenTest reports Done once a PDF or SCP data file is present,
 * and it refuses to be performed or reviewed. HiddenTestExtensionInfo.Save only updates the
 * existing Test row for a known patient and test time. It marks the test saved only after that
 * update succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;
using BobsMethods;
using DeviceInterfaces;
using Shared;
using Settings = VALRARIX.Client.Settings;

namespace VALRARIX.Client
{
    public class HiddenTest : Test
    {
        readonly TestTypeEnum _TestType;
        /// <summary>
        /// Pending only when DataFiles holds neither a PDF nor an SCP file; either one alone makes
        /// the test Done.
        /// </summary>
        public override StateEnum State
        {
            get
            {
                if (DataFiles.TryGetValue(TestInformation.EXTENSION_PDF, out _) == false && DataFiles.TryGetValue(TestInformation.EXTENSION_SCP, out _) == false)
                    return StateEnum.Pending;
                return StateEnum.Done;
            }
        }
        public override Boolean CanReview => false;
        public override DeviceSoftware Software => null;
        public override byte[] GetExtraDetails() => throw new NotSupportedException();
        /// <summary>
        /// Incoming extra data is discarded, and GetExtraDetails throws rather than returning any.
        /// </summary>
        public override void SetExtraDetails(Byte[] serializedExtraData)
        {
        }
        public override Boolean Perform() => throw new NotSupportedException();
        public override Boolean Review() => throw new NotSupportedException();
        public override TestTypeEnum TestType => _TestType;
        public HiddenTest(TestTypeEnum testType)
        {
            _TestType = testType;
        }
    }

    public class HiddenTestExtension
    {
        /// <summary>
        /// Keyed by reference, so each HiddenTest object maps to its own extension info whatever
        /// its equality overrides.
        /// </summary>
        internal static Dictionary<HiddenTest, HiddenTestExtensionInfo> ExtensionMapping = new Dictionary<HiddenTest, HiddenTestExtensionInfo>(ReferenceEqualityComparer.Instance);
    }
    internal class HiddenTestExtensionInfo : TestExtensionInfo
    {
        public HiddenTestExtensionInfo(HiddenTest test) : base(test)
        {
        }

        /// <summary>
        /// Runs only after an earlier save and while IsPinnedIn returns true. Both checks throw
        /// before any command setup.
        /// </summary>
        public override void Save(SQLiteCommand cmdSite, RijndaelManaged rij)
        {
            Shared.LoggingNote(2, "HiddenTest.Save(SQLiteCommand) starts");
            if (GetSaved() == false)
                throw new InvalidOperationException("HiddenTest.Save assumes the test has been saved before");
            if (Client.Settings.IsPinnedIn() == false)
                throw new InvalidOperationException("HiddenTest.Save assumes logged in");

            // Setup
            var siteConnectionID = Client.Settings.SetupSiteCommand(ref cmdSite);

            // The patient check below runs inside the try, so a rejected ID of -1, or one missing
            // from IndexedPatients, still reaches UnsetupCommand in the finally block.
            try
            {
                // Setup
                Client.Settings.SetupOpen(siteConnectionID, cmdSite);

                // Must be an existing patient
                if (GetNumericID() == -1 || Client.Settings.IndexedPatients.ContainsKey(GetNumericID()) == false)
                {
                    throw new InvalidOperationException("Must be an already existing patient");
                }

                // Setup Cmd
                cmdSite.Parameters.Add(new SQLiteParameter("@ID", DbType.Int64, 8, "PatientID") { Value = GetNumericID() });
                cmdSite.Parameters.Add(new SQLiteParameter("@Date", DbType.DateTime, 8, "Date") { Value = Instance.TestDateTime });
                // Casting to Object boxes a null date as null, and ?? turns that into DBNull.Value
                // so the column is written as SQL NULL.
                cmdSite.Parameters.Add(new SQLiteParameter("@ArchiveFlag", DbType.DateTime, 8, "ArchiveFlag") { Value = (Object)GetDateArchived() ?? DBNull.Value });
                cmdSite.Parameters.Add(new SQLiteParameter("@DateUploaded", DbType.DateTime, 8, "DateUploaded") { Value = (Object)GetDateUploaded() ?? DBNull.Value });

                // Run
                cmdSite.CommandText = @"UPDATE [Test] SET [ArchiveFlag] = @ArchiveFlag, [DateUploaded] = @DateUploaded WHERE [PatientID] = @ID AND [Date] = @Date;";
                // Only the archive and upload columns are written, and base.Save is not called.
                // Zero affected rows means no Test row exists for this patient and time, which is
                // an error here rather than a cue to insert.
                if (cmdSite.ExecuteNonQuery() == 0)
                {
                    throw new InvalidOperationException("'hidden' tests expects data to already exist");
                }
            }
            finally
            {
                // Unset command
                Client.Settings.UnsetupCommand(siteConnectionID, cmdSite);
            }

            // Mark as saved
            SetSaved();

            // Done
            Shared.LoggingNote(2, "HiddenTest.Save(SQLiteCommand) ends");
        }
    }
}
