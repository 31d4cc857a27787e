using System;

namespace IndoorsForAutoCAD.Common
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Lets the window messages waiting be handled, count times over.
        /// </summary>
        public static void DoEvents(int count)
        {
            for (var i = 0; i < count; i++)
                System.Windows.Forms.Application.DoEvents();
        }

        public static void UpdateScreen()
        {
            Active.ScreenUpdate();
        }
    }
}
