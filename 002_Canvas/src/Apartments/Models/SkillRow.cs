/*
 * Record holding one skill's id, name, description, image, grade, level, stamina, target type,
 * usability flag and options.
 */
using System.Collections.Generic;

namespace Apartments.Models;

internal sealed record SkillRow(string Id, string Name, string Desc, string Img, string Grade, int ExpLevel, int Stamina, int TargetType, bool CanUse, IReadOnlyList<string> Options);
