/*
 * Registers test commands that add web map, image and feature layers to the active drawing, along
 * with a few that change or inspect document state. Most commands pass a fixed service or item
 * address to AddLayer. AddLayer checks the network and builds layers through
 * AfcLayer.CreateAfcLayers, using the active document's domain and property-template collections.
 * It splits the result into image layers and feature layers. Image layers are added first and the
 * screen is updated, then feature layers are added, each optionally carrying a definition
 * expression. TestReportWebQuery instead prompts for a feature layer and an optional sublayer and
 * prints their where clauses.
 */
using System.Linq;
using System.Threading.Tasks;
using ArcGISForAutoCAD.App;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ArcGISForAutoCAD.Maps;

public class TestMapLayerCommands
{
    /// <summary>
    /// Prompts for a new map timer interval, offering the document's current interval as the
    /// default. The value is written to the active AfaDoc only when the prompt status is OK.
    /// Cancelling, or any other status, prints the cancelled message and leaves the interval
    /// unchanged.
    /// </summary>
    [CommandMethod("AFA", "Esri_TestMapTimer", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public static void TestMapInterval()
    {
        // LowerLimit and UpperLimit bound the accepted integer to 1 through 5000 inclusive, and
        // AllowNegative rules out values below zero.
        PromptIntegerOptions pio = new PromptIntegerOptions("")
        {
            Message = "New Interval",
            AllowZero = true,
            AllowNegative = false,
            LowerLimit = 1,
            UpperLimit = 5000,
            DefaultValue = Common.Active.AfaDoc.MapTimerInterval
        };

        PromptIntegerResult result = Common.Active.Editor.GetInteger(pio);

        if (result.Status == PromptStatus.OK)
        {
            Common.Active.AfaDoc.MapTimerInterval = result.Value;
        }
        else
        {

            Common.DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);

        }
    }



    /// <summary>
    /// Like the other layer commands below, this awaits AddLayer with a fixed address and discards
    /// its boolean success result.
    /// </summary>
    [CommandMethod(
        "AFA",
        "Esri_TestCounties",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestAddCounties()
    {
        await AddLayer("https://services.arcgis.com/P3ePLMYs2RVChkJx/arcgis/rest/services/USA_Counties/FeatureServer/0");
    }

    [CommandMethod(
        "AFA",
        "Esri_TestImage",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestAddImageService()
    {
        await AddLayer("http://sampleserver6.arcgisonline.com/arcgis/rest/services/NLCDLandCover2001/ImageServer");
    }

    [CommandMethod(
        "AFA",
        "Esri_TestStates",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestAddStates()
    {
        // The status bar message object is disposed only when the using block is left, and that
        // happens after the awaited AddLayer completes, so it spans the whole add.
        using (new Common.DisplayMessageService.AfaStatusBarMessage("Command = TestStates"))
        {
            await AddLayer("https://esri.maps.arcgis.com/home/item.html?id=8c2d6d7df8fa4142b0a1211c8dd66903");
        }
    }

    [CommandMethod(
        "AFA",
        "Esri_TestGroundwater",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestAddCaliforniaGroundwater()
    {
        await AddLayer("https://www.arcgis.com/home/item.html?id=c71c5954edeb49f5aa2bab93140efe03");
    }
    
    [CommandMethod(
        "AFA",
        "Esri_TestMilitary",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestMilitary()
    {
        await AddLayer("https://sampleserver6.arcgisonline.com/arcgis/rest/services/Military/MapServer");
    }

    [CommandMethod(
        "AFA",
        "Esri_TestRidgeline",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestRidgeLine()
    {
        await AddLayer("https://www.arcgis.com/home/item.html?id=093f471b355648229201466f8ec0c058");
    }


    [CommandMethod(
        "AFA",
        "Esri_TestShelters",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestShelters()
    {
        await AddLayer("http://sampleserver6.arcgisonline.com/arcgis/rest/services/NapervilleShelters/FeatureServer/0");
    }

    [CommandMethod(
        "AFA",
        "Esri_TestNotes",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestNotes()
    {
        await AddLayer("https://sampleserver6.arcgisonline.com/arcgis/rest/services/Notes/FeatureServer/0");
    }
    
    [CommandMethod(
        "AFA",
        "Esri_TestDispatch",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestDispatch()
    {
        await AddLayer("https://sampleserver6.arcgisonline.com/arcgis/rest/services/PhoneIncidents/FeatureServer/0");
    }

    
    [CommandMethod(
        "AFA",
        "Esri_TestUnits",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestUnits()
    {
        await AddLayer("https://sampleserver6.arcgisonline.com/arcgis/rest/services/Military/FeatureServer/2");
    }

    [CommandMethod(
        "AFA",
        "Esri_TestQuakes",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestQuakes()
    {
        await AddLayer("http://arcgis.com/home/item.html?id=7ac8104057b34f8680850c489e69395c");
    }



    [CommandMethod(
        "AFA",
        "Esri_TestFreeway",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestFreeways()
    {
        await AddLayer("https://services.arcgis.com/P3ePLMYs2RVChkJx/ArcGIS/rest/services/USA_Freeway_System/FeatureServer");
    }
    
    [CommandMethod(
        "AFA",
        "Esri_TestStreet",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestAddStreet()
    {
        await AddLayer("https://services.arcgisonline.com/arcgis/rest/services/World_Street_Map/MapServer");
    }

    [CommandMethod(
        "AFA",
        "Esri_TestWorld",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestAddWorldImagery()
    {
        await AddLayer("https://services.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer");
    }

    [CommandMethod(
        "AFA",
        "Esri_TestResetTOC",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public void TestResetToc()
    {
        // The document is captured before CurrentDocument is cleared so that the same instance can
        // be put back. Assigning null first means the setter sees two real changes instead of a
        // reassignment of the value it already holds.
        AfaDocument afaDocument = Common.Active.AfaDoc;
        Common.Active.Session.CurrentDocument = null;
        Common.Active.Session.CurrentDocument = afaDocument;
    }


    [CommandMethod(
        "AFA",
        "Esri_TestToken",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestToken()
    {
        // Prints a hint to the command line before the add starts.
        Common.DisplayMessageService.CommandLineMessageService.WriteMessage("Use user1/user1");
        await AddLayer("http://sampleserver6.arcgisonline.com/arcgis/rest/services/USA_secure_user1/MapServer");
    }
    
    [CommandMethod(
        "AFA",
        "ESRI_TestAddBadQuery",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public async void TestBadQuery()
    {
        // The clause is passed to AddLayer as the definition expression. AddLayer applies it only
        // to web feature layers, so any image layers from the same item are added without it.
        var where = "NO_FARMS12 = 'Something odd'";
        using (new Common.DisplayMessageService.AfaStatusBarMessage("Command = TestServiceFail"))
        {
            await AddLayer("https://www.arcgis.com/home/item.html?id=99fd67933e754a1181cc755146be21ca", where);
        }
    }

    [CommandMethod(
        "AFA",
        "Esri_TestReportWebQuery",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public void TestReportWebQuery()
    {
        // The helper is disposed when the block ends, including the early return when no feature
        // layer is chosen.
        using (var helper = new CommandHelper())
        {
            AfcWebFeatureLayer featureLayer = null;

            // The as cast turns a picked layer of any other type into null. That ends the command
            // in the same way as picking nothing.
            featureLayer = helper.PromptFeatureLayer("Which Feature Layer?", Common.Active.Map.WebFeatureLayers) as AfcWebFeatureLayer;
            if (featureLayer == null)
                return;

            AfcWebSubtypeLayer subtypeLayer = null;
            // The sublayer prompt appears only when the layer has sublayers. Otherwise
            // subtypeLayer stays null and only the parent clause is printed.
            if (featureLayer.SubLayers.Count > 0)
            {
                subtypeLayer = helper.PromptFeatureSubLayer("Which Sublayer?", featureLayer.SubLayers) as AfcWebSubtypeLayer;
            }
            
            // The parent clause is always printed. The subtype clause is built with the parent
            // layer passed in and is printed on a second line only when a sublayer was chosen.
            Common.DisplayMessageService.CommandLineMessageService.WriteMessage(featureLayer.BuildParentClause());
            if (subtypeLayer != null)
                Common.DisplayMessageService.CommandLineMessageService.WriteMessage(subtypeLayer.BuildSubtypeWhereClause(featureLayer));
        }

    }

    /// <summary>
    /// Returns true when either the image-layer add or the feature-layer add reports success.
    /// Returns false when the network check fails, when no layers are created, or when both adds
    /// report failure.
    /// </summary>
    private static async Task<bool> AddLayer(string url, string definitionExpression = null)
    {
        if (!AppUtilities.CheckNetwork(true))
        {
            return false;
        }

        // The CommandHelper wraps every step of the add and is disposed on each return path below.
        using (new CommandHelper())
        {
            AfcLayerCollection layers = await AfcLayer.CreateAfcLayers(url, Common.Active.AfaDoc.DomainCollection, Common.Active.AfaDoc.FeatureLayerPropertyTemplateCollection);

            // A null or empty result returns false before anything is added to the document.
            if (layers == null || !layers.Any())
                return false;

            // Layers are split by type with OfType. A created layer that is neither a web feature
            // layer nor a web image layer is in neither collection and is not added.
            var webFeatureLayers = new AfcLayerCollection(layers.OfType<AfcWebFeatureLayer>());
            var webImageLayerCollection = new AfcLayerCollection(layers.OfType<AfcWebImageLayer>()); 


            // The image add is awaited even when the image collection is empty, and its result
            // feeds the final return value.
            var webImageSuccess = await Common.Active.AfaDoc.AddWebImageLayers(webImageLayerCollection);

            // The screen is updated after image layers are added and before the feature-layer add
            // begins.
            Common.Active.AfaDoc.AcadDocument.Editor.UpdateScreen();
            var hostedSuccess = false;
            if (webFeatureLayers.Any())
            {
                // A null, empty or whitespace expression leaves every feature layer's expression
                // untouched. Otherwise each feature layer receives the same expression. The cast
                // matches the collection, which was filtered with OfType<AfcWebFeatureLayer>.
                if (!string.IsNullOrWhiteSpace(definitionExpression))
                    foreach (AfcLayer layer in webFeatureLayers)
                        ((AfcWebFeatureLayer)layer).DefinitionExpression = definitionExpression;

                // ConfigureAwait(true) resumes on the captured synchronization context, so the
                // code after this await runs in the same context as the caller.
                hostedSuccess = await Common.Active.AfaDoc.AddWebFeatureLayers(webFeatureLayers).ConfigureAwait(true);
            }
            // The non-short-circuit OR combines two results that are already computed. For
            // example, a failed image add and a successful feature add give true.
            return webImageSuccess | hostedSuccess;
        }
    }


}
