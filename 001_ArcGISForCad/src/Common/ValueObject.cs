using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// An object compared by the values it names in GetEqualityComponents, not by reference.
    /// </summary>
    public abstract class ValueObject<T> where T : ValueObject<T>
    {
        protected abstract IEnumerable<object> GetEqualityComponents();

        public override bool Equals(object obj) =>
            obj is T other && GetEqualityComponents().SequenceEqual(other.GetEqualityComponents());

        public override int GetHashCode() =>
            GetEqualityComponents().Aggregate(17, (hash, c) => hash * 23 + (c?.GetHashCode() ?? 0));

        public static bool operator ==(ValueObject<T> a, ValueObject<T> b) => a?.Equals(b) ?? b is null;

        public static bool operator !=(ValueObject<T> a, ValueObject<T> b) => !(a == b);
    }
}
