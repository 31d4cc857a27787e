/*
 * Shows validation results in a palette. If the palette set is hidden and there are no results, a
 * console message is printed instead. Otherwise the palette set is made sure of, and the results
 * view is created once and kept in a static field. On later calls the view's error list is swapped
 * when the shared list has been replaced. The palette set is then shown and the results panel
 * activated.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using IndoorsForAutoCAD.UI;
using System;
using System.Collections.Generic;
using System.Windows;

namespace IndoorsForAutoCAD
{
  public class ShowResultsCommand {
    /// <summary>
    /// The same name is used to add the visual and to activate it, so both uses must match.
    /// </summary>
    private const string ShowResultsPanelName = "Validation Results";
    /// <summary>
    /// Static, so one view is reused across command runs. After it is first created, only its view
    /// model's error list changes.
    /// </summary>
    private static ValidationResultsView _validationResultsControl;

    [CommandMethod(CommandHelper.CommandGroupName, "ESRI_INDOORS_ShowResults", CommandFlags.Modal | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public void ShowValidationResultsCommand() {
      try
      {
        // When the palette is already visible, this check is skipped, so the panel is refreshed
        // even if there are no errors.
        if (PaletteCollection.PaletteSet == null || !PaletteCollection.PaletteSet.Visible) {
          // Null means no check results exist yet, and an empty list means checks ran and found
          // nothing. Each case prints its own message.
          if (Active.ValidationErrors.Errors == null || Active.ValidationErrors.Errors.Count == 0) {
            string message = Active.ValidationErrors.Errors == null ? 
              string.Format(Strings.ShowResults_NoResults, Strings.ApplicationName) : 
              string.Format(Strings.NoErrorsFound_ConsoleText, Strings.ApplicationName);
            Active.Editor?.WriteMessage(message);
            return;
          }
        }

        PaletteCollection.CreatePaletteSet();
        CreateResultsPalette();

        if (PaletteCollection.PaletteSet == null)
          return;

        // Lets focus return to the drawing instead of staying in the palette.
        PaletteCollection.PaletteSet.KeepFocus = false;

        // Adds a palette and shows if notexists. If exists, brings it into focus.
        PaletteCollection.PaletteSet.Visible = true;
        PaletteCollection.ActivatePalette(ShowResultsPanelName);
      }
      catch (System.Exception e)
      {
        MessageBox.Show(Strings.UnexpectedError + e.Message + Environment.NewLine + e.StackTrace, Strings.ApplicationName);
      }
    }

    private void CreateResultsPalette()
    {
      if (PaletteCollection.PaletteSet == null)
        return;

      List<ErrorEntity> errors = Active.ValidationErrors.Errors;
      if (_validationResultsControl != null)
      {
        // The comparison checks references, so only a new list object updates the view. Items
        // added to the same list do not trigger an update here.
        if (((ValidationResultsView)_validationResultsControl).DataContext is ValidationResultsViewModel vm && vm.AllErrors != errors)
        {
          vm.AllErrors = errors;
          // The no-errors message is printed only for an empty replacement list, not for a null
          // one.
          if (errors != null && errors.Count == 0)
            Active.Editor?.WriteMessage(string.Format(Strings.NoErrorsFound_ConsoleText, Strings.ApplicationName));
        }
      }
      else
      {
        // The view model is given the error list that exists at creation time, and later calls
        // swap it through the branch above.
        _validationResultsControl = new ValidationResultsView(new ValidationResultsViewModel(Active.ValidationErrors.Errors));
        PaletteCollection.PaletteSet.AddVisual(ShowResultsPanelName, _validationResultsControl);
      }
    }
  }
}
