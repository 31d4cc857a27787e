// Stand-in for the XAML behaviors library: a trigger that runs its actions when a bound value becomes Value.
using System;
using System.Windows;
using System.Windows.Data;

namespace Microsoft.Xaml.Behaviors.Core
{
    public class DataTrigger : EventTriggerBase
    {
        private static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "BoundValue", typeof(object), typeof(Proxy), new PropertyMetadata(null, OnBoundValueChanged));

        /// <summary>
        /// Holds the binding, evaluated against the DataContext of the element the trigger is attached to.
        /// </summary>
        private sealed class Proxy : FrameworkElement
        {
            public DataTrigger Owner;
        }

        private readonly Proxy _proxy;
        private BindingBase _binding;

        public DataTrigger() => _proxy = new Proxy { Owner = this };

        public BindingBase Binding
        {
            get => _binding;
            set
            {
                _binding = value;
                if (AssociatedObject != null) BindingOperations.SetBinding(_proxy, ValueProperty, value);
            }
        }

        public object Value { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            BindingOperations.SetBinding(_proxy, FrameworkElement.DataContextProperty,
                new System.Windows.Data.Binding(nameof(FrameworkElement.DataContext)) { Source = AssociatedObject });
            if (Binding != null) BindingOperations.SetBinding(_proxy, ValueProperty, Binding);
        }

        protected override void OnDetaching()
        {
            BindingOperations.ClearAllBindings(_proxy);
            base.OnDetaching();
        }

        private static void OnBoundValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var trigger = ((Proxy)d).Owner;
            // In this stub, Value matches when the two values' text is equal ignoring case. The
            // library's DataTrigger converts Value to the bound value's type and uses its
            // Comparison setting.
            if (string.Equals(e.NewValue?.ToString(), trigger.Value?.ToString(), StringComparison.OrdinalIgnoreCase))
                trigger.InvokeActions(e.NewValue);
        }
    }
}
