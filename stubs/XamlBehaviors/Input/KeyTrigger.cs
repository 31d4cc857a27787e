// Stand-in for the XAML behaviors library: a trigger that fires on a key (with modifiers) of its element.
using System;
using System.Windows;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors.Input
{
    /// <summary>
    /// The trigger's event is its element's Loaded: <see cref="OnEvent"/> then listens to the element's keys,
    /// and each press of the key runs the actions.
    /// </summary>
    public class KeyTrigger : EventTriggerBase
    {
        public Key Key { get; set; }

        public ModifierKeys Modifiers { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject is FrameworkElement element) element.Loaded += OnLoaded;
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject is FrameworkElement element) element.Loaded -= OnLoaded;
            if (AssociatedObject is UIElement keys) keys.KeyDown -= OnKeyDown;
            base.OnDetaching();
        }

        private void OnLoaded(object sender, RoutedEventArgs e) => OnEvent(e);

        protected override void OnEvent(EventArgs eventArgs)
        {
            if (AssociatedObject is UIElement element) element.KeyDown += OnKeyDown;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key && Keyboard.Modifiers == Modifiers) InvokeActions(e);
        }
    }
}
