/*
 * Holds per-entry atlas state in AtlasEntryInfo and the cache-management part of AtlasManager.
 * That part reads atlas size figures, clears every cache once memory use reaches BudgetMb, and
 * stops the background work queue. The Get*Batches helpers all route to one GetBatches call, told
 * apart by a kind number and by which size slot is filled.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region;

public sealed class AtlasEntryInfo
{
    public int SourceIndex;
    public bool IsLoaded;
    public int OffsetX;
    public int OffsetY;
    public int Padding;
    public int Margin;
    public string SourcePath;
    public Color? TintColor;
    public float Brightness;
    public float Contrast;
    public string Label;
    public float Rotation;
    public float Saturation;
    public int Frame;
    public int Layer;
    public float Depth;
    public bool IsFlipped;
    public int Columns;
    public bool IsAnimated;
    public int Rows;
    public int Count;
    public bool IsTransparent;
    public int Generation;
    public bool IsPinned;
    public TextureCache Loader;
    /// <summary>
    /// Motion starts as a fresh PathMover, so it is not null on a new entry.
    /// </summary>
    public MapData.PathMover Motion = new MapData.PathMover();
    public MapData.PaletteState Appearance;

    public void Release()
    {
        // Nulling the loader after releasing it makes a second Release call do nothing.
        Loader?.Release();
        Loader = null;
    }

    public string Name;
    public string Tag;
    public int Width;
    public int Height;
    public float ScaleX;
    public float ScaleY;
    public string Key;
}

public sealed partial class AtlasManager
{
    private readonly GraphicsDevice _graphicsDevice;
    private readonly TextureAtlas _atlas;
    private readonly Dictionary<(uint, uint, int, int, int), List<AtlasFrame>> _batchCache;
    public bool AutoTrim;
    private readonly Dictionary<(int, uint, uint), List<AtlasFrame>> _kindBatchCache;
    private readonly Dictionary<(int, uint, uint, int, int), List<AtlasFrame>> _sizedBatchCache;
    private const int CacheEntryLimit = 20000;

    public bool HasPendingWork => _pendingRequests.Count > 0 || !_completedQueue.IsEmpty;

    public int PageCount => _atlas.PageCount();

    public int PageCapacity => _atlas.OverflowCount();

    public int MemoryUsageMb => _atlas.UsedMegabytes();

    public bool ReleaseOverBudget()
    {
        // A BudgetMb of zero or less disables the check. Otherwise, reaching the budget (for
        // example 256 MB used of 256) drops everything.
        if (BudgetMb <= 0 || MemoryUsageMb < BudgetMb) return false;
        // Usage and page count are read before ClearAll, so the log shows the figures that
        // triggered the release.
        int usedMb = MemoryUsageMb;
        int pages = PageCount;
        ClearAll();
        Console.WriteLine($"[atlas] 예산 초과로 해제: {usedMb}MB({pages}p) → 0MB (budget {BudgetMb}MB)");
        return true;
    }

    /// <summary>
    /// Width batches use kind 0 with -1 for height, height batches use kind 1 with -1 for width,
    /// and grid batches use kind 2 with size in the height slot.
    /// </summary>
    public List<AtlasFrame> GetWidthBatches(uint sourceKey, uint variantKey, int width)
        => GetBatches(0, sourceKey, variantKey, width, -1);

    public List<AtlasFrame> GetHeightBatches(uint sourceKey, uint variantKey, int height)
        => GetBatches(1, sourceKey, variantKey, -1, height);

    public List<AtlasFrame> GetGridBatches(uint sourceKey, uint variantKey, int size)
        => GetBatches(2, sourceKey, variantKey, -1, size);

    public void ClearAll()
    {
        _atlas.Reset();
        _entries.Clear();
        _frames.Clear();
        _kindBatchCache.Clear();
        _sizedBatchCache.Clear();
        _batchCache.Clear();
        _textureLookup.Clear();
        _pendingRequests.Clear();
    }

    public void Shutdown()
    {
        try
        {
            // Any exception from completing the queue is ignored, so ClearAll still runs.
            _workQueue.CompleteAdding();
        }
        catch
        {
        }
        ClearAll();
    }

    /// <summary>
    /// Static, so one budget is shared by every AtlasManager.
    /// </summary>
    public static int BudgetMb = 256;
}
