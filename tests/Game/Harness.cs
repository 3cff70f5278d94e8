using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Canvas;
using Xunit;

namespace Tests.Game;

// All game tests share one collection: MainGame keeps static state (data root, Localizer, env vars).
[CollectionDefinition("Game", DisableParallelization = true)]
public sealed class GameCollection { }

// Drives Canvas.MainGame's own (private) members by reflection against the game-server and content stand-ins on
// loopback (the content stand-in is also the site: sign-in, version file) and a blank Street data root.
public sealed class Harness : IDisposable
{
	public static readonly string Root = Directory.CreateTempSubdirectory("game-test").FullName;
	public static readonly string Url, Site;
	public static readonly GameServer Server;
	public readonly MainGame Game = new MainGame();

	static Harness()
	{
		CallOn(typeof(MainGame).Assembly.GetType("Canvas.NativeResolver"), "Install");
		// Settings, account, device id and chat logs go under ApplicationData (XDG_CONFIG_HOME; it must exist).
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "share")).FullName);
		Environment.SetEnvironmentVariable("GARVINEX_STREET_DATA", Path.Combine(Root, "data"));
		BlankStreet.Write(Path.Combine(Root, "data", "Street"));
		File.WriteAllText(Path.Combine(Root, "data", "street.done"), "");
		// The UI font is read from Assets/ beside the exe (as stubs/start.sh links it for the game).
		string assets = Path.Combine(AppContext.BaseDirectory, "Assets"), nanum = "/usr/share/fonts/truetype/nanum/NanumGothic";
		Directory.CreateDirectory(assets);
		foreach (var (to, from) in new[] { ("Regular", ".ttf"), ("Bold", "Bold.ttf") })
			if (File.Exists(nanum + from) && !File.Exists(Path.Combine(assets, $"NanumGothic-{to}.ttf"))) File.Copy(nanum + from, Path.Combine(assets, $"NanumGothic-{to}.ttf"));
		// The content stand-in: the Street data and language-pack manifests, and the site (links, images, sign-in, app.ver).
		int web = FreePort();
		ContentServer.WriteBlank(Path.Combine(Root, "content"), nanum + ".ttf");
		_ = ContentServer.Listen(web, Path.Combine(Root, "content"));
		Site = $"http://127.0.0.1:{web}";
		Environment.SetEnvironmentVariable("GARVINEX_SITE", Site);
		Environment.SetEnvironmentVariable("GARVINEX_MANIFEST", Site + "/manifest.json");
		Environment.SetEnvironmentVariable("GARVINEX_LANG_MANIFEST", Site + "/lang.json");
		int port = FreePort();
		_ = GameServer.Listen(port);
		Server = GameServer.Current; // kept here: another test class may start its own stand-in later
		Url = $"ws://127.0.0.1:{port}/ws";
		Environment.SetEnvironmentVariable("GARVINEX_SERVER", Url);
	}

	public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

	static MemberInfo Find(Type t, string name, Func<MemberInfo, bool> ok)
	{
		for (; t != null; t = t.BaseType)
			foreach (var m in t.GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				if (ok(m)) return m;
		throw new MissingMemberException(name);
	}

	// Calls a member of the game (or of obj) by name; an overload is picked by argument count and types.
	public object Call(string name, params object[] args) => CallOn(Game, name, args);
	public static object CallOn(object obj, string name, params object[] args)
	{
		var m = (MethodInfo)Find(obj as Type ?? obj.GetType(), name, m => m is MethodInfo mi && mi.GetParameters().Length == args.Length
			&& mi.GetParameters().Zip(args).All(p => p.Second == null ? !p.First.ParameterType.IsValueType : p.First.ParameterType.IsInstanceOfType(p.Second) || p.First.ParameterType.IsByRef));
		try { return m.Invoke(obj is Type ? null : obj, args); }
		catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); throw; }
	}

	public T Get<T>(string name) => GetOn<T>(Game, name);
	public static T GetOn<T>(object obj, string name)
	{
		var m = Find(obj as Type ?? obj.GetType(), name, m => m is FieldInfo || m is PropertyInfo);
		object target = obj is Type ? null : obj;
		return (T)(m is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target));
	}

	public void Set(string name, object value)
	{
		var m = Find(Game.GetType(), name, m => m is FieldInfo || m is PropertyInfo);
		if (m is FieldInfo f) f.SetValue(f.IsStatic ? null : Game, value); else ((PropertyInfo)m).SetValue(Game, value);
	}

	// Runs the game's own PollSession (or whole frames) until the condition holds; false after ms.
	public bool Pump(Func<bool> until, int ms = 5000, bool frames = false)
	{
		for (var end = DateTime.Now.AddMilliseconds(ms); ; Thread.Sleep(10))
		{
			if (frames) Game.RunOneFrame(); else Call("PollSession");
			if (until()) return true;
			if (DateTime.Now > end) return false;
		}
	}

	// Connects the way the game does after the login screen (Connect(url)) and waits for the welcome.
	public Harness Connect()
	{
		Call("Connect", Url);
		Assert.True(Pump(() => Get<bool>("isLoggedIn")), "no welcome from the stand-in");
		return this;
	}

	// One Update and Draw of the game (needs a display: CI runs under xvfb-run); the first also runs Initialize/LoadContent.
	public Harness Frame() { Game.RunOneFrame(); return this; }

	// A one-connection loopback game server: after the client's first frame (login) it sends the given envelopes.
	// Returns its URL.
	public static string Script(params string[] envelopes)
	{
		int port = FreePort();
		var l = new HttpListener();
		l.Prefixes.Add($"http://127.0.0.1:{port}/ws/");
		l.Start();
		_ = Task.Run(async () =>
		{
			var ws = (await (await l.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
			var buf = new byte[65536];
			try
			{
				for (bool first = true; ; first = false)
				{
					var r = await ws.ReceiveAsync(buf, default);
					if (r.MessageType == WebSocketMessageType.Close) break;
					if (first) foreach (var e in envelopes) await ws.SendAsync(Encoding.UTF8.GetBytes(e), WebSocketMessageType.Text, true, default);
				}
			}
			catch (WebSocketException) { }
			l.Stop();
		});
		return $"ws://127.0.0.1:{port}/ws";
	}

	public GameSession Session => Get<GameSession>("gameSession");

	// Each game starts with no saved settings (settings.txt is read back at LoadContent).
	public void Dispose() { Session?.Dispose(); Game.Dispose(); if (File.Exists(Settings)) File.Delete(Settings); }
	public static string Settings => (string)CallOn(typeof(MainGame), "GetSettingsFilePath");
}
