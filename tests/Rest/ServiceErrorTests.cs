using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ArcGISForCad.Rest.Exceptions;
using ArcGISForCad.Rest.Maps;
using ArcGISForCad.Rest.UsersGroupsItems;
using Esri.ArcGISRuntime.Portal;
using Xunit;

namespace Tests.Rest
{
    public class ServiceErrorTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read and released for
            // the HTTP listener to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Answers requests on a loopback port with the JSON that answer gives, and keeps "path body" of each.</summary>
        private static (string url, List<string> requests, HttpListener listener) Serve(Func<string, string> answer)
        {
            var url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var requests = new List<string>();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var path = context.Request.Url.AbsolutePath;
                    // Locked because the test reads the list on its own thread while this loop
                    // adds to it.
                    lock (requests) requests.Add(path + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                    var body = System.Text.Encoding.UTF8.GetBytes(answer(path));
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
            return (url, requests, listener);
        }

        [Fact]
        public async Task FailedShareRequestIsReturnedAsRestResponseException()
        {
            // The portal's self request and the user request both name user ann, so CreateAsync
            // yields a signed-in user.
            var (url, _, listener) = Serve(path => path.EndsWith("/portals/self") ? "{\"user\":{\"username\":\"ann\"}}" : "{\"username\":\"ann\"}");
            using (listener)
            {
                var user = (await ArcGISPortal.CreateAsync(new Uri(url), CancellationToken.None)).User;
                // The sharing URL points at a second free port where nothing listens.
                var response = new UserRequests($"http://127.0.0.1:{FreePort()}/sharing/rest", user)
                    .ShareItemAsync("item1", true, false, new List<string> { "g1" });

                // The failure is carried in the response, not thrown, and the item id is kept.
                Assert.Equal("item1", response.ItemId);
                Assert.IsType<RestResponseException>(response.Exception);
                Assert.Empty(response.NotSharedWith);
            }
        }

        [Fact]
        public async Task ExportPostsItsFieldsToTheExportEndpoint()
        {
            var (url, requests, listener) = Serve(_ => "{}");
            using (listener)
            {
                var response = await new MapService { Uri = new Uri(url + "MapServer") }.Export(new ExportMapParameters { Size = new[] { 8, 6 }, Token = "a b" });

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The fields are form-encoded in the body, so the comma becomes %2C and the space
                // a plus.
                Assert.Equal(new[] { "/MapServer/export f=json&size=8%2C6&token=a+b" }, requests);
                // Identify parameters left empty give null.
                Assert.Null(await new MapService { Uri = new Uri(url + "MapServer") }.Identify(new IdentifyMapParameters()));
            }
        }
    }
}
