/*
 * Supplies fixed settings for one extension, which loads with no splash screen.
 */
using ArcGISForAutoCAD.Common;

namespace ArcGISForAutoCAD.AfaExtensions;

internal class HelloWorldCadExtension : SupportedAFAExtension
{
    internal override string Key => AfaLiterals.HelloWorldCadApplication_Key;
    internal override string Name => "HelloWorldCAD";
    /// <summary>
    /// The base class trims the leading backslash before combining this path.
    /// </summary>
    internal override string DllPath => @"\Extensions\HelloWorldCad\HelloWorldCad.dll";
    internal override bool ShowSplashScreenOnLoad => false;
    internal override bool SupportAllVersions => true;
}
