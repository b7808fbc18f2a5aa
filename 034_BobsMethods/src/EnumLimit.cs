namespace BobsMethods
{
    /// <summary>
    /// A value that is one of the listed ones.
    /// </summary>
    public class EnumLimit<T> : Limit<T>
    {
        public EnumLimit(bool isRequired, params T[] allowed) : base(isRequired)
        {
            SetAllowed(allowed);
        }
    }
}
