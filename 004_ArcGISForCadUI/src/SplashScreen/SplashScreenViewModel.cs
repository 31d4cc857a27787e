using ArcGISForCad.Services;

namespace ArcGISForCad.UI.SplashScreen
{
    /// <summary>
    /// Read-only splash details, fixed once at construction from the session service.
    /// </summary>
    public class SplashScreenViewModel
    {
        public SplashScreenViewModel(ISessionService sessionService)
        {
            AppName    = sessionService.GetApplicationName();
            Author     = sessionService.GetCopyrightInfo();
            // Prefixes the abbreviated version with "Version ", e.g. "Version 2.1".
            VersionTag = "Version " + sessionService.GetAbbreviatedApplicationVersion();
        }
        public string AppName { get; }
        public string VersionTag { get; }
        public string Author { get; }
    }
}
