using System;

namespace IndoorsForAutoCAD.Common
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Lets the window messages waiting be handled, count times over; only a Windows host has
        /// them.
        /// </summary>
        public static void DoEvents(int count)
        {
            if (!OperatingSystem.IsWindows())
                return;
            for (var i = 0; i < count; i++)
                PumpMessages();
        }

        private static void PumpMessages() => System.Windows.Forms.Application.DoEvents();

        public static void UpdateScreen()
        {
            Active.ScreenUpdate();
        }
    }
}
