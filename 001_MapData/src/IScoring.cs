namespace MapData
{
    public interface IScoring
    {
        /// <summary>
        /// Decides membership of a point; Weight and Bias accompany a match.
        /// </summary>
        bool Matches(float x, float y);
        float Weight { get; }
        float Bias { get; }
    }
}
