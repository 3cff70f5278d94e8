using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using App.Panels;
using App.Region;
using Controls;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Views;

namespace Canvas;

// State carried by ref into the helper methods of MainGame.Constants, MainGame.Helpers and MainGame.NestedClasses, and the small closure classes.
public partial class MainGame : Game
{
    private struct KeyFilterState { public KeyboardState State; public Func<Keys, bool> Filter; }
    private struct KeyInputState { public KeyboardState Keys; public MainGame Owner; }
    private struct KeyHolder { public KeyboardState State; public MainGame Owner; }
    private struct HoverState { public KeyboardState State; public MainGame Owner; public bool IsPressed; }
    private struct LoopState { public MainGame Owner; public int Tick, Width, Height; }
    private struct RectState { public Rectangle Bounds; }
    private struct FloatRectState { public float X9, Y9, Width, Height; }
    private struct FontSizingB { public float Left, Right, Top, Bottom; }
    private struct FloatTriple { public float X7, Y7, Z3; }
    private struct FloatPentaState { public float X4, Y4, Z2, W2, V2; }
    private struct IntRectState { public int X10, Y10, Width, Height, Step; }
    private struct RectIntState { public MainGame Owner; public Rectangle Bounds; public int X11, Y11, Width, Height, Index; }
    private struct Bounds2 { public float X8, Y8, Width, Height; }
    private struct CursorRect { public int X6, Y6, Width, Height; }
    private struct BadgeAlpha { public float Value; }
    private struct FloatState { public float Amount; }
    private struct FloatValueState { public float Value; }
    private struct OpacityState { public float Opacity; }
    private struct CounterState { public float Value; }
    private struct HandleScale { public float Value; }
    private struct GaugeScale { public int Index; }
    private struct ProgressState { public MainGame Owner; public float Progress; }
    private struct ShadowStyle { public MainGame Owner; public float Speed; }
    private struct FadeState { public MainGame Owner; public float FadeIn, FadeOut; }
    private struct FrameState { public bool Visible; public Matrix World; }
    private struct ColorHolderState { public MainGame Owner; public Color Color; }
    private struct ColorState { public MainGame Owner; public Color Color; }
    private struct FontDrawState { public MainGame Owner; public float Size; public SpriteFontBase Font; }
    private struct FontEntry { public SpriteFontBase Font; public float Size; }
    private struct InsetFrame { public MainGame Owner; public Rectangle Rect; public float Scale; }
    private struct BarFrame { public MainGame Owner; public Rectangle Rect, Bounds; public float Scale; }
    private struct Canvas2 { public MainGame Owner; public Rectangle Rect; public float Scale; }
    private struct BoardLayout { public Rectangle Rect; public float Alpha; }
    private struct DotLayout { public Rectangle Rect; public float Opacity; }
    private struct ClipState2 { public Rectangle Bounds; public float Scale; }
    private struct ByteBufferState { public byte[] Bytes; }
    private struct Vector2Holder { public Vector2 Position; }
    private struct TextBuffer { public StringBuilder Builder; }
    private struct PinState { public MainGame Owner; public bool IsVisible; public Vector2 Offset; }
    private struct IndexedState { public MainGame Owner; public int Start, Step, End; }
    private struct LayoutCursor { public MainGame Owner; public int Start, End; public bool Enabled; }
    private struct ListLayout { public MainGame Owner; public bool IsActive, Flag; public int Mode, X5, Y5, Width, Height, Count, Index; }
    private struct MixedState { public float Weight; public int Index, Count; }
    private struct PanelLayout { public float Ratio; public int Index, Count; }
    private struct ScrollState2 { public MainGame Owner; public float Offset, Speed; public int Count, Direction; }
    private struct ClipState { public MainGame Owner; public ItemRenderer.RenderedItem Session; }
    private struct DictState { public MainGame Owner; public Dictionary<string, ImageSource> Values; }
    private struct JsonDoc { public JsonElement Element; }
    private struct JsonDocState { public JsonElement Element; }
    private struct JsonState { public JsonElement Element; }
    private struct JsonPropState { public JsonElement Element; }
    private struct JsonSourceState { public JsonElement Element; }
    private struct JsonPayloadState { public JsonElement Element; }
    private struct JsonRootHolder { public JsonElement Element; }
    private struct JsonEntryHolder { public JsonElement Element; }
    private struct JsonElementHolder { public JsonElement Element; }
    private struct JsonPropertyReader { public JsonElement Element; }
    private struct JsonArgsHolder { public JsonElement Element; }
    private struct JsonTextReader { public JsonElement Element; }

    /// <summary>
    /// Orders atlas entries nearest first by squared distance to origin. Squaring skips the square
    /// root without changing the order, and equal distances compare as 0.
    /// </summary>
    private sealed class DistanceComparer
    {
        public System.Numerics.Vector2 origin;
        internal int Compare(AtlasEntryInfo left, AtlasEntryInfo right) => System.Numerics.Vector2.DistanceSquared(left.Motion.WorldPosition, origin).CompareTo(System.Numerics.Vector2.DistanceSquared(right.Motion.WorldPosition, origin));
    }

    private sealed class ItemMatcher
    {
        public int JobId;
        internal bool Matches(JobEntry job) => job.strength == JobId;
    }

    private sealed class JsonIdMatcher
    {
        public JsonElement Element;
        /// <summary>
        /// Reads "id" again on every call. JsonElement.GetProperty throws when the element has no
        /// "id" property.
        /// </summary>
        internal bool Matches(ChatConfig skill) => skill.prefix == (Element.GetProperty("id").GetString() ?? "");
    }

    private sealed class ScrollLayout
    {
        public MainGame Owner;
        public float ScaleFactor;
        public Rectangle Bounds;
        public int Spacing;
        internal int Scale(int value) => Owner.ui.A(value * ScaleFactor);
        /// <summary>
        /// Slots run left to right at Spacing, shifted by the scroll offset truncated to int.
        /// Example: Bounds.X 10, index 2, Spacing 50, offset 30.7 gives 10 + 100 - 30 = 80.
        /// </summary>
        internal int SlotX(int index) => Bounds.X + index * Spacing - (int)Owner.jobScrollOffset;
    }

    private sealed class LevelRowDrawer
    {
        public MainGame Owner;
        public int UnlockedSlots;
        public int ClickedSlot;
        internal void DrawMaterialSlot(Rectangle bounds, int slot)
        {
            // Slots at or past UnlockedSlots are drawn greyed and dimmer, whether or not an item
            // sits in them.
            bool locked = slot >= UnlockedSlots;
            Owner.ui.Fill(bounds, locked ? new Color(64, 64, 64, 220) : new Color(0, 0, 0, 210));
            Owner.ui.DrawOutline(bounds, UiRenderer.Steel(locked ? 60 : 120), Owner.ui.A(1f));
            if (slot < Owner.pendingIds.Count)
            {
                Item item = Owner.FindItemById(Owner.pendingIds[slot]);
                if (item != null) Owner.DrawSlot(bounds, item);
                // A hit consumes clickPending and autoEquip, so later slots in the same pass
                // cannot also claim the click. A click during a drag is ignored, but autoEquip
                // still selects.
                if (UiRenderer.Contains(bounds, Owner.pointerPosition) && ((Owner.clickPending && !Owner.ui.IsDragging) || Owner.autoEquip))
                {
                    Owner.clickPending = false;
                    Owner.autoEquip = false;
                    ClickedSlot = slot;
                }
            }
            else if (locked) Owner.ui.DrawTextCentered($"Lv{(slot == 3 ? 2 : 3)}", bounds, 10f, new Color(120, 126, 134));
        }
    }

    private sealed class LabelMatcher
    {
        public string Key;
        internal bool Matches(MenuButton button) => button.key == Key;
    }

    private sealed class NameOrderComparer
    {
        public List<string> Groups;
        internal int Compare((long, string, int, bool, string) first, (long, string, int, bool, string) second)
        {
            // A group missing from Groups has index -1, so it sorts before every listed group.
            // Ties fall back to the name (ordinal, case-insensitive) and then to Item1.
            int result = Groups.IndexOf(first.Item5).CompareTo(Groups.IndexOf(second.Item5));
            if (result == 0) result = string.Compare(first.Item2, second.Item2, StringComparison.OrdinalIgnoreCase);
            return result == 0 ? first.Item1.CompareTo(second.Item1) : result;
        }
    }

    private sealed class ResolveCache
    {
        public MainGame Owner;
        public string Key;
        internal PanelWindow CreateForOpen() => Owner.CreateWindow(Key);
        internal PanelWindow CreateForShow() => Owner.CreateWindow(Key);
    }

    private sealed class PageListApplier
    {
        public long NoteId;
        public string Text;
        public int Page;
        public List<QuestEntry> Quests;
        internal void Apply(NoteMessage note)
        {
            // The quests are loaded before the selection is applied. A nonzero NoteId wins over
            // Page, and when both are zero the search is reset.
            note.LoadNotes(Quests);
            if (NoteId != 0L) note.SelectNote(NoteId, Text);
            else if (Page != 0) note.ClearSelection(Page, Text);
            else note.ResetSearch();
        }
    }

    private sealed class DeferredAddAction
    {
        public MainGame Owner;
        public long TargetId;
        public string Body;
        public string Key;
        internal void Complete(long req) => Owner.gameSession.SendPeerMessage(req, TargetId, Body);
        internal void Complete(bool sent)
        {
            // When KeepDraft returns false, the input and the view are left as they are: the send
            // failed, or the input no longer shows this text for this target.
            if (!Owner.KeepDraft(sent, Key, Body)) return;
            Owner.bodyInput.Clear();
            ActiveSession?.Minimize();
            // Resetting to float.MaxValue makes the next nearest-distance search start over.
            Owner.closestDistance = float.MaxValue;
        }
    }

    private sealed class DeferredRemoveAction
    {
        public MainGame Owner;
        public bool IsNamed;
        public string Body;
        public string Name;
        public int SessionId;
        public string Key;
        internal void Complete(long req)
        {
            // IsNamed chooses between sending by Name and sending to the group SessionId. Either
            // send carries the same request id.
            if (IsNamed) Owner.gameSession.SendNamedMessage(req, Name, Body);
            else Owner.gameSession.SendGroupMessage(req, SessionId, Body);
        }
        internal void Complete(bool sent)
        {
            if (!Owner.KeepDraft(sent, Key, Body)) return;
            Owner.bodyInput.Clear();
            if (Owner.isAutoTarget) Owner.ClearTarget(); else Owner.ResetToDefaultView();
        }
    }

    // A failed send keeps the text as the draft for key; a sent one drops a matching draft. True
    // when the input still shows the sent text of the same target and may be cleared.
    private bool KeepDraft(bool sent, string key, string body)
    {
        // TryAdd keeps a draft already stored for key rather than overwriting it with this body.
        if (!sent) { savedDrafts.TryAdd(key, body); return false; }
        // The stored draft is trimmed before comparing, but body is not. A draft is only dropped
        // when it matches body after trimming.
        if (savedDrafts.TryGetValue(key, out var draft) && draft.Trim() == body) savedDrafts.Remove(key);
        return GetTargetKey() == key && bodyInput.Text.Trim() == body;
    }
}
