/*
 * Ribbon buttons for the active map's coordinate system. CoordinateSystemButton and
 * CoordinateSystemRemoveButton are dynamic, so the base class calls their sealed UpdateButtonState
 * on map, layer, document and network changes. They read IsUnknownWkt and CanChangeWkt to set
 * enabled state, tooltip and icon. CoordinateSystemListButton is static and uses
 * CoordinateSystemListCommandHandler, which shows the map's WKT in a message box instead of
 * sending a command.
 */
using ArcGISForAutoCAD.Ribbon.Buttons;
using ArcGISForCad.Resources.Localization;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using AfcMap = ArcGISForCad.Map.AfcMap;
using CommonAggregateRoot = ArcGISForCad.Common.AggregateRoot;
using ArcGISForAutoCADCommonActive = ArcGISForAutoCAD.Common.Active;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class CoordinateSystemButton : VerticalLargeButton
    {
        /// <summary>
        /// This is static, so the last chosen large icon is shared by every instance. A newly built
        /// button starts with whatever icon an earlier instance last chose.
        /// </summary>
        private static string _currentImagePath = ImageUnassignedPath;

        private static string ImageSetPath => "CoordinateSystemSet32.png";
        private static string ImageUnassignedPath => "AssignCoordinateSystem32.png";
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler { get; } =
            new AfaRibbonButtonCommandHandler("ESRI_CoordinateSystem", true);

        protected override string ButtonId { get; } = "EsriCoordinateSystem";

        protected override string ButtonKeyTip { get; } = "CA";

        protected override string ButtonName { get; } = Strings.AfaButton_CoordinateSystemAssign_Name;

        protected override string ButtonText { get; } = Strings.AfaButton_CoordinateSystemAssign_Text;

        protected override string ButtonTooltipDescription { get; } = Strings.AfaButton_CoordinateSystem_ToolTipDescription;

        protected string ButtonTooltipDescriptionAssigned { get; } = Strings.AfaButton_CoordinateSystem_ToolTipDescriptionSet;

        protected string ButtonTooltipDescriptionDisabled { get; } = Strings.AfaButton_CoordinateSystem_ToolTipDescriptionDisabled;

        protected override string ButtonTooltipTitle { get; } = Strings.AfaButton_CoordinateSystemAssign_ToolTipTitle;

        protected override bool DynamicState { get; } = true;

        /// <summary>
        /// This is read by the base Initialize, so the first large icon comes from the shared
        /// static path and not from a fixed value.
        /// </summary>
        protected override string ImagePathLarge => _currentImagePath;

        protected override string ImagePathSmall { get; } = "AssignCoordinateSystem16.png";

        /// <summary>
        /// There are three cases. A missing map or an unknown WKT leaves the button enabled with
        /// the plain tooltip and the unassigned icon. A known WKT that cannot change disables the
        /// button with the disabled tooltip. A known, changeable WKT leaves it enabled with the
        /// assigned tooltip. The tooltip help comes from HelpSource, not from ButtonHelpPath.
        /// </summary>
        protected sealed override void UpdateButtonState(AfcMap map)
        {
            if (map == null || map.IsUnknownWkt)
            {
                IsEnabled = true;
                ToolTip = CreateToolTip(ButtonTooltipTitle, ButtonTooltipDescription, HelpSource);
                NotifyPropertyChanged("ToolTip");
                UpdateImage(false);
            }
            else if (!map.CanChangeWkt)
            {
                IsEnabled = false;
                // This loads the set icon directly. The following UpdateImage(true) then records
                // the path, and it reloads the icon only if the shared path was still the
                // unassigned one.
                SetLargeImage(ImageSetPath);
                ToolTip = CreateToolTip(ButtonTooltipTitle, ButtonTooltipDescriptionDisabled, HelpSource);
                NotifyPropertyChanged("ToolTip");
                UpdateImage(true);
            }
            else
            {
                IsEnabled = true;
                ToolTip = CreateToolTip(ButtonTooltipTitle, ButtonTooltipDescriptionAssigned, HelpSource);
                NotifyPropertyChanged("ToolTip");
                UpdateImage(true);
            }
        }

        private void UpdateImage(bool isWktAssigned)
        {
            var imagePath = ImageUnassignedPath;
            if (isWktAssigned)
                imagePath = ImageSetPath;
            // For example, when two state updates in a row both find an assigned WKT, the second
            // returns here without loading the bitmap again.
            if (_currentImagePath == imagePath)
                return;

            _currentImagePath = imagePath;
            SetLargeImage(_currentImagePath);
        }
    }

    internal class CoordinateSystemListButton : VerticalLargeButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler { get; } =
            new CoordinateSystemListCommandHandler();

        protected override string ButtonId { get; } = "EsriListCoordinateSystem";

        protected override string ButtonKeyTip { get; } = "CL";

        protected override string ButtonName { get; } =
            Strings.AfaButton_CoordinateSystemList_Name;

        protected override string ButtonText { get; } =
            Strings.AfaButton_CoordinateSystemList_Text;

        protected override string ButtonTooltipDescription { get; } =
            Strings.AfaButton_CoordinateSystemList_ToolTipDescriptionView;

        protected override string ButtonTooltipTitle { get; } =
            Strings.AfaButton_CoordinateSystemList_ToolTipTitle;

        protected override bool DynamicState { get; } = false;

        protected override string ImagePathLarge { get; } = "CoordinateSystemSet32.png";

        protected override string ImagePathSmall { get; } = "CoordinateSystemSet16.png";
    }

    internal class CoordinateSystemListCommandHandler : AfaRibbonButtonCommandHandler
    {
        /// <summary>
        /// Execute is fully overridden, so the empty command string and the false flag are never
        /// used to send anything.
        /// </summary>
        public CoordinateSystemListCommandHandler() : base("", false)
        {
        }

        public override void Execute(object parameter)
        {
            var map = ArcGISForAutoCADCommonActive.Map;
            // It falls back to the localized "no WKT" text when there is no active map or its WKT
            // is unknown. The result is passed as the message box's third argument.
            var title = map == null || map.IsUnknownWkt
                ? Strings.CoordinateSystem_No_WKT_found
                : map.Wkt;
            AfaMessageBox.Show(
                Strings.Common_CoordinateSystem,
                Strings.CoordinateSystem_WKT,
                title);
        }
    }

    internal class CoordinateSystemRemoveButton : VerticalLargeButton
    {
        /// <summary>
        /// The command text is sent with cancelling enabled, so it still goes through while AutoCAD
        /// is busy.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler { get; } =
            new AfaRibbonButtonCommandHandler("-ESRI_CoordinateSystem R", true);

        protected override string ButtonId { get; } = "EsriRemoveCoordinateSystem";

        protected override string ButtonKeyTip { get; } = "CR";

        protected override string ButtonName { get; } =
             Strings.AfaButton_CoordinateSystemRemove_Name;

        protected override string ButtonText { get; } =
             Strings.AfaButton_CoordinateSystemRemove_Text;

        protected override string ButtonTooltipDescription { get; } =
             Strings.AfaButton_CoordinateSystemRemove_ToolTipDescriptionView;

        protected override string ButtonTooltipTitle { get; } =
             Strings.AfaButton_CoordinateSystemRemove_ToolTipTitle;

        protected override bool DynamicState { get; } = true;

        protected override string ImagePathLarge { get; } = "CoordinateSystemRemove32.png";

        protected override string ImagePathSmall { get; } = "CoordinateSystemRemove16.png";

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            // The button is enabled only when all three conditions hold. For example, a map with a
            // known WKT but CanChangeWkt false gives a disabled button, and so does a null map.
            IsEnabled = map != null && map.CanChangeWkt && !map.IsUnknownWkt;
            NotifyPropertyChanged("IsEnabled");
        }
    }
}
