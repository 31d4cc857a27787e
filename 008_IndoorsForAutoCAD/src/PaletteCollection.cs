/*
 * Holds the single validation results palette set and creates it on first request. It also lets
 * callers bring one of its palettes to the front by name.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.Windows;
using IndoorsForAutoCAD.Properties;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

internal static class PaletteCollection
{
	internal static PaletteSet PaletteSet;

	internal static void CreatePaletteSet()
	{
		// Later calls reuse the existing set, so the settings below are applied only once.
		if (PaletteSet is not null) return;

		// The Guid is passed as the tool id, so it should stay constant for the palette set to
		// keep the same identity.
		PaletteSet = new AutoHidePaletteSet(
			                   IndoorsForAutoCAD.Resources.Localization.Strings.ValidationResults_Title,
			                   "ESRI_INDOORS_ShowResults", new Guid("7831A075-14C9-462F-954B-3AACCB95C61A"))
		             {
			                   Size = new Size(400, 400)
		             };
		PaletteSet.Text = IndoorsForAutoCAD.Resources.Localization.Strings.ValidationResults_Title;
		PaletteSet.DockEnabled = DockSides.Left | DockSides.Right;
		PaletteSet.Icon = Properties.Resources.IFA_Icon;
	}

	internal static void ActivatePalette(string paletteName)
	{
		if (PaletteSet == null) return;

		// Activates the first palette whose Name matches. If there is no match or no set yet,
		// nothing changes.
		for (int i = 0; i < PaletteSet.Count; i++)
		{
			if (paletteName != PaletteSet[i].Name) continue;

			PaletteSet.Activate(i);
			break;
		}
	}
}
