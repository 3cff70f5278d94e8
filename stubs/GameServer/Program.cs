// Stand-in for the game's server (the client's GameSession, GARVINEX_SERVER=ws://127.0.0.1:5299/ws).
// Loopback only. Plain in-memory state (players, map, position, items, game money, notes); each message kind the client
// sends gets the smallest reply computed from it. Diamond (cash) purchases are billing: never credited, answered unpaid.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = int.TryParse(Environment.GetEnvironmentVariable("GAMESERVER_PORT"), out var p) ? p : 5299;
Console.WriteLine($"game server stand-in on ws://127.0.0.1:{port}/ws");
await GameServer.Listen(port);

sealed class Player
{
    public int Id; public string Name = ""; public string Map = "00103"; public int X = 10, Y = 10, Job;
    public readonly Dictionary<int, int> JobLevels = new() { [4] = 2, [5] = 1, [6] = 1, [7] = 1 }; // the jobs held and their levels
    public long Money = StartMoney; public static long StartMoney = long.TryParse(Environment.GetEnvironmentVariable("GAMESERVER_START_BN"), out var bn) ? bn : 10000; // BN each player starts with
    public readonly List<(long Id, long Type, int Count)> Items = new();
    public readonly HashSet<int> Friends = new(), Favorites = new(); // the friends, and those marked favourite
    public readonly HashSet<long> Locked = new(); public readonly List<(long Id, long Price)> Stall = new(); public int Stamina = 100;
    public Player Partner, Spouse; public readonly List<long> Offer = new(); public long OfferBn; public bool TradeLock, Room, House, Pet, Guest; public string PetName = ""; public int PetSprite; public DateTime PetHatch; // the egg's frame set and hatch time
    public List<string> Children = new(); public int Moves; public readonly Dictionary<int, (long Id, long Type, int Count)> Box = new();
    public bool StallOpen; public long StallMat; // the stall item the open stall was opened with
    public string Captcha = ""; public int CaptchaTries; public DateTime CaptchaDue; // the open anti-macro code ("" = none), the tries left, its deadline
    public List<long> Craft; public bool Cooking; public string HouseMap = "00103"; // the materials of the craft under way; the map whose outskirts hold the house
    public CancellationTokenSource Refine; // the refine under way (the repairFlush cancel stops it)
    public int AptRoom, AptKind; public string AptMap = ""; // the own apartment room (0 = none), its kind (index into Rooms) and its lobby's map
    public readonly Dictionary<long, int> Slots = new(); public int Cap = 30; // bag slots by item id (given lazily, lowest free), bag size
    public readonly Dictionary<int, (long Id, long Type, int Count)> PetBag = new(); public readonly HashSet<long> PetWear = new(); // the pet's bag (PetSlots slots) and the ids it wears
    public readonly Dictionary<string, int> Quests = new(); public bool QuestsSkipped; // newcomer quest counts by code; the list dismissed
    public readonly ConcurrentDictionary<string, int> Earned = new(); public List<(string Code, bool Hidden)> AwardOrder = new(); // award counts by code; the order and hidden flags the player saved
    public bool Ads, Night; // the ad and night notification consent
    public WebSocket Socket; public long Seq; public readonly SemaphoreSlim Lock = new(1, 1);
    public readonly HashSet<int> Blocked = new(); public readonly HashSet<string> Refused = new(); // the players this one blocks, the requests it refuses (setOption keys)
    public string Key = ""; // the account token, else the device id: what a ban holds on to
    public string QueueFor; public bool OnQueueScreen; // the crowded map asked for (in line once keepWaiting), whether its queue screen shows
}

public sealed class GameServer
{
    public static async Task Listen(int port)
    {
        var server = Current = new GameServer();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/ws/");
        listener.Start();
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            _ = Task.Run(async () => await server.Serve((await ctx.AcceptWebSocketAsync(null)).WebSocket));
        }
    }

    // For tests: the last server started, the messages it took once a test sets Received (binary frames as "audio"), and a way to send one unasked.
    public static GameServer Current;
    public static ConcurrentQueue<(int Player, string Kind, JsonObject Data)> Received;
    public Task Push(int player, string kind, JsonObject d) => SendTo(players[player], kind, d);

    static readonly (string Num, string Name)[] Maps = { ("00103", "Park"), ("00104", "Market"), ("00105", "Harbor") };
    const long BroadcastCoupon = 90; // the item def of the broadcast coupon (중계방송 쿠폰)
    const long StallItem = 91; // the item def of the stall (좌판): using it opens the stall where its owner stands
    const long MarriageCost = 100000; // 혼인신고, paid by the proposer
    const long FamilyRoomCost = 10000000; // 가족방, paid by the spouse who buys it
    static readonly (int Id, string Name)[] Jobs = { (1, "Forager"), (2, "Fairy catcher"), (3, "Miner"), (4, "Tailor"), (5, "Cook"), (6, "Smith"), (7, "Merchant") };
    static readonly double RequiredVersion = double.TryParse(Environment.GetEnvironmentVariable("GAMESERVER_REQUIRED_VERSION"), System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0; // set: every login is told to update to it
    const long MerchantCost = 100000; // the job agency's price of the merchant (거래사)
    readonly ConcurrentDictionary<int, Player> players = new();
    readonly ConcurrentDictionary<string, string> memos = new();
    readonly ConcurrentDictionary<string, string> synced = new(); // the synced settings (saveSettings) by Player.Key
    readonly ConcurrentDictionary<string, (bool Ads, bool Night)> consents = new(); // the ad and night notice choice (sendAdConsent) by Player.Key
    readonly List<(long Id, int From, int To, string Body, string Created)> notes = new();
    readonly HashSet<long> readNotes = new(); readonly HashSet<(int Player, long Note)> goneNotes = new(); // the notes their recipient read; the notes a player deleted (a conversation deleted)
    readonly List<(long Id, string Name, int Owner, HashSet<int> Members)> clubs = new();
    readonly ConcurrentDictionary<string, List<(long Id, long Def, long Price, long Stock, long Diamonds, long Order, long Days)>> shops = new();
    readonly ConcurrentDictionary<long, (string Kind, Player From, Player To)> asks = new();
    readonly ConcurrentDictionary<string, (DateTime Until, string Reason)> bans = new(); // by Player.Key: a reported player is banned for BanSecs
    public static double BanSecs = double.TryParse(Environment.GetEnvironmentVariable("GAMESERVER_BAN_SECS"), out var bs) ? bs : 3600; // a report's ban: an hour, or GAMESERVER_BAN_SECS
    readonly ConcurrentDictionary<string, bool> checks = new(); // by Player.Key: an anti-macro check not passed yet, asked again at the next login
    readonly List<Player> line = new(); // the players waiting for a crowded map, in order
    int nextId = 1000; long nextItem = 1;

    List<(long Id, long Def, long Price, long Stock, long Diamonds, long Order, long Days)> Shop(string id) => shops.GetOrAdd(id, _ => new());
    public GameServer() => Shop("npc2").Add((Interlocked.Increment(ref nextItem), BroadcastCoupon, 100, 99, 0, 0, 0)); // the script NPC's shop (runScript "npc2")
    JsonObject ShopAdmin(string shop)
    {
        lock (Shop(shop))
            return new() { ["shop"] = shop, ["name"] = "Shop " + shop, ["listings"] = new JsonArray(Shop(shop).OrderBy(x => x.Order).Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["def"] = x.Def, ["name"] = "item " + x.Def, ["price"] = x.Price, ["diamonds"] = x.Diamonds, ["stock"] = x.Stock, ["order"] = x.Order, ["days"] = x.Days }).ToArray()) };
    }

    public async Task Serve(WebSocket ws)
    {
        Player me = null;
        var buf = new byte[65536];
        var ms = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); break; }
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                byte[] data = ms.ToArray(); ms.SetLength(0);
                if (r.MessageType != WebSocketMessageType.Text)
                {
                    // Voice: relayed to the others on the same map, prefixed with the sender's id (4 bytes, little-endian).
                    if (me == null) continue;
                    Received?.Enqueue((me.Id, "audio", null));
                    foreach (var o in players.Values.Where(o => o != me && o.Map == me.Map).ToList()) await SendTo(o, null, null, BitConverter.GetBytes(me.Id).Concat(data).ToArray());
                    continue;
                }
                var msg = JsonNode.Parse(data);
                string t = (string)msg["t"]; var d = msg["d"] as JsonObject ?? new JsonObject();
                if (t == "login") me = await Login(ws, d);
                else if (me != null) { Received?.Enqueue((me.Id, t, d)); if (await Handle(me, t, d)) break; }
            }
        }
        catch (Exception e) when (e is WebSocketException || e is JsonException) { }
        if (me != null) { players.TryRemove(me.Id, out _); if (me.Partner != null) me.Partner.Partner = null; }
        if (me != null) await Leave(me);
        if (me != null) { lock (line) line.Remove(me); await Admit(me.Map); await Positions(me.QueueFor); }
    }

    async Task<Player> Login(WebSocket ws, JsonObject d)
    {
        string birth = (string)d["birth"] ?? "";
        if (DateTime.TryParse(birth, out var born) && born.AddYears(16) > DateTime.Today)
        {
            await SendTo(new Player { Socket = ws }, "underage", new JsonObject { ["reason"] = "underage" });
            return null;
        }
        string key = ((string)d["token"] ?? "").Length > 0 ? (string)d["token"] : (string)d["device"] ?? "";
        if (key.Length > 0 && bans.TryGetValue(key, out var ban) && ban.Until > DateTime.UtcNow) // a banned account gets the ban's end, reason and seconds left, and no more
        {
            await SendTo(new Player { Socket = ws }, "welcome", new JsonObject { ["id"] = 0, ["banned"] = true, ["update"] = false, ["version"] = 0, ["banUntil"] = ban.Until.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), ["banReason"] = ban.Reason, ["banSecs"] = (long)(ban.Until - DateTime.UtcNow).TotalSeconds });
            return null;
        }
        var me = new Player { Id = Interlocked.Increment(ref nextId), Socket = ws, Key = key };
        me.Guest = ((string)d["token"] ?? "").Length == 0; me.Name = me.Guest && birth.Length > 0 ? "손님" : "player" + me.Id; // a new guest is 손님 until it names itself
        me.House = !me.Guest; // a member starts with a house (리치빌) in the outskirts: a move to an apartment lobby empties it, the owner may sell it
        me.Items.Add((Interlocked.Increment(ref nextItem), 1, 3));
        foreach (var (def, n, slot, x) in new[] { (StallItem, 1, 27, new JsonObject { ["name"] = "좌판" }), (80L, 3, 28, new JsonObject { ["file"] = "y" }), (9L, 1, 29, new JsonObject { ["cat"] = "costume", ["dur"] = 3, ["detail"] = "{\"preorder[2]\":5}" }) }) // a stall, a refine material and a costume to repair, in the bag's last slots
        { long id = Interlocked.Increment(ref nextItem); me.Items.Add((id, def, n)); Extra[id] = x; me.Slots[id] = slot; }
        players[me.Id] = me;
        await SendTo(me, "welcome", new JsonObject { ["id"] = me.Id, ["name"] = me.Name, ["linked"] = ((string)d["token"] ?? "").Length > 0, ["banned"] = false, ["update"] = RequiredVersion > 0, ["version"] = RequiredVersion });
        if (me.Guest && birth.Length > 0) await SendTo(me, "nicknameRequired", new JsonObject()); // a new guest (start with a birth date) names itself first
        await SendTo(me, "playerState", PlayerState(me));
        await SendTo(me, "friends", FriendList(me)); // this login's own friends: the client's list is refilled, not kept from an earlier login
        await SendTo(me, "jobs", JobList(me));
        await SendTo(me, "mapList", new JsonObject { ["maps"] = new JsonArray(Maps.Select(m => (JsonNode)new JsonObject { ["num"] = m.Num, ["name"] = m.Name }).ToArray()) });
        await SendTo(me, "map", MapPayload(me));
        await Arrive(me);
        await SendTo(me, "inventory", Inventory(me));
        await SendTo(me, "myInfo", MyInfo(me));
        (me.Ads, me.Night) = consents.GetValueOrDefault(me.Key);
        await SendTo(me, "adConsent", new JsonObject { ["prompt"] = !consents.ContainsKey(me.Key), ["ads"] = me.Ads, ["night"] = me.Night }); // prompt: no choice made yet
        if (!me.Guest) await SendTo(me, "settings", new JsonObject { ["settings"] = synced.GetValueOrDefault(me.Key, "") }); // a guest has no account to keep them: no sync
        if (checks.ContainsKey(me.Key)) await AskCaptcha(me); // a check not passed before the connection ended
        return me;
    }

    // The map's buildings: its name's hall and shop, at fixed map-image points.
    static JsonObject MapPayload(Player me) => new() { ["map"] = me.Map, ["on"] = 1, ["stops"] = new JsonArray(), ["bldgs"] = new JsonArray(new[] { ("Hall", 120, 80), ("Shop", 300, 200) }.Select(b => (JsonNode)new JsonObject { ["n"] = Maps.First(m => m.Num == me.Map).Name + " " + b.Item1, ["x"] = b.Item2, ["y"] = b.Item3 }).ToArray()) };

    // The people on a map: the other players there and the map's fixed NPCs (a job NPC, a script NPC, kinds 102, 8, 5 the junk dealer and 4 the cook); its building.
    static readonly (int Gen, string Key)[] Npcs = { (101, ""), (0, "npc2"), (102, ""), (8, ""), (5, ""), (4, "") };
    static JsonObject Entity(Player p) => new() { ["id"] = p.Id, ["name"] = p.Name, ["level"] = 1, ["x"] = p.X, ["y"] = p.Y, ["pinned"] = p.StallOpen };
    List<Player> Others(Player me) => players.Values.Where(o => o != me && o.Map == me.Map).ToList();
    async Task Arrive(Player me)
    {
        var npcs = Npcs.Select((n, i) => (JsonNode)new JsonObject { ["id"] = -1 - i, ["name"] = "npc" + (i + 1), ["gen"] = n.Gen, ["key"] = n.Key, ["x"] = 4 + 3 * i, ["y"] = 6 });
        await SendTo(me, "entities", new JsonObject { ["list"] = new JsonArray(Others(me).Select(o => (JsonNode)Entity(o)).Concat(npcs).ToArray()) });
        // One building entrance (text "e" on layer 82, as the client's building hit test reads them) a map, id 1.
        await SendTo(me, "overlays", new JsonObject { ["list"] = new JsonArray(new JsonObject { ["id"] = 1, ["text"] = "e", ["layer"] = 82, ["x"] = 14, ["y"] = 9 }, new JsonObject { ["id"] = 2, ["text"] = "e", ["layer"] = 82, ["x"] = 20, ["y"] = 9 }) }); // 2: the apartment lobby
        foreach (var o in Others(me)) await SendTo(o, "entity", Entity(me));
        await SendTo(me, "mapItems", MapItems(me.Map));
        foreach (var (id, b) in boards.Where(x => BoardMap(x.Key) == me.Map && x.Value.AdUntil > 0).ToList()) await SendTo(me, "billboard", Billboard(id, b));
    }

    // Each billboard's auction (job 32), by board id: the ad up now (owner, photo, link, end) and the highest bid for the
    // turn after it; when the ad ends the highest bid goes up for AdSecs, or the board empties.
    sealed class Board { public string AdName = "", AdImg = "", AdLink = "", TopImg = "", TopLink = ""; public long AdUntil, TopBid; public Player Top; }
    readonly ConcurrentDictionary<string, Board> boards = new();
    const long MinBid = 1000, AdSecs = 24 * 3600;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static long Need(Board b) => b.Top == null ? MinBid : b.TopBid + Math.Max(MinBid, b.TopBid / 10);
    static string BoardMap(string id) => long.TryParse(id, out long n) ? (n - 1_000_000).ToString("D5") : "";
    static JsonObject Billboard(string id, Board b) => new() { ["board"] = id, ["img"] = b.AdImg, ["name"] = b.AdName, ["link"] = b.AdLink, ["until"] = b.AdUntil };
    static JsonObject BoardState(string id, Board b, Player me) => new() { ["board"] = id, ["ends"] = b.AdUntil, ["top"] = b.TopBid, ["need"] = Need(b), ["adUntil"] = b.AdUntil, ["topName"] = b.Top?.Name ?? "", ["adName"] = b.AdName, ["mine"] = b.Top == me ? 1 : 0, ["adLive"] = b.AdUntil == 0 ? 1 : 0 };
    async Task<Board> OpenBoard(string id)
    {
        var b = boards.GetOrAdd(id, _ => new Board()); bool turned = false;
        lock (b) if (b.AdUntil > 0 && b.AdUntil <= Now) { (b.AdName, b.AdImg, b.AdLink, b.AdUntil) = b.Top == null ? ("", "", "", 0) : (b.Top.Name, b.TopImg, b.TopLink, Now + AdSecs); (b.Top, b.TopBid, turned) = (null, 0, true); }
        if (turned) await ToMap(BoardMap(id), "billboard", Billboard(id, b));
        return b;
    }

    // The newcomer quests (code, title, description, count to reach) and the message kinds that count toward each; the
    // awards (code, title, description, count to reach): praises received and guests at the own apartment room.
    static readonly (string Code, string Title, string Desc, int Max, string[] Kinds)[] Quests =
    {
        ("chat", "인사하기", "채팅으로 세 번 말해 보세요", 3, new[] { "chat", "sendChat" }),
        ("job", "직업 구하기", "직업 소개소에서 직업을 골라 보세요", 1, new[] { "selectJob", "changeJob" }),
        ("friend", "친구 신청", "다른 사람에게 친구 신청을 해 보세요", 1, new[] { "sendFriendRequest", "friendWith" }),
        ("praise", "칭찬하기", "다른 사람의 카드에서 칭찬을 눌러 보세요", 1, new[] { "sendPraise" }),
    };
    static readonly (string Code, string Title, string Desc, int Max)[] Awards = { ("praise", "칭찬 받기", "칭찬을 받았어요", 10), ("housewarming", "집들이", "내 방에 손님이 왔어요", 5) };
    static JsonObject QuestList(Player me) => new()
    {
        ["all"] = Quests.All(q => me.Quests.GetValueOrDefault(q.Code) >= q.Max), ["skip"] = me.QuestsSkipped,
        ["tasks"] = new JsonArray(Quests.Select(q => (JsonNode)new JsonObject { ["code"] = q.Code, ["title"] = q.Title, ["desc"] = q.Desc, ["cur"] = me.Quests.GetValueOrDefault(q.Code), ["max"] = q.Max, ["done"] = me.Quests.GetValueOrDefault(q.Code) >= q.Max }).ToArray())
    };
    async Task Progress(Player me, string kind)
    {
        bool counted = false;
        foreach (var q in Quests.Where(q => !me.QuestsSkipped && q.Kinds.Contains(kind) && me.Quests.GetValueOrDefault(q.Code) < q.Max)) { me.Quests[q.Code] = me.Quests.GetValueOrDefault(q.Code) + 1; counted = true; }
        if (counted) await SendTo(me, "quests", QuestList(me));
    }
    // The awards a player has a count in, in their saved order; another player's view leaves the hidden ones out.
    static JsonObject AwardList(Player p, bool own)
    {
        var list = Awards.Where(a => p.Earned.GetValueOrDefault(a.Code) > 0).Select(a => (a, At: p.AwardOrder.FindIndex(o => o.Code == a.Code), Hidden: p.AwardOrder.Any(o => o.Code == a.Code && o.Hidden)))
            .Where(x => own || !x.Hidden).OrderBy(x => x.Hidden).ThenBy(x => (uint)x.At).ToList();
        return new() { ["of"] = own ? "" : p.Name, ["awards"] = new JsonArray(list.Select((x, i) => (JsonNode)new JsonObject { ["id"] = x.a.Code, ["code"] = x.a.Code, ["title"] = x.a.Title, ["desc"] = x.a.Desc, ["cur"] = p.Earned[x.a.Code], ["max"] = x.a.Max, ["ord"] = i, ["done"] = p.Earned[x.a.Code] >= x.a.Max, ["hidden"] = x.Hidden }).ToArray()) };
    }

    // The items on a map: its billboard (kind "e", frame set 52; the board's id is the item's) and what players placed there
    // (item art "jm", frame set = the item's def); removing gives the item back.
    readonly ConcurrentDictionary<long, (string Map, (long Id, long Type, int Count) Item, int X, int Y)> placed = new();
    static JsonObject MapItem(long id, string kind, long set, int x, int y) => new() { ["id"] = id, ["kind"] = kind, ["set"] = set, ["x"] = x, ["y"] = y };
    JsonObject MapItems(string map) => new() { ["list"] = new JsonArray(placed.Values.Where(p => p.Map == map).Select(p => (JsonNode)MapItem(p.Item.Id, "jm", p.Item.Type, p.X, p.Y)).Prepend(MapItem(1_000_000 + int.Parse(map), "e", 52, 22, 4)).ToArray()) };
    async Task ToMap(string map, string kind, JsonObject d) { foreach (var o in players.Values.Where(o => o.Map == map).ToList()) await SendTo(o, kind, (JsonObject)d.DeepClone()); } // each its own copy: a node has one parent
    async Task Leave(Player me) { foreach (var o in Others(me)) await SendTo(o, "leave", new JsonObject { ["id"] = me.Id }); }

    // The crowded map: the Harbor holds one player; the others wait in line (keepWaiting) and go in, in order, as places free up.
    static int Capacity(string map) => map == "00105" ? 1 : int.MaxValue;
    int Place(Player me) { lock (line) { var l = line.Where(w => w.QueueFor == me.QueueFor).ToList(); return l.IndexOf(me) + 1; } }
    JsonObject Queue(Player me) => new() { ["place"] = Maps.FirstOrDefault(m => m.Num == me.QueueFor).Name ?? "", ["position"] = Place(me) };
    // Each one waiting for the map gets its place: on the queue screen as "queue", in the world as "queueLeft".
    async Task Positions(string map)
    {
        List<Player> waiting; lock (line) waiting = line.Where(w => w.QueueFor == map).ToList();
        foreach (var w in waiting) await SendTo(w, w.OnQueueScreen ? "queue" : "queueLeft", Queue(w));
    }
    // While the map has room, the first in line for it moves in (its queue screen or banner closes).
    async Task Admit(string map)
    {
        Player next;
        lock (line) { next = players.Values.Count(o => o.Map == map) < Capacity(map) ? line.FirstOrDefault(w => w.QueueFor == map) : null; line.Remove(next); }
        if (next == null) return;
        string from = next.Map;
        await Leave(next);
        (next.Map, next.QueueFor, next.OnQueueScreen) = (map, null, false);
        await SendTo(next, "queueLeft", new JsonObject());
        await SendTo(next, "map", MapPayload(next));
        await Arrive(next);
        await Positions(map);
        await Admit(from);
    }

    // One skill ("wave", 10 stamina) that can be used while the stamina lasts.
    static JsonObject PlayerState(Player me) => new() { ["userStamina"] = me.Stamina, ["userLevel"] = 1, ["userExpLevel"] = 1, ["skills"] = new JsonArray(new JsonObject { ["id"] = "wave", ["name"] = "Wave", ["level"] = 1, ["expLevel"] = 1, ["stamina"] = 10, ["targetType"] = 0, ["canUse"] = me.Stamina >= 10, ["ready"] = true }) };

    static JsonObject Inventory(Player me) => new()
    {
        ["money"] = me.Money,
        ["cap"] = me.Cap, ["capMax"] = 60, ["capCost"] = me.Cap * 100L, // one more slot costs 100 BN a slot held
        ["items"] = new JsonArray(me.Items.Select(i => (JsonNode)ItemJson(me, i)).ToArray())
    };

    const int PetSlots = 6;
    static JsonObject PetBag(Player me) => new() { ["bagCapacity"] = PetSlots, ["bag"] = new JsonArray(me.PetBag.Select(b => (JsonNode)With(new JsonObject { ["id"] = b.Value.Id, ["def"] = b.Value.Type, ["qty"] = b.Value.Count, ["loc"] = "pet", ["slot"] = b.Key }, b.Value.Id)).ToArray()), ["wearIds"] = new JsonArray(me.PetWear.Select(w => (JsonNode)w).ToArray()) };
    static JsonObject Storage(Player me) => new() { ["box"] = "bank", ["slots"] = 20, ["items"] = new JsonArray(me.Box.Select(b => (JsonNode)new JsonObject { ["id"] = b.Value.Id, ["def"] = b.Value.Type, ["qty"] = b.Value.Count, ["loc"] = "bank", ["slot"] = b.Key }).ToArray()) };

    // Per-item fields beyond def/qty (refine material file, costume category/repairs left/parts, bound), by item id.
    static readonly ConcurrentDictionary<long, JsonObject> Extra = new();
    static JsonObject With(JsonObject j, long id) { if (Extra.TryGetValue(id, out var x)) foreach (var (k, v) in x) j[k] = v?.DeepClone(); return j; }
    static JsonObject ItemJson(Player me, (long Id, long Type, int Count) i) => With(new() { ["id"] = i.Id, ["def"] = i.Type, ["qty"] = i.Count, ["loc"] = "inventory", ["lk"] = me.Locked.Contains(i.Id), ["slot"] = SlotOf(me, i.Id), ["name"] = "item " + i.Type }, i.Id);
    static int SlotOf(Player me, long id)
    {
        foreach (var gone in me.Slots.Keys.Where(k => !me.Items.Any(i => i.Id == k)).ToList()) me.Slots.Remove(gone);
        if (!me.Slots.TryGetValue(id, out int s)) { while (me.Slots.ContainsValue(s)) s++; me.Slots[id] = s; }
        return s;
    }

    // A stall: its offers (item ids still held, with their price and slot), the stall item and the number of slots.
    const int StallSlots = 8;
    static IEnumerable<(long Id, long Price, (long Id, long Type, int Count) Item)> Offers(Player p) => p.Stall.Select(s => (s.Id, s.Price, p.Items.FirstOrDefault(i => i.Id == s.Id))).Where(x => x.Item3.Id != 0);
    static JsonObject StallJson(Player p) => new() { ["mat"] = p.StallMat, ["slots"] = StallSlots, ["max"] = StallSlots, ["items"] = new JsonArray(p.Stall.Select((s, k) => (JsonNode)new JsonObject { ["itemId"] = s.Id, ["price"] = s.Price, ["slot"] = k }).ToArray()) };
    static bool Held(Player p, IEnumerable<long> ids) => ids.Any() && ids.GroupBy(id => id).All(g => p.Items.Any(i => i.Id == g.Key && i.Count >= g.Count()));
    static void Take(Player p, long id, int n) { int at = p.Items.FindIndex(i => i.Id == id); if (at >= 0) { var i = p.Items[at]; if (i.Count > n) p.Items[at] = (i.Id, i.Type, i.Count - n); else p.Items.RemoveAt(at); } }
    static JsonArray Offered(Player p) => new(p.Items.Where(i => p.Offer.Contains(i.Id)).Select(i => (JsonNode)ItemJson(p, i)).ToArray());

    async Task TradeState(Player me)
    {
        foreach (var (a, b) in new[] { (me, me.Partner), (me.Partner, me) })
            await SendTo(a, "tradeState", new JsonObject { ["myLock"] = a.TradeLock, ["partnerLock"] = b.TradeLock, ["myBn"] = a.OfferBn, ["partnerBn"] = b.OfferBn, ["mine"] = Offered(a), ["partner"] = Offered(b) });
    }

    static void Give(Player from, Player to)
    {
        foreach (var id in from.Offer) { int at = from.Items.FindIndex(i => i.Id == id); if (at >= 0) { to.Items.Add(from.Items[at]); from.Items.RemoveAt(at); } }
        from.Money -= from.OfferBn; to.Money += from.OfferBn;
    }

    async Task EndTrade(Player me)
    {
        var p = me.Partner; me.Partner = p.Partner = null;
        foreach (var a in new[] { me, p }) { await SendTo(a, "tradeEnd", new JsonObject()); await SendTo(a, "inventory", Inventory(a)); await SendTo(a, "myInfo", MyInfo(a)); }
    }

    JsonObject ClubList(Player me, bool popular)
    {
        lock (clubs)
            return new() { ["list"] = new JsonArray((popular ? clubs.Where(c => Mgr(c.Id).Public).OrderByDescending(c => c.Members.Count).Take(10) : clubs.Where(c => c.Members.Contains(me.Id)).OrderBy(c => (uint)clubOrder.GetValueOrDefault(me.Id, new()).IndexOf(c.Id))).Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["members"] = c.Members.Count, ["public"] = Mgr(c.Id).Public, ["role"] = c.Owner == me.Id ? "방장" : Mgr(c.Id).Subs.Contains(me.Id) ? "부매니저" : "회원" }).ToArray()) };
    }

    // Club management: per club its sub-managers, public flag and closure deadline (null = none); per player the order of their clubs.
    sealed class ClubMgr { public readonly HashSet<int> Subs = new(); public bool Public = true; public DateTime? Closes; }
    readonly ConcurrentDictionary<long, ClubMgr> clubMgr = new();
    readonly ConcurrentDictionary<int, List<long>> clubOrder = new();
    ClubMgr Mgr(long club) => clubMgr.GetOrAdd(club, _ => new());
    JsonObject ClubManager((long Id, string Name, int Owner, HashSet<int> Members) c, Player me) => new()
    {
        ["id"] = c.Id, ["name"] = c.Name, ["owner"] = c.Owner == me.Id, ["sub"] = Mgr(c.Id).Subs.Contains(me.Id), ["public"] = Mgr(c.Id).Public,
        ["closing"] = Mgr(c.Id).Closes is { } at ? (long)Math.Max(0, (at - DateTime.UtcNow).TotalSeconds) : -1,
        ["subs"] = new JsonArray(Mgr(c.Id).Subs.Select(s => (JsonNode)new JsonObject { ["id"] = s, ["name"] = players.TryGetValue(s, out var o) ? o.Name : "player" + s }).ToArray())
    };

    static JsonObject Family(Player me) => new()
    {
        ["current"] = me.Spouse == null ? null : new JsonObject { ["name"] = me.Name, ["partner"] = me.Spouse.Name, ["room"] = me.Room, ["children"] = new JsonArray(me.Children.Select(c => (JsonNode)c).ToArray()) },
        ["origin"] = null
    };

    // The anti-macro prompt: the code drawn in a 3x5 digit font, scaled 4x, as a grey PNG (base64).
    static string CaptchaPng(string code)
    {
        int[] font = { 0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7292, 0x7BEF, 0x7BCF };
        int w = code.Length * 16 + 4, h = 28;
        var raw = new byte[(w + 1) * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            int c = (x - 4) / 16, cx = (x - 4) % 16 / 4, cy = (y - 4) / 4;
            raw[y * (w + 1) + 1 + x] = (byte)(x >= 4 && c < code.Length && cx < 3 && cy is >= 0 and < 5 && (font[code[c] - '0'] >> (14 - cy * 3 - cx) & 1) != 0 ? 0 : 230);
        }
        var z = new MemoryStream(); using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(raw);
        var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] body)
        {
            byte[] td = Encoding.ASCII.GetBytes(type).Concat(body).ToArray(); uint crc = 0xFFFFFFFF;
            foreach (byte b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(body.Length))); png.Write(td);
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(~crc)));
        }
        Chunk("IHDR", BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(w)).Concat(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(h))).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray());
        Chunk("IDAT", z.ToArray()); Chunk("IEND", Array.Empty<byte>());
        return Convert.ToBase64String(png.ToArray());
    }

    // The apartment lobby (building 2 of each map): the room kinds (code, price) as the client lists them; rooms are numbered from 101.
    static readonly (string Code, long Price)[] Rooms = { ("00001", 1000000), ("00002", 10000000), ("00003", 50000000), ("02070", 1000000), ("02071", 10000000), ("02072", 50000000), ("02113", 20000000), ("02114", 30000000), ("02115", 35000000) };
    int nextRoom = 100;
    const long VillaTax = 1000; // the transfer tax the buyer of a house (리치빌) pays
    static JsonObject Apartment(Player me) => new() { ["owned"] = me.AptRoom > 0, ["room"] = me.AptRoom, ["kind"] = me.AptRoom > 0 ? Rooms[me.AptKind].Code : "", ["here"] = me.AptRoom > 0 && me.AptMap == me.Map, ["house"] = me.AptRoom > 0 ? Maps.First(m => m.Num == me.AptMap).Name + " Apartments" : "" };

    static JsonObject MyInfo(Player me) => new() { ["grade"] = "", ["level"] = 1, ["exp"] = 0, ["expMax"] = 100, ["hp"] = 100, ["hpMax"] = 100, ["money"] = me.Money, ["diamonds"] = 0 };

    JsonObject FriendList(Player me) => new()
    {
        ["list"] = new JsonArray(me.Friends.Select(f => (JsonNode)new JsonObject { ["no"] = f, ["name"] = players.TryGetValue(f, out var o) ? o.Name : "player" + f, ["level"] = 1, ["fav"] = me.Favorites.Contains(f), ["online"] = players.ContainsKey(f) }).ToArray())
    };

    JsonObject NoteList(Player me)
    {
        lock (notes)
            return new() { ["list"] = new JsonArray(notes.Where(n => (n.From == me.Id || n.To == me.Id) && !goneNotes.Contains((me.Id, n.Id))).OrderByDescending(n => n.Id).Select(n => (JsonNode)new JsonObject { ["id"] = n.Id, ["peerNo"] = n.From == me.Id ? n.To : n.From, ["peerName"] = players.TryGetValue(n.From == me.Id ? n.To : n.From, out var o) ? o.Name : "", ["body"] = n.Body, ["created"] = n.Created, ["read"] = n.From == me.Id || readNotes.Contains(n.Id), ["mine"] = n.From == me.Id }).ToArray()) };
    }

    JsonObject JobList(Player me) => new()
    {
        ["job"] = me.Job,
        ["jobs"] = new JsonArray(me.JobLevels.OrderBy(j => j.Key).Select(j => (JsonNode)new JsonObject { ["id"] = j.Key, ["name"] = Jobs.First(x => x.Id == j.Key).Name, ["tier"] = 1, ["exp"] = 0, ["level"] = j.Value, ["next"] = 100 }).ToArray())
    };

    // A captcha with a new code, three tries and 60 seconds; unanswered by then, the connection ends (as the dialog says),
    // and until it is passed the next login asks again.
    async Task AskCaptcha(Player me)
    {
        string code = Random.Shared.Next(10000).ToString("D4");
        (me.Captcha, me.CaptchaTries, me.CaptchaDue) = (code, 3, DateTime.Now.AddSeconds(60));
        if (me.Key.Length > 0) checks[me.Key] = true;
        await SendTo(me, "captcha", new JsonObject { ["image"] = CaptchaPng(code), ["secs"] = 60, ["length"] = code.Length });
        _ = Task.Delay(TimeSpan.FromSeconds(61)).ContinueWith(async _ =>
        {
            if (me.Captcha == code && me.Socket.State == WebSocketState.Open) await Drop(me, "captcha");
        });
    }

    // Ends the connection for a failed captcha or a ban (the client's reconnect logs in again).
    static async Task Drop(Player me, string reason)
    {
        await me.Lock.WaitAsync();
        try { await me.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None); } catch (WebSocketException) { } finally { me.Lock.Release(); }
    }

    // Returns true when the connection is to be dropped.
    async Task<bool> Handle(Player me, string t, JsonObject d)
    {
        long L(string k) => d[k] is JsonValue v && v.TryGetValue(out long n) ? n : 0;
        string S(string k) => d[k] is JsonValue v && v.TryGetValue(out string s) ? s : "";
        IEnumerable<long> Ids() => d["ids"]?.AsArray().Select(n => (long)n) ?? Enumerable.Empty<long>();
        // The anti-macro check: every 100th action of a player brings a captcha with a new code, three tries and 60 seconds.
        if (t != "captcha" && ++me.Moves % 100 == 0) await AskCaptcha(me);
        await Progress(me, t);
        switch (t)
        {
            case "logout": return true;
            case "sever": await me.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "sever", CancellationToken.None); return true;
            case "chat" when S("text") == "/창고": // the warehouse command: guests are refused
                await SendTo(me, me.Guest ? "error" : "storage", me.Guest ? new JsonObject { ["code"] = "guest" } : Storage(me));
                break;
            case "storeInWarehouse" or "retrieveFromWarehouse" or "moveInWarehouse" when !me.Guest:
            {
                int slot = (int)L(t[0] == 'm' ? "from" : "slot"), to = (int)L(t[0] == 'r' ? "target" : "to"), at = me.Items.FindIndex(i => i.Id == L("id"));
                if (t[0] == 's' && at >= 0 && !me.Box.ContainsKey(slot)) { me.Box[slot] = me.Items[at]; me.Items.RemoveAt(at); }
                else if (t[0] != 's' && me.Box.Remove(slot, out var kept)) { if (t[0] == 'r') { me.Items.Add(kept); if (to >= 0) me.Slots[kept.Id] = to; } else { if (me.Box.Remove(to, out var there)) me.Box[slot] = there; me.Box[to] = kept; } }
                await SendTo(me, "storage", Storage(me));
                await SendTo(me, "inventory", Inventory(me));
                break;
            }
            case "chat" when S("text").StartsWith("/상점관리 "): await SendTo(me, "shopAdmin", ShopAdmin(S("text")[6..].Trim())); break; // a shop's admin panel
            case "addShopListing": lock (Shop(S("shop"))) Shop(S("shop")).Add((Interlocked.Increment(ref nextItem), L("item"), L("price"), L("stock"), 0, 0, 0)); await SendTo(me, "shopAdmin", ShopAdmin(S("shop"))); break;
            case "updateShopListing": // the admin's field edit: 1 price, 2 diamonds, 3 stock, 4 order, 5 days
                lock (Shop(S("shop")))
                {
                    var list = Shop(S("shop")); int at = list.FindIndex(x => x.Id == L("listing")); long v = L("value");
                    if (at >= 0) { var x = list[at]; switch (L("field")) { case 1: x.Price = v; break; case 2: x.Diamonds = v; break; case 3: x.Stock = v; break; case 4: x.Order = v; break; case 5: x.Days = v; break; } list[at] = x; }
                }
                await SendTo(me, "shopAdmin", ShopAdmin(S("shop")));
                break;
            case "removeShopListing": lock (Shop(S("shop"))) Shop(S("shop")).RemoveAll(x => x.Id == L("listing")); await SendTo(me, "shopAdmin", ShopAdmin(S("shop"))); break;
            case "chat" when S("text").StartsWith("/방송쿠폰 ") && me.Items.FindIndex(i => i.Type == BroadcastCoupon) is int c and >= 0: // one coupon broadcasts to everyone
                me.Items[c] = (me.Items[c].Id, BroadcastCoupon, me.Items[c].Count - 1); me.Items.RemoveAll(i => i.Count <= 0);
                foreach (var o in players.Values.Where(o => !o.Blocked.Contains(me.Id)).ToList()) await SendTo(o, "chat", new JsonObject { ["id"] = me.Id, ["name"] = me.Name, ["text"] = S("text")[6..] });
                await SendTo(me, "inventory", Inventory(me));
                break;
            case "chat" or "sendChat":
                foreach (var o in players.Values.Where(o => o.Map == me.Map && !o.Blocked.Contains(me.Id)).ToList())
                    await SendTo(o, "chat", new JsonObject { ["id"] = me.Id, ["name"] = me.Name, ["text"] = S("text") });
                break;
            case "moveTo":
                me.X = (int)L("x"); me.Y = (int)L("y");
                foreach (var o in players.Values.Where(o => o.Map == me.Map).ToList())
                    await SendTo(o, "move", new JsonObject { ["id"] = me.Id, ["x"] = me.X, ["y"] = me.Y });
                break;
            case "travelTo" when S("map") != me.Map && players.Values.Count(o => o.Map == S("map")) >= Capacity(S("map")): // crowded: the queue screen (pick another map, or wait)
                lock (line) if (me.QueueFor != S("map")) line.Remove(me);
                (me.QueueFor, me.OnQueueScreen) = (S("map"), true);
                await SendTo(me, "queue", Queue(me));
                break;
            case "travelTo":
            {
                await Leave(me);
                string left = me.Map;
                if (Maps.Any(m => m.Num == S("map"))) me.Map = S("map");
                await SendTo(me, "map", MapPayload(me));
                await Arrive(me);
                if (me.OnQueueScreen) { me.OnQueueScreen = false; await SendTo(me, "queueLeft", Queue(me)); } // still in line: the banner shows the place
                await Admit(left);
                break;
            }
            case "keepWaiting" when me.QueueFor != null:
                lock (line) if (!line.Contains(me)) line.Add(me);
                await SendTo(me, "queue", Queue(me));
                break;
            case "leaveQueue" or "cancelQueue" when me.QueueFor != null: // the screen's 대기 취소 (the screen stays), the banner's 취소
            {
                string map = me.QueueFor;
                lock (line) line.Remove(me);
                if (t == "cancelQueue") me.QueueFor = null;
                await SendTo(me, t == "cancelQueue" ? "queueLeft" : "queue", t == "cancelQueue" ? new JsonObject() : Queue(me));
                await Positions(map);
                break;
            }
            case "requestStalls": // the open stalls on this map: where they stand, how many offers, the cheapest, the first item's name
                await SendTo(me, "map", MapPayload(me));
                await SendTo(me, "stalls", new JsonObject { ["stalls"] = new JsonArray(Others(me).Prepend(me).Where(o => o.StallOpen).Select(o => (JsonNode)new JsonObject { ["seller"] = o.Id, ["name"] = o.Name, ["cx"] = o.X, ["cy"] = o.Y, ["count"] = Offers(o).Count(), ["minPrice"] = Offers(o).Select(x => x.Price).DefaultIfEmpty().Min(), ["preview"] = string.Join(", ", Offers(o).Select(x => "item " + x.Item.Type)) }).ToArray()) });
                break;
            case "refreshInventory": await SendTo(me, "inventory", Inventory(me)); break;
            case "purchaseFromPage" when players.TryGetValue((int)L("page"), out var stallOwner) && stallOwner.StallOpen && stallOwner.Stall.FindIndex(s => s.Id == L("item")) is int sold and >= 0: // an open stall's item: its owner is paid
            {
                var (id, price) = stallOwner.Stall[sold]; int held = stallOwner.Items.FindIndex(i => i.Id == id);
                bool ok = me.Money >= price && held >= 0;
                if (ok) { me.Money -= price; stallOwner.Money += price; me.Items.Add(stallOwner.Items[held]); stallOwner.Items.RemoveAt(held); stallOwner.Stall.RemoveAt(sold); }
                await SendTo(me, "purchaseResult", new JsonObject { ["req"] = L("req"), ["ok"] = ok, ["money"] = me.Money, ["code"] = ok ? "" : held < 0 ? "no_item" : "bn" });
                foreach (var a in new[] { me, stallOwner }) { await SendTo(a, "inventory", Inventory(a)); await SendTo(a, "myInfo", MyInfo(a)); }
                await SendTo(stallOwner, "stallOffers", StallJson(stallOwner));
                await Handle(me, "requestStallView", new JsonObject { ["seller"] = stallOwner.Id }); // the page as it is now
                break;
            }
            case "purchase" or "purchaseFromPage":
            {
                var listed = shops.Values.SelectMany(s => s).FirstOrDefault(x => x.Id == L("item")); // an NPC shop's listing, else the def itself at 100 BN
                long cost = (listed.Id != 0 ? listed.Price : 100) * Math.Max(1, L("count"));
                bool ok = me.Money >= cost && listed.Diamonds == 0; // a diamond price is billing: unpaid
                if (ok) { me.Money -= cost; me.Items.Add((Interlocked.Increment(ref nextItem), listed.Id != 0 ? listed.Def : L("item"), (int)Math.Max(1, L("count")))); }
                await SendTo(me, "purchaseResult", new JsonObject { ["req"] = L("req"), ["ok"] = ok, ["money"] = me.Money, ["code"] = ok ? "" : listed.Diamonds > 0 ? "cash" : "bn" });
                await SendTo(me, "inventory", Inventory(me));
                await SendTo(me, "myInfo", MyInfo(me));
                break;
            }
            case "runScript" when shops.ContainsKey(S("key")): // a script NPC's key names its shop (as the client's shop refresh asks for a category): the NPC shop opens
            {
                JsonObject shop;
                lock (Shop(S("key"))) shop = new() { ["sellerName"] = "", ["items"] = new JsonArray(Shop(S("key")).OrderBy(x => x.Order).Select(x => (JsonNode)new JsonObject { ["itemId"] = x.Id, ["defId"] = x.Def, ["name"] = "item " + x.Def, ["price"] = x.Price, ["qty"] = x.Stock }).ToArray()) };
                await SendTo(me, "stallInfo", shop);
                break;
            }
            case "sellToDealer": // the junk dealer's price quote; sendResell is the sale
                await SendTo(me, "dealerQuote", new JsonObject { ["amount"] = 50 * Ids().Count(id => me.Items.Any(i => i.Id == id)) });
                break;
            case "sendResell":
            {
                long got = 0;
                foreach (var id in Ids().ToList()) if (me.Items.RemoveAll(i => i.Id == id) > 0) got += 50;
                me.Money += got;
                await SendTo(me, "saleResult", new JsonObject { ["amount"] = got });
                await SendTo(me, "inventory", Inventory(me));
                await SendTo(me, "myInfo", MyInfo(me));
                break;
            }
            case "sendTradeRequest" or "tradeWith" or "sendFriendRequest" or "friendWith" when d["accepted"] is null: // asks the other player first
                if (players.TryGetValue((int)L("player"), out var asked) && asked != me && !asked.Blocked.Contains(me.Id) && !asked.Refused.Contains(t is "sendTradeRequest" or "tradeWith" ? "blockExchange" : "blockFriend")) // a blocker or a refusal of the kind hears nothing
                {
                    long ask = Interlocked.Increment(ref nextItem);
                    asks[ask] = (t, me, asked);
                    await SendTo(asked, "request", new JsonObject { ["id"] = ask, ["title"] = t is "sendTradeRequest" or "tradeWith" ? "교환 신청" : "친구 신청", ["text"] = me.Name, ["secs"] = 30 }); // titled as the card's buttons
                }
                break;
            case "respondToRequest" or "respondToOffer":
                if (asks.TryRemove(L("id"), out var q) && q.To == me && d["accept"]?.GetValue<bool>() == true) await Handle(q.From, q.Kind, new JsonObject { ["player"] = (long)me.Id, ["name"] = me.Name, ["accepted"] = true });
                break;
            case "sendTradeRequest" or "tradeWith":
                if (players.TryGetValue((int)L("player"), out var other) && other != me && me.Partner == null && other.Partner == null)
                {
                    (me.Partner, other.Partner) = (other, me);
                    foreach (var (a, b) in new[] { (me, other), (other, me) }) { a.Offer.Clear(); a.OfferBn = 0; a.TradeLock = false; await SendTo(a, "trade", new JsonObject { ["partnerId"] = b.Id, ["partnerName"] = b.Name }); }
                }
                break;
            case "tradeOffer" when me.Partner != null:
                me.Offer.Clear();
                me.Offer.AddRange(S("ids").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).Where(id => me.Items.Any(i => i.Id == id)));
                me.OfferBn = Math.Clamp(L("amount"), 0, me.Money); me.TradeLock = me.Partner.TradeLock = false;
                await TradeState(me);
                break;
            case "requestChargeInfo": // the trade's final confirm; both confirmed = the exchange; ok only within a trade
            {
                bool trading = me.Partner != null;
                if (trading)
                {
                    me.TradeLock = true;
                    if (me.Partner.TradeLock) { Give(me, me.Partner); Give(me.Partner, me); await EndTrade(me); } else await TradeState(me);
                }
                await SendTo(me, "charge", new JsonObject { ["ok"] = trading });
                break;
            }
            case "cancelTradeOffer" when me.Partner != null: await EndTrade(me); break;
            case "requestClubs": await SendTo(me, "clubs", ClubList(me, false)); break;
            case "requestPopularClubs": await SendTo(me, "popularClubs", ClubList(me, true)); break;
            case "createClub" or "joinClub":
                lock (clubs)
                {
                    var club = clubs.FirstOrDefault(c => c.Name == S("name"));
                    if (t == "createClub" && club.Name == null && S("name").Length > 0) clubs.Add(club = (Interlocked.Increment(ref nextItem), S("name"), me.Id, new HashSet<int>()));
                    club.Members?.Add(me.Id);
                }
                await SendTo(me, "clubs", ClubList(me, false));
                break;
            case "sendInteract" when L("kind") is 102 or 8 or 5 or 4: await SendTo(me, L("kind") switch { 102 => "clubPanel", 8 => "familyPanel", 5 => "resellPanel", _ => "cookingPanel" }, new JsonObject()); break;
            case "openClub": // an own club opens its manager panel
            {
                (long Id, string Name, int Owner, HashSet<int> Members) club;
                JsonObject panel = null;
                lock (clubs) { club = clubs.FirstOrDefault(c => c.Id == L("club") && (c.Owner == me.Id || Mgr(c.Id).Subs.Contains(me.Id))); if (club.Name != null) panel = ClubManager(club, me); }
                if (panel != null) await SendTo(me, "clubManager", panel);
                break;
            }
            case "createClubNamed" or "joinClubCode" or "openClubThread": // the classic club window's forms of createClub, joinClub and openClub
                return await Handle(me, t == "createClubNamed" ? "createClub" : t == "joinClubCode" ? "joinClub" : "openClub", new JsonObject { ["name"] = S("name") + S("code"), ["club"] = L("thread") });
            case "reorderClubs": clubOrder[me.Id] = Ids().ToList(); await SendTo(me, "clubs", ClubList(me, false)); break;
            case "appointSubManager" or "appointByName" or "appointMember" or "dismissSubManager" or "resignSubManager" or "setClubPublic" or "setClubFlag" or "setClubClosing" or "setClubTimer" or "dissolveClub":
            {
                // Only the owner manages; a sub-manager can only resign. Closing "on" cancels a scheduled closure (the client sends on while a countdown shows).
                int who = players.Values.FirstOrDefault(o => o.Name == S("name"))?.Id ?? (int)L("player");
                bool on = d["on"]?.GetValue<bool>() == true, gone = t is "resignSubManager" or "dissolveClub";
                JsonObject panel = null;
                lock (clubs)
                {
                    var club = clubs.FirstOrDefault(c => c.Id == L("club"));
                    if (club.Name == null) break;
                    var m = Mgr(club.Id);
                    if (t == "resignSubManager") m.Subs.Remove(me.Id);
                    else if (club.Owner == me.Id)
                        switch (t)
                        {
                            case "appointSubManager" or "appointByName" or "appointMember" when who > 0 && who != me.Id: m.Subs.Add(who); club.Members.Add(who); break;
                            case "dismissSubManager": m.Subs.Remove(who); break;
                            case "setClubPublic" or "setClubFlag": m.Public = on; break;
                            case "setClubClosing" or "setClubTimer": m.Closes = on ? null : DateTime.UtcNow.AddHours(24); break;
                            case "dissolveClub": clubs.Remove(club); clubMgr.TryRemove(club.Id, out _); break;
                        }
                    else gone = !m.Subs.Contains(me.Id);
                    if (!gone) panel = ClubManager(club, me);
                }
                await SendTo(me, panel == null ? "clubs" : "clubManager", panel ?? ClubList(me, false));
                break;
            }
            case "refreshFamily": await SendTo(me, "family", Family(me)); await SendTo(me, "myInfo", MyInfo(me)); break; // also the myinfo window's request
            case "propose" when d["accepted"] is null: // asks the named player first; the proposer pays the registration (the client's 혼인신고 100,000 BN)
                if (me.Money < MarriageCost) await SendTo(me, "error", new JsonObject { ["code"] = "bn" });
                else if (players.Values.FirstOrDefault(o => o.Name == S("name") && o != me && o.Spouse == null && !o.Blocked.Contains(me.Id)) is { } wooed)
                {
                    long ask = Interlocked.Increment(ref nextItem);
                    asks[ask] = (t, me, wooed);
                    await SendTo(wooed, "request", new JsonObject { ["id"] = ask, ["title"] = "청혼", ["text"] = me.Name, ["secs"] = 30 });
                }
                break;
            case "propose":
                if (me.Spouse == null && me.Money >= MarriageCost && players.Values.FirstOrDefault(o => o.Name == S("name") && o != me && o.Spouse == null) is { } spouse)
                {
                    (me.Spouse, spouse.Spouse) = (spouse, me); me.Children = spouse.Children = new(); me.Money -= MarriageCost;
                    await SendTo(spouse, "family", Family(spouse));
                    await SendTo(me, "family", Family(me));
                    await SendTo(me, "myInfo", MyInfo(me));
                }
                break;
            case "divorce":
                if (me.Spouse is { } ex) { foreach (var a in new[] { me, ex }) { a.Spouse = null; a.Room = false; a.Children = new(); } await SendTo(ex, "family", Family(ex)); }
                break;
            case "createFamilyRoom" when me.Spouse != null && !me.Room:
                if (me.Money < FamilyRoomCost) { await SendTo(me, "error", new JsonObject { ["code"] = "bn" }); break; }
                me.Room = me.Spouse.Room = true; me.Money -= FamilyRoomCost;
                break;
            case "addChild" or "removeChild":
                if (me.Spouse != null) { if (t == "addChild") me.Children.Add(S("name")); else me.Children.Remove(S("name")); }
                await SendTo(me, "family", Family(me));
                break;
            case "petInfo" or "petBag" when !me.Pet: await SendTo(me, "petAdopt", new JsonObject { ["price"] = 5000 }); break;
            case "adoptPet" when !me.Pet && me.Money >= 5000 && S("name").Length >= 2:
                me.Pet = true; me.PetName = S("name"); me.Money -= 5000;
                (me.PetSprite, me.PetHatch) = (101 + 10 * (int)L("species"), DateTime.UtcNow.AddHours(24)); // the species' egg as the adoption form's cards show it (111, 121, 131); it hatches in 24 hours
                await SendTo(me, "inventory", Inventory(me));
                await SendTo(me, "myInfo", MyInfo(me));
                await Handle(me, "petInfo", d); // the new egg's info
                break;
            case "petInfo": // an egg just adopted
                await SendTo(me, "petInfo", new JsonObject { ["name"] = me.PetName, ["owner"] = me.Name, ["level"] = 1, ["idx"] = me.PetSprite, ["hp"] = 100, ["hpMax"] = 100, ["hunger"] = 100, ["happy"] = 100, ["health"] = 100, ["hatched"] = false, ["mine"] = true, ["hatchLeftSec"] = (long)Math.Max(0, (me.PetHatch - DateTime.UtcNow).TotalSeconds) });
                break;
            case "petBag" or "petBagPut" or "petBagTake" or "petBagSwap" or "petEquip" or "petFeed" or "petUnequip": // the pet's bag: items go in from / back to the player's bag; feeding uses one up
            {
                int slot = (int)L(t is "petBagTake" or "petBagSwap" ? "from" : "slot"), to = (int)L("to"), at = me.Items.FindIndex(i => i.Id == L("item"));
                if (t == "petBagPut" && at >= 0 && slot is >= 0 and < PetSlots && !me.PetBag.ContainsKey(slot)) { me.PetBag[slot] = me.Items[at]; me.Items.RemoveAt(at); }
                else if (t == "petBagTake" && me.PetBag.Remove(slot, out var kept)) { me.Items.Add(kept); me.PetWear.Remove(kept.Id); if (to >= 0) me.Slots[kept.Id] = to; }
                else if (t == "petBagSwap" && to is >= 0 and < PetSlots && me.PetBag.Remove(slot, out var moved)) { if (me.PetBag.Remove(to, out var there)) me.PetBag[slot] = there; me.PetBag[to] = moved; }
                else if (t == "petFeed" && me.PetBag.TryGetValue(slot, out var food)) { if (food.Count > 1) me.PetBag[slot] = (food.Id, food.Type, food.Count - 1); else me.PetBag.Remove(slot); }
                else if (t is "petEquip" or "petUnequip" && me.PetBag.TryGetValue(slot, out var gear)) { if (t == "petEquip") me.PetWear.Add(gear.Id); else me.PetWear.Remove(gear.Id); }
                await SendTo(me, "petBag", PetBag(me));
                if (t is "petBagPut" or "petBagTake") await SendTo(me, "inventory", Inventory(me));
                break;
            }
            case "requestNameShop": // nickname decorations, priced in diamonds (bought through purchaseStart: billing, unpaid); guests must register first
                await SendTo(me, "nameShop", new JsonObject { ["shortDays"] = 7, ["longDays"] = 30, ["needAccount"] = me.Guest, ["items"] = new JsonArray(new[] { ("gold", "Gold", "color: #ffd700", 1, 30, 100), ("sunset", "Sunset", "color: linear-gradient(90deg, #ff5e62, #ff9966)", 2, 50, 150), ("rainbow", "Rainbow", "color: rainbow; animation: flow 3s", 3, 80, 250) }.Select(x => (JsonNode)new JsonObject { ["id"] = x.Item1, ["name"] = x.Item2, ["style"] = x.Item3, ["tier"] = x.Item4, ["price1"] = x.Item5, ["price2"] = x.Item6 }).ToArray()) });
                break;
            case "enterBuilding" when L("id") == 2:
            case "ringDoorbell" or "visitRoom": // a room has no inside here: the lobby as it is; a guest at another's room counts toward its owner's housewarming award
                if (players.Values.FirstOrDefault(o => o != me && o.AptRoom > 0 && o.AptRoom == L("room") && o.AptMap == me.Map) is { } roomHost) roomHost.Earned.AddOrUpdate("housewarming", 1, (_, n) => n + 1);
                await SendTo(me, "apartment", Apartment(me));
                break;
            case "buyRoom" or "buyApartment" or "remodelRoom" or "remodelApartment" or "moveHouse" or "moveIn" when me.AptRoom > 0 || t.StartsWith("buy"):
            {
                // Buy needs no room; remodel only in the own lobby; a move (100,000 BN) to this lobby gives a new number and empties the house.
                int i = (int)(L("index") + L("room")); bool move = t is "moveHouse" or "moveIn";
                long cost = move ? 100000 : i >= 0 && i < Rooms.Length ? Rooms[i].Price : -1;
                bool ok = cost >= 0 && me.Money >= cost && (t.StartsWith("buy") ? me.AptRoom == 0 : move ? me.AptMap != me.Map : me.AptMap == me.Map);
                if (ok) { me.Money -= cost; if (!t.StartsWith("remodel")) (me.AptRoom, me.AptMap) = (Interlocked.Increment(ref nextRoom), me.Map); if (!move) me.AptKind = i; else me.House = false; }
                if (!ok && cost > me.Money) await SendTo(me, "error", new JsonObject { ["code"] = "bn" });
                await SendTo(me, "apartment", Apartment(me));
                if (ok) await SendTo(me, "myInfo", MyInfo(me));
                break;
            }
            case "visitHouse" when L("id") == me.Id && me.House: await SendTo(me, "buyers", new JsonObject { ["tax"] = VillaTax }); break; // the owner at their own house may hand it over
            case "visitHouse" when players.TryGetValue((int)L("id"), out var host) && host.House: // a house has no inside here: the visitor goes to the map whose outskirts hold it
                await Handle(me, "travelTo", new JsonObject { ["map"] = host.HouseMap });
                break;
            case "transferOwnership" when me.House && players.Values.FirstOrDefault(o => o != me && o.Map == me.Map && o.Name == S("buyer")) is { } buyer:
                if (buyer.Money < VillaTax) { await SendTo(me, "error", new JsonObject { ["code"] = "bn" }); break; }
                (me.House, buyer.House, buyer.HouseMap) = (false, true, me.HouseMap); buyer.Money -= VillaTax;
                await SendTo(buyer, "myInfo", MyInfo(buyer));
                break;
            case "moveHouse": (me.House, me.HouseMap) = (true, me.Map); break;
            case "enterBuilding": // the outskirts: the houses players moved into
                await SendTo(me, "visits", new JsonObject { ["list"] = new JsonArray(players.Values.Where(o => o.House).Select(o => (JsonNode)new JsonObject { ["no"] = o.Id, ["name"] = o.Name + " house", ["owner"] = o.Name }).ToArray()) });
                break;
            case "attachImage":
                foreach (var o in players.Values.Where(o => o.Map == me.Map).ToList())
                    await SendTo(o, "image", new JsonObject { ["player"] = me.Id, ["image"] = S("a"), ["shareable"] = S("b").Length > 0, ["sheet"] = S("c"), ["spec"] = S("d") });
                break;
            case "useItem" when me.Items.FirstOrDefault(i => i.Id == L("id")).Type == StallItem: return await Handle(me, "setStallOpen", new JsonObject { ["open"] = true, ["mat"] = L("id") }); // the stall item opens the stall
            case "useItem" when me.Items.Any(i => i.Id == L("id") && i.Type == BroadcastCoupon): await SendTo(me, "broadcastPanel", new JsonObject()); break; // the coupon is taken when the broadcast is sent
            case "useItem" or "dropItem":
            {
                int at = me.Items.FindIndex(i => i.Id == L("id"));
                if (at >= 0) { var i = me.Items[at]; if (i.Count > 1) me.Items[at] = (i.Id, i.Type, i.Count - 1); else me.Items.RemoveAt(at); }
                await SendTo(me, "inventory", Inventory(me));
                break;
            }
            case "purchaseStart" or "submitReceipt" or "submitSelection":
                // Billing: the stand-in never takes payment, so nothing is ever credited.
                await SendTo(me, "charge", new JsonObject { ["paid"] = false, ["reason"] = "unpaid" });
                break;
            case "selectJob" or "changeJob" when Jobs.Any(j => j.Id == L("job")): // a job not held is taken on (the merchant for its price): the jobs below master level (4) go
            {
                int job = (int)L("job");
                if (!me.JobLevels.ContainsKey(job))
                {
                    if (job == 7 && me.Money < MerchantCost) { await SendTo(me, "error", new JsonObject { ["code"] = "bn" }); break; }
                    if (job == 7) { me.Money -= MerchantCost; await SendTo(me, "myInfo", MyInfo(me)); }
                    foreach (int left in me.JobLevels.Where(j => j.Value < 4).Select(j => j.Key).ToList()) me.JobLevels.Remove(left);
                    me.JobLevels[job] = 1;
                }
                me.Job = job;
                await SendTo(me, "jobs", JobList(me));
                break;
            }
            case "submitMaterials": // the picked materials' success chance: 30% and 15 more for each one held
                await SendTo(me, "materials", new JsonObject { ["chance"] = Math.Min(95, 30 + 15 * (Held(me, Ids()) ? Ids().Count() : 0)), ["label"] = "" });
                break;
            case "sendCraft" or "startCraft": // the job's minigame (magic cooking: kind 8) on materials held; its result uses them up
                (me.Craft, me.Cooking) = Held(me, Ids()) ? (Ids().ToList(), d["cooking"]?.GetValue<bool>() == true) : (null, false);
                await SendTo(me, "job", me.Craft == null ? new JsonObject { ["state"] = "cancel" } : new JsonObject { ["state"] = "start", ["job"] = me.Cooking ? 8 : me.Job, ["mats"] = me.Craft.Count, ["sp"] = 1, ["ta"] = 3, ["tl"] = 30 });
                break;
            case "minigameResult" or "endJob" when me.Craft != null: // a won minigame gives one product (def 200 + the minigame kind); a lost one only uses the materials
            {
                bool won = t == "minigameResult", lost = d["failed"]?.GetValue<bool>() == true;
                if (won || lost) foreach (var id in me.Craft) Take(me, id, 1);
                if (won) me.Items.Add((Interlocked.Increment(ref nextItem), 200 + (me.Cooking ? 8 : me.Job), 1));
                me.Craft = null;
                await SendTo(me, "job", new JsonObject { ["state"] = won ? "done" : lost ? "fail" : "cancel" });
                await SendTo(me, "inventory", Inventory(me));
                break;
            }
            case "cancelCooking" or "endCooking": me.Craft = null; await SendTo(me, "job", new JsonObject { ["state"] = "cancel" }); break;
            case "requestQuests": await SendTo(me, "quests", QuestList(me)); break;
            case "dismissQuests": me.QuestsSkipped = true; await SendTo(me, "quests", QuestList(me)); break;
            case "saveSettings" when !me.Guest: synced[me.Key] = S("settings"); break;
            case "requestAwards" or "requestOwnAwards":
                players.TryGetValue(d["player"] is null ? me.Id : (int)L("player"), out var owner);
                await SendTo(me, "awards", AwardList(owner ?? me, t == "requestOwnAwards"));
                break;
            case "saveAwardOrder": me.AwardOrder = d["order"]?.AsArray().Select(e => ((string)e?[0] ?? "", e?[1]?.GetValue<bool>() == true)).ToList() ?? new(); break;
            case "sendPraise" when players.TryGetValue((int)L("player"), out var praised) && praised != me: // counted toward the praised player's award; the answer is their awards
                praised.Earned.AddOrUpdate("praise", 1, (_, n) => n + 1);
                await SendTo(me, "awards", AwardList(praised, false));
                break;
            case "sendAdConsent": me.Ads = d["ads"]?.GetValue<bool>() == true; me.Night = d["night"]?.GetValue<bool>() == true; consents[me.Key] = (me.Ads, me.Night); await SendTo(me, "adConsent", new JsonObject { ["prompt"] = false, ["ads"] = me.Ads, ["night"] = me.Night }); break;
            case "requestMemo": await SendTo(me, "memo", new JsonObject { ["player"] = L("player"), ["text"] = memos.GetValueOrDefault(me.Id + ":" + L("player"), "") }); break;
            case "saveMemo": memos[me.Id + ":" + L("player")] = S("text"); break;
            case "sendPeerMessage" or "sendNamedMessage" or "sendGroupMessage": // to a player by id (a thread's reply), name, or the card's session id (group)
            {
                var to = players.Values.FirstOrDefault(o => (o.Id == L("player") || o.Id == L("group") || o.Name == S("name")) && !o.Blocked.Contains(me.Id) && !o.Refused.Contains("blockNote")); // not to a blocker or one refusing notes
                if (to != null) lock (notes) notes.Add((notes.Count + 1, me.Id, to.Id, S("text"), DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
                if (to != null) await SendTo(to, "note", new JsonObject { ["id"] = me.Id, ["name"] = me.Name, ["text"] = S("text") });
                await SendTo(me, "mailSent", new JsonObject { ["req"] = L("req"), ["ok"] = to != null });
                break;
            }
            case "checkNickname":
            {
                bool free = S("name").Length >= 2 && !players.Values.Any(o => o.Name == S("name"));
                if (free) me.Name = S("name");
                if (free) foreach (var o in Others(me)) await SendTo(o, "entity", Entity(me)); // the others on the map see the new name
                await SendTo(me, "nickname", new JsonObject { ["ok"] = free, ["name"] = S("name"), ["message"] = free ? "" : "taken" });
                break;
            }
            case "requestBoard": await SendTo(me, "board", BoardState(S("id"), await OpenBoard(S("id")), me)); break;
            case "placeBid":
            {
                // On an empty board the bid goes up at once for AdSecs; while an ad is up it is a bid for the next turn,
                // held until outbid (then given back). A raise of one's own top bid spends only the difference.
                var b = await OpenBoard(S("board")); long bid = L("bid"); bool ok, up = false; Player outbid = null;
                lock (b)
                {
                    ok = bid >= Need(b) && me.Money + (b.Top == me ? b.TopBid : 0) >= bid;
                    if (ok)
                    {
                        if (b.Top != null) { b.Top.Money += b.TopBid; outbid = b.Top == me ? null : b.Top; }
                        me.Money -= bid;
                        if (up = b.AdUntil == 0) (b.AdName, b.AdImg, b.AdLink, b.AdUntil, b.Top, b.TopBid) = (me.Name, S("photo"), S("text"), Now + AdSecs, null, 0);
                        else (b.Top, b.TopBid, b.TopImg, b.TopLink) = (me, bid, S("photo"), S("text"));
                    }
                }
                await SendTo(me, "boardResult", new JsonObject { ["ok"] = ok ? 1 : 0 });
                if (up) await ToMap(BoardMap(S("board")), "billboard", Billboard(S("board"), b));
                await SendTo(me, "board", BoardState(S("board"), b, me));
                await SendTo(me, "myInfo", MyInfo(me));
                if (outbid != null) await SendTo(outbid, "myInfo", MyInfo(outbid));
                break;
            }
            case "captcha" when me.Captcha.Length > 0:
            {
                // A right code closes the check; a wrong one uses a try; no tries left or past the deadline ends the connection.
                bool passed = S("code") == me.Captcha && DateTime.Now <= me.CaptchaDue;
                if (!passed) me.CaptchaTries--;
                if (passed || me.CaptchaTries == 0 || DateTime.Now > me.CaptchaDue) me.Captcha = "";
                if (passed) checks.TryRemove(me.Key, out _);
                await SendTo(me, "captchaResult", new JsonObject { ["passed"] = passed, ["remaining"] = Math.Max(0, me.CaptchaTries) });
                if (!passed && me.Captcha.Length == 0) { await Drop(me, "captcha"); return true; }
                break;
            }
            case "notifyModeOpened": await SendTo(me, "myInfo", MyInfo(me)); break;
            case "requestNotes" or "notifyModeReset": await SendTo(me, "notes", NoteList(me)); break;
            case "markMessageRead": lock (notes) if (notes.Any(n => n.Id == L("id") && n.To == me.Id)) readNotes.Add(L("id")); break;
            case "deleteConversation": lock (notes) foreach (var n in notes.Where(n => (n.From == me.Id && n.To == L("id")) || (n.To == me.Id && n.From == L("id")))) goneNotes.Add((me.Id, n.Id)); break; // gone for this player only
            case "requestFriends": await SendTo(me, "friends", FriendList(me)); await SendTo(me, "favorites", new JsonObject { ["list"] = new JsonArray(Others(me).Where(o => me.Friends.Contains(o.Id)).Select(o => (JsonNode)new JsonObject { ["name"] = o.Name, ["cx"] = o.X, ["cy"] = o.Y, ["fav"] = me.Favorites.Contains(o.Id) ? 1 : 0 }).ToArray()) }); break; // the friends on this map, where they stand
            case "setFriendFavorite" when me.Friends.Contains((int)L("player")):
                if (d["on"]?.GetValue<bool>() == true) me.Favorites.Add((int)L("player")); else me.Favorites.Remove((int)L("player"));
                await SendTo(me, "friends", FriendList(me));
                break;
            case "moveToFriend" or "summonFriend" when me.Friends.Contains((int)L("player")) && players.TryGetValue((int)L("player"), out var pal) && !pal.Blocked.Contains(me.Id) && !pal.Refused.Contains(t == "moveToFriend" ? "blockTeleport" : "blockSummon"): // to the friend's map, or the friend to this one
                await Handle(t == "moveToFriend" ? me : pal, "travelTo", new JsonObject { ["map"] = t == "moveToFriend" ? pal.Map : me.Map });
                break;
            case "sendFriendRequest" or "friendWith" or "breakFriendship":
                if (players.TryGetValue((int)L("player"), out var friend) && friend != me)
                {
                    if (t == "breakFriendship") { me.Friends.Remove(friend.Id); friend.Friends.Remove(me.Id); me.Favorites.Remove(friend.Id); friend.Favorites.Remove(me.Id); } else { me.Friends.Add(friend.Id); friend.Friends.Add(me.Id); }
                    await SendTo(friend, "friends", FriendList(friend));
                }
                await SendTo(me, "friends", FriendList(me));
                break;
            case "requestProfile" when players.TryGetValue((int)L("player"), out var shown): // the player card: job, spouse, titles
                await SendTo(me, "profile", new JsonObject { ["id"] = shown.Id, ["job"] = Jobs.FirstOrDefault(j => j.Id == shown.Job).Name ?? "", ["spouse"] = shown.Spouse?.Name ?? "", ["blocked"] = me.Blocked.Contains(shown.Id), ["titles"] = new JsonArray() });
                break;
            case "moveItem" when me.Items.FindIndex(i => i.Id == L("id")) is int from and >= 0 && L("slot") >= 0 && L("slot") < me.Cap:
            {
                // As the client's own offline move (ItemStore.TransferStack): a whole stack moves, or swaps with the item there; a part splits off to an empty slot.
                var src = me.Items[from]; int to = (int)L("slot"), amount = (int)L("amount");
                var there = me.Items.FirstOrDefault(i => i.Id != src.Id && SlotOf(me, i.Id) == to);
                if (amount <= 0 || amount >= src.Count) { if (there.Id != 0) me.Slots[there.Id] = SlotOf(me, src.Id); me.Slots[src.Id] = to; }
                else if (there.Id == 0) { me.Items[from] = (src.Id, src.Type, src.Count - amount); long id = Interlocked.Increment(ref nextItem); me.Items.Add((id, src.Type, amount)); me.Slots[id] = to; }
                await SendTo(me, "inventory", Inventory(me));
                break;
            }
            case "sendInventoryMove" when S("to") == "inventory": return await Handle(me, "moveItem", new JsonObject { ["id"] = L("id"), ["slot"] = L("x"), ["amount"] = L("y") }); // the classic item window's move (x = slot, y = amount)
            case "expandInventory" when me.Cap < 60 && me.Money >= me.Cap * 100L:
                me.Money -= me.Cap * 100L; me.Cap++;
                await SendTo(me, "inventory", Inventory(me));
                await SendTo(me, "myInfo", MyInfo(me));
                break;
            case "setItemLocked":
                if (d["locked"]?.GetValue<bool>() == true) me.Locked.Add(L("id")); else me.Locked.Remove(L("id"));
                await SendTo(me, "inventory", Inventory(me));
                break;
            case "useSkill":
                if (me.Stamina >= 10) me.Stamina -= 10;
                await SendTo(me, "playerState", PlayerState(me));
                break;
            case "sendRefine" or "startRefine": // the materials (levels = amount per id, else one per entry) are used up when it ends or is cancelled; it gives one bound item of the first material's def
            {
                var ids = Ids().ToList(); var levels = d["levels"] as JsonArray; var cts = me.Refine = new CancellationTokenSource();
                long def = me.Items.FirstOrDefault(i => ids.Contains(i.Id)).Type;
                await SendTo(me, "jobState", new JsonObject { ["state"] = "start", ["secs"] = 30 });
                _ = Task.Delay(30_000, cts.Token).ContinueWith(async r =>
                {
                    me.Refine = null;
                    for (int k = 0; k < ids.Count; k++) Take(me, ids[k], levels == null ? 1 : (int)levels[k]);
                    if (!r.IsCanceled && def != 0) { long id = Interlocked.Increment(ref nextItem); Extra[id] = new JsonObject { ["bound"] = true }; me.Items.Add((id, def, 1)); }
                    await SendTo(me, "jobState", new JsonObject { ["state"] = r.IsCanceled ? "cancel" : "done" });
                    await SendTo(me, "inventory", Inventory(me));
                });
                break;
            }
            case "repairFlush": me.Refine?.Cancel(); break; // the refine's cancel
            case "repairItem" or "sendRepair" when Extra.TryGetValue(L("id"), out var worn) && (int?)worn["dur"] > 0 && me.Items.Any(i => i.Id == L("id")): // one repair used; the costume keeps the parts sent
                Extra[L("id")] = new JsonObject { ["cat"] = "costume", ["dur"] = (int)worn["dur"] - 1, ["detail"] = S("state") };
                await SendTo(me, "inventory", Inventory(me));
                break;
            case "listStallItem" or "listItem" when me.Items.Any(i => i.Id == L("id") && i.Type != StallItem) && me.Stall.Count < StallSlots && !me.Stall.Any(s => s.Id == L("id")):
                me.Stall.Add((L("id"), L("price")));
                await SendTo(me, "stallOffers", StallJson(me));
                break;
            case "cancelListing": me.Stall.RemoveAll(s => s.Id == L("id")); await SendTo(me, "stallOffers", StallJson(me)); break;
            case "refreshStall": await SendTo(me, "stallOffers", StallJson(me)); break;
            case "setStallOpen": // an open stall pins its owner where they stand (clicking the owner opens it, requestStallView); closing takes its offers down
            {
                var mat = me.Items.FirstOrDefault(i => i.Type == StallItem && (d["mat"] == null || i.Id == L("mat")));
                bool open = d["open"]?.GetValue<bool>() == true && mat.Id != 0;
                if (open) me.StallMat = me.StallOpen ? me.StallMat : mat.Id; else me.Stall.Clear();
                me.StallOpen = open;
                foreach (var o in players.Values.Where(o => o.Map == me.Map).ToList()) await SendTo(o, "stallStatus", new JsonObject { ["id"] = me.Id, ["open"] = open ? 1 : 0, ["cx"] = me.X, ["cy"] = me.Y });
                if (open) await SendTo(me, "stall", StallJson(me));
                break;
            }
            case "requestStallView" when players.TryGetValue((int)L("seller"), out var seller) && seller.StallOpen:
                await SendTo(me, "stallInfo", new JsonObject { ["seller"] = seller.Id, ["sellerName"] = seller.Name, ["items"] = new JsonArray(Offers(seller).Select(x => (JsonNode)new JsonObject { ["itemId"] = x.Id, ["defId"] = x.Item.Type, ["name"] = "item " + x.Item.Type, ["qty"] = x.Item.Count, ["price"] = x.Price }).ToArray()) });
                break;
            case "searchStallItems": // the offers of the open stalls on this map whose item or seller name holds the text
            {
                var found = Others(me).Prepend(me).Where(o => o.StallOpen).SelectMany(o => Offers(o).Select(x => (o, x))).Where(f => ("item " + f.x.Item.Type).Contains(S("text")) || f.o.Name.Contains(S("text"))).ToList();
                await SendTo(me, "listings", new JsonObject { ["total"] = found.Count, ["items"] = new JsonArray(found.Select(f => (JsonNode)new JsonObject { ["seller"] = f.o.Id, ["sellerName"] = f.o.Name, ["name"] = "item " + f.x.Item.Type, ["qty"] = f.x.Item.Count, ["price"] = f.x.Price }).ToArray()) });
                break;
            }
            case "sendInventoryMove" when S("to") == "map" && me.Items.FindIndex(i => i.Id == L("id")) is int put and >= 0:
                placed[L("id")] = (me.Map, me.Items[put], (int)L("x"), (int)L("y")); me.Items.RemoveAt(put);
                await ToMap(me.Map, "mapItem", MapItem(L("id"), "jm", placed[L("id")].Item.Type, (int)L("x"), (int)L("y")));
                await SendTo(me, "inventory", Inventory(me));
                break;
            case "requestRemove" when placed.TryRemove(L("id"), out var taken):
                me.Items.Add(taken.Item);
                await ToMap(taken.Map, "mapItemGone", new JsonObject { ["id"] = L("id") });
                await SendTo(me, "inventory", Inventory(me));
                break;
            case "setBlocked": // the card shows the new state
                if (d["on"]?.GetValue<bool>() == true) me.Blocked.Add((int)L("player")); else me.Blocked.Remove((int)L("player"));
                return await Handle(me, "requestProfile", new JsonObject { ["player"] = L("player") });
            case "setOption" or "setBlockOption": if (d["on"]?.GetValue<bool>() == true) me.Refused.Add(S("key")); else me.Refused.Remove(S("key")); break;
            case "report" when players.TryGetValue((int)L("player"), out var reported) && reported != me && reported.Key.Length > 0: // banned for BanSecs: the connection drops and the client's reconnect gets the ban
                bans[reported.Key] = (DateTime.UtcNow.AddSeconds(BanSecs), S("reason"));
                await Drop(reported, "banned");
                break;
            case "deleteAccount": // the player's notes, memos, friendships, marriage and clubs (owned ones close) go, then the connection
                Forget(me);
                foreach (var f in me.Friends) if (players.TryGetValue(f, out var left)) await SendTo(left, "friends", FriendList(left)); // its friends' lists without it
                await SendTo(me, "deleteResult", new JsonObject { ["ok"] = true, ["reason"] = "" });
                return true;
        }
        return false;
    }

    void Forget(Player me)
    {
        lock (notes) notes.RemoveAll(n => n.From == me.Id || n.To == me.Id);
        foreach (var key in memos.Keys.Where(k => k.StartsWith(me.Id + ":") || k.EndsWith(":" + me.Id))) memos.TryRemove(key, out _);
        foreach (var o in players.Values) { o.Friends.Remove(me.Id); if (o.Spouse == me) { o.Spouse = null; o.Room = false; o.Children = new(); } }
        lock (clubs) { clubs.RemoveAll(c => c.Owner == me.Id); foreach (var c in clubs) c.Members.Remove(me.Id); }
        clubOrder.TryRemove(me.Id, out _);
        synced.TryRemove(me.Key, out _); consents.TryRemove(me.Key, out _); // the kept settings and notice choice
    }

    static async Task SendTo(Player to, string kind, JsonObject d, byte[] audio = null)
    {
        await to.Lock.WaitAsync();
        try
        {
            if (audio != null) { await to.Socket.SendAsync(audio, WebSocketMessageType.Binary, true, CancellationToken.None); return; }
            var frame = new JsonObject { ["s"] = ++to.Seq, ["t"] = kind, ["d"] = d };
            await to.Socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { to.Lock.Release(); }
    }
}
