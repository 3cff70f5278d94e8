/*
 * Turns sprite descriptors from up to three archives into lists of Sprite objects, caching the
 * lookup tables and tile sheets it loads from disk. Create loads a primary, an alternate and a
 * talk archive, and GetArchive picks one of them per id. RenderFrames maps each descriptor through
 * a per-group EntryMap to a sheet row and column, crops the tile, and optionally tints it from a
 * PaletteState via ImageEffects. It then sets the sprite's alpha from the descriptor kind. Sheets
 * are keyed "group|row" and stamped with a use counter, and every 32nd GetSheet call runs
 * TrimToBudget, which frees premultiplied data first and then evicts least-recently-used sheets.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MapData;

public sealed class ResourceCache
{
    private const int TalkIdMin = 7000;
    private const int TalkIdMax = 7999;

    private readonly DescriptorRegistry? primary;
    private readonly DescriptorRegistry? alternate;
    private readonly DescriptorRegistry? talk;

    /// <summary>
    /// Keyed by descriptor group; failed loads are stored as null so they are not retried.
    /// </summary>
    private readonly Dictionary<string, EntryMap?> entryMaps = new Dictionary<string, EntryMap?>();

    private ResourceCache(DescriptorRegistry? primary, DescriptorRegistry? alternate, DescriptorRegistry? talk)
    {
        this.primary = primary;
        this.alternate = alternate;
        this.talk = talk;
    }

    /// <summary>
    /// Falls back in the order alternate, primary, talk, which differs from GetArchive.
    /// </summary>
    public DescriptorRegistry? FallbackArchive => alternate ?? primary ?? talk;

    public static ResourceCache? Create()
    {
        var primaryArchive = LoadArchive("chr.gpc");
        var alternateArchive = LoadArchive("");
        var talkArchive = LoadArchive("chr_talk.gpc");
        // Returns null only when none of the three archives loaded.
        if (primaryArchive != null || alternateArchive != null || talkArchive != null)
        {
            return new ResourceCache(primaryArchive, alternateArchive, talkArchive);
        }

        return null;
    }

    public DescriptorRegistry? GetArchive(uint id, bool useAlternate)
    {
        // Ids 7000..7999 prefer the talk archive. Other ids never use it and choose by the flag,
        // with the other archive as fallback, so the result is null only if both are missing.
        if (id is >= TalkIdMin and <= TalkIdMax)
        {
            return talk ?? primary ?? alternate;
        }

        return useAlternate ? (alternate ?? primary) : (primary ?? alternate);
    }

    public bool HasEntry(uint id, bool useAlternate)
    {
        return GetArchive(id, useAlternate)?.HasDescriptor(id) ?? false;
    }

    public int GetEntryCount(uint id, bool useAlternate)
    {
        return GetArchive(id, useAlternate)?.GetIndexes(id)?.Count ?? 0;
    }

    public uint[]? GetPartIds(uint id, int index, bool useAlternate)
    {
        var indexes = GetArchive(id, useAlternate)?.GetIndexes(id);
        // Returns null for an out-of-range index or an empty id list, so a non-null result always
        // has at least one id.
        if (indexes == null || index < 0 || index >= indexes.Count)
        {
            return null;
        }

        var ids = indexes[index].GetIds();
        if (ids.Length == 0)
        {
            return null;
        }

        return ids;
    }

    public int RemapDirection(uint id, bool useAlternate, int direction)
    {
        // Only ids 2000..2043 with direction 42 or 62 are remapped, and only when that direction
        // has at most one part id: 62 becomes 171 and 42 becomes 181.
        if (id is < 2000u or > 2043u || (direction != 42 && direction != 62)) return direction;
        var partIds = GetPartIds(id, direction, useAlternate);
        if (partIds != null && partIds.Length > 1) return direction;
        return (direction == 62) ? 171 : 181;
    }

    public static bool IsExcludedFrame(uint id, int direction, uint frame)
    {
        return id == 1000 && direction == 42 && frame >= 95;
    }

    public List<Sprite>? RenderFrames(uint id, uint motion, bool useAlternate, PaletteState? palette = null, bool shiftSlots = false)
    {
        // Any exception during lookup, loading or cropping yields null, as does a result with no
        // sprites.
        try
        {
            var archive = GetArchive(id, useAlternate);
            if (archive == null)
            {
                return null;
            }

            var entryMap = LoadEntryMap(archive, id);
            if (entryMap == null)
            {
                return null;
            }

            var descriptors = archive.GetDescriptorsById(id, motion);
            if (descriptors == null || descriptors.Count == 0)
            {
                return null;
            }

            var sprites = new List<Sprite>();
            foreach (var item in descriptors)
            {
                if (item.Links == null || item.Links.Count == 0)
                {
                    continue;
                }

                int slot = (int)item.Frame;
                // With shiftSlots, frames 7 and up read the next palette slot; for example, frame
                // 7 uses slot 8. Frame 19 reaches slot 20, which PaletteState reads as variant 0
                // with no colour.
                if (shiftSlots && slot >= 7)
                {
                    slot++;
                }

                int variant = palette?.GetSlot(slot) ?? 0;
                // Negative or out-of-range variants, and single-link descriptors, fall back to the
                // first link.
                if (variant < 0 || item.Links.Count == 1 || variant >= item.Links.Count)
                {
                    variant = 0;
                }

                var label = entryMap.Find(item.Links[variant]);
                if (label == null)
                {
                    continue;
                }

                var sheet = GetSheet(item.Tags, label.Row);
                var tile = sheet?.GetTile(label.Column);
                if (tile == null || !tile.IsValid())
                {
                    continue;
                }

                // The descriptor rectangle is in unscaled units and is multiplied by the sheet
                // scale.
                int scale = sheet?.GetScale() ?? 1;
                int srcX = (int)item.Left * scale;
                int srcY = (int)item.Top * scale;
                int width = (int)(item.Right - item.Left) * scale;
                int height = (int)(item.Bottom - item.Top) * scale;
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                // Clips the rectangle to the tile. For example, Left 10, Right 50 and scale 2 give
                // srcX 20 and width 80, cut to 70 on a 90-pixel-wide tile. width and height must
                // keep these clipped values because they describe the crop buffer passed to
                // ImageEffects and Sprite.
                width = Math.Min(width, tile.Width - srcX);
                height = Math.Min(height, tile.Height - srcY);
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                // A Kind with bit value 4 marks an additive sprite: it is cropped as alpha, never
                // tinted, and drawn at 0.9.
                bool isAdditive = (item.Kind & 4) == 4;
                var pixels = (!isAdditive) ? tile.Crop(srcX, srcY, width, height) : tile.CropAsAlpha(srcX, srcY, width, height);
                if (pixels == null)
                {
                    continue;
                }

                // Frame 0 is never tinted. rgb having a value implies palette is non-null, which
                // is why the ! below holds, and a white colour with 100/100 offsets is skipped as
                // a no-op.
                if (!isAdditive && item.Frame >= 1)
                {
                    var rgb = palette?.GetColor(slot);
                    if (rgb.HasValue)
                    {
                        var (r, g, b) = rgb.Value;
                        var (saturation, brightness) = palette!.GetOffsets(slot);
                        if (r != 255 || g != 255 || b != 255 || saturation != 100 || brightness != 100)
                        {
                            ImageEffects.ApplyHueSaturation(pixels, width, height, r, g, b, saturation, brightness);
                        }
                    }
                }

                // Non-additive alpha depends on the whole Kind value: 2 gives 0.5, 3 gives 0.3,
                // and anything else gives 1.
                float alpha = ((!isAdditive) ? (item.Kind switch
                {
                    2 => 0.5f,
                    3 => 0.3f,
                    _ => 1f,
                }) : 0.9f);

                // Sprite receives the descriptor's frame, not the shifted slot.
                sprites.Add(new Sprite(pixels, width, height, item.OriginX, item.OriginY, alpha, isAdditive, (int)item.Frame, scale));
            }

            return (sprites.Count > 0) ? sprites : null;
        }
        catch
        {
            return null;
        }
    }

    private EntryMap? LoadEntryMap(DescriptorRegistry archive, uint id)
    {
        var descriptor = archive.GetDescriptor(id, 0);
        if (descriptor == null)
        {
            return null;
        }

        // The entry map group comes from the Tags of descriptor 0, while sheets use each
        // descriptor's own Tags.
        string group = descriptor.Tags;
        if (entryMaps.TryGetValue(group, out var cached))
        {
            return cached;
        }

        var path = MapPaths.FindFileIgnoreCase(Path.Combine(MapPaths.CategoryFolderPath(), group + ".lst"));
        var entryMap = ((path != null) ? TileCache.LoadLstIndex(path) : null);
        entryMaps[group] = entryMap;
        return entryMap;
    }

    /// <summary>
    /// Keyed "group|row"; a null value records a missing folder or file.
    /// </summary>
    private readonly Dictionary<string, TileSheet?> sheets = new Dictionary<string, TileSheet?>();
    private readonly Dictionary<string, long> lastUse = new Dictionary<string, long>();
    /// <summary>
    /// Keyed by id shifted left once with the alternate flag in bit 0; for example, id 5 with the
    /// flag gives 11.
    /// </summary>
    private readonly Dictionary<long, int[]> frameCounts = new Dictionary<long, int[]>();
    /// <summary>
    /// 256 MiB; zero or less disables trimming.
    /// </summary>
    public static long MemoryBudget = 268435456L;
    public long GetTotalSize()
    {
        long total = 0L;
        foreach (var sheet in sheets.Values)
        {
            // Null sheets count as zero bytes.
            total += sheet?.ByteSize() ?? 0;
        }

        return total;
    }

    public void TrimToBudget()
    {
        if (MemoryBudget <= 0)
        {
            return;
        }

        long before = GetTotalSize();
        if (before <= MemoryBudget)
        {
            return;
        }

        // Stage one drops premultiplied data from every sheet and re-measures before evicting
        // anything.
        foreach (var sheet in sheets.Values)
        {
            sheet?.ReleasePremultiplied();
        }

        long afterRelease = GetTotalSize();
        if (afterRelease <= MemoryBudget)
        {
            Console.WriteLine($"[avrle] premul 회수: {before / 1048576}MB → {afterRelease / 1048576}MB");
            return;
        }

        var keys = new List<string>(sheets.Keys);
        // Oldest stamps come first, and keys without a stamp count as 0 and go first.
        keys.Sort(CompareByLastUse);
        long remaining = afterRelease;
        int removed = 0;
        foreach (string key in keys)
        {
            if (remaining <= MemoryBudget)
            {
                break;
            }

            TileSheet? sheet = sheets[key];
            if (sheet != null)
            {
                // The size is subtracted before Clear, so the loop stops as soon as the estimate
                // fits. Null entries are skipped and kept. Evicted keys leave both dictionaries,
                // so a later GetSheet reloads them from disk.
                remaining -= sheet.ByteSize();
                sheet.Clear();
                sheets.Remove(key);
                lastUse.Remove(key);
                removed++;
            }
        }

        // Sizes are logged in whole MB by integer division.
        Console.WriteLine($"[avrle] LRU 해제 {removed}그룹: {before / 1048576}MB → {GetTotalSize() / 1048576}MB " +
                          $"(budget {MemoryBudget / 1048576}MB)");
    }

    public int[] GetFrameCounts(uint id, bool useAlternate)
    {
        long key = (long)id << 1 | (useAlternate ? 1 : 0);
        if (frameCounts.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var counts = new int[20];
        var descriptors = GetArchive(id, useAlternate)?.GetDescriptors(id);
        if (descriptors != null)
        {
            foreach (var item in descriptors)
            {
                int frame = (int)item.Frame;
                // Each of the twenty frames records the largest link count among its descriptors;
                // frames outside 0..19 and linkless descriptors are ignored.
                if ((uint)frame < 20u && item.Links != null && item.Links.Count > counts[frame])
                {
                    counts[frame] = item.Links.Count;
                }
            }
        }

        // The array is cached even when it is all zeros, and the same instance is returned on
        // later calls.
        frameCounts[key] = counts;
        return counts;
    }

    private int CompareByLastUse(string left, string right)
    {
        lastUse.TryGetValue(left, out var leftUse);
        lastUse.TryGetValue(right, out var rightUse);
        return leftUse.CompareTo(rightUse);
    }

    internal static DescriptorRegistry? LoadArchive(string name)
    {
        // An unresolved path yields null instead of an archive.
        var path = MapPaths.FindFileIgnoreCase(Path.Combine(MapPaths.CategoryRootPath(), name));
        if (path == null)
        {
            return null;
        }

        return TileCache.LoadCsmiFile(path);
    }

    private TileSheet? GetSheet(string group, uint index)
    {
        string key = group + "|" + index;
        // The stamp is set before trimming, so the requested sheet is the newest and is evicted
        // last.
        lastUse[key] = ++useCounter;
        // The 0x1F mask makes trimming run whenever the counter is a multiple of 32.
        if ((useCounter & 0x1F) == 0L)
        {
            TrimToBudget();
        }

        if (sheets.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var folder = Path.Combine(MapPaths.CategoryRootPath(), group);
        // When the exact folder is missing, the root is scanned for a directory whose name matches
        // the group case-insensitively; if none matches, null is cached under the key.
        if (!Directory.Exists(folder))
        {
            folder = "";
            foreach (string directory in Directory.EnumerateDirectories(MapPaths.CategoryRootPath()))
            {
                if (string.Equals(Path.GetFileName(directory), group, StringComparison.OrdinalIgnoreCase))
                {
                    folder = directory;
                    break;
                }
            }

            if (folder.Length == 0)
            {
                sheets[key] = null;
                return null;
            }
        }

        // The file name is the group plus a five-digit zero-padded index; for example, group "ab"
        // with row 12 gives "ab00012.irs". A missing file is also cached as null.
        var path = MapPaths.FindFileIgnoreCase(Path.Combine(folder, $"{group}{index:D5}.irs"));
        var sheet = ((path != null) ? TileCache.LoadResource(path, 0u) : null);
        sheets[key] = sheet;
        return sheet;
    }

    /// <summary>
    /// Only ever incremented; its values are the stamps stored in lastUse.
    /// </summary>
    private long useCounter;
}
