namespace MapData;

public readonly struct FrameRect
{
    /// <summary>
    /// One map cell: the id range of its first object, its tile id and frame, its attribute (0
    /// blocks the cell) and its tag.
    /// </summary>
    public readonly uint ObjectFirstId, ObjectLastId, TileId, TileFrame, Attribute, Tag;

    public FrameRect(uint objectFirstId, uint objectLastId, uint tileId, uint tileFrame, uint attribute, uint tag)
    {
        this.ObjectFirstId = objectFirstId; this.ObjectLastId = objectLastId; this.TileId = tileId; this.TileFrame = tileFrame; this.Attribute = attribute; this.Tag = tag;
    }
}
