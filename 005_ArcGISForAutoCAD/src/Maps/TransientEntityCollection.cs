/*
 * Holds TransientEntity wrappers in a List and applies the add, erase and dispose operations to
 * every item in list order. Dispose disposes each wrapped entity and then empties the list.
 * Dispose(int) disposes the item at that index and removes it, which moves each later item down
 * one index.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace ArcGISForAutoCAD.Maps;

public class TransientEntityCollection : List<TransientEntity>, IDisposable
{
    public void AddTransients(TransientManager manager, TransientDrawingMode drawingMode, int subDrawingMode)
    {
        ForEach(item => item.AddTransient(manager, drawingMode, subDrawingMode));
    }

    public void AddTransients(TransientManager manager,
        TransientDrawingMode drawingMode,
        int subDrawingMode,
        IntegerCollection viewportNumbers)
    {
        ForEach(item => item.AddTransient(manager, drawingMode, subDrawingMode, viewportNumbers));
    }

    public void Dispose()
    {
        ForEach(item => item.Dispose());

        Clear();
    }

    /// <summary>
    /// An index outside 0 to Count-1 throws from the indexer before anything is disposed or
    /// removed.
    /// </summary>
    public void Dispose(int item)
    {
        this[item].Dispose();
        RemoveAt(item);
    }

    public void EraseTransients(TransientManager manager)
    {
        ForEach(item => item.EraseTransient(manager));
    }

    public void EraseTransients(TransientManager manager, bool dispose)
    {
        ForEach(item => item.EraseTransient(manager, dispose));
    }
}
