/*
 * Exposes feature layer operations of the active drawing as AutoLISP functions, each public static
 * method registered under one or more Lisp names. Each function reads its arguments from the
 * incoming ResultBuffer, usually resolves a layer through Active.Map, and hands the real work to
 * document, service or utility classes. Each Lisp function wraps its body in a try/catch, so any
 * exception reaches Lisp as an error value built from the exception message instead of escaping
 * into AutoCAD. Optional settings arrive as a keyed Lisp list read through ToDictionary. The
 * private constants at the end hold the option keys and the name's argument position shared
 * between functions.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Services;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Rest.Symbology;
using global::ArcGISForAutoCAD.FeatureLayer;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.FeatureLayer.DocumentFeatureLayer
{
    /// <summary>
    /// This class provides feature layers visual LISP commands
    /// </summary>
    internal static class DocumentFeatureLayerLspCommands
    {
        /// <summary>
        /// Add a feature layer to the drawing with default parameters.
        /// </summary>
        /// <param name="argument">Layer name.</param>
        /// <returns>Layer or Null.</returns>
        [LispFunction("esri_docFeatureLayer_add")]
        [LispFunction("esri_featureclass_add")]
        public static object AddDocumentFeatureLayerFunction(ResultBuffer argument)
        {
            try
            {
                // Called with no arguments at all, the function adds the default feature layers
                // instead of one named layer and returns T; a null buffer counts as no arguments.
                if (argument == null || argument.AsArray().Length == 0)
                {
                    Active.AfaDoc.AddDefaultFeatureLayers();
                    return new ResultBuffer().AddLispT();
                }

                // Only the first element is positional and it must be a text value holding the
                // layer name; any other type fails with the missing-argument error.
                var layerNameParam = argument.AsArray()[0];
                if (layerNameParam.TypeCode != (int)LispDataType.Text)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var layerName = layerNameParam.Value.ToString();
                // A blank or whitespace-only name is rejected the same way as a non-text one.
                if (string.IsNullOrWhiteSpace(layerName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // The whole buffer, name included, is converted to a dictionary, so the optional
                // GEOMTYPE and LAYERFILTER settings can follow the name in any order. Absent keys
                // fall back to a point geometry and the "*" filter; for example, a call with only
                // "Wells" requests a point layer with the "*" filter.
                var argDict = argument.ToDictionary();
                string geometryTypeStr = argDict.ContainsKey("GEOMTYPE") ? argDict["GEOMTYPE"].ToString() : "Point";
                string layerFilterStr = argDict.ContainsKey("LAYERFILTER") ? argDict["LAYERFILTER"].ToString() : "*";
                var layer = FeatureLayerUtils.CreateDocumentFeatureLayer(Active.AfaDoc, layerName, geometryTypeStr, layerFilterStr);
                // An empty name on the created layer is reported as a generic error rather than
                // returned as a blank string.
                return !string.IsNullOrEmpty(layer.Name)
                   ? new ResultBuffer().AddLispString(layer.Name)
                   : new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Copies the feature layer, including the name and returns the new name
        /// </summary>
        [LispFunction("esri_docFeaturelayer_copy")]
        public static object CopyFeatureLayerFunction(ResultBuffer rb)
        {
            ////(esri_docFeaturelayer_copy "Section_Line")
            ////(esri_docFeaturelayer_copy <source> <new name>)
            try
            {
                // A null buffer and an empty argument array both yield the missing-argument error;
                // the first value is converted to text whatever its Lisp type.
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var typedValues = rb.AsArray();
                if (!typedValues.Any())
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var sourceName = typedValues[0].Value.ToString();
                if (string.IsNullOrEmpty(sourceName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // An unknown source name ends the call with the feature-layer-not-found error
                // before anything is cloned.
                var sourceLayer = Active.Map.GetFeatureLayer(sourceName);
                if (sourceLayer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }
                // The requested name is the second argument when present. When that argument is
                // missing or its value is null, the source layer's handle is used instead, which
                // is why the null-coalescing assignment follows. Either way the candidate goes
                // through GenerateUniqueFeatureLayerName before it is used.
                var expectedNewName = typedValues.Length > 1 ? typedValues[1].Value?.ToString() : sourceLayer.Handle.ToString();
                expectedNewName ??= sourceLayer.Handle.ToString();
                var newName = Active.Map.GenerateUniqueFeatureLayerName(expectedNewName);
                // The deep clone is renamed by writing its handle, which these functions report as
                // the layer name, and is then wrapped as a document feature layer. The handle
                // returned to Lisp is read from the new layer, so it reflects the final generated
                // name.
                var cloneDto = sourceLayer.DeepClone();
                cloneDto.Handle = newName;
                var newLayer = AfaDocumentFeatureLayer.Create(cloneDto);
                // If the document does not add the layer, a generic error is returned and the
                // generated name is not reported.
                return Active.AfaDoc.AddDocumentFeatureLayer(newLayer) ? new ResultBuffer().AddLispString(newLayer.Handle) : new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Get the names of the document feature layer.
        /// </summary>
        /// <param name="rb">No arguments.</param>
        /// <returns>Names as a result buffer.</returns>
        [LispFunction("esri_featureclass_names")]
        [LispFunction("esri_docFeatureLayer_names")]
        public static object DocFeatureLayerNamesFunction(ResultBuffer rb)
        {
            try
            {
                // A drawing with no document feature layers yields an error value rather than an
                // empty list, so Lisp callers must test for an error before iterating.
                if (!Active.Map.DocumentFeatureLayers.Any())
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                }

                // Builds a single Lisp list holding one text value per document feature layer
                // handle, in the map's enumeration order.
                var names = new ResultBuffer();
                names.AddLispListBegin();
                foreach (var layer in Active.Map.DocumentFeatureLayers)
                {
                    names.Add(new TypedValue((int)LispDataType.Text, layer.Handle));
                }

                names.AddLispListEnd();

                return names;
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Elevate features
        /// </summary>
        /// <param name="rb">ResultBuffer contains feature layer name, field name, and optionally field units or factor, selection set.</param>
        /// <returns>ResultBuffer contains total number of features project z values were set.</returns>

        [LispFunction("esri_featurelayer_elevatetofield")]
        public static object ElevateToFieldFunction(ResultBuffer rb)
        {
            ////(esri_featurelayer_elevatetofield "Points" "Elevation")
            ////(esri_featurelayer_elevatetofield "Points" "Elevation" '("fieldUnits" "Feet" "selectionset" ss))
            try
            {
                // At least the layer name and the field name are required. Both must be text, and
                // any third argument must open a list of options, so a bare selection set in third
                // place is rejected.
                if (rb == null || rb.AsArray().Length < 2)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var argArray = rb.AsArray();
                if (!argArray[0].IsTextValue() || !argArray[1].IsTextValue())
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_IncorrectArgumentGeneric);
                }

                if (argArray.Length > 2 && !argArray[2].IsListStart())
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_IncorrectArgumentGeneric);
                }

                var featureLayerName = argArray[0].Value.ToString();
                var layer = Active.Map.GetFeatureLayer(featureLayerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // Layers whose schema does not support elevation are refused before the field is
                // checked.
                if (!ElevateToFieldService.SchemaSupportsElevation(layer))
                {
                    return new ResultBuffer().AddLispErr(Strings.Common_NoSupportedLayersFound);
                }

                // The field name is matched case-insensitively, and only against the layer's
                // numeric fields, so a text field with the same name reports field-not-found.
                var fieldName = new InsensitiveComparisonString(argArray[1].Value.ToString());
                if (layer.GetNumericFields().FirstOrDefault(f => Equals(f.FieldName, fieldName)) == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
                }

                // Without options, the factor stays 1.0 and the features come from the whole layer
                // rather than from a selection.
                var factor = 1.0;
                SelectionSet intersectSet = null;
                if (argArray.Length > 2)
                {
                    var valuesDict = argArray.GetListAt(2).ToDictionary();
                    if (valuesDict.Count > 0)
                    {
                        // An explicit zFactor takes precedence, and when it is present the
                        // fieldUnits option is not read at all. Otherwise the factor is the
                        // converter's factor from the field units to the map units derived from
                        // the map's unit WKID. If either unit cannot be resolved, the call stops
                        // with an error instead of keeping 1.0.
                        if (valuesDict.ContainsKey(FactorKey))
                        {
                            factor = Convert.ToDouble(valuesDict[FactorKey]);
                        }
                        else if (valuesDict.ContainsKey(FieldUnitsKey))
                        {
                            var fieldUnits = valuesDict[FieldUnitsKey].ToString().FromString();
                            var mapUnits = Active.AfaDoc.Map.UnitWkid.FromUnitWkid();
                            if (fieldUnits != null && mapUnits != null)
                            {
                                factor = AfaUnitConverterService.Instance.GetConversionFactor(fieldUnits.Value, mapUnits.Value);
                            }
                            else
                            {
                                return new ResultBuffer().AddLispErr(Strings.ElevateToField_CannotCalculateUnits);
                            }
                        }

                        // The selection set option is read independently of the factor choice. A
                        // supplied set is replaced by one built from the ids that
                        // FeatureSelectionUtilities.IntersectFeatures returns for this layer.
                        if (valuesDict.ContainsKey(SelectionSetKey))
                        {
                            intersectSet = (SelectionSet)valuesDict[SelectionSetKey];
                            if (intersectSet != null)
                            {
                                intersectSet = SelectionSet.FromObjectIds(FeatureSelectionUtilities.IntersectFeatures(layer, intersectSet.GetObjectIds().ToList(), Active.AfaDoc));
                            }
                        }
                    }
                }

                // Features come either from the narrowed selection, wrapped one by one inside a
                // short transaction that is committed once they are built, or from all features
                // the layer builds for the document.
                var cadFeatures = new List<CadFeature>();
                if (intersectSet != null)
                {
                    using var tran = Active.AfaDoc.AcadDocument.TransactionManager.StartTransaction();
                    cadFeatures.AddRange(intersectSet.GetObjectIds().Select(x => new AfaCadFeature(x, Active.AfaDoc, layer, tran)));
                    tran.Commit();
                }
                else
                {
                    cadFeatures.AddRange(layer.BuildCadFeatures(Active.AfaDoc));
                }

                int result;
                // Elevation runs in its own transaction. When ElevateFeatures throws, the error is
                // returned from inside the using block, so the transaction is disposed without
                // Commit and its changes are not kept.
                using (var tran = Active.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        result = ElevateToFieldService.ElevateFeatures(cadFeatures, layer, fieldName, factor, tran);
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        return new ResultBuffer().AddLispErr(ex.Message);
                    }
                }

                // The document is flagged as modified only when at least one feature was changed.
                // The reply is T followed by the count, for example (T 5) for five features or (T
                // 0) when nothing changed.
                if (result > 0)
                {
                    Active.AfaDoc.MarkAsModified();
                }

                return new ResultBuffer().AddLispT().AddLispInt(result);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Get the names of the web and document feature layers.
        /// </summary>
        /// <param name="rb">No arguments.</param>
        /// <returns>Names as a result buffer.</returns>
        [LispFunction("esri_featurelayer_names")]
        public static object FeatureClassNames(ResultBuffer rb)
        {
            try
            {
                // Unlike the document-only name list, this one enumerates
                // Active.Map.FeatureLayers, and an empty collection is again reported as an error,
                // not nil.
                if (!Active.Map.FeatureLayers.Any())
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                }

                // One text value per layer handle, wrapped in a single Lisp list.
                var names = new ResultBuffer();
                names.AddLispListBegin();
                foreach (var layer in Active.Map.FeatureLayers)
                {
                    names.Add(new TypedValue((int)LispDataType.Text, layer.Handle));
                }

                names.AddLispListEnd();

                return names;
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Apply a symbol, by name, to a feature layer.
        /// </summary>
        /// <param name="rb">Feature layer name and symbol block name.</param>
        /// <returns>T or error.</returns>
        /// <example>
        /// The following example would apply the block BlockUsedForPolygonFeatures to the feature layer named "Polygons"
        /// (esri_featurelayer_applysymbol "Polygons" "BlockUsedForPolygonFeatures")
        /// (esri_featurelayer_applysymbol "Polygons" "sub type name" "BlockUsedForPolygonFeatures")
        /// </example>
        [LispFunction("esri_featurelayer_applysymbol")]
        public static object FeatureLayerApplySymbol(ResultBuffer rb)
        {
            try
            {
                // Three arguments are required even without a subtype. An empty or whitespace
                // second argument targets the whole layer, which is why the block name is always
                // read from index 2.
                if (rb == null || rb.AsArray().Length < 3)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var argArray = rb.AsArray();
                var name = argArray[0].Value.ToString();
                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                var subtypeName = argArray.Length > 1 ? argArray[1].Value.ToString() : string.Empty;
                // Subtype names are compared with case-sensitive Equals here, so "market" does not
                // find a sublayer named "Market".
                if (!string.IsNullOrWhiteSpace(subtypeName) && layer.SubLayers.FirstOrDefault(st => st.Name.Equals(subtypeName)) == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_SublayerNotFound);
                }

                var nameIndex = 2;
                var blockName = argArray[nameIndex].Value.ToString();
                // The block must already exist in the drawing's block table; a null object id
                // means it was not found.
                var findBlockTableRecord = Active.Database.GetBlockTableRecordId(blockName);
                if (findBlockTableRecord.IsNull)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_NoBlocksFound);
                }

                // The schema is the matching sublayer cast to IFeatureSchema, or the layer itself
                // when no subtype was given.
                IFeatureSchema schema;
                if (!string.IsNullOrWhiteSpace(subtypeName))
                {
                    schema = layer.SubLayers.FirstOrDefault(st => st.Name.Equals(subtypeName)) as IFeatureSchema;
                }
                else
                {
                    schema = layer;
                }

                // Both service calls receive the Insert display name and the block name; the
                // symbol is assigned to the schema first and its features are redrawn second.
                AfaFeatureLayerService.Instance.AssignSymbol(Active.AfaDoc, schema, AfaPointSymbolTypeEnum.Insert.DisplayName, blockName);
                AfaFeatureLayerService.Instance.RedrawFeatures(Active.AfaDoc, schema, AfaPointSymbolTypeEnum.Insert.DisplayName, blockName);
                return new ResultBuffer().AddLispT();
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Get the number of features in the feature layer
        /// </summary>
        /// <param name="rb">Feature layer name</param>
        /// <returns>Number of features</returns>
        [LispFunction("esri_featurelayer_featurecount")]
        public static object FeatureLayerCountFunction(ResultBuffer rb)
        {
            ////(esri_featurelayer_featurecount "Points")
            ////(esri_featurelayer_featurecount "Points" "Market")
            try
            {
                // Only a null buffer is checked here; the first value is read directly as the
                // layer name, and an empty array makes the index throw, which the catch turns into
                // an error value.
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var typedValues = rb.AsArray();
                var featureLayerName = typedValues[0].Value.ToString();
                var layer = Active.Map.GetFeatureLayer(featureLayerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // An optional second argument names a subtype and is matched with case-sensitive
                // ==; a blank value counts the whole layer.
                var subtypeName = typedValues.Length > 1 ? typedValues[1].Value.ToString() : string.Empty;
                IFeatureSchema schema;
                if (!string.IsNullOrWhiteSpace(subtypeName))
                {
                    schema = layer.SubLayers.FirstOrDefault(st => st.Name == subtypeName) as IFeatureSchema;
                }
                else
                {
                    schema = layer;
                }

                // Counting runs inside a transaction that is committed afterwards; the value from
                // GetFeatureCount is returned to Lisp unchanged.
                using var tran = Active.Document.TransactionManager.StartTransaction();
                var result = FeatureLayerUtils.GetFeatureCount(schema, Active.AfaDoc, tran);
                tran.Commit();
                return result;
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Get a selection set of all the features in the layer, and filter by subtype if specified.
        /// </summary>
        /// <param name="rb">Feature layer name, subtype, optional intersect selection set</param>
        /// <returns>Name of the selection set, or Null</returns>
        [LispFunction("esri_featurelayer_select")]
        [LispFunction("esri_featureclass_select")]
        public static object FeatureLayerSelectFunction(ResultBuffer rb)
        {
            ////(esri_featurelayer_select "Points")
            ////(esri_featurelayer_select "Points" "Market")
            ////(esri_featurelayer_select "Points" "" ss)
            ////(esri_featurelayer_select "Points" "Market" ss)
            ////(esri_featurelayer_select "Points" nil ss)
            ////(esri_featurelayer_select "Points" "Market" ss '("attributequery" ("POINT_ID" = 12)))

            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var typedValues = rb.AsArray();
                var featureLayerName = typedValues[0].Value.ToString();
                var layer = Active.Map.GetFeatureLayer(featureLayerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // The subtype lookup always runs. The not-found error applies only when a
                // non-blank name was given, and whatever the lookup returned, possibly null, is
                // passed on as the subtype filter.
                var subtypeName = typedValues.Length > 1 ? typedValues[1].Value.ToString() : string.Empty;
                var subtypeLayer = layer.SubLayers.FirstOrDefault(st => st.Name.Equals(subtypeName));
                if (!string.IsNullOrWhiteSpace(subtypeName) && subtypeLayer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_SublayerNotFound);
                }

                // The third argument is used as the intersecting selection set only when its type
                // code marks a selection set; anything else, such as nil, means no intersection.
                var intersectSelSet = typedValues.Length > 2 && typedValues[2].TypeCode == (int)LispDataType.SelectionSet
                    ? (SelectionSet)typedValues[2].Value
                    : null;

                // The optional attribute query is read under the ATTRIBUTEQUERY key from the whole
                // buffer converted to a dictionary. It is then handed, with the subtype and the
                // intersect set, to BuildSelectionSet, whose result is returned as is.
                var valuesDict = rb.ToDictionary();
                var attQuery = valuesDict.ContainsKey("ATTRIBUTEQUERY") ? valuesDict["ATTRIBUTEQUERY"].ToString() : null;
                return layer.BuildSelectionSet(subtypeLayer, intersectSelSet, attQuery);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Change the element type for the given selection
        /// </summary>
        /// <param name="rb">Selection set and symbol properties</param>
        /// <returns>True or Null</returns>
        [LispFunction("esri_feature_changeelementtype")]
        public static object FeatureChangeElementType(ResultBuffer rb)
        {
            ////(esri_feature_changeelementtype ss '("Type" "NCPlot" "Description" "Rootfor"))

            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var typedValues = rb.AsArray();
                // The selection set must be the first argument, and at least three values must be
                // present, which a following option list supplies with its list begin, items and
                // list end. Otherwise, or when the set holds no objects, the no-entities error is
                // returned.
                var selectionSet = typedValues.Length > 2 && typedValues[0].TypeCode == (int)LispDataType.SelectionSet ? (SelectionSet)typedValues[0].Value : null;
                if (selectionSet == null || !selectionSet.GetObjectIds().Any())
                {
                    return new ResultBuffer().AddLispErr(Strings.Common_NoEntities);
                }

                var valuesDict = rb.ToDictionary();
                var symbolDescriptor = string.Empty;
                var symbolType = string.Empty;
                // The Type option is required and Description is optional; a missing Description
                // is passed on as an empty descriptor.
                if (valuesDict.ContainsKey(SymbolTypeProperty))
                {
                    symbolType = valuesDict[SymbolTypeProperty].ToString();
                }

                if (string.IsNullOrWhiteSpace(symbolType))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                if (valuesDict.ContainsKey(SymbolNameProperty))
                {
                    symbolDescriptor = valuesDict[SymbolNameProperty].ToString();
                }

                // These two literals are mapped to display names with case-sensitive comparison.
                // The default-element-type setter, by contrast, ignores case and also accepts
                // "COGO Point" and "Block Reference".
                if (symbolType == "AECC_COGO_POINT")
                {
                    symbolType = AfaPointSymbolTypeEnum.CogoPoint.DisplayName;
                }

                if (symbolType == "INSERT")
                {
                    symbolType = AfaPointSymbolTypeEnum.Insert.DisplayName;
                }

                // After mapping, the type must be a supported point symbol type. A null result
                // from CreatePointSymbol is then reported as a missing block name.
                if (!AfaFeatureLayerSymbol.IsSupportedSymbolType(symbolType, GeometryType.Point))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_IncorrectArgumentGeneric);
                }

                var symbol = AfaFeatureLayerSymbol.CreatePointSymbol(Active.AfaDoc, symbolType, symbolDescriptor);
                if (symbol == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_BlockNameNotExist);
                }

                // All object ids of the set are passed with the new symbol to
                // ReplacePointFeaturesWithNewSymbol, and T is returned when that call does not
                // throw.
                var ids = selectionSet.GetObjectIds();
                EntityUtilities.ReplacePointFeaturesWithNewSymbol(Active.AfaDoc, ids, symbol);
                return new ResultBuffer().AddLispT();
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Set the the default type of element that is placed for a feature layer.
        /// </summary>
        /// <param name="rb">Name the of the feature layer.</param>
        /// <returns>Properties of the assigned symbol or Null</returns>
        [LispFunction("esri_featureLayer_setDefaultElementType")]
        public static object FeatureLayerSetSymbol(ResultBuffer rb)
        {
            ////(esri_featureLayer_setDefaultElementType "Settlement")
            ////(esri_featureLayer_setDefaultElementType "Settlement" '("Type" Insert "Description" "DsemMarker24"))
            ////(esri_featureLayer_setDefaultElementType "Settlement" '("Subtype" Major "Type" CogoPoint "Description" "Rootfor"))
            ////(esri_featurelayer_setdefaultelementtype "MEASURE_DEMO_1" '("Type" AeceCogoPoint "Description" " ARROW_BLUE (GEODETIC)"))
            ////(esri_featurelayer_setdefaultelementtype "MEASURE_DEMO_1" '("Type" "Block Reference" "Description" "Rootfor"))

            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // The layer name is the first argument; a nil or blank value gives the empty-name
                // error.
                var name = rb.GetArgAt(nameParamIndex).Value?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_EmptyName);
                }

                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // Only point layers carry a default element type here, so other geometries are
                // rejected before the options are read.
                if (layer.GeometryType != GeometryType.Point)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_UnsupportedGeometryType);
                }

                // Options come as a keyed list. Subtype picks the sublayer, and a named subtype
                // that does not exist is an error rather than a fallback to the layer.
                var valuesDict = rb.ToDictionary();
                var subtype = string.Empty;
                if (valuesDict.ContainsKey("Subtype"))
                {
                    subtype = valuesDict["Subtype"].ToString();
                }

                if (!string.IsNullOrWhiteSpace(subtype) && layer.GetSubLayer(subtype) == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_MissingSubtype);
                }

                // When GetSubLayer yields nothing, the layer itself is the schema. Type and
                // Description start from the schema's current symbol, so a call that sets only one
                // of them keeps the other. For example, giving only Description "Rootfor" keeps
                // the current type and changes just the descriptor.
                var schema = layer.GetSubLayer(subtype) as IFeatureSchema ?? layer;
                var symbolDescriptor = schema.Symbol.SymbolDescriptor;
                var symbolType = schema.Symbol.SymbolType;
                if (valuesDict.ContainsKey(SymbolTypeProperty))
                {
                    symbolType = valuesDict[SymbolTypeProperty].ToString();
                }

                if (valuesDict.ContainsKey(SymbolNameProperty))
                {
                    symbolDescriptor = valuesDict[SymbolNameProperty].ToString();
                }

                // Aliases are compared ignoring case: "AECC_COGO_POINT" and "COGO Point" become
                // the CogoPoint display name, and "Block Reference" and "INSERT" become the Insert
                // display name. Any other text is passed on unchanged.
                if (string.Equals(symbolType, "AECC_COGO_POINT", StringComparison.InvariantCultureIgnoreCase) || string.Equals(symbolType, "COGO Point", StringComparison.InvariantCultureIgnoreCase))
                {
                    symbolType = AfaPointSymbolTypeEnum.CogoPoint.DisplayName;
                }

                if (
                    string.Equals(symbolType, "Block Reference", StringComparison.InvariantCultureIgnoreCase)
                    || string.Equals(symbolType, "INSERT", StringComparison.InvariantCultureIgnoreCase)
                    )
                {
                    // older version was "INSERT", new is "Block Reference"
                    symbolType = AfaPointSymbolTypeEnum.Insert.DisplayName;
                }

                // The candidate symbol is built only to validate the type and descriptor and is
                // not stored. The schema changes only after this check succeeds, so a rejected
                // call leaves the existing symbol intact.
                var symbol = AfaFeatureLayerSymbol.CreatePointSymbol(Active.AfaDoc, symbolType, symbolDescriptor, schema); // test to see if incoming symbol is valid
                if (symbol == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_IncorrectArgumentGeneric);
                }

                // Descriptor and type are written directly onto the schema's symbol, and the
                // returned list is built from that same object.
                schema.Symbol.SymbolDescriptor = symbolDescriptor;
                schema.Symbol.SymbolType = symbolType;
                return CreateSymbolReturnValue(schema.Symbol);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Build the list describing a symbol: its type and, when set, its description.
        /// </summary>
        /// <param name="symbol">The symbol to describe.</param>
        /// <returns>The symbol properties as a result buffer.</returns>
        private static ResultBuffer CreateSymbolReturnValue(IFeatureLayerSymbol symbol)
        {
            // Both the setter and the getter return through this method, so they reply with the
            // same shape. The list always starts with the Type pair, and the Description pair is
            // left out when the descriptor is blank, so callers must accept a one-pair list.
            var returnSymbol = new ResultBuffer().AddLispListBegin().AddLispKeyedValue(SymbolTypeProperty, symbol.SymbolType);
            if (!string.IsNullOrWhiteSpace(symbol.SymbolDescriptor))
            {
                returnSymbol.AddLispKeyedValue(SymbolNameProperty, symbol.SymbolDescriptor);
            }

            return returnSymbol.AddLispListEnd();
        }

        /// <summary>
        /// Get the symbol for the feature layer or sub-type.
        /// </summary>
        /// <param name="rb">Name of the feature layer and sub-type (optional)</param>
        /// <returns>The symbol set for the feature layer.</returns>
        [LispFunction("esri_featureLayer_getDefaultElementType")]
        public static object FeatureLayerGetSymbol(ResultBuffer rb)
        {
            // (esri_featureLayer_getDefaultElementType "Settlement")
            // (esri_featureLayer_getDefaultElementType "Settlement" "Major")
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var name = rb.GetArgAt(nameParamIndex).Value?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_EmptyName);
                }

                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                var subtype = string.Empty;
                // Here the subtype is the positional second argument, whereas the setter reads it
                // from the keyed Subtype option. A nil value becomes null and is treated as no
                // subtype.
                if (rb.AsArray().Length > 1)
                {
                    subtype = rb.GetArgAt(1).Value?.ToString();
                }

                if (!string.IsNullOrWhiteSpace(subtype) && layer.GetSubLayer(subtype) == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_MissingSubtype);
                }

                // The subtype check runs before the geometry check, so an unknown subtype on a
                // non-point layer reports the missing-subtype error.
                if (layer.GeometryType != GeometryType.Point)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_UnsupportedGeometryType);
                }

                // Without a matching sublayer, the layer's own symbol is described.
                var schema = (layer.GetSubLayer(subtype) as IFeatureSchema) ?? layer;
                return CreateSymbolReturnValue(schema.Symbol);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// get the feature layer by name
        /// </summary>
        /// <param name="rb">feature layer name</param>
        /// <returns>feature layer.</returns>
        [LispFunction("esri_featurelayer_get")]
        [LispFunction("esri_featureclass_get")]
        public static object GetFeatureClass(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // The as-cast turns a non-text first argument into null, which then reports a
                // missing argument instead of throwing.
                var name = rb.GetArgAt(nameParamIndex).Value as string;
                if (string.IsNullOrWhiteSpace(name))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // Returns a keyed list of the handle, the geometry type name, the subtype field
                // name (empty when the layer has no subtype field), and Web or Document according
                // to IsWebFeatureLayer.
                return new ResultBuffer()
                    .AddLispListBegin()
                    .AddLispKeyedValue("NAME", layer.Handle)
                    .AddLispKeyedValue("GEOMTYPE", layer.GeometryType.ToString())
                    .AddLispKeyedValue("TYPEFIELD", layer.SubtypeField?.FieldName ?? string.Empty)
                    .AddLispKeyedValue("FLTYPE", layer.IsWebFeatureLayer ? "Web" : "Document")
                    .AddLispListEnd();
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Get the feature layer filter.
        /// </summary>
        /// <param name="rb">Feature layer name, optional subtype name.</param>
        /// <returns>The nil or the active area filter as a result buffer.</returns>
        [LispFunction("esri_docFeatureLayer_getquery")]
        [LispFunction("esri_featureclass_getquery")]
        [LispFunction("esri_featurelayer_getquery")]
        public static object GetFeatureLayerQueryFunction(ResultBuffer rb)
        {
            //(esri_docFeatureLayer_getquery <featureLayerName>
            //(esri_docFeatureLayer_getquery <featureLayerName> <subtypeName>
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var featureLayerName = rb.GetArgAt(nameParamIndex).Value as string;
                if (string.IsNullOrEmpty(featureLayerName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var layer = Active.Map.GetFeatureLayer(featureLayerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // With only the layer name, the layer's own filter is returned. Its
                // FilterExpression must be a ConditionBase; any other type makes the cast throw,
                // and the catch reports that.
                if (rb.AsArray().Length < 2)
                {
                    return ((ConditionBase)layer.FilterExpression).ToResultBuffer();
                }
                else
                {
                    // The subtype name is compared case-insensitively, both in the ContainsSubtype
                    // check and in the sublayer search.
                    var subtypeName = new InsensitiveComparisonString(rb.GetArgAt(1).Value.ToString());
                    if (!layer.ContainsSubtype(subtypeName))
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_SubtypeNotFound);
                    }
                    else
                    {
                        // Only document subtype layers are accepted. A match of any other subtype
                        // class fails the as-cast and is reported as layer-not-found even though
                        // ContainsSubtype succeeded.
                        var subtypeLayer = layer.SubLayers.FirstOrDefault(sl => subtypeName.Equals(sl.Name)) as AfcDocumentSubtypeLayer;
                        return subtypeLayer != null ? ((ConditionBase)((AfcSubtypeLayer)subtypeLayer).FilterExpression).ToResultBuffer()
                                                      : new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                    }
                }
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Remove the web or document feature layer.
        /// </summary>
        /// <param name="rb">Name of the feature layer to remove.</param>
        [LispFunction("esri_featurelayer_remove")]
        public static object RemoveFeatureLayer(ResultBuffer rb)
        {
            try
            {
                // retVal is used only on the path where the layer is neither a document nor a web
                // feature layer.
                var retVal = new ResultBuffer();
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var featureLayerName = rb.GetArgAt(nameParamIndex).Value as string;
                if (string.IsNullOrWhiteSpace(featureLayerName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var layer = Active.Map.GetFeatureLayer(featureLayerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // Document layers are deleted from the document directly. The deletion's return
                // value is not checked, so T follows any call that does not throw.
                if (layer is AfcDocumentFeatureLayer documentLayer)
                {
                    Active.AfaDoc.DeleteDocumentFeatureLayer(documentLayer);
                    return new ResultBuffer().AddLispT();
                }

                if (!(layer is AfcWebFeatureLayer webFeatureLayer))
                {
                    return retVal.AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // Web layers go through the feature layer service as a one-element list, with the
                // final false argument passed unchanged to RemoveFeatureLayer.
                AfaFeatureLayerService.Instance.RemoveFeatureLayer(Active.AfaDoc, new List<AfcFeatureLayer>() { webFeatureLayer }, false);
                return new ResultBuffer().AddLispT();
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Remove document feature layers by name
        /// </summary>
        /// <param name="rb">Comma separated feature layer names</param>
        /// <returns>True or Nil</returns>
        [LispFunction("esri_docFeatureLayer_remove")]
        [LispFunction("esri_featureclass_remove")]
        public static object RemoveFeatureLayerFunction(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // Despite its variable name, the argument holds a comma separated list of layer
                // names. The pieces are not trimmed, so "A, B" looks up " B" with its leading
                // space.
                var subtypeNames = rb.GetArgAt(nameParamIndex).Value as string;
                if (string.IsNullOrEmpty(subtypeNames))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // Each piece is resolved as a document layer and passed to
                // DeleteDocumentFeatureLayer, null included. Aggregate enumerates the lazy query,
                // so the deletions happen there, and the fold ORs in whether each deletion
                // returned a non-null value. The result is T when at least one deletion returned a
                // value; for example, "A,Missing" yields T if deleting A did.
                var result = subtypeNames.Split(',')
                                         .Select(name => Active.Map.GetDocumentFeatureLayer(name) as AfcDocumentFeatureLayer)
                                         .Select(featureClass => Active.AfaDoc.DeleteDocumentFeatureLayer(featureClass)).Aggregate(false, (current, deletedLayer) => current | deletedLayer != null);
                return result ? new ResultBuffer().AddReturnBool(true) : new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Rename a feature layer
        /// If the name is not available, a new name is created and returned
        /// </summary>
        /// <param name="rb">old name, new name</param>
        /// <returns>The new name or an error message</returns>
        [LispFunction("esri_docFeatureLayer_rename")]
        public static object RenameFeatureLayerFunction(ResultBuffer rb)
        {
            try
            {
                if (rb == null || rb.AsArray().Length < 2)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // The old name is matched case-insensitively against the Name of document feature
                // layers only, so layers outside that collection are not renamed here.
                var oldName = new InsensitiveComparisonString(rb.GetArgAt(nameParamIndex).Value.ToString());
                var featureClass = Active.Map.DocumentFeatureLayers.FirstOrDefault(fl => Equals(fl.Name, oldName));
                if (featureClass == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                var newName = new InsensitiveComparisonString(rb.GetArgAt(1).Value.ToString());
                if (string.IsNullOrWhiteSpace(newName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // A new name equal to the current one ignoring case is applied as given, which
                // lets a call change only the letter case; for example, renaming "points" to
                // "Points" yields "Points". Any other name goes through
                // GenerateUniqueFeatureLayerName, so the returned name can differ from the
                // requested one.
                featureClass.Name = Equals(featureClass.Name, newName) ? newName : Active.Map.GenerateUniqueFeatureLayerName(newName);
                return new ResultBuffer().AddLispString(featureClass.Name);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Update the query expression for a feature layer or subtype.
        /// </summary>
        /// <param name="rb">The result buffer containing the feature layer or subtype query expression.</param>
        /// <returns>True or Null.</returns>
        [LispFunction("esri_docFeatureLayer_setquery")]
        [LispFunction("esri_featureclass_setquery")]
        public static object SetFeatureLayerQueryFunction(ResultBuffer rb)
        {
            // (esri_docFeatureLayer_setquery "Points" '("AND" ("FOREST_STAND_ID" "=" "60800Plot_1")))
            try
            {
                // (esri_docFeatureLayer_setquery layer '("AND" ("FOREST_STAND_ID" "=" "60800Plot_1")))
                // (esri_docFeatureLayer_setquery layer nil)
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // At least the layer name and one more value are required, and the name must be a
                // non-empty string.
                var typedValues = rb.AsArray();
                if (typedValues.Length < 2)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // The array is viewed as an IEnumerable so that a single enumerator walks the
                // tokens, with the inner loop advancing the same enumerator as the outer one.
                var argsEnumerable = (IEnumerable<TypedValue>)typedValues;
                if (!(typedValues.FirstOrDefault().Value is string featureLayerName) || string.IsNullOrEmpty(featureLayerName))
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_NoFeatureLayerSpecified);
                }

                var result = Active.Map.GetDocumentFeatureLayer(featureLayerName);
                if (result == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_DocumentFeatureLayerNotFound);
                }

                // Only the first list in the arguments is turned into a filter; the break after
                // assigning it ignores any later lists. If no list begin appears, for example when
                // nil is passed, nothing is assigned, the layer keeps its current filter, and T is
                // still returned.
                using (var enumerator = argsEnumerable.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        // type code 5016 start or position list
                        if (enumerator.Current.TypeCode != (int)LispDataType.ListBegin)
                        {
                            continue;
                        }

                        // handle AndCondition
                        var andCondition = new AndCondition();
                        // Each (group-code . value) pair up to the list end becomes one equality
                        // condition, keyed by the group code as text and holding the value. Nested
                        // lists are not treated as sub-conditions, and other elements are skipped.
                        var pair = new List<TypedValue>();
                        // The inner loop stops at the first list end it meets. Example: '(("NAME"
                        // . "A")) arrives as list begin, list begin, "NAME", "A", dotted-pair end,
                        // list end. The second list begin clears the pair, the two texts are
                        // collected, the dotted-pair end adds the condition NAME = A, and the list
                        // end stops the loop.
                        while (enumerator.MoveNext() && enumerator.Current.TypeCode != (int)LispDataType.ListEnd) //// Code 5017 is endOfList
                        {
                            var paramPair = enumerator.Current;
                            if (paramPair.TypeCode == (int)LispDataType.ListBegin)
                            {
                                pair.Clear();
                            }
                            else if (paramPair.TypeCode != (int)LispDataType.DottedPair) //// Code 5018 closes a dotted pair
                            {
                                pair.Add(paramPair);
                            }
                            else
                            {
                                // The condition takes the first two values collected since the
                                // last list begin as field and value, always with an equality
                                // comparison. The pair is not cleared afterwards, so each
                                // following pair relies on its own list begin to reset it.
                                var addCondition = new ArcGISForCad.Common.FeatureLayer.Condition.Condition(pair[0].Value.ToString(), ((object)pair[1].Value).ToString(), Comparison.Equal);
                                andCondition.AddCondition(addCondition);
                            }
                        }

                        // The AND condition replaces the document layer's filter even when it
                        // holds no conditions.
                        result.FilterExpression = andCondition;
                        break;
                    }
                }

                return new ResultBuffer().AddLispT();
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// For debug only - not documented.
        /// </summary>
        /// <param name="rb"></param>
        /// <returns></returns>
        [LispFunction("esri_FeatureLayer_removeDrawingInfo")]
        public static object InternalRemoveEditTemplate(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var argList = rb.AsArray();
                if (!argList.Any())
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var name = argList[0].Value.ToString();
                if (string.IsNullOrEmpty(name))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // A layer without drawing info gets an error reply and is left untouched.
                if (layer.SourceDrawingInfo == null)
                {
                    return new ResultBuffer().AddLispErr("No drawing info found");
                }

                // The drawing info's text is captured before the property is cleared, so the
                // returned message reports what was removed.
                var returnValue = layer.SourceDrawingInfo?.ToString();
                layer.SourceDrawingInfo = null;
                return new ResultBuffer().AddLispString("Removed " + returnValue);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// For debug only - not documented.
        /// </summary>
        /// <param name="rb"></param>
        /// <returns></returns>
        [LispFunction("esri_testsymbol")]
        public static object FeatureLayerTestReportSymbol(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var argArray = rb.AsArray();
                var name = argArray[0].Value.ToString();

                // The sublayer name is the optional second argument; blank or absent means the
                // layer itself.
                var sublayerName = string.Empty;
                if (argArray.Length > 1)
                {
                    sublayerName = argArray[1].Value.ToString();
                }

                if (string.IsNullOrWhiteSpace(name))
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_EmptyName);
                }

                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                if (!string.IsNullOrWhiteSpace(sublayerName) && layer.GetSubLayer(sublayerName) == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_MissingSubtype);
                }

                // A named sublayer that exists becomes the schema; otherwise the layer is used.
                var schema = (layer.GetSubLayer(sublayerName) as IFeatureSchema) ?? layer;

                // The assigned symbol always comes from the layer itself, even when a sublayer was
                // named, while the usable symbol is resolved from the chosen schema by
                // GetUsableSymbol.
                var assignedSymbol = layer.Symbol;
                var usableSymbol = AfaFeatureLayerSymbol.GetUsableSymbol(Active.AfaDoc, schema);

                // Each entry joins layer name, symbol type and descriptor with " :  ". A null
                // usable symbol is reported under the UsableSymbol key as "<Null>"; otherwise the
                // text goes under Usable.
                var retVal = new ResultBuffer().AddLispListBegin();
                var assigned = assignedSymbol.LayerName + " :  " + assignedSymbol.SymbolType + " :  " + assignedSymbol.SymbolDescriptor;
                retVal.AddLispKeyedValue("Assigned", assigned);

                if (usableSymbol == null)
                {
                    retVal.AddLispKeyedValue("UsableSymbol", "<Null>");
                }
                else
                {
                    var usable = usableSymbol.LayerName + " :  " + usableSymbol.SymbolType + " :  " + usableSymbol.SymbolDescriptor;
                    retVal.AddLispKeyedValue("Usable", usable);
                }

                retVal.AddLispListEnd();
                return retVal;
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// For debug only - not documented.
        /// </summary>
        /// <param name="rb"></param>
        /// <returns></returns>
        [LispFunction("esri_FeatureLayer_dumpDrawingInfo")]
        public static object TestDumpDrawingInfo(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var typedValues = rb.AsArray();
                if (!typedValues.Any())
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var featureLayerName = typedValues[0].Value.ToString();
                if (string.IsNullOrEmpty(featureLayerName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var layer = Active.Map.GetFeatureLayer(featureLayerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // The drawing info is returned as text without changing the layer; a null or
                // whitespace result is reported as an error.
                var returnValue = layer.SourceDrawingInfo?.ToString();
                return string.IsNullOrWhiteSpace(returnValue) ? new ResultBuffer().AddLispErr("No drawing info found") : new ResultBuffer().AddLispString(returnValue);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Option keys read from the trailing option list of the elevation function.
        /// </summary>
        private const string FieldUnitsKey = "fieldUnits";
        /// <summary>
        /// When both keys are supplied, zFactor is used and fieldUnits is ignored.
        /// </summary>
        private const string FactorKey = "zFactor";
        private const string SelectionSetKey = "selectionSet";
        /// <summary>
        /// Position of the layer name in each argument list read through GetArgAt.
        /// </summary>
        private const int nameParamIndex = 0;
        /// <summary>
        /// These keys are used both to read symbol options and to build the list returned by
        /// CreateSymbolReturnValue, so changing them changes input and output alike.
        /// </summary>
        private const string SymbolTypeProperty = "Type";
        private const string SymbolNameProperty = "Description";
    }
}
