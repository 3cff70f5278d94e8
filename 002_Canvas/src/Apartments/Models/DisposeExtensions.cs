/*
 * Disposes each control from last index to first, then clears the collection so no disposed
 * control stays listed.
 */
using Controls;

namespace Apartments.Models;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class DisposeExtensions
{
    public static void DisposeAll(this Control2.ControlCollection controls)
    {
        for (int i = controls.Count - 1; i >= 0; i--)
            controls.ItemAt(i).Dispose();
        controls.Clear();
    }
}
