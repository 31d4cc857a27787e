/*
 * Bindable layer row pairing a layer name with a selection flag. Both setters go through the base
 * class's SetProperty.
 */
namespace IndoorsForAutoCAD.Common
{
    public class LayerItem : NotifyPropertyChangedBase
    {
        private string _layerName;
        public string LayerName
        {
            get { return _layerName; }
            set { SetProperty(ref _layerName, value); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }
    }
}
