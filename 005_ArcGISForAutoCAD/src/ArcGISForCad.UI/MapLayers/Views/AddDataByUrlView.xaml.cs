namespace ArcGISForCad.UI.MapLayers.Views
{
    /// <summary>
    /// Dialog for adding a service by its address; the caller sets an AddDataByUrlViewModel as
    /// DataContext, which closes the dialog once the service was added.
    /// </summary>
    public partial class AddDataByUrlView
    {
        public AddDataByUrlView()
        {
            InitializeComponent();
        }
    }
}
