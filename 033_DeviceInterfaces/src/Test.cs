using BobsMethods;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DeviceInterfaces
{
    /// <summary>
    /// A test of a patient that a device software performs: the patient's details as the test
    /// was taken, when it was taken, its result files and any device-specific details.
    /// </summary>
    public abstract class Test : PatientInfo, IComparable<Test>
    {
        /// <summary>
        /// Where a test stands. Plug-ins and the client name the same states differently; those
        /// names are given the value they mean.
        /// </summary>
        public enum StateEnum
        {
            /// <summary>
            /// Not yet performed (or its result not yet collected).
            /// </summary>
            NotDone,
            /// <summary>
            /// Has results, but probably not all of them (a spirometry session without a post test).
            /// </summary>
            LikelyNotDone,
            /// <summary>
            /// Performed and its results collected.
            /// </summary>
            Done,
            Overdue,
            Recording,
            Video,
            ComplexPDF,
            Unknown,

            ReadyToPerform = NotDone, Startup = NotDone, Empty = NotDone, Idle = NotDone, Waiting = NotDone,
            Written = NotDone, READY = NotDone, Created = NotDone, Remote = NotDone, Pending = NotDone,
            Completed = Done, Complete = Done, READ = Done, TestFinished = Done, Ready = Done,
        }

        protected Test() : base() { }

        /// <summary>
        /// When the test was taken, in UTC; MinValue until it is known.
        /// </summary>
        public DateTime TestDateTime { get; set; } = DateTime.MinValue;
        public String Comments;
        /// <summary>
        /// The result files, by ID (e.g. "pdf", "scp").
        /// </summary>
        public readonly Dictionary<string, DataFile> DataFiles = new Dictionary<string, DataFile>();

        public abstract StateEnum State { get; }
        public abstract TestTypeEnum TestType { get; }
        public abstract DeviceSoftware Software { get; }
        public abstract Boolean CanReview { get; }

        /// <summary>
        /// Runs the device software to take the test and collects its results; false when no
        /// result was taken.
        /// </summary>
        public abstract Boolean Perform();
        /// <summary>
        /// Opens the test's results in the device software, collecting any changes made there.
        /// </summary>
        public abstract Boolean Review();
        /// <summary>
        /// The device-specific details kept with the test, which SetExtraDetails reads back.
        /// </summary>
        public abstract Byte[] GetExtraDetails();
        public abstract void SetExtraDetails(Byte[] serializedExtraData);

        /// <summary>
        /// The file types the test can hand out; by default those of the files it holds.
        /// </summary>
        public virtual String[] GetAvailableExportedFileTypes()
        {
            return DataFiles.Keys.ToArray();
        }

        /// <summary>
        /// Adds a result file, replacing any file with the same ID.
        /// </summary>
        public void AddFile(String id, Byte[] content)
        {
            DataFiles[id] = new DataFile(id, content);
        }
        public void AddFile(String id, String path)
        {
            DataFiles[id] = new DataFile(id, path);
        }
        public void AddFile(String id, Func<string, Byte[]> getContentDelegate)
        {
            DataFiles[id] = new DataFile(id, getContentDelegate);
        }

        /// <summary>
        /// The patient's details, then the test's date, comments, extra details and every result
        /// file (by ID order) with its content.
        /// </summary>
        protected override Byte[] ToBinary()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BlobWriter writer = new BlobWriter(1, stream, Encoding.UTF8, false))
                {
                    writer.Write(base.ToBinary());
                    writer.Write(TestDateTime.Ticks);
                    writer.WriteNullable(Comments);
                    Byte[] extraDetails = GetExtraDetails();
                    writer.Write(extraDetails != null);
                    if (extraDetails != null) writer.Write(extraDetails);
                    writer.Write(DataFiles.Count);
                    foreach (KeyValuePair<string, DataFile> file in DataFiles.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    {
                        writer.Write(file.Key);
                        writer.Write(file.Value.Content);
                    }
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// A SHA-256 hash of the test's binary form, which changes when any detail or result
        /// changes.
        /// </summary>
        public Byte[] GetHash()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(ToBinary());
        }

        /// <summary>
        /// Tests are ordered by when they were taken.
        /// </summary>
        public int CompareTo(Test other)
        {
            return other == null ? 1 : TestDateTime.CompareTo(other.TestDateTime);
        }
    }
}
