/*
 * Handles per-frame input for the game and a few helpers it depends on. Keyboard input becomes
 * walking steps and F1–F9 view switches, with key-repeat timing. Mouse, pen and touch input become
 * pointer press, click and release edges. On mobile, a virtual joystick claims its own touch and
 * turns it into eight-way movement. Hover hit-tests set the cursor shape, mouse-wheel deltas step
 * the zoom with a snap to whole-number scales, and idle frames skip drawing. Many methods test the
 * same long set of panel, editor, drag and lock flags to decide whether gameplay input is blocked.
 * State carried between frames includes wasPointerDown, clickPending, lastKey/keyRepeatTime,
 * stickTouchId/stickOffset and lastInputTime.
 */
global using RectHelper = App.Region.DesktopUi;
using System;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Returns true when some other visible item sits on grid cell (x, y). Items with Id &lt;= 0
    /// block the cell only when they are pinned.
    /// </summary>
    private bool IsTileOccupied(int x, int y, ItemRenderer.RenderedItem? target = null)
    {
        foreach (var other in activeScene.Items())
        {
            // The target is skipped by reference, so an item being moved never blocks its own
            // cell.
            if (ReferenceEquals(other, target)) continue;
            if (other.IsHidden) continue;
            if (other.Id <= 0 && !other.IsPinned) continue;
            if (other.GridX == x && other.GridY == y) return true;
        }
        return false;
    }
    /// <summary>
    /// Selectable items are never removed; a disabled selectable item starts refining its Id
    /// instead. Online, items the server knows (positive Id or pinned) are only requested for
    /// removal, and the scene waits for the session. Offline or local-only items are removed at
    /// once.
    /// </summary>
    private void RemoveEffect(ItemRenderer.RenderedItem target)
    {
        if (target.IsSelectable)
        {
            if (target.IsDisabled) BeginRefine(target.Id);
            return;
        }
        PlaySoundEffect("Eft/eft00016", -8);
        if (IsOnline() && (target.Id > 0 || target.IsPinned))
        {
            gameSession.RequestRemove(target.Id);
            return;
        }
        activeScene.RemoveItem(target);
        // Clears sceneTransition when it points at the removed item, so it does not keep a removed
        // object alive in the transition.
        if (ReferenceEquals(sceneTransition, target)) sceneTransition = null;
    }
    private void ApplyEffectTint(ItemRenderer.RenderedItem target)
    {
        // Does nothing offline or for items with Id <= 0 that are not pinned; only server-known
        // items have their state sent.
        if (IsOnline() && (target.Id > 0 || target.IsPinned))
        {
            // Packs the tint tuple as 0xRRGGBB, e.g. (255, 128, 0) gives 255<<16 | 128<<8 | 0 =
            // 16744448. A null tint sends null.
            int? c = target.Tint is { } col ? (col.Item1 << 16) | (col.Item2 << 8) | col.Item3 : (int?)null;
            gameSession.SendItemState(target.Id, target.GridX, target.GridY, target.PreferredVariant, c);
        }
    }
    /// <summary>
    /// Treats f as a wheel delta: each 120 units multiplies the zoom by 1.1, so f = 240 gives ×1.21
    /// and f = -120 gives about ×0.909. The result is clamped to [0.8, 3].
    /// </summary>
    private void AdjustCameraZoom(float f)
    {
        float max = GetMaxZoom(ActiveViewport());
        float target = MathHelper.Clamp(uiScaler.Zoom * MathF.Pow(1.1f, f / 120f),
            0.8f, max);
        float idealZoom = uiScaler.FitZoom(ActiveViewport());
        // Snaps the effective scale (fit zoom × zoom) to a whole number when it lies within 0.08
        // of one that is at least 1. Example: fit 2.0, target 1.02 gives 2.04, which rounds to 2
        // with a gap of 0.04, so target becomes 1.0. A fit zoom at or below 0.01 skips the snap,
        // which avoids dividing by a near-zero value.
        if (idealZoom > 0.01f)
        {
            float ideal = idealZoom * target;
            float nearestInteger = MathF.Round(ideal);
            if (nearestInteger >= 1f && MathF.Abs(ideal - nearestInteger) < 0.08f)
            {
                target = MathHelper.Clamp(nearestInteger / idealZoom, 0.8f, max);
            }
        }

        uiScaler.Zoom = target;
    }
    private float GetMaxZoom(Viewport v) => 3f;
    private void ResetHeldKey() => lastKey = Keys.None;
    /// <summary>
    /// Returns true on the frame the key goes down (compared with the previous keyboardState), then
    /// after a 0.4 hold, then every 0.033. Example: pressed at t = 1.0 fires at 1.0, 1.4, 1.433 and
    /// so on. Only lastKey repeats, so pressing another key takes over the repeat. Each repeat is
    /// scheduled from the time of the call, not on a fixed grid.
    /// </summary>
    private bool CheckKeyRepeat(KeyboardState keyboard, Keys key)
    {
        bool down = keyboard.IsKeyDown(key);
        if (down && !keyboardState.IsKeyDown(key)) { lastKey = key; keyRepeatTime = elapsedTime + 0.4f; return true; }
        // On release, lastKey is cleared only if it belonged to this key, so releasing an older
        // key does not stop the newer key's repeat.
        if (!down) { if (lastKey == key) lastKey = Keys.None; return false; }
        if (lastKey != key || elapsedTime < keyRepeatTime) return false;
        keyRepeatTime = elapsedTime + 0.033f;
        return true;
    }
    /// <summary>
    /// True when v falls inside any currently open panel, the billboard, the refine area or the
    /// minigame area. The virtual stick uses this to avoid capturing touches aimed at UI.
    /// </summary>
    private bool IsTouchOnUiElement(Vector2 v)
    {
        if (isFilterActive && RectHelper.Contains(panelBounds3, v)) return true;
        if (isClubPanelOpen && RectHelper.Contains(clubPanelBounds, v)) return true;
        if (isClubManagerOpen && RectHelper.Contains(clubManagerBounds, v)) return true;
        if (isResellOpen && RectHelper.Contains(resellBounds, v)) return true;
        if (isApartmentMenuOpen && RectHelper.Contains(apartmentBounds, v)) return true;
        if (isFamilyOpen && RectHelper.Contains(familyBounds, v)) return true;
        if (isMainOpen && RectHelper.Contains(mainBounds, v)) return true;
        if (isBagOpen && RectHelper.Contains(bagBounds, v)) return true;
        if (isSearchOpen && RectHelper.Contains(panelBounds2, v)) return true;
        if (HasBillboardText() && RectHelper.Contains(billboardBounds, v)) return true;
        if (isShopVisible && RectHelper.Contains(panelBounds, v)) return true;
        if (refineMode && RectHelper.Contains(refineBounds, v)) return true;
        if (IsOnMinigameArea(v)) return true;
        return false;
    }
    private bool IsOnMinigameArea(Vector2 v)
    {
        // The minigame's bounds are looked up under "mg" followed by the minigame number; if no
        // entry exists, the point never counts as inside.
        if (IsMinigameActive() && buttonBounds.TryGetValue($"mg{activeMinigame}", out Rectangle r)) return RectHelper.Contains(r, v);
        return false;
    }
    private bool IsMinigameActive() => activeMinigame != 0 && !IsNameAvailable("minigame");
    private bool IsInputBlocked()
    {
        return isRoundActive || sceneId is 132 or 262 || elapsedTime < cooldownUntil;
    }
    /// <summary>
    /// Returns a step of -1..1 per axis from W/A/S/D and the diagonals Q/E/Z/X. It returns (0, 0)
    /// when any gate fails: mobile, window inactive, keyboardWalk off, Ctrl or Alt held (so
    /// shortcuts are not read as walking), mode other than UpperA/LowerB, any open panel, drag or
    /// held item, or a movement lock.
    /// </summary>
    private (int x, int y) GetKeyboardMoveInput(KeyboardState keyboard)
    {
        KeyFilterState keys = default;
        keys.State = keyboard;
        if (IsMobilePlatform() || !IsActive || !IsFeatureEnabled("keyboardWalk")) return (0, 0);
        if (HasBlockingState() || IsExcelOpen() || IsPurchaseConfirmOpen()) return (0, 0);
        if (keys.State.IsKeyDown(Keys.LeftControl) || keys.State.IsKeyDown(Keys.RightControl) ||
            keys.State.IsKeyDown(Keys.LeftAlt) || keys.State.IsKeyDown(Keys.RightAlt)) return (0, 0);
        if (currentMode is not (InputState.UpperA or InputState.LowerB)) return (0, 0);
        if (detailOpen || ReportOpen || isBroadcastOpen || isMemoPanelOpen || friendsOpen || chatOpen || activePanel != null || draggedItem != null ||
            heldItem != null || isLocked || isJobDialogOpen) return (0, 0);
        if (hasStall || IsLocked() || elapsedTime < moveLockedUntil || IsInputBlocked() || IsMinigameActive()) return (0, 0);

        int x = 0, y = 0;
        // Sets the extra filter after the gates, so IsKeyPressedOrHooked sees both the keyboard
        // state and extraKeyCheck.
        keys.Filter = extraKeyCheck;
        if (IsKeyPressedOrHooked(Keys.W, ref keys)) y--;
        if (IsKeyPressedOrHooked(Keys.S, ref keys)) y++;
        if (IsKeyPressedOrHooked(Keys.A, ref keys)) x--;
        if (IsKeyPressedOrHooked(Keys.D, ref keys)) x++;
        if (IsKeyPressedOrHooked(Keys.Q, ref keys)) { x--; y--; }
        if (IsKeyPressedOrHooked(Keys.E, ref keys)) { x++; y--; }
        if (IsKeyPressedOrHooked(Keys.Z, ref keys)) { x--; y++; }
        if (IsKeyPressedOrHooked(Keys.X, ref keys)) { x++; y++; }
        // Keys add up before the clamp. W+Q gives y = -2, clamped to -1, with x = -1. W+S cancels
        // to y = 0.
        x = Math.Clamp(x, -1, 1);
        y = Math.Clamp(y, -1, 1);
        // Any movement resets hoverTimer.
        if (x != 0 || y != 0) hoverTimer = 0f;
        return (x, y);
    }
    /// <summary>
    /// Maps F1–F9 to slots 0–8. Only the first newly pressed key in that order counts in a frame.
    /// With no key, slot stays -1, which TryToggleFunctionSlot rejects as out of range. Ctrl/Alt
    /// combinations and any blocking UI return false before keys are read.
    /// </summary>
    private bool HandleFunctionKeys(KeyboardState keyboard)
    {
        KeyInputState input = default;
        input.Keys = keyboard;
        input.Owner = this;
        if (IsMobilePlatform()) return false;
        if (input.Keys.IsKeyDown(Keys.LeftControl) || input.Keys.IsKeyDown(Keys.RightControl) ||
            input.Keys.IsKeyDown(Keys.LeftAlt) || input.Keys.IsKeyDown(Keys.RightAlt)) return false;
        if (IsUiBlocking()) return false;

        int slot = -1;
        if (IsNewKeyPress(Keys.F1, ref input)) slot = 0;
        else if (IsNewKeyPress(Keys.F2, ref input)) slot = 1;
        else if (IsNewKeyPress(Keys.F3, ref input)) slot = 2;
        else if (IsNewKeyPress(Keys.F4, ref input)) slot = 3;
        else if (IsNewKeyPress(Keys.F5, ref input)) slot = 4;
        else if (IsNewKeyPress(Keys.F6, ref input)) slot = 5;
        else if (IsNewKeyPress(Keys.F7, ref input)) slot = 6;
        else if (IsNewKeyPress(Keys.F8, ref input)) slot = 7;
        else if (IsNewKeyPress(Keys.F9, ref input)) slot = 8;
        return TryToggleFunctionSlot(slot);
    }
    /// <summary>
    /// True while any text editor has focus or any dialog, panel, drag, held item, lock or active
    /// minigame is present. F-keys are ignored in that case.
    /// </summary>
    private bool IsUiBlocking()
    {
        if (isQuantityOpen || isInputFocused || isConfirmOpen || hasDraft || isCameraLocked || bodyFocused || IsConfirmed || isBroadcastEditing || isMemoEditing || isBannedWordEditing ||
            isRegionEdit || isLinkEdit || isFreeEdit || isPanelOpen || isHexEditing)
        {
            return true;
        }
        if (detailOpen || ReportOpen || isBroadcastOpen || isMemoPanelOpen || friendsOpen || chatOpen || activePanel != null || draggedItem != null ||
            heldItem != null || isLocked || isJobDialogOpen || IsMinigameActive())
        {
            return true;
        }
        return false;
    }
    private bool TryToggleFunctionSlot(int index)
    {
        // Swaps indices 7 and 8, so F8 opens MenuEntries[8] and F9 opens MenuEntries[7].
        int displayIndex = index switch { 7 => 8, 8 => 7, _ => index };
        if (displayIndex < 0 || displayIndex >= MenuEntries.Length) return false;
        var item = MenuEntries[displayIndex];
        if (!IsItemAvailable(item)) return false;

        // With fkeyToggle on, pressing the key of the mode already shown returns to UpperA.
        bool home = IsFeatureEnabled("fkeyToggle");
        if (home && currentMode == item.kind)
        {
            this.currentMode = InputState.UpperA;
            this.redrawFrames = 2;
            return true;
        }

        // Clears the selection and click state before changing view, so a pending click from the
        // old view cannot fire in the new one. redrawFrames = 2 forces two redraws.
        selectedIndex2 = -1;
        selectionFired = false;
        clickPending = false;
        this.ChangeView(item.kind, home);
        this.redrawFrames = 2;
        return true;
    }

    /// <summary>
    /// Computes the pointer position and pressed state for this frame.
    /// </summary>
    private void UpdatePointerState()
    {
        Vector2 pos = pointerPosition;
        bool pressed = false;

        // On mobile, the first touch gives the position and counts as pressed unless it is
        // Released. With no touches, the last TouchPointer position is kept. If there is none and
        // no press or pending click, the pointer is moved far off-screen so nothing reads as
        // hovered.
        if (IsMobilePlatform())
        {
            var ts = TouchPanel.GetState();
            if (ts.Count > 0)
            {
                pos = ts[0].Position;
                pressed = ts[0].State != TouchLocationState.Released;
            }
            else if (TouchPointer.HasPosition)
            {
                pos = new Vector2(TouchPointer.X, TouchPointer.Y);
            }
            else if (!wasPointerDown && !clickPending)
            {
                pos = new Vector2(-100_000f, -100_000f);
            }
        }
        else
        {
            bool pn = false;
            pn = PenInput.IsPressed();
            MouseState ms = FilterMouseState(Mouse.GetState());
            // The pen is ignored during a modal loop. A mouse press counts only while the window
            // is active, but a pen press counts even when it is not. Presses that UpdateOverUi
            // reports as over UI are not passed to the game.
            if (IsModalLoopActive()) pn = false;
            pos = ms.Position.ToVector2();
            pressed = (IsActive || pn) && (ms.LeftButton == ButtonState.Pressed || pn);
            if (UpdateOverUi(pos, ms.LeftButton == ButtonState.Pressed || pn)) pressed = false;
        }

        // Derives edges from the previous frame. A click records clickPosition, and a release sets
        // clickPending. clickPending stays set until ResetInputFlags, TryToggleFunctionSlot or
        // other handlers clear it.
        bool clicked = pressed && !wasPointerDown;
        bool released = !pressed && wasPointerDown;
        if (clicked) clickPosition = pos;
        if (released) clickPending = true;
        pointerDown = pressed;
        pointerPosition = pos;
        wasPointerDown = pressed;
    }
    /// <summary>
    /// On macOS, a left press made while Ctrl is held becomes a right press. The choice is made
    /// only when the left button first goes down (mouseState2 not pressed). macRightClick then
    /// keeps reporting a right press until the left button is released, even if Ctrl is let go
    /// mid-drag. A press that began without Ctrl stays a left press.
    /// </summary>
    private MouseState FixMacMouseState(MouseState ms, KeyboardState keyboard)
    {
        if (!OperatingSystem.IsMacOS()) return ms;
        if (ms.LeftButton != ButtonState.Pressed) { macRightClick = false; return ms; }
        if (!macRightClick)
        {
            if (mouseState2.LeftButton == ButtonState.Pressed) return ms;
            if (!keyboard.IsKeyDown(Keys.LeftControl) && !keyboard.IsKeyDown(Keys.RightControl))
            {
                return ms;
            }
            macRightClick = true;
        }
        return new MouseState(ms.X, ms.Y, ms.ScrollWheelValue, ButtonState.Released,
            ms.MiddleButton, ButtonState.Pressed, ms.XButton1, ms.XButton2, ms.HorizontalScrollWheelValue);
    }
    /// <summary>
    /// Consumes the pending UI release and clears clickPending. If the pointer is still down,
    /// ignoreNextRelease keeps its coming release from being read as a click.
    /// </summary>
    private void ResetInputFlags()
    {
        this.ui.ConsumeRelease();
        if (pointerDown) ignoreNextRelease = true;
        clickPending = false;
        redrawFrames = 2;
    }
    /// <summary>
    /// Decides whether this frame needs drawing. Any input (touch, mouse button, movement, wheel or
    /// key) stamps lastInputTime.
    /// </summary>
    private void UpdateIdleDraw(KeyboardState keyboard)
    {
        MouseState ms = Mouse.GetState();
        var ts = TouchPanel.GetState();
        bool userInputOccurred = ts.Count > 0 ||
            ms.LeftButton == ButtonState.Pressed ||
            ms.RightButton == ButtonState.Pressed ||
            ms.MiddleButton == ButtonState.Pressed ||
            ms.Position != mouseState.Position ||
            ms.ScrollWheelValue != mouseState.ScrollWheelValue ||
            keyboard.GetPressedKeyCount() > 0;
        // Stores this frame's mouse state, so the next call compares against it to detect movement
        // and wheel changes.
        mouseState = ms;
        if (userInputOccurred) lastInputTime = elapsedTime;

        bool hasActiveUiMotion =
            currentMode != InputState.UpperA ||
            isPaused || isMenuOpen2 || isBusy3 || isInCutscene || detailOpen || ReportOpen || isBroadcastOpen || isMemoPanelOpen || friendsOpen || chatOpen ||
            activePanel != null || draggedItem != null || heldItem != null ||
            isQuantityOpen || isInputFocused || isConfirmOpen || isCityEdit || isPanelOpen2 || isDragging4 || hasDraft || isCameraLocked || bodyFocused || IsConfirmed ||
            isBroadcastEditing || isMemoEditing || isBannedWordEditing || isTransitioning || toastTimer > 0f || fontScale > 0f ||
            IsCooldownActive();
        bool hasChatEffect = false;
        foreach (var chat in avatarById.Values)
        {
            if (chat.Motion.IsMoving ||
                chat.Brightness > 0f ||
                chat.Rotation > 0f ||
                chat.Depth > 0f)
            {
                hasChatEffect = true;
                break;
            }
        }

        // Drawing continues for 1 time unit after the last input, and while UI, avatars, the
        // walker, particles, a round or a server wait are active.
        bool updateNeeded = hasActiveUiMotion || (elapsedTime - lastInputTime) < 1f ||
            walker.IsMoving || hoverTimer > 0f || particles.Count > 0 ||
            mode != 0 || isRoundActive || isWaitingForServer || hasChatEffect;
        if (!updateNeeded && !IsMobilePlatform()) updateNeeded = ShouldDrawFrame();

        // Drawing is suppressed only when nothing needs updating and cellSize has not changed. On
        // desktop, frameIndex must also be unchanged since the last draw.
        if (!updateNeeded && cellSize == lastDrawnCellSize)
        {
            if (IsMobilePlatform() || frameIndex == lastDrawnFrame)
            {
                SuppressDraw();
                return;
            }
        }

        lastDrawnCellSize = cellSize;
        lastDrawnFrame = frameIndex;
    }
    private void UpdateCursorShape(Vector2 gamepos, bool pressed)
    {
        if (IsMobilePlatform()) return;
        // A nonzero cursorOverride always wins. Otherwise the cursor is a hand when the button is
        // up and the world position hits an interactive item, and an arrow elsewhere.
        int shape = cursorOverride == 0 ? (!pressed && IsOverInteractiveItem(uiScaler.ScreenToWorld(gamepos, ActiveViewport(), GetCameraMatrix())) ? 1 : 0) : cursorOverride;
        // Mouse.SetCursor is called only when the shape changes. Its exceptions are swallowed, and
        // cursorShape keeps the new value.
        if (shape == cursorShape) return;
        cursorShape = shape;
        try
        {
            Mouse.SetCursor(shape switch
            {
                1 => MouseCursor.Hand,
                2 => MouseCursor.SizeNWSE,
                3 => MouseCursor.SizeWE,
                4 => MouseCursor.SizeNS,
                _ => MouseCursor.Arrow
            });
        }
        catch { }
    }
    /// <summary>
    /// Returns false while purchase confirm, the viewer or a round is active. Otherwise it checks
    /// avatars, then buildings, interactables and special items.
    /// </summary>
    private bool IsOverInteractiveItem(Vector2 worldpos)
    {
        if (IsPurchaseConfirmOpen() || IsViewerOpen() || isRoundActive) return false;

        foreach (var mo in avatarById.Values)
        {
            if (IsAiHidden(mo)) continue;
            // A pinned avatar with SourceIndex > 0 counts as a shop when it is not the local
            // player and noOpenShop is off. With no gameSession, localId is null, so every such
            // avatar counts.
            bool shopOwner = false; if (mo.IsPinned && mo.SourceIndex > 0)
            {
                int? localId = gameSession?.LocalPlayerId();
                if (mo.SourceIndex != localId &&
                    !IsFeatureEnabled("noOpenShop"))
                {
                    shopOwner = true;
                }
            }
            bool npc = mo.Key.Length > 0 ||
                mo.Generation is 4 or 5 or 8 or 10 or
                    101 or 102 or 103 or 104 or 203;

            if (!shopOwner && !npc) continue;

            var center = mo.Motion.WorldPosition;
            // The hit box is 44 wide around the avatar's X. It runs from Y - (32 + ScaleX/2) to Y
            // + 10. Example: ScaleX 20 gives halfHeight 42, so the box spans Y-42..Y+10.
            float halfHeight = 32f + mo.ScaleX * 0.5f;
            if (worldpos.X >= center.X - 22f && worldpos.X <= center.X + 22f &&
                worldpos.Y >= center.Y - halfHeight && worldpos.Y <= center.Y + 10f)
            {
                return true;
            }
        }

        if (FindBuildingIdAt(worldpos.X, worldpos.Y) is not null) return true;
        if (FindInteractableAt(worldpos.X, worldpos.Y) != 0) return true;
        return activeScene.HitTestSpecialItem(worldpos.X, worldpos.Y, frameIndex) != null;
    }
    private bool IsOnline() => gameSession?.Connected == true;
    private bool IsInBlockedArea(int x, int y)
    {
        // x is halved before testing, so blocked areas hold half-width columns while y is used
        // directly; bounds are inclusive. Example: x = 7 gives column 3. With negative x, the
        // shift rounds down (-1 >> 1 = -1).
        int room = x >> 1;
        foreach (var (left, top, right, bottom) in blockedAreas)
        {
            if (room >= left && room <= right && y >= top && y <= bottom) return true;
        }
        return false;
    }
    /// <summary>
    /// Returns the stick's center and radius. The radius starts at 1.2 × button size and is shrunk
    /// to half the vertical gap between the lowest toolbar or tool button (plus margin) and the
    /// bottom limit, but never below 0.7 ×. Example: button 100, gap 200 gives radius 100. The
    /// bottom limit comes from the right-click layout in portrait and from the main layout
    /// otherwise.
    /// </summary>
    private (float x, float y, float r) ComputeStickLayout(Viewport viewport)
    {
        bool portrait = viewport.Height > viewport.Width;
        float shortEdge = GetButtonSize(viewport);
        float buttonMargin = shortEdge * 0.34f;
        float radius = shortEdge * 1.2f;
        float verticlar = GetMainLayout(viewport).Item2;
        float bottomLimit = (portrait ? GetRightClickLayout(viewport).Item2 : verticlar) - buttonMargin;

        float controlsBottom = GetToolbarBounds(viewport).Bottom + buttonMargin;
        foreach (var (_, area) in BuildToolButtons(viewport, false))
        {
            controlsBottom = Math.Max(
                controlsBottom,
                area.Bottom + buttonMargin);
        }
        radius = Math.Clamp((bottomLimit - controlsBottom) * 0.5f,
            shortEdge * 0.7f,
            radius);

        // The stick is placed at the right margin, or at the matching left position when mirrored.
        // Its bottom edge sits on bottomLimit before OffsetRegion applies any "stick" offset.
        float rightMargin = MaxWithRightMargin(portrait, 24f);
        float centerX = viewport.Width - rightMargin - radius;
        if (mirrored) centerX = viewport.Width - centerX;
        var (x, y, _, _) = OffsetRegion(viewport, "stick",
            (centerX - radius, bottomLimit - 2f * radius,
             2f * radius, 2f * radius), true);
        return (x + radius, y + radius, radius);
    }
    /// <summary>
    /// Input from the stick is enabled only on mobile, with the stick on, fonts loaded, no position
    /// backup, mode UpperA/LowerB, not paused (unless forceCaret), and no picker, dialog, panel,
    /// drag, lock or pending full redraw.
    /// </summary>
    private bool IsVirtualStickActive()
    {
        bool ready = IsMobilePlatform() && this.StickEnabled && fontSystem != null &&
            !HasPositionBackup() &&
            currentMode is (InputState.UpperA or InputState.LowerB);

        return ready && (!isPaused || forceCaret) &&
            !isPickerOpen && !IsExcelOpen() && !IsPurchaseConfirmOpen() && !IsViewerOpen() &&
            !detailOpen && !ReportOpen && !isBroadcastOpen && !isMemoPanelOpen && !friendsOpen && !chatOpen && activePanel == null &&
            draggedItem == null && heldItem == null && !isLocked && !isJobDialogOpen &&
            !NeedsFullRedraw();
    }
    /// <summary>
    /// The stick's move is cleared every frame. A touch is captured only when it is newly Pressed,
    /// within 1.1 × radius of the center, outside exclusionRect in LowerB, and not on UI. Its id is
    /// kept across frames, and its offset is clamped to the radius.
    /// </summary>
    private TouchCollection FilterStickTouches(TouchCollection ts)
    {
        this.stickMoveY = this.stickMoveX = 0;
        if (!IsVirtualStickActive())
        {
            stickTouchId = -1;
            stickOffset = Vector2.Zero;
            return ts;
        }

        var (cx, cy, r) = ComputeStickLayout(base.GraphicsDevice.Viewport);
        var center = new Vector2(cx, cy);
        int id = stickTouchId;
        bool stick = false;

        foreach (var tl in ts)
        {
            if (id < 0 && tl.State == TouchLocationState.Pressed &&
                Vector2.Distance(tl.Position, center) <= r * 1.1f &&
                (currentMode != InputState.LowerB || !RectHelper.Contains(exclusionRect, tl.Position)) && !IsTouchOnUiElement(tl.Position))
            {
                stickTouchId = id = tl.Id;
            }
            if (tl.Id != id) continue;

            // A released or invalid captured touch ends the loop with stick false. Its id remains
            // in the local id, so that final touch is still filtered out below.
            if (tl.State is TouchLocationState.Released
                or TouchLocationState.Invalid) break;
            stick = true;
            var v = tl.Position - center;
            if (v.Length() > r) v = Vector2.Normalize(v) * r;
            stickOffset = v;
        }

        if (!stick)
        {
            stickTouchId = -1;
            stickOffset = Vector2.Zero;
        }
        else
        {
            float length = stickOffset.Length();
            float threshold = r * 0.3f;
            if (length >= threshold)
            {
                // Rounds the angle to an eighth of a turn and wraps it into 0..7, where 0 is +X
                // and the index grows toward +Y (screen down). Examples: (0, 50) gives 2, (-50, 0)
                // gives 4, and (0, -50) gives -2 + 8 = 6. Offsets under 30% of the radius give no
                // movement.
                int direction = ((int)MathF.Round(MathF.Atan2(stickOffset.Y, stickOffset.X) / (MathF.PI / 4f)) + 8) % 8;
                if (!hasStall && !IsLocked() && !(elapsedTime < moveLockedUntil) && !IsInputBlocked())
                {
                    stickMoveX = DirectionDx[direction];
                    stickMoveY = DirectionDy[direction];
                    hoverTimer = 0f;
                }
            }
        }

        if (id < 0) return ts;
        int remaining = 0;
        foreach (var tl in ts) if (tl.Id != id) remaining++;
        // If the captured id is not in the collection, the original collection is returned
        // unchanged. Otherwise a copy without that touch is built, so other handlers never see the
        // stick's touch.
        if (remaining == ts.Count) return ts;
        var list = new TouchLocation[remaining];
        int n = 0;
        foreach (var tl in ts) if (tl.Id != id) list[n++] = tl;
        return new TouchCollection(list);
    }
    private void DrawVirtualStick(Viewport viewport)
    {
        // The stick is also drawn, without taking input, when a position backup exists and the
        // stick is enabled.
        if (!IsVirtualStickActive() && (!HasPositionBackup() || !StickEnabled)) return;
        var (cx, cy, r) = ComputeStickLayout(viewport);

        // The base is a circle of diameter 2r with a border about 4% of r (at least 1 px) at 0.45
        // opacity. The knob has radius 0.46r, follows stickOffset, and is accent-coloured while a
        // touch is captured.
        DrawBubble((int)(cx - r), (int)(cy - r), (int)(r * 2), (int)(r * 2),
            r, Math.Max(1, (int)MathF.Round(r * 0.04f)), null, 0.45f);

        float knobR = r * 0.46f;
        var k = new Vector2(cx, cy) + this.stickOffset;
        this.DrawBubbleAt(k.X - knobR, k.Y - knobR, knobR * 2, stickTouchId >= 0 ? accentColor : null);
    }
    /// <summary>
    /// Opacity is clamped to [0.2, 1]. Without a window handle this does nothing, and a missing
    /// native library or entry point is ignored.
    /// </summary>
    private void SetWindowOpacity(float f)
    {
        var h = base.Window.Handle;
        if (h == IntPtr.Zero) return;
        try
        {
            NativeMethods.SetWindowOpacity(h, Math.Clamp(f, 0.2f, 1f));
        }
        catch (Exception x) when (x is System.DllNotFoundException or System.EntryPointNotFoundException)
        {
        }
    }
    private static bool IsWornOutfit(Item? it)
    {
        return string.Equals(it?.Location, "worn", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing without an ActiveSession. Otherwise it sets the placement, uses the focused
    /// editor's text as the title, activates it and holds cooldownFrames at 2.
    /// </summary>
    private void SendMessage(Placement placement)
    {
        IWindowHost? t = ActiveSession;
        if (t == null) return;

        t.SetPlacement(placement);
        t.SetTitle(GetActiveName());
        t.Activate();
        cooldownFrames = 2;
    }
    /// <summary>
    /// The first true flag in this fixed order picks the text source; with none set, inputText is
    /// used.
    /// </summary>
    private string GetActiveName()
    {
        return isPanelOpen2 ? titleInput.Text :
            isDragging4 ? subtitleInput.Text :
            isTagEdit ? tagInput.Text :
            isCityEdit ? cityInput.Text :
            isQuantityOpen ? nameInput :
            isInputFocused ? AmountText :
            isConfirmOpen ? confirmButton.Text :
            hasDraft ? dateInput.Text :
            isCameraLocked ? emailInput.Text :
            bodyFocused ? bodyInput.Text :
            IsConfirmed ? Offer.Text :
            isBroadcastEditing ? broadcastInput.Text :
            isMemoEditing ? memoInput.Text :
            isBannedWordEditing ? bannedWordInput.Text :
            isRegionEdit ? regionInput.Text :
            isLinkEdit ? inputBuffer.Text :
            isFreeEdit ? freeInput.Text :
            isPanelOpen ? mainPanel.Text :
            isHexEditing ? hexInput.Text :
            inputText;
    }
    private void ShowNotification(string s, string? tag = null)
    {
        // The prefix is "[tag]", or the localized default when tag is null. It is not added again
        // when the message already starts with it.
        string prefix = $"[{tag ?? Localize("알림")}]";
        messageLog.Add("",
            s.StartsWith(prefix) ? s : prefix + " " + s,
            AquaHighlight, 0);
    }
    /// <summary>
    /// Calls Localize on a fixed set of menu labels and discards the results.
    /// </summary>
    private static void LoadMenuLabels()
    {
        Localize("아이템"); Localize("직업"); Localize("능력"); Localize("내정보"); Localize("친구"); Localize("쪽지"); Localize("버스"); Localize("설정"); Localize("지도");
    }
    private bool IsItemAvailable(in MenuButton item)
    {
        // UpperG entries are available only when current map data exists; every other kind always
        // is.
        return item.kind != InputState.UpperG || HasCurrentMapData();
    }
    private static int NextVisibleIndex(int index)
    {
        // Moves past an UpperG entry by one index. The bounds of the next index are not checked.
        return MenuEntries[index].kind == InputState.UpperG ? index + 1 : index;
    }
    /// <summary>
    /// Server-supplied pairs take precedence over the built-in MapNames whenever the list is
    /// non-empty. Only built-in labels are passed through Localize.
    /// </summary>
    private int GetMapCount() => pairs.Count > 0 ? pairs.Count : MapNames.Length;
    private (string id, string label) GetMapEntry(int index) =>
        pairs.Count > 0 ? pairs[index] : (MapNames[index].Item1, Localize(MapNames[index].Item2));
    private void LoadMapList(System.Text.Json.JsonElement d)
    {
        // When "maps" is missing or not an array, the current list is kept; otherwise it is
        // replaced. An empty array clears pairs, and GetMapCount then falls back to MapNames.
        if (!d.TryGetProperty("maps", out var m) ||
            m.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return;
        }

        pairs.Clear();
        foreach (var n in m.EnumerateArray())
        {
            string num = n.TryGetProperty("num", out var nv) && nv.ValueKind == System.Text.Json.JsonValueKind.String
                ? nv.GetString() ?? ""
                : "";
            string name = n.TryGetProperty("name", out var xv) && xv.ValueKind == System.Text.Json.JsonValueKind.String
                ? xv.GetString() ?? ""
                : "";
            // Entries without a string "num" are dropped, and a missing name falls back to num.
            // Example: {"num":"12"} gives ("12", "12").
            if (num.Length > 0)
            {
                pairs.Add((num, name.Length > 0 ? name : num));
            }
        }

        mapListScroll = 0f;
    }
    /// <summary>
    /// Calls Localize on a fixed set of city labels and discards the results.
    /// </summary>
    private static void LoadCityLabels()
    {
        Localize("루팡시티"); Localize("삐에로시티"); Localize("쇼팽시티"); Localize("앨리스시티");
        Localize("로미오시티"); Localize("줄리엣시티"); Localize("새내기시티"); Localize("연인의섬");
        Localize("모래속의사막"); Localize("나무속의숲"); Localize("신촌"); Localize("가을신촌");
        Localize("부산"); Localize("백두산"); Localize("남원"); Localize("제주도");
        Localize("해피새내기"); Localize("여름숲"); Localize("겨울숲");
    }
    /// <summary>
    /// True when the mode is not UpperA or when any listed panel, dialog, overlay, pending
    /// purchase, session, selection or visit is present.
    /// </summary>
    private bool IsGameplayLocked()
    {
        return currentMode != InputState.UpperA || isFilterActive || isClubPanelOpen || isClubManagerOpen || isResellOpen || isApartmentMenuOpen ||
            isFamilyOpen || isMainOpen || isBagOpen || isWardrobeOpen || isSearchOpen || isShopVisible || HasBillboardText() || HasTickerText() ||
            detailOpen || ReportOpen || isBroadcastOpen || isMemoPanelOpen || friendsOpen || chatOpen ||
            isPanelOpen3 || activePanel != null || isLocked || isJobDialogOpen || pendingPrompt != null || activeDialogText != null || isBusy ||
            isBusy3 || logoutRequested || isDeleteDialogOpen || isDialogOpenFlag || IsViewerOpen() || isFetching ||
            isQuestPanelOpen || HasOwnerAwards() || (hasOverlay || isInCutscene) || draggedItem != null || purchasingItemId != 0 ||
            heldItem != null || Session != null || SelectedItem != null || isBuyerPickerOpen || isVisitActive;
    }

    private static bool IsMobilePlatform() => OperatingSystem.IsIOS() || OperatingSystem.IsAndroid();

    public void ApplyMobileViewport()
    {
        if (IsMobilePlatform() && uiScaler != null) uiScaler.MobileScale = mobileScale;
    }
    public void SetMobileResolution(int width, int height)
    {
        // Ignores non-mobile platforms and non-positive sizes, so a zero-size report never
        // overwrites the stored resolution.
        if (!IsMobilePlatform() || width <= 0 || height <= 0) return;
        mobileWidth = width;
        mobileHeight = height;
    }
    /// <summary>
    /// On iOS, when the back buffer or the touch panel size differs from the window's client
    /// bounds, the client size is stored as the mobile resolution. Zero-size bounds are skipped.
    /// </summary>
    private void SyncIosWindowSize()
    {
        if (!OperatingSystem.IsIOS()) return;

        var bounds = base.Window.ClientBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        var pp = base.GraphicsDevice.PresentationParameters;
        if (pp.BackBufferWidth != bounds.Width || pp.BackBufferHeight != bounds.Height ||
            TouchPanel.DisplayWidth != bounds.Width || TouchPanel.DisplayHeight != bounds.Height)
        {
            SetMobileResolution(bounds.Width, bounds.Height);
        }
    }
}
