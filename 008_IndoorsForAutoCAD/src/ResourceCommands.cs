/*
 * Registers four commands that use the default flags. Help opens the web help page and, if that
 * throws, prints the local help file path instead. About shows the splash screen for this
 * assembly. Resources opens the resource file path. EnableDiagnostics turns logging on and prints
 * the log folder.
 */
using Autodesk.AutoCAD.Runtime;
using IndoorsForAutoCAD.Common;
using System;
using System.Reflection;

namespace IndoorsForAutoCAD
{
  public static class ResourceCommands
  {
    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_Help", CommandHelper.CommandFlags)]
    public static void ShowHelpCommand()
    {
      try
      {
        SystemProcess.Start(Active.BuildWebHelpURL("https://help.example/introduction-to-indoors-for-autocad"));
      }
      catch
      {
        Active.Editor.WriteMessage(Environment.NewLine + "ArcGIS Indoors - Unable to show help. File is located at " + Active.BuildHelpFilePath());
        System.Windows.Forms.Application.DoEvents();
      }
    }

    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_About", CommandHelper.CommandFlags)]
    public static void AboutCommand()
    {
      SplashScreenFactory.ShowSplashScreen(Assembly.GetExecutingAssembly());
    }

    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_Resources", CommandHelper.CommandFlags)]
    public static void ResourceCenterCommand()
    {
      SystemProcess.Start(Active.ResourceFilePath());
    }

    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_EnableDiagnostics", CommandHelper.CommandFlags)]
    public static void EnableLoggingCommand()
    {
      // Only switches logging on; none of the commands here turns it off.
      Active.IsLoggingEnabled = true;
      Active.Editor.WriteMessage(Environment.NewLine + string.Format(Resources.Localization.Strings.DiagnosticsEnabled, Resources.Localization.Strings.ApplicationName, Logger.LogFileDirectory) + Environment.NewLine);
    }
  }
}
