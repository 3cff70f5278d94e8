/*
 * Immutable award data; the panel replaces entries through with-expressions.
 */
namespace Controls;

internal sealed record AwardItem(
    string Id,
    string Code,
    string Title,
    string Description,
    int CurrentProgress,
    int MaxProgress,
    bool Completed,
    bool Hidden);
