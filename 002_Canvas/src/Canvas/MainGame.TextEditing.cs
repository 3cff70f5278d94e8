/*
 * Routes each frame's pointer input among the HUD pieces: the quest banner, the shop button,
 * tutorial targets and the toolbar menu with its tap-or-hold buttons. It also edits a single-line
 * input string, where caretIndex and selectionAnchor (-1 means no selection) describe the caret
 * and selection, and keeps a recall history of up to 50 entries. Purchases run in a fixed order:
 * BeginPurchaseFlow opens the overlay, DrawPurchaseDialog2 draws it and calls StartPurchase, the
 * store callback queues a receipt under the PendingLoads lock, and FlushReceipts later drains that
 * queue on the game thread. The rest covers sound effects, voice playback, the confirm dialog, the
 * chat toggle button and the classic HUD layout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas {
    public partial class MainGame : Game {
        /// <summary>
        /// Shown when the store object is null, when a mobile store is not yet enabled, and when
        /// FlushReceipts finds any pending status other than "cancel".
        /// </summary>
        private const string kLoading = "인앱결제 준비 중이에요. 잠시만 기다려주세요.";
        /// <summary>
        /// Shown, and also raised as a notification, by StartPurchase when the account is not
        /// linked.
        /// </summary>
        private const string kNoLogin = "다이아 구매는 조이톡 계정 등록 후에 할 수 있어요. 설정 → [조이톡 계정 등록]";

        /// <summary>
        /// Checks hits in priority order: quest banner, shop button, tutorial targets, then either
        /// classic tap handling or the toolbar. Every early return sets isUiHandled, so a pointer
        /// over one of these never falls through to later handlers.
        /// </summary>
        private void UpdateInput(bool pressed, bool released, float deltaTime) {
            // Cleared first so that a UI hit from the previous frame does not carry over.
            isUiHandled = false;
            Viewport viewport = ActiveViewport();
            // The banner only swallows the pointer. It triggers nothing here.
            if (TryGetQuestBanner(viewport, out Rectangle bannerBounds, out string _) && UiRenderer.Contains(bannerBounds, pointerPosition)) {
                isUiHandled = true;
                return;
            }
            // The shop button is live only with no overlay open and the menu collapsed (UpperA).
            // DrawScene resets shopButtonBounds to Empty each frame, so Empty means the button was
            // not drawn this frame.
            if (!hasOverlay && currentMode == InputState.UpperA && shopButtonBounds != Rectangle.Empty && UiRenderer.Contains(shopButtonBounds, pointerPosition)) {
                isUiHandled = true;
                // Fires on release rather than press, and only when the UI renderer has not
                // captured the pointer. Clearing clickPending keeps the same release from being
                // treated as a click elsewhere.
                if (released && !ui.IsPointerCaptured()) {
                    BeginPurchaseFlow();
                    clickPending = false;
                }
                return;
            }
            if (TryGetTutorialTarget(viewport, out Rectangle targetBounds, out Rectangle secondaryBounds)) {
                // The secondary rectangle is optional, and Empty means there is none. Because &&
                // binds tighter than ||, it is tested only when it is non-empty.
                if (UiRenderer.Contains(targetBounds, pointerPosition) || secondaryBounds != Rectangle.Empty && UiRenderer.Contains(secondaryBounds, pointerPosition)) {
                    isUiHandled = true;
                    return;
                }
            }
            // While classicUi is set, an open menu is collapsed and all taps go to HandleTapInput.
            // The toolbar is not processed.
            if (classicUi) {
                // Collapses an open menu so that classic mode never leaves the toolbar menu
                // showing.
                if (currentMode == InputState.UpperB) {
                    currentMode = InputState.UpperA;
                }
                HandleTapInput(pressed, released, deltaTime);
                return;
            }
            Rectangle toolbarBounds = GetToolbarBounds(viewport);
            bool menuOpen = currentMode == InputState.UpperB;
            Vector2 point = pointerPosition;
            // The button set depends on whether the menu is open, so hit indices refer to this
            // frame's list only.
            List<(MenuButton, Rectangle)> buttons = BuildToolButtons(viewport, menuOpen);
            bool toolbarHit = UiRenderer.Contains(toolbarBounds, point);
            int hitIndex = -1;
            // The first matching rectangle wins, so list order decides between overlapping
            // buttons.
            for (int i = 0; i < buttons.Count; i++) {
                if (UiRenderer.Contains(buttons[i].Item2, point)) {
                    hitIndex = i;
                    break;
                }
            }
            bool overUi = toolbarHit || hitIndex >= 0;
            // A press on the toolbar itself toggles between UpperA and UpperB and drops any hold
            // in progress.
            if (pressed && toolbarHit) {
                currentMode = menuOpen ? InputState.UpperA : InputState.UpperB;
                selectedIndex2 = -1;
                isUiHandled = true;
                return;
            }
            // While the menu is open, every pointer event counts as UI, even outside the buttons,
            // so nothing behind the menu reacts.
            if (menuOpen) {
                isUiHandled = true;
                // A press on a button starts a new hold: the timer resets and the one-shot flag is
                // cleared.
                if (pressed && hitIndex >= 0) {
                    selectedIndex2 = hitIndex;
                    holdTime = 0f;
                    selectionFired = false;
                }
                // The hold keeps counting only while the pointer stays on the pressed button.
                // Sliding off cancels the selection for this press.
                if (pointerDown && selectedIndex2 >= 0) {
                    if (hitIndex == selectedIndex2) {
                        holdTime += deltaTime;
                        // After 0.5 s of continuous hold, ToggleBuddy runs once. At 60 fps
                        // (deltaTime ≈ 0.0167) that is about 30 frames. selectionFired then blocks
                        // a repeat and also suppresses the tap action on release.
                        if (!selectionFired && holdTime >= 0.5f) {
                            ToggleBuddy(buttons[selectedIndex2].Item1.key);
                            selectionFired = true;
                        }
                    } else {
                        selectedIndex2 = -1;
                    }
                }
                if (released) {
                    // A short tap is a release on the same button before the hold fired, and it
                    // switches the view.
                    if (selectedIndex2 >= 0 && hitIndex == selectedIndex2 && !selectionFired) {
                        ChangeView(buttons[selectedIndex2].Item1.kind, true);
                        clickPending = false;
                    } else if (selectedIndex2 < 0 && hitIndex < 0 && !toolbarHit) {
                        currentMode = InputState.UpperA;
                    }
                    selectedIndex2 = -1;
                    return;
                }
            } else {
                // With the menu collapsed there is no hold behaviour: a release over a button
                // switches the view at once.
                if (released && hitIndex >= 0) {
                    ChangeView(buttons[hitIndex].Item1.kind, true);
                    clickPending = false;
                }
                // Only the toolbar and the buttons claim the pointer here. Elsewhere the input
                // stays unhandled.
                isUiHandled = overUi;
            }
        }

        /// <summary>
        /// Returns the hold fill from 0 to 1 for one button. For example, holdTime 0.25 gives 0.5.
        /// Buttons that are not held, and a hold that already fired, report 0.
        /// </summary>
        private float GetSelectionProgress(int index) {
            if (selectedIndex2 != index || selectionFired) {
                return 0f;
            }
            return Math.Clamp(holdTime / 0.5f, 0f, 1f);
        }

        private static bool IsInBottomZone(float y, Viewport viewport) {
            bool portrait = viewport.Height > viewport.Width;
            // The margin is WindowBounds.Top + 4 when that inset is positive. Otherwise it is the
            // larger of 64 (portrait) or 40 (landscape) and 5% of the height. For a 1920×1080
            // landscape view, max(40, 54) = 54, so y ≥ 1026 is in the zone.
            float margin = WindowBounds.Top > 0f ? WindowBounds.Top + 4f : MathF.Max(portrait ? 64f : 40f, viewport.Height * 0.05f);
            return y >= viewport.Height - margin;
        }

        private static int ClipboardLength() {
            // Unlike ClipboardText, this does not check IsEmpty first.
            return Clipboard.GetComposition().Length;
        }

        private static string ClipboardText() {
            // Falls back to an empty string when the clipboard is empty, so callers never receive
            // the composition of an empty clipboard.
            if (!Clipboard.IsEmpty()) {
                return Clipboard.GetComposition();
            }
            return "";
        }

        /// <summary>
        /// Without a font system there is nothing to measure, so the current caret is kept.
        /// </summary>
        private int GetCaretIndexAt(float x) {
            if (fontSystem == null) {
                return caretIndex;
            }
            var (left, _, _, height) = GetLayoutBounds(GraphicsDevice.Viewport);
            // The font size is 60% of the icon size, with a floor of 14. For example, an icon size
            // of 40 gives size 24.
            SpriteFontBase font = fontSystem.GetFont(Math.Max(14, (int)(GetIconSize(GraphicsDevice.Viewport) * 0.6f)));
            // Converts the screen x into text-local space. It removes the layout's left edge and a
            // padding of 0.55 × height, then adds caretOffsetX to undo horizontal scrolling.
            float target = x - (left + height * 0.55f) + caretOffsetX;
            int best = 0;
            float bestDistance = float.MaxValue;
            // Measures every prefix, from the empty one up to the full text, and keeps the
            // boundary nearest the target. The strict < means a tie goes to the earlier index. The
            // cost grows quadratically with text length, since each prefix is a new substring.
            for (int i = 0; i <= inputText.Length; i++) {
                float distance = MathF.Abs((i == 0 ? 0f : font.MeasureString(inputText.Substring(0, i)).X) - target);
                if (distance < bestDistance) {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        private void MoveCaretToPoint(float x) {
            int index = GetCaretIndexAt(x);
            // On mobile the platform session owns the caret, so the index is sent there and the
            // local caret and selection are left unchanged.
            if (IsMobilePlatform()) {
                ActiveSession?.SetLayer(index);
                return;
            }
            caretIndex = index;
            selectionAnchor = -1;
        }

        /// <summary>
        /// Clamps both ends into [0, length] and orders them, so an anchor after the caret also
        /// works. For example, anchor 7 and caret 3 give (3, 7). A negative anchor would clamp to
        /// 0, which is why HasSelection2 checks for -1 first.
        /// </summary>
        private (int, int) SelectionRange {
            get {
                int length = inputText.Length;
                int anchor = Math.Clamp(selectionAnchor, 0, length);
                int caret = Math.Clamp(caretIndex, 0, length);
                return (Math.Min(anchor, caret), Math.Max(anchor, caret));
            }
        }

        private bool HasSelection2() {
            if (selectionAnchor < 0) {
                return false;
            }
            (int start, int end) = SelectionRange;
            // An anchor equal to the caret is an empty range and counts as no selection.
            return end > start;
        }

        private string SelectedText() {
            if (!HasSelection2()) {
                return "";
            }
            (int start, int end) = SelectionRange;
            return inputText.Substring(start, end - start);
        }

        private void SelectAll() {
            // Empty text cannot hold a selection, so the state is normalised to caret 0 with no
            // anchor.
            if (inputText.Length == 0) {
                selectionAnchor = -1;
                caretIndex = 0;
                return;
            }
            // The anchor sits at the start and the caret at the end, so a following extend moves
            // the end.
            selectionAnchor = 0;
            caretIndex = inputText.Length;
        }

        private bool DeleteSelection() {
            // Returns false and leaves all state untouched when nothing is selected.
            if (!HasSelection2()) {
                return false;
            }
            (int start, int end) = SelectionRange;
            inputText = inputText.Remove(start, end - start);
            // The caret collapses to where the removed range began.
            caretIndex = start;
            selectionAnchor = -1;
            return true;
        }

        /// <summary>
        /// The index is clamped first, so out-of-range moves stop at the text edges.
        /// </summary>
        private void SetCaret(int index, bool extendSelection) {
            index = Math.Clamp(index, 0, inputText.Length);
            if (extendSelection) {
                // The anchor is pinned at the old caret only on the first extending move. For
                // example, caret 4 with an extend right gives anchor 4, caret 5, and an extend
                // back left collapses to caret 4 with the anchor cleared.
                if (selectionAnchor < 0) {
                    selectionAnchor = caretIndex;
                }
                caretIndex = index;
                if (selectionAnchor == caretIndex) {
                    selectionAnchor = -1;
                }
            } else {
                caretIndex = index;
                selectionAnchor = -1;
            }
        }

        private void SelectWordAt(int index) {
            int length = inputText.Length;
            if (length == 0) {
                selectionAnchor = -1;
                caretIndex = 0;
                return;
            }
            // Clamped to the last character, so an index at the end of the text picks the final
            // character.
            index = Math.Clamp(index, 0, length - 1);
            // Clicking on whitespace only places the caret and selects nothing.
            if (!IsNonWhitespace(inputText[index])) {
                SetCaret(index, false);
                return;
            }
            int start = index;
            int end = index + 1;
            // Grows left and right while characters are non-whitespace. In "ab cd", index 4
            // expands to start 3, end 5, which selects "cd".
            while (start > 0 && IsNonWhitespace(inputText[start - 1])) {
                start--;
            }
            while (end < length && IsNonWhitespace(inputText[end])) {
                end++;
            }
            selectionAnchor = start;
            caretIndex = end;
        }

        private void ClearInput() {
            if (inputText.Length > 0) {
                // Non-empty text is saved before clearing so that OpenInput can bring it back.
                savedInputText = inputText;
            }
            isPaused = false;
            inputText = "";
            caretIndex = 0;
            selectionAnchor = -1;
            historyIndex = -1;
        }

        private void OpenInput() {
            isInputFocused = false;
            forceCaret = false;
            // Pauses while the input is open. ClearInput clears the pause.
            isPaused = true;
            // Current non-empty text wins: it is saved and then reassigned to itself. Only when
            // the field is empty is savedInputText restored.
            if (inputText.Length > 0) {
                savedInputText = inputText;
            }
            inputText = savedInputText;
            caretIndex = inputText.Length;
            selectionAnchor = -1;
            historyIndex = -1;
            // A non-empty text is sent to the session as its title. An empty one minimises the
            // session instead.
            if (inputText.Length > 0) {
                ActiveSession?.SetTitle(inputText);
            } else {
                ActiveSession?.Minimize();
            }
            SendMessage(Placement.Default);
            var (left, top, width, height) = GetLayoutBounds(GraphicsDevice.Viewport);
            // The layout rectangle is truncated to whole pixels before it is passed on.
            Clipboard.SetTextInputRect((int)left, (int)top, (int)width, (int)height);
        }

        private void PushHistory(string text) {
            // Consecutive duplicates are skipped, so repeating the same entry adds one history
            // item.
            if (inputHistory.Count == 0 || inputHistory[inputHistory.Count - 1] != text) {
                inputHistory.Add(text);
            }
            // Caps the history at 50 by dropping the oldest entry.
            if (inputHistory.Count > 50) {
                inputHistory.RemoveAt(0);
            }
        }

        private void RecallPrevious() {
            if (inputHistory.Count == 0) {
                return;
            }
            // A first step back from -1 starts at the newest entry, and each further step moves
            // older, stopping at 0. With 3 entries: -1 → 2 → 1 → 0 → 0.
            historyIndex = historyIndex < 0 ? inputHistory.Count - 1 : Math.Max(0, historyIndex - 1);
            inputText = inputHistory[historyIndex];
            caretIndex = inputText.Length;
            NotifyInputChanged();
        }

        private void RecallNext() {
            // Does nothing unless the user is already browsing history.
            if (historyIndex < 0) {
                return;
            }
            // Stepping forward past the newest entry leaves history mode with an empty field.
            if (historyIndex >= inputHistory.Count - 1) {
                historyIndex = -1;
                inputText = "";
                caretIndex = 0;
            } else {
                historyIndex++;
                inputText = inputHistory[historyIndex];
                caretIndex = inputText.Length;
            }
            NotifyInputChanged();
        }

        private void NotifyInputChanged() {
            // Only mobile mirrors the text and caret to the platform session.
            if (!IsMobilePlatform()) {
                return;
            }
            ActiveSession?.SetTitle(inputText);
            ActiveSession?.SetLayer(caretIndex);
        }

        private void AppendText(string text) {
            // The bubble is built with the fontScale current before this call. The scale derived
            // from this text's length is stored afterwards.
            wrappedText = AppendChatBubble(wrappedText, fontScale, text);
            pendingFontScale = ScaleForLength(text.Length);
            fontScale = pendingFontScale;
        }

        /// <summary>
        /// Boundaries are inclusive. Lengths 0–5 give 10, 6–10 give 15, 11–20 give 20, 21–40 give
        /// 25 and anything longer gives 30. For example, 12 characters give 20.
        /// </summary>
        internal static float ScaleForLength(int length) {
            if (length <= 5) {
                return 10f;
            }
            if (length <= 10) {
                return 15f;
            }
            if (length <= 20) {
                return 20f;
            }
            if (length <= 40) {
                return 25f;
            }
            return 30f;
        }

        private void SyncVoicePlayback() {
            // Voice plays only when both music flags are on and a clip path is set. isConnected
            // records whether the sink is currently playing it.
            bool shouldPlay = bgmEnabled && broadcastMusicEnabled && voiceClipPath != null;
            if (shouldPlay && !isConnected) {
                isConnected = true;
                // Resumes at the matching point in the clip. For example, voiceStartTime 3.0,
                // started at elapsed 10 and now at 12.5 gives 5.5. A negative result is raised to
                // 0.
                double position = voiceStartTime + (elapsedTime - voiceStartElapsed);
                VoiceSink?.WriteTimed(voiceClipPath, position < 0d ? 0d : position, false);
                return;
            }
            if (!shouldPlay && isConnected) {
                isConnected = false;
                VoiceSink?.Flush();
                // pendingMusic is read and cleared before PlayMusic, so the queued track is handed
                // over once.
                string track = pendingMusic;
                pendingMusic = "";
                PlayMusic(track);
            }
        }

        private void PlaySendSound() {
            // CanPlaySounds is evaluated first, so the volume update and lazy path loading happen
            // before the path check.
            if (CanPlaySounds() && sendSoundPath != null) {
                VoiceSink.WriteLine(sendSoundPath);
            }
        }

        private void PlayRecvSound() {
            if (CanPlaySounds() && recvSoundPath != null) {
                VoiceSink.WriteLine(recvSoundPath);
            }
        }

        private bool CanPlaySounds() {
            // Returns false when effects are off or there is no sink.
            if (!sfxEnabled || VoiceSink == null) {
                return false;
            }
            // Pushes the current effect volume on every call, before the mute check.
            VoiceSink.WriteSample(sfxVolume);
            if (MuteSource?.IsEnabled() ?? false) {
                return false;
            }
            // Lookup happens at most once. soundsLoaded is set before searching, so a missing file
            // is not searched for again.
            if (!soundsLoaded) {
                soundsLoaded = true;
                sendSoundPath = FindWavPath("Send.wav");
                recvSoundPath = FindWavPath("Recv.wav");
            }
            // True if at least one of the two sounds was found. Each Play method still checks its
            // own path.
            return sendSoundPath != null || recvSoundPath != null;
        }

        public static string[] ProductIds() {
            // IDs come out in the same order as DiamondPackages.
            string[] ids = new string[DiamondPackages.Length];
            for (int i = 0; i < DiamondPackages.Length; i++) {
                ids[i] = DiamondPackages[i].Item1;
            }
            return ids;
        }

        public static void EnqueueReceipt(LoadState receipt) {
            // Queued with isPurchase false, which FlushReceipts reports as a previous purchase
            // being confirmed rather than a new one.
            QueueReceipt(receipt, false);
        }

        /// <summary>
        /// Adds the handler without a lock. It builds a combined delegate and swaps it in with
        /// CompareExchange, retrying if another thread changed onWarning in between.
        /// </summary>
        public static void AddReceiptStoredHandler(Action<string> value) {
            Action<string> currentCopy = onWarning;
            while (true) {
                Action<string> compareCopy = currentCopy;
                Action<string> updatedCopy = (Action<string>)Delegate.Combine(compareCopy, value);
                currentCopy = Interlocked.CompareExchange(ref onWarning, updatedCopy, compareCopy);
                if ((object)currentCopy == compareCopy) break;
            }
        }
        /// <summary>
        /// Same retry loop as the add, using Delegate.Remove.
        /// </summary>
        public static void RemoveReceiptStoredHandler(Action<string> value) {
            Action<string> currentCopy = onWarning;
            while (true) {
                Action<string> compareCopy = currentCopy;
                Action<string> updatedCopy = (Action<string>)Delegate.Remove(compareCopy, value);
                currentCopy = Interlocked.CompareExchange(ref onWarning, updatedCopy, compareCopy);
                if ((object)currentCopy == compareCopy) break;
            }
        }

        /// <summary>
        /// An overload on the delegate type. The parameterless Action goes to resendHandlers rather
        /// than onWarning.
        /// </summary>
        public static void AddReceiptStoredHandler(Action value) {
            Action currentCopy = resendHandlers;
            while (true) {
                Action compareCopy = currentCopy;
                Action updatedCopy = (Action)Delegate.Combine(compareCopy, value);
                currentCopy = Interlocked.CompareExchange(ref resendHandlers, updatedCopy, compareCopy);
                if ((object)currentCopy == compareCopy) break;
            }
        }
        /// <summary>
        /// Same retry loop as the add, using Delegate.Remove on resendHandlers.
        /// </summary>
        public static void RemoveReceiptStoredHandler(Action value) {
            Action currentCopy = resendHandlers;
            while (true) {
                Action compareCopy = currentCopy;
                Action updatedCopy = (Action)Delegate.Remove(compareCopy, value);
                currentCopy = Interlocked.CompareExchange(ref resendHandlers, updatedCopy, compareCopy);
                if ((object)currentCopy == compareCopy) break;
            }
        }
        internal static void NotifyReceiptStored(string transactionId) {
            try {
                // A multicast invoke stops at the first handler that throws. The exception is
                // logged, and the handlers after it in the list do not run.
                onWarning?.Invoke(transactionId);
            } catch (Exception info) {
                Console.WriteLine("[iap] 보관 확인 처리 실패: " + info.Message);
            }
        }

        internal static void NotifyResendRequested() {
            try {
                // Same logging behaviour as NotifyReceiptStored, for the parameterless handler
                // list.
                resendHandlers?.Invoke();
            } catch (Exception info) {
                Console.WriteLine("[iap] 재전송 예약 실패: " + info.Message);
            }
        }

        private static void QueueReceipt(LoadState receipt, bool isPurchase) {
            // PendingLoads doubles as the lock object for both the queue and PendingSearch, so
            // store callbacks and FlushReceipts never touch them at the same time.
            lock (PendingLoads) {
                PendingLoads.Add((receipt, isPurchase));
            }
            Console.WriteLine($"[iap] 영수증 대기열({(isPurchase ? "결제" : "회수")}) {receipt.ProductId()}/{receipt.Amount()} txn={receipt.TransactionId()}");
        }

        private static void SetPendingPurchaseStatus(string info) {
            lock (PendingLoads) {
                // Stored under the queue's lock so that FlushReceipts reads it consistently.
                PendingSearch = info;
            }
        }

        private void FlushReceipts() {
            // The lock is held for the whole drain, so receipts queued meanwhile wait for the next
            // call.
            lock (PendingLoads) {
                if (PendingSearch.Length > 0) {
                    // "cancel" is the only status with its own message. Any other non-empty status
                    // shows the loading text. The status is consumed after one read.
                    purchaseMessage = PendingSearch == "cancel" ? Localize("결제를 취소했어요.") : Localize(kLoading);
                    PendingSearch = "";
                }
                // While offline the queue is kept as it is, so receipts survive until a later
                // online call.
                if (PendingLoads.Count == 0 || !IsOnline()) {
                    return;
                }

                bool added = false;
                bool alreadyProcessed = false;
                bool resend = false;

                foreach ((LoadState, bool) item in PendingLoads) {
                    LoadState rec = item.Item1;
                    bool isPurchase = item.Item2;
                    // Every queued receipt is submitted, including ones whose transaction was
                    // already recorded. Only the local messages depend on TryMarkProcessed.
                    gameSession.SubmitReceipt(rec.ProductId(), rec.Amount(), rec.TransactionId(), rec.ReceiptData());

                    if (TryMarkProcessed(rec.TransactionId())) {
                        if (isPurchase) {
                            added = true;
                        } else {
                            alreadyProcessed = true;
                        }
                    } else {
                        if (isPurchase) {
                            resend = true;
                        }
                        Console.WriteLine($"[iap] 이미 안내한 거래 재전송 {rec.ProductId()}/{rec.Amount()} txn={rec.TransactionId()}");
                    }
                }

                // The already-processed message appears only when no new purchase arrived in the
                // same batch.
                if (resend && !added) {
                    purchaseMessage = Localize("이미 처리된 결제예요. 잔액을 확인해주세요.");
                }
                // A new purchase sets the message last among these, shows a notification and marks
                // a credit as pending until OnDiamondsCredited.
                if (added) {
                    purchaseMessage = Localize("결제 확인 중이에요. 잔액은 곧 반영됩니다.");
                    ShowNotification(purchaseMessage, null);
                    isPurchasePending = true;
                }
                if (alreadyProcessed) {
                    ShowNotification(Localize("이전 결제를 확인하고 있어요."), null);
                }
                // The queue is emptied only after a full online pass.
                PendingLoads.Clear();
            }
        }

        private bool TryMarkProcessed(string txn) {
            // An empty ID never counts as new, and neither does one already recorded.
            if (txn.Length == 0 || processedTxns.Contains(txn)) {
                return false;
            }
            processedTxns.Add(txn);
            // Keeps only the 20 most recent IDs. The settings are saved on every new ID so the
            // list persists.
            while (processedTxns.Count > 20) {
                processedTxns.RemoveAt(0);
            }
            SaveSettings();
            return true;
        }

        private void BeginPurchaseFlow() {
            hasOverlay = true;
            purchaseMessage = "";
            purchaseTimeout = 0f;
            // Prices are requested only while none are cached and the store reports enabled.
            // ApplyLocalizedNames receives the result.
            if (localizedNames.Count == 0) {
                if (PurchaseStore?.IsEnabled() ?? false) {
                    PurchaseStore.ImportFiles(ProductIds(), new Action<LocalizedText[]>(ApplyLocalizedNames));
                }
            }
        }

        private void OnDiamondsCredited(long amount) {
            isPurchasePending = false;
            purchaseMessage = LocalizeFormat("다이아 {0}개 충전 완료!", new object[] { amount });
            // If the dialog is open, it is set to close itself 2 s later. DrawPurchaseDialog2
            // checks that deadline.
            if (hasOverlay) {
                purchaseTimeout = elapsedTime + 2f;
            }
        }

        private void DrawPurchaseDialog2(Viewport viewport) {
            // The timed close is handled here at draw time, and the dialog is not drawn on the
            // frame it closes.
            if (purchaseTimeout > 0f && elapsedTime >= purchaseTimeout) {
                hasOverlay = false;
                purchaseMessage = "";
                purchaseTimeout = 0f;
                return;
            }
            int width = Math.Min(ui.Sc(320f), viewport.Width - ui.Sc(16f));
            int rowHeight = ui.Sc(46f);
            // The height is a 96 header, plus one row per package, plus an 84 footer, capped at
            // the viewport height minus 24. At scale 1 with 4 packages that is 96 + 184 + 84 =
            // 364.
            int height = Math.Min(ui.Sc(96f) + rowHeight * DiamondPackages.Length + ui.Sc(84f), viewport.Height - ui.Sc(24f));
            Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.DimScreen(viewport, 140);
            ui.DrawPanel(panel);
            ui.DrawTextCentered(Localize("다이아 충전"), new Rectangle(panel.X, panel.Y + ui.Sc(12f), width, ui.Sc(28f)), 18f, UiRenderer.TitleColor);
            ui.DrawTextCentered(LocalizeFormat("보유 {0:#,##0} 다이아", new object[] { diamondBalance }), new Rectangle(panel.X, panel.Y + ui.Sc(42f), width, ui.Sc(18f)), 12f, new Color(150, 220, 255));
            int rowX = panel.X + ui.Sc(16f);
            int rowWidth = width - ui.Sc(32f);
            int rowY = panel.Y + ui.Sc(70f);
            bool storeReady = PurchaseStore?.IsEnabled() ?? false;
            foreach ((string productId, int amount, string fallbackPrice) in DiamondPackages) {
                Rectangle row = new Rectangle(rowX, rowY, rowWidth, rowHeight - ui.Sc(6f));
                ui.RoundRect(row, UiRenderer.Ink(160), ui.Sc(6f));
                string buttonLabel = storeReady ? Localize("구매") : Localize("준비 중");
                // The button is at least 58 wide, or the label width plus 22, so a longer label
                // widens it.
                int buttonWidth = Math.Max(ui.Sc(58f), (int)ui.MeasureTextWidth(buttonLabel, 12f) + ui.Sc(22f));
                Rectangle buttonBounds = new Rectangle(row.Right - ui.Sc(8f) - buttonWidth, row.Y + ui.Sc(5f), buttonWidth, row.Height - ui.Sc(10f));
                // A store-supplied price replaces the fallback price once it is cached.
                string price = localizedNames.TryGetValue(productId, out string localized) ? localized : fallbackPrice;
                float priceWidth = ui.MeasureTextWidth(price, 13f);
                // The price is right-aligned 10 units left of the button.
                ui.DrawText(price, new Vector2(buttonBounds.X - ui.Sc(10f) - priceWidth, row.Y + ui.Sc(13f)), 13f, new Color(200, 210, 224));
                ui.DrawText(LocalizeFormat("{0:#,##0} 다이아", new object[] { amount }), new Vector2(row.X + ui.Sc(12f), row.Y + ui.Sc(12f)), 14f, new Color(150, 220, 255));
                // The non-short-circuit & calls Button even when the store is not ready, so the
                // button is still drawn. A purchase starts only when the store is ready.
                if (ui.Button(buttonBounds, buttonLabel, 12f) & storeReady) {
                    StartPurchase(productId, amount);
                }
                rowY += rowHeight;
            }
            rowY += ui.Sc(4f);
            // Message precedence: any explicit purchase message, then the guest warning, then the
            // store hint, then the loading text on mobile, then the desktop text.
            string message = purchaseMessage.Length > 0 ? purchaseMessage
                : storeReady && !isAccountLinked ? Localize("게스트는 다이아를 살 수 없어요. 설정에서 조이톡 계정을 등록해 주세요.")
                : storeReady ? Localize("스토어 결제창이 열립니다.")
                : IsMobilePlatform() ? Localize(kLoading)
                : Localize("PC 에서는 홈페이지에서 충전할 수 있어요.");
            ui.DrawWrappedText(message, new Rectangle(rowX, rowY, rowWidth, ui.Sc(34f)), 11.5f, new Color(178, 190, 206));
            int closeHeight = ui.Sc(40f);
            // Closing clears the message and the timeout so the next open starts fresh.
            if (ui.Button(new Rectangle(rowX, panel.Bottom - closeHeight - ui.Sc(12f), rowWidth, closeHeight), Localize("닫기"), 15f)) {
                hasOverlay = false;
                purchaseMessage = "";
                purchaseTimeout = 0f;
            }
        }

        private void StartPurchase(string productId, int amount) {
            IImporter store = PurchaseStore;
            // With no store object, only the loading text is shown.
            if (store == null) {
                purchaseMessage = Localize(kLoading);
                return;
            }
            if (!isAccountLinked) {
                purchaseMessage = Localize(kNoLogin);
                ShowNotification(purchaseMessage, null);
                return;
            }
            purchaseMessage = Localize("결제창을 여는 중…");
            // The callback only enqueues the receipt as a purchase under the lock. FlushReceipts
            // does the processing.
            store.ImportFile(productId, receipt => QueueReceipt(receipt, true));
        }

        public bool IsPurchaseConfirmOpen() {
            // isBusy is the open flag of the confirm dialog, and both of its buttons clear it.
            return isBusy;
        }

        private void LayoutProductSlots(Viewport viewport) {
            int columns = 3;
            int rows = 2;
            // The layout scale is multiplied by the user UI scale, and every cell size and gap
            // uses the product.
            float scale = uiScaler.GetLayoutScale(viewport) * uiScale;
            int cellWidth = (int)(120f * scale);
            int cellHeight = (int)(150f * scale);
            int gap = (int)(16f * scale);
            // At scale 1 the grid is 3 × 120 + 2 × 16 = 392 wide and 2 × 150 + 16 = 316 tall,
            // centred and then pushed 20 down.
            int totalWidth = columns * cellWidth + (columns - 1) * gap;
            int totalHeight = rows * cellHeight + (rows - 1) * gap;
            int startX = (viewport.Width - totalWidth) / 2;
            int startY = (viewport.Height - totalHeight) / 2 + (int)(20f * scale);
            for (int i = 0; i < NpcNames.Length; i++) {
                // Cells fill row by row, so entry 4 lands at row 1, column 1.
                int row = i / columns;
                int column = i % columns;
                cellRects[i] = new Rectangle(startX + column * (cellWidth + gap), startY + row * (cellHeight + gap), cellWidth, cellHeight);
            }
        }

        private void DrawConfirmDialog(Viewport viewport) {
            string name = "";
            // The label stays empty if no entry matches pendingProductIndex.
            foreach ((int id, string label) in NpcNames) {
                if (id == pendingProductIndex) {
                    name = label;
                    break;
                }
            }
            ui.DimScreen(viewport, 150);
            int width = ui.Sc(340f);
            int height = ui.Sc(160f);
            Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.DrawPanel(panel);
            ui.DrawTextCentered(LocalizeFormat("정말 {0}를 선택하시겠습니까?", new object[] { name }), new Rectangle(panel.X, panel.Y + ui.Sc(30f), width, ui.Sc(24f)), 15f, Color.White);
            int buttonWidth = ui.Sc(120f);
            int buttonHeight = ui.Sc(42f);
            int gap = ui.Sc(20f);
            int buttonY = panel.Bottom - buttonHeight - ui.Sc(16f);
            // "No" clears the pending choice without sending anything.
            if (ui.Button(new Rectangle(panel.X + width / 2 - buttonWidth - gap / 2, buttonY, buttonWidth, buttonHeight), Localize("아니오"), 15f)) {
                isBusy = false;
                pendingProductIndex = -1;
            }
            if (ui.Button(new Rectangle(panel.X + width / 2 + gap / 2, buttonY, buttonWidth, buttonHeight), Localize("예"), 15f)) {
                // "Yes" sends the selection only while online, but closes the dialog and resets
                // the input flags either way.
                if (IsOnline()) {
                    gameSession.SubmitSelection(pendingProductIndex);
                }
                isBusy = false;
                pendingProductIndex = -1;
                ResetInputFlags();
            }
        }

        private static void PrepareChatLabels() {
            Localize("채팅 닫기");
            Localize("채팅 열기");
        }

        private (float, float, float, float) GetChatToggleBounds(Viewport viewport) {
            // A cached layout yields a zero rectangle, which the hit test and the draw both treat
            // as hidden.
            if (GetCachedLayout(viewport).HasValue) {
                return (0f, 0f, 0f, 0f);
            }
            var (left, top, width, height) = GetLayoutBounds(viewport);
            // The height is at least 22 or 56% of the layout height, and the width is 2.9 times
            // that. For example, a layout height of 50 gives 28 × 81.2.
            float buttonHeight = MathF.Max(22f, height * 0.56f);
            float buttonWidth = buttonHeight * 2.9f;
            float anchorY = top;
            // With the chat expanded and holding lines, the button sits above the visible list.
            // Otherwise it sits above the layout top, right-aligned with a 4-unit gap.
            if (!isChatCollapsed && chatLines.Count > 0) {
                anchorY = GetVisibleListBounds(viewport).Item2;
            }
            return (left + width - buttonWidth, anchorY - buttonHeight - 4f, buttonWidth, buttonHeight);
        }

        private bool IsChatToggleHit(Vector2 point) {
            var (x, y, width, height) = GetChatToggleBounds(GraphicsDevice.Viewport);
            // A zero width makes a hidden toggle unhittable. The edges count as inside.
            return width > 0f && point.X >= x && point.X <= x + width && point.Y >= y && point.Y <= y + height;
        }

        private void ToggleChat() {
            isChatCollapsed = !isChatCollapsed;
            // Drops the current press and drag so the tap that toggled the chat does not continue
            // as a drag.
            isPressed = false;
            isDragging = false;
            MarkSettingsDirty(0.35f);
        }

        private void DrawChatToggle(Viewport viewport) {
            if (fontSystem == null) {
                return;
            }
            var (x, y, width, height) = GetChatToggleBounds(viewport);
            if (width <= 0f) {
                return;
            }
            DrawBubble((int)x, (int)y, (int)width, (int)height, height * 0.5f, 1, null, 0.7f);
            // The label font is half the button height, with a minimum size of 10.
            SpriteFontBase font = fontSystem.GetFont(Math.Max(10, (int)(height * 0.5f)));
            string label = Localize(isChatCollapsed ? "채팅 열기" : "채팅 닫기");
            Vector2 size = font.MeasureString(label);
            Vector2 position = new Vector2(MathF.Round(x + (width - size.X) / 2f), MathF.Round(y + (height - size.Y) / 2f));
            // The label is drawn twice, a translucent black copy offset by (1, 1) and then the
            // light text, to give a drop shadow.
            spriteBatch.DrawString(font, label, position + new Vector2(1f, 1f), new Color(0, 0, 0, 170));
            spriteBatch.DrawString(font, label, position, new Color(232, 238, 248));
        }

        private void ComputeLayout(Viewport viewport, ref HudLayout? layout) {
            CursorRect cursor = default;
            float scale = ComputeScale(viewport);
            int barHeight = (int)(46f * scale);
            int inputHeight = (int)(42f * scale);
            int border = Math.Max(2, (int)(2f * scale));
            // The clamp runs on the unscaled value, with a floor of 80 and a ceiling of
            // ComputeChatHeight, and the result is then scaled. For example, 200 at scale 1.5
            // gives 300.
            int chatHeight = (int)(Math.Clamp(classicChatHeight, 80f, ComputeChatHeight(viewport, scale)) * scale);
            // The layout stacks upward from the bottom edge: the chat panel, then the bar directly
            // above it. The input strip occupies the bottom of the chat panel.
            int chatTop = viewport.Height - chatHeight;
            int barTop = chatTop - barHeight;
            Rectangle bar = new Rectangle(0, barTop, viewport.Width, barHeight);
            Rectangle chatPanel = new Rectangle(0, chatTop, viewport.Width, chatHeight);
            Rectangle chatInput = new Rectangle(0, viewport.Height - inputHeight, viewport.Width, inputHeight);
            // The log fills the space between two borders and the input, with a height of at least
            // 1.
            Rectangle chatLog = new Rectangle(0, chatTop + border, viewport.Width, Math.Max(1, chatHeight - border - inputHeight - border));
            cursor.Y6 = (int)(40f * scale);
            cursor.Height = (int)(4f * scale);
            int padding = (int)(12f * scale);
            cursor.Width = barTop + (barHeight - cursor.Y6) / 2 + Math.Max(1, (int)(2f * scale));
            cursor.X6 = viewport.Width - (int)(14f * scale) - ComputeBarsWidth(scale) - padding - (int)(150f * scale) - padding;
            // The order of NextCursorSlot calls fixes each button's slot: toggle, input, emote,
            // then the optional photo and voice.
            Rectangle toggleBounds = NextCursorSlot(ref cursor);
            inputBounds = NextCursorSlot(ref cursor);
            Rectangle emoteBounds = NextCursorSlot(ref cursor);
            // Photo and voice take a slot only when their feature exists and is not hidden.
            // Otherwise they get Empty and use no slot.
            Rectangle photoBounds = ActiveHouse != null && !photoButtonHidden ? NextCursorSlot(ref cursor) : Rectangle.Empty;
            Rectangle voiceBounds = MuteSource != null && !voiceButtonHidden ? NextCursorSlot(ref cursor) : Rectangle.Empty;
            toggleButtonBounds = toggleBounds;
            // The first argument is the bar top, raised to at least 1.
            layout = new HudLayout(Math.Max(1, barTop), bar, chatPanel, chatLog, chatInput, voiceBounds, photoBounds, emoteBounds);
        }

        private void DrawScene(Viewport viewport, Matrix transform) {
            if (fontSystem == null) {
                return;
            }
            HudLayout? cached = GetCachedLayout(viewport);
            // Nothing is drawn without a cached layout.
            if (!cached.HasValue) {
                return;
            }
            HudLayout layout = cached.Value;
            float scale = ComputeScale(viewport);
            ui.BindGraphics(spriteBatch, GraphicsDevice, pixelTexture, fontSystem, scale);
            // barsBottom and shopButtonBounds are reset before drawing, so only what the drawing
            // below sets again is valid this frame. UpdateInput relies on that for the shop
            // button.
            barsBottom = 0;
            shopButtonBounds = Rectangle.Empty;
            spriteBatch.Begin();
            DrawMenuBar(viewport, layout, scale);
            DrawToasts(layout.GetWorldBottom(), viewport.Width, scale);
            spriteBatch.End();
            // DrawPanel runs after End, outside this Begin/End pair.
            DrawPanel(viewport, layout, scale);
        }

        /// <summary>
        /// Lines are kept only while classicUi is set, and only the 3 most recent are retained.
        /// </summary>
        private void AddChatLine(string text, Color color) {
            // Null or empty text is ignored.
            if (!classicUi || string.IsNullOrEmpty(text)) {
                return;
            }
            if (recentMessages.Count >= 3) {
                recentMessages.RemoveAt(0);
            }
            // Each entry also records elapsedTime at insertion.
            recentMessages.Add((text, color, elapsedTime));
        }
    }
}
