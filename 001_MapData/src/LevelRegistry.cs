/*
 * Maps names to levels. Adding a name that is already present keeps the first level and ignores
 * the new one, and unknown names give null.
 */
using System.Collections.Generic;

namespace MapData;

public sealed class LevelRegistry
{
	private readonly Dictionary<string, Level> levels = new Dictionary<string, Level>();

	public void Clear()
	{
		levels.Clear();
	}

	public void Add(string name, Level level)
	{
		levels.TryAdd(name, level);
	}

	public Level GetLevel(string name)
	{
		if (!levels.TryGetValue(name, out var value))
		{
			return null;
		}
		return value;
	}

	public bool Contains(string name)
	{
		return levels.ContainsKey(name);
	}
}
