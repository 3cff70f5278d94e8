/*
 * Record grouping a stamina value, a has-skills flag, and a list of skill rows.
 */
using System.Collections.Generic;

namespace Apartments.Models;

internal sealed record AbilitySnapshot(int Stamina, bool HasSkills, List<SkillRow> Skills);
