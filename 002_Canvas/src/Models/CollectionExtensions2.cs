/*
 * Adds DisposeAll: it disposes each control from last to first, which keeps indexes valid if
 * disposal removes items, then clears the collection.
 */
using Imaging;
using System.Runtime.Versioning;

#nullable enable annotations
#nullable disable warnings

namespace Models
{
    [SupportedOSPlatform("windows")]
    internal static class CollectionExtensions2
    {
        public static void DisposeAll(this ControlBase.ControlCollection controls)
        {
            for (int index = controls.Count - 1; index >= 0; index--)
            {
                controls.ItemAt(index).Dispose();
            }
            controls.Clear();
        }
    }
}
