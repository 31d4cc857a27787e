/*
 * Turns a ribbon button click into a command line string sent to the active AutoCAD document. Each
 * handler holds one command name and a flag. The flag decides whether a busy AutoCAD has its
 * current command cancelled or the click is ignored.
 */
using System;
using System.Windows.Forms;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace IndoorsForAutoCAD;

internal class IFARibbonButtonCommandHandler : ICommand
{
	// Unicode representation of <Ctrl-C>.
	private static readonly string CancelCommandPrefix = new('\x0003', 2);

	protected bool CancelActive { get; }

	protected string CommandString { get; }

	public virtual void Execute(object parameter)
	{
		if (parameter is not RibbonButton) return;

		try
		{
			// Without cancelling, a click while a command is running does nothing.
			if (!CancelActive && !Application.IsQuiescent) return;

			var commandString = CommandString ?? "";
			if (CancelActive && !Application.IsQuiescent)
			{
				// If there's an active command, cancel by prefixing with
				// CancelCommandPrefix (<Ctrl-C> times two)
				commandString = CancelCommandPrefix + CommandString;
			}
			var doc = Application.DocumentManager.MdiActiveDocument;
			doc.SendStringToExecute(commandString, true, false, false);
		}
		catch (SystemException exc)
		{
			// A null active document raises a NullReferenceException, which is a SystemException,
			// so it ends up in this message box too.
			MessageBox.Show(exc.Message);
		}
	}

	public IFARibbonButtonCommandHandler(string commandString, bool cancelActive)
	{
		// The trailing space acts as Enter on the command line, so ESRI_INDOORS_Help becomes
		// "ESRI_INDOORS_Help " and runs at once.
		CommandString = commandString + " ";
		CancelActive = cancelActive;
	}

	/// <summary>
	/// CanExecute always returns true, so this event is never raised and subscriptions are dropped.
	/// </summary>
	public event EventHandler CanExecuteChanged
	{
		add { }
		remove { }
	}

	public bool CanExecute(object parameter)
	{
		return true;
	}
}
