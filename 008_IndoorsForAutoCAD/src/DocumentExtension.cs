using Autodesk.AutoCAD.ApplicationServices;

namespace IndoorsForAutoCAD
{
    public static class DocumentExtension
    {
        /// <summary>
        /// Queues the command line to run once the current command has ended; nothing is echoed.
        /// </summary>
        public static void SendCommand(this Document document, string commandLine, bool activate, bool wrapUpInactiveDoc)
        {
            document.SendStringToExecute(commandLine + " ", activate, wrapUpInactiveDoc, false);
        }
    }
}
