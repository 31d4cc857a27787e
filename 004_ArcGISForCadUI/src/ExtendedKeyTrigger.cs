using System;
using Microsoft.Xaml.Behaviors;
using Microsoft.Xaml.Behaviors.Input;

namespace ArcGISForCad.UI
{
    internal class ExtendedKeyTrigger : KeyTrigger
    {
        private bool eventAttached;

        /// <summary>
        /// Actions run only for the first key event after attaching. Later events are ignored until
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
