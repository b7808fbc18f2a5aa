/*
 * Spirometry test bound to the shared device-software instance. It supplies the demographic limits
 * the base class validates against and hands performing and reviewing to that instance's Run, with
 * a new-test or a review command. Perform is allowed only while the state is Waiting, and Review
 * only once the state has left Waiting. Otherwise either call throws InvalidOperationException.
 */
namespace BraraTix.BlueCherryInterface
{
    using BobsMethods;
    using DeviceInterfaces;
    using System;

    public class BCSpirometry : Spirometry
    {
        private static readonly Limit<DateTime> _DOBLimit = new Limit<DateTime>(LimitType.Minimum, Limit<DateTime>.Never, () => DateTime.Today);
        /// <summary>
        /// The range is inclusive, so 85.0 and 226.0 themselves pass.
        /// </summary>
        private static readonly Limit<double> _HeightLimit = new Limit<double>(LimitType.InclusiveRange, 85.0, 226.0);
        private readonly BlueCherry _Software;
        /// <summary>
        /// The range is inclusive, so 16.0 and 330.0 themselves pass.
        /// </summary>
        private static readonly Limit<double> _WeightLimit = new Limit<double>(LimitType.InclusiveRange, 16.0, 330.0);
        private static readonly Limit<NationalityEnum> _RaceLimit = new Limit<NationalityEnum>(LimitType.ExclusiveLiterally, Limit<NationalityEnum>.Never, NationalityEnum.Unknown, NationalityEnum.Other, NationalityEnum.Aboriginal_And_Torres_Straight_Islander);

        /// <summary>
        /// The shared instance must exist first. Every test built here keeps a reference to that
        /// one instance, which Software returns and which Perform and Review call.
        /// </summary>
        public BCSpirometry()
        {
            if (BlueCherry.Instance == null)
            {
                throw new InvalidOperationException("You need to create an instance of BlueCherry before you can create BCSpirometrys");
            }
            this._Software = BlueCherry.Instance;
        }

        public override bool CanReview =>
            true;

        protected override Limit<DateTime> BirthDateValidation =>
            _DOBLimit;

        protected override Limit<double> HeightValidation =>
            _HeightLimit;

        protected override Limit<NationalityEnum> RaceValidation =>
            _RaceLimit;

        public override string[] GetAvailableExportedFileTypes() =>
            new string[] { "pdf" };

        /// <summary>
        /// Always returns a single zero byte, and SetExtraDetails below ignores what it is given,
        /// so nothing round-trips.
        /// </summary>
        public override byte[] GetExtraDetails() =>
            new byte[0x1];

        public override bool Perform() =>
            (base.State == Test.StateEnum.Waiting) ? this._Software.Run(this, GDTInterface.CommandType.NEW_TEST) : throw new InvalidOperationException("Cannot perform a " + base.GetType().Name + " test if it has already been performed.");

        /// <summary>
        /// Any state other than Waiting is accepted here.
        /// </summary>
        public override bool Review() =>
            (base.State != Test.StateEnum.Waiting) ? this._Software.Run(this, GDTInterface.CommandType.REVIEW) : throw new InvalidOperationException("Cannot review a " + base.GetType().Name + " test if it hasn't been performed.");

        public override void SetExtraDetails(byte[] serializedExtraData)
        {
        }

        public override DeviceSoftware Software =>
            this._Software;

        protected override Limit<double> WeightKGValidation =>
            _WeightLimit;
    }
}
