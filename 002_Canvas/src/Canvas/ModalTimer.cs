/*
 * Drives the game's fixed ticks from a CoreFoundation timer attached to the main run loop in the
 * event-tracking mode, so the game keeps advancing while the run loop stays in that mode.
 * StartModalTimer creates the timer once, on macOS only. Each firing calls Tick, which does
 * nothing while the window host reports idle suspension and otherwise runs Builtins.RunFixedTicks.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Apartments.Models;
using Concentus;
using Concentus.Enums;
using Microsoft.Xna.Framework;
using StbImageWriteSharp;

namespace Canvas;

// 창 이동·크기 조절 중에도 게임 틱을 놓지 않게 한다.
// macOS는 창을 잡고 움직이는 동안 앱의 기본 이벤트 루프를 멈추므로 직전 화면에 걸린다.
// 추적 모드(NSEventTrackingRunLoopMode)에 60Hz 타이머를 걸어 그동안에도 고정 틱을 돌린다.
internal static class ModalTimer
{
    private const string coreFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint kCFStringEncodingUTF8 = 0x08000100u;

    /// <summary>
    /// Zero until a timer has been created; once it is nonzero, later StartModalTimer calls return
    /// at once.
    /// </summary>
    private static nint eventTimerRef;
    /// <summary>
    /// Kept in a static field so the delegate behind the native function pointer is never collected
    /// while the run loop can still call it.
    /// </summary>
    private static readonly TimerTickCallback eventTimerCallback = Tick;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TimerTickCallback(nint timer, nint info);

    private static void Tick(nint timer, nint info)
    {
        // Tick runs as a native timer callback with no C# caller above it, so every exception is
        // caught and logged here instead of escaping into the run loop.
        try
        {
            if (NativeWindowHost.IdleSuspended) return;

            Builtins.RunFixedTicks();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[modal] " + ex.Message);
        }
    }

    [DllImport(coreFramework, EntryPoint = "CFRunLoopGetMain")]
    private static extern nint CFRunLoopGetMain();
    [DllImport(coreFramework, EntryPoint = "CFAbsoluteTimeGetCurrent")]
    private static extern double CFAbsoluteTimeGetCurrent();
    [DllImport(coreFramework, EntryPoint = "CFRunLoopTimerCreate")]
    private static extern nint CFRunLoopTimerCreate(nint allocator, double fireDate,
        double interval, ulong flags, nint order, nint callout, nint context);
    [DllImport(coreFramework, EntryPoint = "CFRunLoopAddTimer")]
    private static extern void CFRunLoopAddTimer(nint runLoop, nint timer, nint mode);
    [DllImport(coreFramework, EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(nint alloc, string cStr, uint encoding);

    public static void StartModalTimer()
    {
        if (eventTimerRef != nint.Zero || !OperatingSystem.IsMacOS()) return;
        try
        {
            var now = CFAbsoluteTimeGetCurrent();
            // The first firing comes one sixtieth of a second (about 16.7 ms) from now, and the
            // timer repeats at that interval; no context pointer is passed, so Tick's info
            // argument is zero.
            eventTimerRef = CFRunLoopTimerCreate(
                nint.Zero, now + 1.0 / 60.0, 1.0 / 60.0,
                0, 0, Marshal.GetFunctionPointerForDelegate(eventTimerCallback), nint.Zero);
            if (eventTimerRef == nint.Zero)
            {
                Console.WriteLine("[modal] 맥 추적 모드 타이머를 못 만듦 — 창 이동 중엔 게임이 멈춘다");
                return;
            }
            var eventMode = CFStringCreateWithCString(nint.Zero, "NSEventTrackingRunLoopMode", kCFStringEncodingUTF8);
            // The timer is registered on the main run loop under this one mode, so it fires only
            // while the main loop is running in that mode.
            CFRunLoopAddTimer(CFRunLoopGetMain(), eventTimerRef, eventMode);
            Console.WriteLine("[modal] 창 이동·크기 조절 중 게임 프레임 타이머 연결");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[modal] 맥 타이머 연결 실패 — 없이 계속: " + ex.Message);
        }
    }
}
