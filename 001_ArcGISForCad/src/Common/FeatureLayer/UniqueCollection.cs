using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Layers.FeatureLayers.Interface;

namespace ArcGISForCad.Common.FeatureLayer
{
    /// <summary>
    /// A list that holds at most one item per handle; items are looked up by their handle.
    /// </summary>
    public class UniqueCollection<TKey, TItem> : List<TItem> where TItem : IHandle<TKey>
    {
        /// <summary>
        /// The item with that handle, or the default (null) when there is none.
        /// </summary>
        public TItem this[TKey key] => this.FirstOrDefault(item => EqualityComparer<TKey>.Default.Equals(item.Handle, key));

        /// <summary>
        /// Adds the item unless it is null or an item with the same handle is already held.
        /// </summary>
        public bool InsertObject(TItem item)
        {
            if (item == null || this[item.Handle] != null) return false;
            Add(item);
            return true;
        }

        public bool RemoveObject(TKey key)
        {
            var item = this[key];
            return item != null && Remove(item);
        }
    }
}
