/*
 * Compares the system default output device, read through CoreAudio, against the last one seen,
 * and when it differs asks OpenAL to reopen the device behind the current context. StartWatching
 * records the starting device and schedules TryRebindIfChanged on a timer. That method looks up
 * and caches the reopen entry point once and records the new device ID when the reopen succeeds,
 * when there is no context, or when the extension is unavailable. A failed query or a missing
 * context device leaves the old ID, so the next tick retries.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Client;

/// <summary>
/// macOS only: polls the default output device every two seconds and reopens the OpenAL device
/// through ALC_SOFT_reopen_device when it changes.
/// </summary>
internal static class AudioDeviceWatcher
{
    private const string OpenAlLibrary = "openal";

    private const string CoreAudioFramework = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

    /// <summary>
    /// CoreAudio object and property address fields used to query the default output device.
    /// </summary>
    private const uint SystemObject = 1u;

    private const uint DefaultOutputDeviceSelector = 1682929012u;

    private const uint GlobalScope = 1735159650u;

    private const uint MainElement = 0u;

    /// <summary>
    /// Held in a static field so the timer is not garbage collected; null also means watching has
    /// not started.
    /// </summary>
    private static Timer watchdog;

    private static uint lastDefaultOutput;

    /// <summary>
    /// Cached after the first lookup, so later device changes skip the extension check.
    /// </summary>
    private static ReopenDeviceDelegate reopenDevice;

    /// <summary>
    /// 1 while a check runs; timer callbacks can overlap on the thread pool if one takes longer
    /// than a period, and the Interlocked swap makes the late one return.
    /// </summary>
    private static int checking;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate bool ReopenDeviceDelegate(nint device, nint attrs, nint attrsLen);

    private struct AudioPropertyAddress
    {
        public uint Selector;
        public uint Scope;
        public uint Element;
    }

    [DllImport(OpenAlLibrary, EntryPoint = "alcGetCurrentContext")]
    private static extern nint GetCurrentContext();

    [DllImport(OpenAlLibrary, EntryPoint = "alcGetContextsDevice")]
    private static extern nint GetContextsDevice(nint context);

    [DllImport(OpenAlLibrary, EntryPoint = "alcIsExtensionPresent")]
    private static extern bool IsExtensionPresent(nint device, string extName);

    [DllImport(OpenAlLibrary, EntryPoint = "alcGetProcAddress")]
    private static extern nint GetProcAddress(nint device, string funcName);

    [DllImport(CoreAudioFramework, EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyData(uint objectId, ref AudioPropertyAddress address, uint qualifierSize, nint qualifierData, ref uint dataSize, out uint deviceId);

    public static void StartWatching()
    {
        if (watchdog == null && OperatingSystem.IsMacOS())
        {
            // Recorded first so the first tick does not reopen for the device already in use.
            lastDefaultOutput = GetDefaultOutputDeviceId();
            watchdog = new Timer(delegate
            {
                TryRebindIfChanged();
            }, null, 2000, 2000);
        }
    }

    private static void TryRebindIfChanged()
    {
        if (Interlocked.Exchange(ref checking, 1) != 0)
        {
            return;
        }
        try
        {
            uint deviceId = GetDefaultOutputDeviceId();
            // A failed query yields 0 and is ignored, leaving lastDefaultOutput unchanged.
            if (deviceId == 0u || deviceId == lastDefaultOutput)
            {
                return;
            }
            nint context = GetCurrentContext();
            if (context == IntPtr.Zero)
            {
                // With no current context there is nothing to move, so the change is accepted as
                // seen.
                lastDefaultOutput = deviceId;
                return;
            }
            nint device = GetContextsDevice(context);
            if (device == IntPtr.Zero)
            {
                // lastDefaultOutput is not updated here, so the next tick tries again.
                return;
            }
            if (reopenDevice == null)
            {
                if (!IsExtensionPresent(device, "ALC_SOFT_reopen_device"))
                {
                    // Without the extension a reopen can never work, so the change is recorded to
                    // avoid retrying on every tick.
                    lastDefaultOutput = deviceId;
                    return;
                }
                nint proc = GetProcAddress(device, "alcReopenDeviceSOFT");
                if (proc == IntPtr.Zero)
                {
                    lastDefaultOutput = deviceId;
                    return;
                }
                reopenDevice = Marshal.GetDelegateForFunctionPointer<ReopenDeviceDelegate>(proc);
            }
            // Only a successful reopen records the device; a failed one is retried on the next
            // tick.
            if (reopenDevice(device, IntPtr.Zero, IntPtr.Zero))
            {
                lastDefaultOutput = deviceId;
            }
        }
        catch
        {
        }
        finally
        {
            // Released in finally so an exception cannot leave later checks blocked.
            Interlocked.Exchange(ref checking, 0);
        }
    }

    private static uint GetDefaultOutputDeviceId()
    {
        try
        {
            var address = new AudioPropertyAddress
            {
                Selector = DefaultOutputDeviceSelector,
                Scope = GlobalScope,
                Element = MainElement
            };
            // Tells CoreAudio the output buffer holds one 32-bit device ID.
            uint dataSize = 4u;
            // A nonzero status means failure; the caller treats the returned 0 as no device.
            if (AudioObjectGetPropertyData(SystemObject, ref address, 0u, IntPtr.Zero, ref dataSize, out var deviceId) == 0)
            {
                return deviceId;
            }
            return 0u;
        }
        catch
        {
            return 0u;
        }
    }
}
