/*
 * An ABPM test carried out through ECGPro's Run, which must have an instance before any of these
 * tests is built. Perform sends the patient with Begin and attaches a PDF only when one was
 * written during that run. The validation overrides bound patient data before Run accepts it. The
 * collection date and recording start are stored as a versioned blob.
 */
using DeviceInterfaces;
using BobsMethods;
using System;
using System.IO;

namespace ECGProInterface
{
    public class EPABPM : ABPM, IECGProTest
    {
        private ECGPro _Software;

        /// <summary>
        /// Built on first use and then shared by every instance, limiting IDs to a length between 1
        /// and 10.
        /// </summary>
        private static Limit<string> _IDValidation;
        protected override Limit<string> IDValidation
        {
            get
            {
                if (_IDValidation == null)
                    _IDValidation = new LengthLimit(true, 1, 10);
                return _IDValidation;
            }
        }
        public static DateTime DOB_MINIMUM { get { return DateTime.Today.AddYears(-150); } }
        public static DateTime DOB_MAXIMUM { get { return DateTime.Today; } }
        static Limit<double> _HeightValidation = new RangeLimit<double>(false, 0, true, 250, true);
        protected override Limit<double> HeightValidation
        {
            get { return _HeightValidation; }
        }
        static Limit<double> _WeightValidation = new RangeLimit<double>(false, 0, true, 300, true);
        protected override Limit<double> WeightKGValidation
        {
            get { return _WeightValidation; }
        }
        protected override Limit<DateTime> BirthDateValidation
        {
            // Built on each read with lambdas, so the bounds follow today's date at the moment of
            // the check, spanning 150 years back to today.
            get { return new RangeLimit<DateTime>(true, () => DOB_MINIMUM, true, () => DOB_MAXIMUM, true); }
        }
        protected override Limit<SexEnum> GenderValidation
        {
            get { return DeviceInterfaces.PatientInfo.SPECIFIC_GENDER; }
        }

        public override DeviceSoftware Software { get { return _Software; } }

        public override bool CanReview => false;

        public override string[] GetAvailableExportedFileTypes()
        {
            return new string[] { "pdf" };
        }

        /// <summary>
        /// The time the ECG was collected.
        /// </summary>
        public DateTime DateCollected { get; set; }

        public ECGTypeEnum ECGTestType => ECGTypeEnum.HolterRR;

        public EPABPM()
        {
            if (ECGPro.Instance == null)
                throw new InvalidOperationException("You need to create an instance of ECGPro before you can create EPABPMs");
            _Software = ECGPro.Instance;
        }

        public override bool Perform()
        {
            Diagnostic.Log("EPABPM Perform");
            if (State == StateEnum.TestFinished)
                throw new InvalidOperationException("Cannot perform an EPABPM if it has already been performed.");
            // Fails without adding files when Run reports no export, no usable device or a patient
            // mismatch.
            if (!_Software.Run(this, GDTInterface.CommandType.Begin))
                return false;
            // The report ECGpro exported on reading out the recorder; programming it exports none.
            if (File.Exists(ECGPro.OutputPDFPath) && File.GetLastWriteTimeUtc(ECGPro.OutputPDFPath) >= _Software.DateOfStart)
                AddFile("pdf", File.ReadAllBytes(ECGPro.OutputPDFPath));
            return true;
        }

        /// <summary>
        /// This function should not be called. The Results should be acquired when the ECG is performed.
        /// </summary>
        public override bool Review()
        {
            throw new InvalidOperationException("Reviews aren't accepted for AmedTec ECGPro ABPM tests");
        }

        /// <summary>
        /// Order must match SetExtraDetails: the collection date's ticks, or null when it is
        /// MinValue, then the recording start's ticks, then one zero byte. Both sides pass 2 to the
        /// blob writer and reader.
        /// </summary>
        public override byte[] GetExtraDetails()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BlobWriter(2, memoryStream))
                {
                    writer.WriteNullable(DateCollected == DateTime.MinValue ? (long?)null : DateCollected.Ticks);
                    writer.Write(StartRecordingDateTime.Ticks);
                    writer.Write((byte)0); // null for some reason
                    return memoryStream.ToArray();
                }
            }
        }

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            using (var memoryStream = new MemoryStream(serializedExtraData))
            {
                using (var reader = new BlobReader(2, memoryStream))
                {
                    // Ticks are read back as UTC, and a null entry restores MinValue, which
                    // GetExtraDetails writes back out as null.
                    DateCollected = reader.ReadNullableInt64() is long ticksCollected ? new DateTime(ticksCollected, DateTimeKind.Utc) : DateTime.MinValue;
                    StartRecordingDateTime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                    reader.ReadByte(); // null for some reason
                }
            }
        }
    }
}
