using System;
using System.Collections.Generic;

namespace IndoorsForAutoCAD
{
    /// <summary>
    /// Pairs compare equal whatever their order: (A, B) equals (B, A).
    /// </summary>
    public class UnorderedTupleComparer<T> : IEqualityComparer<Tuple<T, T>>
    {
        private static readonly EqualityComparer<T> Items = EqualityComparer<T>.Default;

        public bool Equals(Tuple<T, T> x, Tuple<T, T> y)
        {
            return Items.Equals(x.Item1, y.Item1) && Items.Equals(x.Item2, y.Item2) || Items.Equals(x.Item1, y.Item2) && Items.Equals(x.Item2, y.Item1);
        }

        public int GetHashCode(Tuple<T, T> pair) => Items.GetHashCode(pair.Item1) ^ Items.GetHashCode(pair.Item2);
    }
}
