/*
 * Represents one ECG test run through the device-software singleton, which must exist before any
 * instance is created. The constructor borrows that singleton's log sink for its own prefixed
 * logger. Perform hands the test and its chosen ECG variant to the singleton's Run. The variant is
 * kept across storage in the extra-details blob, and Review is not supported.
 */
using BraraTix.NoravInterface.Properties;
using BobsMethods;
using DeviceInterfaces;
using GDTInterface;
using System;
using System.Linq;
using System.IO;

namespace BraraTix.NoravInterface
{
    public class NECG : ECG
    {
        public DiagnosticLogger Diagnostic { get; private set; }
        

        public override DeviceSoftware Software => SoftwareNorav;
        private Norav SoftwareNorav { get; set; }

        public override bool CanReview => false;

        /// <summary>
        /// When unset, Perform falls back to RestingECG; GetExtraDetails saves it and
        /// SetExtraDetails restores it.
        /// </summary>
        NoravECGType? ECGTestType { get; set; }


        /// <summary>
        /// Names must be 1 to 25 characters, height 1 to 300, and the birth date no later than
        /// today.
        /// </summary>
        protected override Limit<string> FirstNameValidation => new LengthLimit(true, 1, 25);
        protected override Limit<string> LastNameValidation => new LengthLimit(true, 1, 25);
        protected override Limit<double> HeightValidation => new RangeLimit<double>(true, 1, true, 300, true);
        protected override Limit<DateTime> BirthDateValidation => new RangeLimit<DateTime>(true, new DateTime(1753, 1, 1, hour: 0, minute: 0, second: 0, kind: DateTimeKind.Utc), true, DateTime.Today, true);
        protected override Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;

        public NECG() : base()
        {
            if (Norav.Instance == null)
            {
                throw new InvalidOperationException("You need to create an instance of Norav before you can create NECGs");
            }

            SoftwareNorav = Norav.Instance;
            // Shares the singleton's sink, so output goes wherever that logger writes; the prefix
            // joins the software name and the test type.
            Diagnostic = new DiagnosticLogger(software: SoftwareNorav,
                innerLog: SoftwareNorav.Diagnostic.InnerLog,
                prefix: $"{SoftwareNorav.Name} {TestType}");
        }

        /// <summary>
        /// Reads a version-1 blob holding one nullable byte, the inverse of GetExtraDetails; a null
        /// byte clears the ECG variant.
        /// </summary>
        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            using (var ms = new MemoryStream(serializedExtraData))
            using (var reader = new BlobReader(1, ms))
            {
                var testType = reader.ReadNullableByte();
                this.ECGTestType = testType == null ? null : (NoravECGType?)testType;
            }
        }

        public override byte[] GetExtraDetails()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BlobWriter(1, ms))
            {
                writer.WriteNullable(ECGTestType != null ? (byte?)ECGTestType : null);
                return ms.ToArray();
            }
        }

        public override bool Perform()
        {
            Diagnostic.Log("Perform");
            // A test can be performed only once, and only from the Startup state.
            if (this.State != StateEnum.Startup)
            {
                throw new InvalidOperationException("Cannot perform an " + this.GetType().Name +
                                                    " if it has already been performed.");
            }

            return SoftwareNorav.Run(this, ECGTestType ?? NoravECGType.RestingECG, CommandType.PE);
        }

        public override bool Review()
        {
            throw new DeviceException("Review should never be called as CanReview is false");
        }
    }
}
