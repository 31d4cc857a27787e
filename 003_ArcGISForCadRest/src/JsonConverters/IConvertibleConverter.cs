/*
 * A Json.NET converter for values declared as IConvertible. Reading lets the serializer build a
 * value from the current token and keeps it only if it implements IConvertible. Writing serializes
 * the value unchanged.
 */
using System;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.JsonConverters
{
  /// <summary>
  ///   https://stackoverflow.com/questions/28532532/how-to-deserialise-to-an-interface-of-unknown-type
  /// </summary>
  public class IConvertibleConverter : JsonConverter
  {
    public static readonly IConvertibleConverter Singleton = new IConvertibleConverter();

    public override bool CanConvert(Type t)
    {
      return t == typeof(IConvertible);
    }

    public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
    {
      try
      {
        if (reader.TokenType == JsonToken.Null) return null;

        // A JSON object or array becomes null here, because its JObject or JArray is not
        // IConvertible.
        return serializer.Deserialize(reader) as IConvertible;
      }
      catch (Exception)
      {
        // Any read failure also yields null instead of aborting the enclosing object.
        return null;
      }
    }

    public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
    {
      if (untypedValue == null)
      {
        serializer.Serialize(writer, null);
        return;
      }

      var typedValue = untypedValue as IConvertible;
      serializer.Serialize(writer, typedValue);
    }
  }
}
