/*
 * Keeps GPU textures for rendered motion frames, keyed by id and frame number, and limits both
 * their memory and the loading work done in each frame. On a miss it asks ResourceCache to render
 * sprites, uploads each one through TextureUtil, and adds the byte size to a total shared by every
 * live instance. When that total passes MaxBytes, the least recently used entries across all
 * instances are dropped. Dropped textures are only queued; ResetFrame disposes them and restarts
 * the per-frame request count and timer, and until it runs ShouldTrim stays true and no miss
 * loads.
 */
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using MapData;

namespace App.Region;

public sealed class TextureCache {
    /// <summary>
    /// Byte ceiling for cached sprite data summed over all instances: 3 × 1024 × 1024 × 128 =
    /// 402,653,184 bytes (384 MiB).
    /// </summary>
    public static long MaxBytes = 3L * 1024 * 1024 * 128;

    /// <summary>
    /// One cached frame. Resources stays null when rendering gave no sprites, so that frame is
    /// still cached and is not rendered again. Size is the summed length of its pixel arrays.
    /// </summary>
    private sealed class CacheEntry {
        public List<AtlasFrame>? Resources;
        public long LastAccess;
        public long Size;
    }

    /// <summary>
    /// Every instance not yet released. EvictOldest walks all of them, so the byte budget applies
    /// to all caches together.
    /// </summary>
    private static readonly HashSet<TextureCache> instances = [];
    /// <summary>
    /// Textures removed from caches that may still be drawn this frame; ResetFrame disposes them.
    /// </summary>
    private static readonly List<Texture2D> pendingDisposal = [];

    private readonly GraphicsDevice graphicsDevice;
    private readonly Dictionary<(uint, uint), CacheEntry> entries;
    private int accessCounter;
    /// <summary>
    /// Entry returned by the latest GetFrames call. Eviction skips it, so a frame just handed out
    /// keeps its textures.
    /// </summary>
    private CacheEntry? activeEntry;

    private static long totalBytes;
    private static long loadedBytes;
    private static long peakBytes;

    public static long GetTotalBytes() {
        return totalBytes;
    }

    public static long GetPeakBytes() {
        return peakBytes;
    }

    public bool Enabled = false;

    private readonly ResourceCache resources;

    /// <summary>The look the frames are rendered with: palette, body (StateKey) and alternate set (IsActive).</summary>
    public PaletteState? Appearance;

    public TextureCache(GraphicsDevice graphicsDevice, ResourceCache resources) {
        this.graphicsDevice = graphicsDevice;
        this.resources = resources;
        entries = [];
        instances.Add(this);
    }

    /// <summary>
    /// Textures of one motion frame, loaded once and kept until evicted. Without Bypass, no new
    /// frame is loaded while the per-frame budget is used up (ShouldTrim); the caller retries later.
    /// </summary>
    public List<AtlasFrame>? GetFrames(uint id, uint frame, bool useAlternate, int direction) {
        // Excluded frames are neither cached nor counted against the budget.
        if (ResourceCache.IsExcludedFrame(id, direction, frame)) {
            return null;
        }
        if (entries.TryGetValue((id, frame), out CacheEntry? entry)) {
            entry.LastAccess = ++accessCounter;
            activeEntry = entry;
            return entry.Resources;
        }
        // Only misses are throttled: cached frames are still returned after the budget is spent.
        if (!Bypass && ShouldTrim()) {
            return null;
        }
        long start = Stopwatch.GetTimestamp();
        frameRequests++;
        entry = new CacheEntry { LastAccess = ++accessCounter };
        // When Appearance is set, its IsActive result overrides the caller's useAlternate flag.
        List<Sprite>? sprites = resources.RenderFrames(id, frame, Appearance?.IsActive() ?? useAlternate, Appearance);
        if (sprites != null) {
            entry.Resources = [];
            foreach (Sprite sprite in sprites) {
                Texture2D texture = TextureUtil.CreateTextureFromBgra(graphicsDevice, sprite.Data, sprite.PixelWidth, sprite.PixelHeight);
                entry.Resources.Add(new AtlasFrame(texture, texture.Bounds, sprite.OriginX, sprite.OriginY, 1f / sprite.Divisor, sprite.Zoom, sprite.Mirrored));
                entry.Size += sprite.Data.Length;
            }
        }
        entries[(id, frame)] = entry;
        activeEntry = entry;
        totalBytes += entry.Size;
        loadedBytes += entry.Size;
        peakBytes = Math.Max(peakBytes, totalBytes);
        // The new entry is activeEntry, so it survives this eviction.
        if (totalBytes > MaxBytes) {
            EvictOldest();
        }
        // Only load time on misses is summed, and this is what the time rule in ShouldTrim
        // compares.
        frameTicks += Stopwatch.GetTimestamp() - start;
        return entry.Resources;
    }

    public static int MaxFrameRequests = 16;
    private static int frameRequests;
    public static double FrameBudgetMs = 5;
    public const int MinRequestsForTimeRule = 2;

    private static long frameTicks;
    public bool Bypass;

    private static bool trimming;

    /// <summary>
    /// Sorts every entry of every instance by LastAccess and removes the oldest until the total is
    /// at most 7/8 of MaxBytes, e.g. 352,321,536 bytes with the default. Each instance's active
    /// entry is kept, so the loop can end above the target.
    /// </summary>
    private static void EvictOldest() {
        long target = MaxBytes - MaxBytes / 8;
        List<(TextureCache, (uint, uint), CacheEntry)> candidates = [];
        foreach (var cache in instances) {
            foreach (var pair in cache.entries) {
                candidates.Add((cache, pair.Key, pair.Value));
            }
        }
        candidates.Sort((left, right) => left.Item3.LastAccess.CompareTo(right.Item3.LastAccess));
        foreach (var (cache, key, entry) in candidates) {
            if (totalBytes <= target) {
                break;
            }
            if (entry != cache.activeEntry) {
                cache.entries.Remove(key);
                totalBytes -= entry.Size;
                if (entry.Resources != null) {
                    foreach (var frame in entry.Resources) {
                        pendingDisposal.Add(frame.Texture);
                    }
                }
            }
        }
    }

    private const int BytesPerMegabyte = 1024 * 1024;

    private static long GetFrameBudgetTicks() {
        // Converts milliseconds to Stopwatch ticks: at 10,000,000 ticks per second, 5 ms gives
        // 50,000.
        return (long)(FrameBudgetMs * Stopwatch.Frequency / 1000d);
    }

    public static double GetFrameMilliseconds() {
        return frameTicks * 1000d / Stopwatch.Frequency;
    }

    public static int GetFrameRequests() {
        return frameRequests;
    }

    public static bool ShouldTrim() {
        // Trims after 16 loads in one frame, or after at least 2 loads once their summed time
        // reaches the budget. Because && binds tighter than ||, one slow load alone never trips
        // the time rule.
        return frameRequests >= MaxFrameRequests
            || frameRequests >= MinRequestsForTimeRule && frameTicks >= GetFrameBudgetTicks();
    }

    public static bool IsTrimming() {
        return trimming;
    }

    private static void SetTrimming(bool value) {
        trimming = value;
    }

    public static void ResetFrame() {
        // Reads the state before the counters are zeroed, so IsTrimming reports whether the
        // previous frame ran out of budget.
        SetTrimming(ShouldTrim());
        frameRequests = 0;
        frameTicks = 0;
        if (pendingDisposal.Count == 0) {
            return;
        }
        foreach (var texture in pendingDisposal) {
            // A failing Dispose is ignored, so the remaining textures are still disposed and the
            // list is cleared.
            try {
                texture.Dispose();
            } catch {
            }
        }
        pendingDisposal.Clear();
    }

    public void ClearEntries() {
        // Textures are queued rather than disposed because they may already be in use this frame.
        activeEntry = null;
        foreach (var entry in entries.Values) {
            totalBytes -= entry.Size;
            if (entry.Resources != null) {
                foreach (var frame in entry.Resources) {
                    pendingDisposal.Add(frame.Texture);
                }
            }
        }
        entries.Clear();
    }

    public void Release() {
        ClearEntries();
        // Removing the instance keeps EvictOldest from scanning it.
        instances.Remove(this);
    }
}
