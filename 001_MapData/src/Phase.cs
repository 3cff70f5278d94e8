/*
 * Lists four states: Initial, Loading, Ready and Failed.
 */
namespace MapData
{
    public enum Phase
    {
        Initial,
        Loading,
        Ready,
        Failed,
    }
}
