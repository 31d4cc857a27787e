using System;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    /// <summary>
    /// This class guarantees that an Action will fire in the next Idle cycle
    /// </summary>
    public class IdleAction
    {
        /// <summary>
        /// Private constructor; instances are created only through Invoke
        /// </summary>
        /// <param name="action"></param>
        private IdleAction(Action action)
        {
            // The instance is kept alive only by the Idle subscription; if the action is null
            // nothing subscribes and the object is simply discarded.
            _action = action;
            if (_action != null)
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += Idle;
        }

        /// <summary>
        /// Idle event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Idle(object sender, EventArgs e)
        {
            // Unsubscribing before invoking makes this a one-shot handler, so the action runs once
            // even if it raises the Idle event again.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= Idle;
            _action?.Invoke();
            _action = null;
        }

        private Action _action;

        /// <summary>
        /// Schedule an action to execute on the next idle loop
        /// </summary>
        /// <param name="action"></param>
        public static void Invoke(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            // No reference is kept here; the event handler holds the instance until it fires.
            new IdleAction(action);
        }
    }
}
