using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Tests.MapServer;
using Xunit;

namespace Tests.Session
{
    /// <summary>
    /// Plug-in 1's command-line jobs that reach the CAD host's members and the console's input: labels generated and
    /// picked, related texts, traced boundaries; run through the console's dispatch on a drawing of the test's own.
    /// </summary>
    public class CadHostPathTests
    {
        [Fact]
        public void GeneratedLabelsStandAtTheirFeatures()
        {
            var db = AfaStart.NewDrawing();
            // Before any feature layer exists, the command only reports that.
            Assert.Contains(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers, AfaStart.Run("ESRI_GenerateLabel"));
            AfaStart.Run("-LAYER", "M", "Parcels", "");
            AfaStart.Run("PLINE", "100,100", "120,100", "120,110", "100,110", "C");
            AfaStart.Run("PLINE", "200,200", "230,200", "230,220", "C");
            AfaStart.Run("(esri_docFeatureLayer_add \"Parcels\" '((\"GeomType\" . \"Polygon\") (\"LayerFilter\" . \"Parcels\")))");
            AfaStart.Run("(esri_fielddef_add \"Parcels\" '((\"Name\" . \"Owner\")))");
            // entlast is the triangle, the last polyline drawn, so only it gets an owner.
            AfaStart.Run("(esri_attributes_set (entlast) \"Parcels\" '((\"Owner\" . \"Smith\")))");

            // The polygon with a value gets its label at the middle of its box, the one without none; a polyline's at its middle, turned along it, offset.
            Assert.Contains(string.Format(Strings.Command_LabelsGenerated, 1), AfaStart.Run("-ESRI_GenerateLabel", "2.5", "^C"));
            AfaStart.Run("-LAYER", "M", "Roads", "");
            AfaStart.Run("LINE", "0,0", "10,10", "");
            AfaStart.Run("(esri_docFeatureLayer_add \"Roads\" '((\"GeomType\" . \"Polyline\") (\"LayerFilter\" . \"Roads\")))");
            AfaStart.Run("(esri_fielddef_add \"Roads\" '((\"Name\" . \"Street\")))");
            AfaStart.Run("(esri_attributes_set (entlast) \"Roads\" '((\"Street\" . \"Main\")))");
            // Name is no field of Roads, so the call answers with field-not-found.
            Assert.Contains(Strings.LispError_FieldNotFound, AfaStart.Run("(esri_label_generate \"Roads\" \"Name\")"));
            // The last printed line is the function's result. The OFFSET (0 2 0) moves the label
            // from the line's middle (5,5) to (5,7).
            Assert.Equal("T", AfaStart.Run("(esri_label_generate \"Roads\" \"Street\" '((\"TEXTSIZE\" . \"1.5\") (\"OFFSET\" 0 2 0)))").Trim().Split('\n').Last());
            var texts = Entities(db).OfType<DBText>().ToDictionary(t => t.TextString);
            Assert.Equal(new[] { "Main", "Smith" }, texts.Keys.OrderBy(k => k));
            // The triangle's box runs from 200,200 to 230,220, so its middle is (215,210). Labels
            // go on a layer named after the feature layer and the field.
            Assert.Equal((215.0, 210.0, 2.5, "Parcels_Owner_Labels"), (texts["Smith"].Position.X, texts["Smith"].Position.Y, texts["Smith"].Height, texts["Smith"].Layer));
            // The line from 0,0 to 10,10 runs at 45 degrees.
            Assert.Equal((5.0, 7.0, 1.5, 45.0, "Roads_Street_Labels"), (texts["Main"].Position.X, texts["Main"].Position.Y, texts["Main"].Height, Math.Round(texts["Main"].Rotation * 180 / Math.PI, 6), texts["Main"].Layer));
        }

        [Fact]
        public void PlacedLabelTakesAWholeNumberHeight()
        {
            var db = AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Parcels", "");
            AfaStart.Run("PLINE", "100,100", "120,100", "120,110", "C");
            var parcel = LastHandle(db);
            AfaStart.Run("(esri_docFeatureLayer_add \"Parcels\" '((\"GeomType\" . \"Polygon\") (\"LayerFilter\" . \"Parcels\")))");
            AfaStart.Run("(esri_fielddef_add \"Parcels\" '((\"Name\" . \"Owner\")))");
            AfaStart.Run("(esri_attributes_set (entlast) \"Parcels\" '((\"Owner\" . \"Smith\")))");

            // The label stands at the given point, not at the parcel. The whole number 2 is the
            // height and reads as 2.0.
            AfaStart.Run($"(esri_label_place \"Parcels\" \"Owner\" (handent \"{parcel}\") '(40.0 21.0 0.0) 2)");
            var label = Entities(db).OfType<DBText>().Single();
            Assert.Equal(("Smith", 40.0, 21.0, 2.0), (label.TextString, label.Position.X, label.Position.Y, label.Height));
        }

        [Fact]
        public void PickLabelLinksAPickedText()
        {
            var (db, first, second) = TwoParcels();
            // The text is drawn on Notes, the current layer, inside the second parcel.
            AfaStart.Run("TEXT", "210,205", "2", "0", "Jones");
            var text = LastHandle(db);
            AfaStart.Run("LINE", "0,0", "5,5", "");
            var line = LastHandle(db);

            // A line is no text: the pick is offered again; Skip passes the first feature, the text goes to the second.
            var printed = AfaStart.Run("ESRI_PickLabel", "ALL", "", line, "S", text);
            Assert.Contains("[Back/eXit/Remove/Skip]", printed);
            // esri_label_get answers with the picked text's entity.
            Assert.Equal("<Entity name: " + text + ">", AfaStart.Run($"(esri_label_get \"Owner\" (handent \"{second}\"))").Trim());
            // Linking the text also writes its string into the field.
            Assert.Equal("((\"Owner\" . \"Jones\"))", AfaStart.Run($"(esri_attributes_get (handent \"{second}\"))").Trim());
            // The skipped first parcel has no label.
            Assert.Contains(Strings.Label_NoLabelsFound, AfaStart.Run($"(esri_label_get \"Owner\" (handent \"{first}\"))"));
        }

        /// <summary>A new drawing with two parcels of the document layer Parcels, with its field Owner; the layer Notes is made current.</summary>
        private static (Database Db, string First, string Second) TwoParcels()
        {
            var db = AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Parcels", "");
            AfaStart.Run("PLINE", "100,100", "120,100", "120,110", "100,110", "C");
            var first = LastHandle(db);
            AfaStart.Run("PLINE", "200,200", "230,200", "230,220", "C");
            var second = LastHandle(db);
            AfaStart.Run("(esri_docFeatureLayer_add \"Parcels\" '((\"GeomType\" . \"Polygon\") (\"LayerFilter\" . \"Parcels\")))");
            AfaStart.Run("(esri_fielddef_add \"Parcels\" '((\"Name\" . \"Owner\")))");
            AfaStart.Run("-LAYER", "M", "Notes", "");
            return (db, first, second);
        }

        [Fact]
        public void PickLabelBackReturnsToThePreviousFeature()
        {
            var (db, first, second) = TwoParcels();
            // Smith lies inside the first parcel and Jones inside the second.
            AfaStart.Run("TEXT", "110,105", "2", "0", "Smith");
            var smith = LastHandle(db);
            AfaStart.Run("TEXT", "210,205", "2", "0", "Jones");
            var jones = LastHandle(db);

            // B is Back, not the entity of handle B: after Skip it returns to the first feature.
            AfaStart.Run("ESRI_PickLabel", "ALL", "", "S", "B", smith, jones);
            Assert.Equal("((\"Owner\" . \"Smith\"))", AfaStart.Run($"(esri_attributes_get (handent \"{first}\"))").Trim());
            Assert.Equal("((\"Owner\" . \"Jones\"))", AfaStart.Run($"(esri_attributes_get (handent \"{second}\"))").Trim());
        }

        [Fact]
        public void RelatedLabelsNewValueReachesItsTexts()
        {
            var (db, parcel, label, copy) = LabelledParcelAndCopy();
            // The empty entry ends the selection; the label and its copy make two related texts.
            Assert.Contains(string.Format(Strings.RelatedText_StatusMessage, 2), AfaStart.Run("ESRI_RelateText", label, copy, ""));

            // Setting the attribute rewrites every related text.
            AfaStart.Run($"(esri_attributes_set (handent \"{parcel}\") \"Parcels\" '((\"Owner\" . \"Brown\")))");
            Assert.Equal(new[] { "Brown", "Brown" }, Entities(db).OfType<DBText>().Select(t => t.TextString));
        }

        [Fact]
        public void RelatedLabelsStillReachTheirTextsAfterOneIsErased()
        {
            var (db, parcel, label, copy) = LabelledParcelAndCopy();
            AfaStart.Run("TEXT", "160,105", "2", "0", "Jones");
            // The Jones text just drawn is the last entity.
            var erased = Entities(db).Last();
            Assert.Contains(string.Format(Strings.RelatedText_StatusMessage, 3), AfaStart.Run("ESRI_RelateText", label, copy, erased.Handle.ToString(), ""));

            // One of the related texts is erased; the others still follow the attribute.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                tr.GetObject(erased.ObjectId, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            AfaStart.Run($"(esri_attributes_set (handent \"{parcel}\") \"Parcels\" '((\"Owner\" . \"Brown\")))");
            Assert.Equal(new[] { "Brown", "Brown" }, Entities(db).OfType<DBText>().Select(t => t.TextString));
        }

        private static (Database Db, string Parcel, string Label, string Copy) LabelledParcelAndCopy()
        {
            var db = AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Parcels", "");
            AfaStart.Run("PLINE", "100,100", "120,100", "120,110", "100,110", "C");
            var parcel = LastHandle(db);
            AfaStart.Run("(esri_docFeatureLayer_add \"Parcels\" '((\"GeomType\" . \"Polygon\") (\"LayerFilter\" . \"Parcels\")))");
            AfaStart.Run("(esri_fielddef_add \"Parcels\" '((\"Name\" . \"Owner\")))");
            AfaStart.Run("(esri_attributes_set (entlast) \"Parcels\" '((\"Owner\" . \"Jones\")))");
            // The generated label becomes the last entity, so LastHandle picks it up.
            AfaStart.Run("(esri_label_generate \"Parcels\" \"Owner\")");
            var label = LastHandle(db);
            AfaStart.Run("TEXT", "150,105", "2", "0", "Jones");
            var copy = LastHandle(db);
            return (db, parcel, label, copy);
        }

        [Fact]
        public void TracedBoundaryIsClosed()
        {
            // The inner square runs from -5 to 10 on each side, so its area is 15 × 15 = 225. The
            // outer square also encloses the text at 2,3.
            var db = AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Lines", "");
            AfaStart.Run("PLINE", "-5,-5", "10,-5", "10,10", "-5,10", "C");
            AfaStart.Run("PLINE", "-50,-50", "50,-50", "50,50", "-50,50", "C");
            AfaStart.Run("-LAYER", "M", "Names", "");
            AfaStart.Run("TEXT", "2,3", "1", "0", "Hall");
            AfaStart.Run("(esri_docFeatureLayer_add \"Names\" '((\"GeomType\" . \"Annotation\") (\"LayerFilter\" . \"Names\")))");
            AfaStart.Run("(esri_docFeatureLayer_add \"Lines\" '((\"GeomType\" . \"Polyline\") (\"LayerFilter\" . \"Lines\")))");

            // The trace starts at the annotation layer's text and keeps the smallest closed curve around it.
            AfaStart.Run("Esri_TestBoundary", "Areas");
            var area = Entities(db).OfType<Polyline>().Single(p => p.Layer == "Areas");
            Assert.True(area.Closed);
            Assert.Equal(225, area.Area, 6);
            Assert.Equal("1", AfaStart.Run("(esri_featurelayer_featurecount \"Areas\")").Trim());
        }

        /// <summary>
        /// Reads the current space in drawing order; the transaction is only read from and never
        /// committed.
        /// </summary>
        internal static Entity[] Entities(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray();
        }

        /// <summary>
        /// The handle of the newest entity, which the tests take as what was just drawn.
        /// </summary>
        internal static string LastHandle(Database db) => Entities(db).Last().Handle.ToString();
    }

    /// <summary>Plug-in 1's command-line jobs on web feature layers of the map-server replacement.</summary>
    public class CadHostWebPathTests : IClassFixture<MapServerFixture>
    {
        private static readonly string[] Layers = { "Poles", "Cables", "Parcels" };
        private readonly MapServerFixture _server;

        public CadHostWebPathTests(MapServerFixture server) => _server = server;

        /// <summary>
        /// The sample site's three layers added to a new drawing. The call answers before their features are drawn; as on the
        /// host's own thread, the awaited rest resumes on the test's thread between lines, never beside them.
        /// </summary>
        private Database AddSampleSite()
        {
            var db = AfaStart.NewDrawing();
            var previous = SynchronizationContext.Current;
            var thread = new HostThread();
            // Continuations posted to HostThread run only when Pump runs them, on this thread.
            SynchronizationContext.SetSynchronizationContext(thread);
            try
            {
                Assert.Equal("T", AfaStart.Run($"(esri_webFeatureLayer_add \"{_server.Url}/server/rest/services/SampleSite/FeatureServer\")").Trim().Split('\n').Last());
                // A layer has joined once its feature count is neither zero nor an error.
                bool joined() => Layers.All(name => AfaStart.Run($"(esri_featurelayer_featurecount \"{name}\")").Trim() is string count && count != "0" && !count.Contains("Error"));
                // Each pump waits up to 100 ms for the first work, so 600 rounds allow about a
                // minute of idle waiting.
                for (var waited = 0; waited < 600 && !joined(); waited++) thread.Pump();
                Assert.True(joined(), "The web feature layers did not join the drawing: " + AfaStart.Run("(esri_webFeatureLayer_names)"));
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
            return db;
        }

        private sealed class HostThread : SynchronizationContext
        {
            private readonly BlockingCollection<(SendOrPostCallback callback, object state)> _posted = new();
            public override void Post(SendOrPostCallback d, object state) => _posted.Add((d, state));
            /// <summary>Runs what was posted, waiting a little for the first.</summary>
            public void Pump() { for (var wait = 100; _posted.TryTake(out var work, wait); wait = 0) work.callback(work.state); }
        }

        [Fact]
        public void CreateFeatureDrawsPolygonsUntilACancel()
        {
            var db = AddSampleSite();
            // The count before is kept so only the entities drawn by the command are checked.
            var before = CadHostPathTests.Entities(db).Length;

            // MULTIPLE repeats PLINE until the cancel; each polygon is closed, a mistyped point is asked again.
            var printed = AfaStart.Run("ESRI_CreateFeature", "3", "545000,6866000", "545100,6866000", "545100,6866100", "",
                "545200,6866000", "oops", "545300,6866000", "545300,6866100", "", "^C");
            // The mistyped point is reported and asked again, so the second polygon still has
            // three vertices.
            Assert.Contains("Invalid point", printed);
            var drawn = CadHostPathTests.Entities(db).Skip(before).Cast<Polyline>().ToArray();
            // Web parcels are drawn on the layer ESRI_Parcels.
            Assert.Equal(new[] { (true, "ESRI_Parcels", 3), (true, "ESRI_Parcels", 3) }, drawn.Select(p => (p.Closed, p.Layer, p.NumberOfVertices)));

            // Once cancelled, polylines drawn later are left open.
            AfaStart.Run("PLINE", "50,50", "60,50", "60,60", "");
            Assert.False(((Polyline)CadHostPathTests.Entities(db).Last()).Closed);
        }

        [Fact]
        public void WebFeatureLayerMovesToAnotherCadLayerAndItsDrawingIsSaved()
        {
            var db = AddSampleSite();
            AfaStart.Run("-LAYER", "M", "Poles", "");
            // CADLAYER moves the Poles features onto the CAD layer Poles.
            Assert.Equal("T", AfaStart.Run("(esri_webFeatureLayer_set \"Poles\" \"\" '((\"CADLAYER\" . \"Poles\")))").Trim());
            Assert.Equal(3, CadHostPathTests.Entities(db).Count(e => e.Layer == "Poles"));

            // A unique temporary file, deleted in the finally block.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                Assert.Contains("Saved " + file, AfaStart.Run("SAVEAS", file));
                AfaStart.Run("OPEN", file);
                // The reopened drawing still lists all three web layers. Both sides are sorted
                // because the order is not kept.
                Assert.Equal(Layers.OrderBy(n => n), AfaStart.Run("(esri_webFeatureLayer_names)").Trim('(', ')', ' ', '\n', '\r').Split(' ').Select(n => n.Trim('"')).OrderBy(n => n));
                Assert.Contains("(\"CADLAYER\" . \"Poles\")", AfaStart.Run("(esri_webFeatureLayer_get \"Poles\")"));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void EditedWebFeatureIsCommittedToItsService()
        {
            var db = AddSampleSite();
            // Before any move, poles are drawn on ESRI_Poles.
            var pole = CadHostPathTests.Entities(db).First(e => e.Layer == "ESRI_Poles").Handle;
            Assert.Equal("T", AfaStart.Run($"(esri_attributes_set (handent \"{pole}\") \"Poles\" '((\"NAME\" . \"Pole Z\")))").Trim());
            // Committing a layer that does not exist answers with an error.
            Assert.Contains("Error", AfaStart.Run("(esri_webFeatureLayer_commit \"Nothing\")"));

            AfaStart.Run("(esri_webFeatureLayer_commit \"Poles\")");
            using var client = new System.Net.Http.HttpClient();
            // The service is queried directly to see the committed value.
            var served = client.GetStringAsync(_server.Url + "/server/rest/services/SampleSite/FeatureServer/0/query?where=1%3D1&outFields=NAME&f=json").Result;
            Assert.Contains("Pole Z", served);
        }
    }
}
