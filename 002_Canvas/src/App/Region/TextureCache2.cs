using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region;

/// <summary>
/// Frames are keyed either by a numeric tuple or by text, and all of them live on pages of the
/// shared atlas.
/// </summary>
public sealed class TextureCache2
{
	private readonly GraphicsDevice device;

	private readonly TextureAtlas atlas;

	private readonly Dictionary<(uint, uint, uint, int, int), List<AtlasFrame>> framesByKey;

	private readonly Dictionary<(uint, uint, string), List<AtlasFrame>> framesByText;

	public int AtlasCount()
	{
		return atlas.PageCount();
	}

	/// <summary>
	/// Disposes every atlas texture, so any frame obtained earlier must not be drawn after this.
	/// </summary>
	public void Clear()
	{
		atlas.Reset();
		framesByKey.Clear();
		framesByText.Clear();
	}
}
