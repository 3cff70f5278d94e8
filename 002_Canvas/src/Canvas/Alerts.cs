/*
 * Exposes one process-wide SystemBeeper, created at type initialization; every property returns
 * that same instance.
 */
namespace Canvas;

public static class Alerts
{
    private static readonly SystemBeeper _instance = new SystemBeeper();

    public static SystemBeeper Default => _instance;

    public static SystemBeeper DefaultBeeper => Default;

    public static SystemBeeper SharedBeeper => Default;

    public static SystemBeeper ProcessBeeper => Default;

    public static SystemBeeper CurrentBeeper => Default;
}
