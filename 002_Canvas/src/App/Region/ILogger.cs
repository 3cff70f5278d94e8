namespace App.Region;

/// <summary>The game's music and sound-effect sink (MainGame.VoiceSink); Audio.BgmPlayer implements it.</summary>
public interface ILogger
{
    void WriteTimed(string url, double startSeconds = 0, bool loop = false);
    void Flush();
    void WriteLine(string path);
    void WriteSample(float volume);
    void A(bool muted);
    void Write(string path, bool loop = true);
    void WriteLevel(string path, int slot);
    void WriteNumber(float volume);
}
