/*
 * Defines the small records that MainGame nests for HUD layout, inventory rows, emote choices,
 * chat lines, sprite and fade state, gradient and glow keys, item references and map stalls. The
 * readonly structs and ItemReference compare by every field, so two instances built from the same
 * values are equal. Their ToString output has the shape "Name { Field = value, ... }", built by a
 * private AppendFields helper. Deconstruct hands the fields back in constructor order, and hash
 * codes fold each field's hash with the multiplier -1521134295 in declaration order. The classes
 * with public mutable fields carry no behaviour of their own, and callers fill them in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Canvas
{
	public partial class MainGame : Game
	{
		internal partial struct HudLayout : IEquatable<HudLayout>
		{
			/// <summary>
			/// Compares slotIndex and then seven rectangles in a fixed order, and the &amp;&amp;
			/// chain stops at the first mismatch. XNA Rectangle equality checks X, Y, Width and
			/// Height, so a layout that differs by a single pixel in any region counts as
			/// different.
			/// </summary>
			public bool Equals(HudLayout other)
			{
				return EqualityComparer<int>.Default.Equals(this.slotIndex, other.slotIndex) && EqualityComparer<Rectangle>.Default.Equals(this.background, other.background) && EqualityComparer<Rectangle>.Default.Equals(this.border, other.border) && EqualityComparer<Rectangle>.Default.Equals(this.fill, other.fill) && EqualityComparer<Rectangle>.Default.Equals(this.input, other.input) && EqualityComparer<Rectangle>.Default.Equals(this.highlight, other.highlight) && EqualityComparer<Rectangle>.Default.Equals(this.icon, other.icon) && EqualityComparer<Rectangle>.Default.Equals(this.label, other.label);
			}

			/// <summary>
			/// Unlike the other Deconstruct methods in this file, each value here comes from a Get*
			/// method call rather than a stored field. A positional pattern such as var (bottom,
			/// bar, panel, log, input, voice, photo, emote) = layout therefore receives derived
			/// regions, and the order of the out parameters fixes each tuple position.
			/// </summary>
			public void Deconstruct(out int worldBottom, out Rectangle bar, out Rectangle chatPanel, out Rectangle chatLog, out Rectangle chatInput, out Rectangle voice, out Rectangle photo, out Rectangle emote)
			{
				worldBottom = this.GetWorldBottom();
				bar = this.GetBar();
				chatPanel = this.GetChatPanel();
				chatLog = this.GetChatLog();
				chatInput = this.GetChatInput();
				voice = this.GetVoice();
				photo = this.GetPhoto();
				emote = this.GetEmote();
			}
		}

		/// <summary>
		/// An immutable value pair of a current quantity and maximum with their new counterparts,
		/// keyed by a long id; equality and hashing cover all five fields.
		/// </summary>
		private readonly struct DetergentRow : IEquatable<DetergentRow>
		{
			/// <summary>
			/// Backing field for Id.
			/// </summary>
			private readonly long id2;

			private readonly int quantity;

			private readonly int quantityMax;

			private readonly int newQuantity;

			private readonly int newQuantityMax;

			/// <summary>
			/// Stores the arguments as given, with no range check, so quantities may be negative or
			/// exceed their maxima.
			/// </summary>
			public DetergentRow(long id, int quantity, int quantityMax, int newQuantity, int newQuantityMax)
			{
				this.id2 = id;
				this.quantity = quantity;
				this.quantityMax = quantityMax;
				this.newQuantity = newQuantity;
				this.newQuantityMax = newQuantityMax;
			}

			/// <summary>
			/// The init accessors let an object initializer or a with-expression replace a value
			/// after construction while the struct stays readonly afterwards.
			/// </summary>
			public long Id
			{
				get
				{
					return this.id2;
				}
				init
				{
					this.id2 = value;
				}
			}

			public int Quantity
			{
				get
				{
					return this.quantity;
				}
				init
				{
					this.quantity = value;
				}
			}

			public int QuantityMax
			{
				get
				{
					return this.quantityMax;
				}
				init
				{
					this.quantityMax = value;
				}
			}

			public int NewQuantity
			{
				get
				{
					return this.newQuantity;
				}
				init
				{
					this.newQuantity = value;
				}
			}

			public int NewQuantityMax
			{
				get
				{
					return this.newQuantityMax;
				}
				init
				{
					this.newQuantityMax = value;
				}
			}

			/// <summary>
			/// For id 5, quantities 1/3 and new quantities 2/4 this yields "DetergentRow { Id = 5,
			/// Q = 1, QMax = 3, NewQ = 2, NewQMax = 4 }".
			/// </summary>
			public override string ToString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append("DetergentRow");
				stringBuilder.Append(" { ");
				if (this.AppendFields(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			/// <summary>
			/// Always returns true, so ToString always writes a space before the closing brace.
			/// </summary>
			private bool AppendFields(StringBuilder builder)
			{
				builder.Append("Id = ");
				builder.Append(this.Id.ToString());
				builder.Append(", Q = ");
				builder.Append(this.Quantity.ToString());
				builder.Append(", QMax = ");
				builder.Append(this.QuantityMax.ToString());
				builder.Append(", NewQ = ");
				builder.Append(this.NewQuantity.ToString());
				builder.Append(", NewQMax = ");
				builder.Append(this.NewQuantityMax.ToString());
				return true;
			}

			public static bool operator !=(DetergentRow left, DetergentRow right)
			{
				return !(left == right);
			}

			/// <summary>
			/// Calls the strongly typed Equals directly, so comparing two rows with == boxes
			/// neither of them.
			/// </summary>
			public static bool operator ==(DetergentRow left, DetergentRow right)
			{
				return left.Equals(right);
			}

			/// <summary>
			/// Worked example: id 1 hashes to 1 and quantity 2 hashes to 2, giving 1 * -1521134295
			/// + 2 = -1521134293. Later multiplications wrap around under default unchecked int
			/// arithmetic rather than throwing.
			/// </summary>
			public override int GetHashCode()
			{
				return (((EqualityComparer<long>.Default.GetHashCode(this.id2) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.quantity)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.quantityMax)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.newQuantity)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.newQuantityMax);
			}

			/// <summary>
			/// Returns false for null or for any object that is not a boxed DetergentRow.
			/// </summary>
			public override bool Equals(object? obj)
			{
				return obj is DetergentRow && Equals((DetergentRow)obj);
			}

			/// <summary>
			/// Checks fields in declaration order and returns false at the first one that differs.
			/// </summary>
			public bool Equals(DetergentRow other)
			{
				return EqualityComparer<long>.Default.Equals(this.id2, other.id2) && EqualityComparer<int>.Default.Equals(this.quantity, other.quantity) && EqualityComparer<int>.Default.Equals(this.quantityMax, other.quantityMax) && EqualityComparer<int>.Default.Equals(this.newQuantity, other.newQuantity) && EqualityComparer<int>.Default.Equals(this.newQuantityMax, other.newQuantityMax);
			}

			/// <summary>
			/// Reads through the properties, which return the same backing fields.
			/// </summary>
			public void Deconstruct(out long id, out int quantity, out int quantityMax, out int newQuantity, out int newQuantityMax)
			{
				id = this.Id;
				quantity = this.Quantity;
				quantityMax = this.QuantityMax;
				newQuantity = this.NewQuantity;
				newQuantityMax = this.NewQuantityMax;
			}
		}

		/// <summary>
		/// A plain readonly triple of id, label and key with no equality members of its own, so any
		/// comparison falls back to the default ValueType behaviour.
		/// </summary>
		private readonly struct EmoteOption
		{
			public readonly int Id;

			public readonly string Label;

			public readonly Keys Key;

			public EmoteOption(int id, string label, Keys key)
			{
				this.Id = id;
				this.Label = label;
				this.Key = key;
			}
		}

		/// <summary>
		/// A mutable holder whose strings start empty rather than null, so readers can use them
		/// before any assignment.
		/// </summary>
		private sealed class ChatLine
		{
			public long Version;

			public string Name = "";

			public string Description = "";

			public string Title = "";

			/// <summary>
			/// Only the list reference is readonly; callers can still add or remove tags.
			/// </summary>
			public readonly List<string> Tags = new List<string>();

			public bool isActive;

			public bool isLocked;
		}

		/// <summary>
		/// Entries starts as the shared empty array instance, so a fresh layout enumerates zero
		/// pairs until a new array is assigned.
		/// </summary>
		private sealed class TextLayout
		{
			public (string, float)[] Entries = Array.Empty<(string, float)>();

			public float Weight;
		}

		/// <summary>
		/// Texture is null until assigned, and the class does not dispose it.
		/// </summary>
		private sealed class SpriteSlot
		{
			public Texture2D Texture;

			public int Width;

			public int Height;

			public uint Tint;

			public uint Mask;
		}

		/// <summary>
		/// Compares width, height, radius, the two packed colour values and sheen. The colours are
		/// compared as raw uint values, so two keys match only when every packed value is
		/// identical.
		/// </summary>
		private readonly struct HudGradientKey : IEquatable<HudGradientKey>
		{
			private readonly int width;

			private readonly int height;

			private readonly int radius;

			private readonly uint top;

			private readonly uint bottom;

			private readonly byte sheen;

			/// <summary>
			/// Copies the arguments unchecked; zero or negative sizes are stored as given.
			/// </summary>
			public HudGradientKey(int width, int height, int radius, uint top, uint bottom, byte sheen)
			{
				this.width = width;
				this.height = height;
				this.radius = radius;
				this.top = top;
				this.bottom = bottom;
				this.sheen = sheen;
			}

			public int Width
			{
				get
				{
					return this.width;
				}
				init
				{
					this.width = value;
				}
			}

			public int Height
			{
				get
				{
					return this.height;
				}
				init
				{
					this.height = value;
				}
			}

			public int Radius
			{
				get
				{
					return this.radius;
				}
				init
				{
					this.radius = value;
				}
			}

			public uint Top
			{
				get
				{
					return this.top;
				}
				init
				{
					this.top = value;
				}
			}

			public uint Bottom
			{
				get
				{
					return this.bottom;
				}
				init
				{
					this.bottom = value;
				}
			}

			public byte Sheen
			{
				get
				{
					return this.sheen;
				}
				init
				{
					this.sheen = value;
				}
			}

			/// <summary>
			/// Prints the colours as decimal uint values, for example "HudGradientKey { W = 64, H =
			/// 32, Radius = 8, Top = 4294967295, Bottom = 255, Sheen = 40 }".
			/// </summary>
			public override string ToString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append("HudGradientKey");
				stringBuilder.Append(" { ");
				if (this.AppendFields(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			private bool AppendFields(StringBuilder builder)
			{
				builder.Append("W = ");
				builder.Append(this.Width.ToString());
				builder.Append(", H = ");
				builder.Append(this.Height.ToString());
				builder.Append(", Radius = ");
				builder.Append(this.Radius.ToString());
				builder.Append(", Top = ");
				builder.Append(this.Top.ToString());
				builder.Append(", Bottom = ");
				builder.Append(this.Bottom.ToString());
				builder.Append(", Sheen = ");
				builder.Append(this.Sheen.ToString());
				return true;
			}

			public static bool operator !=(HudGradientKey left, HudGradientKey right)
			{
				return !(left == right);
			}

			public static bool operator ==(HudGradientKey left, HudGradientKey right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				// Uses the same fold as DetergentRow with six terms. Width 1 and height 2 give
				// -1521134293 before radius is mixed in, and the arithmetic wraps on overflow.
				return ((((EqualityComparer<int>.Default.GetHashCode(this.width) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.height)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.radius)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.top)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.bottom)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.sheen);
			}

			public override bool Equals(object? obj)
			{
				return obj is HudGradientKey && Equals((HudGradientKey)obj);
			}

			/// <summary>
			/// Every field, including the byte sheen, must match for two keys to be equal.
			/// </summary>
			public bool Equals(HudGradientKey other)
			{
				return EqualityComparer<int>.Default.Equals(this.width, other.width) && EqualityComparer<int>.Default.Equals(this.height, other.height) && EqualityComparer<int>.Default.Equals(this.radius, other.radius) && EqualityComparer<uint>.Default.Equals(this.top, other.top) && EqualityComparer<uint>.Default.Equals(this.bottom, other.bottom) && EqualityComparer<byte>.Default.Equals(this.sheen, other.sheen);
			}

			public void Deconstruct(out int width, out int height, out int radius, out uint top, out uint bottom, out byte sheen)
			{
				width = this.Width;
				height = this.Height;
				radius = this.Radius;
				top = this.Top;
				bottom = this.Bottom;
				sheen = this.Sheen;
			}
		}

		/// <summary>
		/// Holds the same six values as HudGradientKey plus glow and power. Two keys that agree on
		/// the gradient fields but differ in glow colour or power are not equal and hash
		/// differently in most cases.
		/// </summary>
		private readonly struct HudGlowKey : IEquatable<HudGlowKey>
		{
			private readonly int width;

			private readonly int height;

			private readonly int radius;

			private readonly uint top;

			private readonly uint bottom;

			private readonly uint glow;

			private readonly byte power;

			private readonly byte sheen;

			/// <summary>
			/// The parameter order is width, height, radius, top, bottom, glow, power and then
			/// sheen, so glow and power sit between the colours and sheen, unlike in
			/// HudGradientKey.
			/// </summary>
			public HudGlowKey(int width, int height, int radius, uint top, uint bottom, uint glow, byte power, byte sheen)
			{
				this.width = width;
				this.height = height;
				this.radius = radius;
				this.top = top;
				this.bottom = bottom;
				this.glow = glow;
				this.power = power;
				this.sheen = sheen;
			}

			public int Width
			{
				get
				{
					return this.width;
				}
				init
				{
					this.width = value;
				}
			}

			public int Height
			{
				get
				{
					return this.height;
				}
				init
				{
					this.height = value;
				}
			}

			public int Radius
			{
				get
				{
					return this.radius;
				}
				init
				{
					this.radius = value;
				}
			}

			public uint Top
			{
				get
				{
					return this.top;
				}
				init
				{
					this.top = value;
				}
			}

			public uint Bottom
			{
				get
				{
					return this.bottom;
				}
				init
				{
					this.bottom = value;
				}
			}

			public uint Glow
			{
				get
				{
					return this.glow;
				}
				init
				{
					this.glow = value;
				}
			}

			public byte Power
			{
				get
				{
					return this.power;
				}
				init
				{
					this.power = value;
				}
			}

			public byte Sheen
			{
				get
				{
					return this.sheen;
				}
				init
				{
					this.sheen = value;
				}
			}

			public override string ToString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append("HudGlowKey");
				stringBuilder.Append(" { ");
				if (this.AppendFields(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			private bool AppendFields(StringBuilder builder)
			{
				builder.Append("W = ");
				builder.Append(this.Width.ToString());
				builder.Append(", H = ");
				builder.Append(this.Height.ToString());
				builder.Append(", Radius = ");
				builder.Append(this.Radius.ToString());
				builder.Append(", Top = ");
				builder.Append(this.Top.ToString());
				builder.Append(", Bottom = ");
				builder.Append(this.Bottom.ToString());
				builder.Append(", Glow = ");
				builder.Append(this.Glow.ToString());
				builder.Append(", Power = ");
				builder.Append(this.Power.ToString());
				builder.Append(", Sheen = ");
				builder.Append(this.Sheen.ToString());
				return true;
			}

			public static bool operator !=(HudGlowKey left, HudGlowKey right)
			{
				return !(left == right);
			}

			public static bool operator ==(HudGlowKey left, HudGlowKey right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				// Folds eight terms in declaration order; power and sheen are bytes, and their
				// hashes are their own values.
				return ((((((EqualityComparer<int>.Default.GetHashCode(this.width) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.height)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.radius)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.top)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.bottom)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.glow)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.power)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.sheen);
			}

			public override bool Equals(object? obj)
			{
				return obj is HudGlowKey && Equals((HudGlowKey)obj);
			}

			public bool Equals(HudGlowKey other)
			{
				return EqualityComparer<int>.Default.Equals(this.width, other.width) && EqualityComparer<int>.Default.Equals(this.height, other.height) && EqualityComparer<int>.Default.Equals(this.radius, other.radius) && EqualityComparer<uint>.Default.Equals(this.top, other.top) && EqualityComparer<uint>.Default.Equals(this.bottom, other.bottom) && EqualityComparer<uint>.Default.Equals(this.glow, other.glow) && EqualityComparer<byte>.Default.Equals(this.power, other.power) && EqualityComparer<byte>.Default.Equals(this.sheen, other.sheen);
			}

			public void Deconstruct(out int width, out int height, out int radius, out uint top, out uint bottom, out uint glow, out byte power, out byte sheen)
			{
				width = this.Width;
				height = this.Height;
				radius = this.Radius;
				top = this.Top;
				bottom = this.Bottom;
				glow = this.Glow;
				power = this.Power;
				sheen = this.Sheen;
			}
		}

		/// <summary>
		/// A mutable pair of a texture and an opacity value; nothing here clamps Opacity to any
		/// range.
		/// </summary>
		private sealed class TextureFader
		{
			public Texture2D Texture;

			public float Opacity;
		}

		/// <summary>
		/// A sealed class with value semantics: two separate instances with equal fields compare
		/// equal through Equals and ==.
		/// </summary>
		private sealed class ItemReference : IEquatable<ItemReference>
		{
			private readonly int id3;

			private readonly string title;

			private readonly Color titleColor;

			private readonly string description;

			public ItemReference(int id, string title, Color titleColor, string description)
			{
				this.id3 = id;
				this.title = title;
				this.titleColor = titleColor;
				this.description = description;
			}

			/// <summary>
			/// Because the class is sealed, this is always typeof(ItemReference), so the type check
			/// in Equals passes for every non-null argument.
			/// </summary>
			private Type ClassType
			{
				get
				{
					return typeof(ItemReference);
				}
			}

			/// <summary>
			/// The fields are exposed through methods rather than properties, so call sites must
			/// write Id(), Title() and so on.
			/// </summary>
			public int Id() => this.id3;

			public string Title() => this.title;

			public Color TitleColor() => this.titleColor;

			public string Description() => this.description;

			public override string ToString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append("JobIntro");
				stringBuilder.Append(" { ");
				if (this.AppendFields(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			private bool AppendFields(StringBuilder builder)
			{
				// Throws InsufficientExecutionStackException if the thread's stack is nearly used
				// up, instead of letting a deep call chain overflow the stack.
				RuntimeHelpers.EnsureSufficientExecutionStack();
				builder.Append("Id = ");
				builder.Append(this.Id().ToString());
				builder.Append(", Title = ");
				// A null title or description appends nothing, because
				// StringBuilder.Append(string) treats null as empty.
				builder.Append(this.Title());
				builder.Append(", TitleCol = ");
				builder.Append(this.TitleColor().ToString());
				builder.Append(", Desc = ");
				builder.Append(this.Description());
				return true;
			}

			public static bool operator !=(ItemReference left, ItemReference right)
			{
				return !(left == right);
			}

			/// <summary>
			/// A reference check handles both arguments being null or the same instance. If left is
			/// null and right is not, left?.Equals yields null and ?? turns it into false.
			/// </summary>
			public static bool operator ==(ItemReference left, ItemReference right)
			{
				return (object)left == right || (left?.Equals(right) ?? false);
			}

			public override int GetHashCode()
			{
				// The type's hash is mixed in first, followed by id, title, colour and
				// description. EqualityComparer<string>.Default hashes a null string to 0 rather
				// than throwing.
				return (((EqualityComparer<Type>.Default.GetHashCode(this.ClassType) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.id3)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.title)) * -1521134295 + EqualityComparer<Color>.Default.GetHashCode(this.titleColor)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.description);
			}

			public override bool Equals(object? obj)
			{
				// The as cast turns a null argument or a non-ItemReference argument into null,
				// which the typed Equals rejects.
				return Equals(obj as ItemReference);
			}

			public bool Equals(ItemReference? other)
			{
				// Returns true at once for the same instance and false for null. Otherwise it
				// compares every field, and the string comparisons are ordinal.
				return (object)this == other || ((object)other != null && this.ClassType == other.ClassType && EqualityComparer<int>.Default.Equals(this.id3, other.id3) && EqualityComparer<string>.Default.Equals(this.title, other.title) && EqualityComparer<Color>.Default.Equals(this.titleColor, other.titleColor) && EqualityComparer<string>.Default.Equals(this.description, other.description));
			}

			/// <summary>
			/// Returns a new instance with equal fields, so it compares equal to the source but is
			/// not the same reference. The strings are shared references and the Color is copied by
			/// value.
			/// </summary>
			public ItemReference Clone3()
			{
				return new ItemReference(this);
			}

			private ItemReference(ItemReference original)
			{
				this.id3 = original.id3;
				this.title = original.title;
				this.titleColor = original.titleColor;
				this.description = original.description;
			}

			public void Deconstruct(out int id, out string title, out Color titleColor, out string description)
			{
				id = this.Id();
				title = this.Title();
				titleColor = this.TitleColor();
				description = this.Description();
			}
		}

		private readonly partial struct MapStall : IEquatable<MapStall>
		{
			/// <summary>
			/// Backs SellerId; the names of the fields in this struct do not match the properties
			/// they back, so follow the pairings in the constructor.
			/// </summary>
			private readonly int fontId;

			private readonly string name;

			private readonly int size;

			private readonly int style;

			private readonly int count;

			private readonly long hash;

			private readonly string preview;

			/// <summary>
			/// The x argument is stored in size, y in style and minPrice in hash. They are read
			/// back through X3, Y2 and MinPrice, and ToString labels the first two Cx and Cy.
			/// </summary>
			public MapStall(int sellerId, string name, int x, int y, int count, long minPrice, string preview)
			{
				this.fontId = sellerId;
				this.name = name;
				this.size = x;
				this.style = y;
				this.count = count;
				this.hash = minPrice;
				this.preview = preview;
			}

			public int SellerId
			{
				get
				{
					return this.fontId;
				}
				init
				{
					this.fontId = value;
				}
			}

			public string Name
			{
				get
				{
					return this.name;
				}
				init
				{
					this.name = value;
				}
			}

			public int X3
			{
				get
				{
					return this.size;
				}
				init
				{
					this.size = value;
				}
			}

			public int Y2
			{
				get
				{
					return this.style;
				}
				init
				{
					this.style = value;
				}
			}

			public int Count
			{
				get
				{
					return this.count;
				}
				init
				{
					this.count = value;
				}
			}

			public long MinPrice
			{
				get
				{
					return this.hash;
				}
				init
				{
					this.hash = value;
				}
			}

			public string Preview
			{
				get
				{
					return this.preview;
				}
				init
				{
					this.preview = value;
				}
			}

			public override string ToString()
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append("MapStall");
				stringBuilder.Append(" { ");
				if (this.AppendFields(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			/// <summary>
			/// A null Name or Preview is written as an empty string, for example "MapStall { Seller
			/// = 7, Name = , Cx = ... }".
			/// </summary>
			private bool AppendFields(StringBuilder builder)
			{
				builder.Append("Seller = ");
				builder.Append(this.SellerId.ToString());
				builder.Append(", Name = ");
				builder.Append(this.Name);
				builder.Append(", Cx = ");
				builder.Append(this.X3.ToString());
				builder.Append(", Cy = ");
				builder.Append(this.Y2.ToString());
				builder.Append(", Count = ");
				builder.Append(this.Count.ToString());
				builder.Append(", MinPrice = ");
				builder.Append(this.MinPrice.ToString());
				builder.Append(", Preview = ");
				builder.Append(this.Preview);
				return true;
			}

			public static bool operator !=(MapStall left, MapStall right)
			{
				return !(left == right);
			}

			/// <summary>
			/// Delegates to the typed Equals, which compares the fields directly without boxing.
			/// </summary>
			public static bool operator ==(MapStall left, MapStall right)
			{
				return left.Equals(right);
			}

			/// <summary>
			/// Compares all seven fields; string == is an ordinal value comparison, and two null
			/// strings count as equal.
			/// </summary>
			public bool Equals(MapStall other) => fontId == other.fontId && name == other.name && size == other.size && style == other.style && count == other.count && hash == other.hash && preview == other.preview;
		}
	}
}
