/*
 * Layout presets for IfaRibbonSplitButton that match those for plain buttons: Standard-size
 * horizontal or Large vertical. Both show their text under the button by default.
 */
using System.Windows.Controls;
using Autodesk.Windows;

namespace IndoorsForAutoCAD;

internal abstract class HorizontalSmallSplitButton : IfaRibbonSplitButton
{
	protected override Orientation ButtonOrientation => Orientation.Horizontal;

	protected override RibbonItemSize ButtonSize => RibbonItemSize.Standard;

	protected override bool ShowTextUnderButton => true;
}

internal abstract class VerticalLargeSplitButton : IfaRibbonSplitButton
{
	protected override Orientation ButtonOrientation => Orientation.Vertical;

	protected override RibbonItemSize ButtonSize => RibbonItemSize.Large;

	protected override bool ShowTextUnderButton => true;
}
