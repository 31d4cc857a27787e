// Stand-in for the desktop forms library on a machine whose runtime has none: a message box is written to the
// console, where the user reads it, and is answered OK (as the windows library's stand-in message box is).
namespace System.Windows.Forms
{
    public enum DialogResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public enum MessageBoxButtons { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxIcon { None = 0, Error = 16, Question = 32, Warning = 48, Information = 64 }

    /// <summary>A window that owns a dialog; the console has none to bring forward.</summary>
    public interface IWin32Window
    {
        IntPtr Handle { get; }
    }

    public static class MessageBox
    {
        public static DialogResult Show(string text) => Show(text, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.None);

        public static DialogResult Show(IWin32Window owner, string text, string caption) => Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Console.WriteLine($"[{caption}] {text}");
            return DialogResult.OK;
        }
    }
}
