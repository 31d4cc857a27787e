/*
 * Ties one TransientGeoImage to a single viewport number and a map layer id, and adds, erases and
 * refreshes it through a TransientManager. Each add asks the current transient manager for a free
 * sub drawing mode instead of using the one passed in. The erase methods target only the stored
 * viewport. Disposal disposes the wrapped image.
 */
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace ArcGISForAutoCAD.Maps;

public class TransientMapLayer : IDisposable
{
    protected TransientGeoImage TransientGeoImage;

    public TransientMapLayer(TransientGeoImage tGeoImage, int viewportNumber, int mapLayerId)
    {
        TransientGeoImage = tGeoImage ?? throw new ArgumentNullException();
        ViewPortId = viewportNumber;
        IsTransient = false;
        MapLayerId = mapLayerId;
    }

    public TransientGeoImage GeoImage => TransientGeoImage;

    public bool IsDisposed => TransientGeoImage.IsDisposed;

    public bool IsTransient { get; set; }

    public int MapLayerId { get; }

    public int ViewPortId { get; }

    public virtual void AddTransient(TransientManager manager, TransientDrawingMode drawingMode, int subDrawingMode)
    {
        var viewportNumbers = new IntegerCollection
        {
            ViewPortId
        };
        // A disposed image returns without adding anything, and IsTransient keeps its previous
        // value.
        if (TransientGeoImage.IsDisposed)
        {
            return;
        }

        // The caller's subDrawingMode is overwritten with 0 before the lookup. The mode actually
        // used is the free one returned by TransientManager.CurrentTransientManager, which is
        // queried even though a manager argument is passed in.
        subDrawingMode = 0;
        int num = TransientManager.CurrentTransientManager.GetFreeSubDrawingMode(drawingMode, viewportNumbers, ref subDrawingMode);

        manager.AddTransient(TransientGeoImage, drawingMode, num, viewportNumbers);
        IsTransient = true;
    }

    public virtual void AddTransient(TransientManager manager,
        TransientDrawingMode drawingMode,
        int subDrawingMode,
        IntegerCollection viewportNumbers)
    {
        // This overload adds to the given viewport numbers, while the erase methods still use only
        // ViewPortId.
        if (TransientGeoImage.IsDisposed)
        {
            return;
        }

        subDrawingMode = 0;
        int freeSubDrawingMode = TransientManager.CurrentTransientManager.GetFreeSubDrawingMode(drawingMode, viewportNumbers, ref subDrawingMode);
        manager.AddTransient(TransientGeoImage, drawingMode, freeSubDrawingMode, viewportNumbers);
        IsTransient = true;
    }

    public void Dispose()
    {
        TransientGeoImage.Dispose();
    }

    public virtual void EraseTransient(TransientManager manager)
    {
        var viewportNumbers = new IntegerCollection
        {
            ViewPortId
        };
        manager.EraseTransient(TransientGeoImage, viewportNumbers);
        IsTransient = false;
    }

    public virtual void EraseTransient(TransientManager manager, bool dispose)
    {
        EraseTransient(manager);
        if (dispose)
        {
            TransientGeoImage.Dispose();
        }
    }

    /// <summary>
    /// Always returns a point taken from the wrapped image, even though the return type is
    /// nullable.
    /// </summary>
    public Point3d? GetCurrentPosition(out double geogHeight, out double geogWidth)
    {
        Point3d currentPosition = GeoImage.GetCurrentPosition(out geogHeight, out geogWidth);
        return currentPosition;
    }

    /// <summary>
    /// Erases from the stored viewport, then re-adds in Main mode. The 0x80 passed in is replaced
    /// by a free sub drawing mode inside AddTransient.
    /// </summary>
    public void Refresh(TransientManager manager)
    {
        var viewportNumbers = new IntegerCollection
        {
            ViewPortId
        };
        EraseTransient(manager);
        AddTransient(manager, TransientDrawingMode.Main, 0x80, viewportNumbers);
    }

    /// <summary>
    /// Returns false when saving the image throws.
    /// </summary>
    public bool Save(string fileName)
    {
        return GeoImage.SaveImage(fileName);
    }
}
