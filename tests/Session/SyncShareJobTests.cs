using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ArcGISForCad.App;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Tests.MapServer;
using Xunit;

namespace Tests.Session
{
    /// <summary>
    /// Plug-in 1's synchronizing and sharing jobs and its diagnostic commands through the console program's host;
    /// web feature layers and the portal come from the map-server replacement.
    /// </summary>
    public class SyncShareJobTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture _server;

        public SyncShareJobTests(MapServerFixture server) => _server = server;

        /// <summary>
        /// Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so a timeout
        /// fails the test rather than passing silently.
        /// </summary>
        private static void Wait(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        /// <summary>A drawing saved under a file name (which the document takes), in Web Mercator.</summary>
        private static string NamedDrawing()
        {
            AfaStart.NewDrawing();
            // A fresh temporary name per test, so drawings saved by different tests never collide.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dwg");
            AfaStart.Run("SAVEAS", file);
            // Repeats until the coordinate-system command no longer reports an error, within
            // Wait's limit.
            Wait(() => !AfaStart.Run("(esri_coordsys_set 3857)").Contains("Error"));
            return file;
        }

        /// <summary>Points drawn on a new CAD layer, made a document feature layer of the same name.</summary>
        private static void PointLayer(string name, params string[] points)
        {
            AfaStart.Run("-LAYER", "Make", name, "");
            foreach (var point in points) AfaStart.Run("POINT", point);
            // The filter matches the CAD layer just made current, so the feature layer takes
            // exactly the points drawn above.
            AfaStart.Run($"(esri_docFeatureLayer_add \"{name}\" '((\"GeomType\" . \"Point\") (\"LayerFilter\" . \"{name}\")))");
        }

        private string Share(string name, string service = null, string options = "")
        {
            var portal = _server.Url + "/portal";
            // Credentials are stored for the portal before every share, so sharing never has to
            // prompt for them.
            AfaStart.Run($"(esri_credential_Set \"{portal}\" \"cad_user\" \"cad_pass\")");
            // The service name defaults to the layer name; passing another name lets a test aim at
            // a service that already exists.
            return AfaStart.Run($"(esri_featurelayer_share \"{service ?? name}\" \"{name}\" \"{portal}\" {options})").Trim();
        }

        private long ServiceCount(string name) => new FeatureServiceRequests($"{_server.Url}/server/rest/services/{name}/FeatureServer/0").GetFeatureCount();

        [Fact]
        public void ShareSendsTheLayersFeaturesToTheNewServiceAndSavesTheNamedDrawingUnlessSavingIsDisabled()
        {
            var file = NamedDrawing();
            PointLayer("Manholes", "545500,6866500", "545600,6866600");
            PointLayer("Valves", "545700,6866700");
            // Emptying the file lets the assertions tell whether sharing saved the drawing: it
            // stays empty if not, and holds drawing content if so.
            File.WriteAllText(file, "");

            // Saving stays disabled only for the first share; the finally turns it back on even if
            // sharing throws, so later shares here do save.
            AfaStart.Run("Esri_TestDisableSaveOnSync");
            string item;
            // The item page link is the last line of the command's output.
            try { item = Share("Manholes", options: "'((\"ShareWithEveryone\" . T))").Split('\n').Last(); }
            finally { AfaStart.Run("Esri_TestEnableSaveOnSync"); }
            Assert.StartsWith($"\"{_server.Url}/portal/home/item.html?id=", item);
            using (var http = new HttpClient())
                Assert.Contains("\"access\":\"public\"", http.GetStringAsync($"{_server.Url}/portal/sharing/rest/content/items/{item.Split("id=")[1].Trim('"')}?f=json").Result);
            // Both Manholes points reached the new service.
            Assert.Equal(2, ServiceCount("Manholes"));
            // The shared layer becomes a web feature layer, while the unshared Valves stays a
            // document feature layer.
            Assert.Equal("(\"Manholes\")", AfaStart.Run("(esri_webFeatureLayer_names)").Trim());
            Assert.Equal("(\"Valves\")", AfaStart.Run("(esri_docFeatureLayer_names)").Trim());
            Assert.Equal("", File.ReadAllText(file));

            // Sharing under an existing service name is refused.
            Assert.Contains(Strings.Sharing_ServiceInvalidOrAlreadyExists, Share("Valves", "Manholes"));
            Assert.Contains(Strings.WebFeatureLayer_SynchronizingComplete, Share("Valves"));
            Assert.Equal(1, ServiceCount("Valves"));
            // Saving is enabled again, so this share wrote the drawing.
            Assert.StartsWith("CADHOST-DRAWING", File.ReadAllText(file));
        }

        [Fact]
        public void SharedLayerWithEditorTrackingKeepsItsGlobalIdField()
        {
            NamedDrawing();
            PointLayer("Hatches", "545500,6866500");

            Share("Hatches");
            using (var http = new HttpClient())
            {
                var layer = http.GetStringAsync($"{_server.Url}/server/rest/services/Hatches/FeatureServer/0?f=json").Result;
                Assert.Contains("created_user", layer);
                Assert.Contains("esriFieldTypeGlobalID", layer);
            }
        }

        [Fact]
        public void FakeServerFailFailsTheNextSynchronizationOnly()
        {
            NamedDrawing();
            PointLayer("Hydrants", "545500,6866500");
            PointLayer("Meters", "545600,6866600");

            AfaStart.Run("ESRI_TestFakeServerFail");
            // The simulated failure message names the layer being synchronized.
            Assert.Contains(string.Format(Strings.WebFeatureLayer_SimulatedServerFailure, "Hydrants"), Share("Hydrants"));
            Assert.Equal(0, ServiceCount("Hydrants"));
            // Nothing reached the service, and the single point is kept as a pending addition.
            Assert.Contains("(\"Additions\" . 1)", AfaStart.Run("(esri_webFeatureLayer_editcounts \"Hydrants\")"));

            // The failure applies once, so the next synchronization succeeds.
            Assert.DoesNotContain("the server failed", Share("Meters"));
            Assert.Equal(1, ServiceCount("Meters"));
        }

        [Fact]
        public void ChangeLanguageAppliesTheChosenLanguagesCulture()
        {
            AfaStart.NewDrawing();
            // Starting from German makes the switch to English observable.
            AfcSession.CurrentSession.SetCulture(new CultureInfo("de-DE"));

            AfaStart.Run("ESRI_TestChangeLanguage");

            Assert.Equal(Language.en, AfcSession.CurrentSession.AppSettings.Language);
            Assert.Equal("en", Strings.Culture.Name);
        }

        [Fact]
        public void BoundaryTracesALabelledPolygonAroundEachTextOfTheAnnotationLayer()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "Make", "Walls", "");
            AfaStart.Run("PLINE", "0,0", "10,0", "10,10", "0,10", "C");
            AfaStart.Run("PLINE", "10,0", "20,0", "20,10", "10,10", "C");
            AfaStart.Run("-LAYER", "Make", "Labels", "");
            AfaStart.Run("TEXT", "5,5", "1", "0", "Room 1");
            AfaStart.Run("TEXT", "15,5", "1", "0", "Room 2");
            AfaStart.Run("TEXT", "30,5", "1", "0", "Yard");
            AfaStart.Run("(esri_docFeatureLayer_add \"Walls\" '((\"GeomType\" . \"Polyline\") (\"LayerFilter\" . \"Walls\")))");
            AfaStart.Run("(esri_docFeatureLayer_add \"Labels\" '((\"GeomType\" . \"Annotation\") (\"LayerFilter\" . \"Labels\")))");

            // "Yard" at 30,5 lies outside both rectangles, so it gets no boundary; "Rooms" names
            // the layer the boundaries go to.
            Assert.Contains("No boundaries found for Yard", AfaStart.Run("Esri_TestBoundary", "Rooms"));
            Assert.Equal("2", AfaStart.Run("(esri_featurelayer_featurecount \"Rooms\")").Trim());
            // The last entity created is the boundary for "Room 2".
            Assert.Equal("((\"Label\" . \"Room 2\"))", AfaStart.Run("(esri_attributes_get (entlast) '((\"FLNAME\" . \"Rooms\") (\"FIELDNAME\" . \"Label\")))").Trim());
        }

        [Fact]
        public void GeometryDrawsAClosedPolylineBackClosedAndNothingWhenNothingIsPicked()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("PLINE", "0,0", "10,0", "10,10", "C");

            AfaStart.Run("Esri_TestGeometry", "L");
            var drawn = AfaStart.Run("LIST", "L", "");
            Assert.Contains("Closed", drawn);
            // The triangle (0,0), (10,0), (10,10) has area 10 × 10 / 2 = 50.
            Assert.Contains("area  50.0000", drawn);

            // Picking nothing draws nothing, so only the original and the one drawn back above
            // remain.
            AfaStart.Run("Esri_TestGeometry", "");
            // Splitting on the type name yields one more piece than there are polylines.
            Assert.Equal(2, AfaStart.Run("LIST", "ALL", "").Split("LWPOLYLINE").Length - 1);
        }

        [Fact]
        public void GeometryDrawsASmallArcOfAPolylineBackThroughItsEnd()
        {
            var db = AfaStart.NewDrawing();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // An arc of 1.5 degrees from (0,0) to (10,0), then a straight piece up to (10,10).
                var polyline = new Polyline();
                // The bulge is the tangent of a quarter of the included angle: tan(1.5° / 4) ≈
                // 0.00654.
                polyline.AddVertexAt(0, new Point2d(0, 0), Math.Tan(1.5 * Math.PI / 180 / 4), 0, 0);
                polyline.AddVertexAt(1, new Point2d(10, 0), 0, 0, 0);
                polyline.AddVertexAt(2, new Point2d(10, 10), 0, 0, 0);
                ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(polyline);
                tr.AddNewlyCreatedDBObject(polyline, true);
                tr.Commit();
            }

            AfaStart.Run("Esri_TestGeometry", "L");
            // Two polylines: the original and the one drawn back.
            Assert.Equal(2, AfaStart.Run("LIST", "ALL", "").Split("LWPOLYLINE").Length - 1);
            var drawn = AfaStart.Run("LIST", "L", "");
            // The drawn-back polyline passes through the arc's end and on to the corner.
            Assert.Contains("at point  X=10.0000  Y=0.0000", drawn);
            Assert.Contains("at point  X=10.0000  Y=10.0000", drawn);
        }
    }
}
