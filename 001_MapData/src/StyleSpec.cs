/*
 * Parses a short CSS-like style string for emoticons into a StyleSpec holding a fill paint, a
 * border paint or a no-border flag, a border width and an animation setting, and writes it back in
 * the same syntax. Parse splits the text on semicolons outside parentheses and hands each key to
 * ParseGradient, ParseAnim or an inline border-width check. The first failure returns false with a
 * user-facing message. ParseGradient turns a single color, the keyword rainbow or a
 * linear-gradient(...) expression into a GradientPaint. That paint's stops are 0–1 positions
 * placed by SolveStops, with colors read by TryParseColor as packed 0xRRGGBBAA values. Blend,
 * ShiftHue and GradientPaint.SampleAt work on those packed values to sample and recolor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MapData
{
    /// <summary>
    /// 이모티콘 스타일 — CSS 와 비슷한 텍스트 문법으로 (예: <c>color: #ff3344; border: rainbow;
    /// animation: flow 3s</c>).
    /// 모르는 속성은 원문과 함께 오류로 돌려준다.
    /// </summary>
    public sealed class StyleSpec
    {
        /// <summary>
        /// Limit on the trimmed input length; Parse rejects anything longer before splitting it.
        /// </summary>
        public const int MaxStyleLength = 400;

        /// <summary>그라데이션 하나에 넣을 수 있는 색의 상한.</summary>
        public const int MaxStopCount = 12;

        /// <summary>
        /// Fill paint from the color property; it stays null when the text has no color entry.
        /// </summary>
        public GradientPaint Color;
        public GradientPaint Border;        // null = 테두리 스타일 없음

        /// <summary>
        /// Set only by border: none and cleared by a later border color, so after Parse at most one
        /// of BorderNone and a non-null Border holds.
        /// </summary>
        public bool BorderNone;                // border: none == 테두리 없음
        /// <summary>
        /// Stays None, the enum's zero value, unless an animation property is parsed; ParseAnim
        /// starts from Flow.
        /// </summary>
        public AnimationKind Animation;
        /// <summary>
        /// Set from an s or ms token; ParseAnim requires 0.3 to 60 seconds unless the kind is none.
        /// </summary>
        public float AnimationSeconds;                        // 애니메이션 주기 (초)
        /// <summary>
        /// Set by a reverse token; ToString appends it after the duration.
        /// </summary>
        public bool AnimationReverse;

        /// <summary>흰색 (0xRRGGBBAA).</summary>
        public const uint WhiteRgba = 0xFFFFFFFFu;

        public const uint DefaultAlpha = 235;

        /// <summary>
        /// Names are looked up case-insensitively by TryParseColor before any other syntax is
        /// tried; every value has full alpha except transparent.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, uint> NAMED = new(StringComparer.OrdinalIgnoreCase)
        {
            ["black"] = 0x000000FF,
            ["white"] = 0xFFFFFFFF,
            ["red"] = 0xFF0000FF,
            ["orange"] = 0xFFA500FF,
            ["yellow"] = 0xFFFF00FF,
            ["green"] = 0x008000FF,
            ["lime"] = 0x00FF00FF,
            ["blue"] = 0x0000FFFF,
            ["indigo"] = 0x4B0082FF,
            ["violet"] = 0xEE82EEFF,
            ["purple"] = 0x800080FF,
            ["pink"] = 0xFFC0CBFF,
            ["hotpink"] = 0xFF69B4FF,
            ["gray"] = 0x808080FF,
            ["grey"] = 0x808080FF,
            ["silver"] = 0xC0C0C0FF,
            ["gold"] = 0xFFD700FF,
            ["cyan"] = 0x00FFFFFF,
            ["aqua"] = 0x00FFFFFF,
            ["magenta"] = 0xFF00FFFF,
            ["navy"] = 0x000080FF,
            ["skyblue"] = 0x87CEEBFF,
            ["mint"] = 0x98FF98FF,
            ["brown"] = 0xA52A2AFF,
            ["coral"] = 0xFF7F50FF,
            ["crimson"] = 0xDC143CFF,
            ["teal"] = 0x008080FF,
            ["lavender"] = 0xE6E6FAFF,
            ["transparent"] = 0x00000000,
        };

        /// <summary>
        /// Defaults to one pixel; ToString omits border-width while it is still 1, and Parse
        /// accepts only 0 to 3.
        /// </summary>
        public int BorderWidth = 1;

        /// <summary>
        /// Written by ParseAnim and read back by ToString, which prints Hue as hue and any other
        /// non-None kind as flow.
        /// </summary>
        public enum AnimationKind
        {
            None = 0,
            Flow = 1,
            Hue = 2,
        }

        /// <summary>
        /// Immutable pair of position and packed color with value equality over both fields, so two
        /// stops at the same position with different colors are not equal.
        /// </summary>
        public readonly struct ColorStop : IEquatable<ColorStop>
        {
            public ColorStop(float position, uint rgba)
            {
                Position = position;
                Rgba = rgba;
            }

            /// <summary>위치 0~1</summary>
            public float Position
            {
                get; init;
            }

            /// <summary>0xRRGGBBAA</summary>
            public uint Rgba
            {
                get; init;
            }

            /// <summary>
            /// Produces text of the form Stop { Pos = …, Rgba = … }, with the color printed as a
            /// decimal number rather than hex.
            /// </summary>
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.Append("Stop");
                sb.Append(" { ");
                if (PrintMembers(sb))
                    sb.Append(' ');

                sb.Append('}');
                return sb.ToString();
            }

            /// <summary>
            /// Returns true so ToString adds the space before the closing brace.
            /// </summary>
            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Pos");
                builder.Append(" = ");
                builder.Append(Position.ToString());
                builder.Append(", ");
                builder.Append(nameof(Rgba));
                builder.Append(" = ");
                builder.Append(Rgba.ToString());
                return true;
            }
            public static bool operator !=(ColorStop left, ColorStop right)
            {
                return !(left == right);
            }

            public static bool operator ==(ColorStop left, ColorStop right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Combines both fields, so stops that Equals treats as equal hash the same.
            /// </summary>
            public override int GetHashCode()
            {
                return EqualityComparer<float>.Default.GetHashCode(Position) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(Rgba);
            }

            public override bool Equals(object obj)
            {
                return obj is ColorStop stop && Equals(stop);
            }

            /// <summary>
            /// EqualityComparer&lt;float&gt; treats NaN as equal to NaN, unlike the == operator on
            /// floats.
            /// </summary>
            public bool Equals(ColorStop other)
            {
                return EqualityComparer<float>.Default.Equals(Position, other.Position) && EqualityComparer<uint>.Default.Equals(Rgba, other.Rgba);
            }

            /// <summary>
            /// Allows var (pos, rgba) = stop.
            /// </summary>
            public void Deconstruct(out float pos, out uint rgba)
            {
                pos = Position;
                rgba = Rgba;
            }
        }

        /// <summary>
        /// A linear paint made of an angle plus ordered color stops, with the source text kept for
        /// ToString.
        /// </summary>
        public sealed class GradientPaint
        {
            public float Angle = 180f; // 아래쪽(CSS 'to bottom')

            /// <summary>정지점들 — 위치 오름차순. 단색도 정지점 하나짜리 그라데이션.</summary>
            public ColorStop[] Stops = Array.Empty<ColorStop>();

            /// <summary>원문(“#ff3344” / “linear-gradient(90deg, …)”) — 되돌려 말할 때 쓴다.</summary>
            public string Css = "";

            /// <summary>
            /// True for a plain color; ParseGradient gives one stop for a single color and two up
            /// to MaxStopCount for a gradient.
            /// </summary>
            public bool IsSolid
            {
                get => Stops.Length == 1;
            }

            /// <summary>위치 p 의 색을 구한다. repeat 이면 p 를 0~1 안으로 접고, 아니면 Stops 의 양끝으로 고정.</summary>
            public uint SampleAt(float p, bool repeat)
            {
                // Needs at least one stop, which every paint from ParseGradient has; a single stop
                // returns its color for any p.
                if (Stops.Length == 1)
                    return Stops[0].Rgba;

                // Folding keeps only the fractional part: 1.25 and -0.75 both become 0.25.
                if (repeat)
                    p -= MathF.Floor(p);

                // Positions before the first stop take its color; without repeat, values below 0
                // land here.
                if (p <= Stops[0].Position)
                    return Stops[0].Rgba;

                // Finds the first stop at or past p and interpolates from the stop before it.
                for (int i = 1; i < Stops.Length; i++)
                {
                    if (p > Stops[i].Position)
                        continue;

                    float p0 = Stops[i - 1].Position;
                    float p1 = Stops[i].Position;
                    // Example: stops at 0.2 and 0.6 with p = 0.5 give k = 0.75; two stops at the
                    // same position give k = 1, a hard edge that shows the later color.
                    float k = p1 > p0 ? (p - p0) / (p1 - p0) : 1f;
                    return Blend(Stops[i - 1].Rgba, Stops[i].Rgba, k); // 앞색 → 끝색
                }

                // Without repeat, p beyond the last stop keeps the last color.
                return Stops[^1].Rgba;
            }
        }

        /// <summary>
        /// Returns true with a filled spec, or false with a message; on failure s still holds
        /// whatever properties came before the bad one.
        /// </summary>
        public static bool Parse(string text, out StyleSpec s, out string error)
        {
            s = new StyleSpec();
            error = "";
            // Null input is treated as empty and rejected with the empty-style message.
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                error = "스타일이 비었어요";
                return false;
            }

            if (text.Length > MaxStyleLength)
            {
                error = $"스타일이 너무 길어요(최대 {MaxStyleLength}자)";
                return false;
            }

            // Semicolons inside parentheses do not split, and empty pieces from a trailing or
            // doubled semicolon are skipped; a repeated property overwrites the earlier value.
            foreach (string part in Split(text, ';'))
            {
                var p = part.Trim();
                if (p.Length == 0)
                    continue;

                // The first colon separates key from value; a missing colon and an empty key both
                // fail.
                int c = p.IndexOf(':');
                if (c <= 0)
                {
                    error = $"'{p}' — '속성: 값' 형식이 아니에요";
                    return false;
                }

                // Keys are case-insensitive; values keep their case here and each parser
                // normalizes them itself.
                var key = p[..c].Trim().ToLowerInvariant();
                var val = p[(c + 1)..].Trim();
                switch (key)
                {
                    case "color":
                        if (!ParseGradient(val, out var g, out error))
                            return false;

                        s.Color = g;
                        break;
                    // border and border-color are the same property; none sets the no-border flag
                    // and drops any earlier border paint.
                    case "border":
                    case "border-color":
                        if (val.Equals("none", StringComparison.OrdinalIgnoreCase))
                        {
                            s.BorderNone = true;
                            s.Border = null;
                            break;
                        }

                        if (!ParseGradient(val, out var g2, out error))
                            return false;

                        s.Border = g2;
                        s.BorderNone = false;
                        break;
                    case "border-width":
                        // 정해진 굵기(0~3px) 로만
                        if (!int.TryParse(val.ToLowerInvariant().Replace("px", "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int bw)
                            || bw < 0 || bw > 3)
                        {
                            error = "border-width 는 0~3px 이에요";
                            return false;
                        }

                        // Example: '2px' and '2' both give 2; '4px' and '1.5px' fail, since only
                        // integers in 0..3 pass.
                        s.BorderWidth = bw;
                        break;
                    case "animation":
                        // ParseAnim writes straight into s after resetting all three animation
                        // fields.
                        if (!ParseAnim(val, s, out error))
                            return false;

                        break;
                    default:
                        error = $"모르는 속성 '{key}' — color, border, border-width, animation 만 돼요";
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads space-separated tokens in any order: a kind (flow or hue), reverse, and a duration
        /// in s or ms; the last kind or duration given wins. Because it starts from zero seconds, a
        /// duration token is required unless none appears, since zero fails the range check.
        /// </summary>
        private static bool ParseAnim(string val, StyleSpec s, out string error)
        {
            error = "";
            s.Animation = AnimationKind.Flow;
            s.AnimationSeconds = 0f;
            s.AnimationReverse = false;
            foreach (string tok in val.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // none returns at once, ignoring later tokens and skipping the duration check.
                if (tok == "none")
                {
                    s.Animation = AnimationKind.None;
                    return true;
                }

                if (tok == "flow")
                {
                    s.Animation = AnimationKind.Flow;
                    continue;
                }

                if (tok == "hue")
                {
                    s.Animation = AnimationKind.Hue;
                    continue;
                }

                if (tok == "reverse")
                {
                    s.AnimationReverse = true;
                    continue;
                }

                // ms is tested before s because every ms token also ends in s; '500ms' becomes 0.5
                // seconds.
                if (tok.EndsWith("ms") && float.TryParse(tok[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out float ms))
                {
                    s.AnimationSeconds = ms / 1000f;
                    continue;
                }

                if (tok.EndsWith('s') && float.TryParse(tok[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float sec))
                {
                    s.AnimationSeconds = sec;
                    continue;
                }

                // Any other token fails, including a number with no unit.
                error = $"animation 값 '{tok}' 을 모르겠어요 — 예) animation: flow 3s";
                return false;
            }

            // Both bounds are inclusive: 0.3s and 60s pass, and 250ms (0.25 seconds) fails.
            if (s.AnimationSeconds is < 0.3f or > 60f)
            {
                error = "animation 시간은 0.3s~60s 로 적어 주세요";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts a single color, the keyword rainbow, or linear-gradient(optional angle, color
        /// [pos%], ...).
        /// </summary>
        private static bool ParseGradient(string val, out GradientPaint g, out string error)
        {
            g = new GradientPaint();
            error = "";
            string v = val.Trim();
            bool isRainbow = v.Equals("rainbow", StringComparison.OrdinalIgnoreCase);
            // rainbow expands to a fixed 90-degree gradient so it goes through the same stop
            // parsing; its Css stays 'rainbow'.
            if (isRainbow)
                v = "linear-gradient(90deg, #ff0000, #ff8000, #ffff00, #00d000, #00a0ff, #4040ff, #a040ff, #ff0000)";

            // Anything not starting with linear-gradient( is one color, stored as a single stop at
            // 0 with its text lowercased.
            if (!v.StartsWith("linear-gradient(", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryParseColor(v, out uint c))
                {
                    error = $"'{v}' 은 색이 아니에요";
                    return false;
                }

                g.Stops = new[] { new ColorStop(0f, c) };
                g.Css = v.ToLowerInvariant();
                return true;
            }

            if (!v.EndsWith(')'))
            {
                error = "linear-gradient( ) 괄호가 안 닫혔어요";
                return false;
            }

            // Strips the prefix and the final parenthesis, then splits on commas outside nested
            // parentheses, so rgb(1,2,3) stays one argument.
            var body = v[("linear-gradient(".Length)..^1];
            var args = Split(body, ',');
            int ni = 0;
            // The first argument counts as the angle only if TryAngle accepts it; otherwise it is
            // read as a color and Angle keeps its default of 180.
            if (args.Count > 0 && TryAngle(args[0].Trim(), out float angle))
            {
                g.Angle = angle;
                ni = 1;
            }

            var raw = new List<(float? Pos, uint Rgba)>();
            for (; ni < args.Count; ni++)
            {
                string stop = args[ni].Trim();
                float? pos = null;
                // A trailing percent after the last space is a position: 'red 25%' gives red at
                // 0.25, clamped to 0..1; a bare color leaves the position empty for SolveStops.
                int sp = stop.LastIndexOf(' ');
                if (sp > 0 && stop.EndsWith('%'))
                {
                    if (!float.TryParse(stop[(sp + 1)..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float pct))
                    {
                        error = $"정지점 위치 '{stop}' 를 모르겠어요";
                        return false;
                    }

                    pos = Math.Clamp(pct / 100f, 0f, 1f);
                    stop = stop[..sp].Trim();
                }

                if (!TryParseColor(stop, out uint c))
                {
                    error = $"'{stop}' 은 색이 아니에요";
                    return false;
                }

                raw.Add((pos, c));
            }

            // With fewer than two colors there is nothing to interpolate between.
            if (raw.Count < 2)
            {
                error = "그라데이션엔 색이 2개 이상 있어야 해요";
                return false;
            }

            if (raw.Count > MaxStopCount) // 렌더러가 받는 색수 상한
            {
                error = $"색은 {MaxStopCount}개까지예요";
                return false;
            }

            // For a gradient, Css is the lowercased, whitespace-normalized text from Canon.
            g.Stops = SolveStops(raw);
            g.Css = isRainbow ? "rainbow" : Canon(v);
            return true;
        }

        /// <summary>
        /// 비워진 위치들을 CSS 처럼 채운다 — 첫·끝 없으면 0%·100%, 사이는 앞뒤 위치를 잇는 등분.
        /// 앞보다 작은 위치는 앞 위치로 올려 단조 증가를 맞춘다.
        /// </summary>
        private static ColorStop[] SolveStops(List<(float? Pos, uint Rgba)> raw)
        {
            int n = raw.Count;
            var pos = new float?[n];
            for (int i = 0; i < n; i++)
                pos[i] = raw[i].Pos;

            // Missing end positions default to 0 and 1, which also ensures the search for the next
            // known slot below stops at the last slot.
            pos[0] ??= 0f;
            pos[n - 1] ??= 1f;
            // Raises any explicit position that is below an earlier one: [0, 0.5, 0.2, 1] becomes
            // [0, 0.5, 0.5, 1].
            float last = 0f;
            for (int i = 0; i < n; i++)
            {
                if (pos[i] is not float p)
                    continue;

                if (p < last)
                    pos[i] = last;
                else
                    last = p;
            }

            // Each run of empty slots is spread evenly between its known neighbors; for example,
            // [0, -, -, 0.9] fills in 0.3 and 0.6.
            for (int i = 1; i < n; i++)
            {
                if (pos[i] != null)
                    continue;

                int j = i;
                while (pos[j] == null) // 마지막 칸은 이미 찼으니 끝을 넘지 않는다
                    j++;

                float a0 = pos[i - 1]!.Value;
                float a1 = pos[j]!.Value;
                for (int k = i; k < j; k++)
                    pos[k] = a0 + (a1 - a0) * (k - i + 1) / (j - i + 1);
            }

            var stops = new ColorStop[n];
            for (int i = 0; i < n; i++)
                stops[i] = new ColorStop(pos[i]!.Value, raw[i].Rgba);

            return stops;
        }

        /// <summary>각도(deg) — CSS 처럼 0 = 위, 90deg = 오른쪽, to top/right 도.</summary>
        private static bool TryAngle(string v, out float deg)
        {
            // Returns false and leaves 0 for anything that is not an angle, so the caller reads it
            // as a color instead.
            deg = 0f;
            string lo = v.ToLowerInvariant();
            // Keyword directions become a vector with x to the right and y up, and atan2(x, y)
            // measures clockwise from up: 'to right' gives 90, 'to bottom' 180, and 'to top left'
            // -45, wrapped to 315.
            if (lo.StartsWith("to "))
            {
                bool top = lo.Contains("top"), bottom = lo.Contains("bottom"), left = lo.Contains("left"), right = lo.Contains("right");
                if (!(top || bottom || left || right))
                    return false;

                float gx = right ? 1 : left ? -1 : 0;
                float gy = top ? 1 : bottom ? -1 : 0;
                deg = MathF.Atan2(gx, gy) * 180f / MathF.PI;
                if (deg < 0f)
                    deg += 360f;

                return true;
            }

            // The unit suffix picks the multiplier: '0.25turn' is 90 degrees and '1rad' about
            // 57.3; a bare number has no unit and is rejected.
            float unit = lo.EndsWith("deg") ? 1f : lo.EndsWith("turn") ? 360f : lo.EndsWith("rad") ? 180f / MathF.PI : 0f;
            if (unit == 0f)
                return false;

            string num = lo.EndsWith("deg") ? lo[..^3] : lo.EndsWith("turn") ? lo[..^4] : lo[..^3];
            if (!float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
                return false;

            deg = n * unit;
            return true;
        }

        /// <summary>색: 이름(red) · #rgb · #rgba · #rrggbb · #rrggbbaa · rgb()/rgba()/hsl()/hsla()/hsv()(=hsb()) — 0xRRGGBBAA.</summary>
        public static bool TryParseColor(string s, out uint rgba)
        {
            // Forms are tried in order, name then hex then function syntax; rgba ends as 0
            // whenever the result is false.
            rgba = 0;
            s = s.Trim();
            if (s.Length == 0)
                return false;

            if (NAMED.TryGetValue(s, out rgba))
                return true;

            if (s[0] == '#')
            {
                // Short hex doubles each digit, so #abc becomes aabbcc and #abcd becomes aabbccdd;
                // six digits get alpha FF, and any length other than eight after that fails.
                string h = s[1..];
                if (h.Length is 3 or 4)
                    h = string.Concat(h.Select(x => new string(x, 2))); // #abc → #aabbcc

                if (h.Length == 6)
                    h += "FF";

                return h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgba);
            }

            var lo = s.ToLowerInvariant();
            int open = lo.IndexOf('(');
            if (open <= 0 || !lo.EndsWith(')'))
                return false;

            string fn = lo[..open];
            // Commas, spaces and a slash all separate arguments, so 'rgb(255 0 0 / 50%)' and
            // 'rgb(255, 0, 0, 0.5)' read the same; three or four values are required.
            var a = lo[(open + 1)..^1].Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length is < 3 or > 4)
                return false;

            float alpha = 1f;
            // A fourth value is alpha, given as 0..1 or a percent; 0.5 maps to 127.5, which Rgba
            // rounds to 128.
            if (a.Length == 4 && !Frac(a[3], 1f, out alpha))
                return false;

            if (fn is "rgb" or "rgba")
            {
                // Channels are numbers out of 255 or percents, each clamped, so rgb(300, 0, 0)
                // reads as full red.
                if (!Frac(a[0], 255f, out float fr) || !Frac(a[1], 255f, out float fg) || !Frac(a[2], 255f, out float fb))
                    return false;

                rgba = Rgba(fr, fg, fb, alpha);
                return true;
            }

            if (fn is "hsl" or "hsla")
            {
                // Hue is in plain degrees with an optional deg suffix; saturation and lightness
                // are percents or numbers divided by 100.
                if (!float.TryParse(a[0].Replace("deg", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float h))
                    return false;

                if (!Frac(a[1], 100f, out float s2) || !Frac(a[2], 100f, out float l))
                    return false;

                (float fr, float fg, float fb) = Hsl(h, s2, l);
                rgba = Rgba(fr, fg, fb, alpha);
                return true;
            }

            // hsv(h, 채도%, 명도%) — hsb 도 같은 뜻(B = brightness).
            if (fn is "hsv" or "hsva" or "hsb" or "hsba")
            {
                if (!float.TryParse(a[0].Replace("deg", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float h))
                    return false;

                if (!Frac(a[1], 100f, out float s2) || !Frac(a[2], 100f, out float v))
                    return false;

                (float fr, float fg, float fb) = Hsv(h, s2, v);
                rgba = Rgba(fr, fg, fb, alpha);
                return true;
            }

            // Function names other than those above fail.
            return false;
        }

        /// <summary>&#39;50%&#39; 또는 &#39;0.5&#39; → 0~1.</summary>
        private static bool Frac(string v, float scale, out float f)
        {
            // A percent always divides by 100 and a plain number divides by scale; '128' with
            // scale 255 gives about 0.502, and the result is clamped to 0..1.
            bool pct = v.EndsWith('%');
            if (!float.TryParse(pct ? v[..^1] : v, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                return false;

            f = Math.Clamp(pct ? f / 100f : f / scale, 0f, 1f);
            return true;
        }

        /// <summary>
        /// Packs 0..1 channels into 0xRRGGBBAA, rounding each to a byte: (1, 0, 0, 1) gives
        /// 0xFF0000FF.
        /// </summary>
        private static uint Rgba(float r, float g, float b, float a)
        {
            return ((uint)MathF.Round(r * 255f) << 24) | ((uint)MathF.Round(g * 255f) << 16) | ((uint)MathF.Round(b * 255f) << 8) | (uint)MathF.Round(a * 255f);
        }

        private static (float, float, float) Hsl(float h, float s, float l)
        {
            // Hue is wrapped into 0..360, even when negative, then split into six 60-degree
            // sectors. Example: hsl(120, 100%, 50%) gives sector 2, c = 1, x = 0 and m = 0, so (0,
            // 1, 0), pure green.
            h = ((h % 360f) + 360f) % 360f / 60f;
            float c = (1f - MathF.Abs(2f * l - 1f)) * s;
            float x = c * (1f - MathF.Abs(h % 2f - 1f));
            float m = l - c / 2f;
            (float r, float g, float b) = h < 1f ? (c, x, 0f) : h < 2f ? (x, c, 0f) : h < 3f ? (0f, c, x) : h < 4f ? (0f, x, c) : h < 5f ? (x, 0f, c) : (c, 0f, x);
            return (r + m, g + m, b + m);
        }

        /// <summary>HSV — s 가 채도, v 가 명도.</summary>
        private static (float, float, float) Hsv(float h, float s, float v)
        {
            // Uses the same sector table as Hsl, with chroma v*s and offset v - c; hsv(0, 100%,
            // 100%) gives (1, 0, 0).
            h = ((h % 360f) + 360f) % 360f / 60f;
            float c = v * s;
            float x = c * (1f - MathF.Abs(h % 2f - 1f));
            float m = v - c;
            (float r, float g, float b) = h < 1f ? (c, x, 0f) : h < 2f ? (x, c, 0f) : h < 3f ? (0f, c, x) : h < 4f ? (0f, x, c) : h < 5f ? (x, 0f, c) : (c, 0f, x);
            return (r + m, g + m, b + m);
        }

        /// <summary>a → b 를 t(0~1) 으로 잇는다.</summary>
        public static uint Blend(uint a, uint b, float t)
        {
            // t is clamped, so values outside 0..1 return an endpoint. Each byte, alpha included,
            // is interpolated on its own: 0x000000FF to 0xFFFFFFFF at 0.5 gives 0x808080FF, since
            // 127.5 rounds to 128.
            float f = Math.Clamp(t, 0f, 1f);
            return Ch(24) | Ch(16) | Ch(8) | Ch(0);

            uint Ch(int sh)
            {
                float x = (a >> sh) & 0xFF;
                float y = (b >> sh) & 0xFF;
                return (uint)MathF.Round(x + (y - x) * f) << sh;
            }
        }

        /// <summary>색상(hue)을 degrees 만큼 돌린 색 — 채도·밝기·알파는 그대로.</summary>
        public static uint ShiftHue(uint rgba, float degrees)
        {
            // Converts to HSL, adds degrees to the hue and converts back through Hsl, keeping the
            // original alpha byte.
            float r = ((rgba >> 24) & 0xFF) / 255f;
            float g = ((rgba >> 16) & 0xFF) / 255f;
            float b = ((rgba >> 8) & 0xFF) / 255f;
            float mx = MathF.Max(r, MathF.Max(g, b));
            float mn = MathF.Min(r, MathF.Min(g, b));
            float l = (mx + mn) / 2f, dc = mx - mn;
            // Near-gray colors have no usable hue and are returned unchanged, which also avoids
            // dividing by zero below.
            if (dc < 0.0001f)
                return rgba;

            float s = l > 0.5f ? dc / (2f - mx - mn) : dc / (mx + mn);
            // Example: red 0xFF0000FF shifted by 120 gives h = 120, s = 1 and l = 0.5, so
            // 0x00FF00FF.
            float h = (mx == r ? (g - b) / dc + (g < b ? 6 : 0) : mx == g ? (b - r) / dc + 2 : (r - g) / dc + 4) * 60f + degrees;
            (r, g, b) = Hsl(h, s, l);
            return Rgba(r, g, b, (rgba & 0xFF) / 255f);
        }

        /// <summary>속성 문법으로 되돌려 쓴다.</summary>
        public override string ToString()
        {
            // Writes only what differs from the defaults: no color entry while Color is null,
            // border-width only when it is not 1, and animation only when it is not None.
            var o = new StringBuilder();
            if (Color != null)
                o.Append("color: ").Append(Color.Css).Append("; ");

            if (BorderNone)
                o.Append("border: none; ");
            else if (Border != null)
                o.Append("border: ").Append(Border.Css).Append("; ");

            if (BorderWidth != 1)
                o.Append("border-width: ").Append(BorderWidth).Append("px; ");

            if (Animation != AnimationKind.None)
            {
                // The duration uses at most three decimals in the invariant culture, so 1.5 prints
                // as 1.5s.
                o.Append("animation: ").Append(Animation == AnimationKind.Hue ? "hue " : "flow ").Append(AnimationSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append('s').Append(AnimationReverse ? " reverse" : "")
                    .Append("; ");
            }

            // The trailing '; ' is removed; with nothing set the result is an empty string.
            return o.ToString().TrimEnd(' ', ';');
        }

        /// <summary>비교·표시용 정규화 — 공백을 줄인다.</summary>
        private static string Canon(string v)
        {
            // Example: 'linear-gradient( 90DEG ,red,  blue )' becomes 'linear-gradient(90deg, red,
            // blue)'.
            v = Regex.Replace(v.Trim().ToLowerInvariant(), @"\s+", " ");
            v = Regex.Replace(v, @"\s*,\s*", ", ");
            v = Regex.Replace(v, @"\(\s+", "(");
            return Regex.Replace(v, @"\s+\)", ")");
        }

        /// <summary>괄호 안의 구분자는 건너뛰고 자른다.</summary>
        private static List<string> Split(string s, char sep)
        {
            // Tracks parenthesis depth, never letting it go below zero, and cuts only at depth 0.
            // The result always has at least one element and keeps empty pieces: 'a;;b;' gives a,
            // empty, b, empty.
            var o = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(')
                {
                    depth++;
                    continue;
                }

                if (s[i] == ')')
                {
                    depth = Math.Max(0, depth - 1);
                    continue;
                }

                if (s[i] == sep && depth == 0)
                {
                    o.Add(s[start..i]);
                    start = i + 1;
                }
            }

            o.Add(s[start..]);
            return o;
        }
    }
}
