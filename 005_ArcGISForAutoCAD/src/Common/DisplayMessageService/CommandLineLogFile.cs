/*
 * Turns on file logging for a using block: the constructor creates or empties the file, writes a
 * header of timestamp, machine name and product version, then gives the path to
 * CommandLineMessageService and enables its log flag. Dispose reports the path and disables the
 * flag, leaving the path set.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.EditorInput;


namespace ArcGISForAutoCAD.Common.DisplayMessageService
{
    internal class CommandLineLogFile : IDisposable
    {
        public CommandLineLogFile(string filepath)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                return;
            }

            try
            {
                File.Create(filepath).Close();
                File.AppendAllText(filepath, DateTime.Now.ToString("MM-dd-yyyy hh:mm:ss tt") + "\n");
                File.AppendAllText(filepath, "Machine: " + System.Environment.MachineName + " \n");
                Assembly e = Assembly.GetExecutingAssembly();
                if (e != null)
                {
                    string v = System.Diagnostics.FileVersionInfo.GetVersionInfo(e.Location).ProductVersion;
                    File.AppendAllText(filepath, "Build: " + v + " \n");
                }
                // Logging is enabled only after the header is written, so a failed write leaves
                // the service's state unchanged.
                CommandLineMessageService.logFile = filepath;
                CommandLineMessageService.IsWrittenToLogFile = true;
            }
            catch (Exception)
            {
                CommandLineMessageService.WriteMessage("Could not output to a log file");
            }

        }

        public void Dispose()
        {
            CommandLineMessageService.WriteMessage("Saved log file to: " + CommandLineMessageService.logFile);
            CommandLineMessageService.IsWrittenToLogFile = false;
        }
    }
}
