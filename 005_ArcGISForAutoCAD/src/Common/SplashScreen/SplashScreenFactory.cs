/*
 * Shows the splash screen as a modeless window owned by the AutoCAD main window for a fixed two
 * seconds, then closes it; the caller's thread is held for that time.
 */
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
        public static void ShowSplashScreen()
        {
            ArcGISForCad.UI.SplashScreen.SplashScreen splashScreen = new ArcGISForCad.UI.SplashScreen.SplashScreen{ DataContext = new SplashScreenViewModel(AfcSession.CurrentSession.SessionService)};
            Core.Application.ShowModelessWindow(Core.Application.MainWindow.Handle,splashScreen,false);
            // Messages are pumped on the UI thread while waiting, so the splash can render and
            // repaint until it closes.
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < 2000)
            {
                System.Windows.Forms.Application.DoEvents();
                // The short sleep keeps the wait loop from spinning the CPU, while up to about a
                // hundred message pumps per second keep the window responsive.
                System.Threading.Thread.Sleep(10);
            }
            splashScreen.Close();
        }
        
    }
}
