/*
 * A palette set that saves its visibility when a document is deactivated or about to close, and
 * restores it when a document is created or activated; it hides itself when the last document is
 * closing.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;

namespace ArcGISForAutoCAD.Contents;

public class AutoHidePaletteSet : PaletteSet
{
    private bool _wasVisible;

    public AutoHidePaletteSet(string name) : base(name)
    {
        Initialize();
    }

    public AutoHidePaletteSet(string name, Guid toolId) : base(name, toolId)
    {
        Initialize();
    }

    public AutoHidePaletteSet(string name, string cmd, Guid toolId) : base(name, cmd, toolId)
    {
        Initialize();
    }

    private void Initialize()
    {
        var docs = Application.DocumentManager;

        // Every constructor wires these handlers; on activation the set is shown only if a
        // document exists and the set was visible before.
        docs.DocumentActivated += (s, e) => { Visible = e.Document != null && _wasVisible; };
        docs.DocumentCreated += (s, e) => { Visible = _wasVisible; };
        docs.DocumentToBeDeactivated += (s, e) => { _wasVisible = Visible; };
        docs.DocumentToBeDestroyed += (s, e) =>
        {
            _wasVisible = Visible;
            if (docs.Count == 1) Visible = false;
        };
    }
}
