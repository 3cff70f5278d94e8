/*
 * Stores descriptors and IdIndex lists per uint key and answers lookups over them. Several lookups
 * derive a result from the stored descriptors, often from the Layout string of the first
 * descriptor for a key, and memoize it per key in concurrent caches. The caches fill on first
 * query and only ClearAll empties them. AddDescriptor leaves them alone, so a cached result stays
 * as first computed even if more descriptors are later added for that key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MapData;

public sealed class DescriptorRegistry
{
	/// <summary>
	/// Descriptors per key in insertion order. GetDescriptor's index refers to this order, and
	/// duplicates are kept.
	/// </summary>
	public Dictionary<uint, List<Descriptor>> DescriptorsByKey = new Dictionary<uint, List<Descriptor>>();

	private readonly Dictionary<uint, List<IdIndex>> indexes = new Dictionary<uint, List<IdIndex>>();

	private readonly Dictionary<uint, List<IdIndex>> secondaryIndexes = new Dictionary<uint, List<IdIndex>>();

	/// <summary>
	/// Key, then Id, to the list built by GetDescriptorsById. The same list instance is handed to
	/// every later caller.
	/// </summary>
	private readonly ConcurrentDictionary<uint, ConcurrentDictionary<uint, List<Descriptor>>> byIdCache = new ConcurrentDictionary<uint, ConcurrentDictionary<uint, List<Descriptor>>>();

	/// <summary>
	/// Key, then slot, to the index parsed by FindLayoutIndex. An empty inner map is cached when
	/// nothing parsed, so that key is not parsed again.
	/// </summary>
	private readonly ConcurrentDictionary<uint, ConcurrentDictionary<uint, int>> layoutIndexCache = new ConcurrentDictionary<uint, ConcurrentDictionary<uint, int>>();

	/// <summary>
	/// Smallest Id among Kind 4 descriptors per key, or 0 when there is none.
	/// </summary>
	private readonly ConcurrentDictionary<uint, uint> baseIdCache = new ConcurrentDictionary<uint, uint>();

	/// <summary>
	/// Columns and rows per key from GetGridSize. (0, 0) is cached when the layout does not
	/// validate.
	/// </summary>
	private readonly ConcurrentDictionary<uint, (int, int)> gridSizeCache = new ConcurrentDictionary<uint, (int, int)>();

	/// <summary>
	/// The first descriptor for a key creates that key's list.
	/// </summary>
	public void AddDescriptor(uint key, Descriptor descriptor)
	{
		if (!DescriptorsByKey.TryGetValue(key, out var value))
		{
			value = new List<Descriptor>();
			DescriptorsByKey[key] = value;
		}
		value.Add(descriptor);
	}

	public void AddIndex(uint key, IdIndex index)
	{
		if (!indexes.TryGetValue(key, out var value))
		{
			value = new List<IdIndex>();
			indexes[key] = value;
		}
		value.Add(index);
	}

	public void AddSecondaryIndex(uint key, IdIndex index)
	{
		if (!secondaryIndexes.TryGetValue(key, out var value))
		{
			value = new List<IdIndex>();
			secondaryIndexes[key] = value;
		}
		value.Add(index);
	}

	/// <summary>
	/// The caches are cleared along with the data so that later lookups do not return results
	/// computed from the old descriptors.
	/// </summary>
	public void ClearAll()
	{
		DescriptorsByKey.Clear();
		indexes.Clear();
		secondaryIndexes.Clear();
		byIdCache.Clear();
		layoutIndexCache.Clear();
		baseIdCache.Clear();
		gridSizeCache.Clear();
	}

	/// <summary>
	/// Returns a snapshot of the keys, so later adds do not change the returned list.
	/// </summary>
	public List<uint> GetKeys()
	{
		return DescriptorsByKey.Keys.ToList();
	}

	/// <summary>
	/// Returns null rather than throwing for an unknown key or an index outside 0..Count-1.
	/// </summary>
	public Descriptor GetDescriptor(uint key, int index)
	{
		Dictionary<uint, List<Descriptor>> dictionary = DescriptorsByKey;
		if (dictionary != null && dictionary.TryGetValue(key, out var value) && index >= 0 && index < value.Count)
		{
			return value[index];
		}
		return null;
	}

	/// <summary>
	/// Returns the stored list itself, so changes to it change the registry. CopyDescriptors
	/// returns a new list holding the same descriptor objects.
	/// </summary>
	public List<Descriptor> GetDescriptors(uint key)
	{
		if (!DescriptorsByKey.TryGetValue(key, out var value))
		{
			return null;
		}
		return value;
	}

	public List<Descriptor> CopyDescriptors(uint key)
	{
		if (!DescriptorsByKey.TryGetValue(key, out var value))
		{
			return null;
		}
		return new List<Descriptor>(value);
	}

	/// <summary>
	/// Returns null for an unknown key but an empty list when no descriptor has that frame. The
	/// uint/int comparison is done as long, so a negative frame never matches.
	/// </summary>
	public List<Descriptor> FilterDescriptors(uint key, int frame)
	{
		if (!DescriptorsByKey.TryGetValue(key, out var value))
		{
			return null;
		}
		List<Descriptor> list = new List<Descriptor>();
		foreach (Descriptor item in value)
		{
			if (item.Frame == frame)
			{
				list.Add(item);
			}
		}
		return list;
	}

	public List<IdIndex> GetIndexes(uint key)
	{
		if (!indexes.TryGetValue(key, out var value))
		{
			return null;
		}
		return value;
	}

	public List<IdIndex> GetSecondaryIndexes(uint key)
	{
		if (!secondaryIndexes.TryGetValue(key, out var value))
		{
			return null;
		}
		return value;
	}

	public IdIndex GetIndexAt(uint key, int index)
	{
		if (indexes.TryGetValue(key, out var value) && index >= 0 && index < value.Count)
		{
			return value[index];
		}
		return null;
	}

	/// <summary>
	/// Returns -1 for an unknown key, to tell it apart from a count.
	/// </summary>
	public int CountDescriptors(uint key)
	{
		if (!DescriptorsByKey.TryGetValue(key, out var value))
		{
			return -1;
		}
		return value.Count;
	}

	public bool HasDescriptor(uint key)
	{
		return DescriptorsByKey.ContainsKey(key);
	}

	/// <summary>
	/// On the first call for a key, takes the first descriptor's Layout and reads the text after
	/// its sixth space. That text is split on ';', and entry n maps slot n to its second comma
	/// field when the first field is 1 and the second is non-negative. Example: 'a b c d e f
	/// 1,4;0,2;1,7' gives slot 0 → 4, slot 1 → -1 and slot 2 → 7. Empty entries are removed before
	/// numbering, so ';;' does not advance the slot.
	/// </summary>
	public int FindLayoutIndex(uint key, uint slot)
	{
		// A cached map for the key is final: a slot missing from it returns -1 without parsing
		// again.
		if (layoutIndexCache.TryGetValue(key, out var value))
		{
			if (value.TryGetValue(slot, out var cachedIndex))
			{
				return cachedIndex;
			}
			return -1;
		}
		ConcurrentDictionary<uint, int> concurrentDictionary = new ConcurrentDictionary<uint, int>();
		if (DescriptorsByKey.TryGetValue(key, out var descriptors) && descriptors.Count > 0)
		{
			string text = descriptors[0].Layout;
			if (!string.IsNullOrEmpty(text))
			{
				try
				{
					int spaces = 0;
					int i = 0;
					for (; spaces < 6 && i < text.Length; i++)
					{
						if (text[i] == ' ')
						{
							spaces++;
						}
					}
					// With fewer than six spaces, or nothing after the sixth, the map stays empty
					// and every slot gives -1.
					if (i < text.Length)
					{
						string[] entries = text.Substring(i).Split(';', StringSplitOptions.RemoveEmptyEntries);
						for (uint entryIndex = 0u; entryIndex < entries.Length; entryIndex++)
						{
							string[] parts = entries[entryIndex].Split(',');
							if (parts.Length >= 2 && int.TryParse(parts[0], out var flag) && int.TryParse(parts[1], out var index) && flag == 1 && index >= 0)
							{
								concurrentDictionary[entryIndex] = index;
							}
						}
					}
				}
				catch
				{
				}
			}
		}
		// The map is stored even when empty, so later calls skip parsing.
		layoutIndexCache[key] = concurrentDictionary;
		if (!concurrentDictionary.TryGetValue(slot, out var layoutIndex))
		{
			return -1;
		}
		return layoutIndex;
	}

	/// <summary>
	/// Scans the key's descriptors for a matching Id and caches the list per key and Id, empty
	/// lists included. An unknown key returns null and is not cached. Later calls return the same
	/// list instance, so changing it changes the cached answer.
	/// </summary>
	public List<Descriptor> GetDescriptorsById(uint key, uint id)
	{
		if (byIdCache.TryGetValue(key, out var value) && value.TryGetValue(id, out var cached))
		{
			return cached;
		}
		if (!DescriptorsByKey.TryGetValue(key, out var descriptors))
		{
			return null;
		}
		List<Descriptor> list = new List<Descriptor>();
		for (int i = 0; i < descriptors.Count; i++)
		{
			if (descriptors[i].Id == id)
			{
				list.Add(descriptors[i]);
			}
		}
		byIdCache.GetOrAdd(key, (uint k) => new ConcurrentDictionary<uint, List<Descriptor>>())[id] = list;
		return list;
	}

	/// <summary>
	/// Reads columns and rows from the first two space-separated fields of the first descriptor's
	/// Layout. It accepts them only if columns &gt; 1, rows &gt; 0 and columns * rows equals the
	/// largest Id plus one. Example: '4 3 …' with a largest Id of 11 gives (4, 3), while a largest
	/// Id of 10 gives (0, 0). Every outcome is cached per key.
	/// </summary>
	public (int, int) GetGridSize(uint key)
	{
		if (gridSizeCache.TryGetValue(key, out var value))
		{
			return value;
		}
		(int, int) result = (0, 0);
		try
		{
			Dictionary<uint, List<Descriptor>> dictionary = DescriptorsByKey;
			if (dictionary != null && dictionary.TryGetValue(key, out var descriptors) && descriptors.Count > 0)
			{
				string text = descriptors[0].Layout;
				if (!string.IsNullOrEmpty(text))
				{
					string[] parts = text.Split(' ');
					if (parts.Length >= 2 && int.TryParse(parts[0], out var columns) && int.TryParse(parts[1], out var rows) && columns > 1 && rows > 0)
					{
						uint maxId = 0u;
						foreach (Descriptor item in descriptors)
						{
							if (item.Id > maxId)
							{
								maxId = item.Id;
							}
						}
						// Widening to long keeps a large product, or maxId uint.MaxValue plus one,
						// from overflowing and comparing wrongly.
						if ((long)columns * (long)rows == ((long)maxId + 1L))
						{
							result = (columns, rows);
						}
					}
				}
			}
		}
		catch
		{
		}
		gridSizeCache[key] = result;
		return result;
	}

	/// <summary>
	/// Scans for the smallest Id among descriptors with Kind 4 and caches it per key. An unknown
	/// key or no such descriptor gives 0.
	/// </summary>
	public uint GetBaseId(uint key)
	{
		if (baseIdCache.TryGetValue(key, out var value))
		{
			return value;
		}
		uint baseId = 0u;
		if (DescriptorsByKey.TryGetValue(key, out var descriptors))
		{
			uint minId = uint.MaxValue;
			foreach (Descriptor item in descriptors)
			{
				if (item.Kind == 4 && item.Id < minId)
				{
					minId = item.Id;
				}
			}
			if (minId != uint.MaxValue)
			{
				baseId = minId;
			}
		}
		baseIdCache[key] = baseId;
		return baseId;
	}
}
