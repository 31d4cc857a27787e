using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Tests.MapServer;
using Xunit;
using IndoorsStrings = IndoorsForAutoCAD.Resources.Localization.Strings;
using Strings = ArcGISForCad.Resources.Localization.Strings;

namespace Tests.Session
{
    /// <summary>
    /// Plug-in 1's command-line jobs whose methods also hold a window half, or that read a file through the file dialog,
    /// through the console program's host (plug-in 1 started behind its licence check); web jobs on the map-server replacement.
    /// </summary>
    public class DesktopPathTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture _server;

        public DesktopPathTests(MapServerFixture server) => _server = server;

        [Fact]
        public void CoordinateSystemSetAndListedOnTheCommandLine()
        {
            AfaStart.NewDrawing();
            Assert.Contains(Strings.CoordinateSystem_No_WKT_found, AfaStart.Run("-ESRI_CoordinateSystem", "List"));
            Assert.Contains(Strings.CoordinateSystem_InvalidWKID, AfaStart.Run("-ESRI_CoordinateSystem", "Set", "99999"));

            AfaStart.Run("-ESRI_CoordinateSystem", "Set", "3857");
            Assert.Contains("AUTHORITY[\"EPSG\", \"3857\"]", AfaStart.Run("-ESRI_CoordinateSystem", "List"));
        }

        [Fact]
        public void MapServiceAddedByUrlIsIdentifiedOnTheCommandLine()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("-ESRI_CoordinateSystem", "Set", "3857");
            Assert.Contains(Strings.AddData_Success, AfaStart.Run("-ESRI_AddData", _server.Url + "/server/rest/services/LandUse/MapServer"));

            var identified = AfaStart.Run("-ESRI_IdentifyMap", "545000,6866000", "547000,6868000");
            Assert.Contains("USE : Residential", identified);
            Assert.Contains("USE : Industrial", identified);
        }

        [Fact]
        public void SchemaAndIndoorsConfigurationImportedThroughTheFilePrompt()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                AfaStart.NewDrawing();
                AfaStart.Run("-LAYER", "M", "Units", "");
                AfaStart.Run("(esri_docFeatureLayer_add \"Units\" '((\"GeomType\" . \"Polyline\") (\"LayerFilter\" . \"Units\")))");
                new IndoorsForAutoCAD.Common.LayerConfiguration { UnitBoundaryLayer = "Units" }.Save();
                AfaStart.Run("SAVEAS", file);

                // A file that is not there is asked again; the empty answer then cancels.
                AfaStart.NewDrawing();
                Assert.Contains("file not found", AfaStart.Run("ESRI_ImportSchema", file + ".missing", ""));
                Assert.DoesNotContain("Units", AfaStart.Run("(esri_docFeatureLayer_names)"));

                AfaStart.Run("ESRI_ImportSchema", file);
                var names = "";
                for (var clock = Stopwatch.StartNew(); !names.Contains("Units") && clock.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
                    names = AfaStart.Run("(esri_docFeatureLayer_names)").Trim();
                Assert.Equal("(\"Units\")", names);

                AfaStart.NewDrawing();
                // Plug-in 2 reaches plug-in 1 through AFANet again, not through a stand-in that an Indoors test left in its factory.
                typeof(IndoorsForAutoCAD.Common.ArcGISForAutoCADAPIFactory).GetField("_AFACommands", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Assert.Contains(string.Format(IndoorsStrings.ImportConfiguration_Success_Commandline, IndoorsStrings.ApplicationName),
                    AfaStart.Run("ESRI_INDOORS_ImportConfiguration", file));
                Assert.Equal("(\"Units\")", AfaStart.Run("(esri_docFeatureLayer_names)").Trim());
            }
            finally { File.Delete(file); }
        }
    }
}
