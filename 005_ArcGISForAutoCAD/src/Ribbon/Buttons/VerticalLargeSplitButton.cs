/*
 * Gives split buttons derived from AfaRibbonSplitButton a vertical, large layout with text shown,
 * the same layout the single large button uses.
 */
using Autodesk.Windows;
using ArcGISForAutoCAD.Ribbon.Buttons;
using System.Windows.Controls;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal abstract class VerticalLargeSplitButton : AfaRibbonSplitButton
    {
        protected override Orientation ButtonOrientation { get; } = Orientation.Vertical;

        protected override RibbonItemSize ButtonSize { get; } = RibbonItemSize.Large;

        protected override bool ShowTextUnderButton { get; } = true;
    }
}
