using System;

namespace ArcGISForCad.UI.Common
{
    /// <summary>
    /// Parameterless command; a null canExecute means always enabled.
    /// </summary>
    public class Command : RelayCommand
    {
        public Command(Action execute) : this(null, execute) { }

        public Command(Func<bool> canExecute, Action execute)
            : base(_ => execute(), canExecute == null ? null : _ => canExecute()) { }
    }
}
