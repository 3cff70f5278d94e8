/*
 * Wraps one tile's buffer of 4 bytes per pixel with its size and offsets, and derives new buffers
 * from it: a cached premultiplied copy, plus uncached crops, one of which builds alpha from
 * colour. Release drops both buffers and marks the image invalid. ByteSize counts whatever buffers
 * are held at the time. Premultiply and CropAsAlpha split rows across Parallel.For once the pixel
 * count reaches 16384, and each row writes only its own part of the target.
 */
using System;
using System.Threading.Tasks;

namespace MapData;

public sealed class TileImage
{
	public string Label
	{
		get
		{
			return label;
		}
		set
		{
			label = value;
		}
	}

	public readonly uint OffsetX;

	public readonly uint OffsetY;

	public readonly uint TileWidth;

	public readonly uint TileHeight;

	/// <summary>
	/// Rows are Width pixels of 4 bytes. Premultiply and the crop methods compute the row size as
	/// Width * 4 rather than reading Stride.
	/// </summary>
	public byte[] Pixels;

	public int Width;

	public int Height;

	public int Stride;

	public uint Flags;

	/// <summary>
	/// Premultiply's cached result, dropped by ClearPremultiplied and Release. It is not rebuilt
	/// when Pixels is replaced or edited.
	/// </summary>
	private byte[] premultiplied;

	[global::System.Runtime.CompilerServices.SpecialName]
	public bool IsValid()
	{
		return valid;
	}

	private string label = "";

	private bool valid;

	/// <summary>
	/// An instance made this way has no pixels and reports IsValid false.
	/// </summary>
	public TileImage()
	{
		Pixels = null;
		valid = false;
	}

	/// <summary>
	/// Width and Height include the offsets, so offsets (2, 1) with a 10 by 8 tile give a 12 by 9
	/// image of 12 * 9 * 4 = 432 bytes. A buffer of exactly that length is kept as is. Any other
	/// length is copied into a new zeroed buffer, truncated or padded with zeros, and null gives an
	/// all-zero image.
	/// </summary>
	public TileImage(uint offsetX, uint offsetY, uint tileWidth, uint tileHeight, byte[] pixels)
	{
		OffsetX = offsetX;
		OffsetY = offsetY;
		TileWidth = tileWidth;
		TileHeight = tileHeight;
		Width = (int)(tileWidth + offsetX);
		Height = (int)(tileHeight + offsetY);
		Stride = Width * 4;
		int size = Height * Stride;
		if (pixels != null && pixels.Length == size)
		{
			Pixels = pixels;
		}
		else
		{
			Pixels = new byte[size];
			if (pixels != null)
			{
				Array.Copy(pixels, 0, Pixels, 0, Math.Min(pixels.Length, size));
			}
		}
		valid = true;
	}

	/// <summary>
	/// The buffer is kept without checking its length against width and height. A null buffer
	/// leaves every field at its default and the image invalid.
	/// </summary>
	public TileImage(uint offsetX, uint offsetY, byte[] pixels, int width, int height)
	{
		if (pixels != null)
		{
			OffsetX = offsetX;
			OffsetY = offsetY;
			TileWidth = (uint)width;
			TileHeight = (uint)height;
			Width = width;
			Height = height;
			Stride = width * 4;
			Pixels = pixels;
			valid = true;
		}
	}

	/// <summary>
	/// Each field is read once, and a missing buffer counts as zero bytes.
	/// </summary>
	[global::System.Runtime.CompilerServices.SpecialName]
	public long ByteSize()
	{
		byte[] pixels = Pixels;
		long pixelBytes;
		if (pixels == null)
		{
			pixelBytes = 0L;
		}
		else
		{
			long length = pixels.Length;
			pixelBytes = length;
		}
		byte[] cached = premultiplied;
		long cachedBytes;
		if (cached == null)
		{
			cachedBytes = 0L;
		}
		else
		{
			long length = cached.Length;
			cachedBytes = length;
		}
		return pixelBytes + cachedBytes;
	}

	/// <summary>
	/// Drops both buffers and sets IsValid false. TileSheet.Clear calls this on every held tile.
	/// </summary>
	public void Release()
	{
		valid = false;
		Pixels = null;
		premultiplied = null;
	}

	public byte[] GetPixels()
	{
		return Pixels;
	}

	/// <summary>
	/// Returns the cached buffer if there is one. Otherwise it returns null for no pixels, a
	/// non-positive size, or a buffer shorter than Width * Height * 4, and else builds and caches
	/// the result.
	/// </summary>
	public byte[] Premultiply()
	{
		byte[] source = Pixels;
		if (premultiplied != null)
		{
			return premultiplied;
		}
		if (source == null)
		{
			return null;
		}
		if (Width <= 0 || Height <= 0)
		{
			return null;
		}
		int size = Width * Height * 4;
		if (source.Length < size)
		{
			return null;
		}
		byte[] target = new byte[size];
		// The product is taken as long to avoid overflow. At 16384 pixels or more, for example 128
		// by 128, rows run in parallel without locking because each row writes a separate byte
		// range of target.
		if ((long)Height * (long)Width >= 16384)
		{
			Parallel.For(0, Height, delegate(int row)
			{
				int rowStart = row * Width * 4;
				for (int col = 0; col < Width; col++)
				{
					int index = rowStart + col * 4;
					byte c0 = source[index];
					byte c1 = source[index + 1];
					byte c2 = source[index + 2];
					byte alpha = source[index + 3];
					// Alpha 0 with black colour stays fully transparent. Alpha 0 with any other
					// colour becomes fully opaque with the colour unchanged.
					if (alpha == 0)
					{
						if (c0 == 0 && c1 == 0 && c2 == 0)
						{
							target[index] = 0;
							target[index + 1] = 0;
							target[index + 2] = 0;
							target[index + 3] = 0;
						}
						else
						{
							target[index] = c0;
							target[index + 1] = c1;
							target[index + 2] = c2;
							target[index + 3] = byte.MaxValue;
						}
					}
					else if (alpha == byte.MaxValue)
					{
						target[index] = c0;
						target[index + 1] = c1;
						target[index + 2] = c2;
						target[index + 3] = alpha;
					}
					else
					{
						// Integer scaling: channel 200 at alpha 128 gives 200 * 128 / 255 = 100.
						target[index] = (byte)(c0 * alpha / 255);
						target[index + 1] = (byte)(c1 * alpha / 255);
						target[index + 2] = (byte)(c2 * alpha / 255);
						target[index + 3] = alpha;
					}
				}
			});
		}
		else
		{
			// Applies the same per-pixel rules as the parallel branch. Both branches need the same
			// change so that results do not depend on image size.
			for (int row = 0; row < Height; row++)
			{
				int rowStart = row * Width * 4;
				for (int col = 0; col < Width; col++)
				{
					int index = rowStart + col * 4;

					byte c0 = source[index];
					byte c1 = source[index + 1];
					byte c2 = source[index + 2];
					byte alpha = source[index + 3];
					if (alpha == 0)
					{
						if (c0 == 0 && c1 == 0 && c2 == 0)
						{
							target[index] = 0;
							target[index + 1] = 0;
							target[index + 2] = 0;
							target[index + 3] = 0;
						}
						else
						{
							target[index] = c0;
							target[index + 1] = c1;
							target[index + 2] = c2;
							target[index + 3] = byte.MaxValue;
						}
					}
					else if (alpha == byte.MaxValue)
					{
						target[index] = c0;
						target[index + 1] = c1;
						target[index + 2] = c2;
						target[index + 3] = alpha;
					}
					else
					{
						target[index] = (byte)(c0 * alpha / 255);
						target[index + 1] = (byte)(c1 * alpha / 255);
						target[index + 2] = (byte)(c2 * alpha / 255);
						target[index + 3] = alpha;
					}
				}
			}
		}
		premultiplied = target;
		return target;
	}

	public void ClearPremultiplied()
	{
		premultiplied = null;
	}

	/// <summary>
	/// Returns a new buffer of exactly the requested width * height * 4 bytes. A window that runs
	/// past the right or bottom edge is clipped, and the uncopied part stays zero. Example: on a
	/// 100 by 50 image, Crop(90, 40, 20, 20) returns 1600 bytes with a 10 by 10 corner copied.
	/// Sizes that are not positive or exceed 4096 give null, as do negative origins.
	/// </summary>
	public byte[] Crop(int left, int top, int width, int height)
	{
		byte[] source = Pixels;
		if (source == null)
		{
			return null;
		}
		if (width <= 0 || height <= 0 || width > 4096 || height > 4096)
		{
			return null;
		}
		if (Width < left && Height < top)
		{
			return null;
		}
		int targetWidth = width;
		int targetHeight = height;
		if (Width <= left + width)
		{
			width = Width - left;
		}
		if (Height <= top + height)
		{
			height = Height - top;
		}
		if (width <= 0 || height <= 0)
		{
			return null;
		}
		if (left < 0 || top < 0)
		{
			return null;
		}
		byte[] target = new byte[targetWidth * targetHeight * 4];
		int sourceStride = Width * 4;
		int targetStride = targetWidth * 4;
		int rowBytes = width * 4;
		for (int i = 0; i < height; i++)
		{
			int offset = (top + i) * sourceStride + left * 4;
			// Catches a Pixels buffer shorter than Width * Height * 4. One row that would overrun
			// discards the whole crop.
			if (offset + rowBytes > source.Length)
			{
				return null;
			}
			Array.Copy(source, offset, target, i * targetStride, rowBytes);
		}
		return target;
	}

	/// <summary>
	/// Sizes and clips like Crop, but builds alpha from colour. When every channel is at most 128,
	/// alpha is half their sum, so at most 192; otherwise alpha is 255. The colour is then scaled
	/// by alpha / 255. Example: (100, 60, 40) gives alpha 100 and colour (39, 23, 15), black
	/// becomes fully transparent, and (200, 0, 0) stays opaque.
	/// </summary>
	public byte[] CropAsAlpha(int left, int top, int width, int height)
	{
		byte[] src = Pixels;
		if (src == null)
		{
			return null;
		}
		if (width <= 0 || height <= 0 || width > 4096 || height > 4096)
		{
			return null;
		}
		if (Width < left && Height < top)
		{
			return null;
		}
		int targetWidth = width;
		int targetHeight = height;
		if (Width <= left + width)
		{
			width = Width - left;
		}
		if (Height <= top + height)
		{
			height = Height - top;
		}
		if (width <= 0 || height <= 0)
		{
			return null;
		}
		if (left < 0 || top < 0)
		{
			return null;
		}
		int srcRowBytes = Width * 4;
		// Checks the end of the window's last row once before any work, in long so that large
		// offsets cannot overflow.
		if ((long)(top + height - 1) * (long)srcRowBytes + (long)(left + width) * 4L > src.Length)
		{
			return null;
		}
		byte[] target = new byte[targetWidth * targetHeight * 4];
		int copyWidth = width;
		// The parallel threshold counts only the copied pixels, not the padded target size.
		if ((long)height * (long)copyWidth >= 16384)
		{
			Parallel.For(0, height, delegate(int row)
			{
				int rowStart = (top + row) * srcRowBytes + left * 4;
				for (int i = 0; i < copyWidth; i++)
				{
					int sourceIndex = rowStart + i * 4;
					int targetIndex = (row * targetWidth + i) * 4;
					byte c0 = src[sourceIndex];
					byte c1 = src[sourceIndex + 1];
					byte c2 = src[sourceIndex + 2];
					byte alpha;
					if (c0 <= 128 && c1 <= 128 && c2 <= 128)
					{
						alpha = (byte)((c0 + c1 + c2) / 2);
					}
					else
					{
						alpha = byte.MaxValue;
					}
					if (alpha == 0)
					{
						target[targetIndex] = 0;
						target[targetIndex + 1] = 0;
						target[targetIndex + 2] = 0;
					}
					else if (alpha < byte.MaxValue)
					{
						target[targetIndex] = (byte)(c0 * alpha / 255);
						target[targetIndex + 1] = (byte)(c1 * alpha / 255);
						target[targetIndex + 2] = (byte)(c2 * alpha / 255);
					}
					else
					{
						target[targetIndex] = c0;
						target[targetIndex + 1] = c1;
						target[targetIndex + 2] = c2;
					}
					target[targetIndex + 3] = alpha;
				}
			});
		}
		else
		{
			for (int row = 0; row < height; row++)
			{
				int rowStart = (top + row) * srcRowBytes + left * 4;
				for (int i = 0; i < copyWidth; i++)
				{
					int sourceIndex = rowStart + i * 4;
					int targetIndex = (row * targetWidth + i) * 4;
					byte c0 = src[sourceIndex];
					byte c1 = src[sourceIndex + 1];
					byte c2 = src[sourceIndex + 2];
					byte alpha;
					if (c0 <= 128 && c1 <= 128 && c2 <= 128)
					{
						alpha = (byte)((c0 + c1 + c2) / 2);
					}
					else
					{
						alpha = byte.MaxValue;
					}
					if (alpha == 0)
					{
						target[targetIndex] = 0;
						target[targetIndex + 1] = 0;
						target[targetIndex + 2] = 0;
					}
					else if (alpha < byte.MaxValue)
					{
						target[targetIndex] = (byte)(c0 * alpha / 255);
						target[targetIndex + 1] = (byte)(c1 * alpha / 255);
						target[targetIndex + 2] = (byte)(c2 * alpha / 255);
					}
					else
					{
						target[targetIndex] = c0;
						target[targetIndex + 1] = c1;
						target[targetIndex + 2] = c2;
					}
					target[targetIndex + 3] = alpha;
				}
			}
		}
		return target;
	}
}
