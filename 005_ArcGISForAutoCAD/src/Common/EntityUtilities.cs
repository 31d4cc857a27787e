using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace ArcGISForAutoCAD.Common
{
    internal static class EntityUtilities
    {
        #region Extensions for rich entities

        /// <summary>
        /// Rotate a block reference for the given value
        /// </summary>
        /// <param name="blockReference">The block to rotate</param>
        /// <param name="rotationValue">The rotation value (in degrees). To avoid locale culture issues, it must be convertible into a double</param>
        internal static void ApplyBlockRotation(this BlockReference blockReference, IConvertible rotationValue)
        {
            // The rotation is absolute, so the current rotation is subtracted and the transform
            // about the insertion point lands on the requested angle. For example, a block at 30°
            // asked for 90° is turned by 60° (about 1.047 rad); asking again for 90° turns it by
            // 0. A reference that is not yet in the database has a null ObjectId and is not
            // upgraded.
            if (rotationValue == null || blockReference == null) return;
            //Update the block entity (if existing)
            if (blockReference.ObjectId != ObjectId.Null) blockReference.UpgradeOpen();
            //Apply rotation
            blockReference.TransformBy(Matrix3d.Rotation(Convert.ToDouble(rotationValue) / 180 * Math.PI - blockReference.Rotation, blockReference.Normal, blockReference.Position));
        }

        /// <summary>
        /// Retrieve all attribute references (by their tag) of a block reference in the provided transaction
        /// </summary>
        /// <param name="blockReference">The block to retrieve the attributes from</param>
        /// <param name="transaction">The transaction for retrieving the attribute references</param>
        /// <returns>A dictionary of attribute references linked with their tag</returns>
        internal static Dictionary<InsensitiveComparisonString, ObjectId> GetBlockAttributes(
            this BlockReference blockReference, Transaction transaction)
        {
            var attributes = new Dictionary<InsensitiveComparisonString, ObjectId>();
            if (blockReference == null) return attributes;

            foreach (ObjectId attId in blockReference.AttributeCollection)
            {
                var attRef = transaction.GetObjectAs<AttributeReference>(attId, OpenMode.ForRead);
                if (attRef == null) continue;

                // Tags compare case-insensitively. When two attributes share a tag, the first one
                // is kept.
                if (!attributes.ContainsKey(attRef.Tag))
                    attributes.Add(attRef.Tag, attRef.ObjectId);
            }

            return attributes;
        }

        /// <summary>
        /// Return the name of the referenced block record of the block reference
        /// </summary>
        /// <param name="blockReference">The block to check</param>
        /// <param name="transaction">The transaction used to read the name</param>
        /// <returns>The name of the referenced block record</returns>
        internal static string GetBlockTableRecordName(this BlockReference blockReference, Transaction transaction)
        {
            var btr = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            return btr != null ? btr.Name : string.Empty;
        }

        /// <summary>
        /// Rotate a cogo point maker for the given value
        /// </summary>
        /// <param name="point">The point to rotate</param>
        /// <param name="rotationValue">The rotation value (in degrees). To avoid locale culture issues, it must be convertible into a double</param>
        internal static void ApplyCogoPointRotation(this CogoPoint point, IConvertible rotationValue)
        {
            // Unlike blocks, the marker rotation is set directly, so the value replaces any
            // earlier rotation. For example, 45 becomes about 0.785 rad.
            if (rotationValue == null || point == null) return;
            //Update the point entity (if existing)
            if (point.ObjectId != ObjectId.Null) point.UpgradeOpen();
            //Apply rotation
            point.MarkerRotation = Convert.ToDouble(rotationValue) / 180 * Math.PI;
        }

        #endregion

        #region Copy Extension Dictionaries

        /// <summary>
        /// Copy the full extension dictionary from the source entity to the destination entity
        /// This will ensure that any AutoCAD extension data is preserved when reassigning features
        ///
        /// This is based on the AutoCAD ObjectDBXClassesIntroduction sample with this reference
        /// http://help.autodesk.com/view/OARX/2017/ENU/?guid=GUID-1F833AC9-3CFC-4CF2-B4E4-75A57A5DA2DF
        /// </summary>
        /// <param name="sourceObjectId">The entity whose extension data will be copied</param>
        /// <param name="destinationObjectId">The entity to which the extension data will be copied</param>
        internal static void CopyExtensionDictionary(ObjectId sourceObjectId, ObjectId destinationObjectId)
        {
            // Make sure there is a source, a destination, and that they are different
            if (sourceObjectId == ObjectId.Null ||
                destinationObjectId == ObjectId.Null ||
                sourceObjectId == destinationObjectId) return;

            // Deep cloning must run outside the read transaction, so the entry ids are gathered
            // first. The destination dictionary is created here, before the clone needs an owner.
            ObjectIdCollection dictionaryContents = new ObjectIdCollection();
            ObjectId sourceDictionaryId, destinationDictionaryId;
            Database db = sourceObjectId.Database;
            // Get the list of dictionary IDs to be deep cloned
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // A source without an extension dictionary leaves the destination unchanged.
                    // The return still passes through the finally block, which commits.
                    sourceDictionaryId = tr.GetObject(sourceObjectId, OpenMode.ForRead).ExtensionDictionary;
                    if (sourceDictionaryId != ObjectId.Null)
                    {
                        foreach (DBDictionaryEntry de in (DBDictionary)tr.GetObject(sourceDictionaryId, OpenMode.ForRead))
                        {
                            dictionaryContents.Add(de.Value);
                        }
                    }
                    else
                    {
                        return;
                    }

                    // If the destination object doesn't have an extension dictionary, create one
                    DBObject destinationEntity = tr.GetObject(destinationObjectId, OpenMode.ForWrite, false, true);
                    destinationDictionaryId = destinationEntity.ExtensionDictionary;
                    if (destinationDictionaryId == ObjectId.Null)
                    {
                        destinationEntity.CreateExtensionDictionary();
                        destinationDictionaryId = destinationEntity.ExtensionDictionary;
                    }
                }
                catch (System.Exception e)
                {
                    e.LogDebug();
                    return;
                }
                finally
                {
                    // The commit always runs, so a dictionary already created on the destination
                    // is kept even if a later read throws.
                    tr.Commit();
                }
            }

            // The mapping records each source id and its clone. It is used below to give the
            // cloned entries back the keys they had in the source.
            IdMapping mapping = new IdMapping();
            // The entries are cloned into the destination dictionary as owner. The false argument
            // means the clone is not deferred.
            db.DeepCloneObjects(dictionaryContents, destinationDictionaryId, mapping, false);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    DBDictionary originalDictionary = (DBDictionary)tr.GetObject(sourceDictionaryId, OpenMode.ForRead);
                    DBDictionary destinationDictionary = (DBDictionary)tr.GetObject(destinationDictionaryId, OpenMode.ForWrite, false, true);

                    // The mapping can also hold nested objects cloned with the entries. Only pairs
                    // whose clone is a direct entry of the destination dictionary are renamed.
                    foreach (IdPair pair in mapping)
                    {
                        // The clone is renamed to the key it had in the source, so later lookups
                        // by key, such as ESRI_ATTRIBUTES, find it on the new entity.
                        if (destinationDictionary.Contains(pair.Value))
                        {
                            destinationDictionary.SetName(destinationDictionary.NameAt(pair.Value),
                                originalDictionary.NameAt(pair.Key));
                        }
                    }
                }
                catch (System.Exception e)
                {
                    e.LogDebug();
                }
                finally
                {
                    tr.Commit();
                }
            }
        }

        #endregion

        #region Create block/cogo/db point

        /// <summary>
        /// Create a block reference in the provided transaction
        /// </summary>
        /// <param name="database">The current database</param>
        /// <param name="position">The insert position</param>
        /// <param name="blockTableRecord">The block to use as block reference</param>
        /// <param name="sourceLayer">If provided, the block reference will be on this layer, else the current layer</param>
        /// <param name="properties">A feature attributes dictionary (must contain an angle or rotation field if needed)</param>
        /// <param name="transaction">The transaction to create the block reference in.
        /// The transaction won't be committed by this method, so the caller stays responsible for committing it.</param>
        /// <returns>The object id of the created block reference</returns>
        public static ObjectId CreateBlockReference(Database database, Point3d position,
            BlockTableRecord blockTableRecord, string sourceLayer, Dictionary<IAfcField, IConvertible> properties, Transaction transaction)
        {
            BlockTableRecord space = database.GetModelSpace(transaction, true);
            var contextCollection = database.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");

            using (var blockReference = new BlockReference(position, blockTableRecord.ObjectId))
            {
                // The rotation is applied while the reference is not yet in the database, so the
                // rotation helper does not upgrade it.
                blockReference.ApplyBlockRotation(GetRotationValue(properties));
                if (sourceLayer != null)
                    blockReference.Layer = sourceLayer;

                // The reference is scaled uniformly so that block units match the drawing's
                // insertion units.
                if (blockReference.BlockUnit != database.Insunits)
                {
                    var factor = UnitsConverter.GetConversionFactor(blockReference.BlockUnit, database.Insunits);
                    blockReference.ScaleFactors = new Scale3d(factor);
                }

                // Only an annotative block definition gets the current annotation scale context
                // added to its reference.
                if (blockTableRecord.Annotative == AnnotativeStates.True)
                    ObjectContexts.AddContext(blockReference, contextCollection.CurrentContext);

                var id = space.AppendEntity(blockReference);
                transaction.AddNewlyCreatedDBObject(blockReference, true);

                // Attribute references are created only after the reference is appended and its
                // rotation and scale are set, because their positions come from BlockTransform.
                if (!blockTableRecord.HasAttributeDefinitions) return id;

                foreach (ObjectId attDefId in blockTableRecord)
                {
                    var attDef = transaction.GetObjectAs<AttributeDefinition>(attDefId, OpenMode.ForRead);
                    if (attDef == null) continue;

                    using (var attRef = new AttributeReference())
                    {
                        attRef.SetAttributeFromBlock(attDef, blockReference.BlockTransform);
                        attRef.Position = attDef.Position.TransformBy(blockReference.BlockTransform);
                        // The definition's default text is kept unless a property field name
                        // equals the tag.
                        var description = attDef.TextString;

                        if (properties != null)
                        {
                            var attributeTag = new InsensitiveComparisonString(attDef.Tag);
                            var field = properties.Keys.FirstOrDefault(f => f.FieldName.Equals((string)attributeTag));
                            if (field != null)
                                description = AfaCadFeature.GetValueAsText(properties[field], field);
                        }

                        attRef.TextString = description;
                        blockReference.AttributeCollection.AppendAttribute(attRef);
                        transaction.AddNewlyCreatedDBObject(attRef, true);
                    }
                }

                return id;
            }
        }

        /// <summary>
        /// Create a cogo point in the provided transaction
        /// </summary>
        /// <param name="civilDocument">The current civil document</param>
        /// <param name="position">The insert position</param>
        /// <param name="description">The description (name) of the cogo point (this matches the attached feature class of a feature layer)</param>
        /// <param name="pointStyleObjectId">The point style to use (if any)</param>
        /// <param name="layerObjectId">If provided, the cogo point will be on this layer, else the current layer</param>
        /// <param name="properties">A feature attributes dictionary (must contain an angle or rotation field if needed)</param>
        /// <param name="transaction">The transaction to create the cogo point in.
        /// The transaction won't be committed by this method, so the caller stays responsible for committing it.</param>
        /// <returns>The object id of the created cogo point</returns>
        private static ObjectId CreateCogoPoint(CivilDocument civilDocument, Point3d position, string description,
            ObjectId pointStyleObjectId, ObjectId layerObjectId, Dictionary<IAfcField, IConvertible> properties, Transaction transaction)
        {
            var id = civilDocument.CogoPoints.Add(position, false);
            var cogoPoint = transaction.GetObject(id, OpenMode.ForWrite) as CogoPoint;
            if (cogoPoint == null) return ObjectId.Null;

            // The layer is assigned unconditionally, so a null id is passed on as is.
            cogoPoint.LayerId = layerObjectId;
            cogoPoint.RawDescription = description;
            // The point style is set only when the id is usable. Otherwise the default style from
            // the collection is kept.
            if (pointStyleObjectId.IsGood())
                cogoPoint.StyleId = pointStyleObjectId;
            cogoPoint.ApplyCogoPointRotation(GetRotationValue(properties));

            return id;
        }

        /// <summary>
        /// Create a db point in the provided transaction
        /// </summary>
        /// <param name="database">The current database</param>
        /// <param name="position">The insert position</param>
        /// <param name="sourceLayerId">If provided, the db point will be on this layer, else the current layer</param>
        /// <param name="transaction">The transaction to create the db point in.
        /// The transaction won't be committed by this method, so the caller stays responsible for committing it.</param>
        /// <returns>The object id of the created db point</returns>
        private static ObjectId CreateDbPoint(Database database, Point3d position, ObjectId sourceLayerId, Transaction transaction)
        {
            BlockTableRecord space = database.GetModelSpace(transaction, true);

            using (var point = new DBPoint(position))
            {
                if (sourceLayerId != ObjectId.Null)
                    point.LayerId = sourceLayerId;

                var id = space.AppendEntity(point);
                transaction.AddNewlyCreatedDBObject(point, true);
                return id;
            }
        }

        #endregion

        #region Read and write attribute xrecords

        /// <summary>
        /// Try to open the DBDictionary that contains all the ESRI attributes (it will be created if missing)
        /// </summary>
        /// <param name="dbObject">The object to retrieve the dictionary from</param>
        /// <param name="mode">The opening mode for the query</param>
        /// <param name="transaction">The transaction for opening the dictionary</param>
        /// <returns>Null if the extension dictionary of the object can't be opened, else the opened dictionary object</returns>
        public static DBDictionary GetAttributeDictionary(this DBObject dbObject, OpenMode mode, Transaction transaction)
        {
            // A missing extension dictionary is created, which needs the object open for write.
            if (dbObject.ExtensionDictionary.IsNull)
            {
                dbObject.UpgradeOpen();
                dbObject.CreateExtensionDictionary();
            }

            var oxDic = transaction.GetObjectAs<DBDictionary>(dbObject.ExtensionDictionary, OpenMode.ForWrite, true);
            if (oxDic == null)
                return null;

            // A missing ESRI_ATTRIBUTES entry is created. An existing one is opened in the
            // requested mode.
            return !oxDic.Contains("ESRI_ATTRIBUTES") ? CustomFactory.CreateDBDictionary(oxDic, "ESRI_ATTRIBUTES", transaction, true) : transaction.GetObjectAs<DBDictionary>(oxDic["ESRI_ATTRIBUTES"], mode);
        }

        /// <summary>
        /// Load a dictionary of all esri attributes (strings and labels) for the given dbObject
        /// </summary>
        /// <param name="dbObj">The object from which the attributes should be loaded</param>
        /// <param name="transaction">The transaction used to read the values</param>
        /// <returns>A dictionary with numeric and string values (labels will be converted to strings)</returns>
        private static Dictionary<InsensitiveComparisonString, IConvertible> GetEsriAttributes(DBObject dbObj, Transaction transaction)
        {
            var attributes = new Dictionary<InsensitiveComparisonString, IConvertible>();
            // The existence check comes first, so reading never creates a dictionary as a side
            // effect.
            if (!HasAttributeDictionary(dbObj, transaction)) return attributes;

            var oDic = GetAttributeDictionary(dbObj, OpenMode.ForRead, transaction);
            foreach (DBDictionaryEntry de in oDic)
            {
                if (string.IsNullOrEmpty(de.Key)) continue;

                var record = transaction.GetObjectAs<Xrecord>(de.Value, OpenMode.ForRead);
                if (record == null) continue;

                // When an xrecord holds several supported values, the last one wins.
                foreach (var item in record.Data.AsArray())
                {
                    switch (item.TypeCode)
                    {
                        case (int)DxfCode.Text:
                        case (int)DxfCode.Real:
                        case (int)DxfCode.Int16:
                        case (int)DxfCode.Int32:
                            attributes[de.Key] = (IConvertible)item.Value;
                            break;

                        // Group code 341 items are treated as object ids of label entities, and
                        // their text is stored as the value.
                        case 341:
                            attributes[de.Key] = ReadLabel((ObjectId)item.Value, transaction);
                            break;
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Returns the angle of a feature. AFC provides angle values, while AFD provides rotation values. This method will at first look for rotation field and if there is none, will return the angle field.
        /// </summary>
        /// <param name="properties">The feature properties</param>
        /// <returns>Null if there is no angle or rotation value, else the value</returns>
        private static IConvertible GetRotationValue(Dictionary<IAfcField, IConvertible> properties)
        {
            // Rotation is preferred over Angle. Only fields of type Float count, so a text field
            // named Rotation is ignored.
            if (properties == null) return null;

            var key = properties.Keys;
            var fieldAngle =
                key.FirstOrDefault(
                    f => f.FieldName.Equals((string)RotationTag) && f.FieldType == ArcGISForCad.Layers.FeatureLayers.FieldType.Float)
                ??
                key.FirstOrDefault(
                    f => f.FieldName.Equals((string)AngleTag) && f.FieldType == ArcGISForCad.Layers.FeatureLayers.FieldType.Float);

            if (fieldAngle != null)
                return properties[fieldAngle];

            return null;
        }

        /// <summary>
        /// Check whether the given dbobject has an esri attribute dictionary attached
        /// </summary>
        /// <param name="dbObject">The object to check</param>
        /// <param name="transaction">The transaction used to read the dictionary</param>
        /// <returns></returns>
        public static bool HasAttributeDictionary(DBObject dbObject, Transaction transaction)
        {
            //Check whether there's an extension dictionary or not, and whether it's null or not
            if (dbObject.ExtensionDictionary.IsNull)
                return false;

            var oxDic = transaction.GetObjectAs<DBDictionary>(dbObject.ExtensionDictionary, OpenMode.ForRead);

            if (oxDic == null || !oxDic.Contains("ESRI_ATTRIBUTES"))
                return false;

            return true;
        }

        /// <summary>
        /// Load a dictionary of all attribute references (by their tag) for the given dbObject.
        /// If the object is no block reference, an empty dictionary will be returned.
        /// </summary>
        /// <param name="dbObj">The block object from which the attributes should be loaded</param>
        /// <param name="transaction">The transaction used to read the attribute references</param>
        /// <returns>A dictionary with object ids of the attribute references linked with their tags</returns>
        private static Dictionary<InsensitiveComparisonString, ObjectId> LoadBlockAttributes(DBObject dbObj, Transaction transaction)
        {
            var attributes = new Dictionary<InsensitiveComparisonString, ObjectId>();
            var blockReference = dbObj as BlockReference;
            if (blockReference == null) return attributes;

            foreach (ObjectId attId in blockReference.AttributeCollection)
            {
                var attRef = transaction.GetObjectAs<AttributeReference>(attId, OpenMode.ForRead);
                if (attRef == null) continue;

                // Tags compare case-insensitively. When two attributes share a tag, the first one
                // is kept.
                if (!attributes.ContainsKey(attRef.Tag))
                    attributes.Add(attRef.Tag, attRef.ObjectId);
            }
            return attributes;
        }

        /// <summary>
        /// Remove the ESRI attribute dictionary attached to the given object
        /// </summary>
        /// <param name="afaDoc">The current document</param>
        /// <param name="dbObject">The object to erase the dictionary for</param>
        /// <param name="transaction">The transaction used to erase the dictionaries</param>
        public static void PurgeEsriAttributes(AfaDocument afaDoc, DBObject dbObject, Transaction transaction)
        {
            if (dbObject.ExtensionDictionary.IsNull || !dbObject.ExtensionDictionary.IsValid) return;
            DBDictionary oxDic = transaction.GetObjectAs<DBDictionary>(dbObject.ExtensionDictionary, OpenMode.ForWrite, true);
            if (!oxDic.Contains("ESRI_ATTRIBUTES")) return;

            ObjectId attributeId = oxDic["ESRI_ATTRIBUTES"];
            var dic = transaction.GetObjectAs<DBDictionary>(attributeId, OpenMode.ForWrite, true);
            // The sub-dictionary is erased and its key removed, so no entry keeps pointing at an
            // erased object.
            dic.Erase();
            oxDic.Remove("ESRI_ATTRIBUTES");
        }

        /// <summary>
        /// Remove the ESRI attribute dictionaries attached to the given objects and their groups
        /// </summary>
        /// <param name="afaDoc">The current document</param>
        /// <param name="objectIds">The ids of the objects to erase the attribute dictionaries for</param>
        public static void PurgeEsriAttributes(AfaDocument afaDoc, List<ObjectId> objectIds)
        {
            using (Transaction trans = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    foreach (var objId in objectIds)
                    {
                        var dbObject = trans.GetObjectAs<DBObject>(objId, OpenMode.ForWrite, true);
                        PurgeEsriAttributes(afaDoc, dbObject, trans);

                        // The group containing the object is purged too.
                        var groupId = objId.GetGroupId(trans);
                        var group = trans.GetObject(groupId, OpenMode.ForWrite, false, true);
                        PurgeEsriAttributes(afaDoc, group, trans);
                    }
                }
                catch (System.Exception ex)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(ex);
                }
                finally
                {
                    // The commit always runs, so purges done before an exception are kept.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Extract the label text from a label object
        /// </summary>
        /// <param name="labelId">The label to read the text from</param>
        /// <param name="transaction">The transaction used for reading the text</param>
        /// <returns></returns>
        private static string ReadLabel(ObjectId labelId, Transaction transaction)
        {
            var dbObject = transaction.GetObject(labelId, OpenMode.ForRead);
            if (dbObject == null) return null;

            var dim = dbObject as Dimension;
            var label = dbObject as DBText;
            // Dimensions and single-line text are checked first. MText and the MText of an MLeader
            // come next. Anything else yields null.
            if (dim != null) return dim.DimensionText;
            if (label != null) return label.TextString;

            var mLabel = dbObject as MText;
            var mLeader = dbObject as MLeader;
            if (mLeader != null) mLabel = mLeader.MText;
            return mLabel != null ? mLabel.Text : null;
        }

        #endregion

        #region Polyline Utilities

        /// <summary>
        /// Remove interior points that are duplicated sequential points
        /// </summary>
        /// <param name="autoCadPolyline">The polyline to clean</param>
        internal static void RemoveTrailingDuplicates(this Polyline autoCadPolyline)
        {
            int numberOfVertices = autoCadPolyline.NumberOfVertices;
            // Polylines with two or fewer vertices are left untouched.
            if (numberOfVertices <= 2) return;

            var p0 = autoCadPolyline.GetPoint3dAt(0);
            var pn = autoCadPolyline.GetPoint3dAt(numberOfVertices - 1);

            if (autoCadPolyline.Closed)
            {
                // On a closed polyline, trailing vertices equal to the first one are removed,
                // because closing already joins the ends. At least two vertices are always kept.
                while (p0.Equals(pn))
                {
                    autoCadPolyline.RemoveVertexAt(numberOfVertices - 1);
                    numberOfVertices--;
                    pn = autoCadPolyline.GetPoint3dAt(numberOfVertices - 1);
                    if (numberOfVertices <= 2) break;
                }
            }
            else
            {
                var pnMinus1 = autoCadPolyline.GetPoint3dAt(numberOfVertices - 2);

                // On an open polyline, repeated final vertices are collapsed. For example,
                // A,B,C,C,C becomes A,B,C. At least two vertices are always kept.
                while (pnMinus1.Equals(pn) && numberOfVertices > 2)
                {
                    autoCadPolyline.RemoveVertexAt(numberOfVertices - 1);
                    numberOfVertices--;
                    pn = pnMinus1;
                    pnMinus1 = autoCadPolyline.GetPoint3dAt(numberOfVertices - 2);
                }
            }
        }

        #endregion

        #region Point feature helpers

        /// <summary>
        /// Return the insert position of a point like entity (db point, cogo point or block reference)
        /// </summary>
        /// <param name="entity">The entity to read the position from</param>
        /// <returns>Null if the entity has no supported type, else its position</returns>
        private static Point3d? GetPosition(Entity entity)
        {
            if (entity == null) return null;

            var cogoPoint = entity as CogoPoint;
            var dbPoint = entity as DBPoint;
            var blockReference = entity as BlockReference;
            // A db point is checked before a cogo point and a block reference.
            if (dbPoint != null) return dbPoint.Position;
            if (cogoPoint != null) return cogoPoint.Location;
            if (blockReference != null) return blockReference.Position;

            return null;
        }

        /// <summary>
        /// Find the tracking layer that tracks the given object id
        /// </summary>
        /// <param name="afaDoc">The current document</param>
        /// <param name="objId">The object id to look for</param>
        /// <returns>The first tracking layer containing the id, else null</returns>
        private static AfaTrackingLayer FindAssociatedTrackingLayer(AfaDocument afaDoc, ObjectId objId)
        {
            // When several tracking layers contain the id, the first one wins.
            return afaDoc.AfaTrackingLayerManager.Layers.FirstOrDefault(trackingLayer => trackingLayer.ContainsId(objId));
        }

        /// <summary>
        /// Check whether the entity is already represented by the given point symbol
        /// </summary>
        /// <param name="entity">The entity to check</param>
        /// <param name="symbol">The point symbol to compare with</param>
        /// <param name="transaction">The transaction used to read the block name</param>
        /// <returns>True if the entity matches the symbol, else false</returns>
        private static bool MatchesSymbol(Entity entity, AfaFeatureLayerSymbol symbol, Transaction transaction)
        {
            var blockReference = entity as BlockReference;
            if (blockReference != null && symbol.AfaSymbolType.Equals(AfaPointSymbolTypeEnum.Insert))
            {
                // When the symbol has a block id, the ids are compared. Otherwise the block name
                // is compared with the descriptor.
                if (symbol.SymbolObjectId != ObjectId.Null)
                    return symbol.SymbolObjectId == blockReference.BlockTableRecord;

                var blockName = blockReference.GetBlockTableRecordName(transaction);
                return symbol.SymbolDescriptor.Equals(blockName);
            }

            if (entity as DBPoint != null && symbol.AfaSymbolType.Equals(AfaPointSymbolTypeEnum.Point))
                return true;

            var cogoPoint = entity as CogoPoint;
            // A cogo point matches when its raw description starts with the descriptor. For
            // example, "Trees_42" matches "Trees".
            if (cogoPoint != null && symbol.AfaSymbolType.Equals(AfaPointSymbolTypeEnum.CogoPoint) &&
                cogoPoint.RawDescription.StartsWith((string)symbol.SymbolDescriptor))
                return true;

            return false;
        }

        #endregion

        #region EntityFeatureInfo

        /// <summary>
        /// This holds one feature during a symbol swap: its original and new object ids, its
        /// tracking layer, its tracked GIS id and the attributes read from the original.
        /// </summary>
        private sealed class EntityFeatureInfo
        {
            public readonly AfaTrackingLayer TrackingLayer;

            public ObjectId OrigObjectId;
            public ObjectId NewObjectId;

            private IFeatureSchema _featureSchema;
            public Dictionary<IAfcField, IConvertible> FeatureAttributes;
            private readonly AfaFeatureLayerSymbol _symbol;

            /// <summary>
            /// Constructor (this will read the attributes from the passed DB object)
            /// </summary>
            /// <param name="afaDoc">The current document</param>
            /// <param name="sourceId">The source object id</param>
            /// <param name="symbol">The current point symbol</param>
            /// <param name="featureSchema">The expected feature schema</param>
            public EntityFeatureInfo(AfaDocument afaDoc, ObjectId sourceId, AfaFeatureLayerSymbol symbol, IFeatureSchema featureSchema)
            {
                OrigObjectId = sourceId;
                // -1 marks a feature that is not tracked. CogoDescription then leaves out the id
                // suffix.
                _gisFeatureId = -1;
                _featureSchema = featureSchema; //may be null
                _symbol = symbol;

                //The schema has not been provided (reassign without feature schema), try to read the layer from the local object id schema directly, else from the selected feature layer
                if (_featureSchema == null)
                {
                    //Try to find an associated tracking layer
                    TrackingLayer = FindAssociatedTrackingLayer(afaDoc, sourceId);

                    if (TrackingLayer != null)
                        _featureSchema = afaDoc.AfaTrackingLayerManager.GetFeatureLayer(TrackingLayer);
                }
                else
                {
                    // With an explicit schema, the tracking layer comes from the schema rather
                    // than from the object id.
                    TrackingLayer = afaDoc.AfaTrackingLayerManager.GetFeatureTrackingLayer(featureSchema);
                }

                // If there is no tracking layer, there are no local ids to manage so don't track it.
                if (TrackingLayer != null)
                {
                    _gisFeatureId = TrackingLayer.GetTrackedFeatureId(sourceId);
                }
            }

            /// <summary>
            /// Reads the features attributes from the cad feature that references the orig object id.
            /// </summary>
            /// <param name="afaDoc">The current document</param>
            /// <param name="transaction">The running transaction</param>
            public void BuildAttributes(AfaDocument afaDoc, Transaction transaction)
            {
                if (_featureSchema != null)
                {
                    var cadFeature = new AfaCadFeature(OrigObjectId, afaDoc, _featureSchema, transaction);
                    FeatureAttributes = cadFeature.GetAttributes(_featureSchema);
                    // The schema is replaced by the one the cad feature reports, which
                    // CogoDescription uses when no symbol is set.
                    _featureSchema = cadFeature.GetFeatureSchema(_featureSchema);
                }
                else
                {
                    FeatureAttributes = null;
                }
            }

            private readonly long _gisFeatureId;

            /// <summary>
            /// Return a new cogo description string based on the feature class and the feature object id.
            /// </summary>
            public string CogoDescription
            {
                get
                {
                    var s = string.Empty;
                    if (_symbol != null)
                    {
                        s = (string)_symbol.SymbolDescriptor;
                    }
                    else if (_featureSchema != null)
                    {
                        s = (string)_featureSchema.Name;
                    }
                    // For example, with descriptor "Trees" and tracked id 42 the result is
                    // "Trees_42". An untracked feature gives just "Trees". With neither a symbol
                    // nor a schema the base is empty.
                    return _gisFeatureId == -1 ? s : (s + "_" + _gisFeatureId);
                }
            }
        }

        #endregion

        private static readonly InsensitiveComparisonString AngleTag = "Angle";
        private static readonly InsensitiveComparisonString RotationTag = "Rotation";

        /// <summary>
        /// Update the selected features for the provided point symbol (by replacing them). If <paramref name="featureSchema"/> is provided,
        /// the symbol will be updated to the automatic mode (all symbols will result in the feature description) and a valid point symbol will be set.
        /// </summary>
        /// <param name="afaDoc">The current document</param>
        /// <param name="pointIds">The features to reassign</param>
        /// <param name="symbol">The symbol to set</param>
        /// <param name="featureSchema">If the features shall be reassigned using the feature description of the feature layer, else null</param>
        internal static void ReplacePointFeaturesWithNewSymbol(
            AfaDocument afaDoc, IEnumerable<ObjectId> pointIds, AfaFeatureLayerSymbol symbol, IFeatureSchema featureSchema = null)
        {
            // The document is locked for the whole swap. Undo recording is turned off from here
            // until step 4.
            using (afaDoc.AcadDocument.LockDocument())
            {
                var acadDatabase = afaDoc.AcadDocument.Database;
                acadDatabase.DisableUndoRecording(true);

                // An automatic symbol is resolved into a concrete, usable symbol before any entity
                // is compared or created.
                if (symbol.AfaSymbolType.Equals(AfaSymbolTypeEnum.Automatic))
                    symbol = AfaFeatureLayerSymbol.GetUsableSymbol(afaDoc, featureSchema);

                // Every info is built before any transaction starts. It captures the tracking
                // layer and the tracked feature id while the ids still point at the original
                // entities.
                var pointFeatureInfos =
                    pointIds.Select((objId) => new EntityFeatureInfo(afaDoc, objId, symbol, featureSchema)).ToList();

                var trackingLayers = new List<AfaTrackingLayer>();
                // Each tracking layer is collected once, even when several features share it, so
                // it is paused and restored only once.
                foreach (var tl in pointFeatureInfos.Where(e => e.TrackingLayer != null).Where(e => !trackingLayers.Contains(e.TrackingLayer)))
                {
                    trackingLayers.Add(tl.TrackingLayer);
                }

                //Step 1: Create new features at the location of all source features (insert with all source attributes, point/cogo with description from feature class)
                using (Transaction trans = acadDatabase.TransactionManager.StartTransaction())
                {
                    try
                    {
                        BlockTableRecord insertBTR = null;

                        if (Equals(symbol.AfaSymbolType, AfaPointSymbolTypeEnum.Insert))
                            insertBTR = trans.GetObject(symbol.SymbolObjectId, OpenMode.ForRead, false, true) as BlockTableRecord;

                        foreach (var pointFeatureInfo in pointFeatureInfos)
                        {
                            var origFeature = trans.GetObjectAs<Entity>(pointFeatureInfo.OrigObjectId, OpenMode.ForRead, true);

                            // An entity that already shows the target symbol, or that gets no new
                            // object below, keeps its own id. Steps 2 and 3 skip it because its new
                            // id equals its original id.
                            pointFeatureInfo.NewObjectId = pointFeatureInfo.OrigObjectId;
                            if (MatchesSymbol(origFeature, symbol, trans)) continue;

                            // The attributes are read from the original entity before anything is
                            // created, because the new block attributes and the cogo rotation are
                            // filled from them.
                            pointFeatureInfo.BuildAttributes(afaDoc, trans);

                            var position = GetPosition(origFeature);
                            // Only db points, cogo points and block references have a position.
                            // Any other entity gets no new object and is left alone.
                            if (position == null) continue;

                            // When the block definition cannot be opened, no new object is created
                            // for an insert symbol.
                            if (Equals(symbol.AfaSymbolType, AfaPointSymbolTypeEnum.Insert) && insertBTR != null)
                            {
                                pointFeatureInfo.NewObjectId = CreateBlockReference(afaDoc.AcadDocument.Database, position.Value, insertBTR,
                                    origFeature.Layer, pointFeatureInfo.FeatureAttributes, trans);
                            }
                            else if (Equals(symbol.AfaSymbolType, AfaPointSymbolTypeEnum.Point))
                            {
                                pointFeatureInfo.NewObjectId = CreateDbPoint(afaDoc.AcadDocument.Database, position.Value,
                                    origFeature.LayerId, trans);
                            }
                            else if (Equals(symbol.AfaSymbolType, AfaPointSymbolTypeEnum.CogoPoint))
                            {
                                pointFeatureInfo.NewObjectId = CreateCogoPoint(afaDoc.CivilDocument, position.Value,
                                    pointFeatureInfo.CogoDescription, symbol.SymbolObjectId, origFeature.LayerId, pointFeatureInfo.FeatureAttributes, trans);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ex.LogDebug();
                        acadDatabase.DisableUndoRecording(false);
                        afaDoc.MarkAsModified();
                        return;
                    }
                    finally
                    {
                        trans.Commit();
                    }
                }

                //Step 2: Create the extension dictionary for the new features (until here the xdata still refers to the old ids)
                foreach(var tl in trackingLayers)
                {
                    // Tracking stays paused from the extension data copy through the id switch and
                    // the erasure of the originals, and resumes in step 4.
                    tl.PauseTracking();
                }

                foreach (var pointFeatureInfo in pointFeatureInfos)
                {
                    // Extension data is copied in its own transactions, after the new entities
                    // from step 1 have been committed.
                    if (pointFeatureInfo.NewObjectId != pointFeatureInfo.OrigObjectId)
                        CopyExtensionDictionary(pointFeatureInfo.OrigObjectId, pointFeatureInfo.NewObjectId);
                }

                //Step 3: Switch the ids (based on the local ids in the xdata section) and erase the original features
                using (Transaction trans = acadDatabase.TransactionManager.StartTransaction())
                {
                    try
                    {
                        foreach (var pointFeatureInfo in pointFeatureInfos)
                        {
                            if (pointFeatureInfo.NewObjectId == pointFeatureInfo.OrigObjectId) continue; //the feature has not been reassigned, so don't switch
                            if (pointFeatureInfo.NewObjectId == ObjectId.Null) continue; //no new object has been created, so keep the original

                            // The tracked feature id moves to the new object before the original
                            // is erased.
                            pointFeatureInfo.TrackingLayer?.SwitchIds(pointFeatureInfo.OrigObjectId, pointFeatureInfo.NewObjectId, trans);

                            //Update block attributes (should only be done by reassigning without feature schema, otherwise ESRI_ATTRIBUTES dictionary will rule)
                            if (featureSchema == null && Equals(symbol.AfaSymbolType, AfaPointSymbolTypeEnum.Insert))
                                UpdateBlockFromAttributeDictionary(pointFeatureInfo.NewObjectId, trans);

                            // This call erases the original cogo point itself, so the later erase
                            // only finds an erased object, which is opened with erased objects
                            // allowed.
                            if (Equals(symbol.AfaSymbolType, AfaPointSymbolTypeEnum.CogoPoint))
                                SwitchCogoPointNumbers(pointFeatureInfo, trans);

                            var origFeature = trans.GetObjectAs<Entity>(pointFeatureInfo.OrigObjectId, OpenMode.ForWrite, true);
                            origFeature?.Erase();
                            // The original id is cleared so the info no longer points at an erased
                            // entity.
                            pointFeatureInfo.OrigObjectId = ObjectId.Null;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ex.LogDebug();
                    }
                    finally
                    {
                        trans.Commit();
                    }
                }

                //Step 4: Refresh
                acadDatabase.DisableUndoRecording(false);
                foreach(var tl in trackingLayers)
                {
                    tl.RestoreTracking();
                }

                // This runs only after undo recording has been re-enabled and tracking restored.
                afaDoc.MarkAsModified();
            }
        }

        /// <summary>
        /// Copy the CogoPoint number from the old to the object to the new object.
        /// According to https://help.autodesk.com/view/CIV3D/2021/ENU/?guid=Civil_ObjectARX_ManagedRef_html_9b84aa34-ff32-c73f-aa4f-f45d75da9b60.htm,
        /// PointNumber is not editable if PointNumbersLocked is true. So this erases the old point prior to setting number.
        /// </summary>
        /// <param name="featureInfo">The EntityFeatureInfo class that contains the old and new object ids.</param>
        /// <param name="transaction">The transaction where this occurs.</param>
        private static void SwitchCogoPointNumbers(EntityFeatureInfo featureInfo, Transaction transaction)
        {
            try
            {
                // Get the original and the new cogo points
                var origPoint = transaction.GetObject(featureInfo.OrigObjectId, OpenMode.ForWrite) as CogoPoint;
                var newPoint = transaction.GetObject(featureInfo.NewObjectId, OpenMode.ForWrite) as CogoPoint;
                if (newPoint == null || origPoint == null) return;

                var pointNumber = origPoint.PointNumber;
                // The original point is erased first so that its number is free to be given to the
                // new point.
                origPoint.Erase();

                newPoint.PointNumber = pointNumber;
                // Graphics are flagged as modified so the new number is redrawn.
                newPoint.RecordGraphicsModified(true);
            }
            catch(System.Exception)
            {
            }
        }

        /// <summary>
        /// Read all ESRI attributes of an object and continue writing it to the block attributes
        /// </summary>
        /// <param name="blockReferenceObjectId">The block object id to update</param>
        /// <param name="transaction">Running transaction</param>
        private static void UpdateBlockFromAttributeDictionary(ObjectId blockReferenceObjectId, Transaction transaction)
        {
            var blockReference = transaction.GetObject(blockReferenceObjectId, OpenMode.ForRead) as BlockReference;
            var blockAttributes = LoadBlockAttributes(blockReference, transaction);
            var esriAttributes = GetEsriAttributes(blockReference, transaction);
            // Only block tags that also exist as ESRI attribute keys are updated. Values are
            // formatted in the session's current culture.
            foreach (var key in blockAttributes.Keys)
            {
                if (esriAttributes.ContainsKey(key))
                    AfaCadFeature.UpdateLabel(blockAttributes[key], esriAttributes[key].ToString(AfcSession.CurrentSession.CurrentCulture), transaction);
            }

            // Here Angle takes precedence over Rotation, the reverse of GetRotationValue.
            if (esriAttributes.ContainsKey(AngleTag))
                blockReference.ApplyBlockRotation(esriAttributes[AngleTag]);
            else if (esriAttributes.ContainsKey(RotationTag))
                blockReference.ApplyBlockRotation(esriAttributes[RotationTag]);
        }
    }
}
