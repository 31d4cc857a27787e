using System;
using System.Windows.Media.Imaging;
using Autodesk.Windows;

namespace ArcGISForAutoCAD.Ribbon
{
    /// <summary>
    /// Waits for the host's ribbon and loads the ribbon button images.
    /// </summary>
    internal static class RibbonHelper
    {
        /// <summary>
        /// Runs the action on the ribbon at once when it exists, else once when the host has
        /// created it.
        /// </summary>
        internal static void OnRibbonFound(Action<RibbonControl> action)
        {
            if (ComponentManager.Ribbon != null)
            {
                action(ComponentManager.Ribbon);
                return;
            }

            void OnItemInitialized(object sender, RibbonItemEventArgs e)
            {
                if (ComponentManager.Ribbon == null)
                    return;
                ComponentManager.ItemInitialized -= OnItemInitialized;
                action(ComponentManager.Ribbon);
            }

            ComponentManager.ItemInitialized += OnItemInitialized;
        }

        /// <summary>
        /// An image of this assembly's Images folder, e.g. "Dark/Locate16.png".
        /// </summary>
        internal static BitmapImage LoadBitmapImage(string imagePath) =>
            new BitmapImage(new Uri("pack://application:,,,/ArcGISForAutoCADA;component/Images/" + imagePath));
    }
}
