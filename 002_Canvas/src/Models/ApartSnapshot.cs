using System;
using System.Collections.Generic;

namespace Models;

/// <summary>
/// Rooms is a List, so record equality compares it by reference.
/// </summary>
internal sealed record ApartSnapshot
(
    bool Owned,
    Int32 MyNumber,
    string MyMapId,
    bool MyLobby,
    List<ApartRoom> Rooms
);
