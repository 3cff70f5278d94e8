/*
 * On macOS, polls Core Audio every two seconds for the default output device ID. When the ID
 * changes, it asks OpenAL to reopen the current context's device through the
 * ALC_SOFT_reopen_device extension. lastDeviceId records the ID already handled. An ID is marked
 * handled only when reopening succeeded or cannot be attempted, so transient failures are retried
 * on the next tick.
 */
using Microsoft.Xna.Framework.Audio;
using System.Runtime.InteropServices;

namespace Canvas;

/// <summary>
/// macOS 에서 Core Audio 기본 출력 장치가 바뀌었는지 2초마다 확인하고,
/// 바뀌었으면 alcReopenDeviceSOFT 로 현재 OpenAL 장치를 새 기본 장치로 다시 연다.
/// </summary>
internal static class AudioDeviceWatcher
{
	const string OpenAlLib = "openal";
	const string CoreAudioLib = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
	const uint SystemObject = 1; // kAudioObjectSystemObject
	/// <summary>
	/// Kept in a static field so the periodic timer is not collected while watching continues.
	/// </summary>
	static Timer timer;
	static uint lastDeviceId;
	const uint DefaultOutputDeviceSelector = 0x644F7574; // 'dOut'
	const uint GlobalScope = 0x676C6F62; // 'glob'
	const uint MainElement = 0; // kAudioObjectPropertyElementMain
	static ReopenDeviceDelegate reopenDevice;
	/// <summary>
	/// 1 while a tick is running. It is swapped atomically so that overlapping timer callbacks skip
	/// instead of running concurrently.
	/// </summary>
	static int busy;

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate bool ReopenDeviceDelegate(nint device, nint deviceName, nint attributes);

	[DllImport(OpenAlLib, EntryPoint = "alcGetCurrentContext")]
	private static extern nint AlcGetCurrentContext();

	[DllImport(OpenAlLib, EntryPoint = "alcGetContextsDevice")]
	private static extern nint AlcGetContextsDevice(nint context);

	[DllImport(OpenAlLib, EntryPoint = "alcIsExtensionPresent")]
	private static extern bool AlcIsExtensionPresent(nint device, string name);

	[DllImport(OpenAlLib, EntryPoint = "alcGetProcAddress")]
	private static extern nint AlcGetProcAddress(nint device, string name);

	[DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
	static extern int AudioObjectGetPropertyData(uint objectId, ref PropertyAddress address, uint qualifierSize, nint qualifier, ref uint dataSize, out uint data);

	[StructLayout(LayoutKind.Sequential)]
	private struct PropertyAddress
	{
		public uint Selector;
		public uint Scope;
		public uint Element;
	}

	public static void StartWatching()
	{
		// Starts at most once. The starting device ID becomes the baseline, so the first tick does
		// not reopen an unchanged device.
		if (timer != null) return;
		if (!OperatingSystem.IsMacOS()) return;
		lastDeviceId = GetDefaultOutputDevice();
		timer = new Timer(_ => OnTick(), null, 2000, 2000);
	}

	/// <summary>타이머 스레드에서 호출된다. 기본 출력 장치가 바뀌었으면 장치를 다시 연다.</summary>
	static void OnTick()
	{
		if (Interlocked.Exchange(ref busy, 1) != 0) return;
		try
		{
			uint deviceId = GetDefaultOutputDevice();
			// An ID of 0 means the query failed. It is left unrecorded so the next tick checks
			// again.
			if (deviceId == 0 || deviceId == lastDeviceId) return;
			var context = AlcGetCurrentContext();
			if (context == nint.Zero)
			{
				// With no current context there is nothing to reopen. The new ID is accepted as
				// the baseline.
				lastDeviceId = deviceId;
				return;
			}
			var device = AlcGetContextsDevice(context);
			if (device == nint.Zero)
			{
				// Returns without recording the ID, so the change is retried once a device exists.
				return;
			}
			if (reopenDevice == null)
			{
				if (!AlcIsExtensionPresent(device, "ALC_SOFT_reopen_device"))
				{
					// Without the extension, or its entry point, the change is recorded so that
					// the lookup is not repeated every two seconds for this device.
					lastDeviceId = deviceId;
					return;
				}
				var address = AlcGetProcAddress(device, "alcReopenDeviceSOFT");
				if (address == nint.Zero)
				{
					lastDeviceId = deviceId;
					return;
				}
				reopenDevice = Marshal.GetDelegateForFunctionPointer<ReopenDeviceDelegate>(address);
			}

			// The ID is recorded only when the reopen reports success. A failed reopen is
			// attempted again on the next tick.
			if (reopenDevice(device, nint.Zero, nint.Zero)) lastDeviceId = deviceId;
		}
		catch
		{ /* 다음 틱에 재시도 */
		}
		finally
		{
			Interlocked.Exchange(ref busy, 0);
		}
	}

	static uint GetDefaultOutputDevice()
	{
		try
		{
			var address = new PropertyAddress { Selector = DefaultOutputDeviceSelector, Scope = GlobalScope, Element = MainElement };
			// The data size is 4 bytes, matching the uint output. Any nonzero status from Core
			// Audio is turned into device ID 0.
			uint size = 4;
			return AudioObjectGetPropertyData(SystemObject, ref address, 0, nint.Zero, ref size, out var deviceId) == 0 ? deviceId : 0;
		}
		catch
		{
			return 0;
		}
	}

}
