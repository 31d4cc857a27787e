/*
 * Converts bounding boxes to and from the AutoCAD forms used to store them in drawings: ToXRecord
 * wraps a result buffer of min point, max point and WKT text, and ToBoundingBox reads an Xrecord
 * back in that same order.
 */
using System;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForCad.Common;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ArcGISForAutoCAD.Common;

public static class BoundingBoxExtension
{
    public static BoundingBox ToBoundingBox(this Xrecord xRecord)
    {
        var resBuf = xRecord.Data;
        if (resBuf == null)
            return null;

        // The buffer must hold at least three values in min, max, WKT order; a short buffer or a
        // wrong value type throws and lands in the catch, which returns null.
        try
        {
            var values = resBuf.AsArray();
            var minPoint = (Point3d) values[0].Value;
            var maxPoint = (Point3d) values[1].Value;
            var wkt = values[2].Value as string;

            // Seeding with minPoint and then adding both points normalizes the corners, so min
            // (10,5) and max (2,8) still yield min (2,5) and max (10,8).
            var extents = new Extents3d(minPoint, minPoint);
            extents.AddPoint(minPoint);
            extents.AddPoint(maxPoint);
            return extents.ToBoundingBox(wkt);
        }
        catch (Exception ex)
        {
            CommandLineMessageService.WriteExceptionDebugMessage(ex);
            return null;
        }
    }

    public static Extents3d ToExtents3D(this BoundingBox boundingBox)
    {
        // A NaN box maps to default extents instead of points built from NaN coordinates.
        if (boundingBox.IsNan())
            return new Extents3d();

        // Z is always written as 0, so only the 2D footprint is kept.
        var minPoint = new Point3d(boundingBox.XMin, boundingBox.YMin, 0);
        var maxPoint = new Point3d(boundingBox.XMax, boundingBox.YMax, 0);

        var extents = new Extents3d(minPoint, minPoint);
        extents.AddPoint(minPoint);
        extents.AddPoint(maxPoint);
        return extents;
    }

    public static ResultBuffer ToResultBuffer(this BoundingBox boundingBox)
    {
        var extents = boundingBox.IsNan() ? new Extents3d() : boundingBox.ToExtents3D();
        // Both points carry the X coordinate DXF code; the reader ignores the codes and relies
        // only on position.
        return new ResultBuffer(
            new TypedValue((int) DxfCode.XCoordinate, extents.MinPoint),
            new TypedValue((int) DxfCode.XCoordinate, extents.MaxPoint),
            new TypedValue((int) DxfCode.Text, boundingBox.Wkt)
        );
    }

    public static Xrecord ToXRecord(this BoundingBox boundingBox)
    {
        var resBuf = boundingBox.ToResultBuffer();
        return new Xrecord {Data = resBuf};
    }
}
