/*
 * A small split button that gathers the four create-feature-layer buttons. Its own click runs the
 * command of the first child, a NewFeatureClassButton. Its labels reuse the NewFeatureClass
 * localized strings, and it has no state-update override.
 */
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class NewFeatureClassSplitButton : HorizontalSmallSplitButton
    {
        protected override string ButtonId => "EsriNewFeatureClassSplit";

        protected override string ButtonKeyTip => "NF";

        protected override string ButtonName => Strings.AfaButton_NewFeatureClass_Name;

        protected override string ButtonText => Strings.AfaButton_NewFeatureClass_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_NewFeatureClass_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_NewFeatureClass_ToolTipTitle;

        protected override bool DynamicState => false;

        protected override string ImagePathLarge => "CreateFeatureClassesFromLayer16.png";

        protected override string ImagePathSmall => "CreateFeatureClassesFromLayer16.png";

        protected override bool SynchWithCurrent => false;

        /// <summary>
        /// Sealed, so subclasses cannot change which children are added or which command the split
        /// button runs.
        /// </summary>
        protected sealed override void AddButtons()
        {
            NewFeatureClassButton button = new NewFeatureClassButton();

            // Copies the child's handler, so clicking the split button itself runs
            // ESRI_NewFeatureLayer, the same as the first drop-down entry.
            CommandHandler = button.CommandHandler;

            // The children are added in this order, so the new-feature-class entry appears first.
            AddButton(button);
            AddButton(new LayerToFeatureLayerButton());
            AddButton(new BlockToFeatureLayerButton());
            AddButton(new EntityToFeatureLayerButton());
        }
    }
}
