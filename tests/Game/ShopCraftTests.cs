using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using App.Region;
using Canvas;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Crafting and magic cooking, the NPC shop and its admin, stalls, visiting a house and selling to the junk dealer (jobs 13, 23,
// 24, 28, 42) against the game-server stand-in.
[Collection("Game")]
public class ShopCraftTests
{
	static ShopCraftTests() => GameServer.Received ??= new ConcurrentQueue<(int, string, JsonObject)>();

	static Harness Open()
	{
		var h = new Harness().Connect();
		Assert.True(h.Pump(() => Bag(h).Items.Any() && h.Get<bool>("hasJobList") && h.Get<long>("Balance") > 0));
		return h;
	}

	static ItemStore Bag(Harness h) => h.Get<ItemStore>("inventory");
	static string LastNote(Harness h) => h.Get<LogBuffer>("messageLog").Entries()[^1].Message;

	[Fact]
	public void CraftingShowsThePickedMaterialsChanceAndAWonGameUsesThemForTheProduct()
	{
		using var h = Open();
		h.Call("SelectSlot", 5);
		Assert.True(h.Pump(() => h.Get<int>("currentJobId") == 5));
		h.Call("EnterScene", 5);
		var mat = Bag(h).Items.Single(i => i.DefId == 1);
		h.Call("AddMaterial", mat.Id);
		h.Call("AddMaterial", mat.Id);
		// Picking only asks for the chance (30% and 15 a material); nothing starts before 시작.
		Assert.True(h.Pump(() => h.Get<double>("progress") == 60d));
		Assert.Equal(0, h.Get<int>("activeMinigame"));
		h.Call("SendCraftRequest");
		Assert.True(h.Pump(() => h.Get<int>("activeMinigame") == 5));
		// The classic minigame window's win hands its log to FinishMinigame.
		h.Call("SetGroupMembers", new List<string> { "F1" }, "");
		Assert.True(h.Pump(() => Bag(h).Items.Any(i => i.DefId == 205) && Bag(h).Items.Single(i => i.DefId == 1).Quantity == mat.Quantity - 2));
		Assert.Empty(h.Get<List<long>>("pendingIds"));
	}

	[Fact]
	public void ShopAdminsPriceEditIsKeptAndABuyTheBnCannotCoverSaysSo()
	{
		using var h = Open();
		h.Call("HandleChatCommand", "/상점관리 t17");
		h.Session.AddShopListing("t17", 77, 100, 5); // the add dialog's 추가
		Assert.True(h.Pump(() => h.Get<IList>("listings").Count == 1));
		long id = Harness.GetOn<long>(h.Get<IList>("listings")[0], "id5");
		// The row's click selects it; the price field is edited and ended (SubmitPendingAction).
		h.Set("selectedItemId3", id);
		h.Call("BeginEdit", 1, 100L);
		h.Set("AmountText", "50000");
		h.Call("SubmitPendingAction");
		Assert.True(h.Pump(() => Harness.GetOn<long>(h.Get<IList>("listings")[0], "createdTicks") == 50000));
		h.Session.RequestCategory("t17"); // the shop page of that key (the shop refresh's request)
		Assert.True(h.Pump(() => h.Get<IList>("catalogEntries").Count == 1 && h.Get<object>("currentMode").ToString() == "LowerF"));
		h.Call("OpenListing", id);
		h.Call("BuyItem", id, 1);
		Assert.True(h.Pump(() => h.Get<long>("pendingPurchaseRequest") == 0L && LastNote(h).Contains("BN이 부족")));
		Assert.Equal(10000, h.Get<long>("Balance"));
	}

	[Fact]
	public void TheStallItemsDoubleTapOpensTheStallWhereTheItemsArePriced()
	{
		using var f = new FrameHarness().Enter();
		var h = f.H;
		var bag = h.Get<ItemStore>("inventory");
		Assert.True(f.Until(() => bag.Items.Any(i => i.DefId == 91)));
		var stall = bag.Items.Single(i => i.DefId == 91);
		h.Call("HandleChatCommand", "/inv");
		f.Frames(3);
		int cols = h.Get<int>("gridColumns"), c = h.Get<int>("cellSize2"), pitch = c + h.Get<int>("cellGap");
		f.DoubleClick(h.Get<int>("gridOriginX") + stall.Slot % cols * pitch + c / 2, h.Get<int>("gridOriginY") + stall.Slot / cols * pitch + c / 2);
		Assert.True(f.Until(() => h.Get<bool>("hasStall") && h.Get<bool>("isManagingStall")));
		Assert.Equal(stall.Id, h.Get<long>("stallMaterials"));
		// A bag item clicked in the stall panel (BeginListing) is priced by typing; Enter lists it.
		var goods = bag.Items.Single(i => i.DefId == 1);
		h.Call("BeginListing", goods, -1);
		f.Key('7'); f.Key('0'); f.Key('0'); f.Key(0xff0d);
		Assert.Equal(700, (long)f.Sent("listStallItem")?["price"]);
		Assert.True(f.Until(() => h.Get<IList>("stallOffers").Count == 1));
		Assert.True(h.Get<bool>("hasStall"));
	}

	[Fact]
	public void AnotherPlayersOpenStallIsInTheMapsStallList()
	{
		using var h = Open();
		using var peer = ItemJobsTests.Peer();
		var items = SessionGapsTests.Take(peer, m => m.Kind == "inventory").Value.Payload.GetProperty("items").EnumerateArray().ToList();
		long stall = items.First(i => i.GetProperty("def").GetInt64() == 91).GetProperty("id").GetInt64();
		long goods = items.First(i => i.GetProperty("def").GetInt64() == 1).GetProperty("id").GetInt64();
		peer.UseItem(stall);
		peer.ListStallItem(goods, 321, 0);
		Assert.NotNull(SessionGapsTests.Take(peer, m => m.Kind == "stallOffers"));
		h.Call("EnterMap");
		Assert.True(h.Pump(() => h.Get<IList>("badges").Cast<object>().Any(b => Harness.GetOn<int>(b, "SellerId") == peer.GetPlayerId())));
	}

	[Fact]
	public void VisitingAnotherPlayersHouseTakesThePlayerToItsMap()
	{
		using var h = Open();
		using var peer = ItemJobsTests.Peer();
		peer.TravelTo("00104");
		peer.MoveHouse(); // the peer's house now stands in the Market's outskirts
		Thread.Sleep(200);
		h.Session.EnterBuilding(1);
		Assert.True(h.Pump(() => h.Get<bool>("isVisitActive")));
		h.Call("SetBoardTarget", (long)peer.GetPlayerId());
		Assert.True(h.Pump(() => h.Get<string>("scriptPath") == "00104"));
	}

	// A click on the map's NPC of that kind in the running window, the player placed two tiles left of it.
	static void ClickNpc(FrameHarness f, int generation)
	{
		var people = f.H.Get<Dictionary<int, AtlasEntryInfo>>("avatarById");
		Assert.True(f.Until(() => people.Values.Any(e => e.Generation == generation)));
		var npc = people.Values.First(e => e.Generation == generation);
		f.H.Get<global::MapData.PathMover>("walker").Place(npc.Motion.TileX - 2, npc.Motion.TileY);
		f.Frames(5);
		var at = MapPeopleTests.Screen(f.H, npc);
		f.Click((int)at.X, (int)at.Y - 10);
	}

	[Fact]
	public void TheJunkDealerNpcOpensTheResellPanelWhereASalePaysTheQuoteAndTakesTheItem()
	{
		using var f = new FrameHarness().Enter();
		var h = f.H;
		Assert.True(f.Until(() => Bag(h).Items.Any(i => i.DefId == 1)));
		var mat = Bag(h).Items.Single(i => i.DefId == 1);
		long bn = h.Get<long>("Balance");
		ClickNpc(f, 5);
		Assert.True(f.Until(() => h.Get<bool>("isResellOpen")));
		f.Frames(3);
		// DrawResellPanel (recorded in resellBounds): the bag's grid beside the empty sell grid, or under its one row and
		// the status line; "팔기" right of "닫기".
		var p = h.Get<Rectangle>("resellBounds");
		int cell = f.Px(46), pitch = cell + f.Px(5), grid = 6 * pitch - f.Px(5), left = p.X + f.Px(16), inner = p.Width - f.Px(32);
		bool wide = 2 * grid + f.Px(16) + f.Px(32) <= f.Viewport.Width - f.Px(16);
		int x = wide ? left + grid + f.Px(16) : left + (inner - grid) / 2, y = wide ? p.Y + f.Px(40) : p.Y + f.Px(40) + cell + f.Px(6) + f.Px(18);
		f.Click(x + mat.Slot % 6 * pitch + cell / 2, y + mat.Slot / 6 * pitch + cell / 2);
		Assert.True(f.Until(() => h.Get<long>("pendingSaleId") > 0));
		long quote = h.Get<long>("pendingSaleId");
		int bw = (inner - f.Px(10)) / 2;
		f.Click(new Rectangle(left + bw + f.Px(10), p.Bottom - f.Px(38) - f.Px(12), bw, f.Px(38)));
		Assert.True(f.Until(() => h.Get<long>("Balance") == bn + quote && Bag(h).Items.All(i => i.Id != mat.Id)));
		Assert.Contains($"{quote:N0} BN을 받았어요", LastNote(h));
	}

	[Fact]
	public void TheCookNpcOpensMagicCookingWhoseRoundEndsInItsProduct()
	{
		using var f = new FrameHarness().Enter();
		var h = f.H;
		Assert.True(f.Until(() => Bag(h).Items.Any(i => i.DefId == 1)));
		var mat = Bag(h).Items.Single(i => i.DefId == 1);
		int held = mat.Quantity;
		ClickNpc(f, 4);
		Assert.True(f.Until(() => h.Get<bool>("craftingOpen") && h.Get<bool>("cookingMode")));
		f.Frames(3);
		// DrawCraftPanel: five material slots, the chance line, the bag's grid; "시작" right of "닫기".
		var v = f.Viewport;
		int cell = f.Px(46), pitch = cell + f.Px(5), grid = 6 * pitch - f.Px(5), pw = Math.Min(grid + f.Px(32), v.Width - f.Px(16));
		int ph = Math.Min(f.Px(70) + f.Px(52) + f.Px(16) + 5 * pitch + f.Px(64), v.Height - f.Px(24));
		var off = (Vector2)h.Call("GetPanelOffset", "craft", pw, ph, v, 12);
		var p = new Rectangle((v.Width - pw) / 2 + (int)off.X, (v.Height - ph) / 2 + (int)off.Y, pw, ph);
		int left = p.X + f.Px(16), inner = pw - f.Px(32), top = p.Y + f.Px(40) + f.Px(52) + f.Px(6) + f.Px(18);
		f.Click(left + (inner - grid) / 2 + mat.Slot % 6 * pitch + cell / 2, top + mat.Slot / 6 * pitch + cell / 2);
		Assert.Equal(new List<long> { mat.Id }, h.Get<List<long>>("pendingIds"));
		int bw = (inner - f.Px(10)) / 2;
		f.Click(new Rectangle(left + bw + f.Px(10), p.Bottom - f.Px(38) - f.Px(12), bw, f.Px(38)));
		Assert.True(f.Until(() => h.Get<int>("activeMinigame") == 8));
		// The classic minigame window's win hands its log to FinishMinigame.
		h.Call("SetGroupMembers", new List<string> { "F" }, "");
		Assert.True(f.Until(() => Bag(h).Items.Any(i => i.DefId == 208) && Bag(h).Items.Single(i => i.Id == mat.Id).Quantity == held - 1));
	}
}
