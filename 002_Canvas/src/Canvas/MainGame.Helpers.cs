/*
 * Routes typed and submitted text to whichever input field is being edited. It checks a fixed
 * chain of editing flags, and the first flag that is set wins; if none is set, the text goes to
 * the chat line. The rest is a set of small helpers, most of them static. They turn design-unit
 * coordinates into pixels against layout structs passed by ref, draw framed panels, bars, slots
 * and family details through the shared ui and spriteBatch fields, and read optional JSON fields,
 * returning default values when a field is missing or has the wrong type. Window focus changes
 * refresh the stored keyboard and mouse state that the key-edge checks compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Views;

namespace Canvas;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// The bounds come from the boundsRect field, not a parameter, so the answer depends on
    /// whatever rectangle was last stored there.
    /// </summary>
    private bool IsPressedInBounds(Vector2 point, ref HoverState hover)
    {
        return hover.IsPressed && Ui.Contains(boundsRect, point);
    }

    private void OnWindowActivated(object sender, EventArgs e)
    {
        // Runs again on every activation, not just the first one.
        InitWindowsHooks();
    }

    private void OnWindowDeactivated(object sender, EventArgs e)
    {
        // On mobile platforms, losing focus leaves the stored input state untouched.
        if (IsMobilePlatform())
        {
            return;
        }
        // Stores the current state as the previous frame's state. IsNewKeyDown compares against
        // keyboardState, so a key still held when focus returns is not counted as a new press.
        keyboardState = Keyboard.GetState();
        mouseState2 = Mouse.GetState();
        ResetHeldKey();
    }

    /// <summary>
    /// Checks the editing flags in a fixed priority order and writes only to the first match. If
    /// several flags are set at once, the earlier check wins, and the same order is repeated in
    /// SubmitFocusedInput.
    /// </summary>
    private void SetFocusedInputText(string text)
    {
        if (isPanelOpen)
        {
            mainPanel.SetText(text, false);
            return;
        }
        if (isPanelOpen2)
        {
            titleInput.SetText(text, false);
            return;
        }
        if (isDragging4)
        {
            subtitleInput.SetText(text, false);
            return;
        }
        if (isTagEdit)
        {
            // The tag field keeps only the digits that ExtractDigits pulls out of the pasted or
            // typed text.
            tagInput.SetText(ExtractDigits(text), false);
            return;
        }
        if (isCityEdit)
        {
            cityInput.SetText(text, false);
            return;
        }
        if (isQuantityOpen)
        {
            SetQuantityText(text);
            return;
        }
        if (isInputFocused)
        {
            ApplyDigits(text);
            return;
        }
        if (isConfirmOpen)
        {
            confirmButton.SetText(text, false);
            return;
        }
        if (hasDraft)
        {
            dateInput.SetText(text, false);
            return;
        }
        if (isCameraLocked)
        {
            emailInput.SetText(text, false);
            return;
        }
        if (bodyFocused)
        {
            bodyInput.SetText(text, false);
            return;
        }
        if (IsConfirmed)
        {
            Offer.SetText(text, false);
            return;
        }
        if (isBroadcastEditing)
        {
            // Newlines become spaces so the broadcast stays on one line.
            broadcastInput.SetText(text.Replace('\n', ' '), false);
            return;
        }
        if (isMemoEditing)
        {
            memoInput.SetText(text, false);
            return;
        }
        if (isBannedWordEditing)
        {
            bannedWordInput.SetText(text, false);
            return;
        }
        if (isRegionEdit)
        {
            regionInput.SetText(text, false);
            return;
        }
        if (isLinkEdit)
        {
            inputBuffer.SetText(text, false);
            return;
        }
        if (isFreeEdit)
        {
            freeInput.SetText(text, false);
            return;
        }
        if (isHexEditing)
        {
            // Text is cut to 7 characters, so "#FF00AA99" is stored as "#FF00AA".
            hexInput.SetText(((text.Length > 7) ? text.Substring(0, 7) : text), false);
            return;
        }
        // With no field in edit mode, the text becomes the chat line buffer.
        inputText = text;
    }

    private void SubmitInputText(string text)
    {
        // The buffer is cleared before trimming, so even a whitespace-only submit empties the chat
        // input.
        inputText = "";
        ClearInput();
        text = text.Trim();
        if (text.Length == 0) return;
        // Only non-empty trimmed text reaches the history. A leading '/' makes it a command;
        // otherwise it is sent as chat only when online, and offline text is just recorded in the
        // history.
        PushHistory(text);
        if (text[0] == '/') HandleChatCommand(text);
        else if (IsOnline()) { gameSession.SendChat(text); PlaySendSound(); }
    }

    /// <summary>
    /// Uses the same flag order as SetFocusedInputText, so Enter acts on the field that received
    /// the typing; the chat fallback is used only when no flag is set.
    /// </summary>
    private void SubmitFocusedInput(string text)
    {
        if (isPanelOpen)
        {
            EndBoardSession();
            return;
        }
        if (isPanelOpen2)
        {
            // Clearing the title flag and setting isDragging4 moves focus to the subtitle field,
            // which is the next branch in both chains. Enter there then calls TryStartLogin.
            isPanelOpen2 = false;
            isDragging4 = true;
            return;
        }
        if (isDragging4)
        {
            TryStartLogin();
            return;
        }
        if (isTagEdit)
        {
            SubmitBirthDate();
            return;
        }
        if (isCityEdit)
        {
            SubmitNickname();
            return;
        }
        if (isQuantityOpen)
        {
            CloseQuantityDialog(true);
            return;
        }
        if (isInputFocused)
        {
            ConfirmTrade();
            return;
        }
        if (isConfirmOpen)
        {
            // The flag is cleared before the session is closed, and the call is skipped when
            // ActiveSession is null.
            isConfirmOpen = false;
            ActiveSession?.Close();
            return;
        }
        if (hasDraft)
        {
            ConfirmSkill();
            return;
        }
        if (isCameraLocked)
        {
            ShowProfileActions();
            return;
        }
        if (bodyFocused)
        {
            ConfirmTarget();
            return;
        }
        if (IsConfirmed)
        {
            CloseReportScreen();
            return;
        }
        if (isBroadcastEditing)
        {
            SendBroadcast();
            return;
        }
        if (isMemoEditing)
        {
            EndMemoEdit();
            return;
        }
        if (isBannedWordEditing)
        {
            AddBannedWord();
            return;
        }
        if (isRegionEdit)
        {
            CloseStallBrowser();
            return;
        }
        if (isLinkEdit)
        {
            EndLinkEdit();
            return;
        }
        if (isFreeEdit)
        {
            BlurSearch();
            return;
        }
        if (isHexEditing)
        {
            // The hex value is applied before the color-pick edit ends, so the typed value is used
            // while edit mode is still active.
            ApplyHexInput();
            EndColorPickEdit();
            return;
        }
        SubmitInputText(text);
    }

    /// <summary>
    /// Does nothing unless isPaused is set. A negative direction recalls the previous entry, and
    /// zero or positive recalls the next.
    /// </summary>
    private void RecallHistory(int direction)
    {
        if (!isPaused)
        {
            return;
        }
        if (direction < 0)
        {
            RecallPrevious();
        }
        else
        {
            RecallNext();
        }
    }

    /// <summary>
    /// Multiplies by the badge factor, clamps to 0..255, then truncates. For example, 200 × 1.5 =
    /// 300 becomes 255, and any negative factor gives 0.
    /// </summary>
    private static int ScaleAlpha(int value, ref BadgeAlpha alpha)
    {
        return (int)Math.Clamp((float)value * alpha.Value, 0f, 255f);
    }

    /// <summary>
    /// frame.Visible records which blend mode the batch is currently in. The batch is restarted
    /// only when the requested mode differs, because a SpriteBatch only picks up a new blend state
    /// at Begin. This requires the batch to already be begun.
    /// </summary>
    private void SwitchBlend(bool additive, ref FrameState frame)
    {
        if (additive == frame.Visible)
        {
            return;
        }
        spriteBatch.End();
        // Additive mode pairs overlayBlend with linear sampling, and normal mode pairs AlphaBlend
        // with pointSampler. The scissor state and the frame's world matrix carry over in both
        // cases.
        spriteBatch.Begin(SpriteSortMode.Deferred, additive ? overlayBlend : BlendState.AlphaBlend, additive ? SamplerState.LinearClamp : pointSampler, null, scissorState, null, frame.World);
        frame.Visible = additive;
    }

    /// <summary>
    /// Offsets the point by (X4, Y4), then scales it about the pivot (W2, V2) when Z2 is not 1. For
    /// example, X4 = 10 and x = 5 give 15; with pivot 0 and Z2 = 2, the result is 30.
    /// </summary>
    private static Vector2 TransformPoint(float x, float y, ref FloatPentaState state)
    {
        float pointX = state.X4 + x;
        float pointY = state.Y4 + y;
        if (state.Z2 != 1f)
        {
            return new Vector2(state.W2 + (pointX - state.W2) * state.Z2, state.V2 + (pointY - state.V2) * state.Z2);
        }
        return new Vector2(pointX, pointY);
    }

    private RenderTarget2D CreateRenderTarget(int width, int height)
    {
        // Width and height are raised to at least 1, so zero or negative sizes produce a one-pixel
        // target. The target has no mipmaps, Color format and no depth buffer.
        return new RenderTarget2D(base.GraphicsDevice, Math.Max(1, width), Math.Max(1, height), false, SurfaceFormat.Color, DepthFormat.None);
    }

    private Task UpdateContentAsync()
    {
        return downloader.UpdateAsync(default);
    }

    /// <summary>
    /// Stores the font bytes and name in static fields for later use. Note that data.Length in the
    /// log line dereferences data.
    /// </summary>
    internal static void SetCjkFallbackFont(byte[] data, string name)
    {
        fontData = data;
        SearchText = name;
        WriteBootLog($"cjk fallback={name} bytes={data.Length}");
    }

    private static bool ExceedsWidth(string text, ref FontEntry entry)
    {
        // Returns true when the measured width is more than 2 pixels past entry.Size.
        return entry.Font.MeasureString(text).X > (float)entry.Size + 2f;
    }

    /// <summary>
    /// Same clamped scaling as the other ScaleAlpha, using state.Opacity as the factor.
    /// </summary>
    private static int ScaleAlpha(int value, ref OpacityState state)
    {
        return (int)Math.Clamp((float)value * state.Opacity, 0f, 255f);
    }

    private void DrawStyledLine(Vector2 from, Vector2 to, Color color, ref ShadowStyle style)
    {
        // The line thickness is taken from style.Speed.
        ui.Line(from, to, style.Speed, color);
    }

    private void DrawListBadge(Rectangle bounds, int count, ref ListLayout layout)
    {
        DrawBadge(bounds, count, layout.IsActive);
    }

    /// <summary>
    /// Draws a framed row with a centered title and exactly five slots; items past the fifth are
    /// not drawn. Returns the y just below the slot line so the caller can stack the next row.
    /// </summary>
    private int DrawItemRow(int y, string title, List<Item> items, bool removable, ref ListLayout layout)
    {
        Rectangle frame = new Rectangle(layout.Index, y, layout.Count, layout.X5);
        ui.RoundRect(frame, Ui.Steel(52), ui.Sc(5f));
        ui.RoundRect(new Rectangle(frame.X + ui.Sc(1f), frame.Y + ui.Sc(1f), frame.Width - ui.Sc(2f), frame.Height - ui.Sc(2f)), Ui.Premul(9, 16, 28, 174), ui.Sc(4f));
        ui.DrawTextCentered(title, new Rectangle(layout.Index, y + ui.Sc((float)(layout.IsActive ? 1 : 2)), layout.Count, ui.Sc(18f)), layout.IsActive ? 12f : 13f, Color.White);
        int slotY = y + layout.Y5;
        for (int i = 0; i < 5; i++)
        {
            // Slots step right from layout.Width by Height + Mode. For example, Width 100, Height
            // 40 and Mode 4 put slot 2 at x = 188.
            Rectangle slot = new Rectangle(layout.Width + i * (layout.Height + layout.Mode), slotY, layout.Height, layout.Height);
            bool hasItem = i < items.Count;
            // Only filled slots react to the pointer, and none do while layout.Flag is set.
            bool hovered = hasItem && !layout.Flag && Ui.Contains(slot, pointerPosition);
            ui.RoundRect(slot, hovered ? Ui.Cyan(118) : Ui.Steel(66), ui.Sc(6f));
            ui.RoundRect(new Rectangle(slot.X + ui.Sc(1f), slot.Y + ui.Sc(1f), slot.Width - ui.Sc(2f), slot.Height - ui.Sc(2f)), hovered ? Ui.Premul(10, 32, 52, 150) : Ui.Premul(8, 13, 24, 128), ui.Sc(5f));
            if (!hasItem)
            {
                continue;
            }
            DrawSlot(slot, items[i]);
            DrawListBadge(slot, items[i].Quantity, ref layout);
            // A pending click acts on at most one slot per frame. Removable rows drop the item's
            // id from OfferedIds and resync the offer; other rows select the item.
            if (hovered && clickPending)
            {
                if (removable)
                {
                    OfferedIds.Remove(items[i].Id);
                    SyncOffer();
                }
                else
                {
                    SelectedItem = items[i];
                    CanRaise = false;
                    ResetInputFlags();
                }
                // Consumes the click so later slots and later UI in the same frame don't handle it
                // again.
                clickPending = false;
            }
        }
        return slotY + layout.Height;
    }

    private void DrawListTab(Rectangle bounds, string label, bool selected, ref ListLayout layout)
    {
        ui.RoundRect(bounds, selected ? Ui.Cyan(128) : Ui.Steel(64), ui.Sc(8f));
        ui.RoundRect(new Rectangle(bounds.X + ui.Sc(1f), bounds.Y + ui.Sc(1f), bounds.Width - ui.Sc(2f), bounds.Height - ui.Sc(2f)), selected ? Ui.Premul(8, 42, 58, 176) : Ui.Premul(8, 12, 22, 126), ui.Sc(7f));
        ui.DrawTextCentered(label, bounds, layout.IsActive ? 11f : 12f, selected ? Color.White : new Color(160, 168, 180));
    }

    private void SetDateInputHex(uint color)
    {
        // Writes at least six uppercase hex digits, so 0xFF8800 becomes "FF8800"; values above
        // 0xFFFFFF produce more digits.
        dateInput.SetText(color.ToString("X6"), true);
    }

    /// <summary>
    /// Returns "" when the property is missing or not a JSON string, and never returns null.
    /// </summary>
    private static string ReadString(string name, ref JsonDoc doc)
    {
        if (!doc.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }

    private static int ReadInt(string name, ref JsonDoc doc)
    {
        // A missing or non-number property gives 0. GetInt32 throws for numbers that don't fit an
        // Int32, such as 3.5 or 1e10.
        if (!doc.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }
        return value.GetInt32();
    }

    private static bool ReadBool(string name, ref JsonDoc doc)
    {
        // Only a JSON true counts; the string "true", the number 1 or null all give false.
        if (doc.Element.TryGetProperty(name, out var value))
        {
            return value.ValueKind == JsonValueKind.True;
        }
        return false;
    }

    /// <summary>
    /// Walks rows of height state.Step, with one extra gap of height state.End placed before entry
    /// state.Start. An offset inside the gap returns -1, inside an entry returns its index, and
    /// past the end returns the entry count. For example, with Step 20, Start 1 and End 10: offset
    /// 15 gives 0, offset 25 gives -1, and offset 35 gives 1.
    /// </summary>
    private int GetAwardIndexAt(float offset, ref IndexedState state)
    {
        int index = 0;
        float position = 0f;
        // The loop runs one step past the last entry so a gap placed after the final entry is
        // still checked.
        for (int i = 0; i <= awardEntries.Count; i++)
        {
            if (i == state.Start)
            {
                if (offset < position + state.End)
                {
                    return -1;
                }
                position += state.End;
            }
            if (i >= awardEntries.Count)
            {
                break;
            }
            if (offset < position + state.Step)
            {
                return index;
            }
            position += state.Step;
            index++;
        }
        return awardEntries.Count;
    }

    internal static float GetAspectRatio(Viewport viewport)
    {
        // Divides the long side by the short side, so orientation doesn't matter; 1920×1080 gives
        // about 1.78. The short side is floored at 1 to avoid dividing by zero.
        return MathF.Max(viewport.Width, viewport.Height) / MathF.Max(1f, MathF.Min(viewport.Width, viewport.Height));
    }

    /// <summary>
    /// Frames are dropped while micTransmitOff is set.
    /// </summary>
    private void SendAudioFrame(byte[] data)
    {
        if (!micTransmitOff)
        {
            gameSession?.SendAudio(data);
        }
    }

    internal static bool IsNonWhitespace(char c)
    {
        return !char.IsWhiteSpace(c);
    }

    internal static string FindWavPath(string fileName)
    {
        // Checks Assets/Wav under the app base directory first, then the same relative path under
        // the current working directory. Returns null if the file is found in neither place.
        foreach (string root in new string[2]
        {
            AppContext.BaseDirectory,
            ""
        })
        {
            string path = Path.Combine(root, "Assets", "Wav", fileName);
            if (File.Exists(path))
            {
                return path;
            }
        }
        return null;
    }

    private void ApplyLocalizedNames(LocalizedText[] entries)
    {
        foreach (LocalizedText entry in entries)
        {
            // Entries with empty text are skipped, keeping any earlier name for that key. For
            // duplicate keys, the later entry overwrites.
            if (entry.GetText().Length > 0)
            {
                localizedNames[entry.GetKey()] = entry.GetText();
            }
        }
    }

    /// <summary>
    /// Lays square slots out right to left. X6 first moves left by the slot size Y6, then by the
    /// gap Height. For example, X6 500, Y6 30 and Height 4 give a slot at x 470 and leave the
    /// cursor at 466.
    /// </summary>
    private static Rectangle NextCursorSlot(ref CursorRect cursor)
    {
        cursor.X6 -= cursor.Y6;
        Rectangle result = new Rectangle(cursor.X6, cursor.Width, cursor.Y6, cursor.Y6);
        cursor.X6 -= cursor.Height;
        return result;
    }

    private bool IsPinnedClick(Rectangle bounds, ref PinState pin)
    {
        // Requires the pinned point and the click position to both fall inside the same bounds,
        // and the pin to be visible.
        if (pin.IsVisible && Ui.Contains(bounds, pin.Offset))
        {
            return Ui.Contains(bounds, clickPosition);
        }
        return false;
    }

    private void ApplyQuestList(NoteMessage note)
    {
        note.LoadNotes(BuildQuestList());
    }

    /// <summary>
    /// Same rules as the JsonDoc overload: 0 when the property is missing or not a number.
    /// </summary>
    private static int ReadInt(string name, ref JsonElementHolder holder)
    {
        if (!holder.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }
        return value.GetInt32();
    }

    /// <summary>
    /// Design coordinates are on a 72-unit scale, so value / 72 × Y7 is added to the X7 origin. For
    /// example, Y7 = 144 maps 36 to origin + 72.
    /// </summary>
    private static float ScaleX(float value, ref FloatTriple state)
    {
        return state.X7 + value / 72f * state.Y7;
    }

    private static float ScaleY(float value, ref FloatTriple state)
    {
        // Uses the same factor Y7 as ScaleX, so scaling is uniform; only the origin (Z3) differs.
        return state.Z3 + value / 72f * state.Y7;
    }

    private static float ScaleLength(float value, ref FloatTriple state)
    {
        return value / 72f * state.Y7;
    }

    /// <summary>
    /// cursor.End is the running y position and grows after each drawn line. Button rows add 28,
    /// which is a 24-unit button plus a 4-unit gap, whether or not they were clicked, so the layout
    /// stays fixed.
    /// </summary>
    private void DrawFamilySection(string heading, ChatLine family, bool isOwn, ref LayoutCursor cursor)
    {
        ui.DrawText(heading, new Vector2(cursor.Start, cursor.End), 12f, isOwn ? Ui.Cyan(255) : Ui.Cyan(255));
        cursor.End += ui.Sc(17f);
        // With no family, a single message line is drawn and the section ends.
        if (family == null)
        {
            ui.DrawText(isOwn ? Localize("미혼 — 아래에서 혼인신고를 할 수 있어요.") : Localize("소속된 원가족이 없어요."), new Vector2(cursor.Start + ui.Sc(4f), cursor.End), 10f, new Color(150, 162, 178));
            cursor.End += ui.Sc(17f);
            return;
        }
        ui.DrawText(family.Name + " ♥ " + family.Description + (family.isActive ? Localize(" (가족방)") : ""), new Vector2(cursor.Start + ui.Sc(4f), cursor.End), 11f, Color.White);
        cursor.End += ui.Sc(16f);
        string children = ((family.Tags.Count > 0) ? (Localize("자녀: ") + string.Join(", ", family.Tags)) : Localize("자녀 없음"));
        ui.DrawText(children, new Vector2(cursor.Start + ui.Sc(4f), cursor.End), 10f, new Color(190, 200, 214));
        cursor.End += ui.Sc(16f);
        // The button is always drawn, but its action runs only when cursor.Enabled is false.
        // EnterFamilyRoom is passed the negation of isOwn.
        if (family.isActive && ui.Button(new Rectangle(cursor.Start + ui.Sc(4f), cursor.End, ui.Sc(140f), ui.Sc(24f)), Localize("가족방 가기"), 11f) && !cursor.Enabled)
        {
            gameSession?.EnterFamilyRoom(!isOwn);
        }
        if (family.isActive)
        {
            cursor.End += ui.Sc(28f);
        }
        // The divorce status lines appear only for the player's own family and only when Title is
        // non-empty.
        if (!isOwn || family.Title.Length <= 0)
        {
            return;
        }
        ui.DrawText(FormatLocalized("이혼 진행 중 — 합의 없으면 {0} 자동 이혼", new object[] { family.Title }), new Vector2(cursor.Start + ui.Sc(4f), cursor.End), 10f, new Color(240, 150, 120));
        cursor.End += ui.Sc(16f);
        if (family.isLocked && ui.Button(new Rectangle(cursor.Start + ui.Sc(4f), cursor.End, ui.Sc(140f), ui.Sc(24f)), Localize("이혼 요청 취소"), 11f) && !cursor.Enabled)
        {
            // Cancels and then requests a family refresh, so the next draw can show the updated
            // state.
            gameSession?.CancelDivorce();
            gameSession?.RefreshFamily();
        }
        if (family.isLocked)
        {
            cursor.End += ui.Sc(28f);
        }
    }

    internal static Rectangle MakeRectangle(float x, float y, float width, float height)
    {
        // Position is truncated toward zero, and width and height are kept at least 1.
        return new Rectangle((int)x, (int)y, (int)MathF.Max(1f, width), (int)MathF.Max(1f, height));
    }

    private static bool ContainsPoint(System.Numerics.Vector2 point, ref Bounds2 bounds)
    {
        // Inclusive on all four edges. The x range is X8..Y8, and the y range is Width..Height.
        if (point.X >= bounds.X8 && point.X <= bounds.Y8 && point.Y >= bounds.Width)
        {
            return point.Y <= bounds.Height;
        }
        return false;
    }

    private static int ScaleMinOne(int value, ref FloatState state)
    {
        // Truncates the scaled value but never returns less than 1.
        return Math.Max(1, (int)((float)value * state.Amount));
    }

    private void DrawShadowedString(string text, Vector2 position, Color color, ref FontDrawState state)
    {
        // The shadow offset grows with the font size, so Size 20 shifts it by (9, 11). The shadow
        // is drawn first so the colored text lands on top.
        SpriteBatchExtensions.DrawString(spriteBatch, state.Font, text, position + new Vector2(state.Size * 0.45f, state.Size * 0.55f), new Color(0, 0, 0, 145));
        SpriteBatchExtensions.DrawString(spriteBatch, state.Font, text, position, color);
    }

    private static int ScaleUnit(float value, ref CounterState state)
    {
        // Rounds value × Value / 28 with a floor of 1, so 14 with Value 40 gives 20. The
        // GaugeScale overload divides by 23 instead.
        return Math.Max(1, (int)MathF.Round(value * state.Value / 28f));
    }

    private static int ScaleUnit(float value, ref HandleScale state)
    {
        return Math.Max(1, (int)MathF.Round(value * state.Value / 28f));
    }

    private static int ScaleUnit(float value, ref GaugeScale state)
    {
        return Math.Max(1, (int)MathF.Round(value * state.Index / 23f));
    }

    private static float ScaleX(float value, ref FloatRectState state)
    {
        return state.X9 + value / 72f * state.Y9;
    }

    private static float ScaleY(float value, ref FloatRectState state)
    {
        // Unlike the FloatTriple version, y uses Width as its origin and Height as its factor, so
        // vertical scale can differ from horizontal.
        return state.Width + value / 72f * state.Height;
    }

    private static float ScaleLength(float value, ref FloatRectState state)
    {
        // Length follows the horizontal factor Y9, not the vertical factor Height.
        return value / 72f * state.Y9;
    }

    private static float ScaleX(float value, ref FontSizingB state)
    {
        return state.Left + value / 72f * state.Top;
    }

    private static float ScaleY(float value, ref FontSizingB state)
    {
        // y uses its own factor (Bottom) while length uses Top, matching the horizontal factor.
        return state.Right + value / 72f * state.Bottom;
    }

    private static float ScaleLength(float value, ref FontSizingB state)
    {
        return value / 72f * state.Top;
    }

    /// <summary>
    /// Empty or negative destination sizes are skipped. The two overloads differ only in the struct
    /// that supplies the tint.
    /// </summary>
    private void DrawAtlasRegion(int sourceX, int sourceY, int sourceWidth, int sourceHeight, int x, int y, int width, int height, ref ColorHolderState tint)
    {
        if (width > 0 && height > 0)
        {
            spriteBatch.Draw(atlasTexture, new Rectangle(x, y, width, height), new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight), tint.Color);
        }
    }

    private void DrawAtlasRegion(int sourceX, int sourceY, int sourceWidth, int sourceHeight, int x, int y, int width, int height, ref ColorState tint)
    {
        if (width > 0 && height > 0)
        {
            spriteBatch.Draw(atlasTexture, new Rectangle(x, y, width, height), new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight), tint.Color);
        }
    }

    private static int ScaleByFraction(int value, ref FloatValueState state)
    {
        // The fraction is clamped to 0..1 and MathF.Round rounds halves to even, so 10 × 0.25 =
        // 2.5 gives 2.
        return (int)MathF.Round((float)value * MathHelper.Clamp(state.Value, 0f, 1f));
    }

    internal static int Midpoint(int first, int second)
    {
        // Integer division truncates toward zero: Midpoint(3, 6) is 4 and Midpoint(-3, -6) is -4.
        return (first + second) / 2;
    }

    internal static float AdjustFontSize(float size)
    {
        // On desktop, sizes shrink by 1.5 with a floor of 9, so 18 becomes 12 and 12 becomes 9 (8
        // clamped up). Mobile sizes are returned unchanged.
        if (!IsMobilePlatform())
        {
            return MathF.Max(9f, size / 1.5f);
        }
        return size;
    }

    private static Rectangle ScaledRect(float x, float y, float width, float height, ref MixedState state)
    {
        // Each component is multiplied by Weight and truncated separately; x and y are then offset
        // by Index and Count.
        return new Rectangle(state.Index + (int)(x * state.Weight), state.Count + (int)(y * state.Weight), (int)(width * state.Weight), (int)(height * state.Weight));
    }

    private Rectangle InsetRect(float inset, ref InsetFrame frame)
    {
        // The inset is scaled and rounded once and applied to all four sides. Width and height
        // therefore shrink by twice the offset, with no lower clamp.
        int offset = (int)MathF.Round(inset * frame.Scale);
        return new Rectangle(frame.Rect.X + offset, frame.Rect.Y + offset, frame.Rect.Width - 2 * offset, frame.Rect.Height - 2 * offset);
    }

    private int Thickness(float value, ref InsetFrame frame)
    {
        return Math.Max(1, (int)MathF.Round(value * frame.Scale));
    }

    /// <summary>
    /// Draws four layers, each over the previous: an outer ring at inset 2, an inner ring at inset
    /// 3, a gradient body at inset 5, and a highlight strip of scaled height 1 along the body's top
    /// edge.
    /// </summary>
    private void DrawFramedPanel(Color outer, Color inner, Color highlight, Color top, Color bottom, ref InsetFrame frame)
    {
        ui.RoundRect(InsetRect(2f, ref frame), outer, Thickness(3f, ref frame));
        ui.RoundRect(InsetRect(3f, ref frame), inner, Thickness(2.5f, ref frame));
        Rectangle body = InsetRect(5f, ref frame);
        ui.RoundGradient(body, top, bottom, Thickness(1.5f, ref frame), 0);
        ui.Fill(new Rectangle(body.X, body.Y, body.Width, Thickness(1f, ref frame)), highlight);
    }

    private Rectangle InsetRect(float inset, ref BarFrame frame)
    {
        int offset = (int)MathF.Round(inset * frame.Scale);
        return new Rectangle(frame.Rect.X + offset, frame.Rect.Y + offset, frame.Rect.Width - 2 * offset, frame.Rect.Height - 2 * offset);
    }

    internal static int HalfHeight(Rectangle bounds)
    {
        // Never below 1, so a rectangle 0 or 1 pixel tall still gets a corner value of 1.
        return Math.Max(1, bounds.Height / 2);
    }

    /// <summary>
    /// Draws the full bar with the middle-to-bottom gradient, then redraws only the top 55% with
    /// the top-to-middle gradient under a temporary clip. The previous clip is then restored.
    /// </summary>
    private void DrawBarGloss(Color top, Color middle, Color bottom, Color line, Rectangle clip, ref BarFrame bar)
    {
        ui.RoundGradient(bar.Bounds, middle, bottom, HalfHeight(bar.Bounds), 0);
        Rectangle previousClip = ui.BeginClip(Rectangle.Intersect(clip, new Rectangle(bar.Bounds.X, bar.Bounds.Y, bar.Bounds.Width, bar.Bounds.Height * 55 / 100)));
        ui.RoundGradient(bar.Bounds, top, middle, HalfHeight(bar.Bounds), 0);
        ui.EndClip(previousClip);
        int lineY = bar.Bounds.Y + (int)MathF.Round(2f * bar.Scale);
        // The gloss line sits 2 scaled pixels below the top. It is inset by half the height on
        // each side so it stays inside the rounded ends, and it is clipped to clip.
        ui.Fill(Rectangle.Intersect(clip, new Rectangle(bar.Bounds.X + HalfHeight(bar.Bounds), lineY, Math.Max(0, bar.Bounds.Width - 2 * HalfHeight(bar.Bounds)), Math.Max(1, (int)MathF.Round(bar.Scale)))), line);
    }

    private bool IsNewKeyDown(Keys key, ref KeyHolder holder)
    {
        // True only on the frame the key goes down: it is down in holder.State but was up in the
        // stored keyboardState.
        if (holder.State.IsKeyDown(key))
        {
            return !keyboardState.IsKeyDown(key);
        }
        return false;
    }

    private static Rectangle ScaledPanelRect(float x, float y, float width, float height, ref PanelLayout layout)
    {
        // The y coordinate is shifted up 58 design units before scaling, so y = 58 maps to the
        // panel's top (Count).
        return new Rectangle(layout.Index + (int)(x * layout.Ratio), layout.Count + (int)((y - 58f) * layout.Ratio), (int)(width * layout.Ratio), (int)(height * layout.Ratio));
    }

    private static bool IsDarkPixel(int index, ref ByteBufferState buffer)
    {
        // Pixels use 4 bytes each. A zero fourth byte means the pixel never counts as dark;
        // otherwise the first three bytes must sum to under 40.
        if (buffer.Bytes[index * 4 + 3] <= 0)
        {
            return false;
        }
        return buffer.Bytes[index * 4] + buffer.Bytes[index * 4 + 1] + buffer.Bytes[index * 4 + 2] < 40;
    }

    internal static float Luminance(float red, float green, float blue)
    {
        // Uses the ITU-R BT.601 luma weights, which add up to 1.
        return 0.299f * red + 0.587f * green + 0.114f * blue;
    }

    internal static bool IsColorNear(byte[] pixels, int offset, int red, int green, int blue, int tolerance)
    {
        // Reads blue at offset, green at +1 and red at +2. The sum of absolute differences must be
        // strictly below tolerance.
        return Math.Abs(pixels[offset + 2] - red) + Math.Abs(pixels[offset + 1] - green) + Math.Abs(pixels[offset] - blue) < tolerance;
    }

    private void DrawCircleAt(float x, float y, float radius, Color inner, Color outer, ref Canvas2 canvas)
    {
        // Converts the center and radius from canvas units to pixels. The size is kept at least 2,
        // and a corner value of half the size makes the square round.
        int left = canvas.Rect.X + (int)MathF.Round((x - radius) * canvas.Scale);
        int top = canvas.Rect.Y + (int)MathF.Round((y - radius) * canvas.Scale);
        int size = Math.Max(2, (int)MathF.Round(radius * 2f * canvas.Scale));
        ui.RoundGradient(new Rectangle(left, top, size, size), inner, outer, size / 2, 0);
    }

    private void FillCanvasRect(float left, float top, float right, float bottom, Color color, ref Canvas2 canvas)
    {
        int x = canvas.Rect.X + (int)MathF.Round(left * canvas.Scale);
        int y = canvas.Rect.Y + (int)MathF.Round(top * canvas.Scale);
        // Right and bottom are converted separately and subtracted, so adjacent rectangles share
        // rounded edges without gaps.
        ui.Fill(new Rectangle(x, y, canvas.Rect.X + (int)MathF.Round(right * canvas.Scale) - x, canvas.Rect.Y + (int)MathF.Round(bottom * canvas.Scale) - y), color);
    }

    private void DrawDiamond(float x, float y, float size, Color color, ref Canvas2 canvas)
    {
        // A 1×1 pixel rotated 45° about its center. Its side is size × √2, so each tip lies size ×
        // Scale from the center.
        float scale = size * 1.41421f * canvas.Scale;
        spriteBatch.Draw(pixelTexture, new Vector2(canvas.Rect.X + x * canvas.Scale, canvas.Rect.Y + y * canvas.Scale), null, color, 0.7853982f, new Vector2(0.5f, 0.5f), new Vector2(scale, scale), SpriteEffects.None, 0f);
    }

    internal static float SlotOffset(int index)
    {
        // Slot positions start at 29 and step by 36, so index 2 gives 101.
        return 29f + 36f * (float)index;
    }

    private static Rectangle DotRect(float radius, ref DotLayout layout)
    {
        // The diameter is scaled by Opacity / 36 with a minimum of 2, and the dot is centered in
        // layout.Rect.
        int size = Math.Max(2, (int)MathF.Round(radius * 2f * layout.Opacity / 36f));
        return new Rectangle(layout.Rect.X + (layout.Rect.Width - size) / 2, layout.Rect.Y + (layout.Rect.Height - size) / 2, size, size);
    }

    private static int ScaledSlotOffset(int index, ref BoardLayout layout)
    {
        // Rounds (11 + 36 × index) × Alpha, so index 1 gives 47 × Alpha.
        return (int)MathF.Round((11 + 36 * index) * layout.Alpha);
    }
}
