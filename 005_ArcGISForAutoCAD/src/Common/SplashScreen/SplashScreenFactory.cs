using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using ArcGISForCad.UI.SplashScreen;
using ArcGISForCad.App;

namespace ArcGISForAutoCAD.Common.SplashScreen
{
    public static class SplashScreenFactory
    {    
        /// <summary>
        /// Blocks the calling thread for two seconds while the splash is shown, then closes it.
        /// </summary>
        public static void ShowSplashScreen()
        {
            ArcGISForCad.UI.SplashScreen.SplashScreen splashScreen = new ArcGISForCad.UI.SplashScreen.SplashScreen{ DataContext = new SplashScreenViewModel(AfcSession.CurrentSession.SessionService)};
            Core.Application.ShowModelessWindow(Core.Application.MainWindow.Handle,splashScreen,false);
            // The thread sleeps on the UI thread, so the application does not respond until the
            // splash closes.
            System.Threading.Thread.Sleep(2000);
            splashScreen.Close();
        }
        
    }
}
