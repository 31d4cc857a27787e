using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Tests.MapServer;
using Xunit;

namespace Tests.Session
{
    /// <summary>
    /// Plug-in 1's feature layer jobs from the command line, through the console program's host: document layers, and web
    /// feature layers of the map-server replacement.
    /// </summary>
    public class FeatureLayerJobTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture _server;

        public FeatureLayerJobTests(MapServerFixture server) => _server = server;

        [Fact]
        public void SetQueryReadsGroupCodePairs()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Trees", "");
            AfaStart.Run("POINT", "1,1");
            AfaStart.Run("POINT", "2,2");
            AfaStart.Run("-LAYER", "M", "Roads", "");
            AfaStart.Run("POINT", "3,3");
            AfaStart.Run("(esri_docFeatureLayer_add \"Trees\" '((\"GeomType\" . \"Point\")))");

            // Group code 8 selects by layer name and 0 by entity type, as in DXF; getquery gives
            // back only the values, in the order they were set.
            Assert.Equal("T", AfaStart.Run("(esri_docFeatureLayer_setquery \"Trees\" '((8 . \"Trees\") (0 . \"POINT\")))").Trim());
            Assert.Equal("(\"Trees\" \"POINT\")", AfaStart.Run("(esri_docFeatureLayer_getquery \"Trees\")").Trim());
            // Two, not three: the point drawn on Roads falls outside the query, though the layer
            // has no LayerFilter.
            Assert.Equal("2", AfaStart.Run("(esri_featurelayer_featurecount \"Trees\")").Trim());
        }

        [Fact]
        public void CreateFeatureOffersADocumentLayerAndMakesItsCadLayerCurrent()
        {
            AfaStart.NewDrawing();
            // Trees is made last, so it is the current layer before the command runs; CLAYER
            // reading Roads afterwards shows the command switched it.
            AfaStart.Run("-LAYER", "M", "Roads", "M", "Trees", "");
            AfaStart.Run("(esri_docFeatureLayer_add \"Roads\" '((\"GeomType\" . \"Polyline\") (\"LayerFilter\" . \"Roads\")))");

            // The drawing itself goes on in the host's MULTIPLE _PLINE, which the console program may lack.
            var printed = AfaStart.Run("ESRI_CreateFeature", "0,5", "5,5", "");
            Assert.DoesNotContain(Strings.FeatureLayerCommand_NoEditableFeatureLayers, printed);
            Assert.Equal("Roads", Application.GetSystemVariable("CLAYER"));
        }

        [Fact]
        public void CreateFeatureAtTheDefaultElementTypePlacesCogoPoints()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Trees", "");
            AfaStart.Run("(esri_docFeatureLayer_add \"Trees\" '((\"GeomType\" . \"Point\") (\"LayerFilter\" . \"Trees\")))");

            // Without a block of its name the layer's points are COGO points, placed by the host's command under MULTIPLE.
            Assert.DoesNotContain("Unknown command", AfaStart.Run("ESRI_CreateFeature", "1,1", "2,2", "^C"));
            // Both picks end up as COGO points on Trees; the cancel ends the point loop.
            Assert.Equal(2, Regex.Matches(AfaStart.Run("LIST", "ALL", ""), "COGOPOINT  Layer: \"Trees\"").Count);
            Assert.Equal("2", AfaStart.Run("(esri_featurelayer_featurecount \"Trees\")").Trim());
        }

        [Fact]
        public void ApplySymbolReplacesTheLayersPoints()
        {
            ParcelAndPoint("Trees", "TreeSymbol");

            // The function may print lines before its result, so only the last line is compared.
            Assert.Equal("T", AfaStart.Run("(esri_featurelayer_applysymbol \"Trees\" \"\" \"TreeSymbol\")").Trim().Split('\n')[^1]);
            var listed = AfaStart.Run("LIST", "ALL", "");
            Assert.Contains("INSERT  Layer: \"Trees\"", listed);
            // "POINT  Layer" also matches "COGOPOINT  Layer", so this rules out plain and COGO
            // points alike.
            Assert.DoesNotContain("POINT  Layer", listed);
            // A polygon gets no block: it stays as it is.
            AfaStart.Run("(esri_featurelayer_applysymbol \"Parcels\" \"\" \"TreeSymbol\")");
            // The polygon is still counted as the layer's one feature.
            Assert.Equal("1", AfaStart.Run("(esri_featurelayer_featurecount \"Parcels\")").Trim());
        }

        [Fact]
        public void ChangeElementTypeReplacesOnlyThePoints()
        {
            ParcelAndPoint("Wells", "Well");

            // The parcel, picked before the well, gets no block and is left alone; the well's point gives way to its block.
            AfaStart.Run("ESRI_ChangeElementType", "Blockreference", "ALL", "", "1");
            var listed = AfaStart.Run("LIST", "ALL", "");
            Assert.Contains("LWPOLYLINE  Layer: \"Parcels\"", listed);
            Assert.Contains("INSERT  Layer: \"Wells\"", listed);
            Assert.DoesNotContain("POINT  Layer", listed);
            AfaStart.Run("ESRI_ChangeElementType", "Point", "ALL", "");
            // Both layers keep exactly one feature through the round trip to blocks and back.
            Assert.Equal(("1", "1"), (AfaStart.Run("(esri_featurelayer_featurecount \"Parcels\")").Trim(), AfaStart.Run("(esri_featurelayer_featurecount \"Wells\")").Trim()));
            // This also matches a COGO point on Wells.
            Assert.Contains("POINT  Layer: \"Wells\"", AfaStart.Run("LIST", "ALL", ""));
        }

        [Fact]
        public void ConvertZTakesT()
        {
            AfaStart.NewDrawing();
            // Ends on T, the setting's default.
            Assert.Equal("nil", AfaStart.Run("(esri_convert_z nil)").Trim());
            Assert.Equal("T", AfaStart.Run("(esri_convert_z T)").Trim());
        }

        [Fact]
        public void WebLayerSetTakesKeyedValuesAndT()
        {
            AddSampleSite();

            Assert.Equal("T", AfaStart.Run("(esri_webFeatureLayer_set \"Poles\" '((\"DEFINITIONQUERY\" . \"KIND = 2\")))").Trim());
            Assert.Equal("T", AfaStart.Run("(esri_webFeatureLayer_set \"Poles\" '((\"EditMode\" . 0)))").Trim());
            // The key is set as EditMode and read back as EDITMODE; 0 gives QUERY.
            Assert.Contains("(\"EDITMODE\" . \"QUERY\")", AfaStart.Run("(esri_webFeatureLayer_get \"Poles\")"));
            Assert.Equal("T", AfaStart.Run("(esri_webFeatureLayer_set \"Poles\" '((\"EditMode\" . T)))").Trim());
            var layer = AfaStart.Run("(esri_webFeatureLayer_get \"Poles\")");
            Assert.Contains("(\"EDITMODE\" . \"EDIT\")", layer);
            // Set under DEFINITIONQUERY, the query reads back under DEFINITIONEXPRESSION, and it
            // survives the later EditMode changes.
            Assert.Contains("(\"DEFINITIONEXPRESSION\" . \"KIND = 2\")", layer);
            // Poles has no sublayers until they are generated, so the sublayer Wood is not found.
            Assert.Contains(Strings.FeatureLayerCommand_SublayerNotFound, AfaStart.Run("(esri_webFeatureLayer_set \"Poles\" \"Wood\" '((\"EditMode\" . T)))"));
        }

        [Fact]
        public void LockedAgainStaysLockedAndUnlockedAgainStaysUnlocked()
        {
            AddSampleSite();

            // Layer 1 is Poles.
            AfaStart.Run("ESRI_FeatureLayer", "1", "lOcked", "True");
            // Each setting is given twice: a second True must leave the layer in QUERY, not toggle
            // it back, and likewise a second False must leave EDIT.
            AfaStart.Run("ESRI_FeatureLayer", "1", "lOcked", "True");
            Assert.Contains("(\"EDITMODE\" . \"QUERY\")", AfaStart.Run("(esri_webFeatureLayer_get \"Poles\")"));
            AfaStart.Run("ESRI_FeatureLayer", "1", "lOcked", "False");
            AfaStart.Run("ESRI_FeatureLayer", "1", "lOcked", "False");
            Assert.Contains("(\"EDITMODE\" . \"EDIT\")", AfaStart.Run("(esri_webFeatureLayer_get \"Poles\")"));
        }

        [Fact]
        public void SelectSpecialOutsideTheProjectAreaGivesTheLayersObjectsWhenNoneIsInside()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Parcels", "");
            AfaStart.Run("PLINE", "100,100", "120,100", "120,110", "C");
            AfaStart.Run("PLINE", "200,200", "230,200", "230,220", "C");
            AfaStart.Run("(esri_docFeatureLayer_add \"Parcels\" '((\"GeomType\" . \"Polygon\") (\"LayerFilter\" . \"Parcels\")))");
            // Both parcels lie well beyond 0,0 to 10,10, so none is inside and the selection holds
            // both.
            AfaStart.Run("ESRI_ProjectArea", "Set", "Area", "0,0", "10,10");

            Assert.Equal("<Selection set: 2>", AfaStart.Run("(esri_featurelayer_selectspecial \"Parcels\" '((\"Criteria\" . \"OutsideProjectArea\")))").Trim());
        }

        [Fact]
        public void SetModifiedTagsAFeatureWithT()
        {
            var pole = AddSampleSite();

            Assert.Equal("T", AfaStart.Run($"(esri_webFeatureLayer_setModified \"Poles\" (handent \"{pole}\") T)").Trim());
            Assert.Contains("(\"Modified\" . 1)", AfaStart.Run("(esri_webFeatureLayer_editcounts \"Poles\")"));
            // nil clears the tag again, and the count drops back to 0.
            Assert.Equal("T", AfaStart.Run($"(esri_webFeatureLayer_setModified \"Poles\" (handent \"{pole}\") nil)").Trim());
            Assert.Contains("(\"Modified\" . 0)", AfaStart.Run("(esri_webFeatureLayer_editcounts \"Poles\")"));
        }

        [Fact]
        public void DownloadAttachmentOverwritesOnlyWithT()
        {
            var pole = AddSampleSite();
            var attachment = Path.GetTempFileName();
            // GetTempFileName creates the file, so the target already exists before the download.
            var target = Path.GetTempFileName();
            try
            {
                File.WriteAllText(attachment, "from the server");
                File.WriteAllText(target, "old");
                Assert.Equal("T", AfaStart.Run($"(esri_webFeatureLayer_addAttachment \"Poles\" (handent \"{pole}\") \"{attachment}\")").Trim());
                // The closing parenthesis is left off so the call can be finished with or without
                // the overwrite flag. The attachment is named by its file name only.
                var download = $"(esri_webFeatureLayer_downloadAttachment \"Poles\" (handent \"{pole}\") \"{Path.GetFileName(attachment)}\" \"{target}\"";

                // Without T the existing target keeps its content and the overwrite message is
                // printed.
                Assert.Contains(Strings.Attachments_EnableOverwrite, AfaStart.Run(download + ")"));
                Assert.Equal("old", File.ReadAllText(target));
                Assert.Equal("T", AfaStart.Run(download + " T)").Trim());
                Assert.Equal("from the server", File.ReadAllText(target));
            }
            finally
            {
                File.Delete(attachment);
                File.Delete(target);
            }
        }

        [Fact]
        public void ImportSchemaImportsAValidUrlAndAnswersAnInvalidOne()
        {
            AfaStart.NewDrawing();
            Assert.Contains(Strings.Error_InvalidUrl, AfaStart.Run("(esri_webFeatureLayer_importSchema \"not a url\")"));
            Assert.Contains(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers, AfaStart.Run("(esri_docFeatureLayer_names)"));

            Assert.Equal("T", AfaStart.Run($"(esri_webFeatureLayer_importSchema \"{_server.Url}/server/rest/services/SampleSite/FeatureServer\")").Trim());
            // The schema is imported after the function has answered.
            var names = "";
            // Polls up to 100 times at 100 ms, about ten seconds; Parcels is the last name looked
            // for.
            for (var tries = 0; tries < 100 && !names.Contains("\"Parcels\""); tries++, Thread.Sleep(100))
                names = AfaStart.Run("(esri_docFeatureLayer_names)").Trim();
            // The names come in the order Poles, Cables, Parcels.
            Assert.Equal("(\"Poles\" \"Cables\" \"Parcels\")", names);
        }

        /// <summary>
        /// A new drawing with a parcel of the polygon layer Parcels, drawn first, and a point at 1,1 of the point layer named;
        /// and a block of one circle, made in the drawing directly, as the console program has no BLOCK command.
        /// </summary>
        private static void ParcelAndPoint(string pointLayer, string blockName)
        {
            var db = AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Parcels", "");
            AfaStart.Run("PLINE", "100,100", "120,100", "120,110", "C");
            AfaStart.Run("-LAYER", "M", pointLayer, "");
            AfaStart.Run("POINT", "1,1");
            AfaStart.Run("(esri_docFeatureLayer_add \"Parcels\" '((\"GeomType\" . \"Polygon\") (\"LayerFilter\" . \"Parcels\")))");
            AfaStart.Run($"(esri_docFeatureLayer_add \"{pointLayer}\" '((\"GeomType\" . \"Point\") (\"LayerFilter\" . \"{pointLayer}\")))");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var block = new BlockTableRecord { Name = blockName };
                ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(block);
                tr.AddNewlyCreatedDBObject(block, true);
                var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.5);
                block.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);
                tr.Commit();
            }
        }

        [Fact]
        public void GenerateSublayersSortsTheFeaturesOntoSublayersThatAResetClearsAndTheFileKeeps()
        {
            AddSampleSite();
            // Layer 1 is Poles, field 1 its KIND.
            AfaStart.Run("ESRI_FeatureLayer", "1", "Generate-sublayers", "1");
            // The sublayers follow the order Wood, Steel, Concrete, and each gets a CAD layer
            // named ESRI_Poles_ plus its name.
            Assert.Equal("(\"Wood\" \"Steel\" \"Concrete\")", AfaStart.Run("(esri_sublayer_names \"Poles\")").Trim());
            Assert.Contains("COGOPOINT  Layer: \"ESRI_Poles_Steel\"", AfaStart.Run("LIST", "ALL", ""));
            // The service has no subtypes of its own, so the reset leaves none.
            Assert.Equal("T", AfaStart.Run("(esri_testResetTypeField \"Poles\")").Trim());
            Assert.DoesNotContain("ESRI_Poles_", AfaStart.Run("LIST", "ALL", ""));

            // The reset removed the sublayers, so they are generated again before the copy.
            AfaStart.Run("ESRI_FeatureLayer", "1", "Generate-sublayers", "1");
            // A document layer takes the sublayers as its subtypes.
            Assert.Equal("\"PolesFL\"", AfaStart.Run("(esri_docFeaturelayer_copy \"Poles\" \"PolesFL\")").Trim());
            // A fresh name in the temp folder, so no existing drawing is overwritten.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                Assert.DoesNotContain(string.Format(Strings.WebFeatureLayer_ErrorSaving, "Poles"), AfaStart.Run("SAVEAS", file));
                Assert.DoesNotContain("Error reading", AfaStart.Run("OPEN", file));
                // The reopened drawing still has the web layer's sublayers.
                Assert.Contains("\"Steel\"", AfaStart.Run("(esri_sublayer_names \"Poles\")"));
                // The copy lists its subtypes in a different order from the sublayers.
                Assert.Equal("(\"Concrete\" \"Steel\" \"Wood\")", AfaStart.Run("(esri_subtype_names \"PolesFL\")").Trim());
            }
            finally { File.Delete(file); }
        }

        /// <summary>A new drawing with the sample site's web feature layers, once their features are drawn; gives the handle of a pole.</summary>
        private string AddSampleSite()
        {
            AfaStart.NewDrawing();
            // Only the last printed line holds the function's result.
            Assert.Equal("T", AfaStart.Run($"(esri_webFeatureLayer_add \"{_server.Url}/server/rest/services/SampleSite/FeatureServer\")").Trim().Split('\n')[^1]);
            // The layers are added and drawn after the function has answered.
            for (var tries = 0; tries < 100; tries++)
            {
                var listed = AfaStart.Run("LIST", "ALL", "");
                if (Regex.Matches(listed, "Layer: \"ESRI_Parcels\"").Count == 3)
                    return Regex.Match(listed, "COGOPOINT  Layer: \"ESRI_Poles\"  Handle = (\\w+)").Groups[1].Value;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The sample site's features were not drawn.");
        }
    }
}
