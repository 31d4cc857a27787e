/*
 * Turns feature-layer schemas into AutoCAD selection filters, uses them to select, count and wrap
 * drawing entities as AfaCadFeature objects, and sorts entity ids by geometry type.
 * ToSelectionFilter puts ModelSpaceFlag first, then the schema's filter expression, then
 * ExcludeEsriLayers for non-web schemas; GetFeatureCount passes that filter to the editor. The
 * two-argument BuildCadFeatures overloads lock the document and run the transaction-taking
 * overloads inside one committed transaction. The transaction-taking overloads intersect with
 * FeatureSelectionUtilities.GetFeatureObjectIds and show a progress meter from 200 features
 * upward. FilterByGeometryType checks each id against one of the RXClass arrays; for polygons it
 * also opens entities to read their closed flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using ArcGISForCad.Layers.FeatureLayers.Subtype;

namespace ArcGISForAutoCAD.FeatureLayer
{
    internal static class FeatureLayerUtils
    {
        /// <summary>
        /// Fragment that puts a NOT around layer name "ESRI_*" inside an AND group, where "*" is an
        /// AutoCAD wildcard. It drops entities on layers whose names start with ESRI_, and
        /// ToSelectionFilter appends it only for non-web schemas.
        /// </summary>
        private static readonly TypedValue[] ExcludeEsriLayers = new TypedValue[]
        {
            new TypedValue((int) DxfCode.Operator, @"<and"),
            new TypedValue((int) DxfCode.Operator, @"<NOT"),
            new TypedValue((int) DxfCode.LayerName, "ESRI_*"),
            new TypedValue((int) DxfCode.Operator, @"NOT>"),
            new TypedValue((int) DxfCode.Operator, @"and>")
        };

        /// <summary>
        /// Matches any of the listed entity types on DXF group 0, ORed together. The NOT on
        /// viewport visibility 1 excludes paper-space entities. DIMENSION and MULTILEADER appear
        /// here but not in TextRxClasses, so IsText would reject ids this query selects.
        /// </summary>
        private static readonly TypedValue[] TextLabelQuery = new TypedValue[]
        {
            new TypedValue((int)DxfCode.Operator, @"<and"),
            new TypedValue((int)DxfCode.Operator, @"<NOT"),
            new TypedValue((int)DxfCode.ViewportVisibility, "1"),
            new TypedValue((int)DxfCode.Operator, @"NOT>"),
            new TypedValue((int)DxfCode.Operator, @"<or"),
            new TypedValue((int)DxfCode.Start, "TEXT"),
            new TypedValue((int)DxfCode.Start, "MTEXT"),
            new TypedValue((int)DxfCode.Start, "ATTRIBUTE"),
            new TypedValue((int)DxfCode.Start, "DIMENSION"),
            new TypedValue((int)DxfCode.Start, "ATTDEF"),
            new TypedValue((int)DxfCode.Start, "MULTILEADER"),
            new TypedValue((int)DxfCode.Operator, @"or>"),
            new TypedValue((int)DxfCode.Operator, @"and>")
        };

        /// <summary>
        /// Same paper-space exclusion as in TextLabelQuery. ToSelectionFilter always places it
        /// first in the buffer.
        /// </summary>
        internal static readonly TypedValue[] ModelSpaceFlag =
        {
            new TypedValue((int)DxfCode.Operator, @"<NOT"),
            new TypedValue((int)DxfCode.ViewportVisibility, "1"),
            new TypedValue((int)DxfCode.Operator, @"NOT>")
        };

        /// <summary>
        /// IsPoint compares an id's exact ObjectClass with these entries instead of calling
        /// IsDerivedFrom, so a subclass of a listed type is not counted unless it is listed too.
        /// BlockReference counts as a point.
        /// </summary>
        private static readonly RXClass[] PointRxClasses =
        {
            RXObject.GetClass(typeof(Autodesk.Civil.DatabaseServices.CogoPoint)),
            RXObject.GetClass(typeof(DBPoint)),
            RXObject.GetClass(typeof(BlockReference))
        };

        private static readonly RXClass[] TextRxClasses =
        {
            RXObject.GetClass(typeof(DBText)),
            RXObject.GetClass(typeof(MText)),
            RXObject.GetClass(typeof(AttributeReference)),
            RXObject.GetClass(typeof(AttributeDefinition))
        };

        /// <summary>
        /// Closed shapes such as Circle are listed, and IsPolyline does no closure check, so a
        /// closed curve qualifies as a polyline as well as a polygon.
        /// </summary>
        private static readonly RXClass[] PolylineRxClasses =
        {
            RXObject.GetClass(typeof(Polyline)),
            RXObject.GetClass(typeof(Polyline2d)),
            RXObject.GetClass(typeof(Polyline3d)),
            RXObject.GetClass(typeof(Line)),
            RXObject.GetClass(typeof(Circle)),
            RXObject.GetClass(typeof(Ellipse)),
            RXObject.GetClass(typeof(Arc)),
            RXObject.GetClass(typeof(Spline)),
            RXObject.GetClass(typeof(Mline)),
            RXObject.GetClass(typeof(Solid)),
            RXObject.GetClass(typeof(Trace)),
            RXObject.GetClass(typeof(Face))
        };

        /// <summary>
        /// Only candidates: Line and Arc are absent, and IsPolygon adds a closed-flag test for
        /// Mline and Curve-derived classes.
        /// </summary>
        private static readonly RXClass[] PolygonRxClasses =
        {
            RXObject.GetClass(typeof(Polyline)),
            RXObject.GetClass(typeof(Polyline2d)),
            RXObject.GetClass(typeof(Polyline3d)),
            RXObject.GetClass(typeof(Circle)),
            RXObject.GetClass(typeof(Ellipse)),
            RXObject.GetClass(typeof(Spline)),
            RXObject.GetClass(typeof(Mline)),
            RXObject.GetClass(typeof(Solid)),
            RXObject.GetClass(typeof(Trace)),
            RXObject.GetClass(typeof(Face))
        };

        /// <summary>
        /// Face is also in the polyline and polygon lists, so one Face entity passes the filters
        /// for all three geometry types.
        /// </summary>
        private static readonly RXClass[] MultipatchRxClasses =
        {
            RXObject.GetClass(typeof(Solid3d)),
            RXObject.GetClass(typeof(PolygonMesh)),
            RXObject.GetClass(typeof(SubDMesh)),
            RXObject.GetClass(typeof(PolyFaceMesh)),
            RXObject.GetClass(typeof(Face)),
            RXObject.GetClass(typeof(Surface))
        };

        /// <summary>
        /// Chooses the DXF value type for a field: Text goes to Text, SmallInteger to Int16,
        /// Integer to Int32, and Single or Double to Real. Oid, Geometry and every other field type
        /// all end up as Text.
        /// </summary>
        internal static int FieldTypeToDxfCode(FieldType fieldType)
        {
            return fieldType == FieldType.Text
                ? (int)DxfCode.Text
                : fieldType == FieldType.SmallInteger
                    ? (int)DxfCode.Int16
                    : fieldType == FieldType.Integer
                        ? (int)DxfCode.Int32
                        : fieldType == FieldType.Single || fieldType == FieldType.Double
                            ? (int)DxfCode.Real
                            : fieldType == FieldType.Oid
                                ? (int)DxfCode.Text
                                : fieldType == FieldType.Geometry
                                  ? (int)DxfCode.Text
                                  : (int)DxfCode.Text;
        }

        internal static GeometryType GetGeometryType(string geomType)
        {
            // Parsing ignores case, so "polygon" gives GeometryType.Polygon. A name that is not in
            // the enum makes Enum.Parse throw, and so does null.
            return (GeometryType)Enum.Parse(typeof(GeometryType), geomType, true);
        }

        // AutoCAD's selection filter for text labels in model space
        internal static TypedValue[] GetTextLabelQuery()
        {
            return TextLabelQuery;
        }

        // Determine if the featureSchema is a WebSchema.  It can be either a web layer or a web sub layer.
        internal static bool IsWebSchema(this IFeatureSchema featureSchema) => (featureSchema is AfcWebFeatureLayer || featureSchema is AfcWebSubtypeLayer);

        internal static double ToArithmeticRotation(double rotation)
        {
            // Convert from angle defined with north and counting clockwise to angle as defined with centered on vert facing north 
            //     and counter-clockwise (the orientation of angle expected by ArcGIS Pro and AutoCAD).
            const double offsetRotation = 450d;
            const double maxRotation = 360d;

            // Worked values: 0 gives 450 % 360 = 90; 90 gives 0; 180 gives 270. Inputs from 0 to
            // 360 land in [0, 360). C# % keeps the dividend's sign, so an input above 450, such as
            // 500, gives -50.
            return (offsetRotation - rotation) % maxRotation;
        }
        
        /// <summary>
        /// A null schema gives null instead of an empty filter. AutoCAD ANDs the top-level groups
        /// together, so an entity must be in model space, match the expression and, for non-web
        /// schemas, sit on a non-ESRI_ layer.
        /// </summary>
        internal static SelectionFilter ToSelectionFilter(this IFeatureSchema featureSchema)
        {
            if (featureSchema == null)
            {
                return null;
            }
            
            var filter = new ResultBuffer().AddRange(ModelSpaceFlag).AddRange(featureSchema.FilterExpression.ToResultBuffer());
            if (!featureSchema.IsWebSchema())
            {
                filter.AddRange(ExcludeEsriLayers);
            }

            return new SelectionFilter(filter.AsArray());
        }
        
        internal static bool SelectionFilterMatches(this IFeatureSchema featureSchema, SelectionFilter selectionFilter)
        {
            // Only the filter expression is converted here, without the ModelSpaceFlag and
            // ExcludeEsriLayers entries that ToSelectionFilter adds. A match therefore needs a
            // selection filter holding exactly the expression's entries.
            TypedValue[] schemaFilter = new ResultBuffer().AddRange(featureSchema.FilterExpression.ToResultBuffer()).AsArray();
            TypedValue[] filter = selectionFilter.GetFilter();

            if (schemaFilter.Length != filter.Length)
            {
                return false;
            }

            int loopLength = schemaFilter.Length;
            for (int i = 0; i < loopLength; i++)
            {
                // The comparison goes position by position, so the same conditions in a different
                // order count as a mismatch.
                if (schemaFilter[i] != filter[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A given sublayer replaces the feature layer as the schema. Without a query, the result
        /// is every entity id of the schema, or its intersection with the current set. With a
        /// query, the current ids are passed to the query helper and intersected again, so the
        /// result never holds ids outside the current set.
        /// </summary>
        internal static SelectionSet BuildSelectionSet(this AfcFeatureLayer featureLayer, AfcSubLayer subLayer = null, SelectionSet currentSelectionSet = null, string attributeQuery = null)
        {
            var activeFeatureClass = subLayer != null ? subLayer as IFeatureSchema : featureLayer;
            if (string.IsNullOrWhiteSpace(attributeQuery))
            {
                return currentSelectionSet == null
                    ? SelectionSet.FromObjectIds(FeatureSelectionUtilities.GetEntityObjectIds(activeFeatureClass, Active.AfaDoc))
                    : SelectionSet.FromObjectIds(FeatureSelectionUtilities.IntersectFeatures(activeFeatureClass, currentSelectionSet.GetObjectIds().ToList(), Active.AfaDoc));
            }

            // Attribute query was supplied, use it
            var filtered = FeatureSelectionUtilities.GetObjectIdsByAttributeQuery(activeFeatureClass, Active.AfaDoc, attributeQuery, currentSelectionSet?.GetObjectIds().ToList());
            
            return currentSelectionSet == null
                ? SelectionSet.FromObjectIds(filtered)
                : SelectionSet.FromObjectIds(filtered.Intersect(currentSelectionSet.GetObjectIds()).ToArray());
        }
        
        // Build and return the CadFeatures of the supplied set using the 'featureSchema' rules and 'afaDoc'
        internal static IReadOnlyList<AfaCadFeature> BuildCadFeatures(this IFeatureSchema featureSchema, AfaDocument afaDoc, List<ObjectId> selectedIds)
        {
            // Locking the document comes before the transaction starts. Every AfaCadFeature is
            // built while the transaction is open, and the transaction is committed only after the
            // list is complete.
            using (afaDoc.AcadDocument.LockDocument())
            {
                using (var tr = afaDoc.AcadDocument.TransactionManager.StartTransaction())
                {
                    var retList = featureSchema.BuildCadFeatures(selectedIds, afaDoc, tr);
                    tr.Commit();
                    return retList;
                }
            }
        }

        // Build and return the CadFeatures of the full set within this feature schema using the 'afaDoc'
        internal static IReadOnlyList<AfaCadFeature> BuildCadFeatures(this IFeatureSchema featureSchema, AfaDocument afaDoc)
        {
            // Same lock-and-transaction wrapper as the selection overload, but over the schema's
            // whole feature set.
            using (afaDoc.AcadDocument.LockDocument())
            {
                using (var tr = afaDoc.AcadDocument.TransactionManager.StartTransaction())
                {
                    var retList = featureSchema.BuildCadFeatures(afaDoc, tr);
                    tr.Commit();
                    return retList;
                }
            }
        }
        
        /// <summary>
        /// The geometry type is parsed before anything is added, so an unknown name throws and
        /// leaves the document unchanged. Example: "Roads, Rivers" becomes "Roads" and "Rivers",
        /// and each is merged into one AndCondition as a condition on DXF group "8", the layer
        /// name. The unique name made from fcName becomes the DTO Handle.
        /// </summary>
        internal static DocumentFeatureLayer.AfaDocumentFeatureLayer CreateDocumentFeatureLayer(AfaDocument afaDoc, string fcName, string geomTypeString, string layerFilter)
        {
            var uniqueFcId = afaDoc.Map.GenerateUniqueFeatureLayerName(fcName);
            var geomType = FeatureLayerUtils.GetGeometryType(geomTypeString);

            var layerFilterList = layerFilter.Split(',').ToList().Select(x => x.Trim()).ToArray();
            var filterExpression = new ArcGISForCad.Common.FeatureLayer.Condition.AndCondition();
            foreach (var layerFilterValue in layerFilterList)
            {
                ConditionFactory.MergeConditions(filterExpression, new[] { new ArcGISForCad.Common.FeatureLayer.Condition.Condition("8", layerFilterValue.Trim()) });
            }

            var dto = new DocumentFeatureLayerDto()
            {
                Handle = uniqueFcId,
                GeometryType = geomType,
                FilterExpression = filterExpression
            };

            var newFeatureLayer = DocumentFeatureLayer.AfaDocumentFeatureLayer.Create(dto);

            afaDoc.AddDocumentFeatureLayer(newFeatureLayer);

            return newFeatureLayer;
        }

        internal static AfaCadFeature GetCadFeature(this IFeatureSchema featureSchema, ObjectId objectId, AfaDocument afaDoc, Transaction transaction)
        {
            // An id that is not good gives null before the feature set is queried.
            if (!objectId.IsGood())
            {
                return null;
            }

            // The schema's full feature id set is fetched on every call, so a single lookup costs
            // as much as listing the layer. An id outside the set gives null.
            return FeatureSelectionUtilities.GetFeatureObjectIds(featureSchema, afaDoc, transaction).Contains(objectId) ? new AfaCadFeature(objectId, afaDoc, featureSchema, transaction) : null;
        }

        internal static IReadOnlyList<AfaCadFeature> BuildCadFeatures(this IFeatureSchema featureSchema, IEnumerable<ObjectId> selectedEntityIds, AfaDocument afaDoc, Transaction transaction)
        {
            var cadFeatures = new List<AfaCadFeature>();

            // Group the selected ids so each feature is only included once
            var groupedIds = selectedEntityIds.Select(id => id.GetGroupId(transaction)).Distinct();

            // Get the full set of features of this type
            var selectedIds = FeatureSelectionUtilities.GetFeatureObjectIds(featureSchema, afaDoc, transaction).Intersect(groupedIds).ToList();
            if (selectedIds.Count == 0)
            {
                return cadFeatures;
            }

            using (new AfaStatusBarMessage(Strings.FeatureLayer_BuildingFeatures))
            {
                var countOfFeatures = selectedIds.Count;
                // Threshold example: 150 ids are built in one LINQ pass with no meter; 200 ids
                // start a meter with limit 200 that ticks once per feature.
                if (countOfFeatures < 200)
                {
                    return selectedIds.Select(id => new AfaCadFeature(id, afaDoc, featureSchema, transaction)).ToList();
                }

                // Might take time, show a progress meter
                using (var pm = new ProgressMeter())
                {
                    pm.SetLimit(countOfFeatures);
                    var msgOnProgressMeter = string.Format(Strings.FeatureLayer_CreatingTable);
                    pm.Start(msgOnProgressMeter);
                    foreach (ObjectId id in selectedIds)
                    {
                        cadFeatures.Add(new AfaCadFeature(id, afaDoc, featureSchema, transaction));
                        pm.MeterProgressUpdate();
                    }

                    pm.Stop();
                }
            }

            return cadFeatures;
        }
        
        /// <summary>
        /// Unlike the selection overload, the ids are not mapped to group ids here; they are taken
        /// from GetFeatureObjectIds as they come.
        /// </summary>
        internal static IReadOnlyList<AfaCadFeature> BuildCadFeatures(this IFeatureSchema featureSchema, AfaDocument afaDoc, Transaction transaction)
        {
            using (new AfaStatusBarMessage(Strings.FeatureLayer_BuildingFeatures))
            {
                var objectIds = FeatureSelectionUtilities.GetFeatureObjectIds(featureSchema, afaDoc, transaction).ToArray();
                var countOfFeatures = objectIds.Length;
                // Same 200-feature threshold as the selection overload.
                if (countOfFeatures < 200)
                {
                    return objectIds.Select(id => new AfaCadFeature(id, afaDoc, featureSchema, transaction)).ToList();
                }

                // Might take time, show a progress meter
                var cadFeatures = new List<AfaCadFeature>();
                using (var pm = new ProgressMeter())
                {
                    pm.SetLimit(countOfFeatures);
                    var msgOnProgressMeter = string.Format(Strings.FeatureLayer_CreatingTable);
                    pm.Start(msgOnProgressMeter);
                    foreach (ObjectId id in objectIds)
                    {
                        cadFeatures.Add(new AfaCadFeature(id, afaDoc, featureSchema, transaction));
                        pm.MeterProgressUpdate();
                    }

                    pm.Stop();
                }

                return cadFeatures;
            }
        }

        /// <summary>
        /// A null schema returns 0. The count is of distinct group ids, so a feature made of
        /// several entities counts once.
        /// </summary>
        internal static int GetFeatureCount(this IFeatureSchema featureSchema, AfaDocument afaDoc, Transaction transaction)
        {
            if (featureSchema == null)
            {
                return 0;
            }

            Editor ed = afaDoc.AcadDocument.Editor;
            try
            {
                SelectionFilter filter = featureSchema.ToSelectionFilter();

                return ed.GetIds(filter, featureSchema.GeometryType).Select(id => id.GetGroupId(transaction)).Distinct().Count();
            }
            catch (System.Exception)
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerError_InvalidQuery);
                return 0;
            }
        }

        /// <summary>
        /// Casting through object lets any T compile; a type that does not match the entity throws
        /// InvalidCastException at run time. Entities are opened for read only.
        /// </summary>
        private static T OpenEntity<T>(Transaction tr, ObjectId id)
        {
            return (T)(object)tr.GetObject(id, OpenMode.ForRead);
        }

        /// <summary>
        /// Written as an extension so it can be passed as a method group to Where.
        /// </summary>
        internal static bool IsPoint(this ObjectId objectId)
        {
            return PointRxClasses.Contains(objectId.ObjectClass);
        }

        private static IEnumerable<ObjectId> FilterByPointGeometry(IEnumerable<ObjectId> objectIds)
        {
            return objectIds.Where(IsPoint);
        }

        internal static bool IsText(ObjectId objectId)
        {
            return TextRxClasses.Contains(objectId.ObjectClass);
        }

        private static IEnumerable<ObjectId> FilterByAnnotationGeometry(IEnumerable<ObjectId> objectIds)
        {
            return objectIds.Where(IsText);
        }

        internal static bool IsPolyline(ObjectId objectId)
        {
            return PolylineRxClasses.Contains(objectId.ObjectClass);
        }

        private static IEnumerable<ObjectId> FilterByPolylineGeometry(IEnumerable<ObjectId> objectIds)
        {
            return objectIds.Where(IsPolyline);
        }

        /// <summary>
        /// Decision order: a class not in PolygonRxClasses gives false. An Mline or a Curve-derived
        /// class (the polylines, Circle, Ellipse, Spline) is opened and must report closed. Solid,
        /// Trace and Face give true without opening, so the transaction is used only in the first
        /// two cases.
        /// </summary>
        internal static bool IsPolygon(ObjectId objectId, Transaction tr)
        {
            var mlineClass = RXObject.GetClass(typeof(Mline));
            var curveClass = RXObject.GetClass(typeof(Curve));
            var rxClass = objectId.ObjectClass;
            if (!PolygonRxClasses.Contains(rxClass))
            {
                return false;
            }

            // Check if the Mline and Curves are closed or not
            if (rxClass == mlineClass)
            {
                var isClosedMline = OpenEntity<Mline>(tr, objectId).IsClosed;
                if (isClosedMline)
                {
                    return true;
                }
            }
            else if (rxClass.IsDerivedFrom(curveClass))
            {
                var isClosedCurve = OpenEntity<Curve>(tr, objectId).Closed;
                if (isClosedCurve)
                {
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Nothing runs until the result is enumerated, and then a new transaction starts for that
        /// enumeration. Commit happens only if enumeration reaches the end; a caller that stops
        /// early disposes the transaction without committing it.
        /// </summary>
        private static IEnumerable<ObjectId> FilterByPolygonGeometry(Database dbDatabase, IEnumerable<ObjectId> objectIds)
        {
            using (var transaction = dbDatabase.TransactionManager.StartTransaction())
            {
                foreach (var objectId in objectIds)
                {
                    if (IsPolygon(objectId, transaction))
                    {
                        yield return objectId;
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Evaluation is deferred, so the caller's transaction must still be open when the result
        /// is enumerated.
        /// </summary>
        private static IEnumerable<ObjectId> FilterByPolygonGeometry(IEnumerable<ObjectId> objectIds, Transaction transaction)
        {
            return objectIds.Where(id => IsPolygon(id, transaction));
        }

        internal static bool IsMultipatch(ObjectId objectId)
        {
            return MultipatchRxClasses.Contains(objectId.ObjectClass);
        }
        
        private static IEnumerable<ObjectId> FilterByMultipatchGeometry(IEnumerable<ObjectId> objectIds)
        {
            return objectIds.Where(IsMultipatch);
        }

        /// <summary>
        /// Only the polygon case uses the database, to open its own transaction. Geometry types
        /// without a case return an empty list, and the other results are lazy sequences.
        /// </summary>
        internal static IEnumerable<ObjectId> FilterByGeometryType(this Database dbDatabase, IEnumerable<ObjectId> objectIds,
                                                                  GeometryType geometryType)
        {
            switch (geometryType)
            {
                case GeometryType.Point:
                    return FilterByPointGeometry(objectIds);
                case GeometryType.Annotation:
                    return FilterByAnnotationGeometry(objectIds);
                case GeometryType.Polyline:
                    return FilterByPolylineGeometry(objectIds);
                case GeometryType.Polygon:
                    return FilterByPolygonGeometry(dbDatabase, objectIds);
                case GeometryType.MultiPatch:
                    return FilterByMultipatchGeometry(objectIds);
                default:
                    return new List<ObjectId>();
            }
        }

        /// <summary>
        /// Same dispatch, but polygon ids are opened in the caller's transaction instead of a new
        /// one.
        /// </summary>
        internal static IEnumerable<ObjectId> FilterByGeometryType(IEnumerable<ObjectId> objectIds, GeometryType geometryType, Transaction tr)
        {
            switch (geometryType)
            {
                case GeometryType.Point:
                    return FilterByPointGeometry(objectIds);
                case GeometryType.Annotation:
                    return FilterByAnnotationGeometry(objectIds);
                case GeometryType.Polyline:
                    return FilterByPolylineGeometry(objectIds);
                case GeometryType.Polygon:
                    return FilterByPolygonGeometry(objectIds, tr);
                case GeometryType.MultiPatch:
                    return FilterByMultipatchGeometry(objectIds);
                default:
                    return new List<ObjectId>();
            }
        }
    }
}
