using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using App.Region;
using Canvas;
using Xunit;

namespace Tests.Game;

// Crafting, the NPC shop and its admin, stalls and visiting a house (jobs 13, 23, 24, 28) against the game-server stand-in.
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
		h.Session.A("t17", 77, 100, 5); // the add dialog's 추가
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
}
