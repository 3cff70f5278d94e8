/*
 * Builds Objective-C classes at runtime for a view, a panel, a window delegate and a menu target,
 * and points their methods at managed callbacks. Those callbacks look up the NativeView for the
 * native pointer they receive, using ViewsByHandle or WindowsByHandle. Each callback runs inside
 * RunSafely or RunNestedAction, so exceptions are logged and do not reach native code.
 * RunNestedAction also raises nestingDepth, which IsIdleReady requires. RegisterClasses must run
 * first, on the thread that will count as the main thread. DrainQueues and PumpIdle then serve
 * queued actions, timers and the idle callback on that thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using App;
using App.Panels;
using App.Scrolling;
using Launcher;

namespace Apartments.Models;

internal static class NativeWindowHost
{
    /// <summary>
    /// Holds the single-instance callbacks and the delegates bound to them. Each static delegate
    /// field is created once, on the first RegisterClasses call, and is kept for the life of the
    /// process.
    /// </summary>
    private sealed class NativeCallbacks
    {
        public static NativeApi.ObjCBoolMethod IsFlippedDelegate;

        public static NativeApi.ObjCBoolMethod AcceptsFirstResponderDelegate;

        public static NativeApi.ObjCBoolMethodWithArg AcceptsFirstMouseDelegate;

        public static NativeApi.ObjCDrawRectMethod DrawRectDelegate;

        public static NativeApi.ObjCBoolMethod CanBecomeKeyWindowDelegate;

        public static NativeApi.ObjCBoolMethodWithArg WindowShouldCloseDelegate;

        public static NativeApi.ObjCVoidMethod MenuActionDelegate;

        public static readonly NativeCallbacks Instance = new NativeCallbacks();

        /// <summary>
        /// Returns 1 (YES under the "c@:" encoding) for every view, so the view's origin is its
        /// top-left corner.
        /// </summary>
        internal byte IsFlipped(nint self, nint selector)
        {
            return 1;
        }

        internal byte AcceptsFirstResponder(nint self, nint selector)
        {
            return 1;
        }

        internal byte AcceptsFirstMouse(nint self, nint selector, nint nsEvent)
        {
            return 1;
        }

        /// <summary>
        /// Ignores dirtyRect and only asks the matching NativeView to refresh its colours and
        /// enabled state; pointers that have no registered view are skipped.
        /// </summary>
        internal void DrawRect(nint self, nint selector, RectD dirtyRect)
        {
            RunSafely(delegate
            {
                FindView(self)?.RaiseBackColorAndEnabledChanged();
            });
        }

        internal byte CanBecomeKeyWindow(nint self, nint selector)
        {
            return 1;
        }

        /// <summary>
        /// Returns 0 so the native window never closes itself. Closing is left to CloseFromNative
        /// on the managed window, if one is registered for that pointer.
        /// </summary>
        internal byte WindowShouldClose(nint self, nint selector, nint window)
        {
            RunNestedAction(delegate
            {
                FindWindow(window)?.CloseFromNative();
            });
            return 0;
        }

        /// <summary>
        /// Reads the sender's integer tag and runs the action stored under it; a tag with no entry
        /// in MenuActions does nothing.
        /// </summary>
        internal void MenuAction(nint self, nint selector, nint sender)
        {
            RunNestedAction(delegate
            {
                if (MenuActions.TryGetValue((nint)NativeApi.SendInteger(sender, NativeApi.Selector("tag")), out var action))
                {
                    action();
                }
            });
        }
    }

    /// <summary>
    /// One instance is made per view selector, each with a fixed EventKind from the table in
    /// RegisterClasses. For example, every rightMouseUp: arrives as kind 1 together with the raw
    /// event pointer.
    /// </summary>
    private sealed class MouseEventRelay
    {
        public int EventKind;

        internal void DispatchMouseEvent(nint self, nint selector, nint nsEvent)
        {
            RunNestedAction(delegate
            {
                FindView(self)?.HandleInputEvent(EventKind, nsEvent);
            });
        }
    }

    /// <summary>
    /// The notification's "object" is the window, so its pointer selects the managed window. The
    /// kind is 0 for move, 1 for resize, 2 for end of live resize, 3 for becoming key and 4 for
    /// resigning key. This relay uses RunSafely, so it does not raise nestingDepth.
    /// </summary>
    private sealed class WindowEventRelay
    {
        public int WindowEventKind;

        internal void DispatchWindowEvent(nint self, nint selector, nint notification)
        {
            RunSafely(delegate
            {
                FindWindow(NativeApi.SendPtr(notification, NativeApi.Selector("object")))?.SetMargin(WindowEventKind);
            });
        }
    }

    /// <summary>
    /// Has the same shape as a sendEvent: implementation (receiver, selector, event), so the base
    /// method's implementation pointer can be called as this delegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeSendEventDelegate(nint application, nint selector, nint nsEvent);

    /// <summary>
    /// Set by the first RegisterClasses call; IsMainThread compares against it.
    /// </summary>
    private static int mainThreadId;

    private static bool initialized;

    /// <summary>
    /// This is a concurrent queue because EnqueueMainThread may be called from any thread.
    /// DrainQueues empties it on the main thread.
    /// </summary>
    private static readonly ConcurrentQueue<Action> mainThreadQueue = new ConcurrentQueue<Action>();

    internal static readonly List<PollTimer> TickListeners = new List<PollTimer>();

    /// <summary>
    /// Keyed by the native object pointer, which callbacks receive as self; FindView returns null
    /// for pointers that are not here.
    /// </summary>
    internal static readonly Dictionary<nint, NativeView> ViewsByHandle = new Dictionary<nint, NativeView>();

    /// <summary>
    /// Keyed by the native window pointer. TryDispatchEvent and IsMouseOverWindow do nothing while
    /// it is empty.
    /// </summary>
    internal static readonly Dictionary<nint, NativeView> WindowsByHandle = new Dictionary<nint, NativeView>();

    /// <summary>
    /// Holds the registered JTFormView class, not an instance; PanelHandle likewise holds the
    /// JTPanel class.
    /// </summary>
    internal static nint ViewHandle;

    internal static nint PanelHandle;

    private static NativeSendEventDelegate baseSendEvent;

    /// <summary>
    /// The single JTWindowDelegate instance created in RegisterClasses. MenuTargetHandle is the
    /// single JTMenuTarget instance whose jtMenu: handler looks up MenuActions by tag.
    /// </summary>
    internal static nint WindowDelegateHandle;

    internal static nint MenuTargetHandle;

    internal static readonly Dictionary<nint, Action> MenuActions = new Dictionary<nint, Action>();

    /// <summary>
    /// Resolution is tried only once. If it fails, baseSendEvent stays null and every later
    /// TryDispatchEvent returns false.
    /// </summary>
    private static bool sendEventResolved;

    public static Action IdleCallback;

    public static bool IdleSuspended;

    /// <summary>
    /// Counts the RunNestedAction calls currently on the stack; it is above zero only while a
    /// native callback is being handled.
    /// </summary>
    private static int nestingDepth;

    private static bool inIdleCallback;

    public static bool IsMainThread
    {
        get
        {
            // Before RegisterClasses has run, every thread reports itself as the main thread.
            if (initialized)
            {
                return Environment.CurrentManagedThreadId == mainThreadId;
            }
            return true;
        }
    }

    public static void RegisterClasses()
    {
        // initialized is set before any class is built, so a second call returns at once even if
        // the first stopped partway.
        if (initialized)
        {
            return;
        }
        initialized = true;
        mainThreadId = Environment.CurrentManagedThreadId;
        nint viewClass = NativeApi.AllocateClassPair(NativeApi.GetClass("NSView"), "JTFormView", 0);
        // The "c@:" strings are Objective-C type encodings: the return type, then self (@) and the
        // selector (:), then any arguments.
        NativeApi.AddMethod(viewClass, "isFlipped", NativeCallbacks.IsFlippedDelegate ?? (NativeCallbacks.IsFlippedDelegate = new NativeApi.ObjCBoolMethod(NativeCallbacks.Instance.IsFlipped)), "c@:");
        NativeApi.AddMethod(viewClass, "acceptsFirstResponder", NativeCallbacks.AcceptsFirstResponderDelegate ?? (NativeCallbacks.AcceptsFirstResponderDelegate = new NativeApi.ObjCBoolMethod(NativeCallbacks.Instance.AcceptsFirstResponder)), "c@:");
        NativeApi.AddMethod(viewClass, "acceptsFirstMouse:", NativeCallbacks.AcceptsFirstMouseDelegate ?? (NativeCallbacks.AcceptsFirstMouseDelegate = new NativeApi.ObjCBoolMethodWithArg(NativeCallbacks.Instance.AcceptsFirstMouse)), "c@:@");
        NativeApi.AddMethod(viewClass, "drawRect:", NativeCallbacks.DrawRectDelegate ?? (NativeCallbacks.DrawRectDelegate = new NativeApi.ObjCDrawRectMethod(NativeCallbacks.Instance.DrawRect)), "v@:{CGRect={CGPoint=dd}{CGSize=dd}}");
        (string, int)[] viewSelectors = new (string, int)[14]
        {
            ("mouseDown:", 0),
            ("rightMouseDown:", 0),
            ("otherMouseDown:", 0),
            ("mouseUp:", 1),
            ("rightMouseUp:", 1),
            ("otherMouseUp:", 1),
            ("mouseMoved:", 2),
            ("mouseDragged:", 2),
            ("rightMouseDragged:", 2),
            ("otherMouseDragged:", 2),
            ("scrollWheel:", 3),
            ("mouseExited:", 4),
            ("keyDown:", 5),
            ("keyUp:", 6)
        };
        // The relays are captured only by delegates handed to native code. NativeApi.AddMethod
        // keeps these delegates alive on the managed side.
        foreach (var (selectorName, eventKind) in viewSelectors)
        {
            MouseEventRelay relay = new MouseEventRelay();
            relay.EventKind = eventKind;
            // Event kinds from the table: 0 for button down, 1 for button up, 2 for move or drag,
            // 3 for scroll, 4 for exit, 5 for keyDown and 6 for keyUp.
            NativeApi.AddMethod(viewClass, selectorName, new NativeApi.ObjCVoidMethod(relay.DispatchMouseEvent), "v@:@");
        }
        // Methods must be added before RegisterClassPair; the class is registered only after all
        // of them are attached.
        NativeApi.RegisterClassPair(viewClass);
        ViewHandle = viewClass;
        nint panelClass = NativeApi.AllocateClassPair(NativeApi.GetClass("NSPanel"), "JTPanel", 0);
        NativeApi.AddMethod(panelClass, "canBecomeKeyWindow", NativeCallbacks.CanBecomeKeyWindowDelegate ?? (NativeCallbacks.CanBecomeKeyWindowDelegate = new NativeApi.ObjCBoolMethod(NativeCallbacks.Instance.CanBecomeKeyWindow)), "c@:");
        NativeApi.RegisterClassPair(panelClass);
        PanelHandle = panelClass;
        nint delegateClass = NativeApi.AllocateClassPair(NativeApi.GetClass("NSObject"), "JTWindowDelegate", 0);
        NativeApi.AddMethod(delegateClass, "windowShouldClose:", NativeCallbacks.WindowShouldCloseDelegate ?? (NativeCallbacks.WindowShouldCloseDelegate = new NativeApi.ObjCBoolMethodWithArg(NativeCallbacks.Instance.WindowShouldClose)), "c@:@");
        (string, int)[] windowSelectors = new (string, int)[5]
        {
            ("windowDidMove:", 0),
            ("windowDidResize:", 1),
            ("windowDidEndLiveResize:", 2),
            ("windowDidBecomeKey:", 3),
            ("windowDidResignKey:", 4)
        };
        for (int i = 0; i < windowSelectors.Length; i++)
        {
            (string, int) entry = windowSelectors[i];
            string selectorName = entry.Item1;
            int eventKind = entry.Item2;
            WindowEventRelay relay = new WindowEventRelay();
            relay.WindowEventKind = eventKind;
            NativeApi.AddMethod(delegateClass, selectorName, new NativeApi.ObjCVoidMethod(relay.DispatchWindowEvent), "v@:@");
        }
        NativeApi.RegisterClassPair(delegateClass);
        // NewObject can create an instance only after the class has been registered.
        WindowDelegateHandle = NativeApi.NewObject("JTWindowDelegate");
        nint menuClass = NativeApi.AllocateClassPair(NativeApi.GetClass("NSObject"), "JTMenuTarget", 0);
        NativeApi.AddMethod(menuClass, "jtMenu:", NativeCallbacks.MenuActionDelegate ?? (NativeCallbacks.MenuActionDelegate = new NativeApi.ObjCVoidMethod(NativeCallbacks.Instance.MenuAction)), "v@:@");
        NativeApi.RegisterClassPair(menuClass);
        MenuTargetHandle = NativeApi.NewObject("JTMenuTarget");
        // The text field classes are registered last, and only on the first call, because of the
        // guard above.
        NativeTextFieldBase.RegisterClasses();
    }

    /// <summary>
    /// Returns true only after the event has gone to NSApplication's own sendEvent: implementation,
    /// skipping any override in the application's class. A false return tells the caller to handle
    /// the event as usual.
    /// </summary>
    public static bool TryDispatchEvent(nint application, nint selector, nint nsEvent)
    {
        try
        {
            if (!initialized || WindowsByHandle.Count == 0 || nsEvent == IntPtr.Zero)
            {
                return false;
            }
            ulong eventType = NativeApi.SendUInteger(nsEvent, NativeApi.Selector("type"));
            // Only event types 10 and 11 are redirected; every other type returns false.
            if (eventType != 10 && eventType != 11)
            {
                return false;
            }
            // The event is taken only when the application's key window is one of the registered
            // windows.
            if (!WindowsByHandle.ContainsKey(NativeApi.SendPtr(application, NativeApi.Selector("keyWindow"))))
            {
                return false;
            }
            if (!sendEventResolved)
            {
                sendEventResolved = true;
                nint ownMethod = NativeApi.GetInstanceMethod(NativeApi.GetObjectClass(application), selector);
                nint baseMethod = NativeApi.GetInstanceMethod(NativeApi.GetClass("NSApplication"), selector);
                // The base implementation is captured only when the application's class has its
                // own method for the selector and that method differs from NSApplication's.
                // Otherwise there is nothing to bypass.
                if (ownMethod != IntPtr.Zero && baseMethod != IntPtr.Zero && ownMethod != baseMethod)
                {
                    baseSendEvent = Marshal.GetDelegateForFunctionPointer<NativeSendEventDelegate>(NativeApi.GetMethodImplementation(baseMethod));
                }
            }
            if (baseSendEvent == null)
            {
                return false;
            }
            baseSendEvent(application, selector, nsEvent);
            return true;
        }
        catch (Exception ex)
        {
            LogException(ex);
            return false;
        }
    }

    private static NativeView FindView(nint handle)
    {
        if (!ViewsByHandle.TryGetValue(handle, out var value))
        {
            return null;
        }
        return value;
    }

    private static NativeView FindWindow(nint handle)
    {
        if (!WindowsByHandle.TryGetValue(handle, out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Runs the action and logs any exception instead of letting it reach native code.
    /// </summary>
    public static void RunSafely(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            LogException(ex);
        }
    }

    /// <summary>
    /// Appends a timestamped line to a log file under the user's application-data folder. Any
    /// failure in that part is swallowed, so only the console line is certain to be written.
    /// </summary>
    public static void LogException(Exception exception)
    {
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvinex");
            Directory.CreateDirectory(path);
            File.AppendAllText(Path.Combine(path, "classicui.err.log"), $"{DateTime.Now:s} {exception}\n");
        }
        catch
        {
        }
        Console.WriteLine("[classic-mac] " + exception);
    }

    public static void EnqueueMainThread(Action action)
    {
        mainThreadQueue.Enqueue(action);
    }

    /// <summary>
    /// True only when an idle callback is set, at least one RunNestedAction is in progress, idling
    /// is not suspended and PumpIdle is not already running the callback.
    /// </summary>
    public static bool IsIdleReady
    {
        get
        {
            if (IdleCallback != null && nestingDepth > 0 && !IdleSuspended)
            {
                return !inIdleCallback;
            }
            return false;
        }
    }

    public static void PumpIdle()
    {
        // With no callback, or when called from inside the callback, it sleeps 8 ms instead, so a
        // caller that loops on it does not spin.
        if (IdleCallback == null || inIdleCallback)
        {
            Thread.Sleep(8);
            return;
        }
        // The flag blocks reentry for the whole callback and is cleared in finally even if the
        // callback throws.
        inIdleCallback = true;
        try
        {
            IdleCallback();
        }
        catch (Exception ex)
        {
            LogException(ex);
        }
        finally
        {
            inIdleCallback = false;
        }
    }

    /// <summary>
    /// Wraps native callbacks that may run nested work. The depth is restored in finally, so an
    /// exception cannot leave it raised.
    /// </summary>
    public static void RunNestedAction(Action action)
    {
        nestingDepth++;
        try
        {
            action();
        }
        catch (Exception ex)
        {
            LogException(ex);
        }
        finally
        {
            nestingDepth--;
        }
    }

    public static bool IsMouseOverWindow()
    {
        if (!initialized || WindowsByHandle.Count == 0)
        {
            return false;
        }
        try
        {
            // Returns true as soon as any effectively visible registered window contains the
            // cursor. Any exception is treated as false.
            Point cursor = CursorInfo.Position;
            foreach (NativeView window in WindowsByHandle.Values)
            {
                if (window.IsEffectivelyVisible() && window.GetBounds().Contains(cursor))
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    public static bool IsAppActive()
    {
        try
        {
            // Asks the shared application for isActive; a nonzero byte means true, and an
            // exception gives false.
            return NativeApi.SendBool(NativeApi.SharedApplication(), NativeApi.Selector("isActive")) != 0;
        }
        catch
        {
            return false;
        }
    }

    public static void DrainQueues()
    {
        if (!initialized)
        {
            return;
        }
        // At most 256 queued actions run per call; the rest wait for the next call, so a flood of
        // posts cannot stall the loop.
        int budget = 256;
        while (budget-- > 0 && mainThreadQueue.TryDequeue(out var action))
        {
            RunSafely(action);
        }
        if (TickListeners.Count != 0)
        {
            long now = Environment.TickCount64;
            // Iterates over a copy, so CheckTick may add or remove listeners without breaking the
            // enumeration.
            foreach (PollTimer timer in TickListeners.ToArray())
            {
                timer.CheckTick(now);
            }
        }
    }

    public static RootControl CurrentModifierKeys
    {
        get
        {
            // Reads the class-level modifier state, not the flags of any one event. The 0x140000
            // mask has two bits, and either one sets Control. For example, flags 0x120000 give
            // Shift | Control and no Alt.
            nuint flags = NativeApi.SendUInteger(NativeApi.GetClass("NSEvent"), NativeApi.Selector("modifierFlags"));
            RootControl keys = RootControl.None;
            if (((nint)flags & 0x20000) != 0)
            {
                keys |= RootControl.Shift;
            }
            if (((nint)flags & 0x140000) != 0)
            {
                keys |= RootControl.Control;
            }
            if (((nint)flags & 0x80000) != 0)
            {
                keys |= RootControl.Alt;
            }
            return keys;
        }
    }

    public static RenderOptions CurrentMouseButtons
    {
        get
        {
            // Bit 0 maps to Antialias, bit 1 to Shadow and bit 2 to Glow; higher bits are ignored.
            // For example, pressed = 5 gives Antialias | Glow.
            nuint pressed = NativeApi.SendUInteger(NativeApi.GetClass("NSEvent"), NativeApi.Selector("pressedMouseButtons"));
            RenderOptions buttons = RenderOptions.None;
            if (((nint)pressed & 1) != 0)
            {
                buttons |= RenderOptions.Antialias;
            }
            if (((nint)pressed & 2) != 0)
            {
                buttons |= RenderOptions.Shadow;
            }
            if (((nint)pressed & 4) != 0)
            {
                buttons |= RenderOptions.Glow;
            }
            return buttons;
        }
    }

    public static RootControl MapKeyCode(int keyCode)
    {
        // The codes are not in key order: 22 maps to D6 and 23 to D5, and both 36 and 76 give
        // Return. Codes not listed, such as 10 or 52, give None.
        return keyCode switch
        {
            0 => RootControl.A,
            1 => RootControl.S,
            2 => RootControl.D,
            3 => RootControl.F,
            4 => RootControl.H,
            5 => RootControl.G,
            6 => RootControl.Z,
            7 => RootControl.X,
            8 => RootControl.C,
            9 => RootControl.V,
            11 => RootControl.B,
            12 => RootControl.Q,
            13 => RootControl.W,
            14 => RootControl.E,
            15 => RootControl.R,
            16 => RootControl.Y,
            17 => RootControl.T,
            18 => RootControl.D1,
            19 => RootControl.D2,
            20 => RootControl.D3,
            21 => RootControl.D4,
            22 => RootControl.D6,
            23 => RootControl.D5,
            24 => RootControl.Oemplus,
            25 => RootControl.D9,
            26 => RootControl.D7,
            27 => RootControl.OemMinus,
            28 => RootControl.D8,
            29 => RootControl.D0,
            30 => RootControl.OemCloseBrackets,
            31 => RootControl.O,
            32 => RootControl.U,
            33 => RootControl.OemOpenBrackets,
            34 => RootControl.I,
            35 => RootControl.P,
            36 => RootControl.Return,
            37 => RootControl.L,
            38 => RootControl.J,
            39 => RootControl.OemQuotes,
            40 => RootControl.K,
            41 => RootControl.OemSemicolon,
            42 => RootControl.OemBackslash,
            43 => RootControl.Oemcomma,
            44 => RootControl.OemQuestion,
            45 => RootControl.N,
            46 => RootControl.M,
            47 => RootControl.OemPeriod,
            48 => RootControl.Tab,
            49 => RootControl.Space,
            50 => RootControl.Oemtilde,
            51 => RootControl.Back,
            53 => RootControl.Escape,
            76 => RootControl.Return,
            82 => RootControl.NumPad0,
            83 => RootControl.NumPad1,
            84 => RootControl.NumPad2,
            85 => RootControl.NumPad3,
            86 => RootControl.NumPad4,
            87 => RootControl.NumPad5,
            88 => RootControl.NumPad6,
            89 => RootControl.NumPad7,
            91 => RootControl.NumPad8,
            92 => RootControl.NumPad9,
            122 => RootControl.F1,
            120 => RootControl.F2,
            99 => RootControl.F3,
            118 => RootControl.F4,
            96 => RootControl.F5,
            97 => RootControl.F6,
            98 => RootControl.F7,
            100 => RootControl.F8,
            101 => RootControl.F9,
            109 => RootControl.F10,
            103 => RootControl.F11,
            111 => RootControl.F12,
            115 => RootControl.Home,
            116 => RootControl.PageUp,
            117 => RootControl.Delete,
            119 => RootControl.End,
            121 => RootControl.PageDown,
            123 => RootControl.Left,
            124 => RootControl.Right,
            125 => RootControl.Down,
            126 => RootControl.Up,
            _ => RootControl.None,
        };
    }
}
