/*
 * One RSRC entry: a name with tile and object number ranges.
 */
namespace MapData;

/// <summary>청크 RSRC 항목</summary>
public sealed class MapSegment
{
    public uint TileOffset;
    public uint TileCount;
    public uint ObjectOffset;
    public uint ObjectCount;
    public string Name = "";
}
