using System;
using System.Windows.Media.Imaging;
using Autodesk.Windows;

namespace IndoorsForAutoCAD
{
    internal static class RibbonHelper
    {
        /// <summary>
        /// Runs the action on the ribbon now, or once the host has created it.
        /// </summary>
        public static void OnRibbonFound(Action<RibbonControl> action)
        {
            if (ComponentManager.Ribbon != null)
            {
                action(ComponentManager.Ribbon);
                return;
            }

            void Found(object sender, EventArgs e)
            {
                if (ComponentManager.Ribbon == null)
                    return;
                ComponentManager.ItemInitialized -= Found;
                action(ComponentManager.Ribbon);
            }
            ComponentManager.ItemInitialized += Found;
        }

        /// <summary>
        /// An image of this assembly's Images folder, e.g. "Dark/About16.png".
        /// </summary>
        public static BitmapImage LoadBitmapImage(string path)
        {
            return new BitmapImage(new Uri("pack://application:,,,/IndoorsForAutoCAD;component/Images/" + path));
        }
    }
}
