/*
 * Helpers for the MainGame partial class, with nested types it uses. The geometry helpers turn
 * layout state into rectangles, points and scaled sizes. A family of JSON readers returns a
 * property value, or 0 or "" when it is absent or of another kind. The row painters draw friend
 * and trade entries through the shared ui renderer and call into the session when a button click
 * falls inside the hit bounds. Among the nested types are a window throttle keyed by a menu key,
 * plain data holders, and two types with field-by-field equality.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using App.Panels;
using App.Region;
using Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Each edge comes from ScaledSlotOffset of the index and the index plus one, and the width is
    /// the difference of the two. Neighbouring cells therefore share their edges exactly, with no
    /// gap or overlap, however the offsets round.
    /// </summary>
    private static Rectangle GetFrameBounds(int row, int column, ref BoardLayout layout)
    {
        return new Rectangle(layout.Rect.X + ScaledSlotOffset(column, ref layout), layout.Rect.Y + ScaledSlotOffset(row, ref layout), ScaledSlotOffset(column + 1, ref layout) - ScaledSlotOffset(column, ref layout), ScaledSlotOffset(row + 1, ref layout) - ScaledSlotOffset(row, ref layout));
    }

    /// <summary>
    /// Scale is first snapped to a multiple of 0.05 and the rectangle keeps its centre. Example:
    /// scale 0.93 becomes 19/20 = 0.95, so a 100x40 rectangle at the origin becomes 95x38 at X = 50
    /// - 47 = 3 and Y = 20 - 19 = 1. Because width/2 uses integer division, odd sizes sit one pixel
    /// toward the top-left.
    /// </summary>
    internal static Rectangle ScaleAroundCenter(Rectangle rect, float scale)
    {
        scale = MathF.Round(scale * 20f) / 20f;
        var width = (int)MathF.Round(rect.Width * scale);
        var height = (int)MathF.Round(rect.Height * scale);
        var result = new Rectangle(rect.Center.X - width / 2, rect.Center.Y - height / 2, width, height);
        return result;
    }

    /// <summary>
    /// The result of ui.A is multiplied by state.Offset and truncated toward zero, not rounded.
    /// </summary>
    private int ApplyZoom(int value, ref ScrollState2 state)
    {
        return (int)(ui.A((float)value) * state.Offset);
    }

    /// <summary>
    /// Position is state.Count and state.Direction plus the scaled x and y. Each component is
    /// truncated on its own, so width and height are not derived from rounded edges.
    /// </summary>
    private Rectangle ToScaledRectangle(float x, float y, float width, float height, ref ScrollState2 state)
    {
        return new Rectangle(state.Count + (int)(x * state.Speed), state.Direction + (int)(y * state.Speed), (int)(width * state.Speed), (int)(height * state.Speed));
    }

    /// <summary>
    /// Vertex 0 sits at -90 degrees, which is straight above the centre because screen Y grows
    /// downward. Each next index turns 72 degrees clockwise, so indices 0 to 4 trace the five
    /// corners. Index 5 wraps back onto index 0.
    /// </summary>
    private static Vector2 GetPentagonVertex(int index, float radius, ref Vector2Holder center)
    {
        var angle = MathHelper.ToRadians(-90 + index * 72);
        return center.Position + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
    }

    /// <summary>
    /// Cells run in one horizontal row. Each cell is state.Y10 wide and state.Step tall at y =
    /// state.Height, and cells are spaced by Y10 plus the gap state.Width. Example: X10 = 10, Y10 =
    /// 40, Width = 4 puts index 2 at x = 10 + 2*44 = 98.
    /// </summary>
    private static Rectangle GetGridCell(int index, ref IntRectState state)
    {
        return new Rectangle(state.X10 + index * (state.Y10 + state.Width), state.Height, state.Y10, state.Step);
    }

    private void StopDragging()
    {
        isDragging4 = false;
    }

    private void ClosePanel()
    {
        isPanelOpen2 = false;
    }

    private void EnqueueMessage(string message)
    {
        logQueue.Enqueue(message);
    }

    /// <summary>
    /// The two strings are stored together as one tuple, so they leave the queue as a pair and in
    /// FIFO order.
    /// </summary>
    private void EnqueueNotice(string first, string second)
    {
        pendingNotices.Enqueue(new System.ValueTuple<string, string>(first, second));
    }

    /// <summary>
    /// Searches activeScene.Items() linearly and returns the first item whose Id matches the
    /// session item. When none matches, it falls back to clip.Session itself, so the result is
    /// never null unless Session is.
    /// </summary>
    private ItemRenderer.RenderedItem ResolveInventoryItem(ref ClipState clip)
    {
        foreach (var item in activeScene.Items())
        {
            if (item.Id == clip.Session.Id)
            {
                return item;
            }
        }
        return clip.Session;
    }

    /// <summary>
    /// Gives 0 when the property is missing or not a JSON number. GetInt32 still throws
    /// FormatException for a number with a fraction or outside Int32 range. TryGetProperty throws
    /// if Element is not an object. The other ValueKind-checked ReadJson overloads below follow the
    /// same pattern for their own holder types.
    /// </summary>
    private static int ReadJsonInt(string name, ref JsonPropState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.Number ? result.GetInt32() : 0;
    }

    private static long ReadJsonLong(string name, ref JsonPropState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.Number ? result.GetInt64() : 0L;
    }

    private static string ReadJsonString(string name, ref JsonPropState state)
    {
        // A JSON string that GetString turns into null is also replaced by "", so callers can rely
        // on a non-null result.
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.String ? result.GetString() ?? "" : "";
    }

    /// <summary>
    /// The result is clamped to at least 1. Example: 0.3 times a Progress of 2 gives 0.6, which
    /// truncates to 0 and is returned as 1. Negative products also give 1.
    /// </summary>
    private int ScaleAtLeastOne(float value, ref ProgressState state)
    {
        return global::System.Math.Max(1, (int)(value * state.Progress));
    }

    private void DrawRect(int x, int y, int width, int height, Color color, ref ProgressState state)
    {
        spriteBatch.Draw(pixelTexture, new Rectangle(x, y, width, height), color);
    }

    /// <summary>
    /// Draws a 1-pixel-high SheetGray bar covering x1 up to x2 - 1. If x2 is not past x1, the width
    /// clamps to 0 and nothing visible is drawn.
    /// </summary>
    private void DrawHorizontalLine(int x1, int x2, int y, ref ProgressState state)
    {
        this.DrawRect(x1, y, global::System.Math.Max(0, x2 - x1), 1, SheetGray, ref state);
    }

    /// <summary>
    /// Same as the horizontal case: a 1-pixel-wide bar from y1 to y2 - 1, clamped to zero height
    /// when y2 &lt;= y1.
    /// </summary>
    private void DrawVerticalLine(int x, int y1, int y2, ref ProgressState state)
    {
        this.DrawRect(x, y1, 1, global::System.Math.Max(0, y2 - y1), SheetGray, ref state);
    }

    private static int ReadJsonInt(string name, ref JsonPayloadState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.Number ? result.GetInt32() : 0;
    }

    private static string ReadJsonString(string name, ref JsonPayloadState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.String ? result.GetString() ?? "" : "";
    }

    private static string ReadJsonString(string name, ref JsonSourceState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.String ? result.GetString() ?? "" : "";
    }

    private static int ReadJsonInt(string name, ref JsonSourceState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.Number ? result.GetInt32() : 0;
    }

    private static long ReadJsonLong(string name, ref JsonState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.Number ? result.GetInt64() : 0L;
    }

    private static string ReadJsonString(string name, ref JsonState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.String ? result.GetString() ?? "" : "";
    }

    /// <summary>
    /// Only hit.Bounds and the stored pointer position decide the result. The row buttons use it as
    /// a second condition, so a button click counts only while the pointer is also inside these
    /// bounds.
    /// </summary>
    private bool IsPointerInRow(ref LoopState row, ref RectState hit)
    {
        return UiRenderer.Contains(hit.Bounds, pointerPosition);
    }

    /// <summary>
    /// Both comparisons are inclusive, and Rectangle.Bottom is Y + Height. Rectangles that merely
    /// touch therefore count as overlapping: first spanning 0 to 10 and second starting at Y = 10
    /// gives true.
    /// </summary>
    internal static bool IsVerticallyOverlapping(Rectangle first, Rectangle second)
    {
        return second.Bottom >= first.Y && second.Y <= first.Bottom;
    }

    /// <summary>
    /// Lays out one friend row: a background, a status dot coloured by Online, the name, and two
    /// buttons placed from the right edge leftward. The name colour is chosen from Favorite first,
    /// then Online. Favorite and online gives a warm yellow, favorite and offline a dim gold,
    /// online only gives white, and neither gives grey-blue.
    /// </summary>
    private void DrawPlayerRow(FriendEntry friend, int y, ref LoopState row, ref RectState hit)
    {
        var rectangle = new Rectangle(row.Tick, y, row.Width, row.Height);
        ui.RoundRect(rectangle, UiRenderer.Ink(150), ui.A(6f));
        var rectangle2 = new Rectangle(rectangle.X + ui.A(10f), rectangle.Y + row.Height / 2 - ui.A(4f), ui.A(8f), ui.A(8f));
        ui.RoundRect(rectangle2, friend.Online ? UiRenderer.Cyan(210) : new Color(120, 120, 120), ui.A(4f));
        var color = friend.Favorite ? (friend.Online ? new Color(255, 205, 80) : new Color(170, 150, 90)) : (friend.Online ? Color.White : new Color(150, 160, 172));
        ui.DrawText(friend.Name, new Vector2(rectangle.X + ui.A(26f), rectangle.Y + ui.A(10f)), 14f, color);
        var noteWidth = ui.A(44f);
        var moreWidth = ui.A(34f);
        var buttonHeight = ui.A(26f);
        // x starts at the right edge minus the margin and the "..." width. It is then moved left
        // past the second button plus a ui.A(6f) gap, so the buttons stay right-aligned whatever
        // the row width.
        var x = rectangle.Right - ui.A(8f) - moreWidth;
        // The "..." button only records the friend in selectedFriend; whatever uses that selection
        // happens elsewhere.
        if (ui.TextButton(new Rectangle(x, rectangle.Y + (row.Height - buttonHeight) / 2, moreWidth, buttonHeight), "...", 13f) && IsPointerInRow(ref row, ref hit))
        {
            selectedFriend = friend;
        }
        x -= noteWidth + ui.A(6f);
        if (ui.TextButton(new Rectangle(x, rectangle.Y + (row.Height - buttonHeight) / 2, noteWidth, buttonHeight), Localize("쪽지"), 12f) && IsPointerInRow(ref row, ref hit))
        {
            // Passes the friend's user number and name, with true as the third argument.
            this.SelectPeer(friend.UserNumber, friend.Name, true);
        }
    }

    /// <summary>
    /// Same row pattern as DrawPlayerRow, but with two equal-width buttons and no status dot. Each
    /// button forwards entry.SourceIndex to the session.
    /// </summary>
    private void DrawTradeRow(AtlasEntryInfo entry, int y, ref LoopState row, ref RectState hit)
    {
        var rectangle = new Rectangle(row.Tick, y, row.Width, row.Height);
        ui.RoundRect(rectangle, UiRenderer.Ink(150), ui.A(6f));
        ui.DrawText(entry.Name, new Vector2(rectangle.X + ui.A(10f), rectangle.Y + ui.A(10f)), 14f, Color.White);
        var buttonWidth = ui.A(52f);
        var buttonHeight = ui.A(26f);
        var x = rectangle.Right - ui.A(8f) - buttonWidth;
        if (ui.TextButton(new Rectangle(x, rectangle.Y + (row.Height - buttonHeight) / 2, buttonWidth, buttonHeight), Localize("교환"), 12f) && IsPointerInRow(ref row, ref hit))
        {
            // The null-conditional means a click does nothing while gameSession is null.
            gameSession?.TradeWith(entry.SourceIndex);
        }
        x -= buttonWidth + ui.A(6f);
        if (ui.TextButton(new Rectangle(x, rectangle.Y + (row.Height - buttonHeight) / 2, buttonWidth, buttonHeight), Localize("친구"), 12f) && IsPointerInRow(ref row, ref hit))
        {
            gameSession?.FriendWith(entry.SourceIndex);
        }
    }

    /// <summary>
    /// Puts a newline only between entries, so the buffer never starts or ends with one. An empty
    /// text still adds a separator when the buffer is non-empty.
    /// </summary>
    private static void AppendLine(string text, ref TextBuffer buffer)
    {
        if (buffer.Builder.Length > 0)
        {
            buffer.Builder.Append('\n');
        }
        buffer.Builder.Append(text);
    }

    /// <summary>
    /// Multiplies by 100 and rounds with MathF.Round, which rounds halves to even. 0.456 gives
    /// "46%", and 0.125 gives "12%". Values above 1 or below 0 are not clamped.
    /// </summary>
    internal static string FormatPercent(float value)
    {
        return $"{(int)MathF.Round(value * 100f)}%";
    }

    /// <summary>
    /// Draws a label at x = state.Width and the value at x = state.Height, both on the current
    /// state.Index line. It then advances state.Index by state.Y11, so repeated calls with the same
    /// state stack rows downward. The background is ui.A(4f) shorter than the step.
    /// </summary>
    private void DrawLabelValueRow(string label, string value, Color valueColor, ref RectIntState state)
    {
        var rectangle = new Rectangle(state.Bounds.X + ui.A(14f), state.Index, state.X11 - ui.A(28f), state.Y11 - ui.A(4f));
        ui.RoundRect(rectangle, UiRenderer.Ink(150), ui.A(6f));
        ui.DrawText(label, new Vector2(state.Width, state.Index + ui.A(9f)), 14f, new Color(170, 182, 198));
        ui.DrawText(value, new Vector2(state.Height, state.Index + ui.A(9f)), 14f, valueColor);
        state.Index += state.Y11;
    }

    /// <summary>
    /// Before ui exists, the value is only truncated to an int; afterwards it goes through ui.A.
    /// </summary>
    private int ScaleValue(float value)
    {
        if (ui == null)
        {
            return (int)value;
        }
        return ui.A(value);
    }

    /// <summary>
    /// Maps a value on a 0 to 60 scale onto Bounds.X plus a fraction of state.Scale. Example: value
    /// 30 with Scale 200 and Bounds.X 10 gives 10 + 0.5 * 200 = 110. GetOrbitY does the same on the
    /// Y axis.
    /// </summary>
    private static float GetOrbitX(float value, ref ClipState2 state)
    {
        return state.Bounds.X + value / 60f * state.Scale;
    }

    private static float GetOrbitY(float value, ref ClipState2 state)
    {
        return state.Bounds.Y + value / 60f * state.Scale;
    }

    /// <summary>
    /// TryGetInt64 makes a number with a fraction or outside Int64 range read as 0 rather than
    /// throw.
    /// </summary>
    private static long ReadJsonLong(string name, ref JsonDocState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.TryGetInt64(out var number) ? number : 0L;
    }

    private static string ReadJsonString(string name, ref JsonDocState state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.String ? result.GetString() ?? "" : "";
    }

    private static long ReadJsonLong(string name, ref JsonRootHolder state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.TryGetInt64(out var number) ? number : 0L;
    }

    /// <summary>
    /// Reads through the 64-bit reader and casts the result down to int.
    /// </summary>
    private static int ReadJsonInt(string name, ref JsonRootHolder state)
    {
        return (int)ReadJsonLong(name, ref state);
    }

    private static string ReadJsonString(string name, ref JsonRootHolder state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.String ? result.GetString() ?? "" : "";
    }

    private static int ReadJsonInt(string name, ref JsonEntryHolder state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.Number ? result.GetInt32() : 0;
    }

    private static long ReadJsonLong(string name, ref JsonEntryHolder state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.Number ? result.GetInt64() : 0L;
    }

    private static string ReadJsonString(string name, ref JsonEntryHolder state)
    {
        return state.Element.TryGetProperty(name, out var result) && result.ValueKind == JsonValueKind.String ? result.GetString() ?? "" : "";
    }

    /// <summary>
    /// Only Item1 is compared with currentAccountId; the other two tuple members are ignored.
    /// </summary>
    private bool IsCurrentAccount(ValueTuple<long, long, int> entry)
    {
        return entry.Item1 == currentAccountId;
    }

    /// <summary>
    /// Controls one window, identified by key, in ClassicWindowHost. isOpen records that this
    /// object has shown the window. retryFrames counts calls made while it is open but its host
    /// flag is not set.
    /// </summary>
    private sealed class ThrottledAction
    {
        private readonly string key;

        private bool isOpen;

        private int retryFrames;

        public ThrottledAction(string key)
        {
            this.key = key;
        }

        /// <summary>
        /// Returns true only on a call that shows the window. A key missing from ReservedMenuKeys
        /// is always treated as disabled. Disabling closes a window this object opened. While open
        /// with the flag set, the counter resets. Without the flag, calls 1 to 60 return false, and
        /// call 61 shows the window again with the same factory.
        /// </summary>
        public bool TryRun(bool enabled, Func<PendingTask> factory)
        {
            if (!MainGame.ReservedMenuKeys.Contains(this.key))
            {
                enabled = false;
            }
            if (!enabled)
            {
                if (this.isOpen)
                {
                    this.isOpen = false;
                    this.retryFrames = 0;
                    ClassicWindowHost.CloseWindow(this.key);
                }
                return false;
            }
            if (this.isOpen)
            {
                if (ClassicWindowHost.IsFlagSet(this.key))
                {
                    this.retryFrames = 0;
                    return false;
                }
                this.retryFrames++;
                if (this.retryFrames <= 60)
                {
                    return false;
                }
            }
            this.isOpen = true;
            this.retryFrames = 0;
            ClassicWindowHost.ShowWindow(this.key, factory);
            return true;
        }
    }

    /// <summary>
    /// Per-key holder for a path, two textures and a cache timestamp. Strings default to "" so they
    /// are never null on a new instance.
    /// </summary>
    private sealed class TextureSlot
    {
        public string key = "";

        public string path = "";

        public Texture2D background;

        public Texture2D icon;

        public long cacheTimestamp;
    }

    /// <summary>
    /// Mutable scroll bookkeeping. The only field with a non-zero default is speed, at 12.
    /// </summary>
    private sealed class ScrollState
    {
        public TextureCache2 owner;

        public uint handle;

        public int index;

        public int slot;

        public float minX;

        public float minY;

        public int step;

        public float velocity;

        public float offset;

        public float speed = 12f;
    }

    /// <summary>
    /// Immutable after construction: a key, a label and an InputState kind.
    /// </summary>
    private readonly struct MenuButton
    {
        public readonly string key;

        public readonly string label;

        public readonly InputState kind;

        public MenuButton(string key, string label, InputState kind)
        {
            this.key = key;
            this.label = label;
            this.kind = kind;
        }
    }

    /// <summary>
    /// Immutable set of four edge insets plus one spacing value, all in float.
    /// </summary>
    private readonly struct Margins
    {
        public readonly float left;

        public readonly float top;

        public readonly float right;

        public readonly float bottom;

        public readonly float spacing;

        public Margins(float left, float top, float right, float bottom, float spacing)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
            this.spacing = spacing;
        }
    }

    /// <summary>
    /// Plain mutable contact data. The string fields start as "" instead of null.
    /// </summary>
    private sealed class ContactRecord
    {
        public long contactId;

        public string displayName = "";

        public string guild = "";

        public string title = "";

        public string status = "";
    }

    /// <summary>
    /// Plain stat block with a description that defaults to "".
    /// </summary>
    internal sealed class JobEntry
    {
        public int strength;

        public int agility;

        public int intellect;

        public int stamina;

        public int level;

        public string description = "";
    }

    /// <summary>
    /// Value type with four fields and getter and setter pairs. Equality compares the exact runtime
    /// type and all four fields. Because the setters mutate the fields that GetHashCode reads,
    /// changing an instance held in a hash set or dictionary changes its hash.
    /// </summary>
    internal sealed class IdentifiedItem : IEquatable<IdentifiedItem>
    {
        private int id;

        private string name;

        private int tier;

        private string requirement;

        public IdentifiedItem(int id, string name, int tier, string requirement)
        {
            this.id = id;
            this.name = name;
            this.tier = tier;
            this.requirement = requirement;
        }

        private Type RecordType
        {
            get
            {
                return typeof(IdentifiedItem);
            }
        }

        public int GetId()
        {
            return id;
        }

        public void SetId(int value)
        {
            id = value;
        }

        public string GetName()
        {
            return name;
        }

        public void SetName(string value)
        {
            name = value;
        }

        public int GetTier()
        {
            return tier;
        }

        public void SetTier(int value)
        {
            tier = value;
        }

        public string GetRequirement()
        {
            return requirement;
        }

        public void SetRequirement(string value)
        {
            requirement = value;
        }

        /// <summary>
        /// Produces text such as "JobCatalog { Id = 3, Name = Axe, Tier = 2, Req = x }".
        /// AppendFields always returns true, so the space before the closing brace is always added.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("JobCatalog");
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
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // formatting runs with too little stack left.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Id = ");
            builder.Append(GetId().ToString());
            builder.Append(", Name = ");
            builder.Append(GetName());
            builder.Append(", Tier = ");
            builder.Append(GetTier().ToString());
            builder.Append(", Req = ");
            builder.Append(GetRequirement());
            return true;
        }

        public static bool operator !=(IdentifiedItem left, IdentifiedItem right)
        {
            return !(left == right);
        }

        /// <summary>
        /// The reference check covers both-null as equal. A null left with a non-null right gives
        /// false, and otherwise it defers to Equals, which handles a null right.
        /// </summary>
        public static bool operator ==(IdentifiedItem left, IdentifiedItem right)
        {
            if ((object)left == (object)right)
            {
                return true;
            }
            if ((object)left != null)
            {
                return left.Equals(right);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Folds the type hash and the four fields into one value by a multiply-and-add chain
            // in fixed order. A null string hashes through EqualityComparer without throwing.
            return (((EqualityComparer<Type>.Default.GetHashCode(RecordType) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(id)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(tier)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(requirement);
        }

        /// <summary>
        /// The as-cast turns any non-IdentifiedItem object into null, which Equals then reports as
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as IdentifiedItem);
        }

        public bool Equals(IdentifiedItem other)
        {
            if ((object)this == (object)other)
            {
                return true;
            }
            if ((object)other != null && RecordType == other.RecordType && EqualityComparer<int>.Default.Equals(id, other.id) && EqualityComparer<string>.Default.Equals(name, other.name) && EqualityComparer<int>.Default.Equals(tier, other.tier))
            {
                return EqualityComparer<string>.Default.Equals(requirement, other.requirement);
            }
            return false;
        }

        /// <summary>
        /// Builds a new instance through the private copy constructor. The strings are shared by
        /// reference, which is harmless since strings are immutable.
        /// </summary>
        public IdentifiedItem Clone2()
        {
            return new IdentifiedItem(this);
        }

        private IdentifiedItem(IdentifiedItem original)
        {
            id = original.id;
            name = original.name;
            tier = original.tier;
            requirement = original.requirement;
        }

        public void Deconstruct(out int id, out string name, out int tier, out string requirement)
        {
            id = GetId();
            name = GetName();
            tier = GetTier();
            requirement = GetRequirement();
        }
    }

    private sealed class ChatConfig
    {
        public string prefix = "";

        public int columns = 1;

        public int rows = 1;

        public int maxLines;

        public int lineHeight;

        public bool showTimestamps;

        public bool autoScroll;

        public string suffix = "";

        public string format = "";

        public string placeholder = "";

        public readonly List<string> values = new List<string>();
    }

    private sealed class AwardEntry
    {
        public string label = "";

        public string tooltip = "";

        public int width;

        public int height;

        public int padding;

        public string iconPath = "";

        public string group = "";

        public bool isVisible;

        public bool isEnabled;
    }

    internal partial struct HudLayout : IEquatable<HudLayout>
    {
        private int slotIndex;

        private Rectangle background;

        private Rectangle border;

        private Rectangle fill;

        private Rectangle input;

        private Rectangle highlight;

        private Rectangle icon;

        private Rectangle label;

        public HudLayout(int worldBottom, Rectangle bar, Rectangle chatPanel, Rectangle chatLog, Rectangle chatInput, Rectangle voice, Rectangle photo, Rectangle emote)
        {
            this.slotIndex = worldBottom;
            this.background = bar;
            this.border = chatPanel;
            this.fill = chatLog;
            this.input = chatInput;
            this.highlight = voice;
            this.icon = photo;
            this.label = emote;
        }

        public int GetWorldBottom()
        {
            return slotIndex;
        }

        public void SetWorldBottom(int value)
        {
            this.slotIndex = value;
        }

        public Rectangle GetBar()
        {
            return background;
        }

        public void SetBar(Rectangle value)
        {
            this.background = value;
        }

        public Rectangle GetChatPanel()
        {
            return border;
        }

        public void SetChatPanel(Rectangle value)
        {
            this.border = value;
        }

        public Rectangle GetChatLog()
        {
            return fill;
        }

        public void SetChatLog(Rectangle value)
        {
            this.fill = value;
        }

        public Rectangle GetChatInput()
        {
            return input;
        }

        public void SetChatInput(Rectangle value)
        {
            this.input = value;
        }

        public Rectangle GetVoice()
        {
            return highlight;
        }

        public void SetVoice(Rectangle value)
        {
            this.highlight = value;
        }

        public Rectangle GetPhoto()
        {
            return icon;
        }

        public void SetPhoto(Rectangle value)
        {
            this.icon = value;
        }

        public Rectangle GetEmote()
        {
            return label;
        }

        public void SetEmote(Rectangle value)
        {
            this.label = value;
        }

        /// <summary>
        /// Prints "ClassicLayout { WorldBottom = …, Bar = …, … }", listing each value under its
        /// accessor name and not its field name.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("ClassicLayout");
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
            builder.Append("WorldBottom = ");
            builder.Append(this.GetWorldBottom().ToString());
            builder.Append(", Bar = ");
            builder.Append(GetBar().ToString());
            builder.Append(", ChatPanel = ");
            builder.Append(GetChatPanel().ToString());
            builder.Append(", ChatLog = ");
            builder.Append(GetChatLog().ToString());
            builder.Append(", ChatInput = ");
            builder.Append(GetChatInput().ToString());
            builder.Append(", Voice = ");
            builder.Append(GetVoice().ToString());
            builder.Append(", Photo = ");
            builder.Append(GetPhoto().ToString());
            builder.Append(", Emote = ");
            builder.Append(GetEmote().ToString());
            return true;
        }

        public static bool operator !=(HudLayout left, HudLayout right)
        {
            return !(left == right);
        }

        public static bool operator ==(HudLayout left, HudLayout right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Combines the eight fields in the same fixed order as the constructor, by repeated
            // multiply and add. Reordering the chain changes every hash.
            return ((((((EqualityComparer<int>.Default.GetHashCode(slotIndex) * -1521134295 + EqualityComparer<Rectangle>.Default.GetHashCode(background)) * -1521134295 + EqualityComparer<Rectangle>.Default.GetHashCode(border)) * -1521134295 + EqualityComparer<Rectangle>.Default.GetHashCode(fill)) * -1521134295 + EqualityComparer<Rectangle>.Default.GetHashCode(input)) * -1521134295 + EqualityComparer<Rectangle>.Default.GetHashCode(highlight)) * -1521134295 + EqualityComparer<Rectangle>.Default.GetHashCode(icon)) * -1521134295 + EqualityComparer<Rectangle>.Default.GetHashCode(label);
        }

        public override bool Equals(object obj)
        {
            // A type test guards the unboxing, so a null or other type gives false without
            // throwing.
            return obj is HudLayout && Equals((HudLayout)obj);
        }
    }
}
