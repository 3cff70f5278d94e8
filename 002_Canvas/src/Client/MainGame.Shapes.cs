/*
 * Drawing helpers for the game's UI: text laid out with fixed-width digits, cached number strings,
 * line-based shapes, nine-slice panels cut from a frame texture, a generated pill-shaped gradient
 * texture, and composite widgets such as square buttons, two line-drawn icons and a speech bubble.
 * Shapes build on each other: DrawLine stretches pixelTexture, DrawCircle, DrawArc and
 * DrawRoundedRectangle chain DrawLine calls, and the icons combine those with DrawSquareButton,
 * which layers DrawFramedPanel and other box helpers. The caches for layouts, formatted numbers,
 * wrapped text and gradient textures are keyed on their inputs and are emptied all at once when
 * they pass a size cap. Every draw goes through spriteBatch, so these methods belong between its
 * Begin and End calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using b;

namespace Client
{
    public partial class MainGame : Microsoft.Xna.Framework.Game
    {
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint ej, out uint @if);

        /// <summary>
        /// Places each digit in a slot as wide as MaxDigitWidth and centres it there, so numbers
        /// keep the same width as their values change; other characters advance by their own width.
        /// Adjacent characters are then merged into runs wherever the font's own measurement agrees
        /// with the computed positions, so most text draws as a few strings. Weight receives the
        /// total advance, and an empty string gives no entries and a Weight of 0.
        /// </summary>
        private TextLayout BuildTextLayout(SpriteFontBase ej, string @if)
        {
            TextLayout @in;
            if (TextLayoutCache.TryGetValue((ej, @if), out @in)) return @in;
            // Once the cache holds more than 256 layouts it is emptied, and later calls fill it
            // again.
            if (TextLayoutCache.Count > 256) TextLayoutCache.Clear();
            float @is = MaxDigitWidth(ej);
            int on = @if.Length;
            float[] @or = new float[on];
            float px = 0f;
            for (int @and = 0; @and < on; @and++)
            {
                char dst = @if[@and];
                if (char.IsDigit(dst))
                {
                    // Example: with a 10 px slot and a 4 px wide '1', the digit is drawn 3 px into
                    // its slot and the pen moves 10 px.
                    @or[@and] = px + (@is - CharWidth(ej, dst)) * 0.5f;
                    px += @is;
                    continue;
                }
                @or[@and] = px;
                px += CharWidth(ej, dst);
            }
            List<(string, float)> sb = new List<(string, float)>();
            for (int act = 0; act < on;)
            {
                int fmt = 1;
                // A run grows while measuring the substring from act lands within 0.05 px of the
                // next character's computed position; a padded digit breaks the run. Each run has
                // at least one character, so the loop always advances.
                while (act + fmt < on && MathF.Abs(@or[act] + ej.MeasureString(@if.Substring(act, fmt)).X - @or[act + fmt]) <= 0.05f)
                    fmt++;
                sb.Add((@if.Substring(act, fmt), @or[act]));
                act += fmt;
            }
            TextLayout @add = new TextLayout { Weight = px, Entries = sb.ToArray() };
            TextLayoutCache[(ej, @if)] = @add;
            return @add;
        }

        private string FormatNumber(long ej)
        {
            string @if;
            if (thousandsCache.TryGetValue(ej, out @if)) return @if;
            if (thousandsCache.Count > 256) thousandsCache.Clear();
            // "N0" rounds to a whole number and adds the current culture's group separators, for
            // example 1234567 becomes "1,234,567" under en-US.
            return thousandsCache[ej] = ej.ToString("N0");
        }

        private string FormatPerTotal(long ej)
        {
            string @if;
            if (ratioCache.TryGetValue(ej, out @if)) return @if;
            if (ratioCache.Count > 256) ratioCache.Clear();
            // Example: 500 becomes " / 500", ready to follow a current value.
            return ratioCache[ej] = $" / {ej:N0}";
        }

        private string FormatDecimal(float ej)
        {
            string @if;
            if (decimalCache.TryGetValue(ej, out @if)) return @if;
            if (decimalCache.Count > 256) decimalCache.Clear();
            // "0.#" keeps at most one decimal: 3.14 gives "3.1" and 2.0 gives "2". Keys are exact
            // float values.
            return decimalCache[ej] = $"{ej:0.#}";
        }

        private void DrawTextLayout(SpriteFontBase ej, string @if, Vector2 @in, Color @is, int on = 1)
        {
            // Each run is drawn at its layout offset from the given origin, and the outline width
            // is passed through.
            foreach (var (@add, @and) in BuildTextLayout(ej, @if).Entries)
                DrawOutlinedText(ej, @add, new Vector2(@in.X + @and, @in.Y), @is, on);
        }

        /// <summary>
        /// Returns the y at which to draw the text so that its visible glyph bounds sit centred in
        /// a box. Example: box top 100, height 40, bounds from 5 to 25 give 100 + (40 - 20) / 2 - 5
        /// = 105.
        /// </summary>
        private static float GetTextCenterOffset(SpriteFontBase ej, string @if, float @in, float @is)
        {
            Bounds on = ej.TextBounds(@if, Vector2.Zero);
            float @or = on.Y2 - on.Y;
            return @in + (@is - @or) / 2f - on.Y;
        }

        private void DrawBlurredStrip(float ej, float @if, float @in, float @is, float on, float @or, Color px, int sb, bool act)
        {
            if (@in <= 0.5f || @is <= 0f || sb <= 0) return;
            float @add = MathF.Max(ej, on);
            float @and = MathF.Min(ej + @in, @or);
            if (@and <= @add) return;
            Texture2D dst = i(act);
            // Example: strip at x 0, width 100, clipped to 25..100, on a 64-wide texture gives
            // source columns 16 to 64; the clamps keep at least one column.
            int fmt = Math.Clamp((int)MathF.Floor((@add - ej) / @in * dst.Width), 0, dst.Width - 1);
            int @for = Math.Clamp((int)MathF.Ceiling((@and - ej) / @in * dst.Width), fmt + 1, dst.Width);
            Rectangle @get = new Rectangle(fmt, 0, @for - fmt, 1);
            Rectangle @int = new Rectangle((int)MathF.Round(@add), (int)MathF.Round(@if),
                Math.Max(1, (int)MathF.Round(@and - @add)), Math.Max(1, (int)MathF.Round(@is)));
            spriteBatch.Draw(dst, @int, @get, UiRenderer.A(px.R, px.G, px.B, sb));
        }

        /// <summary>
        /// Clamps to 0..1 and applies 3t² − 2t³, so 0.5 stays 0.5 and 0.25 gives 0.15625.
        /// </summary>
        private static float SmoothStep(float ej)
        {
            ej = Math.Clamp(ej, 0f, 1f);
            return ej * ej * (3f - 2f * ej);
        }

        /// <summary>
        /// Splits the texture horizontally into a left cap, a stretched middle and a right cap. Cap
        /// width is half the smaller of the destination height and the texture width.
        /// </summary>
        private void DrawNineSlice(Texture2D ej, int @if, int @in, int @is, int on, int @or)
        {
            if (@is <= 0 || on <= 0) return;
            int px = Math.Min(on / 2, @or / 2);
            // A zero cap width, for example a destination height of 1, leaves nothing to preserve,
            // so the whole texture is stretched.
            if (px <= 0)
            {
                spriteBatch.Draw(ej, new Rectangle(@if, @in, @is, on), Color.White);
                return;
            }

            // When the destination is too narrow for two caps, the left half is taken from the
            // texture's left edge and the right half from its right edge. Example: height 20 and
            // width 64 give a cap of 10, and a width of 15 draws 7 px from columns 0..7 and 8 px
            // from 56..64.
            if (@is <= px * 2)
            {
                int sb = @is / 2;
                int act = @is - sb;
                if (sb > 0) spriteBatch.Draw(ej, new Rectangle(@if, @in, sb, on), new Rectangle(0, 0, sb, on), Color.White);
                if (act > 0) spriteBatch.Draw(ej, new Rectangle(@if + sb, @in, act, on), new Rectangle(@or - act, 0, act, on), Color.White);
                return;
            }

            spriteBatch.Draw(ej, new Rectangle(@if, @in, px, on), new Rectangle(0, 0, px, on), Color.White);
            spriteBatch.Draw(ej, new Rectangle(@if + px, @in, @is - px * 2, on), new Rectangle(px, 0, @or - px * 2, on), Color.White);
            spriteBatch.Draw(ej, new Rectangle(@if + @is - px, @in, px, on), new Rectangle(@or - px, 0, px, on), Color.White);
        }

        /// <summary>
        /// Builds a pill of the given size whose colour blends left to right between two colours,
        /// with a faint light band near the top and darker shading near the bottom. The result is
        /// cached under the name and rebuilt only when the size or either colour changes. A height
        /// of 0 or less returns null.
        /// </summary>
        private Texture2D GetGradientTexture(string ej, int @if, int @in, Color @is, Color on)
        {
            if (@in <= 0) return null;
            if (!SpriteInfoByName.TryGetValue(ej, out CachedTexture @or)) { @or = new CachedTexture(); SpriteInfoByName[ej] = @or; }
            uint px = @is.PackedValue;
            uint sb = on.PackedValue;
            // The cache record's OffsetX, OffsetY, Width and Height fields hold the texture width,
            // texture height and the two packed colours.
            if (@or.Texture != null && @or.OffsetX == @if && @or.OffsetY == @in && @or.Width == px && @or.Height == sb)
                return @or.Texture;
            Color[] act = new Color[@if * @in];
            float @add = @in * 0.5f;
            float @and = @if * 0.5f;
            float dst = @in * 0.5f;
            // The pill's radius is half the height, and fmt is the half-length of its straight
            // middle, kept at 0.01 or more.
            float fmt = MathF.Max(0.01f, @and - dst);
            for (int @for = 0; @for < @in; @for++)
            {
                float @get = @in <= 1 ? 0f : (float)@for / (@in - 1);
                for (int @int = 0; @int < @if; @int++)
                {
                    float ior = MathF.Abs(@int + 0.5f - @and) - fmt;
                    float ios = MathF.Abs(@for + 0.5f - @add);
                    float iot = MathF.Max(ior, 0f);
                    float iou = MathF.Max(ios, 0f);
                    // Signed distance from the pixel centre to the pill edge, negative inside. The
                    // coverage on the next line fades from 1 to 0 as this distance goes from −0.5
                    // to 0.5, which gives a one-pixel anti-aliased edge.
                    float iov = MathF.Sqrt(iot * iot + iou * iou) + MathF.Min(MathF.Max(ior, ios), 0f) - dst;
                    float iow = Math.Clamp(0.5f - iov, 0f, 1f);
                    if (iow <= 0f) continue;
                    float iox = @if > 1 ? (float)@int / (@if - 1) : 0f;
                    iox = iox * iox * (3f - 2f * iox);
                    int ioy = (int)(@is.R + (on.R - @is.R) * iox);
                    int ioz = (int)(@is.G + (on.G - @is.G) * iox);
                    int ipa = (int)(@is.B + (on.B - @is.B) * iox);
                    // The light band peaks at 10% toward white at 18% of the height and vanishes
                    // 28% away from that point; the darkening grows linearly to 12% from 60% of
                    // the height down to the bottom.
                    float ipb = MathF.Max(0f, 1f - MathF.Abs(@get - 0.18f) / 0.28f) * 0.10f;
                    float ipc = MathF.Max(0f, (@get - 0.6f) / 0.4f) * 0.12f;
                    ioy = (int)(ioy + (255 - ioy) * ipb); ioz = (int)(ioz + (255 - ioz) * ipb);
                    ipa = (int)(ipa + (255 - ipa) * ipb);
                    ioy = (int)(ioy * (1f - ipc)); ioz = (int)(ioz * (1f - ipc));
                    ipa = (int)(ipa * (1f - ipc));
                    // RGB is scaled by the same coverage used for alpha, so the colours are stored
                    // premultiplied.
                    act[@for * @if + @int] = new Color(
                        (byte)Math.Clamp((int)(ioy * iow), 0, 255),
                        (byte)Math.Clamp((int)(ioz * iow), 0, 255),
                        (byte)Math.Clamp((int)(ipa * iow), 0, 255),
                        (byte)Math.Clamp((int)(255f * iow), 0, 255));
                }
            }
            Texture2D @is2 = new Texture2D(GraphicsDevice, @if, @in);
            @is2.SetData(act);
            // The previous texture for this name is disposed only after the new one has been
            // filled.
            @or.Texture?.Dispose();
            @or.Texture = @is2;
            @or.OffsetX = @if; @or.OffsetY = @in; @or.Width = px; @or.Height = sb;
            return @is2;
        }

        /// <summary>
        /// Rotates and stretches pixelTexture along the segment, using length and thickness as
        /// scale. The origin at half height centres the stroke on the line, and the thickness is at
        /// least 1. Segments shorter than 0.01 are skipped.
        /// </summary>
        private void DrawLine(Vector2 ej, Vector2 @if, float @in, Color @is)
        {
            Vector2 on = @if - ej;
            float @or = on.Length();
            if (@or <= 0.01f) return;
            spriteBatch.Draw(pixelTexture, ej, null, @is, MathF.Atan2(on.Y, on.X), new Vector2(0f, 0.5f),
                new Vector2(@or, MathF.Max(1f, @in)), SpriteEffects.None, 0f);
        }

        private void DrawCircle(float ej, float @if, float @in, float @is, Color on, int @or = 28)
        {
            Vector2 px = new Vector2(ej + @in, @if);
            for (int sb = 1; sb <= @or; sb++)
            {
                float act = MathF.PI * 2f * sb / @or;
                Vector2 @add = new Vector2(ej + @in * MathF.Cos(act), @if + @in * MathF.Sin(act));
                DrawLine(px, @add, @is, on);
                px = @add;
            }
        }

        private void DrawArc(float ej, float @if, float @in, float @is, float on, float @or, float px, Color sb, int act = 16)
        {
            for (int @add = 0; @add < act; @add++)
            {
                float @and = (on + (@or - on) * ((float)@add / act)) * MathF.PI / 180f;
                float dst = (on + (@or - on) * ((float)(@add + 1) / act)) * MathF.PI / 180f;
                DrawLine(new Vector2(ej + @in * MathF.Cos(@and), @if + @is * MathF.Sin(@and)),
                    new Vector2(ej + @in * MathF.Cos(dst), @if + @is * MathF.Sin(dst)), px, sb);
            }
        }

        /// <summary>
        /// The corner radius is limited to half the shorter side. The four edges are inset by the
        /// radius, and each corner is a 90° arc of five chords; 180°–270° is the top-left corner
        /// because y points down.
        /// </summary>
        private void DrawRoundedRectangle(float ej, float @if, float @in, float @is, float on, float @or, Color px)
        {
            on = MathF.Min(on, MathF.Min(@in, @is) * 0.5f);
            DrawLine(new Vector2(ej + on, @if), new Vector2(ej + @in - on, @if), @or, px);
            DrawLine(new Vector2(ej + on, @if + @is), new Vector2(ej + @in - on, @if + @is), @or, px);
            DrawLine(new Vector2(ej, @if + on), new Vector2(ej, @if + @is - on), @or, px);
            DrawLine(new Vector2(ej + @in, @if + on), new Vector2(ej + @in, @if + @is - on), @or, px);
            DrawArc(ej + on, @if + on, on, on, 180f, 270f, @or, px, 5);
            DrawArc(ej + @in - on, @if + on, on, on, 270f, 360f, @or, px, 5);
            DrawArc(ej + @in - on, @if + @is - on, on, on, 0f, 90f, @or, px, 5);
            DrawArc(ej + on, @if + @is - on, on, on, 90f, 180f, @or, px, 5);
        }

        /// <summary>
        /// Draws a square button from GetVoiceButtonBounds with a rounded capsule, a lower arc, a
        /// stem and a base line. BoxValues.Left and Right hold x and y, and Top holds the side
        /// length. When the Settings.A() flag and isAudioDisabled are both set, a small badge with
        /// its own shadow is added at the lower right.
        /// </summary>
        private void DrawStatusIcon(Viewport ej, float @if)
        {
            var bounds = GetVoiceButtonBounds(ej);
            BoxValues @in = default;
            @in.Left = bounds.Item1;
            @in.Right = bounds.Item2;
            @in.Top = bounds.Item3;
            @in.Bottom = bounds.Item4;
            if (@in.Top <= 0f || Settings == null) return;
            bool @is = Settings.A();
            bool dst = @is && isAudioDisabled;
            DrawSquareButton(@in.Left, @in.Right, @in.Top, @is ? accentColor2 : (Color?)null);
            // The icon colour is dimmed when the badge shows, white while the flag is set, and
            // grey-blue otherwise.
            Color on = dst ? new Color(150, 170, 188) : @is ? Color.White : new Color(205, 214, 228);
            // Stroke width scales with the button: 2.6 px at 72 px, and never under 1.5 px.
            float @or = MathF.Max(1.5f, @in.Top / 72f * 2.6f);
            DrawRoundedRectangle(GridX(29f, ref @in), GridY(16f, ref @in), GridSize(14f, ref @in), GridSize(23f, ref @in), GridSize(7f, ref @in), @or, on);
            DrawArc(GridX(36f, ref @in), GridY(33f, ref @in), GridSize(13f, ref @in), GridSize(13f, ref @in), 180f, 0f, @or, on, 16);
            DrawLine(new Vector2(GridX(36f, ref @in), GridY(46f, ref @in)), new Vector2(GridX(36f, ref @in), GridY(52f, ref @in)), @or, on);
            DrawLine(new Vector2(GridX(29f, ref @in), GridY(52f, ref @in)), new Vector2(GridX(43f, ref @in), GridY(52f, ref @in)), @or, on);
            if (dst)
            {
                float act = @in.Top * 0.32f; float @add = @in.Left + @in.Top - act * 0.86f; float @and = @in.Right + @in.Bottom - act * 0.86f;
                // The shadow is drawn first, offset by @if, so the badge panel covers it.
                DrawFramedPanel(@add + @if, @and + @if, act, act, act * 0.5f, new Color(0, 0, 0, 72));
                DrawFramedPanel(@add, @and, act, act, act * 0.5f, UiRenderer.A(5, 14, 24, 220));
                DrawDot(@add + act * 0.24f, @and + act * 0.47f, act * 0.52f, MathF.Max(1f, act * 0.10f), UiRenderer.C(210));
            }
        }

        /// <summary>
        /// Draws a second square button from GetPhotoButtonBounds with a rounded body, a raised
        /// trapezoid on top, a ring and a small dot, using the same stroke scaling as
        /// DrawStatusIcon.
        /// </summary>
        private void DrawInfoIcon(Viewport ej, float @if)
        {
            var bounds = GetPhotoButtonBounds(ej);
            CellLayout @in = default;
            @in.Left = bounds.Item1;
            @in.Right = bounds.Item2;
            @in.Top = bounds.Item3;
            @in.Bottom = bounds.Item4;
            if (@in.Top <= 0f) return;
            DrawSquareButton(@in.Left, @in.Right, @in.Top, null); Color @is = new Color(238, 242, 250);
            float on = MathF.Max(1.5f, @in.Top / 72f * 2.6f);
            DrawRoundedRectangle(CellX(15f, ref @in), CellY(28f, ref @in), CellSize(42f, ref @in), CellSize(27f, ref @in), CellSize(9f, ref @in), on, @is);
            DrawLine(new Vector2(CellX(25f, ref @in), CellY(28f, ref @in)), new Vector2(CellX(27.6f, ref @in), CellY(23.0f, ref @in)), on, @is);
            DrawLine(new Vector2(CellX(27.6f, ref @in), CellY(23.0f, ref @in)), new Vector2(CellX(35.4f, ref @in), CellY(23.0f, ref @in)), on, @is);
            DrawLine(new Vector2(CellX(35.4f, ref @in), CellY(23.0f, ref @in)), new Vector2(CellX(38f, ref @in), CellY(28f, ref @in)), on, @is);
            DrawCircle(CellX(36f, ref @in), CellY(41.5f, ref @in), CellSize(7.6f, ref @in), on, @is, 24);
            float @or = CellSize(1.8f, ref @in);
            DrawFramedPanel(CellX(49f, ref @in) - @or, CellY(34f, ref @in) - @or, @or * 2f, @or * 2f, @or, @is);
        }

        /// <summary>
        /// Picks one frame of the "cef" asset by animationTick modulo the frame count, takes the
        /// box that encloses all of its pieces, and scales that box to fill the target rectangle. x
        /// and y are scaled separately, so a 200×100 union drawn into 50×50 uses 0.25 and 0.5. Each
        /// piece is at least 1 px and is drawn with its fej value as alpha.
        /// </summary>
        private void DrawAssetPieces(float ej, float @if, float @in, float @is)
        {
            AssetEntry on = assetHost?.A("cef");
            if (on == null || !on.A().A(1100u)) return;
            uint[] @or = on.A().A(1100u, 11);
            if (@or == null || @or.Length == 0) return;
            var px = on.A(1100u, @or[animationTick % @or.Length]);
            if (px == null || px.Count == 0) return;
            float sb = float.MaxValue, act = float.MaxValue, @add = float.MinValue, @and = float.MinValue;
            foreach (var dst in px)
            {
                sb = MathF.Min(sb, dst.feh); act = MathF.Min(act, dst.fei);
                @add = MathF.Max(@add, dst.feh + dst.A()); @and = MathF.Max(@and, dst.fei + dst.a());
            }
            float fmt = @add - sb, @for = @and - act;
            if (fmt <= 0f || @for <= 0f) return;
            float @get = @in / fmt, @int = @is / @for;
            foreach (var ior in px)
            {
                var ios = new Rectangle(
                    (int)MathF.Round(ej + (ior.feh - sb) * @get),
                    (int)MathF.Round(@if + (ior.fei - act) * @int),
                    Math.Max(1, (int)MathF.Round(ior.A() * @get)),
                    Math.Max(1, (int)MathF.Round(ior.a() * @int)));
                DrawSpriteInRect(ior, ios, Color.White * ior.fej);
            }
        }

        /// <summary>
        /// Wraps the text at 466 px using a 24 px font and caches the lines and their widest width,
        /// then scales those measurements to the actual font size. Example: a bubbleFontSize of 12
        /// and sb of 1 give dst 1, a 12 px font, and a factor of 0.5 on the cached widths.
        /// </summary>
        private void DrawSpeechBubble(string ej, float @if, float @in, bool @is,
            System.Numerics.Vector2 on, float @or, Matrix px, float sb, bool act = false, Color? @add = null)
        {
            if (fontSystem == null) return;
            SpriteFontBase @and = fontSystem.GetFont(24f); float dst = sb * (GetSettingValue("bubbleFontSize") / 12f);
            float fmt = 12f * dst / 24f;
            (string, int) @for = (ej, 0);
            if (!wrappedTextCache.TryGetValue(@for, out var @get))
            {
                List<string> ipd = WrapLines(@and, ej, 466f);
                float ipe = 0f;
                foreach (string ipg in ipd) ipe = MathF.Max(ipe, @and.MeasureString(ipg).X);
                @get = (ipd, ipe);
                // Wrapped results are cached by text alone, and the cache is emptied once it has
                // more than 64 entries.
                if (wrappedTextCache.Count > 64)
                    wrappedTextCache.Clear();
                wrappedTextCache[@for] = @get;
            }
            List<string> ipq = @get.Item1;
            float @int = @get.Item2 * fmt;
            float ior = @and.LineHeight * fmt;
            float ipr = ipq.Count * ior;
            // The bubble is the text width plus padding, limited to 38..245 scaled units wide and
            // at most 80 units high.
            float ios = Math.Clamp(@int + 16f * dst, 38f * dst, 245f * dst);
            float iot = MathF.Min(ipr + 10f * dst, 80f * dst);
            float ips = on.X - 16f;
            float iou = on.Y - 16f;
            // The anchor is moved up above the name tag and then passed through the matrix px, so
            // it ends up in screen space; the bubble is centred horizontally on it.
            Vector2 iov = Vector2.Transform(new Vector2(ips, iou - 121f + NameTagHeight() - @or / 2f), px);
            float iow = iov.X - ios / 2f, iox = iov.Y - iot + 70f * sb;
            byte ioy = act ? (byte)120 : (byte)160, ioz = ioy;
            // Base alpha is 160, or 120 when act is set. Without @is, the bubble fades as @if
            // drops below max(5, @in / 3 + 3); for example, @in 30 and @if 6.5 give half alpha,
            // 80.
            if (!@is)
            {
                float ipi = MathF.Max(5f, @in / 3f + 3f);
                if (@if < ipi) ioz = (byte)(ioy * MathF.Max(0f, @if / ipi));
            }
            else ioz = 120;
            DrawPanelFrame(iow, iox, ios, iot, 10f * dst, new Color(0, 0, 0, ioz));
            // Text alpha follows the same fade ratio as the bubble and is further reduced to 0.78
            // when act is set.
            Color ipa = (@add ?? Microsoft.Xna.Framework.Color.White) * ((act ? 0.78f : 1f) * ((float)ioz / ioy));
            SpriteFontBase ipb = fontSystem.GetFont(Math.Max(8, (int)MathF.Round(12f * dst)));
            float ipc = iox + 5f * dst + (ior - ipb.LineHeight) / 2f;
            foreach (string ipk in ipq)
            {
                float ipl = ipb.MeasureString(ipk).X;
                // Each line is centred on the anchor and rounded to whole pixels.
                ipb.DrawText(spriteBatch, ipk, new Vector2(MathF.Round(iov.X - ipl / 2f), MathF.Round(ipc)), ipa);
                ipc += ior;
            }
        }

        // 以二維 9-patch 元件繪製上層表面
        private void DrawPanelFrame(float ej, float @if, float @in, float @is, float on, Color @or)
        {
            // The frame texture is treated as square, with 24 px corners; each destination corner
            // is as wide as the clamped radius, and at least 1 px. Nothing is drawn if either
            // texture is missing.
            ColorTintHolder tint = default;
            tint.Owner = this;
            tint.Color = @or;
            if (frameTexture == null || arrowTexture == null) return;
            on = MathF.Min(on, MathF.Min(@in, @is) / 2f);
            int px = frameTexture.Width;
            int sb = 24;
            int act = px - sb * 2;
            int @add = Math.Max(1, (int)on);
            int @and = (int)ej;
            int dst = (int)@if;
            int fmt = (int)(ej + @in);
            int @for = (int)(@if + @is);
            int @get = @and + @add;
            int @int = dst + @add;
            int ior = fmt - @add;
            int ios = @for - @add;
            // The four corners come first, then the four edges, then the centre; the edges and
            // centre span the gaps between the corners.
            DrawSpriteRegion(0, 0, sb, sb, @and, dst, @add, @add, ref tint);
            DrawSpriteRegion(px - sb, 0, sb, sb, ior, dst, @add, @add, ref tint);
            DrawSpriteRegion(0, px - sb, sb, sb, @and, ios, @add, @add, ref tint);
            DrawSpriteRegion(px - sb, px - sb, sb, sb, ior, ios, @add, @add, ref tint);
            DrawSpriteRegion(sb, 0, act, sb, @get, dst, ior - @get, @add, ref tint);
            DrawSpriteRegion(sb, px - sb, act, sb, @get, ios, ior - @get, @add, ref tint);
            DrawSpriteRegion(0, sb, sb, act, @and, @int, @add, ios - @int, ref tint);
            DrawSpriteRegion(px - sb, sb, sb, act, ior, @int, @add, ios - @int, ref tint);
            DrawSpriteRegion(sb, sb, act, act, @get, @int, ior - @get, ios - @int, ref tint);
            // The tail is 18×10 at a radius of 10 and scales with the radius; it is centred and
            // overlaps the bottom edge by 1 px.
            float iot = on / 10f;
            int iou = (int)(18f * iot), iov = (int)(10f * iot);
            spriteBatch.Draw(arrowTexture, new Rectangle((int)(ej + @in / 2f - iou / 2f), @for - 1,
                iou, iov), tint.Color);
        }

        /// <summary>
        /// Uses the same nine-slice as DrawPanelFrame but with no tail and through
        /// DrawSpriteRegionSafe. If there is no frame texture or the size is zero, DrawDot is drawn
        /// instead.
        /// </summary>
        private void DrawFramedPanel(float ej, float @if, float @in, float @is, float on, Color @or)
        {
            BorderDrawContext border = default;
            border.Owner = this;
            border.Tint = @or;
            if (frameTexture == null || @in <= 0f || @is <= 0f) { DrawDot(ej, @if, @in, @is, border.Tint); return; }
            on = MathF.Min(on, MathF.Min(@in, @is) / 2f);
            int px = frameTexture.Width;
            int sb = 24;
            int act = px - sb * 2;
            // Example: x 10, width 100, radius 8 give corners at 10..18 and 102..110 and a top
            // edge from 18 to 102.
            int @add = Math.Max(1, (int)on);
            int @and = (int)ej;
            int dst = (int)@if;
            int fmt = (int)(ej + @in);
            int @for = (int)(@if + @is);
            int @get = @and + @add;
            int @int = dst + @add;
            int ior = fmt - @add;
            int ios = @for - @add;
            DrawSpriteRegionSafe(0, 0, sb, sb, @and, dst, @add, @add, ref border);
            DrawSpriteRegionSafe(px - sb, 0, sb, sb, ior, dst, @add, @add, ref border);
            DrawSpriteRegionSafe(0, px - sb, sb, sb, @and, ios, @add, @add, ref border);
            DrawSpriteRegionSafe(px - sb, px - sb, sb, sb, ior, ios, @add, @add, ref border);
            DrawSpriteRegionSafe(sb, 0, act, sb, @get, dst, ior - @get, @add, ref border);
            DrawSpriteRegionSafe(sb, px - sb, act, sb, @get, ios, ior - @get, @add, ref border);
            DrawSpriteRegionSafe(0, sb, sb, act, @and, @int, @add, ios - @int, ref border);
            DrawSpriteRegionSafe(px - sb, sb, sb, act, ior, @int, @add, ios - @int, ref border);
            DrawSpriteRegionSafe(sb, sb, act, act, @get, @int, ior - @get, ios - @int, ref border);
        }

        private void DrawButton(int ej, int @if, int @in, int @is, float on, int @or, Color? px = null, float sb = 1f)
        {
            ButtonDrawContext act = default;
            act.Scale = sb;
            @or = Math.Max(1, @or);
            Color @is2 = px ?? Color.White;
            bool @and = px.HasValue;
            DrawFramedPanel(ej + @or, @if + @or * 2, @in, @is, on, UiRenderer.A(0, 0, 0, ScaleByClamp(58, ref act)));
            DrawRoundedBox(ej, @if, @in, @is, on,
                @and ? UiRenderer.A(AverageOf((int)@is2.R, 236), AverageOf((int)@is2.G, 236), AverageOf((int)@is2.B, 236), ScaleByClamp(148, ref act)) : UiRenderer.A(178, 222, 230, ScaleByClamp(94, ref act)),
                @and ? UiRenderer.A(@is2.R / 3, @is2.G / 3, @is2.B / 3, ScaleByClamp(78, ref act)) : UiRenderer.A(32, 78, 88, ScaleByClamp(58, ref act)), 10);
            DrawGlowBox(ej + @or, @if + @or, @in - @or * 2, @is - @or * 2, MathF.Max(1f, on - @or),
                @and ? UiRenderer.A(@is2.R / 6 + 16, @is2.G / 6 + 16, @is2.B / 6 + 20, ScaleByClamp(150, ref act)) : UiRenderer.A(24, 46, 50, ScaleByClamp(142, ref act)),
                @and ? UiRenderer.A(@is2.R / 12, @is2.G / 12, @is2.B / 12 + 14, ScaleByClamp(206, ref act)) : UiRenderer.A(2, 14, 22, ScaleByClamp(202, ref act)),
                @and ? @is2 : new Microsoft.Xna.Framework.Color(20, 166, 190), @and ? (byte)88 : (byte)72, 10);
        }

        private void DrawSquareButton(float ej, float @if, float @in, Color? @is = null)
        {
            // The border is 4.5% of the side and at least 1 px, for example 3 px at 72 px. A
            // radius of half the side makes the button round, and the scale drops to 0.72 when no
            // colour is given.
            int on = Math.Max(1, (int)MathF.Round(@in * 0.045f));
            DrawButton((int)ej, (int)@if, (int)@in, (int)@in, @in * 0.5f, on, @is, @is.HasValue ? 1f : 0.72f);
        }
    }
}
