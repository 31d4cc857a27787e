/*
 * Draws error marks on a dedicated layer in the active drawing and then switches back to the layer
 * that was current before. The marks are small square outlines around points and solid-hatched
 * polyline fills. The constructor saves the current layer name and, by default, makes sure the
 * layer named by LayerConfiguration.IndoorsLayerName exists and is usable, then makes it current.
 * It also sizes marks from the drawing extent and erases every entity already on that layer, so
 * each instance starts without earlier marks. Dispose restores the saved layer, so an instance is
 * meant to wrap mark creation in a using block. ToggleVisibility is static and needs no instance.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace IndoorsForAutoCAD.Common;

public class ErrorMarksManager : IDisposable
{
  /// <summary>
  /// Layer that was current when the instance was built; Dispose makes it current again, and an
  /// empty value skips that.
  /// </summary>
  private string _activeLayerName;
  private double _markRectangleSize;
  private double _markLineTypeScale;
  private Extents2d _drawingExtent;
  /// <summary>
  /// Cached linetype id for hatch boundaries, null until HatchPolyline first looks it up.
  /// </summary>
  private ObjectId? _ContinuousLineStyle;

  public ErrorMarksManager(Extents2d drawingExtent, bool createIndoorsLayer = true)
  {
    _drawingExtent = drawingExtent;
    _activeLayerName = GetActiveLayer();

    // If the layer cannot be prepared, the constructor stops here: mark size and linetype scale
    // stay zero and old marks stay in place, but Dispose still restores the saved layer.
    if (createIndoorsLayer && !CreateIndoorsLayer())
      return;

    _markRectangleSize = SuggestedMarkRectangleSize();
    _markLineTypeScale = SuggestedMarkLineTypeScale();

    Active.Document.UsingTransaction(tr =>
    {
      LayerTable lt = tr.GetObjectAs<LayerTable>(Active.Database.LayerTableId, OpenMode.ForRead, false);
      if (!lt.Has(LayerConfiguration.IndoorsLayerName))
        return;

      LayerTableRecord layer =
        tr.GetObject(lt[LayerConfiguration.IndoorsLayerName], OpenMode.ForWrite) as
          LayerTableRecord;
      // Unlocked before erasing, since entities on a locked layer cannot be opened for write.
      layer.IsLocked = false;

      BlockTable bt = (BlockTable)tr.GetObject(Active.Database.BlockTableId, OpenMode.ForRead);
      // Every block table record is scanned, so marks are removed from model space, each layout
      // and block definitions alike; the layer name match ignores case.
      foreach (ObjectId btrId in bt)
      {
        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);

        foreach (ObjectId entId in btr)
        {
          Entity ent = tr.GetObjectAs<Entity>(entId, OpenMode.ForRead, false);
          if (ent == null || !ent.Layer.Equals(LayerConfiguration.IndoorsLayerName,
                StringComparison.OrdinalIgnoreCase))
          {
            continue;
          }

          ent.UpgradeOpen();
          ent.Erase();
        }
      }
    });
  }

  /// <summary>
  /// Draws one closed square per point in the current space within the caller's transaction and
  /// returns their ids in point order; null or empty input gives an empty list.
  /// </summary>
  public List<ObjectId> CreateMark(Transaction tr, List<Point3d> points)
  {
    var objectIds = new List<ObjectId>();

    if (points == null || points.Count == 0)
      return objectIds;

    foreach (var point in points)
    {
      using Polyline polyline = new(4);
      // Corners run clockwise from top-left at half-width _markRectangleSize: for point (10, 20)
      // and size 0.5 they are (9.5, 20.5), (10.5, 20.5), (10.5, 19.5), (9.5, 19.5).
      polyline.AddVertexAt(0,
        new Point2d(point.X - _markRectangleSize, point.Y + _markRectangleSize), 0, 0, 0);
      polyline.AddVertexAt(1,
        new Point2d(point.X + _markRectangleSize, point.Y + _markRectangleSize), 0, 0, 0);
      polyline.AddVertexAt(2,
        new Point2d(point.X + _markRectangleSize, point.Y - _markRectangleSize), 0, 0, 0);
      polyline.AddVertexAt(3,
        new Point2d(point.X - _markRectangleSize, point.Y - _markRectangleSize), 0, 0, 0);
      polyline.Closed = true;

      // Color index 256 is ByLayer, so the mark takes the color of the layer it lands on, which is
      // the Indoors layer once the constructor has made it current.
      polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, 256);
      polyline.LinetypeScale = _markLineTypeScale;

      BlockTableRecord btr = (BlockTableRecord)tr.GetObject(Active.Database.CurrentSpaceId, OpenMode.ForWrite);
      var polylineId = btr.AppendEntity(polyline);
      tr.AddNewlyCreatedDBObject(polyline, true);

      objectIds.Add(polylineId);
    }

    return objectIds;
  }

  /// <summary>
  /// Adds the polyline to blockTableRecord as a closed ByLayer boundary and fills it with an
  /// associative solid hatch. Returns the hatch id on success. On failure the error is reported,
  /// not thrown, and the result is the polyline id if it was already appended, else ObjectId.Null.
  /// </summary>
  public ObjectId HatchPolyline(
    Transaction tr, BlockTableRecord blockTableRecord, Polyline polyline, string entityId)
  {
    if (polyline == null)
      return ObjectId.Null;

    ObjectId hatchId = ObjectId.Null;
    ObjectId polylineId = ObjectId.Null;
    try
    {
      polyline.Closed = true;
      polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, 256);

      // Once the lookup yields a value, it is reused for every later polyline from this instance;
      // a Null id leaves the polyline's linetype unchanged.
      if (!_ContinuousLineStyle.HasValue)
      {
        _ContinuousLineStyle = Active.GetContinuousLineStyle(Active.Database, tr);
      }
      if (_ContinuousLineStyle.HasValue && _ContinuousLineStyle.Value != ObjectId.Null)
      {
        polyline.LinetypeId = _ContinuousLineStyle.Value;
      }
      
      // Set transparency before drawing
      polyline.Transparency = new Transparency((byte)0);
      polylineId = blockTableRecord.AppendEntity(polyline);
      tr.AddNewlyCreatedDBObject(polyline, true);

      using (Hatch hatch = new Hatch())
      {
        // The hatch is appended and registered before its loop is set, because an associative loop
        // refers to the polyline by its database id.
        hatchId = blockTableRecord.AppendEntity(hatch);
        tr.AddNewlyCreatedDBObject(hatch, true);
        
        hatch.Transparency = new Transparency(102);
        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        hatch.Associative = true;
        hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, 256);

        ObjectIdCollection objIdColl = new ObjectIdCollection();
        objIdColl.Add(polylineId);
        hatch.AppendLoop(HatchLoopTypes.Default, objIdColl);
        hatch.EvaluateHatch(true);
      }
    }
    catch (Exception e)
    {
      // Writes the localized message with entityId to the command line, and logs the exception
      // message only when logging is enabled, since Logger.Instance is null otherwise.
      Active.Editor.WriteMessage(Environment.NewLine + string.Format(
        Resources.Localization.Strings.HatchError,
        Resources.Localization.Strings.ApplicationName, entityId) +
              Environment.NewLine);
      Logger.Instance?.Info($"Exception creating hatch for entity {entityId} Message:{e.Message}");

      return polylineId;
    }

    return hatchId;
  }

  public void Dispose()
  {
    if (!string.IsNullOrEmpty(_activeLayerName))
      ChangeActiveLayer(_activeLayerName);
  }

  /// <summary>
  /// Makes the layer exist, be on, thawed, visible and unlocked, then makes it current; returns
  /// false if any step throws.
  /// </summary>
  private bool CreateIndoorsLayer()
  {
    try
    {
      Active.Document.UsingTransaction(tr =>
      {
        LayerTable lt = (LayerTable)tr.GetObject(Active.Database.LayerTableId, OpenMode.ForRead);
        if (!lt.Has(LayerConfiguration.IndoorsLayerName))
        {
          LayerTableRecord ltr = new LayerTableRecord();
          ltr.Color = LayerConfiguration.IndoorsLayerColor;
          ltr.Name = LayerConfiguration.IndoorsLayerName;

          lt.UpgradeOpen();
          // The dashed linetype is applied only when one is found; otherwise the new layer keeps
          // its default linetype.
          var lineTypeId = Active.GetDashedLineStyle(Active.Database, tr);
          if (lineTypeId != ObjectId.Null)
          {
            ltr.LinetypeObjectId = lineTypeId;
          }
          lt.Add(ltr);
          tr.AddNewlyCreatedDBObject(ltr, true);
        }
        else
        {
          // required when creating new Esri Indoors layers off the view tab after initial dwt/dwg open
          var layerInUse = (LayerTableRecord)tr.GetObject(lt[LayerConfiguration.IndoorsLayerName], OpenMode.ForRead);
          if (layerInUse.IsOff || layerInUse.IsFrozen || layerInUse.IsHidden || layerInUse.IsLocked)
          {
            layerInUse.UpgradeOpen();
            if (layerInUse.IsOff)
              layerInUse.IsOff = false;
            if (layerInUse.IsFrozen)
              layerInUse.IsFrozen = false;
            if (layerInUse.IsHidden)
              layerInUse.IsHidden = false;
            if (layerInUse.IsLocked)
              layerInUse.IsLocked = false;
          }
        }

        // Runs for both a newly created layer and an existing one.
        Active.Database.Clayer = lt[LayerConfiguration.IndoorsLayerName];
      });

      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }

  private void ChangeActiveLayer(string layerName)
  {
    if (string.IsNullOrEmpty(layerName))
      return;

    Active.Document.UsingTransaction(tr =>
    {
      LayerTable lt = (LayerTable)tr.GetObject(Active.Database.LayerTableId, OpenMode.ForRead);
      Active.Database.Clayer = lt[layerName];
    });
  }

  /// <summary>
  /// Returns the current layer's name, or an empty string when the current layer id does not open
  /// as a layer record.
  /// </summary>
  private static string GetActiveLayer()
  {
    string activeLayer = string.Empty;

    Active.Database.UsingTransaction(tr =>
    {
      LayerTable lt = (LayerTable)tr.GetObject(Active.Database.LayerTableId, OpenMode.ForRead);
      var activeLayerRecord =
        tr.GetObject(Active.Database.Clayer, OpenMode.ForRead) as LayerTableRecord;
      if (activeLayerRecord != null)
        activeLayer = activeLayerRecord.Name;

    });

    return activeLayer;
  }

  /// <summary>
  /// Half-width of a mark: the geometric mean of extent width and height divided by 400, rounded to
  /// four places. An extent 800 wide and 200 high gives sqrt(160000) / 400 = 1, so marks are 2
  /// units square.
  /// </summary>
  private double SuggestedMarkRectangleSize()
  {
    var minPoint = _drawingExtent.MinPoint;
    var maxPoint = _drawingExtent.MaxPoint;

    double xMinValue = minPoint.X;
    double yMinValue = minPoint.Y;

    double xMaxValue = maxPoint.X;
    double yMaxValue = maxPoint.Y;

    var xDistance = Math.Abs(xMaxValue - xMinValue);
    var yDistance = Math.Abs(yMaxValue - yMinValue);

    return Math.Round(Math.Sqrt(xDistance * yDistance) / 400, 4);
  }

  private double SuggestedMarkLineTypeScale()
  {
    // The square root of this area is simply the mark's side length, twice the half-width.
    var totalArea = Math.Pow(2 * SuggestedMarkRectangleSize(), 2);

    var dbAnnotationScale = Active.Database.Cannoscale;
    var lineTypeScale = Active.Database.Ltscale;
    // A zero or negative LTSCALE is treated as 1 so the division below stays defined.
    if (lineTypeScale <= 0) lineTypeScale = 1;

    // With MSLTSCALE on, the annotation scale factors in; otherwise it counts as 1. Example:
    // half-width 1, annotation scale 0.5 and LTSCALE 2 give 2 × 0.5 / 2 = 0.5.
    var actualMSPaperScale = Active.Database.MsLtScale ? (double)dbAnnotationScale.Scale : 1;

    return Math.Sqrt(totalArea) * actualMSPaperScale / lineTypeScale;
  }

  /// <summary>
  /// Turns the Indoors layer off for true and on for false. Returns true only when the layer exists
  /// and its state actually changed, so asking for the state it already has returns false.
  /// </summary>
  public static bool ToggleVisibility(bool turnOff)
  {
    bool toggled = false; // if the layer exists, and we can set the state, set to true;

    Active.Document.UsingTransaction(tr =>
    {
      LayerTable lt = tr.GetObjectAs<LayerTable>(Active.Database.LayerTableId, OpenMode.ForRead, false);

      if (!lt.Has(LayerConfiguration.IndoorsLayerName))
        return;

      LayerTableRecord layer = tr.GetObject(lt[LayerConfiguration.IndoorsLayerName], OpenMode.ForRead)
        as LayerTableRecord;

      if (layer != null && turnOff != layer.IsOff)
      {
        // set to true for off, false for on
        layer.UpgradeOpen();
        layer.IsOff = turnOff;
        toggled = true;
      }
    });

    return toggled;
  }
}
