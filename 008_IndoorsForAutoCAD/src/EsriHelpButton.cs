/*
 * Defines the large Help button on the Resources panel. It sends ESRI_INDOORS_Help through the
 * shared command handler, cancelling an active command first, and its enabled state never changes.
 */
using IndoorsForAutoCAD.Properties;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

/// <summary>
/// This call opens the online Help documentation for ArcGIS Indoors for AutoCAD.
/// </summary>
internal class EsriHelpButton : VerticalLargeButton
{
	/// <summary>
	/// The true flag makes a click interrupt a running command instead of being ignored.
	/// </summary>
	protected override IFARibbonButtonCommandHandler ButtonCommandHandler => new("ESRI_INDOORS_Help", true);

	protected override string ButtonId => "ArcGISIndoorsHelp";

	protected override string ButtonKeyTip => "IHP";

	protected override string ButtonName => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_Help_Name;

	protected override string ButtonText => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_Help_Name;

	protected override string ButtonTooltipDescription => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_Help_ToolTipDescription;

	protected override string ButtonTooltipTitle => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_Help_ToolTipTitle;

	/// <summary>
	/// UpdateButtonState is not overridden here either, so validation events leave this button
	/// enabled.
	/// </summary>
	protected override bool DynamicState => false;

	protected override string ImagePathLarge => "Help32.png";

	protected override string ImagePathSmall => "Help16.png";
}
