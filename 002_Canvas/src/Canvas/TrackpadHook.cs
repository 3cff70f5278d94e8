/*
 * Replaces the implementation of NSApplication's sendEvent: with a managed callback, so events
 * sent through it pass here first. The callback adds each magnify event's magnification to a
 * running total. It then offers the event to NativeWindowHost.TryDispatchEvent and, if that
 * declines, forwards it to the original implementation saved at install time.
 * TakeAccumulatedMagnification drains the total and resets it, so each pinch delta is read once.
 * The callback and the reader share the total through static fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Canvas;

/// <summary>macOS 트랙패드 핀치 줌: NSApplication의 sendEvent:를 가로채 magnify 이벤트의 배율을 모은다.</summary>
internal static class TrackpadHook
{
    private const string ObjcLibrary = "/usr/lib/libobjc.A.dylib";
    private const nuint MagnifyEventType = 30; // NSEventTypeMagnify

    private static SendEventDelegate hook;
    private static SendEventDelegate originalSendEvent;
    private static nint typeSelector;
    private static nint magnificationSelector;
    private static float accumulatedMagnification;

    [DllImport(ObjcLibrary, EntryPoint = "objc_getClass")]
    private static extern nint GetClass(string name);

    [DllImport(ObjcLibrary, EntryPoint = "sel_registerName")]
    private static extern nint RegisterSelector(string name);

    [DllImport(ObjcLibrary, EntryPoint = "object_getClass")]
    private static extern nint GetObjectClass(nint obj);

    [DllImport(ObjcLibrary, EntryPoint = "class_getInstanceMethod")]
    private static extern nint GetInstanceMethod(nint cls, nint selector);

    [DllImport(ObjcLibrary, EntryPoint = "method_getImplementation")]
    private static extern nint GetImplementation(nint method);

    [DllImport(ObjcLibrary, EntryPoint = "method_setImplementation")]
    private static extern nint SetImplementation(nint method, nint implementation);

    /// <summary>
    /// objc_msgSend is bound three times with different return types, because the declared return
    /// type has to match what each selector returns.
    /// </summary>
    [DllImport(ObjcLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [DllImport(ObjcLibrary, EntryPoint = "objc_msgSend")]
    private static extern nuint SendUInt(nint receiver, nint selector);

    [DllImport(ObjcLibrary, EntryPoint = "objc_msgSend")]
    private static extern double SendDouble(nint receiver, nint selector);

    /// <summary>한 번만 설치한다(macOS가 아니면 아무것도 하지 않는다).</summary>
    public static void InstallMagnifyHook()
    {
        // A non-null hook marks an earlier successful install, so a second call leaves the
        // existing swap alone instead of chaining the hook to itself.
        if (!OperatingSystem.IsMacOS() || hook != null) return;
        try
        {
            nint app = SendPointer(GetClass("NSApplication"), RegisterSelector("sharedApplication"));
            if (app == nint.Zero) return;
            nint method = GetInstanceMethod(GetObjectClass(app), RegisterSelector("sendEvent:"));
            if (method == nint.Zero) return;
            typeSelector = RegisterSelector("type");
            magnificationSelector = RegisterSelector("magnification");
            // The original implementation must be captured before SetImplementation swaps it;
            // fetched afterwards, it would point back at the hook.
            originalSendEvent = Marshal.GetDelegateForFunctionPointer<SendEventDelegate>(GetImplementation(method));
            hook = OnSendEvent; // 정적 필드에 잡아 두어 GC에 수거되지 않게 한다
            SetImplementation(method, Marshal.GetFunctionPointerForDelegate(hook));
            Console.WriteLine("[trackpad] magnify 후킹 적용 — 핀치 줌 활성");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[trackpad] magnify 후킹 실패 — 핀치 줌 없이 계속: " + ex.Message);
        }
    }

    /// <summary>
    /// Same argument shape as an Objective-C sendEvent: implementation: the receiver, the selector,
    /// then the event.
    /// </summary>
    private static void OnSendEvent(nint self, nint selector, nint ev)
    {
        try
        {
            // Only magnify events count: two events of 0.05 and -0.02 leave the total at 0.03. Any
            // exception is swallowed so that dispatch still goes ahead.
            if (ev != nint.Zero && SendUInt(ev, typeSelector) == MagnifyEventType)
                accumulatedMagnification += (float)SendDouble(ev, magnificationSelector);
        }
        catch { }
        // When the window host reports it handled the event, the original sendEvent: is skipped
        // for that event.
        if (Apartments.Models.NativeWindowHost.TryDispatchEvent(self, selector, ev)) return;
        originalSendEvent?.Invoke(self, selector, ev);
    }

    /// <summary>지난 호출 뒤 모인 배율을 돌려주고 0으로 되돌린다.</summary>
    public static float TakeAccumulatedMagnification()
    {
        float value = accumulatedMagnification;
        accumulatedMagnification = 0f;
        return value;
    }

    /// <summary>
    /// Cdecl matches the plain C calling convention used by Objective-C method implementations.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SendEventDelegate(nint self, nint selector, nint ev);
}
