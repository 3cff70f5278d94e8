using System;
using System.Drawing;
using Canvas;
using Controls;

namespace App {

    /// <summary>
    /// Describes the color, width and line styles used when stroking lines.
    /// </summary>
    public sealed class Pen : IDisposable
    {
        private Color color;
        private float width;
        private StartCapStyle startCap;
        private CapStyle endCap;
        private CapStyle dashCap;
        private LineJoinStyle lineJoin;
        private CompoundStyle compound;
        /// <summary>
        /// Null means a solid line.
        /// </summary>
        private float[] dashPattern;

        /// <summary>
        /// Gets the color of the stroke used when drawing.
        /// </summary>
        public Color PenColor() => color;

        /// <summary>
        /// Sets the color of the stroke used when drawing.
        /// </summary>
        public void PenColor(Color value) => color = value;

        /// <summary>
        /// Gets the width of the stroke used when drawing.
        /// </summary>
        public float PenWidth() => width;

        /// <summary>
        /// Sets the width of the stroke used when drawing.
        /// </summary>
        public void PenWidth(float value) => width = value;

        /// <summary>
        /// Gets the line cap style at the start of a line.
        /// </summary>
        public StartCapStyle StartCap() => startCap;

        public void StartCap(StartCapStyle value) => startCap = value;

        /// <summary>
        /// Gets the line cap style at the end of a line.
        /// </summary>
        public CapStyle EndCap() => endCap;

        public void EndCap(CapStyle value) => endCap = value;

        /// <summary>
        /// Gets the line cap style of the dashes.
        /// </summary>
        public CapStyle DashCap() => dashCap;

        public void DashCap(CapStyle value) => dashCap = value;

        /// <summary>
        /// Gets the style of the line join.
        /// </summary>
        public LineJoinStyle LineJoin() => lineJoin;

        public void LineJoin(LineJoinStyle value) => lineJoin = value;

        /// <summary>
        /// Gets the compound style of the line.
        /// </summary>
        public CompoundStyle Compound() => compound;

        public void Compound(CompoundStyle value) => compound = value;

        /// <summary>
        /// Gets the dash pattern or returns null when none is set
        /// </summary>
        public float[] DashPattern() => dashPattern;

        public void DashPattern(float[] value) => dashPattern = value;

        /// <summary>
        /// Initializes a new pen using the specified color and thickness.
        /// </summary>
        /// <param name="color">Color to draw when rendering the pen.</param>
        /// <param name="weightOfLine">Line thickness to draw when rendering the pen.</param>
        public Pen(Color color, float weightOfLine = 1f) {
            PenColor(color);
            PenWidth(weightOfLine);
        }

        /// <summary>
        /// Initializes a new pen using the color of the specified brush and thickness.
        /// </summary>
        /// <param name="brush">Brush whose color is used; other brushes draw black.</param>
        /// <param name="weightOfLine">Line thickness to draw when rendering the pen.</param>
        public Pen(BrushBase brush, float weightOfLine = 1f)
        {
            // Only a SolidBrush passes on its color. Any other brush gives a black pen.
            PenColor(brush is SolidBrush ? ((SolidBrush)brush).Color() : Color.Black);
            PenWidth(weightOfLine);
        }

        public void Dispose()
        {
        }
    }
}
