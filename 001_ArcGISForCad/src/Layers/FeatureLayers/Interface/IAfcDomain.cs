using ArcGISForCad.Common;
using ArcGISForCad.Domains;

namespace ArcGISForCad.Layers.FeatureLayers.Interface
{
    /// <summary>
    /// The rule limiting the values of the fields it is assigned to, known by its name (Handle).
    /// </summary>
    public interface IAfcDomain : IDeepCloneable<AfcDomainDto>
    {
        DomainType DomainType { get; }
        FieldType FieldType { get; }
        string Handle { get; }
    }
}
