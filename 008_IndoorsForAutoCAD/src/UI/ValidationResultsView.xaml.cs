namespace IndoorsForAutoCAD.UI
{
    using System.Windows.Controls;

    public partial class ValidationResultsView : UserControl
    {
        public ValidationResultsView(ValidationResultsViewModel viewModel)
        {
            InitializeComponent();
            // The bindings created in InitializeComponent take the view model once it is set here.
            DataContext = viewModel;
        }
    }
}
