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
	};
	static readonly string[] Hud = { "friend", "note", "item", "myinfo", "bus", "settings", "ability", "job", "map" };
	public static IEnumerable<object[]> Keys => Hud.Concat(Made.Keys).Select(k => new object[] { k });

	// Button label to click, the game state set before, and what the game must show after.
	static readonly Dictionary<string, (string Label, Action<Harness> Arrange, Func<Harness, bool> Done)> Actions = new()
	{
		["settings"] = ("notify", h => h.Set("notificationsEnabled", false), h => h.Get<bool>("notificationsEnabled")),
		["logout"] = ("로그아웃", h => { h.Set("logoutRequested", true); h.Set("isLoggedIn", true); }, h => !h.Get<bool>("isLoggedIn")),
		["lang"] = ("English", h => { }, h => h.Get<string>("currentLanguage") == "en"),
		["outskirts"] = ("닫기", h => h.Set("isVisitActive", true), h => !h.Get<bool>("isVisitActive")),
		["cashshop"] = ("닫기", h => h.Set("hasOverlay", true), h => !h.Get<bool>("hasOverlay")),
		["memo"] = ("닫기", h => h.Set("isMemoPanelOpen", true), h => !h.Get<bool>("isMemoPanelOpen")),
		["jobnpc"] = ("닫기", h => h.Set("isJobDialogOpen", true), h => !h.Get<bool>("isJobDialogOpen")),
		["craft"] = ("닫기", h => h.Set("craftingOpen", true), h => !h.Get<bool>("craftingOpen")),
		["block"] = ("닫기", h => h.Set("chatOpen", true), h => !h.Get<bool>("chatOpen")),
		["clubmgr"] = ("동아리 해체", h => { h.Set("isClubOwner", true); h.Set("isClubManagerOpen", true); }, h => !h.Get<bool>("isClubManagerOpen")),
		["apart"] = ("닫기", h => h.Set("isApartmentMenuOpen", true), h => !h.Get<bool>("isApartmentMenuOpen")),
		["job"] = ("직업소개소", h => { }, h => h.Get<object>("currentMode").ToString() == "UpperE"),
		["labs"] = ("닫기", h => h.Set("isTracking", true), h => !h.Get<bool>("isTracking")),
		["joymon"] = ("따라다니기", h => { SocialJobsTests.Listen(); h.Connect(); }, h => SocialJobsTests.Sent(h, "petFollow") is { } d && (bool)d["follow"]),
		["club"] = ("닫기", h => h.Set("isClubPanelOpen", true), h => !h.Get<bool>("isClubPanelOpen")),
		["family"] = ("혼인신고", h => { }, h => h.Get<App.Region.LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("배우자 닉네임"))),
	};

	static Control2 Find(Control2 c, string text)
	{
		if (c.IsEffectivelyVisible() && c.Text2() == text && c.Controls.Count == 0) return c;
		foreach (Control2 k in c.Controls) if (Find(k, text) is { } f) return f;
		return null;
	}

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

		string before = global::MapData.Localizer.CurrentLanguage;
		try
		{
			if (!Actions.TryGetValue(key, out var a)) { AppKitStandIn.Click(ns, size.Width / 2, size.Height / 2); ClassicWindowHost.DrainUiQueue(h.Game); return; }
			a.Arrange(h);
			var button = Find(win, a.Label);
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
}
