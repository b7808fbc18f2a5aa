using System;

namespace BobsMethods
{
    /// <summary>
    /// A value between two bounds, each included or not; a bound is fixed or read on each test.
    /// </summary>
    public class RangeLimit<T> : Limit<T>
    {
        /// <summary>
        /// No bounds until SetMinimumLimit and SetMaximumLimit give them.
        /// </summary>
        public RangeLimit(bool isRequired) : base(isRequired) { }

        public RangeLimit(bool minimumInclusive, T minimum, bool maximumInclusive, T maximum, bool isRequired) : base(isRequired)
        {
            SetMinimumLimit(minimum, minimumInclusive);
            SetMaximum(() => maximum, maximumInclusive);
        }

        public RangeLimit(bool minimumInclusive, Func<T> minimum, bool maximumInclusive, Func<T> maximum, bool isRequired) : base(isRequired)
        {
            SetMinimum(minimum, minimumInclusive);
            SetMaximumLimit(maximum, maximumInclusive);
        }

        public void SetMinimumLimit(T minimum, bool inclusive)
        {
            SetMinimum(() => minimum, inclusive);
        }

        public void SetMaximumLimit(Func<T> maximum, bool inclusive)
        {
            SetMaximum(maximum, inclusive);
        }
    }
}
