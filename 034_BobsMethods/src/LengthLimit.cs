namespace BobsMethods
{
    /// <summary>
    /// A text whose length lies between a minimum (if any) and a maximum, both included. A text
    /// that is too long is corrected by cutting it to the maximum.
    /// </summary>
    public class LengthLimit : Limit<string>
    {
        private readonly int? _MinimumLength;
        private readonly int _MaximumLength;

        public LengthLimit(bool isRequired, int? minimumLength, int maximumLength) : base(isRequired)
        {
            _MinimumLength = minimumLength;
            _MaximumLength = maximumLength;
        }

        public override bool Test(string value)
        {
            if (value == null) return !IsRequired;
            return value.Length <= _MaximumLength && (_MinimumLength == null || value.Length >= _MinimumLength);
        }

        public override bool Fix(ref string value)
        {
            if (value == null || value.Length <= _MaximumLength) return false;
            string cut = value.Substring(0, _MaximumLength);
            if (!Test(cut)) return false;
            value = cut;
            return true;
        }

        public override string ToJSON()
        {
            return "{\"required\":" + JSONValue(IsRequired)
                + (_MinimumLength == null ? "" : ",\"minimumLength\":" + JSONValue(_MinimumLength.Value))
                + ",\"maximumLength\":" + JSONValue(_MaximumLength) + "}";
        }
    }
}
