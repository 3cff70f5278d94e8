/*
 * Keeps a list of items drawn from sprite atlases and answers frame, bounds, placement,
 * variant-choice and hit-test queries for them, opening and caching one atlas per file name and
 * kind. An item's frame comes from the sprite sequence of its variant, indexed by a caller's frame
 * counter modulo the sequence length. Variant numbers are read as group * 10 + suffix, and
 * GetItemActions uses that grouping to offer a rotate target and a toggle target. RenderedItem
 * animates its own moves and may switch to a temporary move variant, which UpdateVariant settles
 * later; HasPendingAction and GetFramesFor call UpdateVariant first so the settled variant is
 * used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MapData;

namespace App.Region;
public sealed partial class ItemRenderer
{
	private readonly GraphicsDevice graphicsDevice;

	/// <summary>
	/// Keyed by the file name for the normal kind and by file + "|" + AltFileName for the alternate
	/// kind, so both kinds of one file sit side by side; values may be null.
	/// </summary>
	private readonly Dictionary<string, TextureCache2> atlases = new Dictionary<string, TextureCache2>();

	/// <summary>
	/// Kept in insertion order; both hit tests walk it from the end, so later-added items are found
	/// before earlier ones.
	/// </summary>
	private readonly List<RenderedItem> items = new List<RenderedItem>();

	/// <summary>
	/// Read only by IsActionable; while false, no item counts as actionable.
	/// </summary>
	public bool ActionsEnabled;

	/// <summary>
	/// Suffixes tried within a group of ten, in this order; 5 is absent, so rotation candidates
	/// never end in 5, and a toggle only tries 5 when the current variant itself ends in 5.
	/// </summary>
	private static readonly int[] variantSuffixes = new int[]
	{
		0,
		1,
		2,
		3,
		4,
		6,
		7,
		8,
		9
	};

	public const string AltFileName = "jm";

	private const int NoExcludedSuffix = 49;

	/// <summary>
	/// GetBounds results per (file, frame set, alternate); the whole cache is dropped when it
	/// reaches 256 entries, so it never holds more than that.
	/// </summary>
	private readonly Dictionary<ValueTuple<string, uint, bool>, Rectangle> boundsCache = new Dictionary<ValueTuple<string, uint, bool>, Rectangle>();

	private static readonly ConcurrentDictionary<ValueTuple<TextureCache2, uint, int>, bool> frameCheckCache = new ConcurrentDictionary<ValueTuple<TextureCache2, uint, int>, bool>();

	public ItemRenderer(GraphicsDevice graphicsDevice)
	{
		this.graphicsDevice = graphicsDevice;
	}

	/// <summary>
	/// Sums AtlasCount over the atlases opened so far, skipping entries cached as null, so the
	/// total grows as GetAtlas opens more files.
	/// </summary>
	public int SpriteCount
	{
		get
		{
			int count = 0;
			foreach (TextureCache2 atlas in this.atlases.Values)
			{
				if (atlas != null)
				{
					count += atlas.AtlasCount();
				}
			}
			return count;
		}
	}

	/// <summary>
	/// Returns the live list itself, so later AddItem and remove calls show through it.
	/// </summary>
	public IReadOnlyList<RenderedItem> Items()
	{
		return this.items;
	}

	/// <summary>
	/// True when a selectable item is mid-move or showing a move variant (11 to 19) while
	/// IsActionable rejects it; UpdateVariant runs on each selectable item reached, so reading this
	/// can change item variants.
	/// </summary>
	public bool HasPendingAction
	{
		get
		{
			foreach (RenderedItem item in this.items)
			{
				if (item.IsSelectable)
				{
					item.UpdateVariant();
					if ((item.IsAnimating || item.IsRotating) && !this.IsActionable(item))
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	public bool IsActionable(RenderedItem item)
	{
		return this.ActionsEnabled && item.IsSelectable && !item.IsDisabled;
	}

	public TextureCache2 GetAtlas(string file)
	{
		return this.GetAtlas(file, false);
	}

	/// <summary>
	/// Atlases are opened once per file and kind; a missing list is kept as null and not retried.
	/// </summary>
	public TextureCache2 GetAtlas(string file, bool alternate)
	{
		// E.g. file "a" uses key "a" and opens "a.gpc" from archive "a"; with alternate the key is
		// "a|jm" and the list opened is "jm.gpc" from the same archive.
		string key = alternate ? file + "|" + AltFileName : file;
		if (!this.atlases.TryGetValue(key, out TextureCache2 atlas))
		{
			SpriteArchive archive = SpriteArchive.Open(file, (alternate ? AltFileName : file) + ".gpc");
			this.atlases[key] = atlas = archive == null ? null : new TextureCache2(this.graphicsDevice, archive);
		}
		return atlas;
	}

	/// <summary>Every definition line of the frame set that has frames, with its sequence.</summary>
	private static List<ValueTuple<int, uint[]>> GetVariants(TextureCache2 atlas, uint frameSet)
	{
		List<ValueTuple<int, uint[]>> list = new List<ValueTuple<int, uint[]>>();
		// Variants run from 0 to GetFrameCount - 1; numbers without a sequence are skipped, so the
		// list is ascending but can have gaps such as 0, 2, 11.
		int count = atlas.GetIndex().GetFrameCount(frameSet);
		for (int variant = 0; variant < count; variant++)
		{
			uint[] frames = atlas.GetIndex().GetSpriteIds(frameSet, variant);
			if (frames != null)
			{
				list.Add(new ValueTuple<int, uint[]>(variant, frames));
			}
		}
		return list;
	}

	private static bool HasVariant(int variant, ref VariantLookup lookup)
	{
		return lookup.Atlas.GetIndex().GetSpriteIds(lookup.FrameSet, variant) != null;
	}

	/// <summary>
	/// Widens the scan over the frames of the sequence; shadow (mirrored) layers count only when
	/// includeShadows is set.
	/// </summary>
	private void ScanBounds(bool includeShadows, ref AtlasKey key, ref BoundsScan scan)
	{
		// Max edges are inclusive (origin + size - 1), so a 10-wide part at x 0 spans 0..9;
		// GetBounds adds the 1 back when it builds the rectangle.
		foreach (uint frame in scan.Sequence)
		{
			List<AtlasFrame> frames = key.Atlas.GetFrames(key.FrameSet, frame);
			if (frames == null)
			{
				continue;
			}
			foreach (AtlasFrame part in frames)
			{
				if (part.IsMirrored && !includeShadows)
				{
					continue;
				}
				scan.MinX = Math.Min(scan.MinX, part.OriginX);
				scan.MinY = Math.Min(scan.MinY, part.OriginY);
				scan.MaxX = Math.Max(scan.MaxX, part.OriginX + part.ScaledWidth - 1);
				scan.MaxY = Math.Max(scan.MaxY, part.OriginY + part.ScaledHeight - 1);
			}
		}
	}

	public void RemoveItem(RenderedItem item)
	{
		this.items.Remove(item);
	}

	public void RemoveItemById(long id)
	{
		// Removes every item with this id, while FindItemById returns only the first; AddItem does
		// not check ids, so several items can share one.
		this.items.RemoveAll((RenderedItem item) => item.Id == id);
	}

	public RenderedItem FindItemById(long id)
	{
		foreach (RenderedItem item in this.items)
		{
			if (item.Id == id)
			{
				return item;
			}
		}
		return null;
	}

	public void ClearItems()
	{
		this.items.Clear();
	}

	public void AddItem(RenderedItem item)
	{
		this.items.Add(item);
	}

	/// <summary>
	/// Looks up frames without a RenderedItem, using the same variant rule as GetBounds; frameIndex
	/// wraps over the sequence, e.g. index 7 on a 3-frame sequence picks element 1. Null when the
	/// atlas, frame set or sequence is missing.
	/// </summary>
	public List<AtlasFrame> GetFrames(string file, uint frameSet, ValueTuple<byte, byte, byte>? tint, int frameIndex, bool alternate = false, int fallbackVariant = -1, int extraIndex = 0)
	{
		TextureCache2 atlas = this.GetAtlas(file, alternate);
		if (atlas == null || !atlas.GetIndex().HasSprite(frameSet))
		{
			return null;
		}
		// For files "t" and "jm" variant 2 is preferred when it has a sequence; otherwise
		// FindFirstSprite chooses, and a negative answer means nothing to draw.
		int variant = ((file == "t" || file == "jm") && atlas.GetIndex().GetSpriteIds(frameSet, 2) != null) ? 2 : atlas.GetIndex().FindFirstSprite(frameSet);
		if (variant < 0)
		{
			return null;
		}
		uint[] sequence = atlas.GetIndex().GetSpriteIds(frameSet, variant);
		if (sequence == null || sequence.Length == 0)
		{
			return null;
		}
		uint frame = sequence[frameIndex % sequence.Length];
		return atlas.GetFrames(frameSet, frame, tint, fallbackVariant, extraIndex);
	}

	/// <summary>
	/// Union box of every frame in one sequence, relative to the sprite origin; non-mirrored parts
	/// are measured first, and mirrored ones only when no other part was found.
	/// </summary>
	public Rectangle GetBounds(string file, uint frameSet, bool alternate = false)
	{
		AtlasKey atlasKey = default(AtlasKey);
		atlasKey.FrameSet = frameSet;
		ValueTuple<string, uint, bool> key;
		key = new ValueTuple<string, uint, bool>(file, atlasKey.FrameSet, alternate);
		Rectangle result;
		// A cached Rectangle.Empty also covers a missing atlas, frame set or sequence, so those
		// are not looked up again until the cache is cleared.
		if (this.boundsCache.TryGetValue(key, out result))
		{
			return result;
		}
		Rectangle rectangle = Rectangle.Empty;
		atlasKey.Atlas = this.GetAtlas(file, alternate);
		if (atlasKey.Atlas != null && atlasKey.Atlas.GetIndex().HasSprite(atlasKey.FrameSet))
		{
			int variant = ((file == "t" || file == "jm") && atlasKey.Atlas.GetIndex().GetSpriteIds(atlasKey.FrameSet, 2) != null) ? 2 : atlasKey.Atlas.GetIndex().FindFirstSprite(atlasKey.FrameSet);
			BoundsScan scan = default(BoundsScan);
			scan.Sequence = ((variant < 0) ? null : atlasKey.Atlas.GetIndex().GetSpriteIds(atlasKey.FrameSet, variant));
			// Starting at the opposite extremes means MaxX < MinX after scanning tells that no
			// part was counted.
			scan.MinX = int.MaxValue;
			scan.MinY = int.MaxValue;
			scan.MaxX = int.MinValue;
			scan.MaxY = int.MinValue;
			if (scan.Sequence != null)
			{
				this.ScanBounds(false, ref atlasKey, ref scan);
				if (scan.MaxX < scan.MinX)
				{
					this.ScanBounds(true, ref atlasKey, ref scan);
				}
			}
			if (scan.MaxX >= scan.MinX)
			{
				// E.g. MinX -5 and MaxX 14 give X -5 and width 20.
				rectangle = new Rectangle(scan.MinX, scan.MinY, scan.MaxX - scan.MinX + 1, scan.MaxY - scan.MinY + 1);
			}
		}
		// The entry about to be stored becomes the first of the fresh cache.
		if (this.boundsCache.Count >= 256)
		{
			this.boundsCache.Clear();
		}
		this.boundsCache[key] = rectangle;
		return rectangle;
	}

	/// <summary>
	/// Draws the item's own Variant after UpdateVariant settles a move variant; with ColorOverride
	/// set, Tint, FallbackVariant and ExtraIndex are not passed on. Null when the variant has no
	/// sequence.
	/// </summary>
	public List<AtlasFrame> GetFramesFor(RenderedItem item, int frameIndex)
	{
		if (item.IsSelectable)
		{
			item.UpdateVariant();
		}
		uint[] sequence = item.Atlas.GetIndex().GetSpriteIds(item.FrameSet, item.Variant);
		if (sequence == null || sequence.Length == 0)
		{
			return null;
		}
		uint frame = sequence[frameIndex % sequence.Length];
		if (item.ColorOverride is not null)
		{
			return item.Atlas.GetFrames(item.FrameSet, frame, item.ColorOverride);
		}
		return item.Atlas.GetFrames(item.FrameSet, frame, item.Tint, item.FallbackVariant, item.ExtraIndex);
	}

	/// <summary>
	/// Odd columns sit 16 pixels lower than even ones: column 3 gives 16, column 4 gives 0.
	/// </summary>
	public static int GetVerticalOffset(int column)
	{
		if ((column & 1) == 0)
		{
			return 0;
		}
		return 16;
	}

	/// <summary>
	/// Only kind "t" is shifted, by -7 pixels; every other kind gets 0.
	/// </summary>
	public static int GetLabelOffset(string kind)
	{
		if (kind != "t")
		{
			return 0;
		}
		return -7;
	}

	public static int GetItemOffset(RenderedItem item)
	{
		if (item.NoOffset)
		{
			return 0;
		}
		return ItemRenderer.GetOffsetFor(item.GridX, item.Kind);
	}

	/// <summary>
	/// Kind "t" gets no column shift; every other kind gets the odd-column shift.
	/// </summary>
	public static int GetOffsetFor(int column, string kind)
	{
		if (kind != "t")
		{
			return ItemRenderer.GetVerticalOffset(column);
		}
		return 0;
	}

	/// <summary>
	/// E.g. GridY 2, an odd GridX, no NoOffset and a kind other than "t" give 64 + 16 + 0 = 80.
	/// </summary>
	public int GetTotalOffset(RenderedItem item)
	{
		return item.GridY * 32 + ItemRenderer.GetItemOffset(item) + ItemRenderer.GetLabelOffset(item.Kind);
	}

	/// <summary>
	/// Keeps the lowest-numbered variant for each distinct sequence, so variants with identical
	/// frames count once: 0:[1,2], 1:[1,2], 2:[3] gives variants 0 and 2.
	/// </summary>
	private static List<ValueTuple<int, uint[]>> GetDistinctVariants(TextureCache2 atlas, uint frameSet)
	{
		List<ValueTuple<int, uint[]>> list = new List<ValueTuple<int, uint[]>>();
		foreach (ValueTuple<int, uint[]> entry in ItemRenderer.GetVariants(atlas, frameSet))
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			bool duplicate = false;
			foreach (ValueTuple<int, uint[]> existing in list)
			{
				uint[] existingFrames = existing.Item2;
				if (ItemRenderer.SameFrames(frames, existingFrames))
				{
					duplicate = true;
					break;
				}
			}
			if (!duplicate)
			{
				list.Add(new ValueTuple<int, uint[]>(variant, frames));
			}
		}
		return list;
	}

	/// <summary>
	/// Finds the distinct sequence matching PreferredVariant's frames and returns the next one,
	/// wrapping: distinct variants 0, 2, 5 with preferred 5 give 0. Fewer than two distinct
	/// sequences return PreferredVariant; when it has no sequence the search starts at index 0, so
	/// the second distinct variant comes back.
	/// </summary>
	public int GetNextVariant(RenderedItem item)
	{
		List<ValueTuple<int, uint[]>> list = ItemRenderer.GetDistinctVariants(item.Atlas, item.FrameSet);
		if (list.Count < 2)
		{
			return item.PreferredVariant;
		}
		uint[] frames = item.Atlas.GetIndex().GetSpriteIds(item.FrameSet, item.PreferredVariant);
		int current = 0;
		if (frames != null)
		{
			for (int index = 0; index < list.Count; index++)
			{
				if (ItemRenderer.SameFrames(list[index].Item2, frames))
				{
					current = index;
					break;
				}
			}
		}
		return list[(current + 1) % list.Count].Item1;
	}

	public int CountVariants(RenderedItem item)
	{
		return ItemRenderer.GetDistinctVariants(item.Atlas, item.FrameSet).Count;
	}

	/// <summary>
	/// PreferredVariant takes the requested number even without a sequence; Variant changes only
	/// when ResolveVariant returns 0 or more, otherwise the old Variant stays.
	/// </summary>
	public void SetVariant(RenderedItem item, int variant)
	{
		item.PreferredVariant = variant;
		int resolved = ItemRenderer.ResolveVariant(item.Atlas, item.FrameSet, variant, item.Kind);
		if (resolved >= 0)
		{
			item.Variant = resolved;
		}
	}

	/// <summary>
	/// Falls back in order: the requested variant, variant 2 for kind "t", the lowest variant with
	/// a sequence, then FindFirstSprite's answer, which may be negative.
	/// </summary>
	private static int ResolveVariant(TextureCache2 atlas, uint frameSet, int variant, string kind)
	{
		VariantLookup lookup = default(VariantLookup);
		lookup.Atlas = atlas;
		lookup.FrameSet = frameSet;
		if (ItemRenderer.HasVariant(variant, ref lookup))
		{
			return variant;
		}
		if (kind == "t" && ItemRenderer.HasVariant(2, ref lookup))
		{
			return 2;
		}
		List<ValueTuple<int, uint[]>> list = ItemRenderer.GetVariants(lookup.Atlas, lookup.FrameSet);
		if (list.Count <= 0)
		{
			return lookup.Atlas.GetIndex().FindFirstSprite(lookup.FrameSet);
		}
		return list[0].Item1;
	}

	/// <summary>
	/// Compares lengths, then each element in order; neither array may be null.
	/// </summary>
	private static bool SameFrames(uint[] first, uint[] second)
	{
		if (first.Length != second.Length)
		{
			return false;
		}
		for (int index = 0; index < first.Length; index++)
		{
			if (first[index] != second[index])
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns the variant with the longest sequence, the lowest number on ties since only a
	/// strictly longer one replaces it, provided some other variant shows different frames; else
	/// -1. E.g. 0:[1], 1:[4,5,6] gives 1, while 0:[1], 1:[1] gives -1.
	/// </summary>
	private static int FindAlternateVariant(TextureCache2 atlas, uint frameSet)
	{
		List<ValueTuple<int, uint[]>> list = ItemRenderer.GetVariants(atlas, frameSet);
		if (list.Count < 2)
		{
			return -1;
		}
		int longestVariant = list[0].Item1;
		uint[] longestFrames = list[0].Item2;
		foreach (ValueTuple<int, uint[]> entry in list)
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			if (frames.Length > longestFrames.Length)
			{
				longestVariant = variant;
				longestFrames = frames;
			}
		}
		foreach (ValueTuple<int, uint[]> entry in list)
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			if (variant != longestVariant && !ItemRenderer.SameFrames(frames, longestFrames))
			{
				return longestVariant;
			}
		}
		return -1;
	}

	public int GetAlternateVariant(RenderedItem item)
	{
		return ItemRenderer.FindAlternateVariant(item.Atlas, item.FrameSet);
	}

	/// <summary>
	/// Works out the variant a rotate action and a toggle action would switch to, -1 meaning that
	/// action is unavailable; the flag is set when toggling from group 0 into another group or when
	/// toggling to a longer sequence.
	/// </summary>
	public ItemActions GetItemActions(RenderedItem item)
	{
		VariantState state = new VariantState();
		List<ValueTuple<int, uint[]>> list = ItemRenderer.GetVariants(item.Atlas, item.FrameSet);
		if (list.Count == 0)
		{
			return new ItemActions(-1, -1, false);
		}
		state.VariantFrames = new Dictionary<int, uint[]>(list.Count);
		foreach (ValueTuple<int, uint[]> entry in list)
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			state.VariantFrames[variant] = frames;
		}
		// Current is PreferredVariant if it has a sequence, else Variant if it has one, else the
		// lowest variant with a sequence.
		state.CurrentVariant = (state.VariantFrames.ContainsKey(item.PreferredVariant) ? item.PreferredVariant : (state.VariantFrames.ContainsKey(item.Variant) ? item.Variant : list[0].Item1));
		// Kind "t" only cycles distinct sequences as a rotate and never offers a toggle.
		if (item.Kind == "t")
		{
			int next = this.GetNextVariant(item);
			return new ItemActions((next != item.PreferredVariant) ? next : -1, -1, false);
		}
		if (ItemRenderer.HasDirectionalVariants(state.VariantFrames))
		{
			// E.g. variant 23 is group 2, suffix 3.
			int group = state.CurrentVariant / 10;
			VariantSuffix suffix = new VariantSuffix
			{
				Suffix = state.CurrentVariant % 10
			};
			// Candidates are the current group's variants in variantSuffixes order, skipping any
			// whose first frame equals that of an earlier candidate.
			List<int> rotations = new List<int>();
			foreach (int candidateSuffix in ItemRenderer.variantSuffixes)
			{
				int candidate = group * 10 + candidateSuffix;
				uint[] candidateFrames;
				if (state.VariantFrames.TryGetValue(candidate, out candidateFrames))
				{
					bool duplicate = false;
					foreach (int existing in rotations)
					{
						if (state.VariantFrames[existing][0] == candidateFrames[0])
						{
							duplicate = true;
							break;
						}
					}
					if (!duplicate)
					{
						rotations.Add(candidate);
					}
				}
			}
			int rotate = -1;
			// Rotate is the candidate after the one sharing the current first frame, wrapping:
			// candidates 10, 12, 14 with current 14 give 10. If none matches, FindIndex gives -1
			// and the first candidate is chosen.
			if (rotations.Count >= 2)
			{
				int index = rotations.FindIndex(new Predicate<int>(state.HasSameFirstFrame));
				rotate = rotations[(index + 1) % rotations.Count];
				// Landing on the current variant number would change nothing, so no rotate is
				// offered.
				if (rotate == state.CurrentVariant)
				{
					rotate = -1;
				}
			}
			// From group 0 the toggle goes to the first of groups 1 to 4 holding a differing
			// sequence, same suffix tried first, and sets the flag; from any other group it goes
			// back to group 0 with the flag cleared.
			if (group == 0)
			{
				for (int otherGroup = 1; otherGroup <= 4; otherGroup++)
				{
					int toggle = state.FindNextVariant(otherGroup, ref suffix);
					if (toggle >= 0)
					{
						return new ItemActions(rotate, toggle, true);
					}
				}
				return new ItemActions(rotate, -1, false);
			}
			return new ItemActions(rotate, state.FindNextVariant(0, ref suffix), false);
		}
		// Without directional groups, three or more distinct sequences are cycled as a rotate, as
		// for kind "t".
		if (this.CountVariants(item) >= 3)
		{
			int next = this.GetNextVariant(item);
			return new ItemActions((next != item.PreferredVariant) ? next : -1, -1, false);
		}
		// Otherwise the choice is between the longest sequence and one other.
		int alternate = ItemRenderer.FindAlternateVariant(item.Atlas, item.FrameSet);
		if (alternate < 0)
		{
			return new ItemActions(-1, -1, false);
		}
		uint[] currentFrames;
		uint[] alternateFrames;
		// When the current frames already equal the longest sequence, the target becomes the
		// shortest different sequence; -1 there falls back to variant 0.
		int target = (state.VariantFrames.TryGetValue(state.CurrentVariant, out currentFrames) && state.VariantFrames.TryGetValue(alternate, out alternateFrames) && ItemRenderer.SameFrames(currentFrames, alternateFrames)) ? this.FindSmallestOtherVariant(item, alternate) : alternate;
		if (target < 0)
		{
			target = 0;
		}
		if (target == state.CurrentVariant)
		{
			return new ItemActions(-1, -1, false);
		}
		uint[] targetFrames;
		uint[] activeFrames;
		state.VariantFrames.TryGetValue(target, out targetFrames);
		state.VariantFrames.TryGetValue(state.CurrentVariant, out activeFrames);
		// Two single-frame sequences are offered as a rotate rather than a toggle.
		if (targetFrames != null && activeFrames != null && targetFrames.Length == 1 && activeFrames.Length == 1)
		{
			return new ItemActions(target, -1, false);
		}
		// Otherwise a toggle, flagged only when the target sequence is longer than the current
		// one.
		return new ItemActions(-1, target, targetFrames != null && activeFrames != null && targetFrames.Length > activeFrames.Length);
	}

	/// <summary>
	/// Yields the given suffix first, then the rest of variantSuffixes without repeating it: 3
	/// yields 3, 0, 1, 2, 4, 6, 7, 8, 9.
	/// </summary>
	private static IEnumerable<int> EnumerateSuffixes(int firstSuffix)
	{
		yield return firstSuffix;
		foreach (int suffix in ItemRenderer.variantSuffixes)
		{
			if (suffix != firstSuffix)
			{
				yield return suffix;
			}
		}
	}

	/// <summary>
	/// True when some variant 10 or above differs from variant 0 (or 0 is missing) and from the
	/// variant named by its last digit (or that is missing); e.g. 13 does not count if its frames
	/// equal those of 0 or of 3.
	/// </summary>
	private static bool HasDirectionalVariants(Dictionary<int, uint[]> variantFrames)
	{
		uint[] baseFrames;
		variantFrames.TryGetValue(0, out baseFrames);
		foreach (KeyValuePair<int, uint[]> keyValuePair in variantFrames)
		{
			int key;
			uint[] value;
			keyValuePair.Deconstruct(out key, out value);
			int variant = key;
			uint[] frames = value;
			if (variant >= 10)
			{
				if (baseFrames == null || !ItemRenderer.SameFrames(frames, baseFrames))
				{
					uint[] suffixFrames;
					if (!variantFrames.TryGetValue(variant % 10, out suffixFrames) || !ItemRenderer.SameFrames(frames, suffixFrames))
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Shortest sequence that is neither excludedVariant nor identical to its frames, lowest number
	/// on ties since only a strictly shorter one replaces it; -1 when none qualify.
	/// </summary>
	public int FindSmallestOtherVariant(RenderedItem item, int excludedVariant)
	{
		List<ValueTuple<int, uint[]>> list = ItemRenderer.GetVariants(item.Atlas, item.FrameSet);
		uint[] excludedFrames = null;
		foreach (ValueTuple<int, uint[]> entry in list)
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			if (variant == excludedVariant)
			{
				excludedFrames = frames;
				break;
			}
		}
		int result = -1;
		int smallest = int.MaxValue;
		foreach (ValueTuple<int, uint[]> entry in list)
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			if (variant != excludedVariant && (excludedFrames == null || !ItemRenderer.SameFrames(frames, excludedFrames)) && frames.Length < smallest)
			{
				result = variant;
				smallest = frames.Length;
			}
		}
		return result;
	}

	/// <summary>
	/// Maps a missing atlas or frame set, no alternate (-1) and variant 0 alike to 0.
	/// </summary>
	public int GetAlternateIndex(string file, uint frameSet, bool alternate)
	{
		TextureCache2 atlas = this.GetAtlas(file, alternate);
		if (atlas == null || !atlas.GetIndex().HasSprite(frameSet))
		{
			return 0;
		}
		int variant = ItemRenderer.FindAlternateVariant(atlas, frameSet);
		if (variant <= 0)
		{
			return 0;
		}
		return variant;
	}

	/// <summary>
	/// Finds the shortest sequence other than the alternate's, as FindSmallestOtherVariant does but
	/// for a file rather than an item; every case with no result returns 0.
	/// </summary>
	public int GetSecondAlternateIndex(string file, uint frameSet, bool alternate)
	{
		TextureCache2 atlas = this.GetAtlas(file, alternate);
		if (atlas == null || !atlas.GetIndex().HasSprite(frameSet))
		{
			return 0;
		}
		int alternateVariant = ItemRenderer.FindAlternateVariant(atlas, frameSet);
		if (alternateVariant <= 0)
		{
			return 0;
		}
		List<ValueTuple<int, uint[]>> list = ItemRenderer.GetVariants(atlas, frameSet);
		uint[] alternateFrames = null;
		foreach (ValueTuple<int, uint[]> entry in list)
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			if (variant == alternateVariant)
			{
				alternateFrames = frames;
				break;
			}
		}
		int result = -1;
		int smallest = int.MaxValue;
		foreach (ValueTuple<int, uint[]> entry in list)
		{
			int variant = entry.Item1;
			uint[] frames = entry.Item2;
			if (variant != alternateVariant && (alternateFrames == null || !ItemRenderer.SameFrames(frames, alternateFrames)) && frames.Length < smallest)
			{
				result = variant;
				smallest = frames.Length;
			}
		}
		if (result >= 0)
		{
			return result;
		}
		return 0;
	}

	/// <summary>
	/// Box of one frame's parts placed at grid * 32 plus the column and kind offsets; right and
	/// bottom are exclusive, unlike GetBounds. E.g. GridX 2, GridY 1 with a part at (-10,-20) sized
	/// 20x30 gives (54, 12, 20, 30).
	/// </summary>
	public Rectangle? GetFrameBounds(RenderedItem item, int frameIndex)
	{
		List<AtlasFrame> list = this.GetFramesFor(item, frameIndex);
		if (list == null || list.Count == 0)
		{
			return null;
		}
		int baseX = item.GridX * 32;
		int baseY = item.GridY * 32 + ItemRenderer.GetItemOffset(item) + ItemRenderer.GetLabelOffset(item.Kind);
		int minX = int.MaxValue;
		int minY = int.MaxValue;
		int maxX = int.MinValue;
		int maxY = int.MinValue;
		foreach (AtlasFrame frame in list)
		{
			int left = baseX + frame.OriginX;
			int top = baseY + frame.OriginY;
			int right = left + frame.ScaledWidth;
			int bottom = top + frame.ScaledHeight;
			if (left < minX)
			{
				minX = left;
			}
			if (top < minY)
			{
				minY = top;
			}
			if (right > maxX)
			{
				maxX = right;
			}
			if (bottom > maxY)
			{
				maxY = bottom;
			}
		}
		return new Rectangle?(new Rectangle(minX, minY, maxX - minX, maxY - minY));
	}

	public Rectangle GetDisplayBounds(RenderedItem item, int frameIndex)
	{
		List<AtlasFrame> list = this.GetFramesFor(item, frameIndex);
		// Only the height of the last part of the frame is used; the width is fixed by
		// ComputeBounds.
		int height = ((list != null && list.Count > 0) ? list[list.Count - 1].ScaledHeight : 0);
		return ItemRenderer.ComputeBounds(item.GridX, item.GridY, item.Kind, height, item.NoOffset);
	}

	/// <summary>
	/// A 44-pixel box centred on gridX * 32, reaching height/2 + 16 above and 16 below the offset
	/// row: gridX 1, gridY 0, a kind other than "t", height 40 give top 16 and (10, -20, 44, 52).
	/// </summary>
	public static Rectangle ComputeBounds(int gridX, int gridY, string kind, int height, bool noOffset = false)
	{
		int top = gridY * 32 + (noOffset ? 0 : ItemRenderer.GetOffsetFor(gridX, kind)) + ItemRenderer.GetLabelOffset(kind);
		return new Rectangle(gridX * 32 - 22, top - height / 2 - 16, 44, height / 2 + 32);
	}

	/// <summary>
	/// Walks newest first, leaving kind "e" items with frame set 52 to HitTestSpecialItem and
	/// skipping items IsActionable accepts. An interactive item strictly inside its box returns at
	/// once; otherwise the first interactive item within tolerance wins, then the first other item
	/// inside, then the first other item only within tolerance.
	/// </summary>
	public RenderedItem HitTest(float x, float y, int frameIndex, float tolerance = 0f)
	{
		RenderedItem result = null;
		RenderedItem result2 = null;
		RenderedItem result3 = null;
		for (int index = this.items.Count - 1; index >= 0; index--)
		{
			RenderedItem item = this.items[index];
			if (!(item.Kind == "e") || item.FrameSet != 52U)
			{
				if (!this.IsActionable(item))
				{
					Rectangle rectangle = this.GetDisplayBounds(item, frameIndex);
					if (x >= (float)rectangle.X - tolerance && x <= (float)rectangle.Right + tolerance && y >= (float)rectangle.Y - tolerance && y <= (float)rectangle.Bottom + tolerance)
					{
						// Inside ignores tolerance; points on an edge still count.
						bool inside = x >= (float)rectangle.X && x <= (float)rectangle.Right && y >= (float)rectangle.Y && y <= (float)rectangle.Bottom;
						// A positive Id, being pinned or being selectable makes an item
						// interactive.
						bool interactive = item.Id > 0L || item.IsPinned || item.IsSelectable;
						if (interactive && inside)
						{
							return item;
						}
						if (interactive)
						{
							if (result == null)
							{
								result = item;
							}
						}
						else if (inside)
						{
							if (result2 == null)
							{
								result2 = item;
							}
						}
						else if (result3 == null)
						{
							result3 = item;
						}
					}
				}
			}
		}
		return result ?? result2 ?? result3;
	}

	/// <summary>
	/// Tests only kind "e" items with frame set 52, newest first, against their exact frame box
	/// from GetFrameBounds widened by tolerance.
	/// </summary>
	public RenderedItem HitTestSpecialItem(float x, float y, int frameIndex, float tolerance = 0f)
	{
		for (int index = this.items.Count - 1; index >= 0; index--)
		{
			RenderedItem item = this.items[index];
			if (!(item.Kind != "e") && item.FrameSet == 52U)
			{
				Rectangle? bounds = this.GetFrameBounds(item, frameIndex);
				if (bounds != null)
				{
					Rectangle rectangle = bounds.GetValueOrDefault();
					if (x >= (float)rectangle.X - tolerance && x <= (float)rectangle.Right + tolerance && y >= (float)rectangle.Y - tolerance && y <= (float)rectangle.Bottom + tolerance)
					{
						return item;
					}
				}
			}
		}
		return null;
	}

	public sealed partial class RenderedItem
	{
		public long Id;

		public TextureCache2 Atlas;

		public uint FrameSet;

		/// <summary>
		/// The variant drawn; MoveTo may set a temporary move variant 11 to 19 that UpdateVariant
		/// later replaces.
		/// </summary>
		public int Variant;

		public PaletteState ColorOverride;

		public int GridX;

		public int GridY;

		public ValueTuple<byte, byte, byte>? Tint;

		public int ExtraIndex;

		public string Kind = "";

		public bool IsHidden;

		public string Tooltip = "";

		public bool IsPinned;

		/// <summary>
		/// Drops only the odd-column shift; the kind shift from GetLabelOffset still applies.
		/// </summary>
		public bool NoOffset;

		public bool IsLocked;

		public bool IsSelectable;

		public bool IsDisabled;

		/// <summary>
		/// Set by SetVariant; UpdateVariant falls back to it and GetItemActions starts from it.
		/// </summary>
		public int PreferredVariant;

		public int FallbackVariant = -1;

		public int Layer;

		/// <summary>
		/// Pixel targets are grid * 32; with the start values and moveStartTicks they drive
		/// GetAnimatedPosition.
		/// </summary>
		private float targetX;

		private float targetY;

		private float startX;

		private float startY;

		/// <summary>
		/// Environment.TickCount64 when the move began; 0 means no move is running.
		/// </summary>
		private long moveStartTicks;

		public const int AnimDurationMs = 360;

		/// <summary>
		/// Added to AnimDurationMs, so a move variant settles 610 ms after its move starts.
		/// </summary>
		private const int RotationHoldMs = 250;

		private long rotationTicks;

		/// <summary>
		/// Exactly the range of move variants MoveTo can pick.
		/// </summary>
		public bool IsRotating
		{
			get
			{
				return this.Variant >= 11 && this.Variant <= 19;
			}
		}

		public void MoveTo(int gridX, int gridY, bool instant)
		{
			float x = gridX * 32f;
			float y = gridY * 32f;
			// An instant call, or the first call on a fresh item (no move and target still at
			// 0,0), jumps straight there; otherwise the move starts from the current animated
			// position, so a move begun mid-animation carries on smoothly.
			if (instant || (this.moveStartTicks == 0L && this.targetX == 0f && this.targetY == 0f))
			{
				this.targetX = x;
				this.targetY = y;
				this.moveStartTicks = 0L;
			}
			else
			{
				ValueTuple<float, float> position = this.GetAnimatedPosition();
				this.startX = position.Item1;
				this.startY = position.Item2;
				this.targetX = x;
				this.targetY = y;
				this.moveStartTicks = Environment.TickCount64;
				// Steps are measured against the old GridX/GridY, which is why those are only
				// updated at the end.
				int stepX = Math.Sign(gridX - this.GridX);
				int stepY = Math.Sign(gridY - this.GridY);
				if ((stepX != 0 || stepY != 0) && this.Variant < 20)
				{
					// 15 plus the horizontal step, minus 3 moving down and plus 3 moving up: right
					// and down give 13, left and up give 17. Only applied when Variant is below 20
					// and the atlas has that sequence.
					int walkVariant = 15 + stepX + (stepY > 0 ? -3 : (stepY < 0 ? 3 : 0));
					if (this.Atlas.GetIndex().GetSpriteIds(this.FrameSet, walkVariant) != null)
					{
						this.Variant = walkVariant;
						// Starts the hold timer that UpdateVariant measures from.
						this.rotationTicks = this.moveStartTicks;
					}
				}
			}
			this.GridX = gridX;
			this.GridY = gridY;
		}

		/// <summary>
		/// After 610 ms a move variant settles to itself minus 10 (13 becomes 3) if that has a
		/// sequence, else PreferredVariant if it has one, else FindFirstSprite's choice.
		/// </summary>
		public void UpdateVariant()
		{
			if (!this.IsRotating || Environment.TickCount64 - this.rotationTicks < AnimDurationMs + RotationHoldMs)
			{
				return;
			}
			int settled = this.Variant - 10;
			this.Variant = (this.Atlas.GetIndex().GetSpriteIds(this.FrameSet, settled) != null) ? settled : ((this.Atlas.GetIndex().GetSpriteIds(this.FrameSet, this.PreferredVariant) != null) ? this.PreferredVariant : this.Atlas.GetIndex().FindFirstSprite(this.FrameSet));
		}

		public bool IsAnimating
		{
			get
			{
				// Time-based only; it turns false after 360 ms even if GetAnimatedPosition has not
				// yet cleared moveStartTicks.
				return this.moveStartTicks != 0L && Environment.TickCount64 - this.moveStartTicks < AnimDurationMs;
			}
		}

		public ValueTuple<float, float> GetAnimatedPosition()
		{
			if (this.moveStartTicks == 0L)
			{
				return new ValueTuple<float, float>(this.targetX, this.targetY);
			}
			// Linear: 180 ms into a move from x 0 to x 64 gives progress 0.5 and x 32.
			float progress = (Environment.TickCount64 - this.moveStartTicks) / (float)AnimDurationMs;
			if (progress >= 1f)
			{
				// Reading the finished position is what clears the move state.
				this.moveStartTicks = 0L;
				return new ValueTuple<float, float>(this.targetX, this.targetY);
			}
			return new ValueTuple<float, float>(this.startX + (this.targetX - this.startX) * progress, this.startY + (this.targetY - this.startY) * progress);
		}
	}

	/// <summary>
	/// Result of GetItemActions; -1 in rotate or toggle marks that action as unavailable.
	/// </summary>
	public readonly record struct ItemActions(int rotate, int toggle, bool on)
	{
		public int Rotate() => rotate;

		public int Toggle() => toggle;

		public bool On() => on;
	}

	/// <summary>
	/// Variant-to-sequence map and the current variant, shared by GetItemActions with the FindIndex
	/// predicate and the toggle search.
	/// </summary>
	private sealed class VariantState
	{
		public Dictionary<int, uint[]> VariantFrames;

		public int CurrentVariant;

		internal bool HasSameFirstFrame(int variant)
		{
			// Compares first frames only, matching how rotation candidates are deduplicated.
			return this.VariantFrames[variant][0] == this.VariantFrames[this.CurrentVariant][0];
		}

		/// <summary>
		/// First variant in the given group, current suffix tried first, whose sequence differs
		/// from the current one; -1 if none.
		/// </summary>
		internal int FindNextVariant(int group, ref VariantSuffix suffix)
		{
			foreach (int candidateSuffix in ItemRenderer.EnumerateSuffixes(suffix.Suffix))
			{
				uint[] frames;
				if (this.VariantFrames.TryGetValue(group * 10 + candidateSuffix, out frames) && !ItemRenderer.SameFrames(frames, this.VariantFrames[this.CurrentVariant]))
				{
					return group * 10 + candidateSuffix;
				}
			}
			return -1;
		}
	}

	/// <summary>
	/// Running extents passed by ref, so a second ScanBounds call widens the same values.
	/// </summary>
	private struct BoundsScan
	{
		public uint[] Sequence;

		public int MinX;

		public int MaxX;

		public int MinY;

		public int MaxY;
	}

	private struct AtlasKey
	{
		public TextureCache2 Atlas;

		public uint FrameSet;
	}

	private struct VariantLookup
	{
		public TextureCache2 Atlas;

		public uint FrameSet;
	}

	private struct VariantSuffix
	{
		public int Suffix;
	}
}
