// Stand-in for the XAML behaviors library: a trigger that fires on a key (with modifiers) of its element.
using System;
using System.Windows;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors.Input
{
    public class KeyTrigger : EventTriggerBase
    {
        public Key Key { get; set; }

        public ModifierKeys Modifiers { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            if (AssociatedObject is UIElement element) element.KeyDown += OnKeyDown;
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject is UIElement element) element.KeyDown -= OnKeyDown;
            base.OnDetaching();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key && Keyboard.Modifiers == Modifiers) OnEvent(e);
        }
    }
}
