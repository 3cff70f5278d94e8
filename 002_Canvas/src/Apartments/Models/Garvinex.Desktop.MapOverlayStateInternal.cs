/*
 * Declares two positional records bundling map data: a grid snapshot with column and row
 * coordinates, and minimap points with status and header text.
 */
namespace Apartments.Models
{
    /// <summary>
    /// Record equality compares these arrays and lists by reference, not by contents.
    /// </summary>
    internal sealed record MapSnapshot(
        string Number,
        string Name,
        bool IsOn,
        string BaseDir,
        string[][] Cells,
        float[] ColX,
        float[] RowY,
        System.Collections.Generic.List<(int Row,int Col)> Stops,
        System.Collections.Generic.List<(string Name,int Row,int Col)> Buildings,
        string BusIconPath);
}

namespace Controls
{
    internal sealed record MinimapData(
        System.Drawing.PointF Self,
        System.Collections.Generic.List<(System.Drawing.PointF SP,int Status,string Hdr)> Items);
}
