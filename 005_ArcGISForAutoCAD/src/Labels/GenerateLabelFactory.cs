/*
 * Creates AutoCAD text labels for the features of a feature layer and links each label back to its
 * feature. GenerateLabels gathers the layer's CAD features and, if there is an implied selection,
 * keeps only the selected ones. It places each label at a polyline's midpoint along its tangent,
 * or otherwise at the center of the feature's extents. It then writes a DBText into model space on
 * the label layer and saves the link through SaveLabelLink. Helpers find or create the label
 * layer, prompt for the field and suggest a text size from the project area, all inside the
 * caller's transaction.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;

namespace ArcGISForAutoCAD.Labels
{
  public static class GenerateLabelFactory
  {
    /// <summary>
    /// Registers a CAD layer as a document feature layer, using the layer name as both names and an
    /// unknown geometry type. A null id, an object that is not a layer, or any exception yields
    /// false.
    /// </summary>
    internal static bool GenerateAnnotationFeatureLayer(AfaDocument afaDoc, ObjectId cadLayerId, Transaction transaction)
    {
      if (cadLayerId == ObjectId.Null)
        return false;
      
      try
      {
        var layerTableRecord = transaction.GetObject(cadLayerId, OpenMode.ForRead) as LayerTableRecord;
        return layerTableRecord != null && afaDoc.AddDocumentFeatureLayer(layerTableRecord.Name, layerTableRecord.Name, ArcGISForCad.Layers.FeatureLayers.GeometryType.Unknown, false);
      }
      catch 
      {
        return false;
      }
    }

    /// <summary>
    /// Returns how many labels were both created and linked, and 0 when a frozen layer or an empty
    /// selection stops the command.
    /// </summary>
    internal static int GenerateLabels(AfaDocument afaDoc, IFeatureSchema selectedFeatureLayer, IAfcField selectedField, ObjectId cadLayerId, double textSize, Vector3d? offsetPoint, Transaction transaction)
    {
      var cadLayerRecord = transaction.GetObjectAs<LayerTableRecord>(cadLayerId, OpenMode.ForRead);
      if (cadLayerRecord?.IsFrozen == true)
      {
        CommandLineMessageService.WriteMessage(Strings.LabelCommand_CannotAccessFrozenLayer);
        return 0;
      }

      // The feature layer's own layers are checked through LayerUnlock, which stays alive for the
      // whole loop and is disposed when it ends; a frozen layer stops with the same message.
      using (var uLayer = new LayerUnlock(selectedFeatureLayer, afaDoc, transaction))
      {
        if (uLayer.HasFrozenLayers)
        {
          CommandLineMessageService.WriteMessage(Strings.LabelCommand_CannotAccessFrozenLayer);
          return 0;
        }

        var geoPointCount = 0;
        var matchingFeatures = FeatureLayerUtils.BuildCadFeatures(selectedFeatureLayer, afaDoc, transaction);
        var cadFieldToLabel = selectedField.FieldName;
        var geometryType = selectedFeatureLayer.GeometryType;

        // Determine a textSize to use
        var labelTextSize = textSize;
        // A size of exactly zero means none was given, so one is derived from the project area.
        if (labelTextSize == 0.0)
          labelTextSize = SuggestTextSizeFromProjectArea(afaDoc);

        // Limit features to selection collection if a selection is made
        var selectionIDs = EditorExtension.SelectImpliedIds(Active.Editor, out _).ToList();
        if (selectionIDs.Count > 0)
        {
          // The selection is narrowed to entities of this feature layer; if none remain, the
          // command stops rather than labeling every feature.
          selectionIDs = FeatureSelectionUtilities.IntersectFeatures(selectedFeatureLayer, selectionIDs, afaDoc).ToList();
          if (selectionIDs.Count > 0)
          {
            // Features are matched on AcadObjectId, so selected entities are mapped to their group
            // ids and deduplicated first, letting a selected member of a grouped feature select
            // the whole feature.
            selectionIDs =
              selectionIDs.Select(id => id.GetGroupId(transaction))
                .Distinct()
                .ToList();

            matchingFeatures = matchingFeatures.Where(f => selectionIDs.Contains(f.AcadObjectId)).ToList();
          }
          else
          {
            CommandLineMessageService.WriteMessage(Strings.LabelCommand_SelectionSetContainsNoLayerFeatures);
            return 0;
          }
        }

        foreach (var feature in matchingFeatures)
        {
          if (!feature.IsReadOnly)
          {
            // Skips features that already hold a valid label id for this field, or that list the
            // field among their text-value property fields.
            if (!feature.GetLabelId(cadFieldToLabel).IsGood() && !feature.TextValuePropertyFieldNames.Contains(cadFieldToLabel))
            {
              var labelText = feature.GetFieldValueAsLabelText(selectedFeatureLayer, selectedField.FieldName);
              if (!string.IsNullOrWhiteSpace(labelText))
              {

                var rotation = 0.0;
                var position = default(Point3d?);
                // Only polylines get a midpoint and tangent rotation; other geometry falls through
                // to the extent center with rotation 0.
                if (geometryType == ArcGISForCad.Layers.FeatureLayers.GeometryType.Polyline)
                {
                  using (var curve = GetFeatureCurve(feature, transaction))
                  {
                    if (curve != null)
                    {
                      position = GetMidPointFromCurve(curve);
                      if (position.HasValue)
                      {
                        rotation = GetRotationFromCurveAtPoint(afaDoc, curve, position.Value);
                        position = position + offsetPoint;
                      }
                    }
                  }
                }

                // Reached for non-polylines, for features not made of exactly one curve, and when
                // no midpoint was found.
                if (!position.HasValue)
                {
                  position = GetLabelPositionFromExtent(feature, offsetPoint, transaction);
                }

                if (position.HasValue)
                {
                  var id = CreateTextEntity(afaDoc, position.Value, labelText, cadLayerId, labelTextSize, rotation, transaction);

                  if (id != ObjectId.Null)
                  {
                    // A label is counted only when its link to the feature is saved.
                    if (feature.SaveLabelLink(selectedField, id, transaction))
                    {
                      feature.GetFieldValueAsLabelText(selectedFeatureLayer, selectedField.FieldName);
                      geoPointCount++;
                    }
                  }
                }
              }
            }
          }
        }
        return geoPointCount;
      }
    }

    internal static ObjectId GetCadLayerForLabels(AfaDocument afaDoc, InsensitiveComparisonString name, InsensitiveComparisonString fieldName, Transaction transaction)
    {
      // For example, layer "Parcels" and field "Owner" give the layer "Parcels_Owner_Labels",
      // which is created only if it does not already exist.
      var labelLayerName = (InsensitiveComparisonString)(name + "_" + fieldName + "_Labels");
      var layerTableRecord = CadLayerUtilities.GetLayer(afaDoc.AcadDocument.Database, labelLayerName, transaction);
      return layerTableRecord == null ? CadLayerUtilities.CreateAutoCadLayer(afaDoc.AcadDocument.Database, labelLayerName) : layerTableRecord.ObjectId;
    }

    internal static IAfcField GetFieldSelection(AfcDocument doc, IFeatureSchema selectedFeatureLayer)
    {
      if (!(doc is AfaDocument afaDoc) || selectedFeatureLayer is null)
      {
        return null;
      }

      using (var helper = new CommandHelper())
      {
        if (!selectedFeatureLayer.SupportsLabeling)
        {
          CommandLineMessageService.WriteMessage(Strings.GenerateLabel_NoSupportedFieldsFound);
          return null;
        }
        var fields = selectedFeatureLayer.GetFieldsThatSupportLabels().ToList<IAfcField>();
        var prompt = Strings.FeatureLayerCommands_SelectField;
        // Lists the labelable fields as keywords and returns the one the user picks.
        return helper.PromptKeyword(prompt, fields);
      }
    }

    private static ObjectId CreateTextEntity(AfaDocument afaDoc, Point3d pointValue, string textValue, ObjectId cadLayerId, double enteredTextSize, double labelRotation, Transaction transaction)
    {
      var text = new DBText();
      text.SetDatabaseDefaults(afaDoc.AcadDocument.Database);

      text.Position = pointValue;
      text.TextString = textValue;
      text.Height = enteredTextSize;
      text.Rotation = labelRotation;

      // With MiddleCenter justification, AutoCAD anchors the text at AlignmentPoint, so the label
      // is centered on the computed point.
      text.Justify = AttachmentPoint.MiddleCenter;
      text.AlignmentPoint = pointValue;

      text.SetLayerId(cadLayerId, true);

      // The text is appended to model space, opened for write, and then registered with the
      // transaction so it is committed or rolled back along with it.
      var result = afaDoc.AcadDocument.Database.GetModelSpace(transaction, true).AppendEntity(text);
      transaction.AddNewlyCreatedDBObject(text, true);

      return result;
    }

    /// <summary>
    /// Measures the angle from the X axis of the plane with this normal to the projected vector,
    /// counterclockwise about the normal. For example, a tangent of (0,1,0) with a Z normal gives
    /// π/2.
    /// </summary>
    private static double GetAngle(Vector3d vector, Vector3d normal)
    {
      var plane = new Plane(Point3d.Origin, normal);
      var xAxis = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(plane));
      var projected = vector.ProjectTo(normal, normal);
      return xAxis.GetAngleTo(projected, normal);
    }

    private static Curve GetFeatureCurve(AfaCadFeature feature, Transaction transaction)
    {
      if (feature is null)
      {
        return null;
      }

      var objIds = feature.GetEntityIds(transaction);
      // Features made of zero or several entities give no curve, so their label goes to the extent
      // center.
      if (objIds.Count != 1)
      {
        return null;
      }

      return transaction.GetObject(objIds[0], OpenMode.ForRead) as Curve;
    }

    private static Point3d? GetLabelPositionFromExtent(AfaCadFeature feature, Vector3d? offset, Transaction transaction)
    {
      var extents = feature.GetExtents(transaction);
      if (!extents.HasValue)
      {
        return null;
      }

      var ext = extents.Value;
      var min = ext.MinPoint;
      var max = ext.MaxPoint;

      // Takes the bounding box center; for example, min (0,0,0) and max (10,4,0) give (5,2,0)
      // before the offset is added.
      var centerX = (max.X + min.X) / 2;
      var centerY = (max.Y + min.Y) / 2;
      var centerZ = (max.Z + min.Z) / 2;

      var center = new Point3d(centerX, centerY, centerZ);
      if (offset.HasValue)
      {
        center += offset.Value;
      }

      return center;
    }

    private static Point3d? GetMidPointFromCurve(Curve curve)
    {
      if (curve is null)
      {
        return null;
      }

      var geCurve = curve.GetGeCurve();
      // Uses the middle of three sample points taken on the curve's geometric form; a null GeCurve
      // yields null.
      return geCurve?.GetSamplePoints(3)[1].GetPoint();

    }

    private static double GetRotationFromCurveAtPoint(AfaDocument afaDoc, Curve curve, Point3d point)
    {
      if (curve is null)
      {
        return 0;
      }

      // The current UCS Z axis serves as the normal, so the rotation is measured from the UCS X
      // direction at the midpoint.
      var normal = afaDoc.AcadDocument.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis;
      var tangent = curve.GetFirstDerivative(point);
      return GetAngle(tangent, normal);

    }

    internal static double SuggestTextSizeFromProjectArea(AfcDocument afaDoc)
    {
      // With no project area, a fixed height of 10 is used.
      if (afaDoc.ProjectArea.IsNan())
      {
        return 10;
      }

      var extents = afaDoc.ProjectArea.ToExtents3D();
      var minPt = extents.MinPoint;
      var maxPt = extents.MaxPoint;

      double xMin = minPt.X, yMin = minPt.Y;
      double xMax = maxPt.X, yMax = maxPt.Y;
      var width = Math.Abs(xMax - xMin);
      var height = Math.Abs(yMax - yMin);
      // The height is the square root of the area divided by 200. For example, width 2000 and
      // height 800 give √1,600,000 ≈ 1264.91, then 6.324555, rounded to 6.3246.
      return Math.Round(Math.Sqrt(width * height) / 200, 4);
    }
  }
}
