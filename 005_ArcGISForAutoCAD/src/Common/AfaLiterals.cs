namespace ArcGISForAutoCAD.Common;
/// <summary>
/// This class contains all of the constants used for metadata in drawings,
/// registry keys that hold document variables, script lines and file names in
/// the installation directories, and the AutoCAD APS Ribbon ID of the custom
/// ESRI tab.
/// </summary>
internal static class AfaLiterals
{
    /// <summary>
    /// The Civil 3D COGO point object name.
    /// </summary>
    public const string AECCCogoPoint = "AECC_COGO_POINT";

    /// <summary>
    /// The name of our application
    /// </summary>
    public const string ApplicationName = "ArcGIS for AutoCAD";

    /// <summary>
    /// Block name user data key and attribute display name.
    /// </summary>
    public const string BlockName = "BlockName";
    
    /// <summary>
    /// The block reference name we use to identify block references
    /// </summary>
    public const string BlockReference = "Block Reference";

    /// <summary>
    /// The name of the Branch
    /// </summary>
    public const string BranchName = "BRANCH";

    /// <summary>
    /// The name of the AutoCAD layer.
    /// </summary>
    public const string CadLayer = "CADLAYER";

    /// <summary>
    /// The COGO Point text string
    /// </summary>
    public const string CogoPoint = "COGO Point";

    /// <summary>
    /// The name of the company that owns the product
    /// </summary>
    public const string CompanyCopyright = "©2024 Esri.  All Rights Reserved.";

    /// <summary>
    /// Default symbol name user data key and attribute display name.
    /// </summary>
    public const string DefaultSymbolName = "DefaultSymbolName";

    /// <summary>
    /// Default symbol type user data key and attribute display name.
    /// </summary>
    public const string DefaultSymbolType = "DefaultSymbolTypeName";
    
    /// <summary>
    /// The attribute name that tells us the definition expression for
    /// query layers.
    /// </summary>
    public const string DefinitionExpression = "DEFINITIONEXPRESSION";

    /// <summary>
    /// The attribute name that tells us the definition query for
    /// query layers.
    /// </summary>
    public const string DefinitionQuery = "DEFINITIONQUERY";
    
    /// <summary>
    /// Description user data key and attribute name.
    /// </summary>
    public const string Description = "DESCRIPTION";

    /// <summary>
    /// Document dictionary for AFA user data.
    /// </summary>
    public const string DocumentUserDataLocation = "ESRI_DocData";
    
    /// <summary>
    /// Metadata tag for document format version.
    /// </summary>
    /// <remarks>
    /// <para>Stored as an AFA user data item.</para>
    /// </remarks>
    public const string DocVersionKey = "ESRI_DOCVER";

    /// <summary>
    /// DXF condition for color.
    /// </summary>
    public const string DxfConditionCodeColor = "62"; // hex 3E

    /// <summary>
    /// Name for color condition
    /// </summary>
    public const string DxfConditionCodeColorName = "Color";

    /// <summary>
    /// DXF condition for layer.
    /// </summary>
    public const string DxfConditionCodeLayer = "8";

    /// <summary>
    /// Name for layer
    /// </summary>
    public const string DxfConditionCodeLayerName = "Layer";

    /// <summary>
    /// DXF condition for linetype.
    /// </summary>
    public const string DxfConditionCodeLineType = "6";

    /// <summary>
    /// Name for linetype
    /// </summary>
    public const string DxfConditionCodeLineTypeName = "LineType";

    /// <summary>
    /// DXF condition for lineweight.
    /// </summary>
    public const string DxfConditionCodeLineweight = "370";

    /// <summary>
    /// Name for lineweight
    /// </summary>
    public const string DxfConditionCodeLineweightName = "LineWeight";


    /// <summary>
    /// DXF condition for block.
    /// </summary>
    public const string DxfConditionCodeBlockName = "Block";

    /// <summary>
    /// Command line editing mode.
    /// </summary>
    public const string EditMode = "EditMode";

    /// <summary>
    /// The metadata format for storing attributes on newly created features,
    /// especially from points.
    /// </summary>
    public const string ESRIAttributes = "ESRI_ATTRIBUTES";

    /// <summary>
    /// Domains JSON paylaods sent by the ArcGIS application.
    /// </summary>
    public const string ESRIDomains = "ESRI_DOMAINS";

    /// <summary>
    /// ESRI elevations payload for ArcGIS to re-add features to the correct service.
    /// </summary>
    public const string ESRIElevations = "ESRI_Elevations";

    /// <summary>
    /// Extent visible user data key and attribute name.
    /// </summary>
    public const string ESRIExtentVisible = "ESRI_EXTENT_VISIBLE";

    /// <summary>
    /// Tracked feature service properties JSON payloads sent by the ArcGIS application.
    /// </summary>
    public const string ESRIFeatureLayerPropertyTemplates = "ESRI_FEATURELAYERPROPERTYTEMPLATES";

    /// <summary>
    /// The metadata format for synchronizing features from ArcGIS
    /// </summary>
    public const string ESRIFeatures = "ESRI_FEATURES";

    /// <summary>
    /// ESRI Feature Services key.
    /// </summary>
    public const string ESRIFeatureServices370 = "ESRI_FEATURESERVICES";

    /// <summary>
    /// ESRI Feature Services key.
    /// </summary>
    public const string ESRIFeatureServices = "ESRI_WEBFEATURELAYERS";

    /// <summary>
    /// ESRI Image Services key.
    /// </summary>
    public const string ESRIImageServices = "ESRI_IMAGESERVICES";

    /// <summary>
    /// The prefix string for all xrecord layer names
    /// </summary>
    public const string ESRILayerPrefix = "ESRI_";

    /// <summary>
    /// All of our metadata resides under this title.
    /// </summary>
    public const string ESRILayers = "ESRI_Layers";

    /// <summary>
    /// Locations key.
    /// </summary>
    public const string ESRILocations = "ESRI_Locations";

    /// <summary>
    /// ESRI MapServices key.
    /// </summary>
    public const string ESRIMapServices = "ESRI_MAPSERVICES";

    /// <summary>
    /// ESRI Subtypes key
    /// </summary>
    public const string ESRISubtypes = "ESRI_Subtypes";

    /// <summary>
    /// Metadata for text block links.
    /// </summary>
    public const string ESRITextLinks = "ESRI_TEXTLINKS";

    /// <summary>
    /// String of FeatureServer as a layer type
    /// </summary>
    public const string FeatureServer = "FeatureServer";

    /// <summary>
    /// the application key name for manifest based global constants
    /// </summary>
    public const string Global = "GLOBAL";

    /// <summary>
    /// the application key name for Hello World Cad
    /// </summary>
    public const string HelloWorldCadApplication_Key = "HelloWorldCAD";

    /// <summary>
    /// The command line name for indoors (LISP)
    /// </summary>
    public const string IndoorsApplicationName = "ArcGIS Indoors for AutoCAD";

    /// <summary>
    /// the application key name for Indoors
    /// </summary>
    public const string IndoorsApplication_Key = "ArcGISIndoors";

    /// <summary>
    /// the name of Indoors configuration
    /// </summary>
    public const string IndoorsConfigName = "ESRI_INDOORS";

    /// <summary>
    /// Insert user data key and attribute name.
    /// </summary>
    public const string Insert = "INSERT";

    /// <summary>
    /// the application key name for manifest based local constants
    /// </summary>
    public const string Local = "LOCAL";

    /// <summary>
    /// the application key name for map layer
    /// </summary>
    public const string MapLayer_Key = "ESRI_MAPLAYERS";

    /// <summary>
    /// MapLayer 3.7.0 user data key.
    /// </summary>
    public const string MapLayer370_Key = "ESRI_MAPSERVICES";

    /// <summary>
    /// String of MapServer as a layer type
    /// </summary>
    public const string MapServer = "MapServer";

    /// <summary>
    /// The document metadata key for storing the user's whole world WKT.
    /// </summary>
    public const string PRJ_Key = "ESRI_PRJ";

    /// <summary>
    /// The tag name that can be used with template parameterization.
    /// </summary>
    public const string ProductTagline = "Built for Autodesk® Civil 3D®";

    /// <summary>
    /// The path to our resource landing page.
    /// </summary>
    public const string ResourceCenterPath = "https://resources.example/afa-resources";

    /// <summary>
    /// The Save As template command name.  Not a localized string.
    /// </summary>
    public const string SaveAsTemplate = "SAVEASTEMPLATE";
    
    /// <summary>
    /// The layer name, subtype name, and value.
    /// </summary>
    public const string Subtype   = "Subtype";

    /// <summary>
    /// Sublayer field key.
    /// </summary>
    public const string SublayerField = "SUBLAYER_FIELD";

    /// <summary>
    /// Name for SupportsCustomSublayers keyword
    /// </summary>
    public const string SupportsCustomSublayers = "SUPPORTS_CUSTOM_SUBLAYERS";

    /// <summary>
    /// Type user data key and attribute name.
    /// </summary>
    public const string Type                    = "TYPE";

    /// <summary>
    /// Vertical units AppData register used to store the VCS WKID
    /// </summary>
    public const string VerticalUnits_Key = "ESRI_VERT";

    /// <summary>
    /// Term for Datum Transformation
    /// </summary>
    public const string DatumTransformation = "DatumTransformation";

    /// <summary>
    /// For datum transformation attribute
    /// </summary>
    public const string Direction = "Direction";

    /// <summary>
    /// The metadata format for storing datum transformation
    /// </summary>
    public const string ESRI_DatumTransformations = "ESRI_DATUMTRANSFORMATIONS";

    /// <summary>
    /// Forward for datum transformation
    /// </summary>
    public const string Forward = "Forward";

    /// <summary>
    /// Reverse for datum transformation
    /// </summary>
    public const string Reverse = "Reverse";

    /// <summary>
    /// Name for Source WKT
    /// </summary>
    public const string DTSourceWkt = "SourceWkt";

    /// <summary>
    /// Term for Step
    /// </summary>
    public const string Step = "Step";

    /// <summary>
    /// Term for Steps
    /// </summary>
    public const string Steps = "Steps";

    /// <summary>
    /// Name for Target WKT
    /// </summary>
    public const string DTTargetWkt = "TargetWkt";

    /// <summary>
    /// Name of Geo Transformation Step WKT
    /// </summary>
    public const string GeoTransformationStepWkt = "GeoTransformationStepWkt";
}
