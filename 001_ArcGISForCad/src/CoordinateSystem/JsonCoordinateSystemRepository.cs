using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ArcGISForCad.CoordinateSystem
{
    public class JsonBoundingBox
    {
        [JsonProperty("xmin")] public double XMin { get; set; }
        [JsonProperty("ymin")] public double YMin { get; set; }
        [JsonProperty("xmax")] public double XMax { get; set; }
        [JsonProperty("ymax")] public double YMax { get; set; }
    }

    /// <summary>
    /// One entry of the coordinate system list file.
    /// </summary>
    public class JsonCoordinateSystem
    {
        [JsonProperty("wkid")] public int Wkid { get; set; }
        [JsonProperty("wkt")] public string Wkt { get; set; }
        [JsonProperty("area")] public string Area { get; set; }
        [JsonProperty("areaName")] public string AreaName { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("catMajor")] public string CatMajor { get; set; }
        [JsonProperty("catMinor")] public string CatMinor { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("units")] public string Units { get; set; }
        [JsonProperty("projectedBoundingBox")] public JsonBoundingBox ProjectedBoundingBox { get; set; } = new JsonBoundingBox();
    }

    public class JsonGeographicCoordinateSystem : JsonCoordinateSystem
    {
    }

    public class JsonProjectedCoordinateSystem : JsonCoordinateSystem
    {
        [JsonProperty("gcsWkid")] public int AssociatedGeographicCoordinateSystem { get; set; }
    }

    public class JsonVerticalCoordinateSystem : JsonCoordinateSystem
    {
        [JsonProperty("gcsWkid")] public int AssociatedGeographicCoordinateSystem { get; set; }
    }

    /// <summary>
    /// The coordinate systems listed in CoordinateSystems.json beside the assembly. Repository
    /// stays null until Initialize has read the file, and when there is no such file.
    /// </summary>
    internal sealed class JsonCoordinateSystemRepository : CoordinateSystemRepository
    {
        private class JsonFile
        {
            [JsonProperty("geographic")] public List<JsonGeographicCoordinateSystem> Geographic { get; set; } = new();
            [JsonProperty("projected")] public List<JsonProjectedCoordinateSystem> Projected { get; set; } = new();
            [JsonProperty("vertical")] public List<JsonVerticalCoordinateSystem> Vertical { get; set; } = new();
        }

        public static JsonCoordinateSystemRepository Repository { get; private set; }

        public static void Initialize()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(JsonCoordinateSystemRepository).Assembly.Location) ?? string.Empty, "CoordinateSystems.json");
            if (!File.Exists(path)) return;

            var file = JsonConvert.DeserializeObject<JsonFile>(File.ReadAllText(path));
            var repository = new JsonCoordinateSystemRepository();
            repository._coordinateSystems.AddRange(file.Geographic.Concat<JsonCoordinateSystem>(file.Projected).Concat(file.Vertical)
                .Select(cs => new CoordinateSystem(cs)));
            Repository = repository;
        }
    }
}
