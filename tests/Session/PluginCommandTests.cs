using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Tests.Session
{
    /// <summary>
    /// Plug-in 1's LISP functions and plug-in 2's commands through the console program's host, plug-in 1 started behind its licence check.
    /// </summary>
    public class PluginCommandTests
    {
        [Fact]
        public void FeatureLayerAndItsFieldReadBack()
        {
            AfaStart.NewDrawing();
            Assert.Equal("\"Parcels\"", AfaStart.Run("(esri_docFeatureLayer_add \"Parcels\" '((\"GeomType\" . \"Polygon\")))").Trim());
            Assert.Equal("(\"Parcels\")", AfaStart.Run("(esri_docFeatureLayer_names)").Trim());
            Assert.Equal("\"Owner\"", AfaStart.Run("(esri_fielddef_add \"Parcels\" '((\"Name\" . \"Owner\")))").Trim());
            Assert.Equal("(\"EntityHandle\" \"EntityType\" \"Owner\")", AfaStart.Run("(esri_fielddef_names \"Parcels\")").Trim());
        }

        [Fact]
        public void RunChecksReportsAnUnclosedPolyline()
        {
            AfaStart.NewDrawing();
            typeof(ArcGISForAutoCADAPIFactory).GetField("_AFACommands", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            AfaStart.Run("-LAYER", "M", "Units", "");
            AfaStart.Run("PLINE", "0,0", "10,0", "10,10", "");
            AfaStart.Run("(esri_docFeatureLayer_add \"Units\" '((\"GeomType\" . \"Polyline\") (\"LayerFilter\" . \"Units\")))");
            new LayerConfiguration { UnitBoundaryLayer = "Units" }.Save();

            Assert.Contains(string.Format(Strings.ErrorsFound_Text, Strings.ApplicationName, 1, 1, Strings.UnclosedPolylineCheckName), AfaStart.Run("ESRI_INDOORS_RunChecks"));
        }

        [Fact]
        public void ConfigureDialogLeavesNoHandlerOnTheLayerEditorsEvent()
        {
            AfaStart.NewDrawing();
            var handlers = typeof(IndoorsForAutoCAD.UI.FeatureLayerEditorViewModel).GetField("OnDocumentFeatureLayerCollectionChanged", BindingFlags.NonPublic | BindingFlags.Static);
            int Count() => (handlers.GetValue(null) as System.Delegate)?.GetInvocationList().Length ?? 0;
            var before = Count();

            AfaStart.Run("ESRI_INDOORS_Configure");

            Assert.Equal(before, Count());
        }

        [Fact]
        public void AfaNetDeletesTheNamedAttributes()
        {
            var db = AfaStart.NewDrawing();
            AfaStart.Run("-LAYER", "M", "Trees", "");
            AfaStart.Run("POINT", "1,1");
            AfaStart.Run("(esri_docFeatureLayer_add \"Trees\" '((\"GeomType\" . \"Point\") (\"LayerFilter\" . \"Trees\")))");
            AfaStart.Run("(esri_fielddef_add \"Trees\" '((\"Name\" . \"Species\")))");
            Assert.Equal("T", AfaStart.Run("(esri_attributes_set (entlast) \"Trees\" '((\"Species\" . \"Oak\")))").Trim());
            Assert.Contains("Oak", AfaStart.Run("(esri_attributes_get (entlast))"));

            var point = ((BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Last();
            Assert.True(ArcGISForAutoCADNet.AFANet.EsriAttributesDelete(Application.DocumentManager.MdiActiveDocument, point, new[] { "Species" }));
            Assert.DoesNotContain("Oak", AfaStart.Run("(esri_attributes_get (entlast))"));
        }
    }
}
