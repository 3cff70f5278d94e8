/*
 * Describes one shop entry as an immutable positional record, aliased globally as ShopItem. Its
 * getter methods return the record's fields for callers that read values through method calls.
 */
global using ShopItem = Controls.ShopListing;
using System.Collections.Generic;

namespace Controls
{
    internal sealed record ShopListing(long Id, string Name, string IconKey, long Price, long Point, long Count, bool Affordable, bool CantWear, string Stats, string Opts, bool Tintable, bool Equipped, List<int> Layers, int BulkMax = 0)
    {
        // The names the Canvas-family callers use.
        public long GetNo() => Id;
        public string GetName() => Name;
        public string GetIconKey() => IconKey;
        public long GetCount() => Count;
        public bool IsLayered() => Equipped;
        public List<int> GetLayerIds() => Layers;
        /// <summary>
        /// BulkMax defaults to 0 when the constructor omits it, so such listings report 0 here.
        /// </summary>
        public int GetUsableCount() => BulkMax;
    }
}
