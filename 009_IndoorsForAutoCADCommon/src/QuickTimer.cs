/*
 * Times a block of work from construction to disposal and, only when logging is enabled, reports
 * the start and the elapsed time on the command line and in the log file. The stopwatch starts at
 * field initialization, before the constructor body, so the start message counts toward the
 * measured time.
 */
using System.Diagnostics;
using System;
using Autodesk.AutoCAD.ApplicationServices;

namespace IndoorsForAutoCAD.Common;

public class QuickTimer : IDisposable
{
  private readonly string _name;
  private readonly Stopwatch _sw = Stopwatch.StartNew();

  public QuickTimer(string name)
  {
    _name = name;

    if (Active.IsLoggingEnabled)
    {
      Active.Editor.WriteMessage(Environment.NewLine + "ArcGIS Indoors - Starting operation: " + _name + Environment.NewLine);
      Logger.Instance?.Info(Environment.NewLine + "ArcGIS Indoors - Starting operation: " + _name);
      ExtensionMethods.UpdateScreen();
      ExtensionMethods.DoEvents(10);
    }
  }

  public void Dispose()
  {
    _sw.Stop();

    if (Active.IsLoggingEnabled)
    {
      var diff = _sw.Elapsed;
      Active.Editor.WriteMessage(Environment.NewLine + "ArcGIS Indoors - Operation " + _name + " completed. Time taken = " + diff + Environment.NewLine);
      Logger.Instance?.Info(Environment.NewLine + "ArcGIS Indoors - Operation " + _name + " completed. Time taken = " + diff + Environment.NewLine);
      ExtensionMethods.UpdateScreen();
      ExtensionMethods.DoEvents(10);
    }
  }
}
