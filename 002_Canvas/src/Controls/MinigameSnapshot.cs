/*
 * Immutable job values, ingredient entries and new image sheets keyed by name; the match and trap
 * fields default to false and zero.
 */
using System.Collections.Generic;
using Apartments.Models;

namespace Controls;

internal sealed record MinigameSnapshot(int Job, int Mats, int Sp, List<IngredientSnapshot> Ingredients, Dictionary<string, ImageSource> NewSheets, bool MatchOld = false, int TrapAtMs = 0, int TrapLenMs = 0);
