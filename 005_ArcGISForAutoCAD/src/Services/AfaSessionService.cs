using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using ArcGISForCad.Services;

namespace ArcGISForAutoCAD.Services
{
  public class AfaSessionService : ISessionService
  {
    public static AfaSessionService Instance =>
      new Lazy<AfaSessionService>(LazyThreadSafetyMode.ExecutionAndPublication).Value;

    public string GetApplicationName()
    {
      return "ArcGIS for AutoCAD";
    }

    public string GetApplicationVersion()
    {
      return GetVersionFromAssembly();
    }

    public string GetAbbreviatedApplicationVersion()
    {
      return GetVersionFromAssembly(true);
    }

    public string GetCopyrightInfo()
    {
      string copyright = "©2024 Esri.  All Rights Reserved.";

      return copyright;
    }

    public string GetProductTagline()
    {
      return "Built for Autodesk® Civil 3D®";
    }

    /// <summary>
    /// Reads the version info of the file at the executing assembly's location; the full form
    /// returns ProductVersion unchanged.
    /// </summary>
    private string GetVersionFromAssembly(bool getAbbreviatedVersion = false)
    {
      string version = string.Empty;

      Assembly a = Assembly.GetExecutingAssembly();

      if (a != null)
      {
        FileVersionInfo fv = FileVersionInfo.GetVersionInfo(a.Location);

        version = fv.ProductVersion;

        // The short form drops trailing zero parts: major 3, minor 2, build 0 gives "3.2".
        if (getAbbreviatedVersion)
        {
          int versionMajor = fv.ProductMajorPart;
          int versionMinor = fv.ProductMinorPart;
          int versionBuild = fv.ProductBuildPart;

          // The revision part is never included, and minor is kept whenever build is nonzero:
          // 3.0.5 gives "3.0.5", while 3.0.0 gives just "3".
          version = versionMajor.ToString();

          if (versionMinor > 0 || versionBuild > 0)
          {
            version += $".{versionMinor}";
          }

          if (versionBuild > 0)
          {
            version += $".{versionBuild}";
          }
        }
      }

      return version;
    }
  }
}
