namespace MapData
{
    public interface IBounds
    {
        int Width { get; }
        int Height { get; }
        /// <summary>
        /// Coordinates are tested against the shape, apart from Width and Height.
        /// </summary>
        bool Covers(int x, int y);
    }
}
