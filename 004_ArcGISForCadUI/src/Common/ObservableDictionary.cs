using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ArcGISForCad.UI.Common
{
    /// <summary>
    /// Key/value rows for bindings: every change tells the bound list to reload.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged
    {
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public TValue this[TKey key]
        {
            get => _items[key];
            set { _items[key] = value; OnChanged(); }
        }

        public void Add(TKey key, TValue value)
        {
            _items.Add(key, value);
            OnChanged();
        }

        private void OnChanged() =>
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
