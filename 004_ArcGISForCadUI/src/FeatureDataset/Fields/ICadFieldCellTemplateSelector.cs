/*
 * Holds the data templates a field cell can be shown with: one for display, one for read-only
 * editing, and one per data kind, including text, numbers, dates and coded-value domains.
 */
using System.Windows;
using System.Windows.Controls;


namespace ArcGISForCad.UI.FeatureDataset.Fields
{
  public interface ICadFieldCellTemplateSelector
  {
    DataTemplate DisplayTemplate { get; set; }
    
    DataTemplate ReadonlyEditingTemplate { get; set; }
    
    DataTemplate TextDataTemplate { get; set; }
    
    DataTemplate ShortDataTemplate { get; set; }

    DataTemplate IntegerDataTemplate { get; set; }

    DataTemplate FloatDataTemplate { get; set; }

    DataTemplate DoubleDataTemplate { get; set; }

    DataTemplate DateTimeDataTemplate { get; set; }

    DataTemplate CodedValueDomainTemplate { get; set; }
  }
}
