using System;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// Wrapper for strings that allows them to be used as keys in a case insensitive way.
    /// </summary>
    public class InsensitiveComparisonString
    {
        public static readonly InsensitiveComparisonString Empty = new InsensitiveComparisonString(string.Empty);

        private readonly string _data;

        public InsensitiveComparisonString(string data)
        {
            _data = data ?? string.Empty;
        }

        public int Length => _data.Length;

        public static implicit operator InsensitiveComparisonString(string s) => s == null ? null : new InsensitiveComparisonString(s);

        public static implicit operator string(InsensitiveComparisonString s) => s?._data;

        /// <summary>
        /// A plain string is accepted too, by converting it to this wrapper first.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as InsensitiveComparisonString ?? (obj is string s ? new InsensitiveComparisonString(s) : null);
            return other is not null && _data.Equals(other._data, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_data);

        public override string ToString() => _data;
    }
}
