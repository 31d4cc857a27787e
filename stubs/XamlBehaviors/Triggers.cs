// Stand-in for the XAML behaviors library: triggers that run their actions when an event fires.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Markup;

namespace Microsoft.Xaml.Behaviors
{
    public class PreviewInvokeEventArgs : EventArgs
    {
        public bool Cancelling { get; set; }
    }

    public abstract class TriggerAction : DependencyObject
    {
        protected internal DependencyObject AssociatedObject { get; internal set; }

        protected internal abstract void Invoke(object parameter);
    }

    [ContentProperty(nameof(Actions))]
    public abstract class EventTriggerBase : DependencyObject
    {
        public List<TriggerAction> Actions { get; } = new List<TriggerAction>();

        public event EventHandler<PreviewInvokeEventArgs> PreviewInvoke;

        protected DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        protected virtual void OnEvent(EventArgs eventArgs) => InvokeActions(eventArgs);

        protected void InvokeActions(object parameter)
        {
            var args = new PreviewInvokeEventArgs();
            PreviewInvoke?.Invoke(this, args);
            if (args.Cancelling) return;
            foreach (var action in Actions)
            {
                action.AssociatedObject = AssociatedObject;
                action.Invoke(parameter);
            }
        }
    }

    public class TriggerCollection : Collection<EventTriggerBase>
    {
        private readonly DependencyObject _owner;

        internal TriggerCollection(DependencyObject owner) => _owner = owner;

        /// <summary>
        /// This stub attaches a trigger only on insert, and removing or replacing one leaves it
        /// attached. The library's collection detaches triggers it removes.
        /// </summary>
        protected override void InsertItem(int index, EventTriggerBase item)
        {
            base.InsertItem(index, item);
            item.Attach(_owner);
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        /// <summary>
        /// The triggers of an element; each one is attached to the element when added.
        /// </summary>
        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            if (obj.GetValue(TriggersProperty) is not TriggerCollection triggers)
                obj.SetValue(TriggersProperty, triggers = new TriggerCollection(obj));
            return triggers;
        }
    }

    public static class DependencyObjectHelper
    {
        public static IEnumerable<DependencyObject> GetSelfAndAncestors(this DependencyObject dependencyObject)
        {
            for (var o = dependencyObject; o != null; o = System.Windows.Media.VisualTreeHelper.GetParent(o))
                yield return o;
        }
    }
}
