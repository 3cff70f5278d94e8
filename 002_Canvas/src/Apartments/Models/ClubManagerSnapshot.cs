/*
 * Immutable club state that ClubManagerEvent.ApplySnapshot reads to fill its dialog.
 */
using System.Collections.Generic;

namespace Apartments.Models;

internal sealed record ClubManagerSnapshot(long Id, string Name, bool IsOwner, bool IsManager, bool IsPublic, int ClosureRemainSec, List<ClubToken> Managers);
