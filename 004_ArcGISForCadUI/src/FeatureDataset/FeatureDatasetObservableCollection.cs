/*
 * Keeps a WPF-observable list of view models in step with layer add and remove events. ItemAdded
 * and ItemRemoved are event handlers, and each turns the changed feature layer into a T, using the
 * supplied converter or else T's constructor that takes the layer. ItemAdded appends that T;
 * ItemRemoved uses it to find the entry to remove. The optional comparer lets removal match an
 * existing entry instead of the freshly built one.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ArcGISForCad.Common;

namespace ArcGISForCad.UI.FeatureDataset
{
    /// <summary>
    /// This ObservableCollection manages ViewModel instances of a particular type based on the AfcLayer's corresponding event lists.
    /// Raised AfcLayer events will automatically add/remove corresponding ViewModel instances.
    /// </summary>
    /// <typeparam name="T">Type of the ViewModel instances the collection will manage</typeparam>
    public class FeatureDatasetObservableCollection<T> : ObservableCollection<T> where T : class
    {
        /// <summary>
        /// Optional. When it is null, removal passes the newly built T straight to Remove, so
        /// matching then depends on T's own Equals.
        /// </summary>
        private readonly Func<T, T, bool> _equalityComparer;
        private readonly Func<object, T> _converter;

        public FeatureDatasetObservableCollection(Func<T, T, bool> comparer = null, Func<object, T> generator = null)
        {
            _equalityComparer = comparer;
            _converter = generator;
        }

        public void ItemAdded<TItem>(object sender, ItemAddedArgs<TItem> args)
        {
            // Items that are not feature layers are ignored, so the handler can be attached to
            // events carrying any item type.
            if (!(args.ModifiedItem is ArcGISForCad.Layers.FeatureLayers.AfcFeatureLayer instance))
            {
                return;
            }

            // Without a converter, T must have a public constructor taking the layer, or
            // CreateInstance throws.
            var convertedItem = _converter != null ? _converter(instance) : (T)Activator.CreateInstance(typeof(T), instance);
            if (convertedItem == null)
            {
                return;
            }

            Add(convertedItem);
        }

        public void ItemRemoved<TItem>(object sender, ItemRemovedArgs<TItem> args)
        {
            if (!(args.ModifiedItem is ArcGISForCad.Layers.FeatureLayers.AfcFeatureLayer instance))
            {
                return;
            }

            var convertedItem = _converter != null ? _converter.Invoke(instance) : (T)Activator.CreateInstance(typeof(T), instance);
            if (convertedItem == null)
            {
                return;
            }

            // With a comparer, the first contained item that matches is removed; if none matches,
            // nothing changes.
            var containedItem = _equalityComparer != null ? this.FirstOrDefault(x => _equalityComparer(x, convertedItem)) : convertedItem;
            if (containedItem == null)
            {
                return;
            }

            Remove(containedItem);
        }
    }
}
