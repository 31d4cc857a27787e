using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Resources.Localization;
using Esri.ArcGISRuntime.Security;
using AuthenticationManager = Esri.ArcGISRuntime.Security.AuthenticationManager;
using Tests.MapServer;
using Xunit;

namespace Tests.Session
{
    /// <summary>
    /// Plug-in 1's portal, proxy, map-layer, project-area and coordinate-system jobs through the console's dispatch, web jobs
    /// against the map-server replacement.
    /// </summary>
    public class MapPortalJobTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture _server;

        public MapPortalJobTests(MapServerFixture server) => _server = server;

        [Fact]
        public void PortalCommandAddsAPortalAndRefusesAHostThatDoesNotResolve()
        {
            AfaStart.NewDrawing();
            // The count is kept to show that a refused URL adds no portal.
            var count = AfcSession.PortalManager.Portals.Count;
            // The .invalid top-level domain is reserved and never resolves.
            Assert.Contains(Strings.PortalSelector_Invalid_PortalUrl, AfaStart.Run("ESRI_Portal", "0", "http://portal.example.invalid/portal"));
            Assert.Equal(count, AfcSession.PortalManager.Portals.Count);

            // The sign-in window's part: the user's credential is known to the runtime.
            var url = _server.Url + "/portal";
            // Blocks until the runtime has produced the credential for the replacement's portal.
            AuthenticationManager.Current.AddCredential(AuthenticationManager.Current.GenerateCredentialAsync(new Uri(url), "cad_user", "cad_pass").Result);
            var printed = AfaStart.Run("ESRI_Portal", "0", url, "signIn");
            Assert.Contains(url, printed);
            Assert.Contains(Strings.Command_Finished, printed);
            Assert.Contains(AfcSession.PortalManager.Portals, p => p.PortalUrl.AbsoluteUri == url);
            Assert.Equal(url, AfcSession.PortalManager.CurrentPortal?.PortalUrl.AbsoluteUri);
            Assert.True(AfcSession.PortalManager.CurrentPortal.IsSignedIn);
        }

        [Fact]
        public void ProxyCredentialReachesTheRequestsOfThePlugIn()
        {
            AfaStart.NewDrawing();
            // Port 0 lets the system pick a free port, which is read back below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var proxyUrl = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            string authorization = null;
            // A proxy that asks for basic credentials and answers every authorized request itself.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Several requests may arrive on one connection. Each one's header lines are
                    // read up to the blank line.
                    for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
                    {
                        string header = null;
                        for (; !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                            if (line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase)) header = line.Substring(20).Trim();
                        // Only the first credential seen is kept.
                        authorization ??= header;
                        // The 407 with a Basic challenge makes the client retry with its proxy
                        // credential; authorized requests get an empty JSON object, 2 bytes long.
                        var answer = header == null
                            ? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\n\r\n"
                            : "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 2\r\n\r\n{}";
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
                    }
                }
            });
            // Both defaults are process-wide, so they are restored in the finally block.
            var (httpProxy, webProxy) = (HttpClient.DefaultProxy, WebRequest.DefaultWebProxy);
            try
            {
                // The machine's proxy, then what ESRI_Proxy does with the credential that its window asks for.
                HttpClient.DefaultProxy = WebRequest.DefaultWebProxy = new WebProxy(proxyUrl, false);
                // The private static method is reached through reflection.
                typeof(ArcGISForAutoCAD.App.SessionCommands).GetMethod("SetProxyCredential", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { proxyUrl, new NetworkCredential("proxy_user", "proxy_pass") });

                // Port 1 is never reached directly: the proxy answers for it.
                Assert.Contains("http://127.0.0.1:1/portal", AfaStart.Run("ESRI_Portal", "0", "http://127.0.0.1:1/portal", "Cancel"));
                // Basic credentials are "user:password" in Base64 after "Basic ".
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("proxy_user:proxy_pass")), authorization);
            }
            finally
            {
                (HttpClient.DefaultProxy, WebRequest.DefaultWebProxy) = (httpProxy, webProxy);
                listener.Stop();
            }
        }

        [Fact]
        public void ImageServiceAddedByUrlIsNamedAndAnUnknownMapLayerIsReported()
        {
            AfaStart.NewDrawing();
            // The result's last line is the new map layer's id, 1.
            Assert.EndsWith("\n1", AfaStart.Run($"(esri_mapLayer_add \"{_server.Url}/server/rest/services/Elevation/ImageServer\")").Trim());
            Assert.Equal("((1 . \"Elevation\"))", AfaStart.Run("(esri_mapLayers)").Trim());

            // An unknown id, 7, is answered the same way by get, set and remove.
            var notFound = $"(nil (\"Error\" . \"{Strings.MapLayer_NotFound}\"))";
            Assert.Equal(notFound, AfaStart.Run("(esri_mapLayer_get 7)").Trim());
            Assert.Equal(notFound, AfaStart.Run("(esri_mapLayer_set 7 '(\"Visibility\" . T))").Trim());
            Assert.Equal(notFound, AfaStart.Run("(esri_mapLayer_remove 7)").Trim());
        }

        [Fact]
        public void ProjectAreaSetFromPointsInADrawingWithoutACoordinateSystem()
        {
            AfaStart.NewDrawing();
            var printed = AfaStart.Run("ESRI_ProjectArea", "Set", "Area", "0,0", "10,10");
            Assert.Contains(Strings.ProjectArea_DefaultCoordinateSystemWarning, printed);
            Assert.Contains(Strings.Command_Finished, printed);
            Assert.Contains("0,0  10,10", AfaStart.Run("ESRI_ProjectArea", "List"));
        }

        [Fact]
        public void CoordinateSystemSetByAWkidThatOnlyTheListKnows()
        {
            AfaStart.NewDrawing();
            // The coordinate system list loads in the background; this waits up to 30 seconds.
            Assert.True(SpinWait.SpinUntil(() => JsonCoordinateSystemRepository.Repository != null, TimeSpan.FromSeconds(30)));

            // The result is a LISP string, so the quotes inside the definition come back escaped.
            Assert.StartsWith("\"PROJCS[\\\"ETRS89 / UTM zone 32N\\\"", AfaStart.Run("(esri_coordsys_set 25832)").Trim());
            Assert.Contains("AUTHORITY[\\\"EPSG\\\", \\\"25832\\\"]", AfaStart.Run("(esri_coordsys_get)"));
            // A WKID that cannot be resolved is answered with nil and an error pair.
            Assert.Equal($"(nil (\"Error\" . \"{Strings.CoordinateSystem_InvalidWKID}\"))", AfaStart.Run("(esri_coordsys_set 9999)").Trim());
        }

        [Fact]
        public void DatumTransformationOfASingleStepIsAdded()
        {
            AfaStart.NewDrawing();
            Assert.True(SpinWait.SpinUntil(() => JsonCoordinateSystemRepository.Repository != null, TimeSpan.FromSeconds(30)));

            // Two references and one group of four values: six arguments.
            var nad27 = "GEOGCS[\\\"NAD27\\\",DATUM[\\\"North_American_Datum_1927\\\",SPHEROID[\\\"Clarke 1866\\\",6378206.4,294.9786982138982]],PRIMEM[\\\"Greenwich\\\",0],UNIT[\\\"degree\\\",0.0174532925199433]]";
            var step = "GEOGTRAN[\\\"NAD_1927_To_WGS_1984_4\\\",METHOD[\\\"Geocentric_Translation\\\"]]";
            Assert.DoesNotContain("Error", AfaStart.Run($"(esri_coordsys_datumTransformations_set \"{nad27}\" 4326 \"Direction\" \"Forward\" \"Step\" \"{step}\")"));
            var listed = AfaStart.Run("(esri_coordsys_datumTransformations)");
            // The target WKID reads back as a string.
            Assert.Contains("(\"To\" . \"4326\")", listed);
            Assert.Contains("(\"Direction\" . \"Forward\") (\"Step\" . \"GEOGTRAN[\\\"NAD_1927_To_WGS_1984_4\\\"", listed);
        }
    }
}
