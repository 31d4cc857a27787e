/*
 * Adds an Identify item to the context menu of every entity; clicking it sends the
 * feature-identify command to the active document. Attach builds the menu extension and stores it,
 * and Detach removes that same stored instance, so Attach must run before Detach.
 */
using System;
using ArcGISForAutoCAD.Common;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ArcGISForAutoCAD.Features;

/// <summary>
///   Adds the ArcGIS "Identify" command to the entity context menu.
/// </summary>
internal static class FeatureEntityContextMenu
{
	/// <summary>
	/// Kept so Detach can remove the exact extension instance that Attach registered.
	/// </summary>
	private static ContextMenuExtension _cme;

	public static void Attach()
	{
		_cme = new ContextMenuExtension();

		var itemIdentify = new MenuItem(Strings.Entity_ContextMenu_Identify);
		itemIdentify.Click += OnIdentify;
		_cme.MenuItems.Add(itemIdentify);

		// Registering on the Entity class makes the item appear for every entity type.
		Application.AddObjectContextMenuExtension(RXObject.GetClass(typeof(Entity)), _cme);
	}

	public static void Detach()
	{
		Application.RemoveObjectContextMenuExtension(RXObject.GetClass(typeof(Entity)), _cme);
	}

	private static void OnIdentify(object o, EventArgs e)
	{
		Active.Document.SendCommand("_.ESRI_IdentifyFeature", true, true);
	}
}
