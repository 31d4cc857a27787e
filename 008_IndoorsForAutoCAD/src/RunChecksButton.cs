/*
 * Defines the ribbon button that sends the ESRI_INDOORS_RunChecks command, with labels and
 * tooltips taken from localized strings and icons from named image files. DynamicState is true,
 * and UpdateButtonState switches the button off while a validation run is in progress.
 */
namespace IndoorsForAutoCAD
{
    using IndoorsForAutoCAD.Resources.Localization;

    internal class RunChecksButton : VerticalLargeButton
    {
        protected override IFARibbonButtonCommandHandler ButtonCommandHandler
            => new IFARibbonButtonCommandHandler("ESRI_INDOORS_RunChecks", true);

        protected override string ButtonId => "ArcGISIndoorsRunChecks";

        protected override string ButtonKeyTip => "IRC";

        protected override string ButtonName
            => Strings.IFAButton_RunChecks_Name;

        protected override string ButtonText
            => Strings.IFAButton_RunChecks_Name;

        protected override string ButtonTooltipDescription
            => Strings.IFAButton_RunChecks_ToolTipDescription;

        protected override string ButtonTooltipTitle
            => Strings.IFAButton_RunChecks_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "RunChecks32.png";

        protected override string ImagePathSmall => "RunChecks16.png";

        protected sealed override void UpdateButtonState()
        {
            IsEnabled = !Common.Active.ValidationErrors.IsRunInProgress;
            // Raising the change notification after the assignment lets anything bound to
            // IsEnabled pick up the new state.
            NotifyPropertyChanged(nameof(IsEnabled));
        }
    }
}
