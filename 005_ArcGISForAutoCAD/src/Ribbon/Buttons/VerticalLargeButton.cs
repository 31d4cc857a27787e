/*
 * Supplies the large ribbon button layout (vertical orientation, large size, text shown) for
 * concrete AfaRibbonButton subclasses.
 */
using System.Windows.Controls;
using Autodesk.Windows;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal abstract class VerticalLargeButton : AfaRibbonButton
    {
        protected override Orientation ButtonOrientation { get; } = Orientation.Vertical;

        protected override RibbonItemSize ButtonSize { get; } = RibbonItemSize.Large;

        protected override bool ShowTextUnderButton { get; } = true;
    }
}
