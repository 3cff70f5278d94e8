/*
 * Immutable record holding ownership, own number and map, a lobby flag, and rooms.
 */
using System.Collections.Generic;

namespace Apartments.Models;

internal sealed record ApartSnapshot(bool Owned, int MyNumber, string MyMapId, bool MyLobby, List<ApartRoom> Rooms);
