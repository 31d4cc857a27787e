namespace ArcGISForAutoCAD.App;
/// <summary>
/// Command names that should never be shown to the customer.
/// </summary>
internal static class TestFunctionNames
{
    /// <summary>
    /// Change the display language
    /// </summary>
    public const string ChangeLanguageCommandName = "ESRI_TestChangeLanguage";

    /// <summary>
    /// Dump nod names in a console window for debugging
    /// </summary>
    public const string TestListNodNames = "Esri_TestListNod";

    /// <summary>
    /// Turn of the network.
    /// </summary>
    public const string FakeDisconnectCommandName = "ESRI_TestNetworkDisconnect";

    /// <summary>
    /// Assign the portal to a fake
    /// </summary>
    public const string FakePortalCommandName = "ESRI_TestAddFakePortal";

    /// <summary>
    /// Fake out server problems
    /// </summary>
    public const string SimulateServerFailureCommandName = "ESRI_TestFakeServerFail";

    /// <summary>
    /// Override the next query
    /// </summary>
    public const string TestBadQuery = "ESRI_TestAddBadQuery";
    
    /// <summary>
    /// Disable save on sync
    /// </summary>
    public const string TestDisableSaveOnSync = "Esri_TestDisableSaveOnSync";
    /// <summary>
    /// Test document format version
    /// </summary>
    public const string TestDocVersion = "Esri_TestDocVersion";

    /// <summary>
    /// Enable save during synchronize.
    /// </summary>
    public const string TestEnableSaveOnSync = "Esri_TestEnableSaveOnSync";

    /// <summary>
    /// Test geometry conversion
    /// </summary>
    public const string TestGeometryCommandName = "Esri_TestGeometry";

    /// <summary>
    /// Test make layers invisible
    /// </summary>
    public const string TestHideLayers = "Esri_TestHideLayers";
    
    /// <summary>
    /// Key override local help for testing offline.
    /// </summary>
    public const string TestLocalHelpCommandName = "Esri_TestHelp";

    /// <summary>
    /// Command to load the exerciser
    /// </summary>
    public const string TestLoadHarness = "ETH";
    
    /// <summary>
    /// Test timer performance
    /// </summary>
    public const string TestMapTimer = "Esri_TestMapTimer";

    /// <summary>
    /// Remove all attributes from a model.
    /// </summary>
    public const string TestPurgeAttributes = "Esri_TestPurgeAttributes";

    /// <summary>
    /// Test block redefine
    /// </summary>
    public const string TestRandomBlock = "Esri_TestRandomBlock";
    
    /// <summary>
    /// Test report query
    /// </summary>
    public const string TestReportQuery = "Esri_TestReportWebQuery";
    /// <summary>
    /// Test reset the TOC
    /// </summary>
    public const string TestResetToc = "Esri_TestResetTOC";

    /// <summary>
    /// Test make layers visible
    /// </summary>
    public const string TestShowLayers = "Esri_TestShowLayers";

    /// <summary>
    /// Test Token
    /// </summary>
    public const string TestToken = "Esri_TestToken";

    /// <summary>
    /// Test the count of tracked features (needs to sync to zero).
    /// </summary>
    public const string TestTrackedFeatureCount = "Esri_TestTrackedFeatureCount";

    /// <summary>
    /// Test dump
    /// </summary>
    public const string TestTrackedFeatureDump = "Esri_TestTrackedFeatureDump";
    
    /// <summary>
    /// Add a feature layer for counties
    /// </summary>
    public const string TestCounties = "Esri_TestCounties";

    /// <summary>
    /// Add a feature layer for dispatch
    /// </summary>
    public const string TestDispatch = "Esri_TestDispatch";

    /// <summary>
    /// Add a feature layer for state freeway
    /// </summary>
    public const string TestFreeway = "Esri_TestFreeway";

    /// <summary>
    /// Add a feature layer for groundwater wells
    /// </summary>
    public const string TestGroundwater = "Esri_TestGroundwater";

    /// <summary>
    /// Add a test image layer
    /// </summary>
    public const string TestImageService = "Esri_TestImage";

    /// <summary>
    /// Add a feature layer for military bases
    /// </summary>
    public const string TestMilitary = "Esri_TestMilitary";

    /// <summary>
    /// Add a feature layer for notes
    /// </summary>
    public const string TestNotes = "Esri_TestNotes";

    /// <summary>
    /// Add a feature layer for earthquakes
    /// </summary>
    public const string TestQuakes = "Esri_TestQuakes";

    /// <summary>
    /// Add a feature layer for ridgelines
    /// </summary>
    public const string TestRidgeLine = "Esri_TestRidgeline";

    /// <summary>
    /// Add a feature layer for shelters
    /// </summary>
    public const string TestShelters = "Esri_TestShelters";

    /// <summary>
    /// Add a feature layer for states
    /// </summary>
    public const string TestStates = "Esri_TestStates";

    /// <summary>
    /// Add a feature layer for streets
    /// </summary>
    public const string TestStreet = "Esri_TestStreet";

    /// <summary>
    /// Add a feature layer for units
    /// </summary>
    public const string TestUnits = "Esri_TestUnits";

    /// <summary>
    /// Add a feature layer for world cities
    /// </summary>
    public const string TestWorld = "Esri_TestWorld";

    /// <summary>
    /// Arbitrary branch version
    /// </summary>
    public const string TestBranchWFL = "Esri_TestBranch";

    /// <summary>
    /// Arbitrary test case - unlikely to permanent
    /// </summary>
    public const string TestUrl = "esri_testurl";

    /// <summary>
    /// Arbitrary test case - unlikely to permanent
    /// </summary>
    public const string TestSymbol = "esri_testsymbol";

    /// <summary>
    /// Arbitrary test case since reset has failed
    /// </summary>
    public const string TestResetTypeField = "esri_testResetTypeField";
    
    /// <summary>
    /// Test-only command, with no summary like the others. It belongs with the names that should
    /// never be shown to the customer, so it must stay out of menus and the ribbon. Its lowercase
    /// "esri_" prefix differs from the "ESRI_" and "Esri_" used by the other test entries; keep the
    /// string exactly as it is, because that string is the name used to call it.
    /// </summary>
    public const string TestAssemblies = "esri_listAssemblies";

    /// <summary>
    /// Test-only command with no summary. Like the rest of this class it should never be shown to
    /// the customer, so keep it out of menus and the ribbon. The name string must stay unchanged,
    /// because it is what is used to call the command; renaming it breaks any scripts or test
    /// setups that call it. The class summary marks these names as internal, so take care if one of
    /// them is ever moved into the released command set.
    /// </summary>
    public const string TestDeleteCredentialCache = "esri_testDeleteCredentialCache";
}
