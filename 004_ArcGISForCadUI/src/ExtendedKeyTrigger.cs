using System;
using Microsoft.Xaml.Behaviors;
using Microsoft.Xaml.Behaviors.Input;

namespace ArcGISForCad.UI
{
    internal class ExtendedKeyTrigger : KeyTrigger
    {
        private bool eventAttached;

        /// <summary>
        /// The trigger's event (the element's Loaded) attaches the key listener; a later Loaded is
        /// ignored, so the listener is attached once and each key press runs the actions once, until
        /// detaching resets the flag.
        /// </summary>
        protected override void OnEvent(EventArgs eventArgs)
        {
            if (this.eventAttached)
            {
                return;
            }

            base.OnEvent(eventArgs);
            this.eventAttached = true;
        }

        protected override void OnDetaching()
        {
            this.eventAttached = false;
            base.OnDetaching();
        }
    }
}
