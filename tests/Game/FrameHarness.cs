using System.Reflection;
using System.Runtime.InteropServices;
using Canvas;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Runs Canvas.MainGame's own loop in its real SDL window (CI: xvfb-run): Initialize/LoadContent through RunOneFrame,
// then SDL event pumping + Game.Tick per frame, as SdlGamePlatform.RunLoop does. Clicks and keys go in through the
// X server (XTest), where MonoGame's Mouse/Keyboard.GetState read them back.
public sealed class FrameHarness : IDisposable
{
	public readonly Harness H;
	public MainGame Game => H.Game;
	static readonly IntPtr X = XOpenDisplay(null);
	readonly object platform;
	readonly MethodInfo pump;
	// What other threads queued for the game thread (a texture made after an awaited picker), run after each Tick.
	static readonly MethodInfo queued = typeof(Microsoft.Xna.Framework.Game).Assembly.GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

	static FrameHarness() => GameServer.Received ??= new();

	public FrameHarness(Action<Harness> before = null)
	{
		Assert.True(X != IntPtr.Zero, "no X display: run the tests under xvfb-run");
		// LoadFontFiles takes the UI font only from Assets/ beside the exe (no font: DrawInterface draws nothing).
		string font = Path.Combine(AppContext.BaseDirectory, "Assets", "NanumGothic-Regular.ttf");
		if (!File.Exists(font)) { Directory.CreateDirectory(Path.GetDirectoryName(font)); File.Copy(Environment.GetEnvironmentVariable("GARVINEX_CJKFONT") ?? "/usr/share/fonts/truetype/nanum/NanumGothic.ttf", font); }
		H = new Harness();
		before?.Invoke(H);
		platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game);
		pump = platform.GetType().GetMethod("SdlRunLoop", BindingFlags.Instance | BindingFlags.NonPublic);
		Game.RunOneFrame();
		IntPtr w = Game.Window.Handle;
		SDL_ShowWindow(w);
		SDL_RaiseWindow(w);
		Frames(5);
		SDL_SetWindowInputFocus(w);
		Frames(5);
	}

	public void Frame() { pump.Invoke(platform, null); Game.Tick(); queued.Invoke(null, null); }
	public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
	// Runs frames until the condition holds; false after max frames.
	public bool Until(Func<bool> ok, int max = 300) { for (int i = 0; i < max; i++) { if (ok()) return true; Frame(); } return ok(); }

	public void Move(int x, int y) { var b = Game.Window.ClientBounds; XTestFakeMotionEvent(X, -1, b.X + x, b.Y + y, 0); XSync(X, false); Frames(2); }
	// A left click at (x, y) in the window: move, press, release on the next frame. (Held longer, a press in the stall
	// search list drags its panel: DesktopUi's ScrollArea and DragHandle share the id 93 there.)
	public void Click(int x, int y) { Move(x, y); Press(true); Press(false); Frames(2); }
	public void DoubleClick(int x, int y) { Move(x, y); Press(true); Press(false); Press(true); Press(false); Frames(2); }
	// Press at a, move to b while held, release there.
	public void Drag(Point a, Point b) { Move(a.X, a.Y); Press(true); Move(b.X, b.Y); Press(false); Frames(2); }
	public void RightClick(int x, int y) { Move(x, y); foreach (bool down in new[] { true, false }) { XTestFakeButtonEvent(X, 3, down, 0); XSync(X, false); Frame(); } Frames(2); }
	void Press(bool down) { XTestFakeButtonEvent(X, 1, down, 0); XSync(X, false); Frame(); }
	public void Click(Rectangle r) => Click(r.Center.X, r.Center.Y);
	// A key tap held for hold frames; mod (a keysym, e.g. 0xffe3 Control_L) is held around it.
	public void Key(uint keysym, uint mod = 0, int hold = 1) { if (mod != 0) Fake(mod, true); Fake(keysym, true); Frames(hold); Fake(keysym, false); if (mod != 0) Fake(mod, false); Frames(2); }
	void Fake(uint keysym, bool down) { XTestFakeKeyEvent(X, XKeysymToKeycode(X, keysym), down, 0); XSync(X, false); }

	// The game's own pixel scale (ui.A(f)) for recomputing a panel's layout.
	public int Px(float f) => (int)Harness.CallOn(H.Get<object>("ui"), "A", f);
	public Microsoft.Xna.Framework.Graphics.Viewport Viewport => Game.GraphicsDevice.Viewport;

	// Past the login screen the game's own way (terms taken, ResumeLogin), into the world with the stand-in's welcome.
	public FrameHarness Enter()
	{
		H.Set("termsStage", 1);
		H.Call("ResumeLogin");
		Assert.True(Until(() => H.Get<bool>("isLoggedIn") && H.Get<bool>("isReady") && H.Get<object>("currentMap") != null), "not in the world");
		Frames(10);
		GameServer.Received.Clear();
		return this;
	}

	// The next message of that kind the stand-in took from this game (null if none came while frames ran).
	public System.Text.Json.Nodes.JsonObject Sent(string kind, int frames = 60)
	{
		int me = H.Session.GetPlayerId();
		for (int i = 0; i < frames; i++, Frame())
			while (GameServer.Received.TryDequeue(out var m))
				if (m.Player == me && m.Kind == kind) return m.Data ?? new();
		return null;
	}
	public void Push(string kind, System.Text.Json.Nodes.JsonObject d) => Harness.Server.Push(H.Session.GetPlayerId(), kind, d).Wait();

	public void Dispose() { Move(-1000, -1000); H.Dispose(); }

	// The SDL library MonoGame loaded (same soname, so the loader hands back the loaded copy).
	[DllImport("libSDL2-2.0.so.0")] static extern void SDL_ShowWindow(IntPtr w);
	[DllImport("libSDL2-2.0.so.0")] static extern void SDL_RaiseWindow(IntPtr w);
	[DllImport("libSDL2-2.0.so.0")] static extern int SDL_SetWindowInputFocus(IntPtr w);
	[DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
	[DllImport("libX11.so.6")] static extern int XSync(IntPtr d, bool discard);
	[DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr d, nuint keysym);
	[DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr d, int screen, int x, int y, nuint delay);
	[DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr d, uint button, bool press, nuint delay);
	[DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr d, uint keycode, bool press, nuint delay);
}
