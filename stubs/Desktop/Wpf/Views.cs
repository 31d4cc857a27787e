// Stand-in for the desktop windows library on a machine whose runtime has none: the view types that the plug-ins'
// views and ribbon buttons derive from or name, so that their assemblies' types load; nothing is shown.
namespace System.Windows
{
    public class FrameworkElement
    {
        public object DataContext { get; set; }
    }

    public class Window : FrameworkElement
    {
        /// <summary>Named by commands that hand a window's Close to its view model; there is no window to close.</summary>
        public void Close() { }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class UserControl { }
}
