/*
 * Slider defaulting to 80 pixels wide and Metrics.Inset() tall.
 */
using App;
using App.Scrolling;
using System.Drawing;

namespace App.Panels {
    public class HorizontalSlider : SliderBase {
        protected override Size GetDefaultSize() => new Size(80, Metrics.Inset());
    }
}
