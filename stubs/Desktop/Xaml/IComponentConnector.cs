// Stand-in for the desktop markup library on a machine whose runtime has none: what the views' generated code implements.
namespace System.Windows.Markup
{
    public interface IComponentConnector
    {
        void Connect(int connectionId, object target);
    }
}
