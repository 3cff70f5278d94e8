/*
 * Builds and caches GPU textures from decoded pixels. TextureRegistry composes item icons from
 * layered archive sprites, and its CreateTexture converts RGBA to premultiplied BGRA before
 * upload. ResampledTextureCache uses the same conversion for sheet frames, clipped regions of
 * those frames, and copies resized by a separable Catmull-Rom filter. Lookups that find no image
 * are cached as null, and each class has a method that disposes its textures and clears its maps.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace App.Region;

public sealed class TextureRegistry
{
    private readonly GraphicsDevice _device;
    /// <summary>
    /// Icons are stored under ("file|list|index", false, 0).
    /// </summary>
    private readonly Dictionary<(string Key, bool Linear, int MaxEdge), Texture2D> _textures = new();
    private readonly Dictionary<Texture2D, Point> _sourceSizes = new();

    public TextureRegistry(GraphicsDevice device)
    {
        _device = device;
    }

    /// <summary>등록된 원본 픽셀 크기. 없으면 텍스처 폭·높이.</summary>
    public Point GetSize(Texture2D texture)
        => _sourceSizes.TryGetValue(texture, out Point edge) ? edge : new Point(texture.Width, texture.Height);

    /// <summary>
    /// Opened archives are kept per "file|list", including null for an empty file name, so each is
    /// opened once.
    /// </summary>
    private readonly Dictionary<string, MapData.SpriteArchive> _archives = new();

    /// <summary>
    /// Item icon: the first frame of sprite `index` in the item archive `file` (its "jm" list when alternate, as
    /// ItemRenderer.GetAtlas opens it), layers laid back to front by origin into one image; null when missing.
    /// </summary>
    public Texture2D GetTexture(string file, int index, bool alternate)
    {
        string list = (alternate ? ItemRenderer.AltFileName : file) + ".gpc";
        if (_textures.TryGetValue((file + "|" + list + "|" + index, false, 0), out Texture2D texture)) return texture;
        if (!_archives.TryGetValue(file + "|" + list, out MapData.SpriteArchive archive))
            _archives[file + "|" + list] = archive = string.IsNullOrEmpty(file) ? null : MapData.SpriteArchive.Open(file, list);
        // The value is -1 both when the archive is null and when the sprite is absent, and a null
        // texture is then cached.
        int line = archive?.FindFirstSprite((uint)index) ?? -1;
        List<MapData.Sprite> layers = line < 0 ? null : archive.Render((uint)index, archive.GetSpriteIds((uint)index, line)[0]);
        if (layers is { Count: > 0 })
        {
            // The canvas is the union of all layer rectangles. For example, a 16x16 layer at
            // (-4,-8) and an 8x20 layer at (0,0) give left -4, top -8, width 16 and height 28.
            int left = layers.Min(s => s.OriginX), top = layers.Min(s => s.OriginY);
            int width = layers.Max(s => s.OriginX + s.PixelWidth) - left, height = layers.Max(s => s.OriginY + s.PixelHeight) - top;
            var pixels = new byte[width * height * 4];
            foreach (MapData.Sprite s in layers)
                for (int y = 0; y < s.PixelHeight; y++)
                    for (int x = 0; x < s.PixelWidth; x++)
                    {
                        // Later layers in the list go over earlier ones, and fully transparent
                        // source pixels are skipped. On an empty pixel the color is copied;
                        // otherwise it is blended by source alpha, and the larger alpha is kept.
                        // For example, red at alpha 128 over opaque blue gives (128,0,127) at
                        // alpha 255.
                        int from = (y * s.PixelWidth + x) * 4, to = ((s.OriginY - top + y) * width + s.OriginX - left + x) * 4, a = s.Data[from + 3];
                        if (a == 0) continue;
                        for (int c = 0; c < 3; c++)
                            pixels[to + c] = pixels[to + 3] == 0 ? s.Data[from + c] : (byte)((s.Data[from + c] * a + pixels[to + c] * (255 - a)) / 255);
                        pixels[to + 3] = Math.Max(pixels[to + 3], (byte)a);
                    }
            texture = CreateTexture(_device, pixels, width, height);
        }
        // The entry is stored even when texture is null.
        return _textures[(file + "|" + list + "|" + index, false, 0)] = texture;
    }

    /// <summary>RGBA를 BGRA 순서로 바꾸고 알파를 미리 곱해 업로드한다.</summary>
    internal static Texture2D CreateTexture(GraphicsDevice device, byte[] sRgba, int width, int height)
    {
        // Bytes 0 and 2 are swapped while each channel is multiplied by alpha, so RGBA
        // (200,100,50,128) becomes (25,50,100,128).
        var premultiplied = new byte[sRgba.Length];
        for (int offset = 0; offset < sRgba.Length; offset += 4)
        {
            int alpha = sRgba[offset + 3];
            premultiplied[offset] = (byte)(sRgba[offset + 2] * alpha / 255);
            premultiplied[offset + 1] = (byte)(sRgba[offset + 1] * alpha / 255);
            premultiplied[offset + 2] = (byte)(sRgba[offset] * alpha / 255);
            premultiplied[offset + 3] = (byte)alpha;
        }
        return TextureUtil.CreateTexture(device, premultiplied, width, height);
    }

    public void ReleaseAll()
    {
        // Archives in _archives stay cached.
        foreach (Texture2D texture in _textures.Values) texture?.Dispose();
        _textures.Clear();
        _sourceSizes.Clear();
    }
}

public sealed class ResampledTextureCache
{
    private readonly GraphicsDevice _device;
    private readonly Dictionary<(string Card, int Edge), Texture2D> _edgeTextures = new();
    private readonly Dictionary<(string Card, int Edge, Rectangle Clip), Texture2D> _clippedTextures = new();
    private readonly Dictionary<(string Card, int Frame, int Width, int Height), Texture2D> _sizedTextures = new();

    public ResampledTextureCache(GraphicsDevice device)
    {
        _device = device;
    }

    /// <summary>크기별로 리샘플한 텍스처를 캐시한다.</summary>
    public Texture2D GetResampledTexture(string card, byte[] rgba, int srcWidth, int srcHeight, int width, int height)
    {
        // Sizes of zero or less return null without caching.
        if (width <= 0 || height <= 0) return null;
        // The frame slot is always 0 and the pixel data is not part of the key. The same card at
        // the same size therefore returns the first texture built, whatever rgba is passed later.
        var key = (card, 0, width, height);
        if (_sizedTextures.TryGetValue(key, out Texture2D cached)) return cached;
        byte[] scaled = srcWidth == width && srcHeight == height ? rgba : Resample(rgba, srcWidth, srcHeight, width, height);
        Texture2D texture = TextureRegistry.CreateTexture(_device, scaled, width, height);
        _sizedTextures[key] = texture;
        return texture;
    }

    /// <summary>
    /// Frame `index` of the UI sheet `sheet` (Street/sheet.jhd through MapData's FrameArchive, else the .jcr); null when missing.
    /// </summary>
    public Texture2D GetTexture(string sheet, int index)
    {
        if (_edgeTextures.TryGetValue((sheet, index), out Texture2D texture)) return texture;
        // FrameArchive is tried first and JcrLoader frame (0, index) only as a fallback, and a
        // miss is cached as null.
        string path = System.IO.Path.Combine(MapData.MapPaths.RootFolder, sheet + ".jcr");
        if (MapData.FrameArchive.OpenFrame(path, index) is { } frame)
            texture = TextureRegistry.CreateTexture(_device, frame.Pixels(), frame.Width(), frame.Height());
        else if (MapData.JcrLoader.Load(path)?.GetFrame(0, index) is { } image && image.HasPixels())
            texture = TextureRegistry.CreateTexture(_device, image.Pixels(), image.Width(), image.Height());
        return _edgeTextures[(sheet, index)] = texture;
    }

    /// <summary>The part of the frame inside region (clamped), as its own texture; the frame itself when region covers it.</summary>
    public Texture2D GetTexture(string sheet, int index, Rectangle region)
    {
        if (_clippedTextures.TryGetValue((sheet, index, region), out Texture2D clipped)) return clipped;
        Texture2D texture = GetTexture(sheet, index);
        // The region is clamped to the texture, so region (48,48,32,32) on a 64x64 frame gives
        // clip (48,48,16,16). A null frame, an empty clip or a clip covering the whole frame
        // returns the frame texture itself, shared with _edgeTextures.
        Rectangle clip = texture == null ? Rectangle.Empty : Rectangle.Intersect(region, texture.Bounds);
        if (texture == null || clip.IsEmpty || clip == texture.Bounds) clipped = texture;
        else
        {
            var pixels = new Color[clip.Width * clip.Height];
            // Copies the clipped texels without any conversion.
            texture.GetData(0, clip, pixels, 0, pixels.Length);
            clipped = new Texture2D(_device, clip.Width, clip.Height);
            clipped.SetData(pixels);
        }
        return _clippedTextures[(sheet, index, region)] = clipped;
    }

    /// <summary>A 채널을 보존하는 프리멀티플라이드 리샘플링</summary>
    private static byte[] Resample(byte[] rgba, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
    {
        // Color is premultiplied into floats, so transparent pixels add no color to their
        // neighbours during filtering.
        var premultiplied = new float[srcWidth * srcHeight * 4];
        for (int i = 0; i < srcWidth * srcHeight; i++)
        {
            float alpha = rgba[i * 4 + 3] / 255f;
            premultiplied[i * 4] = rgba[i * 4] * alpha;
            premultiplied[i * 4 + 1] = rgba[i * 4 + 1] * alpha;
            premultiplied[i * 4 + 2] = rgba[i * 4 + 2] * alpha;
            premultiplied[i * 4 + 3] = alpha;
        }
        var horizontal = new float[dstWidth * srcHeight * 4];
        // Two passes: widths first into a dstWidth x srcHeight buffer, then heights, with dstWidth
        // passed as the buffer's row width.
        ResampleAxis(premultiplied, horizontal, srcWidth, srcHeight, dstWidth, true);
        var final = new float[dstWidth * dstHeight * 4];
        ResampleAxis(horizontal, final, dstWidth, srcHeight, dstHeight, false);
        var result = new byte[dstWidth * dstHeight * 4];
        for (int i = 0; i < dstWidth * dstHeight; i++)
        {
            // The filter can overshoot, so alpha is clamped. Pixels at or below alpha 0.002 keep
            // color 0 rather than being divided by a near-zero alpha.
            float alpha = Math.Clamp(final[i * 4 + 3], 0f, 1f);
            result[i * 4 + 3] = (byte)MathF.Round(alpha * 255f);
            if (alpha <= 0.002f) continue;
            // Dividing by alpha undoes the premultiply, and CreateTexture premultiplies again on
            // upload.
            for (int channel = 0; channel < 3; channel++)
                result[i * 4 + channel] = (byte)Math.Clamp(MathF.Round(final[i * 4 + channel] / alpha), 0f, 255f);
        }
        return result;
    }

    public void DisposeAll()
    {
        // Sized and clipped entries that are the same object as an edge texture are skipped, so
        // the edge loop below disposes each shared texture once.
        foreach (var keyed in _sizedTextures)
            if (keyed.Value is not null && !_edgeTextures.ContainsValue(keyed.Value)) keyed.Value.Dispose();
        _sizedTextures.Clear();
        foreach (var keyed in _clippedTextures)
            if (keyed.Value is not null && !_edgeTextures.ContainsValue(keyed.Value)) keyed.Value.Dispose();
        _clippedTextures.Clear();
        foreach (Texture2D texture in _edgeTextures.Values) texture?.Dispose();
        _edgeTextures.Clear();
    }

    /// <summary>한 축 방향의 큐빅 리샘플링. 축소할 때는 필터 폭을 넓힌다.</summary>
    internal static void ResampleAxis(float[] source, float[] destination, int srcWidth, int srcHeight, int dstSize, bool horizontal)
    {
        int sourceSize = horizontal ? srcWidth : srcHeight;
        float scale = dstSize / (float)sourceSize;
        // When shrinking, the radius widens to 2/scale source pixels and distances are multiplied
        // by scale. For example, 100 to 50 gives scale 0.5, radius 4 and step 0.5.
        float filterScale = scale < 1f ? 2f / scale : 2f;
        float weightStep = scale < 1f ? scale : 1f;
        int alongLength = horizontal ? srcHeight : srcWidth;
        // Sized for the widest tap span; radius 4 gives 10 slots for 8 taps.
        var weights = new float[(int)MathF.Ceiling(filterScale * 2f) + 2];
        for (int i = 0; i < dstSize; i++)
        {
            // Maps the output pixel center into source coordinates. For 100 to 50, i = 0 gives
            // center 0.5 and taps -3 to 4.
            float center = (i + 0.5f) / scale - 0.5f;
            int left = (int)MathF.Floor(center - filterScale) + 1;
            int right = (int)MathF.Floor(center + filterScale);
            float sum = 0f;
            for (int p = left; p <= right; p++) sum += weights[p - left] = CubicWeight((p - center) * weightStep);
            for (int j = 0; j < alongLength; j++)
            {
                float r = 0f, g = 0f, b = 0f, a = 0f;
                for (int p = left; p <= right; p++)
                {
                    // Taps outside the image repeat the edge pixel.
                    int along = Math.Clamp(p, 0, sourceSize - 1);
                    int sourceOffset = (horizontal ? j * srcWidth + along : along * srcWidth + j) * 4;
                    float weight = weights[p - left];
                    r += source[sourceOffset] * weight;
                    g += source[sourceOffset + 1] * weight;
                    b += source[sourceOffset + 2] * weight;
                    a += source[sourceOffset + 3] * weight;
                }
                // Horizontal output goes to row j, column i of a dstSize-wide buffer; vertical
                // output goes to row i of a srcWidth-wide buffer.
                int offset = (horizontal ? j * dstSize + i : i * srcWidth + j) * 4;
                // Dividing by the weight sum normalizes the kernel wherever the taps fall.
                destination[offset] = r / sum;
                destination[offset + 1] = g / sum;
                destination[offset + 2] = b / sum;
                destination[offset + 3] = a / sum;
            }
        }
    }

    /// <summary>Catmull-Rom 큐빅 가중치 (a = -0.5)</summary>
    internal static float CubicWeight(float x)
    {
        x = MathF.Abs(x);
        // Gives 1 at 0, 0.5625 at 0.5, 0 at 1, -0.0625 at 1.5 and 0 from 2 on. The negative lobe
        // is why results are clamped later.
        if (x < 1f) return 1.5f * x * x * x - 2.5f * x * x + 1f;
        if (x < 2f) return -0.5f * x * x * x + 2.5f * x * x - 4f * x + 2f;
        return 0f;
    }
}
