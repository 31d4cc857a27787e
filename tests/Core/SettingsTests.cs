using System;
using System.IO;
using ArcGISForCad.App;
using Xunit;

namespace Tests.Core
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAndDefaultProjectionSurviveASaveAndLoad()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                var session = CoreSession.Current;
                session.DefaultWkt = "GEOGCS[\"WGS 84\"]";
                var settings = new ApplicationSettings { LastUsedPortalName = "Local", ConvertVerticalUnits = false, DensifyCurves = true };
                settings.FavoriteWkid.Add(3857);

                ApplicationSettings.SaveSettings(settings);
                session.DefaultWkt = null;
                var loaded = ApplicationSettings.LoadSettings();

                Assert.Equal("Local", loaded.LastUsedPortalName);
                Assert.False(loaded.ConvertVerticalUnits);
                Assert.True(loaded.DensifyCurves);
                Assert.Contains(3857, loaded.FavoriteWkid);
                Assert.Equal("GEOGCS[\"WGS 84\"]", session.DefaultWkt);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                Directory.Delete(folder, true);
            }
        }
    }
}
