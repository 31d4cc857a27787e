/*
 * Supplies the Indoors extension's settings and its splash behaviour. The screen shows over the
 * AutoCAD main window and is held open for two seconds by a nested dispatcher loop. It is then
 * closed, and the application name is written to the command line.
 */
using System;
using System.Threading;
using System.Windows.Threading;

using Autodesk.AutoCAD.ApplicationServices.Core;

using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.AfaExtensions;

internal class IndoorsExtension : SupportedAFAExtension
{
    internal override string Key => AfaLiterals.IndoorsApplication_Key;
    internal override string Name => AfaLiterals.IndoorsApplicationName;
    internal override string DllPath => @"Extensions\Indoors\indoorsforautocad.dll";
    internal override string SplashScreenName => @"IndoorsSplashScreen.png";
    internal override bool ShowSplashScreenOnLoad => true;
    internal override Version CurrentVersion => new Version(1, 0);
    internal override Version MinimumVersion => new Version(1, 0);
    internal override Version MaximumVersion => new Version(1, 0);
    internal override bool SupportAllVersions => true;

    internal override void ShowSplashScreen()
    {
        // show splash screen
        IndoorsSplashScreen indoorsSplashScreen = new()
        {
            DataContext = new IndoorsSplashScreenViewModel(AfaLiterals.IndoorsApplicationName, AfaLiterals.CompanyCopyright)
        };
        Application.ShowModelessWindow(
            Application.MainWindow.Handle,
            indoorsSplashScreen,
            false
        );
        // PushFrame runs a nested message loop until the frame's Continue is false, so the method
        // waits here while the splash still paints.
        DispatcherFrame splashFrame = new();
        DispatcherTimer splashTimer = new() { Interval = TimeSpan.FromMilliseconds(2000) };
        // The timer stops itself on its first tick, so the frame is released once, after 2000 ms.
        splashTimer.Tick += (s, e) => { splashTimer.Stop(); splashFrame.Continue = false; };
        splashTimer.Start();
        Dispatcher.PushFrame(splashFrame);
        // This line runs only after the nested loop exits, so the window stays up for the whole
        // interval.
        indoorsSplashScreen.Close();
        CommandLineMessageService.WriteMessage(AfaLiterals.IndoorsApplicationName);
    }
}
