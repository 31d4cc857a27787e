using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Rest;
using Esri.ArcGISRuntime.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Layers.FeatureLayers.Subtype

{
    /// <summary>
    /// An abstract class defining the basic contract and behaviour for Subtypes
    /// </summary>
    public abstract class AfcSubtypeLayer : AfcSubLayer, ISubtype, IFeatureSchema, INotifyItemsModified<AfcField>, IHandle<IConvertible>, IDeepCloneable<AfcDocumentSubtypeLayerDto>
    {
        protected readonly UniqueCollection<InsensitiveComparisonString, AfcField> SubtypeFields = new UniqueCollection<InsensitiveComparisonString, AfcField>();
        protected IFeatureLayerSymbol _symbol;

        /// <summary>
        /// Initializes a new instance of the <see cref="AfcSubtypeLayer"/> class for a Feature Layer sub type 
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="baseFeatureLayer">The Feature Layer</param>
        protected AfcSubtypeLayer(IConvertible value, AfcFeatureLayer baseFeatureLayer)
        {
            Parent = baseFeatureLayer;

            GeometryType = baseFeatureLayer.GeometryType;

            foreach (var item in baseFeatureLayer.Fields)
            {
                // Each parent field is deep-cloned so per-subtype changes to domain or default
                // value never leak back into the parent layer's fields.
                SubtypeFields.InsertObject(new AfcField(item.DeepClone()));
            }

            Value = value;

            // The subtype field is looked up among the cloned fields, so SubtypeField refers to
            // this subtype's copy and not the parent's; FieldName.Equals is used here, so this
            // match is case-sensitive even though the collection is keyed case-insensitively.
            SubtypeField = SubtypeFields.FirstOrDefault(t => t.FieldName.Equals(baseFeatureLayer.SubtypeField.FieldName));
            // Null when the parent's subtype field name has no match among the cloned fields.
            if (SubtypeField != null) SubtypeField.ReadOnly = false;

            // Subscribing last keeps later parent field additions and removals mirrored into
            // SubtypeFields; the handlers hold this instance for as long as the parent lives.
            SubscribeToFieldChanges(baseFeatureLayer);
        }

        /// <summary>
        /// Gets the sub layers.
        /// </summary>
        /// <value>An empty list.</value>
        public override IReadOnlyList<AfcSubLayer> SubLayers { get; } = new List<AfcSubLayer>();

        /// <summary>
        /// Gets the fields.
        /// </summary>
        /// <returns>The list of fields</returns>
        public IEnumerable<IAfcField> Fields => UpdateFieldsFromParent();

        /// <summary>
        /// Updates the fields from parent.
        /// </summary>
        /// <returns>The list of fields</returns>
        IEnumerable<IAfcField> UpdateFieldsFromParent()
        {
            // The cast throws if Parent is some other non-null sublayer type; a null Parent
            // returns the fields unchanged.
            var layer = (AfcFeatureLayer)Parent;
            if (layer == null) return SubtypeFields;

            //Update base fields
            foreach (var item in layer.Fields)
            {
                // Fields the parent has but this subtype lacks are skipped instead of added.
                var field = SubtypeFields[item.FieldName];
                if (field == null) continue;

                // ReadOnly and FieldLength always follow the parent, while Domain and DefaultValue
                // are only filled in when the subtype has none, so subtype-specific values win.
                field.ReadOnly = item.ReadOnly;
                field.FieldLength = item.FieldLength;
                if (item.Domain != null && field.Domain == null) field.Domain = item.Domain;
                if (item.DefaultValue != null && field.DefaultValue == null) field.DefaultValue = item.DefaultValue;
            }

            return SubtypeFields;
        }

        /// <summary>
        /// Creates a deep clone copy of the schema.
        /// </summary>
        /// <returns>A copy of the schema</returns>
        public AfcDocumentSubtypeLayerDto DeepClone() => new AfcDocumentSubtypeLayerDto
        {
            Description = string.Copy(Name),
            Fields = Fields.Select(f => f.DeepClone()).ToList(),
            FilterExpression = FilterExpression.DeepClone(),
            Handle = Handle,
            LayerId = SubLayerId,
            AssignedSymbolDescriptor = Symbol.SymbolDescriptor,
            AssignedSymbolType = Symbol.SymbolType,
            AssignedSymbolLayerName = Symbol.LayerName
        };

        /// <summary>
        /// Gets the filter expression.
        /// </summary>
        /// <value>The filter expression.</value>
        public CompositeCondition FilterExpression { get; set; } = new AndCondition();

        /// <summary>
        /// Gets the geometry type of the features belonging to the subtype.
        /// </summary>
        /// <value>The geometry type.</value>
        public GeometryType GeometryType { get; }
        /// <summary>
        /// Gets the unique ID assigned to the subtype.
        /// </summary>
        /// <value>The handle.</value>
        public IConvertible Handle => Value;

        /// <summary>
        /// Called when [field added].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ItemAddedArgs{T}" /> instance containing the event data.</param>
        private void OnFieldAdded(object? sender, ItemAddedArgs<AfcField> e)
        {
            var f = e.ModifiedItem;
            if (f == null) return;

            // Added fields are deep-cloned, like the fields copied in the constructor.
            SubtypeFields.InsertObject(new AfcField(((IAfcField)f).DeepClone()));
        }
        /// <summary>
        /// Called when [field removed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ItemRemovedArgs{T}" /> instance containing the event data.</param>
        private void OnFieldRemoved(object? sender, ItemRemovedArgs<AfcField> e)
        {
            var f = e.ModifiedItem;
            if (f == null) return;

            // Removal is by the field's Handle, the same key InsertObject used.
            SubtypeFields.RemoveObject(f.Handle);
        }

        /// <summary>
        /// Subscribes to field changes.
        /// </summary>
        /// <param name="notifier">The notifier.</param>
        private void SubscribeToFieldChanges(INotifyItemsModified<AfcField> notifier)
        {
            notifier.ItemAdded += OnFieldAdded;
            notifier.ItemRemoved += OnFieldRemoved;
        }

        public event EventHandler<ItemAddedArgs<AfcField>>? ItemAdded;

        public event EventHandler<ItemRemovedArgs<AfcField>>? ItemRemoved;

        #region IFeatureSchema

        bool IFeatureSchema.Editable => false;

        /// <summary>
        /// Web subtypes accept feature edits only while their parent web layer is unlocked; every
        /// other subtype always accepts them.
        /// </summary>
        bool IFeatureSchema.SupportsFeatureEdits => this is AfcWebSubtypeLayer webSubtypeLayer ? !webSubtypeLayer.IsLocked : true;

        /// <summary>
        /// True when at least one field is not persisted.
        /// </summary>
        public bool SupportsLabeling => Fields.Any(f => !f.ShouldPersist);

        IEnumerable<IAfcField> IFeatureSchema.Fields => UpdateFieldsFromParent();

        CompositeCondition? IFeatureSchema.FilterExpression => FilterExpression;

        bool IFeatureSchema.HasSubtypes => false;

        /// <summary>
        /// A new empty dictionary on every read, because a subtype has no subtypes of its own.
        /// </summary>
        public IReadOnlyDictionary<IConvertible, ISubtype> Subtypes => new Dictionary<IConvertible, ISubtype>();

        public IAfcField SubtypeField { get; }

        public virtual IFeatureLayerSymbol Symbol
        {
            // The symbol is created lazily, named "<parent name>_<subtype name>"; for example
            // parent "Pipes" and subtype "Main" give "Pipes_Main".
            get => _symbol ??= new AfcFeatureLayerSymbol(DefaultSymbolName);
            set
            {
                // A symbol with a null, empty or blank LayerName is silently ignored and the
                // current symbol is kept.
                if (!string.IsNullOrWhiteSpace(value.LayerName))
                    _symbol = value;
            }
        }

        /// <summary>
        /// Compares the descriptor, not the layer name, with the default name.
        /// </summary>
        public virtual bool IsDefaultSymbolName => Symbol.SymbolDescriptor == DefaultSymbolName;

        private string DefaultSymbolName => string.Join("_", Parent.Name, Name);

        /// <summary>
        /// Does not apply to schema sublayers.
        /// </summary>
        /// <param name="template">A Field template describing the new field.</param>
        /// <returns>Returns null.</returns>
        IAfcField? IFeatureSchema.AddField(AfcFieldDto template) => null;

        /// <summary>
        /// Does not apply to schema sublayers.
        /// </summary>
        /// <param name="fieldName">The field name.</param>
        /// <returns>Returns false.</returns>
        bool IFeatureSchema.DeleteField(string fieldName) => false;

        #endregion

        #region ISubtype

        string ISubtype.Description => Name;

        public IConvertible Value { get; }

        #endregion
    }
}
