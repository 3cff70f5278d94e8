using System;
using System.Runtime.InteropServices;

namespace Apartments.Models
{
/// <summary>
/// The Objective-C runtime seam (objc_msgSend and the class-building calls) that the classic
/// windows use; callers also name it ObjcRuntime and ObjectiveC. Each overload is one message shape.
/// </summary>
    internal static class NativeApi
{
    /// <summary>
    /// Every runtime import below loads from this library; the two dlopen/dlsym imports come from
    /// libSystem instead.
    /// </summary>
    const string Objc = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Signatures for methods added through AddMethod. The first two arguments are always the
    /// receiver and the selector, and the C calling convention matches what the runtime calls.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ObjCVoidMethod(nint self, nint sel, nint arg);
    /// <summary>
    /// BOOL is returned as a byte because the default bool marshalling is a 4-byte value, not the
    /// 1-byte BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate byte ObjCBoolMethod(nint self, nint sel);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate byte ObjCBoolMethodWithArg(nint self, nint sel, nint arg);
    /// <summary>
    /// drawRect: receives the rectangle by value, so RectD must keep NSRect's field order and size.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ObjCDrawRectMethod(nint self, nint sel, RectD rect);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate byte ObjCBoolMethodWithThreeArgs(nint self, nint sel, nint a, nint b, nint c);

    // the real imports (macOS); elsewhere each entry point below goes to the managed stand-in (stubs/AppKit)
    internal static class MacImports {
    [DllImport(Objc, EntryPoint = "objc_getClass")] public static extern nint GetClass(string name);
    [DllImport(Objc, EntryPoint = "sel_registerName")] public static extern nint RegisterName(string name);
    [DllImport(Objc, EntryPoint = "object_getClass")] public static extern nint GetObjectClass(nint obj);
    [DllImport(Objc, EntryPoint = "class_getInstanceMethod")] public static extern nint GetInstanceMethod(nint cls, nint sel);
    [DllImport(Objc, EntryPoint = "method_getImplementation")] public static extern nint GetMethodImplementation(nint method);
    /// <summary>
    /// Returns 0 when a class of that name already exists. extra is the number of extra bytes
    /// reserved per instance.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_allocateClassPair")] public static extern nint AllocateClassPair(nint super, string name, nint extra);
    /// <summary>
    /// Instances of the class can be created only after it is registered here.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_registerClassPair")] public static extern void RegisterClassPair(nint cls);
    [DllImport(Objc, EntryPoint = "class_addMethod")] public static extern byte class_addMethod(nint cls, nint sel, nint imp, string types);
    [DllImport(Objc, EntryPoint = "objc_autoreleasePoolPush")] public static extern nint PoolPush();
    [DllImport(Objc, EntryPoint = "objc_autoreleasePoolPop")] public static extern void PoolPop(nint pool);
    [DllImport("/usr/lib/libSystem.dylib")] public static extern nint dlopen(string path, int mode);
    [DllImport("/usr/lib/libSystem.dylib")] public static extern nint dlsym(nint handle, string name);

    /// <summary>
    /// objc_msgSend has no fixed prototype, so each overload must match the target method exactly.
    /// A double passed as nint, or a struct passed as a pointer, ends up in the wrong register.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint o, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint o, nint s, nint a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint o, nint s, nint a, nint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint o, nint s, nint a, nint b, nint c);
    /// <summary>
    /// The BOOL argument goes as a single byte, the same rule as for returns.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendBool(nint o, nint s, byte a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidUInteger(nint o, nint s, nuint a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidSize(nint o, nint s, SizeD a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint o, nint s, RectD a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidRect(nint o, nint s, RectD a, byte b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidRect(nint o, nint s, RectD a, nuint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint o, nint s, RectD a, nuint b, nuint c, byte d);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint o, nint s, RectD a, nuint b, nint c, nint d);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern PointD SendPoint(nint o, nint s, PointD a, nint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern RectD SendRect(nint o, nint s, SizeD a, nuint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern RectD RectWithRect(nint o, nint s, RectD a);
    /// <summary>
    /// The colour components must stay double so they travel in floating-point registers.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint SendPtrDoubles(nint o, nint s, double r, double g, double b, double a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern byte SendBool(nint o, nint s, nint a, PointD b, nint c);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidDouble(nint o, nint s, double a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint SendMessage(nint o, nint s, double a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidRect(nint o, nint s, RectD a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidLong(nint o, nint s, long a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoid(nint o, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern long SendLong(nint o, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern long SendLong(nint o, nint s, nint a);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern byte SendBool(nint o, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nuint SendUInteger(nint o, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern double SendMessageDouble(nint o, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern PointD SendPoint(nint o, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern RectD SendRect(nint o, nint s);
    }
    /// <summary>
    /// Read once. Every wrapper below branches on it, so off macOS every call goes to
    /// AppKitStandIn.
    /// </summary>
    static readonly bool Mac = OperatingSystem.IsMacOS();
    public static nint GetClass(string name) => Mac ? MacImports.GetClass(name) : AppKitStandIn.GetClass(name);
    public static nint Selector(string name) => Mac ? MacImports.RegisterName(name) : AppKitStandIn.Selector(name);
    public static nint GetObjectClass(nint obj) => Mac ? MacImports.GetObjectClass(obj) : AppKitStandIn.ClassOf(obj);
    /// <summary>
    /// Off macOS this and GetMethodImplementation return 0, so callers must accept 0.
    /// </summary>
    public static nint GetInstanceMethod(nint cls, nint sel) => Mac ? MacImports.GetInstanceMethod(cls, sel) : 0;
    public static nint GetMethodImplementation(nint method) => Mac ? MacImports.GetMethodImplementation(method) : 0;
    public static nint AllocateClassPair(nint super, string name, nint extra) => Mac ? MacImports.AllocateClassPair(super, name, extra) : AppKitStandIn.AllocateClassPair(super, name);
    /// <summary>
    /// Does nothing off macOS.
    /// </summary>
    public static void RegisterClassPair(nint cls) { if (Mac) MacImports.RegisterClassPair(cls); }
    /// <summary>
    /// Off macOS the pool handle is 0 and PoolPop ignores it.
    /// </summary>
    static nint PoolPush() => Mac ? MacImports.PoolPush() : 0;
    static void PoolPop(nint pool) { if (Mac) MacImports.PoolPop(pool); }
    /// <summary>
    /// Off macOS dlopen and dlsym return 0, so StringConstant falls back to CreateString(name).
    /// </summary>
    static nint dlopen(string path, int mode) => Mac ? MacImports.dlopen(path, mode) : 0;
    static nint dlsym(nint handle, string name) => Mac ? MacImports.dlsym(handle, name) : 0;
    public static nint Send(nint o, nint s) => Mac ? MacImports.Send(o, s) : AppKitStandIn.Send<nint>(o, s);
    public static nint Send(nint o, nint s, nint a) => Mac ? MacImports.Send(o, s, a) : AppKitStandIn.Send<nint>(o, s, a);
    public static nint Send(nint o, nint s, nint a, nint b) => Mac ? MacImports.Send(o, s, a, b) : AppKitStandIn.Send<nint>(o, s, a, b);
    public static nint Send(nint o, nint s, nint a, nint b, nint c) => Mac ? MacImports.Send(o, s, a, b, c) : AppKitStandIn.Send<nint>(o, s, a, b, c);
    /// <summary>
    /// Void shapes use the non-generic AppKitStandIn.Send, and value shapes use Send&lt;T&gt; with
    /// the result type.
    /// </summary>
    public static void SendBool(nint o, nint s, byte a) { if (Mac) MacImports.SendBool(o, s, a); else AppKitStandIn.Send(o, s, a); }
    public static void SendVoidUInteger(nint o, nint s, nuint a) { if (Mac) MacImports.SendVoidUInteger(o, s, a); else AppKitStandIn.Send(o, s, a); }
    public static void SendVoidSize(nint o, nint s, SizeD a) { if (Mac) MacImports.SendVoidSize(o, s, a); else AppKitStandIn.Send(o, s, a); }
    public static nint Send(nint o, nint s, RectD a) => Mac ? MacImports.Send(o, s, a) : AppKitStandIn.Send<nint>(o, s, a);
    public static void SendVoidRect(nint o, nint s, RectD a, byte b) { if (Mac) MacImports.SendVoidRect(o, s, a, b); else AppKitStandIn.Send(o, s, a, b); }
    public static void SendVoidRect(nint o, nint s, RectD a, nuint b) { if (Mac) MacImports.SendVoidRect(o, s, a, b); else AppKitStandIn.Send(o, s, a, b); }
    public static nint Send(nint o, nint s, RectD a, nuint b, nuint c, byte d) => Mac ? MacImports.Send(o, s, a, b, c, d) : AppKitStandIn.Send<nint>(o, s, a, b, c, d);
    public static nint Send(nint o, nint s, RectD a, nuint b, nint c, nint d) => Mac ? MacImports.Send(o, s, a, b, c, d) : AppKitStandIn.Send<nint>(o, s, a, b, c, d);
    public static PointD SendPoint(nint o, nint s, PointD a, nint b) => Mac ? MacImports.SendPoint(o, s, a, b) : AppKitStandIn.Send<PointD>(o, s, a, b);
    public static RectD SendRect(nint o, nint s, SizeD a, nuint b) => Mac ? MacImports.SendRect(o, s, a, b) : AppKitStandIn.Send<RectD>(o, s, a, b);
    static RectD RectWithRect(nint o, nint s, RectD a) => Mac ? MacImports.RectWithRect(o, s, a) : AppKitStandIn.Send<RectD>(o, s, a);
    public static nint SendPtrDoubles(nint o, nint s, double r, double g, double b, double a) => Mac ? MacImports.SendPtrDoubles(o, s, r, g, b, a) : AppKitStandIn.Send<nint>(o, s, r, g, b, a);
    public static byte SendBool(nint o, nint s, nint a, PointD b, nint c) => Mac ? MacImports.SendBool(o, s, a, b, c) : AppKitStandIn.Send<byte>(o, s, a, b, c);
    public static void SendVoidDouble(nint o, nint s, double a) { if (Mac) MacImports.SendVoidDouble(o, s, a); else AppKitStandIn.Send(o, s, a); }
    public static nint SendMessage(nint o, nint s, double a) => Mac ? MacImports.SendMessage(o, s, a) : AppKitStandIn.Send<nint>(o, s, a);
    public static void SendVoidRect(nint o, nint s, RectD a) { if (Mac) MacImports.SendVoidRect(o, s, a); else AppKitStandIn.Send(o, s, a); }
    public static void SendVoidLong(nint o, nint s, long a) { if (Mac) MacImports.SendVoidLong(o, s, a); else AppKitStandIn.Send(o, s, a); }
    public static void SendVoid(nint o, nint s) { if (Mac) MacImports.SendVoid(o, s); else AppKitStandIn.Send(o, s); }
    public static long SendLong(nint o, nint s) => Mac ? MacImports.SendLong(o, s) : AppKitStandIn.Send<long>(o, s);
    public static long SendLong(nint o, nint s, nint a) => Mac ? MacImports.SendLong(o, s, a) : AppKitStandIn.Send<long>(o, s, a);
    public static byte SendBool(nint o, nint s) => Mac ? MacImports.SendBool(o, s) : AppKitStandIn.Send<byte>(o, s);
    public static nuint SendUInteger(nint o, nint s) => Mac ? MacImports.SendUInteger(o, s) : AppKitStandIn.Send<nuint>(o, s);
    public static double SendMessageDouble(nint o, nint s) => Mac ? MacImports.SendMessageDouble(o, s) : AppKitStandIn.Send<double>(o, s);
    public static PointD SendPoint(nint o, nint s) => Mac ? MacImports.SendPoint(o, s) : AppKitStandIn.Send<PointD>(o, s);
    public static RectD SendRect(nint o, nint s) => Mac ? MacImports.SendRect(o, s) : AppKitStandIn.Send<RectD>(o, s);

    // the same shapes under the names other callers use
    public static nint GetSelector(string n) => Selector(n);
    public static nint RegisterSelector(string n) => Selector(n);
    public static nint SendMessage(nint o, nint s, nint a) => Send(o, s, a);
    public static nint SendMessage(nint o, nint s) => Send(o, s);
    public static nint SendMessage(nint o, nint s, nint a, nint b2) => Send(o, s, a, b2);
    public static nint SendPtr(nint o, nint s) => Send(o, s);
    public static nint SendPtr(nint o, nint s, nint a, nint b2) => Send(o, s, a, b2);
    /// <summary>
    /// The byte is widened to nint and sent through the two-argument pointer shape.
    /// </summary>
    public static nint SendPtr(nint o, nint s, nint a, byte b2) => Send(o, s, a, b2);
    /// <summary>
    /// The int is widened to nint before sending.
    /// </summary>
    public static nint SendPtrInteger(nint o, nint s, int a) => Send(o, s, a);
    /// <summary>
    /// These void and integer aliases send the message and drop the returned pointer.
    /// </summary>
    public static void SendVoid(nint o, nint s, nint a) => Send(o, s, a);
    public static void SendVoid(nint o, nint s, nint a, nint b2) => Send(o, s, a, b2);
    public static void SendVoidInteger(nint o, nint s, nint a) => Send(o, s, a);
    public static void SendInteger(nint o, nint s, nint a) => Send(o, s, a);
    /// <summary>
    /// The NSInteger result is read as a 64-bit long.
    /// </summary>
    public static long SendInteger(nint o, nint s) => SendLong(o, s);
    public static RectD SendRectWithRect(nint o, nint s, RectD a) => RectWithRect(o, s, a);
    /// <summary>
    /// CGPoint is copied field by field into the PointD that the BOOL shape expects.
    /// </summary>
    public static byte SendPoint(nint o, nint s, nint a, CGPoint p, nint c) => SendBool(o, s, a, new PointD(p.X, p.Y), c);

    public static nint SharedApplication() => Send(GetClass("NSApplication"), Selector("sharedApplication"));
    /// <summary>
    /// alloc followed by init returns an object the caller owns, which Release must balance.
    /// </summary>
    public static nint NewObject(string cls) => Send(Send(GetClass(cls), Selector("alloc")), Selector("init"));
    public static nint CreateInstance(string cls) => NewObject(cls);
    /// <summary>
    /// The int extra-bytes count is widened to nint.
    /// </summary>
    public static nint AllocateClassPair(nint super, string name, int extra) => AllocateClassPair(super, name, (nint)extra);
    // Native code holds only a function pointer, so each method's delegate is kept alive here.
    private static readonly List<Delegate> methodDelegates = new List<Delegate>();
    /// <summary>
    /// The delegate is stored before its pointer is taken and is never removed, so native code can
    /// call it for the life of the process. types is the Objective-C type encoding and must match
    /// the delegate's signature. If the class already implements the selector, class_addMethod
    /// returns NO and the existing method stays.
    /// </summary>
    public static void AddMethod(nint cls, string sel, Delegate imp, string types) { methodDelegates.Add(imp); if (Mac) MacImports.class_addMethod(cls, Selector(sel), Marshal.GetFunctionPointerForDelegate(imp), types); else AppKitStandIn.AddMethod(cls, Selector(sel), imp); }
    public static void Release(nint o) => Send(o, Selector("release"));
    public static nint Retain(nint o) => Send(o, Selector("retain"));
    /// <summary>
    /// stringWithUTF8String: copies the bytes and returns an autoreleased string, which lives until
    /// the enclosing pool drains unless it is retained.
    /// </summary>
    public static nint CreateString(string s) => Send(GetClass("NSString"), Selector("stringWithUTF8String:"), Marshal.StringToCoTaskMemUTF8(s));
    /// <summary>
    /// A 0 handle gives null. The UTF8String buffer belongs to the NSString, so it is copied into a
    /// managed string at once.
    /// </summary>
    public static string ToManagedString(nint ns) => ns == 0 ? null : Marshal.PtrToStringUTF8(Send(ns, Selector("UTF8String")));
    /// <summary>An AppKit string constant such as NSFont (the symbol NSFontAttributeName).</summary>
    public static nint StringConstant(string name) { nint h = dlopen("/System/Library/Frameworks/AppKit.framework/AppKit", 1); nint p = dlsym(h, name + "AttributeName"); return p == 0 ? CreateString(name) : Marshal.ReadIntPtr(p); }
    /// <summary>
    /// NSScreen's frame is measured in points, not pixels.
    /// </summary>
    public static double MainScreenHeight() => SendRect(Send(GetClass("NSScreen"), Selector("mainScreen")), Selector("frame")).Height;
    public static double GetScreenHeight() => MainScreenHeight();

    /// <summary>
    /// Autorelease pools nest as a stack, so each must be disposed on the thread that created it,
    /// in reverse order. AutoReleasePool below behaves identically.
    /// </summary>
    public sealed class AutoreleasePool : IDisposable { readonly nint pool = PoolPush(); public void Dispose() => PoolPop(pool); }
    public sealed class AutoReleasePool : IDisposable { readonly nint pool = PoolPush(); public void Dispose() => PoolPop(pool); }
}
}

/// <summary>A point as CoreGraphics passes it (CGFloat is a double on 64-bit).</summary>
public struct CGPoint { public double X, Y; public CGPoint(double x, double y) { X = x; Y = y; } }
