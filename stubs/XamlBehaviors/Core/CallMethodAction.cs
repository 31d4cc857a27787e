// Stand-in for the XAML behaviors library: an action that calls a public parameterless method of its element.
namespace Microsoft.Xaml.Behaviors.Core
{
    public class CallMethodAction : TriggerAction
    {
        public string MethodName { get; set; }

        protected internal override void Invoke(object parameter) =>
            AssociatedObject?.GetType().GetMethod(MethodName, System.Type.EmptyTypes)?.Invoke(AssociatedObject, null);
    }
}
