/*
 * Runs the inventory side of the game screen. This covers a split or merge quantity dialog, a
 * typed number entry, drag previews and slot icons built from textures or asset pieces, and
 * crafting capture state driven by server state messages. DrawSplitDialog recomputes the allowed
 * count every frame from currentStack and selectedSlotIndex, then hands buyQuantity to
 * CommitSplit. CommitSplit moves the item through the connection when online or through the
 * inventory when offline. The count editor shares countText, buyQuantity, maxCount and
 * isEditingCount across BeginCountEntry, HandleCharInput, ClampCountFromText and EndCountEntry,
 * and CloseSplitDialog resets them all. Floating gain texts remove their own expired entries.
 */
namespace Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;

public partial class MainGame {
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    /// <summary>
    /// Draws the dialog and reacts to its buttons in the same immediate-mode pass, so every value
    /// it shows is rebuilt from live state on each call.
    /// </summary>
    private void DrawSplitDialog(Viewport viewport) {
        Item stack = currentStack;
        if (stack == null) {
            return;
        }
        // The held reference may be stale, so the live item with the same Id is looked up each
        // frame. If it was removed or fell below two, there is nothing to split.
        Item current = null;
        foreach (Item item in inventory.GetItems()) {
            if (item.Id == stack.Id) {
                current = item;
                break;
            }
        }
        if (current == null || current.Count < 2) {
            CloseSplitDialog();
            return;
        }
        stack = current;
        // The unsigned cast folds the negative check into one comparison, so a slot index of -1
        // yields no target. A target that is the stack itself is dropped so an item never merges
        // into itself.
        Item target = (((uint)selectedSlotIndex < (uint)inventorySlots.Length) ? inventorySlots[selectedSlotIndex] : null);
        if (target != null && ReferenceEquals(target, stack)) {
            target = null;
        }
        // Merging needs a nonzero StackGroup shared by both items and a target that can stack.
        // Example: a stack of 10 onto a target holding 95 of 99 gives limit min(10, 4) = 4.
        // Without a merge target the limit is the whole count, 10.
        bool merging = target != null && stack.StackGroup != 0 && target.StackGroup == stack.StackGroup && target.MaxStack > 1;
        int limit = ((!merging) ? stack.Count : Math.Min(stack.Count, target.MaxStack - target.Count));
        // A full target leaves a limit of zero or less, so the dialog closes instead of offering
        // an empty range.
        if (limit < 1) {
            CloseSplitDialog();
            return;
        }
        // maxCount and isMerging are kept for the count editor and for CommitSplit, which reads
        // isMerging after this frame.
        maxCount = limit;
        isMerging = merging;
        // While typing, the text is re-clamped first, so a limit that shrank since the last frame
        // also caps the edited value. The limit is at least 1 here, so Math.Clamp gets a valid
        // range.
        if (isEditingCount) {
            ClampCountFromText();
        }
        buyQuantity = Math.Clamp(buyQuantity, 1, limit);
        // Taking the whole stack without a merge gets the move label instead of the split label.
        // The merge label takes priority over both.
        bool movingAll = !merging && buyQuantity >= stack.Count;
        string confirmLabel = (merging ? Localize("합치기") : (movingAll ? Localize("이동") : Localize("나누기")));
        ui.DrawDim(viewport, 130);
        int width = ui.Scale(300f);
        int height = ui.Scale(230f);
        Rectangle dialog = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawDialogBox(dialog);
        ui.DrawTextCentered(merging ? Localize("합치기 수량") : Localize("수량 선택"), new Rectangle(dialog.X, dialog.Y + ui.Scale(14f), dialog.Width, ui.Scale(28f)), 18f, UiRenderer.TitleColor);
        ui.DrawTextCentered(FormatLocalized("'{0}'  ·  총 {1}개", new object[] { stack.Name, stack.Count }), new Rectangle(dialog.X, dialog.Y + ui.Scale(48f), dialog.Width, ui.Scale(24f)), 14f, new Color(200, 214, 232));
        int rowY = dialog.Y + ui.Scale(90f);
        int rowHeight = ui.Scale(40f);
        int left = dialog.X + ui.Scale(20f);
        int innerWidth = dialog.Width - ui.Scale(40f);
        int arrowWidth = ui.Scale(44f);
        // Each arrow first ends any typing so the typed value is committed, then steps by one
        // within 1..limit.
        if (ui.Button(new Rectangle(left, rowY, arrowWidth, rowHeight), "‹", 15f)) {
            ApplyCountEntry();
            buyQuantity = Math.Max(1, buyQuantity - 1);
        }
        if (ui.Button(new Rectangle(dialog.Right - ui.Scale(20f) - arrowWidth, rowY, arrowWidth, rowHeight), "›", 15f)) {
            ApplyCountEntry();
            buyQuantity = Math.Min(limit, buyQuantity + 1);
        }
        Rectangle field = new Rectangle(left + arrowWidth + ui.Scale(6f), rowY, innerWidth - (arrowWidth + ui.Scale(6f)) * 2, rowHeight);
        // pendingAutoSplit opens number entry once, on the first frame. buyRequested makes the
        // next typed digit replace the prefilled text instead of appending to it. Mobile platforms
        // skip this.
        if (pendingAutoSplit) {
            pendingAutoSplit = false;
            if (!IsMobilePlatform()) {
                BeginCountEntry(limit, field);
                buyRequested = true;
            }
        }
        bool hovered = UiRenderer.Contains(field, pointerPosition);
        if (hovered) {
            ui.HandCursor = true;
        }
        ui.FillRounded(field, isEditingCount ? UiRenderer.AccentColor(120) : (hovered ? UiRenderer.HoverColor(94) : UiRenderer.FrameColor(180)), ui.Scale(6f));
        ui.FillRounded(new Rectangle(field.X + ui.Scale(1f), field.Y + ui.Scale(1f), field.Width - ui.Scale(2f), field.Height - ui.Scale(2f)), UiRenderer.FrameColor(isEditingCount ? 198 : 172), Math.Max(1, ui.Scale(5f)));
        // With text input enabled, the editing field is handed to SetPendingBox. Otherwise the
        // text is drawn here, with a trailing bar as the caret while editing.
        if (isEditingCount && IsEnabled()) {
            SetPendingBox(field.X + ui.Scale(10f), field.Y, field.Width - ui.Scale(20f), field.Height, 20f * ui.UiScale(), false);
        } else {
            string countLabel = (isEditingCount ? (((countText.Length > 0) ? countText : "") + "|") : buyQuantity.ToString());
            ui.DrawTextCentered($"{countLabel} / {limit}", new Rectangle(field.X, field.Y + ui.Scale(8f), field.Width, ui.Scale(24f)), 20f, Color.White);
        }
        // clickPending is cleared so the same click does not also reach other controls this frame.
        if (hovered && clickPending && !ui.IsInputBlocked()) {
            BeginCountEntry(limit, field);
            clickPending = false;
        }
        int quickY = rowY + rowHeight + ui.Scale(10f);
        int quickHeight = ui.Scale(30f);
        int quickWidth = (innerWidth - ui.Scale(10f)) / 2;
        // Integer division with a floor of 1: limit 7 gives 3, and limit 1 gives 1.
        if (ui.Button(new Rectangle(left, quickY, quickWidth, quickHeight), Localize("절반"), 15f)) {
            ApplyCountEntry();
            buyQuantity = Math.Max(1, limit / 2);
        }
        if (ui.Button(new Rectangle(left + quickWidth + ui.Scale(10f), quickY, quickWidth, quickHeight), Localize("전부"), 15f)) {
            ApplyCountEntry();
            buyQuantity = limit;
        }
        int buttonY = dialog.Bottom - rowHeight - ui.Scale(14f);
        int buttonWidth = (innerWidth - ui.Scale(10f)) / 2;
        if (ui.Button(new Rectangle(left, buttonY, buttonWidth, rowHeight), Localize("취소"), 15f)) {
            CloseSplitDialog();
        }
        if (ui.Button(new Rectangle(left + buttonWidth + ui.Scale(10f), buttonY, buttonWidth, rowHeight), confirmLabel, 15f)) {
            CommitSplit();
        }
    }

    /// <summary>
    /// Sends the chosen quantity for the live copy of the stack. If the stack is no longer in the
    /// inventory, the held reference is used as is.
    /// </summary>
    private void CommitSplit() {
        Item stack = currentStack;
        if (stack == null) {
            return;
        }
        foreach (Item item in inventory.GetItems()) {
            if (item.Id == stack.Id) {
                stack = item;
                break;
            }
        }
        // Finalizes the typed value before it is read below. It passes false because
        // CloseSplitDialog resumes the active panel at the end anyway.
        EndCountEntry(false);
        int slot = selectedSlotIndex;
        // When not merging, a missing or occupied target slot is replaced with one from
        // FindFreeSlot2. A negative result there means nothing is sent.
        if (!isMerging && (slot < 0 || ((uint)slot < (uint)inventorySlots.Length && inventorySlots[slot] != null))) {
            slot = FindFreeSlot2();
        }
        if (slot >= 0) {
            // Online, moving the whole stack sends 0 and a partial move sends the quantity: 10 of
            // 10 sends 0, while 4 of 10 sends 4. The offline call always gets buyQuantity.
            int consume = buyQuantity >= stack.Count ? 0 : buyQuantity;
            if (IsOnline()) {
                connection.MoveItem(stack.Id, "inventory", slot, consume);
            } else {
                inventory.MoveToSlot(stack.Id, slot, buyQuantity);
            }
        }
        CloseSplitDialog();
    }

    /// <summary>
    /// Switches the dialog into typed entry. It clears several screen flags, suspends the active
    /// panel, seeds countText from the clamped quantity and registers the field rectangle as the
    /// text area.
    /// </summary>
    private void BeginCountEntry(int max, Rectangle area) {
        if (isPendingClose) {
            ClearInput();
        }
        cameraFrozen = (hudHidden = (hasUnread = (isDialogOpen2 = false)));
        ActivePanel?.Suspend();
        // max is floored at 1 because Math.Clamp throws when its maximum is below its minimum.
        maxCount = Math.Max(1, max);
        buyQuantity = Math.Clamp(buyQuantity, 1, maxCount);
        countText = buyQuantity.ToString();
        isEditingCount = true;
        AppendToChatLog(PanelKind.NumberPad);
        ClipManager.SetTextArea(area.X, area.Y, area.Width, area.Height);
    }

    private void ClampCountFromText() {
        // Empty or unparsable text leaves buyQuantity unchanged. The clamp runs on the long before
        // narrowing, so the cast cannot overflow. Example: "0" becomes 1, and "500" with maxCount
        // 40 becomes 40.
        if (countText.Length != 0 && long.TryParse(countText, out var result)) {
            buyQuantity = (int)Math.Clamp(result, 1L, maxCount);
        }
    }

    private void SetCountText(string text) {
        // Passes the text through FilterDigits and keeps at most nine characters, the same cap
        // HandleCharInput uses.
        countText = FilterDigits(text);
        if (countText.Length > 9) {
            countText = countText.Substring(0, 9);
        }
        ClampCountFromText();
    }

    internal void HandleCharInput(char character) {
        // After an automatic open, the first digit replaces the prefilled value. A non-digit only
        // clears the flag and keeps the text.
        if (buyRequested) {
            buyRequested = false;
            if (char.IsDigit(character)) {
                countText = "";
            }
        }
        // Backspace drops the last character. Digits are appended up to nine characters, and any
        // other character is ignored.
        if (character == '\b') {
            if (countText.Length > 0) {
                countText = countText.Substring(0, countText.Length - 1);
            }
        } else if (char.IsDigit(character) && countText.Length < 9) {
            countText = countText + character;
        }
        // The quantity follows the text after every key. Emptied text keeps the last quantity.
        ClampCountFromText();
    }

    /// <summary>
    /// Leaves typed entry and rebuilds the text from the clamped quantity, so an empty or
    /// out-of-range entry ends up showing the value that is actually used.
    /// </summary>
    private void EndCountEntry(bool resume = true) {
        if (isEditingCount) {
            ClampCountFromText();
            buyQuantity = Math.Clamp(buyQuantity, 1, maxCount);
            countText = buyQuantity.ToString();
            isEditingCount = false;
            if (resume) {
                ActivePanel?.Resume();
            }
        }
    }

    private void ApplyCountEntry() {
        if (isEditingCount) {
            EndCountEntry();
        }
    }

    /// <summary>
    /// A null currentStack is what makes DrawSplitDialog and CommitSplit return early. The active
    /// panel is resumed even when no entry was in progress.
    /// </summary>
    private void CloseSplitDialog() {
        buyRequested = false;
        currentStack = null;
        selectedSlotIndex = -1;
        isEditingCount = false;
        countText = "";
        ActivePanel?.Resume();
    }

    /// <summary>
    /// Draws what is being dragged. World pieces are snapped to the tile under the pointer and
    /// shaded white when CanPlaceAt allows the tile, red otherwise. The fallback is a screen-space
    /// icon or colored square.
    /// </summary>
    private void DrawStackPreview(Viewport viewport, Matrix transform) {
        // Nothing shows until the drag has started or the pointer has moved at least 4 pixels from
        // where it was pressed.
        if (dragMode == DragMode.Idle || (!dragStarted && Vector2.Distance(pointerPosition, pressOrigin) < 4f)) {
            return;
        }
        if (dragMode == DragMode.Ready && IsWornItem(dragSource)) {
            return;
        }
        bool altSprite = false;
        Color color;
        string label;
        string assetKey;
        uint frame;
        (byte, byte, byte)? tint;
        if (dragMode == DragMode.Ready && dragSource != null) {
            Item item = dragSource;
            // Tint packs RGB in its low 24 bits, so 0x3366CC splits into 0x33, 0x66 and 0xCC. Any
            // higher bits are dropped by the byte casts.
            tint = (item.Tint.HasValue ? ((byte)(item.Tint.Value >> 16), (byte)(item.Tint.Value >> 8), (byte)item.Tint.Value) : null);
            color = (tint.HasValue ? new Color(tint.Value.Item1, tint.Value.Item2, tint.Value.Item3) : new Color(120, 140, 180));
            label = item.Name;
            assetKey = item.AssetKey;
            frame = (uint)item.Frame;
            altSprite = item.UseAltSprite;
        } else if (dragMode == DragMode.Loading && dragItem != null) {
            AssetHost.WorldObject worldObject = dragItem;
            tint = worldObject.Tint;
            color = (tint.HasValue ? new Color(tint.Value.Item1, tint.Value.Item2, tint.Value.Item3) : new Color(120, 140, 180));
            label = worldObject.Label;
            assetKey = "";
            frame = 0u;
        } else {
            return;
        }
        // Over blockedArea on the grid screen, the world preview is skipped and the code falls
        // through to the pointer icon.
        if (!(screen == ScreenState.Grid && UiRenderer.Contains(blockedArea, pointerPosition))) {
            Vector2 world = scaler.ScreenToWorld(pointerPosition, viewport, GetCameraMatrix());
            // Tiles are 32 world units wide. The int cast truncates toward zero, so negative
            // coordinates round toward zero rather than down.
            int tileX = (int)(world.X / 32f);
            int tileY = (int)(world.Y / 32f);
            List<AssetPiece> pieces = ((dragMode == DragMode.Loading && dragItem != null) ? assetHost.GetPieces(dragItem, animationTick) : ((assetKey.Length > 0) ? assetHost.GetPieces(assetKey, frame, tint, animationTick, altSprite) : null));
            if (pieces != null && pieces.Count > 0) {
                float zoom = scaler.GetZoom(viewport);
                int baseOffset = AssetHost.GetBaseOffset(tileX, assetKey);
                Color pieceColor = (CanPlaceAt(tileX, tileY) ? (Color.White * 0.6f) : (new Color(255, 80, 70) * 0.55f));
                foreach (AssetPiece piece in pieces) {
                    // Only the position goes through the matrix, so piece sizes are multiplied by
                    // zoom separately.
                    Vector2 position = Vector2.Transform(new Vector2(tileX * 32 + piece.OffsetX, tileY * 32 + baseOffset + piece.OffsetY), transform);
                    spriteBatch.Draw(piece.Texture, new Rectangle((int)position.X, (int)position.Y, (int)((float)piece.Width() * zoom), (int)((float)piece.Height() * zoom)), piece.Source, pieceColor);
                }
                if (dragMode == DragMode.Loading && dragItem != null && !string.IsNullOrEmpty(label)) {
                    float labelX = tileX * 32;
                    float labelY;
                    // A nonzero LabelOffset is measured down from the object height. Otherwise the
                    // label sits at the topmost piece offset.
                    if (dragItem.LabelOffset != 0) {
                        labelY = tileY * 32 + baseOffset + AssetHost.GetObjectHeight(dragItem.Kind) - dragItem.LabelOffset;
                    } else {
                        int top = int.MaxValue;
                        foreach (AssetPiece piece in pieces) {
                            if (piece.OffsetY < top) {
                                top = piece.OffsetY;
                            }
                        }
                        labelY = tileY * 32 + baseOffset + top;
                    }
                    DrawLabel(label, labelX, labelY, transform, zoom);
                }
                // Returning here keeps the fallback icon from also being drawn under the pointer.
                return;
            }
        }
        int size = ui.Scale(40f);
        Texture2D texture = ((dragMode == DragMode.Ready && dragSource != null) ? imageCache?.GetTexture(dragSource.AssetKey, dragSource.IconIndex, dragSource.UseAltSprite) : null);
        if (texture != null) {
            // Fitting keeps the aspect ratio: an 80x40 texture in a 40 pixel box scales by 0.5 to
            // 40x20, centered on the pointer.
            float fit = Math.Min((float)size / (float)texture.Width, (float)size / (float)texture.Height);
            int iconWidth = (int)((float)texture.Width * fit);
            int iconHeight = (int)((float)texture.Height * fit);
            Color tintColor = (tint.HasValue ? new Color(tint.Value.Item1, tint.Value.Item2, tint.Value.Item3) : Color.White);
            spriteBatch.Draw(texture, new Rectangle((int)pointerPosition.X - iconWidth / 2, (int)pointerPosition.Y - iconHeight / 2, iconWidth, iconHeight), tintColor * 0.9f);
        } else {
            Rectangle rectangle = new Rectangle((int)pointerPosition.X - size / 2, (int)pointerPosition.Y - size / 2, size, size);
            ui.FillRounded(rectangle, UiRenderer.HoverColor(200), ui.Scale(6f));
            ui.FillRounded(new Rectangle(rectangle.X + ui.Scale(3f), rectangle.Y + ui.Scale(3f), rectangle.Width - ui.Scale(6f), rectangle.Height - ui.Scale(6f)), color, ui.Scale(4f));
        }
    }

    private void DrawStackItem(Rectangle bounds, Item item) {
        DrawItemIcon(bounds, item);
        // The count badge is drawn only for items with ShowsCount.
        if (item.ShowsCount) {
            DrawCountBadge(bounds);
        }
    }

    /// <summary>
    /// Tries three sources in turn: a cached texture, then composed asset pieces, then a rounded
    /// square in the item tint or a default blue-gray.
    /// </summary>
    private void DrawItemIcon(Rectangle bounds, Item item) {
        (byte, byte, byte)? tint = (item.Tint.HasValue ? ((byte)(item.Tint.Value >> 16), (byte)(item.Tint.Value >> 8), (byte)item.Tint.Value) : null);
        Texture2D texture = imageCache?.GetTexture(item.AssetKey, item.IconIndex, item.UseAltSprite);
        if (texture != null) {
            float padding = ui.Scale(4f);
            float available = (float)bounds.Width - padding * 2f;
            Point size = imageCache.GetSize(texture);
            float fit = Math.Min(available / (float)size.X, available / (float)size.Y);
            // Scaling is capped at 3: a 16 pixel icon in a 64 pixel slot with padding 4 would fit
            // 56/16 = 3.5, but is held at 3 and drawn 48 pixels wide.
            if (fit > 3f) {
                fit = 3f;
            }
            int iconWidth = (int)((float)size.X * fit);
            int iconHeight = (int)((float)size.Y * fit);
            Color color = (tint.HasValue ? new Color(tint.Value.Item1, tint.Value.Item2, tint.Value.Item3) : Color.White);
            spriteBatch.Draw(texture, new Rectangle(bounds.X + (bounds.Width - iconWidth) / 2, bounds.Y + (bounds.Height - iconHeight) / 2, iconWidth, iconHeight), color);
            return;
        }
        List<AssetPiece> pieces = ((item.AssetKey.Length > 0) ? assetHost?.GetPieces(item.AssetKey, (uint)item.Frame, tint, animationTick, item.UseAltSprite) : null);
        if (pieces != null && pieces.Count > 0) {
            // The bounding box of all pieces is gathered so the composed sprite can be scaled and
            // centered as one unit.
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            foreach (AssetPiece piece in pieces) {
                if (piece.OffsetX < minX) {
                    minX = piece.OffsetX;
                }
                if (piece.OffsetY < minY) {
                    minY = piece.OffsetY;
                }
                if (piece.OffsetX + piece.Width() > maxX) {
                    maxX = piece.OffsetX + piece.Width();
                }
                if (piece.OffsetY + piece.Height() > maxY) {
                    maxY = piece.OffsetY + piece.Height();
                }
            }
            int spanX = maxX - minX;
            int spanY = maxY - minY;
            // A zero-size box would divide by zero, so it falls through to the colored square.
            if (spanX > 0 && spanY > 0) {
                float padding = ui.Scale(4f);
                float available = (float)bounds.Width - padding * 2f;
                float fit = Math.Min(available / (float)spanX, available / (float)spanY);
                if (fit > 3f) {
                    fit = 3f;
                }
                // Subtracting minX times fit moves pieces with negative offsets inside the
                // centered box.
                float originX = (float)bounds.X + ((float)bounds.Width - (float)spanX * fit) / 2f - (float)minX * fit;
                float originY = (float)bounds.Y + ((float)bounds.Height - (float)spanY * fit) / 2f - (float)minY * fit;
                foreach (AssetPiece piece in pieces) {
                    // Pieces are drawn in white because the tint was already passed to GetPieces.
                    spriteBatch.Draw(piece.Texture, new Rectangle((int)(originX + (float)piece.OffsetX * fit), (int)(originY + (float)piece.OffsetY * fit), (int)((float)piece.Width() * fit), (int)((float)piece.Height() * fit)), piece.Source, Color.White);
                }
                return;
            }
        }
        uint? rawTint = item.Tint;
        Color fallback = (rawTint.HasValue ? new Color((byte)(rawTint.GetValueOrDefault() >> 16), (byte)(rawTint.GetValueOrDefault() >> 8), (byte)rawTint.GetValueOrDefault()) : new Color(120, 140, 180));
        int inset = ui.Scale(3f);
        ui.FillRounded(new Rectangle(bounds.X + inset, bounds.Y + inset, bounds.Width - inset * 2, bounds.Height - inset * 2), fallback, ui.Scale(4f));
    }

    /// <summary>
    /// Calls Localize on each fixed label and discards the results.
    /// </summary>
    private static void WarmUpLabels() {
        Localize("주스리");
        Localize("자브리");
        Localize("캐리");
        Localize("의장이");
        Localize("식장이");
        Localize("주장이");
        Localize("거래사");
    }

    private void FlushCapturedIds() {
        // Resets the sync time and chance label every time. The ids are sent with the cooking flag
        // only when there is at least one, and a null connection skips the send.
        lastSyncTime = -1.0;
        chanceLabel = "";
        if (capturedIds.Count > 0) {
            connection?.SendCapturedIds(capturedIds, cooking);
        }
    }

    /// <summary>
    /// Starts a capture with an empty id list and switches to the Working screen.
    /// </summary>
    private void BeginCapture() {
        cooking = true;
        crafting = true;
        capturedIds.Clear();
        lastSyncTime = -1.0;
        chanceLabel = "";
        screen = ScreenState.Working;
    }

    private void EndCapture() {
        // Ends only while cooking and with no pending requests. The screen returns to Idle only if
        // it is still Working, so a screen changed in the meantime is kept.
        if (cooking && pendingRequests == 0) {
            cooking = false;
            crafting = false;
            capturedIds.Clear();
            if (screen == ScreenState.Working) {
                screen = ScreenState.Idle;
            }
        }
    }

    private void HandleStateMessage(JsonElement message) {
        // A missing or null state becomes empty, matches no case and is ignored.
        string state = (message.TryGetProperty("state", out var stateValue) ? (stateValue.GetString() ?? "") : "");
        switch (state) {
        case "start":
            // Missing fields fall back: job to the current jobId, mats to the captured id count,
            // and the other three to 0.
            StartTask(message.TryGetProperty("job", out var job) ? job.GetInt32() : jobId, message.TryGetProperty("mats", out var mats) ? mats.GetInt32() : capturedIds.Count, message.TryGetProperty("sp", out var sp) ? sp.GetInt32() : 0, message.TryGetProperty("ta", out var ta) ? ta.GetInt32() : 0, message.TryGetProperty("tl", out var tl) ? tl.GetInt32() : 0);
            break;
        case "done":
        case "fail":
        case "cancel":
            // Only a failure also fires CraftFailed. All three end states clear the ids and reset
            // the task.
            if (state == "fail") {
                InvokeCommandHandler(CommandCodes.CraftFailed);
            }
            capturedIds.Clear();
            ResetTask();
            // Only error codes 1002 and 1007 through 1009 are cleared; other codes outlive the
            // task.
            if (errorCode is 1002 or >= 1007 and <= 1009) {
                errorCode = 0;
            }
            break;
        }
    }

    private void DrawHoverArea(Viewport viewport, Matrix transform) {
        if (jobId != 2 || !forwardInput || !isReady) {
            return;
        }
        // Outside input mode 1 the box needs a held right mouse button, and never shows on mobile.
        if (inputMode != 1) {
            if (IsMobilePlatform() || Mouse.GetState().RightButton != Microsoft.Xna.Framework.Input.ButtonState.Pressed) {
                return;
            }
        }

        // The tier of job 4 defaults to 1 when that job is absent. Tier 1 gives range 2, tier 2
        // gives 3, and any other tier gives 4.
        int tier = jobs.FirstOrDefault((JobEntry job) => job.JobId == 4)?.Tier ?? 1;
        int range;
        switch (tier) {
        case 1:
            range = 2;
            break;
        case 2:
            range = 3;
            break;
        default:
            range = 4;
            break;
        }
        int tileX = player.TileX();
        int tileY = player.TileY();
        // The box reaches range*2 tiles left and right and range tiles up and down, plus the
        // player tile. With range 2 that is 9 by 5 tiles.
        Vector2 position = Vector2.Transform(new Vector2((tileX - range * 2) * 32, (tileY - range) * 32), transform);
        Vector2 corner = Vector2.Transform(new Vector2((tileX + range * 2 + 1) * 32, (tileY + range + 1) * 32), transform);
        Rectangle rectangle = new Rectangle((int)position.X, (int)position.Y, (int)(corner.X - position.X), (int)(corner.Y - position.Y));
        ui.FillRect(rectangle, new Color(28, 90, 36, 78));
        ui.DrawRectOutline(rectangle, new Color(60, 170, 70, 140), Math.Max(1, ui.Scale(1f)));
    }

    private void DrawFloatingTexts(Matrix transform) {
        // Iterating backward keeps RemoveAt from shifting entries that have not been visited yet.
        for (int index = TrailPoints.Count - 1; index >= 0; index--) {
            var (position, amount, created, isBig) = TrailPoints[index];
            float age = elapsedSeconds - created;
            if (age > 1.4f) {
                TrailPoints.RemoveAt(index);
                continue;
            }

            // Full opacity for the first second, then a linear fade over 0.4 seconds: age 1.2
            // gives 0.5.
            float opacity = ((age < 1f) ? 1f : (1f - (age - 1f) / 0.4f));
            float lift = (isBig ? 18f : 0f);
            // Texts rise 26 units per second, and big entries start 18 units higher.
            Vector2 vector = Vector2.Transform(new Vector2(position.X + 8f, position.Y - 60f - lift - age * 26f), transform);
            // Off-screen entries are skipped but kept, so they can still expire later.
            if (!GameViewport().Bounds.Contains((int)vector.X, (int)vector.Y)) {
                continue;
            }

            Color color = (isBig ? new Color(255, 180, 70) : new Color(255, 232, 120)) * opacity;
            // Big amounts get thousands separators and a suffix, so 12500 shows as +12,500Bn.
            string text = ((!isBig) ? $"+{amount}" : $"+{amount:#,##0}Bn");
            // A black copy offset by one pixel is drawn first as a shadow, fading with the text.
            ui.DrawText(text, new Vector2(vector.X + 1f, vector.Y + 1f), 14f, new Color(0, 0, 0, (int)(150f * opacity)));
            ui.DrawText(text, new Vector2(vector.X, vector.Y), 14f, color);
        }
    }

    /// <summary>
    /// Calls Localize on each fixed tier label and discards the results.
    /// </summary>
    private static void WarmUpTierLabels() {
        Localize("초보");
        Localize("평범");
        Localize("최고");
        Localize("마스터");
        Localize("마에스트로");
    }

    internal static int ComputeSlotIndex(int column, int level) {
        // Rows are 7 wide and column starts at 1, with level clamped to 1..5. Column 3 at level 2
        // gives 2 + 7 = 9. Level 9 counts as 5, so column 7 tops out at 34.
        return column - 1 + (Math.Clamp(level, 1, 5) - 1) * 7;
    }

    /// <summary>
    /// Builds an ordered list with no duplicates. It takes knownJobs first, in their order, when
    /// present in jobs. Id 9 needs an active effect instead of a job entry. Then come the remaining
    /// job ids, then 9 if an effect is active and it is still absent.
    /// </summary>
    private List<int> CollectKnownJobs() {
        var result = new List<int>();
        bool hasEffect = HasActiveEffect();
        foreach (int id in knownJobs) {
            if (!result.Contains(id) && ((id == 9) ? hasEffect : jobs.Any((JobEntry job) => job.JobId == id))) {
                result.Add(id);
            }
        }
        foreach (JobEntry job in jobs) {
            if (!result.Contains(job.JobId)) {
                result.Add(job.JobId);
            }
        }
        if (hasEffect && !result.Contains(9)) {
            result.Add(9);
        }
        return result;
    }
}
