/*
 * Attaches SCP file access and database persistence to ECG tests through a side table keyed by
 * object identity. The ECG extension methods look up the ECGExtensionInfo registered for a given
 * ECG and forward the call to it. ECGExtensionInfo.Save and Populate each run the base
 * TestExtensionInfo step on the same command first. They then write or read the ECG table row for
 * that patient and test time, which holds the IsStatTest flag. Both bracket their work with
 * SetupSiteCommand, SetupOpen and UnsetupCommand, pass the same siteConnectionID to each, and make the
 * last call from a finally block.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using DeviceInterfaces;
using System.Data;
using System.Data.SQLite;
using BobsMethods;
using Shared;
using Settings = VALRARIX.Client.Settings;

namespace VALRARIX.Client
{
    public static class ECGExtension
    {
        /// <summary>
        /// Uses reference equality, so two ECG objects with identical contents get separate
        /// entries. The indexer lookups below throw KeyNotFoundException for an ECG that has no
        /// entry.
        /// </summary>
        internal static Dictionary<ECG, ECGExtensionInfo> ExtensionMapping = new Dictionary<ECG, ECGExtensionInfo>(ReferenceEqualityComparer.Instance);

        public static byte[] GetSCP(this ECG ecg)
        {
            return ExtensionMapping[ecg].GetSCP();
        }

        public static void SetSCP(this ECG ecg, byte[] value, SQLiteCommand cmdSite)
        {
            ExtensionMapping[ecg].SetSCP(value, cmdSite);
        }
    }

    internal class ECGExtensionInfo : TestExtensionInfo
    {
        public ECGExtensionInfo(ECG test) : base(test)
        {
        }

        public virtual byte[] GetSCP()
        {
            return GetFile(TestInformation.EXTENSION_SCP);
        }
        public virtual void SetSCP(byte[] value, SQLiteCommand cmdSite)
        {
            SetFile(TestInformation.EXTENSION_SCP, value, cmdSite);
        }


        /// <summary>
        /// Requires IsPinnedIn to be true and Instance to be an ECG. Both checks throw before any
        /// command setup, so a failed check leaves the command untouched.
        /// </summary>
        public override void Save(SQLiteCommand cmdSite, RijndaelManaged rij)
        {
            Shared.LoggingNote(2, "ECG.Save(SQLiteCommand) starts");
            if (Client.Settings.IsPinnedIn() == false)
            {
                throw new InvalidOperationException("ECG.Save assumes logged in");
            }
            if ((Instance as ECG) == null)
            {
                throw new InvalidOperationException("Expects Instance to be an ECG");
            }

            // Setup
            var siteConnectionID = Client.Settings.SetupSiteCommand(ref cmdSite);


            try
            {
                // Setup
                Client.Settings.SetupOpen(siteConnectionID, cmdSite);
                base.Save(cmdSite, rij);

                // Isn't already saved
                var para_ID = new SQLiteParameter("@ID", DbType.Int64, 8, "PatientID") { Value = GetNumericID() };
                cmdSite.Parameters.Add(para_ID);
                var para_Date = new SQLiteParameter("@Date", DbType.DateTime, 8, "Date") { Value = Instance.TestDateTime };
                cmdSite.Parameters.Add(para_Date);
                var para_IsStatTest = new SQLiteParameter("@IsStatTest", DbType.Boolean, 1, "IsStatTest") { Value = (Instance as ECG).IsStatTest };
                cmdSite.Parameters.Add(para_IsStatTest);

                // Submit to the database
                cmdSite.CommandText = @"INSERT INTO [ECG] ([PatientID], [Date], [IsStatTest]) VALUES (@ID, @Date, @IsStatTest) ON CONFLICT ([PatientID], [Date]) DO UPDATE SET [IsStatTest] = @IsStatTest;";
                // Upsert on the PatientID and Date pair: the first save inserts a row, and later
                // saves of the same test only overwrite IsStatTest, so repeated saves never add
                // duplicates. SQLite accepts this ON CONFLICT target only when those two columns
                // carry a unique constraint or index.
                cmdSite.ExecuteNonQuery();
            }
            finally
            {
                // Unset command
                Client.Settings.UnsetupCommand(siteConnectionID, cmdSite);
            }

            // All done
            Shared.LoggingNote(2, "ECG.Save(SQLiteCommand) ends");
        }

        protected internal override void Populate(SQLiteDataReader reader, SQLiteCommand cmdSite, RijndaelManaged rij)
        {
            Shared.LoggingNote(2, "ECGExtensionInfo.Populate");
            // Setup
            var siteConnectionID = Client.Settings.SetupSiteCommand(ref cmdSite);
            try
            {
                // Setup
                Client.Settings.SetupOpen(siteConnectionID, cmdSite);

                // Populate the test
                base.Populate(reader, cmdSite, rij);

                cmdSite.CommandText = "SELECT * FROM [ECG] WHERE [PatientID] = @ID AND [Date] = @Date;";
                var para_ID = new SQLiteParameter("@ID", DbType.Int64, 8, "PatientID") { Value = GetNumericID() };
                cmdSite.Parameters.Add(para_ID);
                var para_Date = new SQLiteParameter("@Date", DbType.DateTime, 8, "Date") { Value = Instance.TestDateTime };
                cmdSite.Parameters.Add(para_Date);

                // Only the first matching row is read. The PatientID and Date pair identifies a
                // single row under the upsert used in Save.
                using (var qrdr = cmdSite.ExecuteReader())
                {
                    qrdr.Read();
                    (Instance as ECG).IsStatTest = (bool)qrdr["IsStatTest"];
                }
            }
            finally
            {
                // Unset command
                Client.Settings.UnsetupCommand(siteConnectionID, cmdSite);
            }
        }
    }
}
