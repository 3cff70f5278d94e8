/*
 * Holds one creature's state as a positional record: identity, stats, status flags, cocoon and
 * hatch timing, bag contents, and equipped or worn item ids.
 */
using System.Collections.Generic;

namespace Apartments.Models;

/// <summary>
/// Record equality compares Bag and WearIds by reference, and their contents can still be changed
/// after construction.
/// </summary>
internal sealed record CreatureSnapshot(
    string Name,
    string Status,
    string Owner,
    int Level,
    int Idx,
    int Hp,
    int HpMax,
    int Hunger,
    int Fatigue,
    int Happy,
    int Health,
    int Intel,
    int Str,
    int Agi,
    int Sen,
    int Cha,
    bool Hatched,
    bool Outdoor,
    bool Cocoon,
    bool Dead,
    bool Mine,
    int CocoonProgress,
    int HatchLeftSec,
    string Note,
    int BagCapacity,
    List<InventoryItem> Bag,
    long EquipItemId,
    InventorySnapshot Inv,
    long[] WearIds);
