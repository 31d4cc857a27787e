// Stand-in for the desktop windows library on a machine whose runtime has none: the view types that the plug-ins'
// views and ribbon buttons derive from or name, so that their assemblies' types load; nothing is shown.
namespace System.Windows
{
    public class Window { }
}

namespace System.Windows.Controls
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class UserControl { }
}
