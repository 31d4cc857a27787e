using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// Base of the closed value sets: each kind lists its instances as public static readonly
    /// fields; two instances are equal when they are of the same type and value.
    /// </summary>
    public abstract class Enumeration : IComparable
    {
        protected Enumeration(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int Value { get; }

        public string DisplayName { get; }

        public static IEnumerable<T> GetAll<T>() where T : Enumeration =>
            typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Select(f => f.GetValue(null)).OfType<T>();

        public override bool Equals(object obj) =>
            obj is Enumeration other && GetType() == other.GetType() && Value == other.Value;

        public override int GetHashCode() => Value.GetHashCode();

        public int CompareTo(object other) => Value.CompareTo(((Enumeration)other).Value);

        public override string ToString() => DisplayName;
    }
}
