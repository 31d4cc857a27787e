using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Rest.Dataset;

namespace ArcGISForCad.Layers.FeatureLayers
{
    /// <summary>
    /// Extension methods for FieldType.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Determines whether given <see cref="FieldType"/> is numeric type.
        /// </summary>
        /// <param name="fieldType">Type of the field.</param>
        /// <returns>true if field type is numeric.</returns>
        internal static bool IsNumeric(this FieldType fieldType)
        {
            // Only these four types count as numeric. Every other field type gives false.
            return fieldType == FieldType.Double || fieldType == FieldType.Float || fieldType == FieldType.Integer || fieldType == FieldType.Short;
        }
    }

    /// <summary>
    /// <see cref="AfcFeatureLayer"/> for use on a document workspace.
    /// </summary>
    /// <seealso cref="AfcFeatureLayer"/>
    public class AfcDocumentFeatureLayer : AfcFeatureLayer
    {
        /// <summary>
        /// Domain collection.
        /// </summary>
        private readonly System.WeakReference<Domains.DomainCollection> _domainCollection;

        /// <summary>
        /// The last assigned sub layer id.
        /// </summary>
        private readonly int _subLayerId;

        /// <summary>
        /// The subtypes of this layer.
        /// </summary>
        private readonly UniqueCollection<IConvertible, Subtype.AfcDocumentSubtypeLayer> _subtypes =
            new UniqueCollection<IConvertible, Subtype.AfcDocumentSubtypeLayer>();

        /// <summary>
        /// Geo Line Type
        /// </summary>
        public override GeometryType GeometryType { get; }

        /// <summary>
        /// Type of the layer (either document or library).
        /// </summary>
        /// <value>
        /// The type of the layer.
        /// </value>
        public override AfcLayerTypeEnum LayerType => AfcLayerTypeEnum.DocumentFeatureLayer;

        /// <summary>
        /// Gets the property uri.
        /// </summary>
        /// <value>
        /// The property uri.
        /// </value>
        public override Uri PropertyUri => null;

        /// <summary>
        /// Gets a read only list of sub layers.
        /// </summary>
        /// <value>
        /// The sub layers.
        /// </value>
        public override IReadOnlyList<AfcSubLayer> SubLayers => _subtypes.ToList();

        /// <summary>
        /// Gets a collection of subtypes.
        /// </summary>
        /// <value>
        /// The subtypes.
        /// </value>
        public override IReadOnlyDictionary<IConvertible, ISubtype> Subtypes => _subtypes.OfType<ISubtype>().ToDictionary(x => x.Value, x => x);

        /// <summary>
        /// Gets the symbol.
        /// </summary>
        /// <value>
        /// The symbol.
        /// </value>
        public override IFeatureLayerSymbol Symbol
        {
            get
            {
                // The symbol is created on first read, so the getter never returns null.
                return _symbol ?? (_symbol = new AfcFeatureLayerSymbol());
            }
            set
            {
                // The incoming symbol's layer name is cleared before it is stored. A null value
                // throws here.
                value.LayerName = InsensitiveComparisonString.Empty;
                _symbol = value;
            }
        }

        /// <summary>
        /// The symbol
        /// </summary>
        private IFeatureLayerSymbol _symbol;

        /// <summary>
        /// Initializes a new instance of the <see cref="AfcDocumentFeatureLayer" /> class.
        /// </summary>
        /// <param name="dto">The document dto.</param>
        public AfcDocumentFeatureLayer(DocumentFeatureLayerDto dto)
             : base(StandardizeName(dto.Handle))
        {
            // The DTO's domain collection is only referenced weakly, so the caller must keep it
            // alive while fields are added.
            _domainCollection = new System.WeakReference<Domains.DomainCollection>(dto.DomainCollection);
            _symbol = new AfcFeatureLayerSymbol(dto.SymbolLayerName, dto.AssignedSymbolType, dto.AssignedSymbolDescriptor);
            GeometryType = dto.GeometryType;
            // A missing filter in the DTO leaves FilterExpression null, replacing the default
            // AndCondition.
            FilterExpression = dto.FilterExpression?.DeepClone();

            // Fields are added through AddField, so each raises a field-added event and picks up
            // its domain. Names already present from DefaultFields are not inserted twice.
            foreach (var fieldDto in dto.Fields)
            {
                AddField(fieldDto.DeepClone());
            }

            // Must run before the early return below, so drawing info is kept even for layers
            // without subtypes.
            SourceDrawingInfo = Rest.Symbology.DrawingInfo.Create(dto.SourceDrawingInfo);

            // The field lookup uses the case-insensitive name. An empty or unknown name gives no
            // subtype field.
            SubtypeField = FeatureLayerFields[dto.SubtypeField];
            if (SubtypeField == null)
            {
                // Without a subtype field, SourceTypes and the DTO's subtypes are not loaded at
                // all.
                return;
            }

            // The subtype field is made writable whatever the DTO said.
            SubtypeField.ReadOnly = false;

            SourceTypes = JsonSubtype.DeserializeTypes(dto.SourceTypes);

            foreach (var subtype in dto.Subtypes)
            {
                // Subtype ids are assigned in DTO order, starting at 1 for each layer.
                AddSubtype(subtype.DeepClone(), ++_subLayerId);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AfcDocumentFeatureLayer"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="geomType">Type of the geom.</param>
        [Obsolete]
        public AfcDocumentFeatureLayer(string name, GeometryType geomType)
            : base(StandardizeName(name))
        {
            GeometryType = geomType;
        }

        /// <summary>
        /// Adds a subtype.
        /// </summary>
        /// <param name="dto">The dto.</param>
        /// <param name="id">The id.</param>
        /// <returns>
        /// Subtype added.
        /// </returns>
        public sealed override ISubtype AddSubtype(Subtype.AfcDocumentSubtypeLayerDto dto, int id)
        {
            if (!((ISubtypeSchema)this).Editable)
            {
                return null;
            }

            // The subtype is built against this layer before the duplicate check, so a rejected
            // one is simply discarded.
            var subtype = new Subtype.AfcDocumentSubtypeLayer(dto, this)
            {
                SubLayerId = id
            };

            // When the insert is refused, the event still fires but carries a null item.
            var itemEventArgs = new ItemAddedArgs<Subtype.AfcSubtypeLayer>
            {
                ModifiedItem = _subtypes.InsertObject(subtype) ? subtype : null
            };

            OnSubtypeAdded(itemEventArgs);

            // Returns the stored entry for the handle, which is the existing subtype when the new
            // one was refused.
            return _subtypes[subtype.Handle];
        }

        /// <summary>
        /// Determines whether this instance contains a subtype given subtype name.
        /// </summary>
        /// <param name="subtypeName">Name of the subtype.</param>
        /// <returns>
        ///   <c>true</c> if [contains]; otherwise, <c>false</c>.
        /// </returns>
        public override bool ContainsSubtype(InsensitiveComparisonString subtypeName)
        {
            // The name is compared as an InsensitiveComparisonString, so case does not matter.
            return _subtypes.FirstOrDefault(st => Equals(st.Name, subtypeName)) != null;
        }

        /// <summary>
        /// Deletes a subtype.
        /// </summary>
        /// <param name="subtypeValue">The subtype value.</param>
        /// <returns>
        ///   <c>true</c> if deleted; otherwise false.
        /// </returns>
        public override bool DeleteSubtype(IConvertible subtypeValue)
        {
            if (!((ISubtypeSchema)this).Editable)
            {
                return false;
            }

            // The lookup is by subtype value. An unknown value returns false before any event
            // fires.
            var subtype = _subtypes[subtypeValue];
            if (subtype == null)
            {
                return false;
            }

            var itemEventArgs = new ItemRemovedArgs<Subtype.AfcSubtypeLayer> { ModifiedItem = subtype };
            // This overload raises the removed event before the removal, and raises it even if
            // RemoveObject then fails. The description overload raises it only after a successful
            // removal.
            OnSubtypeRemoved(itemEventArgs);

            return (_subtypes.RemoveObject(subtype.Handle));
        }

        /// <summary>
        /// Deletes a subtype.
        /// </summary>
        /// <param name="subtypeDescription">The subtype description.</param>
        /// <returns>
        ///   <c>true</c> if deleted; otherwise false.
        /// </returns>
        public override bool DeleteSubtype(InsensitiveComparisonString subtypeDescription)
        {
            if (!((ISubtypeSchema)this).Editable)
            {
                return false;
            }

            var subtype = _subtypes.FirstOrDefault(st => Equals(st.Name, subtypeDescription));

            if (subtype == null)
            {
                return false;
            }

            // Removal is by handle, though the match above was found by name.
            if (!_subtypes.RemoveObject(subtype.Handle))
            {
                return false;
            }

            var itemEventArgs = new ItemRemovedArgs<Subtype.AfcSubtypeLayer> { ModifiedItem = subtype };
            OnSubtypeRemoved(itemEventArgs);
            return true;
        }

        /// <summary>
        /// Creates a document feature layer from a data transfer object.
        /// </summary>
        /// <returns>The new layer.</returns>
        public static AfcDocumentFeatureLayer Create(DocumentFeatureLayerDto dto)
        {
            return new AfcDocumentFeatureLayer(dto);
        }

        /// <summary>
        /// Adds a field to this layer
        /// </summary>
        /// <param name="fieldDto">The definition of the field to add.</param>
        /// <returns>Field added.</returns>
        public sealed override IAfcField AddField(AfcFieldDto fieldDto)
        {
            if (!((IFeatureSchema)this).Editable)
            {
                return null;
            }

            // A null DTO or a blank field name is refused with null and no event.
            if (string.IsNullOrEmpty(fieldDto?.FieldName))
            {
                return null;
            }

            var field = new AfcField(fieldDto);
            if (_domainCollection.TryGetTarget(out var target))
            {
                // The domain is looked up by the DTO's domain name, only while the collection is
                // still alive.
                field.Domain = target.Domains[fieldDto.DomainName];
            }
            // A field whose name is already taken is not inserted. The event then carries null,
            // and null is returned.
            var itemEventArgs = new ItemAddedArgs<AfcField>
            {
                ModifiedItem = FeatureLayerFields.InsertObject(field) ? field : null
            };
            OnCadFieldAdded(itemEventArgs);

            return itemEventArgs.ModifiedItem;
        }

        /// <summary>
        /// Adds a field.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="fieldType">Type of the field.</param>
        /// <returns>
        /// Field added.
        /// </returns>
        [Obsolete]
        public IAfcField AddField(string name, FieldType fieldType)
        {
            var dto = new AfcFieldDto { FieldName = name, FieldType = fieldType };
            return AddField(dto);
        }

        /// <summary>
        /// Deletes a field.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>
        ///   <c>true</c> if deleted; otherwise, <c>false</c>.
        /// </returns>
        public sealed override bool DeleteField(string fieldName)
        {
            // An unknown name gives a null field here.
            var field = FeatureLayerFields[fieldName];
            // When there is no subtype field and the name is unknown, both sides are null and the
            // call returns false here.
            if (Equals(field, SubtypeField))
            {
                return false; // Can't delete the Subtype field
            }

            if (!FeatureLayerFields.RemoveObject(fieldName))
            {
                return false;
            }

            // The event carries the field found before removal, because the collection no longer
            // holds it.
            var itemEventArgs = new ItemRemovedArgs<AfcField>();
            itemEventArgs.ModifiedItem = field;

            OnCadFieldRemoved(itemEventArgs);
            return true;
        }

        /// <summary>
        /// Validates whether this layer can be shared.
        /// </summary>
        public virtual bool ValidateForSharing(Document.AfcDocument afcDoc)
        {
            // Every document layer passes. Derived layers may add their own checks.
            return true;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Handle;
        }
    }
}
