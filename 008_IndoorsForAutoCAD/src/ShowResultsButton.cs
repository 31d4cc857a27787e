/*
 * Defines the ribbon button that sends the ESRI_INDOORS_ShowResults command, with localized text
 * and attribute icons. It starts disabled, and UpdateButtonState enables it only when no
 * validation run is in progress and a last run's results are available.
 */
namespace IndoorsForAutoCAD
{
    using IndoorsForAutoCAD.Resources.Localization;

    internal class ShowResultsButton : VerticalLargeButton
    {
        protected override IFARibbonButtonCommandHandler ButtonCommandHandler
            => new IFARibbonButtonCommandHandler("ESRI_INDOORS_ShowResults", true);

        protected override string ButtonId => "ArcGISIndoorsShowResults";

        protected override string ButtonKeyTip => "ISR";

        protected override string ButtonName
            => Strings.IFAButton_ShowResults_Name;

        protected override string ButtonText
            => Strings.IFAButton_ShowResults_Name;

        protected override string ButtonTooltipDescription
            => Strings.IFAButton_ShowResults_ToolTipDescription;

        protected override string ButtonTooltipTitle
            => Strings.IFAButton_ShowResults_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "Attributes32.png";

        protected override string ImagePathSmall => "Attributes16.png";

        public ShowResultsButton()
        {
            // The button stays off until UpdateButtonState sees that a completed run exists.
            IsEnabled = false;
        }

        protected sealed override void UpdateButtonState()
        {
            // Both conditions must hold: finished results are required, and the button stays
            // disabled during a new run even if older results exist.
            IsEnabled = !Common.Active.ValidationErrors.IsRunInProgress && Common.Active.ValidationErrors.IsLastRunAvailable;
            // The notification lets anything bound to IsEnabled refresh its state.
            NotifyPropertyChanged(nameof(IsEnabled));
        }
    }
}
