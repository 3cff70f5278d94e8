/*
 * Immutable record for one labs row: toggle state, optional slider range and value.
 */
#nullable enable

using System.Runtime.CompilerServices;

namespace Apartments.Models
{
    sealed record LabRow(string Key, string Label, string Desc, bool On, bool IsSlider = false, int Min = 0, int Max = 0, int Value = 0);
}
