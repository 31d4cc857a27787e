// Stand-in for the desktop presentation core library on a machine whose runtime has none: the mouse's override cursor,
// which the plug-ins set to the wait cursor during long work. It holds what is set on it; nothing is shown.
namespace System.Windows.Input
{
    public sealed class Cursor { }

    public static class Cursors
    {
        public static Cursor Wait { get; } = new Cursor();
    }

    public static class Mouse
    {
        public static Cursor OverrideCursor { get; set; }
    }
}
