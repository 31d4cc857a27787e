/*
 * Holds one shared palette set for the plugin, created on the first request, and finds palettes
 * inside it by name to activate or remove them.
 */
using System;
using System.Drawing;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;

namespace ArcGISForAutoCAD.Contents;

internal static class AfaPaletteCollection
{
    internal static PaletteSet PaletteSet;

    internal static void CreatePaletteSet()
    {
        // Repeated calls keep the existing set, so palettes added earlier stay in it.
        if (PaletteSet != null) return;

        var paletteSet = new AutoHidePaletteSet(Strings.TableOfContents_ShowTOC_TableOfContents,
            "Esri_Contents", new Guid("7AE30E01-1DAE-43E0-A4BE-F189BC7CAA68"));
        paletteSet.Size = new Size(300, 400);
        paletteSet.Text = Strings.TableOfContents_ShowTOC_TableOfContents;
        paletteSet.DockEnabled = DockSides.Left | DockSides.Right;
        PaletteSet = paletteSet;
    }

    internal static void ActivatePalette(string paletteName)
    {
        if (PaletteSet == null) return;
        // Names are compared exactly and case-sensitively; only the first match is affected, and
        // an unknown name does nothing.
        for (var i = 0; i < PaletteSet.Count; i++)
            if (paletteName == PaletteSet[i].Name)
            {
                PaletteSet.Activate(i);
                break;
            }
    }

    internal static void RemovePalette(string paletteName)
    {
        if (PaletteSet == null) return;
        // Breaking right after Remove means no index is read after the removal has shifted the
        // later palettes.
        for (var i = 0; i < PaletteSet.Count; i++)
            if (paletteName == PaletteSet[i].Name)
            {
                PaletteSet.Remove(i);
                break;
            }
    }
}
