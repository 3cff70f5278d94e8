using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using MapData;

namespace Canvas;

// MainGame's network session: one ClientWebSocket; text frames {"t":kind,"d":{…}} out (EnvelopeWriter), {"s","t","d"} in
// (Envelope), audio as binary frames. Incoming envelopes wait in a queue until the game thread takes them (TryTake).
// A dropped socket is reopened (login resent) up to MaxRetries times; then a local "closed" envelope is queued. A ban's
// welcome holds the socket until the ban's seconds run out (GetBanSecondsLeft, the ban screen's countdown); then it is reopened the same way.
public sealed class GameSession : IDisposable
{
	/// <summary>
	/// Shared by every session. Besides bounding the connect, it is also the WebSocket keep-alive
	/// interval and timeout.
	/// </summary>
	public static TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
	/// <summary>
	/// Multiplied by the count of consecutive failures, giving waits of 1 s, 2 s, 3 s and so on
	/// between attempts.
	/// </summary>
	public static TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
	/// <summary>
	/// With 5, the sixth failure in a row ends the session. That allows up to 1+2+3+4+5 = 15 s of
	/// waiting before the "closed" envelope.
	/// </summary>
	public static int MaxRetries = 5;
	private readonly Uri uri;
	private readonly object[] login;
	private readonly CancellationTokenSource cts = new CancellationTokenSource();
	private readonly ConcurrentQueue<Envelope> inbox = new ConcurrentQueue<Envelope>();
	private readonly ConcurrentQueue<(int Peer, byte[] Packet)> audio = new ConcurrentQueue<(int, byte[])>();
	private readonly Channel<(byte[], WebSocketMessageType)> outbox = System.Threading.Channels.Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();
	private ClientWebSocket socket;
	private long requestId;
	private int playerId;
	private bool banned, updateRequired;
	/// <summary>
	/// A banSecondsLeft below 0 means there is no ban countdown.
	/// </summary>
	private double requiredVersion, banSecondsLeft = -1;
	private string banUntil = "", banReason = "", reason = "";
	private long banTakenAt; // Environment.TickCount64 when the ban's seconds came

	/// <summary>
	/// Connecting starts at once on a pool thread. login holds name/value pairs in the form
	/// Serialize expects, and it is sent again on every reconnect.
	/// </summary>
	public GameSession(string url, params object[] login)
	{
		uri = new Uri(url);
		this.login = login;
		_ = Task.Run(Run);
	}

	/// <summary>
	/// Also false between attempts, since socket is null outside a live connection.
	/// </summary>
	public bool Connected => socket?.State == WebSocketState.Open;

	/// <summary>
	/// Runs on the game thread. Welcome fields are cached here when the envelope is taken, not when
	/// it is received, so banTakenAt marks the moment the game saw the ban.
	/// </summary>
	public bool TryTake(out Envelope message)
	{
		if (!inbox.TryDequeue(out message)) return false;
		if (message.Kind == "welcome")
		{
			playerId = message.GetInt("id");
			banned = message.GetFlag("banned");
			updateRequired = message.GetFlag("update");
			requiredVersion = message.GetDouble("version");
			banUntil = message.GetText("banUntil");
			banReason = message.GetText("banReason");
			// A missing banSecs gives -1, meaning no countdown.
			banSecondsLeft = message.GetDouble("banSecs", -1);
			banTakenAt = Environment.TickCount64;
		}
		// Any envelope carrying "reason" overwrites the last one, welcome or not.
		if (message.HasValue("reason")) reason = message.GetText("reason");
		return true;
	}

	private async Task Run()
	{
		// Counts consecutive failures, and only a successful connect resets it.
		int failures = 0;
		while (!cts.IsCancellationRequested)
		{
			using (var ws = new ClientWebSocket())
			using (var live = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
			{
				// A failure while cts is live (timeout, drop or ban cut-off) is swallowed and
				// retried. Once cts is cancelled, any exception ends the loop.
				try
				{
					ws.Options.KeepAliveInterval = ws.Options.KeepAliveTimeout = ConnectTimeout;
					// Arms the connect timeout, which is disarmed right after connecting so the
					// same token can live for the whole connection.
					live.CancelAfter(ConnectTimeout);
					await ws.ConnectAsync(uri, live.Token);
					live.CancelAfter(Timeout.Infinite);
					failures = 0;
					// Published only once the socket is open, because other threads read it
					// through Connected, Close and Dispose.
					socket = ws;
					// Sent straight on the socket before SendLoop starts, so login is the first
					// frame of every connection, ahead of anything queued.
					await ws.SendAsync(Encoding.UTF8.GetBytes(Serialize("login", login)), WebSocketMessageType.Text, true, live.Token);
					Task sending = SendLoop(ws, live.Token);
					await ReceiveLoop(ws, live);
					// When a server close ends ReceiveLoop, cancelling live stops SendLoop.
					// ContinueWith absorbs that cancellation so the await does not throw.
					live.Cancel();
					await sending.ContinueWith(_ => { });
					// A normal close from the server ends the session without a retry; the
					// "closed" envelope still follows.
					if (ws.CloseStatus == WebSocketCloseStatus.NormalClosure) break;
				}
				catch (Exception) when (!cts.IsCancellationRequested)
				{
				}
				catch (Exception)
				{
					break;
				}
				finally
				{
					// Cleared so Connected reports false and Close and Dispose skip the socket
					// between attempts.
					socket = null;
				}
			}
			// A connection that opened and later dropped also counts here: failures goes from 0 to
			// 1, so the reconnect waits one RetryDelay.
			if (++failures > MaxRetries) break;
			// Cancellation during the wait ends the loop at once.
			try { await Task.Delay(RetryDelay * failures, cts.Token); } catch (OperationCanceledException) { break; }
		}
		// Not queued when Close or Dispose cancelled the session. The game thread sees "closed"
		// only when the server or the retry limit ended it.
		if (!cts.IsCancellationRequested) inbox.Enqueue(new Envelope(0, "closed", default));
	}

	/// <summary>
	/// Ends when the token is cancelled, or once the queue is empty after Close has completed the
	/// writer.
	/// </summary>
	private async Task SendLoop(ClientWebSocket ws, CancellationToken token)
	{
		// A frame leaves the queue only after it was sent, so a frame cut off by a drop goes out after the reconnect.
		while (await outbox.Reader.WaitToReadAsync(token))
		{
			// There is a single reader, so the peeked frame is the same one TryRead removes below.
			outbox.Reader.TryPeek(out var frame);
			await ws.SendAsync(frame.Item1, frame.Item2, true, token);
			outbox.Reader.TryRead(out _);
		}
	}

	private async Task ReceiveLoop(ClientWebSocket ws, CancellationTokenSource live)
	{
		CancellationToken token = live.Token;
		// Frames arrive in chunks of up to 16 KB, and message gathers them until EndOfMessage, so
		// larger messages still arrive whole.
		var buffer = new byte[16384];
		var message = new MemoryStream();
		while (true)
		{
			WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, token);
			if (result.MessageType == WebSocketMessageType.Close)
			{
				// Answers the server's close with our own. CancellationToken.None keeps this
				// handshake from being cut off by live's cancellation.
				await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
				return;
			}
			message.Write(buffer, 0, result.Count);
			if (!result.EndOfMessage) continue;
			// Text that fails to parse, and binary frames of 4 bytes or less, are dropped. Either
			// way the stream is reset below for the next message.
			if (result.MessageType == WebSocketMessageType.Text && Envelope.TryParse(message.ToArray().AsMemory(), out Envelope envelope))
			{
				inbox.Enqueue(envelope);
				// The welcome is queued before the timer is armed. A ban with banSecs of 0 or more
				// cuts the socket after that many seconds; the cancelled receive throws and is
				// retried, and login goes out again. With banSecs 30, the socket is cut at 30 s
				// and reconnects 1 s later.
				if (envelope.Kind == "welcome" && envelope.GetFlag("banned") && envelope.GetDouble("banSecs", -1) >= 0) live.CancelAfter(TimeSpan.FromSeconds(envelope.GetDouble("banSecs")));
			}
			else if (result.MessageType == WebSocketMessageType.Binary && message.Length > 4)
				audio.Enqueue((BitConverter.ToInt32(message.GetBuffer(), 0), message.ToArray()[4..]));
			message.SetLength(0);
		}
	}

	/// <summary>
	/// fields alternate name and value, an odd trailing item is ignored, and every name must be a
	/// string. ("x", 3, "y", 4) writes "x":3,"y":4.
	/// </summary>
	internal static string Serialize(string kind, object[] fields) => EnvelopeWriter.Serialize(kind, w =>
	{
		for (int i = 0; i + 1 < fields.Length; i += 2)
		{
			w.WritePropertyName((string)fields[i]);
			JsonSerializer.Serialize(w, fields[i + 1]);
		}
	});

	/// <summary>
	/// Never blocks because the channel is unbounded. TryWrite refuses only after Close has
	/// completed the writer, and the frame is then silently dropped.
	/// </summary>
	private void Send(string kind, params object[] fields) => outbox.Writer.TryWrite((Encoding.UTF8.GetBytes(Serialize(kind, fields)), WebSocketMessageType.Text));

	// A relayed voice frame: the sender's id (4 bytes, little-endian), then the Opus packet.
	public bool TryTakeAudio(out (int Peer, byte[] Packet) frame) => audio.TryDequeue(out frame);

	/// <summary>
	/// The array is queued by reference, not copied, so changing it before it goes out changes what
	/// is sent.
	/// </summary>
	public void SendAudio(byte[] data) => outbox.Writer.TryWrite((data, WebSocketMessageType.Binary));

	/// <summary>
	/// Completes the writer so SendLoop drains what is queued, waits up to 1 s for that and 1 s for
	/// the close handshake, then cancels. Errors are ignored, and the whole call can block for
	/// about 2 s.
	/// </summary>
	public void Close()
	{
		outbox.Writer.TryComplete();
		try { outbox.Reader.Completion.Wait(1000); socket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); } catch { }
		cts.Cancel();
	}

	/// <summary>
	/// Aborts without a close handshake, so frames still queued are lost.
	/// </summary>
	public void Dispose()
	{
		cts.Cancel();
		socket?.Abort();
	}

	/// <summary>
	/// Thread-safe, with the first id being 1. Purchase returns its id so the reply can be matched
	/// to it.
	/// </summary>
	public long NextRequestId() => Interlocked.Increment(ref requestId);
	public int GetPlayerId() => playerId;
	public int GetLocalId() => GetPlayerId();
	public int GetLocalPlayerId() => GetPlayerId();
	/// <summary>
	/// Never null; it reads 0 until a welcome has been taken.
	/// </summary>
	public int? LocalPlayerId() => playerId;
	public bool IsBanned() => banned;
	public bool IsUpdateRequired() => updateRequired;
	public double GetRequiredVersion() => requiredVersion;
	public string GetBanUntil() => banUntil;
	public string GetBanReason() => banReason;
	public double GetBanSecondsLeft() => banSecondsLeft < 0 ? banSecondsLeft : Math.Max(0, banSecondsLeft - (Environment.TickCount64 - banTakenAt) / 1000.0); // counts down from when the ban came
	public string GetReason() => reason;

	/// <summary>
	/// logout is queued before Close completes the writer, so it goes out during the drain.
	/// </summary>
	public void Logout() { Send("logout"); Close(); }
	public void SendChat(string text) => Send("chat", "text", text);
	public void Sever(float seconds) => Send("sever", "secs", seconds);
	public void TravelTo(string map) => Send("travelTo", "map", map);
	public void RequestStalls() => Send("requestStalls");
	public void LeaveQueue() => Send("leaveQueue");
	public void KeepWaiting() => Send("keepWaiting");
	public void CancelQueue() => Send("cancelQueue");
	public void MoveTo(int x, int y) => Send("moveTo", "x", x, "y", y);
	public void MoveSelection(int x, int y) => Send("moveSelection", "x", x, "y", y);
	public void SendInteract(int kind, int x, int y, bool near) => Send("sendInteract", "kind", kind, "x", x, "y", y, "near", near);
	public void RunScript(string key) => Send("runScript", "key", key);
	public void InspectScript(string key) => Send("inspectScript", "key", key);
	public void EnterBuilding(int id) => Send("enterBuilding", "id", id);
	public void OpenShop(int id) => RequestStallView(id);
	public long Purchase(long item, string preorder, int count) { long id = NextRequestId(); Send("purchase", "req", id, "item", item, "preorder", preorder, "count", count); return id; }
	public long PurchaseFromPage(int page, long item) { long id = NextRequestId(); Send("purchaseFromPage", "req", id, "page", page, "item", item); return id; }
	public void StartPurchase(string product, int slot) => Send("purchaseStart", "product", product, "slot", slot);
	public void SubmitReceipt(string product, long amount, string transaction, string receipt) => Send("submitReceipt", "product", product, "amount", amount, "transaction", transaction, "receipt", receipt);
	public void RemoveShopListing(string shop, long listing) => Send("removeShopListing", "shop", shop, "listing", listing);
	public void AddShopListing(string shop, int item, int price, long stock) => Send("addShopListing", "shop", shop, "item", item, "price", price, "stock", stock);
	public void UpdateShopListing(string shop, long listing, int field, long value) => Send("updateShopListing", "shop", shop, "listing", listing, "field", field, "value", value);
	public void SubmitSelection(int index) => Send("submitSelection", "index", index);
	public void RequestChargeInfo() => Send("requestChargeInfo");
	public void RequestPage(int page) => RequestStallView(page);
	public void RequestCategory(string category) => RunScript(category);
	public void RefreshInventory() => Send("refreshInventory");
	public void UseItem(long id) => Send("useItem", "id", id);
	public void UseItem(int id, int target) => Send("useItem", "id", id, "target", target);
	public void MoveItem(long id, string to, int slot, int amount) => Send("moveItem", "id", id, "to", to, "slot", slot, "amount", amount);
	public void SendInventoryMove(long id, string to, int x, int y) => Send("sendInventoryMove", "id", id, "to", to, "x", x, "y", y);
	public void EquipItem(int index) => Send("equipItem", "index", index);
	public void UnequipItem(int index) => Send("unequipItem", "index", index);
	public void MoveToBag(int index, int slot) => Send("moveToBag", "index", index, "slot", slot);
	public void DropItem(int id, int count) => Send("dropItem", "id", id, "count", count);
	public void PlaceItem(long id, int slot) => Send("placeItem", "id", id, "slot", slot);
	public void SetItemLocked(long id, bool locked) => Send("setItemLocked", "id", id, "locked", locked);
	public void ExpandInventory(long cost) => Send("expandInventory", "cost", cost);
	public void ToggleItem(long id, bool on) => Send("toggleItem", "id", id, "on", on);
	public void RequestRemove(long id) => Send("requestRemove", "id", id);
	/// <summary>
	/// A null color is written as JSON null.
	/// </summary>
	public void SendItemState(long id, int x, int y, int variant, int? color) => Send("sendItemState", "id", id, "x", x, "y", y, "variant", variant, "color", color);
	/// <summary>
	/// Each pair goes out as a two-element array, [name, sealed].
	/// </summary>
	public void UpdateSealedItems(List<(string Name, bool Sealed)> items) => Send("updateSealedItems", "items", items.Select(t => new object[] { t.Name, t.Sealed }));
	public void SellToDealer(List<long> ids) => Send("sellToDealer", "ids", ids);
	public void SendResell(List<long> ids) => Send("sendResell", "ids", ids);
	public void UseRepairItem(long id, long target) => Send("useRepairItem", "id", id, "target", target);
	public void SendRepair(long id, string state) => Send("sendRepair", "id", id, "state", state);
	public void RepairItem(long id, string state) => Send("repairItem", "id", id, "state", state);
	public void FlushRepair() => Send("repairFlush");
	public void SendRefine(List<long> ids, long job, List<int> levels) => Send("sendRefine", "ids", ids, "job", job, "levels", levels);
	public void StartRefine(List<long> ids, long job, List<int> levels) => Send("startRefine", "ids", ids, "job", job, "levels", levels);
	public void SelectJob(int job) => Send("selectJob", "job", job);
	public void ChangeJob(int job) => Send("changeJob", "job", job);
	public void EndJob(bool failed) => Send("endJob", "failed", failed);
	public void SendCraft(List<long> ids, bool cooking) => Send("sendCraft", "ids", ids, "cooking", cooking);
	public void SubmitMaterials(List<long> ids, bool cooking) => Send("submitMaterials", "ids", ids, "cooking", cooking);
	public void StartCraft(List<long> ids, bool cooking) => Send("startCraft", "ids", ids, "cooking", cooking);
	public void SendCookingInput(bool hit) => Send("sendCookingInput", "hit", hit);
	public void CancelCooking() => Send("cancelCooking");
	public void EndCooking() => Send("endCooking");
	public void SendMinigameResult(string log, string result) => Send("minigameResult", "log", log, "result", result);
	public void SendRoundProgress(int value) => Send("roundProgress", "value", value);
	public void SendRoundTimeout() => Send("roundTimeout");
	public void UseSkill(string skill, string argument) => Send("useSkill", "skill", skill, "argument", argument);
	public void SendCaptcha(string code) => Send("captcha", "code", code);
	public void ListItem(long id, long price, int quantity) => Send("listItem", "id", id, "price", price, "quantity", quantity);
	public void ListStallItem(long id, long price, int slot) => Send("listStallItem", "id", id, "price", price, "slot", slot);
	public void CancelListing(long id) => Send("cancelListing", "id", id);
	public void SetStallOpen(bool open) => Send("setStallOpen", "open", open);
	public void RefreshStall() => Send("refreshStall");
	public void RequestStallManage(bool open) => SetStallOpen(open);
	public void RequestStallView(int seller) => Send("requestStallView", "seller", seller);
	public void ViewStall(int seller) => RequestStallView(seller);
	public void SearchStallItems(string text) => Send("searchStallItems", "text", text);
	public void RequestFilteredStalls(string filter) => Send("requestFilteredStalls", "filter", filter);
	public void StoreInWarehouse(string box, long id, int slot) => Send("storeInWarehouse", "box", box, "id", id, "slot", slot);
	public void RetrieveFromWarehouse(string box, int slot, int target) => Send("retrieveFromWarehouse", "box", box, "slot", slot, "target", target);
	public void MoveInWarehouse(string box, int from, int to) => Send("moveInWarehouse", "box", box, "from", from, "to", to);
	public void MoveStorageItem(string box, int plot, int slot) => MoveInWarehouse(box, plot, slot);
	public void TransferStorageItem(string box, long id, int slot) => StoreInWarehouse(box, id, slot);
	public void TransferStorageItem(string box, int slot, int target) => RetrieveFromWarehouse(box, slot, target);
	public void TransferOwnership(string buyer) => Send("transferOwnership", "buyer", buyer);
	public void SendTradeRequest(int player) => Send("sendTradeRequest", "player", player);
	public void TradeWith(int player) => Send("tradeWith", "player", player);
	public void SendTradeOffer(string ids, long amount) => Send("tradeOffer", "ids", ids, "amount", amount);
	public void AcceptTrade(int id) => Send("acceptTrade", "id", id);
	public void DeclineTrade(int id) => Send("declineTrade", "id", id);
	public void CancelTrade(int id) => Send("cancelTrade", "id", id);
	public void ConfirmTrade() => Send("confirmTrade");
	public void CancelTradeOffer() => Send("cancelTradeOffer");
	public void RespondToOffer(long id, bool accept) => Send("respondToOffer", "id", id, "accept", accept);
	public void RequestFriends() => Send("requestFriends");
	public void SendFriendRequest(int player) => Send("sendFriendRequest", "player", player);
	public void FriendWith(int player) => Send("friendWith", "player", player);
	public void RespondToRequest(long id, bool accept) => Send("respondToRequest", "id", id, "accept", accept);
	public void BreakFriendship(long player) => Send("breakFriendship", "player", player);
	public void SetFriendFavorite(long player, bool on) => Send("setFriendFavorite", "player", player, "on", on);
	public void SummonFriend(long player) => Send("summonFriend", "player", player);
	public void MoveToFriend(long player) => Send("moveToFriend", "player", player);
	public void FollowPlayer(int player) => SendFriendRequest(player);
	public void BlockPlayer(int player) => SendTradeRequest(player);
	public void ReportPlayer(int player) => SendPraise(player);
	public void Report(int player, string reason) => Send("report", "player", player, "reason", reason);
	public void SetBlocked(int player, bool on) => Send("setBlocked", "player", player, "on", on);
	public void SetPlayerPinned(int player, bool on) => SetBlocked(player, on);
	public void SetPlayerFlag(long player, bool on) => Send("setPlayerFlag", "player", player, "on", on);
	public void SetRefusal(string key, bool on) => SetOption(key, on);
	public void SetBlockOption(string key, bool on) => Send("setBlockOption", "key", key, "on", on);
	public void RequestProfile(long player) => Send("requestProfile", "player", player);
	public void RequestMyInfo() => RefreshFamily();
	public void RequestLiveState() => Send("requestLiveState");
	public void RequestMemo(int player) => Send("requestMemo", "player", player);
	public void SaveMemo(int player, string text) => Send("saveMemo", "player", player, "text", text);
	public void SendPraise(int player) => Send("sendPraise", "player", player);
	public void RequestAwards() => RequestOwnAwards();
	public void RequestAwards(int player) => Send("requestAwards", "player", player);
	public void RequestOwnAwards() => Send("requestOwnAwards");
	public void SaveAwardOrder(List<(string, bool)> order) => Send("saveAwardOrder", "order", order.Select(t => new object[] { t.Item1, t.Item2 }));
	public void RequestQuests() => Send("requestQuests");
	public void DismissQuests() => Send("dismissQuests");
	public void RequestNotes() => Send("requestNotes");
	public void RequestMailbox() => RequestNotes();
	public void MarkMessageRead(long id) => Send("markMessageRead", "id", id);
	public void DeleteConversation(long id) => Send("deleteConversation", "id", id);
	public void SendPeerMessage(long req, long player, string text) => Send("sendPeerMessage", "req", req, "player", player, "text", text);
	public void SendGroupMessage(long req, int group, string text) => Send("sendGroupMessage", "req", req, "group", group, "text", text);
	public void SendNamedMessage(long req, string name, string text) => Send("sendNamedMessage", "req", req, "name", name, "text", text);
	public void CheckNickname(string name) => Send("checkNickname", "name", name);
	public void RequestNameShop() => Send("requestNameShop");
	public void RequestBoard(string id) => Send("requestBoard", "id", id);
	public void PlaceBid(string board, long bid, string photo, string text) => Send("placeBid", "board", board, "bid", bid, "photo", photo, "text", text);
	public void AttachImage(string a, string b, string c, string d) => Send("attachImage", "a", a, "b", b, "c", c, "d", d);
	public void ReportImageViewed(int player) => Send("reportImageViewed", "player", player);
	public void RingDoorbell(int room) => Send("ringDoorbell", "room", room);
	public void BuyRoom(int index) => Send("buyRoom", "index", index);
	public void RemodelRoom(int index) => Send("remodelRoom", "index", index);
	public void MoveHouse() => Send("moveHouse");
	public void VisitRoom(int room) => Send("visitRoom", "room", room);
	public void BuyApartment(int room) => Send("buyApartment", "room", room);
	public void RemodelApartment(int room) => Send("remodelApartment", "room", room);
	public void MoveIn() => Send("moveIn");
	public void VisitHouse(long id) => Send("visitHouse", "id", id);
	public void RequestClubs() => Send("requestClubs");
	public void RequestPopularClubs() => Send("requestPopularClubs");
	public void ReorderClubs(List<long> ids) => Send("reorderClubs", "ids", ids);
	public void OpenClub(long club) => Send("openClub", "club", club);
	public void CreateClub(string name) => Send("createClub", "name", name);
	public void CreateClubNamed(string name) => Send("createClubNamed", "name", name);
	public void JoinClub(string name) => Send("joinClub", "name", name);
	public void JoinClubByCode(string code) => Send("joinClubCode", "code", code);
	public void OpenClubThread(long thread) => Send("openClubThread", "thread", thread);
	public void AppointSubManager(long club, string name) => Send("appointSubManager", "club", club, "name", name);
	public void DismissSubManager(long club, long player) => Send("dismissSubManager", "club", club, "player", player);
	public void ResignSubManager(long club) => Send("resignSubManager", "club", club);
	public void SetClubPublic(long club, bool on) => Send("setClubPublic", "club", club, "on", on);
	public void SetClubClosing(long club, bool on) => Send("setClubClosing", "club", club, "on", on);
	public void AppointMember(long club, long player) => Send("appointMember", "club", club, "player", player);
	public void AppointByName(long club, string name) => Send("appointByName", "club", club, "name", name);
	public void SetClubFlag(long club, bool on) => Send("setClubFlag", "club", club, "on", on);
	public void SetClubTimer(long club, bool on) => Send("setClubTimer", "club", club, "on", on);
	public void DissolveClub(long club) => Send("dissolveClub", "club", club);
	public void RefreshFamily() => Send("refreshFamily");
	public void Propose(string name) => Send("propose", "name", name);
	public void Divorce() => Send("divorce");
	public void CancelDivorce() => Send("cancelDivorce");
	public void CreateFamilyRoom() => Send("createFamilyRoom");
	public void LeaveOriginFamily() => Send("leaveOriginFamily");
	public void ResetFamily() => CancelDivorce();
	public void SetFamilyFlag(bool on) => OpenFamilyRoom(on);
	public void AddChild(string name) => Send("addChild", "name", name);
	public void RemoveChild(string name) => Send("removeChild", "name", name);
	public void OpenFamilyRoom(bool other) => Send("openFamilyRoom", "other", other);
	public void EnterFamilyRoom(bool other) => OpenFamilyRoom(other);
	public void AdoptPet(int species, string name) => Send("adoptPet", "species", species, "name", name);
	public void RequestPetInfo(long pet) => Send("petInfo", "pet", pet);
	public void RequestPetBag() => Send("petBag");
	public void SetPetFollow(bool follow) => Send("petFollow", "follow", follow);
	public void PutInPetBag(long item, int slot) => Send("petBagPut", "item", item, "slot", slot);
	public void TakeFromPetBag(int from, int to) => Send("petBagTake", "from", from, "to", to);
	public void SwapInPetBag(int from, int to) => Send("petBagSwap", "from", from, "to", to);
	public void EquipPetItem(int slot) => Send("petEquip", "slot", slot);
	public void FeedPet(int slot) => Send("petFeed", "slot", slot);
	public void UnequipPetItem(int slot) => Send("petUnequip", "slot", slot);
	public void AnswerImport(bool accept) => Send("importAnswer", "accept", accept);
	public void SetOption(string key, bool on) => Send("setOption", "key", key, "on", on);
	public void SetAutoTranslate(bool on) => Send("setAutoTranslate", "on", on);
	public void SetAudioMute(bool on) => Send("setAudioMute", "on", on);
	public void SetWindowOpen(bool on) => Send("setWindowOpen", "on", on);
	public void SetHostEnabled(bool on) => Send("setHostEnabled", "on", on);
	public void SaveSettings(string settings) => Send("saveSettings", "settings", settings);
	public void SendAdConsent(bool ads, bool night, string source) => Send("sendAdConsent", "ads", ads, "night", night, "source", source);
	public void SendClientInfo(string user, string environment, string platform) => Send("sendClientInfo", "user", user, "environment", environment, "platform", platform);
	public void ReportError(string category, string type, string message, string stack, string platform, string details) => Send("reportError", "category", category, "type", type, "message", message, "stack", stack, "platform", platform, "details", details);
	public void DeleteAccount() => Send("deleteAccount");
	public void SubmitText(string text) => Send("submitText", "text", text);
	public void NotifyModeOpened() => Send("notifyModeOpened");
	public void NotifyModeReset() => Send("notifyModeReset");
	public void NotifyHostOfId(long id) => Send("notifyHostOfId", "id", id);
	public void NotifyHostRemoved(long id) => Send("notifyHostRemoved", "id", id);
	public void NotifyHostDetached(long id) => Send("notifyHostDetached", "id", id);
	public void NotifyHostEnded(long id) => Send("notifyHostEnded", "id", id);
	public void NotifyHostClosed(long id) => Send("notifyHostClosed", "id", id);
}
