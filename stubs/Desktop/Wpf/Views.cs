// Stand-in for the desktop windows library on a machine whose runtime has none: the view types that the plug-ins' views
// and ribbon buttons derive from or name, so that their assemblies' types load and the methods that create a window in
// one branch still compile; they hold what is set on them and nothing is shown. Windows and user controls derive from
// the framework element directly (the content and control levels between are left out: nothing names them here).
namespace System.Windows
{
    public class FrameworkElement
    {
        public object DataContext { get; set; }
    }

    public class Window : FrameworkElement
    {
        public string Title { get; set; }

        /// <summary>A window here is never shown, so there is nothing to close.</summary>
        public void Close() { }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class UserControl : FrameworkElement { }
}
