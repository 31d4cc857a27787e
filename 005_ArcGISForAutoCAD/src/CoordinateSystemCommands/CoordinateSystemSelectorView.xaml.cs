/*
 * WPF window code-behind whose constructor only loads the layout declared in its markup.
 */
using System.Windows;

namespace ArcGISForAutoCAD.CoordinateSystemCommands
{
    /// <summary>
    /// Interaction logic for CoordinateSystemSelectorView.xaml
    /// </summary>
    public partial class CoordinateSystemSelectorView : Window
    {
        public CoordinateSystemSelectorView()
        {
            // Builds the markup's controls; named elements stay null until this returns.
            InitializeComponent();
            
        }

    }
}
