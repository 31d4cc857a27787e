using System.Collections.Generic;
using System.ComponentModel;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// Base of the domain objects that own their parts (portals, maps, documents, layers,
    /// locators); tells listeners when one of their properties changes.
    /// </summary>
    public abstract class AggregateRoot : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public long Id { get; protected set; }

        protected void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and notifies only when it differs from the current one.
        /// </summary>
        protected bool Set<T>(string propertyName, ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Notify(propertyName);
            return true;
        }
    }
}
