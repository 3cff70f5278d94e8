/*
 * Collects ids in a flat list and in numbered groups, and serves each as an array that is built on
 * first request and cached. AddId discards the flat array. AddToGroup discards only that group's
 * array, so other groups keep their cached arrays.
 */
using System.Collections.Generic;

namespace MapData;

public sealed class IdIndex
{
	private readonly List<uint> ids = new List<uint>();

	private readonly TreeNode<uint> groups = new TreeNode<uint>();

	private uint[] idArray;

	private Dictionary<int, uint[]> groupArrays;

	public void AddId(uint id)
	{
		ids.Add(id);
		idArray = null;
	}

	/// <summary>
	/// GetChild creates empty groups up to the given number, so group 5 on a fresh index creates
	/// groups 0 to 5. GetGroupIds and GroupCount do the same, and a negative group throws.
	/// </summary>
	public void AddToGroup(int group, uint id)
	{
		groups.GetChild(group).GetValues().Add(id);
		groupArrays?.Remove(group);
	}

	/// <summary>
	/// Every caller gets the same cached array until the next AddId, so writing into it affects the
	/// others.
	/// </summary>
	public uint[] GetIds()
	{
		return idArray ?? (idArray = ids.ToArray());
	}

	public uint[] GetGroupIds(int group)
	{
		if (groupArrays == null)
		{
			groupArrays = new Dictionary<int, uint[]>();
		}
		if (!groupArrays.TryGetValue(group, out var value))
		{
			value = groups.GetChild(group).GetValues().ToArray();
			groupArrays[group] = value;
		}
		return value;
	}

	public int IdCount()
	{
		return ids.Count;
	}

	public int GroupCount(int group)
	{
		return groups.GetChild(group).GetValues().Count;
	}
}
