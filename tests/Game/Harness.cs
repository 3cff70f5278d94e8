using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Canvas;
using Xunit;

namespace Tests.Game;

// All game tests share one collection: MainGame keeps static state (data root, Localizer, env vars).
[CollectionDefinition("Game", DisableParallelization = true)]
public sealed class GameCollection { }

// Drives Canvas.MainGame's own (private) members by reflection against the game-server stand-in on loopback
// and a blank Street data root (stubs/ContentServer/BlankStreet.cs).
public sealed class Harness : IDisposable
{
	public static readonly string Root = Directory.CreateTempSubdirectory("game-test").FullName;
	public static readonly string Url;
	public static readonly GameServer Server;
	public readonly MainGame Game = new MainGame();

	static Harness()
	{
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "share"));
		Environment.SetEnvironmentVariable("GARVINEX_STREET_DATA", Path.Combine(Root, "data"));
		Environment.SetEnvironmentVariable("GARVINEX_MANIFEST", "http://127.0.0.1:9/manifest.json");
		BlankStreet.Write(Path.Combine(Root, "data", "Street"));
		File.WriteAllText(Path.Combine(Root, "data", "street.done"), "");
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

	// Runs the game's own PollSession (as Update does) until the condition holds; false after ms.
	public bool Pump(Func<bool> until, int ms = 5000)
	{
		for (var end = DateTime.Now.AddMilliseconds(ms); ; Thread.Sleep(10))
		{
			Call("PollSession");
			if (until()) return true;
			if (DateTime.Now > end) return false;
		}
	}

	// Connects the way the game does after the login screen (K(url)) and waits for the welcome.
	public Harness Connect()
	{
		Call("K", Url);
		Assert.True(Pump(() => Get<bool>("isLoggedIn")), "no welcome from the stand-in");
		return this;
	}

	public GameSession Session => Get<GameSession>("gameSession");

	public void Dispose() { Session?.Dispose(); Game.Dispose(); }
}
