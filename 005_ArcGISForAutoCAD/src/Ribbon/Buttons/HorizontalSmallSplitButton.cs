/*
 * Applies the same horizontal, standard-size, text-shown layout as the small single button, but to
 * split buttons built on AfaRibbonSplitButton.
 */
using Autodesk.Windows;
using ArcGISForAutoCAD.Ribbon.Buttons;
using System.Windows.Controls;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal abstract class HorizontalSmallSplitButton : AfaRibbonSplitButton
    {
        protected override Orientation ButtonOrientation { get; } = Orientation.Horizontal;

        protected override RibbonItemSize ButtonSize { get; } = RibbonItemSize.Standard;

        protected override bool ShowTextUnderButton { get; } = true;
    }
}
