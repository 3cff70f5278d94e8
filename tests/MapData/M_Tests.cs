using MapData;
using Xunit;

namespace Tests.MapData;

public class PlaceholderTests
{
	[Fact]
	public void LevelKeepsObjectRecordsInCellOrder()
	{
		Level level = new Level(4, 3);
		level.Spans.A(1, 2, new SegmentRecord { FirstId = 9 });
		level.Spans.A(3, 0, new SegmentRecord { FirstId = 7 });
		var items = level.Spans.GetIndicesAndRecords().ToList();
		Assert.Equal((3, 0), (items[0].Item1, items[0].Item2));
		Assert.Equal(9u, items[1].Item3.FirstId);
	}
}
