/*
 * Packs RGBA pixel blocks into large square page textures, placing them row by row, and returns
 * the page and source rectangle for each block. Each block is written with a one-pixel copy of its
 * edge around it and a two-pixel gap, so sampling at the edges does not pick up neighbouring
 * blocks. Blocks too large for a page, and empty ones, get their own textures in a separate list.
 * Reset disposes every texture handed out.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region
{
	public sealed class TextureAtlas
	{
		private const int Padding = 2;

		private readonly GraphicsDevice device;

		private readonly int atlasSize;
		private readonly List<Texture2D> pages = new List<Texture2D>();
		private readonly List<Texture2D> overflow = new List<Texture2D>();
		private int currentPage = -1;
		private int cursorX;
		private int cursorY;

		private int rowHeight;

		public int PageCount()
		{
			return pages.Count;
		}

		public int OverflowCount()
		{
			return overflow.Count;
		}

		public int UsedMegabytes()
		{
			// Counts four bytes per pixel per page; one 2048-pixel page is 2048 × 2048 × 4 bytes =
			// 16 MB.
			return (int)((long)pages.Count * (long)atlasSize * (long)atlasSize * 4L / 1048576);
		}

		public TextureAtlas(GraphicsDevice device, int atlasSize = 2048)
		{
			this.device = device;
			this.atlasSize = atlasSize;
		}

		public (Texture2D Tex, Rectangle Src) Pack(byte[] pixels, int w, int h)
		{
			// Zero or negative sizes yield a 1×1 texture whose four bytes are all zero, so callers
			// always get something drawable.
			if (w <= 0 || h <= 0)
			{
				Texture2D texture2D = new Texture2D(device, 1, 1);
				texture2D.SetData(new byte[4]);
				overflow.Add(texture2D);
				return (Tex: texture2D, Src: new Rectangle(0, 0, 1, 1));
			}
			// Anything wider or taller than the page minus 4 (2044 at the default size) cannot fit
			// with padding, so it gets its own texture.
			if (w > atlasSize - 4 || h > atlasSize - 4)
			{
				Texture2D texture2D2 = new Texture2D(device, w, h);
				texture2D2.SetData(pixels);
				overflow.Add(texture2D2);
				return (Tex: texture2D2, Src: new Rectangle(0, 0, w, h));
			}
			if (currentPage < 0)
			{
				AddPage();
			}
			// Row wrap example: with atlasSize 2048, cursorX 2000 and w 50, 2000 + 50 + 2 exceeds
			// 2048, so the next row starts below at the tallest height so far plus 2.
			if (cursorX + w + 2 > atlasSize)
			{
				cursorY += rowHeight + 2;
				cursorX = 2;
				rowHeight = 0;
			}
			if (cursorY + h + 2 > atlasSize)
			{
				AddPage();
			}
			int x = cursorX;
			int y = cursorY;
			Texture2D texture2D3 = pages[currentPage];
			byte[] array = PadWithBorder(pixels, w, h);
			// The padded block starts one pixel up and left of the returned rectangle, so the edge
			// copy surrounds it.
			texture2D3.SetData(0, new Rectangle(x - 1, y - 1, w + 2, h + 2), array, 0, array.Length);
			cursorX += w + 2;
			if (h > rowHeight)
			{
				rowHeight = h;
			}
			return (Tex: texture2D3, Src: new Rectangle(x, y, w, h));
		}

		private static byte[] PadWithBorder(byte[] src, int cellW, int cellH)
		{
			int num = cellW + 2;
			int num2 = cellH + 2;
			byte[] array = new byte[num * num2 * 4];
			for (int i = 0; i < num2; i++)
			{
				// Clamps the source row to 0..cellH-1 with an offset of one; for cellH 3, padded
				// rows 0–4 read source rows 0, 0, 1, 2, 2.
				int num3 = ((i <= 0) ? 0 : ((i - 1 >= cellH) ? (cellH - 1) : (i - 1)));
				for (int j = 0; j < num; j++)
				{
					int num4 = ((j <= 0) ? 0 : ((j - 1 >= cellW) ? (cellW - 1) : (j - 1)));
					int num5 = (num3 * cellW + num4) * 4;
					int num6 = (i * num + j) * 4;
					array[num6] = src[num5];
					array[num6 + 1] = src[num5 + 1];
					array[num6 + 2] = src[num5 + 2];
					array[num6 + 3] = src[num5 + 3];
				}
			}
			return array;
		}

		private void AddPage()
		{
			pages.Add(new Texture2D(device, atlasSize, atlasSize));
			currentPage = pages.Count - 1;
			cursorX = 2;
			cursorY = 2;
			rowHeight = 0;
		}

		public void Reset()
		{
			foreach (Texture2D item in pages)
			{
				item.Dispose();
			}
			foreach (Texture2D item2 in overflow)
			{
				item2.Dispose();
			}
			pages.Clear();
			overflow.Clear();
			currentPage = -1;
			cursorX = (cursorY = (rowHeight = 0));
		}
	}
}
