using System.Collections;
using System.Net;
using System.Net.WebSockets;
using Canvas;
using MapData;
using Navigation;
using Xunit;

namespace Tests.Game;

// The game's reconnect to a restarted game-server stand-in (a new one on the same address, which hands out the same ids again).
[Collection("Game")]
public class ReconnectTests
{
	[Fact]
	public void AfterTheServerRestartsTheReconnectedGameReportsItsTileAgainAndAnotherPlayerSeesItThere()
	{
		int port = Harness.FreePort();
		var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/ws/");
		listener.Start();
		var server = new GameServer();
		var open = new List<WebSocket>();
		// The closure reads `server` at each new connection, so after the reassignment below the
		// reconnecting game is served by the new instance. Sockets are kept so the restart can
		// close them.
		_ = Task.Run(async () => { while (true) { var ws = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket; lock (open) open.Add(ws); _ = server.Serve(ws); } });
		string url = $"ws://127.0.0.1:{port}/ws";
		// A short retry delay lets the reconnect happen within the pump's wait.
		GameSession.RetryDelay = TimeSpan.FromMilliseconds(50);
		using var h = new Harness().Frame();
		h.Call("Connect", url);
		Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn")));
		PathMover walker = null;
		Assert.True(h.Pump(() => (walker = h.Get<PathMover>("walker")) != null, frames: true));
		// The new server hands out the same ids again, so this id still finds the player after the
		// reconnect.
		int id = h.Session.GetPlayerId();
		// Reads `server` each time, so after the restart it lists the new instance's players.
		IDictionary Players() => Harness.GetOn<IDictionary>(server, "players");
		bool At(object p) => p != null && Harness.GetOn<int>(p, "X") == walker.TileX && Harness.GetOn<int>(p, "Y") == walker.TileY;
		Assert.True(h.Pump(() => At(Players()[id]), frames: true));
		// The restart: a new stand-in takes the address and the old connections drop.
		server = new GameServer();
		// Closing the old sockets is what makes the game notice the restart and reconnect.
		lock (open) { foreach (var ws in open) ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "restart", default).Wait(); open.Clear(); }
		Assert.True(h.Pump(() => Players().Contains(id), frames: true), "the game did not reconnect");
		Assert.True(h.Pump(() => At(Players()[id]), frames: true), "the start tile was not reported after the reconnect");
		// A unique name makes this a separate player, who must see this game's player on its tile.
		using var other = new GameSession(url, "token", "other" + Guid.NewGuid().ToString("N"));
		// Take returns null if no entity list came in time, and ?. carries that null into the
		// assert. Single requires exactly one entry with the id.
		var me = SessionGapsTests.Take(other, m => m.Kind == "entities")?.Payload.GetProperty("list").EnumerateArray().Single(e => e.GetProperty("id").GetInt32() == id);
		Assert.Equal((walker.TileX, walker.TileY), (me?.GetProperty("x").GetInt32(), me?.GetProperty("y").GetInt32()));
		listener.Stop();
	}
}
