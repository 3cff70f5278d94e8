/*
 * Runs the inventory-side screens of the game: the bag-expansion confirm buttons, the slot grid
 * scrollbar, item previews, the lock dialog, placing bag items on the map, and the split/merge
 * quantity dialog. The slot array is rebuilt from the inventory only when its Revision changes,
 * and clicks, dialogs and counts are read from that array. Each dialog is driven by one field:
 * activeDialogId for the lock dialog, heldItem for map placement, and draggedItem with
 * quantitySlot and messageKind for the quantity dialog. Clearing that field closes the dialog.
 * Changes go to the server through gameSession when online; only the quantity move has a local
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Canvas;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Splits the area into two equal buttons with an Sc(10) gap; for example, width 210 with a gap
    /// of 10 gives 100 each. `blocked` keeps both buttons drawn and polled but stops them from
    /// acting. The expand button is polled with an empty label and then painted over with its own
    /// color and text, so it can show a disabled state.
    /// </summary>
    private void DrawConfirmButtons(Microsoft.Xna.Framework.Rectangle area, bool blocked)
    {
        int buttonWidth = (area.Width - this.ui.Sc(10f)) / 2;
        if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(area.X, area.Y, buttonWidth, area.Height), Localize("취소"), 15f) && !blocked)
        {
            this.isConfirmOpen2 = false;
            this.clickPending = false;
        }
        long cost = this.inventory.CapCost;
        Microsoft.Xna.Framework.Rectangle expandRect = new Microsoft.Xna.Framework.Rectangle(area.X + buttonWidth + this.ui.Sc(10f), area.Y, buttonWidth, area.Height);
        bool tooPoor = this.Balance < cost;
        // When the balance is below CapCost the button is never polled, so no click can register
        // on it; it is only drawn greyed out.
        bool clicked = !tooPoor && this.ui.Button(expandRect, "", 15f);
        // Three fill states: grey when the player can't afford it, lighter blue on hover, base
        // blue otherwise.
        this.ui.RoundRect(expandRect, tooPoor ? new Microsoft.Xna.Framework.Color(60, 80, 96) : UiRenderer.Contains(expandRect, this.pointerPosition) ? new Microsoft.Xna.Framework.Color(70, 170, 235) : new Microsoft.Xna.Framework.Color(40, 140, 215), this.ui.Sc(8f));
        this.ui.DrawTextCentered(Localize("늘리기"), expandRect, 15f, tooPoor ? new Microsoft.Xna.Framework.Color(150, 160, 170) : Microsoft.Xna.Framework.Color.White);
        if (clicked && !blocked)
        {
            this.clickPending = false;
            // Balance is checked again and the session must be online. Offline, the click is
            // consumed but the confirm stays open.
            if (this.Balance >= cost && this.IsOnline())
            {
                this.gameSession.ExpandInventory(cost);
                this.isConfirmOpen2 = false;
            }
        }
    }

    /// <summary>
    /// Number of usable slots: the inventory cap clamped to 1..slots.Length. A cap of 0 gives 1; a
    /// cap larger than the array gives the array length.
    /// </summary>
    private int ResolveSlotCount() => Math.Clamp(this.inventory.Cap, 1, this.slots.Length);

    /// <summary>
    /// Returns the index of the first visible row and draws a thin track and thumb to the right of
    /// the area. `columns` must be positive because it divides. When every row fits, or rowHeight
    /// is not positive, the scroll offset is reset to 0 and no bar is drawn.
    /// </summary>
    private int DrawScrollbar(Microsoft.Xna.Framework.Rectangle area, int columns, int rowHeight, int visibleRows)
    {
        // Ceiling division: 25 slots in 6 columns gives (25 + 5) / 6 = 5 rows.
        int rowCount = (this.ResolveSlotCount() + columns - 1) / columns;
        if (rowCount <= visibleRows || rowHeight <= 0)
        {
            this.scrollOffset6 = 0f;
            return 0;
        }
        // Scroll region 98 spans the full content height, rowCount * rowHeight, and updates
        // scrollOffset6 in place.
        this.ui.ScrollArea(98, area, (float) (rowCount * rowHeight), ref this.scrollOffset6);
        // The pixel offset is rounded to whole rows, so the grid snaps by row. It is clamped so
        // the last page never scrolls past the final row.
        int firstRow = Math.Clamp((int) MathF.Round(this.scrollOffset6 / (float) rowHeight), 0, rowCount - visibleRows);
        int trackWidth = Math.Max(2, this.ui.Sc(3f));
        Microsoft.Xna.Framework.Rectangle track = new Microsoft.Xna.Framework.Rectangle(area.Right + this.ui.Sc(3f), area.Y, trackWidth, area.Height - this.ui.Sc(4f));
        this.ui.RoundRect(track, UiRenderer.Steel(70), trackWidth);
        // The thumb is proportional to the visible fraction, with Sc(14) as the minimum. With
        // track 200, 10 rows and 4 visible, the thumb is 80 tall; at firstRow 3 it sits 120 * 3 /
        // 6 = 60 below the track top.
        int thumbHeight = Math.Max(this.ui.Sc(14f), track.Height * visibleRows / rowCount);
        int thumbY = track.Y + (track.Height - thumbHeight) * firstRow / Math.Max(1, rowCount - visibleRows);
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(track.X, thumbY, trackWidth, thumbHeight), UiRenderer.Cyan(210), trackWidth);
        return firstRow;
    }

    /// <summary>
    /// Drops the cached costume preview so the next DrawPreviewTiles call rebuilds it. The empty
    /// key can never match, because that path only runs for a non-empty Detail. The per-texture
    /// bounds cache is cleared here too, since it was measured with the old sprite.
    /// </summary>
    private void ResetPreview()
    {
        this.previewRenderer?.Release();
        this.previewRenderer = null;
        this.previewSprite = null;
        this.previewItemId = 0L;
        this.previewItemKey = "";
        this.previewVersion = -1;
        this.spriteBounds.Clear();
    }

    // A costume's look: the slot JSON of its "detail" (preorder/r/g/b/s/v[slot], as BuildStateJson writes it) on
    // character body `body` (ridx; -1 fits any, so the player's own body). Slots in use go to slotIds, their tones to tones.
    private MapData.PaletteState BuildCustomSprite(string style, int body, bool alternate, out int textureId, out bool smooth, List<int> slotIds, Dictionary<int, int> tones)
    {
        // A non-negative body uses that body with the caller's alternate flag. Otherwise the
        // texture key and smoothing come from the player's current paletteState.
        textureId = body >= 0 ? body : this.paletteState.StateKey();
        smooth = body >= 0 ? alternate : this.paletteState.IsActive();
        MapData.PaletteState palette = new MapData.PaletteState();
        palette.SetState(textureId, smooth);
        try
        {
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(style);
            System.Text.Json.JsonElement root = document.RootElement;
            // A root that is not an object, such as an array or a number, yields the base palette
            // with no slots set.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return palette;
            for (int slot = 0; slot < MapData.PaletteState.SlotCount; slot++)
            {
                // Slots whose preorder entry is missing or zero stay unset and are not reported to
                // slotIds or tones.
                if (!TryGetIntProperty(root, $"preorder[{slot}]", out int tone) || tone == 0) continue;
                palette.SetSlot(slot, tone);
                slotIds?.Add(slot);
                if (tones != null) tones[slot] = tone;
                // The non-short-circuit `|` runs all three lookups, so each out variable gets its
                // own lookup. A color is applied when at least one channel is present. Each
                // channel is clamped, so 300 becomes 255 and -5 becomes 0.
                if (TryGetIntProperty(root, $"r[{slot}]", out int red) | TryGetIntProperty(root, $"g[{slot}]", out int green) | TryGetIntProperty(root, $"b[{slot}]", out int blue))
                    palette.SetColor(slot, (byte) Math.Clamp(red, 0, 255), (byte) Math.Clamp(green, 0, 255), (byte) Math.Clamp(blue, 0, 255));
                // Saturation and value default to 100 when their keys are absent.
                palette.SetOffsets(slot, TryGetIntProperty(root, $"s[{slot}]", out int saturation) ? saturation : 100, TryGetIntProperty(root, $"v[{slot}]", out int value) ? value : 100);
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
        return palette;
    }

    // Union of the frames of a sequence, cached per texture until ResetPreview.
    private Microsoft.Xna.Framework.Rectangle GetSequenceBounds(uint textureId, uint[] sequence)
    {
        // The cache key is the texture alone, so a different sequence for the same texture returns
        // the first result until ResetPreview clears it.
        if (this.spriteBounds.TryGetValue(textureId, out Microsoft.Xna.Framework.Rectangle bounds)) return bounds;
        foreach (uint frame in sequence)
        {
            Microsoft.Xna.Framework.Rectangle part = ComputeFrameBounds(this.frameTable.RenderFrames(textureId, frame, this.previewSmooth, this.previewSprite));
            // Empty frames are skipped. The first non-empty frame seeds the union, so an all-empty
            // sequence caches an empty rectangle.
            if (!part.IsEmpty) bounds = bounds.IsEmpty ? part : Microsoft.Xna.Framework.Rectangle.Union(bounds, part);
        }
        return this.spriteBounds[textureId] = bounds;
    }

    /// <summary>
    /// Box at the right edge of the area, inset by Sc(4). Its width is the smaller of half the area
    /// width and the larger of the area height and Sc(96). At unit scale, a 300x80 area gives
    /// min(150, max(80, 96)) = 96 wide, 72 tall, starting 100 px left of the right edge.
    /// </summary>
    private Microsoft.Xna.Framework.Rectangle GetPreviewBounds(Microsoft.Xna.Framework.Rectangle area)
    {
        int padding = this.ui.Sc(4f);
        int size = Math.Min(area.Width / 2, Math.Max(area.Height, this.ui.Sc(96f)));
        return new Microsoft.Xna.Framework.Rectangle(area.Right - size - padding, area.Y + padding, size, area.Height - padding * 2);
    }

    /// <summary>
    /// Skips drawing when the box is under Sc(40) on either side. Otherwise draws at 55% alpha and
    /// normal size.
    /// </summary>
    private void ShowItemPreview(Microsoft.Xna.Framework.Rectangle area, Item item)
    {
        Microsoft.Xna.Framework.Rectangle bounds = this.GetPreviewBounds(area);
        if (bounds.Width < this.ui.Sc(40f) || bounds.Height < this.ui.Sc(40f))
            return;
        this.TryDrawItemPreview(bounds, item, false, 0.55f);
    }

    /// <summary>
    /// A costume with a non-empty Detail is rebuilt from its palette JSON; every other item is
    /// drawn from the active scene's sprites.
    /// </summary>
    private bool TryDrawItemPreview(Microsoft.Xna.Framework.Rectangle area, Item item, bool enlarged = false, float alpha = 1f)
    {
        if (item.Category != "costume" || item.Detail.Length <= 0)
            return this.DrawPreviewSprites(area, item, alpha);
        return this.DrawPreviewTiles(area, item, enlarged, alpha);
    }

    /// <summary>
    /// Returns false, drawing nothing, when there is no frame table, the preview is being
    /// debounced, or no frames or bounds are available. The cached preview is rebuilt when the item
    /// id, the detail JSON or the palette revision changes.
    /// </summary>
    private bool DrawPreviewTiles(Microsoft.Xna.Framework.Rectangle area, Item item, bool enlarged, float alpha)
    {
        if (this.frameTable == null) return false;
        long now = System.Environment.TickCount64;
        if (this.previewItemId != item.Id || this.previewItemKey != item.Detail || this.previewVersion != this.paletteState.GetRevision())
        {
            // lastItemTick records when the pointer first reached this item. It only moves when
            // the id changes, so the delay below counts from first sight.
            if (this.lastItemId != item.Id)
            {
                this.lastItemId = item.Id;
                this.lastItemTick = now;
            }
            // Quickly passing over other items doesn't build a renderer for each one. A new item
            // waits 130 ms unless it is shown enlarged. A revision change for the same item
            // rebuilds at once, because previewItemId already matches.
            if (!enlarged && this.previewItemId != item.Id && now - this.lastItemTick < 130L)
                return false;
            this.ResetPreview();
            // Null lists skip slot collection. The out parameters fill previewTextureId and
            // previewSmooth, which the drawing below reads.
            this.previewSprite = this.BuildCustomSprite(item.Detail, item.ResourceIndex, item.HasCharge, out this.previewTextureId, out this.previewSmooth, (List<int>) null, (Dictionary<int, int>) null);
            this.previewRenderer = new TextureCache(this.GraphicsDevice, this.frameTable)
            {
                Appearance = this.previewSprite,
                Enabled = true
            };
            this.previewItemId = item.Id;
            this.previewItemKey = item.Detail;
            this.previewVersion = this.paletteState.GetRevision();
        }
        if (this.previewSprite == null || this.previewRenderer == null) return false;
        uint textureId = (uint) this.previewTextureId;
        // Part group 2 of the texture supplies the animation. The frame is frameIndex modulo its
        // length, so frameIndex 7 over 3 frames gives index 1.
        uint[] sequence = this.frameTable.GetPartIds(textureId, 2, this.previewSmooth);
        if (sequence == null || sequence.Length == 0) return false;
        uint frame = sequence[this.frameIndex % sequence.Length];
        List<AtlasFrame> frames = this.previewRenderer.GetFrames(textureId, frame, true, -1);
        if (frames == null || frames.Count == 0) return false;
        // Bounds cover the whole sequence, so the preview keeps one size and center while it
        // animates instead of jumping per frame.
        Microsoft.Xna.Framework.Rectangle bounds = this.GetSequenceBounds(textureId, sequence);
        if (bounds.Width <= 0 || bounds.Height <= 0) return false;
        // The preferred scale is 4x when enlarged or 1.4x otherwise, times the UI factor. It only
        // shrinks, to 96% of a fit. Example at UI factor 1: a 100x100 area with 40x80 bounds fits
        // at min(2.5, 1.25) * 0.96 = 1.2, below 1.4, so 1.2 is used.
        float scale = (enlarged ? 4f : 1.4f) * (this.ui.Sc(100f) / 100f);
        float fitScale = MathF.Min((float) area.Width / (float) bounds.Width, (float) area.Height / (float) bounds.Height) * 0.96f;
        if (fitScale > 0f && fitScale < scale) scale = fitScale;
        // Maps the center of the bounds onto the center of the area at the chosen scale.
        float offsetX = area.X + area.Width / 2f - (bounds.X + bounds.Width / 2f) * scale;
        float offsetY = area.Y + area.Height / 2f - (bounds.Y + bounds.Height / 2f) * scale;
        this.DrawPreviewSprites(area, frames, offsetX, offsetY, scale, -1, alpha);
        return true;
    }

    private bool DrawPreviewSprites(Microsoft.Xna.Framework.Rectangle area, Item item, float alpha)
    {
        // Tint is packed as 0xRRGGBB: bits 16-23 are red, 8-15 green and 0-7 blue. For example,
        // 0x3366CC becomes (0x33, 0x66, 0xCC).
        uint? tint = item.Tint;
        (byte, byte, byte)? tintRgb;
        if (!tint.HasValue)
        {
            tintRgb = null;
        }
        else
        {
            tintRgb = new (byte, byte, byte)?(((byte) (tint.GetValueOrDefault() >> 16), (byte) (tint.GetValueOrDefault() >> 8), (byte) tint.GetValueOrDefault()));
        }
        List<AtlasFrame> frames = this.activeScene.GetFrames(item.FileName, (uint) item.Number, tintRgb, this.cellSize, item.HasCharge, -1, 0);
        if (frames == null || frames.Count == 0)
            return false;
        // Uses the scene's bounds when they have area. Otherwise it takes the union of the frame
        // rectangles, with width and height at least 1 so the scale division can't divide by zero.
        Microsoft.Xna.Framework.Rectangle bounds = this.activeScene.GetBounds(item.FileName, (uint) item.Number, item.HasCharge);
        float minX;
        float minY;
        float width;
        float height;
        if (bounds.Width > 0 && bounds.Height > 0)
        {
            minX = (float) bounds.X;
            minY = (float) bounds.Y;
            width = (float) bounds.Width;
            height = (float) bounds.Height;
        }
        else
        {
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            minX = float.MaxValue;
            minY = float.MaxValue;
            foreach (AtlasFrame frame in frames)
            {
                minX = Math.Min(minX, (float) frame.OriginX);
                minY = Math.Min(minY, (float) frame.OriginY);
                maxX = Math.Max(maxX, (float) (frame.OriginX + frame.ScaledWidth));
                maxY = Math.Max(maxY, (float) (frame.OriginY + frame.ScaledHeight));
            }
            width = Math.Max(1f, maxX - minX);
            height = Math.Max(1f, maxY - minY);
        }
        // Fits to 96% of the area, capped at 2x the UI factor. A 16x16 sprite in a 100x100 box at
        // factor 1 therefore draws at 2x, not 6x.
        float scale = Math.Min((float) area.Width / width, (float) area.Height / height) * 0.96f;
        scale = Math.Min(scale, 2f * (this.ui.Sc(100f) / 100f));
        float offsetX = area.X + area.Width / 2f - (minX + width / 2f) * scale;
        float offsetY = area.Y + area.Height / 2f - (minY + height / 2f) * scale;
        // Clips to the area so frames that reach past the bounds are cut off. The previous clip
        // must be restored with EndClip after drawing.
        Microsoft.Xna.Framework.Rectangle previousClip = this.ui.BeginClip(area);
        foreach (AtlasFrame frame in frames)
        {
            // Each frame keeps at least 1x1 px, and the caller's alpha multiplies the frame's own
            // opacity.
            this.spriteBatch.Draw(frame.Texture, new Microsoft.Xna.Framework.Rectangle((int) (offsetX + frame.OriginX * scale), (int) (offsetY + frame.OriginY * scale), Math.Max(1, (int) (frame.ScaledWidth * scale)), Math.Max(1, (int) (frame.ScaledHeight * scale))), new Microsoft.Xna.Framework.Rectangle?(frame.SourceRectangle), Microsoft.Xna.Framework.Color.White * (frame.Opacity * alpha));
        }
        this.ui.EndClip(previousClip);
        return true;
    }

    /// <summary>
    /// Ids of 0 or less are ignored, since 0 means no open dialog. The pending click, autoEquip and
    /// input flags are cleared so the click that opened the dialog doesn't also act inside it.
    /// </summary>
    private void OpenLockDialog(Item item)
    {
        if (item.Id <= 0L) return;
        this.activeDialogId = item.Id;
        this.clickPending = false;
        this.autoEquip = false;
        this.ResetInputFlags();
    }

    /// <summary>
    /// Offline this does nothing. Online it only sends the request; Locked is not changed locally
    /// here.
    /// </summary>
    internal void SetItemLockState(long itemId, bool locked)
    {
        if (!IsOnline()) return;
        this.gameSession.SetItemLocked(itemId, locked);
    }

    private void DrawLockDialog(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        // The item is looked up by id every frame, so if it leaves the inventory the dialog closes
        // itself.
        if (this.activeDialogId == 0L) return;
        Item item = (Item) null;
        foreach (Item candidate in this.inventory.Items)
        {
            if (candidate.Id == this.activeDialogId)
            {
                item = candidate;
                break;
            }
        }
        if (item == null)
        {
            this.activeDialogId = 0L;
            return;
        }
        this.ui.DimScreen(viewport, (byte) 140);
        // The width is Sc(340), narrowed to leave Sc(9) on each side of small viewports. The
        // dialog is centered.
        int dialogWidth = Math.Min(this.ui.Sc(340f), viewport.Width - this.ui.Sc(18f));
        int dialogHeight = this.ui.Sc(232f);
        Microsoft.Xna.Framework.Rectangle dialog = new Microsoft.Xna.Framework.Rectangle((viewport.Width - dialogWidth) / 2, (viewport.Height - dialogHeight) / 2, dialogWidth, dialogHeight);
        this.ui.DrawPanel(dialog);
        this.ui.DrawTextCentered(item.Locked ? Localize("아이템 잠금 풀기") : Localize("아이템 잠금"), new Microsoft.Xna.Framework.Rectangle(dialog.X, dialog.Y + this.ui.Sc(14f), dialogWidth, this.ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        int left = dialog.X + this.ui.Sc(16f);
        int innerWidth = dialogWidth - this.ui.Sc(32f);
        Microsoft.Xna.Framework.Rectangle iconRect = new Microsoft.Xna.Framework.Rectangle(left, dialog.Y + this.ui.Sc(52f), this.ui.Sc(44f), this.ui.Sc(44f));
        this.ui.RoundRect(iconRect, UiRenderer.Steel(70), this.ui.Sc(6f));
        this.DrawSlot(iconRect, item);
        this.ui.DrawText(item.Name, new Microsoft.Xna.Framework.Vector2((float) (iconRect.Right + this.ui.Sc(10f)), (float) (iconRect.Y + this.ui.Sc(12f))), 15f, Microsoft.Xna.Framework.Color.White);
        this.ui.DrawWrappedText(item.Locked ? Localize("잠금을 풀면 다시 재료로 쓰거나 교환·좌판·판매하거나 바닥에 놓을 수 있어요.") : Localize("잠근 아이템은 재료로 쓰거나 교환·좌판·판매하거나 바닥에 놓을 수 없어요.\n입거나 쓰는 건 그대로 돼요."), new Microsoft.Xna.Framework.Rectangle(left, iconRect.Bottom + this.ui.Sc(10f), innerWidth, this.ui.Sc(48f)), 12f, new Microsoft.Xna.Framework.Color(190, 202, 218));
        int buttonHeight = this.ui.Sc(42f);
        int buttonY = dialog.Bottom - buttonHeight - this.ui.Sc(14f);
        int buttonWidth = (innerWidth - this.ui.Sc(10f)) / 2;
        if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
            this.activeDialogId = 0L;
        Microsoft.Xna.Framework.Rectangle confirmRect = new Microsoft.Xna.Framework.Rectangle(left + buttonWidth + this.ui.Sc(10f), buttonY, buttonWidth, buttonHeight);
        // Locking uses the primary button style and unlocking the plain one. The title and
        // explanation also follow the current Locked state.
        bool confirmed = item.Locked ? this.ui.Button(confirmRect, Localize("잠금 풀기"), 15f) : this.ui.PrimaryButton(confirmRect, Localize("잠그기"), 15f);
        if (!confirmed) return;
        // Sends the opposite of the current state and closes the dialog without waiting for a
        // reply.
        this.SetItemLockState(item.Id, !item.Locked);
        this.activeDialogId = 0L;
    }

    /// <summary>
    /// Draws a small gold padlock in the area's top-left corner. The body is the larger of Sc(9)
    /// and a quarter of the area width, 3/4 as tall. The shackle is 3/5 of the body width and 2/3
    /// of its height, built from two side strokes and a top bar. Example at unit scale: a 48 wide
    /// area gives a 12x9 body and a 7x6 shackle.
    /// </summary>
    private void DrawBadge(Microsoft.Xna.Framework.Rectangle area)
    {
        int bodyWidth = Math.Max(this.ui.Sc(9f), area.Width / 4);
        int bodyHeight = Math.Max(this.ui.Sc(7f), bodyWidth * 3 / 4);
        int bodyX = area.X + this.ui.Sc(3f);
        int bodyY = area.Y + this.ui.Sc(3f) + bodyHeight * 2 / 3;
        int stroke = Math.Max(1, this.ui.Sc(2f));
        Microsoft.Xna.Framework.Color gold = new Microsoft.Xna.Framework.Color(byte.MaxValue, (byte) 206, (byte) 84);
        Microsoft.Xna.Framework.Color outline = new Microsoft.Xna.Framework.Color((byte) 20, (byte) 16, (byte) 8, (byte) 220);
        int shackleWidth = bodyWidth * 3 / 5;
        int shackleX = bodyX + (bodyWidth - shackleWidth) / 2;
        int shackleHeight = bodyHeight * 2 / 3;
        // Dark outlines, 1 px larger on each side, are drawn before the gold so they show as
        // borders around it.
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(shackleX - 1, bodyY - shackleHeight - 1, shackleWidth + 2, shackleHeight + 2), outline, this.ui.Sc(3f));
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(bodyX - 1, bodyY - 1, bodyWidth + 2, bodyHeight + 2), outline, this.ui.Sc(2f));
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(shackleX, bodyY - shackleHeight, stroke, shackleHeight + 1), gold, 0);
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(shackleX + shackleWidth - stroke, bodyY - shackleHeight, stroke, shackleHeight + 1), gold, 0);
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(shackleX, bodyY - shackleHeight, shackleWidth, stroke), gold, 0);
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(bodyX, bodyY, bodyWidth, bodyHeight), gold, this.ui.Sc(2f));
        // Dark vertical bar in the body's middle third as the keyhole.
        this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(bodyX + bodyWidth / 2 - Math.Max(1, stroke / 2), bodyY + bodyHeight / 3, Math.Max(1, stroke), bodyHeight / 3 + 1), outline, 0);
    }

    /// <summary>
    /// The slot array is only rebuilt when the inventory Revision changes. Items are indexed by
    /// Slot.
    /// </summary>
    private void RebuildSlotIndex()
    {
        if (this.slotVersion == this.inventory.Revision) return;
        this.slotVersion = this.inventory.Revision;
        Array.Clear((Array) this.slots, 0, this.slots.Length);
        foreach (Item item in this.inventory.Items)
        {
            // The unsigned compare rejects negative slots as well as slots past the end. If two
            // items share a slot, the later one wins.
            if ((uint) item.Slot < (uint) this.slots.Length)
                this.slots[item.Slot] = item;
        }
    }

    /// <summary>
    /// Maps a screen point to a grid cell index, or -1. This only works in LowerB mode with a
    /// positive cell size. Negative local coordinates are rejected first, because integer division
    /// would round them into column or row 0.
    /// </summary>
    private int GetCellIndexAt(float x, float y)
    {
        if (this.currentMode != InputState.LowerB || this.cellSize2 <= 0) return -1;
        int localX = (int) x - this.gridOriginX;
        int localY = (int) y - this.gridOriginY;
        if (localX < 0 || localY < 0) return -1;
        // The pitch covers a cell plus its gap; points inside a gap miss. With cell 40 and gap 4:
        // x 90 is column 2, since 90 % 44 = 2 falls in the cell, but x 85 gives 85 % 44 = 41 ≥ 40,
        // a gap, so -1.
        int pitch = this.cellSize2 + this.cellGap;
        int column = localX / pitch;
        int row = localY / pitch;
        if (column >= this.gridColumns || localX % pitch >= this.cellSize2 || localY % pitch >= this.cellSize2) return -1;
        int index = row * this.gridColumns + column;
        // Indices at or past commandId are out of range and return -1.
        if (index >= this.commandId) return -1;
        return index;
    }

    /// <summary>
    /// The position is relative to the panel centered in the viewport, which is why each limit
    /// subtracts the centering offset. The margin is applied on every side. On mobile, WindowBounds
    /// insets narrow the range; on desktop, only the top gets GetClassicOffset. Example: desktop,
    /// viewport 800, width 200, margin 12 gives X in -288..288.
    /// </summary>
    private static Microsoft.Xna.Framework.Vector2 ClampToViewport(
      Microsoft.Xna.Framework.Vector2 position,
      int width,
      int height,
      Microsoft.Xna.Framework.Graphics.Viewport viewport,
      int margin = 12)
    {
        float centerOffsetX = (viewport.Width - width) / 2f;
        float centerOffsetY = (viewport.Height - height) / 2f;
        float minX = (float) margin + (IsMobilePlatform() ? WindowBounds.Right : 0.0f) - centerOffsetX;
        float maxX = (float) (viewport.Width - width - margin) - (IsMobilePlatform() ? WindowBounds.Bottom : 0.0f) - centerOffsetX;
        float minY = (float) margin + (IsMobilePlatform() ? WindowBounds.Left : GetClassicOffset()) - centerOffsetY;
        float maxY = (float) (viewport.Height - height - margin) - (IsMobilePlatform() ? WindowBounds.Top : 0.0f) - centerOffsetY;
        // Using the larger of min and max lets a panel wider or taller than the viewport pin to
        // the minimum edge instead of throwing in Clamp.
        position.X = Math.Clamp(position.X, minX, MathF.Max(minX, maxX));
        position.Y = Math.Clamp(position.Y, minY, MathF.Max(minY, maxY));
        return position;
    }

    /// <summary>
    /// Shown for as long as heldItem is set. Cancel clears it; the confirm button hands off to
    /// ConfirmPlacement, which re-checks heldItem in case cancel fired in the same frame.
    /// </summary>
    private void DrawPlacementDialog(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        Item item = this.heldItem;
        if (item == null) return;
        this.ui.DimScreen(viewport, (byte) 120);
        int dialogWidth = this.ui.Sc(320f);
        int dialogHeight = this.ui.Sc(180f);
        Microsoft.Xna.Framework.Rectangle dialog = new Microsoft.Xna.Framework.Rectangle((viewport.Width - dialogWidth) / 2, (viewport.Height - dialogHeight) / 2, dialogWidth, dialogHeight);
        this.ui.DrawPanel(dialog);
        this.ui.DrawTextCentered(Localize("맵에 놓기"), new Microsoft.Xna.Framework.Rectangle(dialog.X, dialog.Y + this.ui.Sc(16f), dialog.Width, this.ui.Sc(28f)), 18f, UiRenderer.TitleColor);
        this.ui.DrawTextCentered(LocalizeFormat("'{0}'을(를) 맵에 놓으시겠습니까?", new object[] { item.Name }), new Microsoft.Xna.Framework.Rectangle(dialog.X, dialog.Y + this.ui.Sc(60f), dialog.Width, this.ui.Sc(26f)), 15f, Microsoft.Xna.Framework.Color.White);
        int left = dialog.X + this.ui.Sc(16f);
        int innerWidth = dialog.Width - this.ui.Sc(32f);
        int buttonHeight = this.ui.Sc(46f);
        int buttonWidth = (innerWidth - this.ui.Sc(10f)) / 2;
        int buttonY = dialog.Bottom - buttonHeight - this.ui.Sc(14f);
        if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
            this.heldItem = (Item) null;
        if (!this.ui.Button(new Microsoft.Xna.Framework.Rectangle(left + buttonWidth + this.ui.Sc(10f), buttonY, buttonWidth, buttonHeight), Localize("놓기"), 15f))
            return;
        this.ConfirmPlacement();
    }

    private void ConfirmPlacement()
    {
        Item item = this.heldItem;
        if (item == null) return;
        // The pending column and row were stored by TryBeginPlacement. heldItem is cleared right
        // after sending, without waiting for the result.
        this.PlaceItemOnMap(item, this.pendingPlaceIndex, this.pendingPlaceCell);
        this.heldItem = (Item) null;
    }

    // Drops the bag item on map cell (column, row) through the session's container move ("map").
    private void PlaceItemOnMap(Item item, int column, int row) => this.gameSession?.SendInventoryMove(item.Id, "map", column, row);

    /// <summary>
    /// Returns true only when the item was stored and now waits for the confirm dialog. A locked
    /// item shows a notice and returns false. With "confirmItemDrop" off, the item is sent at once
    /// and the call also returns false.
    /// </summary>
    private bool TryBeginPlacement(Item item, int column, int row)
    {
        if (item.Locked)
        {
            this.ShowNotification(Localize("잠근 아이템이에요 — 아이템창에서 잠금을 풀면 쓸 수 있어요"), (string) null);
            return false;
        }
        if (!this.IsFeatureEnabled("confirmItemDrop"))
        {
            this.PlaceItemOnMap(item, column, row);
            return false;
        }
        this.heldItem = item;
        this.pendingPlaceIndex = column;
        this.pendingPlaceCell = row;
        return true;
    }

    /// <summary>
    /// Returns true at once if already in LowerB mode. Otherwise it asks ReadPanelValue to switch
    /// and reports whether that worked.
    /// </summary>
    private bool TryEnterDragMode()
    {
        if (this.currentMode == InputState.LowerB) return true;
        bool entered = false;
        this.ReadPanelValue(InputState.LowerB, ref entered);
        return entered;
    }

    /// <summary>
    /// Shift flips the default set by "bulkMoveDefault". Flag off: bulk only while Shift is held.
    /// Flag on: bulk unless Shift is held. Mobile reads no keyboard, so the result is the flag
    /// alone.
    /// </summary>
    private bool IsBulkModifierHeld()
    {
        bool shiftHeld = false;
        if (!IsMobilePlatform())
        {
            KeyboardState keyboard = Microsoft.Xna.Framework.Input.Keyboard.GetState();
            shiftHeld = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift) || keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightShift);
        }
        if (!this.IsFeatureEnabled("bulkMoveDefault")) return shiftHeld;
        return !shiftHeld;
    }

    private bool HandleCellClick(Microsoft.Xna.Framework.Vector2 point)
    {
        // While a placement waits for confirmation, further cell clicks are swallowed.
        if (this.heldItem != null)
            return true;
        this.RebuildSlotIndex();
        // When the slot index was rebuilt, the round-robin hint starts over from slot 0.
        if (this.slotVersion != this.lastSlotVersion)
        {
            this.lastSlotVersion = this.slotVersion;
            this.nextSlotHint = 0;
        }
        // Searches from the hint and wraps to 0, so repeated clicks place successive placeable
        // items in turn.
        int slot = this.FindNextPlaceableSlot(this.nextSlotHint);
        if (slot < 0)
            slot = this.FindNextPlaceableSlot(0);
        Item item;
        if (slot < 0 || (item = this.slots[slot]) == null)
            return false;
        // The point is divided into 32-unit cells; (100, 70) becomes column 3, row 2.
        int column = (int) (point.X / 32f);
        int row = (int) (point.Y / 32f);
        // A blocked or occupied cell shows a notice but still counts as handled. The hint is not
        // advanced, so the same item is tried next time.
        if (!this.CanPlaceAt(column, row) || this.IsTileOccupied(column, row, (ItemRenderer.RenderedItem) null))
        {
            this.ShowNotification(Localize("그 위치에는 놓을 수 없습니다."), (string) null);
            return true;
        }
        this.nextSlotHint = slot + 1;
        if (this.TryBeginPlacement(item, column, row))
            this.ResetInputFlags();
        return true;
    }

    /// <summary>
    /// Linear scan from max(0, start) for the first non-empty slot that CanPlaceItem accepts; -1 if
    /// none.
    /// </summary>
    private int FindNextPlaceableSlot(int start)
    {
        for (int index = Math.Max(0, start); index < this.slots.Length; ++index)
        {
            Item item = this.slots[index];
            if (item != null && this.CanPlaceItem(item))
                return index;
        }
        return -1;
    }

    private bool CanPlaceItem(Item item)
    {
        // Worn outfits, items already in the container, tracked materials, locked items and items
        // stored anywhere but the inventory are all rejected.
        return !IsWornOutfit(item) && !this.ContainsItem(item.Id) && !this.IsMaterialTracked(item.Id) && !item.Locked && (string.IsNullOrEmpty(item.Location) || item.Location == "inventory");
    }

    private Item FindSelectedItem()
    {
        // An id of 0 means nothing is selected.
        if (this.selectedItemId2 == 0L) return (Item) null;
        foreach (Item item in this.inventory.Items)
        {
            if (item.Id == this.selectedItemId2)
                return item;
        }
        return (Item) null;
    }

    /// <summary>
    /// Returns the lowest free bag slot or -1. The cap is clamped to 1..60 here, independent of the
    /// length of `slots`. Only items whose Location is "inventory" or empty take a slot. With cap 5
    /// and items in 0, 1 and 3, the result is 2.
    /// </summary>
    private int FindFreeSlot2()
    {
        int slotCount = Math.Clamp(this.inventory.Cap, 1, 60);
        bool[] used = new bool[slotCount];
        foreach (Item item in this.inventory.Items)
        {
            if ((item.Location == "inventory" || string.IsNullOrEmpty(item.Location)) && (uint) item.Slot < (uint) slotCount)
                used[item.Slot] = true;
        }
        for (int index = 0; index < slotCount; ++index)
        {
            if (!used[index])
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Turns a server error code into a localized message. Any code not listed, including null,
    /// gets the generic move-failure text.
    /// </summary>
    private static string GetErrorMessage(string code)
    {
        switch (code)
        {
            case "no_item":
                return MainGame.Localize("아이템을 찾을 수 없습니다.");
            case "locked":
                return MainGame.Localize("잠근 아이템이에요 — 아이템창에서 잠금을 풀면 쓸 수 있어요");
            case "bound":
                return MainGame.Localize("귀속 아이템은 내 방 바닥에만 놓을 수 있고, 주인만 주울 수 있어요");
            case "not_owner":
                return MainGame.Localize("내가 놓은 아이템만 회수할 수 있습니다.");
            case "not_placeable":
                return MainGame.Localize("맵에 놓을 수 없는 아이템입니다.");
            case "bad_cell":
                return MainGame.Localize("그 위치에는 놓을 수 없습니다.");
            case "full":
                return MainGame.Localize("칸이 가득 찼습니다.");
            case "occupied":
                return MainGame.Localize("그 자리에 이미 아이템이 있습니다.");
            case "bad_slot":
                return MainGame.Localize("잘못된 슬롯입니다.");
            case "guest":
                return MainGame.Localize("게스트는 창고를 사용할 수 없습니다.");
            case "unsupported":
                return MainGame.Localize("지원하지 않는 동작입니다.");
            case "no_shop":
                return MainGame.Localize("상점이 닫혀 있습니다.");
            case "stock":
                return MainGame.Localize("재고가 없습니다.");
            case "bn":
                return MainGame.Localize("BN이 부족합니다.");
            case "cash":
                return MainGame.Localize("다이아가 부족합니다.");
            case "cash_closed":
                return MainGame.Localize("다이아 상품 구매는 아직 준비 중입니다.");
            case "lottery_wait":
                return MainGame.Localize("복권은 1분에 한 장만 살 수 있어요.");
            case "account":
                return MainGame.Localize("다이아 구매는 계정 등록 후 이용할 수 있습니다.");
            case "db":
                return MainGame.Localize("구매에 실패했습니다. 잠시 후 다시 시도해주세요.");
            default:
                return MainGame.Localize("아이템을 옮기지 못했습니다.");
        }
    }

    private void DrawQuantityDialog(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        Item dragged = this.draggedItem;
        if (dragged == null)
            return;
        Item current = (Item) null;
        foreach (Item candidate in this.inventory.Items)
        {
            if (candidate.Id == dragged.Id)
            {
                current = candidate;
                break;
            }
        }
        // The dragged item is re-read from the live inventory. The dialog closes if the item is
        // gone or is down to fewer than 2, since there is nothing to split.
        if (current == null || current.Quantity < 2)
        {
            this.ResetQuantityState();
        }
        else
        {
            Item item = current;
            // The target is whatever sits in quantitySlot. Dropping onto the item's own slot
            // counts as no target.
            Item target = (uint) this.quantitySlot < (uint) this.slots.Length ? this.slots[this.quantitySlot] : (Item) null;
            if (target != null && target == item)
                target = (Item) null;
            // When both items have the same non-zero DefId and the target stacks, the limit is the
            // target's free room. Dragging 10 onto 95/99 allows 4; a full 99/99 target gives 0 and
            // the dialog closes.
            int limit = target != null && item.DefId != 0 && target.DefId == item.DefId && target.MaxStack > 1 ? Math.Min(item.Quantity, target.MaxStack - target.Quantity) : item.Quantity;
            if (limit < 1)
            {
                this.ResetQuantityState();
            }
            else
            {
                this.maxQuantity = limit;
                this.isMerge = target != null && item.DefId != 0 && target.DefId == item.DefId && target.MaxStack > 1;
                // While the text field is open, the typed text is parsed every frame so the clamp
                // below sees it.
                if (this.isQuantityOpen)
                    this.ParseQuantityInput();
                this.messageKind = Math.Clamp(this.messageKind, 1, limit);
                // Without a merge, choosing the whole stack moves it instead of splitting it, and
                // the confirm label says so.
                bool moveAll = !this.isMerge && this.messageKind >= item.Quantity;
                string confirmLabel = this.isMerge ? Localize("합치기") : (moveAll ? Localize("이동") : Localize("나누기"));
                this.ui.DimScreen(viewport, (byte) 130);
                int dialogWidth = this.ui.Sc(300f);
                int dialogHeight = this.ui.Sc(230f);
                Microsoft.Xna.Framework.Rectangle dialog = new Microsoft.Xna.Framework.Rectangle((viewport.Width - dialogWidth) / 2, (viewport.Height - dialogHeight) / 2, dialogWidth, dialogHeight);
                this.ui.DrawPanel(dialog);
                this.ui.DrawTextCentered(this.isMerge ? Localize("합치기 수량") : Localize("수량 선택"), new Microsoft.Xna.Framework.Rectangle(dialog.X, dialog.Y + this.ui.Sc(14f), dialog.Width, this.ui.Sc(28f)), 18f, UiRenderer.TitleColor);
                this.ui.DrawTextCentered(LocalizeFormat("'{0}'  ·  총 {1}개", new object[] { item.Name, (object) item.Quantity }), new Microsoft.Xna.Framework.Rectangle(dialog.X, dialog.Y + this.ui.Sc(48f), dialog.Width, this.ui.Sc(24f)), 14f, new Microsoft.Xna.Framework.Color(200, 214, 232));
                int rowY = dialog.Y + this.ui.Sc(90f);
                int rowHeight = this.ui.Sc(40f);
                int left = dialog.X + this.ui.Sc(20f);
                int innerWidth = dialog.Width - this.ui.Sc(40f);
                int arrowWidth = this.ui.Sc(44f);
                // The arrow, half and all buttons first commit any open text edit, so the step
                // starts from the typed value.
                if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(left, rowY, arrowWidth, rowHeight), "‹", 15f))
                {
                    this.CloseQuantityIfOpen();
                    this.messageKind = Math.Max(1, this.messageKind - 1);
                }
                if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(dialog.Right - this.ui.Sc(20f) - arrowWidth, rowY, arrowWidth, rowHeight), "›", 15f))
                {
                    this.CloseQuantityIfOpen();
                    this.messageKind = Math.Min(limit, this.messageKind + 1);
                }
                Microsoft.Xna.Framework.Rectangle inputRect = new Microsoft.Xna.Framework.Rectangle(left + arrowWidth + this.ui.Sc(6f), rowY, innerWidth - (arrowWidth + this.ui.Sc(6f)) * 2, rowHeight);
                // A one-shot request to focus the field. On desktop it opens the text edit and
                // sets confirmVisible, so the first digit typed replaces the prefilled number.
                if (this.pendingFocusReset)
                {
                    this.pendingFocusReset = false;
                    if (!IsMobilePlatform())
                    {
                        this.OpenQuantityDialog(limit, inputRect);
                        this.confirmVisible = true;
                    }
                }
                bool hovered = UiRenderer.Contains(inputRect, this.pointerPosition);
                if (hovered)
                    this.ui.WantsHandCursor = true;
                this.ui.RoundRect(inputRect, this.isQuantityOpen ? UiRenderer.Cyan(120) : hovered ? UiRenderer.Steel(94) : UiRenderer.Ink(180), this.ui.Sc(6f));
                this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(inputRect.X + this.ui.Sc(1f), inputRect.Y + this.ui.Sc(1f), inputRect.Width - this.ui.Sc(2f), inputRect.Height - this.ui.Sc(2f)), UiRenderer.Ink(this.isQuantityOpen ? 198 : 172), Math.Max(1, this.ui.Sc(5f)));
                // With the text field open and UI input enabled, the rectangle is handed to
                // SetPendingRequest for text entry. Otherwise the value, or the draft plus a
                // caret, is drawn with the limit.
                if (this.isQuantityOpen && this.IsUiEnabled())
                {
                    this.SetPendingRequest((float) (inputRect.X + this.ui.Sc(10f)), (float) inputRect.Y, (float) (inputRect.Width - this.ui.Sc(20f)), (float) inputRect.Height, 20f * this.ui.TextScale(), false);
                }
                else
                {
                    string str = this.isQuantityOpen ? (this.nameInput.Length > 0 ? this.nameInput : "") + "|" : this.messageKind.ToString();
                    this.ui.DrawTextCentered(str + " / " + limit, new Microsoft.Xna.Framework.Rectangle(inputRect.X, inputRect.Y + this.ui.Sc(8f), inputRect.Width, this.ui.Sc(24f)), 20f, Microsoft.Xna.Framework.Color.White);
                }
                // Clicking the box opens editing. clickPending is cleared so the same click isn't
                // used again later in the frame.
                if (hovered && this.clickPending && !this.ui.IsPointerConsumed())
                {
                    this.OpenQuantityDialog(limit, inputRect);
                    this.clickPending = false;
                }
                int presetY = rowY + rowHeight + this.ui.Sc(10f);
                int presetHeight = this.ui.Sc(30f);
                int presetWidth = (innerWidth - this.ui.Sc(10f)) / 2;
                if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(left, presetY, presetWidth, presetHeight), Localize("절반"), 15f))
                {
                    this.CloseQuantityIfOpen();
                    // Half rounds down but never below 1; limit 7 gives 3 and limit 1 gives 1.
                    this.messageKind = Math.Max(1, limit / 2);
                }
                if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(left + presetWidth + this.ui.Sc(10f), presetY, presetWidth, presetHeight), Localize("전부"), 15f))
                {
                    this.CloseQuantityIfOpen();
                    this.messageKind = limit;
                }
                int buttonY = dialog.Bottom - rowHeight - this.ui.Sc(14f);
                int buttonWidth = (innerWidth - this.ui.Sc(10f)) / 2;
                Microsoft.Xna.Framework.Rectangle cancelRect = new Microsoft.Xna.Framework.Rectangle(left, buttonY, buttonWidth, rowHeight);
                Microsoft.Xna.Framework.Rectangle confirmRect = new Microsoft.Xna.Framework.Rectangle(left + buttonWidth + this.ui.Sc(10f), buttonY, buttonWidth, rowHeight);
                if (this.ui.Button(cancelRect, Localize("취소"), 15f))
                    this.ResetQuantityState();
                // Cancel and confirm are both polled in one frame. ConfirmQuantity returns early
                // if cancel has already cleared draggedItem.
                if (!this.ui.Button(confirmRect, confirmLabel, 15f))
                    return;
                this.ConfirmQuantity();
            }
        }
    }

    /// <summary>
    /// Re-reads the live item, commits the typed count, and moves that many units into the chosen
    /// slot. The state is always reset afterwards, even when no slot was found.
    /// </summary>
    private void ConfirmQuantity()
    {
        Item item = this.draggedItem;
        if (item == null)
            return;
        foreach (Item candidate in this.inventory.Items)
        {
            if (candidate.Id == item.Id)
            {
                item = candidate;
                break;
            }
        }
        // Passing false commits the text but leaves the session open; ResetQuantityState closes it
        // at the end.
        this.CloseQuantityDialog(false);
        int slot = this.quantitySlot;
        // Without a merge, a negative or occupied target falls back to the first free slot. A
        // merge keeps the target slot.
        if (!this.isMerge && (slot < 0 || (uint) slot < (uint) this.slots.Length && (this.slots[slot] != null)))
            slot = this.FindFreeSlot2();
        if (slot >= 0)
        {
            // The server is sent 0 when the count covers the whole stack. The offline path passes
            // the actual count to TransferStack.
            int amount = this.messageKind >= item.Quantity ? 0 : this.messageKind;
            if (this.IsOnline())
                this.gameSession.MoveItem(item.Id, "inventory", slot, amount);
            else
                this.inventory.TransferStack(item.Id, slot, this.messageKind);
        }
        this.ResetQuantityState();
    }

    /// <summary>
    /// Clears other focus flags and minimizes the active session so only this field takes typing.
    /// It then clamps the count to 1..max and prefills the text with it. Finally it reports the
    /// field's rectangle through Clipboard.SetTextInputArea.
    /// </summary>
    private void OpenQuantityDialog(int max, Microsoft.Xna.Framework.Rectangle area)
    {
        if (this.isPaused)
            this.ClearInput();
        this.isInputFocused = this.hasDraft = this.isCameraLocked = this.bodyFocused = false;
        MainGame.ActiveSession?.Minimize();
        this.maxQuantity = Math.Max(1, max);
        this.messageKind = Math.Clamp(this.messageKind, 1, this.maxQuantity);
        this.nameInput = this.messageKind.ToString();
        this.isQuantityOpen = true;
        this.SendMessage(Placement.Custom);
        Clipboard.SetTextInputArea(area.X, area.Y, area.Width, area.Height);
    }

    /// <summary>
    /// Empty or non-numeric text leaves the current count unchanged. Parsing as long means a
    /// 9-digit draft can't overflow before the clamp to 1..maxQuantity. "0" becomes 1, and "999"
    /// with max 40 becomes 40.
    /// </summary>
    private void ParseQuantityInput()
    {
        if (this.nameInput.Length == 0) return;
        long value;
        if (!long.TryParse(this.nameInput, out value)) return;
        this.messageKind = (int) Math.Clamp(value, 1L, (long) this.maxQuantity);
    }

    private void SetQuantityText(string text)
    {
        // Keeps what ExtractDigits returns, cut to 9 characters, then parses it.
        this.nameInput = MainGame.ExtractDigits(text);
        if (this.nameInput.Length > 9)
            this.nameInput = this.nameInput.Substring(0, 9);
        this.ParseQuantityInput();
    }

    internal void AppendQuantityChar(char c)
    {
        // Right after the field opens, the first digit replaces the prefilled count instead of
        // being appended to it. A backspace there edits the prefilled text instead.
        if (this.confirmVisible)
        {
            this.confirmVisible = false;
            if (char.IsDigit(c))
                this.nameInput = "";
        }
        // Character 8 is backspace. Deleting down to empty keeps the previous count, because
        // ParseQuantityInput ignores empty text.
        if ((int) c == 8)
        {
            if (this.nameInput.Length > 0)
            {
                string text = this.nameInput;
                this.nameInput = text.Substring(0, text.Length - 1);
            }
        }
        else if (char.IsDigit(c) && this.nameInput.Length < 9)
        {
            ReadOnlySpan<char> span = (ReadOnlySpan<char>) this.nameInput;
            char ch = c;
            this.nameInput = string.Concat(span, new ReadOnlySpan<char>(in ch));
        }
        this.ParseQuantityInput();
    }

    /// <summary>
    /// Commits the draft: parses it, clamps it, and rewrites the text in canonical form, so "007"
    /// becomes "7". Does nothing if editing is not open.
    /// </summary>
    private void CloseQuantityDialog(bool closeSession = true)
    {
        if (!this.isQuantityOpen) return;
        this.ParseQuantityInput();
        this.messageKind = Math.Clamp(this.messageKind, 1, this.maxQuantity);
        this.nameInput = this.messageKind.ToString();
        this.isQuantityOpen = false;
        if (!closeSession) return;
        MainGame.ActiveSession?.Close();
    }

    /// <summary>
    /// Commits and closes editing, including the session, only when it is open; used by the preset
    /// buttons before changing the count.
    /// </summary>
    private void CloseQuantityIfOpen()
    {
        if (!this.isQuantityOpen) return;
        this.CloseQuantityDialog();
    }

    /// <summary>
    /// Closes the dialog and the session, and clears the dragged item, target slot and draft.
    /// messageKind and maxQuantity keep their values, so the next dialog starts from the last count
    /// after its own clamp.
    /// </summary>
    private void ResetQuantityState()
    {
        this.confirmVisible = false;
        this.draggedItem = (Item) null;
        this.quantitySlot = -1;
        this.isQuantityOpen = false;
        this.nameInput = "";
        MainGame.ActiveSession?.Close();
    }
}
