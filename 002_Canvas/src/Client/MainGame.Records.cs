/*
 * Defines small data types nested in MainGame: a panel layout of rectangles, two value keys that
 * describe a rounded box by size, radius, colours and sheen, mutable holders for textures and
 * panel text, a catalog entry, an emote key binding, a clothing quality row and a lookup key.
 * BoxKey, GlowKey, CatalogEntry and ClothingEntry compare every field in Equals and fold those
 * same fields into GetHashCode, so equal values always hash alike and can act as dictionary or set
 * keys. Their ToString methods call a private AppendFields that writes "Name = value" pairs inside
 * braces, under a fixed label rather than the type's own name. The types share no state and need
 * no call order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client;

public partial class MainGame : Game
{
    internal readonly partial struct PanelLayout : IEquatable<PanelLayout>
    {
        /// <summary>
        /// Two layouts are equal only when index and all seven rectangles match; Rectangle equality
        /// compares X, Y, Width and Height, so a one-pixel move of any panel makes the layouts
        /// unequal.
        /// </summary>
        public bool Equals(PanelLayout other)
        {
            return EqualityComparer<int>.Default.Equals(index, other.index)
                && EqualityComparer<Rectangle>.Default.Equals(bar2, other.bar2)
                && EqualityComparer<Rectangle>.Default.Equals(chatPanel, other.chatPanel)
                && EqualityComparer<Rectangle>.Default.Equals(chatLog, other.chatLog)
                && EqualityComparer<Rectangle>.Default.Equals(chatInput, other.chatInput)
                && EqualityComparer<Rectangle>.Default.Equals(rectFive, other.rectFive)
                && EqualityComparer<Rectangle>.Default.Equals(photo, other.photo)
                && EqualityComparer<Rectangle>.Default.Equals(emote, other.emote);
        }

        /// <summary>
        /// Reads the public properties, not the fields that Equals compares, and hands them out in
        /// this fixed positional order, so a tuple-style deconstruction must list its variables in
        /// the same order: world bottom first, emote bounds last.
        /// </summary>
        public void Deconstruct(out int worldBottom, out Rectangle bar, out Rectangle chatPanelBounds, out Rectangle chatLogBounds, out Rectangle chatInputBounds, out Rectangle voice, out Rectangle photoBounds, out Rectangle emoteBounds)
        {
            worldBottom = WorldBottom;
            bar = Bar;
            chatPanelBounds = ChatPanel;
            chatLogBounds = ChatLog;
            chatInputBounds = ChatInput;
            voice = Voice;
            photoBounds = Photo;
            emoteBounds = Emote;
        }
    }

    /// <summary>
    /// An immutable value key for a box: two keys built from the same six values are equal and hash
    /// alike, so either can find an entry stored under the other.
    /// </summary>
    private readonly struct BoxKey : IEquatable<BoxKey>
    {
        private readonly int width;

        private readonly int height;

        private readonly int radius;

        private readonly uint top;

        private readonly uint bottom;

        private readonly byte sheen;

        /// <summary>
        /// The parameters w and h are stored in width and height, which the Width and Height
        /// properties expose.
        /// </summary>
        public BoxKey(int w, int h, int radius, uint top, uint bottom, byte sheen)
        {
            width = w;
            height = h;
            this.radius = radius;
            this.top = top;
            this.bottom = bottom;
            this.sheen = sheen;
        }

        /// <summary>
        /// The init accessors let a with-expression copy a key and change one field, for example
        /// key with { Width = 64 }, leaving the other five as they were.
        /// </summary>
        public int Width
        {
            get { return width; }
            init { width = value; }
        }

        public int Height
        {
            get { return height; }
            init { height = value; }
        }

        public int Radius
        {
            get { return radius; }
            init { radius = value; }
        }

        public uint Top
        {
            get { return top; }
            init { top = value; }
        }

        public uint Bottom
        {
            get { return bottom; }
            init { bottom = value; }
        }

        public byte Sheen
        {
            get { return sheen; }
            init { sheen = value; }
        }

        /// <summary>
        /// The label is always "HudGradientKey". Example: new BoxKey(4, 2, 1, 0, 0, 0) prints
        /// "HudGradientKey { W = 4, H = 2, Radius = 1, Top = 0, Bottom = 0, Sheen = 0 }".
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("HudGradientKey");
            stringBuilder.Append(" { ");
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Always returns true, so ToString always adds the space before the closing brace. Top and
        /// Bottom print as decimal numbers, not hex.
        /// </summary>
        private bool AppendFields(StringBuilder builder)
        {
            builder.Append("W = ");
            builder.Append(Width.ToString());
            builder.Append(", H = ");
            builder.Append(Height.ToString());
            builder.Append(", Radius = ");
            builder.Append(Radius.ToString());
            builder.Append(", Top = ");
            builder.Append(Top.ToString());
            builder.Append(", Bottom = ");
            builder.Append(Bottom.ToString());
            builder.Append(", Sheen = ");
            builder.Append(Sheen.ToString());
            return true;
        }

        /// <summary>
        /// Defined through ==, so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(BoxKey left, BoxKey right)
        {
            return !(left == right);
        }

        public static bool operator ==(BoxKey left, BoxKey right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Starts from width's hash, then for each later field multiplies the running value by a
        /// fixed constant and adds that field's hash. Field order matters, so swapping width and
        /// height usually changes the result. Overflow wraps in the default unchecked context.
        /// Equals must use the same six fields.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = EqualityComparer<int>.Default.GetHashCode(width);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(height);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(radius);
            hash = hash * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(top);
            hash = hash * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(bottom);
            return hash * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(sheen);
        }

        public override bool Equals(object? obj)
        {
            return obj is BoxKey other && Equals(other);
        }

        /// <summary>
        /// Compares the fields directly, with no boxing; the object overload above unboxes and then
        /// comes here.
        /// </summary>
        public bool Equals(BoxKey other)
        {
            return width == other.width
                && height == other.height
                && radius == other.radius
                && top == other.top
                && bottom == other.bottom
                && sheen == other.sheen;
        }

        /// <summary>
        /// Positional order is width, height, radius, top colour, bottom colour, sheen.
        /// </summary>
        public void Deconstruct(out int w, out int h, out int boxRadius, out uint topColor, out uint bottomColor, out byte sheenAlpha)
        {
            w = Width;
            h = Height;
            boxRadius = Radius;
            topColor = Top;
            bottomColor = Bottom;
            sheenAlpha = Sheen;
        }
    }

    /// <summary>
    /// Same shape as BoxKey plus a glow colour and a power byte, so two keys that differ only in
    /// Power are distinct and never match each other.
    /// </summary>
    private readonly struct GlowKey : IEquatable<GlowKey>
    {
        private readonly int width;

        private readonly int height;

        private readonly int radius;

        private readonly uint top;

        private readonly uint bottom;

        private readonly uint glow;

        private readonly byte power;

        private readonly byte sheen;

        public GlowKey(int w, int h, int radius, uint top, uint bottom, uint glow, byte power, byte sheen)
        {
            width = w;
            height = h;
            this.radius = radius;
            this.top = top;
            this.bottom = bottom;
            this.glow = glow;
            this.power = power;
            this.sheen = sheen;
        }

        public int Width
        {
            get { return width; }
            init { width = value; }
        }

        public int Height
        {
            get { return height; }
            init { height = value; }
        }

        public int Radius
        {
            get { return radius; }
            init { radius = value; }
        }

        public uint Top
        {
            get { return top; }
            init { top = value; }
        }

        public uint Bottom
        {
            get { return bottom; }
            init { bottom = value; }
        }

        public uint Glow
        {
            get { return glow; }
            init { glow = value; }
        }

        public byte Power
        {
            get { return power; }
            init { power = value; }
        }

        public byte Sheen
        {
            get { return sheen; }
            init { sheen = value; }
        }

        /// <summary>
        /// Labelled "HudGlowKey"; AppendFields always returns true, so a space always comes before
        /// the closing brace.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("HudGlowKey");
            stringBuilder.Append(" { ");
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            builder.Append("W = ");
            builder.Append(Width.ToString());
            builder.Append(", H = ");
            builder.Append(Height.ToString());
            builder.Append(", Radius = ");
            builder.Append(Radius.ToString());
            builder.Append(", Top = ");
            builder.Append(Top.ToString());
            builder.Append(", Bottom = ");
            builder.Append(Bottom.ToString());
            builder.Append(", Glow = ");
            builder.Append(Glow.ToString());
            builder.Append(", Power = ");
            builder.Append(Power.ToString());
            builder.Append(", Sheen = ");
            builder.Append(Sheen.ToString());
            return true;
        }

        public static bool operator !=(GlowKey left, GlowKey right)
        {
            return !(left == right);
        }

        public static bool operator ==(GlowKey left, GlowKey right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Same mixing as BoxKey's hash over eight fields, glow and power placed between bottom and
        /// sheen. A field added here must also be added to Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = EqualityComparer<int>.Default.GetHashCode(width);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(height);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(radius);
            hash = hash * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(top);
            hash = hash * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(bottom);
            hash = hash * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(glow);
            hash = hash * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(power);
            return hash * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(sheen);
        }

        public override bool Equals(object? obj)
        {
            return obj is GlowKey other && Equals(other);
        }

        /// <summary>
        /// All eight fields must match; a change in glow colour alone makes the keys unequal.
        /// </summary>
        public bool Equals(GlowKey other)
        {
            return width == other.width
                && height == other.height
                && radius == other.radius
                && top == other.top
                && bottom == other.bottom
                && glow == other.glow
                && power == other.power
                && sheen == other.sheen;
        }

        /// <summary>
        /// Positional order is width, height, radius, top, bottom, glow, power, sheen.
        /// </summary>
        public void Deconstruct(out int w, out int h, out int boxRadius, out uint topColor, out uint bottomColor, out uint glowColor, out byte glowPower, out byte sheenAlpha)
        {
            w = Width;
            h = Height;
            boxRadius = Radius;
            topColor = Top;
            bottomColor = Bottom;
            glowColor = Glow;
            glowPower = Power;
            sheenAlpha = Sheen;
        }
    }

    /// <summary>
    /// Mutable holder whose fields can all change after creation. Texture stays null until
    /// assigned, and Width and Height are unsigned, so they cannot hold negative sizes.
    /// </summary>
    private sealed class CachedTexture
    {
        public Texture2D? Texture;

        public int OffsetX;

        public int OffsetY;

        public uint Width;

        public uint Height;
    }

    /// <summary>
    /// Pairs an optional texture with a float opacity; both are plain public fields that anyone can
    /// overwrite.
    /// </summary>
    private sealed class Backdrop
    {
        public Texture2D? Texture;

        public float Opacity;
    }

    /// <summary>
    /// Sealed class with value equality over its four fields: two separate instances with the same
    /// id, title, colour and description compare equal.
    /// </summary>
    private sealed class CatalogEntry : IEquatable<CatalogEntry>
    {
        private readonly int id4;

        private readonly string title;

        private readonly Color titleColor;

        private readonly string description;

        public CatalogEntry(int id, string title, Color titleColor, string desc)
        {
            id4 = id;
            this.title = title;
            this.titleColor = titleColor;
            description = desc;
        }

        /// <summary>
        /// Always typeof(CatalogEntry) because the class is sealed, so in Equals it never makes two
        /// instances unequal by itself; it still feeds the first step of the hash.
        /// </summary>
        private Type RecordType
        {
            get
            {
                return typeof(CatalogEntry);
            }
        }

        public int Id
        {
            get { return id4; }
            init { id4 = value; }
        }

        public string Title
        {
            get { return title; }
            init { title = value; }
        }

        public Color TitleColor
        {
            get { return titleColor; }
            init { titleColor = value; }
        }

        public string Description
        {
            get { return description; }
            init { description = value; }
        }

        /// <summary>
        /// Labelled "JobIntro". Example: id 3 with title "Cook" gives "JobIntro { Id = 3, Title =
        /// Cook, TitleCol = ..., Desc = ... }", with Color printed by its own ToString.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("JobIntro");
            stringBuilder.Append(" { ");
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the thread's stack is nearly used
            // up, rather than letting a deep call chain overflow it.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Id = ");
            builder.Append(Id.ToString());
            builder.Append(", Title = ");
            builder.Append(Title);
            builder.Append(", TitleCol = ");
            builder.Append(TitleColor.ToString());
            builder.Append(", Desc = ");
            builder.Append(Description);
            return true;
        }

        /// <summary>
        /// Negates == so null handling matches: two nulls are not unequal.
        /// </summary>
        public static bool operator !=(CatalogEntry? left, CatalogEntry? right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Two nulls, or the same instance, give true; a null left with a non-null right gives
        /// false; otherwise Equals(CatalogEntry) decides and returns false for a null right.
        /// </summary>
        public static bool operator ==(CatalogEntry? left, CatalogEntry? right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            return left is not null && left.Equals(right);
        }

        /// <summary>
        /// The default string comparer hashes a null title or description as 0, so entries with
        /// null strings still hash without throwing.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = EqualityComparer<Type>.Default.GetHashCode(RecordType);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(id4);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(title);
            hash = hash * -1521134295 + EqualityComparer<Color>.Default.GetHashCode(titleColor);
            return hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(description);
        }

        /// <summary>
        /// The as-cast yields null for any other type, which the typed Equals turns into false.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return Equals(obj as CatalogEntry);
        }

        /// <summary>
        /// Reference identity short-circuits to true; after that every field must match under the
        /// default comparers, and the strings are compared ordinally and case-sensitively.
        /// </summary>
        public bool Equals(CatalogEntry? other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return other is not null
                && RecordType == other.RecordType
                && EqualityComparer<int>.Default.Equals(id4, other.id4)
                && EqualityComparer<string>.Default.Equals(title, other.title)
                && EqualityComparer<Color>.Default.Equals(titleColor, other.titleColor)
                && EqualityComparer<string>.Default.Equals(description, other.description);
        }

        /// <summary>
        /// Returns a new instance holding the same four values; the result Equals the original but
        /// is not the same reference. The strings are shared, which is harmless because strings
        /// cannot change.
        /// </summary>
        public CatalogEntry Clone3()
        {
            return new CatalogEntry(this);
        }

        /// <summary>
        /// Copies the fields straight across, with no checks, so a null title in the original stays
        /// null in the clone.
        /// </summary>
        private CatalogEntry(CatalogEntry original)
        {
            id4 = original.id4;
            title = original.title;
            titleColor = original.titleColor;
            description = original.description;
        }

        /// <summary>
        /// Positional order is id, title, title colour, description.
        /// </summary>
        public void Deconstruct(out int id, out string entryTitle, out Color entryTitleColor, out string desc)
        {
            id = Id;
            entryTitle = Title;
            entryTitleColor = TitleColor;
            desc = Description;
        }
    }

    /// <summary>
    /// Mutable record of panel state. The strings start as "" so readers need no null check unless
    /// someone assigns null, and Lines is a readonly reference, but the list's contents can still
    /// be added to or cleared.
    /// </summary>
    private sealed class FamilyInfo
    {
        public long Timestamp;

        public bool IsOpen;

        public bool IsLocked;

        public string Title = "";

        public string Body = "";

        public string Footer = "";

        public readonly List<string> Lines = new List<string>();
    }

    /// <summary>
    /// Readonly struct with no equality overrides, so == is not defined for it.
    /// default(EmoteBinding) has Id 0, a null Label and Keys.None.
    /// </summary>
    private readonly struct EmoteBinding
    {
        public readonly int Id;

        public readonly string Label;

        public readonly Keys Key;

        public EmoteBinding(int id, string label, Keys key)
        {
            Id = id;
            Label = label;
            Key = key;
        }
    }

    /// <summary>
    /// Immutable value row of five numbers; equal rows hash alike, so duplicates collapse in a set.
    /// </summary>
    private readonly struct ClothingEntry : IEquatable<ClothingEntry>
    {
        private readonly long id3;

        private readonly int q2;

        private readonly int qMax;

        private readonly int newQ;

        private readonly int newQMax;

        /// <summary>
        /// The parameter q is stored in q2 and exposed as Q2; the other three quality values keep
        /// their names.
        /// </summary>
        public ClothingEntry(long id, int q, int qMax, int newQ, int newQMax)
        {
            id3 = id;
            q2 = q;
            this.qMax = qMax;
            this.newQ = newQ;
            this.newQMax = newQMax;
        }

        public long Id
        {
            get { return id3; }
            init { id3 = value; }
        }

        public int Q2
        {
            get { return q2; }
            init { q2 = value; }
        }

        public int QMax
        {
            get { return qMax; }
            init { qMax = value; }
        }

        public int NewQ
        {
            get { return newQ; }
            init { newQ = value; }
        }

        public int NewQMax
        {
            get { return newQMax; }
            init { newQMax = value; }
        }

        /// <summary>
        /// Labelled "DetergentRow", and Q2 prints under the name "Q".
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("DetergentRow");
            stringBuilder.Append(" { ");
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            builder.Append("Id = ");
            builder.Append(Id.ToString());
            builder.Append(", Q = ");
            builder.Append(Q2.ToString());
            builder.Append(", QMax = ");
            builder.Append(QMax.ToString());
            builder.Append(", NewQ = ");
            builder.Append(NewQ.ToString());
            builder.Append(", NewQMax = ");
            builder.Append(NewQMax.ToString());
            return true;
        }

        public static bool operator !=(ClothingEntry left, ClothingEntry right)
        {
            return !(left == right);
        }

        public static bool operator ==(ClothingEntry left, ClothingEntry right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Starts from the long id's hash and mixes in the four ints with the same multiply-and-add
        /// step, wrapping on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = EqualityComparer<long>.Default.GetHashCode(id3);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(q2);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(qMax);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(newQ);
            return hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(newQMax);
        }

        public override bool Equals(object? obj)
        {
            return obj is ClothingEntry other && Equals(other);
        }

        /// <summary>
        /// All five fields must match, so the same id with a different NewQ counts as a different
        /// row.
        /// </summary>
        public bool Equals(ClothingEntry other)
        {
            return id3 == other.id3
                && q2 == other.q2
                && qMax == other.qMax
                && newQ == other.newQ
                && newQMax == other.newQMax;
        }

        /// <summary>
        /// Positional order is id, current quality, its maximum, new quality, new maximum.
        /// </summary>
        public void Deconstruct(out long id, out int q, out int maxQ, out int nextQ, out int nextQMax)
        {
            id = Id;
            q = Q2;
            maxQ = QMax;
            nextQ = NewQ;
            nextQMax = NewQMax;
        }
    }

    /// <summary>
    /// Entries starts as an empty array, so looping over a fresh instance does nothing rather than
    /// throwing; each entry pairs a string with a float.
    /// </summary>
    private sealed class TextLayout
    {
        public float Weight;

        public (string, float)[] Entries = Array.Empty<(string, float)>();
    }

    private readonly partial struct LookupKey : IEquatable<LookupKey>
    {
        /// <summary>
        /// Filled from the constructor's seller parameter and read back through the Seller
        /// property.
        /// </summary>
        private readonly int regionId;

        private readonly string name;

        private readonly int categoryId;

        private readonly int cy2;

        private readonly int count;

        private readonly long minPrice;

        private readonly string preview;

        /// <summary>
        /// The parameter seller goes to regionId and cx goes to categoryId, exposed as Seller and
        /// Cx2; cy goes to cy2, exposed as Cy2.
        /// </summary>
        public LookupKey(int seller, string name, int cx, int cy, int count, long minPrice, string preview)
        {
            regionId = seller;
            this.name = name;
            categoryId = cx;
            cy2 = cy;
            this.count = count;
            this.minPrice = minPrice;
            this.preview = preview;
        }

        public int Seller
        {
            get { return regionId; }
            init { regionId = value; }
        }

        public string Name
        {
            get { return name; }
            init { name = value; }
        }

        public int Cx2
        {
            get { return categoryId; }
            init { categoryId = value; }
        }

        public int Cy2
        {
            get { return cy2; }
            init { cy2 = value; }
        }

        public int Count
        {
            get { return count; }
            init { count = value; }
        }

        public long MinPrice
        {
            get { return minPrice; }
            init { minPrice = value; }
        }

        public string Preview
        {
            get { return preview; }
            init { preview = value; }
        }

        /// <summary>
        /// Labelled "MapStall"; Cx2 and Cy2 print as "Cx" and "Cy", and a null Name or Preview
        /// appends nothing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("MapStall");
            stringBuilder.Append(" { ");
            if (AppendFields(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool AppendFields(StringBuilder builder)
        {
            builder.Append("Seller = ");
            builder.Append(Seller.ToString());
            builder.Append(", Name = ");
            builder.Append(Name);
            builder.Append(", Cx = ");
            builder.Append(Cx2.ToString());
            builder.Append(", Cy = ");
            builder.Append(Cy2.ToString());
            builder.Append(", Count = ");
            builder.Append(Count.ToString());
            builder.Append(", MinPrice = ");
            builder.Append(MinPrice.ToString());
            builder.Append(", Preview = ");
            builder.Append(Preview);
            return true;
        }

        /// <summary>
        /// Defined through ==, so the two operators always agree.
        /// </summary>
        public static bool operator !=(LookupKey left, LookupKey right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Delegates to the IEquatable&lt;LookupKey&gt; Equals method, so whatever fields that
        /// method compares decide both == and !=.
        /// </summary>
        public static bool operator ==(LookupKey left, LookupKey right)
        {
            return left.Equals(right);
        }
    }
}
