/*
 * Defines the Import Configuration item of the configure split button, which sends
 * ESRI_INDOORS_ImportConfiguration. Because it derives from ConfigureLayersButton, it reuses that
 * class's Configure icons and its true DynamicState.
 */
using static IndoorsForAutoCAD.Common.Active;
using IndoorsForAutoCAD.Properties;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

internal class ImportConfigurationButton : ConfigureLayersButton
{
	protected override IFARibbonButtonCommandHandler ButtonCommandHandler => new("ESRI_INDOORS_ImportConfiguration", true);

	protected override string ButtonId => "ArcGISIndoorsImportConfiguration";

	protected override string ButtonKeyTip => "IMC";

	protected override string ButtonName => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ImportConfiguration_Name;

	protected override string ButtonText => ButtonName;

	protected override string ButtonTooltipDescription => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ImportConfiguration_ToolTipDescription;

	protected override string ButtonTooltipTitle => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ImportConfiguration_ToolTipTitle;

	/// <summary>
	/// Sealed so the rule stays fixed for this item. It is disabled while a validation run is in
	/// progress and enabled otherwise.
	/// </summary>
	protected sealed override void UpdateButtonState()
	{
		IsEnabled = !ValidationErrors.IsRunInProgress;
		NotifyPropertyChanged(nameof(IsEnabled));
	}
}
