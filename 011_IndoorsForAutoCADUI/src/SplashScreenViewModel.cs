/*
 * Supplies read-only display values for a splash screen: the application name and author come from
 * the constructor, while VersionTag always returns the CurrentVersionTag constant.
 */
namespace IndoorsForAutoCAD.UI
{
  using System;
  using System.Reflection;
  using Common;

  public class SplashScreenViewModel
  {
    private const String CurrentVersionTag = "Version 100.1";

    public SplashScreenViewModel(Assembly assembly, String appName, String author)
    {
      AppName = appName;
      Author = author;
      VersionTag = CurrentVersionTag;

    }

    public string AppName { get; }
    public string VersionTag { get; }
    public string Author { get; }
  }
}
