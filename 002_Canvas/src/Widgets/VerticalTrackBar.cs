/*
 * Sets the default size: 80 wide, the layout's horizontal scroll bar height tall.
 */
using System.Drawing;
using App.Layout;

namespace Widgets;

public class VerticalTrackBar : TrackBarBase
{

	protected override Size GetDefaultSize() => new Size(80, DefaultSizes.HorizontalScrollBarHeight);
}
