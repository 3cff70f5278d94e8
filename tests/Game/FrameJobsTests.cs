using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Jobs whose controls live only inside a Draw* method (immediate-mode UI), clicked in the running game's window.
// Each control's place is recomputed from the panel's own layout code (ui.A / ui.Scale units).
[Collection("Game")]
public class FrameJobsTests
{
	[Fact]
	public void TermsConsentButtonAcceptsTheTerms()
	{
		using var f = new FrameHarness();
		f.H.Set("termsStage", 0);
		f.Frames(3);
		var v = f.Viewport;
		// DrawLoginScreen's panel (terms width = GetContentWidth) and DrawTermsDialog's last button.
		int w = Math.Min(f.Px(320), v.Width - f.Px(24)), h = f.Px(340), top = v.Height / 2 - (f.Px(46) + f.Px(24) + h) / 2;
		var panel = new Rectangle((v.Width - w) / 2, top + f.Px(46) + f.Px(24), w, h);
		f.Click(new Rectangle(panel.X + f.Px(16), panel.Bottom - f.Px(42) - f.Px(12), w - f.Px(32), f.Px(42)));
		Assert.Equal(1, f.H.Get<int>("termsStage"));
		Assert.True((bool)f.H.Call("IsTermsAccepted"));
	}

	[Fact]
	public void QueueScreenWaitsOnOrPicksAnotherMap()
	{
		using var f = new FrameHarness().Enter();
		f.Push("queue", new JsonObject { ["place"] = "00101" });
		Assert.True(f.Until(() => f.H.Get<bool>("isInCutscene")));
		Assert.Equal("00101", f.H.Get<string>("queuePlace"));
		Assert.True((bool)f.H.Call("IsQueued"));
		f.Frames(3);
		var v = f.Viewport;
		// DrawQueueScreen: a 3-column card grid over the "wait" button.
		int cw = f.Px(122), ch = f.Px(108), pw = Math.Min(3 * cw + f.Px(36), v.Width - f.Px(20)), ph = Math.Min(f.Px(500), v.Height - f.Px(24));
		var panel = new Rectangle((v.Width - pw) / 2, (v.Height - ph) / 2 + f.Px(30), pw, ph);
		int x = panel.X + f.Px(12), iw = pw - f.Px(24), bh = f.Px(44), gy = panel.Y + f.Px(10) + f.Px(26) + f.Px(24);
		f.Click(new Rectangle(x, panel.Bottom - f.Px(12) - bh, iw, bh));
		Assert.NotNull(f.Sent("keepWaiting"));
		f.Click(x + (iw - 3 * cw) / 2 + cw + cw / 2, gy + ch / 2);
		Assert.Equal(MapKey(f, 1), (string)f.Sent("travelTo")?["map"]);
	}

	static string MapKey(FrameHarness f, int i) => (((string, string))f.H.Call("GetMapEntry", i)).Item1;
	// Opens a panel through the game's own slash command, as typed in chat.
	static void Open(FrameHarness f, string cmd, string mode)
	{
		f.H.Call("HandleChatCommand", cmd);
		Assert.True(f.Until(() => f.H.Get<object>("currentMode").ToString() == mode));
		f.Frames(3);
	}

	[Fact]
	public void InventoryPlusButtonBuysOneMoreSlot()
	{
		using var f = new FrameHarness().Enter();
		var bag = f.H.Get<App.Region.ItemStore>("inventory");
		Assert.True(f.Until(() => bag.CapCost > 0 && f.H.Get<long>("Balance") >= bag.CapCost));
		int cap = bag.Cap; long cost = bag.CapCost, bn = f.H.Get<long>("Balance");
		Open(f, "/inv", "LowerB");
		// DrawExpandButton's "+" at the top right of the panel DrawInventory records (exclusionRect), then the
		// confirm row's right half (DrawConfirmButtons) at the panel's bottom.
		var mr = f.H.Get<Rectangle>("exclusionRect");
		int size = f.Px(28);
		f.Click(new Rectangle(mr.Right - size - f.Px(12), mr.Y + (f.Px(46) - size) / 2, size, size));
		Assert.True(f.H.Get<bool>("isConfirmOpen2"));
		int mg = f.Px(14), cw = mr.Width - mg * 2, bw = (cw - f.Px(10)) / 2;
		f.Click(new Rectangle(mr.X + mg + bw + f.Px(10), mr.Bottom - f.Px(46) - f.Px(12), bw, f.Px(46)));
		Assert.Equal(cost, (long)f.Sent("expandInventory")?["cost"]);
		Assert.False(f.H.Get<bool>("isConfirmOpen2"));
		Assert.True(f.Until(() => bag.Cap == cap + 1 && f.H.Get<long>("Balance") == bn - cost));
	}

	[Fact]
	public void BusCardTravelsToThatMap()
	{
		using var f = new FrameHarness().Enter();
		Open(f, "/bus", "LowerA");
		var v = f.Viewport;
		// DrawBusMap: the panel (GetPanelOffset "bus") and its 3-column card grid; the third card.
		int cw = f.Px(122), ch = f.Px(108), pw = 3 * cw + f.Px(36), ph = Math.Min(f.Px(470), v.Height - f.Px(30));
		var off = (Vector2)f.H.Call("GetPanelOffset", "bus", pw, ph, v, 12);
		var list = new Rectangle((int)((v.Width - pw) / 2f + off.X) + f.Px(12), (int)((v.Height - ph) / 2f + off.Y) + f.Px(48), pw - f.Px(24), 0);
		f.Click(list.X + (list.Width - 3 * cw) / 2 + 2 * cw + cw / 2, list.Y + ch / 2);
		Assert.Equal(MapKey(f, 2), (string)f.Sent("travelTo")?["map"]);
		Assert.Equal("UpperA", f.H.Get<object>("currentMode").ToString());
	}

	[Fact]
	public void StallSearchOpenButtonAsksForThatSellersStall()
	{
		using var f = new FrameHarness().Enter();
		var peer = new Canvas.GameSession(Harness.Url, "token", "seller");
		try
		{
			long item = 0;
			Assert.True(f.Until(() => { while (peer.TryTake(out var m)) if (m.Kind == "inventory") item = m.Payload.GetProperty("items")[0].GetProperty("id").GetInt64(); return item != 0; }));
			peer.ListStallItem(item, 90, 0);
			peer.SetStallOpen(true);
			Thread.Sleep(200);
			// The map view (menu "map"): DrawStallList under the search panel in its 200-wide side column ends in "물품 검색".
			f.H.Call("ChangeView", Enum.Parse(typeof(Canvas.MainGame).GetNestedType("InputState", System.Reflection.BindingFlags.NonPublic), "UpperG"), true);
			Assert.True(f.Until(() => f.H.Get<System.Collections.IList>("buildingEntries").Count == 2));
			f.Frames(3);
			var (mw, mh) = ((int, int))f.H.Call("ComputePanelSize", f.Viewport);
			var map = (Rectangle)f.H.Call("CenterRect", f.Viewport, mw, mh);
			int m = f.Px(10), sw = f.Px(200), sh = (mh - f.Px(44) - m - m) / 2;
			var stalls = new Rectangle(map.X + m + (mw - sw - m * 3) + m, map.Y + f.Px(44) + sh + m, sw, sh);
			f.Click(new Rectangle(stalls.X + f.Px(8), stalls.Bottom - f.Px(32) - f.Px(8), sw - f.Px(16), f.Px(32)));
			Assert.True(f.Until(() => f.H.Get<bool>("isListingLoaded")));
			var shown = f.H.Get<System.Collections.IList>("chatLog").Cast<object>().ToList();
			int i = shown.FindIndex(o => Harness.GetOn<int>(o, "Seller") == peer.GetPlayerId());
			Assert.InRange(i, 0, 3);
			Assert.Equal(90, Harness.GetOn<long>(shown[i], "Price"));
			f.Frames(3);
			// DrawStallListings: panel (recorded in panelBounds2), sort row, search field, then 48-high rows whose
			// right end holds the "열기" button.
			var panel = f.H.Get<Rectangle>("panelBounds2");
			int x = panel.X + f.Px(12), w = panel.Width - f.Px(24), y = panel.Y + f.Px(38) + f.Px(28) + f.Px(6) + f.Px(32) + f.Px(6) + i * f.Px(48);
			int rh = f.Px(48) - f.Px(4);
			f.Click(new Rectangle(x + w - f.Px(56) - f.Px(6), y + (rh - f.Px(28)) / 2, f.Px(56), f.Px(28)));
			Assert.Equal(peer.GetPlayerId(), (int)f.Sent("requestStallView")?["seller"]);
		}
		finally { peer.Dispose(); }
	}

	[Fact]
	public void ContentDownloadWaitsForSizeConsentThenInstalls()
	{
		// A fresh data root with the content stand-in's manifest (the blank Street files): the first start must ask.
		string root = Directory.CreateTempSubdirectory("frame-dl").FullName;
		string[] vars = { "GARVINEX_STREET_DATA", "GARVINEX_STREET" };
		var saved = vars.Select(Environment.GetEnvironmentVariable).ToArray();
		object savedRoot = Harness.GetOn<string>(typeof(Canvas.MainGame), "cachedDataRoot");
		try
		{
			using var f = new FrameHarness(h =>
			{
				Environment.SetEnvironmentVariable("GARVINEX_STREET_DATA", Path.Combine(root, "data"));
				Environment.SetEnvironmentVariable("GARVINEX_STREET", null);
				h.Set("cachedDataRoot", null); // GetDataRoot settles once per process
			});
			Assert.True(f.Until(() => f.H.Get<bool>("showResourcePrompt")));
			f.Frames(3);
			Assert.False(File.Exists(Path.Combine(root, "data", "street.done")));
			var v = f.Viewport;
			// DrawResourcePrompt: centred 340x214 panel, "지금 받기" on the right of the bottom row.
			int pw = Math.Min(f.Px(340), v.Width - f.Px(24)), ph = f.Px(214), aw = (pw - f.Px(52)) / 2;
			var panel = new Rectangle((v.Width - pw) / 2, (v.Height - ph) / 2, pw, ph);
			f.Click(new Rectangle(panel.X + pw - f.Px(16) - aw, panel.Bottom - f.Px(42) - f.Px(14), aw, f.Px(42)));
			Assert.True(f.H.Get<bool>("resourceAccepted"));
			Assert.True(f.Until(() => File.Exists(Path.Combine(root, "data", "Street", "M", "Map00103.jmm")) && !f.H.Get<bool>("streamActive")));
		}
		finally
		{
			for (int i = 0; i < vars.Length; i++) Environment.SetEnvironmentVariable(vars[i], saved[i]);
			typeof(Canvas.MainGame).GetField("cachedDataRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, savedRoot);
		}
	}

	[Fact]
	public void TailorRepairsTheChosenCostumeKeepingItsParts()
	{
		using var f = new FrameHarness().Enter();
		f.H.Session.SelectJob(4); // the stand-in's tier-2 tailor, with the costume it starts with
		var bag = f.H.Get<App.Region.ItemStore>("inventory");
		Assert.True(f.Until(() => bag.Items.Any(i => i.Category == "costume") && f.H.Get<int>("currentJobId") == 4));
		long coat = bag.Items.First(i => i.Category == "costume").Id;
		f.H.Call("TryToggleFunctionSlot", 1); // F2: the job panel
		f.Frames(3);
		var v = f.Viewport;
		// DrawJobPanel: a tier-2 tailor gets the middle "수선" button in the bottom row.
		int pw = Math.Min(f.Px(254), v.Width - f.Px(16)), ph = Math.Min(f.Px(208) + f.Px(26), v.Height - f.Px(24));
		var off = (Vector2)f.H.Call("GetPanelOffset", "job", pw, ph, v, 12);
		var job = new Rectangle((v.Width - pw) / 2 + (int)off.X, (v.Height - ph) / 2 + (int)off.Y, pw, ph);
		f.Click(new Rectangle(job.X + f.Px(89), job.Bottom - f.Px(36), f.Px(70), f.Px(26)));
		Assert.True(f.H.Get<bool>("isRunning"));
		// DrawRepairPanel: the costume in the first grid cell, then "수선하기" right of "뒤로".
		int pad = f.Px(14), gap = f.Px(4), side = f.Px(172), cell = Math.Min(f.Px(40), Math.Max(f.Px(24), (v.Width - f.Px(24) - pad * 3 - 5 * gap - side) / 6));
		int gw = 6 * cell + 5 * gap, rw = pad * 3 + gw + side, rh = f.Px(46) + 2 * cell + gap + f.Px(10) + f.Px(64) + f.Px(10) + f.Px(46) + f.Px(12);
		off = (Vector2)f.H.Call("GetPanelOffset", "recolor", rw, rh, v, 12);
		var panel = new Rectangle((int)((v.Width - rw) / 2f + off.X), (int)((v.Height - rh) / 2f + off.Y), rw, rh);
		f.Click(new Rectangle(panel.X + pad, panel.Y + f.Px(46), cell, cell));
		Assert.Equal(coat, f.H.Get<long>("lastSyncTick"));
		int bw = (gw - f.Px(10)) / 2;
		f.Click(new Rectangle(panel.X + pad + bw + f.Px(10), panel.Bottom - f.Px(46) - f.Px(12), bw, f.Px(46)));
		var sent = f.Sent("repairItem");
		Assert.Equal(coat, (long)sent?["id"]);
		Assert.Contains("preorder", (string)sent["state"]);
		Assert.False(f.H.Get<bool>("isRunning"));
		Assert.True(f.Until(() => bag.Items.First(i => i.Id == coat).Durability == 2));
	}
	[Fact]
	public void DecorationShopDrawsItsStyledRowsAndThePetFormsAdoptButtonShowsTheEgg()
	{
		using var f = new FrameHarness().Enter();
		f.H.Call("OpenShop"); // a player with no nickname yet: the rows preview "닉네임" in each style
		Assert.True(f.Until(() => f.H.Get<System.Collections.IList>("shopItems").Count == 3));
		f.Frames(3);
		f.H.Call("CloseShop");
		f.H.Call("HandleChatCommand", "/펫");
		Assert.True(f.Until(() => f.H.Get<bool>("isWardrobeOpen") && f.H.Get<long>("hatchPrice") == 5000));
		foreach (char c in "Kiyu") Harness.CallOn(f.H.Get<object>("confirmButton"), "InsertChar", c);
		// DrawHatchWindow: "분양받기" right of "닫기".
		var v = f.Viewport;
		int w = Math.Min(f.Px(320), v.Width - f.Px(16)), h = Math.Min(f.Px(340), v.Height - f.Px(24)), bw = (w - f.Px(38)) / 2, bottom = (v.Height - h) / 2 + h;
		f.Click(new Rectangle((v.Width - w) / 2 + f.Px(24) + bw, bottom - f.Px(50), bw, f.Px(38)));
		Assert.True(f.Until(() => !f.H.Get<bool>("isWardrobeOpen") && f.H.Get<bool>("isMainOpen") && f.H.Get<long>("Balance") == 5000));
		Assert.True(f.H.Get<string>("nickname2") == "Kiyu" && f.H.Get<int>("petSpriteId") == 111 && f.H.Get<int>("petHatchSecondsLeft") > 86000 && f.H.Get<bool>("isOwned"));
		f.Frames(3);
		// DrawPetInfoWindow: "가방" is the third grid cell under the HP row; the bag (DrawPetBag) shows the stand-in's 6 slots.
		var b = f.H.Get<Rectangle>("mainBounds");
		int cw = (b.Width - f.Px(28) - 2 * f.Px(6)) / 3, y = b.Y + f.Px(40) + f.Px(52) + f.Px(4) + f.Px(160) + f.Px(2) + f.Px(18) + f.Px(8);
		f.Click(new Rectangle(b.X + f.Px(14) + 2 * (cw + f.Px(6)), y, cw, f.Px(34)));
		Assert.True(f.Until(() => f.H.Get<int>("bagCapacity") == 6));
		f.Frames(3);
		// Inventory slot 0 (item def 1) sits under the bag's two rows of three; a click puts it into the bag's first free slot.
		var bag = f.H.Get<App.Region.ItemStore>("inventory"); long first = bag.Items.First(i => i.Slot == 0).Id;
		var bb = f.H.Get<Rectangle>("bagBounds"); int cell = f.Px(38), gap = f.Px(4), inner = bb.Width - f.Px(28);
		f.Click(new Rectangle(bb.X + f.Px(14) + (inner - (6 * cell + 5 * gap)) / 2, bb.Y + f.Px(44) + 2 * (cell + gap) + f.Px(10), cell, cell));
		var bagItems = f.H.Get<System.Collections.Generic.Dictionary<int, App.Region.Item>>("bagItems");
		Assert.True(f.Until(() => bagItems.TryGetValue(0, out var put) && put.Id == first && bag.Items.All(i => i.Id != first)));
	}
}
