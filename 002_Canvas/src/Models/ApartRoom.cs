namespace Models;

/// <summary>
/// One room entry in an apartment snapshot.
/// </summary>
internal sealed record ApartRoom
(
    string Name,
    long Price,
    string MapId
);
