/*
 * Base for attribute domains. It stores a string handle and the field type it applies to.
 * Subclasses must report their domain type and clone themselves into an AfcDomainDto, and
 * CreateCadDomain goes the other way, building the matching subclass from a DTO.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Newtonsoft.Json;

namespace ArcGISForCad.Domains
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class AfcDomain : IHandle<string>, IAfcDomain, IDeepCloneable<AfcDomainDto>
    {
        [JsonProperty("domainType")]
        public abstract DomainType DomainType { get; }
        public abstract AfcDomainDto DeepClone();

        protected internal AfcDomain(string handle, FieldType fieldType)
        {
            FieldType = fieldType;
            Handle = handle;
        }

        [JsonProperty("fieldType")]
        public FieldType FieldType { get; }

        public string Handle { get; }

        /// <summary>
        /// Returns null for a null DTO or any domain type other than coded value or range.
        /// </summary>
        public static AfcDomain CreateCadDomain(AfcDomainDto dto)
        {
            if (dto == null)
            {
                return null;
            }

            switch (dto.DomainType)
            {
                case DomainType.CodedValue:
                    return new AfcCodedValueDomain(dto);
                case DomainType.Range:
                    return new AfcRangeDomain(dto);
                default:
                    return null;
            }
        }
    }
}
