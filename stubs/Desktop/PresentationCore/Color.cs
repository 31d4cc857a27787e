// Stand-in for the desktop presentation core library on a machine whose runtime has none: the colour type that the layers hold.
namespace System.Windows.Media
{
    public struct Color
    {
    }
}
