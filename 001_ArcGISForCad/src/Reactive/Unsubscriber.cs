using System;
using System.Collections.Generic;

namespace ArcGISForCad.Reactive
{
    /// <summary>
    /// Returned by Subscribe; disposing it removes the observer from the list it was added to.
    /// </summary>
    public sealed class Unsubscriber<T> : IDisposable
    {
        private readonly List<IObserver<T>> _observers;
        private readonly IObserver<T> _observer;

        public Unsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
        {
            _observers = observers;
            _observer = observer;
        }

        public void Dispose() => _observers.Remove(_observer);
    }
}
