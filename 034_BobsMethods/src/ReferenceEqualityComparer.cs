using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BobsMethods
{
    /// <summary>
    /// Compares objects by reference only, whatever their own Equals says. Being an
    /// IEqualityComparer of object, it serves dictionaries keyed by any reference type.
    /// </summary>
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

        private ReferenceEqualityComparer() { }

        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
