/*
 * Immutable record holding a room's name, its price and a map identifier.
 */
namespace Apartments.Models;

internal sealed record ApartRoom(string Name, long Price, string MapId);
