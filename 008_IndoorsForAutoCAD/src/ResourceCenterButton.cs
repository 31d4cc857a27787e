/*
 * Defines the small, icon-only Resource Center button in the Resources panel row. It sends
 * ESRI_INDOORS_Resources and cancels any running command first.
 */
using IndoorsForAutoCAD.Properties;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

/// <summary>
/// This class represents the button providing a shortcut to the Resource Center
/// </summary>
internal class ResourceCenterButton : HorizontalSmallButton
{
	/// <summary>
	/// The true flag makes a click cancel an active command instead of being ignored.
	/// </summary>
	protected override IFARibbonButtonCommandHandler ButtonCommandHandler => new("ESRI_INDOORS_Resources", true);

	protected override string ButtonId => "ArcGISIndoorsResources";

	protected override string ButtonKeyTip => "AIRS";

	protected override string ButtonName => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_Resource_Name;

	protected override string ButtonText => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_Resource_Name;

	protected override string ButtonTooltipDescription => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_Resource_ToolTipDescription;

	protected override string ButtonTooltipTitle => IndoorsForAutoCAD.Resources.Localization.Strings.IfaButton_Resource_ToolTipTitle;

	/// <summary>
	/// The inherited UpdateButtonState is empty, so validation events leave this button enabled.
	/// </summary>
	protected override bool DynamicState => true;

	protected override string? ImagePathLarge => "ResourceCenter32.png";

	protected override string? ImagePathSmall => "ResourceCenter16.png";

	/// <summary>
	/// Overrides the true inherited from HorizontalSmallButton, so only the icon is drawn in the
	/// row.
	/// </summary>
	protected override bool ShowTextUnderButton => false;
}
