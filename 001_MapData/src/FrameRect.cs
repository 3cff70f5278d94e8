namespace MapData;

public readonly struct FrameRect
{
    /// <summary>
    /// These are six unsigned edge and origin values. No ordering between the edges is enforced
    /// here.
    /// </summary>
    public readonly uint Left, Top, Right, Bottom, OriginX, OriginY;

    public FrameRect(uint left, uint top, uint right, uint bottom, uint originX, uint originY)
    {
        this.Left = left; this.Top = top; this.Right = right; this.Bottom = bottom; this.OriginX = originX; this.OriginY = originY;
    }
}
