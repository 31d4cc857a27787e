/*
 * Base class for every plugin ribbon button. Its constructor copies the id, labels, size, key tip,
 * tooltip and command handler from abstract properties that each subclass supplies. It then loads
 * the small and large icons from a Light or Dark folder chosen by the COLORTHEME system variable.
 * It listens for COLORTHEME changes to reload the icons and update the shared display theme. It
 * also listens for validation run events and calls UpdateButtonState, which subclasses override to
 * enable or disable themselves.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using static IndoorsForAutoCAD.Common.Active;
using IndoorsForAutoCAD.UI;
using System;
using System.Windows.Controls;

namespace IndoorsForAutoCAD;

internal abstract class IfaRibbonButton : RibbonButton
{
    protected abstract IFARibbonButtonCommandHandler ButtonCommandHandler { get; }

    protected virtual string ButtonHelpPath { get; } = "www.indoors-help.example";

    protected abstract string ButtonId { get; }

    protected abstract string ButtonKeyTip { get; }

    protected abstract string ButtonName { get; }

    protected abstract Orientation ButtonOrientation { get; }

    protected abstract RibbonItemSize ButtonSize { get; }

    protected abstract string ButtonText { get; }

    protected abstract string ButtonTooltipDescription { get; }

    protected abstract string ButtonTooltipTitle { get; }

    protected abstract bool DynamicState { get; }

    protected abstract string? ImagePathLarge { get; }

    protected abstract string? ImagePathSmall { get; }

    protected abstract bool ShowTextUnderButton { get; }

    /// <summary>
    /// The last COLORTHEME value used for icon paths. It stays 99 until Initialize reads the real
    /// value, and any value other than 1 picks the Dark folder.
    /// </summary>
    private int _currentColorThemeIndex = 99;

    /// <summary>
    /// Initialize runs inside the base constructor, so the overrides it reads must not rely on
    /// anything a derived constructor body sets.
    /// </summary>
    protected IfaRibbonButton()
    {
        Initialize();
    }

    protected static RibbonToolTip CreateToolTip(string title, string textDescription, Uri helpPath)
    {
        var tooltip = new RibbonToolTip()
        {
            Title = title,
            Content = textDescription,
            HelpSource = helpPath
        };

        return tooltip;
    }

    protected void Initialize()
    {
        Id = ButtonId;
        Name = ButtonName;
        Text = ButtonText;
        IsEnabled = true;
        ShowImage = true;
        Size = ButtonSize;
        ShowText = ShowTextUnderButton;
        Orientation = ButtonOrientation;
        CommandHandler = ButtonCommandHandler;
        KeyTip = ButtonKeyTip;
        ToolTip = CreateToolTip(
            ButtonTooltipTitle, ButtonTooltipDescription, null);

        // This must be read before SetImage and SetLargeImage, because their folder choice depends
        // on it.
        _currentColorThemeIndex = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME"));

        SetImage(ImagePathSmall);
        SetLargeImage(ImagePathLarge);

        UpdateDisplayTheme();
        Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += ApplicationOnSystemVariableChanged;
        // These handlers are added for each button instance; they only have an effect when a
        // subclass overrides UpdateButtonState.
        ValidationErrors.OnLastRunChanged += (s, e) => UpdateButtonState();
        ValidationErrors.IsRunInProgressChanged += (s, e) => UpdateButtonState();
    }

    private void ApplicationOnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
    {
        if (e.Name == "COLORTHEME")
        {
            UpdateImage();
            UpdateDisplayTheme();
        }
    }

    private void UpdateImage()
    {
        int colorThemeIndex = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME"));

        // Skips reloading when the theme value has not changed, for example when the variable is
        // set to 0 again.
        if(_currentColorThemeIndex == colorThemeIndex) return;

        _currentColorThemeIndex = colorThemeIndex;

        SetImage(ImagePathSmall);
        SetLargeImage(ImagePathLarge);
    }

    protected void SetImage(string imageName)
    {
        // With COLORTHEME 1 and About16.png the path is Light/About16.png, and with 0 it is
        // Dark/About16.png.
        string path = _currentColorThemeIndex == 1 ? "Light/" + imageName : "Dark/" + imageName;
        Image = RibbonHelper.LoadBitmapImage(path);
        NotifyPropertyChanged(nameof(Image));
    }

    protected void SetLargeImage(string imageName)
    {
        string path = _currentColorThemeIndex == 1 ? "Light/" + imageName : "Dark/" + imageName;
        LargeImage = RibbonHelper.LoadBitmapImage(path);
        NotifyPropertyChanged(nameof(LargeImage));
    }

    protected virtual void UpdateButtonState() { }

    /// <summary>
    /// Pushes the AutoCAD theme to the shared ThemeService, mapping 1 to Light and every other
    /// value to Dark. If reading the variable fails, the previous theme stays in place.
    /// </summary>
    private static void UpdateDisplayTheme()
    {
        try
        {
            // This system variable is set to 1 for light and 0 for dark/black.
            int colorTheme = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices
                .Core.Application.GetSystemVariable("COLORTHEME"));

            ThemeService.Instance.CurrentDisplayTheme = colorTheme == 1 ? ApplicationDisplayThemeEnum.Light : ApplicationDisplayThemeEnum.Dark;
        }
        catch (Exception)
        {
        }
    }
}
