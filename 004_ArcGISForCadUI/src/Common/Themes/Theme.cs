using System.Windows;
using System.Windows.Media;

namespace ArcGISForCad.UI.Common.Themes
{
    /// <summary>
    /// The brushes of one display theme, merged into the resources of each themed element.
    /// </summary>
    public class Theme
    {
        public Theme(Color background, Color foreground)
        {
            Resources = new ResourceDictionary
            {
                ["ThemeBackgroundBrush"] = new SolidColorBrush(background),
                ["ThemeForegroundBrush"] = new SolidColorBrush(foreground),
            };
        }

        public ResourceDictionary Resources { get; }
    }
}
