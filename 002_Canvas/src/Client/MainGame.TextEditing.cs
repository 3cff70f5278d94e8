/*
 * Handles several pieces of the client UI. The corner menu button and its item slots take a tap to
 * select an entry, or a 0.5 s hold while expanded to toggle that entry's tag. The chat input line
 * supports caret placement, selection and command history. Send/receive sounds and voice playback
 * are started and stopped here. Receipts from store callbacks go into a locked queue that
 * ProcessReceiptQueue drains, and the diamond shop, confirm dialog, chat toggle and bottom panel
 * are laid out and drawn. Selection is stored as caretIndex plus an anchor in lastEditIndex, where
 * -1 means no anchor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using b;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game {
    /// <summary>
    /// Win32 import that returns the id of the thread that created the window and writes the owning
    /// process id to processId; it can only resolve on Windows.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    /// <summary>
    /// Square button at the top-right corner, sized 38 scaled px times a platform factor. On mobile
    /// the factor is 1.4 when the long/short side ratio exceeds 1.8 (a 2400x1080 viewport gives
    /// 2.22), otherwise 1. On desktop it is 1.12. The top and right insets come from ClampMinWidth
    /// and ClampMinColumnWidth, fed 36 and 24.
    /// </summary>
    private Rectangle ComputeMenuButtonBounds(Viewport viewport) {
        var scale = this.scaler.a(viewport) * this.uiScale;
        // The Max(1, …) keeps a zero-sized viewport from dividing by zero.
        var aspect = MathF.Max(viewport.Width, viewport.Height) / MathF.Max(1, MathF.Min(viewport.Width, viewport.Height));
        var sizeFactor = IsMobilePlatform() ? aspect > 1.8f ? 1.4f : 1f : 1.12f;
        var size = (int)MathF.Round(38f * scale * sizeFactor);
        var portrait = viewport.Height > viewport.Width;
        var top = (int)this.ClampMinWidth(portrait, 36f);
        var right = (int)this.ClampMinColumnWidth(portrait, 24f);
        return new Rectangle(viewport.Width - right - size, top, size, size);
    }
    /// <summary>
    /// Reuses and clears the shared itemSlots list, so a returned list is only valid until the next
    /// call. When expanded, every item passing CanUseSlot is placed in a two-column grid under the
    /// menu button, using the index from AdjustIndex. When collapsed, only items named in
    /// activeTags are stacked in one column, in tag order.
    /// </summary>
    private List<(ChoiceEntry Entry, Rectangle Bounds)> BuildItemSlots(Viewport viewport, bool expanded) {
        var slots = this.itemSlots;
        slots.Clear();
        var menuButton = this.ComputeMenuButtonBounds(viewport);
        var size = menuButton.Width;
        var gap = this.ui.A(8f);
        var top = menuButton.Bottom + gap;
        if (expanded) {
            for (var i = 0; i < layoutItems.Length; i++) {
                if (this.CanUseSlot(in layoutItems[i])) {
                    slots.Add((layoutItems[i], ComputeSlotRect(AdjustIndex(i), menuButton, size, gap, top)));
                }
            }
        }
        else {
            var y = top;
            foreach (var tag in this.activeTags) {
                // A tag that matches no item, or whose item fails CanUseSlot, is skipped and takes
                // no vertical space.
                var index = System.Array.FindIndex(layoutItems, entry => entry.Name == tag);
                if (index >= 0 && this.CanUseSlot(in layoutItems[index])) {
                    slots.Add((layoutItems[index], new Rectangle(menuButton.X, y, size, size)));
                    y += size + gap;
                }
            }
        }
        return slots;
    }
    /// <summary>
    /// Column 1 sits directly under the menu button and column 0 one step to its left. For example,
    /// index 2 gives column 0, row 1: x = menuButton.X - (size + gap), y = top + size + gap.
    /// </summary>
    private static Rectangle ComputeSlotRect(int index, Rectangle menuButton, int size, int gap, int top) {
        var column = index % 2;
        var row = index / 2;
        return new Rectangle(menuButton.X - (1 - column) * (size + gap), top + row * (size + gap), size, size);
    }
    /// <summary>
    /// The Contains check keeps a tag from being added twice. Every toggle is persisted right away
    /// through SaveSettings.
    /// </summary>
    private void ToggleSelection(string tag) {
        if (this.activeTags.Contains(tag)) this.activeTags.Remove(tag);
        else {
            this.activeTags.Add(tag);
        }
        SaveSettings();
    }
    /// <summary>
    /// Runs once per frame and sets clickHandled when the pointer is consumed. Areas are tried in
    /// priority order: task hint, diamond counter, tutorial bubble, detached mode, then menu button
    /// and slots. Each earlier match returns, so a single click never reaches two areas.
    /// </summary>
    private void HandlePointerInput(bool pressed, bool released, float deltaTime) {
        this.clickHandled = false;
        var viewport = GameViewport();
        if (this.TryGetTaskHint(viewport, out var taskBounds, out _) && UiRenderer.A(taskBounds, this.pointerPosition)) {
            this.clickHandled = true;
            return;
        }
        // Only applies when no popup is open, the screen is GroupAPrimary and diamondBounds has
        // been set.
        if (!this.isPopupOpen && this.screen == ScreenState.GroupAPrimary && this.diamondBounds != Rectangle.Empty && UiRenderer.A(this.diamondBounds, this.pointerPosition)) {
            this.clickHandled = true;
            // The purchase dialog opens only on release, and only while this.ui.IsDragging is false.
            if (released && !this.ui.IsDragging) {
                OpenPurchaseDialog();
                // clickPending is cleared once this release has been acted on.
                this.clickPending = false;
            }
            return;
        }
        if (this.TryGetTutorialBubble(viewport, out var bubbleBounds, out var arrowBounds)) {
            if (UiRenderer.A(bubbleBounds, this.pointerPosition) || arrowBounds != Rectangle.Empty && UiRenderer.A(arrowBounds, this.pointerPosition)) {
                this.clickHandled = true;
                return;
            }
        }
        // In detached mode the expanded GroupBPrimary screen falls back to GroupAPrimary and all
        // pointer input goes to HandleTouchInput.
        if (this.isDetached) {
            if (this.screen == ScreenState.GroupBPrimary)
                this.screen = ScreenState.GroupAPrimary;
            this.HandleTouchInput(pressed, released, deltaTime);
            return;
        }
        var menuButton = this.ComputeMenuButtonBounds(viewport);
        var expanded = this.screen == ScreenState.GroupBPrimary;
        var pointer = this.pointerPosition;
        var slots = this.BuildItemSlots(viewport, expanded);
        var overMenuButton = UiRenderer.A(menuButton, pointer);
        var hitIndex = -1;
        for (var i = 0; i < slots.Count; i++) {
            if (UiRenderer.A(slots[i].Bounds, pointer)) {
                hitIndex = i;
                break;
            }
        }
        var overAny = overMenuButton || hitIndex >= 0;
        // A press on the menu button flips between collapsed (GroupAPrimary) and expanded
        // (GroupBPrimary) and cancels any slot press in progress.
        if (pressed & overMenuButton) {
            this.screen = expanded ? ScreenState.GroupAPrimary : ScreenState.GroupBPrimary;
            this.pressedSlot = -1;
            this.clickHandled = true;
            return;
        }
        // The expanded grid consumes all pointer input. A press on a slot starts a timer, and
        // holding on that same slot for 0.5 s toggles its tag exactly once. A release on the same
        // slot before that point selects the entry instead.
        if (expanded) {
            this.clickHandled = true;
            if (pressed && hitIndex >= 0) {
                this.pressedSlot = hitIndex;
                this.hoverTime = 0f;
                this.hoverTriggered = false;
            }
            if (this.pointerDown && this.pressedSlot >= 0) {
                if (hitIndex == this.pressedSlot) {
                    this.hoverTime += deltaTime;
                    if (!this.hoverTriggered && this.hoverTime >= 0.5f) {
                        this.ToggleSelection(slots[this.pressedSlot].Entry.Name);
                        this.hoverTriggered = true;
                    }
                }
                else {
                    // Sliding off the pressed slot cancels the press, so neither the hold toggle
                    // nor the release selection fires.
                    this.pressedSlot = -1;
                }
            }
            if (released) {
                if (this.pressedSlot >= 0 && hitIndex == this.pressedSlot && !this.hoverTriggered) {
                    this.SetViewState(slots[this.pressedSlot].Entry.Choice, true);
                    this.clickPending = false;
                }
                else if (this.pressedSlot < 0 && hitIndex < 0 && !overMenuButton) {
                    this.screen = ScreenState.GroupAPrimary;
                }
                this.pressedSlot = -1;
                return;
            }
        }
        else {
            // When collapsed there is no hold gesture; a release over a slot selects it.
            // clickHandled is true only over the button or a slot, so other input passes through.
            if (released && hitIndex >= 0) {
                this.SetViewState(slots[hitIndex].Entry.Choice, true);
                this.clickPending = false;
            }
            this.clickHandled = overAny;
        }
    }
    /// <summary>
    /// Fill fraction of the hold timer for the pressed slot; hoverTime 0.2 gives 0.4. It returns 0
    /// for other slots and once the toggle has fired.
    /// </summary>
    private float GetHoverProgress(int index) {
        if (this.pressedSlot != index || this.hoverTriggered) return 0f;
        return Math.Clamp(this.hoverTime / 0.5f, 0f, 1f);
    }
    /// <summary>
    /// The margin is Layout2.a + 4 when that value is positive. Otherwise it is the larger of 64
    /// (portrait) or 40 (landscape) and 5 % of the height. For a 1920x1080 landscape viewport the
    /// margin is 54, so y ≥ 1026 counts.
    /// </summary>
    private static bool IsNearBottom(float y, Viewport viewport) {
        var portrait = viewport.Height > viewport.Width;
        var margin = Layout2.a > 0f ? Layout2.a + 4f : MathF.Max(portrait ? 64f : 40f, viewport.Height * 0.05f);
        return y >= viewport.Height - margin;
    }
    private static int ProductCount() {
        return ClipManager.A().Length;
    }
    private static string ProductLabel() {
        return ClipManager.D() ? "" : ClipManager.A();
    }
    /// <summary>
    /// Finds the caret index whose prefix width is closest to the pointer x, measuring every prefix
    /// of inputText. Text starts at left + 0.55 × height and is shifted by caretOffset. On a tie
    /// the earlier index wins because of the strict &lt;. Without a font the current caret is kept.
    /// </summary>
    private int FindCaretIndexAt(float x) {
        if (this.fontSystem == null) return this.caretIndex;
        var (left, _, _, height) = this.GetChatBounds(this.GraphicsDevice.Viewport);
        // Font size is 60 % of the scaled chat row height, never below 14.
        var font = this.fontSystem.GetFont((float)Math.Max(14, (int)(this.GetScaledChatRowHeight(this.GraphicsDevice.Viewport) * 0.6f)));
        var target = x - (left + height * 0.55f) + this.caretOffset;
        var best = 0;
        var bestDistance = float.MaxValue;
        for (var i = 0; i <= this.inputText.Length; i++) {
            var distance = MathF.Abs((i == 0 ? 0f : font.MeasureString(this.inputText[..i]).X) - target);
            if (distance < bestDistance) {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }
    /// <summary>
    /// On mobile the index goes to ActivePanel and local caret fields are left alone. On desktop
    /// the caret moves and any selection anchor is dropped.
    /// </summary>
    private void PlaceCaret(float x) {
        var index = this.FindCaretIndexAt(x);
        if (IsMobilePlatform())
            ActivePanel?.A(index);
        else {
            this.caretIndex = index;
            this.lastEditIndex = -1;
        }
    }
    /// <summary>
    /// Both ends are clamped to the text length so stale indices after the text shrinks cannot make
    /// a slice throw. An anchor of -1 clamps to 0, which is why callers check HasSelection2 first.
    /// </summary>
    private (int A, int B) SelectionRange {
        get {
            var length = this.inputText.Length;
            var anchor = Math.Clamp(this.lastEditIndex, 0, length);
            var caret = Math.Clamp(this.caretIndex, 0, length);
            return (Math.Min(anchor, caret), Math.Max(anchor, caret));
        }
    }
    /// <summary>
    /// A selection exists only with an anchor set and a non-empty range.
    /// </summary>
    private bool HasSelection2() {
        if (this.lastEditIndex < 0) return false;
        var (start, end) = this.SelectionRange;
        return end > start;
    }
    private string SelectedText() {
        if (!HasSelection2()) return "";
        var (start, end) = this.SelectionRange;
        return this.inputText[start..end];
    }
    /// <summary>
    /// Empty text leaves no anchor, since a zero-length range would not count as a selection.
    /// </summary>
    private void SelectAll() {
        if (this.inputText.Length == 0) {
            this.lastEditIndex = -1;
            this.caretIndex = 0;
        }
        else {
            this.lastEditIndex = 0;
            this.caretIndex = this.inputText.Length;
        }
    }
    /// <summary>
    /// Returns whether anything was removed. The caret lands at the start of the removed range and
    /// the anchor is cleared.
    /// </summary>
    private bool DeleteSelection() {
        if (!HasSelection2()) return false;
        var (start, end) = this.SelectionRange;
        this.inputText = this.inputText.Remove(start, end - start);
        this.caretIndex = start;
        this.lastEditIndex = -1;
        return true;
    }
    /// <summary>
    /// When extending, the old caret becomes the anchor on the first step, and the selection is
    /// dropped when the caret returns to it. Example: caret 3, extend to 5 gives anchor 3;
    /// extending back to 3 clears the anchor.
    /// </summary>
    private void MoveCaret(int index, bool extendSelection) {
        index = Math.Clamp(index, 0, this.inputText.Length);
        if (extendSelection) {
            if (this.lastEditIndex < 0)
                this.lastEditIndex = this.caretIndex;
            this.caretIndex = index;
            if (this.lastEditIndex == this.caretIndex)
                this.lastEditIndex = -1;
        }
        else {
            this.caretIndex = index;
            this.lastEditIndex = -1;
        }
    }
    /// <summary>
    /// Selects the run of characters for which IsNotWhiteSpace holds around index. On any other
    /// character only the caret moves. Index is clamped to length - 1, so a click past the end
    /// picks the last character. For "ab cd" with index 4 the range is 3..5, which selects "cd".
    /// </summary>
    private void SelectWordAt(int index) {
        var length = this.inputText.Length;
        if (length == 0) {
            this.lastEditIndex = -1;
            this.caretIndex = 0;
            return;
        }
        index = Math.Clamp(index, 0, length - 1);
        if (!IsNotWhiteSpace(this.inputText[index])) {
            this.MoveCaret(index, false);
            return;
        }
        var start = index;
        while (start > 0 && IsNotWhiteSpace(this.inputText[start - 1])) start--;
        var end = index + 1;
        while (end < length && IsNotWhiteSpace(this.inputText[end])) end++;
        this.lastEditIndex = start;
        this.caretIndex = end;
    }
    /// <summary>
    /// Non-empty text is kept in savedDraft before clearing, and history browsing is reset.
    /// </summary>
    private void ClearInput() {
        if (this.inputText.Length > 0) this.savedDraft = this.inputText;
        this.isPendingClose = false;
        this.inputText = "";
        this.caretIndex = 0;
        this.lastEditIndex = -1;
        this.historyIndex = -1;
    }
    /// <summary>
    /// If the input is empty, the previously saved draft is restored and sent instead. The caret
    /// goes to its end. Text is passed to ActivePanel.A, or ActivePanel.B is called when there is
    /// still nothing. The chat bounds are then truncated to ints for ClipManager.A.
    /// </summary>
    private void SubmitInput() {
        this.cameraFrozen = false;
        this.forceChatRedraw = false;
        this.isPendingClose = true;
        if (this.inputText.Length > 0) this.savedDraft = this.inputText;
        this.inputText = this.savedDraft;
        this.caretIndex = this.inputText.Length;
        this.lastEditIndex = -1;
        this.historyIndex = -1;
        if (this.inputText.Length > 0)
            ActivePanel?.A(this.inputText);
        else {
            ActivePanel?.B();
        }
        this.AppendToChatLog(PanelKind.Opened);
        var (left, top, width, height) = this.GetChatBounds(this.GraphicsDevice.Viewport);
        ClipManager.A((int)left, (int)top, (int)width, (int)height);
    }
    /// <summary>
    /// Consecutive duplicates are not stored. Beyond 50 entries the oldest is dropped.
    /// </summary>
    private void AddToHistory(string text) {
        if (this.CommandLines.Count == 0 || this.CommandLines[^1] != text) this.CommandLines.Add(text);
        if (this.CommandLines.Count > 50) this.CommandLines.RemoveAt(0);
    }
    /// <summary>
    /// historyIndex -1 means not browsing, so the first step jumps to the newest entry. Later steps
    /// stop at index 0.
    /// </summary>
    private void HistoryPrevious() {
        if (this.CommandLines.Count == 0) return;
        this.historyIndex = this.historyIndex < 0 ? this.CommandLines.Count - 1 : Math.Max(0, this.historyIndex - 1);
        this.inputText = this.CommandLines[this.historyIndex];
        this.caretIndex = this.inputText.Length;
        NotifyInputChanged();
    }
    /// <summary>
    /// Stepping past the newest entry leaves browsing and clears the input.
    /// </summary>
    private void HistoryNext() {
        if (this.historyIndex < 0) return;
        if (this.historyIndex >= this.CommandLines.Count - 1) {
            this.historyIndex = -1;
            this.inputText = "";
            this.caretIndex = 0;
        }
        else {
            this.historyIndex++;
            this.inputText = this.CommandLines[this.historyIndex];
            this.caretIndex = this.inputText.Length;
        }
        NotifyInputChanged();
    }
    /// <summary>
    /// On mobile both the text and the caret are pushed to ActivePanel after each history step.
    /// </summary>
    private void NotifyInputChanged() {
        if (!IsMobilePlatform()) return;
        ActivePanel?.A(this.inputText);
        ActivePanel?.A(this.caretIndex);
    }
    /// <summary>
    /// Both targetWidth and currentWidth are set to the length-based step, so no intermediate width
    /// remains between calls.
    /// </summary>
    private void AnimateText(string text) {
        this.animatedText = this.AppendChatBubble(this.animatedText, this.currentWidth, text);
        this.targetWidth = GetScrollStep(text.Length);
        this.currentWidth = this.targetWidth;
    }
    /// <summary>
    /// Lengths up to 5 give 10, up to 10 give 15, up to 20 give 20, up to 40 give 25, and longer
    /// gives 30. A 12-character text gives 20.
    /// </summary>
    internal static float GetScrollStep(int length) {
        var step = length <= 20 ? length <= 5 ? 10f : length <= 10 ? 15f : 20f : (length <= 40 ? 25f : 30f);
        return step;
    }
    /// <summary>
    /// Edge-triggered, so it starts once when all conditions hold and stops once when any fails.
    /// The start offset is voiceStartTime plus the time elapsed since voiceStartElapsed, floored at
    /// 0. On stop, ServerName is cleared before ab receives its old value.
    /// </summary>
    private void UpdateVoicePlayback() {
        var shouldPlay = this.audioActive && this.voiceReady && this.voiceClip != null;
        if (shouldPlay && !this.voicePlaying) {
            this.voicePlaying = true;
            var position = this.voiceStartTime + (this.elapsedSeconds - this.voiceStartElapsed);
            ClickHandler?.A(this.voiceClip, position < 0.0 ? 0.0 : position, false);
        }
        else if (!shouldPlay && this.voicePlaying) {
            this.voicePlaying = false;
            ClickHandler?.A();
            var server = this.ServerName;
            this.ServerName = "";
            this.ab(server);
        }
    }
    private void PlaySendSound() {
        if (EnsureSoundFiles() && this.sendSoundFile != null) ClickHandler.A(this.sendSoundFile);
    }
    private void PlayRecvSound() {
        if (EnsureSoundFiles() && this.recvSoundFile != null) ClickHandler.A(this.recvSoundFile);
    }
    /// <summary>
    /// Applies soundVolume on every call and returns false when Settings?.A() is true.
    /// soundFilesLoaded is set before the lookups, so a failed lookup is not retried. Returns true
    /// if at least one file was found, which is why each caller still checks its own path.
    /// </summary>
    private bool EnsureSoundFiles() {
        if (!this.soundEnabled || ClickHandler == null) return false;
        ClickHandler.a(this.soundVolume);
        if (Settings?.A() ?? false) return false;
        if (!this.soundFilesLoaded) {
            this.soundFilesLoaded = true;
            this.sendSoundFile = FindAssetPath("Send.wav");
            this.recvSoundFile = FindAssetPath("Recv.wav");
        }
        return this.sendSoundFile != null || this.recvSoundFile != null;
    }
    /// <summary>
    /// Collects the first tuple element of each diaProducts entry, keeping their order.
    /// </summary>
    public static string[] GetProductIds() {
        var ids = new string[diaProducts.Length];
        for (var i = 0; i < diaProducts.Length; i++) ids[i] = diaProducts[i].Item1;
        return ids;
    }
    /// <summary>
    /// Queued with isPurchase false, so ProcessReceiptQueue reports it as a restore rather than a
    /// new purchase.
    /// </summary>
    public static void RequestPurchase(PendingEntry entry) {
        EnqueueReceipt(entry, false);
    }
    /// <summary>
    /// Exceptions thrown by OnNotice subscribers are caught and logged instead of reaching the
    /// caller.
    /// </summary>
    internal static void NotifyReceiptStored(string transactionId) {
        try {
            OnNotice?.Invoke(transactionId);
        }
        catch (Exception ex) {
            Console.WriteLine("[iap] 보관 확인 처리 실패: " + ex.Message);
        }
    }
    internal static void NotifyRetry() {
        try {
            OnClose?.Invoke();
        }
        catch (Exception ex) {
            Console.WriteLine("[iap] 재전송 예약 실패: " + ex.Message);
        }
    }
    /// <summary>
    /// The lock on pendingEntries also guards draftText; ProcessReceiptQueue reads both under the
    /// same lock.
    /// </summary>
    private static void EnqueueReceipt(PendingEntry entry, bool isPurchase) {
        lock (pendingEntries) {
            pendingEntries.Add((entry, isPurchase));
        }
        Console.WriteLine($"[iap] 영수증 대기열({(isPurchase ? "결제" : "회수")}) {entry.B()}/{entry.a()} txn={entry.b()}");
    }
    /// <summary>
    /// The status is consumed once by the next ProcessReceiptQueue call.
    /// </summary>
    private static void SetPendingStatus(string status) {
        lock (pendingEntries) draftText = status;
    }
    /// <summary>
    /// The status is handled first: "cancel" gives the cancel message, and any other non-empty
    /// value gives the preparing message.
    /// </summary>
    private void ProcessReceiptQueue() {
        lock (pendingEntries) {
            if (draftText.Length > 0) {
                this.statusMessage = draftText == "cancel" ? dop("결제를 취소했어요.") : dop("인앱결제 준비 중이에요. 잠시만 기다려주세요.");
                draftText = "";
            }
            // While bS() is false the entries stay queued and are retried on the next call.
            if (pendingEntries.Count == 0 || !bS()) return;
            var newPurchase = false;
            var newRestore = false;
            var repeatedPurchase = false;
            foreach (var pending in pendingEntries) {
                var entry = pending.Item1;
                var isPurchase = pending.Item2;
                // Every entry is passed to Listener.a, even one already seen. De-duplication only
                // affects which messages appear.
                Listener.a(entry.B(), entry.a(), entry.b(), entry.C());
                if (this.TryMarkReceiptSeen(entry.b())) {
                    if (isPurchase)
                        newPurchase = true;
                    else
                        newRestore = true;
                }
                else {
                    if (isPurchase) repeatedPurchase = true;
                    Console.WriteLine($"[iap] 이미 안내한 거래 재전송 {entry.B()}/{entry.a()} txn={entry.b()}");
                }
            }
            // A new purchase outranks a repeated one. One new and one repeated purchase in the
            // same batch show only the confirming message.
            if (repeatedPurchase && !newPurchase) this.statusMessage = dop("이미 처리된 결제예요. 잔액을 확인해주세요.");
            if (newPurchase) {
                this.statusMessage = dop("결제 확인 중이에요. 잔액은 곧 반영됩니다.");
                this.ShowNotice(this.statusMessage, null);
                this.purchaseInFlight = true;
            }
            if (newRestore) this.ShowNotice(dop("이전 결제를 확인하고 있어요."), null);
            pendingEntries.Clear();
        }
    }
    /// <summary>
    /// An empty id never counts as new. Only the last 20 ids are kept and saved, so an evicted id
    /// would count as new again.
    /// </summary>
    private bool TryMarkReceiptSeen(string transactionId) {
        if (transactionId.Length == 0 || this.LogLines.Contains(transactionId)) return false;
        this.LogLines.Add(transactionId);
        while (this.LogLines.Count > 20) this.LogLines.RemoveAt(0);
        SaveSettings();
        return true;
    }
    /// <summary>
    /// Prices are requested only while LocalizedText is empty and Store?.A() is true, with
    /// LoadTranslations as the callback.
    /// </summary>
    private void OpenPurchaseDialog() {
        this.isPopupOpen = true;
        this.statusMessage = "";
        this.statusExpireAt = 0f;
        if (this.LocalizedText.Count == 0 && (Store?.A() ?? false))
            Store.A(GetProductIds(), this.LoadTranslations);
    }
    /// <summary>
    /// The 2 s auto-close is armed only if the shop is open; DrawDiamondShop checks the expiry.
    /// </summary>
    private void ShowDiamondCredited(long amount) {
        this.purchaseInFlight = false;
        this.statusMessage = A("다이아 {0}개 충전 완료!", amount);
        if (this.isPopupOpen) this.statusExpireAt = this.elapsedSeconds + 2f;
    }
    /// <summary>
    /// Drawing and button handling happen together each frame. An expired status closes the shop
    /// first and skips drawing. The height is capped at the viewport height minus 24 scaled px.
    /// Each row shows the localized price when one exists, otherwise the default price.
    /// </summary>
    private void DrawDiamondShop(Viewport viewport) {
        if (this.statusExpireAt > 0f && this.elapsedSeconds >= this.statusExpireAt) {
            this.isPopupOpen = false;
            this.statusMessage = "";
            this.statusExpireAt = 0f;
            return;
        }
        var width = Math.Min(this.ui.A(320f), viewport.Width - this.ui.A(16f));
        var rowHeight = this.ui.A(46f);
        var height = Math.Min(this.ui.A(96f) + rowHeight * diaProducts.Length + this.ui.A(84f), viewport.Height - this.ui.A(24f));
        var panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        this.ui.A(viewport, 140);
        this.ui.f(panel);
        this.ui.A(dop("다이아 충전"), new Rectangle(panel.X, panel.Y + this.ui.A(12f), width, this.ui.A(28f)), 18f, UiRenderer.TextLight);
        this.ui.A(A("보유 {0:#,##0} 다이아", this.diamondBalance), new Rectangle(panel.X, panel.Y + this.ui.A(42f), width, this.ui.A(18f)), 12f, new Color(150, 220, 255));
        var left = panel.X + this.ui.A(16f);
        var innerWidth = width - this.ui.A(32f);
        var y = panel.Y + this.ui.A(70f);
        var storeReady = Store?.A() ?? false;
        foreach (var (productId, amount, defaultPrice) in diaProducts) {
            var row = new Rectangle(left, y, innerWidth, rowHeight - this.ui.A(6f));
            this.ui.A(row, UiRenderer.B(160), this.ui.A(6f));
            var buyLabel = storeReady ? dop("구매") : dop("준비 중");
            var buttonWidth = Math.Max(this.ui.A(58f), (int)this.ui.A(buyLabel, 12f) + this.ui.A(22f));
            var buyButton = new Rectangle(row.Right - this.ui.A(8f) - buttonWidth, row.Y + this.ui.A(5f), buttonWidth, row.Height - this.ui.A(10f));
            var priceText = this.LocalizedText.TryGetValue(productId, out var localizedPrice) ? localizedPrice : defaultPrice;
            var priceWidth = this.ui.A(priceText, 13f);
            this.ui.A(priceText, new Vector2(buyButton.X - this.ui.A(10f) - priceWidth, row.Y + this.ui.A(13f)), 13f, new Color(200, 210, 224));
            this.ui.A(A("{0:#,##0} 다이아", amount), new Vector2(row.X + this.ui.A(12f), row.Y + this.ui.A(12f)), 14f, new Color(150, 220, 255));
            // The non-short-circuit & still draws and evaluates the button when the store is not
            // ready, but buys only when it is.
            if (this.ui.b(buyButton, buyLabel, 12f) & storeReady) this.StartPurchase(productId, amount);
            y += rowHeight;
        }
        y += this.ui.A(4f);
        // Message priority: the current status, then the guest warning, the store-ready hint, the
        // mobile preparing text, and finally the PC text.
        var message = this.statusMessage.Length > 0 ? this.statusMessage : storeReady && !this.accountLinked ? dop("게스트는 다이아를 살 수 없어요. 설정에서 조이톡 계정을 등록해 주세요.") : storeReady ? dop("스토어 결제창이 열립니다.") : IsMobilePlatform() ? dop("인앱결제 준비 중이에요. 잠시만 기다려주세요.") : dop("PC 에서는 홈페이지에서 충전할 수 있어요.");
        this.ui.a(message, new Rectangle(left, y, innerWidth, this.ui.A(34f)), 11.5f, new Color(178, 190, 206));
        var closeHeight = this.ui.A(40f);
        if (this.ui.b(new Rectangle(left, panel.Bottom - closeHeight - this.ui.A(12f), innerWidth, closeHeight), dop("닫기"), 15f)) {
            this.isPopupOpen = false;
            this.statusMessage = "";
            this.statusExpireAt = 0f;
        }
    }
    /// <summary>
    /// Without a store only the status changes. An unlinked account also gets a notice. Otherwise
    /// the store callback queues the receipt with isPurchase true.
    /// </summary>
    private void StartPurchase(string productId, int amount) {
        if (Store is not { } store) {
            this.statusMessage = dop("인앱결제 준비 중이에요. 잠시만 기다려주세요.");
            return;
        }
        if (!this.accountLinked) {
            this.statusMessage = dop("다이아 구매는 조이톡 계정 등록 후에 할 수 있어요. 설정 → [조이톡 계정 등록]");
            this.ShowNotice(this.statusMessage, null);
            return;
        }
        this.statusMessage = dop("결제창을 여는 중…");
        store.A(productId, entry => EnqueueReceipt(entry, true));
    }
    public bool IsConfirmOpen() {
        return this.confirmOpen;
    }
    /// <summary>
    /// Centres a 3x2 grid and lowers it by 20 scaled px. Index i goes to row i / 3 and column i %
    /// 3. At scale 1 the total width is 3·120 + 2·16 = 392. gridCells must hold at least
    /// choiceLabels.Length rectangles.
    /// </summary>
    private void LayoutGridCells(Viewport viewport) {
        const int columns = 3;
        const int rows = 2;
        var scale = this.scaler.a(viewport) * this.uiScale;
        var cellWidth = (int)(120f * scale);
        var cellHeight = (int)(150f * scale);
        var gap = (int)(16f * scale);
        var totalWidth = columns * cellWidth + (columns - 1) * gap;
        var totalHeight = rows * cellHeight + (rows - 1) * gap;
        var left = (viewport.Width - totalWidth) / 2;
        var top = (viewport.Height - totalHeight) / 2 + (int)(20f * scale);
        for (var i = 0; i < choiceLabels.Length; i++) {
            var row = i / columns;
            var column = i % columns;
            this.gridCells[i] = new Rectangle(left + column * (cellWidth + gap), top + row * (cellHeight + gap), cellWidth, cellHeight);
        }
    }
    /// <summary>
    /// The first label matching pendingChoice is used, or an empty string when none matches. "No"
    /// closes and clears the choice. "Yes" sends the choice through Listener.a only when bS() is
    /// true, closes either way, then calls Dd.
    /// </summary>
    private void DrawConfirmDialog(Viewport viewport) {
        var label = "";
        foreach (var (choice, text) in choiceLabels)
            if (choice == this.pendingChoice) {
                label = text;
                break;
            }
        this.ui.A(viewport, 150);
        var width = this.ui.A(340f);
        var height = this.ui.A(160f);
        var panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        this.ui.f(panel);
        this.ui.A(A("정말 {0}를 선택하시겠습니까?", label), new Rectangle(panel.X, panel.Y + this.ui.A(30f), width, this.ui.A(24f)), 15f, Color.White);
        var buttonWidth = this.ui.A(120f);
        var buttonHeight = this.ui.A(42f);
        var gap = this.ui.A(20f);
        var buttonTop = panel.Bottom - buttonHeight - this.ui.A(16f);
        if (this.ui.A(new Rectangle(panel.X + width / 2 - buttonWidth - gap / 2, buttonTop, buttonWidth, buttonHeight), dop("아니오"), 15f)) {
            this.confirmOpen = false;
            this.pendingChoice = -1;
        }
        if (this.ui.A(new Rectangle(panel.X + width / 2 + gap / 2, buttonTop, buttonWidth, buttonHeight), dop("예"), 15f)) {
            if (bS()) Listener.a(this.pendingChoice);
            this.confirmOpen = false;
            this.pendingChoice = -1;
            Dd();
        }
    }
    private static void LocalizeToggleLabels() {
        dop("채팅 닫기");
        dop("채팅 열기");
    }
    /// <summary>
    /// Returns all zeros when ComputeLayout has a value, and callers treat width 0 as no button.
    /// Height is the larger of 22 and 56 % of the chat height, and width is 2.9 × height. It sits 4
    /// px above the chat top, or above the content top when expanded with lines.
    /// </summary>
    private (float A, float B, float C, float D) GetChatToggleBounds(Viewport viewport) {
        if (this.ComputeLayout(viewport).HasValue) return (0f, 0f, 0f, 0f);
        var (left, top, width, height) = this.GetChatBounds(viewport);
        var buttonHeight = MathF.Max(22f, height * 0.56f);
        var buttonWidth = buttonHeight * 2.9f;
        var anchorY = top;
        if (!this.chatCollapsed && this.chatLines.Count > 0) anchorY = GetContentBounds(viewport).Item2;
        return (left + width - buttonWidth, anchorY - buttonHeight - 4f, buttonWidth, buttonHeight);
    }
    /// <summary>
    /// Edges are inclusive, and a zero-width result never matches.
    /// </summary>
    private bool IsPointOverChatToggle(Vector2 point) {
        var (x, y, width, height) = this.GetChatToggleBounds(this.GraphicsDevice.Viewport);
        return width > 0f && point.X >= x && point.X <= x + width && point.Y >= y && point.Y <= y + height;
    }
    /// <summary>
    /// Touch and drag state are reset so the tap that toggled is not also read as a drag.
    /// </summary>
    private void ToggleChatPanel() {
        this.chatCollapsed = !this.chatCollapsed;
        this.touchActive = false;
        this.dragMoved = false;
        this.MarkSettingsDirty(0.35f);
    }
    /// <summary>
    /// The label is drawn twice: a translucent black copy offset by 1 px as a shadow, then the
    /// light text. Positions are rounded to whole pixels.
    /// </summary>
    private void DrawChatToggle(Viewport viewport) {
        if (this.fontSystem == null) return;
        var (x, y, width, height) = this.GetChatToggleBounds(viewport);
        if (width <= 0f) return;
        this.DrawButton((int)x, (int)y, (int)width, (int)height, height * 0.5f, 1, null, 0.7f);
        var font = this.fontSystem.GetFont((float)Math.Max(10, (int)(height * 0.5f)));
        var label = dop(this.chatCollapsed ? "채팅 열기" : "채팅 닫기");
        var size = font.MeasureString(label);
        var position = new Vector2(MathF.Round(x + (width - size.X) / 2f), MathF.Round(y + (height - size.Y) / 2f));
        this.spriteBatch.DrawString(font, label, position + new Vector2(1, 1), new Color(0, 0, 0, 170));
        this.spriteBatch.DrawString(font, label, position, new Color(232, 238, 248));
    }
    /// <summary>
    /// Builds the layout from the bottom up. The chat panel height is panelHeight clamped to
    /// 80..GetChatHeight, then scaled. The bar sits directly above the panel, the input row at the
    /// very bottom, and the log area between them inside the borders.
    /// </summary>
    private void LayoutPanels(Viewport viewport, ref PanelLayout? layout) {
        PanelLayout2 cursor = default;
        var scale = this.GetUiScale(viewport);
        var barHeight = (int)(46f * scale);
        var inputHeight = (int)(42f * scale);
        var border = Math.Max(2, (int)(2f * scale));
        var chatHeight = (int)(Math.Clamp(this.panelHeight, 80f, this.GetChatHeight(viewport, scale)) * scale);
        var chatTop = viewport.Height - chatHeight;
        var barTop = chatTop - barHeight;
        var bar = new Rectangle(0, barTop, viewport.Width, barHeight);
        var chatPanel = new Rectangle(0, chatTop, viewport.Width, chatHeight);
        var inputArea = new Rectangle(0, viewport.Height - inputHeight, viewport.Width, inputHeight);
        // The log area keeps at least 1 px of height even when borders and input fill the panel.
        var logArea = new Rectangle(0, chatTop + border, viewport.Width, Math.Max(1, chatHeight - border - inputHeight - border));
        cursor.Max = (int)(40f * scale);
        cursor.High = (int)(4f * scale);
        var margin = (int)(12f * scale);
        cursor.Low = barTop + (barHeight - cursor.Max) / 2 + Math.Max(1, (int)(2f * scale));
        cursor.Min = viewport.Width - (int)(14f * scale) - this.GetMenuWidth(scale) - margin - (int)(150f * scale) - margin;
        // Buttons take rectangles from the cursor in call order, so reordering these calls moves
        // them. The photo and voice buttons take a rectangle only when shown, otherwise they are
        // Empty.
        var toggleButton = TakeNextRect(ref cursor);
        this.panelButtonBounds = TakeNextRect(ref cursor);
        var emoteButton = TakeNextRect(ref cursor);
        var photoButton = Account != null && !this.diamondShopHidden ? TakeNextRect(ref cursor) : Rectangle.Empty;
        var voiceButton = Settings != null && !this.isVoiceDisabled ? TakeNextRect(ref cursor) : Rectangle.Empty;
        this.chatToggleBounds = toggleButton;
        layout = new PanelLayout(Math.Max(1, barTop), bar, chatPanel, logArea, inputArea, voiceButton, photoButton, emoteButton);
    }
}
