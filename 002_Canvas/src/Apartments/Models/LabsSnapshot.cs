/*
 * Record holding one snapshot's LabRow entries; the list inside stays mutable.
 */
#nullable enable

using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Apartments.Models
{
    sealed record LabsSnapshot(List<LabRow> Items);
}
