/*
 * Turns strings into native attributed strings to measure them and to draw them into a Graphics2's
 * native context, with the requested alignment, wrapping, truncation and underline or
 * strikethrough attributes. CreateAttributedString builds the string for both measuring and
 * drawing and hands ownership to the caller, which releases it. Both public methods run inside an
 * autorelease pool. ToNSColor keeps a per-ARGB cache of retained native colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using App;
using Canvas;

namespace Apartments.Models;

internal static class TextLayout
{
    private const nuint UsesLineFragmentOrigin = 1u;

    private const nuint TruncatesLastVisibleLine = 32u;

    private static readonly bool isX64 = RuntimeInformation.ProcessArchitecture == Architecture.X64;

    private static readonly Dictionary<int, nint> colorCache = new Dictionary<int, nint>();

    /// <summary>
    /// The native values for center and right alignment are swapped depending on whether the
    /// process runs as x64.
    /// </summary>
    private static nint CenterAlignment => isX64 ? 2 : 1;

    private static nint RightAlignment => isX64 ? 1 : 2;

    internal static nint ToNSColor(Color color)
    {
        int argb = color.ToArgb();
        // Colors are keyed by their full ARGB value, so the same color with a different alpha gets
        // its own entry.
        if (colorCache.TryGetValue(argb, out var nsColor))
        {
            return nsColor;
        }
        nsColor = NativeApi.Retain(NativeApi.SendPtrDoubles(NativeApi.GetClass("NSColor"), NativeApi.Selector("colorWithSRGBRed:green:blue:alpha:"), color.R / 255d, color.G / 255d, color.B / 255d, color.A / 255d));
        // When the cache holds more than 4096 entries it is emptied completely before the new
        // color is added, so it never holds more than 4097.
        if (colorCache.Count > 4096)
        {
            colorCache.Clear();
        }
        colorCache[argb] = nsColor;
        return nsColor;
    }

    private static nint CreateAttributedString(string text, FontSpec font, Color color, int alignment, bool wordWrap, bool ellipsis)
    {
        nint paragraphStyle = NativeApi.NewObject("NSMutableParagraphStyle");
        // Alignment 2 means right and 1 means center; any other value, including 0, gives 0.
        nint nsAlignment = alignment switch
        {
            2 => RightAlignment,
            1 => CenterAlignment,
            _ => 0,
        };
        NativeApi.SendVoidInteger(paragraphStyle, NativeApi.Selector("setAlignment:"), nsAlignment);
        // Word wrap selects mode 0; otherwise ellipsis selects 4 and plain clipping selects 2.
        NativeApi.SendVoidUInteger(paragraphStyle, NativeApi.Selector("setLineBreakMode:"), (nuint)(wordWrap ? 0u : ellipsis ? 4u : 2u));
        nint attributes = NativeApi.NewObject("NSMutableDictionary");
        NativeApi.SendVoid(attributes, NativeApi.Selector("setObject:forKey:"), font.GetNativeFont(), NativeApi.StringConstant("NSFont"));
        NativeApi.SendVoid(attributes, NativeApi.Selector("setObject:forKey:"), ToNSColor(color), NativeApi.StringConstant("NSColor"));
        NativeApi.SendVoid(attributes, NativeApi.Selector("setObject:forKey:"), paragraphStyle, NativeApi.StringConstant("NSParagraphStyle"));
        if (font.IsUnderlined())
        {
            NativeApi.SendVoid(attributes, NativeApi.Selector("setObject:forKey:"), NativeApi.SendPtrInteger(NativeApi.GetClass("NSNumber"), NativeApi.Selector("numberWithInteger:"), 1), NativeApi.StringConstant("NSUnderline"));
        }
        // IsCondensed adds a strikethrough attribute with value 1, in the same way IsUnderlined
        // adds an underline.
        if (font.IsCondensed())
        {
            NativeApi.SendVoid(attributes, NativeApi.Selector("setObject:forKey:"), NativeApi.SendPtrInteger(NativeApi.GetClass("NSNumber"), NativeApi.Selector("numberWithInteger:"), 1), NativeApi.StringConstant("NSStrikethrough"));
        }
        nint nsText = NativeApi.CreateString(text);
        nint attributed = NativeApi.SendPtr(NativeApi.SendPtr(NativeApi.GetClass("NSAttributedString"), NativeApi.Selector("alloc")), NativeApi.Selector("initWithString:attributes:"), nsText, attributes);
        // The three temporary objects are released once the string exists. The caller owns the
        // returned string and must Release it.
        NativeApi.Release(nsText);
        NativeApi.Release(attributes);
        NativeApi.Release(paragraphStyle);
        return attributed;
    }

    public static SizeF MeasureString(string text, FontSpec font, float maxWidth, bool wordWrap)
    {
        // Empty or null text still takes one line of height, for example (0, LineHeight).
        if (string.IsNullOrEmpty(text))
        {
            return new SizeF(0f, font.LineHeight());
        }
        using (new NativeApi.AutoReleasePool())
        {
            nint attributed = CreateAttributedString(text, font, Color.White, 0, wordWrap, false);
            // The width is limited only when wrapping with a positive maxWidth; otherwise 100000
            // acts as unbounded. Both sides are rounded up, so bounds of 12.3 × 15.01 give 13 ×
            // 16.
            RectD bounds = NativeApi.SendRect(attributed, NativeApi.Selector("boundingRectWithSize:options:"), new SizeD(wordWrap && maxWidth > 0f ? maxWidth : 100000f, 100000d), UsesLineFragmentOrigin);
            NativeApi.Release(attributed);
            return new SizeF((float)Math.Ceiling(bounds.Width), (float)Math.Ceiling(bounds.Height));
        }
    }

    public static void DrawString(Graphics2 graphics, string text, FontSpec font, Color color, RectangleF layoutRect, int alignment, int lineAlignment, bool wordWrap, bool ellipsis)
    {
        // Nothing is drawn for empty text, a rect with no area or a fully transparent color.
        if (string.IsNullOrEmpty(text) || layoutRect.Width <= 0f || layoutRect.Height <= 0f || color.A == 0)
        {
            return;
        }
        using (new NativeApi.AutoReleasePool())
        {
            nint attributed = CreateAttributedString(text, font, color, alignment, wordWrap, ellipsis);
            float top = layoutRect.Y;
            float height = layoutRect.Height;
            // Vertical placement applies only when the measured text is shorter than the rect. For
            // Y = 10, H = 40 and a text height of 16, lineAlignment 1 centers at top 22, and any
            // other nonzero value aligns to the bottom at top 34.
            if (lineAlignment != 0)
            {
                float textHeight = (float)Math.Ceiling(NativeApi.SendRect(attributed, NativeApi.Selector("boundingRectWithSize:options:"), new SizeD(wordWrap ? layoutRect.Width : 100000f, 100000d), UsesLineFragmentOrigin).Height);
                if (textHeight < layoutRect.Height)
                {
                    top = lineAlignment == 1 ? layoutRect.Y + (layoutRect.Height - textHeight) / 2f : layoutRect.Bottom - textHeight;
                    height = textHeight;
                }
            }
            nint contextClass = NativeApi.GetClass("NSGraphicsContext");
            nint previousContext = NativeApi.SendPtr(contextClass, NativeApi.Selector("currentContext"));
            // The NSGraphicsContext wraps the Graphics2's CG context as flipped, so drawing
            // coordinates run top-down like layoutRect. It is made current only while this string
            // is drawn.
            nint context = NativeApi.SendPtr(contextClass, NativeApi.Selector("graphicsContextWithCGContext:flipped:"), graphics.NativeContext, (byte)1);
            NativeApi.SendVoid(contextClass, NativeApi.Selector("setCurrentContext:"), context);
            CoreGraphics.SaveGState(graphics.NativeContext);
            CoreGraphics.SetShouldAntialias(graphics.NativeContext, (byte)1);
            // Clips to the full layoutRect, so wrapped or centered text never paints outside it.
            CoreGraphics.ClipToRect(graphics.NativeContext, new RectD(layoutRect.X, layoutRect.Y, layoutRect.Width, layoutRect.Height));
            // A height of at least 1 keeps the drawing rect from collapsing when the measured
            // height is zero.
            NativeApi.SendVoidRect(attributed, NativeApi.Selector("drawWithRect:options:"), new RectD(layoutRect.X, top, layoutRect.Width, Math.Max(height, 1f)), UsesLineFragmentOrigin | (ellipsis ? TruncatesLastVisibleLine : 0));
            // The graphics state is restored before the previous context comes back, so the clip
            // does not remain on the Graphics2 context.
            CoreGraphics.RestoreGState(graphics.NativeContext);
            NativeApi.SendVoid(contextClass, NativeApi.Selector("setCurrentContext:"), previousContext);
            NativeApi.Release(attributed);
        }
    }
}
