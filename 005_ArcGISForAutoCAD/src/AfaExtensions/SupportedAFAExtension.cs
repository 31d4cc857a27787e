/*
 * Base description of an optional extension, whose subclasses override its properties.
 * Construction checks for the DLL under the running assembly's folder and keeps the full path when
 * the file is found. IsAvailable combines that check with IsSupportedVersion, which is fixed at
 * true.
 */
using System;
using System.IO;
using System.Reflection;

namespace ArcGISForAutoCAD.AfaExtensions;

internal class SupportedAFAExtension
{
    /// <summary>
    /// The check runs in the base constructor and reads the virtual DllPath, so overrides must not
    /// rely on state a subclass constructor sets.
    /// </summary>
    internal SupportedAFAExtension() => IsInstalled = CheckForDllExistenceAndSetFullPath();

    internal virtual string Key { get; set; }
    internal virtual string Name { get; set; }
    internal virtual string DllPath { get; set; }
    internal virtual string FullDllPath { get; set; }
    internal virtual string SplashScreenName { get; set;}
    internal virtual bool ShowSplashScreenOnLoad { get; set; }
    internal bool IsAvailable => IsInstalled && IsSupportedVersion;
    internal bool IsInstalled { get; set; }
    internal virtual Version CurrentVersion { get; set; }
    internal virtual Version MinimumVersion { get; set; }
    internal virtual Version MaximumVersion { get; set; }
    internal virtual bool SupportAllVersions { get; set; }
    internal bool IsSupportedVersion => true;
    internal bool IsLoaded { get; set; }
    private bool CheckForDllExistenceAndSetFullPath()
    {
        try
        {
            string executingDllPath = Assembly.GetExecutingAssembly().Location;
            var dllDir = Path.GetDirectoryName(executingDllPath);
            if (dllDir is null)
            {
                return false;
            }
            // Trimming separators keeps a leading backslash from making Path.Combine drop dllDir;
            // for example "\Extensions\X.dll" becomes "Extensions\X.dll" under it.
            string extensionDllPath = Path.Combine(dllDir, DllPath.Trim(Path.DirectorySeparatorChar));
            if (File.Exists(extensionDllPath))
            {
                FullDllPath = extensionDllPath;
                return true;
            }
            else
            {
                return false;
            }
        }
        catch
        {
            // Any exception, including one from a null DllPath, marks the extension as not
            // installed.
            return false;
        }
    }
    internal virtual void ShowSplashScreen() { }
}
