/*
 * Groups the assign, list and remove coordinate-system buttons under one large split button, and
 * changes this button's tooltip, large image and click command to match the active map's
 * coordinate system. AddButtons creates the three children and keeps references to the assign and
 * list buttons, so UpdateButtonState can later reuse their command handlers and tooltip.
 * UpdateButtonState handles three cases: no map or an unknown WKT, a WKT that cannot change, and
 * an assigned WKT that can still change. The current large-image path is kept in a static field
 * that all instances share. UpdateImage calls SetLargeImage only when that path changes.
 */
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class CoordinateSystemSplitButton : VerticalLargeSplitButton
    {
        private AfaRibbonButton AssignButton;
        private AfaRibbonButton ListButton;
        /// <summary>
        /// Static, so every instance reads and writes the same path. It starts as the unassigned
        /// image, so ImagePathLarge gives that image before any state update runs.
        /// </summary>
        private static string _currentImagePath = ImageUnassignedPath;

        protected override string ButtonId => "EsriCoordinateSystemSplit";

        protected override string ButtonKeyTip => "CS";

        protected override string ButtonName => Strings.AfaButton_CoordinateSystem_Name;

        protected override string ButtonText => Strings.AfaButton_CoordinateSystem_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_CoordinateSystem_ToolTipDescription;

        protected string ButtonTooltipDescriptionAssigned => Strings.AfaButton_CoordinateSystem_ToolTipDescriptionSet;

        protected string ButtonTooltipDescriptionDisabled => Strings.AfaButton_CoordinateSystem_ToolTipDescriptionDisabled;

        protected override string ButtonTooltipTitle => Strings.AfaButton_CoordinateSystem_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => _currentImagePath;

        protected override string ImagePathSmall => "AssignCoordinateSystem16.png";

        protected override bool SynchWithCurrent => false;
        private static string ImageSetPath => "CoordinateSystemSet32.png";

        private static string ImageUnassignedPath => "AssignCoordinateSystem32.png";

        protected sealed override void AddButtons()
        {
            // Kept in fields because UpdateButtonState later swaps this button's CommandHandler
            // between these two buttons' handlers.
            AssignButton = new CoordinateSystemButton();
            ListButton = new CoordinateSystemListButton();

            AddButton(AssignButton);
            AddButton(ListButton);
            AddButton(new CoordinateSystemRemoveButton());

            // Until the first state update, clicking the split button itself runs the assign
            // command.
            CommandHandler = AssignButton.CommandHandler;
        }

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            // A null map is checked first, so IsUnknownWkt is never read on null. This case shows
            // the default tooltip and the unassigned image, and a click runs the assign command.
            if (map == null || map.IsUnknownWkt)
            {
                ToolTip = CreateToolTip(ButtonTooltipTitle, ButtonTooltipDescription, HelpSource);
                NotifyPropertyChanged("ToolTip");
                UpdateImage(isWktAssigned: false);
                CommandHandler = AssignButton.CommandHandler;
            }
            else if (!map.CanChangeWkt)
            {
                // The WKT is set but cannot change, so the tooltip and click command come from the
                // list button instead of the assign button.
                ToolTip = ListButton.ToolTip;
                NotifyPropertyChanged("ToolTip");
                UpdateImage(isWktAssigned: true);
                CommandHandler = ListButton.CommandHandler;
            }
            else
            {
                // The WKT is assigned and can still change: the tooltip uses the "set" description
                // and shows the set image, and a click still runs the assign command.
                ToolTip = CreateToolTip(ButtonTooltipTitle, ButtonTooltipDescriptionAssigned, HelpSource);
                CommandHandler = AssignButton.CommandHandler;
                NotifyPropertyChanged("ToolTip");
                UpdateImage(isWktAssigned: true);
            }
        }

        /// <summary>
        /// Maps the flag to one of two image paths and pushes the image to the ribbon only when the
        /// path changes.
        /// </summary>
        private void UpdateImage(bool isWktAssigned)
        {
            string text = ImageUnassignedPath;
            if (isWktAssigned)
            {
                text = ImageSetPath;
            }

            // Returns early when the path is unchanged. For example, two updates in a row with
            // true call SetLargeImage only the first time. Because the field is static, a path
            // already stored by another instance also causes this early return.
            if (!(_currentImagePath != text))
            {
                return;
            }

            _currentImagePath = text;
            SetLargeImage(_currentImagePath);
        }
    }
}
