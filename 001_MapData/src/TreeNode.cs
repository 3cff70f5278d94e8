/*
 * A node that is itself the list of its children and carries its own list of values. GetChild adds
 * empty children until the index exists, so any non-negative index succeeds and a negative index
 * throws.
 */
using System.Collections.Generic;

namespace MapData;

[global::System.Reflection.DefaultMember("Item")]
public sealed class TreeNode<T> : List<TreeNode<T>>
{
	private readonly List<T> values = new List<T>();

	[global::System.Runtime.CompilerServices.SpecialName]
	public List<T> GetValues()
	{
		return values;
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public TreeNode<T> GetChild(int index)
	{
		while (index > base.Count - 1)
		{
			AddChild();
		}
		return base[index];
	}

	public TreeNode<T> AddChild()
	{
		TreeNode<T> child = new TreeNode<T>();
		Add(child);
		return child;
	}
}
