namespace BobsMethods
{
    /// <summary>
    /// How the values given to a Limit after its minimum are read.
    /// </summary>
    public enum LimitType
    {
        /// <summary>
        /// Only a minimum (and a maximum read on each test, when one is given).
        /// </summary>
        Minimum,
        /// <summary>
        /// One maximum follows; both bounds are included.
        /// </summary>
        InclusiveRange,
        /// <summary>
        /// The values that follow are refused.
        /// </summary>
        ExclusiveLiterally,
    }
}
