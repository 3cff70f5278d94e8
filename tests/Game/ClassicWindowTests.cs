using System.Text.Json.Nodes;
using Apartments.Models;
using App.Panels;
using Controls;
using Xunit;

namespace Tests.Game;

// Job 41: the classic windows. On macOS the frame loop initialises the classic host where the classic setting is on; here
// each test initialises it as that check would, and the AppKit stand-in runs the windows' own toolkit code. From there the
// game's own frames (SyncAll, DrainUiQueue) open each window from the game's state, fill it, and run what a click queued.
[Collection("Game")]
public class ClassicWindowTests
{
	// Feature windows: the game state that opens the window, the click in it, and what the game shows after.
	static readonly Dictionary<string, (Action<Harness> Open, Action<Harness, ClassicWindow> Act, Func<Harness, ClassicWindow, bool> Done)> Feature = new()
	{
		["shop"] = (h => h.Set("lobbyHeader", "가게"), Press("닫기"), Closed("shop", h => h.Get<string>("lobbyHeader") == "")),
		["trade"] = (h => { GameServer.Current.Push(h.Session.GetPlayerId(), "trade", new JsonObject { ["partnerId"] = 2, ["partnerName"] = "pal" }).Wait(); Assert.True(h.Pump(() => Harness.GetOn<int>(h.Get<object>("inventory"), "Count") > 0)); },
			(h, w) => Click(w, Harness.GetOn<Control2>(w, "bag"), 21, 21),
			(h, w) => h.Get<List<long>>("OfferedIds") is [var id] && (string)Got(h, "tradeOffer")?["ids"] == id.ToString()),
		["storage"] = (h =>
			{
				h.Call("HandleChatCommand", "/창고");
				var bag = h.Get<App.Region.ItemStore>("inventory");
				Assert.True(h.Pump(() => h.Get<bool>("isFilterActive") && bag.Items.Count > 0));
				h.Call("StoreItemInWarehouse", bag.Items.First().Id, 3);
				Assert.True(h.Pump(() => h.Get<Dictionary<int, App.Region.Item>>("plotsById").ContainsKey(3)));
			},
			(h, w) => { Click(w, Harness.GetOn<Control2>(w, "storageGrid"), 3 * 42 + 21, 21); Press("꺼내기")(h, w); },
			(h, w) => (int?)Got(h, "retrieveFromWarehouse")?["slot"] == 3 && h.Get<Dictionary<int, App.Region.Item>>("plotsById").Count == 0),
		["club"] = (On("isClubPanelOpen"), Press("닫기"), Closed("club", Off("isClubPanelOpen"))),
		["craft"] = (On("craftingOpen"), Press("닫기"), Closed("craft", Off("craftingOpen"))),
		["jobnpc"] = (On("isJobDialogOpen"), Press("닫기"), Closed("jobnpc", Off("isJobDialogOpen"))),
		["request"] = (h => h.Set("activePanel", new App.Region.StatRecord { Id = 5, Summary = "s", Weight = 30 }), Press("수락"), Closed("request", h => h.Get<object>("activePanel") == null)),
		["memo"] = (On("isMemoPanelOpen"), Press("닫기"), Closed("memo", Off("isMemoPanelOpen"))),
		["block"] = (On("chatOpen"), Press("닫기"), Closed("block", Off("chatOpen"))),
		["family"] = (On("isFamilyOpen"), Press("혼인신고"), (h, w) => h.Get<App.Region.LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("배우자 닉네임"))),
		["clubmgr"] = (h => { h.Set("isClubOwner", true); h.Set("isClubManagerOpen", true); }, (h, w) => Click(w, Filled(h, () => Harness.GetOn<Control2>(w, "disbandButton") is { } b && b.IsEffectivelyVisible() ? b : null)),
			Closed("clubmgr", Off("isClubManagerOpen"))),
		["apart"] = (On("isApartmentMenuOpen"), Press("닫기"), Closed("apart", Off("isApartmentMenuOpen"))),
		["lang"] = (On("isPanelOpen3"), Press("English"), (h, w) => h.Get<string>("currentLanguage") == "en"),
		["logout"] = (On("logoutRequested"), Press("로그아웃"), (h, w) => !h.Get<bool>("isLoggedIn")),
		["outskirts"] = (On("isVisitActive"), Press("닫기"), Closed("outskirts", Off("isVisitActive"))),
		["labs"] = (On("isTracking"), Press("닫기"), Closed("labs", Off("isTracking"))),
		["cashshop"] = (h => h.Call("BeginPurchaseFlow"), Press("닫기"), Closed("cashshop", Off("hasOverlay"))),
		["resell"] = (h => { Assert.True(h.Pump(() => Harness.GetOn<int>(h.Get<object>("inventory"), "Count") > 0)); h.Set("isResellOpen", true); },
			(h, w) => { Click(w, Harness.GetOn<Control2>(w, "_inventoryGrid"), 21, 21); Assert.True(h.Pump(() => h.Get<List<long>>("resellItems").Count == 1, frames: true)); Frames(h); Press("등록")(h, w); },
			(h, w) => Got(h, "sendResell") != null),
		["joymon"] = (h =>
			{
				// The pet form's adoption, as its 분양받기 button sends it; the reply opens the pet window.
				h.Call("HandleChatCommand", "/펫");
				Assert.True(h.Pump(() => h.Get<bool>("isWardrobeOpen")));
				h.Session.AdoptPet(h.Get<int>("chosenSpecies"), "Kiyu");
				Assert.True(h.Pump(() => h.Get<bool>("isMainOpen") && h.Get<bool>("isOwned")));
			}, Press("따라다니기"), (h, w) => Got(h, "petFollow") is { } d && (bool)d["follow"]),
		["awardof"] = (h => { h.Set("awardsOpen", true); h.Set("ownerName", "pal"); }, (h, w) => AppKitStandIn.Close(Ns(w)), Closed("awardof", h => h.Get<string>("ownerName") == "" && !h.Get<bool>("awardsOpen"))),
		["profile"] = (h => { h.Set("selectedId", 77); h.Set("playerName2", "pal"); h.Set("jobTitle", ""); h.Set("detailOpen", true); }, Press("친구 신청"),
			Closed("profile", h => Got(h, "sendFriendRequest") is { } d && (int)d["player"] == 77 && !h.Get<bool>("detailOpen"))),
		["report"] = (h => h.Call("OpenReport", 77, "kim"), Press("접수"), Closed("report", h => Got(h, "report") is { } d && (string)d["reason"] == "불쾌한 말" && !h.Get<bool>("ReportOpen"))),
		["stallmanage"] = (On("isManagingStall"), Press("닫기"), Closed("stallmanage", Off("isManagingStall"))),
		["refine"] = (On("refineMode"), Press("뒤로"), Closed("refine", Off("refineMode"))),
		["villatrade"] = (On("isBuyerPickerOpen"), Press("취소"), Closed("villatrade", Off("isBuyerPickerOpen"))),
		["placeconfirm"] = (h => h.Set("heldItem", new App.Region.Item()), Press("취소"), Closed("placeconfirm", h => h.Get<object>("heldItem") == null)),
	};
	public static IEnumerable<object[]> Features => Feature.Keys.Select(k => new object[] { k });

	// HUD windows, shown as OpenPanel shows them on macOS (CreateWindow): the game's data set first, the click, what the game shows after.
	static readonly Dictionary<string, (Action<Harness> Arrange, Action<Harness, ClassicWindow> Act, Func<Harness, ClassicWindow, bool> Done)> Hud = new()
	{
		["friend"] = (h =>
			{
				var pal = new JsonObject { ["no"] = 77, ["name"] = "pal", ["level"] = 1, ["fav"] = false, ["online"] = true };
				GameServer.Current.Push(h.Session.GetPlayerId(), "friends", new JsonObject { ["list"] = new JsonArray(pal) }).Wait();
				Assert.True(h.Pump(() => h.Get<App.Region.FriendList>("renderer").Friends.Count == 1));
			},
			(h, w) =>
			{
				// The star of the game's one friend (the list holds what the game holds).
				var list = Filled(h, () => Rows(Harness.GetOn<Control2>(w, "_viewport")) == 1 ? Harness.GetOn<Control2>(w, "_viewport") : null);
				var row = (System.Drawing.Rectangle)Harness.CallOn(list, "GetItemRectangle", 0);
				Click(w, list, row.Right - Harness.GetOn<int>(w, "StarSize") / 2 - Harness.GetOn<int>(w, "StarMargin"), row.Y + row.Height / 2);
			},
			(h, w) => Got(h, "setFriendFavorite") is { } d && (long)d["player"] == 77 && (bool)d["on"]),
		["note"] = (h =>
			{
				var note = new JsonObject { ["id"] = 1, ["peerNo"] = 77, ["peerName"] = "pal", ["body"] = "hi", ["created"] = "", ["read"] = false, ["mine"] = false };
				GameServer.Current.Push(h.Session.GetPlayerId(), "notes", new JsonObject { ["list"] = new JsonArray(note) }).Wait();
				Assert.True(h.Pump(() => Harness.GetOn<System.Collections.IList>(h.Get<object>("conversations"), "Messages").Count == 1));
			},
			(h, w) =>
			{
				var peers = Filled(h, () => Rows(Harness.GetOn<Control2>(w, "peerList")) == 1 ? Harness.GetOn<Control2>(w, "peerList") : null);
				var row = (System.Drawing.Rectangle)Harness.CallOn(peers, "GetItemRectangle", 0);
				Click(w, peers, row.X + 4, row.Y + row.Height / 2);
				Assert.True(h.Pump(() => Harness.GetOn<bool>(Harness.GetOn<System.Collections.IList>(h.Get<object>("conversations"), "Messages")[0], "IsRead"), frames: true));
				Click(w, Harness.GetOn<Control2>(w, "composeBox"));
				AppKitStandIn.Type(Ns(w), "yo");
				Press("보내기")(h, w);
			},
			(h, w) => (long?)Got(h, "sendPeerMessage")?["player"] == 77),
		["item"] = (h => Assert.True(h.Pump(() => Harness.GetOn<int>(h.Get<object>("inventory"), "Count") > 0)),
			(h, w) =>
			{
				var at = Harness.GetOn<Control2>(w, "itemGrid").GetScreenOffset();
				AppKitStandIn.Click(Ns(w), at.X + 21, at.Y + 21);
				AppKitStandIn.Click(Ns(w), at.X + 21, at.Y + 21, clicks: 2);
			},
			(h, w) => Got(h, "useItem") != null),
		["myinfo"] = (h =>
			{
				JsonObject Award(string code) => new() { ["id"] = code, ["code"] = code, ["title"] = code, ["desc"] = "", ["cur"] = 1, ["max"] = 1, ["done"] = true, ["hidden"] = false };
				GameServer.Current.Push(h.Session.GetPlayerId(), "awards", new JsonObject { ["of"] = "", ["awards"] = new JsonArray(Award("A"), Award("B")) }).Wait();
				Assert.True(h.Pump(() => Harness.GetOn<System.Collections.IList>(h.Game, "awardEntries").Count == 2));
			},
			(h, w) =>
			{
				var list = Filled(h, () => Rows(Harness.GetOn<Control2>(w, "_awardList")) == 2 ? Harness.GetOn<Control2>(w, "_awardList") : null);
				var row = (System.Drawing.Rectangle)Harness.CallOn(list, "GetItemRectangle", 1);
				Click(w, list, row.X + 4, row.Y + row.Height / 2);
				Press("위로")(h, w);
			},
			(h, w) => (string)Got(h, "saveAwardOrder")?["order"]?[0]?[0] == "B"),
		["bus"] = (h => { }, (h, w) => Press(((ValueTuple<string, string>)h.Call("GetMapEntry", 0)).Item2)(h, w),
			(h, w) => (string)Got(h, "submitText")?["text"] == ((ValueTuple<string, string>)h.Call("GetMapEntry", 0)).Item1),
		["settings"] = (h => { h.Set("notificationsEnabled", true); h.Set("bgmVolume", 0.4f); },
			(h, w) =>
			{
				// The window shows the game's values: the notify box checked, the music volume at 40%.
				var notify = Filled(h, () => Find(w, "알림") is { } c && (bool)Harness.CallOn(c, "Checked") ? c : null);
				Assert.NotNull(Find(w, "40%"));
				var size = AppKitStandIn.Bounds(Ns(w)).Size;
				foreach (var c in Leaves(w)) Assert.True(c.GetScreenOffset().X + c.GetWidth() <= size.Width, $"'{c.Text2()}' ends at {c.GetScreenOffset().X + c.GetWidth()} > {size.Width}");
				Click(w, notify);
			},
			(h, w) => !h.Get<bool>("notificationsEnabled")),
		["ability"] = (h => Assert.True(h.Pump(() => h.Get<bool>("skillsLoaded"))), (h, w) => Click(w, Filled(h, () => Find(w, k => k.Text2()?.StartsWith("Wave") == true))),
			(h, w) => (string)Got(h, "useSkill")?["skill"] == "wave"),
		["job"] = (h => { }, Press("직업 소개소"), (h, w) => h.Get<object>("currentMode").ToString() == "UpperE"),
		// No click: the map shows where the game's player stands.
		["map"] = (h => { }, (h, w) => { }, (h, w) => Harness.GetOn<MinimapData>(Harness.GetOn<Control2>(w, "canvas"), "minimap").Self is var p
			&& p == Self(h)),
	};
	public static IEnumerable<object[]> Huds => Hud.Keys.Select(k => new object[] { k });

	// Closers the title-bar close box runs: the same game state as the window's own close button.
	public static IEnumerable<object[]> Closers => new[] { "shop", "club", "craft", "jobnpc", "memo", "block", "apart", "outskirts", "labs", "cashshop", "stallmanage", "refine", "resell", "storage" }.Select(k => new object[] { k });
	static readonly Dictionary<string, Func<Harness, bool>> ClosedState = new()
	{
		["shop"] = h => h.Get<string>("lobbyHeader") == "", ["club"] = Off("isClubPanelOpen"), ["craft"] = Off("craftingOpen"), ["jobnpc"] = Off("isJobDialogOpen"),
		["memo"] = Off("isMemoPanelOpen"), ["block"] = Off("chatOpen"), ["apart"] = Off("isApartmentMenuOpen"), ["outskirts"] = Off("isVisitActive"), ["labs"] = Off("isTracking"),
		["cashshop"] = Off("hasOverlay"), ["stallmanage"] = Off("isManagingStall"), ["refine"] = Off("refineMode"), ["resell"] = Off("isResellOpen"), ["storage"] = Off("isFilterActive"),
	};

	static Action<Harness> On(string flag) => h => h.Set(flag, true);
	static Func<Harness, bool> Off(string flag) => h => !h.Get<bool>(flag);
	// The game's state after the click, and the frames closed the window.
	static Func<Harness, ClassicWindow, bool> Closed(string key, Func<Harness, bool> state) => (h, w) => state(h) && Shown(key) == null;
	// Clicks the button with that label once the game's frames have filled it in.
	static Action<Harness, ClassicWindow> Press(string label) => (h, w) => Click(w, Filled(h, () => Find(w, label)));

	static nint Ns(ClassicWindow w) => Harness.GetOn<nint>(w, "nativeWindow");
	// The window under that key, once it is shown on the stand-in and the host has flagged it.
	static ClassicWindow Shown(string key) => Harness.GetOn<Dictionary<string, ClassicWindow>>(typeof(ClassicWindowHost), "windows").GetValueOrDefault(key) is { } w
		&& ClassicWindowHost.IsFlagSet(key) && AppKitStandIn.Windows().Contains(Ns(w)) ? w : null;
	// Runs the game's frames until find gives something.
	static T Filled<T>(Harness h, Func<T> find) where T : class { T r = null; Assert.True(h.Pump(() => (r = find()) != null, frames: true)); return r; }
	static int Rows(Control2 list) => Harness.GetOn<int>(Harness.CallOn(list, "get_Items"), "Count");
	static System.Drawing.PointF Self(Harness h)
	{
		var at = h.Get<global::MapData.PathMover>("walker").WorldPosition;
		var v = (Microsoft.Xna.Framework.Vector2)h.Call("TileToWorld", at.X, at.Y);
		return new System.Drawing.PointF(v.X, v.Y);
	}
	// The last message of that kind the stand-in took from this game's player since the click (null if none).
	static JsonObject Got(Harness h, string kind) => GameServer.Received.Where(m => m.Player == h.Session.GetPlayerId() && m.Kind == kind).Select(m => m.Data ?? new JsonObject()).LastOrDefault();

	static Control2 Find(Control2 c, string text) => Find(c, k => k.Text2() == text);
	static Control2 Find(Control2 c, Func<Control2, bool> ok)
	{
		if (c.IsEffectivelyVisible() && c.Controls.Count == 0 && ok(c)) return c;
		foreach (Control2 k in c.Controls) if (Find(k, ok) is { } f) return f;
		return null;
	}
	static IEnumerable<Control2> Leaves(Control2 c) => c.Controls.Count == 0 ? new[] { c } : c.Controls.Cast<Control2>().Where(k => k.IsEffectivelyVisible()).SelectMany(Leaves);
	static void Click(ClassicWindow w, Control2 c, int x = -1, int y = -1)
	{
		var at = c.GetScreenOffset();
		AppKitStandIn.Click(Ns(w), at.X + (x < 0 ? c.GetWidth() / 2 : x), at.Y + (y < 0 ? c.GetHeight() / 2 : y));
	}

	// A game signed in with an account (the warehouse and the pet need one), connected, with the classic host up.
	static Harness Start()
	{
		SocialJobsTests.Listen();
		var h = new Harness().Frame();
		h.Set("accountToken", "account-token");
		h.Connect();
		ClassicWindowHost.InitializeWindow();
		return h;
	}
	// A few frames: what the game pushed to a window is in it.
	static void Frames(Harness h) { for (int i = 0; i < 3; i++) h.Frame(); }
	// The window, filled by the game's frames, is painted on the stand-in; the click runs through the game's frames.
	static void Run(Harness h, string key, ClassicWindow win, Action<Harness, ClassicWindow> act, Func<Harness, ClassicWindow, bool> done)
	{
		Frames(h);
		AppKitStandIn.Paint(Ns(win));
		var size = AppKitStandIn.Bounds(Ns(win)).Size;
		Assert.NotEqual(0u, AppKitStandIn.Pixel(Ns(win), size.Width / 2, size.Height / 2) >> 24);
		GameServer.Received.Clear();
		act(h, win);
		Assert.True(h.Pump(() => done(h, win), frames: true), key);
	}
	static void Shut(Harness h, string key) { ClassicWindowHost.CloseWindow(key); ClassicWindowHost.DrainUiQueue(h.Game); h.Dispose(); }

	[Theory, MemberData(nameof(Features))]
	public void FeatureWindowOpensFromTheGamesStateAndAnswersAClick(string key)
	{
		var h = Start();
		string before = global::MapData.Localizer.CurrentLanguage;
		try
		{
			var (open, act, done) = Feature[key];
			open(h);
			Run(h, key, Filled(h, () => Shown(key)), act, done);
		}
		finally { global::MapData.Localizer.CurrentLanguage = before; Shut(h, key); }
	}

	[Theory, MemberData(nameof(Huds))]
	public void HudWindowShowsTheGamesDataAndAnswersAClick(string key)
	{
		var h = Start();
		try
		{
			var (arrange, act, done) = Hud[key];
			arrange(h);
			ClassicWindowHost.ShowWindow(key, () => (ClassicWindow)h.Call("CreateWindow", key));
			Run(h, key, Filled(h, () => Shown(key)), act, done);
		}
		finally { Shut(h, key); }
	}

	[Theory, MemberData(nameof(Closers))]
	public void TitleBarCloseBoxRunsTheGamesCloser(string key)
	{
		var h = Start();
		try
		{
			Feature[key].Open(h);
			AppKitStandIn.Close(Ns(Filled(h, () => Shown(key))));
			Assert.True(h.Pump(() => ClosedState[key](h) && Shown(key) == null, frames: true), key);
		}
		finally { Shut(h, key); }
	}

	// The canvas every classic window paints through (a child is painted under Save, Translate, SetClip, Restore):
	// Restore brings the native clip and transform back with the fields, and a clip change keeps a rotation.
	[Fact]
	public void CanvasRestoreUndoesAChildsClipAndAClipChangeKeepsTheRotation()
	{
		static byte[] Paint(Action<Canvas.Graphics2> draw)
		{
			var bitmap = new PixelBitmap(20, 20);
			using (var g = Canvas.Graphics2.FromImage(bitmap)) { draw(g); g.FillRectangle(new SolidBrush(System.Drawing.Color.Red), 0, 0, 10, 4); }
			return bitmap.Pixels;
		}
		Assert.Equal(Paint(g => { }), Paint(g => { var s = g.Save(); g.Translate(5, 5); g.SetClip(new System.Drawing.Rectangle(0, 0, 5, 5)); g.Restore(s); }));
		var turned = Paint(g => { g.Translate(10, 10); g.Rotate(90); });
		Assert.NotEqual(Paint(g => g.Translate(10, 10)), turned);
		Assert.Equal(turned, Paint(g => { g.Translate(10, 10); g.Rotate(90); g.ResetClip(); }));
	}
}
