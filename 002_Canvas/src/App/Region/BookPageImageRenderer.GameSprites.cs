/*
 * Immutable description of one drawable sprite: a region of a shared texture with origin offsets,
 * a scale, opacity and mirroring, all fixed at construction.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region;

public sealed class AtlasFrame
{
    public readonly Texture2D Texture;
    public readonly Rectangle SourceRectangle;
    public readonly int OriginX;
    public readonly int OriginY;
    public readonly int DelayMs;
    public readonly float Opacity;
    public readonly bool IsMirrored;
    public readonly float Scale;

    /// <summary>
    /// Scaled sizes truncate toward zero, so a 33 px wide region at scale 1.5 gives 49.
    /// </summary>
    public int ScaledWidth => (int)(SourceRectangle.Width * Scale);

    public int ScaledHeight => (int)(SourceRectangle.Height * Scale);

    public AtlasFrame(Texture2D texture, Rectangle sourceRectangle, int originX, int originY, float scale)
    {
        Texture = texture;
        SourceRectangle = sourceRectangle;
        OriginX = originX;
        OriginY = originY;
        // Neither constructor sets a delay other than 0.
        DelayMs = 0;
        Opacity = 1f;
        IsMirrored = false;
        Scale = scale;
    }

    public AtlasFrame(Texture2D texture, Rectangle sourceRectangle, int originX, int originY, float scale, float opacity, bool mirrored)
        : this(texture, sourceRectangle, originX, originY, scale)
    {
        Opacity = opacity;
        IsMirrored = mirrored;
    }
}
