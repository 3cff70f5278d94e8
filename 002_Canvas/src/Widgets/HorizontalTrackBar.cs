/*
 * Sets the track bar's default size: the layout's vertical scroll bar width wide, 80 tall.
 */
using System.Drawing;
using App.Layout;

namespace Widgets;

public class HorizontalTrackBar : TrackBarBase
{

	protected override Size GetDefaultSize() => new Size(DefaultSizes.VerticalScrollBarWidth, 80);
}
