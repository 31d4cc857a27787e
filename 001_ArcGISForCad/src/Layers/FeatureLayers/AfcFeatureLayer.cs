using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.Symbology;

namespace ArcGISForCad.Layers.FeatureLayers
{
    /// <summary>
    /// Abstract base class for GIS feature layers.
    /// </summary>
    /// <seealso cref="ArcGISForCad.Layers.AfcLayer" />
    /// <seealso cref="ArcGISForCad.Layers.FeatureLayers.Interface.IFeatureSchema" />
    /// <seealso cref="ArcGISForCad.Common.INotifyItemsModified{ArcGISForCad.Features.AfcField}" />
    /// <seealso cref="ArcGISForCad.Layers.FeatureLayers.Interface.ISubtypeSchema" />
    /// <seealso cref="ArcGISForCad.Common.INotifyItemsModified{ArcGISForCad.Layers.FeatureLayers.Subtype.AfcSubtypeLayer}" />
    /// <seealso cref="ArcGISForCad.Layers.FeatureLayers.Interface.IHandle{ArcGISForCad.Common.InsensitiveComparisonString}" />
    public abstract class AfcFeatureLayer :
        AfcLayer,
        IFeatureSchema,
        INotifyItemsModified<AfcField>,
        ISubtypeSchema,
        INotifyItemsModified<Subtype.AfcSubtypeLayer>,
        IHandle<InsensitiveComparisonString>
    {
        /// <summary>
        /// The field list added to any new feature layer.
        /// </summary>
        public static IEnumerable<AfcFieldDto> DefaultFields;

        /// <summary>
        /// The characters invalid in a layer name.
        /// </summary>
        internal static readonly char[] InvalidCharacters =
        {
            '`', '~', '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '-', '+', '=', '{', '}', '[', ']', '|',
            '\\', ';', ':', '"', '\'', '<', '>', ',', '.', '/', '?', ' '
        };

        /// <summary>
        /// The 'Field added' event state.
        /// </summary>
        private EventHandler<ItemAddedArgs<AfcField>> _cadFieldAdded;

        /// <summary>
        /// The 'Field removed' event state.
        /// </summary>
        private EventHandler<ItemRemovedArgs<AfcField>> _cadFieldRemoved;

        /// <summary>
        /// List of reserved names from both GIS and CAD regions.
        /// </summary>
        private static readonly string[] ReservedNames =
        {
            // GIS
            "Polyline",
            "Polygon",
            "Point",
            "Annotation",
            "Multipatch",

            // SQL
            "Add",
            "Alter",
            "And",
            "Between",
            "By",
            "Column",
            "Create",
            "Delete",
            "Drop",
            "Exists",
            "For",
            "From",
            "Group",
            "In",
            "Insert",
            "Into",
            "Is",
            "Like",
            "Not",
            "Null",
            "Or",
            "Order",
            "Select",
            "Set",
            "Table",
            "Update",
            "Values",
            "Where",
            "ASC",
            "DESC",
            "EntityHandle",
            "EntityType",

            // CAD object types
            "Alignment",
            "AlignmentProfile",
            "Appurtenance",
            "Catchment",
            "CogoPoint",
            "FeatureLine",
            "Fitting",
            "Parcel",
            "ParcelSegment",
            "Pipe",
            "PressurePipe",
            "Site",
            "Structure",
            "SourceSurfPoint",
            "Breakline",
            "GravityNetwork",
            "PressureNetwork"
        };

        /// <summary>
        /// List of field types.
        /// </summary>
        public static List<FieldType> FieldTypes { get; } = Enum.GetValues(typeof(FieldType)).Cast<FieldType>().ToList();

        /// <summary>
        /// List of geometry types.
        /// </summary>
        public static List<GeometryType> GeometryTypes { get; } = Enum.GetValues(typeof(GeometryType)).Cast<GeometryType>().ToList();

        /// <summary>
        /// Initializes a new instance of the <see cref="AfcFeatureLayer"/> class.
        /// </summary>
        /// <param name="name">Name of the layer.</param>
        internal AfcFeatureLayer(string name)
            : base(name)
        {
            // With no default field list set, a new layer starts with no fields.
            if (DefaultFields == null)
            {
                return;
            }

            // Default fields go straight into the collection, so no field-added event is raised
            // while the layer is being built.
            foreach (var fieldDto in DefaultFields)
            {
                FeatureLayerFields.InsertObject(new AfcField(fieldDto));
            }
        }

        /// <summary>
        /// Event state for 'Subtype added'.
        /// </summary>
        private EventHandler<ItemAddedArgs<Subtype.AfcSubtypeLayer>> _subtypeAdded;

        /// <summary>
        /// Event state for 'Subtype removed'.
        /// </summary>
        private EventHandler<ItemRemovedArgs<Subtype.AfcSubtypeLayer>> _subtypeRemoved;

        /// <summary>
        /// Gets the field count.
        /// </summary>
        /// <value>
        /// The field count.
        /// </value>
        public int FieldCount
        {
            // Notified again by OnCadFieldAdded and OnCadFieldRemoved, because the count changes
            // with every insert or removal.
            get { return FeatureLayerFields.Count; }
        }

        /// <summary>
        /// Root collection of fields.
        /// </summary>
        protected readonly UniqueCollection<InsensitiveComparisonString, AfcField>
            FeatureLayerFields = new UniqueCollection<InsensitiveComparisonString, AfcField>();

        /// <summary>
        /// The supports feature editing.
        /// </summary>
        public bool SupportsFeatureEditing = true;

        /// <summary>
        /// Gets the fields.
        /// </summary>
        public IEnumerable<IAfcField> Fields
        {
            // Exposes the live collection, so callers see later adds and deletes without asking
            // again.
            get { return FeatureLayerFields; }
        }

        /// <summary>
        /// Gets or sets the filter expression.
        /// </summary>
        /// <value>
        /// The filter expression.
        /// </value>
        public CompositeCondition FilterExpression { get; set; } = new AndCondition();

        /// <summary>
        /// Gets the type of the geometry.
        /// </summary>
        /// <value>
        /// The type of the geometry.
        /// </value>
        public abstract GeometryType GeometryType { get; }

        /// <summary>
        /// Gets or sets the drawing information from source.
        /// </summary>
        /// <value>
        /// The drawing information.
        /// </value>
        public DrawingInfo SourceDrawingInfo { get; set; }

        /// <summary>
        /// Gets or sets the types from source.
        /// </summary>
        /// <value>
        /// The types.
        /// </value>
        public JsonSubtype[] SourceTypes { get; set; }

        /// <summary>
        /// Gets the source types string.
        /// </summary>
        /// <value>
        /// The source types string.
        /// </value>
        public string SourceTypesString
        {
            // Computed on each read, so it follows any later assignment to SourceTypes.
            get { return JsonSubtype.SerializeTypes(SourceTypes); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance's fields support label rendering.
        /// </summary>
        /// <value>
        ///   <c>true</c> if labelable; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsLabeling
        {
            // True as soon as one field has ShouldPersist false. A layer with no fields gives
            // false.
            get { return Fields.Any(f => !f.ShouldPersist); }
        }

        /// <summary>
        /// Gets a collection of subtypes.
        /// </summary>
        /// <value>
        /// The subtypes.
        /// </value>
        public abstract IReadOnlyDictionary<IConvertible, ArcGISForCad.Layers.FeatureLayers.Interface.ISubtype> Subtypes
        { get; }

        /// <summary>
        /// Gets or sets the symbol.
        /// </summary>
        /// <value>
        /// The symbol.
        /// </value>
        public abstract IFeatureLayerSymbol Symbol { get; set; }
        /// <summary>
        /// Explicit interface events. Subscribers reach them only through the INotifyItemsModified
        /// cast, and OnCadFieldAdded and OnCadFieldRemoved raise them.
        /// </summary>
        event EventHandler<ItemAddedArgs<AfcField>> INotifyItemsModified<AfcField>.ItemAdded
        {
            add { _cadFieldAdded += value; }
            remove { _cadFieldAdded -= value; }
        }

        event EventHandler<ItemRemovedArgs<AfcField>> INotifyItemsModified<AfcField>.ItemRemoved
        {
            add { _cadFieldRemoved += value; }
            remove { _cadFieldRemoved -= value; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:ArcGISForCad.Layers.FeatureLayers.Interface.IFeatureSchema" /> is editable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if editable; otherwise, <c>false</c>.
        /// </value>
        bool IFeatureSchema.Editable
        {
            // Always true here, so the Editable checks in AddField, AddSubtype and DeleteSubtype
            // never refuse in this class.
            get { return true; }
        }

        /// <summary>The schema's answers, as the layer's own type (a web layer gives its own).</summary>
        public bool Editable => ((IFeatureSchema)this).Editable;

        public bool SupportsFeatureEdits => ((IFeatureSchema)this).SupportsFeatureEdits;

        /// <summary>
        /// Gets a value indicating whether this instance supports feature edits.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance supports feature edits; otherwise, <c>false</c>.
        /// </value>
        bool IFeatureSchema.SupportsFeatureEdits
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the fields.
        /// </summary>
        /// <value>
        /// The fields.
        /// </value>
        IEnumerable<IAfcField> IFeatureSchema.Fields
        {
            get { return Fields; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has subtypes.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has subtypes; otherwise, <c>false</c>.
        /// </value>
        bool IFeatureSchema.HasSubtypes
        {
            // Counts sub layers rather than the Subtypes dictionary. Both come from the same
            // collection in AfcDocumentFeatureLayer.
            get { return SubLayers.Count > 0; }
        }

        /// <summary>
        /// Gets handle of this instance.
        /// </summary>
        /// <value>
        /// The handle.
        /// </value>
        public InsensitiveComparisonString Handle
        {
            // The handle is the layer name, which is already standardized when the layer is built
            // through either derived constructor.
            get { return Name; }
        }

        event EventHandler<ItemAddedArgs<Subtype.AfcSubtypeLayer>>
            INotifyItemsModified<Subtype.AfcSubtypeLayer>.ItemAdded
        {
            add { _subtypeAdded += value; }
            remove { _subtypeAdded -= value; }
        }

        event EventHandler<ItemRemovedArgs<Subtype.AfcSubtypeLayer>>
            INotifyItemsModified<Subtype.AfcSubtypeLayer>.ItemRemoved
        {
            add { _subtypeRemoved += value; }
            remove { _subtypeRemoved -= value; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:ArcGISForCad.Layers.FeatureLayers.Interface.ISubtypeSchema" /> is editable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if editable; otherwise, <c>false</c>.
        /// </value>
        bool ISubtypeSchema.Editable
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets the subtype field.
        /// </summary>
        /// <value>
        /// The subtype field.
        /// </value>
        public IAfcField SubtypeField { get; set; }

        /// <summary>
        ///     Adds a field to this layer
        /// </summary>
        /// <param name="dto">The definition of the field to add.</param>
        /// <returns>Resulting field.</returns>
        public abstract IAfcField AddField(AfcFieldDto dto);

        /// <summary>
        /// Deletes a field.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>
        ///   <c>true</c> if deleted; otherwise, <c>false</c>.
        /// </returns>
        public abstract bool DeleteField(string fieldName);

        /// <summary>
        /// Adds a subtype.
        /// </summary>
        /// <param name="dto">The dto.</param>
        /// <param name="id">subtype id</param>
        /// <returns>
        /// Subtype added.
        /// </returns>
        public abstract ISubtype AddSubtype(Subtype.AfcDocumentSubtypeLayerDto dto, int id);

        /// <summary>
        /// Deletes a subtype.
        /// </summary>
        /// <param name="subtypeValue">The subtype value.</param>
        /// <returns>
        ///   <c>true</c> if deleted; otherwise false.
        /// </returns>
        public abstract bool DeleteSubtype(IConvertible subtypeValue);

        /// <summary>
        /// Deletes a subtype.
        /// </summary>
        /// <param name="subtypeDescription">The subtype description.</param>
        /// <returns>
        ///   <c>true</c> if deleted; otherwise false.
        /// </returns>
        public abstract bool DeleteSubtype(InsensitiveComparisonString subtypeDescription);

        /// <summary>
        /// Determines whether this instance contains a subtype given subtype name.
        /// </summary>
        /// <param name="subtypeName">Name of the subtype.</param>
        /// <returns>
        ///   <c>true</c> if [contains]; otherwise, <c>false</c>.
        /// </returns>
        public abstract bool ContainsSubtype(InsensitiveComparisonString subtypeName);

        /// <summary>
        /// Converts the given text into a valid layer name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>Legal layer name.</returns>
        public static InsensitiveComparisonString StandardizeName(string name)
        {
            // Null, empty or all-whitespace input becomes the single-letter name "T".
            if (string.IsNullOrWhiteSpace(name))
            {
                return "T";
            }

            // Trimming comes before the replacement, so outer spaces are dropped rather than
            // turned into underscores.
            name = name.Trim();

            // Each invalid character, space included, becomes an underscore. For example "1st
            // road." becomes "1st_road_".
            name = InvalidCharacters.Aggregate(name, (current, invalidCharacter) => current.Replace(invalidCharacter, '_'));

            // A name must start with a letter, so "1st_road_" becomes "T1st_road_". Leading
            // underscores from replaced characters also get the prefix.
            if (!char.IsLetter(name[0]))
            {
                name = "T" + name;
            }

            // The reserved-name test runs after the other rewrites and ignores case, so "select"
            // becomes "Tselect". A name already changed above no longer matches.
            if (ReservedNames.Any(s => s.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                name = "T" + name;
            }

            // Names are cut to at most 128 characters. Because the prefix is added first, it
            // counts toward that limit.
            return name.Length > 128 ? name.Substring(0, 128) : name;
        }

        /// <summary>
        /// Returns a data transfer object representing this instance.
        /// </summary>
        /// <returns>A <see cref="DocumentFeatureLayerDto"/>.</returns>
        public DocumentFeatureLayerDto DeepClone()
        {
            // The result carries no domain collection, so a layer rebuilt from it attaches no
            // domains to its fields.
            var dto = new DocumentFeatureLayerDto
            {
                GeometryType = GeometryType,
                FilterExpression = FilterExpression.DeepClone(),
                DomainCollection = null,
                Handle = string.Copy(Handle),
                AssignedSymbolDescriptor = Symbol.SymbolDescriptor,
                AssignedSymbolType = Symbol.SymbolType,
                Fields = Fields.Select(f =>
                    {
                        // Every copied field is marked editable, whatever the setting on the
                        // source field.
                        var clone = f.DeepClone();
                        clone.Editable = true;
                        return clone;
                    }).ToList(),
                SourceDrawingInfo = SourceDrawingInfo?.ToString(),
                SourceTypes = JsonSubtype.SerializeTypes(SourceTypes),
                SubtypeField = string.Copy(SubtypeField?.FieldName ?? string.Empty),
                Subtypes = SubLayers.OfType<Subtype.AfcDocumentSubtypeLayer>().Select(subtype => subtype.DeepClone()).ToList()
            };
            return dto;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Handle;
        }

        /// <summary>
        /// Raises <see cref="ArcGISForCad.Common.INotifyItemsModified{ArcGISForCad.Features.AfcField}.ItemAdded" />.
        /// </summary>
        /// <param name="eventArgs">
        /// The event data.
        /// </param>
        protected void OnCadFieldAdded(ItemAddedArgs<AfcField> eventArgs)
        {
            // Subscribers run before the property notices, so they observe the collection after
            // the change.
            _cadFieldAdded?.Invoke(this, eventArgs);

            // A field change can alter both the label support and the count, so both are
            // re-announced.
            Notify(nameof(SupportsLabeling));
            Notify(nameof(FieldCount));
        }

        /// <summary>
        /// Raises <see cref="ArcGISForCad.Common.INotifyItemsModified{ArcGISForCad.Features.AfcField}.ItemRemoved" />.
        /// </summary>
        /// <param name="eventArgs">
        /// The event data.
        /// </param>
        protected void OnCadFieldRemoved(ItemRemovedArgs<AfcField> eventArgs)
        {
            _cadFieldRemoved?.Invoke(this, eventArgs);

            Notify(nameof(SupportsLabeling));
            Notify(nameof(FieldCount));
        }

        /// <summary>
        /// Raises <see cref="ArcGISForCad.Common.INotifyItemsModified{ArcGISForCad.Layers.FeatureLayers.Subtype.AfcSubtypeLayer}.ItemAdded" />.
        /// </summary>
        /// <param name="eventArgs">
        /// The event data.
        /// </param>
        protected void OnSubtypeAdded(ItemAddedArgs<Subtype.AfcSubtypeLayer> eventArgs)
        {
            // Unlike the field events, subtype events send no property notices.
            _subtypeAdded?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Raises <see cref="ArcGISForCad.Common.INotifyItemsModified{ArcGISForCad.Layers.FeatureLayers.Subtype.AfcSubtypeLayer}.ItemRemoved" />.
        /// </summary>
        /// <param name="eventArgs">
        /// The event data.
        /// </param>
        protected void OnSubtypeRemoved(ItemRemovedArgs<Subtype.AfcSubtypeLayer> eventArgs)
        {
            _subtypeRemoved?.Invoke(this, eventArgs);
        }
    }
}
