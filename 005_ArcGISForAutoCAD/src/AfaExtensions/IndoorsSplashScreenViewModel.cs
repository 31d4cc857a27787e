/*
 * Holds the read-only text the Indoors splash screen binds to; the constructor fills the name and
 * author.
 */
using ArcGISForAutoCAD.Common;

namespace ArcGISForAutoCAD.AfaExtensions;

internal class IndoorsSplashScreenViewModel
{
    public IndoorsSplashScreenViewModel(string appName, string author)
    {
        AppName = appName;
        Author = author;
    }

    public string AppName { get; }

    public string VersionTag { get; }

    public string Author { get; }
}
