namespace IndoorsForAutoCAD
{
    using System;
    using System.Reflection;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using IndoorsForAutoCAD.UI;

    /// <summary>
    /// Creates a SplashScreen
    /// </summary>
    public static class SplashScreenFactory
    {
        /// <summary>
        /// Shows a Modeless SplashScreen
        /// </summary>
        /// <param name="assembly">The Assembly to get attributes from</param>
        public static void ShowSplashScreen(Assembly assembly)
        {
            // Configure the splash screen's view model.
            var viewModel = new SplashScreenViewModel(assembly, "ArcGIS Indoors for AutoCAD", "©2023 Esri.  All Rights Reserved.");

            var splashScreen = new SplashScreen { DataContext = viewModel };
            // The splash is owned by the AutoCAD main window. Passing false means its size and
            // position are not saved or restored.
            Application.ShowModelessWindow(Application.MainWindow.Handle, splashScreen, false);
            // A timer closes the splash after five seconds without blocking the calling thread.
            var closeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(5000) };
            closeTimer.Tick += (sender, e) =>
            {
                closeTimer.Stop();
                splashScreen.Close();
            };
            closeTimer.Start();
            Common.Active.Editor.WriteMessage(Environment.NewLine + "ArcGIS Indoors for AutoCAD");
        }
    }
}
