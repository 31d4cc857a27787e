namespace IndoorsForAutoCAD.UI
{
    using System.Windows;

    /// <summary>
    /// About window showing a SplashScreenViewModel.
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }
    }
}
