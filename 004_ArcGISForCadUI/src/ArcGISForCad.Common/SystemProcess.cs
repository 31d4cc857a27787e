using System.Diagnostics;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// Opens a file or web address with the program the system associates with it.
    /// </summary>
    public static class SystemProcess
    {
        public static Process Start(string fileName) =>
            Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
    }
}
