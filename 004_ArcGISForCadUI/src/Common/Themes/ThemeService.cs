using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ArcGISForCad.App;

namespace ArcGISForCad.UI.Common.Themes
{
    /// <summary>
    /// Keeps the registered elements on the theme of the host's display theme.
    /// </summary>
    public class ThemeService : IThemeService
    {
        private static readonly Theme DarkTheme = new Theme(Color.FromRgb(0x3B, 0x44, 0x53), Colors.White);
        private static readonly Theme LightTheme = new Theme(Colors.White, Colors.Black);
        private ApplicationDisplayThemeEnum _currentDisplayTheme = ApplicationDisplayThemeEnum.Dark;

        public static ThemeService Instance { get; } = new ThemeService();

        private ThemeService() => CurrentTheme = DarkTheme;

        public ApplicationDisplayThemeEnum CurrentDisplayTheme
        {
            get => _currentDisplayTheme;
            set
            {
                _currentDisplayTheme = value;
                CurrentTheme = Equals(value, ApplicationDisplayThemeEnum.Light) ? LightTheme : DarkTheme;
                UpdateThemableElements();
            }
        }

        public Theme CurrentTheme { get; set; }

        public List<FrameworkElement> ThemableElements { get; } = new List<FrameworkElement>();

        public void SetTheme(FrameworkElement control, Theme theme = null)
        {
            var merged = control.Resources.MergedDictionaries;
            merged.Remove(DarkTheme.Resources);
            merged.Remove(LightTheme.Resources);
            merged.Add((theme ?? CurrentTheme).Resources);
        }

        public void UpdateThemableElements(Theme theme = null)
        {
            foreach (var element in ThemableElements) SetTheme(element, theme);
        }

        public void Register(FrameworkElement themableFrameworkElement)
        {
            ThemableElements.Add(themableFrameworkElement);
            SetTheme(themableFrameworkElement);
        }

        public void UnRegister(FrameworkElement themableFrameworkElement) => ThemableElements.Remove(themableFrameworkElement);
    }
}
