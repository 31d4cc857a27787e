// Stand-in for the desktop forms library's primitives on a machine whose runtime has none: a window message.
namespace System.Windows.Forms
{
    public struct Message
    {
        public int Msg { get; set; }
        public IntPtr WParam { get; set; }
    }
}
