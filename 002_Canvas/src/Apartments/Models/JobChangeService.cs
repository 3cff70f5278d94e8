/*
 * Records that carry job data to the job windows: owned jobs with experience, per-tier intro rows,
 * newly supplied images and the jobs that are not at master level. The two global aliases make
 * JobAgencySnapshot and JobCard usable everywhere as other names for JobChangeSnapshot and
 * JobIntroRow.
 */
global using JobAgencySnapshot = Apartments.Models.JobChangeSnapshot;
global using JobCard = Apartments.Models.JobIntroRow;
using System.Collections.Generic;

namespace Apartments.Models
{
    internal sealed record JobRow(int Id, string Name, int Tier, int Exp, int Level, int Next);

    internal sealed record JobSnapshot(
        int Current,
        bool HasState,
        bool MyStallOpen,
        List<JobRow> Owned,
        Dictionary<string, ImageSource?> NewImages,
        List<int> Order);

    internal sealed record JobIntroRow(int Id, int Tier, string Title, System.Drawing.Color TitleColor, string Desc);

    /// <summary>
    /// The snapshot JobNpcWindow consumes: Tier picks the opening tab, Owned disables changing to a
    /// job, and NonMaster lists the jobs a change would drop.
    /// </summary>
    internal sealed record JobChangeSnapshot(
        int Tier,
        HashSet<int> Owned,
        List<JobIntroRow> Intros,
        Dictionary<string, ImageSource?> NewImages,
        List<(int Id, string Name)> NonMaster);
}
