/*
 * Defines the About entry on the ribbon. It is a small horizontal button that sends
 * ESRI_INDOORS_About when clicked, cancelling any running command first. Its labels come from
 * localized resources, and the base class picks its icons from the Light or Dark folder.
 */
using IndoorsForAutoCAD.Properties;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

internal class AboutButton : HorizontalSmallButton
{
	protected override IFARibbonButtonCommandHandler ButtonCommandHandler => new("ESRI_INDOORS_About", true);

	protected override string ButtonId => "IndoorsAbout";

	protected override string ButtonKeyTip => "IAB";

	protected override string ButtonName => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_About_Name;

	protected override string ButtonText => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_About_Name;

	protected override string ButtonTooltipDescription => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_About_ToolTipDescription;

	protected override string ButtonTooltipTitle => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_About_ToolTipTitle;

	protected override bool DynamicState => false;

	protected override string? ImagePathLarge => "About32.png";

	protected override string? ImagePathSmall => "About16.png";

	/// <summary>
	/// Overrides the true inherited from HorizontalSmallButton, so only the icon is drawn.
	/// </summary>
	protected override bool ShowTextUnderButton => false;
}
