/*
 * Routes settings, commands and panel actions coming from the windows into the game's state, and
 * builds the snapshots and offscreen preview images those windows display. Toggle and slider keys
 * update a field and then reapply the UI and mark settings dirty, unless the case returns early.
 * Most actions go through gameSession with null-conditional calls, so they do nothing when no
 * session exists. Player-detail actions check IsPendingMatch first, and recolor actions check
 * isRunning, recolorModel and lastTick against the item id. RenderPreviewSnapshot and
 * RenderAwardIcon draw into a reused render target, restore the device state and return BGRA
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Apartments.Models;
using App.Region;
using Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Views;

namespace Canvas;
public partial class MainGame : Game
{
    /// <summary>
    /// Cases that return inside the switch (music, sfx, notify, pushAd, pushNight, rememberPanelPos
    /// and any unknown key) skip ApplyUiSettings and MarkSettingsDirty. Cases that break reach both
    /// calls.
    /// </summary>
    internal void ApplyToggleSetting(string key, bool enabled)
    {
        switch (key)
        {
            case "music":
                // An unchanged value returns at once, so playback is not resynced and settings are
                // not saved again.
                if (bgmEnabled == enabled) return;
                bgmEnabled = enabled; SyncVoicePlayback();
                // The queued track is taken and the field is cleared before PlayMusic, so it is
                // handed over once whether music is being turned on or off.
                string track = pendingMusic; pendingMusic = ""; PlayMusic(track);
                SaveSettings();
                return;
            case "sfx":
                sfxEnabled = enabled; SaveSettings();
                return;
            case "notify":
                notificationsEnabled = enabled; SaveSettings();
                // The session option is the inverse of the flag: enabling notifications sends
                // notifyOff as false.
                gameSession?.SetOption("notifyOff", !notificationsEnabled);
                return;
            case "pushAd":
                // The opt-in toggle runs only when the requested state differs from the current
                // one, but pendingPushNote is cleared either way.
                if (enabled != adNotifyEnabled) ToggleAdsOptIn();
                pendingPushNote = ""; return;
            case "pushNight":
                if (enabled != nightNotifyEnabled) RequestNightOptIn();
                pendingPushNote = ""; return;
            case "broadcastMusic": broadcastMusicEnabled = enabled; SyncVoicePlayback(); break;
            case "otherMagicSfx": otherMagicSfxEnabled = enabled; break;
            case "micOff": micTransmitOff = enabled; break;
            case "voiceHidden":
                // Hiding the voice button also calls UpdateVoiceChat when MuteSource reports
                // enabled. A null MuteSource counts as not enabled.
                voiceButtonHidden = enabled; if (enabled && (MuteSource?.IsEnabled() ?? false)) UpdateVoiceChat(); break;
            case "photoHidden": photoButtonHidden = enabled; break;
            case "mirror": mirrored = enabled; break;
            case "classicUi":
                classicUi = enabled;
                // Switching classicUi in either direction moves mode UpperB to UpperA.
                if (currentMode == InputState.UpperB) currentMode = InputState.UpperA;
                break;
            case "photoFrame": photoFrameMode = enabled; break;
            case "hideTitleBar": titleBarHidden = enabled; break;
            case "autoTranslate":
                autoTranslate = enabled; gameSession?.SetAutoTranslate(autoTranslate); break;
            case "screenFx": screenFxEnabled = enabled; break;
            case "displayAuto":
                // Auto mode stores 0, which ApplySliderSetting reads as "slider inactive". Turning
                // auto off rounds the system scale to the nearest quarter and clamps it: 1.33
                // gives 5.32, which rounds to 5, so 1.25; a system scale of 3.0 is clamped to 2.5.
                displayScale = enabled ? 0 : Math.Clamp(MathF.Round(systemDisplayScale * 4) / 4, 0.75f, 2.5f); break;
            // SetPanelMode handles this key entirely, so there is no UI reapply and no dirty mark.
            case "rememberPanelPos": SetPanelMode(enabled); return;
            default: return; // 등록 키만 다룸
        }
        ApplyUiSettings();
        // These paths mark settings dirty with 0.350f, while music, sfx and notify call
        // SaveSettings directly.
        MarkSettingsDirty(0.350f);
    }

    internal void ApplySliderSetting(string key, float value)
    {
        switch (key)
        {
            case "uiScale":
                // Values outside 0.80 to 1.30 are pinned to the nearest bound.
                uiScale = Math.Clamp(value, 0.80f, 1.30f); break;
            case "displayScale":
                // The slider has no effect while displayScale is 0 (auto). Otherwise it snaps to
                // quarters: 1.1 gives 4.4, which rounds to 4, so 1.0. MathF.Round rounds halves to
                // even, so 1.125 gives 4.5, which becomes 4, so 1.0.
                if (displayScale > 0) displayScale = Math.Clamp(MathF.Round(value * 4) / 4, 0.75f, 2.5f); break;
            case "bgmVol":  bgmVolume = Math.Clamp(value, 0f, 1f); break;
            case "sfxVol":  sfxVolume = Math.Clamp(value, 0f, 1f); break;
            // Opacity never drops below 0.35, so the chat log cannot be made fully transparent
            // here.
            case "chatOpacity": chatLogOpacity = Math.Clamp(value, 0.35f, 1f); break;
            default:        return; // 등록 키만
        }
        ApplyUiSettings();
        MarkSettingsDirty(0.350f);
    }

    /// <summary>
    /// The first skill whose prefix equals the key receives the value. A key that matches no skill
    /// is ignored silently.
    /// </summary>
    internal void ApplyTextSetting(string key, string value)
    {
        foreach (ChatConfig skill in skills)
        {
            if (skill.prefix == key)
            {
                SubmitSkill(skill, value);
                return;
            }
        }
    }

    internal void TriggerSetting(string key)
    {
        foreach (ChatConfig skill in skills)
        {
            // Only skills with showTimestamps false can be triggered, and only the first match is
            // used.
            if (skill.prefix == key && !skill.showTimestamps) { UseSkill(skill); return; }
        }
    }

    /// <summary>
    /// Any open panel, dragged or held item, lock, or open job dialog blocks the function slot
    /// toggle.
    /// </summary>
    internal void TryOpenMenu(int slot) { if (detailOpen || ReportOpen || isBroadcastOpen || isMemoPanelOpen || friendsOpen || chatOpen || activePanel != null || draggedItem != null || heldItem != null || isLocked || isJobDialogOpen) return; TryToggleFunctionSlot(slot); }
    /// <summary>
    /// lastSelectedJobId is recorded even when no request goes out. SelectJob is sent only for an
    /// id that is not 9, differs from currentJobId, and matches an entry in jobs through
    /// matcher.Matches.
    /// </summary>
    internal void SelectSlot(int jobId) { ItemMatcher matcher = new ItemMatcher { JobId = jobId }; lastSelectedJobId = matcher.JobId; if (matcher.JobId != 9 && matcher.JobId != currentJobId && jobs.Exists(matcher.Matches)) gameSession?.SelectJob(matcher.JobId); }
    /// <summary>
    /// jobOrder is rebuilt from the list, keeping the first occurrence of each id: [3,1,3,2]
    /// becomes [3,1,2]. It is then saved.
    /// </summary>
    internal void GetMaxLayer(List<int> jobIds) { jobOrder.Clear(); foreach (int jobId in jobIds) { if (!jobOrder.Contains(jobId)) jobOrder.Add(jobId); } SaveSettings(); }
    /// <summary>
    /// Branches by job id. Id 9 needs HasBlockingEffect and otherwise returns without a mode
    /// change. Ids 4 to 6 open crafting and clear pendingIds. Id 7 opens the stall only when
    /// hasStall, else it shows a notification. Other ids only update lastSelectedJobId.
    /// </summary>
    internal void EnterScene(int jobId) { lastSelectedJobId = jobId; if (jobId == 9) {  if (!HasBlockingEffect()) return; repairStarted = false; BeginRepairJob(0L); currentMode = InputState.UpperE; return; } if (jobId is 4 or 5 or 6) { craftFinished = false; craftingOpen = true; cookingMode = false; pendingIds.Clear(); currentMode = InputState.UpperE; return; } if (jobId != 7) return; if (hasStall) { stallRequested = true; gameSession?.SetStallOpen(true); currentMode = InputState.UpperE; return; } ShowNotification(Localize("좌판 아이템을 더블클릭(더블탭)해 도시에서 좌판을 펴보세요"), null); }
    internal void LeaveScene() { StartSession(); currentMode = InputState.UpperE; }
    /// <summary>
    /// The screen point is converted to a tile before the move request. PlayEffect(4) runs even
    /// without a session.
    /// </summary>
    internal void MoveItem(int x, int y) { var tile = ScreenToTile(x, y); gameSession?.MoveTo(tile.Item1, tile.Item2); PlayEffect(4); }
    /// <summary>
    /// Unknown commands are ignored. "link" and "withdraw" append to GetSiteBaseUrl. "logout" only
    /// sets logoutRequested, which ConfirmLink later acts on.
    /// </summary>
    internal void RunCommand(string command, string argument)
    {
        switch (command)
        {
            case "block": OpenBlockPanel(); break;
            case "lang":  isPanelOpen3 = true; break;
            case "tel":   OpenUrl("tel:07000000000"); break;
            case "grade": StartCooldown(); break;
            case "link":  OpenUrl(GetSiteBaseUrl() + argument); break;
            case "account": ResetConnection(); break;
            case "logout":  logoutRequested = true; break;
            case "withdraw": OpenUrl(GetSiteBaseUrl() + "/profile"); break;
            case "resetPanelPos": ResetPanels(); break;
            case "labs": StartTextInput(); break;
        }
    }

    /// <summary>
    /// The key is the serialized origin family and the serialized current family joined by "||".
    /// Both records are copied through CopyChatLine first.
    /// </summary>
    private FamilySnapshot BuildMarriageKey(out string key) { FamilySnapshot snapshot = new FamilySnapshot(CopyChatLine(originFamily), CopyChatLine(currentFamily)); key = SerializeChatRecord(snapshot.GetOriginal()) + "||" + SerializeChatRecord(snapshot.GetCurrent()); return snapshot; }

    internal void ReloadProfile() => CloseFamilyPanel();
    /// <summary>
    /// The name is trimmed, and the existing-family check runs before the empty-name check. A sent
    /// proposal is followed by RefreshFamily.
    /// </summary>
    internal void ProposeMarriage(string name)
    {
        name = name.Trim();
        if (currentFamily != null) { ShowNotification(Localize("이미 결혼한 상태예요."), null); return; }
        if (name.Length == 0) { ShowNotification(Localize("배우자 닉네임을 입력해주세요."), null); return; }
        gameSession?.Propose(name); gameSession?.RefreshFamily();
    }
    internal void DivorceSpouse()
    {
        // Each family action below checks its precondition, shows a notification and returns on
        // failure, and on success calls the session followed by RefreshFamily.
        if (currentFamily == null) { ShowNotification(Localize("결혼한 상태가 아니에요."), null); return; }
        gameSession?.Divorce(); gameSession?.RefreshFamily();
    }
    internal void CreateFamilyRoom()
    {
        if (currentFamily == null) { ShowNotification(Localize("결혼한 상태에서만 살 수 있어요."), null); return; }
        if (currentFamily.isActive) { ShowNotification(Localize("이미 가족방이 있어요."), null); return; }
        gameSession?.CreateFamilyRoom(); gameSession?.RefreshFamily();
    }
    internal void LeaveOriginFamily()
    {
        if (originFamily == null) { ShowNotification(Localize("소속된 원가족이 없어요."), null); return; }
        gameSession?.LeaveOriginFamily(); gameSession?.RefreshFamily();
    }
    /// <summary>
    /// Unlike the marriage and room actions, AddChild and RemoveChild send no RefreshFamily
    /// afterward. A whitespace-only name counts as empty.
    /// </summary>
    internal void AddChild(string name)
    {
        name = name.Trim();
        if (name.Length == 0) { ShowNotification(Localize("자녀 닉네임을 입력해주세요."), null); return; }
        gameSession?.AddChild(name);
    }
    internal void RemoveChild(string name)
    {
        name = name.Trim();
        if (name.Length == 0) { ShowNotification(Localize("삭제할 자녀 닉네임을 입력해주세요."), null); return; }
        gameSession?.RemoveChild(name);
    }
    internal void ResetFamily() { gameSession?.ResetFamily(); gameSession?.RefreshFamily(); }
    internal void SetFamilyFlag(bool enabled) => gameSession?.SetFamilyFlag(enabled);

    /// <summary>
    /// Closes the banned-word panel only while friendsOpen is set.
    /// </summary>
    internal void RefreshVoiceChat() { if (friendsOpen) CloseBannedWordPanel(); }

    /// <summary>
    /// Acts only while friendsOpen is set. The text is replayed character by character through
    /// HandleBannedWordChar, the same way as typed input.
    /// </summary>
    internal void TypeChatText(string text)
    {
        // Null or empty input is ignored. The buffer is cleared, each trimmed ch is fed in
        // turn, and the word is committed once.
        if (!friendsOpen || string.IsNullOrEmpty(text)) return;
        bannedWordInput.Clear();
        string trimmed = text.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char ch = trimmed[i];
            HandleBannedWordChar(ch);
        }
        AddBannedWord();
    }
    /// <summary>
    /// Only the first exact match is removed, and settings are saved only when a word was found.
    /// </summary>
    internal void RemoveSeatName(string word) { if (!friendsOpen) return; int index = bannedWords.IndexOf(word); if (index < 0) return; bannedWords.RemoveAt(index); SaveSettings(); }
    /// <summary>
    /// Clearing previewItemKey forces the next UpdateItemPreview to re-render even if the id did
    /// not change.
    /// </summary>
    internal void SetSelectedPlayer(long itemId) { previewItemId = itemId; previewItemKey = ""; }
    private void UpdateItemPreview()
    {
        RegionUpdater updater = new RegionUpdater { Owner = this, Timestamp = previewItemId };
        updater.Region = null;
        // A previewItemId of 0 means no selection. Otherwise the inventory is scanned linearly and
        // the first item with that id is taken.
        if (updater.Timestamp != 0L) foreach (var item in inventory.Items) if (item.Id == updater.Timestamp) { updater.Region = item; break; }
        // The key combines item id, number, tint, palette revision and UI scale, so any change to
        // one of them triggers a redraw. No item gives an empty key.
        string key = updater.Region == null ? "" : $"{updater.Timestamp}|{updater.Region.Number}|{updater.Region.Tint}|{paletteState.GetRevision()}|{ClassicWindowHost.GetScaleFactor()}";
        if (key == previewItemKey) return;
        previewItemKey = key;
        // When the item disappears, the key still changes to empty, but no window update is sent.
        if (updater.Region == null) return;
        // IsHit is cleared before rendering and read afterward. The image is kept only if the
        // Update2 draw pass set it; otherwise Canvas is null.
        updater.IsHit = false;
        ImageSource image = RenderPreviewSnapshot(updater.Update2);
        updater.Canvas = updater.IsHit ? image : null;
        ClassicWindowHost.UpdateWindow<ItemDropView>("item", updater.Draw3);
    }

    /// <summary>
    /// jobIds holds the strength value of each job. A card is built for every JobInfos entry, with
    /// the tier of the first matching definition, or 0 when none matches.
    /// </summary>
    private JobAgencySnapshot BuildInventoryView()
    {
        HashSet<int> jobIds = new HashSet<int> { };
        foreach (var job in jobs) jobIds.Add(job.strength);
        List<JobCard> cards = new List<JobCard>(JobInfos.Length);
        Dictionary<string, ImageSource> icons = new Dictionary<string, ImageSource> { };
        foreach (var info in JobInfos)
        {
            int tier = 0;
            foreach (var definition in JobDefinitions) if (definition.GetId() == info.Id()) { tier = definition.GetTier(); break; }
            cards.Add(new JobCard(info.Id(), tier, Localize(info.Title()), System.Drawing.Color.FromArgb(info.TitleColor().R, info.TitleColor().G, info.TitleColor().B), Localize(info.Description())));
            // The sprite index is id*2+8, so id 3 gives frame 14. loadedSpriteKeys.Add returns
            // false for keys loaded on earlier calls, so icons carries only newly loaded sprites.
            string key = $"j0022:{info.Id() * 2 + 8}";
            if (loadedSpriteKeys.Add(key)) icons[key] = LoadSpriteImage("j0022", info.Id() * 2 + 8);
        }
        List<(int Id, string Name)> available = new List<(int Id, string Name)> { };
        // Jobs with stamina below 4 are listed only when a definition with that id exists, using
        // the localized definition name.
        foreach (var job in jobs) if (job.stamina < 4) { foreach (var definition in JobDefinitions) if (definition.GetId() == job.strength) { available.Add((job.strength, Localize(definition.GetName()))); break; } }
        return new JobAgencySnapshot(jobStage, jobIds, cards, icons, available);
    }

    /// <summary>
    /// The stage is kept between 1 and 3.
    /// </summary>
    internal void SetCostume(int tier) { jobStage = Math.Clamp(tier, 1, 3); }
    internal void ClearCraftPending() { isJobDialogOpen = false; }

    private CreatureSnapshot BuildCharacterView()
    {
        InventorySnapshot inv = BuildItemBag(petBag);
        List<InventoryItem> bag = new List<InventoryItem>(bagItems.Count);
        foreach (KeyValuePair<int, Item> entry in bagItems) bag.Add(BuildItemView(entry.Value, petBag, inv.Slots));
        // lastMessage is passed only within 12 units of elapsedTime after toastStart; after that
        // an empty string is sent. Bag items follow bagItems enumeration order.
        return new CreatureSnapshot(nickname2, password, ownerName2, petLevel, petSpriteId, hpCurrent2, hpMax2, fullness, fatigue, happiness, health, petStrength, petIntel, petAgility, petSense, petCharm, isEgg, isFollowing, isAdult, isBusy2, isOwned, petCocoonProgress, petHatchSecondsLeft, elapsedTime - toastStart < 12f ? lastMessage : "", bagCapacity, bag, selectedId2, inv, equippedIds.ToArray());
    }

    internal void RefreshNeighborhood() => ResetSelection3();
    internal void RequestLiveSnapshot()
    {
        // The refresh time is recorded before the requests are sent, even when gameSession is
        // null.
        lastRefreshTime = elapsedTime;
        gameSession?.RequestProfile(0L); gameSession?.RequestLiveState();
    }
    internal void SetAudioMute(bool muted) => gameSession?.SetAudioMute(muted);
    internal void PlaceCraftedItem(long id, int slot)
    {
        // An out-of-range or occupied slot is replaced by FindFreeBagSlot. For example, with
        // bagCapacity 8, slot 8 is redirected.
        if (slot < 0 || slot >= bagCapacity || bagItems.ContainsKey(slot)) slot = FindFreeBagSlot();
        // A negative free slot means the bag is full. The message is stamped with toastStart so
        // BuildCharacterView shows it for the next 12 units.
        if (slot < 0) { lastMessage = Localize("조이몬 가방이 가득 찼어요."); toastStart = elapsedTime; return; }
        gameSession?.PlaceItem(id, slot);
    }
    internal void UseItemAt(int id, int target = -1) => gameSession?.UseItem(id, target);
    internal void DropItem(int id, int count) => gameSession?.DropItem(id, count);
    internal void AcceptTrade(int id) => gameSession?.AcceptTrade(id);
    internal void DeclineTrade(int id) => gameSession?.DeclineTrade(id);
    internal void CancelTrade(int id) => gameSession?.CancelTrade(id);

    internal void SetChatOption(string key, bool enabled) => SetFeatureEnabled(key, enabled);
    internal void SetChatLimit(string key, int value) => SetFeatureValue(key, value);
    internal void ReloadSaved() => StopTextInput();
    internal void ApplyPanelChange(string code) => SetLanguage(code);
    internal void ClearNotice() => isPanelOpen3 = false;
    internal void ClearLinkPrompt() => logoutRequested = false;
    /// <summary>
    /// Only acts after RunCommand("logout") has set the flag. ClearLinkPrompt resets it, which
    /// cancels this.
    /// </summary>
    internal void ConfirmLink() { if (logoutRequested) { ClassicWindowHost.RefreshAll(); ResetState2(); isLoggedIn = false; ResetSession(); } }

    /// <summary>
    /// Scene items are searched first; pendingCandidate is used only when no scene item has the id.
    /// </summary>
    private ItemRenderer.RenderedItem FindRosterEntry(long id)
    {
        foreach (var entry in activeScene.Items())
            if (entry.Id == id) return entry;
        if (pendingCandidate != null && pendingCandidate.Id == id) return pendingCandidate;
        return null;
    }
    internal void ClearCandidate() => pendingCandidate = null;
    /// <summary>
    /// The found entry's effect is removed when one exists, and the candidate is dropped either
    /// way.
    /// </summary>
    internal void ApplyCandidate(long id) { var entry = FindRosterEntry(id); if (entry != null) RemoveEffect(entry); pendingCandidate = null; }

    /// <summary>
    /// When the scene holds an entry with the candidate's id, the candidate is replaced by that
    /// scene instance. If the entry is the candidate itself, nothing changes.
    /// </summary>
    private void SwapCandidate(ItemRenderer.RenderedItem entry)
    {
        if (pendingCandidate != null && pendingCandidate.Id == entry.Id) pendingCandidate = entry;
    }

    internal void MoveRosterEntry(long id)
    {
        var entry = FindRosterEntry(id);
        if (entry == null) return;
        SwapCandidate(entry);
        // Rotate returns the next variant. A negative result or the current preferred variant
        // means nothing to apply.
        int variant = activeScene.GetItemActions(entry).Rotate();
        if (variant < 0 || variant == entry.PreferredVariant) return;
        activeScene.SetVariant(entry, variant);
        ApplyEffectTint(entry);
    }

    internal void ActivateRosterEntry(long id)
    {
        var entry = FindRosterEntry(id);
        if (entry == null) return;
        SwapCandidate(entry);
        // Switch items are checked before furniture; only items that are neither get the variant
        // toggle.
        if (IsSwitchItem(entry)) ToggleSwitchItem(entry);
        else if (IsFurnitureItem(entry)) SetItemState(entry);
        else
        {
            int variant = activeScene.GetItemActions(entry).Toggle();
            if (variant < 0 || variant == entry.PreferredVariant) return;
            activeScene.SetVariant(entry, variant);
            ApplyEffectTint(entry);
        }
    }

    internal void RefreshSpeaking() { if (isMemoPanelOpen) CloseMemo(); }

    internal void SendMessage(int targetId, string text)
    {
        // Acts only while the memo panel is open for this target and loaded, so stale calls for
        // another player are dropped.
        if (!isMemoPanelOpen || targetId != memoTargetId || !isMemoLoaded) return;
        string memo = (text ?? "").Trim();
        // Null becomes empty, then the text is trimmed and cut to 300 characters.
        if (memo.Length > 300) memo = memo.Substring(0, 300);
        gameSession?.SaveMemo(memoTargetId, memo); CloseMemo();
    }
    internal void CancelMessage(int targetId)
    {
        if (!isMemoPanelOpen || targetId != memoTargetId || !isMemoLoaded) return;
        // Cancelling saves an empty memo for the target before closing.
        gameSession?.SaveMemo(memoTargetId, ""); CloseMemo();
    }

    private MinigameSnapshot BuildAvatarPayload()
    {
        // The state is passed by ref so each RecordOnce call adds to the same Values dictionary.
        // Two j0016 frames are requested for every game, and the rest depend on activeMinigame.
        DictState state = default;
        state.Owner = this;
        state.Values = new Dictionary<string, ImageSource>();
        RecordOnce("j0016", 3, ref state);
        RecordOnce("j0016", 4, ref state);
        switch (activeMinigame)
        {
            case 5:
                for (int index = 5; index <= 8; index++) RecordOnce("j0016", index, ref state);
                RecordOnce("j0015", 8, ref state); RecordOnce("j0015", 9, ref state);
                break;
            case 4:
                for (int index = 1; index <= 5; index++) RecordOnce("j0017", index, ref state);
                break;
            case 6:
                for (int slot = 0; slot < GetSlotCount(); slot++)
                {
                    // seenRecordKeys persists across calls, so each face key is sent only the
                    // first time. A missing face is stored as a null value.
                    if (!seenRecordKeys.Add($"face:{slot}")) continue;
                    (int, int, byte[])? face = GetFaceImage(slot);
                    state.Values[$"face:{slot}"] = face == null ? null : new ImageSource(face.Value.Item1, face.Value.Item2, face.Value.Item3);
                }
                if (IsFeatureEnabled("matchClassic")) for (int index = 17; index <= 31; index++) RecordOnce("j0018", index, ref state);
                break;
            case 8:
                RecordOnce("j0004", 3, ref state); RecordOnce("j0004", 14, ref state); RecordOnce("j0004", 9, ref state);
                RecordOnce("j0004", 6, ref state); RecordOnce("j0004", 4, ref state); RecordOnce("j0004", 13, ref state);
                RecordOnce("j0004", 5, ref state); RecordOnce("j0004", 7, ref state); RecordOnce("j0004", 10, ref state);
                for (int index = 21; index <= 34; index++) RecordOnce("j0004", index, ref state);
                break;
        }
        int difficulty = minigameDifficulty;
        List<IngredientSnapshot> ingredients = [];
        // Ingredient icons are built only for game 8, from at most the first five pendingIds. An
        // unknown id yields a null icon and tint.
        if (activeMinigame == 8)
            for (int i = 0; i < pendingIds.Count && i < 5; i++)
            {
                var resident = FindResident(pendingIds[i]);
                ingredients.Add(new IngredientSnapshot(resident == null ? null : RenderItemIcon(resident), resident?.Tint));
            }
        // Difficulty is clamped to 0 to 50. Seconds are converted to milliseconds by truncation: a
        // gaugeDelay of 0.25 gives 250, and a non-positive delay gives 0.
        return new MinigameSnapshot(activeMinigame, minigameMaterialCount, Math.Clamp(difficulty, 0, 50), ingredients, state.Values, activeMinigame == 6 && IsFeatureEnabled("matchClassic"), gaugeDelay > 0 ? (int)(gaugeDelay * 1000f) : 0, (int)(gaugeDuration * 1000f));
    }

    internal void SetGroupMembers(List<string> logLines, string result = "")
    {
        // Ignored when no minigame is active. At most 400 log lines are copied before
        // FinishMinigame runs.
        if (activeMinigame == 0) return;
        gaugeResultText = result;
        eventLog.Clear();
        for (int i = 0; i < logLines.Count && i < 400; i++) eventLog.Add(logLines[i]);
        FinishMinigame();
    }
    /// <summary>
    /// Ends the job session only while a minigame is active, passing the failure flag through.
    /// </summary>
    internal void RefreshGroup(bool failed = false) { if (activeMinigame == 0) return; EndJobSession(failed); }
    internal void SetWindowOpen(bool open) => gameSession?.SetWindowOpen(open);

    internal void ToggleFriend(string name, bool add)
    {
        // Routes to AddChild or RemoveChild, so the same trimming and empty-name checks apply.
        if (add) AddChild(name);
        else RemoveChild(name);
    }

    internal void RefreshBoard() { if (isVisitActive) ClearVisitSelection(); }
    /// <summary>
    /// The id is stored before ConfirmVisit, which reads the selection.
    /// </summary>
    internal void SetBoardTarget(long id) { if (!isVisitActive) return; selectedVisitId = id; ConfirmVisit(); }
    internal void ClearBoardTarget() => heldItem = null;
    internal void RefreshCatalog() => ConfirmPlacement();

    private ImageSource RenderPreviewSnapshot(Action<Rectangle> draw)
    {
        // Returns null when the font system, pixel texture or device is missing.
        if (fontSystem == null || pixelTexture == null || GraphicsDevice == null) return null;
        // The scale never goes below 0.5. The base size is 203 by 246, so scale 2 gives 406 by
        // 492.
        float scale = Math.Max(0.5f, ClassicWindowHost.GetScaleFactor());
        int w = Math.Max(1, (int)Math.Round(203 * scale));
        int h = Math.Max(1, (int)Math.Round(246 * scale));
        GraphicsDevice device = GraphicsDevice;
        // The render target is reused unless it is disposed or the size changed, and the pixel
        // buffer is reallocated with it, so the two always match.
        if (previewTarget == null || previewTarget.IsDisposed || previewTarget.Width != w || previewTarget.Height != h)
        {
            previewTarget?.Dispose();
            previewTarget = new RenderTarget2D(device, w, h, false, SurfaceFormat.Color, DepthFormat.None);
            previewPixels = new Color[w * h];
        }
        // The font scale, viewport and scissor are saved so the finally block can restore the main
        // drawing state.
        float previousScale = ui.GetFontScale();
        Viewport oldViewport = device.Viewport;
        Rectangle oldScissor = device.ScissorRectangle;
        try
        {
            device.SetRenderTarget(previewTarget);
            device.Clear(Color.Transparent);
            device.ScissorRectangle = new Rectangle(0, 0, w, h);
            ui.BindGraphics(spriteBatch, device, pixelTexture, fontSystem, scale);
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
            // The inner finally ends the sprite batch even if the draw callback throws, so the
            // outer catch does not leave a batch begun.
            try
            {
                draw(new Rectangle(0, 0, w, h));
            }
            finally
            {
                spriteBatch.End();
            }
        }
        catch (Exception ex)
        {
            ClassicWindowHost.WriteLog("preview render: " + ex.Message);
            return null;
        }
        finally
        {
            // Runs on success and on failure: it unbinds the target, restores viewport and
            // scissor, and rebinds the UI at its previous font scale.
            device.SetRenderTarget(null);
            device.Viewport = oldViewport;
            device.ScissorRectangle = oldScissor;
            ui.BindGraphics(spriteBatch, device, pixelTexture, fontSystem, previousScale);
        }
        Color[] pixels = previewPixels;
        // The read happens only after the target is unbound.
        previewTarget.GetData(pixels);
        byte[] px = new byte[w * h * 4];
        // Pixels are written in B, G, R, A order, with each color channel capped at alpha: R 200
        // with A 128 is stored as 128.
        for (int i = 0, p = 0; i < pixels.Length; i++)
        {
            Color color = pixels[i];
            byte alpha = color.A;
            px[p] = color.B > alpha ? alpha : color.B;
            px[p + 1] = color.G > alpha ? alpha : color.G;
            px[p + 2] = color.R > alpha ? alpha : color.R;
            px[p + 3] = alpha;
            p += 4;
        }
        return new ImageSource(w, h, px);
    }

    /// <summary>
    /// Item icons and sprite sheet frames both use the preview pipeline, so they share its size,
    /// scale and null-on-failure behavior.
    /// </summary>
    private ImageSource RenderItemIcon(Item item) => RenderPreviewSnapshot(r => DrawItemIcon(r, item));
    private ImageSource LoadSpriteImage(string sheet, int index) => RenderPreviewSnapshot(r => DrawTexture(sheet, index, r));

    /// <summary>Match-game face of a slot: map-pack object ItemSlotCodes[slot] (id, frame), dark edge removed, cropped, toned like the classic face j0018 (20 + slot), else brightened. Cached, null included.</summary>
    private (int, int, byte[])? GetFaceImage(int slot)
    {
        // A cached entry is returned even when it is null. With no atlas, null is returned without
        // being cached, so a later call can retry.
        if (CachedSprites.TryGetValue(slot, out var face) || atlasSource == null) return face;
        var (id, frame) = ItemSlotCodes[slot];
        // The first non-mirrored layer is used. If there is none, face stays null and that null is
        // cached below.
        if (atlasSource.GetLayers((uint)id, (uint)frame, true)?.Find(s => !s.Mirrored) is { } sprite)
        {
            byte[] px = sprite.Data;
            RemoveBackground(px, sprite.PixelWidth, sprite.PixelHeight);
            var (w, h, cropped) = CropToOpaque(px, sprite.PixelWidth, sprite.PixelHeight);
            string path = System.IO.Path.Combine(MapData.MapPaths.RootFolder, "j0018.jcr");
            // The tone template comes from the frame archive first, then from frame 0 of the
            // loaded file if that frame has pixels. Otherwise it is default, with no pixel data.
            var template = MapData.FrameArchive.OpenFrame(path, 20 + slot) is { } f ? (f.Width(), f.Height(), f.Pixels()) : MapData.JcrLoader.Load(path)?.GetFrame(0, 20 + slot) is { } i && i.HasPixels() ? (i.Width(), i.Height(), i.Pixels()) : default;
            // The template's red and blue channels are swapped before tone matching. Without a
            // template, the crop is brightened instead.
            if (template.Item3 != null) MatchColorTone(cropped, w, h, TextureUtil.SwapRedBlue(template.Item3), template.Item1, template.Item2);
            else BrightenPixels(cropped);
            face = (w, h, cropped);
        }
        return CachedSprites[slot] = face;
    }

    private ImageSource RenderAwardIcon(Texture2D texture)
    {
        // A disposed texture or missing device returns null without touching the render target.
        if (GraphicsDevice == null || texture.IsDisposed) return null;

        GraphicsDevice device = GraphicsDevice;
        if (awardIconTarget == null || awardIconTarget.IsDisposed)
        {
            // The target is fixed at 64 by 64 and created once, then reused until disposed.
            awardIconTarget = new RenderTarget2D(device, 64, 64, false, SurfaceFormat.Color, DepthFormat.None);
            awardIconPixels = new Color[64 * 64];
        }

        Viewport oldViewport = device.Viewport;
        Rectangle oldScissor = device.ScissorRectangle;
        try
        {
            device.SetRenderTarget(awardIconTarget);
            device.Clear(Color.Transparent);
            device.ScissorRectangle = new Rectangle(0, 0, 64, 64);
            // Alpha blending with linear clamped sampling scales the texture to fill the square.
            // The UI binding is not changed here, so only viewport and scissor are restored.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, null);
            try
            {
                spriteBatch.Draw(texture, new Rectangle(0, 0, 64, 64), Color.White);
            }
            finally
            {
                spriteBatch.End();
            }
        }
        catch (Exception ex)
        {
            ClassicWindowHost.WriteLog("award icon render: " + ex.Message);
            return null;
        }
        finally
        {
            device.SetRenderTarget(null);
            device.Viewport = oldViewport;
            device.ScissorRectangle = oldScissor;
        }

        Color[] pixels = awardIconPixels;
        awardIconTarget.GetData(pixels);
        byte[] bytes = new byte[64 * 64 * 4];
        // The conversion is the same as in RenderPreviewSnapshot: BGRA order with each channel
        // capped at alpha.
        for (int i = 0, p = 0; i < pixels.Length; i++)
        {
            Color color = pixels[i];
            byte alpha = color.A;
            bytes[p] = color.B > alpha ? alpha : color.B;
            bytes[p + 1] = color.G > alpha ? alpha : color.G;
            bytes[p + 2] = color.R > alpha ? alpha : color.R;
            bytes[p + 3] = alpha;
            p += 4;
        }

        return new ImageSource(64, 64, bytes);
    }

    /// <summary>
    /// True only while the detail panel is open for the selected player. The match actions below
    /// act on selectedId, not on the argument.
    /// </summary>
    private bool IsPendingMatch(int playerId) => detailOpen && playerId == selectedId;
    internal void ClearPendingMatch() => detailOpen = false;

    /// <summary>
    /// Accept, reply, decline, ignore and remove close the detail panel. Copy, pin, share, report
    /// and copy-name leave it open.
    /// </summary>
    internal void AcceptMatch(int playerId) { if (!IsPendingMatch(playerId)) return; gameSession?.FollowPlayer(selectedId); detailOpen = false; }
    internal void ReplyMatch(int playerId) { if (!IsPendingMatch(playerId)) return; SelectSession(selectedId, playerName2, true); detailOpen = false; }
    internal void DeclineMatch(int playerId) { if (!IsPendingMatch(playerId)) return; gameSession?.BlockPlayer(selectedId); detailOpen = false; }
    internal void IgnoreMatch(int playerId) { if (!IsPendingMatch(playerId)) return; gameSession?.ReportPlayer(selectedId); detailOpen = false; }
    internal void CopyMatch(int playerId) { if (!IsPendingMatch(playerId)) return; OpenMemo(selectedId, playerName2); }
    /// <summary>
    /// Pinning also sets detailHidden to the same flag.
    /// </summary>
    internal void SetMatchPinned(int playerId, bool blocked) { if (!IsPendingMatch(playerId)) return; gameSession?.SetPlayerPinned(selectedId, blocked); detailHidden = blocked; }
    internal void ShareMatch(int playerId) { if (!IsPendingMatch(playerId)) return; ResetSelection(selectedId); }
    internal void RemoveMatch(int playerId) { if (!IsPendingMatch(playerId)) return; gameSession?.RequestProfile(selectedId); detailOpen = false; }
    internal void ReportMatch(int playerId) { if (!IsPendingMatch(playerId)) return; OpenReport(selectedId, playerName2); }
    /// <summary>
    /// The notification depends on whether SubmitText2 reports success.
    /// </summary>
    internal void CopyName(int playerId) { if (!IsPendingMatch(playerId)) return; ShowNotification(SubmitText2(playerName2) ? Localize("이름을 복사했어요") : Localize("이 기기에서는 복사를 지원하지 않아요"), null); }

    private static int CompareRecolorItems(Item left, Item right) => left.Slot.CompareTo(right.Slot);
    private RecolorSnapshot BuildRecolorList()
    {
        List<Item> items = new List<Item>();
        foreach (Item item in inventory.Items)
        {
            if (IsCostumeItem(item)) items.Add(item);
        }
        // Costume items are listed in ascending Slot order.
        items.Sort(CompareRecolorItems);
        Dictionary<string, ImageSource> icons = new Dictionary<string, ImageSource> { };
        List<RecolorItem> rows = new List<RecolorItem>(items.Count);
        foreach (Item item in items)
        {
            // The flag is true when the item is already used or tracked as material.
            rows.Add(new RecolorItem(BuildItemView(item, loadedIconKeys, icons), ContainsItem(item.Id) || IsMaterialTracked(item.Id), item.Durability));
        }
        List<RecolorSlot> slots = new List<RecolorSlot>();
        if (recolorModel != null)
        {
            foreach (int slotId in recolorSlotIds)
            {
                int savedTone;
                // TryGetValue leaves savedTone at 0 when the cache has no entry for the slot.
                cardCache.TryGetValue(slotId, out savedTone);
                (byte, byte, byte)? color = recolorModel.GetColor(slotId);
                (int, int) adjustment = recolorModel.GetOffsets(slotId);
                // A slot with no color is sent as 255,255,255 with its flag false.
                slots.Add(new RecolorSlot(slotId, recolorModel.GetSlot(slotId), savedTone, color.HasValue, color.HasValue ? color.GetValueOrDefault().Item1 : (byte)255, color.HasValue ? color.GetValueOrDefault().Item2 : (byte)255, color.HasValue ? color.GetValueOrDefault().Item3 : (byte)255, adjustment.Item1, adjustment.Item2));
            }
        }
        // The selection is clamped to the slot list: moveCount 5 with 3 slots gives 2. No slots
        // gives 0.
        int selected = recolorSlotIds.Count > 0 ? Math.Clamp(moveCount, 0, recolorSlotIds.Count - 1) : 0;
        // The item id is 0 when no recolor model exists.
        return new RecolorSnapshot(lastSyncTick, rows, recolorModel == null ? 0L : lastTick, slots, selected, icons);
    }

    private void UpdateRecolorPreview()
    {
        RectRenderer renderer = new RectRenderer();
        renderer.Owner = this;
        long nowMs = gameClock.ElapsedMilliseconds;
        // Rendering happens at most once per 33 ms of gameClock, and only when the key changes.
        // The next allowed time is updated only after a change.
        if (nowMs < nextRecolorRenderMs) return;
        string currKey;
        if (recolorModel == null) currKey = $"-|{ClassicWindowHost.GetScaleFactor()}";
        else
        {
            long ticks = Environment.TickCount64;
            // flash alternates between 0 and 1 every 150 ms until TickCount64 passes lastMoveTick,
            // then stays -1. SetRecolorHold pushes lastMoveTick 1500 ms ahead, so the held slot
            // blinks for 1.5 seconds.
            int flash = ticks < lastMoveTick ? (int)((ticks / 150) % 2) : -1;
            currKey = $"a|{lastTick}|{recolorModel.GetRevision()}|{initialHints}|{frameIndex}|{moveCount}|{flash}|{ClassicWindowHost.GetScaleFactor()}";
        }
        if (currKey == lastRecolorKey) return;
        lastRecolorKey = currKey; nextRecolorRenderMs = nowMs + 33;
        renderer.Canvas = RenderPreviewSnapshot(renderer.Refresh);
        // The window is updated only when rendering produced an image.
        if (renderer.Canvas != null) ClassicWindowHost.UpdateWindow<RecolorPopup>("recolor", renderer.Render);
    }

    internal void TryJoinGroup(long itemId)
    {
        if (!isRunning) return;
        Item item = FindResident(itemId);
        // Only costume items that are not already used or tracked as material can be applied.
        if (item == null || !IsCostumeItem(item) || ContainsItem(itemId) || IsMaterialTracked(itemId)) return;
        ApplySnapshot(item);
    }

    internal void SetRecolorRgb(long itemId, int slot, byte red, byte green, byte blue, int saturation = 100, int value = 100)
    {
        // Every recolor edit needs a running session, a model, the same item id in lastTick, and a
        // slot from recolorSlotIds.
        if (!isRunning || recolorModel == null || lastTick != itemId || !recolorSlotIds.Contains(slot)) return;
        int savedTone;
        // A slot whose tone is 0 gets its cached tone back before the color is applied.
        if (recolorModel.GetSlot(slot) == 0 && cardCache.TryGetValue(slot, out savedTone)) recolorModel.SetSlot(slot, savedTone);
        recolorModel.SetColor(slot, red, green, blue);
        recolorModel.SetOffsets(slot, saturation, value);
    }

    internal void ClearRecolor(long itemId, int slot)
    {
        if (!isRunning || recolorModel == null || lastTick != itemId || !recolorSlotIds.Contains(slot)) return;
        recolorModel.SetSlot(slot, 0);
        recolorModel.ClearSlot(slot);
        // Setting lastMoveTick to 0 stops the hold flash in UpdateRecolorPreview.
        lastMoveTick = 0L;
    }

    internal void SetRecolorSlot(long itemId, int slot, int tone, bool tinted, byte red, byte green, byte blue, int saturation = 100, int value = 100)
    {
        if (!isRunning || recolorModel == null || lastTick != itemId || !recolorSlotIds.Contains(slot)) return;
        recolorModel.SetSlot(slot, tone);
        // Both operands are evaluated, and the color is applied only for a non-zero tone with
        // tinting on. Any other combination clears the slot's color.
        if (tone != 0 & tinted)
        {
            recolorModel.SetColor(slot, red, green, blue);
            recolorModel.SetOffsets(slot, saturation, value);
        }
        else
        {
            recolorModel.ClearSlot(slot);
        }
    }

    internal void SetRecolorIndex(long itemId, int slot)
    {
        // Unlike the other recolor setters, this does not check that the slot is in
        // recolorSlotIds.
        if (!isRunning || recolorModel == null || lastTick != itemId) return;
        CycleVariant(slot);
    }

    internal void SetRecolorHold(long itemId, int index)
    {
        if (!isRunning || recolorModel == null || lastTick != itemId || recolorSlotIds.Count == 0) return;
        // The index is clamped to the slot list, and the flash window is set 1500 ms ahead.
        moveCount = Math.Clamp(index, 0, recolorSlotIds.Count - 1);
        lastMoveTick = Environment.TickCount64 + 1500;
    }
}
