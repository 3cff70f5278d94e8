using Apartments.Models;
using App.Panels;
using Controls;
using Views;
using Xunit;

namespace Tests.Game;

// Job 41: each classic window MainGame opens, created as CreateWindow/ShowWindow do, shown and painted on the AppKit
// stand-in, clicked through it; the window's queued action reaches Canvas.MainGame through DrainUiQueue.
[Collection("Game")]
public class ClassicWindowTests
{
	// The windows MainGame opens through ShowWindow / TryRun (the nine HUD keys come from its own CreateWindow).
	static readonly Dictionary<string, Func<ClassicWindow>> Made = new()
	{
		["shop"] = () => new PickerPanel(), ["craft"] = () => new CraftPanel(), ["jobnpc"] = () => new JobNpcWindow(),
		["request"] = () => new SearchButtonPanel(), ["memo"] = () => new MinigameMenu(), ["block"] = () => new BlockWindow(),
		["family"] = () => new ContactRowView(), ["club"] = () => new ClubEvent(), ["clubmgr"] = () => new ClubManagerEvent(),
		["apart"] = () => new RoomPanel(), ["lang"] = () => new LanguagePicker(), ["logout"] = () => new ButtonFactory(),
		["outskirts"] = () => new OutskirtsEvent(), ["labs"] = () => new SettingsPanel(), ["cashshop"] = () => new ConfirmPanel(),
		["resell"] = () => new InventoryPanel(), ["joymon"] = () => new LabPanel(), ["awardof"] = () => new App.Panels.AwardsPanel(),
		["profile"] = () => new ProfileWindow(), ["report"] = () => new ReportWindow(), ["storage"] = () => new StorageWindow(),
		["trade"] = () => new TradeWindow(), ["stallmanage"] = () => new StallWindow(), ["refine"] = () => new RefineWindow(),
		["villatrade"] = () => new VillaTradeEvent(), ["placeconfirm"] = () => new PlaceConfirmEvent(),
	};
	static readonly string[] Hud = { "friend", "note", "item", "myinfo", "bus", "settings", "ability", "job", "map" };
	public static IEnumerable<object[]> Keys => Hud.Concat(Made.Keys).Select(k => new object[] { k });

	// Button label to click, the game state set before, and what the game must show after.
	static readonly Dictionary<string, (string Label, Action<Harness> Arrange, Func<Harness, bool> Done)> Actions = new()
	{
		["settings"] = ("알림", h => h.Set("notificationsEnabled", false), h => h.Get<bool>("notificationsEnabled")),
		["logout"] = ("로그아웃", h => { h.Set("logoutRequested", true); h.Set("isLoggedIn", true); }, h => !h.Get<bool>("isLoggedIn")),
		["lang"] = ("English", h => { }, h => h.Get<string>("currentLanguage") == "en"),
		["outskirts"] = ("닫기", h => h.Set("isVisitActive", true), h => !h.Get<bool>("isVisitActive")),
		["cashshop"] = ("닫기", h => h.Set("hasOverlay", true), h => !h.Get<bool>("hasOverlay")),
		["memo"] = ("닫기", h => h.Set("isMemoPanelOpen", true), h => !h.Get<bool>("isMemoPanelOpen")),
		["jobnpc"] = ("닫기", h => h.Set("isJobDialogOpen", true), h => !h.Get<bool>("isJobDialogOpen")),
		["craft"] = ("닫기", h => h.Set("craftingOpen", true), h => !h.Get<bool>("craftingOpen")),
		["block"] = ("닫기", h => h.Set("chatOpen", true), h => !h.Get<bool>("chatOpen")),
		["clubmgr"] = ("#disbandButton", h => { h.Set("isClubOwner", true); h.Set("isClubManagerOpen", true); }, h => !h.Get<bool>("isClubManagerOpen")),
		["apart"] = ("닫기", h => h.Set("isApartmentMenuOpen", true), h => !h.Get<bool>("isApartmentMenuOpen")),
		["job"] = ("직업 소개소", h => { }, h => h.Get<object>("currentMode").ToString() == "UpperE"),
		["labs"] = ("닫기", h => h.Set("isTracking", true), h => !h.Get<bool>("isTracking")),
		["joymon"] = ("따라다니기", h => { SocialJobsTests.Listen(); h.Connect(); }, h => SocialJobsTests.Sent(h, "petFollow") is { } d && (bool)d["follow"]),
		["club"] = ("닫기", h => h.Set("isClubPanelOpen", true), h => !h.Get<bool>("isClubPanelOpen")),
		["shop"] = ("닫기", h => { h.Set("lobbyHeader", "x"); h.Set("shopWindowOpen", true); }, h => !h.Get<bool>("shopWindowOpen") && h.Get<string>("lobbyHeader") == ""),
		["request"] = ("수락", h => { h.Set("activePanel", new App.Region.StatRecord { Id = 5, Summary = "s" }); h.Call("UpdateRequestWindow"); ClassicWindowHost.DrainUiQueue(h.Game); }, h => h.Get<object>("activePanel") == null),
		["profile"] = ("친구 신청", h => { SocialJobsTests.Listen(); h.Connect().Set("detailOpen", true); h.Set("selectedId", 77); h.Set("playerName2", "pal"); h.Set("jobTitle", ""); h.Call("UpdateProfileWindow"); ClassicWindowHost.DrainUiQueue(h.Game); }, h => SocialJobsTests.Sent(h, "sendFriendRequest") is { } d && (int)d["player"] == 77 && !h.Get<bool>("detailOpen")),
		["report"] = ("접수", h => { SocialJobsTests.Listen(); h.Connect().Call("OpenReport", 77, "kim"); h.Call("UpdateReportWindow"); ClassicWindowHost.DrainUiQueue(h.Game); }, h => SocialJobsTests.Sent(h, "report") is { } d && (string)d["reason"] == "불쾌한 말" && !h.Get<bool>("ReportOpen")),
		["storage"] = ("닫기", h => h.Set("isFilterActive", true), h => !h.Get<bool>("isFilterActive")),
		["family"] = ("혼인신고", h => { }, h => h.Get<App.Region.LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("배우자 닉네임"))),
		["trade"] = ("취소", h => { SocialJobsTests.Listen(); h.Connect(); }, h => SocialJobsTests.Sent(h, "cancelTradeOffer") != null),
		["stallmanage"] = ("닫기", h => h.Set("isManagingStall", true), h => !h.Get<bool>("isManagingStall")),
		["refine"] = ("뒤로", h => h.Set("refineMode", true), h => !h.Get<bool>("refineMode")),
		["villatrade"] = ("취소", h => h.Set("isBuyerPickerOpen", true), h => !h.Get<bool>("isBuyerPickerOpen")),
		["placeconfirm"] = ("취소", h => h.Set("heldItem", new App.Region.Item()), h => h.Get<object>("heldItem") == null),
	};

	// Title-bar close box: the state the game's closer for the key leaves (the "닫기" actions above, and these).
	static readonly Dictionary<string, (Action<Harness> Arrange, Func<Harness, bool> Done)> CloseOnly = new()
	{
		["awardof"] = (h => { h.Set("awardsOpen", true); h.Set("ownerName", "pal"); }, h => h.Get<string>("ownerName") == "" && !h.Get<bool>("awardsOpen")),
		["resell"] = (h => h.Set("isResellOpen", true), h => !h.Get<bool>("isResellOpen")),
	};
	public static IEnumerable<object[]> Closed => Actions.Where(a => a.Value.Label == "닫기").Select(a => a.Key).Concat(CloseOnly.Keys).Select(k => new object[] { k });

	static Control2 Find(Control2 c, string text) => Find(c, k => k.Text2() == text);
	static Control2 Find(Control2 c, Func<Control2, bool> ok)
	{
		if (c.IsEffectivelyVisible() && c.Controls.Count == 0 && ok(c)) return c;
		foreach (Control2 k in c.Controls) if (Find(k, ok) is { } f) return f;
		return null;
	}
	static IEnumerable<Control2> Leaves(Control2 c) => c.Controls.Count == 0 ? new[] { c } : c.Controls.Cast<Control2>().Where(k => k.IsEffectivelyVisible()).SelectMany(Leaves);

	// A connected game with its data in; the window opened as CreateWindow (or make) does and filled by the game's own sync.
	static (Harness H, ClassicWindow Win, nint Ns) Fed(string key, Func<Harness, bool> ready, string sync = "SyncHudWindows", Func<ClassicWindow> make = null, Action<Harness> arrange = null)
	{
		SocialJobsTests.Listen();
		var h = new Harness().Connect();
		arrange?.Invoke(h);
		Assert.True(h.Pump(() => ready(h)), key);
		ClassicWindowHost.InitializeWindow();
		ClassicWindow win = null;
		ClassicWindowHost.ShowWindow(key, make ?? (() => (ClassicWindow)h.Call("CreateWindow", key)), (ClassicWindow w) => win = w);
		ClassicWindowHost.DrainUiQueue(h.Game);
		h.Call(sync);
		ClassicWindowHost.DrainUiQueue(h.Game);
		GameServer.Received.Clear();
		return (h, win, Harness.GetOn<nint>(win, "nativeWindow"));
	}
	static void Click(Harness h, nint ns, Control2 c, int x = -1, int y = -1)
	{
		var at = c.GetScreenOffset();
		AppKitStandIn.Click(ns, at.X + (x < 0 ? c.GetWidth() / 2 : x), at.Y + (y < 0 ? c.GetHeight() / 2 : y));
		ClassicWindowHost.DrainUiQueue(h.Game);
	}
	static void Shut(Harness h, string key) { ClassicWindowHost.CloseWindow(key); ClassicWindowHost.DrainUiQueue(h.Game); h.Dispose(); }

	[Theory, MemberData(nameof(Keys))]
	public void OpensPaintsAndAnswersAClick(string key)
	{
		using var h = new Harness();
		ClassicWindowHost.InitializeWindow();
		Func<ClassicWindow> make = Made.TryGetValue(key, out var m) ? m : () => (ClassicWindow)h.Call("CreateWindow", key);
		ClassicWindow win = null;
		ClassicWindowHost.ShowWindow(key, make, (ClassicWindow w) => win = w);
		ClassicWindowHost.DrainUiQueue(h.Game);
		Assert.NotNull(win);
		nint ns = Harness.GetOn<nint>(win, "nativeWindow");
		Assert.Contains(ns, AppKitStandIn.Windows());
		AppKitStandIn.Paint(ns);
		var size = AppKitStandIn.Bounds(ns).Size;
		Assert.NotEqual(0u, AppKitStandIn.Pixel(ns, size.Width / 2, size.Height / 2) >> 24);
		if (key == "settings") foreach (var c in Leaves(win)) Assert.True(c.GetScreenOffset().X + c.GetWidth() <= size.Width, $"{key}: '{c.Text2()}' ends at {c.GetScreenOffset().X + c.GetWidth()} > {size.Width}");

		string before = global::MapData.Localizer.CurrentLanguage;
		try
		{
			if (!Actions.TryGetValue(key, out var a)) { AppKitStandIn.Click(ns, size.Width / 2, size.Height / 2); ClassicWindowHost.DrainUiQueue(h.Game); return; }
			a.Arrange(h);
			var button = a.Label.StartsWith('#') ? Harness.GetOn<Control2>(win, a.Label[1..]) : Find(win, a.Label);
			Assert.NotNull(button);
			var at = button.GetScreenOffset();
			AppKitStandIn.Click(ns, at.X + button.GetWidth() / 2, at.Y + button.GetHeight() / 2);
			ClassicWindowHost.DrainUiQueue(h.Game);
			Assert.True(a.Done(h), key);
		}
		finally { global::MapData.Localizer.CurrentLanguage = before; ClassicWindowHost.CloseWindow(key); ClassicWindowHost.DrainUiQueue(h.Game); }
	}

	[Fact]
	public void ItemWindowDoubleClickUsesTheItemThroughTheSession()
	{
		SocialJobsTests.Listen();
		using var h = new Harness().Connect();
		Assert.True(h.Pump(() => Harness.GetOn<int>(h.Get<object>("inventory"), "Count") > 0));
		ClassicWindowHost.InitializeWindow();
		ClassicWindow win = null;
		ClassicWindowHost.ShowWindow("item", () => (ClassicWindow)h.Call("CreateWindow", "item"), (ClassicWindow w) => win = w);
		ClassicWindowHost.DrainUiQueue(h.Game);
		h.Call("SyncHudWindows");
		ClassicWindowHost.DrainUiQueue(h.Game);
		GameServer.Received.Clear();
		nint ns = Harness.GetOn<nint>(win, "nativeWindow");
		var at = Harness.GetOn<Control2>(win, "itemGrid").GetScreenOffset();
		AppKitStandIn.Click(ns, at.X + 21, at.Y + 21);
		AppKitStandIn.Click(ns, at.X + 21, at.Y + 21, clicks: 2);
		ClassicWindowHost.DrainUiQueue(h.Game);
		Assert.NotNull(SocialJobsTests.Sent(h, "useItem"));
		ClassicWindowHost.CloseWindow("item");
		ClassicWindowHost.DrainUiQueue(h.Game);
	}

	[Fact]
	public void FriendWindowStarMarksTheFavoriteThroughTheSession()
	{
		SocialJobsTests.Listen();
		using var h = new Harness().Connect();
		GameServer.Current.Push(h.Session.GetPlayerId(), "friends", new System.Text.Json.Nodes.JsonObject { ["list"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["no"] = 77, ["name"] = "pal", ["level"] = 1, ["fav"] = false, ["online"] = true }) }).Wait();
		Assert.True(h.Pump(() => h.Get<App.Region.FriendList>("renderer").Friends.Count == 1));
		ClassicWindowHost.InitializeWindow();
		ClassicWindow win = null;
		ClassicWindowHost.ShowWindow("friend", () => (ClassicWindow)h.Call("CreateWindow", "friend"), (ClassicWindow w) => win = w);
		ClassicWindowHost.DrainUiQueue(h.Game);
		h.Call("SyncHudWindows");
		ClassicWindowHost.DrainUiQueue(h.Game);
		var list = Harness.GetOn<Control2>(win, "_viewport");
		var row = (System.Drawing.Rectangle)Harness.CallOn(list, "GetItemRectangle", 0);
		int star = Harness.GetOn<int>(win, "StarSize"), x = row.Right - star / 2 - Harness.GetOn<int>(win, "StarMargin");
		var at = list.GetScreenOffset();
		AppKitStandIn.Click(Harness.GetOn<nint>(win, "nativeWindow"), at.X + x, at.Y + row.Y + row.Height / 2);
		ClassicWindowHost.DrainUiQueue(h.Game);
		var sent = SocialJobsTests.Sent(h, "setFriendFavorite");
		Assert.Equal(77, (long)sent["player"]);
		Assert.True((bool)sent["on"]);
		ClassicWindowHost.CloseWindow("friend");
		ClassicWindowHost.DrainUiQueue(h.Game);
	}

	[Theory, MemberData(nameof(Closed))]
	public void TitleBarCloseBoxRunsTheGamesCloser(string key)
	{
		using var h = new Harness();
		ClassicWindowHost.InitializeWindow();
		ClassicWindow win = null;
		ClassicWindowHost.ShowWindow(key, Made[key], (ClassicWindow w) => win = w);
		ClassicWindowHost.DrainUiQueue(h.Game);
		var (arrange, done) = CloseOnly.TryGetValue(key, out var c) ? c : (Actions[key].Arrange, Actions[key].Done);
		arrange(h);
		AppKitStandIn.Close(Harness.GetOn<nint>(win, "nativeWindow"));
		ClassicWindowHost.DrainUiQueue(h.Game);
		Assert.True(done(h), key);
		Assert.False(ClassicWindowHost.IsFlagSet(key));
	}

	[Fact]
	public void AbilityWindowUsesTheGamesSkillThroughTheSession()
	{
		var (h, win, ns) = Fed("ability", h => h.Get<bool>("skillsLoaded"));
		Click(h, ns, Find(win, k => k.Text2()?.StartsWith("Wave") == true));
		Assert.Equal("wave", (string)SocialJobsTests.Sent(h, "useSkill")?["skill"]);
		Shut(h, "ability");
	}

	[Fact]
	public void NoteWindowGetsTheGamesNotesAndWritesToThePickedPeer()
	{
		var note = new System.Text.Json.Nodes.JsonObject { ["id"] = 1, ["peerNo"] = 77, ["peerName"] = "pal", ["body"] = "hi", ["created"] = "", ["read"] = false, ["mine"] = false };
		var (h, win, ns) = Fed("note", h => Harness.GetOn<System.Collections.IList>(h.Get<object>("conversations"), "Messages").Count == 1,
			arrange: h => GameServer.Current.Push(h.Session.GetPlayerId(), "notes", new System.Text.Json.Nodes.JsonObject { ["list"] = new System.Text.Json.Nodes.JsonArray(note) }).Wait());
		var peers = Harness.GetOn<Control2>(win, "peerList");
		var row = (System.Drawing.Rectangle)Harness.CallOn(peers, "GetItemRectangle", 0);
		Click(h, ns, peers, row.X + 4, row.Y + row.Height / 2);
		Assert.True(Harness.GetOn<bool>(Harness.GetOn<System.Collections.IList>(h.Get<object>("conversations"), "Messages")[0], "IsRead"));
		Click(h, ns, Harness.GetOn<Control2>(win, "composeBox"));
		AppKitStandIn.Type(ns, "yo");
		Click(h, ns, Find(win, "보내기"));
		Assert.Equal(77, (long)SocialJobsTests.Sent(h, "sendPeerMessage")?["player"]);
		Shut(h, "note");
	}

	[Fact]
	public void MyInfoWindowMovesTheGamesAwardThroughTheSession()
	{
		System.Text.Json.Nodes.JsonObject Award(string code) => new() { ["id"] = code, ["code"] = code, ["title"] = code, ["desc"] = "", ["cur"] = 1, ["max"] = 1, ["done"] = true, ["hidden"] = false };
		var (h, win, ns) = Fed("myinfo", h => Harness.GetOn<System.Collections.IList>(h.Game, "awardEntries").Count == 2,
			arrange: h => GameServer.Current.Push(h.Session.GetPlayerId(), "awards", new System.Text.Json.Nodes.JsonObject { ["of"] = "", ["awards"] = new System.Text.Json.Nodes.JsonArray(Award("A"), Award("B")) }).Wait());
		var list = Harness.GetOn<Control2>(win, "_awardList");
		var row = (System.Drawing.Rectangle)Harness.CallOn(list, "GetItemRectangle", 1);
		Click(h, ns, list, row.X + 4, row.Y + row.Height / 2);
		Click(h, ns, Find(win, "위로"));
		Assert.Equal("B", (string)SocialJobsTests.Sent(h, "saveAwardOrder")?["order"]?[0]?[0]);
		Shut(h, "myinfo");
	}

	[Fact]
	public void StorageWindowTakesThePickedStoredItemOutThroughTheSession()
	{
		SocialJobsTests.Listen();
		var h = new Harness();
		h.Set("cyh", "account-token");
		h.Connect().Call("HandleChatCommand", "/창고");
		var bag = h.Get<App.Region.ItemStore>("inventory");
		Assert.True(h.Pump(() => h.Get<bool>("isFilterActive") && bag.Items.Count > 0));
		long id = bag.Items.First().Id;
		h.Call("StoreItemInWarehouse", id, 3);
		var box = h.Get<Dictionary<int, App.Region.Item>>("plotsById");
		Assert.True(h.Pump(() => box.ContainsKey(3)));
		ClassicWindowHost.InitializeWindow();
		StorageWindow win = null;
		for (int i = 0; i < 2; i++) { h.Call("UpdateStorageWindow"); ClassicWindowHost.DrainUiQueue(h.Game); }
		ClassicWindowHost.WithWindow<StorageWindow>("storage", w => win = w);
		ClassicWindowHost.DrainUiQueue(h.Game);
		nint ns = Harness.GetOn<nint>(win, "nativeWindow");
		Click(h, ns, Harness.GetOn<Control2>(win, "storageGrid"), 3 * 42 + 21, 21);
		Click(h, ns, Find(win, "꺼내기"));
		Assert.Equal(3, (int)SocialJobsTests.Sent(h, "retrieveFromWarehouse")?["slot"]);
		Assert.True(h.Pump(() => box.Count == 0 && bag.Items.Any(i => i.Id == id)));
		Shut(h, "storage");
	}

	[Fact]
	public void ResellWindowSendsThePickedItemThroughTheSession()
	{
		var (h, win, ns) = Fed("resell", h => Harness.GetOn<int>(h.Get<object>("inventory"), "Count") > 0, "UpdateResellWindow", () => new InventoryPanel(), h => h.Set("isResellOpen", true));
		Click(h, ns, Harness.GetOn<Control2>(win, "_inventoryGrid"), 21, 21);
		h.Call("UpdateResellWindow");
		ClassicWindowHost.DrainUiQueue(h.Game);
		Click(h, ns, Find(win, "등록"));
		Assert.NotNull(SocialJobsTests.Sent(h, "sendResell"));
		Shut(h, "resell");
	}

	[Fact]
	public void TradeWindowOffersTheClickedBagItemThroughTheSession()
	{
		var (h, win, ns) = Fed("trade", h => h.Get<object>("Session") != null && Harness.GetOn<int>(h.Get<object>("inventory"), "Count") > 0, "UpdateTradeWindow", () => new TradeWindow(),
			h => GameServer.Current.Push(h.Session.GetPlayerId(), "trade", new System.Text.Json.Nodes.JsonObject { ["partnerId"] = 2, ["partnerName"] = "pal" }).Wait());
		Click(h, ns, Harness.GetOn<Control2>(win, "bag"), 21, 21);
		Assert.Single(h.Get<List<long>>("OfferedIds"));
		Assert.Equal(h.Get<List<long>>("OfferedIds")[0].ToString(), (string)SocialJobsTests.Sent(h, "tradeOffer")?["ids"]);
		Shut(h, "trade");
	}
}
