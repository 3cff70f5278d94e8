/*
 * Maps global tile and object ids to resource packs and turns their descriptors into drawable
 * sprites. EntryMap is an id-to-label table, and PackLoader keeps one default pack, built by
 * Create, alongside packs loaded by name for each map segment. Open reads a map and sets the
 * segments, and ResolvePack then uses each segment's offset range to turn a global id into a pack
 * and a local id. Lookups should come after Open or SetSegments, since with no segments every id
 * resolves to the default pack. The layer methods choose link ids for a given tick, and
 * RenderFrame or RenderTile crops the matching sheet image into a Sprite.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace MapData {

public sealed class EntryMap
{
  private readonly Dictionary<uint, Label> entries = new Dictionary<uint, Label>();

  /// <summary>
  /// TryAdd keeps the first label stored for an id, so a later Add with the same id is silently
  /// ignored.
  /// </summary>
  public void Add(uint id, Label label) => this.entries.TryAdd(id, label);

  public void Clear() => this.entries.Clear();

  /// <summary>
  /// A missing id gives null rather than an exception, and every caller in this class tests for
  /// null.
  /// </summary>
  public Label Find(uint id) => this.entries.TryGetValue(id, out Label label) ? label : null;

  /// <summary>
  /// Returns a new list, so the caller may change it without touching the map.
  /// </summary>
  public List<uint> GetKeys() => new List<uint>((IEnumerable<uint>) this.entries.Keys);

  public int GetCount() => this.entries.Count;

  public bool Contains(uint id) => this.entries.ContainsKey(id);
}

public sealed class PackLoader
{
  private readonly EntryMap tileIndex;
  private readonly EntryMap objectIndex;
  private readonly DescriptorRegistry tileMap;
  private readonly DescriptorRegistry objectMap;
  private readonly DescriptorRegistry rmdMap;
  /// <summary>
  /// Keyed by the global id and frame, not the local id. It is cleared in SetSegments because a new
  /// segment list can send the same global id to a different pack.
  /// </summary>
  private readonly Dictionary<System.ValueTuple<uint, uint>, int> cycleCache;
  /// <summary>
  /// Names compare case-insensitively. The default pack is registered here too, and a pack that
  /// fails to load is never stored, so each later request for it reads its files again.
  /// </summary>
  private readonly Dictionary<string, PackLoader.PackEntry> packs;
  public const int VariantCount = 3;
  private PackLoader.PackEntry defaultPack;
  private List<MapSegment> segments;
  /// <summary>
  /// Keyed by id alone and never cleared, so a result, including a "not found" result, lasts for
  /// the whole life of the loader.
  /// </summary>
  private readonly Dictionary<uint, System.ValueTuple<Descriptor, uint>> overlayCache;

  public EntryMap GetTileIndex() => this.tileIndex;

  public EntryMap GetObjectIndex() => this.objectIndex;

  public DescriptorRegistry GetTileMap() => this.tileMap;

  public DescriptorRegistry GetObjectMap() => this.objectMap;

  public DescriptorRegistry RmdMap => this.rmdMap;

  public List<MapSegment> GetSegments() => this.segments;

  public void SetSegments(List<MapSegment> segmentList)
  {
    // A null list becomes an empty one, so ResolvePack can always loop over segments.
    this.segments = segmentList ?? new List<MapSegment>();
    this.cycleCache.Clear();
    // Loads each segment's pack up front. Segments that share a name hit the packs cache after the
    // first load.
    foreach (MapSegment segment in this.segments)
      this.LoadPack(segment.Name);
  }

  private PackLoader.PackEntry LoadPack(string name)
  {
    if (string.IsNullOrEmpty(name))
      return null;
    PackLoader.PackEntry cached;
    // Only packs that loaded in full are found here; failed loads are never stored.
    if (this.packs.TryGetValue(name, out cached))
      return cached;
    EntryMap packTileIndex = TileCache.LoadLstIndex(MapPaths.FindFileIgnoreCase(MapPaths.GetTileListPath(name)) ?? "");
    EntryMap packObjectIndex = TileCache.LoadLstIndex(MapPaths.FindFileIgnoreCase(MapPaths.GetObjectListPath(name)) ?? "");
    DescriptorRegistry packTileMap = TileCache.LoadCsmiFile(MapPaths.FindFileIgnoreCase(MapPaths.GetTileGpdPath(name)) ?? "");
    DescriptorRegistry packObjectMap = TileCache.LoadCsmiFile(MapPaths.FindFileIgnoreCase(MapPaths.GetObjectGpdPath(name)) ?? "");
    // All four resources are required. If any one is missing, nothing is cached, and ResolvePack
    // falls back to the default pack.
    if (packTileIndex == null || packObjectIndex == null || packTileMap == null || packObjectMap == null)
    {
      Console.WriteLine("[pack] '" + name + "' 리소스를 못 읽었습니다 — 기본 팩으로 그립니다");
      return null;
    }
    PackLoader.PackEntry entry = new PackLoader.PackEntry()
    {
      Name = name,
      tileIndex = packTileIndex,
      objectIndex = packObjectIndex,
      tileMap = packTileMap,
      objectMap = packObjectMap,
      rmdMap = MapPaths.FindFileIgnoreCase(MapPaths.GetMapObjectGpdPath(name)) is string rmdPath ? TileCache.LoadCsmiFile(rmdPath) : null
    };
    // The entry is stored only after every required part has loaded, so a cached pack is always
    // complete.
    this.packs[name] = entry;
    Console.WriteLine($"[pack] '{name}' 로드 — 타일 {packTileMap.GetKeys().Count}, 오브젝트 {packObjectMap.GetKeys().Count}");
    return entry;
  }

  /// <summary>
  /// Looks first in packs under DefaultMapType, and that key normally holds defaultPack because the
  /// constructor registers it there. The defaultPack field is only a fallback for when the key is
  /// missing.
  /// </summary>
  private PackLoader.PackEntry GetDefaultPack() => !this.packs.TryGetValue(MapPaths.DefaultMapType, out PackLoader.PackEntry entry) ? this.defaultPack : entry;

  /// <summary>
  /// Scans the segments in order, and the first one whose half-open range [offset, offset + count)
  /// holds the id wins. For example, with TileOffset 1000 and TileCount 200, id 1050 gives localId
  /// 50.
  /// </summary>
  private PackLoader.PackEntry ResolvePack(uint id, bool isObject, out uint localId)
  {
    foreach (MapSegment segment in this.segments)
    {
      uint offset = isObject ? segment.ObjectOffset : segment.TileOffset;
      uint count = isObject ? segment.ObjectCount : segment.TileCount;
      if (id >= offset && id < offset + count)
      {
        localId = id - offset;
        PackLoader.PackEntry entry = this.LoadPack(segment.Name);
        if (entry != null)
          return entry;
        // Stops at the first matching segment even when its pack failed to load, so later segments
        // are not tried.
        break;
      }
    }
    // An id outside every segment, or in a segment whose pack failed, keeps its global value and
    // is looked up in the default pack.
    localId = id;
    return this.GetDefaultPack();
  }

  /// <summary>
  /// Private, so Create is the only way to build a loader. Create has already checked that the four
  /// required resources are non-null.
  /// </summary>
  private PackLoader(EntryMap tiles, EntryMap objects, DescriptorRegistry tileDescriptors, DescriptorRegistry objectDescriptors, DescriptorRegistry rmdMapObj)
  {
    this.cycleCache = new Dictionary<System.ValueTuple<uint, uint>, int>();
    this.packs = new Dictionary<string, PackLoader.PackEntry>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
    this.segments = new List<MapSegment>();
    this.overlayCache = new Dictionary<uint, System.ValueTuple<Descriptor, uint>>();
    this.tileIndex = tiles;
    this.objectIndex = objects;
    this.tileMap = tileDescriptors;
    this.objectMap = objectDescriptors;
    this.rmdMap = rmdMapObj;
    this.defaultPack = new PackLoader.PackEntry()
    {
      Name = MapPaths.DefaultMapType,
      tileIndex = tiles,
      objectIndex = objects,
      tileMap = tileDescriptors,
      objectMap = objectDescriptors,
      rmdMap = rmdMapObj
    };
    // Registering the default under its name lets LoadPack return it for segments that name the
    // default type, instead of loading it from disk again.
    this.packs[MapPaths.DefaultMapType] = this.defaultPack;
  }

  /// <summary>
  /// Returns null when any of the four default files is missing or fails to load. The map-object
  /// registry is optional and may be null.
  /// </summary>
  public static PackLoader Create()
  {
    string tileListPath = MapPaths.FindFileIgnoreCase(MapPaths.TileListPath());
    string objectListPath = MapPaths.FindFileIgnoreCase(MapPaths.ObjectListPath());
    string tileGpdPath = MapPaths.FindFileIgnoreCase(MapPaths.TileGpdPath());
    string objectGpdPath = MapPaths.FindFileIgnoreCase(MapPaths.ObjectGpdPath());
    if (tileListPath == null || objectListPath == null || tileGpdPath == null || objectGpdPath == null)
      return null;
    EntryMap tiles = TileCache.LoadLstIndex(tileListPath);
    EntryMap objects = TileCache.LoadLstIndex(objectListPath);
    DescriptorRegistry tileDescriptors = TileCache.LoadCsmiFile(tileGpdPath);
    DescriptorRegistry objectDescriptors = TileCache.LoadCsmiFile(objectGpdPath);
    if (tiles == null || objects == null || tileDescriptors == null || objectDescriptors == null)
      return null;
    string mapObjectGpdPath = MapPaths.FindFileIgnoreCase(MapPaths.MapObjectGpdPath());
    DescriptorRegistry rmdMapObj = mapObjectGpdPath != null ? TileCache.LoadCsmiFile(mapObjectGpdPath) : null;
    return new PackLoader(tiles, objects, tileDescriptors, objectDescriptors, rmdMapObj);
  }

  /// <summary>
  /// Finds the map under the base directory, ignoring case, and prefers a sibling .jmm file when it
  /// exists and passes IsValidFile. Messages from the reader are printed only when the read
  /// succeeds.
  /// </summary>
  public Level Open(string mapName)
  {
    string mapPath = MapPaths.FindFileIgnoreCase(Path.Combine(MapPaths.BaseDirectoryPath(), mapName));
    if (mapPath == null)
      return null;
    string path = Path.ChangeExtension(mapPath, ".jmm");
    if (File.Exists(path) && MapDataFile.IsValidFile(path))
    {
      Level jmm = MapDataFile.Read(path, out List<MapSegment> segmentList, out List<string> messages);
      if (jmm != null)
      {
        this.SetSegments(segmentList);
        foreach (string message in messages)
          Console.WriteLine("[jmm] " + message);
        return jmm;
      }
      // A failed .jmm read falls through to the .rmm path below.
      Console.WriteLine("[jmm] 읽기 실패 — 1.0 으로 대체: " + Path.GetFileName(path));
    }
    // Legacy maps carry no segments. Clearing them here also empties cycleCache and sends every id
    // to the default pack.
    this.SetSegments(new List<MapSegment>());
    return TileCache.LoadLegacyMap(Path.ChangeExtension(mapPath, ".rmm"));
  }

  /// <summary>
  /// Resolves the id as a tile and gives 0 when the frame has no descriptors.
  /// </summary>
  public int CountFrames(uint id, uint frame) => this.ResolvePack(id, false, out uint localId).tileMap.GetDescriptorsById(localId, frame)?.Count ?? 0;

  public bool HasTile(uint id)
  {
    uint localId;
    // Checks the tile registry only; object ids are not consulted.
    return this.ResolvePack(id, false, out localId).tileMap.GetIndexes(localId) != null;
  }

  /// <summary>
  /// Returns how many ticks pass before every animated part of the object lines up again, as the
  /// LCM of all group lengths involved. Results are cached per (id, frame) until SetSegments.
  /// </summary>
  public int GetCycleLength(uint id, uint frame)
  {
    // The cache is checked before the pack is resolved, so a cached length survives until
    // SetSegments clears it.
    System.ValueTuple<uint, uint> key = new System.ValueTuple<uint, uint>(id, frame);
    if (this.cycleCache.TryGetValue(key, out int cached))
      return cached;
    int length = 1;
    DescriptorRegistry registry = this.ResolvePack(id, true, out uint localId).objectMap;
    System.ValueTuple<int, int> grid = registry.GetGridSize(localId);
    // The grid adds to the length only when its first component is above 1 and the frame lies
    // below its second component. For a grid of (3, 4) and frame 2, the length becomes LCM(1, 12)
    // = 12.
    if (grid.Item1 > 1 && frame < (uint) grid.Item2)
      length = PackLoader.LeastCommonMultiple(length, grid.Item1 * grid.Item2);
    List<IdIndex> indexes = registry.GetIndexes(localId);
    if (indexes != null && indexes.Count > 0)
    {
      List<Descriptor> descriptors = registry.GetDescriptorsById(localId, frame);
      if (descriptors != null)
      {
        // Group 0 counts as the base animation, and each descriptor adds the size of the group
        // chosen by its Frame. For example, a base of 4 and a group of 6 give LCM(4, 6) = 12.
        int baseCount = indexes[0].GroupCount(0);
        if (baseCount > 1)
          length = PackLoader.LeastCommonMultiple(length, baseCount);
        bool hasShadow = false;
        foreach (Descriptor descriptor in descriptors)
        {
          if ((int) descriptor.Kind == 4)
            hasShadow = true;
          int count = indexes[0].GroupCount((int) descriptor.Frame);
          if (count > 1)
            length = PackLoader.LeastCommonMultiple(length, count);
        }
        // A shadow is taken from the frame offset by the base id only when the frame has no shadow
        // of its own. The same rule is used in GetLayersNamed, so both agree on which shadow is
        // drawn.
        if (!hasShadow)
        {
          uint baseId = registry.GetBaseId(localId);
          List<Descriptor> next = baseId > 0U ? registry.GetDescriptorsById(localId, frame + baseId) : null;
          if (next != null)
          {
            // Only the first shadow found counts, and a shadow group of one frame or fewer adds
            // nothing.
            foreach (Descriptor descriptor in next)
            {
              if ((int) descriptor.Kind == 4)
              {
                int shadowCount = indexes[0].GroupCount((int) descriptor.Frame);
                if (shadowCount <= 1)
                  break;
                length = PackLoader.LeastCommonMultiple(length, shadowCount);
                break;
              }
            }
          }
        }
      }
    }
    // Lengths of 1 are cached too, so objects without animation are not scanned again.
    this.cycleCache[key] = length;
    return length;
  }

  /// <summary>
  /// Finds the gcd by Euclid's method, then divides before multiplying. For (4, 6), the gcd is 2
  /// and the result is 4 / 2 * 6 = 12. Callers pass a running length that starts at 1 and a second
  /// value above 1.
  /// </summary>
  private static int LeastCommonMultiple(int first, int second)
  {
    int divisor = first;
    int remainder;
    for (int index = second; index != 0; index = remainder)
    {
      remainder = divisor % index;
      divisor = index;
    }
    return first / divisor * second;
  }

  /// <summary>
  /// Picks the shadow link for a tick. It returns false when the shadow should be hidden on this
  /// tick, and it leaves linkId unchanged when the group has no usable entry.
  /// </summary>
  private static bool TrySelectShadowFrame(List<IdIndex> indexes, Descriptor descriptor, int tick, ref uint linkId)
  {
    int count = indexes[0].GroupCount((int) descriptor.Frame);
    int baseCount = indexes[0].GroupCount(0);
    // A shadow group shorter than the base group is held back by a delay of min(base - count, base
    // / 2). With base 8 and count 5, the delay is 3: tick 10 gives position 2, so the shadow is
    // hidden; tick 14 gives position 6, so it shows ids[3].
    if (baseCount > count && count > 0)
    {
      uint position = (uint) tick % (uint) baseCount;
      uint delay = (uint) Math.Min(baseCount - count, baseCount / 2);
      if (position < delay)
        return false;
      uint shadowIndex = position - delay;
      uint[] ids = indexes[0].GetGroupIds((int) descriptor.Frame);
      // An index past the end of the group keeps the link chosen before.
      if ((long) shadowIndex < ids.Length)
        linkId = ids[(int) shadowIndex];
    }
    else if (count > 1)
    {
      // When the shadow group is at least as long as the base group, it cycles on its own length.
      uint shadowIndex = (uint) tick % (uint) count;
      uint[] ids = indexes[0].GetGroupIds((int) descriptor.Frame);
      if ((long) shadowIndex < ids.Length)
        linkId = ids[(int) shadowIndex];
    }
    return true;
  }

  public List<System.ValueTuple<Descriptor, uint>> GetLayerEntries(
    uint id,
    uint frame,
    bool isObject,
    int partIndex = -1,
    int tick = -1,
    bool withShadow = false,
    bool useRmd = false)
  {
    string packName;
    // The same as GetLayersNamed, with the pack name thrown away.
    return this.GetLayersNamed(id, frame, isObject, out packName, partIndex, tick, withShadow, useRmd);
  }

  public List<System.ValueTuple<Descriptor, uint>> GetLayersNamed(
    uint id,
    uint frame,
    bool isObject,
    out string packName,
    int partIndex = -1,
    int tick = -1,
    bool withShadow = false,
    bool useRmd = false)
  {
    PackLoader.PackEntry pack = this.ResolvePack(id, isObject, out uint localId);
    packName = pack.Name;
    // From here on, id is the local id inside the resolved pack, and every registry call uses it.
    id = localId;
    try
    {
      // Tiles ignore useRmd. An object pack with no map-object registry returns null.
      DescriptorRegistry registry = !isObject ? pack.tileMap : (useRmd ? pack.rmdMap : pack.objectMap);
      if (registry == null)
        return null;
      bool gridFrame = false;
      if (isObject && tick >= 0)
      {
        System.ValueTuple<int, int> grid = registry.GetGridSize(id);
        if (grid.Item1 > 1 && frame < (uint) grid.Item2)
        {
          // The tick moves the frame across the grid. With a grid of (3, 4), frame 1 and tick 9,
          // the step is 9 / 4 % 3 = 2, so the frame becomes 1 + 2 * 4 = 9.
          uint step = (uint) tick / (uint) grid.Item2 % (uint) grid.Item1;
          frame += step * (uint) grid.Item2;
          gridFrame = true;
        }
      }
      List<Descriptor> descriptors = registry.GetDescriptorsById(id, frame);
      if (descriptors == null || descriptors.Count == 0)
        return null;
      // Grid frames never get an attached shadow.
      bool attachShadow = isObject & withShadow && !gridFrame;
      if (attachShadow)
      {
        bool onlyShadows = true;
        foreach (Descriptor descriptor in descriptors)
        {
          if ((int) descriptor.Kind != 4)
          {
            onlyShadows = false;
            break;
          }
        }
        // When shadows are wanted and every descriptor is already a shadow, the frame yields
        // nothing at all.
        if (onlyShadows)
          return null;
      }
      // A partIndex out of range is ignored, and all parts are kept.
      if (partIndex >= 0 && partIndex < descriptors.Count)
        descriptors = new List<Descriptor>() { descriptors[partIndex] };
      List<IdIndex> indexes = null;
      // Group indexes are loaded only for tick-driven objects outside a grid, because a grid frame
      // already has the tick built into it.
      if (isObject && tick >= 0 && !gridFrame)
        indexes = registry.GetIndexes(id);
      List<System.ValueTuple<Descriptor, uint>> result = new List<System.ValueTuple<Descriptor, uint>>();
      foreach (Descriptor descriptor in descriptors)
      {
        // A descriptor with no links adds no entry.
        if (descriptor.Links != null && descriptor.Links.Count != 0)
        {
          uint linkId = descriptor.Links[0];
          if (indexes != null && indexes.Count > 0 && tick >= 0)
          {
            int count = indexes[0].GroupCount((int) descriptor.Frame);
            // This test counts any kind with bit 4 set as a shadow, while the checks before and
            // after this loop test for kind equal to 4.
            if (((int) descriptor.Kind & 4) == 4)
            {
              if (!PackLoader.TrySelectShadowFrame(indexes, descriptor, tick, ref linkId))
                continue;
            }
            else if (count > 1)
            {
              // The link cycles through the descriptor's group. With a count of 3 and tick 7, it
              // shows ids[1].
              uint position = (uint) tick % (uint) count;
              uint[] ids = indexes[0].GetGroupIds((int) descriptor.Frame);
              if ((long) position < ids.Length)
                linkId = ids[(int) position];
            }
          }
          result.Add(new System.ValueTuple<Descriptor, uint>(descriptor, linkId));
        }
      }
      if (attachShadow && result.Count > 0)
      {
        bool hasShadow = false;
        // The check runs over the descriptor list after partIndex has narrowed it, so picking a
        // single part that is not a shadow still lets a shadow be borrowed.
        foreach (Descriptor descriptor in descriptors)
        {
          if ((int) descriptor.Kind == 4)
          {
            hasShadow = true;
            break;
          }
        }
        if (!hasShadow)
        {
          uint baseId = registry.GetBaseId(id);
          if (baseId > 0U)
          {
            List<Descriptor> next = registry.GetDescriptorsById(id, frame + baseId);
            if (next != null)
            {
              foreach (Descriptor shadow in next)
              {
                if ((int) shadow.Kind == 4 && shadow.Links != null && shadow.Links.Count != 0)
                {
                  uint shadowLink = shadow.Links[0];
                  // During the shadow's delay phase, the borrowed shadow is left out, not drawn
                  // with its first link.
                  if (indexes != null && indexes.Count != 0 && tick >= 0 && !PackLoader.TrySelectShadowFrame(indexes, shadow, tick, ref shadowLink))
                    break;
                  result.Add(new System.ValueTuple<Descriptor, uint>(shadow, shadowLink));
                  break;
                }
              }
            }
          }
        }
      }
      // An empty result becomes null, so callers only need to test for null.
      return result.Count <= 0 ? null : result;
    }
    catch
    {
      return null;
    }
  }

  public int GetPartCount(uint id, int group)
  {
    // Uses the default map-object registry with the id as given, not resolved through segments. A
    // group out of range gives 0.
    List<IdIndex> indexes = this.RmdMap?.GetIndexes(id);
    return indexes == null || group < 0 || group >= indexes.Count ? 0 : indexes[group].IdCount();
  }

  /// <summary>
  /// Never returns less than 3, even when the id has no parts.
  /// </summary>
  public int GetMinimumParts(uint id, int group) => Math.Max(this.GetPartCount(id, group), 3);

  public List<System.ValueTuple<Descriptor, uint, bool>> GetSprites(
    uint id,
    int group,
    int tick,
    int variant,
    bool alternate = false,
    bool withOverlay = false)
  {
    try
    {
      // Every lookup here uses the default map-object registry and object index, whatever the
      // segments are.
      DescriptorRegistry registry = this.RmdMap;
      List<IdIndex> indexes = registry?.GetIndexes(id);
      if (registry == null || indexes == null || group < 0 || group >= indexes.Count)
        return null;
      uint[] frames = indexes[group].GetIds();
      if (frames.Length == 0)
        return null;
      // With frames {10, 11, 12} and tick 4, the frame is 11.
      uint frame = frames[tick % frames.Length];
      List<Descriptor> descriptors = registry.GetDescriptorsById(id, frame);
      if (descriptors == null || descriptors.Count == 0)
        return null;
      List<System.ValueTuple<Descriptor, uint, bool>> result = new List<System.ValueTuple<Descriptor, uint, bool>>(descriptors.Count + 1);
      foreach (Descriptor descriptor in descriptors)
      {
        List<uint> links = descriptor.Links;
        if (links != null && links.Count != 0)
        {
          // A descriptor whose Frame is 4 picks its link by variant. A variant out of range, or a
          // single link, falls back to the first link: with three links, variant 2 gives links[2]
          // and variant 5 gives links[0].
          int linkIndex = descriptor.Frame == 4U ? variant : 0;
          if (links.Count == 1 || linkIndex < 0 || linkIndex >= links.Count)
            linkIndex = 0;
          uint labelId = links[linkIndex];
          // Frame 3 moves the label forward by tick % 3, but only when the shifted label is on the
          // same sheet row as the first one. Tick 5, for example, adds 2.
          if ((int) descriptor.Frame == 3 && tick % 3 != 0)
          {
            Label first = this.GetObjectIndex().Find(labelId);
            Label shifted = this.GetObjectIndex().Find(labelId + (uint) (tick % 3));
            if (first != null && shifted != null && shifted.Row == first.Row)
              labelId += (uint) (tick % 3);
          }
          if ((int) descriptor.Frame == 1 & alternate)
          {
            Label current = this.GetObjectIndex().Find(labelId);
            Label next = this.GetObjectIndex().Find(labelId + 1U);
            // Alternate moves from a label ending in "_0000" to the next id only when that label
            // has the same text ending in "_0001".
            if (current != null && next != null && current.Text.EndsWith("_0000") && next.Text.Length == current.Text.Length && next.Text == current.Text.Substring(0, current.Text.Length - 1) + "1")
              ++labelId;
          }
          // A part whose final label is not in the object index is dropped.
          if (this.GetObjectIndex().Find(labelId) != null)
          {
            // The third value is true only for Frame 2 parts that are not shadows.
            bool isSecondLayer = (int) descriptor.Frame == 2 && ((int) descriptor.Kind & 4) != 4;
            result.Add(new System.ValueTuple<Descriptor, uint, bool>(descriptor, labelId, isSecondLayer));
          }
        }
      }
      if (withOverlay && result.Count > 0)
      {
        // The overlay is added after every part, with its flag false.
        System.ValueTuple<Descriptor, uint> overlay = this.FindOverlay(id, descriptors);
        Descriptor overlayDescriptor = overlay.Item1;
        uint overlayLabel = overlay.Item2;
        if (overlayDescriptor != null)
          result.Add(new System.ValueTuple<Descriptor, uint, bool>(overlayDescriptor, overlayLabel, false));
      }
      return result.Count <= 0 ? null : result;
    }
    catch
    {
      return null;
    }
  }

  private System.ValueTuple<Descriptor, uint> FindOverlay(uint id, List<Descriptor> descriptors)
  {
    // Results are cached per id, including the empty (null, 0) result, so the label search below
    // runs once per id.
    if (this.overlayCache.TryGetValue(id, out System.ValueTuple<Descriptor, uint> cached))
      return cached;
    System.ValueTuple<Descriptor, uint> overlay = new System.ValueTuple<Descriptor, uint>(null, 0U);
    foreach (Descriptor descriptor in descriptors)
    {
      // Only the first Frame 1 descriptor with links is looked at, and the loop ends there whether
      // or not an overlay was found.
      if ((int) descriptor.Frame == 1 && descriptor.Links != null && descriptor.Links.Count != 0)
      {
        uint firstLink = descriptor.Links[0];
        // Checks the eight label ids that follow the first link, in order, and takes the first one
        // whose text matches all three tests.
        for (uint labelId = firstLink + 1U; labelId <= firstLink + 8U; ++labelId)
        {
          Label label = this.GetObjectIndex().Find(labelId);
          if (label != null)
          {
            string text = label.Text;
            if (text.StartsWith("1_") && text.EndsWith("_0000") && text.IndexOf('�') >= 0)
            {
              // The overlay is a new descriptor of kind 6 with fixed layout values and a single
              // link to the matched label.
              overlay = new System.ValueTuple<Descriptor, uint>(new Descriptor(descriptor.Id, 6, "", "", "", 0, 0, 0, 0, 0, 0, 20, 144, -64, 0, id, new List<uint>()
              {
                labelId
              }), labelId);
              break;
            }
          }
        }
        break;
      }
    }
    this.overlayCache[id] = overlay;
    return overlay;
  }

  public Sprite RenderTile(Descriptor descriptor, uint labelId, bool tint, int red, int green, int blue)
  {
    try
    {
      // Looks up the label in the default object index and loads its sheet through
      // TileCache.GetObject, so the pack is not taken into account here.
      Label label = this.GetObjectIndex().Find(labelId);
      if (label == null)
        return null;
      TileImage image = TileCache.GetObject(label.Row)?.GetTile(label.Column);
      if (image == null || !image.IsValid())
        return null;
      int scale = TileCache.GetObject(label.Row)?.GetScale() ?? 1;
      int left = (int) descriptor.Left * scale;
      int top = (int) descriptor.Top * scale;
      // Crops from the scaled left and top offsets, limited to 320 by 300 at scale 1 and by the
      // image size. With scale 2 and left 10, maxWidth is 620; for an image 500 wide, the width
      // becomes min(620, 480) = 480.
      int maxWidth = 320 * scale - left;
      int maxHeight = 300 * scale - top;
      int width = Math.Min(maxWidth, image.Width - left);
      int height = Math.Min(maxHeight, image.Height - top);
      if (width <= 0 || height <= 0)
        return null;
      bool isShadow = ((int) descriptor.Kind & 4) == 4;
      // Shadows are cropped as alpha only and skip speck removal and tint.
      byte[] pixels = isShadow ? image.CropAsAlpha(left, top, width, height) : image.Crop(left, top, width, height);
      if (pixels == null)
        return null;
      if (!isShadow)
        PackLoader.RemoveSpecks(pixels, width, height, scale);
      if (tint && !isShadow)
      {
        // Pixels are read as B, G, R, A, four bytes each. The offsets are added to each colour
        // channel and clamped to 0..255, and alpha is left unchanged.
        for (int index = 0; index + 2 < pixels.Length; index += 4)
        {
          int blueValue = (int) pixels[index] + blue;
          int greenValue = (int) pixels[index + 1] + green;
          int redValue = (int) pixels[index + 2] + red;
          pixels[index] = (byte) Math.Clamp(blueValue, 0, (int) byte.MaxValue);
          pixels[index + 1] = (byte) Math.Clamp(greenValue, 0, (int) byte.MaxValue);
          pixels[index + 2] = (byte) Math.Clamp(redValue, 0, (int) byte.MaxValue);
        }
      }
      float opacity;
      if (isShadow)
      {
        opacity = 0.9f;
      }
      else
      {
        switch (descriptor.Kind)
        {
          case 2:
            opacity = 0.5f;
            break;
          case 3:
            opacity = 0.3f;
            break;
          default:
            opacity = 1f;
            break;
        }
      }
      // Draw depth is OriginY - Layer + Frame.
      int depth = descriptor.OriginY - descriptor.Layer + (int) descriptor.Frame;
      return new Sprite(pixels, width, height, descriptor.OriginX, descriptor.OriginY, opacity, isShadow, depth, scale);
    }
    catch
    {
      return null;
    }
  }

  private static void RemoveSpecks(byte[] pixels, int width, int height, int scale = 1)
  {
    // The size threshold grows with the scaled area. At scale 2 it is 48 pixels, so a cluster of
    // 30 is erased and a cluster of 60 is kept.
    int minimumSize = 12 * scale * scale;
    bool[] marked = null;
    for (int index = 0; index + 3 < pixels.Length; index += 4)
    {
      int blue = (int) pixels[index];
      int green = (int) pixels[index + 1];
      int red = (int) pixels[index + 2];
      // Marks opaque pixels whose red and blue are both at least 170 and whose green is at least
      // 80 below the smaller of the two.
      if ((int) pixels[index + 3] != 0 && red >= 170 && blue >= 170 && green <= Math.Min(red, blue) - 80)
      {
        // The mask is allocated only when a pixel matches, and the method returns early when none
        // does.
        if (marked == null)
          marked = new bool[width * height];
        // Shifting the byte offset right by 2 gives the pixel index, which assumes the buffer
        // holds width * height * 4 bytes.
        marked[index >> 2] = true;
      }
    }
    if (marked == null)
      return;
    bool[] visited = new bool[width * height];
    // Uses a flood fill with an explicit stack over all eight neighbours, so each marked pixel
    // joins exactly one region.
    Stack<int> pending = new Stack<int>();
    List<int> region = new List<int>(64);
    for (int index = 0; index < marked.Length; ++index)
    {
      if (marked[index] && !visited[index])
      {
        region.Clear();
        pending.Push(index);
        visited[index] = true;
        while (pending.Count > 0)
        {
          int current = pending.Pop();
          region.Add(current);
          int currentX = current % width;
          int currentY = current / width;
          for (int offsetY = -1; offsetY <= 1; ++offsetY)
          {
            for (int offsetX = -1; offsetX <= 1; ++offsetX)
            {
              int neighbourX = currentX + offsetX;
              int neighbourY = currentY + offsetY;
              if (neighbourX >= 0 && neighbourY >= 0 && neighbourX < width && neighbourY < height)
              {
                int neighbour = neighbourY * width + neighbourX;
                if (marked[neighbour] && !visited[neighbour])
                {
                  visited[neighbour] = true;
                  pending.Push(neighbour);
                }
              }
            }
          }
        }
        // A region smaller than the threshold is cleared to fully transparent black, and larger
        // regions are left as they are.
        if (region.Count < minimumSize)
        {
          foreach (int pixel in region)
          {
            int offset = pixel << 2;
            pixels[offset] = (byte) 0;
            pixels[offset + 1] = (byte) 0;
            pixels[offset + 2] = (byte) 0;
            pixels[offset + 3] = (byte) 0;
          }
        }
      }
    }
  }

  public Sprite RenderFrame(Descriptor rmd, uint labelId, bool isObject, string packName = null)
  {
    try
    {
      // An unknown or null pack name falls back to the default pack.
      PackLoader.PackEntry pack = packName != null && this.packs.TryGetValue(packName, out PackLoader.PackEntry found) ? found : this.GetDefaultPack();
      Sprite sprite;
      return this.TryRenderFrame(rmd, labelId, isObject ? pack.objectIndex : pack.tileIndex, isObject, pack.Name, out sprite) ? sprite : null;
    }
    catch
    {
      return null;
    }
  }

  public List<Sprite> GetLayers(uint id, uint frame, bool isObject, int partIndex = -1, int tick = -1, bool withShadow = false)
  {
    // The pack name found here is passed on to RenderFrame, so each sprite is drawn from the pack
    // its ids were resolved in. useRmd keeps its default of false.
    List<System.ValueTuple<Descriptor, uint>> entries = this.GetLayersNamed(id, frame, isObject, out string packName, partIndex, tick, withShadow);
    if (entries == null)
      return null;
    List<Sprite> sprites = new List<Sprite>(entries.Count);
    foreach (System.ValueTuple<Descriptor, uint> entry in entries)
    {
      Descriptor rmd = entry.Item1;
      uint labelId = entry.Item2;
      Sprite sprite = this.RenderFrame(rmd, labelId, isObject, packName);
      // Entries that fail to render are skipped, and an empty list becomes null.
      if (sprite != null)
        sprites.Add(sprite);
    }
    return sprites.Count <= 0 ? null : sprites;
  }

  /// <summary>
  /// Unlike RenderTile, this loads the sheet by pack name, takes its size from the descriptor
  /// rectangle, and does no speck removal or tint.
  /// </summary>
  private bool TryRenderFrame(Descriptor descriptor, uint labelId, EntryMap index, bool isObject, string packName, out Sprite sprite)
  {
    sprite = null;
    Label label = index.Find(labelId);
    if (label == null)
      return false;
    TileSheet sheet = isObject ? TileCache.LoadObject(packName, label.Row) : TileCache.LoadTile(packName, label.Row);
    if (sheet == null)
      return false;
    TileImage image = sheet.GetTile(label.Column);
    if (image == null || !image.IsValid())
      return false;
    int scale = sheet.GetScale();
    int left = (int) descriptor.Left * scale;
    int top = (int) descriptor.Top * scale;
    // The scaled rectangle is clipped to the image below, and an empty rectangle before or after
    // clipping gives false.
    int width = (int) (descriptor.Right - descriptor.Left) * scale;
    int height = (int) (descriptor.Bottom - descriptor.Top) * scale;
    if (width <= 0 || height <= 0)
      return false;
    width = Math.Min(width, image.Width - left);
    height = Math.Min(height, image.Height - top);
    if (width <= 0 || height <= 0)
      return false;
    bool isShadow = ((int) descriptor.Kind & 4) == 4;
    byte[] pixels = isShadow ? image.CropAsAlpha(left, top, width, height) : image.Crop(left, top, width, height);
    if (pixels == null)
      return false;
    float opacity;
    if (isShadow)
    {
      opacity = 0.9f;
    }
    else
    {
      switch (descriptor.Kind)
      {
        case 2:
          opacity = 0.5f;
          break;
        case 3:
          opacity = 0.3f;
          break;
        default:
          opacity = 1f;
          break;
      }
    }
    int depth = descriptor.OriginY - descriptor.Layer + (int) descriptor.Frame;
    sprite = new Sprite(pixels, width, height, descriptor.OriginX, descriptor.OriginY, opacity, isShadow, depth, scale);
    return true;
  }

  /// <summary>
  /// The parts of one resource pack, shared by ResolvePack and RenderFrame. Both places that build
  /// an entry set Name, so the initial value is always replaced.
  /// </summary>
  private sealed class PackEntry
  {
    public EntryMap tileIndex;
    public EntryMap objectIndex;
    public DescriptorRegistry tileMap;
    public DescriptorRegistry objectMap;
    public DescriptorRegistry rmdMap;
    public string Name = "M";
  }
}
}
