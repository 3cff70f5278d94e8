/*
 * Bundles a target surface, an overlay surface, a draw style and an input state as plain settable
 * fields with no checks. A new context starts with all four fields null.
 */
using System;
using App;

namespace Canvas
{
    /// <summary>
    /// Holds the state used while rendering.
    /// </summary>
    public sealed class RenderContext : IDisposable
    {
        private RenderSurface target;
        private RenderSurface overlay;
        private DrawStyle style;
        private InputState input;

        /// <summary>
        /// Gets the surface to render to.
        /// </summary>
        public RenderSurface Target() => target;

        public void Target(RenderSurface value) => target = value;

        public RenderSurface Overlay() => overlay;

        public void Overlay(RenderSurface value) => overlay = value;

        public DrawStyle Style() => style;

        public void Style(DrawStyle value) => style = value;

        public InputState Input() => input;

        public void Input(InputState value) => input = value;

        /// <summary>
        /// Create and CreateDefault both return a new context with every field null; neither fills
        /// in any defaults.
        /// </summary>
        public static RenderContext Create() => new();

        public static RenderContext CreateDefault() => new();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Empty types with no members; they carry no data of their own.
    /// </summary>
    public sealed class RenderSurface { }
    public sealed class DrawStyle { }
    public sealed class InputState { }
}
