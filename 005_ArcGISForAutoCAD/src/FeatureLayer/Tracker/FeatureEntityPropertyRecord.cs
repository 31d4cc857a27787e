/*
 * Saves an AutoCAD or Civil object's user-visible settings so they can be put back onto a
 * replacement object. CollectEntityProperties uses reflection to copy every public readable and
 * writable property, leaving out an exclusion list, null values, points and null object ids. It
 * also keeps annotation scale contexts, detached copies of block attributes that no layer field
 * covers, and a COGO point's label offset. ReattachProperties writes the same data back by
 * property name and then rebuilds block attributes against the block definition. Collect runs on
 * the old object and Reattach on the new one; both need an open transaction.
 */
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Features;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using AecEntity = Autodesk.Aec.DatabaseServices.Entity;
using ExtensionMethods = ArcGISForAutoCAD.Common.ExtensionMethods;

namespace ArcGISForAutoCAD.FeatureLayer.Tracker
{
    /// <summary>
    /// Immutable snapshot, except for PropertiesDictionary, of one object's non-geometric state,
    /// keyed by property name.
    /// </summary>
    public class FeatureEntityPropertyRecord
    {

        public FeatureEntityPropertyRecord(
            Dictionary<string, object> props,
            List<object> blockAttributes,
            List<ObjectContext> objectContexts,
            Vector3d? labelOffset)
        {
            PropertiesDictionary = props;
            BlockAttributes = blockAttributes;
            ObjectContexts = objectContexts;
            CogoLabelOffset = labelOffset;
        }

        public List<object> BlockAttributes { get; }
        /// <summary>
        /// Vector from a COGO point's location to its label, or null when the label sits on the
        /// point.
        /// </summary>
        public Vector3d? CogoLabelOffset { get; }
        public List<ObjectContext> ObjectContexts { get; }
        public Dictionary<string, object> PropertiesDictionary { get; set; }

        /// <summary>
        /// Builds the snapshot. currentViewScale only matters for annotative objects with
        /// ScaleFactors, and featureLayer decides which attributes and rotation properties are left
        /// out.
        /// </summary>
        internal static FeatureEntityPropertyRecord CollectEntityProperties(DBObject dbObject, AfaCadFeature feature,
            IFeatureSchema featureLayer, double currentViewScale, Transaction transaction)
        {


            // Only properties that can both be read and written are kept later, so every saved
            // value can be set again by ReattachProperties.
            var properties = dbObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToList();
            var collectedProperties = new Dictionary<string, object>();

            // Names matched here are never saved and so never restored; the match is exact on the
            // property name, whatever the object's type.
            var doNotCollectThese = new List<string>()
            {
                nameof(CogoPoint.Elevation),
                nameof(Entity.Layer),
                nameof(Entity.LayerId),
                "StartParam",
                "EndParam",
                nameof(Arc.EndAngle),
                nameof(Arc.StartAngle),
                nameof(Ellipse.RadiusRatio),
                nameof(Ellipse.Normal),
                nameof(Entity.PlotStyleName),
                nameof(Entity.MergeStyle),
                "DrawStream",
                nameof(Entity.PlotStyleNameId),
                nameof(Entity.Annotative),
                nameof(BlockReference.BlockTransform),
                nameof(Spline.Type),
                nameof(Spline.FitTolerance),
                nameof(Spline.FitData),
                nameof(Spline.NurbsData),
                nameof(Entity.Visible),
                nameof(CogoPoint.GridEasting),
                nameof(CogoPoint.GridNorthing),
                nameof(CogoPoint.Northing),
                nameof(CogoPoint.Easting),
                nameof(CogoPoint.Longitude),
                nameof(CogoPoint.Latitude),
                nameof(CogoPoint.IsLabelPinned)
            };

            // With a rotation field defined on the layer, the rotation properties are left out
            // too, so Reattach never writes a saved rotation back over the new object.
            if (featureLayer.GetRotationFieldDefinition() != null)
            {
                doNotCollectThese.Add(nameof(BlockReference.Rotation));
                doNotCollectThese.Add(nameof(BlockReference.BlockTransform));
                doNotCollectThese.Add("MarkerRotation");
            }

            foreach (var prop in properties.Where(p => p.CanWrite && p.CanRead))
            {
                // A getter that throws skips only that property; the rest are still collected.
                try
                {
                    if (doNotCollectThese.Contains(prop.Name))
                    {
                        continue;
                    }

                    var value = prop.GetValue(dbObject, null);

                    if (value == null)
                    {
                        continue;
                    }

                    // Point values are not saved, so positions are never copied onto the new
                    // object by name.
                    if (value is Autodesk.AutoCAD.Geometry.Point3d or Point2d)
                    {
                        continue;
                    }

                    // Null object ids are dropped, so Reattach never assigns an empty reference.
                    if (value is ObjectId id)
                    {
                        if (id == ObjectId.Null)
                        {
                            continue;
                        }
                    }

                    collectedProperties[prop.Name] = value;
                }
                catch (Exception)
                {
                    //properties doesn't support get
                }
            }

            // Stays null for non-annotative objects, which ReattachProperties treats as nothing to
            // restore.
            List<ObjectContext> objectContexts = null;

            if (dbObject.Annotative == AnnotativeStates.True)
            {
                // Annotation scale contexts are captured only for annotative objects; for
                // non-annotative ones the list stays null and nothing is re-added on restore.
                objectContexts = Autodesk.AutoCAD.Internal.ObjectContexts.GetContexts(dbObject, "ACDB_ANNOTATIONSCALES");

                if (collectedProperties.ContainsKey(nameof(BlockReference.ScaleFactors)))
                {
                    var val = collectedProperties[nameof(BlockReference.ScaleFactors)];
                    if (val is Scale3d scale3D)
                    {
                        // Annotative objects get their scale factors multiplied by the current
                        // view scale, so a block at 1.0 saved under a view scale of 0.5 is
                        // recorded as 0.5.
                        collectedProperties[nameof(BlockReference.ScaleFactors)] = scale3D.MultiplyBy(currentViewScale);
                    }
                }
            }

            // Always a list, possibly empty; only block references add to it.
            List<object> attCollection = [];
            if (dbObject is BlockReference blockRef)
            {
                // Keeps cloned attribute references whose tag matches no layer field name, using
                // exact, case-sensitive string Equals. Attributes that back a field are therefore
                // left for the field logic, and the clones are new objects outside the database
                // until appended.
                attCollection.AddRange((
                    from ObjectId attId in blockRef.AttributeCollection
                    select transaction.GetObjectAs<AttributeReference>(attId, OpenMode.ForRead, false)
                    into attRef
                    where attRef != null
                    where !featureLayer.Fields.Any(f => f.FieldName.Equals(attRef.Tag))
                    select attRef.Clone()).ToList());
            }

            Vector3d? labelOffset = null;

            // Offset example: location (10,10,0) and label (12,15,0) give (2,5,0). With no offset,
            // the label is left where the new point puts it.
            if (dbObject is CogoPoint cogoPoint)
            {
                if (cogoPoint.LabelLocation != cogoPoint.Location)
                {
                    labelOffset = cogoPoint.LabelLocation - cogoPoint.Location;
                }
            }

            var entity = new FeatureEntityPropertyRecord(collectedProperties, attCollection, objectContexts, labelOffset);

            return entity;
        }

        /// <summary>
        /// Writes a snapshot onto dbObject, which must be open for write in the transaction,
        /// because setters and AttributeCollection changes modify it.
        /// </summary>
        internal static void ReattachProperties(DBObject dbObject, FeatureEntityPropertyRecord entityFeatureProperties,
            Transaction transaction)
        {
            foreach (var prop in dbObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // A saved name that the target type lacks is skipped, so snapshots can move
                // between related types.
                if (prop.CanRead && prop.CanWrite && entityFeatureProperties.PropertiesDictionary.ContainsKey(prop.Name))
                {
                    try
                    {
                        // Only TargetInvocationException, raised when the setter itself fails, is
                        // swallowed; other reflection errors propagate.
                        prop.SetValue(dbObject, entityFeatureProperties.PropertiesDictionary[prop.Name], null);
                    }
                    catch (TargetInvocationException)
                    {
                    }
                }
            }

            // AEC entities get Description set again from the value's string form, after the
            // generic pass.
            if (dbObject is AecEntity aecEntity && entityFeatureProperties.PropertiesDictionary.ContainsKey("Description"))
            {
                aecEntity.Description = entityFeatureProperties.PropertiesDictionary["Description"].ToString();
            }

            // Contexts are added only when the target is annotative as well, whatever the source
            // was.
            if (dbObject.Annotative == AnnotativeStates.True && entityFeatureProperties.ObjectContexts != null)
            {
                foreach (var objectContext in entityFeatureProperties.ObjectContexts)
                {
                    dbObject.AddContext(objectContext);
                }
            }

            // COGO points stop here, so they never reach the block attribute handling below.
            if (dbObject is CogoPoint cogoPoint)
            {
                if (entityFeatureProperties.CogoLabelOffset != null)
                {
                    // The saved offset is added to the new location, so the label keeps its place
                    // relative to the point.
                    cogoPoint.LabelLocation = cogoPoint.Location + entityFeatureProperties.CogoLabelOffset.Value;
                }

                return;
            }

            if (dbObject is not BlockReference blockRef)
            {
                return;
            }

            // OfType drops anything in the list that is not an attribute reference; a null or
            // empty list means existing attributes stay untouched.
            var attRefs = entityFeatureProperties.BlockAttributes?.OfType<AttributeReference>().ToList();
            if (attRefs == null || attRefs.Count == 0)
            {
                return;
            }

            // First erases each live attribute whose tag matches a saved one, so a saved copy can
            // replace it without leaving two attributes with the same tag.
            foreach (ObjectId id in blockRef.AttributeCollection)
            {
                if (id.IsEffectivelyErased)
                {
                    continue;
                }

                var attRef = (AttributeReference)transaction.GetObject(id, OpenMode.ForWrite);
                if (attRefs.FirstOrDefault(x => x.Tag == attRef.Tag) != null)
                {
                    attRef.Erase();
                }
            }

            // The block definition is scanned for attribute definitions to learn which tags the
            // block still declares.
            var blockTableRecord = (BlockTableRecord)transaction.GetObject(blockRef.BlockTableRecord, OpenMode.ForWrite);
            var attDefClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(AttributeDefinition));
            var attDefTags = new List<string>();
            foreach (ObjectId id in blockTableRecord)
            {
                if (id.ObjectClass != attDefClass)
                {
                    continue;
                }

                var attDef = (AttributeDefinition)transaction.GetObject(id, OpenMode.ForRead);
                attDefTags.Add(attDef.Tag);
            }

            // A saved attribute is appended only if its tag still has a definition, so tags
            // dropped from the block are not brought back. An existing attribute with that tag was
            // still erased above.
            foreach (var attr in attRefs)
            {
                if (!attDefTags.Contains(attr.Tag))
                {
                    continue;
                }

                blockRef.AttributeCollection.AppendAttribute(attr);
                // The appended clone must be registered with the transaction to become a committed
                // database object.
                transaction.AddNewlyCreatedDBObject(attr, true);
            }
        }

        /// <summary>
        /// Shared record with every member null; PropertiesDictionary is null, so
        /// ReattachProperties cannot use it.
        /// </summary>
        public static FeatureEntityPropertyRecord Empty =
            new FeatureEntityPropertyRecord(null, null, null, null);

    }
}
