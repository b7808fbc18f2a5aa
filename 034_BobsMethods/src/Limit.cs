using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BobsMethods
{
    /// <summary>
    /// A validation rule for one field, usable without knowing the field's type.
    /// </summary>
    public abstract class Limit
    {
        protected Limit(bool isRequired)
        {
            IsRequired = isRequired;
        }

        /// <summary>
        /// Whether a missing (null) value fails the rule.
        /// </summary>
        public bool IsRequired { get; }

        /// <summary>
        /// Tests a boxed value; null passes only when the field is not required.
        /// </summary>
        public abstract bool Test(object value);

        /// <summary>
        /// The rule as a JSON object, e.g. {"required":true,"minimum":1,"maximum":250}.
        /// </summary>
        public abstract string ToJSON();

        protected static string JSONValue(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string text: return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case DateTime date: return "\"" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"";
                case Enum name: return "\"" + name + "\"";
                case bool flag: return flag ? "true" : "false";
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return JSONValue(value.ToString());
            }
        }
    }

    /// <summary>
    /// A rule for values of type T: a range (each bound inclusive or not, fixed or read on each
    /// test), a list of the only values allowed, or values refused.
    /// </summary>
    public class Limit<T> : Limit
    {
        /// <summary>
        /// Stands for "no bound": the type's default, which excludes nothing as a lower bound for
        /// dates and for enums numbered from 0.
        /// </summary>
        public static T Never => default(T);

        private Func<T> _Minimum, _Maximum;
        private bool _MinimumInclusive = true, _MaximumInclusive = true;
        private T[] _Allowed, _Excluded;

        protected Limit(bool isRequired) : base(isRequired) { }

        /// <summary>
        /// A required value between the two bounds, both included.
        /// </summary>
        public Limit(T minimum, T maximum) : this(() => minimum, () => maximum) { }
        public Limit(T minimum, Func<T> maximum) : this(() => minimum, maximum) { }
        public Limit(Func<T> minimum, Func<T> maximum) : this(true)
        {
            SetMinimum(minimum, true);
            SetMaximum(maximum, true);
        }

        /// <summary>
        /// A required value that is one of these.
        /// </summary>
        public Limit(params T[] allowed) : this(true)
        {
            SetAllowed(allowed);
        }

        /// <summary>
        /// A required value not below the minimum. For InclusiveRange the one value after it is the
        /// maximum (included); for ExclusiveLiterally the values after it are refused.
        /// </summary>
        public Limit(LimitType type, T minimum, params T[] values) : this(true)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            SetMinimum(() => minimum, true);
            switch (type)
            {
                case LimitType.InclusiveRange:
                    if (values.Length != 1) throw new ArgumentException("An inclusive range takes one maximum", nameof(values));
                    T maximum = values[0];
                    SetMaximum(() => maximum, true);
                    break;
                case LimitType.ExclusiveLiterally:
                    _Excluded = values;
                    break;
                default:
                    if (values.Length != 0) throw new ArgumentException($"{type} takes no values", nameof(values));
                    break;
            }
        }

        /// <summary>
        /// A required value not below the minimum and not above the maximum, which is read on each
        /// test.
        /// </summary>
        public Limit(LimitType type, T minimum, Func<T> maximum) : this(true)
        {
            if (type == LimitType.ExclusiveLiterally) throw new ArgumentException("No values to refuse", nameof(type));
            SetMinimum(() => minimum, true);
            SetMaximum(maximum, true);
        }

        protected void SetAllowed(T[] allowed)
        {
            _Allowed = allowed ?? throw new ArgumentNullException(nameof(allowed));
        }

        protected void SetMinimum(Func<T> minimum, bool inclusive)
        {
            _Minimum = minimum ?? throw new ArgumentNullException(nameof(minimum));
            _MinimumInclusive = inclusive;
        }

        protected void SetMaximum(Func<T> maximum, bool inclusive)
        {
            _Maximum = maximum ?? throw new ArgumentNullException(nameof(maximum));
            _MaximumInclusive = inclusive;
        }

        public override bool Test(object value)
        {
            return value == null ? !IsRequired : Test((T)value);
        }

        public virtual bool Test(T value)
        {
            if (value == null) return !IsRequired;
            if (_Allowed != null && Array.IndexOf(_Allowed, value) < 0) return false;
            if (_Excluded != null && Array.IndexOf(_Excluded, value) >= 0) return false;
            if (_Minimum != null)
            {
                int comparison = Comparer<T>.Default.Compare(value, _Minimum());
                if (comparison < 0 || (comparison == 0 && !_MinimumInclusive)) return false;
            }
            if (_Maximum != null)
            {
                int comparison = Comparer<T>.Default.Compare(value, _Maximum());
                if (comparison > 0 || (comparison == 0 && !_MaximumInclusive)) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries to correct a value that fails the rule; true when value now holds a passing
        /// value. A range or a list has no correction to offer.
        /// </summary>
        public virtual bool Fix(ref T value)
        {
            return false;
        }

        public override string ToJSON()
        {
            var parts = new List<string> { "\"required\":" + JSONValue(IsRequired) };
            if (_Minimum != null)
            {
                parts.Add("\"minimum\":" + JSONValue(_Minimum()));
                parts.Add("\"minimumInclusive\":" + JSONValue(_MinimumInclusive));
            }
            if (_Maximum != null)
            {
                parts.Add("\"maximum\":" + JSONValue(_Maximum()));
                parts.Add("\"maximumInclusive\":" + JSONValue(_MaximumInclusive));
            }
            if (_Allowed != null)
                parts.Add("\"allowed\":[" + string.Join(",", _Allowed.Select(item => JSONValue(item))) + "]");
            if (_Excluded != null)
                parts.Add("\"excluded\":[" + string.Join(",", _Excluded.Select(item => JSONValue(item))) + "]");
            return "{" + string.Join(",", parts) + "}";
        }
    }
}
