/*
 * Runs the validation checks only when a saved layer configuration names a unit boundary layer.
 * Otherwise it warns the user and sends the configure command. A cancelled run ends silently, and
 * other errors are shown with their stack trace.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD
{
  public class RunChecksCommand
  {
    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_RunChecks", CommandHelper.CommandFlags)]
    public void RunValidationChecksCommand()
    {
      try
      {
        var c = LayerConfiguration.Load();
        // A boundary layer name that is empty or only whitespace counts as not configured.
        if (c != null && !string.IsNullOrWhiteSpace(c.UnitBoundaryLayer))
        {
          ValidationCheckController controller = new ValidationCheckController();
          controller.RunChecks();
        }
        else
        {
          System.Windows.MessageBox.Show(Strings.RunChecks_LayersNotConfigured_Error, Strings.ApplicationName);
          Application.DocumentManager.MdiActiveDocument.SendCommand("ESRI_INDOORS_Configure", true, true);
        }
      }
      catch (OperationCanceledException)
      {
        // Nothing to see here
      }
      catch (System.Exception e)
      {
        System.Windows.MessageBox.Show(Strings.UnexpectedError + e.Message + Environment.NewLine + e.StackTrace, Strings.ApplicationName);
      }
      finally
      {
        // Runs on every path, including cancellation, errors and the not-configured branch, so the
        // in-progress flag is never left set.
        Active.ValidationErrors.IsRunInProgress = false;
      }
    }
  }
}
