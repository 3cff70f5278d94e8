/*
 * Holds named integer and double constants and a less-than test that allows for rounding error.
 */
namespace MapData
{
    public static class Tolerance
    {
        public const double DefaultScale = 1;
        public const double DefaultWeight = 1;
        public const int EightSlots = 8;
        public const int TwoSlots = 2;
        public const int StageThree = 3;
        public const int StageFour = 4;
        public const int StageFive = 5;
        public const int StageSix = 6;
        public const int StageSeven = 7;
        public const int StageEight = 8;
        public const int StageOne = 1;
        public const int SixteenSlots = 16;
        public const int StageOneAlt = 1;

        /// <summary><c>value &lt; threshold</c> を微小誤差込みで判定する。</summary>
        public static bool IsLessThan(double ms, double thresholdMs)
        {
            // The threshold is lowered by 1e-9, so a value within that margin below it counts as
            // not less: 0.9999999995 against 1.0 gives false.
            return ms < thresholdMs - 1e-9;
        }
    }
}
