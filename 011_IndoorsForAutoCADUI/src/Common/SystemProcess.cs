using System.Diagnostics;

namespace IndoorsForAutoCAD.Common
{
    public static class SystemProcess
    {
        /// <summary>
        /// Opens a web address or file with the program the system has for it.
        /// </summary>
        public static void Start(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
