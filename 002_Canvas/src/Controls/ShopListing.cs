using System.Collections.Generic;

namespace Controls
{
    /// <summary>
    /// Record equality compares Layers by list reference, not by its contents.
    /// </summary>
    internal sealed record ShopListing(long Id, string Name, string IconKey, long Price, long Point, long Count, bool Affordable, bool CantWear, string Stats, string Opts, bool Tintable, bool Equipped, List<int> Layers, int BulkMax = 0);
}
