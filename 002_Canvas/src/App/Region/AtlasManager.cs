using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using MapData;

namespace App.Region;

/// <summary>
/// Map tiles and objects of MapData's PackLoader, packed on atlas pages. Kind 0 = tile, 1 = object,
/// 2 = map object (rmd); the two sizes are PackLoader's part index and tick.
/// </summary>
public sealed partial class AtlasManager
{
    private readonly PackLoader _source;
    private readonly Dictionary<uint, AtlasEntryInfo> _entries = new Dictionary<uint, AtlasEntryInfo>();
    private readonly List<AtlasFrame> _frames = new List<AtlasFrame>();
    private readonly Dictionary<string, AtlasFrame> _textureLookup = new Dictionary<string, AtlasFrame>();
    /// <summary>
    /// These sets use the same five-part key as GetBatches.
    /// </summary>
    private readonly HashSet<(int, uint, uint, int, int)> _pendingRequests = new HashSet<(int, uint, uint, int, int)>();
    private readonly ConcurrentQueue<(int, uint, uint, int, int)> _completedQueue = new ConcurrentQueue<(int, uint, uint, int, int)>();
    private readonly BlockingCollection<(int, uint, uint, int, int)> _workQueue = new BlockingCollection<(int, uint, uint, int, int)>();
    public bool NeedsRedraw;

    public AtlasManager(GraphicsDevice graphicsDevice, PackLoader source)
    {
        _graphicsDevice = graphicsDevice;
        _source = source;
        _atlas = new TextureAtlas(graphicsDevice);
        _batchCache = new Dictionary<(uint, uint, int, int, int), List<AtlasFrame>>();
        _kindBatchCache = new Dictionary<(int, uint, uint), List<AtlasFrame>>();
        _sizedBatchCache = new Dictionary<(int, uint, uint, int, int), List<AtlasFrame>>();
    }

    public List<AtlasFrame> GetBatches(int kind, uint id, uint frame, int partIndex, int tick)
    {
        var key = (kind, id, frame, partIndex, tick);
        // A cached null also returns here, so a lookup that produced no sprites is not retried.
        if (_sizedBatchCache.TryGetValue(key, out List<AtlasFrame> frames))
            return frames;
        if (AutoTrim) ReleaseOverBudget();
        List<Sprite> sprites;
        if (kind == 2)
        {
            sprites = new List<Sprite>();
            // A null layer list is treated as empty.
            foreach (var (rmd, label) in _source.GetLayersNamed(id, frame, true, out string pack, partIndex, tick, false, true) ?? new List<(Descriptor, uint)>())
                if (_source.RenderFrame(rmd, label, true, pack) is Sprite s) sprites.Add(s);
        }
        else
            sprites = _source.GetLayers(id, frame, kind == 1, partIndex, tick);
        if (sprites != null)
        {
            frames = new List<AtlasFrame>(sprites.Count);
            foreach (Sprite sprite in sprites)
            {
                var (texture, source) = _atlas.Pack(TextureUtil.SwapRedBlue(sprite.Data), sprite.PixelWidth, sprite.PixelHeight);
                // The scale is the inverse of the divisor; for example, divisor 2 gives 0.5.
                frames.Add(new AtlasFrame(texture, source, sprite.OriginX, sprite.OriginY, 1f / sprite.Divisor, sprite.Zoom, sprite.Mirrored));
            }
            // A redraw is requested only when new frames were packed.
            NeedsRedraw = true;
        }
        // Once the cache holds CacheEntryLimit entries, new keys are packed again on every call
        // instead of being stored.
        if (_sizedBatchCache.Count < CacheEntryLimit) _sizedBatchCache[key] = frames;
        return frames;
    }
}
