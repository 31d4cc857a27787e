using System;
using ArcGISForCad.Common;
using ArcGISForCad.Features;

namespace ArcGISForCad.Layers.FeatureLayers.Interface
{
    /// <summary>
    /// The definition of a feature layer field.
    /// </summary>
    public interface IAfcField : IDeepCloneable<AfcFieldDto>
    {
        IConvertible DefaultValue { get; set; }
        IAfcDomain Domain { get; }
        string DomainName { get; }
        bool Editable { get; }
        int FieldLength { get; set; }
        FieldType FieldType { get; }
        InsensitiveComparisonString FieldName { get; }
        bool ReadOnly { get; set; }
        bool ShouldPersist { get; }
        int SortOrder { get; set; }
    }
}
