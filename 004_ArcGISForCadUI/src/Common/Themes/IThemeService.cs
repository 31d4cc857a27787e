/*
 * Describes theme management: the current display theme and theme, a list of registered elements,
 * and methods to register, unregister and apply a theme to one or all elements.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ArcGISForCad.App;

namespace ArcGISForCad.UI.Common.Themes
{
  public interface IThemeService
  {
    ApplicationDisplayThemeEnum CurrentDisplayTheme { get; set; }

    Theme CurrentTheme { get; set; }

    List<FrameworkElement> ThemableElements { get; }

    void SetTheme(FrameworkElement control, Theme theme = null);

    void UpdateThemableElements(Theme theme = null);

    void Register(FrameworkElement themableFrameworkElement);

    void UnRegister(FrameworkElement themableFrameworkElement);
  }
}
