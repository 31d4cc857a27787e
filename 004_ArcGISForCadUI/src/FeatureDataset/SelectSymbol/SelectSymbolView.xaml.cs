/*
 * Code-behind for the symbol selection window. It takes its view model as DataContext, and its
 * close button records a Cancel choice before closing.
 */
using System.Windows;

namespace ArcGISForCad.UI.FeatureDataset.SelectSymbol
{
    public partial class SelectSymbolView
    {        
        #region constructor
        public SelectSymbolView(SelectSymbolViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
        #endregion

        #region event handlers

        private void ButtonBase_OnClickClose(object sender, RoutedEventArgs e)
        {
            // The view model records Cancel first, so SelectedAction still reads Cancel after the
            // window closes through this button.
            if (DataContext is SelectSymbolViewModel vm) vm.SelectedAction = SelectSymbolActionEnum.Cancel;
            Close();
        }
       
        #endregion
    }
}
