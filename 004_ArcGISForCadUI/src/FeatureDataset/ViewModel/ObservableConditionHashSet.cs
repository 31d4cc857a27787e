using System.Collections.ObjectModel;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    /// <summary>
    /// The values chosen for a condition, bindable; a value already in the set is not added again.
    /// </summary>
    internal class ObservableConditionHashSet : ObservableCollection<ConditionValueWrapper>
    {
        protected override void InsertItem(int index, ConditionValueWrapper item)
        {
            if (!Contains(item)) base.InsertItem(index, item);
        }
    }
}
