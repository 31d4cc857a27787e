using System;
using System.IO;

namespace ArcGISForCad.App
{
    static class AfcEnvironment
    {
        // These two strings are client IDs for apps registered with the OAuth server infrastructure at www.arcgis.com
        public const string AfaClientId = "YOUR_CLIENT_ID";
        public const string ArcGISDesktopClientId = "YOUR_DESKTOP_CLIENT_ID";

        public static string CachedCredentialsFilePath => "ArcGISForCADCredentials";
        public static string CachedServerInfosFilePath => "ArcGISForCADServerInfos";

        // %LocalAppData%/ESRI/ArcGIS for AutoCAD
        public static string AfaAppDataFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ESRI", "ArcGIS for AutoCAD");

        // %LocalAppData%/ESRI/ArcGIS for AutoCAD/[settings version]
        public static string ApplicationSettingsFolderPath => Path.Combine(AfaAppDataFolderPath, "400");

        public static readonly Uri AgolPath = new Uri("https://www.arcgis.com");
        /// <summary>
        /// The out-of-band redirect returns the authorization code to the app instead of to a web
        /// address.
        /// </summary>
        public static readonly Uri AfaRedirectUri = new Uri("urn:ietf:wg:oauth:2.0:oob");
    }
}
