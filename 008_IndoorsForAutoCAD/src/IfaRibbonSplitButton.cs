/*
 * Base class for plugin ribbon split buttons, built the same way as IfaRibbonButton. The
 * constructor sets the id, labels, layout, help source and tooltip from subclass properties and
 * loads theme-dependent icons. It then calls AddButtons so the subclass can fill the drop-down.
 * Icons reload when COLORTHEME changes, and only subclasses with DynamicState true also get
 * UpdateButtonState calls after each validation run.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using static IndoorsForAutoCAD.Common.Active;
using Pathway = IndoorsForAutoCAD.Common.Active;
using IndoorsForAutoCAD.UI;
using System;
using System.Windows.Controls;

namespace IndoorsForAutoCAD;

internal abstract class IfaRibbonSplitButton : RibbonSplitButton
{
	/// <summary>
	/// Defaults to the shared help file path and becomes the tooltip's help link.
	/// </summary>
	protected virtual string ButtonHelpPath { get; } = Pathway.HelpFilePath;

	protected abstract string ButtonId { get; }

	protected abstract string ButtonKeyTip { get; }

	protected abstract string ButtonName { get; }

	protected abstract Orientation ButtonOrientation { get; }

	protected abstract RibbonItemSize ButtonSize { get; }

	protected abstract string ButtonText { get; }

	protected abstract string ButtonTooltipDescription { get; }

	protected abstract string ButtonTooltipTitle { get; }

	protected abstract bool DynamicState { get; }

	protected abstract string ImagePathLarge { get; }

	protected abstract string ImagePathSmall { get; }

	protected abstract bool ShowTextUnderButton { get; }

	protected abstract bool SynchWithCurrent { get; }

	private int _currentColorThemeIndex = 99;

	protected IfaRibbonSplitButton()
	{
		Initialize();
	}

	protected static RibbonToolTip CreateToolTip(
		string title, string textDescription, Uri helpPath)
	{
		var tooltip = new RibbonToolTip()
		{
			Title = title,
			Content = textDescription,
			HelpSource = helpPath
		};

		return tooltip;
	}

	protected void AddButton(IfaRibbonButton button)
	{
		Items.Add(button);
	}

	protected virtual void AddButtons()
	{
	}

	protected void Initialize()
	{
		Id = ButtonId;
		Name = ButtonName;
		Text = ButtonText;
		IsEnabled = true;
		ShowImage = true;
		IsSplit = true;
		KeyTip = ButtonKeyTip;

		// new Uri needs an absolute URI here; otherwise it throws and the split button cannot be
		// constructed.
		if (Pathway.HelpFilePath is not null)
		{
			HelpSource = new Uri(Pathway.HelpFilePath);
		}

		IsSynchronizedWithCurrentItem = SynchWithCurrent;
		Size = ButtonSize;
		ShowText = ShowTextUnderButton;
		Orientation = ButtonOrientation;
		// The same help path feeds the tooltip, so a null ButtonHelpPath gives a tooltip without a
		// help link.
		ToolTip = CreateToolTip(
			ButtonTooltipTitle, ButtonTooltipDescription,
			ButtonHelpPath is not null ? new Uri(ButtonHelpPath) : null);

		// This must be read before the images are loaded, because their Light or Dark folder
		// depends on it.
		_currentColorThemeIndex = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME"));

		SetImage(ImagePathSmall);
		SetLargeImage(ImagePathLarge);
		Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += ApplicationOnSystemVariableChanged;

		// Add the actual buttons
		AddButtons();

		// Static split buttons stop here and are never re-enabled or disabled by validation runs.
		if (!DynamicState) return;

		Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += ApplicationOnSystemVariableChanged;
		ValidationErrors.OnLastRunChanged += (s, e) => UpdateButtonState();
	}

	/// <summary>
	/// Unlike IfaRibbonButton, only the icons are refreshed here; the shared display theme is left
	/// to the plain buttons.
	/// </summary>
	private void ApplicationOnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
	{
		if (e.Name == "COLORTHEME")
		{
			UpdateImage();
		}
	}

	private void UpdateImage()
	{
		int colorThemeIndex = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME"));
		if (_currentColorThemeIndex == colorThemeIndex) return;

		_currentColorThemeIndex = colorThemeIndex;
		SetImage(ImagePathSmall);
		SetLargeImage(ImagePathLarge);
	}

	protected void SetImage(string imageName)
	{
		// For example, COLORTHEME 1 with Configure16.png loads Light/Configure16.png, and any
		// other value loads Dark/Configure16.png.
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

	/// <summary>
	/// The default just re-enables the split button; subclasses override it to add their own state
	/// rules.
	/// </summary>
	protected virtual void UpdateButtonState()
	{
		IsEnabled = true;
		NotifyPropertyChanged(nameof(IsEnabled));
	}
}
