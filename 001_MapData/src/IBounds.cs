namespace MapData
{
    public interface IBounds
    {
        int Minimum { get; }
        int Maximum { get; }
        /// <summary>
        /// Coordinates are tested against the shape, apart from the Minimum and Maximum values.
        /// </summary>
        bool Covers(int x, int y);
    }
}
