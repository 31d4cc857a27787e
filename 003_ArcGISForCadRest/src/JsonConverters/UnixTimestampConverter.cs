using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ArcGISForCad.Rest.Common;

namespace ArcGISForCad.Rest.JsonConverters
{
  public class UnixTimestampConverter : DateTimeConverterBase
  {
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static readonly UnixTimestampConverter Singleton = new UnixTimestampConverter();

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      // Writes milliseconds since the epoch; a value that is not a DateTime throws on the cast.
      writer.WriteRawValue(UnixTimestampFromDateTime((DateTime) value).ToString());
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      // A missing value reads as the epoch, never as null. The cast expects a whole-number token;
      // a float or string token throws.
      return reader.Value == null ? Epoch : TimeFromUnixTimestamp((long) reader.Value);
    }

    private static DateTime TimeFromUnixTimestamp(long unixTimestamp)
    {
      // Milliseconds, as written by WriteJson.
      var ticks = unixTimestamp * TimeSpan.TicksPerMillisecond;
      // The result has Unspecified kind, not Utc.
      return new DateTime(Epoch.Ticks + ticks);
    }

    /// <summary>
    ///   Create a unix timestamp from date value.
    /// </summary>
    /// <param name="date">The date value to create the unix timestamp from.</param>
    /// <returns>The unix timestamp.</returns>
    /// <remarks> ToJavaScriptTicks rather than ToUnixTime</remarks>
    public static long UnixTimestampFromDateTime(DateTime date)
    {
      return date.ToJavaScriptTicks();
    }
  }
}
