using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Canvas;
using MapData;
using Xunit;

namespace Tests.Session;

public class GameSessionTests
{
	/// <summary>
	/// Port 0 lets the OS pick a free port, which is then released for the listener to bind.
	/// </summary>
	static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

	/// <summary>
	/// Polls every 10 ms until the deadline. Messages of other kinds taken meanwhile are dropped.
	/// </summary>
	static async Task<Envelope> Next(GameSession s, string kind, int ms = 5000)
	{
		for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; await Task.Delay(10))
			while (s.TryTake(out var m)) if (m.Kind == kind) return m;
		throw new TimeoutException(kind);
	}

	// A loopback socket that hands each accepted connection to the test.
	static (string Url, Func<Task<WebSocket>> Accept) Loopback()
	{
		int port = FreePort();
		var l = new HttpListener();
		// HttpListener prefixes must end in a slash, though the client URL has none.
		l.Prefixes.Add($"http://127.0.0.1:{port}/ws/");
		l.Start();
		return ($"ws://127.0.0.1:{port}/ws", async () => (await (await l.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
	}

	static async Task<JsonElement> Read(WebSocket ws)
	{
		// Assumes each message arrives whole in one receive of at most 4096 bytes.
		var buf = new byte[4096];
		var r = await ws.ReceiveAsync(buf, CancellationToken.None);
		return JsonDocument.Parse(buf.AsMemory(0, r.Count)).RootElement;
	}

	static Task Write(WebSocket ws, string json) => ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

	[Fact]
	public async Task LogsInWritesEnvelopesAndQueuesIncomingWithWelcomeState()
	{
		var (url, accept) = Loopback();
		using var s = new GameSession(url, "token", "abc");
		var ws = await accept();
		var login = await Read(ws);
		Assert.Equal("login", login.GetProperty("t").GetString());
		Assert.Equal("abc", login.GetProperty("d").GetProperty("token").GetString());
		await Write(ws, "{\"s\":1,\"t\":\"welcome\",\"d\":{\"id\":7,\"banned\":true,\"version\":1.5}}");
		var welcome = await Next(s, "welcome");
		Assert.Equal(1, welcome.Sequence);
		Assert.Equal(7, s.GetPlayerId());
		Assert.True(s.IsBanned());
		Assert.Equal(1.5, s.GetRequiredVersion());
		s.MoveTo(3, 4);
		// Compact JSON with "t" before "d" is required byte for byte.
		Assert.Equal("{\"t\":\"moveTo\",\"d\":{\"x\":3,\"y\":4}}", (await Read(ws)).GetRawText());
		s.SendAudio(new byte[] { 1, 2 });
		var r = await ws.ReceiveAsync(new byte[8], CancellationToken.None);
		Assert.Equal(WebSocketMessageType.Binary, r.MessageType);
	}

	[Fact]
	public async Task ReconnectsAfterADropResendsLoginAndKeepsQueuedFrames()
	{
		GameSession.RetryDelay = TimeSpan.FromMilliseconds(50);
		var (url, accept) = Loopback();
		using var s = new GameSession(url);
		var first = await accept();
		await Read(first);
		// Closing from the server side ends the first connection. Chat sent afterwards must wait
		// for the reconnect and follow the fresh login.
		await first.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "", CancellationToken.None);
		s.SendChat("after drop");
		var second = await accept();
		Assert.Equal("login", (await Read(second)).GetProperty("t").GetString());
		Assert.Equal("after drop", (await Read(second)).GetProperty("d").GetProperty("text").GetString());
	}

	[Fact]
	public async Task GivesUpAfterConnectTimeoutsAndQueuesClosed()
	{
		// This listener accepts TCP but never answers the handshake, so every connect attempt
		// times out.
		var silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		(GameSession.ConnectTimeout, GameSession.RetryDelay, GameSession.MaxRetries) = (TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(10), 1);
		try
		{
			using var s = new GameSession($"ws://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/ws");
			await Next(s, "closed", 3000);
			Assert.False(s.Connected);
		}
		finally { (GameSession.ConnectTimeout, GameSession.MaxRetries) = (TimeSpan.FromSeconds(10), 5); silent.Stop(); }
	}
}
