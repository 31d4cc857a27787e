/*
 * Maps a FieldsViewModel to a data template by the field's domain and value type. SelectTemplate
 * handles items bound to this selector directly. The static SelectTemplateFromFieldType is shared
 * with the other selectors through ICadFieldCellTemplateSelector, so each one supplies its own set
 * of templates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.Fields
{
    public class CadFieldCellTemplateSelector : DataTemplateSelector, ICadFieldCellTemplateSelector
    {
        public DataTemplate DisplayTemplate { get; set; }
        public DataTemplate ReadonlyEditingTemplate { get; set; }
        public DataTemplate TextDataTemplate { get; set; }
        public DataTemplate ShortDataTemplate { get; set; }
        public DataTemplate IntegerDataTemplate { get; set; }
        public DataTemplate FloatDataTemplate { get; set; }
        public DataTemplate DoubleDataTemplate { get; set; }
        public DataTemplate DateTimeDataTemplate { get; set; }
        public DataTemplate CodedValueDomainTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is null) return new DataTemplate();
            if (item is not FieldsViewModel fieldsVm) return new DataTemplate();
            // A value that cannot be edited gets ReadonlyEditingTemplate and skips the type
            // lookup.
            if (!fieldsVm.CanEditValue)
            {
                return ReadonlyEditingTemplate;
            }

            return SelectTemplateFromFieldType(fieldsVm, this);
        }

        /// <summary>
        /// Resolves the template from the given selector's properties, not this instance's, so
        /// callers pass whichever template set they own.
        /// </summary>
        internal static DataTemplate SelectTemplateFromFieldType(FieldsViewModel fieldsVm, ICadFieldCellTemplateSelector cellTemplateSelector)
        {
            // The domain check comes before the type switch. For example, a String field with a
            // coded-value domain gets CodedValueDomainTemplate, not TextDataTemplate.
            if (fieldsVm.Field.Domain is { DomainType: Layers.FeatureLayers.DomainType.CodedValue })
                return cellTemplateSelector.CodedValueDomainTemplate;
            switch (fieldsVm.FieldType)
            {
                case Layers.FeatureLayers.FieldType.String:
                    return cellTemplateSelector.TextDataTemplate;
                case Layers.FeatureLayers.FieldType.SmallInteger:
                    return cellTemplateSelector.ShortDataTemplate;
                case Layers.FeatureLayers.FieldType.Integer:
                    return cellTemplateSelector.IntegerDataTemplate;
                case Layers.FeatureLayers.FieldType.Single:
                    return cellTemplateSelector.FloatDataTemplate;
                case Layers.FeatureLayers.FieldType.Double:
                    return cellTemplateSelector.DoubleDataTemplate;
                case Layers.FeatureLayers.FieldType.Date:
                    return cellTemplateSelector.DateTimeDataTemplate;
                // Guid values reuse the text template.
                case Layers.FeatureLayers.FieldType.Guid:
                    return cellTemplateSelector.TextDataTemplate;
                case Layers.FeatureLayers.FieldType.Blob:
                case Layers.FeatureLayers.FieldType.Raster:
                case Layers.FeatureLayers.FieldType.Xml:
                case Layers.FeatureLayers.FieldType.Geometry:
                case Layers.FeatureLayers.FieldType.BigInteger:
                case Layers.FeatureLayers.FieldType.Null:
                // Blob, Raster, Xml, Geometry, BigInteger, Null and any unlisted type have no
                // template and throw ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
