using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.Locators;
using ArcGISForCad.Resources.Localization;
using Esri.ArcGISRuntime.Security;
using Tests.Session;
using Xunit;

namespace Tests.MapServer
{
    /// <summary>
    /// Plug-in 1's jobs through the console host's dispatch that reach the map runtime's projection and credentials and the map server's
    /// pages and geocoder. Layers that a LISP call adds after it has answered are waited for.
    /// </summary>
    public class StandInPathTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture _server;

        public StandInPathTests(MapServerFixture server) => _server = server;

        [Fact]
        public void WebMercatorDrawingTakesTheWholeWorldAsItsProjectArea()
        {
            AfaStart.NewDrawing();
            Assert.Contains("Pseudo-Mercator", AfaStart.Run("(esri_coordsys_set 3857)"));
            Assert.Equal(LastLine(AfaStart.Run("(esri_coordsys_set 3857)")), LastLine(AfaStart.Run("(esri_coordsys_get)")));

            Assert.Contains("Command finished.", AfaStart.Run("ESRI_ProjectArea", "Set", "World"));
            var corners = Regex.Match(AfaStart.Run("ESRI_ProjectArea", "List"), @"(\S+),(\S+)  (\S+),(\S+)").Groups.Values.Skip(1).Select(g => Math.Round(double.Parse(g.Value), 2));
            Assert.Equal(new[] { -20037508.34, -20037508.34, 20037508.34, 20037508.34 }, corners);
        }

        [Fact]
        public async Task BranchIsCreatedOnAVersionedServiceWithTheTokenOfItsPortal()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("(esri_coordsys_set 3857)");
            Assert.Equal("T", LastLine(AfaStart.Run("(esri_webFeatureLayer_add \"" + _server.Url + "/server/rest/services/SampleSite/FeatureServer/0\")")));
            WebFeatureLayerNamesOnceThere("Poles");
            Assert.Equal($"(nil (\"Error\" . \"{Strings.LispError_GenericError}\"))", LastLine(AfaStart.Run("(esri_webFeatureLayer_createBranch \"Poles\" \"Survey\")")));

            // Signing in at the portal ends in the token that its sign-in dialog gets (the dialog is WPF).
            var credential = await AuthenticationManager.Current.GenerateCredentialAsync(new Uri(_server.Url + "/portal/sharing/rest"), "cad_user", "cad_pass");
            AuthenticationManager.Current.AddCredential(credential);
            try
            {
                Assert.Equal("\"cad_user.Survey\"", LastLine(AfaStart.Run("(esri_webFeatureLayer_createBranch \"Poles\" \"Survey\")")));
                Assert.Contains("(\"ACCESS\" . \"Private\")", AfaStart.Run("(esri_webFeatureLayer_branchInfo \"Poles\" \"cad_user.Survey\")"));
            }
            finally { AuthenticationManager.Current.RemoveCredential(credential); }
        }

        [Fact]
        public void ItemPageAddsTheItemsLayers()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("(esri_coordsys_set 3857)");
            Assert.Equal("T", LastLine(AfaStart.Run("(esri_webLayer_add \"" + _server.Url + "/portal/home/item.html?id=b0000000000000000000000000000001\")")));
            Assert.Equal("(\"Poles\" \"Cables\" \"Parcels\")", WebFeatureLayerNamesOnceThere("Parcels"));
        }

        [Fact]
        public void AddressIsLocatedInTheDrawingsCoordinates()
        {
            AfaStart.NewDrawing();
            AfaStart.Run("(esri_coordsys_set 4326)");
            AfaStart.Run("-ESRI_LocatorManage", "Add", _server.Url + "/server/rest/services/Addresses/GeocodeServer");
            bool Mine(AfcLocator locator) => locator.LocatorUrl.AbsoluteUri.StartsWith(_server.Url);
            SpinWait.SpinUntil(() => AfcSession.LocatorManager.Locators.Any(Mine), TimeSpan.FromSeconds(30));
            var number = AfcSession.LocatorManager.Locators.ToList().FindIndex(Mine) + 1;

            // The seed has the address at 545610, 6866720 in Web Mercator.
            var located = Regex.Match(AfaStart.Run("-ESRI_Locate", number.ToString(), "5 Mill Lane"), @"located at X: (\S+), Y: (\S+),");
            Assert.Equal(4.901298, Math.Round(double.Parse(located.Groups[1].Value), 6));
            Assert.Equal(52.366793, Math.Round(double.Parse(located.Groups[2].Value), 6));
        }

        private static string LastLine(string printed) => printed.Trim().Split('\n').Last().Trim();

        /// <summary>The names of the drawing's web feature layers once the one named is among them (they are added after the call returns; at most 30 s).</summary>
        private static string WebFeatureLayerNamesOnceThere(string name)
        {
            var names = AfaStart.Run("(esri_webFeatureLayer_names)");
            for (var waited = 0; !names.Contains($"\"{name}\"") && waited < 300; waited++, Thread.Sleep(100)) names = AfaStart.Run("(esri_webFeatureLayer_names)");
            return LastLine(names);
        }
    }
}
