/*
 * Records that carry award, block-option and bus-destination data for display. Three of them
 * override ToString so the printed type label differs from the record name, while the record's own
 * PrintMembers still lists every property.
 */
using System.Collections.Generic;
using System.Text;
using Imaging;

namespace Models;

internal sealed record AwardSnapshot(string Name, List<AwardItem> Awards, string EmptyText, Dictionary<string, IconPixels> Icons)
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        // The label written here, not the record name, is what appears in the output, e.g.
        // "AwardOfSnapshot { Name = ..., Awards = ..., ... }".
        builder.Append("AwardOfSnapshot");
        builder.Append(" { ");
        // PrintMembers returns true only when it wrote at least one member, so the space before
        // the closing brace is added only in that case.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}

/// <summary>
/// This record has no override, so its printed form uses its own name.
/// </summary>
internal sealed record BlockSnapshot(List<BlockOption> Rows, int HideWordsCount);

internal sealed record BlockOption(string Name, string Label, bool On)
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BlockOptRow");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}

internal sealed record BusDestination(string Num, string Name, string LocalImage)
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BusDest");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}
