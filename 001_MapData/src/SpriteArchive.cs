namespace MapData;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Renders a single zoukei tile to RGBA pixel data.
/// Composites multiple layers based on the zoukei definition and optional appearance data.
/// </summary>
public sealed class SpriteArchive
{
    private readonly DescriptorRegistry lists;
    private readonly string rootPath;
    public DescriptorRegistry GetIndex() { return lists; }

    /// <summary>Cache of decoded .lst files keyed by name.</summary>
    private readonly Dictionary<string, EntryMap> entries;

    /// <summary>Cache of decoded .irs sets keyed by "setName|setId".</summary>
    private readonly Dictionary<string, TileSheet> cache;

    private SpriteArchive(DescriptorRegistry lists, string rootPath)
    {
        this.lists = lists;
        this.rootPath = rootPath;
        this.entries = new Dictionary<string, EntryMap>();
        this.cache = new Dictionary<string, TileSheet>();
    }

    /// <summary>
    /// Opens the zoukei data folder and loads the given list file from it.
    /// </summary>
    public static SpriteArchive Open(string folder, string listFile)
    {
        string path = Path.Combine(MapPaths.RootFolder, folder);
        string listPath = MapPaths.FindFileIgnoreCase(Path.Combine(path, listFile));
        // A missing list file and a list that fails to load both make Open return null, so callers
        // must check the result.
        DescriptorRegistry registry = listPath != null ? TileCache.LoadCsmiFile(listPath) : null;
        if (registry != null)
            return new SpriteArchive(registry, path);
        return null;
    }

    /// <summary>
    /// Checks whether a zoukei ID exists.
    /// </summary>
    public bool HasSprite(uint id)
    {
        return GetIndex().HasDescriptor(id);
    }

    /// <summary>
    /// Returns the number of zoukei definition lines for the given ID.
    /// </summary>
    public int GetFrameCount(uint id)
    {
        List<IdIndex> lines = GetIndex().GetIndexes(id);
        // An ID with no definition lines counts as zero frames rather than failing.
        return lines?.Count ?? 0;
    }

    /// <summary>
    /// Returns the setNum array for a specific definition line (used for variant alternation).
    /// </summary>
    public uint[] GetSpriteIds(uint id, int index)
    {
        List<IdIndex> lines = GetIndex().GetIndexes(id);
        if (lines == null || index < 0 || index >= lines.Count) return null;
        uint[] ids = lines[index].GetIds();
        // An empty ID array is reported as null, so callers need only one check for "no sprites on
        // this line".
        return ids.Length > 0 ? ids : null;
    }

    /// <summary>
    /// Returns the index of the first zoukei definition line that has sprite IDs.
    /// Used for map tile rendering where no pose selection is available.
    /// </summary>
    public int FindFirstSprite(uint id)
    {
        int count = GetFrameCount(id);
        for (int index = 0; index < count; index++)
        {
            if (GetSpriteIds(id, index) != null)
                return index;
        }
        // -1 means no definition line for this ID has any sprite IDs.
        return -1;
    }

    /// <summary>
    /// Renders a complete zoukei tile by compositing all layers back to front.
    /// </summary>
    /// <param name="id">Zoukei ID</param>
    /// <param name="lineIndex">Zoukei definition line selector</param>
    /// <param name="tint">Fallback tint color for target layers when no appearance data</param>
    /// <param name="variant">Variant index used when no appearance data</param>
    /// <param name="layerMask">Bit mask of layers that receive the tint; negative tints all layers</param>
    /// <param name="appearance">Appearance lookup (if null, uses target-layer-only tinting)</param>
    /// <param name="defaultEffect">Default effect packed as (saturation &lt;&lt; 8) | brightness when no appearance data</param>
    public List<Sprite> Render(uint id, uint lineIndex, System.ValueTuple<byte, byte, byte>? tint = null, int variant = 0, int layerMask = -1, PaletteState appearance = null, int defaultEffect = 0)
    {
        // Any exception while loading or compositing is swallowed, and the whole render returns
        // null instead of a partial layer list.
        try
        {
            EntryMap entryMap = LoadEntries(id);
            if (entryMap == null) return null;
            List<Descriptor> list = GetIndex().GetDescriptorsById(id, lineIndex);
            if (list == null || list.Count == 0) return null;
            List<Sprite> frames = new List<Sprite>();
            foreach (Descriptor q in list)
            {
                if (q.Links == null || q.Links.Count == 0)
                    continue;
                // Appearance data picks the variant per layer slot. Without it, every layer uses
                // the same variant argument.
                int bufVariant = appearance != null
                    ? appearance.GetSlot((int)q.Frame) : variant;
                // An out-of-range variant falls back to the first link rather than skipping the
                // layer.
                int selected = bufVariant >= 0 && bufVariant < q.Links.Count
                    ? bufVariant : 0;
                Label label = entryMap.Find(q.Links[selected]);
                if (label == null) continue;
                TileSheet sheet = LoadSheet(q.Tags, label.Row);
                TileImage image = sheet?.GetTile(label.Column);
                if (image == null || !image.IsValid()) continue;
                // Crop bounds are in unscaled sheet units and are multiplied by the sheet scale.
                // With scale 2, Left 10 and Right 30, this gives cropX 20 and cropW 40.
                int scale = sheet?.GetScale() ?? 1;
                int cropX = (int)q.Left * scale;
                int cropY = (int)q.Top * scale;
                int cropW = (int)(q.Right - q.Left) * scale;
                int cropH = (int)(q.Bottom - q.Top) * scale;
                // Reversed or empty bounds are skipped before clamping, so a negative width never
                // reaches the crop call.
                if (cropW <= 0 || cropH <= 0) continue;
                // Width and height are clamped to the image, so a rectangle that runs past the
                // edge is trimmed rather than rejected.
                cropW = System.Math.Min(cropW, image.Width - cropX);
                cropH = System.Math.Min(cropH, image.Height - cropY);
                if (cropW <= 0 || cropH <= 0) continue;
                // Bit 0x04 of Kind marks an alpha-only layer. Such layers are never tinted and
                // always get 0.9 transparency.
                bool alphaOnly = (q.Kind & 0x04) == 0x04;
                byte[] pixels = alphaOnly ? image.CropAsAlpha(cropX, cropY, cropW, cropH) : image.Crop(cropX, cropY, cropW, cropH);
                if (pixels == null) continue;
                System.ValueTuple<byte, byte, byte>? color;
                if (appearance != null)
                    color = appearance.GetColor((int)q.Frame);
                else
                    color = (layerMask < 0 || (q.Frame < 31 && (layerMask & (1 << (int)q.Frame)) != 0)) ? tint : default(System.ValueTuple<byte, byte, byte>?);
                int saturation;
                int brightness;
                if (appearance != null)
                {
                    System.ValueTuple<int, int> offsets = appearance.GetOffsets((int)q.Frame);
                    saturation = offsets.Item1;
                    brightness = offsets.Item2;
                }
                else if (defaultEffect == 0)
                {
                    saturation = 100;
                    brightness = 100;
                }
                else
                {
                    // The packed default holds saturation in bits 8–15 and brightness in bits 0–7,
                    // so 0x6432 gives saturation 100 and brightness 50.
                    int effectSaturation = (defaultEffect >> 8) & 0xFF;
                    int effectBrightness = defaultEffect & 0xFF;
                    brightness = effectBrightness;
                    saturation = effectSaturation;
                }
                if (!alphaOnly)
                {
                    // Frame 0 is never colour-adjusted, even when a tint is given.
                    if (q.Frame >= 1 && color.HasValue)
                    {
                        System.ValueTuple<byte, byte, byte> rgb = color.GetValueOrDefault();
                        byte tr = rgb.Item1;
                        byte tg = rgb.Item2;
                        byte tb = rgb.Item3;
                        // White with saturation 100 and brightness 100 is treated as a no-op, so the
                        // adjustment pass is skipped.
                        if (tr != 255 || tg != 255 || tb != 255 || saturation != 100 || brightness != 100)
                            ImageEffects.ApplyHueSaturation(pixels, cropW, cropH, tr, tg, tb, saturation, brightness);
                    }
                }
                float typeAlpha;
                if (alphaOnly)
                    typeAlpha = 0.9f;
                else
                {
                    float kindAlpha;
                    // Kind is compared whole, so a kind with extra bits set falls to full opacity.
                    switch (q.Kind)
                    {
                        case 2: kindAlpha = 0.5f; break;
                        case 3: kindAlpha = 0.3f; break;
                        default: kindAlpha = 1.0f; break;
                    }
                    typeAlpha = kindAlpha;
                }
                // The last value is the layer order: the frame number minus the layer offset.
                frames.Add(new Sprite(pixels, cropW, cropH, q.OriginX, q.OriginY, typeAlpha, alphaOnly, (int)q.Frame - q.Layer, scale));
            }
            return frames.Count > 0 ? frames : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Loads (or retrieves cached) mot event data for a zoukei ID.</summary>
    private EntryMap LoadEntries(uint id)
    {
        // The .lst file is named by the Tags of definition 0, so every definition line of an ID
        // shares one event map.
        Descriptor q = GetIndex().GetDescriptor(id, 0);
        if (q == null) return null;
        string str = q.Tags;
        if (entries.TryGetValue(str, out EntryMap cached))
            return cached;
        string path = MapPaths.FindFileIgnoreCase(Path.Combine(rootPath, "_", str + ".lst"));
        EntryMap map = path != null ? TileCache.LoadLstIndex(path) : null;
        // A failed load is cached as null too, so a missing .lst file is looked up only once.
        entries[str] = map;
        return map;
    }

    /// <summary>Loads (or retrieves cached) irs set data.</summary>
    /// <param name="setName">Set directory name. Resolved case-insensitively.</param>
    /// <param name="setId">Set ID within the irs file</param>
    private TileSheet LoadSheet(string setName, uint setId)
    {
        // The key joins the set name and ID with "|", so one name can cache several sets.
        string str = setName + "|" + setId.ToString();
        TileSheet sheet;
        if (cache.TryGetValue(str, out sheet))
            return sheet;
        string textureDirectory = Path.Combine(rootPath, setName);
        // The exact directory name is tried first. A case-insensitive scan runs only when that
        // path does not exist, and the first match wins.
        if (!Directory.Exists(textureDirectory))
        {
            textureDirectory = "";
            foreach (var directory in Directory.EnumerateDirectories(rootPath))
            {
                if (string.Equals(Path.GetFileName(directory), setName, System.StringComparison.OrdinalIgnoreCase))
                {
                    textureDirectory = directory;
                    break;
                }
            }
            if (textureDirectory.Length == 0)
            {
                // An unresolved directory is cached as null, so the scan is not repeated for the
                // same key.
                cache[str] = null;
                return null;
            }
        }
        // The file name is the set name followed by the ID padded to five digits, so ID 7 in set
        // "abc" becomes "abc00007.irs".
        string irsPath = MapPaths.FindFileIgnoreCase(Path.Combine(textureDirectory, setName + setId.ToString("D5") + ".irs"));
        TileSheet obj = irsPath != null ? TileCache.LoadResource(irsPath, 0u) : null;
        cache[str] = obj;
        return obj;
    }
}
