/*
 * Appends timestamped lines to a log file in a folder under the user's temp directory. The first
 * Instance access with logging enabled creates the folder if needed, starts a file named from the
 * current minute and writes a header with the assembly version. Instance stays null while logging
 * is off, so callers use ?. on it.
 */
using System;
using System.IO;
using System.Reflection;

namespace IndoorsForAutoCAD.Common;

public class Logger
{
  private readonly string _DateTimeFormat;
  private readonly object _FileLock = new object();
  private readonly string _LogFilename;

  private static Logger _Instance;

  public static Logger Instance
  {
    get
    {
      if (_Instance == null && Active.IsLoggingEnabled)
        _Instance = new Logger();

      return _Instance;
    }
  }

  private Logger()
  {
    if (!Directory.Exists(LogFileDirectory))
      Directory.CreateDirectory(LogFileDirectory);

    _DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    // A logger created at 14:05 writes IndoorsLog_ followed by the date and 14_05, so two sessions
    // started in the same minute share a file name.
    _LogFilename = LogFileDirectory + "IndoorsLog_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm") + ".log";
    var startString = _LogFilename + " created.";

    // Written with append false, so an existing file of that name is overwritten before the
    // version line is appended.
    WriteLine(DateTime.Now.ToString(_DateTimeFormat) + " " + startString, false);

    Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
    WriteLine(
      $"{DateTime.Now.ToString(_DateTimeFormat)} ArcGIS Indoors for AutoCAD, Version: {assemblyVersion.ToString(4)}{Environment.NewLine}",
      true);
  }

  public static string LogFileDirectory
  {
    get { return Path.GetTempPath() + @"IndoorsForAutoCAD\"; }
  }

  private void WriteLine(string text, bool append)
  {
    if (string.IsNullOrEmpty(text))
      return;

    // The lock serializes writes from several threads, and each line opens and closes the file, so
    // it is on disk once the call returns.
    lock (_FileLock)
    {
      using var streamWriter = new StreamWriter(_LogFilename, append);
      streamWriter.WriteLine(text);
    }
  }

  public void Info(string text)
  {
    var dateString = DateTime.Now.ToString(_DateTimeFormat) + "  ";
    WriteLine(dateString + text, true);
  }
}
