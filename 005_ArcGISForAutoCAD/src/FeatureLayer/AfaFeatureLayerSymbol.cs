#nullable enable
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Document;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace ArcGISForAutoCAD.FeatureLayer;

/// <summary>
/// Supports additional properties needed to deterimine how a symbol should be
/// made and connected to its corresponding feature schema.
/// </summary>
internal class AfaFeatureLayerSymbol : AfcFeatureLayerSymbol
{
    ObjectId _layerObjectId;
    AfaSymbolTypeEnum _symbolType;

    public AfaFeatureLayerSymbol() : base(string.Empty)
    {
        _layerObjectId = ObjectId.Null;
        _symbolType = AfaSymbolTypeEnum.Automatic;
    }

    public AfaSymbolTypeEnum AfaSymbolType
    {
        get => _symbolType;
        set
        {
            _symbolType = value;
            // The display name is kept in step with the enum so the string-based base property
            // always matches.
            SymbolType = _symbolType.DisplayName;
        }
    }

    public ObjectId LayerObjectId
    {
        get => _layerObjectId;
        // Null or invalid ids are ignored, so a failed layer lookup keeps the previous id rather
        // than clearing it.
        set { if (value.IsGood()) _layerObjectId = value; }
    }

    public ObjectId SymbolObjectId { get; set; }

    internal bool MakeLayerCurrent(AfaDocument afaDoc)
    {
        // Without a valid layer id there is nothing to make current.
        if (!LayerObjectId.IsGood())
            return false;

        // The document must be locked before its database is changed.
        using (var documentLock = afaDoc.AcadDocument.LockDocument())
        {
            if (!afaDoc.AcadDocument.Database.MakeLayerCurrent(LayerObjectId))
                return false;
        }

        return true;
    }

    public static bool AssignSymbolType(AfaDocument afaDoc, IFeatureSchema featureSchema, string symbolType, string symbolDescriptor)
    {
        if (featureSchema == null)
            return false;

        if (!IsSupportedSymbolType(symbolType, featureSchema.GeometryType))
            return false;

        featureSchema.Symbol.SymbolType = symbolType;
        featureSchema.Symbol.SymbolDescriptor = symbolDescriptor;

        // Only a CogoPoint symbol needs a point group; its descriptor is the group's description
        // prefix.
        if ((string)featureSchema.Symbol.SymbolType == AfaPointSymbolTypeEnum.CogoPoint.DisplayName)
            CreateUniquePointGroup(afaDoc, featureSchema.Name, symbolDescriptor);

        return true;
    }

    internal static void CreateUniquePointGroup(AfaDocument afaDoc, InsensitiveComparisonString featureSchemaName, string symbolDescriptor)
    {
        using (var documentLock = afaDoc.AcadDocument.LockDocument())
        {
            using (Transaction tr = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // A point group whose description prefix is already this descriptor already
                    // collects these points, so no second group is made.
                    if (afaDoc.CivilDocument.FindPointGroupByDescriptionPrefix(symbolDescriptor, tr) != ObjectId.Null)
                        return;

                    // if a point group exists with the same name, try numbered names
                    var featureLayerName = featureSchemaName;
                    // A name that is taken gets a numeric suffix, trying Name1, Name2 and so on up
                    // to Name100. If all of these are taken, no group is created.
                    if (afaDoc.CivilDocument.FindPointGroupByName(featureLayerName, tr) != ObjectId.Null)
                    {
                        int pgCount = 1;
                        do
                        {
                            if (pgCount > 100)
                                return;

                            featureLayerName = $"{(string)featureSchemaName}{pgCount}";
                            pgCount++;
                        }
                        while (afaDoc.CivilDocument.FindPointGroupByName(featureLayerName, tr) != ObjectId.Null);
                    }

                    afaDoc.CivilDocument.CreatePointGroup(featureLayerName, symbolDescriptor, tr);
                }
                catch (Exception ex)
                {
                    ex.LogDebug();
                }
                finally
                {
                    // The transaction is committed even after a failure or an early return, so any
                    // partial work stays in the database.
                    tr.Commit();
                }
            }
        }
    }

    /// <summary>
    /// Creates a CogoPoint symbol for a point feature layer.
    /// Retrieves the current layer name and checks if a layer with that name exists in the drawing.
    /// If such a layer exists, the symbol is attached to it; otherwise, no layer is associated.
    /// Sets the default symbol type to CogoPoint and leaves the descriptor empty.
    /// </summary>
    /// <param name="afaDoc">The AutoCAD document to operate on.</param>
    /// <returns>
    /// An <see cref="AfaFeatureLayerSymbol"/> configured for CogoPoint rendering.
    /// </returns>
    internal static AfaFeatureLayerSymbol CreateDefaultPointSymbol(AfaDocument afaDoc)
    {
        var curLayerName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER").ToString()!;
        // An ESRI_ current layer is not used for new symbols; layer "0" is used instead.
        var layerName = curLayerName.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase) ? "0" : curLayerName;
        ObjectId layerId = afaDoc.AcadDocument.Database.FindLayer(layerName);

        // CogoPoint with no point group -- makes a point with this symbol
        return new AfaFeatureLayerSymbol()
        {
            LayerName = layerName,
            LayerObjectId = layerId,
            SymbolType = AfaPointSymbolTypeEnum.CogoPoint.DisplayName,
            AfaSymbolType = AfaPointSymbolTypeEnum.CogoPoint,
            SymbolDescriptor = string.Empty
        };
    }

    /// <summary>
    /// Creates an AutoCAD symbol object for a point feature layer, using the specified type and descriptor.
    /// Attempts to resolve the layer based on the FeatureSchema's LayerName property; falls back to CLAYER, or layer "0" when CLAYER is an ESRI_ layer.
    /// Uses the CAD layer name to search for an associated CAD layer object. Returns null if no valid symbol can be created.
    /// </summary>
    /// <param name="afaDoc">The AfaDocument instance representing the AutoCAD drawing.</param>
    /// <param name="symbolType">The friendly name of the desired symbol type (e.g., "Point", "CogoPoint").</param>
    /// <param name="symbolDescriptor">A string that provides additional information about the point symbol (e.g., point symbol name).</param>
    /// <param name="featureSchema">The point feature layer schema.</param>
    /// <returns>
    /// An instance of <see cref="AfaFeatureLayerSymbol"/> configured with the appropriate CAD layer and symbol,
    /// or null if the point symbol type is not supported.
    /// </returns>
    internal static AfaFeatureLayerSymbol? CreatePointSymbol(AfaDocument afaDoc, InsensitiveComparisonString symbolType,
        InsensitiveComparisonString symbolDescriptor, IFeatureSchema? featureSchema = null)
    {
        // A default option for point features -- CogoPoint with no point group
        if ((string)symbolType == AfaSymbolTypeEnum.Automatic.DisplayName)
            return CreateDefaultPointSymbol(afaDoc);

        var curLayerName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER").ToString()!;
        // The schema's own layer name wins over the current layer when it is set.
        string layerName = curLayerName.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase) ? "0" : curLayerName;
        if ((featureSchema != null) && !string.IsNullOrWhiteSpace(featureSchema.Symbol.LayerName))
            layerName = featureSchema.Symbol.LayerName;

        ObjectId layerId = afaDoc.AcadDocument.Database.FindLayer(layerName);

        if (symbolType.Equals(AfaPointSymbolTypeEnum.Point.DisplayName))
        {
            return new()
            {
                LayerName = layerName,
                LayerObjectId = layerId,
                SymbolType = AfaPointSymbolTypeEnum.Point.DisplayName,
                AfaSymbolType = AfaPointSymbolTypeEnum.Point
            };
        }

        if (symbolType.Equals(AfaPointSymbolTypeEnum.CogoPoint.DisplayName))
        {
            ObjectId symbolId = FindMatchingPointStyle(afaDoc, layerName, featureSchema?.Name);
            return new()
            {
                LayerName = layerName,
                LayerObjectId = layerId,
                AfaSymbolType = AfaPointSymbolTypeEnum.CogoPoint,
                SymbolType = AfaPointSymbolTypeEnum.CogoPoint.DisplayName,
                SymbolDescriptor = symbolDescriptor,
                SymbolObjectId = symbolId
            };
        }

        if (symbolType.Equals(AfaPointSymbolTypeEnum.Insert.DisplayName))
        {
            ObjectId symbolId = afaDoc.AcadDocument.Database.GetBlockTableRecordId(symbolDescriptor);
            if (symbolId.IsGood())
            {
                return new()
                {
                    LayerName = layerName,
                    LayerObjectId = layerId,
                    SymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName,
                    AfaSymbolType = AfaPointSymbolTypeEnum.Insert,
                    SymbolDescriptor = symbolDescriptor,
                    SymbolObjectId = symbolId
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the passed featureschema to create a new AfaFeatureLayerSymbol.
    /// </summary>
    internal static AfaFeatureLayerSymbol? GetUsableSymbol(AfcDocument afcDocument, IFeatureSchema featureSchema)
    {
        if (afcDocument is not AfaDocument afaDoc)
            return null;

        InsensitiveComparisonString layerName = GetLayerNameFromQuery(featureSchema);
        if (string.IsNullOrWhiteSpace(layerName))
            return null;

        ObjectId layerId = afaDoc.AcadDocument.Database.FindLayer(layerName);
        if (layerId.IsNull)
            return null;

        if (featureSchema.GeometryType != GeometryType.Point)
        {
            return new AfaFeatureLayerSymbol()
            {
                LayerName = layerName,
                LayerObjectId = layerId,
                AfaSymbolType = AfaSymbolTypeEnum.Automatic
            };
        }

        if ((string)featureSchema.Symbol.SymbolType == AfaPointSymbolTypeEnum.Point.DisplayName)
        {
            return new()
            {
                LayerName = layerName,
                LayerObjectId = layerId,
                SymbolType = AfaPointSymbolTypeEnum.Point.DisplayName,
                AfaSymbolType = AfaPointSymbolTypeEnum.Point
            };
        }

        if ((string)featureSchema.Symbol.SymbolType == AfaPointSymbolTypeEnum.CogoPoint.DisplayName)
        {
            ObjectId symbolId = FindMatchingPointStyle(afaDoc, layerName, featureSchema.Name);
            return new()
            {
                LayerName = layerName,
                LayerObjectId = layerId,
                SymbolType = AfaPointSymbolTypeEnum.CogoPoint.DisplayName,
                SymbolDescriptor = featureSchema.Symbol.SymbolDescriptor,
                AfaSymbolType = AfaPointSymbolTypeEnum.CogoPoint,
                SymbolObjectId = symbolId
            };
        }

        if ((string)featureSchema.Symbol.SymbolType == AfaPointSymbolTypeEnum.Insert.DisplayName)
        {
            ObjectId symbolId = afaDoc.AcadDocument.Database.GetBlockTableRecordId(featureSchema.Symbol.SymbolDescriptor);
            if (symbolId.IsGood())
            {
                return new()
                {
                    LayerName = layerName,
                    LayerObjectId = layerId,
                    SymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName,
                    SymbolDescriptor = featureSchema.Symbol.SymbolDescriptor,
                    SymbolObjectId = symbolId,
                    AfaSymbolType = AfaPointSymbolTypeEnum.Insert
                };
            }
        }

        // With no explicit symbol type that resolves, a block named after the CAD layer is tried
        // first and then a block named after the schema. Either one makes the symbol an Insert.
        string symbolDescriptor = string.Empty;
        ObjectId symbolObjectId = afaDoc.AcadDocument.Database.GetBlockTableRecordId(layerName);
        if (symbolObjectId.IsGood())
        {
            symbolDescriptor = layerName;
        }
        else
        {
            symbolObjectId = afaDoc.AcadDocument.Database.GetBlockTableRecordId(featureSchema.Name);
            if (symbolObjectId.IsGood())
                symbolDescriptor = featureSchema.Name;
        }

        if (symbolObjectId.IsGood())
        {
            return new()
            {
                LayerName = layerName,
                LayerObjectId = layerId,
                SymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName,
                SymbolDescriptor = symbolDescriptor,
                SymbolObjectId = symbolObjectId,
                AfaSymbolType = AfaPointSymbolTypeEnum.Insert
            };
        }        

        // No block matches the point feature schema -- look up a matching point style
        symbolObjectId = FindMatchingPointStyle(afaDoc, layerName, featureSchema.Name);

        // For a subtype schema, see if its parent schema has a usable symbol
        if (featureSchema is AfcSubtypeLayer afcSubtypeLayer)
        {
            // This recursion ends because the parent is not a subtype. If the parent's filter
            // gives no layer, the result is null and the raw CogoPoint symbol below is used.
            AfaFeatureLayerSymbol? bestSymbol = GetUsableSymbol(afcDocument, (afcSubtypeLayer.Parent as AfcFeatureLayer)!);
            if (bestSymbol != null)
            {
                bestSymbol.LayerName = layerName;
                bestSymbol.LayerObjectId = layerId;
                if (symbolObjectId.IsGood())
                    bestSymbol.SymbolObjectId = symbolObjectId;

                return bestSymbol;
            }
        }

        // Return a raw Cogo Point symbol for the point schema
        return new AfaFeatureLayerSymbol()
        {
            LayerName = layerName,
            LayerObjectId = layerId,
            SymbolType = AfaPointSymbolTypeEnum.CogoPoint.DisplayName,
            SymbolDescriptor = featureSchema.Name,
            AfaSymbolType = AfaPointSymbolTypeEnum.CogoPoint,
            SymbolObjectId = symbolObjectId
        };
    }

    /// <summary>
    /// Confirm that the specified layer exists in the drawing database. Create it before returning if necessary.
    /// </summary>
    internal static bool ConfirmLayerExists(Database db, InsensitiveComparisonString layerName, Color? webColor = null)
    {
        if ((db == null) || string.IsNullOrWhiteSpace(layerName))
            return false;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            try
            {
                // Check for an existing layer
                var layer = db.GetLayer(layerName, tr);
                if (layer != null)
                    return true;

                // Create the layer
                Autodesk.AutoCAD.Colors.Color? layerColor = webColor == null ? null : GenerateColor((Color)webColor);
                // If creation does not return a good id, the layer is reported as missing.
                if (db.CreateAutoCadLayer(layerName, layerColor).IsGood())
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                ex.LogDebug();
                return false;
            }
            finally
            {
                // The commit also runs on the early returns, so a newly created layer is kept.
                tr.Commit();
            }
        }

        return true;
    }

    /// <summary>
    /// Check the desired symbol type against the geometry type to determine if it is supported.
    /// </summary>
    internal static bool IsSupportedSymbolType(InsensitiveComparisonString symbolTypeName, GeometryType geomType)
    {
        switch (geomType)
        {
            case GeometryType.Point:
                // Matching uses the case-insensitive Equals of the display names.
                return Enumeration.GetAll<AfaPointSymbolTypeEnum>().Select(e => e.DisplayName)
                    .FirstOrDefault(symbolTypeName.Equals) != null;
            case GeometryType.Polyline:
            case GeometryType.Multiline:
                return Enumeration.GetAll<AfaLineSymbolTypeEnum>().Select(e => e.DisplayName)
                    .FirstOrDefault(symbolTypeName.Equals) != null;
            default:
                return false;
        }
    }

    /// <summary>
    /// Confirm the database contains the layer specified in the symbol. Try to repair it if not.
    /// </summary>
    internal static bool RepairSymbolLayer(AfaDocument afaDoc, IFeatureSchema featureSchema, Color? webColor = null)
    {
        // Check the schema storage for the layer
        InsensitiveComparisonString layerName = GetLayerNameFromQuery(featureSchema);
        if (string.IsNullOrWhiteSpace(layerName))
            return false;

        // The schema is updated only after the layer is known to exist or has been created.
        if (false == ConfirmLayerExists(afaDoc.AcadDocument.Database, layerName, webColor))
            return false;

        // Update the schema if necessary
        if (!layerName.Equals((string)featureSchema.Symbol.LayerName))
            featureSchema.Symbol.LayerName = layerName;

        return true;
    }

    /// <summary>
    /// Read the CAD layer name from the layer condition of the schema's filter expression.
    /// Returns an empty name if the filter does not name a single layer.
    /// </summary>
    internal static InsensitiveComparisonString GetLayerNameFromQuery(IFeatureSchema featureSchema)
    {
        CompositeCondition filter = featureSchema.FilterExpression;
        // More than one condition means the filter is not a plain layer match, so no single layer
        // name can be read from it.
        if (filter.Conditions.Count > 1)
            return string.Empty;

        Condition? layerCondition = filter.Conditions.OfType<Condition>().FirstOrDefault(x => (string)x.Source == "8");
        if (layerCondition?.TargetValue == null)
            return string.Empty;

        // The "8" source is the DXF group code for an entity's layer, so this condition is the one
        // naming the CAD layer.
        string layerName = (string)layerCondition.TargetValue;
        // Backquotes escape wildcard characters in AutoCAD layer patterns; stripping them turns an
        // escaped name back into a literal one. A single-character name is left alone so a bare
        // "`" is not emptied.
        if (layerName.Length > 1)
            layerName = layerName.Replace("`", "");

        // A lone "*" survives this test and is handled below as "current layer"; any other pattern
        // with "*" or "?" matches many layers and cannot name one, so it yields no name.
        if ((layerName.Length > 1 && layerName.Contains("*")) || layerName.Contains("?"))
            return string.Empty;

        // A comma list names several layers. For a parent schema, the layers its subtype schemas
        // filter on are removed first, so the parent takes the first layer left over. For example,
        // "A,B,C" with subtypes on "A" and "B" gives "C"; if every layer is claimed, the name is
        // empty.
        if (layerName.Contains(","))
        {
            List<string> layerNames = layerName.Split(',').ToList();
            if (featureSchema is AfcFeatureLayer featureLayer)
            {
                // Leave out the layers claimed by the subtype schemas
                foreach (AfcSubtypeLayer subtypeLayer in featureLayer.SubLayers.OfType<AfcSubtypeLayer>())
                    layerNames.Remove((string)GetLayerNameFromQuery(subtypeLayer));
            }

            return layerNames.Any() ? layerNames.First() : string.Empty;
        }

        // A wildcard-only filter follows the current layer, except that an ESRI_ layer maps to
        // "0", the same rule used when symbols are created.
        if (layerName == "*")
        {
            var curLayerName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER").ToString()!;
            return curLayerName.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase) ? "0" : curLayerName;
        }

        return layerName;
    }

    /// <summary>
    /// Find the CAD layer of the schema's symbol, taking the layer name from the filter expression if the symbol has none.
    /// </summary>
    internal static ObjectId GetLayerId(AfaDocument afaDoc, IFeatureSchema featureSchema)
    {
        string layerName = featureSchema.Symbol.LayerName;
        if (string.IsNullOrWhiteSpace(layerName))
        {
            layerName = GetLayerNameFromQuery(featureSchema);
            // The derived name is written back into the schema, even when it is empty.
            featureSchema.Symbol.LayerName = layerName;
        }

        return afaDoc.AcadDocument.Database.FindLayer(layerName);
    }

    /// <summary>
    /// Find the matching Cogo Point style in the document by layer name or feature layer name.
    /// Returns ObjectId.Null if no style can be located.
    /// </summary>
    static ObjectId FindMatchingPointStyle(AfaDocument afaDoc, InsensitiveComparisonString layerName, InsensitiveComparisonString featureLayerName)
    {
        // Look up the style by the CAD layer name first, then by the feature layer name

        using (var tr = afaDoc.AcadDocument.TransactionManager.StartTransaction())
        {
            try
            {
                // The CAD layer name takes priority over the feature layer name. If either lookup
                // throws, the result is ObjectId.Null.
                var styleId = afaDoc.CivilDocument.FindPointStyle(layerName, tr);
                if (styleId.IsGood())
                    return styleId;
                else
                    return afaDoc.CivilDocument.FindPointStyle(featureLayerName, tr);
            }
            catch { return ObjectId.Null; }
            finally
            {
                tr.Commit();
            }
        }
    }

    /// <summary>
    /// Create a Color based on the passed Color but converted for AutoCAD.
    /// </summary>
    static Autodesk.AutoCAD.Colors.Color GenerateColor(Color mediaColor)
    {
        // Opaque or fully transparent black or white would be invisible against one of the drawing
        // backgrounds, so those map to ACI 7, which shows as white or black depending on the
        // background.
        if (!Color.AreClose(mediaColor, System.Windows.Media.Color.FromArgb(255, 0, 0, 0)) &&
            !Color.AreClose(mediaColor, System.Windows.Media.Color.FromArgb(255, 255, 255, 255)) &&
            !Color.AreClose(mediaColor, System.Windows.Media.Color.FromArgb(0, 0, 0, 0)) &&
            !Color.AreClose(mediaColor, System.Windows.Media.Color.FromArgb(0, 255, 255, 255)))
            return Autodesk.AutoCAD.Colors.Color.FromRgb(mediaColor.R, mediaColor.G, mediaColor.B);

        return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
    }

}
