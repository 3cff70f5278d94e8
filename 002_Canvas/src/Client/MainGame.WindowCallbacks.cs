/*
 * Handles the window layer's settings, menu, family, memo, request-dialog, minigame and recolor
 * actions by changing MainGame state and forwarding calls through the nullable Listener. Settings
 * toggles and sliders that reach the end of their switch share one tail: ApplyUiSettings, then
 * MarkSettingsDirty. Snapshot builders gather panel data and icon pixels into model objects.
 * RenderPreview and RenderIconTexture draw into cached render targets, read the pixels back and
 * convert them to BGRA bytes with colour capped at alpha. The request-dialog handlers act only
 * while the dialog is open for the given id. The recolor handlers require isActive, a loaded cuj
 * and a matching loadedVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Client
{
    public partial class MainGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Cases that return skip the shared ApplyUiSettings/MarkSettingsDirty tail and handle
        /// their own saving. Cases that break fall through to that tail. Unknown keys return with
        /// nothing changed.
        /// </summary>
        internal void ApplyToggleSetting(string key, bool enabled)
        {
            switch (key)
            {
                case "music":
                    // An unchanged value returns at once, so voice playback and the server name
                    // step below are not re-run.
                    if (audioActive == enabled) return;
                    audioActive = enabled;
                    UpdateVoicePlayback();
                    // The current name is captured before the property is blanked, and the
                    // captured value goes to ab. Reordering these lines would hand ab an empty
                    // name.
                    var serverName = ServerName;
                    ServerName = "";
                    ab(serverName);
                    SaveSettings();
                    return;
                case "sfx": buf = enabled; SaveSettings(); return;
                case "notify":
                    notificationsEnabled = enabled;
                    SaveSettings();
                    // The flag sent is the inverse of the setting, matching the "notifyOff" key.
                    Listener?.A("notifyOff", !notificationsEnabled);
                    return;
                case "pushAd":
                    // The consent flow runs only when the requested state differs from the current
                    // one. bda is cleared either way.
                    if (enabled != adNotifyOn) ToggleAdsConsent();
                    bda = "";
                    return;
                case "pushNight":
                    if (enabled != nightConsentGranted) RequestNightConsent();
                    bda = "";
                    return;
                case "broadcastMusic": voiceReady = enabled; UpdateVoicePlayback(); break;
                case "otherMagicSfx": bsg = enabled; break;
                case "micOff": isAudioDisabled = enabled; break;
                case "voiceHidden":
                    isVoiceDisabled = enabled;
                    // A null Settings counts as false, so UpdateVoiceChat runs only when hiding is
                    // turned on and Settings.A() returns true.
                    if (enabled && (Settings?.A() ?? false)) UpdateVoiceChat();
                    break;
                case "photoHidden": diamondShopHidden = enabled; break;
                case "mirror": isLayoutMirrored = enabled; break;
                case "classicUi":
                    isDetached = enabled;
                    // Turning the classic UI on or off moves a GroupBPrimary screen to
                    // GroupAPrimary. Other screens are left alone.
                    if (screen == ScreenState.GroupBPrimary) screen = ScreenState.GroupAPrimary;
                    break;
                case "photoFrame": isCompactLayout = enabled; break;
                case "hideTitleBar": dlz = enabled; break;
                case "autoTranslate":
                    chm = enabled;
                    Listener?.F(chm);
                    break;
                case "screenFx": fxEnabled = enabled; break;
                // Enabling sets bwk to 0. Disabling snaps bwj to quarter steps within 0.75..2.5:
                // 1.3 gives 5.2, which rounds to 5 and yields 1.25. 1.375 gives 5.5, which
                // MathF.Round rounds to the even 6 and yields 1.5. 3.0 clamps to 2.5.
                case "displayAuto": bwk = enabled ? 0f : System.Math.Clamp(System.MathF.Round(bwj * 4f) / 4f, 0.75f, 2.5f); break;
                // Layout edit mode is delegated, and the common tail is skipped.
                case "rememberPanelPos": SetLayoutEditMode(enabled); return;
                default: return;
            }
            // Every key that breaks out of the switch reaches these two calls, using the same 0.35
            // value as the slider path.
            ApplyUiSettings();
            MarkSettingsDirty(0.35f);
        }
        /// <summary>
        /// Each value is clamped to its own range before it is stored. Unknown keys return without
        /// applying UI settings or marking anything dirty.
        /// </summary>
        internal void ApplySliderSetting(string key, float value)
        {
            switch (key)
            {
                case "uiScale":
                    uiScale = System.Math.Clamp(value, 0.8f, 1.3f);
                    break;
                case "displayScale":
                    // The slider takes effect only while bwk is positive. Auto mode stores 0
                    // there, so the slider is ignored in auto mode. Example: 0.9 × 4 = 3.6, which
                    // rounds to 4 and yields 1.0.
                    if (bwk > 0f) bwk = System.Math.Clamp(System.MathF.Round(value * 4f) / 4f, 0.75f, 2.5f);
                    break;
                case "bgmVol": buo = System.Math.Clamp(value, 0f, 1f); break;
                case "sfxVol": soundVolume = System.Math.Clamp(value, 0f, 1f); break;
                // Opacity never goes below 0.35.
                case "chatOpacity": contentOpacity = System.Math.Clamp(value, 0.35f, 1f); break;
                default: return;
            }
            ApplyUiSettings();
            MarkSettingsDirty(0.35f);
        }
        /// <summary>
        /// Only the first ActionQueue entry whose Title equals the key receives the value. Later
        /// duplicates are ignored, and no match means no action.
        /// </summary>
        internal void ApplyTextOption(string key, string value)
        {
            foreach (var entry in ActionQueue)
                if (entry.Title == key) { SendSkillUse(entry, value); return; }
        }
        /// <summary>
        /// Entries with HasMore are skipped, so a matching title is used only when it has no
        /// further sub-options.
        /// </summary>
        internal void ActivateOption(string key)
        {
            foreach (var entry in ActionQueue)
                if (entry.Title == key && !entry.HasMore) { UseSkill(entry); return; }
        }
        internal void OpenMenuIfIdle(int slot)
        {
            // An open panel or dialog, an active stack, inputLocked or css blocks the hotbar slot,
            // so hotkeys do nothing while another interaction is in progress.
            if (dialogOpen || isPanelOpen || broadcastPanelOpen || memoPanelOpen || bannedWordsPanelOpen || blockPanelOpen || activeDialog != null || currentStack != null || activeStack != null || inputLocked || css) return;
            UseHotbarSlot(slot);
        }
        /// <summary>
        /// The tab is stored in a StateMatcherSimple so its A method can serve as the predicate for
        /// jobs.Exists. selectedJobId is updated even when Listener is not notified.
        /// </summary>
        internal void SetActiveTab(int tab)
        {
            var matcher = new StateMatcherSimple();
            matcher.state = tab;
            selectedJobId = matcher.state;
            // Listener is called only when the tab is not 9, differs from the current jobId, and
            // some job satisfies the matcher.
            if (matcher.state != 9 && matcher.state != jobId && jobs.Exists(matcher.A))
                Listener?.b(matcher.state);
        }
        /// <summary>
        /// Rebuilds knownJobs from the list, dropping duplicates while keeping first-seen order.
        /// For example, [3, 1, 3] becomes [3, 1]. The result is then saved.
        /// </summary>
        internal void MaxLayer(List<int> jobIds)
        {
            knownJobs.Clear();
            foreach (var id in jobIds) if (!knownJobs.Contains(id)) knownJobs.Add(id);
            SaveSettings();
        }
        /// <summary>
        /// selectedJobId is assigned before any check, so it changes even when the mode is
        /// rejected. Modes outside 4..7 and 9 only set that field.
        /// </summary>
        internal void EnterMode(int mode)
        {
            selectedJobId = mode;
            if (mode == 9)
            {
                // Mode 9 needs an active effect. Without one the method returns before the screen
                // changes.
                if (!HasActiveEffect()) return;
                bfj = false;
                BeginRefine2(0L);
                screen = ScreenState.GroupEPrimary;
            }
            else if (mode >= 4 && mode <= 6)
            {
                // Modes 4 to 6 enter crafting with cooking off and an empty capturedIds list.
                bcp = false;
                crafting = true;
                cooking = false;
                capturedIds.Clear();
                screen = ScreenState.GroupEPrimary;
            }
            else if (mode == 7)
            {
                // Mode 7 needs hasCookbook. Otherwise a notice is shown and the screen stays as it
                // was.
                if (!hasCookbook) { ShowNotice(dop("좌판 아이템을 더블클릭(더블탭)해 도시에서 좌판을 펴보세요"), null); return; }
                isAwaitingStall = true;
                Listener?.f(true);
                screen = ScreenState.GroupEPrimary;
            }
        }
        internal void ResetToDefaultView()
        {
            BeginGame();
            // The screen is forced to GroupEPrimary after BeginGame, whatever screen was in place
            // before.
            screen = ScreenState.GroupEPrimary;
        }
        internal void RefreshPairedSlot(int x, int y)
        {
            // Raw coordinates are converted to a grid column and row before they are forwarded.
            // PlayEffect(4) then runs for every call.
            var (column, row) = ToGridCell(x, y);
            Listener?.A(column, row);
            PlayEffect(4);
        }
        /// <summary>
        /// Unknown commands are ignored. argument is used only by "link", where it is appended to
        /// the site base URL.
        /// </summary>
        internal void RunMenuCommand(string command, string argument)
        {
            switch (command)
            {
                case "block": OpenBlockPanel(); break;
                case "lang": languageOpen = true; break;
                case "tel": OpenUrl("tel:07000000000"); break;
                case "grade": ResetCountdown(); break;
                case "link": OpenUrl(GetSiteBaseUrl() + argument); break;
                case "account": ResetSession(); break;
                case "logout": isLogoutPromptOpen = true; break;
                case "withdraw": OpenUrl(GetSiteBaseUrl() + "/profile"); break;
                case "resetPanelPos": ResetPanelLayouts(); break;
                case "labs": BeginTextEntry(); break;
            }
        }
        /// <summary>
        /// The key is the serialized Original and Current records joined with "||", so two
        /// snapshots give the same key only when both parts serialize the same. The snapshot itself
        /// is returned alongside the key.
        /// </summary>
        private global::Models.FamilySnapshot BuildPairKey(out string key)
        {
            var snapshot = new global::Models.FamilySnapshot(ToSnapshot(PrimaryHitBox), ToSnapshot(SecondaryHitBox));
            key = SerializeRecord(snapshot.Original()) + "||" + SerializeRecord(snapshot.Current());
            return snapshot;
        }
        internal void ReloadRemoteData() { CloseFamilyMenu(); }
        /// <summary>
        /// The nickname is trimmed first. The already-married check (SecondaryHitBox set) comes
        /// before the empty-name check, so a married user sees that notice even with a blank name.
        /// </summary>
        internal void RequestMarriage(string nickname)
        {
            nickname = nickname.Trim();
            if (SecondaryHitBox != null) { ShowNotice(dop("이미 결혼한 상태예요."), null); return; }
            if (nickname.Length == 0) { ShowNotice(dop("배우자 닉네임을 입력해주세요."), null); return; }
            Listener?.f(nickname);
            Listener?.P();
        }
        internal void RequestDivorce()
        {
            // Divorce requires SecondaryHitBox. Each family request is followed by a Listener.P
            // call, as in the other family actions.
            if (SecondaryHitBox == null) { ShowNotice(dop("결혼한 상태가 아니에요."), null); return; }
            Listener?.p();
            Listener?.P();
        }
        internal void CreateFamilyRoom()
        {
            if (SecondaryHitBox == null) { ShowNotice(dop("결혼한 상태에서만 살 수 있어요."), null); return; }
            // Needs an existing marriage whose SecondaryHitBox is not yet IsOpen. The two notices
            // are checked in that order.
            if (SecondaryHitBox.IsOpen) { ShowNotice(dop("이미 가족방이 있어요."), null); return; }
            Listener?.R();
            Listener?.P();
        }
        internal void LeaveOriginalFamily()
        {
            // Leaving requires PrimaryHitBox to be set.
            if (PrimaryHitBox == null) { ShowNotice(dop("소속된 원가족이 없어요."), null); return; }
            Listener?.q();
            Listener?.P();
        }
        internal void AddChild(string nickname)
        {
            nickname = nickname.Trim();
            // An input that is only whitespace trims to empty and is rejected with a notice.
            if (nickname.Length == 0) { ShowNotice(dop("자녀 닉네임을 입력해주세요."), null); return; }
            Listener?.G(nickname);
        }
        internal void RemoveChild(string nickname)
        {
            nickname = nickname.Trim();
            // Applies the same trim and empty-name rule as AddChild before the removal is sent.
            if (nickname.Length == 0) { ShowNotice(dop("삭제할 자녀 닉네임을 입력해주세요."), null); return; }
            Listener?.g(nickname);
        }
        internal void RefreshFamilyData() { Listener?.Q(); Listener?.P(); }
        internal void SetChatOptIn(bool enabled) { Listener?.E(enabled); }
        internal void CancelCraftSelection()
        {
            if (bannedWordsPanelOpen) CloseBannedWordPanel();
        }
        /// <summary>
        /// Each character of the trimmed text is fed through OnBannedWordChar as if typed, after
        /// bannedWordInput.d() runs, and AddBannedWord then commits it. Whitespace-only text passes
        /// the first check, feeds no characters, and still reaches AddBannedWord.
        /// </summary>
        internal void TypeCraftText(string text)
        {
            if (!bannedWordsPanelOpen || string.IsNullOrEmpty(text)) return;
            bannedWordInput.d();
            var trimmed = text.Trim();
            for (var i = 0; i < trimmed.Length; i++)
            {
                var character = trimmed[i];
                OnBannedWordChar(character);
            }
            AddBannedWord();
        }
        internal void RemoveFromCraftList(string word)
        {
            if (!bannedWordsPanelOpen) return;
            // Only the first matching entry is removed. Settings are saved only when something was
            // actually removed.
            var index = bannedWords.IndexOf(word);
            if (index < 0) return;
            bannedWords.RemoveAt(index);
            SaveSettings();
        }
        internal void SetPendingTarget(long id)
        {
            bdt = id;
            // bdu is cleared so the next UpdateItemTooltip sees a changed signature and re-renders
            // once the item is found.
            bdu = "";
        }
        /// <summary>
        /// Looks up the inventory item whose A equals bdt and builds a signature from its id, two
        /// item fields, boa.B() and the imaging scale. If the signature matches the last one (bdu),
        /// nothing is redrawn, so per-frame calls cost only the lookup.
        /// </summary>
        private void UpdateItemTooltip()
        {
            var handler = new RectHitHandler();
            handler.hitTester = this;
            handler.elementId = bdt;
            handler.target = null;
            if (handler.elementId != 0L)
                foreach (var item in inventory.a())
                    if (item.A == handler.elementId) { handler.target = item; break; }
            string signature;
            // A missing target yields an empty signature. It is stored, and the method stops
            // before rendering.
            if (handler.target == null) signature = "";
            else signature = $"{handler.elementId}|{handler.target.exx}|{handler.target.ext}|{boa.B()}|{(global::Imaging.p.a())}";
            if (signature == bdu) return;
            bdu = signature;
            if (handler.target == null) return;
            // isHit is reset so that only a hit reported during this render keeps the pixels.
            // Otherwise drawState is set to null.
            handler.isHit = false;
            var pixels = RenderPreview(handler.TestHit);
            handler.drawState = handler.isHit ? pixels : null;
            global::Imaging.p.A<global::Ui.ItemPanel>("item", handler.Render);
        }
        /// <summary>
        /// Collects owned job ids, one intro row per profile, new icons and the jobs still below
        /// tier 4. A profile with no matching definition gets tier 0.
        /// </summary>
        private global::Models.JobChangeSnapshot BuildMarketSnapshot()
        {
            var ownedIds = new HashSet<int>();
            foreach (var job in jobs) ownedIds.Add(job.JobId);
            var intros = new List<global::Models.JobIntroRow>(jobProfiles.Length);
            var icons = new Dictionary<string, global::Models.IconPixels>();
            foreach (var profile in jobProfiles)
            {
                var tier = 0;
                foreach (var definition in jobDefinitions)
                    if (definition.Id() == profile.Id()) { tier = definition.Tier(); break; }
                intros.Add(new global::Models.JobIntroRow(profile.Id(), tier, dop(profile.Title()), System.Drawing.Color.FromArgb(profile.TitleColor().R, profile.TitleColor().G, profile.TitleColor().B), dop(profile.Description())));
                // For example, profile id 3 gives key "j0022:14". bdx.Add succeeds only the first
                // time a key is seen, so later snapshots leave out icons already included.
                var iconKey = $"j0022:{profile.Id() * 2 + 8}";
                if (bdx.Add(iconKey)) icons[iconKey] = A("j0022", profile.Id() * 2 + 8);
            }
            var pending = new List<(int, string)>();
            // Jobs below tier 4 are listed as pending, with the name from their definition. A job
            // without a definition is omitted.
            foreach (var job in jobs)
                if (job.Tier < 4)
                    foreach (var definition in jobDefinitions)
                        if (definition.Id() == job.JobId) { pending.Add((job.JobId, dop(definition.Name()))); break; }
            return new global::Models.JobChangeSnapshot(selectedTab, ownedIds, intros, icons, pending);
        }
        internal void SetColumnCount(int tab)
        {
            // The value is clamped to 1..3, so 0 becomes 1 and 5 becomes 3.
            selectedTab = System.Math.Clamp(tab, 1, 3);
        }
        internal void ClearBusyFlag()
        {
            css = false;
        }
        /// <summary>
        /// The status message appears only for 12 seconds after statusMessageTime and is empty
        /// afterwards. equippedIds is copied to a new array.
        /// </summary>
        private global::Models.PetRosterView BuildPetRosterView()
        {
            var snapshot = BuildItemSnapshot(bdz);
            var items = new List<global::Models.InvItem>(ItemsByIndex.Count);
            foreach (var entry in ItemsByIndex) items.Add(ToItemData(entry.Value, bdz, snapshot.NewIcons));
            return new global::Models.PetRosterView(
                petName, stateLabel, ownerName2, petLevel, petSpriteId, currentHealth, maxHealth, fullness, fatigue,
                happiness, wellness, intelligence, strength, agility, sensibility, charm,
                isHatched, isFollowing, isSick, isAway, isOwned, cxj, cxk,
                elapsedSeconds - statusMessageTime < 12f ? statusMessage2 : "", bagCapacity,
                items, selectedItemId2, snapshot, equippedIds.ToArray());
        }
        internal void RefreshInventory()
        {
            ResetSelection();
        }
        internal void ResetIdleTimer()
        {
            // The refresh time is reset to now before the two Listener calls.
            lastRefreshTime = elapsedSeconds;
            Listener?.C(0L);
            Listener?.s();
        }
        internal void SetMatchmakingEnabled(bool enabled) { Listener?.e(enabled); }
        internal void PlacePetInSlot(long petId, int slot)
        {
            // An out-of-range or occupied slot is replaced by FindFreeBagSlot. For example, with
            // bagCapacity 10, slot 12 or an occupied slot 2 both fall back to the search.
            if (slot < 0 || slot >= bagCapacity || ItemsByIndex.ContainsKey(slot)) slot = FindFreeBagSlot();
            // A negative result means the bag is full. The message is timestamped, which is what
            // the 12-second window in BuildPetRosterView checks.
            if (slot < 0) { statusMessage2 = dop("조이몬 가방이 가득 찼어요."); statusMessageTime = elapsedSeconds; return; }
            Listener?.A(petId, slot);
        }
        internal void SendSlotAction(int slot, int target = -1) { Listener?.B(slot, target); }
        internal void MoveInventoryItem(int from, int to) { Listener?.b(from, to); }
        internal void SendEmoteId(int id) { Listener?.F(id); }
        internal void UseConsumable(int id) { Listener?.f(id); }
        internal void ToggleFavorite(int id) { Listener?.G(id); }
        internal void ApplyNamedFlag(string name, bool value)
        {
            SetSettingEnabled(name, value);
        }
        internal void ApplyNamedValue(string name, int value)
        {
            SetSettingValue(name, value);
        }
        internal void RefreshRankings()
        {
            EndTextEntry();
        }
        internal void ForwardChatMessage(string message)
        {
            M(message);
        }
        internal void ClearLangPrompt()
        {
            languageOpen = false;
        }
        internal void ClearLogoutPrompt()
        {
            isLogoutPromptOpen = false;
        }
        internal void ConfirmLogout()
        {
            // Does nothing unless the logout prompt is open, so a confirm without a prompt has no
            // effect.
            if (!isLogoutPromptOpen) return;
            global::Imaging.p.d();
            ResetSyncState();
            beg = false;
            ResetSession2();
        }
        /// <summary>
        /// Searches assetHost objects by eyt first, then falls back to queuedObject. Returns null
        /// when neither matches.
        /// </summary>
        private global::b.AssetHost.WorldObject FindRecordById(long id)
        {
            foreach (var obj in assetHost.a()) if (obj.eyt == id) return obj;
            return queuedObject != null && queuedObject.eyt == id ? queuedObject : null;
        }
        internal void ClearSelectedRecord()
        {
            queuedObject = null;
        }
        /// <summary>
        /// queuedObject is cleared even when no record was found to remove.
        /// </summary>
        internal void CommitRecordSelection(long id)
        {
            var obj = FindRecordById(id);
            if (obj != null) RemoveObject(obj);
            queuedObject = null;
        }
        private void UpdateSelectedRecord(global::b.AssetHost.WorldObject obj)
        {
            // A fresh object with the same eyt replaces the queued one, so later commits act on
            // the current instance.
            if (queuedObject != null && queuedObject.eyt == obj.eyt) queuedObject = obj;
        }
        /// <summary>
        /// The target position comes from assetHost.d(obj).A(). The object is moved and its state
        /// sent only when that position is non-negative and differs from obj.c.
        /// </summary>
        internal void ReorderRecordTo(long id)
        {
            var obj = FindRecordById(id);
            if (obj == null) return;
            UpdateSelectedRecord(obj);
            var position = assetHost.d(obj).A();
            if (position >= 0 && position != obj.c)
            {
                assetHost.a(obj, position);
                SendObjectState(obj);
            }
        }
        internal void ActivateRecord(long id)
        {
            var obj = FindRecordById(id);
            if (obj == null) return;
            UpdateSelectedRecord(obj);
            // Secondary events are checked before primary ones. Records that are neither are moved
            // the same way as in ReorderRecordTo, using a() instead of A().
            if (IsSecondaryEvent(obj)) HandleBlockedEvent(obj);
            else if (IsPrimaryEvent(obj)) ApplyEventFilter(obj);
            else
            {
                var position = assetHost.d(obj).a();
                if (position >= 0 && position != obj.c)
                {
                    assetHost.a(obj, position);
                    SendObjectState(obj);
                }
            }
        }
        internal void CloseTextEntry()
        {
            if (memoPanelOpen) CloseMemo();
        }
        internal void SubmitTextEntry(int targetId, string text)
        {
            // The memo panel must be open, loaded and targeting this id, so stale submissions are
            // ignored. Null text counts as empty.
            if (!memoPanelOpen || targetId != memoTargetId || !memoLoaded) return;
            var memo = (text ?? "").Trim();
            // The text is trimmed before it is truncated, so a 350-character memo is sent as its
            // first 300 characters.
            if (memo.Length > 300) memo = memo.Substring(0, 300);
            Listener?.B(memoTargetId, memo);
            CloseMemo();
        }
        internal void ClearTextEntry(int targetId)
        {
            if (!memoPanelOpen || targetId != memoTargetId || !memoLoaded) return;
            // Clearing sends an empty memo under the same guards as a submit.
            Listener?.B(memoTargetId, "");
            CloseMemo();
        }
        /// <summary>
        /// Base j0016 frames 3 and 4 are always recorded. The rest depend on the minigame kind crq.
        /// RecordOnce and loggedKeys limit each key to one inclusion, so repeated snapshots carry
        /// no duplicate pixels.
        /// </summary>
        private global::Imaging.MinigameSnapshot BuildAvatarSnapshot()
        {
            var context = new LoadContext();
            context.Owner = this;
            context.Assets = new Dictionary<string, global::Models.IconPixels>();
            RecordOnce("j0016", 3, ref context);
            RecordOnce("j0016", 4, ref context);
            switch (crq)
            {
                case 5: for (var i = 5; i <= 8; i++) RecordOnce("j0016", i, ref context); RecordOnce("j0015", 8, ref context); RecordOnce("j0015", 9, ref context); break;
                case 4: for (var i = 1; i <= 5; i++) RecordOnce("j0017", i, ref context); break;
                case 6:
                    for (var i = 0; i < TileKindCount(); i++)
                        if (loggedKeys.Add($"face:{i}")) context.Assets[$"face:{i}"] = aE(i) is {} face ? new global::Models.IconPixels(face.Item1, face.Item2, face.Item3) : null;
                    if (IsSettingEnabled("matchClassic"))
                        for (var i = 17; i <= 31; i++) RecordOnce("j0018", i, ref context);
                    break;
                case 8:
                    RecordOnce("j0004", 3, ref context); RecordOnce("j0004", 14, ref context); RecordOnce("j0004", 9, ref context); RecordOnce("j0004", 6, ref context); RecordOnce("j0004", 4, ref context); RecordOnce("j0004", 13, ref context); RecordOnce("j0004", 5, ref context); RecordOnce("j0004", 7, ref context); RecordOnce("j0004", 10, ref context);
                    for (var i = 21; i <= 34; i++) RecordOnce("j0004", i, ref context);
                    break;
            }

            var amount = taskAmount;
            var ingredients = new List<global::Imaging.MgIngredient>();
            // Only kind 8 builds ingredients, from at most the first five capturedIds. An id with
            // no member gives an entry with null fields.
            if (crq == 8)
                for (var i = 0; i < capturedIds.Count && i < 5; i++)
                {
                    var member = FindMemberById(capturedIds[i]);
                    ingredients.Add(new global::Imaging.MgIngredient(member == null ? null : B(member), member?.ext));
                }
            // Amount is clamped to 0..50. Hold times are converted to milliseconds, so a 0.25 s
            // threshold becomes 250, and a non-positive threshold becomes 0.
            return new global::Imaging.MinigameSnapshot(crq, difficultyTier, System.Math.Clamp(amount, 0, 50), ingredients, context.Assets, crq == 6 && IsSettingEnabled("matchClassic"), holdThreshold > 0f ? (int)(holdThreshold * 1000f) : 0, (int)(holdDuration * 1000f));
        }
        internal void SetLogLines(List<string> lines, string result = "")
        {
            // Ignored while no minigame is active (crq 0). At most 400 lines are kept before the
            // results are submitted.
            if (crq == 0) return;
            resultText = result;
            eventLog.Clear();
            for (var i = 0; i < lines.Count && i < 400; i++) eventLog.Add(lines[i]);
            SubmitResults();
        }
        internal void RebuildPanel(bool force = false)
        {
            // Also ignored while crq is 0, so EndTask is never called without an active minigame.
            if (crq == 0) return;
            EndTask(force);
        }
        internal void SetCompactLayout(bool enabled)
        {
            Listener?.d(enabled);
        }
        internal void SetFamilyMember(string name, bool add)
        {
            if (add) ag(name);
            else aG(name);
        }
        internal void FlushPendingUpdate()
        {
            // Clears the neighbour selection only after neighbours have loaded.
            if (neighborsLoaded) ClearNeighborSelection();
        }
        internal void SetPendingTargetId(long id)
        {
            // The selection is stored and the visit started only once neighbours have loaded.
            if (!neighborsLoaded) return;
            selectedNeighborId = id;
            VisitSelectedNeighbor();
        }
        internal void ClearPendingDialog()
        {
            activeStack = null;
        }
        internal void ResetBoardView()
        {
            ConfirmPlacement();
        }
        /// <summary>
        /// Returns null when fonts, the pixel texture or the device are missing. Scale is at least
        /// 0.5, and the 203×246 base size is scaled and rounded, so scale 2 gives 406×492.
        /// </summary>
        private global::Models.IconPixels RenderPreview(System.Action<Microsoft.Xna.Framework.Rectangle> draw)
        {
            if (fontSystem == null || pixelTexture == null || GraphicsDevice == null) return null;
            var scale = System.Math.Max(0.5f, global::Imaging.p.a());
            var width = System.Math.Max(1, (int)System.Math.Round(203f * scale));
            var height = System.Math.Max(1, (int)System.Math.Round(246f * scale));
            var device = GraphicsDevice;
            // The render target and the colour buffer are recreated only when disposed or resized.
            // This keeps bey's length equal to width × height for the GetData call below.
            if (bex == null || bex.IsDisposed || bex.Width != width || bex.Height != height)
            {
                bex?.Dispose();
                bex = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(device, width, height, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, Microsoft.Xna.Framework.Graphics.DepthFormat.None, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                bey = new Microsoft.Xna.Framework.Color[width * height];
            }
            // The font scale, viewport and scissor are saved here so the outer finally can restore
            // them even when drawing throws.
            var previousScale = ui.FontScale();
            var viewport = device.Viewport;
            var scissor = device.ScissorRectangle;
            try
            {
                device.SetRenderTarget(bex); device.Clear(Microsoft.Xna.Framework.Color.Transparent);
                device.ScissorRectangle = new Microsoft.Xna.Framework.Rectangle(0, 0, width, height);
                // ui.A receives the preview scale here and previousScale again in the finally
                // block.
                ui.A(spriteBatch, device, pixelTexture, fontSystem, scale);
                spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, null, null, null, null, null, null);
                // The inner finally ends the batch even if the draw callback throws, so Begin is
                // never left unmatched.
                try { draw(new Microsoft.Xna.Framework.Rectangle(0, 0, width, height)); }
                finally { spriteBatch.End(); }
            }
            catch (Exception ex) { global::Imaging.p.A("preview render: " + ex.Message); return null; }
            finally { device.SetRenderTarget(null); device.Viewport = viewport; device.ScissorRectangle = scissor; ui.A(spriteBatch, device, pixelTexture, fontSystem, previousScale); }
            // Pixels are read back only after the target has been unset. Each RGBA pixel becomes
            // BGRA with every colour channel capped at alpha. For example, R200 G50 B10 A100
            // becomes B10 G50 R100 A100.
            var colors = bey;
            bex.GetData(colors);
            var bgra = new byte[width * height * 4];
            for (int i = 0, offset = 0; i < colors.Length; i++, offset += 4)
            {
                var color = colors[i];
                byte alpha = color.A;
                bgra[offset] = color.B > alpha ? alpha : color.B; bgra[offset + 1] = color.G > alpha ? alpha : color.G;
                bgra[offset + 2] = color.R > alpha ? alpha : color.R; bgra[offset + 3] = alpha;
            }
            return new global::Models.IconPixels(width, height, bgra);
        }
        private global::Models.IconPixels RenderIconTexture(Microsoft.Xna.Framework.Graphics.Texture2D texture)
        {
            // Draws any texture into a fixed 64×64 target with LinearClamp sampling. 4096 colours
            // × 4 bytes gives the 16384-byte BGRA buffer.
            if (GraphicsDevice == null || texture.IsDisposed) return null;
            var device = GraphicsDevice;
            // The target is created once and reused until it is disposed. Its size never changes,
            // so no resize check is needed.
            if (bfa == null || bfa.IsDisposed)
            {
                bfa = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(device, 64, 64, false, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color, Microsoft.Xna.Framework.Graphics.DepthFormat.None, 0, Microsoft.Xna.Framework.Graphics.RenderTargetUsage.DiscardContents);
                bfb = new Microsoft.Xna.Framework.Color[4096];
            }
            var viewport = device.Viewport;
            var scissor = device.ScissorRectangle;
            try
            {
                device.SetRenderTarget(bfa);
                device.Clear(Microsoft.Xna.Framework.Color.Transparent);
                device.ScissorRectangle = new Microsoft.Xna.Framework.Rectangle(0, 0, 64, 64);
                spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend, Microsoft.Xna.Framework.Graphics.SamplerState.LinearClamp, null, null, null, null);
                try { spriteBatch.Draw(texture, new Microsoft.Xna.Framework.Rectangle(0, 0, 64, 64), Microsoft.Xna.Framework.Color.White); }
                finally { spriteBatch.End(); }
            }
            catch (Exception ex) { global::Imaging.p.A("award icon render: " + ex.Message); return null; }
            finally { device.SetRenderTarget(null); device.Viewport = viewport; device.ScissorRectangle = scissor; }
            var colors = bfb;
            bfa.GetData(colors);
            var bgra = new byte[16384];
            // Uses the same BGRA conversion as RenderPreview, capping each colour channel at
            // alpha.
            for (int i = 0, offset = 0; i < colors.Length; i++, offset += 4)
            {
                var color = colors[i];
                byte alpha = color.A;
                bgra[offset] = color.B > alpha ? alpha : color.B;
                bgra[offset + 1] = color.G > alpha ? alpha : color.G;
                bgra[offset + 2] = color.R > alpha ? alpha : color.R;
                bgra[offset + 3] = alpha;
            }
            return new global::Models.IconPixels(64, 64, bgra);
        }
        /// <summary>
        /// Every request handler below calls this first, so an id that is no longer the open
        /// dialog's target is ignored.
        /// </summary>
        private bool IsPendingRequest(int requestId)
        {
            return dialogOpen && requestId == dialogTargetId;
        }
        internal void ClearPendingRequest()
        {
            dialogOpen = false;
        }
        internal void AcceptPendingRequest(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            Listener?.g(dialogTargetId);
            dialogOpen = false;
        }
        internal void ConfirmPendingRequest(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            // Opens the session thread with the stored title, then closes the dialog.
            OpenSessionThread(dialogTargetId, dialogTargetTitle, true);
            dialogOpen = false;
        }
        internal void DeclinePendingRequest(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            Listener?.H(dialogTargetId);
            dialogOpen = false;
        }
        internal void CancelPendingRequest(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            Listener?.h(dialogTargetId);
            dialogOpen = false;
        }
        internal void ViewPendingRequest(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            // Viewing, flag changes, details, profile and copy leave the dialog open. Accept,
            // confirm, decline, cancel and dismiss close it.
            OpenMemo(dialogTargetId, dialogTargetTitle);
        }
        internal void SetPendingFlag(int requestId, bool locked)
        {
            if (!IsPendingRequest(requestId)) return;
            Listener?.A(dialogTargetId, locked);
            // The lock state is mirrored locally after it is forwarded.
            dialogLocked = locked;
        }
        internal void OpenPendingDetails(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            ResetAwardDrag(dialogTargetId);
        }
        internal void DismissPendingRequest(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            Listener?.C(dialogTargetId);
            dialogOpen = false;
        }
        internal void ShowPendingProfile(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            OpenReport(dialogTargetId, dialogTargetTitle);
        }
        internal void CopyPendingName(int requestId)
        {
            if (!IsPendingRequest(requestId)) return;
            // The notice text depends on whether TrySetClipboard reports success.
            ShowNotice(TrySetClipboard(dialogTargetTitle) ? dop("이름을 복사했어요") : dop("이 기기에서는 복사를 지원하지 않아요"), null);
        }
        /// <summary>
        /// Wearable costumes are sorted with a comparison created on first use and cached in
        /// CjkFontLoader.SortBySpriteOrder. A row is flagged when its item is listed or queued as
        /// material.
        /// </summary>
        private global::Imaging.RecolorSnapshot BuildPetListView()
        {
            var costumes = new List<global::b.Item>();
            foreach (var item in inventory.a())
                if (IsWearableCostume(item)) costumes.Add(item);
            costumes.Sort(CjkFontLoader.SortBySpriteOrder ?? (CjkFontLoader.SortBySpriteOrder = new System.Comparison<global::b.Item>(CjkFontLoader.Instance.CompareById)));
            var icons = new Dictionary<string, global::Models.IconPixels>();
            var rows = new List<global::Imaging.h>(costumes.Count);
            foreach (var costume in costumes)
                rows.Add(new global::Imaging.h(ToItemData(costume, bfi, icons), IsItemListed(costume.A) || IsMaterialQueued(costume.A), costume.e));
            var slots = new List<global::Imaging.H>();
            // Slot rows exist only while cuj is loaded. A missing tint gives a false flag and
            // channels of 255. A missing slotCounts entry gives a count of 0.
            if (cuj != null)
                foreach (var slot in dirtySlots)
                {
                    slotCounts.TryGetValue(slot, out var count);
                    var tint = cuj.B(slot);
                    var offset = cuj.C(slot);
                    slots.Add(new global::Imaging.H(slot, cuj.a(slot), count, tint.HasValue, tint.HasValue ? tint.GetValueOrDefault().Item1 : (byte)255, tint.HasValue ? tint.GetValueOrDefault().Item2 : (byte)255, tint.HasValue ? tint.GetValueOrDefault().Item3 : (byte)255, offset.Item1, offset.Item2));
                }
            // The selection is clamped to the slot list. With 5 slots, a partIndex of 9 gives 4.
            // With no slots it is 0.
            var selected = dirtySlots.Count > 0 ? System.Math.Clamp(partIndex, 0, dirtySlots.Count - 1) : 0;
            return new global::Imaging.RecolorSnapshot(lastVersion, rows, cuj != null ? loadedVersion : 0L, slots, selected, icons);
        }
        /// <summary>
        /// A render is skipped until bfh has passed and whenever the signature matches bfg. After a
        /// change, the next render is allowed 33 ms later.
        /// </summary>
        private void UpdateRecolorPreview()
        {
            var context = new RecolorContext();
            context.owner = this;
            var now = FrameTimer.ElapsedMilliseconds;
            if (now < bfh) return;
            string signature;
            if (cuj == null) signature = $"-|{(global::Imaging.p.a())}";
            else
            {
                var tick = Environment.TickCount64;
                // While the hint is running, tick / 150 % 2 alternates between 0 and 1 every 150
                // ms, so 1000 gives 0 and 1050 gives 1. Afterwards blink is -1, which keeps the
                // signature steady.
                var blink = tick < hintUntilTick ? (int)(tick / 150L % 2L) : -1;
                signature = $"a|{loadedVersion}|{cuj.B()}|{retryLimit}|{frameIndex}|{partIndex}|{blink}|{(global::Imaging.p.a())}";
            }
            if (signature == bfg) return;
            bfg = signature;
            bfh = now + 33L;
            context.drawState = RenderPreview(context.Render);
            // The preview is handed to Imaging.p.A only when rendering returned pixels.
            if (context.drawState != null)
                global::Imaging.p.A<global::Ui.RecolorController>("recolor", context.Handle);
        }
        internal void RequestPetAction(long itemId)
        {
            if (!isActive) return;
            var item = FindMemberById(itemId);
            // Costumes that are not wearable, or that are listed or queued as material, cannot be
            // loaded for recoloring.
            if (item == null || !IsWearableCostume(item) || IsItemListed(itemId) || IsMaterialQueued(itemId)) return;
            LoadSnapshot(item);
        }
        internal void SetPetColor(long itemId, int slot, byte red, byte green, byte blue, int x = 100, int y = 100)
        {
            // Acts only on a loaded, matching item and a slot in dirtySlots. When cuj.a(slot) is 0
            // and slotCounts has the slot, that count goes to cuj.A first, then the colour and the
            // position, which defaults to 100, 100.
            if (!isActive || cuj == null || loadedVersion != itemId || !dirtySlots.Contains(slot)) return;
            int count;
            if (cuj.a(slot) == 0 && slotCounts.TryGetValue(slot, out count)) cuj.A(slot, count);
            cuj.A(slot, red, green, blue);
            cuj.A(slot, x, y);
        }
        internal void ResetPetColor(long itemId, int slot)
        {
            if (!isActive || cuj == null || loadedVersion != itemId || !dirtySlots.Contains(slot)) return;
            cuj.A(slot, 0);
            cuj.b(slot);
            // Setting hintUntilTick to 0 ends any running blink.
            hintUntilTick = 0L;
        }
        internal void ApplyPetPattern(long itemId, int slot, int pattern, bool tinted, byte red, byte green, byte blue, int x = 100, int y = 100)
        {
            if (!isActive || cuj == null || loadedVersion != itemId || !dirtySlots.Contains(slot)) return;
            cuj.A(slot, pattern);
            // Tint and position are applied only for a non-zero pattern with tinting requested.
            // Otherwise cuj.b(slot) runs.
            if (pattern != 0 & tinted) { cuj.A(slot, red, green, blue); cuj.A(slot, x, y); }
            else cuj.b(slot);
        }
        internal void SelectPetSlot(long itemId, int slot)
        {
            // Unlike the colour handlers, this does not require the slot to be in dirtySlots.
            if (!isActive || cuj == null || loadedVersion != itemId) return;
            CycleShape(slot);
        }
        internal void SetPetCursor(long itemId, int index)
        {
            if (!isActive || cuj == null || loadedVersion != itemId || dirtySlots.Count == 0) return;
            // The index is clamped to the slot list, so with 3 slots an index of 7 becomes 2. A
            // 1.5-second blink hint then starts for UpdateRecolorPreview.
            partIndex = System.Math.Clamp(index, 0, dirtySlots.Count - 1);
            hintUntilTick = Environment.TickCount64 + 1500L;
        }
    }
}
