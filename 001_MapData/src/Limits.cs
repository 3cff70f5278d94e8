/*
 * Holds two integer constants, both set to 32.
 */
namespace MapData
{
    public static class Limits
    {
        public const int BufferSize = 32;
        public const int BufferCapacity = 32;
    }
}
