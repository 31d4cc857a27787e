/*
 * WPF window code-behind whose constructor just loads the content defined in its XAML markup.
 */
namespace ArcGISForAutoCAD.AfaExtensions;

/// <summary>
/// IndoorsSplashScreen.xaml 的交互逻辑
/// </summary>
public partial class IndoorsSplashScreen : System.Windows.Window
{
    public IndoorsSplashScreen()
    {
        InitializeComponent();
    }
}
