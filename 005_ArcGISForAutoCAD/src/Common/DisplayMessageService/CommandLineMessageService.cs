/*
 * Writes messages to the active AutoCAD command line and, for WriteLogMessage only, also appends
 * them to a log file. Shared static flags steer it: IsQuiet, set by QuietCommandLine, suppresses
 * command-line output, while IsWrittenToLogFile and logFile, set by CommandLineLogFile, enable the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.AutoCAD.EditorInput;
using WinForm = System.Windows.Forms;
using ArcGISForCad.UI.Common;

namespace ArcGISForAutoCAD.Common.DisplayMessageService
{
    internal class CommandLineMessageService : IDisplayMessageService
    {
        public static bool IsQuiet;

        public static bool IsWrittenToLogFile;

        public static string logFile;
        private static void ActiveWriteMessage(string message)
        {
            // Messages are dropped when no editor is active or output is quiet; WriteLogMessage
            // still writes its file copy.
            if (Active.Editor == null || IsQuiet)
            {
                return;
            }
            Active.Editor.WriteMessage(Environment.NewLine + message);
            // Pumping Windows messages lets the command line repaint while the caller keeps the UI
            // thread busy.
            WinForm.Application.DoEvents();
        }

        private static void ActiveWriteMessage(string message, params object[] parameter)
        {
            if (Active.Editor == null || IsQuiet)
            {
                return;
            }

            Active.Editor?.WriteMessage(Environment.NewLine + message, parameter);
        }

        public void DisplayInformation(string strMessage)
        {
            WriteMessage(strMessage);
        }

        public static void WriteMessage(string strMessage)
        {
            ActiveWriteMessage(strMessage + "\n");
        }

        public static void WriteMessage(IList<string> strings)
        {
            foreach (var message in strings)
            {
                ActiveWriteMessage(message + "\n");
            }
        }

        public static void WriteLogMessage(string strMesage)
        {
            var message = (strMesage + "\n");
            ActiveWriteMessage(message);

            if (IsWrittenToLogFile)
            {
                try
                {
                    File.AppendAllText(logFile, message);
                }
                catch
                {
                    // A failed append switches file logging off until a CommandLineLogFile enables
                    // it again.
                    IsWrittenToLogFile = false;
                }
            }
        }

        public static void WriteMessageWithStatusBar(string strMessage)
        {
            // The pane is shown for the one-second pause, then restored or removed when the using
            // block disposes it.
            using (new AfaStatusBarMessage(strMessage))
            {
                WriteMessage(strMessage);
                Thread.Sleep(1000);
            }
        }
        
        public static void WriteExceptionDebugMessage(Exception ex)
        {
        }

        public static void WriteExceptionMessage(Exception ex)
        {
            WriteMessage(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
        }
    }
}
