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
    public long Money = 10000; public readonly List<(long Id, long Type, int Count)> Items = new();
    public readonly HashSet<int> Friends = new();
    public readonly HashSet<long> Locked = new(); public readonly List<(long Id, long Price)> Stall = new(); public int Stamina = 100;
    public WebSocket Socket; public long Seq; public readonly SemaphoreSlim Lock = new(1, 1);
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
    static readonly (int Id, string Name)[] Jobs = { (4, "Tailor"), (5, "Cook"), (6, "Smith") };
    readonly ConcurrentDictionary<int, Player> players = new();
    readonly ConcurrentDictionary<string, string> memos = new();
    readonly List<(long Id, int From, int To, string Body, string Created)> notes = new();
    int nextId = 1000; long nextItem = 1;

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
                if (r.MessageType != WebSocketMessageType.Text) { if (me != null) Received?.Enqueue((me.Id, "audio", null)); continue; }
                var msg = JsonNode.Parse(data);
                string t = (string)msg["t"]; var d = msg["d"] as JsonObject ?? new JsonObject();
                if (t == "login") me = await Login(ws, d);
                else if (me != null) { Received?.Enqueue((me.Id, t, d)); if (await Handle(me, t, d)) break; }
            }
        }
        catch (Exception e) when (e is WebSocketException || e is JsonException) { }
        if (me != null) players.TryRemove(me.Id, out _);
    }

    async Task<Player> Login(WebSocket ws, JsonObject d)
    {
        string birth = (string)d["birth"] ?? "";
        if (DateTime.TryParse(birth, out var born) && born.AddYears(16) > DateTime.Today)
        {
            await SendTo(new Player { Socket = ws }, "underage", new JsonObject { ["reason"] = "underage" });
            return null;
        }
        var me = new Player { Id = Interlocked.Increment(ref nextId), Socket = ws };
        me.Name = "player" + me.Id;
        me.Items.Add((Interlocked.Increment(ref nextItem), 1, 3));
        players[me.Id] = me;
        await SendTo(me, "welcome", new JsonObject { ["id"] = me.Id, ["linked"] = ((string)d["token"] ?? "").Length > 0, ["banned"] = false, ["update"] = false, ["version"] = 0 });
        await SendTo(me, "playerState", PlayerState(me));
        await SendTo(me, "jobs", JobList(me));
        await SendTo(me, "mapList", new JsonObject { ["maps"] = new JsonArray(Maps.Select(m => (JsonNode)new JsonObject { ["num"] = m.Num, ["name"] = m.Name }).ToArray()) });
        await SendTo(me, "map", MapPayload(me));
        await SendTo(me, "inventory", Inventory(me));
        await SendTo(me, "myInfo", MyInfo(me));
        return me;
    }

    static JsonObject MapPayload(Player me) => new() { ["map"] = me.Map, ["on"] = 1, ["stops"] = new JsonArray(), ["bldgs"] = new JsonArray() };

    // One skill ("wave", 10 stamina) that can be used while the stamina lasts.
    static JsonObject PlayerState(Player me) => new() { ["userStamina"] = me.Stamina, ["userLevel"] = 1, ["userExpLevel"] = 1, ["skills"] = new JsonArray(new JsonObject { ["id"] = "wave", ["name"] = "Wave", ["level"] = 1, ["expLevel"] = 1, ["stamina"] = 10, ["targetType"] = 0, ["canUse"] = me.Stamina >= 10 }) };

    static JsonObject Inventory(Player me) => new()
    {
        ["money"] = me.Money,
        ["items"] = new JsonArray(me.Items.Select(i => (JsonNode)new JsonObject { ["id"] = i.Id, ["def"] = i.Type, ["qty"] = i.Count, ["loc"] = "inventory", ["lk"] = me.Locked.Contains(i.Id) }).ToArray())
    };

    static JsonObject MyInfo(Player me) => new() { ["grade"] = "", ["level"] = 1, ["exp"] = 0, ["expMax"] = 100, ["hp"] = 100, ["hpMax"] = 100, ["money"] = me.Money, ["diamonds"] = 0 };

    JsonObject FriendList(Player me) => new()
    {
        ["list"] = new JsonArray(me.Friends.Select(f => (JsonNode)new JsonObject { ["no"] = f, ["name"] = players.TryGetValue(f, out var o) ? o.Name : "player" + f, ["level"] = 1, ["fav"] = false, ["online"] = players.ContainsKey(f) }).ToArray())
    };

    JsonObject NoteList(Player me)
    {
        lock (notes)
            return new() { ["list"] = new JsonArray(notes.Where(n => n.From == me.Id || n.To == me.Id).Select(n => (JsonNode)new JsonObject { ["id"] = n.Id, ["peerNo"] = n.From == me.Id ? n.To : n.From, ["peerName"] = players.TryGetValue(n.From == me.Id ? n.To : n.From, out var o) ? o.Name : "", ["body"] = n.Body, ["created"] = n.Created, ["read"] = true, ["mine"] = n.From == me.Id }).ToArray()) };
    }

    JsonObject JobList(Player me) => new()
    {
        ["job"] = me.Job,
        ["jobs"] = new JsonArray(Jobs.Select(j => (JsonNode)new JsonObject { ["id"] = j.Id, ["name"] = j.Name, ["tier"] = 1, ["exp"] = 0, ["level"] = 1, ["next"] = 100 }).ToArray())
    };

    // Returns true when the connection is to be dropped.
    async Task<bool> Handle(Player me, string t, JsonObject d)
    {
        long L(string k) => d[k] is JsonValue v && v.TryGetValue(out long n) ? n : 0;
        string S(string k) => d[k] is JsonValue v && v.TryGetValue(out string s) ? s : "";
        switch (t)
        {
            case "logout": return true;
            case "sever": await me.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "sever", CancellationToken.None); return true;
            case "chat" or "sendChat":
                foreach (var o in players.Values.Where(o => o.Map == me.Map).ToList())
                    await SendTo(o, "chat", new JsonObject { ["id"] = me.Id, ["name"] = me.Name, ["text"] = S("text") });
                break;
            case "moveTo":
                me.X = (int)L("x"); me.Y = (int)L("y");
                foreach (var o in players.Values.Where(o => o.Map == me.Map).ToList())
                    await SendTo(o, "move", new JsonObject { ["id"] = me.Id, ["x"] = me.X, ["y"] = me.Y });
                break;
            case "enterMap" or "travelTo":
                if (Maps.Any(m => m.Num == S("map"))) me.Map = S("map");
                await SendTo(me, "map", MapPayload(me));
                break;
            case "requestStalls": await SendTo(me, "stalls", new JsonObject { ["stalls"] = new JsonArray() }); break;
            case "requestFavorites": await SendTo(me, "favorites", new JsonObject { ["list"] = new JsonArray() }); break;
            case "refreshInventory": await SendTo(me, "inventory", Inventory(me)); break;
            case "purchase" or "purchaseFromPage":
            {
                long cost = 100 * Math.Max(1, L("count"));
                bool ok = me.Money >= cost;
                if (ok) { me.Money -= cost; me.Items.Add((Interlocked.Increment(ref nextItem), L("item"), (int)Math.Max(1, L("count")))); }
                await SendTo(me, "purchaseResult", new JsonObject { ["req"] = L("req"), ["ok"] = ok, ["money"] = me.Money });
                await SendTo(me, "inventory", Inventory(me));
                break;
            }
            case "sellToDealer":
                foreach (var id in d["ids"]?.AsArray().Select(n => (long)n) ?? Enumerable.Empty<long>())
                    if (me.Items.RemoveAll(i => i.Id == id) > 0) me.Money += 50;
                await SendTo(me, "inventory", Inventory(me));
                break;
            case "useItem" or "dropItem":
            {
                int at = me.Items.FindIndex(i => i.Id == L("id"));
                if (at >= 0) { var i = me.Items[at]; if (i.Count > 1) me.Items[at] = (i.Id, i.Type, i.Count - 1); else me.Items.RemoveAt(at); }
                await SendTo(me, "inventory", Inventory(me));
                break;
            }
            case "purchaseStart" or "submitReceipt" or "submitSelection" or "requestChargeInfo":
                // Billing: the stand-in never takes payment, so nothing is ever credited.
                await SendTo(me, "charge", new JsonObject { ["paid"] = false, ["reason"] = "unpaid" });
                break;
            case "selectJob" or "changeJob": me.Job = (int)L("job"); await SendTo(me, "jobs", JobList(me)); break;
            case "sendCraft" or "submitMaterials" or "startCraft":
                await SendTo(me, "job", new JsonObject { ["state"] = "start", ["job"] = me.Job, ["mats"] = d["ids"]?.AsArray().Count ?? 0, ["sp"] = 1, ["ta"] = 3, ["tl"] = 30 });
                break;
            case "endJob": await SendTo(me, "job", new JsonObject { ["state"] = d["failed"]?.GetValue<bool>() == true ? "fail" : "done" }); break;
            case "cancelCooking" or "endCooking": await SendTo(me, "job", new JsonObject { ["state"] = "cancel" }); break;
            case "requestQuests": await SendTo(me, "quests", new JsonObject { ["all"] = false, ["skip"] = false, ["tasks"] = new JsonArray() }); break;
            case "dismissQuests": await SendTo(me, "quests", new JsonObject { ["all"] = true }); break;
            case "requestAwards" or "requestOwnAwards":
                players.TryGetValue(d["player"] is null ? me.Id : (int)L("player"), out var owner);
                await SendTo(me, "awards", new JsonObject { ["of"] = t == "requestOwnAwards" ? "" : (owner ?? me).Name, ["awards"] = new JsonArray() });
                break;
            case "requestMemo": await SendTo(me, "memo", new JsonObject { ["player"] = L("player"), ["text"] = memos.GetValueOrDefault(me.Id + ":" + L("player"), "") }); break;
            case "saveMemo": memos[me.Id + ":" + L("player")] = S("text"); break;
            case "sendPeerMessage" or "sendNamedMessage":
            {
                var to = players.Values.FirstOrDefault(o => o.Id == L("player") || o.Name == S("name"));
                if (to != null) lock (notes) notes.Add((notes.Count + 1, me.Id, to.Id, S("text"), DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
                if (to != null) await SendTo(to, "note", new JsonObject { ["id"] = me.Id, ["name"] = me.Name, ["text"] = S("text") });
                await SendTo(me, "mailSent", new JsonObject { ["req"] = L("req"), ["ok"] = to != null });
                break;
            }
            case "checkNickname":
            {
                bool free = S("name").Length >= 2 && !players.Values.Any(o => o.Name == S("name"));
                if (free) me.Name = S("name");
                await SendTo(me, "nickname", new JsonObject { ["ok"] = free, ["name"] = S("name"), ["message"] = free ? "" : "taken" });
                break;
            }
            case "requestBoard":
                await SendTo(me, "board", new JsonObject { ["board"] = S("id"), ["ends"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), ["top"] = 0, ["need"] = 1000, ["adUntil"] = 0, ["topName"] = "", ["adName"] = "", ["mine"] = 0, ["adLive"] = 0 });
                break;
            case "placeBid":
            {
                bool ok = L("bid") > 0 && me.Money >= L("bid");
                if (ok) me.Money -= L("bid");
                await SendTo(me, "boardResult", new JsonObject { ["ok"] = ok ? 1 : 0 });
                break;
            }
            case "captcha": await SendTo(me, "captchaResult", new JsonObject { ["passed"] = S("code") == "1234", ["remaining"] = 2 }); break;
            case "requestMyInfo" or "notifyModeOpened": await SendTo(me, "myInfo", MyInfo(me)); break;
            case "requestNotes" or "requestMailbox" or "notifyModeReset": await SendTo(me, "notes", NoteList(me)); break;
            case "requestFriends": await SendTo(me, "friends", FriendList(me)); break;
            case "sendFriendRequest" or "friendWith" or "breakFriendship":
                if (players.TryGetValue((int)L("player"), out var friend) && friend != me)
                {
                    if (t == "breakFriendship") { me.Friends.Remove(friend.Id); friend.Friends.Remove(me.Id); } else { me.Friends.Add(friend.Id); friend.Friends.Add(me.Id); }
                    await SendTo(friend, "friends", FriendList(friend));
                }
                await SendTo(me, "friends", FriendList(me));
                break;
            case "setItemLocked":
                if (d["locked"]?.GetValue<bool>() == true) me.Locked.Add(L("id")); else me.Locked.Remove(L("id"));
                await SendTo(me, "inventory", Inventory(me));
                break;
            case "useSkill":
                if (me.Stamina >= 10) me.Stamina -= 10;
                await SendTo(me, "playerState", PlayerState(me));
                break;
            case "sendRefine" or "startRefine": await SendTo(me, "jobState", new JsonObject { ["state"] = "start", ["secs"] = 30 }); break;
            case "listStallItem" or "listItem": me.Stall.Add((L("id"), L("price"))); break;
            case "searchStallItems":
            {
                var found = players.Values.SelectMany(o => o.Stall.Select(s => (o, s, name: "item" + s.Id))).Where(x => x.name.Contains(S("text"))).ToList();
                await SendTo(me, "listings", new JsonObject { ["total"] = found.Count, ["items"] = new JsonArray(found.Select(x => (JsonNode)new JsonObject { ["seller"] = x.o.Id, ["sellerName"] = x.o.Name, ["name"] = x.name, ["qty"] = 1, ["price"] = x.s.Price }).ToArray()) });
                break;
            }
            case "deleteAccount": await SendTo(me, "deleteResult", new JsonObject { ["ok"] = true, ["reason"] = "" }); return true;
        }
        return false;
    }

    static async Task SendTo(Player to, string kind, JsonObject d)
    {
        await to.Lock.WaitAsync();
        try
        {
            var frame = new JsonObject { ["s"] = ++to.Seq, ["t"] = kind, ["d"] = d };
            await to.Socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { to.Lock.Release(); }
    }
}
