using System;
using System.Collections.Generic;

namespace ArcGISForCad.Reactive
{
    /// <summary>
    /// Observer Class that allows us to use Observer Pattern in our project.
    /// </summary>
    public static class ObserverExtensions
    {
        /// <summary>
        /// Signal the completion that the observed value does not need to notify of any further changes, and observers can relax
        /// all monitoring.
        /// This method has been borrowed from RxDotNet and allows us to control the observers of our inheriting objects.
        /// </summary>
        public static void SignalCompletion<T>(this List<IObserver<T>> observers)
        {
            // OnCompleted is sent to every observer, then the list is cleared so no further
            // messages reach them. Null entries are skipped.
            observers.ForEach(ob => ob?.OnCompleted());
            observers.Clear();
        }

        /// <summary>
        /// Relay a message to all observers in the observer list has been registered with this value.
        /// This method has been borrowed from RxDotNet and allows us to control the observers of our inheriting objects.
        /// </summary>
        public static void RelayMessage<T>(this List<IObserver<T>> observers, T msg)
        {
            // Observers are called synchronously in list order, and null entries are skipped. An
            // exception thrown by one observer stops delivery to the observers after it.
            observers.ForEach(ob => ob?.OnNext(msg));
        }

        /// <summary>
        /// Relay an error to all observers that have been registered in the observer list with this value.
        /// This method has been borrowed from RxDotNet and allows us to control the observers of our inheriting objects.
        /// </summary>
        public static void RelayError<T>(this List<IObserver<T>> observers, Exception ex)
        {
            observers.ForEach(ob => ob?.OnError(ex));
        }
    }
}
