/*
 * Fixes the layout for small ribbon buttons (horizontal orientation, standard size, text shown),
 * leaving the other abstract properties to concrete buttons.
 */
using Autodesk.Windows;
using System.Windows.Controls;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal abstract class HorizontalSmallButton : AfaRibbonButton
    {
        protected override Orientation ButtonOrientation { get; } = Orientation.Horizontal;

        protected override RibbonItemSize ButtonSize { get; } = RibbonItemSize.Standard;

        protected override bool ShowTextUnderButton { get; } = true;
    }
}
