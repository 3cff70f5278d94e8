/*
 * Groups ColorKeyImage frames into lists by a uint key. Frames keep insertion order and are
 * fetched by key and zero-based index, returning null when out of range.
 */
namespace MapData;

/// <summary>키별 프레임 목록.</summary>
public sealed class FrameSheet
{
    public void Add(uint key, ColorKeyImage frame)
    {
        if (!framesByKey.TryGetValue(key, out var frames))
        {
            frames = [];
            framesByKey[key] = frames;
        }

        frames.Add(frame);
    }

    public ColorKeyImage GetFrame(uint key, int index)
    {
        return framesByKey.TryGetValue(key, out var frames) && index >= 0 && index < frames.Count ? frames[index] : null;
    }

    public int CountFrames(uint key)
    {
        // An unknown key gives -1. A known key never gives 0, because Add only creates a list when
        // storing a frame in it.
        return framesByKey.TryGetValue(key, out var frames) ? frames.Count : -1;
    }

    private readonly Dictionary<uint, List<ColorKeyImage>> framesByKey = [];
}
