/*
 * Holds tiles by id, either added directly or decoded on first request from the encoded buffer and
 * offset table given to Initialize. Decoded tiles are kept. Once as many tiles are held as there
 * are offsets, the encoded data and offsets are dropped and lookups use the held tiles only. A
 * lock guards the tile dictionary and decoding.
 */
using System.Collections.Generic;

namespace MapData;

public sealed class TileSheet
{
	public int GetScale()
	{
		return scale;
	}

	private void AssignScale(int value)
	{
		scale = value;
	}

	/// <summary>
	/// Uses bits 16 to 23 of the id as the scale when bits 8 to 15 equal 72, accepting only 1 to 8.
	/// Any other id gives 1. Example: (3 &lt;&lt; 16) | (72 &lt;&lt; 8) gives 3, and (9 &lt;&lt;
	/// 16) | (72 &lt;&lt; 8) gives 1.
	/// </summary>
	public static int ParseScale(uint id)
	{
		if ((id >> 8 & 0xFF) != 72)
		{
			return 1;
		}
		int value = (int)(id >> 16) & 0xFF;
		if (value < 1 || value > 8)
		{
			return 1;
		}
		return value;
	}

	/// <summary>
	/// Values below 1 become 1. Unlike ParseScale, there is no upper limit here.
	/// </summary>
	public void SetScale(int value)
	{
		AssignScale((value >= 1) ? value : 1);
	}

	/// <summary>
	/// Non-null while tiles may still need decoding. It is volatile so that reads outside the lock
	/// see the latest assignment.
	/// </summary>
	private volatile byte[] encodedData;

	private uint[] tileOffsets;

	private uint imageFormat;

	private int scale = 1;

	private readonly Dictionary<uint, TileImage> tiles = new Dictionary<uint, TileImage>();

	private string sheetName = "";

	private readonly object sync = new object();

	public void Initialize(byte[] data, uint[] offsets, uint format, string name)
	{
		encodedData = data;
		tileOffsets = offsets;
		imageFormat = format;
		sheetName = name;
	}

	public void AddTile(uint id, TileImage tile)
	{
		lock (sync)
		{
			tiles.TryAdd(id, tile);
		}
	}

	/// <summary>
	/// Without encoded data the dictionary is read directly. Otherwise, under the lock, a held tile
	/// is returned or the tile is decoded from its offset and stored, and an id at or past the
	/// offset count gives null. encodedData is read again inside the lock because another call may
	/// have dropped it in the meantime.
	/// </summary>
	public TileImage GetTile(uint id)
	{
		if (encodedData == null)
		{
			if (tiles.TryGetValue(id, out var value))
			{
				return value;
			}
			return null;
		}
		lock (sync)
		{
			if (tiles.TryGetValue(id, out var tile))
			{
				return tile;
			}
			byte[] data = encodedData;
			if (data == null)
			{
				return tiles.TryGetValue(id, out tile) ? tile : null;
			}
			uint[] offsets = tileOffsets;
			if (offsets == null || id >= offsets.Length)
			{
				return null;
			}
			tile = TileCache.DecodeImage(data, offsets, (int)id, imageFormat, sheetName);
			tiles[id] = tile;
			// The count includes tiles added through AddTile, not only decoded ones.
			if (tiles.Count >= offsets.Length)
			{
				encodedData = null;
				tileOffsets = null;
			}
			return tile;
		}
	}

	/// <summary>
	/// While encoded data is held, this is the offset count, not the number decoded so far.
	/// </summary>
	public int CountTiles()
	{
		uint[] offsets = tileOffsets;
		if (encodedData != null && offsets != null)
		{
			return offsets.Length;
		}
		return tiles.Count;
	}

	public bool HasTile(uint id)
	{
		uint[] offsets = tileOffsets;
		if (encodedData != null && offsets != null && id < offsets.Length)
		{
			return true;
		}
		return tiles.ContainsKey(id);
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public long ByteSize()
	{
		long total = encodedData?.Length ?? 0;
		lock (sync)
		{
			foreach (TileImage value in tiles.Values)
			{
				total += value?.ByteSize() ?? 0;
			}
			return total;
		}
	}

	public void ReleasePremultiplied()
	{
		lock (sync)
		{
			foreach (TileImage value in tiles.Values)
			{
				value?.ClearPremultiplied();
			}
		}
	}

	/// <summary>
	/// Also releases each held tile, so TileImage references obtained earlier lose their pixels and
	/// report invalid.
	/// </summary>
	public void Clear()
	{
		lock (sync)
		{
			encodedData = null;
			tileOffsets = null;
			foreach (TileImage value in tiles.Values)
			{
				value?.Release();
			}
			tiles.Clear();
		}
	}
}
