/*
 * A palette set that remembers whether it was shown while a drawing was active and restores that
 * state when documents are activated or created. It hides itself when the last document closes.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace IndoorsForAutoCAD;

public class AutoHidePaletteSet : PaletteSet
{
	/// <summary>
	/// Visibility captured just before a document is deactivated or destroyed. It starts false, so
	/// the palette stays hidden until something shows it.
	/// </summary>
	private bool _wasVisible;
	public AutoHidePaletteSet(string name) : base(name) => Initialize();

	public AutoHidePaletteSet(string name, Guid toolId) : base(name, toolId) => Initialize();

	public AutoHidePaletteSet(string name, string cmd, Guid toolId) : base(name, cmd, toolId) => Initialize();

	private void Initialize()
	{
		var docs = AcApplication.DocumentManager;
		// Hide until we get a new document
		docs.DocumentActivated += (s, e) => Visible = e.Document != null && _wasVisible;
		docs.DocumentCreated += (s, e) => Visible = _wasVisible;
		docs.DocumentToBeDeactivated += (s, e) => _wasVisible = Visible;
		docs.DocumentToBeDestroyed += (s, e) =>
		{
			_wasVisible = Visible;
			// Count still includes the closing document at this point, so 1 means no drawing will
			// remain.
			if (docs.Count == 1) Visible = false;
		};
	}
}
