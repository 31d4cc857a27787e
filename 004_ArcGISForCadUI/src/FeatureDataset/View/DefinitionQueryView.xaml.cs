using System.Windows;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Interaction logic for DefinitionQueryView.xaml
    /// </summary>
    public partial class DefinitionQueryView
    {
        #region Constructor

        /// <summary>
        /// Constructor for DefinitionQueryView class.
        /// </summary>
        /// <param name="viewModel">instance of <see cref="ViewModel.DefinitionQueryViewModel"/> </param>
        internal DefinitionQueryView(ViewModel.DefinitionQueryViewModel viewModel)
        {
            // DataContext is set before InitializeComponent so the XAML bindings resolve against
            // the view model when they are created.
            DataContext = viewModel;
            InitializeComponent();
        }
        #endregion

        #region Events
        /// <summary>
        /// Call to close the window.
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">RoutedEventArgs</param>
        private void ButtonBase_OnClickClose(object sender, RoutedEventArgs e)
        {
            Close();            
        }
        #endregion 
    }
}
