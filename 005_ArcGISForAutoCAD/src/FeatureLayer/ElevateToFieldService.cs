/*
 * Moves AutoCAD entities of a feature layer up or down so that their Z matches a numeric attribute
 * value times a factor. A command first runs the document checks, and then the elevation command
 * gathers entity ids, wraps them as features inside one transaction and hands them to the bulk
 * elevation routine. For each feature, that routine reads and parses the field value and
 * dispatches each entity by kind to a point, line or text mover, then shifts the feature's labels
 * to the same height. Every mover shifts only along Z, by the difference between a reference Z
 * read from the entity and the target elevation.
 */
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForAutoCAD.FeatureLayer
{
    /// <summary>
    /// Provides functionality to elevate AutoCAD features within feature layers to elevations taken from a numeric field.
    /// </summary>
    /// <remarks>This class contains methods to validate document readiness for elevation, perform elevation
    /// operations on features,  and determine schema support for elevation.
    /// It is designed to work within the context of AutoCAD documents and  feature layers that
    /// support numeric fields. All operations are performed within an AutoCAD transaction.</remarks>
    internal static class ElevateToFieldService
    {
        #region Methods (Public)

        /// <summary>
        /// Checks run in a fixed order while the document is locked, and the first one that fails
        /// writes its message and returns false. So a map with no coordinate system reports that
        /// problem even if it also has no layers.
        /// </summary>
        internal static bool ValidateDocumentForElevateToField(AfaDocument afaDoc)
        {
            using (afaDoc.AcadDocument!.LockDocument())
            {
                // Validate coordinate system.
                if (afaDoc.Map.IsUnknownWkt)
                {
                    CommandLineMessageService.WriteMessage(Strings.CoordinateSystemSelectorFactory_No_coordinate_system_set);
                    return false;
                }

                // Validate that there is at least one feature layer.
                if (!afaDoc.Map.HasFeatureLayers)
                {
                    CommandLineMessageService.WriteMessage(Strings.LispError_NoFeatureLayersFound);
                    return false;
                }

                // Validate that there is at least one feature layer that supports elevate fields.
                if (!afaDoc.Map.GetElevateToFieldSupportedLayers().Any())
                {
                    CommandLineMessageService.WriteMessage(Strings.Common_NoSupportedLayersFound);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Null document, layer or field ends the command silently with no message. An empty
        /// selection list means the whole layer is elevated; otherwise only the entities behind the
        /// given features are used.
        /// </summary>
        internal static void ElevateToFieldCommand(AfaDocument afaDoc,
                                        IFeatureSchema featureLayer, IAfcField field, double factor,
                                           List<CadFeature> givenSelSet)
        {
            if (afaDoc == null || featureLayer == null || field == null)
            {
                return;
            }
            var elevatedFeatures = 0;
            using (var trans = afaDoc.AcadDocument.TransactionManager.StartTransaction())
            {
                try
                {
                    // Get the entities to elevate.
                    var entities = givenSelSet.Count == 0
                        ? new IFeatureSchema[] { featureLayer }.SelectMany(fl => fl.GetEntityIds(afaDoc)).ToArray()
                        : afaDoc.GetEntityIds(givenSelSet).ToArray();
                    // The transaction is still committed by the finally block after this return,
                    // so nothing is rolled back here.
                    if (entities.Length == 0)
                    {
                        CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
                        return;
                    }
                    // Elevate each feature in the layer.
                    var cadFeatures = entities.Select(id => new AfaCadFeature(id, afaDoc, featureLayer, trans)).ToArray();
                    // The count is kept outside the transaction block so the document can be
                    // marked modified only after a commit that actually moved something.
                    elevatedFeatures = ElevateFeatures(cadFeatures, featureLayer, field.FieldName, factor, trans);

                    // Write the command line output.
                    CommandLineMessageService.WriteMessage(string.Format(
                        Strings.ElevateToField_NumberElevated, elevatedFeatures));
                }
                catch (Exception exception)
                {
                    // Exceptions are only logged, and the finally block still commits. Any
                    // entities moved before the failure stay moved, and no count message is
                    // written.
                    exception.LogDebug();
                }
                finally
                {
                    trans.Commit();
                }
            }

            // Mark the document as modified
            if (elevatedFeatures > 0)
            {
                afaDoc.MarkAsModified();
            }
        }

        /// <summary>
        /// Returns the number of features with at least one entity moved, not the number of
        /// entities. Items that are not AfaCadFeature are skipped by the type filter. The
        /// transaction must be open, because entities are opened for write through it.
        /// </summary>
        internal static int ElevateFeatures(IEnumerable<CadFeature> cadFeatures, IFeatureSchema parentSchema,
            InsensitiveComparisonString fieldName, double factor, Transaction transaction)
        {
            // The named field must be one of the schema's numeric fields. Otherwise no feature is
            // touched and 0 is returned.
            if (parentSchema.GetNumericFields().FirstOrDefault(f => f.FieldName.Equals((string)fieldName)) == null)
            {
                return 0;
            }
            var elevatedFeatures = 0;
            foreach (var cadFeature in cadFeatures.OfType<AfaCadFeature>().ToArray())
            {
                // Get the value.
                var schema = cadFeature.GetFeatureSchema(parentSchema);
                var valToGet = cadFeature[fieldName, schema];
                var canParse = AfcField.CanParseValue(FieldType.Double, valToGet);
                // Features whose value does not parse as a double, such as an empty attribute,
                // keep their Z and are not counted.
                if (!canParse)
                {
                    continue;
                }
                // Calc the elevation.
                var elevation = factor * (double)AfcField.ParseValue(FieldType.Double, valToGet);
                var elevateResult = 0;
                foreach (var id in cadFeature.GetEntityIds(transaction))
                {
                    // The arguments open for write, skip erased objects and force the open even
                    // when the entity sits on a locked layer.
                    var dbObj = transaction.GetObject(id, OpenMode.ForWrite,false, true);
                    if (ElevateObject(dbObj, elevation, transaction))
                    {
                        elevateResult++;
                    }
                }
                // Labels move only when the feature's own geometry moved, so a feature made of
                // unsupported entity types leaves its labels where they were.
                if (elevateResult > 0)
                {
                    // Process Labels
                    ElevateLabels(cadFeature, schema, elevation, transaction);
                    elevatedFeatures++;
                }
            }

            return elevatedFeatures;
        }

        /// <summary>
        /// A schema qualifies only with at least one numeric field to read elevations from and a
        /// known geometry type.
        /// </summary>
        internal static bool SchemaSupportsElevation(IFeatureSchema featureSchema)
        {
            return featureSchema.GetNumericFields().Any()
                && featureSchema.GeometryType != GeometryType.Unknown;
        }

        #endregion
        #region Methods (Private)
        #region Methods - Elevate

        /// <summary>
        /// Each branch builds a vertical vector from the current Z to the target and applies it as
        /// a displacement, so X and Y never change. For example, Z 2 with a target of 10 moves the
        /// object up by 8.
        /// </summary>
        private static bool ElevatePoint(DBObject dbObj, double elevation, Transaction transaction)
        {
            if (dbObj is DBPoint dbPoint)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, dbPoint.Position.Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                dbPoint.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }

            if (dbObj is BlockReference blockRef)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, blockRef.Position.Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                var trans = Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector);
                // The block's position is set directly, and then each attribute reference is moved
                // with the same displacement so it keeps its place relative to the block.
                blockRef.Position = blockRef.Position.Add(vector);
                foreach (ObjectId id in blockRef.AttributeCollection)
                {
                    // Attribute references are opened for write even on locked layers, and any id
                    // that does not open as an AttributeReference is skipped.
                    using var attRef = transaction.GetObjectAs<AttributeReference>(id, OpenMode.ForWrite, true);
                    if (attRef != null)
                    {
                        attRef.TransformBy(trans);
                    }
                }
                return true;
            }
            if (dbObj is Autodesk.Civil.DatabaseServices.CogoPoint cogoPoint)
            {
                // A CogoPoint with no elevation has a NaN Z, and a vector built from NaN would be
                // NaN. Such a point is given the elevation directly instead of being displaced.
                if(double.IsNaN(cogoPoint.Elevation))
                {
                    cogoPoint.Elevation = elevation;
                    return true;
                }
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, cogoPoint.Elevation);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                cogoPoint.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }
            if (dbObj is Autodesk.AutoCAD.DatabaseServices.Shape point3D)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, point3D.Position.Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                point3D.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }
            return false;

        }
        /// <summary>
        /// The specific types are tested before Curve because in the AutoCAD API Ray and Xline
        /// derive from Curve, and here they take their start or base point as the reference Z.
        /// </summary>
        private static bool ElevateLine(DBObject dbObj, double elevation)
        {
            if (dbObj is Autodesk.AutoCAD.DatabaseServices.Mline point3D)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, point3D.VertexAt(0).Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                point3D.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }
            if (dbObj is Autodesk.AutoCAD.DatabaseServices.Ray point3D1)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, point3D1.StartPoint.Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                point3D1.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }
            if (dbObj is Autodesk.AutoCAD.DatabaseServices.Trace point3D2)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, point3D2.GetPointAt(0).Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                point3D2.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }
            if (dbObj is Autodesk.AutoCAD.DatabaseServices.Xline point3D3)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, point3D3.BasePoint.Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                point3D3.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }
            if (dbObj is Autodesk.AutoCAD.DatabaseServices.Curve point3D4)
            {
                // A general curve is shifted so that the mean of its start and end Z lands on the
                // target, which keeps its slope. For example, a start Z of 4 and end Z of 8 give a
                // reference of 6, and with a target of 10 the line moves up by 4 to end at 8 and
                // 12.
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, (point3D4.StartPoint.Z + point3D4.EndPoint.Z) / 2);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                point3D4.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dispatch order matters: point-like objects are tried first, then line types, then text.
        /// The first matching category decides the result, even when its mover returns false.
        /// </summary>
        private static bool ElevateObject(DBObject dbObj, double elevation, Transaction transaction)
        {
            if (dbObj.IsPointType())
            {
                return ElevatePoint(dbObj, elevation, transaction);
            }
            else if (IsSupportedLineType(dbObj))
            {
                return ElevateLine(dbObj, elevation);
            }
            else if (IsSupportedTextType(dbObj))
            {
                return ElevateText(dbObj, elevation);
            }
            return false;
        }

        /// <summary>
        /// Every field of the schema is checked for a label, not only the elevation field, so all
        /// labels of the feature move to the new height.
        /// </summary>
        private static void ElevateLabels(AfaCadFeature feature, IFeatureSchema featureLayer,
            double newElev, Transaction trans)
        {
            foreach (var att in featureLayer.Fields.ToArray())
            {
                var objtId = feature.GetLabelId(att.FieldName);
                // Fields with no usable label id are skipped.
                if (!objtId.IsGood())
                { continue; }
                var txtObj = trans.GetObject(objtId, OpenMode.ForWrite, false, true);
                // The result is ignored, so a label object that is not MText or DBText stays where
                // it was.
                ElevateText(txtObj, newElev);
            }
        }

        /// <summary>
        /// MText is placed by its Location and DBText by its Position. Either one becomes the
        /// reference Z for the vertical shift.
        /// </summary>
        private static bool ElevateText(DBObject textEntity, double elevation)
        {
            if (textEntity is Autodesk.AutoCAD.DatabaseServices.MText mText)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, mText.Location.Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                mText.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }

            if (textEntity is Autodesk.AutoCAD.DatabaseServices.DBText dBText)
            {
                var point1 = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, dBText.Position.Z);
                var vector = point1.GetVectorTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 0, elevation));
                dBText.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(vector));
                return true;
            }

            return false;
        }
        #endregion
        #region Methods - Is
        /// <summary>
        /// Face and Solid pass this test, but ElevateLine has no branch for them, so ElevateObject
        /// returns false for those entities.
        /// </summary>
        private static bool IsSupportedLineType(DBObject dbObject)
        {
            if (dbObject is Autodesk.AutoCAD.DatabaseServices.Mline)
            {
                return true;
            }

            if (dbObject is Autodesk.AutoCAD.DatabaseServices.Ray)
            {
                return true;
            }

            if (dbObject is Autodesk.AutoCAD.DatabaseServices.Xline)
            {
                return true;
            }

            if (dbObject is Autodesk.AutoCAD.DatabaseServices.Trace)
            {
                return true;
            }

            if (dbObject is Autodesk.AutoCAD.DatabaseServices.Curve)
            {
                return true;
            }

            if (dbObject is Autodesk.AutoCAD.DatabaseServices.Face)
            {
                return true;
            }

            if (dbObject is Autodesk.AutoCAD.DatabaseServices.Solid)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only MText and DBText count as text here, matching the two branches of ElevateText.
        /// </summary>
        private static bool IsSupportedTextType(DBObject textEntity)
        {
            if (textEntity is Autodesk.AutoCAD.DatabaseServices.MText)
            {
                return true;
            }

            if (textEntity is Autodesk.AutoCAD.DatabaseServices.DBText)
            {
                return true;
            }
            return false;
        }
        #endregion
        #endregion


    }
}
