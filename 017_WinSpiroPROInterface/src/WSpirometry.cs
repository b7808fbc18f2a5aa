using BobsMethods;
using DeviceInterfaces;
using System;
using System.Text;

namespace WinSpiroPROInterface {
    /// <summary>
    /// A spirometry session performed or reviewed in winspiroPRO through WinSpiro.Run. The
    /// session's prediction equation is kept as its extra details.
    /// </summary>
    public class WSpirometry : Spirometry {
        static readonly Limit<double> _HeightValidation = new RangeLimit<double>(true, 1, true, 250, true);
        static readonly Limit<double> _WeightValidation = new RangeLimit<double>(true, 1, true, 450, true);
        static readonly RangeLimit<DateTime> _BirthDateValidation = new RangeLimit<DateTime>(true, () => DOB_MINIMUM, true, () => DOB_MAXIMUM, true);

        readonly WinSpiro _Software;

        string PredictionEquation;

        public override DeviceSoftware Software => _Software;

        public override bool CanReview => true;

        /// <summary>
        /// Latest TestDate among the session's tests; Run stamps each imported test one second
        /// after it.
        /// </summary>
        internal DateTime LastTestDate { get; set; }

        public static DateTime DOB_MINIMUM => DateTime.Today.AddYears(-150);

        public static DateTime DOB_MAXIMUM => DateTime.Today.AddYears(-3);

        protected override Limit<double> HeightValidation => _HeightValidation;

        protected override Limit<double> WeightKGValidation => _WeightValidation;

        protected override Limit<DateTime> BirthDateValidation => _BirthDateValidation;

        protected override Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;

        public WSpirometry() {
            _Software = WinSpiro.Instance;
        }

        public override string[] GetAvailableExportedFileTypes() {
            return new string[] { "pdf" };
        }

        public override byte[] GetExtraDetails() {
            if (PredictionEquation != null) {
                return Encoding.UTF8.GetBytes(PredictionEquation);
            }

            return new byte[1];
        }

        public override void SetExtraDetails(byte[] serializedExtraData) {
            PredictionEquation = Encoding.UTF8.GetString(serializedExtraData);
        }

        public override bool Perform() {
            if (State != StateEnum.NotDone) {
                throw new InvalidOperationException("Cannot perform a " + GetType().Name + " test if it has already been performed.");
            }

            return _Software.Run(this, CommandTypeEnum.Perform);
        }

        public override bool Review() {
            if (State == StateEnum.NotDone) {
                throw new InvalidOperationException("Cannot review a " + GetType().Name + " test if it hasn't been performed.");
            }

            return _Software.Run(this, CommandTypeEnum.Review);
        }
    }
}
