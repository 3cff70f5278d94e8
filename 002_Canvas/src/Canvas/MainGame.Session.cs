using System;
using System.Text.Json;
using MapData;
using App.Region;

namespace Canvas;

// Connects gameSession and hands its incoming messages to MainGame's handlers on the game thread (PollSession, from Update).
public partial class MainGame
{
	private void Connect(string url)
	{
		// Disposing the old session before replacing it leaves only one session feeding
		// PollSession.
		gameSession?.Dispose();
		serverUrl = url;
		// When no account token is held, the stored one from LoadAccount is sent. A null birth
		// date or language goes out as empty text.
		gameSession = new GameSession(url, "token", accountToken ?? LoadAccount(), "device", GetOrCreateDeviceId(), "birth", birthDate ?? "", "lang", currentLanguage ?? "");
	}

	private void LoginAs(string url) => Connect(url);

	private bool IsConnected() => IsOnline();

	private bool br() => IsOnline() && isLoggedIn;

	private bool IsLoggedIn() => isLoggedIn;

	/// <summary>
	/// A missing key or a non-array value gives an empty sequence, so each list loop below simply
	/// adds nothing.
	/// </summary>
	private static IEnumerable<JsonElement> Arr(JsonElement d, string key) => d.TryGetProperty(key, out JsonElement a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

	// A family as the family panel reads it (name ♥ partner, children, family room, divorce date); null when absent.
	private static ChatLine ReadFamily(JsonElement d, string key)
	{
		if (!d.TryGetProperty(key, out JsonElement f) || f.ValueKind != JsonValueKind.Object) return null;
		// The panel fields carry other meanings here: Title holds the divorce date, isActive the
		// family room, and isLocked the "canCancel" flag.
		var line = new ChatLine { Name = JsonReader.GetString(f, "name"), Description = JsonReader.GetString(f, "partner"), Title = JsonReader.GetString(f, "divorceAt"), isActive = JsonReader.GetBool(f, "room"), isLocked = JsonReader.GetBool(f, "canCancel") };
		foreach (JsonElement c in Arr(f, "children")) line.Tags.Add(c.GetString());
		return line;
	}

	// The pet window (DrawPetInfoWindow) from the server's petInfo; keys are CreatureSnapshot's names.
	private void ReadPet(JsonElement d)
	{
		int ReadInt(string key) => JsonReader.GetInt(d, key); bool ReadBool(string key) => JsonReader.GetBool(d, key);
		// password holds the pet's "status" text.
		nickname2 = JsonReader.GetString(d, "name"); password = JsonReader.GetString(d, "status"); ownerName2 = JsonReader.GetString(d, "owner");
		(petLevel, petSpriteId, hpCurrent2, hpMax2, fullness, fatigue, happiness, health) = (ReadInt("level"), ReadInt("idx"), ReadInt("hp"), ReadInt("hpMax"), ReadInt("hunger"), ReadInt("fatigue"), ReadInt("happy"), ReadInt("health"));
		(petIntel, petStrength, petAgility, petSense, petCharm, petCocoonProgress, petHatchSecondsLeft) = (ReadInt("intel"), ReadInt("str"), ReadInt("agi"), ReadInt("sen"), ReadInt("cha"), ReadInt("cocoonProgress"), ReadInt("hatchLeftSec"));
		(isEgg, isFollowing, isAdult, isBusy2, isOwned, isMainOpen) = (ReadBool("hatched"), ReadBool("outdoor"), ReadBool("cocoon"), ReadBool("dead"), ReadBool("mine"), true);
		ClearHover(); // an adopted egg's info takes the adoption form's place
	}

	// Another player (id > 0) or a map NPC (id < 0) on the current map, placed on its tile; a repeat replaces the old one.
	private void ReadEntity(JsonElement e)
	{
		int id = JsonReader.GetInt(e, "id");
		RemoveEntity(id);
		// OffsetX carries the level. Width, ScaleY and a fresh PaletteState are the same for every
		// arrival.
		var a = avatarById[id] = new AtlasEntryInfo { SourceIndex = id, Name = JsonReader.GetString(e, "name"), Key = JsonReader.GetString(e, "key"), Tag = JsonReader.GetString(e, "job"), OffsetX = JsonReader.GetInt(e, "level"), Generation = JsonReader.GetInt(e, "gen"), IsPinned = JsonReader.GetBool(e, "pinned"), Width = 2, ScaleY = 1f, Appearance = new PaletteState() };
		// Place sets the tile directly, while a later "move" walks there through MoveToTile.
		a.Motion.Place(JsonReader.GetInt(e, "x"), JsonReader.GetInt(e, "y"));
	}

	// An item on the current map (the billboard is kind "e", frame set 52), drawn from its kind's sprite pack; a repeat replaces it.
	// Without a pack (or before LoadContent made the scene) it is left out: there is no art to draw or hit.
	private void ReadMapItem(JsonElement e)
	{
		string kind = JsonReader.GetString(e, "kind");
		// The old copy goes before the atlas check, so a repeat of a kind with no pack still
		// removes the earlier item.
		activeScene?.RemoveItemById(JsonReader.GetLong(e, "id"));
		if (activeScene?.GetAtlas(kind) is not { } atlas) return;
		// The cast to uint is unchecked by default, so a negative "set" wraps instead of throwing.
		var item = new ItemRenderer.RenderedItem { Id = JsonReader.GetLong(e, "id"), Kind = kind, Atlas = atlas, FrameSet = (uint)JsonReader.GetInt(e, "set") };
		activeScene.SetVariant(item, JsonReader.GetInt(e, "variant"));
		item.MoveTo(JsonReader.GetInt(e, "x"), JsonReader.GetInt(e, "y"), true);
		activeScene.AddItem(item);
	}

	/// <summary>
	/// Each call first drains every queued voice frame, then every queued message. Nothing is left
	/// waiting for the next frame.
	/// </summary>
	private void PollSession()
	{
		while (gameSession != null && gameSession.TryTakeAudio(out var frame)) (MuteSource as MacInterop.VoiceSession)?.DecodeRemoteFrame(frame.Peer, frame.Packet);
		// gameSession is read again before each message, so a handler that drops or replaces the
		// session stops the loop or continues it on the new one.
		while (gameSession != null && gameSession.TryTake(out Envelope m))
		{
			JsonElement d = m.Payload;
			lastInputTime = elapsedTime; // what the server changes is drawn as input is (the idle draw skip)
			// Kinds not listed here are ignored.
			switch (m.Kind)
			{
				// isReady stays false while the session is banned or needs an update.
				case "welcome": isLoggedIn = true; isAccountLinked = m.GetFlag("linked"); isReady = !gameSession.IsBanned() && !gameSession.IsUpdateRequired(); nickname = m.GetText("name", nickname); gameSession.RequestQuests(); sentWalk = null; break; // the newcomer quests come with the login; the walk is reported again (a restarted server may give the same id)
				case "closed": ResetConnection(); break;
				case "sessionExpired": HandleSessionExpired(); break;
				case "duplicateLogin": HandleDuplicateLogin(); break;
				case "underage": HandleUnderage(); break;
				case "deleteResult": HandleDeleteResult(m.GetFlag("ok"), m.GetText("reason")); break;
				case "playerState": LoadPlayerState(d); break;
				case "mapList": LoadMapList(d); break;
				case "map": ApplyMapPayload(d); break;
				case "favorites": ApplyFavoriteList(d); break;
				case "queue": EnterQueue(m.GetText("place")); queuePosition = m.GetInt("position"); break; // position 0: not in line yet (그냥 기다릴래요)
				case "queueLeft": LeaveQueue(); queuePosition = m.GetInt("position"); break; // still in line elsewhere: the HUD banner shows the place
				// A chat line with a banned word is dropped whole, not shown masked.
				case "chat": if (!ContainsBannedWord(m.GetText("text"))) UpdateChatBubble(m.GetLong("id"), m.GetText("name"), m.GetText("text")); break;
				case "items": LoadItems(d); break;
				case "inventory": inventory.LoadItems(d); break;
				case "friends": renderer.Load(d); break;
				case "notes": conversations.Load(d); mailCount = conversations.Messages.Count(n => !n.IsRead && !n.IsMine); break; // the menu's unread badge: the notes not read yet
				case "myInfo": avoidOverlap = true; gradeName = m.GetText("grade"); gradeStep = m.GetInt("step"); gradeLevel = m.GetInt("level"); expCurrent = m.GetInt("exp"); expMax = m.GetInt("expMax"); hpCurrent = m.GetInt("hp"); hpMax = m.GetInt("hpMax"); Balance = m.GetLong("money"); diamondBalance = m.GetLong("diamonds"); break;
				case "stallOffers": ParseStallOffers(d); break;
				case "import": ShowImportDialog(m.GetText("title"), m.GetText("name")); break;
				case "jobs": LoadJobList(d); break;
				case "job": HandleJobMessage(d); break;
				// A missing chance reads as -1.
				case "materials": (progress, chanceLabel) = (m.GetDouble("chance", -1d), m.GetText("label")); break; // the picked materials' success chance (FlushPendingIds)
				case "jobState": HandleJobStateMessage(d); break;
				case "round": StartRound(m.GetInt("step"), m.GetInt("total"), m.GetInt("successes"), m.GetInt("rate"), m.GetInt("offset"), m.GetInt("amplitude")); break;
				case "serverCode": HandleServerCode(m.GetInt("code")); break;
				case "command": HandleCommandCode(m.GetText("code")); break;
				case "stalls": LoadStalls(d); break;
				case "listings": ParseListings(d); break;
				case "stallStatus": ApplyStallStatus(d); break;
				case "stall": OpenStall(d); break;
				case "stallInfo": ParseStallInfo(d); break;
				// Only the reply to the pending request counts; stale or foreign replies are
				// ignored. Success shows nothing, and failure shows the mapped error text.
				case "purchaseResult": if (m.GetLong("req") == pendingPurchaseRequest) { pendingPurchaseRequest = 0L; if (!m.GetFlag("ok")) ShowNotification(GetErrorMessage(m.GetText("code"))); } break;
				case "charge": chargeStartedAt = 0L; break;
				case "dealerQuote": pendingSaleId = m.GetLong("amount"); break;
				// Each trade starts from a fresh MatchState with no offered ids. A tradeState that
				// arrives while Session is null is ignored.
				case "trade": (Session = new MatchState()).LoadPartner(d); OfferedIds.Clear(); currentMode = InputState.UpperD; break;
				// RecordData's fields carry shop values here: createdTicks is the price,
				// updatedTicks the diamonds, expiresTicks the stock, flags the days and rank the
				// icon. Readers of listings must use this pairing.
				case "shopAdmin": inviteCode = m.GetText("shop"); roomTitle = m.GetText("name"); listings.Clear(); foreach (JsonElement e in Arr(d, "listings")) listings.Add(new RecordData { id5 = JsonReader.GetLong(e, "id"), level = JsonReader.GetInt(e, "def"), label = JsonReader.GetString(e, "name"), note = JsonReader.GetString(e, "file"), rank = JsonReader.GetInt(e, "icon"), count = JsonReader.GetInt(e, "hc"), createdTicks = JsonReader.GetLong(e, "price"), updatedTicks = JsonReader.GetLong(e, "diamonds"), expiresTicks = JsonReader.GetLong(e, "stock"), slot = JsonReader.GetInt(e, "order"), flags = JsonReader.GetInt(e, "days") }); currentMode = InputState.LowerG; break;
				case "tradeState": Session?.LoadState(d); break;
				case "tradeEnd": Session = null; break;
				case "request": activePanel = new StatRecord { Id = m.GetLong("id"), Summary = m.GetText("title"), Caption = m.GetText("text"), Weight = m.GetInt("secs") }; break;
				case "clubs": clubs.Clear(); foreach (JsonElement c in Arr(d, "list")) clubs.Add((JsonReader.GetLong(c, "id"), JsonReader.GetString(c, "name"), JsonReader.GetInt(c, "members"), JsonReader.GetBool(c, "public"), JsonReader.GetString(c, "role"))); break;
				case "popularClubs": popularClubs.Clear(); foreach (JsonElement c in Arr(d, "list")) popularClubs.Add((JsonReader.GetLong(c, "id"), JsonReader.GetString(c, "name"), JsonReader.GetInt(c, "members"))); break;
				case "clubPanel": ResetClubState(); break;
				// A missing or negative "closing" means no closure (-1). Otherwise it is made
				// absolute: closing 30 at elapsedTime 100 gives 130. isClubManager is derived only
				// after the owner and sub flags are read.
				case "clubManager": isClubManagerOpen = true; clubId = m.GetLong("id"); clubName = m.GetText("name"); isClubOwner = m.GetFlag("owner"); isSubManager = m.GetFlag("sub"); isClubPublic = m.GetFlag("public"); clubClosureTime = m.GetInt("closing", -1) < 0 ? -1f : elapsedTime + m.GetInt("closing"); subManagers.Clear(); foreach (JsonElement e in Arr(d, "subs")) subManagers.Add((JsonReader.GetLong(e, "id"), JsonReader.GetString(e, "name"))); isClubManager = isClubOwner || isSubManager; isClubActive = isClubPublic; clubTimer = clubClosureTime; break;
				case "petAdopt": StartCountdown(m.GetLong("price")); break;
				// Entries that fail to parse are skipped. A later entry with the same slot
				// overwrites an earlier one.
				case "storage": isFilterActive = true; activeFilter = m.GetText("box"); slotCount = m.GetInt("slots"); plotsById.Clear(); foreach (JsonElement e in Arr(d, "items")) if (ItemStore.ParseItem(e) is { } it) plotsById[it.Slot] = it; break;
				case "error": ShowNotification(GetErrorMessage(m.GetText("code"))); break;
				case "petInfo": ReadPet(d); break;
				case "petBag": bagCapacity = m.GetInt("bagCapacity"); selectedId2 = m.GetLong("equipItemId"); bagItems.Clear(); foreach (JsonElement e in Arr(d, "bag")) if (ItemStore.ParseItem(e) is { } it) bagItems[it.Slot] = it; equippedIds.Clear(); foreach (JsonElement e in Arr(d, "wearIds")) equippedIds.Add(e.GetInt64()); break; // the pet's bag (DrawPetBag, the joymon window): CreatureSnapshot's names
				// secsLeft becomes an absolute TickCount64 time in milliseconds: 90 seconds left
				// gives now + 90000.
				case "nameShop": hasPendingPurchase = true; (shortDays, longDays, equippedDecoration, decorationExpiresAt, isLockedByAdmin, isPurchasePending2) = (m.GetInt("shortDays"), m.GetInt("longDays"), m.GetText("equipped"), Environment.TickCount64 + m.GetLong("secsLeft") * 1000L, m.GetFlag("locked"), m.GetFlag("needAccount")); shopItems.Clear(); foreach (JsonElement e in Arr(d, "items")) shopItems.Add(new NameShopRow(JsonReader.GetString(e, "id"), JsonReader.GetString(e, "name"), JsonReader.GetString(e, "style"), JsonReader.GetString(e, "style"), JsonReader.GetInt(e, "tier"), JsonReader.GetInt(e, "price1"), JsonReader.GetInt(e, "price2"))); break;
				case "family": originFamily = ReadFamily(d, "origin"); currentFamily = ReadFamily(d, "current"); break;
				case "familyPanel": OpenFamilyPanel(); break;
				case "resellPanel": BeginSelling(); break; // the junk dealer NPC's answer
				case "cookingPanel": BeginRecording(); break; // the cook NPC's answer: the craft panel in cooking mode
				case "saleResult": ShowSaleResult(m.GetLong("amount")); break;
				case "buyers": OpenBuyerPicker(m.GetLong("tax")); break;
				// roomNumber copies ownedRoomNumber, so it must follow the tuple that sets it.
				case "apartment": isApartmentMenuOpen = true; (hasOwnedRoom, ownedRoomNumber, selectedRoomKey, isInOwnLobby) = (m.GetFlag("owned"), m.GetInt("room"), m.GetText("kind"), m.GetFlag("here")); (houseName, roomNumber) = (m.GetText("house"), ownedRoomNumber); break; // the lobby (building 2): the own room, its kind code, whether it is in this lobby
				case "quests": ApplyQuestData(d); break;
				case "awards": LoadAwardsFromJson(d); break;
				case "board": ApplyBoardState(d); break;
				case "boardResult": ApplyBoardResult(d); break;
				case "billboard": LoadBillboard(d); break;
				case "visits": ParseVisitList(d); break;
				case "profile": detailNote = m.GetText("job"); detailSubtitle = m.GetText("spouse"); detailHidden = m.GetFlag("blocked"); detailLines.Clear(); foreach (JsonElement e in Arr(d, "titles")) detailLines.Add(e.GetString()); break;
				case "memo": OnMemoLoaded(m.GetInt("player"), m.GetText("text")); break;
				case "nickname": OnNicknameChecked(m.GetFlag("ok"), m.GetText("name"), m.GetText("message")); break;
				case "nicknameRequired": OpenNicknameDialog(); break;
				case "broadcastPanel": OpenBroadcastPanel(); break;
				case "note": ShowToast(m.GetLong("id"), m.GetText("name"), m.GetText("text")); gameSession.RequestNotes(); break; // the thread and the inbox take the new note
				case "unread": ShowUnreadSummary(m.GetInt("count")); break;
				case "mailSent": CompleteSend(m.GetFlag("ok")); if (m.GetFlag("ok")) gameSession.RequestNotes(); break; // the thread shows the sent note
				case "captcha": LoadCaptchaImage(m.GetText("image"), m.GetInt("secs"), m.GetInt("length")); break;
				case "captchaResult": UpdateCaptchaState(m.GetFlag("passed"), m.GetInt("remaining")); break;
				case "image": ShowImageBubble(m.GetInt("player"), m.GetText("image"), m.GetFlag("shareable"), m.GetText("sheet"), m.GetText("spec")); break;
				case "adConsent": SetDialogFlags(m.GetFlag("prompt"), m.GetFlag("ads"), m.GetFlag("night")); break;
				case "settings": ApplyRemoteSettings(m.GetText("settings")); break;
				case "diamondsCredited": OnDiamondsCredited(m.GetLong("amount")); break;
				// The full list replaces everything, while a single "entity" adds or replaces one
				// entry.
				case "entities": ClearEntities(); foreach (JsonElement e in Arr(d, "list")) ReadEntity(e); break;
				case "entity": ReadEntity(d); break;
				case "leave": RemoveEntity(m.GetInt("id")); break;
				case "overlays": mixer.ClearOverlays(); foreach (JsonElement e in Arr(d, "list")) mixer.AddOverlay(new OverlayList.Overlay { Id = JsonReader.GetInt(e, "id"), Text = JsonReader.GetString(e, "text"), Layer = JsonReader.GetInt(e, "layer"), OffsetX = JsonReader.GetInt(e, "x"), OffsetY = JsonReader.GetInt(e, "y"), Width = JsonReader.GetInt(e, "w") }); break;
				// Without a scene the list is dropped, because ReadMapItem needs an atlas.
				case "mapItems": activeScene?.ClearItems(); foreach (JsonElement e in Arr(d, "list")) ReadMapItem(e); break;
				case "mapItem": ReadMapItem(d); break;
				case "mapItemGone": activeScene?.RemoveItemById(m.GetLong("id")); break;
				// A move for an unknown id is ignored.
				case "move": if (avatarById.TryGetValue(m.GetInt("id"), out AtlasEntryInfo mover)) mover.Motion.MoveToTile(m.GetInt("x"), m.GetInt("y"), map); break;
			}
		}
	}
}
