/*
 * Shared constants: the application's display name, DXF group codes paired with their property
 * labels, keys for dictionaries and extended data, default layer names, and the characters that
 * may not appear when setting a field property.
 */
using System;

namespace IndoorsForAutoCAD.Common;

public static class Literals
{
  // ***********
  // Application
  // ***********
  public const string IndoorsforAutoCAD = "ArcGIS Indoors for AutoCAD";
  public const string CompanyCopyright = @"©2023 Esri.  All Rights Reserved.";

  // ***********
  // EditorData
  // ***********

  // DXF Condition Codes
  public const string DxfConditionCodeColor = "62";
  public const string DxfConditionCodeColorName = "Color";
  public const string DxfConditionCodeLayer = "8";
  public const string DxfConditionCodeLayerName = "Layer";
  public const string DxfConditionCodeLineType = "6";
  public const string DxfConditionCodeLineTypeName = "LineType";
  public const string DxfConditionCodeLineweightName = "LineWeight";
  public const string DxfConditionCodeLineweight = "370";

  // ***************
  // ExtendedEntityData
  // ***************

  // Keys
  public const string DocumentUserDataLocation = "ESRI_DocData";
  /// <summary>
  /// nameof yields the text EditMode, so the key matches the constant's own name.
  /// </summary>
  public const string EditMode = nameof(EditMode);
  public const string IndoorsDictionaryKey = "ESRI_INDOORS";
  public const string ConfigKey = "Config";
  public const string ESRIAttributes = "ESRI_ATTRIBUTES";
  public const string ESRIDomains = "ESRI_DOMAINS";
  public const string ESRIElevations = "ESRI_Elevations";
  public const string ESRIExtentVisible = "ESRI_EXTENT_VISIBLE";
  public const string ESRIFeatures = "ESRI_FEATURES";
  
  /// <summary>
  /// Marked obsolete so any use is flagged at build time; the key strings themselves are unchanged.
  /// </summary>
  [Obsolete("0.3.0 release no longer requires ESRI_FEATURESERVICES")]
  public const string ESRIFeatureServices370 = "ESRI_FEATURESERVICES";
  [Obsolete("0.3.0 release no longer requires ESRI_WEBFEATURELAYERS")]
  public const string ESRIFeatureServices = "ESRI_WEBFEATURELAYERS";
  [Obsolete("0.3.0 release no longer requires ESRI_IMAGESERVICES")]
  public const string ESRIImageServices = "ESRI_IMAGESERVICES";
  /// <summary>
  /// LayerUtils filters on this same prefix text written inline, not through this constant, so the
  /// two must be kept in step by hand.
  /// </summary>
  public const string ESRILayerPrefix = "ESRI_";
  public const string ESRILayers = "ESRI_Layers";
  public const string ESRILocations = "ESRI_Locations";
  [Obsolete("0.3.0 release no longer requires ESRI_MAPSERVICES")]
  public const string ESRIMapServices = "ESRI_MAPSERVICES";
  public const string ESRISubtypes = "ESRI_Subtypes";
  public const string ESRITextLinks = "ESRI_TEXTLINKS";
  public const string MapLayer_Key = "ESRI_MAPLAYERS";
  /// <summary>
  /// Aliases the obsolete ESRIMapServices value, so both names yield the same key string.
  /// </summary>
  public const string MapLayer370_Key = ESRIMapServices;
  public const string PRJ_Key = "ESRI_PRJ";
  public const string ResourceCenterPath = "https://resources.example/afa-resources";
  public const string Subtype = "SubType";
  public const string DefinitionExpression = "DEFINITIONEXPRESSION";
  public const string VerticalUnits_Key = "ESRI_VERT";

  // Layer names
  public const string DefaultUnitBoundaryLayerName = "Indoors_Unit_Boundaries";
  /// <summary>
  /// These are defaults only; code that uses them may be handed other layer names instead.
  /// </summary>
  public const string DefaultUnitNameLayerName = "Indoors_Unit_Names";
  public const string DefaultUnitUseTypeLayerName = "Indoors_Unit_UseTypes";

  // Other characters are invalid for setting the *field property* (see CustomObjects.SetField) in AutoCAD.
  public static readonly char[] InvalidCharacters =
  {'`', '~', '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '-', '+', '=', '{', '}', '[', ']', '|', '\\', ';', ':', '"', '\'', '<', '>', ',', '.', '/', '?', ' '};
}
