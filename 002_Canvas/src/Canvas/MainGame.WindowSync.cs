/*
 * Pushes game state into separately hosted windows and turns those windows' requests back into
 * game actions. Most Sync methods follow one pattern. An open flag is compared with a remembered
 * "was" flag to show or close a named window through ClassicWindowHost, and the window's key
 * string is emptied on opening. Once IsFlagSet reports true for that name, the current state is
 * flattened into a key string. A snapshot is built and applied through WithWindow only when that
 * key differs from the stored one. SyncAll runs the whole pass, and ResetState2 clears the
 * remembered flags so open panels are treated as newly opened. The lower half builds inventory,
 * profile, job and minimap views and forwards window commands to gameSession.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Apartments.Models;
using App.Panels;
using App.Region;
using Controls;
using Microsoft.Xna.Framework;
using Views;

#nullable restore

namespace Canvas;

public partial class MainGame : Game
{
	/// <summary>
	/// Drives two windows, "club" and "clubmgr", each with its own open flag, remembered flag and
	/// change key.
	/// </summary>
	private void SyncClubState()
	{
		if (isClubPanelOpen != wasClubOpen)
		{
			wasClubOpen = isClubPanelOpen;
			if (isClubPanelOpen)
			{
				// Emptying the key makes the first build after opening always count as a change,
				// because every built key contains at least "//".
				clubKey = "";
				ClassicWindowHost.ShowWindow("club", () => new ClubEvent());
			}
			else
			{
				ClassicWindowHost.CloseWindow("club");
			}
		}

		if (isClubPanelOpen && ClassicWindowHost.IsFlagSet("club"))
		{
			var sb = new StringBuilder();
			foreach (var club in clubs)
			{
				// Each club adds Item1, Item2 and Item5 separated by ':' and ended by '|'. The
				// "//" below splits the joined clubs from the popular ones, so moving an entry
				// between the lists changes the key.
				sb.Append(club.Item1).Append(':').Append(club.Item2).Append(':').Append(club.Item5).Append('|');
			}
			sb.Append("//");
			foreach (var popularClub in popularClubs)
			{
				sb.Append(popularClub.Item1).Append(':').Append(popularClub.Item2).Append('|');
			}
			string key = sb.ToString();
			if (key != clubKey)
			{
				clubKey = key;
				string ownerLabel = Localize("방장");
				var mine = new List<Models.ClubRow>(clubs.Count);
				foreach (var club in clubs)
				{
					// A row is marked as owned when Item5 equals the localized owner label, so the
					// test follows the current language.
					mine.Add(new Models.ClubRow(club.Item1, club.Item2, club.Item5, club.Item5 == ownerLabel));
				}
				var publicClubs = new List<Models.ClubRow>(popularClubs.Count);
				foreach (var popularClub in popularClubs)
				{
					// Popular clubs carry an empty Item5 and are never marked as owned.
					publicClubs.Add(new Models.ClubRow(popularClub.Item1, popularClub.Item2, "", false));
				}
				var snapshot = new Models.ClubSnapshot(mine, publicClubs);
				ClassicWindowHost.WithWindow<ClubEvent>("club", window => window.ApplySnapshot(snapshot));
			}
		}

		if (isClubManagerOpen != wasClubManagerOpen)
		{
			wasClubManagerOpen = isClubManagerOpen;
			if (isClubManagerOpen)
			{
				clubManagerKey = "";
				ClassicWindowHost.ShowWindow("clubmgr", () => new ClubManagerEvent());
			}
			else
			{
				ClassicWindowHost.CloseWindow("clubmgr");
			}
		}

		if (isClubManagerOpen && ClassicWindowHost.IsFlagSet("clubmgr"))
		{
			// Gives -1 when no closure is set (negative clubClosureTime); otherwise the remaining
			// seconds, floored at 0. For example, a closure at 500 with elapsedTime 380 gives 120.
			int secondsLeft = clubClosureTime >= 0f ? (int)Math.Max(0f, clubClosureTime - elapsedTime) : -1;
			var sb = new StringBuilder();
			// The key holds only whole minutes (secondsLeft / 60), so 179 and 120 both give 2. The
			// snapshot, which carries seconds, is resent only when the minute changes or another
			// field does.
			sb.Append(clubId).Append('|').Append(clubName).Append('|').Append(isClubOwner ? 1 : 0).Append(isSubManager ? 1 : 0).Append(isClubPublic ? 1 : 0).Append('|').Append(secondsLeft >= 0 ? secondsLeft / 60 : -1);
			foreach (var subManager in subManagers)
			{
				sb.Append('|').Append(subManager.Item1).Append(':').Append(subManager.Item2);
			}
			string key = sb.ToString();
			if (key != clubManagerKey)
			{
				clubManagerKey = key;
				var managers = new List<ClubToken>(subManagers.Count);
				foreach (var subManager in subManagers)
				{
					managers.Add(new ClubToken(subManager.Item1, subManager.Item2));
				}
				var snapshot = new ClubManagerSnapshot(clubId, clubName, isClubOwner, isSubManager, isClubPublic, secondsLeft, managers);
				ClassicWindowHost.WithWindow<ClubManagerEvent>("clubmgr", window => window.ApplySnapshot(snapshot));
			}
		}
	}

	/// <summary>
	/// Shows or closes the "apart" window and sends room state when the key changes.
	/// </summary>
	private void SyncApartmentState()
	{
		if (isApartmentMenuOpen != wasApartmentMenuOpen)
		{
			wasApartmentMenuOpen = isApartmentMenuOpen;
			if (isApartmentMenuOpen)
			{
				apartmentKey = "";
				ClassicWindowHost.ShowWindow("apart", () => new RoomPanel());
			}
			else
			{
				ClassicWindowHost.CloseWindow("apart");
			}
		}

		if (!isApartmentMenuOpen || !ClassicWindowHost.IsFlagSet("apart")) return;

		// The key includes currentLanguage because the room names sent below are localized, so a
		// language switch forces a rebuild.
		string key = $"{(hasOwnedRoom ? 1 : 0)}|{ownedRoomNumber}|{selectedRoomKey}|{(isInOwnLobby ? 1 : 0)}|{currentLanguage}";
		if (key == apartmentKey) return;
		apartmentKey = key;
		var rooms = new List<ApartRoom>(RoomNames.Length);
		// RoomNames and RoomPrices are read by the same index, so RoomPrices must be at least as
		// long as RoomNames.
		for (int i = 0; i < RoomNames.Length; i++)
		{
			rooms.Add(new ApartRoom(Localize(RoomNames[i]), RoomPrices[i], GetAwardCode(i)));
		}
		var pst2 = new ApartSnapshot(hasOwnedRoom, ownedRoomNumber, selectedRoomKey, isInOwnLobby, rooms);
		ClassicWindowHost.WithWindow<RoomPanel>("apart", j => j.ApplySnapshot(pst2));
	}

	/// <summary>
	/// isPanelOpen3 is the open flag for the "lang" window.
	/// </summary>
	private void SyncLanguageState()
	{
		if (isPanelOpen3 != wasLanguageOpen)
		{
			wasLanguageOpen = isPanelOpen3;
			if (isPanelOpen3)
			{
				languageKey = "";
				ClassicWindowHost.ShowWindow("lang", () => new LanguagePicker());
			}
			else
			{
				ClassicWindowHost.CloseWindow("lang");
			}
		}

		if (!isPanelOpen3 || !ClassicWindowHost.IsFlagSet("lang")) return;

		string sl = GetLanguageStatusText();
		// Both the language and its status text go into the key, so a change in either resends the
		// snapshot.
		string key = currentLanguage + "|" + sl;
		if (key == languageKey) return;
		languageKey = key;
		var pst2 = new LanguageSnapshot(currentLanguage, sl);
		ClassicWindowHost.WithWindow<LanguagePicker>("lang", j => j.ApplySnapshot(pst2));
	}

	/// <summary>
	/// The key is "g" for a guest account and "a" otherwise, so the window gets the guest flag once
	/// per change.
	/// </summary>
	private void SyncLogoutState()
	{
		if (logoutRequested != wasLogoutRequested)
		{
			wasLogoutRequested = logoutRequested;
			if (logoutRequested)
			{
				logoutKey = "";
				ClassicWindowHost.ShowWindow("logout", () => new ButtonFactory());
			}
			else
			{
				ClassicWindowHost.CloseWindow("logout");
			}
		}

		if (!logoutRequested || !ClassicWindowHost.IsFlagSet("logout")) return;

		bool bye_valid = IsGuestAccount();
		string key = bye_valid ? "g" : "a";
		if (key == logoutKey) return;
		logoutKey = key;
		ClassicWindowHost.WithWindow<ButtonFactory>("logout", j => j.ApplySnapshot(bye_valid));
	}

	private void SyncPlaceConfirmState()
	{
		// Visibility comes from whether an item is held, not from a separate open flag.
		bool confirm_cond = heldItem != null;
		if (confirm_cond != wasPlaceConfirmOpen)
		{
			wasPlaceConfirmOpen = confirm_cond;
			if (confirm_cond)
			{
				placeConfirmKey = "";
				ClassicWindowHost.ShowWindow("placeconfirm", () => new PlaceConfirmEvent());
			}
			else
			{
				ClassicWindowHost.CloseWindow("placeconfirm");
			}
		}
		// The held item is copied to a local before the null check.
		Item hit = heldItem;
		if (hit == null || !ClassicWindowHost.IsFlagSet("placeconfirm")) return;

		// The pending place index and cell are part of the key, so changing them resends the
		// snapshot even though only DefId is passed to the window.
		string key = $"{hit.Id}|{hit.DefId}|{pendingPlaceIndex},{pendingPlaceCell}";
		if (key == placeConfirmKey) return;
		placeConfirmKey = key;
		int cmd_ = hit.DefId;
		ClassicWindowHost.WithWindow<PlaceConfirmEvent>("placeconfirm", j => j.ApplySnapshot(cmd_));
	}

	/// <summary>
	/// Queues a tooltip menu for the item under the cursor, once per item id. When
	/// IsMapItemMenuAvailable returns true for "mapitemmenu", the method does nothing.
	/// </summary>
	private void SyncMapItemMenu()
	{
		if (IsMapItemMenuAvailable("mapitemmenu"))
		{
			return;
		}
		ItemRenderer.RenderedItem val = mapMenuItem;
		if (val == null)
		{
			// lastMapItemId of 0 means no item is recorded. Clearing it refreshes the main menu
			// only once, when the item goes away.
			if (lastMapItemId != 0L)
			{
				lastMapItemId = 0L;
				MainMenu.RefreshMainMenu();
			}
			return;
		}
		// The same item id is not queued again until another item, or none, is seen.
		if (lastMapItemId == val.Id)
		{
			return;
		}
		lastMapItemId = val.Id;
		bool showwithdraw = IsFurnitureItem(val);
		// Furniture items skip GetItemActions and use a default action set.
		ItemRenderer.ItemActions actions = showwithdraw ? default(ItemRenderer.ItemActions) : activeScene.GetItemActions(val);
		// The owner flag is true only for non-furniture items whose Rotate() is not negative.
		bool ownerval = !showwithdraw && !(actions.Rotate() < 0);
		bool showplace = IsSwitchItem(val);
		// Furniture and switch items get 0, so their flag below is true. Other items use Toggle(),
		// which is true only when it is not negative.
		int placeval = showwithdraw | showplace ? 0 : actions.Toggle();
		Rectangle bounds = base.Window.ClientBounds;
		// Adds the window's client origin to the cursor position, turning it into a screen point.
		System.Drawing.Point point = new System.Drawing.Point(bounds.X + (int)cursorPosition.X, bounds.Y + (int)cursorPosition.Y);
		// Switch items pick the first label when mode is not 28, furniture when PreferredVariant
		// is 0, and others when actions.On() is true. The second label is used otherwise.
		string name = (showplace ? !(mode == 28) : showwithdraw ? val.PreferredVariant == 0 : actions.On()) ? "켜기" : "끄기";
		MainMenu.QueueAction(new TooltipInfo(val.Id, val.Tooltip, ownerval, placeval >= 0, point, name));
	}

	private void SyncMiniGameState()
	{
		// The window is shown only while a minigame is active and "minigame" is among
		// ReservedMenuKeys. Leaving that state clears the sent flag and payload so that reopening
		// starts fresh.
		if (activeMinigame == 0 || !ReservedMenuKeys.Contains("minigame"))
		{
			if (miniGameShown)
			{
				miniGameShown = false;
				miniGameSent = false;
				ranking = null;
				ClassicWindowHost.CloseWindow("minigame");
			}
			return;
		}
		if (!miniGameShown)
		{
			miniGameShown = true;
			miniGameSent = false;
			// The payload is built once, at the moment the window is shown.
			ranking = BuildAvatarPayload();
			ClassicWindowHost.ShowWindow("minigame", () => new MiniGameView());
		}
		// The payload is sent one time only. After sending it is cleared and miniGameSent stays
		// true until the window is closed.
		if (miniGameSent || ranking == null) return;
		if (!ClassicWindowHost.IsFlagSet("minigame"))
		{
			return;
		}
		MinigameSnapshot pst = ranking;
		miniGameSent = true;
		ranking = null;
		ClassicWindowHost.WithWindow<MiniGameView>("minigame", j => j.ApplySnapshot(pst));
	}

	/// <summary>
	/// Mirrors isFetching into the host every call, and acts only on its rising and falling edges.
	/// </summary>
	private void SyncInputCapture()
	{
		ClassicWindowHost.isStopping = isFetching;
		if (isFetching && !wasFetching)
		{
			wasFetching = true;
			// On the rising edge all windows are collapsed and focus returns to the main window.
			// The falling edge restores the hidden windows.
			ClassicWindowHost.CollapseAll();
			ClassicWindowHost.FocusMainWindow();
			return;
		}
		if (!isFetching && wasFetching)
		{
			wasFetching = false;
			ClassicWindowHost.RestoreHidden();
		}
	}

	/// <summary>
	/// Shows or closes the "villatrade" window and sends the nearby buyers with the transfer tax.
	/// </summary>
	private void SyncVillaTrade()
	{
		if (isBuyerPickerOpen != wasBuyerPickerOpen)
		{
			wasBuyerPickerOpen = isBuyerPickerOpen;
			if (isBuyerPickerOpen)
			{
				buyerKey = "";
				ClassicWindowHost.ShowWindow("villatrade", () => new VillaTradeEvent());
			}
			else
			{
				ClassicWindowHost.CloseWindow("villatrade");
			}
		}

		if (!isBuyerPickerOpen || !ClassicWindowHost.IsFlagSet("villatrade")) return;

		List<AtlasEntryInfo> bal = GetNearbyBuyers();
		// The key starts with transferTax, then adds "|index:name" for each buyer. The buyer list
		// itself is rebuilt on every call before the comparison.
		var sbOut = new StringBuilder().Append(transferTax);
		var balOut = new List<TradeItem>(bal.Count);
		foreach (var b in bal)
		{
			sbOut.Append('|').Append(b.SourceIndex).Append(':').Append(b.Name);
			balOut.Add(new TradeItem(b.SourceIndex, b.Name));
		}
		var vtKey = sbOut.ToString();
		if (vtKey == buyerKey) return;
		buyerKey = vtKey;
		var pst = new TradeOffer(balOut, transferTax);
		ClassicWindowHost.WithWindow<VillaTradeEvent>("villatrade", j => j.ApplySnapshot(pst));
	}

	/// <summary>
	/// Unlike the others, this window is not gated on IsFlagSet. It updates when the visit state
	/// flips, or while a visit is active and layoutVersion has moved.
	/// </summary>
	private void SyncOutskirts()
	{
		if (isVisitActive == wasVisitActive)
		{
			if (!isVisitActive || layoutVersion == lastLayoutVersion)
			{
				return;
			}
		}
		wasVisitActive = isVisitActive;
		if (!isVisitActive)
		{
			ClassicWindowHost.CloseWindow("outskirts");
			return;
		}
		// Recording the layout version here stops the same layout from being sent again on the
		// next call.
		lastLayoutVersion = layoutVersion;
		var transItems = new List<TextPainter>(bubbles.Count);
		foreach (OutskirtsRow t in bubbles)
		{
			transItems.Add(new TextPainter(t.No, FormatWithNote(t.Name, t.Owner)));
		}
		// ShowWindow runs before every apply, whether the visit has just started or only the
		// layout changed.
		ClassicWindowHost.ShowWindow("outskirts", () => new OutskirtsEvent());
		ClassicWindowHost.WithWindow<OutskirtsEvent>("outskirts", j => j.ApplySnapshot(transItems));
	}

	/// <summary>
	/// Drives the "joymon" window through joyMonWindowToggle. When TryRun returns true, the key and
	/// sprite id are reset so both the snapshot and the image are sent again.
	/// </summary>
	private void SyncJoyMon()
	{
		if (joyMonWindowToggle.TryRun(isMainOpen, () => new LabPanel()))
		{
			joyMonKey = "";
			// -1 stands for no sprite sent yet, so any real petSpriteId differs from it.
			joyMonSpriteId = -1;
		}
		if (!isMainOpen || !ClassicWindowHost.IsFlagSet("joymon")) return;

		// The key flattens every shown pet field, inventory revision, selection and equipped ids.
		// petTimer enters as whole minutes (petTimer / 60), so the timer alone resends at most
		// once a minute.
		var sbKey = new StringBuilder().Append(nickname2).Append('|').Append(petLevel).Append('|').Append(petSpriteId).Append('|').Append(password).Append('|').Append(fullness).Append(',').Append(fatigue).Append(',').Append(happiness).Append(',').Append(health).Append('|').Append(petIntel).Append(',').Append(petStrength).Append(',').Append(petAgility).Append(',').Append(petSense).Append(',').Append(petCharm).Append('|').Append(hpCurrent2).Append('/').Append(hpMax2).Append('|').Append(petExp).Append(',').Append(petExpMax).Append(',').Append(petCocoonProgress).Append('|').Append(isEgg ? 1 : 0).Append(petSick ? 1 : 0).Append(petSleeping ? 1 : 0).Append(isFollowing ? 1 : 0).Append(isAdult ? 1 : 0).Append(isBusy2 ? 1 : 0).Append(isOwned ? 1 : 0).Append('|').Append(petHatchSecondsLeft).Append('|').Append(petTimer / 60).Append('|').Append(serverName).Append('|').Append(lastMessage).Append('|').Append(inventory.Revision).Append('|').Append(selectedId2).Append('|').Append(string.Join(",", equippedIds));
		foreach (KeyValuePair<int, Item> keyValuePair in bagItems)
		{
			// Each bag slot adds "slot:id:quantity", so moving, swapping or stacking items changes
			// the key.
			sbKey.Append('|').Append(keyValuePair.Key).Append(':').Append(keyValuePair.Value.Id).Append(':').Append(keyValuePair.Value.Quantity);
		}
		string key = sbKey.ToString();
		if (key != joyMonKey)
		{
			joyMonKey = key;
			var curSnap = BuildCharacterView();
			ClassicWindowHost.WithWindow<LabPanel>("joymon", j => j.ApplySnapshot(curSnap));
		}
		// The preview image is tracked apart from the key and rendered again only when the sprite
		// id changes.
		if (joyMonSpriteId != petSpriteId)
		{
			joyMonSpriteId = petSpriteId;
			// The sprite id is copied into a local for the render callback.
			int rank_ = petSpriteId;
			var petImage = RenderPreviewSnapshot((Rectangle rect) => DrawItemPreview(rect, rank_, 0));
			ClassicWindowHost.WithWindow<LabPanel>("joymon", j => j.SetImage(petImage));
		}
	}

	/// <summary>
	/// Shows or closes the "labs" window and sends visible feature options when their state
	/// changes.
	/// </summary>
	private void SyncLabs()
	{
		if (isTracking != wasLabsOpen)
		{
			wasLabsOpen = isTracking;
			if (isTracking)
			{
				labsKey = "";
				ClassicWindowHost.ShowWindow("labs", () => new SettingsPanel());
			}
			else
			{
				ClassicWindowHost.CloseWindow("labs");
			}
		}
		if (!isTracking || !ClassicWindowHost.IsFlagSet("labs"))
		{
			return;
		}
		var llist = new List<LabRow>();
		var sbKey = new StringBuilder().Append(currentLanguage);
		foreach (LabItem labsEntry in GetVisibleFeatureOptions())
		{
			bool done = IsFeatureChanged(labsEntry);
			// Only sliders read a stored value; other options use 0.
			int cur = (labsEntry.IsSlider ? GetFeatureValue(labsEntry.Key) : 0);
			llist.Add(new LabRow(labsEntry.Key, Localize(labsEntry.Label), Localize(labsEntry.Description), done, labsEntry.IsSlider, labsEntry.Min, labsEntry.Max, cur));
			// Each option adds its key, a 1 or 0 for changed, and its value. Because the language
			// leads the key, a language switch resends the localized labels.
			sbKey.Append('|').Append(labsEntry.Key).Append(done ? '1' : '0').Append(':').Append(cur);
		}
		string key = sbKey.ToString();
		if (key == labsKey)
		{
			return;
		}
		labsKey = key;
		var pst = new LabsSnapshot(llist);
		ClassicWindowHost.WithWindow<SettingsPanel>("labs", j => j.LoadSettings(pst));
	}

	/// <summary>
	/// Runs one sync pass in a fixed order. The Update windows come first, the Sync methods follow,
	/// and SyncInputCapture runs after the others so it sees the windows already shown or closed in
	/// this pass.
	/// </summary>
	private void SyncAll()
	{
		UpdateTradeWindow();
		UpdateShopWindow();
		UpdateStallWindow();
		UpdateCraftWindow();
		UpdateRefineWindow();
		UpdateRecolorWindow();
		UpdateJobNpcWindow();
		UpdateStorageWindow();
		UpdateResellWindow();
		UpdateCashShopWindow();
		UpdateAwardWindow();
		UpdateProfileWindow();
		UpdateRequestWindow();
		UpdateReportWindow();
		UpdateMemoWindow();
		UpdateBlockWindow();
		UpdateHideWordsWindow();
		UpdateFamilyWindow();
		SyncClubState();
		SyncApartmentState();
		SyncLanguageState();
		SyncLogoutState();
		SyncPlaceConfirmState();
		SyncMapItemMenu();
		SyncMiniGameState();
		SyncVillaTrade();
		SyncOutskirts();
		SyncJoyMon();
		SyncInputCapture();
		SyncLabs();
		SyncHudWindows();
	}

	/// <summary>
	/// Clears the remembered open flags, so on the next pass any panel still flagged open is shown
	/// again as if newly opened.
	/// </summary>
	private void ResetState2()
	{
		tradeWindowOpen = (shopWindowOpen = (stallManageWindowOpen = (craftWindowOpen = (recolorWindowOpen = (wasStorageOpen = (wasResellOpen = false))))));
		wasCashShopOpen = (wasAwardOpen = (wasRequestOpen = (reportWindowOpen = (memoWindowOpen = false))));
		miniGameShown = (miniGameSent = false);
		ranking = null;
		profileWindowOpen = (wasClubOpen = (wasClubManagerOpen = (wasApartmentMenuOpen = (wasLanguageOpen = (wasLogoutRequested = (wasPlaceConfirmOpen = false))))));
		requestWindowId = 0L;
		wasBuyerPickerOpen = false;
		wasVisitActive = false;
		wasLabsOpen = false;
		labsKey = "";
		lastSelectedIndex = -1;
		lastSelectionKey = "";
		// Clearing sentIconKeys makes profile award icons render and send again.
		sentIconKeys.Clear();
		lastTradeKey = "";
		pendingNames.Clear();
	}

	internal static string BuildItemKey(Item hit)
	{
		// Items that share file name, charge flag and number share one icon key. For example,
		// FileName "a", HasCharge true and Number 3 give "a|1|3".
		return $"{hit.FileName}|{(hit.HasCharge ? 1 : 0)}|{hit.Number}";
	}

	/// <summary>
	/// Looks up primaryKey first and fallbackKey second, returning the key that matched or "" when
	/// there is no texture cache or neither key is found.
	/// </summary>
	private string ResolveIconKey(string primaryKey, string fallbackKey, HashSet<string> knownKeys, Dictionary<string, ImageSource> newIcons)
	{
		if (textureCache2 == null)
		{
			return "";
		}
		var b = textureCache2.GetTexture(primaryKey);
		string result = primaryKey;
		if ((object)b == null)
		{
			b = textureCache2.GetTexture(fallbackKey);
			result = fallbackKey;
		}
		if ((object)b == null)
		{
			return "";
		}
		// An icon is rendered only the first time its key enters knownKeys, so newIcons holds just
		// the icons this batch adds.
		if (knownKeys.Add(result))
		{
			newIcons[result] = RenderAwardIcon(b);
		}
		return result;
	}

	internal InventoryItem BuildItemView(Item hit, HashSet<string> knownKeys, Dictionary<string, ImageSource> newIcons)
	{
		string text = BuildItemKey(hit);
		// knownKeys outlives the call, so an icon is rendered once per key and the receiving
		// window must keep the icons it already has.
		if (knownKeys.Add(text))
		{
			newIcons[text] = RenderItemIcon(hit);
		}
		return new InventoryItem(hit.Id, hit.Slot, hit.Quantity, hit.Name, BuildItemTooltip(hit), text, hit.Tint, IsWornOutfit(hit), hit.DefId, hit.MaxStack, hit.Locked);
	}

	internal InventorySnapshot BuildItemBag(HashSet<string> knownKeys)
	{
		List<InventoryItem> list = new List<InventoryItem>(inventory.Count);
		Dictionary<string, ImageSource> dictionary = new Dictionary<string, ImageSource>();
		foreach (Item item in inventory.Items)
		{
			list.Add(BuildItemView(item, knownKeys, dictionary));
		}
		// Capacity is clamped to 1..60, and the expand cost is 0 when the inventory cannot be
		// expanded.
		return new InventorySnapshot(Math.Clamp(inventory.Cap, 1, 60), list, dictionary, CanExpandInventory() ? inventory.CapCost : 0L);
	}

	/// <summary>
	/// Forwards the id only while IsOnline() is true.
	/// </summary>
	internal void NotifyHostOfId(long id)
	{
		if (IsOnline())
		{
			gameSession.NotifyHostOfId(id);
		}
	}

	// Sheet frames go to the window under "sheet:index" keys, as in BuildInventoryView.
	private void AddSheetIcon(string sheet, int index, Dictionary<string, ImageSource> icons)
	{
		icons[$"{sheet}:{index}"] = LoadSpriteImage(sheet, index);
	}

	private JobSnapshot BuildRoomData()
	{
		var characters = new List<JobRow>(jobs.Count);
		var ca = new Dictionary<string, ImageSource>();
		foreach (JobEntry ch in jobs)
		{
			characters.Add(new JobRow(ch.strength, ch.description, ch.agility, ch.intellect, ch.stamina, ch.level));
			// Picks the c0007 frame as strength - 1 + (stamina clamped to 1..4 - 1) * 7. For
			// example, strength 3 and stamina 2 give 2 + 7 = 9.
			AddSheetIcon("c0007", ch.strength - 1 + (Math.Min(Math.Max(ch.stamina, 1), 4) - 1) * 7, ca);
			// Each job adds two j0022 frames, strength * 2 + 8 and + 9; strength 3 gives 14 and
			// 15. Jobs that share a frame overwrite the same dictionary key.
			AddSheetIcon("j0022", ch.strength * 2 + 8, ca);
			AddSheetIcon("j0022", ch.strength * 2 + 9, ca);
		}
		// Frames 24 and 25 are added once, whatever the job list holds.
		AddSheetIcon("j0022", 24, ca);
		AddSheetIcon("j0022", 25, ca);
		return new JobSnapshot(currentJobId, hasJobList, hasStall, characters, ca, BuildUnlockedList());
	}

	/// <summary>
	/// Builds minimap markers: 1 for a friend, 2 for a favourite and 3 for an avatar with
	/// Generation 5, plus the player's own position.
	/// </summary>
	private MinimapData BuildMinimap()
	{
		var markers = new List<(System.Drawing.PointF, int, string)>();
		var friends = new HashSet<string>(StringComparer.Ordinal);
		var favorites = new HashSet<string>(StringComparer.Ordinal);
		foreach (FriendEntry friend in renderer.Friends)
		{
			friends.Add(friend.Name);
			if (friend.Favorite)
			{
				favorites.Add(friend.Name);
			}
		}
		var claimed = new HashSet<string>(StringComparer.Ordinal);
		foreach (var flash in flashes)
		{
			string name = flash.Item1;
			int tx = flash.Item2;
			int ty = flash.Item3;
			bool favorite = flash.Item4;
			// Flash entries skip empty names, the player's own nickname and any name already
			// claimed.
			if (name.Length == 0) continue;
			if (name == nickname) continue;
			if (!claimed.Add(name)) continue;
			// Flash entries convert with TileCoordToScreen, while avatars below convert with
			// TileToWorld.
			Vector2 position = TileCoordToScreen(tx, ty);
			markers.Add((new System.Drawing.PointF(position.X, position.Y), favorite ? 2 : 1, name));
		}
		foreach (AtlasEntryInfo avatar in avatarById.Values)
		{
			if (avatar.Name.Length == 0) continue;
			Vector2 position = TileToWorld(avatar.Motion.WorldPosition.X, avatar.Motion.WorldPosition.Y);
			// Generation 5 avatars are added before the friend and claimed checks, so they appear
			// even when not friends or already marked.
			if (avatar.Generation == 5)
			{
				markers.Add((new System.Drawing.PointF(position.X, position.Y), 3, avatar.Name));
				continue;
			}
			// Other avatars need a positive SourceIndex, a name in the friends list, and a name
			// not yet claimed by a flash entry.
			if (avatar.SourceIndex <= 0) continue;
			if (!friends.Contains(avatar.Name)) continue;
			if (!claimed.Add(avatar.Name)) continue;
			markers.Add((new System.Drawing.PointF(position.X, position.Y), favorites.Contains(avatar.Name) ? 2 : 1, avatar.Name));
		}
		Vector2 playerPosition = TileToWorld(walker.WorldPosition.X, walker.WorldPosition.Y);
		return new MinimapData(new System.Drawing.PointF(playerPosition.X, playerPosition.Y), markers);
	}

	private PlayerProfile BuildPlayerProfile(out string shotText)
	{
		// With a grade name the text is that name plus its step, floored at 1; otherwise it is
		// "Lv." followed by gradeLevel.
		string text = ((gradeName.Length > 0) ? FormatLocalized("{0} {1}단계", new object[2]
		{
			Localize(gradeName),
			Math.Max(1, gradeStep)
		}) : $"Lv.{gradeLevel}");
		// With no current family a localized placeholder is shown. If the family's Name is the
		// player's own nickname, its Description is shown; otherwise its Name.
		string text2 = ((currentFamily == null) ? Localize("미혼") : ((currentFamily.Name == nickname) ? currentFamily.Description : currentFamily.Name));
		if (currentFamily?.isActive ?? false)
		{
			text2 += Localize(" (가족방)");
		}
		string text3 = (((currentFamily?.Tags.Count ?? 0) > 0) ? string.Join(", ", currentFamily.Tags) : Localize("없음"));
		string text4 = ((originFamily == null) ? Localize("없음") : (originFamily.Name + " ♥ " + originFamily.Description));
		if (originFamily?.isActive ?? false)
		{
			text4 += Localize(" (가족방)");
		}
		// The texture queue is processed before award icons are resolved, so newly loaded textures
		// can be found.
		textureCache2?.ProcessQueue();
		var avts = new List<AwardItem>(awardEntries.Count);
		var at = new Dictionary<string, ImageSource>();
		var sh = new StringBuilder();
		foreach (AwardEntry av in awardEntries)
		{
			// The award label is tried as the icon key first and the tooltip second. sentIconKeys
			// keeps an icon from being rendered again across calls.
			string icon = ResolveIconKey(av.label, av.tooltip, sentIconKeys, at);
			avts.Add(new AwardItem(av.label, av.tooltip, av.iconPath, av.group, av.width, av.height, av.isVisible, av.isEnabled));
			sh.Append(av.tooltip).Append(av.isEnabled ? 'h' : 'v').Append(av.width).Append(':').Append(icon).Append('/');
		}
		// When avoidOverlap is false, grade, experience, health and both balances show "-".
		var res = new PlayerProfile
		(
			nickname,
			avoidOverlap ? text : "-",
			avoidOverlap ? $"{expCurrent:#,##0} / {expMax:#,##0}" : "-",
			avoidOverlap ? $"{hpCurrent:#,##0} / {hpMax:#,##0}" : "-",
			GetHouseLabel(),
			avoidOverlap ? $"{Balance:#,##0} BN" : "-",
			avoidOverlap ? $"{diamondBalance:#,##0}" : "-",
			text2,
			text3,
			text4,
			currentFamily?.isActive ?? false,
			originFamily?.isActive ?? false,
			avts,
			at
		);
		// shotText joins every displayed field and the award signature, so the caller can compare
		// it to spot a changed profile.
		shotText = string.Concat(res.Name, res.Grade, res.Experience, res.Health, res.Home, res.Birthplace, res.Cash, res.Spouse, res.Kids, res.Parents, res.IsCurrentRoom ? "1" : "0", res.IsOriginalRoom ? "1" : "0", sh.ToString());
		return res;
	}

	private InventorySnapshot BuildCurrentItemBag()
	{
		// Uses bagIconKeys, an icon-key set separate from the one the profile uses.
		return BuildItemBag(bagIconKeys);
	}

	private List<QuestEntry> BuildQuestList()
	{
		List<QuestEntry> list = new List<QuestEntry>(conversations.Messages.Count);
		foreach (ChatMessage item in conversations.Messages)
		{
			list.Add(new QuestEntry(item.Id, item.PeerNumber, item.PeerName, item.Body, item.Created, item.IsRead, item.IsMine));
		}
		return list;
	}

	internal void SetPlayerFlag(long id, bool value)
	{
		gameSession?.SetPlayerFlag(id, value);
	}

	internal void NotifyHostRemoved(long id)
	{
		gameSession?.NotifyHostRemoved(id);
	}

	internal void NotifyHostDetached(long id)
	{
		gameSession?.NotifyHostDetached(id);
	}

	internal void NotifyHostEnded(long id)
	{
		gameSession?.NotifyHostEnded(id);
	}

	internal void SubmitWithMessage(long id, string text)
	{
		SelectPeer(id, text, true);
	}

	/// <summary>
	/// An empty text or a zero target calls completed with false and sends nothing. Otherwise the
	/// send runs through SendMail and its result goes to completed.
	/// </summary>
	internal void StartLongStringRequest(long targetId, string label, string text, Action<bool> completed = null)
	{
		if (targetId == 0L || text.Length == 0)
		{
			completed?.Invoke(false);
			return;
		}
		SendMail(token => gameSession?.SendPeerMessage(token, targetId, text), ok => completed?.Invoke(ok));
	}

	internal void StartIntStringRequest(int targetId, string text, Action<bool> completed = null)
	{
		if (targetId == 0 || text.Length == 0)
		{
			completed?.Invoke(false);
			return;
		}
		SendMail(token => gameSession?.SendGroupMessage(token, targetId, text), ok => completed?.Invoke(ok));
	}

	internal void ShowMessage(string targetName, string text, Action<bool> completed = null)
	{
		if (targetName.Length == 0 || text.Length == 0)
		{
			completed?.Invoke(false);
			return;
		}
		SendMail(token => gameSession?.SendNamedMessage(token, targetName, text), ok => completed?.Invoke(ok));
	}

	/// <summary>
	/// Marks every unread incoming message from the peer as read and tells the session about each
	/// one. mailCount goes down once per message but never below 0.
	/// </summary>
	internal void CompleteQuestById(long peerNumber)
	{
		bool flag = false;
		foreach (ChatMessage item in conversations.Messages)
		{
			if (item.PeerNumber == peerNumber && !item.IsRead && !item.IsMine)
			{
				item.IsRead = true;
				if (mailCount > 0)
				{
					mailCount--;
				}
				gameSession?.MarkMessageRead(item.Id);
				flag = true;
			}
		}
		if (flag)
		{
			// The cached unread index is reset only when at least one message changed.
			cachedUnreadIndex = -1;
		}
	}

	internal void RemoveById(long id)
	{
		DeleteConversation(id);
	}

	internal void NotifyHostClosed(long id)
	{
		gameSession?.NotifyHostClosed(id);
	}

	/// <summary>
	/// Checks modes in priority order: filtered storage (when "rcStorage" is enabled), then
	/// crafting, refining and running. 0 means none.
	/// </summary>
	private int GetCurrentViewMode()
	{
		if (isFilterActive && IsFeatureEnabled("rcStorage"))
		{
			return 4;
		}
		if (craftingOpen)
		{
			return 1;
		}
		if (refineMode)
		{
			return 2;
		}
		if (isRunning)
		{
			return 3;
		}
		return 0;
	}

	internal void HandleViewAction(long id)
	{
		// Mode 0 matches no case, so the action is ignored.
		switch (GetCurrentViewMode())
		{
		case 1:
			AddMaterial(id);
			break;
		case 2:
			SelectItem(id, true);
			break;
		case 3:
			TryJoinGroup(id);
			break;
		case 4:
			StoreItemInWarehouse(id, -1);
			break;
		}
	}

	internal void SendInventoryMove(long id, int x, int y)
	{
		gameSession?.SendInventoryMove(id, "inventory", x, y);
	}

	/// <summary>
	/// Records which inventory item is held and where. A point that cannot be converted to window
	/// coordinates drops the held item.
	/// </summary>
	internal void SelectItemAt(long id, int x, int y)
	{
		if (!ToWindowPoint(x, y, out var wx, out var wy))
		{
			homeSlot = null;
			return;
		}
		// The lookup runs only when the id differs from the held item. homeSlot stays null if no
		// inventory item has that id.
		if (homeSlot == null || homeSlot.Id != id)
		{
			homeSlot = null;
			foreach (Item item in inventory.Items)
			{
				if (item.Id == id)
				{
					homeSlot = item;
					break;
				}
			}
		}
		heldPoint = new Vector2((float)wx, (float)wy);
		// Stores the current elapsedTime as the moment of selection.
		zoom = elapsedTime;
	}

	internal void ClearSelectedItem()
	{
		homeSlot = null;
	}

	internal void TryPlaceItem(long id, int x, int y)
	{
		// The attempt is logged with its coordinates either way, but placement runs only when the
		// conversion succeeded.
		bool flag = ToWindowPoint(x, y, out var wx, out var wy);
		ClassicWindowHost.WriteLog($"게임 수신 id={id} screen=({x},{y}) client=({wx},{wy}) bounds={base.Window.ClientBounds} worldReady={isReady} walk={walker != null}");
		if (flag)
		{
			PlaceItemAt(id, wx, wy);
		}
	}

	// A 32-unit item cell takes an item when its centre is on an open cell of the walk grid.
	private bool CanPlaceAt(int x, int y) => map != null && !map.IsBlockedAt(x * 32 + 16f, y * 32 + 16f);

	internal void PlaceItemAt(long id, int x, int y)
	{
		// Nothing is placed until the world is ready and a walker exists.
		if (!isReady || walker == null)
		{
			return;
		}
		Item val = null;
		foreach (Item item in inventory.Items)
		{
			if (item.Id == id)
			{
				val = item;
				break;
			}
		}
		if (val == null)
		{
			ClassicWindowHost.WriteLog($"아이템 없음 id={id}");
			return;
		}
		// Worn outfit items are refused with the same notice as a blocked cell.
		if (IsWornOutfit(val))
		{
			ShowNotification(Localize("그 위치에는 놓을 수 없습니다."), null);
			return;
		}
		Vector2 screen = new Vector2(x, y);
		if (!IsPointInPlayArea(screen))
		{
			return;
		}
		Vector2 vector = uiScaler.ScreenToWorld(screen, ActiveViewport(), GetCameraMatrix());
		// The world position is divided into 32-unit cells; world (100, 70) gives cell (3, 2), and
		// CanPlaceAt then tests that cell's centre (112, 80).
		int num = (int)(vector.X / 32f);
		int num2 = (int)(vector.Y / 32f);
		ClassicWindowHost.WriteLog($"셀 계산 world=({vector.X:0},{vector.Y:0}) cell=({num},{num2}) inWorld={IsPointInPlayArea(screen)} canPlace={CanPlaceAt(num, num2)} occupied={IsTileOccupied(num, num2, null)}");
		// A cell must be open on the walk grid and not occupied before TryBeginPlacement runs.
		if (!CanPlaceAt(num, num2) || IsTileOccupied(num, num2, null))
		{
			ShowNotification(Localize("그 위치에는 놓을 수 없습니다."), null);
			return;
		}
		TryBeginPlacement(val, num, num2);
	}

	internal void RefreshLayout()
	{
		BeginPurchaseFlow();
	}

	internal void RefreshOverlay()
	{
		OpenShop();
	}

	internal void SetHostEnabled(bool enabled)
	{
		gameSession?.SetHostEnabled(enabled);
	}

	internal void GetMaxLayer(List<(string Name, bool Sealed)> items)
	{
		gameSession?.UpdateSealedItems(items);
	}

	internal void SubmitText(string text)
	{
		// The effect for the text plays even when there is no session to send it to.
		gameSession?.SubmitText(text);
		PlayEffectForCode(text);
	}
}
