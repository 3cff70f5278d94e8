/*
 * Immutable memo state for one target, which MinigameMenu.ApplySnapshot consumes.
 */
namespace Controls;

internal sealed record MemoSnapshot(int TargetId, string TargetName, bool Loaded, string Text, int MaxLen);
