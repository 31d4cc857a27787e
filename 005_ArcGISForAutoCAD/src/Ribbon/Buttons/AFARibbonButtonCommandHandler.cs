using ApplicationServicesApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Windows.Forms;
using System.Windows.Input;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.Windows;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    /// <summary>
    /// Handler to respond to the button click on the ribbon buttons.
    /// Each time the button is clicked, the following code will execute and send the command to the command line.
    /// </summary>
    internal class AfaRibbonButtonCommandHandler : ICommand
    {

        /// <summary>
        /// Two Ctrl+C characters, prefixed to the command to cancel whatever command is running
        /// first.
        /// </summary>
        private static readonly string CancelCommandPrefix = new string((char)3, 2);

        /// <summary>
        /// A trailing space is appended so the command line treats the string as a completed entry.
        /// </summary>
        internal AfaRibbonButtonCommandHandler(string commandString, bool isAliased)
        {
            CommandString = commandString + " ";
            CancelActive = isAliased;
        }

        /// <returns>TRUE</returns>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Synchronous implementation
        /// </summary>
        public virtual void Execute(object parameter)
        {
            // Only clicks coming from a ribbon button are handled; any other parameter, including
            // null, is ignored.
            if (!(parameter is RibbonButton))
                return;

            try
            {
                // Without cancelling, a click while another command is active is dropped rather
                // than queued.
                if (!CancelActive && !AcApp.IsQuiescent)
                    return;

                var commandString = CommandString ?? "";
                if (CancelActive && !AcApp.IsQuiescent)
                    commandString = CancelCommandPrefix + CommandString;

                AcApp.DocumentManager.MdiActiveDocument
                    .SendStringToExecute(commandString, true, false, false);
            }
            catch (SystemException exception)
            {
                // Failures are shown to the user instead of propagating out of the ribbon click.
                MessageBox.Show(exception.Message);
            }
        }

        public event EventHandler CanExecuteChanged
        {
            // CanExecute is always true, so there is never a change to raise and subscriptions are
            // discarded.
            add { }
            remove { }
        }

        protected bool CancelActive { get; }
        protected string CommandString { get; }
    }
}
