/*
 * Lays out, draws and handles input for a detached bottom panel: the menu bar, chat selection and
 * resizing, tab windows, the two club windows and the color picker state. ComputeLayout builds a
 * PanelLayout and caches it under a tuple key. DrawFrame, HandleTouchInput, GetSafeViewport and
 * IsPointInPlayArea all read from that cache, and each returns early or falls back to the full
 * viewport when no layout exists. Controls share the one-shot clickPending flag: whichever control
 * claims a click first clears it, so later controls in the same frame see no click. Both club
 * windows edit the same nameInput through DrawColorPickerPanel. OpenColorPicker sets the callbacks
 * and inputLocked, and CloseColorPicker clears them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using b;
using Imaging;
using Ui;
namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Draws nothing without a font or a layout, and there is no layout while the panel isn't
    /// detached. fallbackTopY and diamondBounds are reset before drawing, so only values set during
    /// this frame's drawing reach HandleTouchInput's hit tests. The menu bar and notifications
    /// share one Begin/End batch, and DrawPanelFrame is called after End, outside that batch.
    /// </summary>
    private void DrawFrame(Viewport viewport, Matrix transform) {
        if (fontSystem == null) {
            return;
        }
        if (ComputeLayout(viewport) is not PanelLayout layout) {
            return;
        }
        float num = GetUiScale(viewport);
        ui.A(spriteBatch, base.GraphicsDevice, pixelTexture, fontSystem, num);
        fallbackTopY = 0;
        diamondBounds = Rectangle.Empty;
        spriteBatch.Begin();
        DrawMenuBar(viewport, layout, num);
        DrawNotifications(layout.WorldBottom(), viewport.Width, num);
        spriteBatch.End();
        DrawPanelFrame(viewport, layout, num);
    }

    /// <summary>
    /// Ignored when not detached or when the text is empty. The list holds at most three entries:
    /// with three present, index 0 is removed before the new one is added, so the count stays 3.
    /// Each entry is stamped with elapsedSeconds.
    /// </summary>
    private void AddChatMessage(string text, Color color) {
		if (!isDetached || string.IsNullOrEmpty(text)) {
			return;
		}
		if (chatMessages.Count >= 3) {
			chatMessages.RemoveAt(0);
		}
		chatMessages.Add((text, color, elapsedSeconds));
    }

    /// <summary>
    /// UpdateHud runs before any branch. The branches then handle one of three cases: an ongoing
    /// chat resize, a tap that starts a resize, or a click dispatched across the bar's controls.
    /// Pointer positions outside the bar reach none of the branches.
    /// </summary>
    private void HandleTouchInput(bool tapped, bool pressed, float deltaTime) {
        HitState hit = new HitState {
            Owner = this,
            Pressed = pressed
        };
        Viewport viewport = base.GraphicsDevice.Viewport;
        if (ComputeLayout(viewport) is not PanelLayout layout) {
            return;
        }
        float num = GetUiScale(viewport);
        hit.Position = pointerPosition;
        UpdateHud(layout, num, deltaTime);
        if (isResizingChat) {
            clickHandled = true;
            // Releasing the pointer ends the resize and calls MarkSettingsDirty(0.35f) without
            // applying this frame's movement.
            if (!pointerDown) {
                isResizingChat = false;
                MarkSettingsDirty(0.35f);
                return;
            }
            // Dragging upward makes the panel taller. For example, a start height of 200 and a
            // start Y of 500 with the pointer at 450 gives 250. At scale 2 that stores 125, which
            // is then clamped between 80 and GetChatHeight. panelHeight is kept in unscaled units.
            float num2 = resizeStartHeight + (resizeStartY - hit.Position.Y);
            panelHeight = Math.Clamp(num2 / num, 80f, GetChatHeight(viewport, num));
        } else if (UiRenderer.A(layout.Bar(), hit.Position) && tapped && hit.Position.Y < layout.Bar().Y + 8f * num) {
            isResizingChat = true;
            resizeStartY = hit.Position.Y;
            resizeStartHeight = layout.ChatPanel().Height;
            clickHandled = true;
        } else if (UiRenderer.A(layout.Bar(), hit.Position)) {
            clickHandled = true;
            // Each control sets handled as soon as the pointer is over it, even when IsTargetHit
            // then fails. This keeps a click on any control from reaching SubmitInput. The emote
            // and diamond areas only claim the click and do nothing else.
            bool handled = false;
            // The loop does not stop at the first match, so overlapping menu rectangles could each
            // call SelectPanel.
            foreach (var item in BuildMenuItems(layout, num)) {
                ChoiceEntry entry = item.Item1;
                Rectangle bounds = item.Item2;
                if (UiRenderer.A(bounds, hit.Position)) {
                    handled = true;
                    if (IsTargetHit(bounds, ref hit)) {
                        SelectPanel(entry.Choice);
                    }
                }
            }
            if (UiRenderer.A(chatToggleBounds, hit.Position)) {
                handled = true;
                if (IsTargetHit(chatToggleBounds, ref hit)) {
                    SelectPanel(ScreenState.GroupCPrimary);
                }
            }
            if (UiRenderer.A(panelButtonBounds, hit.Position)) {
                handled = true;
                if (IsTargetHit(panelButtonBounds, ref hit)) {
                    OpenUrl(GetSiteBaseUrl());
                    clickPending = false;
                }
            }
            // A zero-width voice or photo rectangle is never hit-tested.
            if (layout.Voice().Width > 0 && UiRenderer.A(layout.Voice(), hit.Position)) {
                handled = true;
                if (IsTargetHit(layout.Voice(), ref hit)) {
                    UpdateVoiceChat();
                    clickPending = false;
                }
            }
            if (layout.Photo().Width > 0 && UiRenderer.A(layout.Photo(), hit.Position)) {
                handled = true;
                if (IsTargetHit(layout.Photo(), ref hit)) {
                    OpenPanel();
                    clickPending = false;
                }
            }
            if (UiRenderer.A(layout.Emote(), hit.Position)) {
                handled = true;
            }
            if (diamondBounds != Rectangle.Empty && UiRenderer.A(diamondBounds, hit.Position)) {
                handled = true;
            }
            // A tap on an empty part of the bar submits input unless a close is pending.
            if (tapped && !handled && !isPendingClose) {
                SubmitInput();
            }
        }
    }

    /// <summary>
    /// Handles desktop mouse selection of chat text. It is skipped entirely on mobile, when not
    /// detached, or when there is no chat log. An inactive window, a missing mouse or any active
    /// touch interrupts the drag through EndTouchDrag. awaitingRelease then stays set only while
    /// the button is still held.
    /// </summary>
    private void HandleTextSelection(bool pressed, bool held, bool released, bool hasMouse, float deltaTime, ref bool handled) {
        if (IsMobilePlatform() || !isDetached || chatLog == null) {
            ClearSelection();
            awaitingRelease = false;
            return;
        }
        if (!base.IsActive || !hasMouse || TouchPanel.GetState().Count > 0) {
            EndTouchDrag();
            if (!held) {
                awaitingRelease = false;
            }
            return;
        }
        // While awaitingRelease is set, input is swallowed until the button comes up. Clearing
        // clickPending there keeps that release from clicking something else.
        if (awaitingRelease) {
            handled = true;
            if (!held || released) {
                awaitingRelease = false;
                clickPending = false;
            }
        } else {
            KeyboardState state = Keyboard.GetState();
            Vector2 pointer = pointerPosition;
            // Escape or a pending close clears the selection on every frame it holds.
            if (isPendingClose || state.IsKeyDown(Keys.Escape)) {
                ClearSelection();
            }
            // A new press always drops the old selection, but it starts a new one only inside
            // chatLogBounds and only when there are lines. Following the latest message is turned
            // off, and the target scroll is synced to the current scroll so no scroll animation
            // competes with the drag.
            if (pressed) {
                ClearSelection();
                if (!UiRenderer.A(chatLogBounds, pointer) || chatLines.Count == 0) {
                    return;
                }
                if (isPendingClose) {
                    ClearInput();
                }
                chatFollowLatest = (touchActive = (dragMoved = false));
                targetScrollOffset = scrollOffset;
                selectionStart = (selectionEnd = GetCharIndexAt(pointer));
                selectionPressPoint = pointer;
                isSelecting = true;
            }
            if (isSelecting) {
                handled = true;
                // Autoscroll starts only after the pointer moves more than 3 px from the press
                // point (9 is 3 squared). The edge zone is min(24, a quarter of the log height).
                // Speed runs from 0 to 3: positive above the top zone, negative below the bottom
                // zone. For example, with a 200 px log the edge is 24, and a pointer 12 px below
                // the top gives 0.5. With 20 px rows and a dt of 0.016 that moves 1.6 px. Clamping
                // dt to 0.1 caps one frame at 3 rows, and the offset stays within 0 to lines *
                // rowHeight - height.
                if (held && Vector2.DistanceSquared(pointer, selectionPressPoint) > 9f) {
                    float edge = Math.Min(24f, (chatLogBottom - chatLogTop) * 0.25f);
                    float num = ((pointer.Y < chatLogTop + edge) ? Math.Clamp((chatLogTop + edge - pointer.Y) / edge, 0f, 3f) : ((!(pointer.Y > chatLogBottom - edge)) ? 0f : (-Math.Clamp((pointer.Y - chatLogBottom + edge) / edge, 0f, 3f))));
                    float num2 = Math.Max(0f, chatLines.Count * chatRowHeight - (chatLogBottom - chatLogTop));
                    scrollOffset = Math.Clamp(scrollOffset + num * chatRowHeight * 10f * Math.Clamp(deltaTime, 0f, 0.1f), 0f, num2);
                    targetScrollOffset = scrollOffset;
                }
                // The end index follows the pointer every frame. Release ends the drag but keeps
                // the range for copying.
                selectionEnd = GetCharIndexAt(pointer);
                if (released || !held) {
                    isSelecting = false;
                    clickPending = false;
                }
            }
            // The copy modifier is Control, or on macOS also the Windows keys, which MonoGame uses
            // for Command. Copy fires only on the frame C goes down, compared against
            // previousKeyboard. The selection indices are character offsets into chatText.
            bool flag = state.IsKeyDown(Keys.LeftControl) || state.IsKeyDown(Keys.RightControl) || (OperatingSystem.IsMacOS() && (state.IsKeyDown(Keys.LeftWindows) || state.IsKeyDown(Keys.RightWindows)));
            if (HasSelection() && flag && state.IsKeyDown(Keys.C) && !previousKeyboard.IsKeyDown(Keys.C)) {
                int start = Math.Min(selectionStart, selectionEnd);
                TrySetClipboard(chatText.Substring(start, Math.Abs(selectionEnd - selectionStart)));
            }
        }
    }

    /// <summary>
    /// True only on a non-mobile platform, while detached, and when a selection exists or is being
    /// made.
    /// </summary>
    private void IsInputEnabled(ref bool enabled) {
        enabled = !IsMobilePlatform() && isDetached && (HasSelection() || isSelecting);
    }

    /// <summary>
    /// An interrupted selection turns into awaitingRelease, so the still-held button cannot act
    /// until it is released.
    /// </summary>
    private void EndTouchDrag() {
        awaitingRelease |= isSelecting;
        isSelecting = false;
    }

    /// <summary>
    /// Scroll snaps back to 0 unless a selection is present or in progress, so the view is not
    /// pulled out from under selected text.
    /// </summary>
    private void ResetScrollOffset() {
        bool enabled = false;
        IsInputEnabled(ref enabled);
        if (!enabled) {
            scrollOffset = (targetScrollOffset = 0f);
        }
    }

    /// <summary>
    /// Acts only when detached, on desktop and with forwardInput set. States without a window key
    /// are left unhandled. For a keyed state it sets handled and returns the screen to
    /// GroupAPrimary if it was showing that state. It then calls WindowRegistry.a or
    /// WindowRegistry.B depending on primary, and resets that key's selections to -1 and its status
    /// strings to empty.
    /// </summary>
    private void ResetTabData(ScreenState state, ref bool handled, bool primary) {
        LazyResolver resolver = new LazyResolver {
            game = this
        };
        if (!isDetached || !IsDesktopPlatform() || !forwardInput) {
            return;
        }
        resolver.key = GetWindowKey(state);
        if (resolver.key != null) {
            handled = true;
            if (screen == state) {
                screen = ScreenState.GroupAPrimary;
            }
            if (primary) {
                WindowRegistry.a(resolver.key, resolver.A);
            } else {
                WindowRegistry.B(resolver.key, resolver.a);
            }
            if (resolver.key == "friend") {
                friendSelection = -1;
                connection?.U();
            }
            if (resolver.key == "note") {
                noteSelection = -1;
                connection?.X();
                // notesRequested records that X has been sent. SendNote skips its own X while the
                // flag is set.
                notesRequested = true;
            }
            if (resolver.key == "item") {
                itemSelection = (itemSubSelection = (itemHoverSelection = -1));
                itemStatus = "";
            }
            if (resolver.key == "myinfo") {
                StatusMessage = "";
                profileItems.Clear();
                connection?.P();
                connection?.m();
                hasAwardsLoaded = true;
            }
            if (resolver.key == "bus") {
                busStatus = "";
            }
            if (resolver.key == "settings") {
                settingsStatus = "";
            }
            if (resolver.key == "ability") {
                abilityStatus = "";
                isUsingSkill = false;
            }
            if (resolver.key == "job") {
                jobStatus = "";
            }
            if (resolver.key == "map") {
                mapStatus = (mapSearchText = "");
                mapSelectedId = (mapHoverId = 0L);
            }
        }
    }

    /// <summary>
    /// Leaves result unchanged unless detached on desktop with a window key for the state.
    /// </summary>
    private void ReadTabFlag(ScreenState state, ref bool result) {
        if (isDetached && IsDesktopPlatform()) {
            string text = GetWindowKey(state);
            if (text != null) {
                result = WindowRegistry.a(text);
            }
        }
    }

    /// <summary>
    /// Returns without setting handled when the guard fails. The request is built first so its
    /// items can be filled in afterwards.
    /// </summary>
    private void SendNote(long number, string text, int count, ref bool handled) {
        NoteRequest request = new NoteRequest {
            number = number,
            text = text,
            count = count
        };
        if (!isDetached || !IsDesktopPlatform() || !forwardInput) {
            return;
        }
        handled = true;
        if (screen == ScreenState.GroupDSecondary) {
            screen = ScreenState.GroupAPrimary;
        }
        request.items = BuildTradeList();
        noteSelection = conversations.A();
        // X is sent only once until something clears notesRequested; ResetTabData's note branch
        // sets the same flag.
        if (!notesRequested) {
            connection?.X();
            notesRequested = true;
        }
        // The ??= pattern creates the scene delegate on first use and then reuses the cached one.
        WindowRegistry.A<NoteListPanel>("note", CjkFontLoader.CreateScene ?? (CjkFontLoader.CreateScene = CjkFontLoader.Instance.CreateDefaultScene), request.A);
    }

    /// <summary>
    /// hoverItem expires one second after hoverItemTime. While it is fresh and ScrollOffset lies in
    /// the play area, the drag fields are temporarily replaced so DrawStackPreview draws hoverItem
    /// as if it were being dragged at ScrollOffset. pressOrigin is placed far from any on-screen
    /// point.
    /// </summary>
    private void DrawHoverPreview(Viewport viewport, Matrix transform) {
        if (hoverItem == null || elapsedSeconds - hoverItemTime > 1f) {
            hoverItem = null;
        } else if (IsPointInPlayArea(ScrollOffset)) {
            DragMode savedMode = dragMode;
            Item savedSource = dragSource;
            bool savedStarted = dragStarted;
            Vector2 savedPointer = pointerPosition;
            Vector2 savedPress = pressOrigin;
            dragMode = DragMode.Ready;
            dragSource = hoverItem;
            dragStarted = true;
            pointerPosition = ScrollOffset;
            pressOrigin = new Vector2(-9999f, -9999f);
            // The finally block restores every swapped field, even if drawing throws, so the fake
            // drag never leaks into real input handling.
            try {
                DrawStackPreview(viewport, transform);
            }
            finally {
                dragMode = savedMode;
                dragSource = savedSource;
                dragStarted = savedStarted;
                pointerPosition = savedPointer;
                pressOrigin = savedPress;
            }
        }
    }

    /// <summary>
    /// Can only set result to true, so the caller's starting value stands otherwise. Any state with
    /// a window key qualifies. GroupDPrimary and GroupFSecondary also qualify when MenuKeys
    /// contains "trade" or "shop" respectively.
    /// </summary>
    private void CheckTabAvailable(ScreenState state, ref bool result) {
        if (!isDetached || !IsDesktopPlatform()) {
            return;
        }
        if (GetWindowKey(state) != null) {
            result = true;
        } else if (state == ScreenState.GroupDPrimary && MenuKeys.Contains("trade")) {
            result = true;
        } else if (state == ScreenState.GroupFSecondary && MenuKeys.Contains("shop")) {
            result = true;
        }
    }

    /// <summary>
    /// True only when detached, on desktop, with the keyword in MenuKeys and IsMapItemMenuSupported
    /// false for it.
    /// </summary>
    private void CheckKeywordAvailable(string keyword, ref bool result) {
        if (isDetached && IsDesktopPlatform() && MenuKeys.Contains(keyword) && !IsMapItemMenuSupported(keyword)) {
            result = true;
        }
    }

    private bool HasKeyword(string keyword) {
        bool result = false;
        CheckKeywordAvailable(keyword, ref result);
        return result;
    }

    /// <summary>
    /// Returns null when not detached. The key covers viewport size, panel height, scale, both
    /// balances, voice and shop availability, and the font system reference. A null result is
    /// cached like any other. Any new input that LayoutPanels reads must be added to this key, or
    /// changes to it will be served from the stale cache.
    /// </summary>
    private PanelLayout? ComputeLayout(Viewport viewport) {
        if (!isDetached) {
            return null;
        }
        var item = (viewport.Width, viewport.Height, panelHeight, isDetached, scaler.a(viewport) * uiScale, balance, diamondBalance, Settings != null && !isVoiceDisabled, Account != null && !diamondShopHidden, (object)(fallbackFontSystem ?? fontSystem));
        if (layoutCached && layoutCacheKey.Equals(item)) {
            return cachedLayout;
        }
        PanelLayout? result = null;
        if (isDetached) {
            LayoutPanels(viewport, ref result);
        }
        layoutCacheKey = item;
        cachedLayout = result;
        layoutCached = true;
        return result;
    }

    private Viewport GameViewport() {
        Viewport viewport = base.GraphicsDevice.Viewport;
        return GetSafeViewport(viewport);
    }

    /// <summary>
    /// When the panel covers the bottom of the screen, the returned viewport stops at WorldBottom.
    /// For example, 1280x720 with WorldBottom 560 gives (0, 0, 1280, 560).
    /// </summary>
    private Viewport GetSafeViewport(Viewport viewport) {
        if (ComputeLayout(viewport) is PanelLayout layout && layout.WorldBottom() < viewport.Height) {
            return new Viewport(0, 0, viewport.Width, layout.WorldBottom());
        }
        return viewport;
    }

    /// <summary>
    /// A point counts as in the play area only if it is inside the device viewport and, when a
    /// layout exists, above WorldBottom.
    /// </summary>
    private bool IsPointInPlayArea(Vector2 point) {
        if (!IsPointInViewport(point)) {
            return false;
        }
        if (ComputeLayout(base.GraphicsDevice.Viewport) is PanelLayout layout) {
            return point.Y < layout.WorldBottom();
        }
        return true;
    }

    /// <summary>
    /// Bounds are half-open: X in [0, width) and Y in [0, height).
    /// </summary>
    private bool IsPointInViewport(Vector2 point) {
        Viewport viewport = base.GraphicsDevice.Viewport;
        if (point.X >= 0f && point.Y >= 0f && point.X < viewport.Width) {
            return point.Y < viewport.Height;
        }
        return false;
    }

    /// <summary>
    /// Marks the club window open, resets its list scroll, and calls r and S on the connection when
    /// one exists.
    /// </summary>
    private void ResetChatState() {
        isClubWindowOpen = true;
        nameInput.d();
        clubListScroll = 0f;
        connection?.r();
        connection?.S();
    }

    /// <summary>
    /// Sends club ids in the current myClubs order, so every reorder must call this afterwards.
    /// </summary>
    private void SyncClubIds() {
        List<long> list = new List<long>(myClubs.Count);
        foreach (var item in myClubs) {
            list.Add(item.Item1);
        }
        connection?.A((IEnumerable<long>)list);
    }

    /// <summary>
    /// Both indices must be in range, and the two entries must share Item5. For example, in [A(x),
    /// B(x), C(y)], swapping 1 and 2 is refused.
    /// </summary>
    private void SwapClubEntries(int first, int second) {
        if (first >= 0 && second >= 0 && first < myClubs.Count && second < myClubs.Count && !(myClubs[first].Item5 != myClubs[second].Item5)) {
            (myClubs[first], myClubs[second]) = (myClubs[second], myClubs[first]);
            SyncClubIds();
        }
    }

    /// <summary>
    /// order collects each distinct Item5 in first-seen order for ClubSortContext.A to use.
    /// List.Sort is not stable, so entries that compare equal may change places.
    /// </summary>
    private void SortClubsByName() {
        ClubSortContext context = new ClubSortContext {
            order = new List<string>()
        };
        foreach (var item in myClubs) {
            if (!context.order.Contains(item.Item5)) {
                context.order.Add(item.Item5);
            }
        }
        myClubs.Sort(context.A);
        SyncClubIds();
    }

    /// <summary>
    /// Closes both club windows. If the text field was focused, it also unfocuses it and calls
    /// ActivePanel?.b().
    /// </summary>
    private void CloseClubPanel() {
        isClubWindowOpen = (isClubManagerOpen = false);
        if (isPlaybackActive) {
            isPlaybackActive = false;
            ActivePanel?.b();
        }
    }

    /// <summary>
    /// Draws the nameInput text box, despite the method's name. The border color reflects
    /// isPlaybackActive, which acts as the focus flag. The inner fill is inset by 1 scaled px on
    /// each side. A click inside consumes clickPending, clears pending input if a close is pending,
    /// focuses the field, logs PanelKind.Opened and places the caret at the click's X. The
    /// rectangle is returned unchanged.
    /// </summary>
    private Rectangle DrawColorPickerPanel(Rectangle bounds, string placeholder) {
        ui.A(bounds, isPlaybackActive ? UiRenderer.C(165) : UiRenderer.Steel(80), ui.A(6f));
        ui.A(new Rectangle(bounds.X + ui.A(1f), bounds.Y + ui.A(1f), bounds.Width - ui.A(2f), bounds.Height - ui.A(2f)), UiRenderer.A(20, 44, 48, 178), UiRenderer.A(8, 18, 25, 168), ui.A(5f), 28);
        float x = (float)bounds.X + ui.A(10f);
        float y = (float)bounds.Y + ui.A(8f);
        DrawEditableText(nameInput, isPlaybackActive, x, y, 13f, placeholder, new Microsoft.Xna.Framework.Color(140, 152, 168), bounds);
        if (UiRenderer.A(bounds, pointerPosition) && clickPending) {
            clickPending = false;
            if (isPendingClose) {
                ClearInput();
            }
            isPlaybackActive = true;
            AppendToChatLog(PanelKind.Opened);
            SetCaretAtPoint(nameInput, x, pointerPosition.X, 13f);
        }
        return bounds;
    }

    /// <summary>
    /// The window is capped at 330x430 scaled px and kept inside the viewport's margins. It is
    /// centered and then shifted by the stored "club" offset, and its top 34 px strip is draggable.
    /// num3 is the running Y cursor, moving down section by section.
    /// </summary>
    private void DrawClubWindow(Viewport viewport) {
        int width = Math.Min(ui.A(330f), viewport.Width - ui.A(16f));
        int height = Math.Min(ui.A(430f), viewport.Height - ui.A(24f));
        Vector2 vector = GetPanelPosition("club", width, height, viewport, 12);
        Rectangle rectangle = new Rectangle((viewport.Width - width) / 2 + (int)vector.X, (viewport.Height - height) / 2 + (int)vector.Y, width, height);
        clubWindowBounds = rectangle;
        ui.f(rectangle);
        TryDragPanel("club", 63, new Rectangle(rectangle.X, rectangle.Y, width, ui.A(34f)));
        int num = rectangle.X + ui.A(16f);
        int num2 = width - ui.A(32f);
        ui.A(Localize("동아리"), new Rectangle(rectangle.X, rectangle.Y + ui.A(10f), width, ui.A(26f)), 17f, UiRenderer.TextLight);
        int num3 = rectangle.Y + ui.A(42f);
        DrawColorPickerPanel(new Rectangle(num, num3, num2, ui.A(30f)), Localize("동아리 이름 입력"));
        num3 += ui.A(36f);
        int num4 = (num2 - ui.A(8f)) / 2;
        // Both buttons trim the shared input. An empty name shows a notice instead of sending H or
        // h.
        if (ui.b(new Rectangle(num, num3, num4, ui.A(30f)), Localize("만들기 (열쇠 5개)"), 12f)) {
            if (nameInput.fig.Trim().Length == 0) {
                ShowNotice(Localize("동아리 이름을 입력해주세요."), null);
            } else {
                connection?.H(nameInput.fig.Trim());
            }
        }
        if (ui.b(new Rectangle(num + num4 + ui.A(8f), num3, num4, ui.A(30f)), Localize("동방갈래 (입장)"), 12f)) {
            if (nameInput.fig.Trim().Length == 0) {
                ShowNotice(Localize("입장할 동아리 이름을 입력해주세요."), null);
            } else {
                connection?.h(nameInput.fig.Trim());
            }
        }
        num3 += ui.A(38f);
        ui.A(Localize("내 동아리"), new Vector2(num, num3), 12f, UiRenderer.D(255));
        // The sort button appears only when there is more than one club.
        if (myClubs.Count > 1 && ui.b(new Rectangle(num + num2 - ui.A(72f), num3 - ui.A(4f), ui.A(72f), ui.A(20f)), Localize("가나다순"), 10f)) {
            SortClubsByName();
        }
        num3 += ui.A(18f);
        int num5 = ui.A(24f);
        if (myClubs.Count == 0) {
            ui.A(Localize("소속된 동아리가 없어요."), new Vector2(num + ui.A(4f), num3 + ui.A(2f)), 10f, new Color(150, 162, 178));
            num3 += num5;
        } else {
            // Row pitch is row height plus a 3 px gap. The list shows up to five rows and scrolls
            // the rest. At scale 1 the pitch is 27, so seven clubs give a 132 px view over 186 px
            // of content.
            int num6 = num5 + ui.A(3f);
            Rectangle rectangle2 = new Rectangle(num, num3, num2, num6 * Math.Min(myClubs.Count, 5) - ui.A(3f));
            int num7 = myClubs.Count * num6 - ui.A(3f);
            ui.A(63401, rectangle2, num7, ref clubListScroll);
            Rectangle scissorRects = ui.d(rectangle2);
            for (int num8 = 0; num8 < myClubs.Count; num8++) {
                var tuple = myClubs[num8];
                long item = tuple.Item1;
                string item2 = tuple.Item2;
                string item5 = tuple.Item5;
                Rectangle rectangle3 = new Rectangle(num, rectangle2.Y + num8 * num6 - (int)clubListScroll, num2, num5);
                // Rows wholly outside the list area are skipped. Partly visible rows are still
                // drawn.
                if (rectangle3.Bottom < rectangle2.Y || rectangle3.Y > rectangle2.Bottom) {
                    continue;
                }
                ui.A(rectangle3, UiRenderer.B(120), ui.A(6f));
                int num9 = ui.A(26f);
                // Space for two 26 px arrow buttons plus a 2 px gap is reserved on the right.
                // rectangle4 is the name area that remains clickable.
                int num10 = num9 * 2 + ui.A(2f);
                Rectangle rectangle4 = new Rectangle(rectangle3.X, rectangle3.Y, rectangle3.Width - num10, rectangle3.Height);
                ui.A(ui.A(item2, (float)rectangle4.Width - ui.A(58f), 11f), new Vector2((float)rectangle3.X + ui.A(8f), (float)rectangle3.Y + ui.A(5f)), 11f, Microsoft.Xna.Framework.Color.White);
                ui.A(item5, new Vector2((float)rectangle4.Right - ui.A(46f), (float)rectangle3.Y + ui.A(5f)), 10f, (item5 == "방장") ? UiRenderer.D(255) : new Microsoft.Xna.Framework.Color(150, 230, 130));
                // Arrows appear only next to a neighbor with the same Item5, matching
                // SwapClubEntries' rule. The non-short-circuit & keeps the button drawn, but it
                // can only act while the pointer is inside the visible list. The loop breaks after
                // a swap because the list order changed mid-iteration.
                bool flag = num8 > 0 && myClubs[num8 - 1].Item5 == item5;
                bool flag2 = num8 + 1 < myClubs.Count && myClubs[num8 + 1].Item5 == item5;
                bool flag3 = UiRenderer.A(rectangle2, pointerPosition);
                if (flag && ui.b(new Rectangle(rectangle3.Right - num10, rectangle3.Y + ui.A(1f), num9, num5 - ui.A(2f)), "▲", 10f) & flag3) {
                    clickPending = false;
                    SwapClubEntries(num8, num8 - 1);
                    break;
                }
                if (flag2 && ui.b(new Rectangle(rectangle3.Right - num9, rectangle3.Y + ui.A(1f), num9, num5 - ui.A(2f)), "▼", 10f) & flag3) {
                    clickPending = false;
                    SwapClubEntries(num8, num8 + 1);
                    break;
                }
                // Clicking a row's name area sends B with that club's id, unless a drag is in
                // progress.
                if (clickPending && !ui.IsDragging && flag3 && UiRenderer.A(rectangle4, pointerPosition)) {
                    clickPending = false;
                    connection?.B(item);
                }
            }
            ui.E(scissorRects);
            ui.A(rectangle2, num7, clubListScroll, elapsedSeconds);
            num3 = rectangle2.Bottom + ui.A(3f);
        }
        num3 += ui.A(6f);
        ui.A(Localize("인기 동아리"), new Vector2(num, num3), 12f, UiRenderer.C(255));
        num3 += ui.A(18f);
        if (popularClubs.Count == 0) {
            ui.A(Localize("공개된 동아리가 아직 없어요."), new Vector2(num + ui.A(4f), num3 + ui.A(2f)), 10f, new Microsoft.Xna.Framework.Color(150, 162, 178));
            num3 += num5;
        }
        // The popular list does not scroll. It shows only as many rows as fit above the 58 px
        // reserved for the close button. For example, with a bottom of 500, a cursor at 300 and a
        // pitch of 27, five rows fit. Max(0, ...) keeps the count from going negative.
        int num11 = Math.Max(0, (rectangle.Bottom - ui.A(58f) - num3) / (num5 + ui.A(3f)));
        for (int i = 0; i < popularClubs.Count && i < num11; i++) {
            var tuple2 = popularClubs[i];
            long item6 = tuple2.Item1;
            string item7 = tuple2.Item2;
            Rectangle rectangle5 = new Rectangle(num, num3, num2, num5);
            ui.A(rectangle5, UiRenderer.B(120), ui.A(6f));
            ui.A($"{i + 1}. {item7}", new Vector2(rectangle5.X + ui.A(8f), rectangle5.Y + ui.A(5f)), 11f, Microsoft.Xna.Framework.Color.White);
            if (clickPending && !ui.IsDragging && UiRenderer.A(rectangle5, pointerPosition)) {
                clickPending = false;
                connection?.B(item6);
            }
            num3 += num5 + ui.A(3f);
        }
        int closeHeight = ui.A(34f);
        if (ui.b(new Rectangle(num, rectangle.Bottom - closeHeight - ui.A(12f), num2, closeHeight), Localize("닫기"), 15f)) {
            CloseClubPanel();
        }
    }

    private void DrawClubManagerWindow(Viewport viewport) {
		// num holds the seconds left until clubCloseTime, floored at 0, or -1 when clubCloseTime
		// is negative, meaning no close is scheduled.
		float num = ((clubCloseTime >= 0f) ? Math.Max(0f, clubCloseTime - elapsedSeconds) : (-1f));
		int num2 = Math.Min(ui.A(300f), viewport.Width - ui.A(16f));
		int num3 = Math.Min(ui.A(360f), viewport.Height - ui.A(24f));
		Vector2 vector = GetPanelPosition("clubManager", num2, num3, viewport, 12);
		Rectangle rectangle = new Rectangle((viewport.Width - num2) / 2 + (int)vector.X, (viewport.Height - num3) / 2 + (int)vector.Y, num2, num3);
		clubManagerBounds = rectangle;
		ui.f(rectangle);
		TryDragPanel("clubManager", 64, new Rectangle(rectangle.X, rectangle.Y, num2, ui.A(34f)));
		int num4 = rectangle.X + ui.A(14f);
		int num5 = num2 - ui.A(28f);
		ui.A(LocalizeFormat("{0} — 동아리 관리", managedClubName), new Rectangle(rectangle.X, rectangle.Y + ui.A(10f), num2, ui.A(26f)), 14f, UiRenderer.TextLight);
		int num6 = rectangle.Y + ui.A(42f);
		ui.A(Localize("부매니저"), new Vector2(num4, num6), 12f, new Color(150, 230, 130));
		num6 += ui.A(18f);
		int num7 = ui.A(24f);
		if (subManagers.Count == 0) {
			ui.A(Localize("부매니저가 없어요."), new Vector2(num4 + ui.A(4f), num6 + ui.A(2f)), 10f, new Color(150, 162, 178));
			num6 += num7 + ui.A(4f);
		} else {
			int num8 = num7 + ui.A(3f);
			// This list shows up to four rows before scrolling.
			Rectangle rectangle2 = new Rectangle(num4, num6, num5, num8 * 4 - ui.A(3f));
			int num9 = subManagers.Count * num8 - ui.A(3f);
			ui.A(63400, rectangle2, num9, ref subManagerScroll);
			Rectangle scissorRects = ui.d(rectangle2);
			for (int num10 = 0; num10 < subManagers.Count; num10++) {
				var tuple = subManagers[num10];
				long item = tuple.Item1;
				string item2 = tuple.Item2;
				Rectangle rectangle3 = new Rectangle(num4, rectangle2.Y + num10 * num8 - (int)subManagerScroll, num5, num7);
				if (rectangle3.Bottom < rectangle2.Y || rectangle3.Y > rectangle2.Bottom) {
					continue;
				}
				ui.A(rectangle3, UiRenderer.B(120), ui.A(6f));
				ui.A(item2, new Vector2(rectangle3.X + ui.A(8f), rectangle3.Y + ui.A(5f)), 11f, Microsoft.Xna.Framework.Color.White);
				// Non-owners see names only. Owners get a button on each row that sends A with the
				// club id and that member's id.
				if (!isClubOwner) {
					continue;
				}
				Rectangle rectangle4 = new Rectangle(rectangle3.Right - ui.A(48f), rectangle3.Y + ui.A(2f), ui.A(44f), num7 - ui.A(4f));
				if (ui.b(rectangle4, Localize("해임"), 10f)) {
					connection?.A(managedClubId, item);
				}
			}
			ui.E(scissorRects);
			ui.A(rectangle2, num9, subManagerScroll, elapsedSeconds);
			num6 = rectangle2.Bottom + ui.A(7f);
		}
		// For the owner, the assign button trims the shared input and clears it after sending. The
		// visibility button sends the inverse of isClubPublic.
		if (isClubOwner) {
			DrawColorPickerPanel(new Rectangle(num4, num6, num5 - ui.A(66f), ui.A(28f)), Localize("닉네임 입력"));
			if (ui.b(new Rectangle(num4 + num5 - ui.A(60f), num6, ui.A(60f), ui.A(28f)), Localize("임명"), 11f)) {
				if (nameInput.fig.Trim().Length == 0) {
					ShowNotice(Localize("임명할 닉네임을 입력해주세요."), null);
				} else {
					connection?.a(managedClubId, nameInput.fig.Trim());
					nameInput.d();
				}
			}
			num6 += ui.A(34f);
			if (ui.b(new Rectangle(num4, num6, num5, ui.A(28f)), isClubPublic ? Localize("공개 중 — 비공개로 전환") : Localize("비공개 — 공개로 전환"), 11f)) {
				connection?.A(managedClubId, !isClubPublic);
			}
			num6 += ui.A(34f);
			// For example, 5400 s left reads as 1 h 30 min. The bool sent with a is true exactly
			// when a close is already scheduled.
			if (ui.b(new Rectangle(num4, num6, num5, ui.A(28f)), (num >= 0f) ? LocalizeFormat("폐쇄 취소 (남은 {0}시간 {1}분)", (int)(num / 3600f), (int)(num % 3600f / 60f)) : Localize("동아리 폐쇄 예약 (24시간 뒤 삭제)"), 11f)) {
				connection?.a(managedClubId, num >= 0f);
			}
			num6 += ui.A(34f);
		} else if (fontReady) {
			if (ui.b(new Rectangle(num4, num6, num5, ui.A(28f)), Localize("부매니저 사임"), 11f)) {
				connection?.b(managedClubId);
				isClubManagerOpen = false;
			}
			num6 += ui.A(34f);
		}
		int closeHeight = ui.A(32f);
		if (ui.b(new Rectangle(num4, rectangle.Bottom - closeHeight - ui.A(12f), num5, closeHeight), Localize("닫기"), 15f)) {
			isClubManagerOpen = false;
		}
    }

    /// <summary>
    /// MathF.Round rounds halves to even, so 100.5 becomes 100 and 99.6 becomes 100.
    /// </summary>
    private int BoostWidth() {
        return (int)MathF.Round(saturationLevel);
    }

    private int BoostHeight() {
        return (int)MathF.Round(brightnessLevel);
    }

    /// <summary>
    /// When boost is absent, both levels default to 100 and the bars are hidden. The color is read
    /// as 0xRRGGBB: bits 16-23, 8-15 and 0-7, with any higher bits ignored. For example, 0x3366CC
    /// splits into 0x33, 0x66 and 0xCC before the conversion to hue, saturation and brightness.
    /// lastHex is cleared so GetPickedColor reads the HSV fields. With the selector shown and no
    /// saved "colorPicker" layout, the panel starts 300 scaled px to the left. inputLocked stays
    /// set until CloseColorPicker runs.
    /// </summary>
    private void OpenColorPicker(string key, uint color, Action<uint> onConfirm, Action<uint> onLive = null, Action onCancel = null, bool showSelector = false, (int Hue, int Sat)? boost = null) {
        DataPath = key;
        showBrightnessBars = boost.HasValue;
        saturationLevel = ((!boost.HasValue) ? 100 : boost.GetValueOrDefault().Hue);
        brightnessLevel = ((!boost.HasValue) ? 100 : boost.GetValueOrDefault().Sat);
        var (num, num2, num3) = UiRenderer.A((byte)(color >> 16), (byte)(color >> 8), (byte)color);
        hue = num;
        saturation = num2;
        brightness = num3;
        OnItemProgress = onConfirm;
        OnProgress = onLive;
        OnDone = onCancel;
        this.showSelector = showSelector;
        lastHex = null;
        hexInput.d();
        if (showSelector && !LineItems.ContainsKey("colorPicker")) {
            GetOrCreatePanelLayout("colorPicker").A = new Vector2(-ui.A(300f), 0f);
        }
        inputLocked = true;
    }

    /// <summary>
    /// Ends any hex edit and drops all three callbacks, so nothing fires after the picker closes.
    /// </summary>
    private void CloseColorPicker() {
        EndHexEdit();
        inputLocked = false;
        OnItemProgress = null;
        OnProgress = null;
        OnDone = null;
    }

    /// <summary>
    /// A typed hex value takes priority. Otherwise the HSV fields are converted back and packed as
    /// 0xRRGGBB with the top byte zero.
    /// </summary>
    private uint GetPickedColor() {
        if (lastHex.HasValue) {
            uint num = lastHex.GetValueOrDefault();
            return num;
        }
        var (b, g, bl) = UiRenderer.A(hue, saturation, brightness);
        return (uint)b << 16 | (uint)g << 8 | bl;
    }
}
