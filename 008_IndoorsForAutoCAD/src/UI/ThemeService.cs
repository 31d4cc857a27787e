namespace IndoorsForAutoCAD.UI
{
    using Common;

    /// <summary>
    /// The display theme of the host (dark or light), shared by the add-in's windows.
    /// </summary>
    public class ThemeService : NotifyPropertyChangedBase
    {
        public static ThemeService Instance { get; } = new ThemeService();

        private ApplicationDisplayThemeEnum _currentDisplayTheme = ApplicationDisplayThemeEnum.Dark;

        public ApplicationDisplayThemeEnum CurrentDisplayTheme
        {
            get => _currentDisplayTheme;
            set => SetProperty(ref _currentDisplayTheme, value);
        }
    }
}
