/*
 * Holds the editable field list for one feature schema. Each existing field is wrapped in a row
 * view model, and the rows stay in sync with the schema through its ItemAdded and ItemRemoved
 * events until Unsubscribe is called. New fields first exist only as rows backed by an AfcFieldDto
 * with a unique name. CommitNewFields then takes these rows out of the list and, if the schema is
 * editable, hands deep copies to the schema. Deleting a row also deletes its schema field, unless
 * the row is still uncommitted.
 */
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArcGISForCad.App;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using FieldType = ArcGISForCad.Layers.FeatureLayers.FieldType;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class FeatureSchemaViewModel : FeatureDatasetViewModelBase<IFeatureSchema>
    {
        private static ObservableCollection<FieldType> _fieldTypes;

        public FeatureDatasetObservableCollection<FieldsViewModel> Fields { get; } = new FeatureDatasetObservableCollection<FieldsViewModel>(
            FeatureDatasetViewModelBase<IAfcField>.InstanceReferenceEquals, null);

        public FeatureSchemaViewModel(IFeatureSchema featureLayer) : base(featureLayer)
        {
            this.FeatureSchema = featureLayer;

            var webFeatureLayer = featureLayer as AfcWebFeatureLayer;
            // A locked web layer makes every field row read-only. On other layers, only fields
            // marked ReadOnly are read-only.
            var isLocked = webFeatureLayer != null && webFeatureLayer.IsLocked;

            var subtypeField = featureLayer.SubtypeField;
            foreach (var field in this.Instance.Fields)
            {
                // The subtype field is matched by a case-sensitive name comparison. When there is
                // no subtype field, no row is marked.
                var isSubtypeField = subtypeField != null && field.FieldName.Equals(subtypeField.FieldName);
                var fieldVm = new FieldsViewModel(field, isLocked || field.ReadOnly, isSubtypeField, field.DefaultValue, true);
                this.Fields.Add(fieldVm);
            }

            this.Commands.AddCommand("AddNewFieldCommand", x => this.AddNewField(), x => this.Instance.Editable);

            // These handlers keep Fields in step with later schema changes. They must be removed
            // through Unsubscribe, or the schema keeps this view model alive.
            this.Instance.ItemAdded += this.Fields.ItemAdded;
            this.Instance.ItemRemoved += this.Fields.ItemRemoved;
        }

        /// <summary>
        /// Gets the feature schema.
        /// </summary>
        public IFeatureSchema FeatureSchema { get; }

        public string FullDisplayName
        {
            get
            {
                // For a subtype layer, the parent's name comes first. For example, parent "Roads"
                // and subtype "Highways" give "Roads / Highways".
                if (this.Instance is AfcSubtypeLayer subtypeLayer)
                {
                    return $"{subtypeLayer.Parent.Name} / {subtypeLayer.Name}";
                }

                return this.Instance.Name;
            }
        }

        /// <summary>
        /// A static cache built on first access and shared by every instance. It holds all values
        /// of FieldType.
        /// </summary>
        public ObservableCollection<FieldType> FieldTypes =>
            _fieldTypes ?? (_fieldTypes = new ObservableCollection<FieldType>(Enum.GetValues(typeof(FieldType)).Cast<FieldType>()));

        /// <summary>
        /// The new row is backed by an AfcFieldDto and is added only to Fields, so the schema is
        /// unchanged until CommitNewFields runs.
        /// </summary>
        public void AddNewField()
        {
            var newField = new FieldsViewModel(new AfcFieldDto(), false, false);
            var proposedName = newField.Name;
            FindUniqueName(ref proposedName, -1);
            newField.Name = proposedName;
            this.Fields.Add(newField);
        }

        public void CommitNewFields()
        {
            // ToList takes a snapshot, because rows are removed from Fields inside the loop. Rows
            // are removed even when the schema is not editable, so in that case the new fields are
            // discarded.
            foreach (var newField in this.Fields.Where(x => x.Field is AfcFieldDto).ToList())
            {
                this.Fields.Remove(newField);
                if (this.Instance.Editable)
                {
                    this.Instance.AddField(((AfcFieldDto) newField.Field).DeepClone());
                }
            }
        }

        public override void Unsubscribe()
        {
            base.Unsubscribe();
            this.Instance.ItemAdded -= this.Fields.ItemAdded;
            this.Instance.ItemRemoved -= this.Fields.ItemRemoved;
        }

        /// <summary>
        /// Scans all rows with a case-insensitive comparison. On the first clash it appends a
        /// suffix and starts the scan over, repeating until no row matches. For example, with rows
        /// "Name" and "name_&lt;COPY&gt;", the proposal "NAME" becomes "NAME_&lt;COPY&gt;" and then
        /// "NAME_&lt;COPY&gt;_&lt;COPY&gt;", where &lt;COPY&gt; is Strings.Field_NameCopy in upper
        /// case for the session culture.
        /// </summary>
        internal void FindUniqueName(ref string proposedName, int ignoreIndex = -1)
        {
            for (var i = 0; i < this.Fields.Count; i++)
            {
                if (ignoreIndex == i)
                {
                    continue;
                }

                var item = this.Fields[i];
                if (!string.Equals(proposedName, item.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                proposedName += "_" + Strings.Field_NameCopy.ToUpper(AfcSession.CurrentSession.CurrentCulture);
                // The rescan passes -1, so from here on the row at the original ignoreIndex is
                // compared as well.
                this.FindUniqueName(ref proposedName, -1);
                return;
            }
        }

        internal void DeleteField(FieldsViewModel selectedField)
        {
            // Fields that are not editable are kept, and nothing happens to them.
            if (!selectedField.Field.Editable)
            {
                return;
            }
            // An uncommitted row is only dropped from the list, and thanks to short-circuiting the
            // schema is never asked to delete it. A committed row is removed only if the schema
            // reports a successful delete.
            if (selectedField.IsNewField || this.Instance.DeleteField(selectedField.Field.FieldName))
            {
                this.Fields.Remove(selectedField);
            }
        }
    }

    /// <summary>
    /// A list of field rows that also carries the features they describe. The parameterless
    /// constructor leaves Features null.
    /// </summary>
    internal class ObservableFeatureFieldCollection : ObservableCollection<FieldsViewModel>
    {
        public ObservableFeatureFieldCollection() { }

        public ObservableFeatureFieldCollection(IEnumerable<FieldsViewModel> enumerable, IEnumerable<CadFeature> features) : base(enumerable)
        {
            Features = features;
        }

        public ObservableFeatureFieldCollection(List<FieldsViewModel> list, IEnumerable<CadFeature> features) : base(list)
        {
            Features = features;
        }

        public IEnumerable<CadFeature> Features { get; }
    }
}
