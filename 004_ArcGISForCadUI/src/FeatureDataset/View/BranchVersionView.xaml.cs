using System.ComponentModel;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Interaction logic for BranchVersionView.xaml
    /// </summary>
    public partial class BranchVersionView
    {
        #region Properties

        private ViewModel.BranchVersionViewModel _branchViewModel;
        #endregion

        #region Constructor

        public BranchVersionView(ViewModel.BranchVersionViewModel branchViewModel)
        {
            this._branchViewModel = branchViewModel;
            this.DataContext = this._branchViewModel;
            InitializeComponent();
        }
        #endregion

        #region Events

        /// <summary>
        /// Changing the dialog result value to false when cancel is clicked.
        /// </summary>
        /// <param name="sender">Button(Cancel)</param>
        /// <param name="e">RoutedEventArgs</param>
        private void Cancel(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Changes the dialog result value if it is not true or false after the closing .
        /// </summary>
        private void BranchVersionView_OnClosing(object sender, CancelEventArgs e)
        {
            // Closing without a result is reported as cancelled, so callers of ShowDialog always
            // get true or false.
            if (!this.DialogResult.HasValue)
            {
                this.DialogResult = false;
            }
        }

        /// <summary>
        /// Handles the create branch click event to set the 
        /// <see cref="System.Windows.Window.DialogResult"/> value to true on successful branch version creation.
        /// </summary>
        /// <param name="sender">CreateBranch</param>
        /// <param name="e">RoutedEventArgs</param>
        private void CreateBranch(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult also closes the dialog, which returns true to the caller.
            this.DialogResult = true;
        }
        #endregion
    }
}
