using System;

namespace App
{
    /// <summary>
    /// Describes a font and resolves it to a native font.
    /// </summary>
    public sealed class FontSpec : IDisposable
    {
        private readonly FontFamilyName family;
        private readonly float emSize;
        private readonly GraphicsUnit traits;
        private readonly FontStyle unit;

        public FontFamilyName Family()
        {
            return family;
        }

        /// <summary>
        /// The reserved byte is taken but never stored.
        /// </summary>
        public FontSpec(string name, float size, GraphicsUnit traits = GraphicsUnit.None, FontStyle unit = FontStyle.Point, byte reserved = 0)
            : this(new FontFamilyName(name), size, traits, unit, 0)
        {
        }

        public FontSpec(string name, float size, FontStyle unit)
            : this(new FontFamilyName(name), size, GraphicsUnit.None, unit, 0)
        {
        }

        public FontSpec(FontFamilyName family, float size, GraphicsUnit traits = GraphicsUnit.None, FontStyle unit = FontStyle.Point, byte reserved = 0)
        {
            this.family = family;
            emSize = size;
            this.traits = traits;
            this.unit = unit;
        }

        /// <summary>
        /// This copies everything from the given font except its style flags, which are replaced.
        /// </summary>
        public FontSpec(FontSpec font, GraphicsUnit traits)
            : this(font.Family(), font.EmSize(), traits, font.Unit(), 0)
        {
        }

        public string FamilyName()
        {
            return Family().FamilyName();
        }

        /// <summary>
        /// Gets the size of the font in its own unit.
        /// </summary>
        /// <value>The size of the font.</value>
        public float EmSize() => emSize;

        public float PointSize()
        {
            // Only pixel units are converted. Every other unit is treated as already being in
            // points.
            if (Unit() != FontStyle.Pixel)
                return EmSize();
            // This converts pixels to points at 96 pixels per inch, for example 16 px becomes 12
            // pt.
            return EmSize() * 72f / 96f;
        }

        public GraphicsUnit Traits() => traits;

        /// <summary>
        /// Gets the unit of measurement.
        /// </summary>
        /// <value>The unit.</value>
        public FontStyle Unit() => unit;

        public bool IsBold()
        {
            return (Traits() & GraphicsUnit.Bold) != 0;
        }

        /// <summary>
        /// Gets a value indicating whether this instance has italic style.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is italic; otherwise, <c>false</c>.
        /// </value>
        public bool IsItalic()
        {
            return (Traits() & GraphicsUnit.Italic) != 0;
        }

        public bool IsUnderlined()
        {
            return (Traits() & GraphicsUnit.Underline) != 0;
        }

        public bool IsCondensed()
        {
            return (Traits() & GraphicsUnit.Condensed) != 0;
        }

        /// <summary>
        /// Returns the size of the font in pixels.
        /// </summary>
        internal double PixelSize()
        {
            if (Unit() != FontStyle.Pixel)
                return EmSize() * 96.0D / 72.0D;
            return EmSize();
        }

        /// <summary>
        /// Returns the native font, creating and caching it on first use.
        /// </summary>
        /// <returns></returns>
        internal nint GetNativeFont()
        {
            var sizeEm = PixelSize();
            // The cache key is the pixel size times 100, rounded, plus bold and italic. So 12.004
            // and 12.0 share one entry, and underline and condensed do not affect which native
            // font is used.
            System.ValueTuple<int, bool, bool> key = ((int)System.Math.Round(sizeEm * 100), IsBold(), IsItalic());

            nint result;

            // try and return cached font
            if (fontCache.TryGetValue(key, out result) != false)
                return result;

            // The family name is ignored; the native font is always the system font at this size.
            result = Apartments.Models.NativeApi.SendMessage(Apartments.Models.NativeApi.GetClass("NSFont"), Apartments.Models.NativeApi.GetSelector(IsBold() ? "boldSystemFontOfSize:" : "systemFontOfSize:"), sizeEm);
            if (IsItalic())
            {
                var italicFont = Apartments.Models.NativeApi.SendMessage(Apartments.Models.NativeApi.SendMessage(Apartments.Models.NativeApi.GetClass("NSFontManager"), Apartments.Models.NativeApi.GetSelector("sharedFontManager")), Apartments.Models.NativeApi.GetSelector("convertFont:toHaveTrait:"), result, (nint)1);
                // If the italic conversion returns no font, the upright font is kept.
                if (italicFont != nint.Zero)
                    result = italicFont;
            }
            // The native font is retained because the cache keeps it for the life of the process,
            // and nothing in this class releases it.
            Apartments.Models.NativeApi.Retain(result);
            return fontCache[key] = result;
        }

        /// <summary>
        /// Gets the font height in whole pixels.
        /// </summary>
        /// <value>The height of the font.</value>
        public int LineHeightPixels() => (int)System.Math.Ceiling(LineHeight());

        /// <summary>
        /// Gets the font height.
        /// </summary>
        /// <value>The height of the font.</value>
        public float LineHeight()
        {
            var handle = GetNativeFont();
            // Descender is subtracted, which assumes it is a negative number, so the height is
            // ascender plus the descender's depth plus leading.
            return (float)(Apartments.Models.NativeApi.SendMessageDouble(handle, Apartments.Models.NativeApi.GetSelector("ascender")) - Apartments.Models.NativeApi.SendMessageDouble(handle, Apartments.Models.NativeApi.GetSelector("descender")) + Apartments.Models.NativeApi.SendMessageDouble(handle, Apartments.Models.NativeApi.GetSelector("leading")));
        }

        public float GetHeight(global::Canvas.Graphics2 graphics) => LineHeight();

        /// <summary>
        /// This is a static cache with no lock, so it is shared by every FontSpec and expects
        /// access from a single thread.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.ValueTuple<int, bool, bool>, nint> fontCache = new System.Collections.Generic.Dictionary<System.ValueTuple<int, bool, bool>, nint>();

        public void Dispose()
        {
        }
    }
}
