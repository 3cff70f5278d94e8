/*
 * Routes keyboard text and submit events to whichever edit mode is active, and supplies small
 * layout, colour and drawing helpers for the game's UI. RouteTextInput and HandleSubmit test the
 * same mode flags in the same order, so the field that received typed text is also the one whose
 * submit action runs. Most layout helpers take a ref struct of origin and scale values and turn
 * design units into pixels by dividing by a reference size (72, 36, 28 or 23) before multiplying
 * by a scale field. Drawing helpers assume spriteBatch is already between Begin and End. The JSON
 * readers return "", 0 or false instead of failing when a property is missing or has the wrong
 * kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FontStashSharp;
using Ui;

namespace Client
{
    public partial class MainGame : Game
    {
        /// <summary>
        /// Win32 import that returns the id of the thread that created the window and writes the
        /// owning process id to processId.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

        /// <summary>
        /// True only when hover.IsDown is set and UiRenderer.A(viewArea, point) returns true; the
        /// point comes from the caller, not from hover.
        /// </summary>
        private bool IsHovered(Vector2 point, ref HoverState hover)
        {
            return hover.IsDown && UiRenderer.A(viewArea, point);
        }

        private void RefreshLayout(object sender, EventArgs e)
        {
            StartDiagnostics();
        }

        /// <summary>
        /// On mobile both input snapshots are left untouched. Otherwise the keyboard state saved
        /// here becomes the previous state that IsKeyPressed compares against, so a key counts as
        /// pressed only in the frame it goes down.
        /// </summary>
        private void UpdateInput(object sender, EventArgs e)
        {
            if (IsMobilePlatform())
            {
                return;
            }

            previousKeyboard = Microsoft.Xna.Framework.Input.Keyboard.GetState();
            LastMouseState = Microsoft.Xna.Framework.Input.Mouse.GetState();
            ClearPressedKey();
        }

        /// <summary>
        /// The first flag that is set wins, so if two modes are flagged at once only the earlier
        /// one in this chain gets the text. When no mode is active the text is kept in inputText.
        /// </summary>
        private void RouteTextInput(string text)
        {
            if (isDialogOpen)
            {
                adDraft.A(text, false);
                return;
            }

            if (isLeftMode)
            {
                leftField.A(text, false);
                return;
            }

            if (isLinkEditing)
            {
                rightField.A(text, false);
                return;
            }

            if (isMenuNavigating)
            {
                // This field receives p(text) rather than the raw text.
                rowField.A(p(text), false);
                return;
            }

            if (isCaptionMode)
            {
                captionField.A(text, false);
                return;
            }

            if (cpu)
            {
                SetCountText(text);
                return;
            }

            if (cameraFrozen)
            {
                this.SetFilteredInput(text);
                return;
            }

            if (isPlaybackActive)
            {
                nameInput.A(text, false);
                return;
            }

            if (hudHidden)
            {
                detailField.A(text, false);
                return;
            }

            if (hasUnread)
            {
                recipientInput.A(text, false);
                return;
            }

            if (isDialogOpen2)
            {
                filterField.A(text, false);
                return;
            }

            if (isInputFocused)
            {
                renameField.A(text, false);
                return;
            }

            if (broadcastInputFocused)
            {
                // Newlines become spaces so the broadcast stays a single line, e.g. "hi\nall"
                // becomes "hi all".
                broadcastInput.A(text.Replace('\n', ' '), false);
                return;
            }

            if (isRenameActive)
            {
                memoInput.A(text, false);
                return;
            }

            if (bannedWordInputFocused)
            {
                bannedWordInput.A(text, false);
                return;
            }

            if (isBrowseMode)
            {
                browseField.A(text, false);
                return;
            }

            if (isConfirmDialogOpen)
            {
                SoundPlayer.A(text, false);
                return;
            }

            if (isCommandPaletteOpen)
            {
                logField.A(text, false);
                return;
            }

            if (isHexEditing)
            {
                // Hex input is cut to seven characters, e.g. "12345678" is passed on as "1234567";
                // shorter text is passed unchanged.
                hexInput.A(text.Length > 7 ? text.Substring(0, 7) : text, false);
                return;
            }

            inputText = text;
        }

        /// <summary>
        /// Same flag order as RouteTextInput, so Enter acts on the mode that is receiving text.
        /// With no mode active the text goes to aA.
        /// </summary>
        private void HandleSubmit(string text)
        {
            if (isDialogOpen)
            {
                CloseBoardSession();
                return;
            }

            if (isLeftMode)
            {
                // Two-step entry: clearing isLeftMode and setting isLinkEditing sends the next
                // typed text to rightField, and the next submit reaches StartEmailLogin.
                isLeftMode = false;
                isLinkEditing = true;
                return;
            }

            if (isLinkEditing)
            {
                StartEmailLogin();
                return;
            }

            if (isMenuNavigating)
            {
                SubmitBirthDate();
                return;
            }

            if (isCaptionMode)
            {
                SubmitNickname();
                return;
            }

            if (cpu)
            {
                EndCountEntry(true);
                return;
            }

            if (cameraFrozen)
            {
                ConfirmExchange();
                return;
            }

            if (isPlaybackActive)
            {
                // The flag is cleared before ActivePanel?.b() runs, and the call is skipped when
                // there is no active panel.
                isPlaybackActive = false;
                ActivePanel?.b();
                return;
            }

            if (hudHidden)
            {
                ConfirmSkillUse();
                return;
            }

            if (hasUnread)
            {
                FocusMessageInput();
                return;
            }

            if (isDialogOpen2)
            {
                SubmitCurrent();
                return;
            }

            if (isInputFocused)
            {
                ReleaseFocus();
                return;
            }

            if (broadcastInputFocused)
            {
                SubmitBroadcast();
                return;
            }

            if (isRenameActive)
            {
                EndMemoInput();
                return;
            }

            if (bannedWordInputFocused)
            {
                AddBannedWord();
                return;
            }

            if (isBrowseMode)
            {
                EndSearch();
                return;
            }

            if (isConfirmDialogOpen)
            {
                StopMusic();
                return;
            }

            if (isCommandPaletteOpen)
            {
                EndSearchFocus();
                return;
            }

            if (isHexEditing)
            {
                // The typed hex value is applied while hex edit mode is still active; the mode is
                // ended afterwards.
                ApplyHexInput();
                EndHexEdit();
                return;
            }

            aA(text);
        }

        /// <summary>
        /// Scrolling does something only while isPendingClose is set. A negative delta steps back
        /// in history; zero or positive steps forward.
        /// </summary>
        private void HandleScroll(int delta)
        {
            if (isPendingClose)
            {
                if (delta < 0)
                {
                    HistoryPrevious();
                    return;
                }

                HistoryNext();
            }
        }

        /// <summary>
        /// Multiplies, clamps to 0..255 and truncates, e.g. 200 with scale 1.5 gives 300, clamped
        /// to 255; a negative scale gives 0.
        /// </summary>
        private static int ScaleAlpha(int value, ref BadgeScale scale)
        {
            return (int)Math.Clamp(value * scale.Value, 0f, 255f);
        }

        /// <summary>
        /// Does nothing if the batch already uses the wanted mode. Otherwise it ends the current
        /// batch, which flushes sprites drawn so far with the old blend, and begins a new one with
        /// the same scissor state and transform. It must be called between Begin and End.
        /// </summary>
        private void SetAdditiveBlend(bool additive, ref BlendToggle blend)
        {
            if (additive == blend.IsActive)
            {
                return;
            }

            spriteBatch.End();
            spriteBatch.Begin(SpriteSortMode.Deferred, additive ? additiveBlend : BlendState.AlphaBlend, additive ? SamplerState.LinearClamp : defaultSampler, null, scissorState, null, blend.Transform);
            blend.IsActive = additive;
        }

        /// <summary>
        /// Adds the Left/Top offsets, then, unless Right is exactly 1, scales the point toward
        /// (Bottom, Spacing) by Right. Example: Left 0, x 10, Bottom 0, Right 0.5 gives an X of 5.
        /// </summary>
        private static Vector2 InterpolatePosition(float x, float y, ref EasingState easing)
        {
            float num = easing.Left + x;
            float num2 = easing.Top + y;
            if (easing.Right != 1f)
            {
                return new Vector2(easing.Bottom + (num - easing.Bottom) * easing.Right, easing.Spacing + (num2 - easing.Spacing) * easing.Right);
            }

            return new Vector2(num, num2);
        }

        private RenderTarget2D CreateRenderTarget(int width, int height)
        {
            // Width and height are raised to at least 1, so a zero or negative size still yields a
            // valid target. DiscardContents means the contents are not kept once another target is
            // set.
            return new RenderTarget2D(base.GraphicsDevice, Math.Max(1, width), Math.Max(1, height), false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
        }

        private System.Threading.Tasks.Task RunPendingTasks()
        {
            // The default token is passed, so the work started here cannot be cancelled by this
            // caller.
            return asyncRunner.A(default(CancellationToken));
        }

        /// <summary>
        /// Stores the font bytes and label in static fields for later use. fontBytes must be
        /// non-null because its length is logged.
        /// </summary>
        internal static void LoadFallbackFont(byte[] fontBytes, string label)
        {
            SwapScriptBytes = fontBytes;
            cjkCheckMessage = label;
            LogBoot("cjk fallback=" + label + " bytes=" + fontBytes.Length);
        }

        private static bool FitsOnLine(string text, ref FontMeasure measure)
        {
            // Returns true when the measured width is more than two units larger than
            // measure.Size, e.g. width 102.5 against Size 100.
            return measure.Font.MeasureString(text, null, 0f, 0f, FontSystemEffect.None, 0).X > measure.Size + 2f;
        }

        private static int ScaleToPixels(int value, ref OpacityHolder holder)
        {
            // Same clamp as ScaleAlpha, but the factor is holder.Opacity.
            return (int)Math.Clamp(value * holder.Opacity, 0f, 255f);
        }

        private void DrawPanel(Vector2 start, Vector2 end, Color color, ref DrawState state)
        {
            ui.A(start, end, state.Offset, color);
        }

        private void DrawRow(Rectangle bounds, int count, ref ButtonState state)
        {
            DrawCountBadge(bounds, count, state.Enabled);
        }

        /// <summary>
        /// Draws a framed header with the title, then always five slots in a row. Slots past
        /// members.Count are drawn empty, and members past the fifth are not shown. Returns the y
        /// just below the slot row so the caller can stack the next section.
        /// </summary>
        private int DrawPersonList(int y, string title, List<Item> members, bool removable, ref ButtonState layout)
        {
            Rectangle act = new Rectangle(layout.Index, y, layout.Row, layout.Column);
            ui.A(act, UiRenderer.Steel(52), ui.A(5f));
            ui.A(new Rectangle(act.X + ui.A(1f), act.Y + ui.A(1f), act.Width - ui.A(2f), act.Height - ui.A(2f)), UiRenderer.A(9, 16, 28, 174), ui.A(4f));
            ui.A(title, new Rectangle(layout.Index, y + ui.A(layout.Enabled ? 1f : 2f), layout.Row, ui.A(18f)), layout.Enabled ? 12f : 13f, Color.White);
            // The slot row starts layout.Width below the header's top edge.
            int num = y + layout.Width;
            for (int i2 = 0; i2 < 5; i2++)
            {
                // Slot x is X3 + i*(Y3+Hover); with X3 10, Y3 40 and Hover 4, slot 2 starts at 98.
                Rectangle rectangle = new Rectangle(layout.X3 + i2 * (layout.Y3 + layout.Hover), num, layout.Y3, layout.Y3);
                bool flag = i2 < members.Count;
                // Only filled slots react to the pointer, and none do while layout.Active is set.
                bool flag2 = flag && !layout.Active && UiRenderer.A(rectangle, pointerPosition);
                ui.A(rectangle, flag2 ? UiRenderer.C(118) : UiRenderer.Steel(66), ui.A(6f));
                ui.A(new Rectangle(rectangle.X + ui.A(1f), rectangle.Y + ui.A(1f), rectangle.Width - ui.A(2f), rectangle.Height - ui.A(2f)), flag2 ? UiRenderer.A(10, 32, 52, 150) : UiRenderer.A(8, 13, 24, 128), ui.A(5f));
                if (flag)
                {
                    DrawStackItem(rectangle, members[i2]);
                    DrawRow(rectangle, members[i2].a, ref layout);
                    if (flag2 && clickPending)
                    {
                        // In a removable list a click removes the member's A key from
                        // balanceHistory and sends the update. Otherwise the member is selected
                        // and the item detail view is closed.
                        if (removable)
                        {
                            balanceHistory.Remove(members[i2].A);
                            SendAmountUpdate();
                        }
                        else
                        {
                            selectedItem = members[i2];
                            isItemDetailShown = false;
                            ResetInteractionState();
                        }

                        // Clearing the flag stops later slots, and any later code checking
                        // clickPending, from acting on the same click.
                        clickPending = false;
                    }
                }
            }

            return num + layout.Y3;
        }

        private void DrawButton(Rectangle bounds, string label, bool selected, ref ButtonState state)
        {
            ui.A(bounds, selected ? UiRenderer.C(128) : UiRenderer.Steel(64), ui.A(8f));
            ui.A(new Rectangle(bounds.X + ui.A(1f), bounds.Y + ui.A(1f), bounds.Width - ui.A(2f), bounds.Height - ui.A(2f)), selected ? UiRenderer.A(8, 42, 58, 176) : UiRenderer.A(8, 12, 22, 126), ui.A(7f));
            // The font size is 11 when state.Enabled is set and 12 otherwise.
            ui.A(label, bounds, state.Enabled ? 11f : 12f, selected ? Color.White : new Color(160, 168, 180));
        }

        private void ShowColorCode(uint color)
        {
            // Uppercase hex with at least six digits, e.g. 0x00ABCD gives "00ABCD"; values above
            // 0xFFFFFF give more digits.
            detailField.A(color.ToString("X6"), true);
        }

        private static string GetJsonString(string name, ref AwardJsonReader reader)
        {
            // A missing property or any non-string kind, JSON null included, yields "".
            if (!reader.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            {
                return "";
            }

            return value.GetString() ?? "";
        }

        private static int GetJsonInt(string name, ref AwardJsonReader reader)
        {
            // Missing or non-number values give 0. GetInt32 throws for numbers that are not 32-bit
            // integers, such as 1.5.
            if (!reader.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            {
                return 0;
            }

            return value.GetInt32();
        }

        private static bool GetJsonBool(string name, ref AwardJsonReader reader)
        {
            if (reader.Element.TryGetProperty(name, out var value))
            {
                // Only a JSON true literal counts; the string "true" gives false.
                return value.ValueKind == JsonValueKind.True;
            }

            return false;
        }

        /// <summary>
        /// Maps a vertical offset to an insert index. Each timer row is drag.Speed tall, and a gap
        /// of drag.End sits before index drag.Start. An offset inside the gap gives -1, and one
        /// past every row gives ActiveTimers.Count. Example: Speed 20, End 10, Start 1 and three
        /// timers: 5 gives 0, 25 gives -1, 35 gives 1 and 100 gives 3.
        /// </summary>
        private int FindSlotIndex(float offset, ref DragState drag)
        {
            int num = 0;
            float num2 = 0f;
            // The loop runs one step past the last timer so that a gap placed after the final row
            // is still counted.
            for (int i = 0; i <= ActiveTimers.Count; i++)
            {
                if (i == drag.Start)
                {
                    if (offset < num2 + drag.End)
                    {
                        return -1;
                    }

                    num2 += drag.End;
                }

                if (i >= ActiveTimers.Count)
                {
                    break;
                }

                if (offset < num2 + drag.Speed)
                {
                    return num;
                }

                num2 += drag.Speed;
                num++;
            }

            return ActiveTimers.Count;
        }

        internal static float GetAspectRatio(Viewport viewport)
        {
            // Long side over short side, so the result is never below 1; the short side is at
            // least 1 to avoid dividing by zero. 1920x1080 gives about 1.78.
            return Math.Max(viewport.Width, viewport.Height) / Math.Max(1f, Math.Min(viewport.Width, viewport.Height));
        }

        private void OnAudioData(byte[] data)
        {
            if (!isAudioDisabled)
            {
                // Data is dropped when audio is disabled or there is no listener.
                Listener?.A(data);
            }
        }

        internal static bool IsNotWhiteSpace(char c)
        {
            return !char.IsWhiteSpace(c);
        }

        /// <summary>
        /// Looks under Assets/Wav beside the executable first, then under Assets/Wav relative to
        /// the current working directory. Returns null if neither file exists.
        /// </summary>
        internal static string FindAssetPath(string fileName)
        {
            string[] array = new string[2] { AppContext.BaseDirectory, "" };
            for (int i = 0; i < array.Length; i++)
            {
                string text = Path.Combine(array[i], "Assets", "Wav", fileName);
                if (File.Exists(text))
                {
                    return text;
                }
            }

            return null;
        }

        private void LoadTranslations(ProductInfo[] entries)
        {
            ProductInfo[] array = entries;
            foreach (ProductInfo entry in array)
            {
                // Entries whose b() is empty are skipped, so any text already stored for that key
                // stays. A later entry with the same key overwrites an earlier one.
                if (entry.b().Length > 0)
                {
                    LocalizedText[entry.a()] = entry.b();
                }
            }
        }

        /// <summary>
        /// Lays squares out right to left: Min moves left by the square size, the square is placed
        /// there, then Min moves left again by the High gap. With Min 100, Max 20 and High 4, the
        /// first square is at x 80 and the next at x 56.
        /// </summary>
        private static Rectangle TakeNextRect(ref PanelLayout2 layout)
        {
            layout.Min -= layout.Max;
            Rectangle result = new Rectangle(layout.Min, layout.Low, layout.Max, layout.Max);
            layout.Min -= layout.High;
            return result;
        }

        private bool IsTargetHit(Rectangle target, ref HitState hit)
        {
            // Needs hit.Pressed, and both the current hit.Position and the stored clickPosition
            // must pass UiRenderer.A against the target.
            return hit.Pressed && UiRenderer.A(target, hit.Position) && UiRenderer.A(target, clickPosition);
        }

        private void ConfigureHost(NoteListPanel panel)
        {
            panel.ShowMessages(BuildTradeList());
        }

        private static int ReadJsonNumber(string name, ref ItemJson item)
        {
            // Same rules as GetJsonInt, reading from an ItemJson element.
            if (!item.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            {
                return 0;
            }

            return value.GetInt32();
        }

        private static float LayoutX(float value, ref Frame frame)
        {
            // Converts from a 72-unit design space, e.g. 36 with Y4 200 gives X4 + 100. LayoutY
            // and LayoutSize use the same Y4 scale, so proportions are kept.
            return frame.X4 + value / 72f * frame.Y4;
        }

        private static float LayoutY(float value, ref Frame frame)
        {
            return frame.Width + value / 72f * frame.Y4;
        }

        private static float LayoutSize(float value, ref Frame frame)
        {
            return value / 72f * frame.Y4;
        }

        /// <summary>
        /// Each drawn line adds its height to cursor.Total, so the caller reads Total afterwards as
        /// the next y. A null family draws one message line and returns.
        /// </summary>
        private void DrawFamilyCard(string heading, FamilyInfo family, bool isOwnFamily, ref CardCursor cursor)
        {
            ui.A(heading, new Vector2(cursor.Page, cursor.Total), 12f, isOwnFamily ? UiRenderer.D(255) : UiRenderer.C(255));
            cursor.Total += ui.A(17f);
            if (family == null)
            {
                ui.A(isOwnFamily ? dop("미혼 — 아래에서 혼인신고를 할 수 있어요.") : dop("소속된 원가족이 없어요."), new Vector2(cursor.Page + ui.A(4f), cursor.Total), 10f, new Color(150, 162, 178));
                cursor.Total += ui.A(17f);
                return;
            }

            ui.A(family.Title + " ♥ " + family.Body + (family.IsOpen ? dop(" (가족방)") : ""), new Vector2(cursor.Page + ui.A(4f), cursor.Total), 11f, Color.White);
            cursor.Total += ui.A(16f);
            string text = ((family.Lines.Count <= 0) ? dop("자녀 없음") : (dop("자녀: ") + string.Join(", ", family.Lines)));
            ui.A(text, new Vector2(cursor.Page + ui.A(4f), cursor.Total), 10f, new Color(190, 200, 214));
            cursor.Total += ui.A(16f);
            // ui.b is evaluated before !cursor.Loaded, so the button is still drawn while Loaded
            // is set; only its action is held back.
            if (family.IsOpen && ui.b(new Rectangle(cursor.Page + ui.A(4f), cursor.Total, ui.A(140f), ui.A(24f)), dop("가족방 가기"), 11f) && !cursor.Loaded)
            {
                Listener?.E(!isOwnFamily);
            }

            // Space for the button is reserved whenever the family is open, whether or not it was
            // clicked.
            if (family.IsOpen)
            {
                cursor.Total += ui.A(28f);
            }

            // The divorce notice appears only on the player's own card and only when Footer has
            // text. The cancel button also requires IsLocked, and its click calls Listener Q and
            // then P.
            if (isOwnFamily && family.Footer.Length > 0)
            {
                ui.A(A("이혼 진행 중 — 합의 없으면 {0} 자동 이혼", new object[] { family.Footer }), new Vector2(cursor.Page + ui.A(4f), cursor.Total), 10f, new Color(240, 150, 120));
                cursor.Total += ui.A(16f);
                if (family.IsLocked && ui.b(new Rectangle(cursor.Page + ui.A(4f), cursor.Total, ui.A(140f), ui.A(24f)), dop("이혼 요청 취소"), 11f) && !cursor.Loaded)
                {
                    Listener?.Q();
                    Listener?.P();
                }

                if (family.IsLocked)
                {
                    cursor.Total += ui.A(28f);
                }
            }
        }

        internal static Rectangle MakeRectangle(float x, float y, float width, float height)
        {
            // The position is truncated, and width and height are raised to 1 before truncation,
            // so 0.3 gives 1.
            return new Rectangle((int)x, (int)y, (int)MathF.Max(1f, width), (int)MathF.Max(1f, height));
        }

        private static bool IsPointInside(System.Numerics.Vector2 point, ref BoundsState bounds)
        {
            // X must lie in Left..Top and Y in Right..Bottom, with all bounds inclusive.
            return point.X >= bounds.Left && point.X <= bounds.Top && point.Y >= bounds.Right && point.Y <= bounds.Bottom;
        }

        private void DrawShadowedText(string text, Vector2 position, Color color, ref FontHolder font)
        {
            // The shadow is drawn first, offset in proportion to font.Size, so the coloured text
            // lands on top.
            spriteBatch.DrawString(font.Font, text, position + new Vector2(font.Size * 0.45f, font.Size * 0.55f), new Color(0, 0, 0, 145));
            spriteBatch.DrawString(font.Font, text, position, color);
        }

        private static int ComputeCellSize(float value, ref BarMetrics metrics)
        {
            // Scales against a reference of 28 and never returns less than 1, e.g. 14 with Index
            // 56 gives 28 and 0.1 with Index 1 gives 1.
            return Math.Max(1, (int)MathF.Round(value * metrics.Index / 28f));
        }

        private static int ComputeIconSize(float value, ref IconScale scale)
        {
            return Math.Max(1, (int)MathF.Round(value * scale.Value / 28f));
        }

        private static int ComputeSmallIconSize(float value, ref CounterHolder holder)
        {
            // Same rule as ComputeIconSize, but against a reference of 23.
            return Math.Max(1, (int)MathF.Round(value * holder.Count / 23f));
        }

        private static float GridX(float value, ref BoxValues box)
        {
            // GridX and GridSize scale by Top, while GridY scales by Bottom, so the two axes can
            // use different factors.
            return box.Left + value / 72f * box.Top;
        }

        private static float GridY(float value, ref BoxValues box)
        {
            return box.Right + value / 72f * box.Bottom;
        }

        private static float GridSize(float value, ref BoxValues box)
        {
            return value / 72f * box.Top;
        }

        private static float CellX(float value, ref CellLayout cell)
        {
            // Same mapping as the grid helpers, read from a CellLayout.
            return cell.Left + value / 72f * cell.Top;
        }

        private static float CellY(float value, ref CellLayout cell)
        {
            return cell.Right + value / 72f * cell.Bottom;
        }

        private static float CellSize(float value, ref CellLayout cell)
        {
            return value / 72f * cell.Top;
        }

        private void DrawSpriteRegion(int sourceX, int sourceY, int sourceWidth, int sourceHeight, int destX, int destY, int destWidth, int destHeight, ref ColorTintHolder tint)
        {
            // Draws nothing when the destination width or height is zero or negative; the source
            // rectangle is not checked.
            if (destWidth > 0 && destHeight > 0)
            {
                spriteBatch.Draw(frameTexture, new Rectangle(destX, destY, destWidth, destHeight), new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight), tint.Color);
            }
        }

        private void DrawSpriteRegionSafe(int sourceX, int sourceY, int sourceWidth, int sourceHeight, int destX, int destY, int destWidth, int destHeight, ref BorderDrawContext context)
        {
            if (destWidth > 0 && destHeight > 0)
            {
                // Same as DrawSpriteRegion, except the tint comes from context.Tint.
                spriteBatch.Draw(frameTexture, new Rectangle(destX, destY, destWidth, destHeight), new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight), context.Tint);
            }
        }

        private static int ScaleByClamp(int value, ref ButtonDrawContext context)
        {
            // The scale is clamped to 0..1 first, so 10 with Scale 1.4 gives 10 and with Scale
            // 0.25 gives 3 after rounding.
            return (int)MathF.Round(value * Microsoft.Xna.Framework.MathHelper.Clamp(context.Scale, 0f, 1f));
        }

        internal static int AverageOf(int first, int second)
        {
            // Integer division truncates toward zero: (3 + 4) / 2 gives 3, and (-3 + 0) / 2 gives
            // -1.
            return (first + second) / 2;
        }

        internal static float GetMinScale(float value)
        {
            // On desktop the value is reduced by 1.5 but not below 9, e.g. 18 gives 12 and 12
            // gives 9. On mobile it is returned unchanged.
            if (!IsMobilePlatform())
            {
                return MathF.Max(9f, value / 1.5f);
            }

            return value;
        }

        private static Rectangle MapRectangle(float x, float y, float width, float height, ref ForgeLayout layout)
        {
            // Scales by Delay and offsets by Frame/Step, truncating each part; MapRectangleScaled
            // does the same after subtracting 58 from y.
            return new Rectangle(layout.Frame + (int)(x * layout.Delay), layout.Step + (int)(y * layout.Delay), (int)(width * layout.Delay), (int)(height * layout.Delay));
        }

        private Rectangle InsetRectangle(float inset, ref InsetState state)
        {
            // Shrinks every side by round(inset × Alpha). A small area can end up with a negative
            // width or height.
            int num = (int)MathF.Round(inset * state.Alpha);
            return new Rectangle(state.Area.X + num, state.Area.Y + num, state.Area.Width - 2 * num, state.Area.Height - 2 * num);
        }

        private int ScaleInt(float value, ref InsetState state)
        {
            return Math.Max(1, (int)MathF.Round(value * state.Alpha));
        }

        private void DrawBorderFrame(Color outer, Color inner, Color highlight, Color top, Color bottom, ref InsetState state)
        {
            // Layers are drawn outermost first at insets 2, 3 and 5, so each later layer covers
            // the one before. The highlight is one scaled unit tall along the top of the innermost
            // rectangle.
            ui.A(InsetRectangle(2f, ref state), outer, ScaleInt(3f, ref state));
            ui.A(InsetRectangle(3f, ref state), inner, ScaleInt(2.5f, ref state));
            Rectangle rectangle = InsetRectangle(5f, ref state);
            ui.A(rectangle, top, bottom, ScaleInt(1.5f, ref state), (byte)0);
            ui.A(new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, ScaleInt(1f, ref state)), highlight);
        }

        private Rectangle InsetBounds(float inset, ref BarState state)
        {
            int num = (int)MathF.Round(inset * state.Alpha);
            return new Rectangle(state.Bounds.X + num, state.Bounds.Y + num, state.Bounds.Width - 2 * num, state.Bounds.Height - 2 * num);
        }

        internal static int HalfHeight(Rectangle bounds)
        {
            return Math.Max(1, bounds.Height / 2);
        }

        private void DrawBarFill(Color top, Color middle, Color bottom, Color shine, Rectangle clip, ref BarState state)
        {
            // The middle-to-bottom gradient covers the whole clip, then the top-to-middle gradient
            // is drawn between ui.d and ui.E. ui.d receives the clip intersected with the top 55%
            // of the bar, e.g. 22 of 40 rows.
            ui.A(state.Clip, middle, bottom, HalfHeight(state.Clip), (byte)0);
            Rectangle rectangle = ui.d(Rectangle.Intersect(clip, new Rectangle(state.Clip.X, state.Clip.Y, state.Clip.Width, state.Clip.Height * 55 / 100)));
            ui.A(state.Clip, top, middle, HalfHeight(state.Clip), (byte)0);
            ui.E(rectangle);
            // The shine line sits two scaled units below the top, is inset by the corner radius at
            // each end, is at least 1 pixel tall and is clipped to clip.
            int num = state.Clip.Y + (int)MathF.Round(2f * state.Alpha);
            ui.A(Rectangle.Intersect(clip, new Rectangle(state.Clip.X + HalfHeight(state.Clip), num, Math.Max(0, state.Clip.Width - 2 * HalfHeight(state.Clip)), Math.Max(1, (int)MathF.Round(state.Alpha)))), shine);
        }

        private bool IsKeyPressed(Keys key, ref KeyInputContext input)
        {
            // Edge test: true only when the key is down now and was up in the snapshot saved by
            // UpdateInput.
            if (input.Keys.IsKeyDown(key))
            {
                return !previousKeyboard.IsKeyDown(key);
            }

            return false;
        }

        private static Rectangle MapRectangleScaled(float x, float y, float width, float height, ref LayoutState layout)
        {
            return new Rectangle(layout.Frame + (int)(x * layout.Delay), layout.Step + (int)((y - 58f) * layout.Delay), (int)(width * layout.Delay), (int)(height * layout.Delay));
        }

        /// <summary>
        /// Reads four RGBA bytes at index*4, so index must be in range. Transparent pixels give
        /// false, and non-transparent ones give true only when R+G+B is under 40, e.g.
        /// (10,10,10,255) sums to 30.
        /// </summary>
        private static bool IsOpaquePixel(int index, ref BufferHolder buffer)
        {
            if (buffer.Data[index * 4 + 3] == 0)
            {
                return false;
            }

            if (buffer.Data[index * 4] + buffer.Data[index * 4 + 1] + buffer.Data[index * 4 + 2] < 40)
            {
                return true;
            }

            return false;
        }

        internal static float ComputeLuminance(float red, float green, float blue)
        {
            // Rec. 601 luma weights, which add up to 1.
            return 0.299f * red + 0.587f * green + 0.114f * blue;
        }

        internal static bool IsSimilarColor(byte[] pixels, int offset, int red, int green, int blue, int tolerance)
        {
            // Bytes are read as blue, green, red from the offset. The summed absolute difference
            // must be strictly below tolerance, so a difference of 10+10+10 with tolerance 30
            // gives false.
            return Math.Abs(pixels[offset + 2] - red) + Math.Abs(pixels[offset + 1] - green) + Math.Abs(pixels[offset] - blue) < tolerance;
        }

        private void DrawDot(float x, float y, float radius, Color top, Color bottom, ref BoardDrawContext board)
        {
            // Positions are scaled from board space by Alpha. The side is the scaled diameter with
            // a minimum of 2 pixels, and half of it is passed to ui.A as the last size value.
            int x2 = board.Area.X + (int)MathF.Round((x - radius) * board.Alpha);
            int y2 = board.Area.Y + (int)MathF.Round((y - radius) * board.Alpha);
            int num = Math.Max(2, (int)MathF.Round(radius * 2f * board.Alpha));
            ui.A(new Rectangle(x2, y2, num, num), top, bottom, num / 2, (byte)0);
        }

        private void DrawLine(float x1, float y1, float x2, float y2, Color color, ref BoardDrawContext board)
        {
            int x = board.Area.X + (int)MathF.Round(x1 * board.Alpha);
            int y = board.Area.Y + (int)MathF.Round(y1 * board.Alpha);
            // Each endpoint is scaled and rounded separately, and the rectangle's size is the
            // difference between them.
            ui.A(new Rectangle(x, y, board.Area.X + (int)MathF.Round(x2 * board.Alpha) - x, board.Area.Y + (int)MathF.Round(y2 * board.Alpha) - y), color);
        }

        private void DrawRotatedDot(float x, float y, float size, Color color, ref BoardDrawContext board)
        {
            // The pixel texture is rotated 45° about its centre, and origin 0.5 assumes a 1x1
            // texture. A side of size × √2 × Alpha gives a diamond 2 × size × Alpha wide from tip
            // to tip.
            float num = size * 1.41421f * board.Alpha;
            spriteBatch.Draw(pixelTexture, new Vector2(board.Area.X + x * board.Alpha, board.Area.Y + y * board.Alpha), null, color, MathF.PI / 4f, new Vector2(0.5f, 0.5f), new Vector2(num, num), SpriteEffects.None, 0f);
        }

        internal static float ComputeRowY(int row)
        {
            // Rows are 36 units apart starting at 29, e.g. row 2 gives 101. ComputeOffset uses the
            // same 36 pitch starting at 11.
            return 29 + 36 * row;
        }

        private static Rectangle CenteredSquare(float radius, ref BoundsHolder holder)
        {
            // The diameter is scaled by Scale/36 with a minimum of 2 and centred in Area; an odd
            // leftover pixel goes to the right and bottom.
            int num = Math.Max(2, (int)MathF.Round(radius * 2f * holder.Scale / 36f));
            return new Rectangle(holder.Area.X + (holder.Area.Width - num) / 2, holder.Area.Y + (holder.Area.Height - num) / 2, num, num);
        }

        private static int ComputeOffset(int index, ref OffsetHolder holder)
        {
            return (int)MathF.Round((float)(11 + 36 * index) * holder.Alpha);
        }
    }
}
