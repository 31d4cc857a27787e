using System.Collections.Generic;

namespace ArcGISForAutoCAD.Common
{
    /// <summary>
    /// A one-to-one map that looks up values by key (forward) and keys by value (backward).
    /// Adding a pair replaces the pair with the same key; when two keys share a value, the backward
    /// lookup gives the one added last. A missing entry gives the default.
    /// </summary>
    public class GenericBictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _forward = new Dictionary<TKey, TValue>();
        private readonly Dictionary<TValue, TKey> _backward = new Dictionary<TValue, TKey>();

        public GenericBictionary()
        {
        }

        public GenericBictionary(IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            foreach (var pair in pairs)
                Add(pair.Key, pair.Value);
        }

        public void Add(TKey key, TValue value)
        {
            Remove(key);
            _forward[key] = value;
            _backward[value] = key;
        }

        public void Add(IEnumerable<GenericRecord<TKey, TValue>> records)
        {
            foreach (var record in records)
                Add(record.Item1, record.Item2);
        }

        public void Remove(TKey key)
        {
            if (_forward.Remove(key, out var value) && _backward.TryGetValue(value, out var owner) &&
                EqualityComparer<TKey>.Default.Equals(owner, key))
                _backward.Remove(value);
        }

        public TValue ForwardQuery(TKey key) => key != null && _forward.TryGetValue(key, out var value) ? value : default;

        public IEnumerable<TValue> ForwardQuery() => _forward.Values;

        public TKey BackwardQuery(TValue value) => value != null && _backward.TryGetValue(value, out var key) ? key : default;
    }
}
