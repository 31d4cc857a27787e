/*
 * Base for view models that each wrap one model object. InstanceReferenceEquals treats two
 * wrappers as equal only when they wrap the very same object, and Unsubscribe is an empty hook
 * that subclasses may override.
 */
using ArcGISForCad.UI.Common;
using ArcGISForCad.Layers;
using System.Windows;
using System.Windows.Controls;

namespace ArcGISForCad.UI.FeatureDataset
{
    abstract class FeatureDatasetViewModelBase<TBase> : ArcGISForCad.UI.Common.ViewModel
    {
        protected TBase Instance { get; set; }

        protected FeatureDatasetViewModelBase(TBase baseObject)
        {
            Instance = baseObject;
        }

        public static bool InstanceReferenceEquals(FeatureDatasetViewModelBase<TBase> left, FeatureDatasetViewModelBase<TBase> right)
        {
            return ReferenceEquals(left.Instance, right.Instance);
        }

        public virtual void Unsubscribe() { }

    }
}
