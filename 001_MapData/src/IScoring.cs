namespace MapData
{
    public interface IScoring
    {
        /// <summary>
        /// Tells whether the cell under a pixel point is blocked; PixelWidth and PixelHeight are
        /// the map's size in pixels.
        /// </summary>
        bool IsBlockedAt(float x, float y);
        float PixelWidth { get; }
        float PixelHeight { get; }
    }
}
