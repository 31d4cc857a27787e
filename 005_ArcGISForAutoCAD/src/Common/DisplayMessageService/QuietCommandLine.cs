/*
 * Silences command-line messages for a using block by setting the shared quiet flag and clearing
 * it again on dispose.
 */
using Autodesk.AutoCAD.GraphicsSystem;
using System;

namespace ArcGISForAutoCAD.Common.DisplayMessageService
{
    internal class QuietCommandLine : IDisposable
    {
        public QuietCommandLine()
        {
            CommandLineMessageService.IsQuiet = true;
        }
        public void Dispose()
        {
            CommandLineMessageService.IsQuiet = false;
        }
    }
}
