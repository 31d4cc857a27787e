using IndoorsForAutoCAD.Common;

namespace IndoorsForAutoCAD
{
    internal static class WindowUtilities
    {
        /// <summary>
        /// count is passed on unchanged.
        /// </summary>
        public static void DoEvents(int count) => ExtensionMethods.DoEvents(count);
    }
}
