/*
 * Slider defaulting to Metrics.Gap() wide and 80 pixels tall.
 */
using App.Scrolling;
using App;
using System.Drawing;

namespace App.Panels {
    public class VerticalSlider : SliderBase {
        protected override Size GetDefaultSize() => new Size(Metrics.Gap(), 80);
    }
}
