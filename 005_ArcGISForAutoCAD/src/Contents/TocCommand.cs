/*
 * Shows the table-of-contents palette: the commands make sure the shared palette set exists, add
 * the contents control once or rebuild its layers for the active document, and then show and
 * activate the palette by name. The control is kept in a static field across command runs, and
 * RemoveToc unsubscribes its view model before clearing it.
 */
using System.Windows.Controls;
using ArcGISForAutoCAD.Common;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.MapLayers;
using ArcGISForCad.UI.MapLayers.ViewModels;
using Autodesk.AutoCAD.Runtime;

namespace ArcGISForAutoCAD.Contents;

internal class TocCommand
{
    private static readonly string TocContentName = Strings.AfaRibbonPanel_Contents;
    private static GISContentsControl _tocContentsControl;

    [CommandMethod("AFA", "Esri_Contents",
        CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    [CommandMethod("AFA", "Esri_ShowTOC",
        CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public void ShowGISContents()
    {
        // Any exception is swallowed, so a failure here gives the user no message.
        try
        {
            AfaPaletteCollection.CreatePaletteSet();
            CreateTocPalette();
            if (AfaPaletteCollection.PaletteSet == null) return;
            AfaPaletteCollection.PaletteSet.KeepFocus = false;
            AfaPaletteCollection.PaletteSet.Visible = true;
            AfaPaletteCollection.ActivatePalette(TocContentName);
        }
        catch
        {
        }
    }

    internal void CreateTocPalette()
    {
        if (AfaPaletteCollection.PaletteSet == null) return;

        // An existing control is reused, and rebuilding its view model with the current document
        // moves the list to the active drawing without adding a second palette with the same name.
        if (_tocContentsControl != null)
        {
            if (_tocContentsControl.DataContext is AfcLayerCollectionViewModel viewModel)
                viewModel.RebuildLayers(Common.Active.AfaDoc);
            return;
        }

        var viewModelNew = new AfcLayerCollectionViewModel(Common.Active.AfaDoc);
        _tocContentsControl = new GISContentsControl {DataContext = viewModelNew};
        AfaPaletteCollection.PaletteSet.AddVisual(TocContentName, _tocContentsControl);
    }

    internal void RemoveToc()
    {
        if (AfaPaletteCollection.PaletteSet == null) return;
        AfaPaletteCollection.RemovePalette(TocContentName);
        (_tocContentsControl?.DataContext as AfcLayerCollectionViewModel)?.Unsubscribe();
        // Clearing the field makes the next CreateTocPalette build and add a new control.
        _tocContentsControl = null;
    }
}
