/*
 * Picks an edit or display template for a FieldsViewModel row. RestrictToNewFields decides whether
 * only newly added fields or every field that allows editing gets the edit template.
 */
using System.Windows;
using System.Windows.Controls;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.Fields
{
    public class CadFieldAttributeTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DisplayTemplate { get; set; }
        public DataTemplate EditTemplate { get; set; }
        public CadFieldCellTemplateSelector EditTemplateSelector { get; set; }
        public bool RestrictToNewFields { get; set; }
        
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is null) return new DataTemplate();
            if (item is not FieldsViewModel fieldsVm) return new DataTemplate();
            // With RestrictToNewFields true, IsNewField decides; otherwise CanEditField does.
            if (RestrictToNewFields ? fieldsVm.IsNewField : fieldsVm.CanEditField)
            {
                // Without a type selector, one fixed EditTemplate serves all field types.
                if (EditTemplateSelector is null) return EditTemplate;
                return CadFieldCellTemplateSelector.SelectTemplateFromFieldType(fieldsVm, EditTemplateSelector);
            }

            // A non-editable field also has its cell taken out of edit mode.
            if ((container as ContentPresenter)?.Parent is DataGridCell dataGridCell) dataGridCell.IsEditing = false;
            return DisplayTemplate;
        }
    }
}
