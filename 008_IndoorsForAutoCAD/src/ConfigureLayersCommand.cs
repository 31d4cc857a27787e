/*
 * Registers ESRI_INDOORS_Configure, which opens the layer configuration window modally over
 * AutoCAD and reports any exception in a message box with its message and stack trace.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using IndoorsForAutoCAD.UI;
using System;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace IndoorsForAutoCAD
{
  public class ConfigureLayersCommand {
    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_Configure", CommandFlags.Modal | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public void ConfigureCommand() {
      try {
        // The view model is disposed only after ShowModalWindow returns, which happens once the
        // window has closed.
        using var vm = new ConfigureDataViewModel();
        var window = new ConfigureDataView(vm);
        
        // The window will remain open until the vm.OnRequestClose event is called.
        vm.OnRequestClose += (s, e) => window.Close();

        Application.ShowModalWindow(window);
      }
      catch (System.Exception e) {
        MessageBox.Show(Strings.UnexpectedError + e.Message + Environment.NewLine + e.StackTrace, Strings.ApplicationName);
      }
    }
  }
}
