/*
 * Caches sprite frames rendered from a SpriteArchive, packing each frame's pixels into a shared
 * TextureAtlas and storing the resulting atlas frames by request key. One overload keys on tint,
 * layer mask and effect, and the other keys on a palette's state string. Clear empties both caches
 * together with the atlas, which disposes the textures behind all cached frames.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MapData;

namespace App.Region;

public sealed class TextureCache2
{
	private readonly GraphicsDevice device;

	private readonly TextureAtlas atlas;

	private readonly Dictionary<(uint, uint, uint, int, int), List<AtlasFrame>> framesByKey;

	private readonly Dictionary<(uint, uint, string), List<AtlasFrame>> framesByText;

	private readonly SpriteArchive archive;

	public TextureCache2(GraphicsDevice device, SpriteArchive archive)
	{
		this.device = device;
		this.archive = archive;
		atlas = new TextureAtlas(device);
		framesByKey = new Dictionary<(uint, uint, uint, int, int), List<AtlasFrame>>();
		framesByText = new Dictionary<(uint, uint, string), List<AtlasFrame>>();
	}

	public SpriteArchive GetIndex() => archive;

	/// <summary>
	/// Frames of one definition line, cached per tint, layer mask and packed effect.
	/// </summary>
	public List<AtlasFrame> GetFrames(uint frameSet, uint frame, (byte, byte, byte)? tint = null, int layerMask = -1, int effect = 0)
	{
		// A tint becomes 0x1000000 | RGB so that no tint (0) differs from black (0x1000000); for
		// example, (255, 128, 0) encodes as 0x1FF8000.
		var key = (frameSet, frame, tint is { } c ? 0x1000000u | (uint)(c.Item1 << 16 | c.Item2 << 8 | c.Item3) : 0u, layerMask, effect);
		if (!framesByKey.TryGetValue(key, out List<AtlasFrame> frames))
			framesByKey[key] = frames = Pack(archive.Render(frameSet, frame, tint, 0, layerMask, null, effect));
		return frames;
	}

	public List<AtlasFrame> GetFrames(uint frameSet, uint frame, PaletteState palette)
	{
		var key = (frameSet, frame, palette.GetStateString());
		if (!framesByText.TryGetValue(key, out List<AtlasFrame> frames))
			framesByText[key] = frames = Pack(archive.Render(frameSet, frame, null, 0, -1, palette));
		return frames;
	}

	private List<AtlasFrame> Pack(List<Sprite> sprites)
	{
		if (sprites == null)
			return null;
		var frames = new List<AtlasFrame>(sprites.Count);
		foreach (Sprite sprite in sprites)
		{
			// Red and blue are swapped before packing, and the frame's scale is the reciprocal of
			// the sprite's divisor; for example, divisor 2 gives 0.5.
			var (texture, source) = atlas.Pack(TextureUtil.SwapRedBlue(sprite.Data), sprite.PixelWidth, sprite.PixelHeight);
			frames.Add(new AtlasFrame(texture, source, sprite.OriginX, sprite.OriginY, 1f / sprite.Divisor, sprite.Zoom, sprite.Mirrored));
		}
		return frames;
	}

	public int AtlasCount()
	{
		return atlas.PageCount();
	}

	public void Clear()
	{
		atlas.Reset();
		framesByKey.Clear();
		framesByText.Clear();
	}
}
