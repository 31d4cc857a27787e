using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ArcGISForCad.UI.Common
{
    /// <summary>
    /// Base of the view models: change notification, named commands for bindings (Commands[Name])
    /// and a CloseTrigger that the view closes on.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        private bool _closeTrigger;

        public event PropertyChangedEventHandler PropertyChanged;

        public CommandCollection Commands { get; } = new CommandCollection();

        public virtual bool CloseTrigger
        {
            get => _closeTrigger;
            set => Set(nameof(CloseTrigger), ref _closeTrigger, value);
        }

        protected void Notify([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Stores the value and notifies; returns false and does nothing when the value is unchanged.
        /// </summary>
        protected bool Set<T>(string propertyName, ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Notify(propertyName);
            return true;
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null) =>
            Set(propertyName, ref field, value);
    }

    public class CommandCollection : Dictionary<string, ICommand>
    {
        public void AddCommand(string name, Action<object> execute, Predicate<object> canExecute = null) =>
            this[name] = new RelayCommand(execute, canExecute);
    }
}
