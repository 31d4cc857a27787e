using System;
using System.Collections.Generic;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;

namespace ArcGISForCad.Layers.FeatureLayers.Interface
{
    /// <summary>
    /// What feature layers and their subtypes share: name, geometry, fields, subtypes, symbol and
    /// the filter choosing their CAD entities.
    /// </summary>
    public interface IFeatureSchema : INotifyItemsModified<AfcField>
    {
        InsensitiveComparisonString Name { get; }
        GeometryType GeometryType { get; }
        bool Editable { get; }
        bool SupportsFeatureEdits { get; }
        bool SupportsLabeling { get; }
        IEnumerable<IAfcField> Fields { get; }
        CompositeCondition FilterExpression { get; }
        bool HasSubtypes { get; }
        IReadOnlyDictionary<IConvertible, ISubtype> Subtypes { get; }
        IAfcField SubtypeField { get; }
        IFeatureLayerSymbol Symbol { get; set; }
        IAfcField AddField(AfcFieldDto template);
        bool DeleteField(string fieldName);
    }

    /// <summary>
    /// One subtype of a feature layer: the value of the subtype field that selects it.
    /// </summary>
    public interface ISubtype : IFeatureSchema, IHandle<IConvertible>
    {
        string Description { get; }
        IConvertible Value { get; }
    }

    public interface ISubtypeSchema
    {
        bool Editable { get; }
        IAfcField SubtypeField { get; }
    }

    /// <summary>
    /// How a feature layer is drawn in CAD: the symbol kind and name, on which CAD layer.
    /// </summary>
    public interface IFeatureLayerSymbol
    {
        InsensitiveComparisonString SymbolType { get; set; }
        InsensitiveComparisonString SymbolDescriptor { get; set; }
        InsensitiveComparisonString LayerName { get; set; }
    }
}
