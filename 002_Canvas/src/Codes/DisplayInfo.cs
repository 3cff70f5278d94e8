/*
 * A mutable holder for a row, a column, a depth and an owner handle. Nothing checks the values,
 * and every field starts at zero.
 */
namespace Codes;

public class DisplayInfo
{
	private int row;

	private int column;

	private int depth;

	private nint owner;

	public int Row
	{
		get
		{
			return this.row;
		}
		set
		{
			this.row = value;
		}
	}

	public int Column
	{
		get
		{
			return this.column;
		}
		set
		{
			this.column = value;
		}
	}

	public int Depth
	{
		get
		{
			return this.depth;
		}
		set
		{
			this.depth = value;
		}
	}

	/// <summary>
	/// Owner holds a native pointer-sized handle rather than an object reference.
	/// </summary>
	public nint Owner
	{
		get
		{
			return this.owner;
		}
		set
		{
			this.owner = value;
		}
	}
}
