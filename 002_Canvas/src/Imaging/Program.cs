/*
 * Two immutable records hold a map's layout data and its marker positions, and the marker record
 * customizes its text output.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text;
namespace Imaging
{
    sealed record MapSnapshot(string Num, string Name, bool On, string BaseDir, string[][] Cells, float[] ColX, float[] RowY, List<(int Kind, int Stop)> Stops, List<(string V, int P, int Ch)> Bldgs, string BusIconPath);
    sealed record MapMarkers(PointF Self, List<(PointF Pos, int Face, string Icon)> Items2)
    {
        /// <summary>
        /// Replaces the record's generated ToString member listing. The list prints as its type
        /// name, not its entries, under the label Items.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Self = ");
            builder.Append(Self.ToString());
            builder.Append(", Items = ");
            builder.Append((object)Items2);
            return true;
        }
    }
}
