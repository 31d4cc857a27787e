/*
 * Two layout presets for IfaRibbonButton: small horizontal buttons and large vertical ones. Both
 * show their text unless a subclass overrides ShowTextUnderButton.
 */
using System.Windows.Controls;
using Autodesk.Windows;

namespace IndoorsForAutoCAD;

internal abstract class HorizontalSmallButton : IfaRibbonButton
{
	protected override Orientation ButtonOrientation => Orientation.Horizontal;

	protected override RibbonItemSize ButtonSize => RibbonItemSize.Standard;

	protected override bool ShowTextUnderButton => true;
}

internal abstract class VerticalLargeButton : IfaRibbonButton
{
	protected override Orientation ButtonOrientation => Orientation.Vertical;

	protected override RibbonItemSize ButtonSize => RibbonItemSize.Large;

	protected override bool ShowTextUnderButton => true;
}
