// Stands in for macOS AppKit and the Objective-C runtime (libobjc) behind NativeApi, off macOS.
// Classes, instances and selectors are handles; the methods the code registers (class_addMethod)
// are called back as AppKit would; windows, views, text fields, strings, fonts, colours, menus and
// modal sessions are plain records. The test API (end of file) plays the user: click, type, close.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Apartments.Models;

public static class AppKitStandIn
{
	sealed class Obj { public nint Isa; public readonly Dictionary<string, object> P = new(); public readonly List<nint> Items = new(); }
	sealed class Cls { public string Name; public nint Super; public readonly Dictionary<nint, Delegate> Methods = new(); }

	static readonly Dictionary<nint, Obj> objs = new();
	static readonly Dictionary<nint, Cls> classes = new();
	static readonly Dictionary<string, nint> classByName = new(), selByName = new(), singles = new();
	static readonly Dictionary<nint, string> selName = new();
	static readonly Dictionary<string, string> parents = new() { ["NSPanel"] = "NSWindow", ["NSSecureTextField"] = "NSTextField", ["NSTextField"] = "NSView" };
	static readonly Queue<Action> posted = new();
	static nint next = 0x10000, key, currentContext;
	static bool stopped;
	static nuint modifiers, buttons;
	static PointD mouse;
	/// <summary>
	/// Screen size and title bar height are fixed here, whereas AppKit reads them from the display
	/// and the window's style.
	/// </summary>
	const double TitleBar = 22, ScreenW = 1440, ScreenH = 900;

	// ---- runtime: classes, selectors, messages ----
	internal static nint GetClass(string name) => classByName.TryGetValue(name, out var h) ? h
		: NewClass(name, parents.TryGetValue(name, out var p) ? GetClass(p) : name == "NSObject" ? 0 : GetClass("NSObject"));
	static nint NewClass(string name, nint super) { nint h = next += 16; classes[h] = new Cls { Name = name, Super = super }; return classByName[name] = h; }
	internal static nint AllocateClassPair(nint super, string name) => classByName.ContainsKey(name) ? 0 : NewClass(name, super);
	internal static void AddMethod(nint cls, nint sel, Delegate imp) { if (classes.TryGetValue(cls, out var c)) c.Methods[sel] = imp; }
	internal static nint ClassOf(nint o) => objs.TryGetValue(o, out var x) ? x.Isa : 0;
	internal static nint Selector(string name)
	{
		if (selByName.TryGetValue(name, out var h)) return h;
		selName[h = next += 16] = name;
		return selByName[name] = h;
	}

	static Delegate Find(nint cls, nint sel)
	{
		for (; classes.TryGetValue(cls, out var c); cls = c.Super)
			if (c.Methods.TryGetValue(sel, out var d)) return d;
		return null;
	}

	static bool IsA(nint o, string name)
	{
		for (nint c = ClassOf(o); classes.TryGetValue(c, out var k); c = k.Super)
			if (k.Name == name) return true;
		return false;
	}

	public static T Send<T>(nint o, nint s, params object[] a) => To<T>(Send(o, s, a));

	public static object Send(nint o, nint s, params object[] a)
	{
		if (o == 0) return null;
		string n = selName.GetValueOrDefault(s, "");
		if (classes.ContainsKey(o)) return ClassMessage(o, n, a);
		if (!objs.TryGetValue(o, out var x)) return null;
		return Find(x.Isa, s) is { } d ? d.Method.Invoke(d.Target, BindingFlags.DoNotWrapExceptions, null, [o, s, .. a], null) : Builtin(o, x, n, a);
	}

	/// <summary>objc_msgSendSuper: the superclass's method, or AppKit's own behaviour.</summary>
	public static byte SendSuper(nint o, nint super, nint s) => Find(super, s) is { } d
		? (byte)d.Method.Invoke(d.Target, BindingFlags.DoNotWrapExceptions, null, [o, s], null)
		: To<byte>(Builtin(o, objs[o], selName[s], []));

	static T To<T>(object r)
	{
		if (r is T t) return t;
		if (r == null) return default;
		long n = r switch { nint p => p, nuint u => (long)u, bool b => b ? 1 : 0, byte b => b, int i => i, long l => l, double d => (long)d, _ => 0 };
		Type k = typeof(T);
		return (T)(k == typeof(nint) ? (nint)n : k == typeof(nuint) ? (nuint)n : k == typeof(byte) ? (byte)(n != 0 ? 1 : 0) : k == typeof(double) ? Convert.ToDouble(r) : (object)n);
	}

	// ---- objects ----
	static nint New(nint cls, params (string, object)[] props)
	{
		nint h = next += 16;
		var x = objs[h] = new Obj { Isa = cls };
		foreach (var (k, v) in props) x.P[k] = v;
		return h;
	}
	static nint New(string cls, params (string, object)[] props) => New(GetClass(cls), props);
	static nint Single(string cls, params (string, object)[] props) => singles.TryGetValue(cls, out var h) ? h : singles[cls] = New(cls, props);
	static nint Str(string s) => New("NSString", ("s", s));
	static object Get(nint o, string k) => objs.TryGetValue(o, out var x) ? x.P.GetValueOrDefault(k) : null;
	static nint H(nint o, string k) => Get(o, k) is nint h ? h : 0;
	static bool Flag(nint o, string k, bool dflt = false) => Get(o, k) switch { null => dflt, bool b => b, var v => To<long>(v) != 0 };
	static RectD Frame(nint o) => Get(o, "frame") is RectD r ? r : default;
	static double[] Rgba(nint color) => Get(color, "rgba") as double[] ?? [0, 0, 0, 1];
	static nint Screen() => Single("NSScreen", ("frame", new RectD(0, 0, ScreenW, ScreenH)), ("visibleFrame", new RectD(0, 0, ScreenW, ScreenH - 25)));

	static object ClassMessage(nint cls, string n, object[] a) => n switch
	{
		"alloc" or "new" => New(cls),
		"sharedApplication" => Single("NSApplication"),
		"sharedFontManager" => Single("NSFontManager"),
		"mainScreen" => Screen(),
		"screens" => Single("NSArray", ("list", new List<nint> { Screen() })),
		"stringWithUTF8String:" => Str(Marshal.PtrToStringUTF8((nint)a[0])),
		"colorWithSRGBRed:green:blue:alpha:" => New("NSColor", ("rgba", new[] { (double)a[0], (double)a[1], (double)a[2], (double)a[3] })),
		"systemFontOfSize:" or "boldSystemFontOfSize:" => New("NSFont", ("size", a[0]), ("ascender", (double)a[0] * 0.8), ("descender", (double)a[0] * -0.2), ("leading", 0d)),
		"currentContext" => currentContext,
		"graphicsContextWithCGContext:flipped:" => New("NSGraphicsContext", ("CGContext", a[0])),
		"setCurrentContext:" => currentContext = (nint)a[0],
		"modifierFlags" => modifiers,
		"pressedMouseButtons" => buttons,
		"mouseLocation" => mouse,
		"arrowCursor" or "pointingHandCursor" or "resizeLeftRightCursor" => New("NSCursor", ("name", n)),
		"separatorItem" => New("NSMenuItem", ("separator", true)),
		"numberWithInteger:" => New("NSNumber", ("value", a[0])),
		"appearanceNamed:" => New("NSAppearance", ("name", a[0])),
		_ => null,
	};

	static object Builtin(nint o, Obj x, string n, object[] a)
	{
		switch (n)
		{
			case "init": case "retain": case "autorelease": case "initWithRect:options:owner:userInfo:": return o;
			case "initWithFrame:": x.P["frame"] = a[0]; return o;
			case "initWithContentRect:styleMask:backing:defer:":
				var c = (RectD)a[0];
				double t = ((nuint)a[1] & 1) != 0 ? TitleBar : 0;
				x.P["titleBar"] = t;
				x.P["frame"] = new RectD(c.X, c.Y, c.Width, c.Height + t);
				SetContent(o, New("NSView"));
				return o;
			case "initWithTitle:action:keyEquivalent:": x.P["title"] = a[0]; x.P["action"] = a[1]; return o;
			case "initWithString:attributes:": x.P["s"] = Text((nint)a[0]); x.P["attributes"] = a[1]; return o;
			case "UTF8String": return x.P.TryGetValue("utf8", out var u) ? u : x.P["utf8"] = Marshal.StringToCoTaskMemUTF8((string)x.P["s"]);
			case "setObject:forKey:": x.P[Text((nint)a[1])] = a[0]; return null;
			case "count": return (long)((List<nint>)x.P["list"]).Count;
			case "objectAtIndex:": return ((List<nint>)x.P["list"])[(int)(nint)a[0]];
			case "addItem:": case "addSubview:": x.Items.Add((nint)a[0]); if (objs.TryGetValue((nint)a[0], out var sub)) sub.P["superview"] = o; return null;
			case "removeFromSuperview": if (objs.TryGetValue(H(o, "superview"), out var sv)) sv.Items.Remove(o); x.P.Remove("superview"); return null;
			case "setContentView:": SetContent(o, (nint)a[0]); return null;
			case "setFrame:display:": SetFrame(o, (RectD)a[0]); return null;
			case "contentRectForFrameRect:": var f = (RectD)a[0]; return new RectD(f.X, f.Y, f.Width, f.Height - (double)x.P["titleBar"]);
			case "makeKeyAndOrderFront:": x.P["visible"] = true; MakeKey(o); return null;
			case "orderFront:": x.P["visible"] = true; return null;
			case "orderOut:": case "close": x.P["visible"] = false; if (key == o) MakeKey(0); return null;
			case "isKeyWindow": return key == o;
			case "keyWindow": return key;
			// These always answer YES here. In AppKit an NSView refuses first responder by
			// default, and a window without a title bar cannot become key.
			case "isActive": case "canBecomeKeyWindow": case "acceptsFirstResponder": return true;
			case "isFlipped": return false;
			case "makeFirstResponder:": return MakeFirstResponder(o, (nint)a[0]);
			case "becomeFirstResponder":
				if (IsA(o, "NSTextField") && !x.P.ContainsKey("currentEditor")) x.P["currentEditor"] = New("NSTextView", ("field", o), ("selectedRange", ((nuint)0, (nuint)FieldText(o).Length)));
				return true;
			case "stringValue": return x.P.GetValueOrDefault("stringValue") ?? Str("");
			case "cell": return o;
			case "selectText:": if (x.P.GetValueOrDefault("currentEditor") is nint e) objs[e].P["selectedRange"] = ((nuint)0, (nuint)FieldText(o).Length); return null;
			case "insertNewlineIgnoringFieldEditor:": Insert(o, "\n"); return null;
			case "convertPoint:fromView:":
				var p = (PointD)a[0];
				var vf = Frame(o);
				return new PointD(p.X - vf.X, Send<byte>(o, Selector("isFlipped")) != 0 ? vf.Height - (p.Y - vf.Y) : p.Y - vf.Y);
			case "beginModalSessionForWindow:": stopped = false; return a[0];
			case "runModalForWindow:": stopped = false; return Modal(true);
			case "runModalSession:": return Modal(false);
			case "stopModal": stopped = true; return null;
			case "boundingRectWithSize:options:": var m = Lay(x, ((SizeD)a[0]).Width, null); return new RectD(0, 0, m.Width, m.Height);
			case "drawWithRect:options:": DrawText(H(currentContext, "CGContext"), x, (RectD)a[0]); return null;
			// Returns the font unchanged, whereas NSFontManager returns a variant carrying the
			// trait. Bold text therefore measures and draws like regular text here.
			case "convertFont:toHaveTrait:": return a[0];
			case "set": Cursor = (string)x.P["name"]; return null;
			case "popUpMenuPositioningItem:atLocation:inView:": return PopUp(o);
		}
		// plain accessors: setFoo: stores foo, foo (or isFoo) reads it back
		if (n.StartsWith("set") && n.IndexOf(':') == n.Length - 1) { x.P[char.ToLowerInvariant(n[3]) + n[4..^1]] = a[0]; return null; }
		// Other selectors with arguments are dropped and give nil here, whereas the Objective-C
		// runtime raises an unrecognized-selector exception.
		if (n.Contains(':')) return null;
		return x.P.TryGetValue(n, out var v) ? v : n.StartsWith("is") && n.Length > 2 ? x.P.GetValueOrDefault(char.ToLowerInvariant(n[2]) + n[3..]) : null;
	}

	// ---- windows, responders, notifications ----
	static void SetContent(nint w, nint view)
	{
		objs[w].P["contentView"] = view;
		var f = Frame(w);
		objs[view].P["window"] = w;
		objs[view].P["frame"] = new RectD(0, 0, f.Width, f.Height - (double)objs[w].P["titleBar"]);
	}

	static void SetFrame(nint w, RectD f)
	{
		var old = Frame(w);
		objs[w].P["frame"] = f;
		if (H(w, "contentView") is var cv and not 0) objs[cv].P["frame"] = new RectD(0, 0, f.Width, f.Height - (double)objs[w].P["titleBar"]);
		if (old.X != f.X || old.Y != f.Y) Notify(w, "windowDidMove:");
		if (old.Width != f.Width || old.Height != f.Height) Notify(w, "windowDidResize:");
	}

	static void Notify(nint w, string name) => Send(H(w, "delegate"), Selector(name), New("NSNotification", ("object", w)));

	static void MakeKey(nint w)
	{
		if (w == key || w != 0 && Send<byte>(w, Selector("canBecomeKeyWindow")) == 0) return;
		nint old = key;
		key = w;
		if (old != 0) Notify(old, "windowDidResignKey:");
		if (w != 0) Notify(w, "windowDidBecomeKey:");
	}

	static bool MakeFirstResponder(nint w, nint r)
	{
		nint old = H(w, "firstResponder");
		if (old == r) return true;
		if (objs.TryGetValue(old, out var ox) && ox.P.Remove("currentEditor")) Notify(old, "controlTextDidEndEditing:");
		objs[w].P["firstResponder"] = r;
		return r == 0 || Send<byte>(r, Selector("becomeFirstResponder")) != 0;
	}

	static long Modal(bool loop)
	{
		do
		{
			// The loop ends with NSModalResponseAbort (-1001) as soon as no posted action is left.
			// AppKit would keep waiting for events until stopped.
			if (stopped) return -1000;
			if (!posted.TryDequeue(out var act)) return -1001;
			act();
		} while (loop);
		return stopped ? -1000 : -1002;
	}

	static bool PopUp(nint menu)
	{
		LastMenu = objs[menu].Items.Select(i => Text(H(i, "title"))).ToArray();
		nint item = PickMenuItem == null ? 0 : FindItem(menu, PickMenuItem);
		PickMenuItem = null;
		if (item == 0 || !Flag(item, "enabled", true)) return false;
		Send(H(item, "target"), H(item, "action"), item);
		return true;
	}

	static nint FindItem(nint menu, string title)
	{
		foreach (nint i in objs[menu].Items)
			if (Text(H(i, "title")) == title) return i;
			else if (H(i, "submenu") is var s and not 0 && FindItem(s, title) is var f and not 0) return f;
		return 0;
	}

	// ---- text fields: the field editor ----
	static string FieldText(nint field) => Text(Send<nint>(field, Selector("stringValue"))) ?? "";

	static void Insert(nint editor, string text)
	{
		nint field = H(editor, "field");
		string s = FieldText(field);
		var (l, n) = Get(editor, "selectedRange") is ValueTuple<nuint, nuint> r ? r : ((nuint)s.Length, (nuint)0);
		int at = Math.Min((int)l, s.Length), len = Math.Min((int)n, s.Length - at);
		if (text == "\b") { if (len == 0 && at > 0) { at--; len = 1; } text = ""; }
		objs[field].P["stringValue"] = Str(s.Remove(at, len).Insert(at, text));
		objs[editor].P["selectedRange"] = ((nuint)(at + text.Length), (nuint)0);
		Notify(field, "controlTextDidChange:");
	}

	// ---- text as blocks ----
	static SizeD Lay(Obj attributed, double maxWidth, Action<double, double, double, double> put)
	{
		var attrs = attributed.P.GetValueOrDefault("attributes") is nint h ? h : 0;
		double size = Get(H(attrs, "NSFont"), "size") is double d ? d : 13, x = 0, y = 0, w = 0;
		bool wrap = To<long>(Get(H(attrs, "NSParagraphStyle"), "lineBreakMode")) == 0;
		foreach (char ch in (string)attributed.P["s"] ?? "")
		{
			// Glyph widths are fixed at 0.6 of the font size below U+1100 and the full size above,
			// whereas AppKit measures the real glyphs.
			double cw = size * (ch < 0x1100 ? 0.6 : 1.0);
			if (ch == '\n' || wrap && x > 0 && x + cw > maxWidth) { x = 0; y += size; }
			if (ch == '\n') continue;
			if (!char.IsWhiteSpace(ch)) put?.Invoke(x, y, cw, size);
			w = Math.Max(w, x += cw);
		}
		return new SizeD(w, y + size);
	}

	static void DrawText(nint ctx, Obj attributed, RectD r)
	{
		if (ctx == 0) return;
		var rgba = Rgba(H(attributed.P.GetValueOrDefault("attributes") is nint h ? h : 0, "NSColor"));
		CoreGraphicsStandIn.CGContextSetRGBFillColor(ctx, rgba[0], rgba[1], rgba[2], rgba[3]);
		Lay(attributed, r.Width, (x, y, cw, size) => CoreGraphicsStandIn.CGContextFillRect(ctx, new RectD(r.X + x, r.Y + y + size * 0.2, Math.Max(1, cw - 1), size * 0.6)));
	}

	// ---- test API: what a user does to the windows ----
	/// <summary>Open windows (shown, not closed), oldest first.</summary>
	public static nint[] Windows() => objs.Where(kv => kv.Value.P.GetValueOrDefault("visible") is true && IsA(kv.Key, "NSWindow")).Select(kv => kv.Key).ToArray();
	public static nint KeyWindow => key;
	public static string Title(nint window) => Text(H(window, "title"));
	/// <summary>The content area in top-left screen coordinates.</summary>
	public static System.Drawing.Rectangle Bounds(nint window)
	{
		var f = Frame(window);
		double h = f.Height - (double)objs[window].P["titleBar"];
		return new((int)f.X, (int)(ScreenH - f.Y - h), (int)f.Width, (int)h);
	}
	public static nint ContentView(nint window) => H(window, "contentView");
	public static nint FirstResponder(nint window) => H(window, "firstResponder");
	/// <summary>The native text fields on the window, and the text of one (or of an NSString).</summary>
	public static nint[] TextFields(nint window) => objs[ContentView(window)].Items.ToArray();
	public static string Text(nint o) => Get(o, "s") as string ?? (IsA(o, "NSTextField") ? FieldText(o) : null);
	/// <summary>The cursor last set (NSCursor selector name).</summary>
	public static string Cursor { get; private set; }
	/// <summary>The title a popup menu picks when it opens next (null: dismissed); LastMenu holds its top-level titles.</summary>
	public static string PickMenuItem;
	public static string[] LastMenu { get; private set; }
	/// <summary>Runs inside the next modal loop (runModalForWindow / runModalSession), as a user acting on the dialog.</summary>
	public static void Post(Action action) => posted.Enqueue(action);

	static nint Event(nint window, int x, int y, params (string, object)[] props)
	{
		var b = Bounds(window);
		mouse = new PointD(b.X + x, ScreenH - b.Y - y);
		return New("NSEvent", [("locationInWindow", new PointD(x, b.Height - y)), .. props]);
	}

	static void Mouse(nint window, string sel, int x, int y, int button, int clicks, double dy = 0)
	{
		nint cv = ContentView(window), ev = Event(window, x, y, ("buttonNumber", (long)button), ("clickCount", (long)clicks), ("scrollingDeltaY", dy), ("hasPreciseScrollingDeltas", false));
		nint hit = objs[cv].Items.LastOrDefault(v => !Flag(v, "hidden") && Frame(v) is var f && x >= f.X && y >= f.Y && x < f.X + f.Width && y < f.Y + f.Height);
		if (sel == "mouseDown:" || sel.EndsWith("MouseDown:"))
		{
			MakeKey(window);
			if (IsA(hit, "NSTextField")) { MakeFirstResponder(window, hit); return; }
			if (Send<byte>(cv, Selector("acceptsFirstResponder")) != 0) MakeFirstResponder(window, cv);
		}
		if (!IsA(hit, "NSTextField")) Send(cv, Selector(sel), ev);
	}

	static readonly string[] downUp = ["mouseDown:", "rightMouseDown:", "otherMouseDown:", "mouseUp:", "rightMouseUp:", "otherMouseUp:"];
	public static void MouseDown(nint window, int x, int y, int button = 0, int clicks = 1) { buttons = (nuint)(1 << button); Mouse(window, downUp[Math.Min(button, 2)], x, y, button, clicks); }
	public static void MouseUp(nint window, int x, int y, int button = 0, int clicks = 1) { buttons = 0; Mouse(window, downUp[3 + Math.Min(button, 2)], x, y, button, clicks); }
	public static void Click(nint window, int x, int y, int button = 0, int clicks = 1) { MouseDown(window, x, y, button, clicks); MouseUp(window, x, y, button, clicks); }
	public static void MouseMove(nint window, int x, int y) => Mouse(window, buttons == 0 ? "mouseMoved:" : "mouseDragged:", x, y, 0, 0);
	public static void Scroll(nint window, int x, int y, double lines) => Mouse(window, "scrollWheel:", x, y, 0, 0, lines);

	/// <summary>One key press (macOS virtual key code, characters, modifier flags) to the window's first responder.</summary>
	public static void Key(nint window, int keyCode, string chars = "", nuint flags = 0)
	{
		MakeKey(window);
		nint r = FirstResponder(window) is var f and not 0 ? f : ContentView(window);
		modifiers = flags;
		Send(r, Selector("keyDown:"), New("NSEvent", ("type", 10L), ("keyCode", (long)keyCode), ("characters", Str(chars))));
		Send(r, Selector("keyUp:"), New("NSEvent", ("type", 11L), ("keyCode", (long)keyCode), ("characters", Str(chars))));
		modifiers = 0;
	}

	// macOS virtual key codes by position: index = key code.
	const string Keys = "asdfhgzxcv\0bqweryt123465=97-80]ou[ip\rlj'k;\\,/nm.\t `\b\0\u001b";
	const string Shifted = "ASDFHGZXCV\0BQWERYT!@#$^%+(&_*)}OU{IP\0LJ\"K:|<?NM>\0\0~";

	/// <summary>Types text: into the focused native text field through its field editor (Return, Tab and Escape go
	/// through the delegate's control:textView:doCommandBySelector:), otherwise as key presses to the window.</summary>
	public static void Type(nint window, string text)
	{
		foreach (char ch in text)
		{
			nint field = FirstResponder(window), editor = H(field, "currentEditor");
			string cmd = ch switch { '\r' or '\n' => "insertNewline:", '\t' => "insertTab:", '\u001b' => "cancelOperation:", _ => null };
			if (editor != 0 && cmd != null) Send(H(field, "delegate"), Selector("control:textView:doCommandBySelector:"), field, editor, Selector(cmd));
			else if (editor != 0) Insert(editor, ch.ToString());
			else
			{
				int k = Keys.IndexOf(ch), s = Shifted.IndexOf(ch);
				Key(window, k >= 0 ? k : s >= 0 ? s : 127, ch.ToString(), k < 0 && s >= 0 ? 0x20000u : 0u);
			}
		}
	}

	/// <summary>The window's close button: AppKit asks the delegate's windowShouldClose: and closes on YES.</summary>
	public static void Close(nint window)
	{
		nint d = H(window, "delegate");
		if (d == 0 || Send<byte>(d, Selector("windowShouldClose:"), window) != 0) Send(window, Selector("close"));
	}

	/// <summary>The user drags the window's edge to a new content size (top-left corner kept).</summary>
	public static void Resize(nint window, int width, int height)
	{
		var f = Frame(window);
		double t = (double)objs[window].P["titleBar"];
		SetFrame(window, new RectD(f.X, f.Y + f.Height - height - t, width, height + t));
		Notify(window, "windowDidEndLiveResize:");
	}

	/// <summary>Displays the window as AppKit would: background, the content view's drawRect:, then the native
	/// text fields (background and text as blocks), into a surface that Pixel reads.</summary>
	public static void Paint(nint window)
	{
		nint cv = ContentView(window);
		var b = Bounds(window);
		if (Get(window, "surface") is not nint ctx || CoreGraphicsStandIn.Size(ctx) != (b.Width, b.Height))
			objs[window].P["surface"] = ctx = CoreGraphicsStandIn.CreateSurface(b.Width, b.Height);
		var bg = Rgba(H(window, "backgroundColor"));
		CoreGraphicsStandIn.CGContextSaveGState(ctx);
		CoreGraphicsStandIn.CGContextSetRGBFillColor(ctx, bg[0], bg[1], bg[2], bg[3]);
		CoreGraphicsStandIn.CGContextFillRect(ctx, new RectD(0, 0, b.Width, b.Height));
		if (Send<byte>(cv, Selector("isFlipped")) != 0) { CoreGraphicsStandIn.CGContextTranslateCTM(ctx, 0, b.Height); CoreGraphicsStandIn.CGContextScaleCTM(ctx, 1, -1); }
		nint old = currentContext;
		currentContext = New("NSGraphicsContext", ("CGContext", ctx));
		Send(cv, Selector("drawRect:"), new RectD(0, 0, b.Width, b.Height));
		foreach (nint v in objs[cv].Items.Where(v => !Flag(v, "hidden")))
		{
			var f = Frame(v);
			var c = Rgba(H(v, "backgroundColor"));
			if (Flag(v, "drawsBackground")) { CoreGraphicsStandIn.CGContextSetRGBFillColor(ctx, c[0], c[1], c[2], c[3]); CoreGraphicsStandIn.CGContextFillRect(ctx, f); }
			var text = new Obj();
			text.P["s"] = FieldText(v);
			text.P["attributes"] = New("NSDictionary", ("NSFont", H(v, "font")), ("NSColor", H(v, "textColor")));
			DrawText(ctx, text, f);
		}
		currentContext = old;
		CoreGraphicsStandIn.CGContextRestoreGState(ctx);
	}

	/// <summary>The painted colour (ARGB) at a content point, after Paint.</summary>
	public static uint Pixel(nint window, int x, int y) => CoreGraphicsStandIn.Pixel((nint)objs[window].P["surface"], x, y);
}
