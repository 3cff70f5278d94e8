using System;
using System.Collections.Generic;
using Apartments.Models;
using Controls;

namespace Canvas;

// Game actions the classic windows (src/Views) queue through ClassicWindowHost; each is what the HUD panel does for the same button.
public partial class MainGame
{
	internal void WithSession(Action<GameSession> action) { if (gameSession != null) action(gameSession); }

	// friend window (ContactListView), as DrawFriendMenu
	internal void DeleteContact(long no, string name) => gameSession?.BreakFriendship(no);
	internal void SetFavorite(long no, bool on) => gameSession?.SetFriendFavorite(no, on);
	internal void EditContact(long no) => gameSession?.SummonFriend(no);
	internal void RenameContact(long no) => gameSession?.MoveToFriend(no);

	// myinfo window (Views.AwardsPanel) and awardof (MainForm)
	internal void SetAwardsEnabled(bool on) => awardsOpen = on;
	internal void RefreshAwards() => gameSession?.RequestAwards();
	internal void SelectAwards() => OpenAwards();
	internal void SetAwards(List<(string Code, bool Hidden)> order) => gameSession?.SaveAwardOrder(order);

	// A classic window closed by its title-bar box (ClassicWindow.CloseFromNative): the closer its own close button or the HUD panel uses.
	internal void OnWindowClosed(string key)
	{
		switch (key)
		{
			case "shop": ResetShop(); break;
			case "stallmanage": CloseStall(); break;
			case "craft": CancelCraft(); break;
			case "refine": EndSession2(); break;
			case "recolor": ResetSelection2(); break;
			case "jobnpc": ClearCraftPending(); break;
			case "storage": ResetPlotState(); break;
			case "resell": ClearWatchList(); break;
			case "cashshop": CloseDiamondShop(); break;
			case "awardof": CloseOwnerAwards(); break;
			case "profile": ClearPendingMatch(); break;
			case "report": CloseReport(); break;
			case "memo": RefreshSpeaking(); break;
			case "block": DismissBlockPanel(); break;
			case "hidewords": RefreshVoiceChat(); break;
			case "family": ReloadProfile(); break;
			case "club": CloseClub(); break;
			case "clubmgr": CloseClubDialog(); break;
			case "apart": CloseApartmentScreen(); break;
			case "labs": ReloadSaved(); break;
			case "joymon": RefreshNeighborhood(); break;
			case "lang": ClearNotice(); break;
			case "minigame": RefreshGroup(); break;
		}
	}

	// HUD windows opened as classic windows: their content is pushed while the window is shown (flag set) and the data changed,
	// through the friend list, the bus stops (GetMapEntry) and the builders MainGame already has (BuildCurrentItemBag, BuildPlayerProfile, BuildRoomData, BuildMinimap).
	private int itemWindowRevision = -1, itemWindowMode = -1;
	private int friendWindowVersion = -1, busWindowCount = -1;
	private string myInfoWindowKey, jobWindowKey, abilityWindowKey, settingsWindowKey;
	private int noteWindowVersion = -1;
	private void SyncHudWindows()
	{
		if (!ClassicWindowHost.IsFlagSet("friend")) friendWindowVersion = -1;
		else if (renderer.GetVersion() != friendWindowVersion)
		{
			friendWindowVersion = renderer.GetVersion();
			var list = new List<Contact>(renderer.Friends.Count);
			foreach (var f in renderer.Friends) list.Add(new Contact(f.UserNumber, f.Name, f.Online, f.Favorite));
			ClassicWindowHost.WithWindow<Views.ContactListView>("friend", w => w.SetContacts(list));
		}
		if (!ClassicWindowHost.IsFlagSet("note")) noteWindowVersion = -1;
		else if (conversations.GetVersion() != noteWindowVersion) { noteWindowVersion = conversations.GetVersion(); ClassicWindowHost.WithWindow<Views.NoteMessage>("note", ApplyQuestList); }
		if (!ClassicWindowHost.IsFlagSet("ability")) abilityWindowKey = null;
		else
		{
			// The skills LoadPlayerState keeps, as the HUD list shows them (rank title of the level, stage, stamina).
			var rows = new List<SkillRow>(skills.Count);
			foreach (ChatConfig s in skills) rows.Add(new SkillRow(s.prefix, s.suffix, s.format, s.placeholder, GetRankTitle(s.columns), s.rows, s.maxLines, s.lineHeight, s.showTimestamps, s.values.ToArray()));
			string key = $"{userStamina}|{skillsLoaded}|" + string.Join(";", rows.Select(r => $"{r.Id},{r.Name},{r.Grade},{r.ExpLevel},{r.Stamina},{r.TargetType},{r.CanUse},{string.Join(",", r.Options)}"));
			if (key != abilityWindowKey) { abilityWindowKey = key; var snapshot = new AbilitySnapshot(userStamina, skillsLoaded, rows); ClassicWindowHost.WithWindow<App.Panels.SkillPanel>("ability", w => w.ApplySnapshot(snapshot)); }
		}
		if (!ClassicWindowHost.IsFlagSet("item")) { if (itemWindowRevision != -1) bagIconKeys.Clear(); itemWindowRevision = itemWindowMode = -1; }
		else
		{
			if (inventory.Revision != itemWindowRevision)
			{
				itemWindowRevision = inventory.Revision;
				InventorySnapshot bag = BuildCurrentItemBag();
				ClassicWindowHost.WithWindow<Views.ItemDropView>("item", w => w.ApplySnapshot(bag));
			}
			// What a double-click on an item does follows the open crafting/refine/recolour/storage window (HandleViewAction).
			int mode = GetCurrentViewMode();
			if (mode != itemWindowMode) { itemWindowMode = mode; ClassicWindowHost.WithWindow<Views.ItemDropView>("item", w => w.SetDisplayMode(mode)); }
		}
		if (!ClassicWindowHost.IsFlagSet("myinfo")) myInfoWindowKey = null;
		else
		{
			PlayerProfile profile = BuildPlayerProfile(out string key);
			if (key != myInfoWindowKey) { myInfoWindowKey = key; ClassicWindowHost.WithWindow<Views.AwardsPanel>("myinfo", w => w.ApplySnapshot(profile)); }
		}
		if (!ClassicWindowHost.IsFlagSet("job")) jobWindowKey = null;
		else
		{
			// Keyed on the job data before building, since BuildRoomData loads the sheet icons each time.
			var key = new System.Text.StringBuilder().Append(currentJobId).Append(hasJobList).Append(hasStall).Append(string.Join(",", BuildUnlockedList()));
			foreach (JobEntry ch in jobs) key.Append('|').Append(ch.strength).Append(',').Append(ch.description).Append(',').Append(ch.agility).Append(',').Append(ch.intellect).Append(',').Append(ch.stamina).Append(',').Append(ch.level);
			if (key.ToString() != jobWindowKey) { jobWindowKey = key.ToString(); JobSnapshot snapshot = BuildRoomData(); ClassicWindowHost.WithWindow<Views.LevelSelectPanel>("job", w => w.LoadSnapshot(snapshot)); }
		}
		if (!ClassicWindowHost.IsFlagSet("bus")) busWindowCount = -1;
		else if (GetMapCount() != busWindowCount)
		{
			busWindowCount = GetMapCount();
			var stops = new List<BusDest>(busWindowCount);
			for (int i = 0; i < busWindowCount; i++) { var (id, label) = GetMapEntry(i); stops.Add(new BusDest(id, label, "")); }
			ClassicWindowHost.WithWindow<Views.BusSelectionForm>("bus", w => w.SetItems(stops));
		}
		if (!ClassicWindowHost.IsFlagSet("settings")) settingsWindowKey = null;
		else
		{
			// The values the HUD settings pages show; the policy links (title, site path) follow the language.
			var settings = new SettingsSnapshot(bgmEnabled, sfxEnabled, notificationsEnabled, adNotifyEnabled, nightNotifyEnabled, uiScale, bgmVolume, sfxVolume, chatLogOpacity, displayScale,
				broadcastMusicEnabled, micTransmitOff, voiceButtonHidden, photoButtonHidden, mirrored, classicUi, photoFrameMode, autoTranslate, screenFxEnabled, rememberPanelPositions, titleBarHidden, otherMagicSfxEnabled,
				isAccountLinked, GetGameVersion(), new List<(string, string)>(LanguageLinks));
			string key = (settings with { Policy = null }) + currentLanguage;
			if (key != settingsWindowKey) { settingsWindowKey = key; ClassicWindowHost.WithWindow<Views.SettingsWindow>("settings", w => w.LoadSettings(settings)); }
		}
		if (ClassicWindowHost.IsFlagSet("map"))
		{
			MinimapData map = BuildMinimap();
			ClassicWindowHost.WithWindow<Views.MapWindow>("map", w => w.ApplyState(map));
		}
	}
}
