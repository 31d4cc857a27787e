// Stand-in for the desktop windows library on a machine whose runtime has none: what the views' generated code implements
// for the events set in their styles and templates.
namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}
