/*
 * Reads an identify response from a JSON stream. Each entry of its top-level "results" array
 * becomes a result holding a layer id, a layer name and every attribute converted to text. Any
 * exception while reading or parsing is swallowed, so a bad stream yields an empty or partial list
 * instead of throwing. FilterByLayerList returns a new result set with the same LayerName, keeping
 * only entries whose layer id is in the given list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.MapLayers;
using Newtonsoft.Json.Linq;

namespace ArcGISForCad.Document
{
    public class MapIdentifyResult
    {
        public MapIdentifyResult(dynamic item)
        {
            LayerName = item.layerName?.ToString();
            LayerId = item.layerId;

            // A missing or blank layerName is replaced by the id's text; for example, layerId 3
            // gives the name "3".
            if (string.IsNullOrWhiteSpace(LayerName))
                LayerName = LayerId.ToString();

            Attributes = new Dictionary<string, string>();

            dynamic attrs = item.attributes;
            // Walks the JSON properties of the attributes object, storing each value's text under
            // its property name.
            foreach (dynamic pair in attrs )
            {
                string name = pair.Name.ToString();
                dynamic value = pair.Value.ToString();
                Attributes.Add(name, value);
            }
        }

        private MapIdentifyResult()
        {
        }

        public Dictionary<string, string> Attributes { get; }
        public int LayerId { get; }
        public string LayerName { get; }
    }

    public class MapIdentifyResults
    {
        public MapIdentifyResults(string layerName, Stream jsonMemoryStream)
        {
            LayerName = layerName;
            Values = new List<MapIdentifyResult>();

            // Entries parsed before a failure stay in Values; later ones are dropped.
            try {

                var sr = new StreamReader(jsonMemoryStream);
                var myStr = sr.ReadToEnd();
                dynamic obj = JObject.Parse(myStr);

                foreach (dynamic item in obj.results)
                {
                    Values.Add(new MapIdentifyResult(item));
                }
            }
            catch (Exception ) {
                
            }

        }

        private MapIdentifyResults() {}

        private MapIdentifyResults(string layerName, IEnumerable<MapIdentifyResult> results)
        {
            LayerName = layerName;
            Values = new List<MapIdentifyResult>(results);
        }
        public string LayerName { get; }

        public List<MapIdentifyResult> Values { get; }

        public MapIdentifyResults FilterByLayerList(IEnumerable<long> visibleLayers)
        {
            // Each int LayerId is widened to long for the lookup, so ids 0 and 2 match a list {0,
            // 2}.
            var filtered = Values?.FindAll(s => visibleLayers.Contains(s.LayerId));
            return new MapIdentifyResults(LayerName, filtered);
        }

        public AfcWebImageLayer RootLayer { get; }
    }
}
