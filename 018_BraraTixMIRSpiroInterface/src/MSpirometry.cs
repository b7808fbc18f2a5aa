/*
 * Represents one spirometry session run through the MIRSpiro software, with the patient-data
 * limits it accepts. Perform and Review check State and then pass the session to MIRSpiro.Run, and
 * the prediction equation read from the results file travels through SetExtraDetails and
 * GetExtraDetails as UTF-8 bytes.
 */
using BobsMethods;
using DeviceInterfaces;
using System;
using System.Text;
namespace BraraTix.MIRSpiroInterface
{
    public class MSpirometry : Spirometry
    {
        /// <summary>
        /// Height is bounded by 1 and 250 and weight by 1 and 450, with the flags interpreted by
        /// RangeLimit.
        /// </summary>
        static readonly Limit<double> _HeightValidation = new RangeLimit<double>(true, 1, true, 250, true);
        static readonly Limit<double> _WeightValidation = new RangeLimit<double>(true, 1, true, 450, true);
        /// <summary>
        /// The birth-date bounds are lambdas, so each check uses the current day: from 150 years
        /// ago to 3 years ago.
        /// </summary>
        static readonly RangeLimit<DateTime> _BirthDateValidation = new RangeLimit<DateTime>(true, () => DOB_MINIMUM, true, () => DOB_MAXIMUM, true);
        readonly MIRSpiro _Software;
        string PredictionEquation;
        public override DeviceSoftware Software => _Software;
        public override bool CanReview => true;
        internal DateTime LastTestDate { get; set; }
        public override string[] GetAvailableExportedFileTypes()
        {
            return new string[] { "pdf" };
        }
        public static DateTime DOB_MINIMUM => DateTime.Today.AddYears(-150);
        public static DateTime DOB_MAXIMUM => DateTime.Today.AddYears(-3);
        protected override Limit<double> HeightValidation => _HeightValidation;
        protected override Limit<double> WeightKGValidation => _WeightValidation;
        protected override Limit<DateTime> BirthDateValidation => _BirthDateValidation;
        protected override Limit<SexEnum> GenderValidation => PatientInfo.SPECIFIC_GENDER;
        /// <summary>
        /// MIRSpiro.Instance must exist before any session is created; the session keeps that
        /// instance as its Software.
        /// </summary>
        public MSpirometry()
        {
            if (MIRSpiro.Instance == null)
            {
                throw new InvalidOperationException("You need to create an instance of MIRSpiro before you can create WSpirometries");
            }
            _Software = MIRSpiro.Instance;
        }
        public override byte[] GetExtraDetails()
        {
            if (PredictionEquation != null)
            {
                return Encoding.UTF8.GetBytes(PredictionEquation);
            }
            else
            {
                // With no equation stored, a single zero byte is returned rather than an empty
                // array.
                return new byte[1];
            }
        }

        /// <summary>
        /// Allowed only on an Empty session; Review below requires any other State.
        /// </summary>
        public override bool Perform()
        {
            if (State != StateEnum.Empty)
            {
                throw new InvalidOperationException("Cannot perform a " + GetType().Name + " test if it has already been performed.");
            }
            return ((MIRSpiro)Software).Run(this, CommandTypeEnum.Perform);
        }
        public override bool Review()
        {
            if (State == StateEnum.Empty)
            {
                throw new InvalidOperationException("Cannot review a " + GetType().Name + " test if it hasn't been performed.");
            }
            return ((MIRSpiro)Software).Run(this, CommandTypeEnum.Review);
        }

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
            PredictionEquation = Encoding.UTF8.GetString(serializedExtraData);
        }
    }
}
