namespace IndoorsForAutoCAD.UI
{
    using System.Windows;

    public partial class ConfigureDataView : Window
    {
        public ConfigureDataView(ConfigureDataViewModel viewModel)
        {
            InitializeComponent();
            // The bindings created in InitializeComponent take the view model once it is set here.
            DataContext = viewModel;
        }
    }
}
