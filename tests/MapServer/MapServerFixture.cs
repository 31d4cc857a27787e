using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Tests.MapServer
{
    /// <summary>
    /// Starts the replacement of the map and portal REST server (stubs/MapServer) as its README says, on a free port
    /// (port 0: the server tells the one it got), for the tests of one class, and stops it after them.
    /// </summary>
    public sealed class MapServerFixture : IDisposable
    {
        private readonly Process _process;

        public MapServerFixture()
        {
            var project = Path.GetFullPath(Path.Combine(SourceFolder(), "..", "..", "stubs", "MapServer"));
            _process = Process.Start(new ProcessStartInfo("dotnet", $"run --project \"{project}\" -- --urls http://127.0.0.1:0")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            var started = Task.Run(() =>
            {
                for (var line = _process.StandardOutput.ReadLine(); line != null; line = _process.StandardOutput.ReadLine())
                {
                    var match = Regex.Match(line, @"Now listening on: (http://\S+)");
                    if (match.Success) return match.Groups[1].Value;
                }
                return null;
            });
            Url = started.Wait(TimeSpan.FromMinutes(3)) ? started.Result : null;
            if (Url == null)
            {
                Dispose();
                throw new InvalidOperationException("The map server did not start.");
            }
            Task.Run(() => _process.StandardOutput.ReadToEnd());
        }

        /// <summary>http://127.0.0.1:port; the portal is under /portal, the services under /server/rest/services.</summary>
        public string Url { get; }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }

        private static string SourceFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
    }
}
