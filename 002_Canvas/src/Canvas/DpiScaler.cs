/*
 * Converts between SDL's point-based window and mouse coordinates and the pixel coordinates the
 * rest of the program uses on a macOS Retina display. EnableHighDpi reads the main screen's
 * backing scale through the Objective-C runtime and, when it is above 1, calls ApplyHook to
 * replace SDL entry points with wrappers built as expression trees. Getter wrappers multiply
 * results by the factor after the real call, and setter wrappers divide arguments before it. Every
 * wrapper reads the shared _scaleFactor each time it runs.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Canvas;

/// <summary>Retina(HiDPI) 배율 핸들링 — SDL 창 크기·위치와 마우스 좌표를 화면 배율에 맞춘다.</summary>
public static class DpiScaler
{
    /// <summary>
    /// Added to the window creation flags by the SDL_CreateWindow wrapper, so SDL is asked for a
    /// high-DPI window.
    /// </summary>
    private const int AllowHighDpiFlag = 8192;
    /// <summary>
    /// A position whose bits under this mask all match it is passed through ScaleDownPosition
    /// undivided.
    /// </summary>
    private const int WindowPositionMask = 536805376;
    /// <summary>
    /// The centered placement code; a position whose masked bits all match it is also left
    /// undivided.
    /// </summary>
    private const int WindowPositionCenteredMask = 805240832;

    /// <summary>
    /// Value reported by GetScale, set only after hooking succeeds, so callers see 1.0 on
    /// non-macOS, non-Retina or failed setups.
    /// </summary>
    private static float _activeScale = 1.0f;
    /// <summary>
    /// Factor the wrappers read on every call; reset to 1.0 if hooking throws, so any wrapper
    /// already installed leaves values unchanged.
    /// </summary>
    private static float _scaleFactor = 1.0f;

    public static float GetScale() => _activeScale;

    private static void SetScale(float value) => _activeScale = value;

    /// <summary>
    /// Must run before SDL creates the window: a window created earlier misses the SDL_CreateWindow
    /// wrapper and its high-DPI flag.
    /// </summary>
    public static void EnableHighDpi()
    {
        if (!OperatingSystem.IsMacOS()) return;
        float s;
        try { s = ScreenForegroundScale(); }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[hidpi] 배율 조회 실패 — 1x: {ex.Message}");
            return;
        }
        if (s <= 1.01f) return;   // 비-Retina는 이전과 동일
        try
        {
            // ApplyHook runs before _scaleFactor is set, so wrappers installed while it runs still
            // compute with 1.0 until the assignment below.
            ApplyHook();
            _scaleFactor = s;
            SetScale(s);
            System.Console.WriteLine($"[hidpi] 레티나 {s}x — SDL 고DPI 후킹 적용");
        }
        catch (Exception ex)
        {
            _scaleFactor = 1.0f;
            System.Console.WriteLine($"[hidpi] SDL 후킹 실패 — 1x 로 계속: {ex}");
        }
    }

    /// <summary>
    /// Returns 1.0 when the class or the main screen can't be obtained, or when the reported factor
    /// isn't positive; a backingScaleFactor of 2.0 yields 2f.
    /// </summary>
    private static float ScreenForegroundScale()
    {
        // Loads AppKit so that NSScreen is registered with the Objective-C runtime before
        // objc_getClass looks it up.
        NativeLibrary.Load("/System/Library/Frameworks/AppKit.framework/AppKit");
        IntPtr screenClass = objc_getClass("NSScreen");
        if (screenClass == IntPtr.Zero) return 1.0f;
        IntPtr screen = objc_msgSend(screenClass, sel_registerName("mainScreen"));
        if (screen == IntPtr.Zero) return 1.0f;
        double factor = objc_msgSend_double(screen, sel_registerName("backingScaleFactor"));
        return factor > 0 ? (float)factor : 1.0f;
    }

    #region Interop

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Same objc_msgSend entry point, declared with a double return so the floating-point result of
    /// backingScaleFactor can be read.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern double objc_msgSend_double(IntPtr receiver, IntPtr selector);

    #endregion

    #region 후킹

    /// <summary>
    /// The delegate casts pick the int overloads of the overloaded ScaleUp and ScaleDown, giving
    /// MethodInfos that the expression trees call at run time.
    /// </summary>
    private static readonly MethodInfo _scaleUp = ((Func<int,int>)ScaleUp).Method;
    private static readonly MethodInfo _scaleDown = ((Func<int,int>)ScaleDown).Method;
    private static readonly MethodInfo _scaleDownPosition = ((Func<int,int>)ScaleDownPosition).Method;

    /// <summary>SDL 창·마우스·디스플레이 함수들을 배율 변환을 거치는 래퍼로 바꾼다.</summary>
    private static void ApplyHook()
    {
        // Each lambda gets call, which builds the invocation of the replaced function from
        // argument expressions, and args, the wrapper's parameters; here the size outputs are
        // scaled up after the real call fills them, so 800x600 points become 1600x1200 at 2x.
        ReflectionPatcher.ReplaceStaticField("Sdl+Window", "GetSize", (call, args) =>
            Expression.Block(call(new Expression[] { args[0], args[1], args[2] }), ScaleInPlace(args[1]), ScaleInPlace(args[2])));
        ReflectionPatcher.ReplaceStaticField("Sdl+Window", "GetPosition", (call, args) =>
            Expression.Block(call(new Expression[] { args[0], args[1], args[2] }), ScaleInPlace(args[1]), ScaleInPlace(args[2])));
        // Scales the two coordinate outputs while keeping the real call's return value as the
        // wrapper's result.
        ReflectionPatcher.ReplaceStaticField("Sdl+Mouse", "GetState", (call, args) =>
            CallAndScale(call, args, args[0], args[1]));
        ReflectionPatcher.ReplaceStaticField("Sdl+Mouse", "GetGlobalState", (call, args) =>
            CallAndScale(call, args, args[0], args[1]));
        // Rewrites all four rectangle fields in place after the call and returns the original
        // status.
        ReflectionPatcher.ReplaceStaticField("Sdl+Display", "SDL_GetDisplayBounds", (call, args) =>
        {
            var rect = args[1];
            var ret = Expression.Variable(typeof(int), "ret");
            return Expression.Block(new[] { ret },
                Expression.Assign(ret, call(new Expression[] { args[0], rect })),
                Expression.Assign(Field("X"), ScaleUp(Field("X"))),
                Expression.Assign(Field("Y"), ScaleUp(Field("Y"))),
                Expression.Assign(Field("Width"), ScaleUp(Field("Width"))),
                Expression.Assign(Field("Height"), ScaleUp(Field("Height"))),
                ret);

            Expression Field(string name)
                => Expression.Field(rect, ReflectionPatcher.GetInstanceField(rect.Type, name));
        });
        // Only window resize events are changed: their two data fields are scaled up after the
        // event is filled, and every other event is returned untouched.
        ReflectionPatcher.ReplaceStaticField("Sdl", "PollEvent", (call, args) =>
        {
            var ev = args[0];
            var eventType = ev.Type;
            var windowField = ReflectionPatcher.GetInstanceField(eventType, "Window");
            var window = Expression.Field(ev, windowField);
            var ret = Expression.Variable(typeof(int), "ret");
            // 512 = 창 이벤트, 5·6 = 크기 변경 이벤트
            var isWindowEvent = Expression.Equal(
                Expression.Convert(Expression.Field(ev, ReflectionPatcher.GetInstanceField(eventType, "Type")), typeof(int)),
                Expression.Constant(512));
            var eventId = Expression.Convert(Field("EventID"), typeof(int));
            var isResize = Expression.OrElse(
                Expression.Equal(eventId, Expression.Constant(5)),
                Expression.Equal(eventId, Expression.Constant(6)));
            // The test runs after the call so it reads the freshly polled event, and ret keeps the
            // call's result as the block's value.
            return Expression.Block(new[] { ret },
                Expression.Assign(ret, call(new Expression[] { ev })),
                Expression.IfThen(Expression.AndAlso(isWindowEvent, isResize),
                    Expression.Block(
                        Expression.Assign(Field("Data1"), ScaleUp(Field("Data1"))),
                        Expression.Assign(Field("Data2"), ScaleUp(Field("Data2"))))),
                ret);

            Expression Field(string name)
                => Expression.Field(window, ReflectionPatcher.GetInstanceField(windowField.FieldType, name));
        });
        // Incoming pixel sizes are divided back to points; at 2x a width of 1603 gives 801.5,
        // which rounds to even as 802.
        ReflectionPatcher.ReplaceStaticField("Sdl+Window", "SetSize", (call, args) =>
            call(new Expression[] { args[0], ScaleDown(args[1]), ScaleDown(args[2]) }));
        // Positions go through ScaleDownPosition so special placement codes reach SDL unchanged.
        ReflectionPatcher.ReplaceStaticField("Sdl+Window", "SetPosition", (call, args) =>
            call(new Expression[] { args[0], Expression.Call(_scaleDownPosition, args[1]), Expression.Call(_scaleDownPosition, args[2]) }));
        ReflectionPatcher.ReplaceStaticField("Sdl+Mouse", "WarpInWindow", (call, args) =>
            call(new Expression[] { args[0], ScaleDown(args[1]), ScaleDown(args[2]) }));
        // Converts position and size to points and adds AllowHighDpiFlag to whatever flags the
        // caller passed.
        ReflectionPatcher.ReplaceStaticField("Sdl+Window", "SDL_CreateWindow", (call, args) =>
            call(new Expression[]
            {
                args[0],
                Expression.Call(_scaleDownPosition, args[1]),
                Expression.Call(_scaleDownPosition, args[2]),
                ScaleDown(args[3]),
                ScaleDown(args[4]),
                Expression.Or(args[5], Expression.Constant(AllowHighDpiFlag)),
            }));
    }

    /// <summary>
    /// MathF.Round rounds midpoints to even, so at 1.5x a value of 3 gives 4.5 and becomes 4.
    /// </summary>
    private static int ScaleUp(int p0) => (int)MathF.Round(p0 * _scaleFactor);

    private static int ScaleDown(int p0) => (int)MathF.Round(p0 / _scaleFactor);

    /// <summary>특수 창 위치 값은 그대로 두고 나머지만 배율로 나눈다.</summary>
    private static int ScaleDownPosition(int p0)
        => (p0 & WindowPositionMask) != WindowPositionMask
            && (p0 & WindowPositionCenteredMask) != WindowPositionCenteredMask ? ScaleDown(p0) : p0;

    /// <summary>
    /// Emits a static call to the int ScaleUp, so the factor is read when the wrapper runs, not
    /// when the tree is built.
    /// </summary>
    private static Expression ScaleUp(Expression p0) => Expression.Call(null, _scaleUp, p0);

    private static Expression ScaleDown(Expression p0) => Expression.Call(null, _scaleDown, p0);

    /// <summary>
    /// Assigns back to the wrapper's parameter; for by-reference outputs this scaled value is what
    /// the caller receives.
    /// </summary>
    private static Expression ScaleInPlace(ParameterExpression p0)
        => Expression.Assign(p0, ScaleUp(p0));

    /// <summary>
    /// p0 builds the real call from p1; the outputs listed in outs are scaled after it, and the
    /// block ends with ret so the wrapper returns the call's own value and type.
    /// </summary>
    private static Expression CallAndScale(Func<Expression[], Expression> p0, ParameterExpression[] p1, params ParameterExpression[] outs)
    {
        var result = p0(p1.Cast<Expression>().ToArray());
        var ret = Expression.Variable(result.Type, "ret");
        var exprs = new List<Expression> { Expression.Assign(ret, result) };
        exprs.AddRange(outs.Select(ScaleInPlace));
        exprs.Add(ret);
        return Expression.Block(new ParameterExpression[] { ret }, exprs);
    }

    #endregion
}
