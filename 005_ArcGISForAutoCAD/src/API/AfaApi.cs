using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Map;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using static ArcGISForAutoCAD.FeatureLayer.FeatureSelectionUtilities;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using IConvertible = System.IConvertible;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForCad.Common.FeatureLayer.Condition;

namespace ArcGISForAutoCAD.API
{
    /// <summary>
    /// API methods for feature layer attributes, queries, selection and schema import.
    /// </summary>
    internal static class AfaApi
    {
        /// <summary>
        ///     Deletes esri attributes from the given document object ID.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="objID">The object identifier within the document.</param>
        /// <param name="fieldList">The fields.</param>
        /// <returns>True if esri attributes are deleted from the given document object ID</returns>
        public static bool EsriAttributesDelete(Autodesk.AutoCAD.ApplicationServices.Document doc, Autodesk.AutoCAD.DatabaseServices.ObjectId objID,
            List<string> fieldList = null)
        {
            try
            {
                if (doc == null || !objID.IsGood())
                {
                    return false;
                }

                //Create the list of fields
                fieldList ??= new List<string>();

                // The write lock is taken on doc, the document whose database is edited.
                using (doc.LockDocument(DocumentLockMode.Write))
                {
                    //Start a transaction
                    using (var trans = doc.Database.TransactionManager.StartTransaction())
                    {
                        // No feature layer is passed here, so the feature is built from the object
                        // alone; a read-only feature aborts the delete before any change.
                        var doc2edit = new AfaCadFeature(objID, transaction: trans);
                        if (doc2edit.IsReadOnly)
                        {
                            return false;
                        }

                        //If no fields were specified, fill the list with all attributes of the feature
                        if (!fieldList.Any())
                        {
                            // An empty list means every attribute on the feature is removed; the
                            // list passed in by the caller is filled in place.
                            fieldList.AddRange(
                                doc2edit.Attributes.Select(a => a.Key.ToString()));
                        }

                        // Any failure in RemoveAttribute leaves the transaction uncommitted, so it
                        // is rolled back on dispose and false is returned.
                        foreach (var fieldName in fieldList)
                        {
                            //Loop through the list passed in and remove the attribute
                            doc2edit.RemoveAttribute(fieldName, trans);
                        }
                        //Commit the changes
                        trans.Commit();
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///     Gets the esri attributes from the given document object id.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="objID">The object identifier within the document.</param>
        /// <param name="flName">Name of the fl.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>A <see cref="Dictionary{TKey, TValue}"/> object which contains the Field/Value pair for the <see cref="ObjectId"/> specified.</returns>
        public static Dictionary<string, System.IConvertible> EsriAttributesGet(Autodesk.AutoCAD.ApplicationServices.Document doc, Autodesk.AutoCAD.DatabaseServices.ObjectId objID, string flName, string fieldName = null)
        {
            if (doc == null || !objID.IsGood() || string.IsNullOrWhiteSpace(flName))
            {
                return new Dictionary<string, IConvertible>();
            }
            var afaDoc = GetAfaDoc(doc);
            if (afaDoc == null || afaDoc.Map == null)
            {
                return new Dictionary<string, IConvertible>();
            }
            var flLayer = afaDoc.Map.GetFeatureLayer(flName);
            if (flLayer == null)
            {
                return new Dictionary<string, IConvertible>();
            }
            try
            {
                // The object must belong to the named layer; a failure while gathering the layer's
                // entity ids is treated as not found.
                if (!flLayer.GetEntityObjectIds(afaDoc).Contains(objID))
                {
                    return new Dictionary<string, IConvertible>();
                }
            }
            catch (Exception)
            {
                return new Dictionary<string, IConvertible>();
            }
            if (flLayer.FieldCount == 0)
            {
                return new Dictionary<string, IConvertible>();
            }
            // Field names are compared with Equals on the layer's field-name type, so the match
            // follows that type's comparison rules.
            if (!string.IsNullOrWhiteSpace(fieldName) && !flLayer.Fields.Any(f => Equals(f.FieldName, fieldName)))
            {
                return new Dictionary<string, IConvertible>();
            }

            using (var trans = doc.Database.TransactionManager.StartTransaction())
            {
                // The lookup uses the object's group id, so a member of a group resolves to the
                // group's feature.
                var doc2Edit = flLayer.GetCadFeature(objID.GetGroupId(trans), afaDoc, trans);
                // Committing before reading is harmless because the transaction only reads; the
                // attributes are read after it is committed.
                trans.Commit();
                if (doc2Edit == null)
                {
                    return new Dictionary<string, System.IConvertible>();
                }
                var retVal = doc2Edit.GetAttributes(flLayer);
                if (retVal == null)
                {
                    return new Dictionary<string, System.IConvertible>();
                }
                //remove all except specified fieldname
                if (!string.IsNullOrWhiteSpace(fieldName))
                {
                    // At most one entry survives; the filter was already checked to name an
                    // existing field.
                    retVal = retVal.Where(f => Equals(f.Key.FieldName, fieldName))
                            .ToDictionary(dict => dict.Key, dict => dict.Value);
                }

                // Keys become plain strings, so callers lose the layer's field-name comparison
                // rules.
                return retVal.ToDictionary(x => x.Key.FieldName.ToString(), x => x.Value);
            }
        }

        /// <summary>
        /// Sets the esri attributes from the given document object id.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="objID">The object identifier within the document.</param>
        /// <param name="flName">Name of the fl.</param>
        /// <param name="data">The data.</param>
        /// <returns>True if the Esri Attributes is set from the given document object id</returns>
        public static bool EsriAttributesSet(Autodesk.AutoCAD.ApplicationServices.Document doc,
            Autodesk.AutoCAD.DatabaseServices.ObjectId objID, string flName, Dictionary<string, System.IConvertible> data)
        {
            if (doc == null || !objID.IsGood() || string.IsNullOrWhiteSpace(flName) || data == null ||
                data.Count < 1)
            {
                return false;
            }

            var afaDoc = GetAfaDoc(doc);
            if (afaDoc == null || afaDoc.Map == null)
            {
                return false;
            }
            using (var trans = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var flayer = afaDoc.Map.GetFeatureLayer(flName);
                    if (flayer == null)
                    {
                        return false;
                    }
                    //Get the acad feature - return false if readonly
                    var doc2Edit = new AfaCadFeature(objID, afaDoc, flayer, transaction: trans);
                    if (doc2Edit.IsReadOnly)
                    {
                        return false;
                    }

                    // Only layer fields whose names appear as keys in data are used; keys in data
                    // that match no field are silently ignored.
                    var fields = (flName != string.Empty ? flayer.Fields.Where(f => data.ContainsKey(f.FieldName.ToString())) : new List<AfcField>()).ToList();
                    if (!fields.Any())
                    {
                        return false;
                    }

                    //Loop through each of the fields
                    foreach (var field in fields)
                    {
                        // Read-only fields are skipped, so a request naming only read-only fields
                        // still returns true without writing anything.
                        if (field.ReadOnly)
                        {
                            continue;
                        }
                        //special handling for Global Id
                        if (field.FieldType == FieldType.GlobalId)
                        {
                            //global id stored in curly brackets
                            Guid val;
                            // Global ids must parse as a GUID; one bad value fails the whole call,
                            // though fields set earlier stay set on the feature object.
                            if (!Guid.TryParse(data[field.FieldName.ToString()].ToString(), out val))
                            {
                                return false;
                            }
                            // Stored in braced upper-case form, for example
                            // "{6F9619FF-8B86-D011-B42D-00C04FC964FF}"; the caller's dictionary is
                            // rewritten in place.
                            data[field.FieldName.ToString()] = val.ToString("B").ToUpper();
                        }
                        //Set the attribute
                        if (!doc2Edit.SetAttribute(field, data[field.FieldName.ToString()]))
                        {
                            // A failed set returns false, yet the finally block still commits
                            // whatever the transaction already holds.
                            return false;
                        }
                    }

                    //Save the attributes
                    doc2Edit.SaveAttributes(flayer, trans);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    // Commit runs on every path, including early returns and exceptions, so
                    // partial changes made before a failure are kept.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        ///     Adds a document Feature layer to Esri Data structure
        /// </summary>
        /// <param name="doc">The document</param>
        /// <param name="fcName">The name of the feature layer</param>
        /// <param name="geomTypeString">The type of geometry e.g, 'Point', 'Polyline" 'Polygon'</param>
        /// <param name="layerFilter">The layer filter string</param>
        /// <returns>the document feature layer name for successful addition; <see cref="string.Empty"/> on failure.</returns>
        /// <remarks>Refer to Acad' SetDynamicDxfFilter Method below
        /// https://help.autodesk.com/view/OARX/2020/ENU/?guid=__cpp_ref_class_autodesk_1_1_auto_c_a_d_1_1_editor_input_1_1_selection_filter_html
        /// for filter string
        /// </remarks>
        public static string EsriDocFeatureLayerAdd(Autodesk.AutoCAD.ApplicationServices.Document doc, string fcName,
            string geomTypeString = "Point", string layerFilter = "*")
        {
            if (doc == null)
            {
                return string.Empty;
            }
            var afaDoc = GetAfaDoc(doc);
            if (afaDoc == null) { return string.Empty;}
            // The parsed geometry type is only a validity check; the original string is what gets
            // passed on to layer creation.
            if (!Enum.TryParse(geomTypeString, true, out GeometryType geomType)) { return string.Empty; }
            var fl = FeatureLayerUtils.CreateDocumentFeatureLayer(afaDoc, fcName, geomTypeString, layerFilter);
            // fl is used without a null check, so a failed creation surfaces as an exception
            // rather than an empty string.
            return fl.Name.ToString();
        }

        /// <summary>
        /// Gets Feature Layer query from Esri Data structure.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="flName">The name of the feature layer.</param>
        /// <returns>The Autocad document <see cref="SelectionFilter"/> object representing the Layer query.</returns>
        public static SelectionFilter EsriDocFeatureLayerGetQuery(Autodesk.AutoCAD.ApplicationServices.Document doc, string flName)
        {
            // A SelectionFilter built from null has no conditions.
            var emptyFilter = new SelectionFilter(null); //In AutoCAD a null selection filter is an empty selection filter
            if (doc == null || string.IsNullOrWhiteSpace(flName))
            {
                return emptyFilter;
            }
            var map = GetMap(doc);
            if (map == null)
            {
                return emptyFilter;
            }
            var flayer = map.GetFeatureLayer(flName);
            // The layer's stored filter expression is converted back to an AutoCAD selection
            // filter on every call.
            return flayer != null ? flayer.FilterExpression.ToSelectionFilter() : emptyFilter;
        }

        /// <summary>
        /// Sets Feature Layer query into Esri Data structure.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="flName">The name of the feature layer.</param>
        /// <param name="queryFilter">The query filter.</param>
        /// <returns>True if Feature Layer query is set into Esri Data structure.</returns>
        public static bool EsriDocFeatureLayerSetQuery(Autodesk.AutoCAD.ApplicationServices.Document doc, string flName, SelectionFilter queryFilter)
        {
            if (doc == null || string.IsNullOrWhiteSpace(flName) || queryFilter == null)
            {
                return false;
            }
            var map = GetMap(doc);
            if (map == null) 
            {
                return false;
            }
            var flayer = map.GetFeatureLayer(flName);
            if (flayer == null ||
                flayer.IsWebFeatureLayer ||
                flayer.Subtypes.Any()) //Document feature layers do not have subtypes
            {
                return false;
            }

            try
            {
                //Build an AND condition and iterate the filter synatx expression 
                var andCondition = new AndCondition(); 
                // Every DXF type/value pair becomes an equality test joined by AND; operator codes
                // and OR groupings in the filter are not preserved.
                foreach (var filterExpressiion in queryFilter.GetFilter())
                {
                    andCondition.AddCondition(new Condition(filterExpressiion.TypeCode.ToString(), filterExpressiion.Value.ToString(), Comparison.Equal));
                };
                // The layer's filter is replaced only after the whole expression builds, so a
                // failure partway leaves the old filter unchanged.
                flayer.FilterExpression = andCondition;
            }
            catch { return false;}
            return true;
        }

        /// <summary>
        ///     Renames the document feature layer.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="flName">Name of the fl.</param>
        /// <param name="newFlName">New name of the fl.</param>
        /// <returns>New feature layer name on successful rename</returns>
        public static string EsriDocFeatureLayerRename(Autodesk.AutoCAD.ApplicationServices.Document doc, string flName,
            string newFlName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(flName) || string.IsNullOrWhiteSpace(newFlName))
            {
                return string.Empty;
            }

            var map = GetMap(doc);
            if (map == null)
            {
                return string.Empty;
            }

            //Get the feature layer and check that it exists
            InsensitiveComparisonString featureLayerName = flName;
            // Only document feature layers can be renamed, and the lookup ignores case through
            // InsensitiveComparisonString.
            var flayer = map.DocumentFeatureLayers.FirstOrDefault(fl => Equals(fl.Name, featureLayerName));
            if (flayer == null)
            {
                return string.Empty;
            }

            //Check the validity of the requested name
            InsensitiveComparisonString newFcName = newFlName;
            if (string.IsNullOrWhiteSpace(newFcName))
            {
                return string.Empty;
            }

            // A rename that differs only in case keeps the requested spelling; any other name is
            // made unique against the map, so the returned name may differ from newFlName.
            flayer.Name = Equals(flayer.Name, newFcName) ? newFcName : map.GenerateUniqueFeatureLayerName(newFcName);
            return flayer.Name.ToString();
        }

        /// <summary>
        ///     Gets the feature layer as dictionary.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="flName">Name of the fl.</param>
        /// <returns></returns>
        public static Dictionary<string, string> EsriFeatureLayerGet(Autodesk.AutoCAD.ApplicationServices.Document doc,
            string flName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(flName))
            {
                return new Dictionary<string, string>();
            }
            var map = GetMap(doc);
            if (map == null)
            {
                return new Dictionary<string, string>();
            }
            var flayer = map.GetFeatureLayer(flName);
            if (flayer == null)
            {
                return new Dictionary<string, string>();
            }

            // The "NAME" entry holds the layer handle rather than its display name; TYPEFIELD is
            // empty when the layer has no subtype field.
            return new Dictionary<string, string>
            {
                {"NAME", flayer.Handle},
                {"GEOMTYPE", flayer.GeometryType.ToString()},
                {"TYPEFIELD", flayer.SubtypeField?.FieldName ?? ""},
                {"FLTYPE", flayer.IsWebFeatureLayer? "Web" : "Document" }
            };
        }

        /// <summary>
        ///     Gets the feature layer names as an enumerable collection.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <returns><c>IEnumerable named Feature Layer</c> on success; an empty collection on failure.</returns>
        public static IEnumerable<string> EsriFeatureLayerNames(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var names = new List<string>();
            var map = GetMap(doc);
            // A missing document, map or layer set all give the same empty list.
            if (map == null || !map.HasFeatureLayers)
            {
                return names;
            }

            foreach (var flName in map.FeatureLayers)
            {
                names.Add(flName.Name.ToString());
            }
            return names;
        }

        /// <summary>
        ///     Gets the document feature layer names as an enumerable collection.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <returns><c>IEnumerable named Document Feature Layer</c> on success; an empty collection on failure.</returns>
        public static IEnumerable<string> EsriDocFeatureLayerNames(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var names = new List<string>();
            var map = GetMap(doc);
            if (map == null || !map.HasDocumentFeatureLayers)
            {
                return names;
            }

            foreach (var flName in map.DocumentFeatureLayers)
            {
                names.Add(flName.Name.ToString());
            }

            return names;
        }

        /// <summary>
        ///     Gets the web feature layer names as an enumerable collection.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <returns><c>IEnumerable named Web Feature Layer</c> on success; an empty collection on failure.</returns>
        public static IEnumerable<string> EsriWebFeatureLayerNames(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var names = new List<string>();
            var map = GetMap(doc);
            if (map == null || !map.HasWebFeatureLayers)
            {
                return names;
            }

            foreach (var flName in map.WebFeatureLayers)
            {
                names.Add(flName.Name.ToString());
            }
            return names;
        }

        /// <summary>
        ///     Selects the subtype entities.
        /// </summary>
        /// <param name="doc">The AutoCAD document.</param>
        /// <param name="flName">Name of the fl.</param>
        /// <param name="subtypeName">optional subtype name</param>
        /// <param name="selectionSet">Selection set.</param>
        /// <param name="attributeQuery">The attribute query.</param>
        /// <returns>SelectionSet.</returns>
        public static SelectionSet EsriFeatureLayerSelect(Autodesk.AutoCAD.ApplicationServices.Document doc, string flName, string subtypeName = null,
            SelectionSet selectionSet = null, string attributeQuery = null)
        {
            // Every early exit returns a new empty selection set rather than null.
            var emptyParmSet = SelectionSet.FromObjectIds([]);

            if (doc == null || string.IsNullOrWhiteSpace(flName))
            {
                return emptyParmSet;
            }
            var afaDoc = GetAfaDoc(doc);
            if (afaDoc == null)
            {
                return emptyParmSet;
            }
            if (afaDoc.Map == null)
            {
                return emptyParmSet;
            }
            var flayer = afaDoc.Map.GetFeatureLayer(flName);
            if (flayer == null)
            {
                return emptyParmSet;
            }
            // Subtype names are matched with plain string Equals, which is case-sensitive; when
            // subtypeName is null or blank, subtype is null and the whole layer is selected.
            var subtype = flayer.SubLayers.FirstOrDefault(st => st.Name.Equals(subtypeName));
            if (!string.IsNullOrWhiteSpace(subtypeName) && subtype == null)
            {
                return emptyParmSet; //The specified subtype does not exist in the feature class
            }
            // Filtering by selectionSet and attributeQuery, and how their null values are handled,
            // happen inside BuildSelectionSet.
            return flayer.BuildSelectionSet(subtype, selectionSet, attributeQuery);
        }

        /// <summary>
        ///     Selects the Feature Layer special entities.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="flName">Name of the fl.</param>
        /// <param name="criteria">Selection criteria string.</param>
        /// <param name="subtypeName">optional subtype name</param>
        /// <returns>SelectionSet.</returns>
        public static SelectionSet EsriFeatureLayerSelectSpecial(Autodesk.AutoCAD.ApplicationServices.Document doc, string flName, string criteria,
            string subtypeName = null)
        {
            var emptyParmSet = SelectionSet.FromObjectIds([]);

            // The criteria string must parse to an EntitySelectionCriteria value,
            // case-sensitively; an unknown value gives an empty set.
            if (doc == null || string.IsNullOrWhiteSpace(flName) || !Enum.TryParse(criteria, out EntitySelectionCriteria ex))
            {
                return emptyParmSet;
            }
            var afaDoc = GetAfaDoc(doc);
            if (afaDoc == null) { return emptyParmSet; }
            if (afaDoc.Map == null) { return emptyParmSet; }
            var flayer = afaDoc.Map.GetFeatureLayer(flName);
            if (flayer == null) { return emptyParmSet; }
            var subtype = flayer.SubLayers.FirstOrDefault(st => st.Name.Equals(subtypeName));
            if (!string.IsNullOrWhiteSpace(subtypeName) && subtype == null)
            {
                return emptyParmSet;
            }
            // When a subtype is named, only that subtype's entities are searched; otherwise the
            // whole layer is searched.
            var oids = (!string.IsNullOrWhiteSpace(subtypeName) ? subtype as IFeatureSchema : flayer).GetEntityIdsByCriteria(afaDoc, ex).ToArray();
            if (!oids.Any())
            {
                return emptyParmSet;
            }
            return SelectionSet.FromObjectIds(oids.ToArray());
        }

        /// <summary>
        ///     Imports schema from the specified file.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="importPath">The path.</param>
        /// <returns>Bool</returns>
        public static async Task<bool> EsriImportSchemaAsync(Autodesk.AutoCAD.ApplicationServices.Document doc, string importPath)
        {
            try
            {
                var afaDoc = GetAfaDoc(doc);
                if (afaDoc == null)
                {
                    return false;
                }
                // Any failure during import, including a missing or unreadable path, is reported
                // as false rather than thrown.
                return await DocumentUtils.Import(afaDoc, importPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        //Private functions
        private static AfcMap GetMap(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Returns null when the document has no data record or the record has no map, so
            // callers need only one null check.
            var map = default(AfcMap);
            var afaDoc = DocumentManager.GetData(doc);
            if (afaDoc != null)
            {
                if (afaDoc.Map != null)
                {
                    map = afaDoc.Map;
                }
            }
            return map;
        }

        private static AfaDocument GetAfaDoc(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            return DocumentManager.GetData(doc);
        }
    }
}
