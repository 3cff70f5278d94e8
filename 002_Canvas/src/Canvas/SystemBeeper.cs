/*
 * Plays the system alert sound by calling AppKit's NSBeep through P/Invoke; any exception,
 * including a failed library load, is swallowed, so Beep then does nothing.
 */
using System.Runtime.InteropServices;

namespace Canvas;

public sealed class SystemBeeper
{
    [DllImport("/System/Library/Frameworks/AppKit.framework/AppKit", EntryPoint = "NSBeep")]
    private static extern void NSBeep();

    public void Beep()
    {
        try
        {
            NSBeep();
        }
        catch
        {
        }
    }
}
