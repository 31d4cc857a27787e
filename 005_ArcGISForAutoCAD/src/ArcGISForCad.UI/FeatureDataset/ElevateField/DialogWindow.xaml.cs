namespace ArcGISForCad.UI.FeatureDataset.ElevateField
{
    /// <summary>
    /// Hosts a view as its content and closes when the view's model raises CloseTrigger.
    /// </summary>
    public partial class DialogWindow
    {
        public DialogWindow()
        {
            InitializeComponent();
        }
    }
}
