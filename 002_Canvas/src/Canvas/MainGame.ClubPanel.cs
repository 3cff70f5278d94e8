/*
 * Handles pointer and text input for the classic desktop HUD, opens its panel windows, draws the
 * club and club-manager panels, and holds the color-picker state. HandleTapInput, ActiveViewport
 * and IsPointInPlayArea all read the HUD layout through GetCachedLayout. That layout is rebuilt
 * only when its key tuple changes, and the world area ends at the layout's world bottom, above the
 * HUD. Handlers consume a click by clearing clickPending, so later checks in the same frame ignore
 * it. Club rows are tuples whose fifth item is a group label, and reordering swaps only rows with
 * the same label before sending the new id order to the session. The color picker keeps hue,
 * saturation and brightness, plus an optional exact selectedColor from hex input that takes
 * precedence over the HSV values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Panels;
using App.Region;
using Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Views;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Routes one frame of pointer input over the HUD bar. With no layout (classic UI off) nothing
    /// happens. A chat resize in progress takes the whole frame. A press on the bar's top edge
    /// starts a resize. Otherwise each control on the bar is hit-tested, and a press on the bar
    /// that lands on no control opens text input.
    /// </summary>
    private void HandleTapInput(bool pressed, bool released, float deltaSeconds)
    {
        PinState pin = default;
        pin.IsVisible = released;
        pin.Owner = this;
        Viewport viewport = GraphicsDevice.Viewport;
        HudLayout? cachedLayout = GetCachedLayout(viewport);
        if (!cachedLayout.HasValue)
        {
            return;
        }
        HudLayout layout = cachedLayout.GetValueOrDefault();
        float scale = ComputeScale(viewport);
        pin.Offset = pointerPosition;
        UpdateMenu(layout, scale, deltaSeconds);
        // While resizing, the pointer only drives the chat height, and no other bar control is
        // tested until the button is released.
        if (isResizingChat)
        {
            isUiHandled = true;
            if (!pointerDown)
            {
                isResizingChat = false;
                // The resize ends when the pointer comes up, and settings are marked dirty once at
                // that point rather than on every frame of the drag.
                MarkSettingsDirty(0.35f);
                return;
            }
            // Dragging upward makes the chat taller. Example: start height 200, start Y 500,
            // pointer at 450 gives 250 scaled pixels. At scale 1.25 that is stored as 200
            // unscaled, clamped between 80 and ComputeChatHeight.
            float height = resizeStartHeight + (resizeStartY - pin.Offset.Y);
            classicChatHeight = Math.Clamp(height / scale, 80f, ComputeChatHeight(viewport, scale));
            return;
        }
        bool overBar = UiKit.Contains(layout.GetBar(), pin.Offset);
        // Only a press within the bar's top 8 scaled pixels grabs the resize handle; presses lower
        // on the bar fall through to the controls.
        if (pressed && overBar && pin.Offset.Y < layout.GetBar().Y + 8f * scale)
        {
            isResizingChat = true;
            resizeStartY = pin.Offset.Y;
            // The start height is the chat panel's on-screen, scaled height, while
            // classicChatHeight is stored unscaled. This is why the resize divides by scale.
            resizeStartHeight = layout.GetChatPanel().Height;
            isUiHandled = true;
            return;
        }
        if (!overBar)
        {
            return;
        }
        isUiHandled = true;
        bool overControl = false;
        // Each hit sets overControl, so the press is not later treated as a tap on empty bar
        // space. The tab switches only when IsPinnedClick accepts the click for the same bounds.
        foreach ((MenuButton button, Rectangle bounds) in BuildMenuItems(layout, scale))
        {
            if (UiKit.Contains(bounds, pin.Offset))
            {
                overControl = true;
                if (IsPinnedClick(bounds, ref pin))
                {
                    SetActiveTab(button.kind);
                }
            }
        }
        if (UiKit.Contains(toggleButtonBounds, pin.Offset))
        {
            overControl = true;
            if (IsPinnedClick(toggleButtonBounds, ref pin))
            {
                SetActiveTab(InputState.UpperC);
            }
        }
        if (UiKit.Contains(inputBounds, pin.Offset))
        {
            overControl = true;
            if (IsPinnedClick(inputBounds, ref pin))
            {
                OpenUrl(GetSiteBaseUrl());
                // Clearing clickPending stops later handlers in this frame from acting on the same
                // click.
                clickPending = false;
            }
        }
        // The voice and photo buttons are checked for width first, so a zero-width rectangle means
        // the button is not on the bar.
        if (layout.GetVoice().Width > 0 && UiKit.Contains(layout.GetVoice(), pin.Offset))
        {
            overControl = true;
            if (IsPinnedClick(layout.GetVoice(), ref pin))
            {
                UpdateVoiceChat();
                clickPending = false;
            }
        }
        if (layout.GetPhoto().Width > 0 && UiKit.Contains(layout.GetPhoto(), pin.Offset))
        {
            overControl = true;
            if (IsPinnedClick(layout.GetPhoto(), ref pin))
            {
                AttachSessionImage();
                clickPending = false;
            }
        }
        // The emote area and the overlay only count as controls here. Hitting them does nothing
        // except stop the press from opening text input.
        if (UiKit.Contains(layout.GetEmote(), pin.Offset))
        {
            overControl = true;
        }
        if (overlayBounds != Rectangle.Empty && UiKit.Contains(overlayBounds, pin.Offset))
        {
            overControl = true;
        }
        // A press on empty bar space opens text input, but not while isPaused is set.
        if (pressed && !overControl && !isPaused)
        {
            OpenInput();
        }
    }

    /// <summary>
    /// Drives mouse text selection in the chat log. One branch clears selection when classic
    /// desktop text selection cannot run. One ends any drag when the window is inactive, unfocused
    /// or touched. The main branch starts, extends and finishes a selection and handles the copy
    /// shortcut. handled is set whenever this method takes the pointer.
    /// </summary>
    private void ProcessTextInput(bool pressed, bool held, bool released, bool focused, float deltaSeconds, ref bool handled)
    {
        // Text selection runs only on this path, which needs a non-mobile platform, classicUi set
        // and a loaded font. Otherwise any selection is dropped.
        if (IsMobilePlatform() || !classicUi || fontRegular == null)
        {
            ResetSelection();
            awaitingDragRelease = false;
        }
        else if (!IsActive || !focused || TouchPanel.GetState().Count > 0)
        {
            EndTextDrag();
            if (!held)
            {
                awaitingDragRelease = false;
            }
        }
        else
        {
            // After an interrupted drag, the rest of the press is absorbed until release, so it
            // does not act as a fresh click.
            if (awaitingDragRelease)
            {
                handled = true;
                if (!held || released)
                {
                    awaitingDragRelease = false;
                    clickPending = false;
                }
                return;
            }
            KeyboardState state = Keyboard.GetState();
            Vector2 pointer = pointerPosition;
            if (isPaused || state.IsKeyDown(Keys.Escape))
            {
                ResetSelection();
            }
            // Each new press drops the old selection. A new one starts only when the press is
            // inside safeArea and the chat has at least one line.
            if (pressed)
            {
                ResetSelection();
                if (!UiKit.Contains(safeArea, pointer) || chatLines.Count == 0)
                {
                    return;
                }
                if (isPaused)
                {
                    ClearInput();
                }
                // Auto-follow is turned off and scrollTarget is pinned to the current offset, so
                // smooth scrolling does not move the text under the selection.
                followLatest = false;
                isPressed = (isDragging = false);
                scrollTarget = scrollOffset;
                selectionStart = (selectionEnd = GetCharIndexAt(pointer));
                dragOrigin = pointer;
                isTextDragging = true;
            }
            if (isTextDragging)
            {
                handled = true;
                // The 9 is a squared distance, so edge auto-scroll starts only after the pointer
                // moves more than 3 pixels from where the press began.
                if (held && Vector2.DistanceSquared(pointer, dragOrigin) > 9f)
                {
                    // The edge band is 24 pixels, or a quarter of the chat height if that is
                    // smaller. Above the top band the speed is positive, below the bottom band it
                    // is negative, and it grows with depth into the band up to 3. Example: band
                    // 24, pointer 12 pixels below chatTop gives speed 0.5.
                    float edge = Math.Min(24f, (chatBottom - chatTop) * 0.25f);
                    float speed = (pointer.Y < chatTop + edge) ? Math.Clamp((chatTop + edge - pointer.Y) / edge, 0f, 3f) : ((pointer.Y > chatBottom - edge) ? (-Math.Clamp((pointer.Y - (chatBottom - edge)) / edge, 0f, 3f)) : 0f);
                    // The maximum offset is the content height minus the visible height, floored
                    // at 0 when everything fits.
                    float max = Math.Max(0f, chatLines.Count * lineHeight - (chatBottom - chatTop));
                    // deltaSeconds is capped at 0.1, so a long frame cannot jump the scroll.
                    // Example: speed 0.5, lineHeight 20 and dt 0.016 move 1.6 pixels.
                    scrollOffset = Math.Clamp(scrollOffset + speed * lineHeight * 10f * Math.Clamp(deltaSeconds, 0f, 0.1f), 0f, max);
                    scrollTarget = scrollOffset;
                }
                // The selection end follows the pointer every frame, even while inside the dead
                // zone.
                selectionEnd = GetCharIndexAt(pointer);
                if (released || !held)
                {
                    isTextDragging = false;
                    clickPending = false;
                }
            }
            // Control on any platform, or either Windows key on macOS, acts as the modifier.
            bool selectAllModifierDown = state.IsKeyDown(Keys.LeftControl) || state.IsKeyDown(Keys.RightControl) || (OperatingSystem.IsMacOS() && (state.IsKeyDown(Keys.LeftWindows) || state.IsKeyDown(Keys.RightWindows)));
            // Comparing against the stored keyboardState makes the copy fire only on the frame C
            // goes down, not while it is held.
            if (HasSelection() && selectAllModifierDown && state.IsKeyDown(Keys.C) && !keyboardState.IsKeyDown(Keys.C))
            {
                SubmitText2(playerName.Substring(Math.Min(selectionStart, selectionEnd), Math.Abs(selectionEnd - selectionStart)));
            }
        }
    }

    /// <summary>
    /// Reports focus only for a desktop classic UI with a selection or an active drag. The caller's
    /// value is always overwritten.
    /// </summary>
    private void ResolveTextFocus(ref bool focused)
    {
        focused = !IsMobilePlatform() && classicUi && (HasSelection() || isTextDragging);
    }

    /// <summary>
    /// If a drag was running, awaitingDragRelease stays true so the button's release is swallowed,
    /// and a flag that is already set is never cleared here.
    /// </summary>
    private void EndTextDrag()
    {
        awaitingDragRelease = awaitingDragRelease || isTextDragging;
        isTextDragging = false;
    }

    /// <summary>
    /// Skips the reset while text is selected or being dragged, so the selected text does not jump
    /// away.
    /// </summary>
    private void ResetScrollOffset()
    {
        bool focused = false;
        ResolveTextFocus(ref focused);
        if (!focused)
        {
            scrollOffset = (scrollTarget = 0f);
        }
    }

    /// <summary>
    /// Opens or shows the classic window that matches an input state, then resets that window's
    /// selection or status fields and requests fresh data. Nothing happens outside a ready desktop
    /// classic UI or for a state without a window key. The cache object carries the key into the
    /// window factory.
    /// </summary>
    private void OpenPanel(InputState state, ref bool handled, bool openNew)
    {
        ResolveCache cache = new ResolveCache();
        cache.Owner = this;
        if (!classicUi || !IsDesktopPlatform() || !isReady)
        {
            return;
        }
        cache.Key = GetWindowKey(state);
        if (cache.Key == null)
        {
            return;
        }
        handled = true;
        // If the current mode is the one this window replaces, it returns to UpperA so the mode
        // and the window do not both act.
        if (currentMode == state)
        {
            currentMode = InputState.UpperA;
        }
        // openNew chooses OpenWindow over ShowWindow. Both get a factory from the cache, so the
        // window is built only if needed.
        if (openNew)
        {
            ClassicWindowHost.OpenWindow(cache.Key, new Func<PanelWindow>(cache.CreateForOpen));
        }
        else
        {
            ClassicWindowHost.ShowWindow(cache.Key, new Func<PanelWindow>(cache.CreateForShow));
        }
        // These per-key resets run on every open, so each panel starts with no selection and empty
        // status text. Friends, notes, info and awards are re-requested from the session when one
        // exists.
        if (cache.Key == "friend")
        {
            friendSelection = -1;
            gameSession?.RequestFriends();
        }
        if (cache.Key == "note")
        {
            noteSelection = -1;
            gameSession?.RequestNotes();
            notesRequested = true;
        }
        if (cache.Key == "item")
        {
            itemSelection = -1;
            itemSlot = -1;
            itemPage = -1;
            itemFilter = "";
        }
        if (cache.Key == "myinfo")
        {
            myInfoStatus = "";
            // Clearing myInfoCache before the new request keeps stale entries from showing while
            // the reply is pending.
            myInfoCache.Clear();
            gameSession?.RequestMyInfo();
            gameSession?.RequestAwards();
            awardsRequested = true;
        }
        if (cache.Key == "bus")
        {
            busStatus = "";
        }
        if (cache.Key == "settings")
        {
            pendingPushNote = "";
        }
        if (cache.Key == "ability")
        {
            abilityStatus = "";
            isSkillSubmitting = false;
        }
        if (cache.Key == "job")
        {
            jobStatus = "";
        }
        if (cache.Key == "map")
        {
            mapStatus = "";
            mapFilter = "";
            mapSelectedId = 0L;
            mapHoverId = 0L;
        }
    }

    /// <summary>
    /// Sets handled to the window host's flag for this state's key. It is left unchanged when the
    /// UI is not classic desktop or the state has no key.
    /// </summary>
    private void ReadPanelValue(InputState state, ref bool handled)
    {
        if (!classicUi || !IsDesktopPlatform())
        {
            return;
        }
        string text = GetWindowKey(state);
        if (text != null)
        {
            handled = ClassicWindowHost.IsFlagSet(text);
        }
    }

    /// <summary>
    /// Shows the note window and applies the given note id, text, page and the current quest list
    /// to it. The selection comes from conversations, and notes are requested at most once, guarded
    /// by notesRequested.
    /// </summary>
    private void SendNote(long noteId, string text, int page, ref bool handled)
    {
        PageListApplier applier = new PageListApplier();
        applier.NoteId = noteId;
        applier.Text = text;
        applier.Page = page;
        if (!classicUi || !IsDesktopPlatform() || !isReady)
        {
            return;
        }
        handled = true;
        if (currentMode == InputState.LowerD)
        {
            currentMode = InputState.UpperA;
        }
        applier.Quests = BuildQuestList();
        noteSelection = conversations.GetSelectedId();
        if (!notesRequested)
        {
            gameSession?.RequestNotes();
            notesRequested = true;
        }
        // ShowWindow receives the applier's Apply as the callback for the NoteMessage window, so
        // the captured fields go to that window instance.
        ClassicWindowHost.ShowWindow<NoteMessage>("note", () => new NoteMessage(), new Action<NoteMessage>(applier.Apply));
    }

    /// <summary>
    /// Draws a marker for homeSlot at homeSlotPoint by briefly making the draw look like a held
    /// right-side menu at that point. Once more than 1 second of elapsedTime has passed since zoom,
    /// the slot is dropped instead.
    /// </summary>
    private void DrawWithSavedState(Viewport viewport, Matrix transform)
    {
        if (homeSlot == null || elapsedTime - zoom > 1f)
        {
            homeSlot = null;
            return;
        }
        if (IsPointInPlayArea(homeSlotPoint))
        {
            Alignment savedPanelKind = panelKind;
            Item savedAwaySlot = awaySlot;
            bool savedMenuHeld = isMenuHeld;
            Vector2 savedPointer = pointerPosition;
            Vector2 savedDragStart = dragStart;
            panelKind = Alignment.Right;
            awaySlot = homeSlot;
            isMenuHeld = true;
            pointerPosition = homeSlotPoint;
            // dragStart is set to a far off-screen point for the duration of the marker draw.
            dragStart = new Vector2(-9999f, -9999f);
            // The finally block restores all five overridden fields even if DrawMarker throws, so
            // normal input state is never left pointing at the marker.
            try
            {
                DrawMarker(viewport, transform);
            }
            finally
            {
                panelKind = savedPanelKind;
                awaySlot = savedAwaySlot;
                isMenuHeld = savedMenuHeld;
                pointerPosition = savedPointer;
                dragStart = savedDragStart;
            }
        }
    }

    /// <summary>
    /// Marks the state handled when it maps to a classic window, or when it is UpperD or LowerF and
    /// the reserved menu keys include "trade" or "shop". This applies only on a desktop classic UI.
    /// </summary>
    private void CheckPanelAvailable(InputState state, ref bool handled)
    {
        if (!classicUi || !IsDesktopPlatform())
        {
            return;
        }
        if (GetWindowKey(state) != null)
        {
            handled = true;
        }
        else if (state == InputState.UpperD && ReservedMenuKeys.Contains("trade"))
        {
            handled = true;
        }
        else if (state == InputState.LowerF && ReservedMenuKeys.Contains("shop"))
        {
            handled = true;
        }
    }

    /// <summary>
    /// Marks a name handled when it is a reserved menu key on a desktop classic UI and
    /// IsMapItemMenuAvailable rejects it.
    /// </summary>
    private void CheckNameAvailable(string name, ref bool handled)
    {
        if (classicUi && IsDesktopPlatform() && ReservedMenuKeys.Contains(name) && !IsMapItemMenuAvailable(name))
        {
            handled = true;
        }
    }

    private bool IsNameAvailable(string name)
    {
        bool handled = false;
        CheckNameAvailable(name, ref handled);
        return handled;
    }

    /// <summary>
    /// Returns the HUD layout, recomputing only when some layout input changes. The key holds
    /// viewport size, chat height, the classic flag, the effective UI scale, both balances, whether
    /// the voice and photo buttons show, and the font system in use. A null result is cached too,
    /// so a failed layout is not retried until the key changes.
    /// </summary>
    private HudLayout? GetCachedLayout(Viewport viewport)
    {
        if (!classicUi)
        {
            return null;
        }
        // The last three parts sit in a nested tuple because a ValueTuple holds seven items
        // directly. Equality compares every element, and the font object is compared with its own
        // Equals.
        ValueTuple<int, int, float, bool, float, long, long, ValueTuple<bool, bool, object>> key = new ValueTuple<int, int, float, bool, float, long, long, ValueTuple<bool, bool, object>>(viewport.Width, viewport.Height, classicChatHeight, classicUi, uiScaler.GetScale(viewport) * uiScale, Balance, diamondBalance, new ValueTuple<bool, bool, object>(MuteSource != null && !voiceButtonHidden, ActiveHouse != null && !photoButtonHidden, fallbackFontSystem ?? fontSystem));
        if (layoutCacheValid && layoutCacheKey.Equals(key))
        {
            return pendingChoice;
        }
        HudLayout? result = null;
        if (classicUi)
        {
            ComputeLayout(viewport, ref result);
        }
        layoutCacheKey = key;
        pendingChoice = result;
        layoutCacheValid = true;
        return result;
    }

    private Viewport ActiveViewport()
    {
        return ClampViewportToLayout(GraphicsDevice.Viewport);
    }

    /// <summary>
    /// Shrinks the viewport so it ends where the HUD starts. Example: a 1280x720 viewport with the
    /// world bottom at 600 becomes (0, 0, 1280, 600). With no layout, or a layout reaching the
    /// bottom, the viewport is returned unchanged.
    /// </summary>
    private Viewport ClampViewportToLayout(Viewport viewport)
    {
        HudLayout? cachedLayout = GetCachedLayout(viewport);
        if (cachedLayout.HasValue)
        {
            HudLayout layout = cachedLayout.GetValueOrDefault();
            if (layout.GetWorldBottom() < viewport.Height)
            {
                return new Viewport(0, 0, viewport.Width, layout.GetWorldBottom());
            }
        }
        return viewport;
    }

    /// <summary>
    /// A point is in the play area when it is inside the viewport and above the layout's world
    /// bottom. Without a layout, the whole viewport counts.
    /// </summary>
    private bool IsPointInPlayArea(Vector2 point)
    {
        if (IsPointInViewport(point))
        {
            HudLayout? cachedLayout = GetCachedLayout(GraphicsDevice.Viewport);
            if (cachedLayout.HasValue)
            {
                HudLayout layout = cachedLayout.GetValueOrDefault();
                return point.Y < (float)layout.GetWorldBottom();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Bounds are half-open: X equal to the width or Y equal to the height is outside.
    /// </summary>
    private bool IsPointInViewport(Vector2 point)
    {
        Viewport viewport = GraphicsDevice.Viewport;
        if (point.X >= 0f && point.Y >= 0f && point.X < (float)viewport.Width)
        {
            return point.Y < (float)viewport.Height;
        }
        return false;
    }

    /// <summary>
    /// Opens the club panel with an empty name field and scroll at the top, and requests both the
    /// member and popular club lists.
    /// </summary>
    private void ResetClubState()
    {
        isClubPanelOpen = true;
        confirmButton.Clear();
        clubScroll = 0f;
        gameSession?.RequestClubs();
        gameSession?.RequestPopularClubs();
    }

    /// <summary>
    /// Sends the session the club ids in their current list order, so the server order follows
    /// every local swap or sort.
    /// </summary>
    private void SyncClubMemberIds()
    {
        List<long> list = new List<long>(clubs.Count);
        foreach (ValueTuple<long, string, int, bool, string> item in clubs)
        {
            list.Add(item.Item1);
        }
        gameSession?.ReorderClubs(list);
    }

    /// <summary>
    /// Swaps two clubs only when both indexes are in range and the two share a group label, so
    /// groups never mix. Any other call does nothing and sends no order.
    /// </summary>
    private void SwapMembers(int first, int second)
    {
        if (first >= 0 && second >= 0 && first < clubs.Count && second < clubs.Count)
        {
            if (clubs[first].Item5 == clubs[second].Item5)
            {
                ValueTuple<long, string, int, bool, string> valueTuple = clubs[first];
                clubs[first] = clubs[second];
                clubs[second] = valueTuple;
                SyncClubMemberIds();
            }
        }
    }

    /// <summary>
    /// Collects each distinct group label in order of first appearance and hands that list to the
    /// comparer. The sorted order is then sent to the session.
    /// </summary>
    private void SortMembersByGroup()
    {
        NameOrderComparer comparer = new NameOrderComparer();
        comparer.Groups = new List<string>();
        foreach (ValueTuple<long, string, int, bool, string> item in clubs)
        {
            if (!comparer.Groups.Contains(item.Item5))
            {
                comparer.Groups.Add(item.Item5);
            }
        }
        clubs.Sort(new Comparison<ValueTuple<long, string, int, bool, string>>(comparer.Compare));
        SyncClubMemberIds();
    }

    /// <summary>
    /// Closes both club panels. If the shared name field was being edited, editing ends and the
    /// active input session is closed.
    /// </summary>
    private void CloseClubPanel()
    {
        isClubPanelOpen = false;
        isClubManagerOpen = false;
        if (isConfirmOpen)
        {
            isConfirmOpen = false;
            ActiveSession?.Close();
        }
    }

    /// <summary>
    /// Draws the shared text field that both club panels use for names. The border is cyan while it
    /// is being edited. A pending click inside it consumes the click, starts editing and places the
    /// caret at the pointer's X.
    /// </summary>
    private Rectangle DrawTitledBox(Rectangle bounds, string placeholder)
    {
        ui.RoundRect(bounds, isConfirmOpen ? UiKit.Cyan(165) : UiKit.Steel(80), ui.Sc(6f));
        ui.RoundGradient(new Rectangle(bounds.X + ui.Sc(1f), bounds.Y + ui.Sc(1f), bounds.Width - ui.Sc(2f), bounds.Height - ui.Sc(2f)), UiKit.Premul(20, 44, 48, 178), UiKit.Premul(8, 18, 25, 168), ui.Sc(5f), 28);
        float textX = (float)bounds.X + ui.Sc(10f);
        float textY = (float)bounds.Y + ui.Sc(8f);
        DrawTextField(confirmButton, isConfirmOpen, textX, textY, 13f, placeholder, new Color(140, 152, 168), bounds);
        if (UiKit.Contains(bounds, pointerPosition) && clickPending)
        {
            clickPending = false;
            if (isPaused)
            {
                ClearInput();
            }
            isConfirmOpen = true;
            SendMessage(Placement.Default);
            SetCaretFromPoint(confirmButton, textX, pointerPosition.X, 13f);
        }
        return bounds;
    }

    /// <summary>
    /// Draws the club panel: a name field with create and join buttons, the scrollable list of the
    /// player's clubs with reorder arrows, the popular clubs that fit, and a close button. It
    /// blocks input under the manager panel when the pointer is over that panel.
    /// </summary>
    private void DrawClubPanel(Viewport viewport)
    {
        // The panel is at most 330x430 scaled pixels and leaves margins on small screens. It is
        // centred, then moved by the dragged offset.
        int width = Math.Min(ui.Sc(330f), viewport.Width - ui.Sc(16f));
        int height = Math.Min(ui.Sc(430f), viewport.Height - ui.Sc(24f));
        Vector2 offset = GetPanelOffset("club", width, height, viewport, 12);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
        clubPanelBounds = panel;
        // The club manager is drawn over this panel: where it lies, clicks are its own.
        bool underManager = isClubManagerOpen && UiKit.Contains(clubManagerBounds, pointerPosition);
        if (underManager) ui.BlockInputUnder(clubManagerBounds);
        ui.DrawPanel(panel);
        TryDragPanel("club", 63, new Rectangle(panel.X, panel.Y, width, ui.Sc(34f)));
        int left = panel.X + ui.Sc(16f);
        int contentWidth = width - ui.Sc(32f);
        ui.DrawTextCentered(Localize("동아리"), new Rectangle(panel.X, panel.Y + ui.Sc(10f), width, ui.Sc(26f)), 17f, UiKit.TitleColor);
        int y = panel.Y + ui.Sc(42f);
        DrawTitledBox(new Rectangle(left, y, contentWidth, ui.Sc(30f)), Localize("동아리 이름 입력"));
        y += ui.Sc(36f);
        int halfWidth = (contentWidth - ui.Sc(8f)) / 2;
        // Create and join both use the trimmed name. An empty name shows a notification and sends
        // nothing.
        if (ui.Button(new Rectangle(left, y, halfWidth, ui.Sc(30f)), Localize("만들기 (열쇠 5개)"), 12f))
        {
            if (confirmButton.Text.Trim().Length == 0)
            {
                ShowNotification(Localize("동아리 이름을 입력해주세요."), null);
            }
            else
            {
                gameSession?.CreateClub(confirmButton.Text.Trim());
            }
        }
        if (ui.Button(new Rectangle(left + halfWidth + ui.Sc(8f), y, halfWidth, ui.Sc(30f)), Localize("동방갈래 (입장)"), 12f))
        {
            if (confirmButton.Text.Trim().Length == 0)
            {
                ShowNotification(Localize("입장할 동아리 이름을 입력해주세요."), null);
            }
            else
            {
                gameSession?.JoinClub(confirmButton.Text.Trim());
            }
        }
        y += ui.Sc(38f);
        ui.DrawText(Localize("내 동아리"), new Vector2(left, y), 12f, UiKit.Gold(255));
        // The sort button appears only when there are at least two clubs.
        if (clubs.Count > 1 && ui.Button(new Rectangle(left + contentWidth - ui.Sc(72f), y - ui.Sc(4f), ui.Sc(72f), ui.Sc(20f)), Localize("가나다순"), 10f))
        {
            SortMembersByGroup();
        }
        y += ui.Sc(18f);
        int rowHeight = ui.Sc(24f);
        if (clubs.Count == 0)
        {
            ui.DrawText(Localize("소속된 동아리가 없어요."), new Vector2(left + ui.Sc(4f), (float)y + ui.Sc(2f)), 10f, new Color(150, 162, 178));
            y += rowHeight;
        }
        else
        {
            int rowH = rowHeight + ui.Sc(3f);
            // The visible list shows at most five rows. Example at scale 1: rowH is 27, and eight
            // clubs give a 132-pixel list over 213 pixels of content.
            Rectangle list = new Rectangle(left, y, contentWidth, rowH * Math.Min(clubs.Count, 5) - ui.Sc(3f));
            int contentHeight = clubs.Count * rowH - ui.Sc(3f);
            ui.ScrollArea(63401, list, contentHeight, ref clubScroll);
            Rectangle previousClip = ui.BeginClip(list);
            for (int index = 0; index < clubs.Count; index++)
            {
                ValueTuple<long, string, int, bool, string> club = clubs[index];
                Rectangle row = new Rectangle(left, list.Y + index * rowH - (int)clubScroll, contentWidth, rowHeight);
                // Rows fully outside the clip are skipped, but index still counts them, so row
                // positions stay right.
                if (row.Bottom < list.Y || row.Y > list.Bottom)
                {
                    continue;
                }
                ui.RoundRect(row, UiKit.Ink(120), ui.Sc(6f));
                int arrowWidth = ui.Sc(26f);
                int arrowsWidth = arrowWidth * 2 + ui.Sc(2f);
                Rectangle nameArea = new Rectangle(row.X, row.Y, row.Width - arrowsWidth, row.Height);
                ui.DrawText(ui.Ellipsize(club.Item2, nameArea.Width - ui.Sc(58f), 11f), new Vector2(row.X + ui.Sc(8f), row.Y + ui.Sc(5f)), 11f, Color.White);
                ui.DrawText(club.Item5, new Vector2(nameArea.Right - ui.Sc(46f), row.Y + ui.Sc(5f)), 10f, (club.Item5 == "방장") ? UiKit.Gold(255) : new Color(150, 230, 130));
                // Arrows appear only next to a neighbour with the same group label, which matches
                // the rule in SwapMembers.
                bool canMoveUp = index > 0 && clubs[index - 1].Item5 == club.Item5;
                bool canMoveDown = index + 1 < clubs.Count && clubs[index + 1].Item5 == club.Item5;
                bool pointerInList = UiKit.Contains(list, pointerPosition);
                // The non-short-circuit & still evaluates pointerInList, and the button is drawn
                // only when canMoveUp. After a swap the loop breaks because the list changed, so
                // the remaining rows wait until the next frame.
                if ((canMoveUp && ui.Button(new Rectangle(row.Right - arrowsWidth, row.Y + ui.Sc(1f), arrowWidth, rowHeight - ui.Sc(2f)), "▲", 10f)) & pointerInList)
                {
                    clickPending = false;
                    SwapMembers(index, index - 1);
                    break;
                }
                if ((canMoveDown && ui.Button(new Rectangle(row.Right - arrowWidth, row.Y + ui.Sc(1f), arrowWidth, rowHeight - ui.Sc(2f)), "▼", 10f)) & pointerInList)
                {
                    clickPending = false;
                    SwapMembers(index, index + 1);
                    break;
                }
                // Opening a club needs the pointer inside the visible list, because a partly
                // scrolled row can reach past the clip. Clicks during a scroll drag or under the
                // manager panel are ignored.
                if (clickPending && !underManager && !ui.IsScrollDragging() && pointerInList && UiKit.Contains(nameArea, pointerPosition))
                {
                    clickPending = false;
                    gameSession?.OpenClub(club.Item1);
                }
            }
            ui.EndClip(previousClip);
            ui.DrawScrollHint(list, contentHeight, clubScroll, elapsedTime);
            y = list.Bottom + ui.Sc(3f);
        }
        y += ui.Sc(6f);
        ui.DrawText(Localize("인기 동아리"), new Vector2(left, y), 12f, UiKit.Cyan(255));
        y += ui.Sc(18f);
        if (popularClubs.Count == 0)
        {
            ui.DrawText(Localize("공개된 동아리가 아직 없어요."), new Vector2(left + ui.Sc(4f), (float)y + ui.Sc(2f)), 10f, new Color(150, 162, 178));
            y += rowHeight;
        }
        // Only the popular rows that fit above the 58-pixel close area are drawn. Example: panel
        // bottom 500, y 380 and rowH 27 give (500-58-380)/27 = 2 rows.
        int visibleCount = Math.Max(0, (panel.Bottom - ui.Sc(58f) - y) / (rowHeight + ui.Sc(3f)));
        for (int index = 0; index < popularClubs.Count && index < visibleCount; index++)
        {
            ValueTuple<long, string, int> popular = popularClubs[index];
            Rectangle row = new Rectangle(left, y, contentWidth, rowHeight);
            ui.RoundRect(row, UiKit.Ink(120), ui.Sc(6f));
            ui.DrawText(index + 1 + ". " + popular.Item2, new Vector2(row.X + ui.Sc(8f), row.Y + ui.Sc(5f)), 11f, Color.White);
            if (clickPending && !underManager && !ui.IsScrollDragging() && UiKit.Contains(row, pointerPosition))
            {
                clickPending = false;
                gameSession?.OpenClub(popular.Item1);
            }
            y += rowHeight + ui.Sc(3f);
        }
        int closeHeight = ui.Sc(34f);
        if (ui.Button(new Rectangle(left, panel.Bottom - closeHeight - ui.Sc(12f), contentWidth, closeHeight), Localize("닫기"), 15f))
        {
            CloseClubPanel();
        }
        // Input blocking is restored on every path, whether or not BlockInputUnder was called.
        ui.RestoreInput();
    }

    /// <summary>
    /// Draws the manager panel for the open club: the sub-manager list, owner controls (appoint,
    /// public toggle, closure scheduling) or a resign button for a sub-manager, and a close button.
    /// </summary>
    private void DrawClubManagerPanel(Viewport viewport)
    {
        // Seconds left until the club closes, floored at 0, or -1 when clubClosureTime is negative
        // and no closure is scheduled.
        float remaining = ((clubClosureTime >= 0f) ? Math.Max(0f, clubClosureTime - elapsedTime) : (-1f));
        int width = Math.Min(ui.Sc(300f), viewport.Width - ui.Sc(16f));
        int height = Math.Min(ui.Sc(360f), viewport.Height - ui.Sc(24f));
        Vector2 offset = GetPanelOffset("clubManager", width, height, viewport, 12);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
        clubManagerBounds = panel;
        ui.DrawPanel(panel);
        TryDragPanel("clubManager", 64, new Rectangle(panel.X, panel.Y, width, ui.Sc(34f)));
        int left = panel.X + ui.Sc(14f);
        int contentWidth = width - ui.Sc(28f);
        ui.DrawTextCentered(LocalizeFormat("{0} — 동아리 관리", clubName), new Rectangle(panel.X, panel.Y + ui.Sc(10f), width, ui.Sc(26f)), 14f, UiKit.TitleColor);
        int y = panel.Y + ui.Sc(42f);
        ui.DrawText(Localize("부매니저"), new Vector2(left, y), 12f, new Color(150, 230, 130));
        y += ui.Sc(18f);
        int rowHeight = ui.Sc(24f);
        if (subManagers.Count == 0)
        {
            ui.DrawText(Localize("부매니저가 없어요."), new Vector2(left + ui.Sc(4f), (float)y + ui.Sc(2f)), 10f, new Color(150, 162, 178));
            y += rowHeight + ui.Sc(4f);
        }
        else
        {
            int rowH = rowHeight + ui.Sc(3f);
            // The sub-manager list has a fixed height of four rows and scrolls when there are
            // more.
            Rectangle list = new Rectangle(left, y, contentWidth, rowH * 4 - ui.Sc(3f));
            int contentHeight = subManagers.Count * rowH - ui.Sc(3f);
            ui.ScrollArea(63400, list, contentHeight, ref subManagerScroll);
            Rectangle previousClip = ui.BeginClip(list);
            for (int index = 0; index < subManagers.Count; index++)
            {
                ValueTuple<long, string> member = subManagers[index];
                Rectangle row = new Rectangle(left, list.Y + index * rowH - (int)subManagerScroll, contentWidth, rowHeight);
                if (row.Bottom < list.Y || row.Y > list.Bottom)
                {
                    continue;
                }
                ui.RoundRect(row, UiKit.Ink(120), ui.Sc(6f));
                ui.DrawText(member.Item2, new Vector2(row.X + ui.Sc(8f), row.Y + ui.Sc(5f)), 11f, Color.White);
                // Only the owner sees the per-row dismiss button, and the name is drawn for every
                // visible row.
                if (!isClubOwner)
                {
                    continue;
                }
                Rectangle dismissButton = new Rectangle(row.Right - ui.Sc(48f), row.Y + ui.Sc(2f), ui.Sc(44f), rowHeight - ui.Sc(4f));
                if (ui.Button(dismissButton, Localize("해임"), 10f))
                {
                    gameSession?.DismissSubManager(clubId, member.Item1);
                }
            }
            ui.EndClip(previousClip);
            ui.DrawScrollHint(list, contentHeight, subManagerScroll, elapsedTime);
            y = list.Bottom + ui.Sc(7f);
        }
        if (isClubOwner)
        {
            // The owner reuses the shared name field for the nickname, and it is cleared after a
            // successful appoint.
            DrawTitledBox(new Rectangle(left, y, contentWidth - ui.Sc(66f), ui.Sc(28f)), Localize("닉네임 입력"));
            if (ui.Button(new Rectangle(left + contentWidth - ui.Sc(60f), y, ui.Sc(60f), ui.Sc(28f)), Localize("임명"), 11f))
            {
                if (confirmButton.Text.Trim().Length == 0)
                {
                    ShowNotification(Localize("임명할 닉네임을 입력해주세요."), null);
                }
                else
                {
                    gameSession?.AppointSubManager(clubId, confirmButton.Text.Trim());
                    confirmButton.Clear();
                }
            }
            y += ui.Sc(34f);
            if (ui.Button(new Rectangle(left, y, contentWidth, ui.Sc(28f)), isClubPublic ? Localize("공개 중 — 비공개로 전환") : Localize("비공개 — 공개로 전환"), 11f))
            {
                gameSession?.SetClubPublic(clubId, !isClubPublic);
            }
            y += ui.Sc(34f);
            // Converts the remaining seconds into hours and minutes. Example: 5400 seconds shows 1
            // hour 30 minutes.
            string text = ((remaining >= 0f) ? LocalizeFormat("폐쇄 취소 (남은 {0}시간 {1}분)", (int)(remaining / 3600f), (int)((remaining % 3600f) / 60f)) : Localize("동아리 폐쇄 예약 (24시간 뒤 삭제)"));
            if (ui.Button(new Rectangle(left, y, contentWidth, ui.Sc(28f)), text, 11f))
            {
                // The flag sent is whether a closure is pending now, so the same button either
                // schedules or cancels.
                gameSession?.SetClubClosing(clubId, remaining >= 0f);
            }
            y += ui.Sc(34f);
        }
        else if (isSubManager)
        {
            if (ui.Button(new Rectangle(left, y, contentWidth, ui.Sc(28f)), Localize("부매니저 사임"), 11f))
            {
                gameSession?.ResignSubManager(clubId);
                // Resigning closes the manager panel right away, without waiting for the server's
                // reply.
                isClubManagerOpen = false;
            }
            y += ui.Sc(34f);
        }
        int closeHeight = ui.Sc(32f);
        if (ui.Button(new Rectangle(left, panel.Bottom - closeHeight - ui.Sc(12f), contentWidth, closeHeight), Localize("닫기"), 15f))
        {
            isClubManagerOpen = false;
        }
    }

    /// <summary>
    /// Rounds the stored saturation level to the nearest whole number for the extended controls.
    /// </summary>
    private int BoostX
    {
        get
        {
            return (int)MathF.Round(saturationLevel);
        }
    }

    private int BoostY
    {
        get
        {
            return (int)MathF.Round(brightnessLevel);
        }
    }

    /// <summary>
    /// Prepares the color dialog: sets the title, converts the 0xRRGGBB start color into HSV,
    /// stores the callbacks and locks other input with isLocked. Passing boost shows the extended
    /// controls and seeds both levels; without it both levels start at 100. The first time in
    /// picker mode, the panel is placed 300 scaled pixels to the left.
    /// </summary>
    private void OpenColorPicker(string title, uint color, Action<uint> onPicked, Action<uint> onLive = null, Action onCancel = null, bool pickerMode = false, (int, int)? boost = null)
    {
        dialogTitle = title;
        showExtendedControls = boost.HasValue;
        saturationLevel = ((!boost.HasValue) ? 100 : boost.GetValueOrDefault().Item1);
        brightnessLevel = ((!boost.HasValue) ? 100 : boost.GetValueOrDefault().Item2);
        // Bytes are taken from bits 16–23, 8–15 and 0–7. Example: 0x3366CC gives r 0x33, g 0x66, b
        // 0xCC, and any top byte is ignored.
        var (h, s, v) = UiKit.RgbToHsv((byte)(color >> 16), (byte)(color >> 8), (byte)color);
        hue = h;
        saturation2 = s;
        brightness = v;
        onConfirm = onPicked;
        onColorChanged = onLive;
        this.onCancel = onCancel;
        isColorPickerMode = pickerMode;
        // An exact hex pick from an earlier use is cleared, so the new start color's HSV takes
        // effect.
        selectedColor = null;
        hexInput.Clear();
        if (pickerMode && !panelLayouts.ContainsKey("colorPicker"))
        {
            GetPanelLayout("colorPicker").first = new Vector2((float)(-ui.Sc(300f)), 0f);
        }
        isLocked = true;
    }

    /// <summary>
    /// Ends any hex editing first, then unlocks input and drops all three callbacks, so no callback
    /// runs after the dialog closes.
    /// </summary>
    private void CloseColorPicker()
    {
        EndColorPickEdit();
        isLocked = false;
        onConfirm = null;
        onColorChanged = null;
        onCancel = null;
    }

    /// <summary>
    /// An exact color typed in hex is returned as entered. Otherwise the current HSV is converted
    /// and packed as 0xRRGGBB.
    /// </summary>
    private uint GetPickedColorValue()
    {
        if (selectedColor.HasValue)
        {
            return selectedColor.GetValueOrDefault();
        }
        var (r, g, b) = UiKit.HsvToRgb(hue, saturation2, brightness);
        return ((uint)r << 16) | ((uint)g << 8) | b;
    }

    /// <summary>
    /// Puts the current color into the hex field as six uppercase hex digits, clears isPaused and
    /// opens an input session for editing it.
    /// </summary>
    private void ConfirmColorPick()
    {
        isHexEditing = true;
        isPaused = false;
        hexInput.SetText(GetPickedColorValue().ToString("X6"), true);
        SendMessage(Placement.Default);
    }

    /// <summary>
    /// Closes the input session only when hex editing is active, so other fields' sessions are left
    /// alone.
    /// </summary>
    private void EndColorPickEdit()
    {
        if (isHexEditing)
        {
            isHexEditing = false;
            ActiveSession?.Close();
        }
    }

    /// <summary>
    /// Only hex digits, '#' and backspace reach the hex field; other characters are dropped.
    /// </summary>
    private void HandleHexChar(char character)
    {
        if (character != '\b' && character != '#' && !Uri.IsHexDigit(character))
        {
            return;
        }
        hexInput.InsertChar(character);
    }

    /// <summary>
    /// Accepts exactly six hex digits after trimming spaces and any leading '#'. Example: "#ff8800"
    /// becomes 0xFF8800. A value equal to the current exact pick is ignored, so the live callback
    /// does not fire again for the same color.
    /// </summary>
    private void ApplyHexInput()
    {
        string text = hexInput.Text.Trim().TrimStart('#');
        if (text.Length != 6 || !uint.TryParse(text, NumberStyles.HexNumber, null, out var result))
        {
            return;
        }
        uint? current = selectedColor;
        if (current.GetValueOrDefault() == result && current.HasValue)
        {
            return;
        }
        selectedColor = result;
        // HSV is updated from the typed value so the sliders match, and the exact value still
        // takes precedence in GetPickedColorValue.
        var (h, s, v) = UiKit.RgbToHsv((byte)(result >> 16), (byte)(result >> 8), (byte)result);
        hue = h;
        saturation2 = s;
        brightness = v;
        onColorChanged?.Invoke(result);
    }
}
