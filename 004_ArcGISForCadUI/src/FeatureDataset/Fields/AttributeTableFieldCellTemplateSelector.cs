/*
 * Chooses the cell template for an attribute-table grid whose rows are DataRowView objects
 * carrying FieldsViewModel entries in their item arrays. The cell's column header picks the
 * matching field. Read-only fields get DisplayTemplate, and editable fields go to the shared
 * type-based lookup in CadFieldCellTemplateSelector, which reads this selector's template
 * properties.
 */
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using Microsoft.Xaml.Behaviors;

namespace ArcGISForCad.UI.FeatureDataset.Fields
{
    public class AttributeTableFieldCellTemplateSelector : DataTemplateSelector, ICadFieldCellTemplateSelector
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
            // since there is no other way to get to the FieldsViewModel we have to do this
            if (item is not DataRowView dataRowView) return new DataTemplate();
            var fields = dataRowView.Row?.ItemArray.OfType<FieldsViewModel>();
            // Walks up from the presenter through its visual ancestors to the enclosing
            // DataGridCell, whose column header names the field.
            var dataGridCell = (container as ContentPresenter).GetSelfAndAncestors().OfType<DataGridCell>().FirstOrDefault();
            var view = dataGridCell.Column.Header.ToString();
            // Matches the header text to Field.FieldName with object.Equals; a column with no
            // matching field gets an empty template.
            var fieldsViewModel = fields.FirstOrDefault(x => Equals(x.Field.FieldName, view));
            if (fieldsViewModel is null) return new DataTemplate();
            if (!fieldsViewModel.CanEditValue)
            {
                // Ends edit mode on the hosting cell, so a read-only field is shown with the
                // display template and not held in editing state.
                if ((container as ContentPresenter)?.Parent is DataGridCell dataGridCell2) dataGridCell2.IsEditing = false;

                return DisplayTemplate;
            }

            return CadFieldCellTemplateSelector.SelectTemplateFromFieldType(fieldsViewModel, this);
        }
    }
}
