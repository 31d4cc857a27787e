namespace ArcGISForCad.UI.SplashScreen
{
    /// <summary>
    /// Shows the name, version and author of its SplashScreenViewModel.
    /// </summary>
    public partial class SplashScreen
    {
        public SplashScreen()
        {
            InitializeComponent();
        }
    }
}
