using System;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// Raised by collections of T when an item is added or removed.
    /// </summary>
    public interface INotifyItemsModified<T>
    {
        event EventHandler<ItemAddedArgs<T>> ItemAdded;

        event EventHandler<ItemRemovedArgs<T>> ItemRemoved;
    }

    public class ItemAddedArgs<T> : EventArgs
    {
        /// <summary>
        /// The added item, or null when the add was refused.
        /// </summary>
        public T ModifiedItem { get; set; }
    }

    public class ItemRemovedArgs<T> : EventArgs
    {
        /// <summary>
        /// The removed item, or null when nothing was removed.
        /// </summary>
        public T ModifiedItem { get; set; }
    }
}
