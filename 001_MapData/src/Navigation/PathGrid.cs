/*
 * Answers blocking, tile type, cost and reachability questions over a Level's cell grid, and
 * implements IScoring and IBounds. IsBlocked, GetTypeAt and FindCenterCell's scan use level cells.
 * Covers, GetCostAt, IsReachable, FindNearestOpen, ClampToPlayable and FindCenterCell's result use
 * half-columns. MarkReachable must run before IsReachable can return true; its flood fill is
 * computed once and kept.
 */
using System;
using System.Collections.Generic;
using MapData;

namespace Navigation;

/// <summary>
/// Uses two coordinate spaces: level cells of 64x32 pixels, and a half-cell column grid where x
/// &gt;&gt; 1 gives the cell. Width is therefore the level's Width * 2.
/// </summary>
public sealed class PathGrid : IScoring, IBounds
{
	public const int CellPixelWidth = 64;

	public const int CellPixelHeight = 32;

	private readonly Level level;

	/// <summary>
	/// This is the level's own array, so changes made through Level.SetCell are seen here.
	/// </summary>
	private readonly FrameRect[,] cells;

	private const int BorderColumns = 3;

	private const int BorderRows = 1;

	private const int MinimumRow = 1;

	private const int NearBorderRows = 2;

	private readonly object reachableLock = new object();

	/// <summary>
	/// Null until MarkReachable finishes, then indexed [cellX, cellY] in level cells.
	/// </summary>
	private bool[,] reachable;

	[global::System.Runtime.CompilerServices.SpecialName]
	public Level GetLevel()
	{
		return level;
	}

	public PathGrid(Level level)
	{
		this.level = level;
		cells = level.GetCells();
	}

	/// <summary>
	/// Pixel sizes come from the level's cell counts, not from the half-column Width.
	/// </summary>
	public float PixelWidth
	{
		get => (float)(GetLevel().Width * 64);
	}

	public float PixelHeight
	{
		get => (float)(GetLevel().Height * 32);
	}

	public bool IsBlocked(int x, int y)
	{
		if (x < 0 || y < 0 || x >= GetLevel().Width || y >= GetLevel().Height)
		{
			return true;
		}
		// A cell counts as blocked when its Attribute is 0. Out-of-range cells are also blocked.
		return cells[x, y].Attribute == 0;
	}

	/// <summary>
	/// Takes pixel coordinates. Floor rather than a cast sends pixel -1 to cell -1, which is
	/// blocked, instead of to cell 0.
	/// </summary>
	public bool IsBlockedAt(float x, float y)
	{
		return IsBlocked((int)MathF.Floor(x / 64f), (int)MathF.Floor(y / 32f));
	}

	public int Width
	{
		get => GetLevel().Width * 2;
	}

	public int Height
	{
		get => GetLevel().Height;
	}

	/// <summary>
	/// Half-columns 0 to 2 and row 0 always count as covered. Otherwise the cell under the
	/// half-column is tested, so x 6 and x 7 both test cell 3.
	/// </summary>
	public bool Covers(int x, int y)
	{
		if (x >= 3 && y >= 1)
		{
			return IsBlocked(x >> 1, y);
		}
		return true;
	}

	/// <summary>
	/// True for half-columns 0 to 2 and for row 0. IsNearBorder adds row 1.
	/// </summary>
	public bool IsInBorder(int x, int y)
	{
		if (x >= 3)
		{
			return y < 1;
		}
		return true;
	}

	public bool IsNearBorder(int x, int y)
	{
		if (!IsInBorder(x, y))
		{
			return y < 2;
		}
		return true;
	}

	/// <summary>
	/// Keeps x at least 3 and y at least 1, with Width and Height as the upper bounds. Math.Max
	/// keeps min ≤ max on grids too small for the border, where Math.Clamp would otherwise throw.
	/// </summary>
	public (int, int) ClampToPlayable(int x, int y)
	{
		int clampedX = Math.Clamp(x, 3, Math.Max(3, Width - 1));
		int clampedY = Math.Clamp(y, 1, Math.Max(1, Height - 1));
		return (clampedX, clampedY);
	}

	/// <summary>
	/// Takes level cell coordinates, unlike GetCostAt, and returns 0 outside the grid.
	/// </summary>
	public uint GetTypeAt(int x, int y)
	{
		if (x < 0 || y < 0 || x >= GetLevel().Width || y >= GetLevel().Height)
		{
			return 0u;
		}
		return cells[x, y].TileId;
	}

	/// <summary>
	/// -1 &gt;&gt; 1 is -1, so negative half-columns stay negative and fall outside.
	/// </summary>
	public uint GetCostAt(int x, int y)
	{
		int cellX = x >> 1;
		if (cellX < 0 || y < 0 || cellX >= GetLevel().Width || y >= GetLevel().Height)
		{
			return 0u;
		}
		return cells[cellX, y].Tag;
	}

	/// <summary>
	/// Returns the input if it is not covered. Otherwise it scans squares of radius 1 to 3 row by
	/// row from the top-left corner and returns the first uncovered position found, which is not
	/// always the nearest. If every position within radius 3 is covered, the covered input is
	/// returned.
	/// </summary>
	public (int, int) FindNearestOpen(int x, int y)
	{
		if (!Covers(x, y))
		{
			return (x, y);
		}
		for (int radius = 1; radius <= 3; radius++)
		{
			for (int dy = -radius; dy <= radius; dy++)
			{
				for (int dx = -radius; dx <= radius; dx++)
				{
					if (!Covers(x + dx, y + dy))
					{
						return (x + dx, y + dy);
					}
				}
			}
		}
		return (x, y);
	}

	/// <summary>
	/// Finds the open cell (Attribute not 0) with the smallest squared distance to the grid centre,
	/// keeping the first in row order on ties, and returns it as a half-column. With no open cell
	/// the centre is returned. Example: on a 10 by 6 level with cell (5, 3) open, the result is
	/// (10, 3).
	/// </summary>
	public (int, int) FindCenterCell()
	{
		int centerX = GetLevel().Width / 2;
		int centerY = GetLevel().Height / 2;
		long bestDistance = long.MaxValue;
		int bestX = centerX;
		int bestY = centerY;
		for (int i = 0; i < GetLevel().Height; i++)
		{
			for (int j = 0; j < GetLevel().Width; j++)
			{
				if (cells[j, i].Attribute != 0)
				{
					long distance = (long)(j - centerX) * (j - centerX) + (long)(i - centerY) * (i - centerY);
					if (distance < bestDistance)
					{
						bestDistance = distance;
						bestX = j;
						bestY = i;
					}
				}
			}
		}
		return (bestX * 2, bestY);
	}

	/// <summary>
	/// Seeds are blocked cells whose TileId is in seedTypes. The fill then spreads four ways
	/// through any blocked cell, whatever its type. The check before and inside the lock lets
	/// concurrent callers share one computation. Later calls return at once even with different
	/// seedTypes.
	/// </summary>
	public void MarkReachable(uint[] seedTypes)
	{
		if (reachable != null)
		{
			return;
		}
		lock (reachableLock)
		{
			if (reachable != null)
			{
				return;
			}
			int width = GetLevel().Width;
			int height = GetLevel().Height;
			bool[,] marked = new bool[width, height];
			Queue<(int, int)> queue = new Queue<(int, int)>();
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					if (IsBlocked(j, i) && Array.IndexOf(seedTypes, GetTypeAt(j, i)) >= 0)
					{
						marked[j, i] = true;
						queue.Enqueue((j, i));
					}
				}
			}
			while (queue.Count > 0)
			{
				var (cellX, cellY) = queue.Dequeue();
				// k = 0, 1, 2, 3 step +x, -x, +y, -y in turn.
				for (int k = 0; k < 4; k++)
				{
					int nextX = cellX + k switch
					{
						1 => -1,
						0 => 1,
						_ => 0,
					};
					int nextY = cellY + k switch
					{
						3 => -1,
						2 => 1,
						_ => 0,
					};
					if (nextX >= 0 && nextY >= 0 && nextX < width && nextY < height && !marked[nextX, nextY] && IsBlocked(nextX, nextY))
					{
						marked[nextX, nextY] = true;
						queue.Enqueue((nextX, nextY));
					}
				}
			}
			// Assigned only after the fill completes. Until then IsReachable returns false.
			reachable = marked;
		}
	}

	public bool IsReachable(int x, int y)
	{
		// The field is read once so that the bounds check and the lookup use the same array.
		bool[,] marked = reachable;
		if (marked == null)
		{
			return false;
		}
		int cellX = x >> 1;
		if (cellX < 0 || y < 0 || cellX >= marked.GetLength(0) || y >= marked.GetLength(1))
		{
			return false;
		}
		return marked[cellX, y];
	}
}
