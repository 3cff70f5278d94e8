/*
 * Holds award and profile data and draws award visuals. AwardItem and MyInfoSnapshot are mutable
 * records whose values sit in private fields behind Get/Set pairs. Their Clone uses a record
 * `with` copy, so reference-typed contents are shared with the copy. AwardIconCache keeps raw icon
 * pixels by string key and converts each to a Bitmap on first request, looking an item up by id
 * before code. CheckMarkPainter draws a corner badge with a check stroke onto a Canvas and
 * restores the canvas's antialias mode afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;

namespace Imaging
{
    /// <summary>
    /// All eight values are private fields, yet the record's generated equality still compares
    /// them. Deconstruct returns them in constructor order.
    /// </summary>
    internal sealed record AwardItem
    {
        private string id;
        private string code;
        private string title;
        private string description;
        private int current;
        private int maximum;
        private bool done;
        private bool hidden;

        public AwardItem(string id, string code, string title, string description, int current, int maximum, bool done, bool hidden)
        {
            this.id = id;
            this.code = code;
            this.title = title;
            this.description = description;
            this.current = current;
            this.maximum = maximum;
            this.done = done;
            this.hidden = hidden;
        }

        public string GetId() => id;

        public void SetId(string value) => id = value;

        public string GetCode() => code;

        public void SetCode(string value) => code = value;

        public string GetTitle() => title;

        public void SetTitle(string value) => title = value;

        public string GetDescription() => description;

        public void SetDescription(string value) => description = value;

        public int GetCurrent() => current;

        public void SetCurrent(int value) => current = value;

        public int GetMaximum() => maximum;

        public void SetMaximum(int value) => maximum = value;

        public bool GetDone() => done;

        public void SetDone(bool value) => done = value;

        public bool GetHidden() => hidden;

        public void SetHidden(bool value) => hidden = value;

        /// <summary>
        /// A `with` copy duplicates every field, and strings are immutable. Changing the copy
        /// through its setters therefore never alters this instance.
        /// </summary>
        public AwardItem Clone() => this with { };

        public void Deconstruct(
            out string id,
            out string code,
            out string title,
            out string description,
            out int current,
            out int maximum,
            out bool done,
            out bool hidden)
        {
            id = this.id;
            code = this.code;
            title = this.title;
            description = this.description;
            current = this.current;
            maximum = this.maximum;
            done = this.done;
            hidden = this.hidden;
        }

        /// <summary>
        /// Every field is printed, including both flags, so two items that differ only in Done or
        /// Hidden still print differently.
        /// </summary>
        public override string ToString()
            => $"AwardItem {{ Id = {id}, Code = {code}, Title = {title}, Desc = {description}, Cur = {current}, Max = {maximum}, Done = {done}, Hidden = {hidden} }}";
    }

    /// <summary>
    /// Profile values are kept as display strings, next to two room flags, the award list and an
    /// icon dictionary in the shape AwardIconCache.Merge accepts.
    /// </summary>
    internal sealed record MyInfoSnapshot
    {
        private string name;
        private string grade;
        private string exp;
        private string hp;
        private string home;
        private string bankAccount;
        private string cash;
        private string spouse;
        private string kids;
        private string parents;
        private bool roomCurrent;
        private bool roomOriginal;
        private List<AwardItem> awards;

        public MyInfoSnapshot(
            string name,
            string grade,
            string exp,
            string hp,
            string home,
            string bankAccount,
            string cash,
            string spouse,
            string kids,
            string parents,
            bool roomCurrent,
            bool roomOriginal,
            List<AwardItem> awards,
            Dictionary<string, global::Models.IconPixels> AwardIcons)
        {
            this.name = name;
            this.grade = grade;
            this.exp = exp;
            this.hp = hp;
            this.home = home;
            this.bankAccount = bankAccount;
            this.cash = cash;
            this.spouse = spouse;
            this.kids = kids;
            this.parents = parents;
            this.roomCurrent = roomCurrent;
            this.roomOriginal = roomOriginal;
            this.awards = awards;
            this.AwardIcons = AwardIcons;
        }

        /// <summary>
        /// Unlike the other values, this is a public init property. It can be set in the
        /// constructor, an object initializer or a `with` expression, but not changed later.
        /// </summary>
        public Dictionary<string, global::Models.IconPixels> AwardIcons { get; init; }

        public string GetName() => name;

        public void SetName(string value) => name = value;

        public string GetGrade() => grade;

        public void SetGrade(string value) => grade = value;

        public string GetExp() => exp;

        public void SetExp(string value) => exp = value;

        public string GetHp() => hp;

        public void SetHp(string value) => hp = value;

        public string GetHome() => home;

        public void SetHome(string value) => home = value;

        public string GetBankAccount() => bankAccount;

        public void SetBankAccount(string value) => bankAccount = value;

        public string GetCash() => cash;

        public void SetCash(string value) => cash = value;

        public string GetSpouse() => spouse;

        public void SetSpouse(string value) => spouse = value;

        public string GetKids() => kids;

        public void SetKids(string value) => kids = value;

        public string GetParents() => parents;

        public void SetParents(string value) => parents = value;

        public bool GetRoomCurrent() => roomCurrent;

        public void SetRoomCurrent(bool value) => roomCurrent = value;

        public bool GetRoomOriginal() => roomOriginal;

        public void SetRoomOriginal(bool value) => roomOriginal = value;

        public List<AwardItem> GetAwards() => awards;

        public void SetAwards(List<AwardItem> value) => awards = value;

        /// <summary>
        /// The copy shares the same awards list and AwardIcons dictionary objects. Adding, removing
        /// or reordering entries through either snapshot shows in both. Only calling SetAwards on
        /// one of them detaches its list.
        /// </summary>
        public MyInfoSnapshot Clone() => this with { };

        public void Deconstruct(
            out string name,
            out string grade,
            out string exp,
            out string hp,
            out string home,
            out string bankAccount,
            out string cash,
            out string spouse,
            out string kids,
            out string parents,
            out bool roomCurrent,
            out bool roomOriginal,
            out List<AwardItem> awards,
            out Dictionary<string, global::Models.IconPixels> AwardIcons)
        {
            name = this.name;
            grade = this.grade;
            exp = this.exp;
            hp = this.hp;
            home = this.home;
            bankAccount = this.bankAccount;
            cash = this.cash;
            spouse = this.spouse;
            kids = this.kids;
            parents = this.parents;
            roomCurrent = this.roomCurrent;
            roomOriginal = this.roomOriginal;
            awards = this.awards;
            AwardIcons = this.AwardIcons;
        }

        /// <summary>
        /// The list and dictionary are interpolated as objects, so their own ToString decides what
        /// appears here rather than their entries.
        /// </summary>
        public override string ToString()
            => $"MyInfoSnapshot {{ Name = {name}, Grade = {grade}, Exp = {exp}, Hp = {hp}, Home = {home}, Bn = {bankAccount}, Cash = {cash}, Spouse = {spouse}, Kids = {kids}, Parents = {parents}, RoomCurrent = {roomCurrent}, RoomOriginal = {roomOriginal}, Awards = {awards}, AwardIcons = {AwardIcons} }}";
    }

    /// <summary>
    /// Works as a two-level cache: icons holds pixel data supplied by Merge, and bitmaps holds the
    /// converted Bitmap for each key once it is requested. Both dictionaries compare keys
    /// ordinally, so keys that differ only in case are distinct.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class AwardIconCache
    {
        private readonly Dictionary<string, global::Models.IconPixels> icons =
            new(StringComparer.Ordinal);
        private readonly Dictionary<string, Bitmap> bitmaps =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Only keys not yet present are added, so the first pixels seen for a key win and a bitmap
        /// already built from them is never replaced. A null value is stored, but GetOrCreate
        /// treats it as missing. A null incoming dictionary throws in the foreach.
        /// </summary>
        public void Merge(Dictionary<string, global::Models.IconPixels> incoming)
        {
            foreach (KeyValuePair<string, global::Models.IconPixels> entry in incoming)
            {
                if (!icons.ContainsKey(entry.Key))
                {
                    icons[entry.Key] = entry.Value;
                }
            }
        }

        /// <summary>
        /// Looks up by id first and falls back to code only when the id yields null. For example,
        /// an id with no icon paired with a code that has one returns the code's bitmap. The
        /// returned Bitmap is the cached instance handed to every later caller, so callers must not
        /// dispose it.
        /// </summary>
        public Bitmap Find(AwardItem item)
            => this.GetOrCreate(item.GetId()) ?? this.GetOrCreate(item.GetCode());

        private Bitmap GetOrCreate(string key)
        {
            // An empty key never matches anything; a null key throws on this Length check instead.
            if (key.Length == 0)
            {
                return null;
            }

            if (bitmaps.TryGetValue(key, out Bitmap cached))
            {
                return cached;
            }

            // Misses are not cached. A key absent now is checked again on each call and succeeds
            // once a later Merge supplies its pixels.
            if (!icons.TryGetValue(key, out global::Models.IconPixels icon)
                || icon == null)
            {
                return null;
            }

            // Conversion happens once per key; every later request for that key returns this same
            // object.
            Bitmap frame = ToBitmap(icon);
            bitmaps[key] = frame;
            return frame;
        }

        private static Bitmap ToBitmap(global::Models.IconPixels icon)
            => global::Ui.LayerPalette.ConvertToBitmap(icon);
    }

    [SupportedOSPlatform("windows")]
    internal static partial class CheckMarkPainter
    {
        internal const int LargeSize = 30;
        internal const int SmallSize = 6;
        internal const int MinimumSize = 8;
        internal const int Spacing = 60;

        private static void DrawCheckMark(
            global::Client.Canvas canvas,
            Rectangle bounds,
            Func<int, int> scale,
            bool dimmed)
        {
            // The badge side is scale(13) clamped to at least 8 pixels. An identity scale gives
            // 13, while a scale returning 6 is raised to 8.
            int size = Math.Max(8, scale(13));
            // Anchors the badge so its bottom-right corner coincides with the bottom-right corner
            // of bounds.
            Rectangle badge = new Rectangle(
                bounds.Right - size,
                bounds.Bottom - size,
                size,
                size);

            global::Client.AntialiasMode previous;
            // The fill uses alpha 140 when dimmed and 240 otherwise, over the same colour. It is
            // drawn under whatever antialias mode the caller left set.
            using (ColorBrush brush = new ColorBrush(
                Color.FromArgb(
                    dimmed ? 140 : 240, 20, 198, 255)))
            {
                canvas.FillRectangle(brush, badge);
            }

            // The caller's mode is saved here and restored at the end, so antialiasing is switched
            // on only for the check stroke.
            previous = canvas.Antialias();
            canvas.Antialias(global::Client.AntialiasMode.AntiAlias);

            // Stroke width scales with the badge but never drops below 1.6; a 13-pixel badge gives
            // 13 × 0.18 = 2.34.
            using (global::App.Layout.Pen pen = new global::App.Layout.Pen(
                Color.FromArgb(12, 22, 30),
                Math.Max(1.6f, size * 0.18f)))
            {
                // The three points are fractions of the badge side. For size 13 they fall at
                // offsets (3.12, 6.76), (5.72, 9.36) and (10.14, 3.9) from the badge's top-left
                // corner, tracing the down-stroke and then the long up-stroke.
                canvas.DrawPolyline(pen, new PointF[]
                {
                    new PointF(
                        badge.X + (size * 0.24f),
                        badge.Y + (size * 0.52f)),
                    new PointF(
                        badge.X + (size * 0.44f),
                        badge.Y + (size * 0.72f)),
                    new PointF(
                        badge.X + (size * 0.78f),
                        badge.Y + (size * 0.30f)),
                });
            }

            canvas.Antialias(previous);
        }

        /// <summary>
        /// A factor of 1 or more returns the colour untouched. Below 1, each channel is multiplied
        /// and truncated: (200, 100, 50) at 0.5 becomes (100, 50, 25). The result is always fully
        /// opaque, so any input alpha is lost. A negative factor produces negative channels, which
        /// Color.FromArgb rejects with an exception.
        /// </summary>
        private static Color Dim(
            Color color,
            float factor)
        {
            return factor >= 1f
                ? color
                : Color.FromArgb(
                    (int)(color.R * factor),
                    (int)(color.G * factor),
                    (int)(color.B * factor));
        }
    }
}
