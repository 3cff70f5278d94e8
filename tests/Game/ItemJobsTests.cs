using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using App.Region;
using Canvas;
using Controls;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Program jobs 11-27 and 40 (jobs, crafting, items, friends, notes, memos, reports, shops, stalls, diamonds), each through
// the game's own entry method against the game-server stand-in.
[Collection("Game")]
public class ItemJobsTests
{
	/// <summary>
	/// SessionGapsTests has the same initializer; ??= keeps whichever queue was created first, so
	/// both classes read one queue.
	/// </summary>
	static ItemJobsTests() => GameServer.Received ??= new ConcurrentQueue<(int, string, JsonObject)>();

	static Harness Open()
	{
		var h = new Harness().Connect();
		// Waits for the inventory, the job list and a balance, then clears the queue so Sent only
		// sees what the test itself causes.
		Assert.True(h.Pump(() => First(h) != null && h.Get<bool>("hasJobList") && h.Get<long>("Balance") > 0));
		GameServer.Received.Clear();
		return h;
	}

	// The next message of that kind the stand-in took from this game's player (null if none came in time).
	static JsonObject Sent(Harness h, string kind, int ms = 3000) => Sent(h.Session.GetPlayerId(), kind, ms);
	/// <summary>
	/// Messages of other kinds, and other players' messages, are dequeued and dropped. A later call
	/// therefore only sees messages after the one returned, and a message without data comes back
	/// as an empty object rather than null.
	/// </summary>
	static JsonObject Sent(int me, string kind, int ms = 3000)
	{
		for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(10))
			while (GameServer.Received.TryDequeue(out var m))
				if (m.Player == me && m.Kind == kind) return m.Data ?? new JsonObject();
		return null;
	}

	static void Push(Harness h, string kind, JsonObject d) => Harness.Server.Push(h.Session.GetPlayerId(), kind, d).Wait();
	static ItemStore Bag(Harness h) => h.Get<ItemStore>("inventory");
	static Item First(Harness h) => Bag(h).Items.FirstOrDefault();
	static string LastNote(Harness h) => h.Get<LogBuffer>("messageLog").Entries()[^1].Message;
	static string Mode(Harness h) => h.Get<object>("currentMode").ToString();

	// A second player on the stand-in, through the game's own session class.
	internal static GameSession Peer()
	{
		// The player id stays 0 until the server's first messages are taken, so the queue is
		// drained until an id arrives or 5 s pass.
		var s = new GameSession(Harness.Url, "token", "peer");
		for (var end = DateTime.Now.AddSeconds(5); s.GetPlayerId() == 0 && DateTime.Now < end; Thread.Sleep(10))
			while (s.TryTake(out _)) { }
		Assert.True(s.GetPlayerId() > 0);
		return s;
	}

	// A shop page in the one catalog message the game reads (stallInfo); seller 0 is its own NPC-shop page (pageIndex 0).
	static JsonObject Catalog(long seller, long id, long price) => new()
	{
		["seller"] = seller,
		["items"] = new JsonArray(new JsonObject { ["itemId"] = id, ["defId"] = id, ["price"] = price, ["qty"] = 5, ["name"] = "tea" })
	};

	// ── one test a job ─────────────────────────────────────────────

	[Fact]
	public void CraftingStartsTheJobsMinigameFromTheChosenMaterialAndEnds()
	{
		using var h = Open();
		h.Call("SelectSlot", 5);
		Assert.True(h.Pump(() => h.Get<int>("currentJobId") == 5));
		h.Call("EnterScene", 5);
		Assert.True(h.Get<bool>("craftingOpen"));
		h.Call("AddMaterial", First(h).Id);
		// The chosen material's id must be the first id submitted.
		Assert.Equal(First(h).Id, (long)Sent(h, "submitMaterials")["ids"][0]);
		h.Call("SendCraftRequest");
		Assert.True(h.Pump(() => h.Get<int>("activeMinigame") == 5));
		// The minigame's classic window closed by its title-bar close box ends the game normally.
		ClassicWindowHost.InitializeWindow();
		App.Panels.ClassicWindow win = null;
		ClassicWindowHost.ShowWindow("minigame", () => new Views.MiniGameView(), (App.Panels.ClassicWindow w) => win = w);
		// Drained once to create the window, and again after the close so its handler runs before
		// the asserts.
		ClassicWindowHost.DrainUiQueue(h.Game);
		Apartments.Models.AppKitStandIn.Close(Harness.GetOn<nint>(win, "nativeWindow"));
		ClassicWindowHost.DrainUiQueue(h.Game);
		Assert.False((bool)Sent(h, "endJob")["failed"]);
		Assert.Equal(0, h.Get<int>("activeMinigame"));
		Assert.False(h.Get<bool>("craftingOpen"));
	}

	[Fact]
	public void RefiningAPickedMaterialStartsTheCooldown()
	{
		using var h = Open();
		// Quantity 3 identifies the refine material. After the cancel below it must be 2: the one
		// unit put in is gone.
		long mat = Bag(h).Items.First(i => i.FileName == "y" && i.Quantity == 3).Id; // the stand-in's refine material
		h.Call("EnterScene", 9);
		Assert.True(h.Get<bool>("refineMode"));
		h.Call("SelectItem", mat, false);
		h.Call("SendSaveRequest");
		Assert.True(h.Pump(() => (bool)h.Call("IsCooldownActive2")));
		Assert.Contains("정제를 시작했어요", LastNote(h));
		h.Call("FlushPendingRepair"); // a cancel ends it and the material put in is lost
		Assert.True(h.Pump(() => !(bool)h.Call("IsCooldownActive2") && Bag(h).Items.First(i => i.Id == mat).Quantity == 2));
	}

	[Fact]
	public void UsingAnAbilitySpendsItsStamina()
	{
		using var h = Open();
		// 100 before and 90 after means the ability cost 10 stamina.
		Assert.True(h.Pump(() => h.Get<int>("userStamina") == 100));
		h.Call("ApplyTextSetting", "wave", "");
		Assert.Equal("wave", (string)Sent(h, "useSkill")["skill"]);
		Assert.True(h.Pump(() => h.Get<int>("userStamina") == 90));
	}

	[Fact]
	public void MyInfoMenuAsksForAndShowsTheServersFigures()
	{
		using var h = Open();
		// Zeroed so 10,000 can only come from the server's reply to the menu.
		h.Set("Balance", 0L);
		// F4 pressed in a classic window opens the game's fourth menu (my info).
		ClassicWindowHost.InitializeWindow();
		App.Panels.ClassicWindow win = null;
		ClassicWindowHost.ShowWindow("friend", () => (App.Panels.ClassicWindow)h.Call("CreateWindow", "friend"), (App.Panels.ClassicWindow w) => win = w);
		ClassicWindowHost.DrainUiQueue(h.Game);
		Apartments.Models.AppKitStandIn.Key(Harness.GetOn<nint>(win, "nativeWindow"), 118);
		ClassicWindowHost.DrainUiQueue(h.Game);
		ClassicWindowHost.CloseWindow("friend");
		ClassicWindowHost.DrainUiQueue(h.Game);
		Assert.Equal("UpperF", Mode(h));
		Assert.True(h.Pump(() => h.Get<long>("Balance") == 10000));
	}

	[Fact]
	public void FriendsListFollowsAFriendshipAndItsEnd()
	{
		using var h = Open();
		using var peer = Peer();
		peer.FriendWith(h.Session.GetPlayerId());
		Assert.True(h.Pump(() => h.Get<StatRecord>("activePanel") != null));
		h.Call("ResolveOffer", h.Get<StatRecord>("activePanel").Id, true);
		// The list is read once; the waits below hold only if the game updates this same instance.
		var friends = h.Get<FriendList>("renderer").Friends;
		Assert.True(h.Pump(() => friends.Any(f => f.UserNumber == peer.GetPlayerId() && f.Online)));
		h.Call("DeleteContact", (long)peer.GetPlayerId(), "peer");
		Assert.True(h.Pump(() => friends.Count == 0));
	}

	[Fact]
	public void NoteIsSentToAPlayerAndShowsInTheInbox()
	{
		using var h = Open();
		using var peer = Peer();
		bool? done = null;
		h.Call("StartLongStringRequest", (long)peer.GetPlayerId(), "peer", "hello there", (Action<bool>)(ok => done = ok));
		Assert.True(h.Pump(() => done == true));
		// The pending request id returns to 0 once the reply is handled.
		Assert.Equal(0, h.Get<long>("pendingMailRequest"));
		h.Call("TryOpenMenu", 5);
		Assert.Equal("LowerD", Mode(h));
		var inbox = h.Get<MessageInbox>("conversations").Messages;
		Assert.True(h.Pump(() => inbox.Any(m => m.Body == "hello there" && m.IsMine && m.PeerNumber == peer.GetPlayerId())));
	}

	[Fact]
	public void MemoIsSavedTrimmedAndComesBackOnReopen()
	{
		using var h = Open();
		h.Call("OpenMemo", 77, "kim");
		Assert.True(h.Pump(() => h.Get<bool>("isMemoLoaded")));
		// The surrounding spaces are dropped on save, and saving closes the panel.
		h.Call("SendMessage", 77, "  kind neighbour  ");
		Assert.False(h.Get<bool>("isMemoPanelOpen"));
		h.Call("OpenMemo", 77, "kim");
		Assert.True(h.Pump(() => h.Get<bool>("isMemoLoaded")));
		Assert.Equal("kind neighbour", h.Get<TextEditor>("memoInput").Text);
	}

	[Fact]
	public void ReportBlockAndBannedWordsAct()
	{
		using var h = Open();
		h.Call("OpenReport", 77, " kim ");
		// The blank lines and spaces collapse into one space in the sent reason, after the
		// reason's label.
		h.Get<TextEditor>("Offer").SetText("a \n\n b");
		h.Call("SubmitReport");
		Assert.True(h.Get<bool>("ReceiptOpen"));
		h.Call("SendReport");
		var report = Sent(h, "report");
		Assert.Equal(77, (int)report["player"]);
		Assert.Equal("불쾌한 말: a b", (string)report["reason"]);
		Assert.False(h.Get<bool>("ReportOpen"));

		h.Call("OpenBlockPanel");
		h.Call("SetBlockOption", "blockNote", true);
		Assert.Equal("blockNote", (string)Sent(h, "setBlockOption")["key"]);
		Assert.Contains("blockNote", h.Get<HashSet<string>>("blockedTypes"));

		h.Set("activeScene", new ItemRenderer(null));
		h.Get<TextEditor>("bannedWordInput").SetText(" spoiler ");
		h.Call("AddBannedWord");
		using var peer = Peer();
		// Chat arrives in order, so once "hello" is logged the earlier message has been handled
		// and its absence means it was filtered.
		peer.SendChat("big spoiler here");
		peer.SendChat("hello");
		var log = h.Get<LogBuffer>("messageLog");
		Assert.True(h.Pump(() => log.Entries().Any(e => e.Message == "hello")));
		Assert.DoesNotContain(log.Entries(), e => e.Message.Contains("spoiler"));
	}

	[Fact]
	public void NpcShopBuysTheSelectedCatalogItemForGameMoney()
	{
		using var h = Open();
		// Seller 0 is the NPC shop, which opens the LowerF mode.
		Push(h, "stallInfo", Catalog(0, 80, 100));
		Assert.True(h.Pump(() => Mode(h) == "LowerF"));
		h.Call("OpenListing", 80L);
		h.Call("BuyItem", 80L, 2);
		var buy = Sent(h, "purchase");
		Assert.Equal(80, (long)buy["item"]);
		Assert.Equal(2, (int)buy["count"]);
		Assert.True(h.Pump(() => Bag(h).Items.Any(i => i.DefId == 80 && i.Quantity == 2)));
	}

	// ── rules the jobs rest on ─────────────────────────────────────

	[Fact]
	public void QuantityMoveOntoATakenSlotGoesToTheFirstFreeOneAndAWholeStackIsSentAsZero()
	{
		using var h = Open();
		var item = First(h);
		h.Call("RebuildSlotIndex");
		// The whole stack is sent with amount 0; a partial move of 2 is sent as 2. The target is
		// the item's own slot, which is taken, so the move lands in slot 1 if the item sits in 0,
		// else in slot 0.
		foreach (var (count, amount) in new[] { (item.Quantity, 0), (2, 2) })
		{
			h.Set("draggedItem", item); h.Set("quantitySlot", item.Slot); h.Set("isMerge", false); h.Set("messageKind", count);
			h.Call("ConfirmQuantity");
			var move = Sent(h, "moveItem");
			Assert.Equal(item.Slot == 0 ? 1 : 0, (int)move["slot"]);
			Assert.Equal(amount, (int)move["amount"]);
			Assert.Null(h.Get<Item>("draggedItem"));
		}
	}

	[Fact]
	public void JobChoiceSendsNothingForTheRefineEntryAnUnknownOrTheCurrentJob()
	{
		using var h = Open();
		h.Call("SelectSlot", 4);
		Assert.True(h.Pump(() => h.Get<int>("currentJobId") == 4));
		foreach (int id in new[] { 9, 2, 4, 6 }) h.Call("SelectSlot", id);
		// The first selectJob is the one from SelectSlot(4) above. The next is 6, so 9, 2 and the
		// repeated 4 sent nothing.
		Assert.Equal(4, (int)Sent(h, "selectJob")["job"]);
		Assert.Equal(6, (int)Sent(h, "selectJob")["job"]);
		Assert.Equal(6, h.Get<int>("lastSelectedJobId"));
	}

	[Fact]
	public void RefinePicksStopAtTheStackSizeAndRefineNeedsACraftJob()
	{
		using var h = Open();
		// Item 901 has a stack of 2; 902 carries no quantity.
		Push(h, "inventory", new JsonObject { ["items"] = new JsonArray(new JsonObject { ["id"] = 901, ["def"] = 81, ["file"] = "y", ["qty"] = 2 }, new JsonObject { ["id"] = 902, ["def"] = 85, ["file"] = "y" }) });
		Assert.True(h.Pump(() => Bag(h).Count == 2));
		h.Call("EnterScene", 9);
		foreach (long id in new[] { 901L, 901L, 901L, 902L }) h.Call("SelectItem", id, false);
		// Three picks of 901 stop at its stack of 2, and 902 is not taken.
		Assert.Equal(new List<long> { 901, 901 }, h.Get<List<long>>("materialIds"));

		h.Set("refineMode", false);
		// With no jobs there is no craft job, so the refine scene must not open.
		h.Get<IList>("jobs").Clear();
		h.Call("EnterScene", 9);
		Assert.False(h.Get<bool>("refineMode"));
	}

	[Fact]
	public void AnAbilityThatCannotBeUsedSaysWhyAndSendsNothing()
	{
		using var h = Open();
		h.Call("TriggerSetting", "wave");
		// Stamina 5 is below the ability's cost of 10, and canUse is false.
		Push(h, "playerState", new JsonObject { ["userStamina"] = 5, ["userLevel"] = 1, ["userExpLevel"] = 1, ["skills"] = new JsonArray(new JsonObject { ["id"] = "wave", ["name"] = "Wave", ["level"] = 1, ["expLevel"] = 1, ["stamina"] = 10, ["targetType"] = 0, ["canUse"] = false }) });
		Assert.True(h.Pump(() => h.Get<int>("userStamina") == 5));
		h.Call("TriggerSetting", "wave");
		Assert.Contains("체력 10 필요", LastNote(h));
		// A short wait is enough when nothing is expected.
		Assert.Null(Sent(h, "useSkill", 300));
	}

	[Fact]
	public void NotesNeedATargetAndTextAndReportOtherNeedsDetails()
	{
		using var h = Open();
		bool? done = null;
		// Player 0 is no target, so the callback reports failure at once.
		h.Call("StartLongStringRequest", 0L, "x", "hi", (Action<bool>)(ok => done = ok));
		Assert.False(done);
		// Empty text is refused the same way, and neither call sends anything.
		h.Call("StartLongStringRequest", 5L, "x", "", (Action<bool>)(ok => done = ok));
		Assert.False(done);
		Assert.Null(Sent(h, "sendPeerMessage", 300));

		h.Call("OpenReport", 77, "");
		// An empty name is shown as the default user label.
		Assert.Equal("사용자", h.Get<string>("TargetName"));
		// Reason 5 with only blanks as details must not open the receipt.
		h.Set("SelectedReason", 5);
		h.Get<TextEditor>("Offer").SetText("   ");
		h.Call("SubmitReport");
		Assert.False(h.Get<bool>("ReceiptOpen"));
		Assert.Contains("기타 신고는", LastNote(h));
	}

	[Fact]
	public void MemoSaveIsIgnoredForAnotherTargetAndCutTo300()
	{
		using var h = Open();
		h.Call("OpenMemo", 78, "lee");
		Assert.True(h.Pump(() => h.Get<bool>("isMemoLoaded")));
		// A save for 79 while 78's memo is open is ignored, and the panel stays open.
		h.Call("SendMessage", 79, "wrong");
		Assert.True(h.Get<bool>("isMemoPanelOpen"));
		h.Call("SendMessage", 78, new string('x', 310));
		// 310 characters are cut to 300.
		Assert.Equal(300, ((string)Sent(h, "saveMemo")["text"]).Length);
	}

	[Fact]
	public void BlockAndBannedWordListsRefuseUnknownsDuplicatesAndOverflow()
	{
		using var h = Open();
		h.Call("OpenBlockPanel");
		h.Call("SetBlockOption", "nonsense", true);
		Assert.Empty(h.Get<HashSet<string>>("blockedTypes"));
		var words = h.Get<List<string>>("bannedWords");
		// w0–w21 are 22 words, then a duplicate w1 and a blank. Only 20 are kept, with no
		// duplicate.
		foreach (var w in Enumerable.Range(0, 22).Select(i => "w" + i).Append("w1").Append("  "))
		{
			h.Get<TextEditor>("bannedWordInput").SetText(w);
			h.Call("AddBannedWord");
		}
		Assert.Equal(20, words.Count);
		Assert.Equal(words.Distinct().Count(), words.Count);
		// Matching is by substring ("aw19b" holds "w19") and is case-sensitive ("W19" does not
		// match).
		Assert.True((bool)h.Call("ContainsBannedWord", "aw19b"));
		Assert.False((bool)h.Call("ContainsBannedWord", "W19"));
	}

	[Fact]
	public void ShopAsksBeforeABigPurchase()
	{
		using var h = Open();
		// A 1,500,000 price must ask first, where the 100 price above bought at once.
		Push(h, "stallInfo", Catalog(0, 81, 1500000));
		Assert.True(h.Pump(() => Mode(h) == "LowerF"));
		h.Call("OpenListing", 81L);
		h.Call("BuyItem", 81L, 1);
		Assert.Contains("이 금액으로 구입할까요", h.Get<string>("activeDialogText"));
		Assert.Null(Sent(h, "purchase", 300));
	}

	[Fact]
	public void StallListingNeedsAnOpenStallAndAPriceInRange()
	{
		using var h = Open();
		long id = First(h).Id;
		// No stall is open yet, so this listing sends nothing.
		h.Call("ListItemForSale", id, 501L, 1);
		Push(h, "stall", new JsonObject { ["slots"] = 4, ["max"] = 4, ["items"] = new JsonArray() });
		Assert.True(h.Pump(() => h.Get<bool>("isManagingStall")));
		h.Call("ListItemForSale", id, 0L, 1);
		// 0 is outside the allowed price range of 1 to 2,000,000,000 BN.
		Assert.Contains("가격은 1~20억 BN", LastNote(h));
		h.Call("ListItemForSale", id, 500L, 1);
		// This first listItem has price 500, so neither the listing before the stall opened nor
		// the 0 price was sent.
		var listed = Sent(h, "listItem");
		Assert.Equal(id, (long)listed["id"]);
		Assert.Equal(500, (long)listed["price"]);
		Assert.Null(Sent(h, "listItem", 300));
	}

	[Fact]
	public void ApartmentNeedsARoomNumberAKnownRoomAndRemodelsOnlyInTheOwnLobby()
	{
		using var f = new FrameHarness().Enter();
		var h = f.H;
		// The lobby is the map's second building entrance (tile 20,9): entering it opens the drawn apartment panel.
		h.Call("HandleLeftClick", Vector2.Transform(new Vector2(656, 300), (Matrix)h.Call("GetCameraMatrix")));
		Assert.True(f.Until(() => h.Get<bool>("isApartmentMenuOpen")));
		// 방 구매, then 구매 (the first room is preselected), then the confirm's 확인: the stand-in finds the BN short.
		Rectangle Right(Rectangle p) => new(p.X + f.Px(26) + (p.Width - f.Px(42)) / 2, p.Bottom - f.Px(46), (p.Width - f.Px(42)) / 2, f.Px(34));
		for (int i = 0; i < 2; i++) f.Click(Right(h.Get<Rectangle>("apartmentBounds")));
		var shop = h.Get<Rectangle>("apartmentBounds");
		// The confirm dialog is at most 270 px wide; the click is on its right button.
		int dw = Math.Min(f.Px(270), shop.Width - f.Px(16)), bw = (dw - f.Px(36)) / 2;
		f.Click(new Rectangle(shop.X + (shop.Width - dw) / 2 + f.Px(22) + bw, shop.Y + (shop.Height + f.Px(150)) / 2 - f.Px(44), bw, f.Px(32)));
		Assert.Equal(0, (int)f.Sent("buyRoom")["index"]);
		Assert.True(f.Until(() => LastNote(h).Contains("BN이 부족")));
		// Cleared so the last check sees only what the three refused calls below might send.
		GameServer.Received.Clear();
		h.Call("VisitRoom", 0);
		Assert.Contains("방문할 호수를 입력해주세요", LastNote(h));
		h.Call("BuyRoom", 9);
		Assert.Contains("방 종류를 먼저 선택해주세요", LastNote(h));
		h.Set("hasOwnedRoom", true);
		h.Call("RemodelRoom", 1);
		Assert.Contains("내 방의 로비에서만", LastNote(h));
		// FirstOrDefault on the tuple queue yields a default tuple whose Kind is null, so null
		// means nothing came from this player.
		Assert.Null(GameServer.Received.FirstOrDefault(m => m.Player == h.Session.GetPlayerId()).Kind);
	}

	/// <summary>
	/// Counts ImportFile calls; a call here stands for a purchase reaching the store.
	/// </summary>
	sealed class Store : IImporter
	{
		public int Calls;
		public bool IsEnabled() => true;
		public void ImportFiles(string[] paths, Action<LocalizedText[]> done = null) { }
		public void ImportFile(string path, Action<LoadState> done = null) => Calls++;
	}

	[Fact]
	public void DiamondsAreRefusedToAGuestAndToAClosedShop()
	{
		using var h = Open();
		var store = new Store();
		MainGame.PurchaseStore = store;
		try
		{
			// Before the purchase flow starts, nothing reaches the store.
			h.Call("BuyDiamondPackage", "dia_11");
			Assert.Equal(0, store.Calls);
			h.Call("BeginPurchaseFlow");
			h.Call("BuyDiamondPackage", "dia_11");
			Assert.Contains("계정 등록 후에", h.Get<string>("purchaseMessage"));
			Assert.Contains("계정 등록 후에", LastNote(h));
			Assert.Equal(0, store.Calls);
			// The static store is reset in finally as well, so no other test sees this one.
			MainGame.PurchaseStore = null; // this desktop has no store: nothing is sold
			h.Call("BuyDiamondPackage", "dia_110");
			Assert.Contains("인앱결제 준비 중", h.Get<string>("purchaseMessage"));
			h.Set("Balance", 0L);
			// Opening menu 3 refetches the balance, while diamonds stay at 0 and no purchase is
			// pending.
			h.Call("TryOpenMenu", 3);
			Assert.True(h.Pump(() => h.Get<long>("Balance") == 10000));
			Assert.Equal(0, h.Get<long>("diamondBalance"));
			Assert.False(h.Get<bool>("isPurchasePending"));
		}
		finally { MainGame.PurchaseStore = null; }
	}
}
