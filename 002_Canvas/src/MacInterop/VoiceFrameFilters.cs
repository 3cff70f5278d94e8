[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
namespace MacInterop;

/// <summary>Voice activity gate for VoiceSession: sends frames above a level, plus a short hangover after speech.</summary>
internal sealed class SilenceDetector
{
    private const double Threshold = 300d;   // RMS
    private const int HangoverFrames = 15;   // 300 ms at 20 ms frames
    private int hangover;

    public bool ShouldSend(short[] frame, int count)
    {
        double energy = 0d;
        for (int i = 0; i < count; i++) energy += (double)frame[i] * frame[i];
        if (Math.Sqrt(energy / count) >= Threshold) { hangover = HangoverFrames; return true; }
        if (hangover <= 0) return false;
        hangover--;
        return true;
    }
}

/// <summary>Drops frames a broken capture device produces: every sample the same value.</summary>
internal sealed class FrameValidator
{
    public Action<string> Log;

    public bool IsValid(short[] frame, int count)
    {
        for (int i = 1; i < count; i++) if (frame[i] != frame[0]) return true;
        Log?.Invoke("constant frame dropped");
        return false;
    }
}
