using System;
using System.Collections.Generic;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.JsonConverters;
using Newtonsoft.Json;
using Xunit;

namespace Tests.Rest
{
    public class JsonConverterTests
    {
        private class Dated
        {
            [JsonConverter(typeof(UnixTimestampConverter))]
            public DateTime When { get; set; }
        }

        [Fact]
        public void UnixTimestampsAreMillisecondsBothWays()
        {
            var when = new DateTime(2024, 5, 6, 7, 8, 9, 500);
            var json = JsonConvert.SerializeObject(new Dated { When = when });
            // The value is milliseconds since the Unix epoch, so the half second is kept as 500.
            Assert.Equal("{\"When\":1714979289500}", json);
            Assert.Equal(when, JsonConvert.DeserializeObject<Dated>(json).When);
            // A null reads as the epoch itself, not as an error.
            Assert.Equal(new DateTime(1970, 1, 1), JsonConvert.DeserializeObject<Dated>("{\"When\":null}").When);
        }

        [Fact]
        public void ConvertibleValuesReadAsTheirOwnTypesAndOthersAsNull()
        {
            var settings = new JsonSerializerSettings { Converters = new List<JsonConverter> { IConvertibleConverter.Singleton } };
            var feature = JsonConvert.DeserializeObject<Feature>(
                "{\"attributes\":{\"n\":5,\"d\":1.5,\"s\":\"x\",\"b\":true,\"z\":null,\"o\":{\"a\":1},\"a\":[1]}}", settings);

            // Whole numbers read as long. Objects and arrays are not IConvertible, so they read as
            // null instead of failing.
            Assert.Equal(new Dictionary<string, IConvertible> { { "n", 5L }, { "d", 1.5 }, { "s", "x" }, { "b", true }, { "z", null }, { "o", null }, { "a", null } },
                feature.Attributes);
            // Ignoring nulls drops the feature's unset properties, but the null attribute "z" is
            // still written.
            Assert.Equal("{\"attributes\":{\"n\":5,\"s\":\"x\",\"z\":null}}",
                JsonConvert.SerializeObject(new Feature { Attributes = new Dictionary<string, IConvertible> { { "n", 5 }, { "s", "x" }, { "z", null } } },
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Converters = settings.Converters }));
        }
    }
}
