using System.Collections.Generic;

namespace MapData;

/// <summary>
/// The level's object records, one at most per cell, kept in row-major cell order.
/// </summary>
public sealed class CellRecords
{
	private readonly int width;

	private readonly SortedDictionary<int, SegmentRecord> records = new SortedDictionary<int, SegmentRecord>();

	public CellRecords(int width)
	{
		this.width = width;
	}

	public void Set(int x, int y, SegmentRecord record)
	{
		records[y * width + x] = record;
	}

	public IEnumerable<(int, int, SegmentRecord)> GetIndicesAndRecords()
	{
		foreach (KeyValuePair<int, SegmentRecord> pair in records)
		{
			yield return (pair.Key % width, pair.Key / width, pair.Value);
		}
	}
}
