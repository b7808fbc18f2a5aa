using DeviceInterfaces;
using BobsMethods;
using System;
using System.IO;

namespace ECGProInterface
{
    /// <summary>
    /// A 12-lead resting ECG taken through ECGpro: ECGPro.Run hands the patient over by GDT and
    /// reads the answer back; ECGpro's exported SCP and PDF (ECGPro.OutputSCPPath, OutputPDFPath)
    /// written during the run become the test's files.
    /// </summary>
    public class EPECG : ECG, IECGProTest
    {
        private ECGPro _Software;

        // ECGpro's limits on what it is given, as for its ABPM tests (EPABPM).
        private static readonly Limit<string> _IDValidation = new LengthLimit(true, 1, 10);
        private static readonly Limit<double> _HeightValidation = new RangeLimit<double>(false, 0, true, 250, true);
        private static readonly Limit<double> _WeightValidation = new RangeLimit<double>(false, 0, true, 300, true);
        protected override Limit<string> IDValidation => _IDValidation;
        protected override Limit<double> HeightValidation => _HeightValidation;
        protected override Limit<double> WeightKGValidation => _WeightValidation;
        protected override Limit<DateTime> BirthDateValidation => new RangeLimit<DateTime>(true, () => EPABPM.DOB_MINIMUM, true, () => EPABPM.DOB_MAXIMUM, true);
        protected override Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;

        public override DeviceSoftware Software => _Software;

        public override bool CanReview => false;

        public override string[] GetAvailableExportedFileTypes()
        {
            return new string[] { "scp", "pdf" };
        }

        public DateTime DateCollected { get; set; }

        public ECGTypeEnum ECGTestType => ECGTypeEnum.Resting12;

        public EPECG()
        {
            if (ECGPro.Instance == null)
                throw new InvalidOperationException("You need to create an instance of ECGPro before you can create EPECGs");
            _Software = ECGPro.Instance;
        }

        public override bool Perform()
        {
            Diagnostic.Log("EPECG Perform");
            if (State == StateEnum.Done)
                throw new InvalidOperationException("Cannot perform an EPECG if it has already been performed.");
            if (!_Software.Run(this, GDTInterface.CommandType.Begin))
                return false;
            AddExport("scp", ECGPro.OutputSCPPath);
            AddExport("pdf", ECGPro.OutputPDFPath);
            return DataFiles.Count > 0;
        }

        /// <summary>
        /// Takes an export file that ECGpro wrote during this run.
        /// </summary>
        private void AddExport(string id, string path)
        {
            if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= _Software.DateOfStart)
                AddFile(id, File.ReadAllBytes(path));
            else
                Diagnostic.Log("No " + id + " exported to " + path);
        }

        public override bool Review()
        {
            throw new InvalidOperationException("Reviews aren't accepted for AmedTec ECGPro ECGs");
        }

        public override byte[] GetExtraDetails()
        {
            using (var memoryStream = new MemoryStream())
            using (var writer = new BlobWriter(1, memoryStream))
            {
                writer.WriteNullable(DateCollected == DateTime.MinValue ? (long?)null : DateCollected.Ticks);
                return memoryStream.ToArray();
            }
        }

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            using (var memoryStream = new MemoryStream(serializedExtraData))
            using (var reader = new BlobReader(1, memoryStream))
                DateCollected = reader.ReadNullableInt64() is long ticks ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue;
        }
    }
}
