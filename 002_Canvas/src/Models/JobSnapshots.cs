/*
 * Records group job data into snapshots: tier intro rows, owned-job rows with level and
 * experience, and icon pixels keyed by string, which the UI turns into bitmaps.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Models;

internal sealed record class JobIntroRow(
    int Id,
    int Tier,
    string Title,
    Color TitleColor,
    string Desc);

/// <summary>
/// Tier is clamped to 1–3 by the panel, and NewImages entries are cached only under keys not seen
/// before, so a later snapshot cannot replace an icon.
/// </summary>
internal sealed record class JobChangeSnapshot(
    int Tier,
    HashSet<int> Owned,
    List<JobIntroRow> Intros,
    Dictionary<string, IconPixels?> NewImages,
    List<(int, string)> NonMaster);

internal sealed record class JobRow(
    int Id,
    string Name,
    int Tier,
    int Exp,
    int Level,
    int Next);

internal sealed record class JobSnapshot(
    int Current,
    bool HasState,
    bool MyStallOpen,
    List<JobRow> Owned,
    Dictionary<string, IconPixels?> NewImages,
    List<int> Order);
