namespace BobsMethods
{
    /// <summary>
    /// Holds one value by reference, so a form or a callback can hand a result back to the code
    /// that created the wrapper.
    /// </summary>
    public class Wrapper<T>
    {
        public T Value { get; set; }

        public Wrapper(T value)
        {
            Value = value;
        }
    }
}
