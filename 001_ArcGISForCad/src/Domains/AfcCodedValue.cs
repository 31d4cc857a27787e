/*
 * Holds one coded domain value: a non-null convertible code and its description. Only the
 * description is serialized, under "description".
 */
using System;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Newtonsoft.Json;

namespace ArcGISForCad.Domains
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AfcCodedValue : IDeepCloneable<AfcCodedValue>, IHandle<System.IConvertible>
    {
        internal AfcCodedValue(System.IConvertible codedValue, string codedValueDescription)
        {
            if (codedValue == null)
            {
                throw new System.ArgumentNullException(nameof(codedValue) + " was null");
            }
            Handle = codedValue;
            // A null or empty description becomes the literal text "Description".
            Description = string.IsNullOrEmpty(codedValueDescription) ? "Description" : codedValueDescription;
        }

        [JsonProperty("description")]
        public string Description { get; }
        public AfcCodedValue DeepClone()
        {
            // The clone shares the same Handle object; only the description text is copied.
            return new AfcCodedValue(Handle,string.Copy(Description));
        }

        public System.IConvertible Handle { get; }
    }
}
