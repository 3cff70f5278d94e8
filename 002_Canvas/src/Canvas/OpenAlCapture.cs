/*
 * Declares bindings to the OpenAL capture API in the native library named openal, and opens the
 * default capture device for 16-bit mono recording. The expected order is to open a device, start
 * it, poll how many samples are waiting, read that many into a short array, and finally stop and
 * close the device.
 */
using System.Runtime.InteropServices;

namespace Canvas;

/// <summary>OpenAL 캡처 함수(16비트 모노).</summary>
internal static class OpenAlCapture
{
    private const string OpenAlLibrary = "openal";
    public const int CaptureSamplesAttribute = 786; // ALC_CAPTURE_SAMPLES
    private const int FormatMono16 = 4353;          // AL_FORMAT_MONO16

    [DllImport(OpenAlLibrary, EntryPoint = "alcCaptureOpenDevice")]
    private static extern nint alcCaptureOpenDevice(nint deviceName, uint frequency, int format, int bufferSize);

    [DllImport(OpenAlLibrary, EntryPoint = "alcCaptureCloseDevice")]
    public static extern byte alcCaptureCloseDevice(nint device);

    [DllImport(OpenAlLibrary, EntryPoint = "alcCaptureStart")]
    public static extern void alcCaptureStart(nint device);

    [DllImport(OpenAlLibrary, EntryPoint = "alcCaptureStop")]
    public static extern void alcCaptureStop(nint device);

    /// <summary>
    /// Used with CaptureSamplesAttribute to ask how many sample frames are waiting; size is the
    /// number of ints the out value can hold, here one.
    /// </summary>
    [DllImport(OpenAlLibrary, EntryPoint = "alcGetIntegerv")]
    public static extern void alcGetIntegerv(nint device, int parameter, int size, out int value);

    [DllImport(OpenAlLibrary, EntryPoint = "alcCaptureSamples")]
    public static extern void alcCaptureSamples(nint device, short[] buffer, int samples);

    static OpenAlCapture()
    {
        // Runs NativeResolver.Install once, before any member of this class is first used.
        NativeResolver.Install();
    }

    /// <summary>기본 캡처 장치를 연다(16비트 모노).</summary>
    public static nint OpenDefaultCapture(int frequency, int bufferSize)
    {
        // A zero device name selects the default capture device; a zero return means no device was
        // opened.
        return alcCaptureOpenDevice(nint.Zero, (uint)frequency, FormatMono16, bufferSize);
    }
}
