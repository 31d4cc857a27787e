/*
 * Pairs any value with a selection flag that raises PropertyChanged, so bound views can track
 * whether items that have no flag of their own are selected.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ArcGISForCad.UI.Common
{
    public class SelectableObject<T> : INotifyPropertyChanged
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get => this._isSelected;
            set
            {
                // Returns early when the value is unchanged, so setting the same value again
                // raises no change event.
                if (this._isSelected == value)
                {
                    return;
                }
                this._isSelected = value;
                this.OnPropertyChanged(nameof(this.IsSelected));
            }
        }

        public T ObjectData { get; set; }

        public SelectableObject(T objectData)
        {
            this.ObjectData = objectData;
        }

        public SelectableObject(T objectData, bool isSelected)
        {
            // No handler can be attached while the constructor runs, so setting IsSelected here
            // notifies nobody.
            this.IsSelected = isSelected;
            this.ObjectData = objectData;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
