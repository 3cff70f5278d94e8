/*
 * Holds a fixed Width by Height grid of FrameRect cells, per-level objects, a title and paths, and
 * tracks which cells have been revealed. The reveal flags are created by the first Reveal call.
 * Until then IsRevealed reports every cell as hidden and HasReveal is false.
 */
using System;
using System.Collections.Generic;

namespace MapData;

public sealed class Level
{
	private readonly FrameRect[,] cells;

	public readonly int Width;

	public readonly int Height;

	public uint Revision;

	private bool[] revealed;

	public readonly CellRecords Objects;

	public string Title = "";

	public List<uint[]> Paths = new List<uint[]>();

	public Level(int width, int height)
	{
		cells = new FrameRect[width, height];
		Width = width;
		Height = height;
		Objects = new CellRecords(width);
	}

	public bool IsRevealed(int x, int y)
	{
		if (revealed == null || x < 0 || y < 0 || x >= Width || y >= Height)
		{
			return false;
		}
		// Flags are stored row by row at index y * Width + x.
		return revealed[y * Width + x];
	}

	/// <summary>
	/// The rectangle is inclusive and clipped to the grid, so Reveal(-2, 0, 1, 0) marks cells 0 and
	/// 1 of row 0. A rectangle wholly outside the grid still creates the flags but marks nothing.
	/// </summary>
	public void Reveal(int left, int top, int right, int bottom)
	{
		if (revealed == null)
		{
			revealed = new bool[Width * Height];
		}
		int startX = Math.Max(0, left);
		int endX = Math.Min(Width - 1, right);
		int startY = Math.Max(0, top);
		int endY = Math.Min(Height - 1, bottom);
		for (int i = startY; i <= endY; i++)
		{
			for (int j = startX; j <= endX; j++)
			{
				revealed[i * Width + j] = true;
			}
		}
	}

	public bool HasReveal()
	{
		return revealed != null;
	}

	/// <summary>
	/// There is no bounds check here, so coordinates outside the grid throw from the array.
	/// </summary>
	public void SetCell(int x, int y, FrameRect cell)
	{
		cells[x, y] = cell;
	}

	/// <summary>
	/// Returns the live array, which PathGrid also holds, so writes through it are seen everywhere.
	/// </summary>
	public FrameRect[,] GetCells()
	{
		return cells;
	}
}
