using System;
using System.Threading.Tasks;
using ArcGISForCad.Portal;
using Esri.ArcGISRuntime.Security;
using Xunit;

namespace Tests.MapServer
{
    public class PortalTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture _server;

        public PortalTests(MapServerFixture server) => _server = server;

        [Fact]
        public async Task AddsTheServerAsAPortalAndFindsOrCreatesAFolderOfTheSignedInUser()
        {
            var manager = new PortalManager();
            var url = new Uri(_server.Url + "/portal");
            Assert.True(await manager.TestPortalAsync(url));
            var portal = manager.AddPortal(url, "Local");
            Assert.Same(portal, manager.AddPortal(new Uri(_server.Url + "/portal/"), "Again"));

            AuthenticationManager.Current.AddCredential(await AuthenticationManager.Current.GenerateCredentialAsync(url, "cad_user", "cad_pass"));
            var runtimePortal = await manager.GetRuntimePortalAsync(portal.PortalUrl);
            Assert.Equal("cad_user", runtimePortal.User.UserName);

            // AfcPortal.InitializeFromRuntimePortal would wrap the user too, but it touches WPF image types.
            var user = new AfcPortalUser(runtimePortal.User);
            var created = await user.FindOrCreateFolderAsync("Drawings");
            Assert.Equal(created, await user.FindOrCreateFolderAsync("Drawings"));
            Assert.Equal(created.Value.Value, (await user.GetUserFoldersAsync())["Drawings"]);
        }
    }
}
