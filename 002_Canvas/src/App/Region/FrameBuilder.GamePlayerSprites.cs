/*
 * Loads character PNGs from disk into textures with premultiplied alpha, caching one result per
 * id, failures included.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;

namespace App.Region;

public sealed class TextureFileCache
{
    private readonly GraphicsDevice _graphics;
    private readonly string _assetRoot;
    private readonly Dictionary<string, Texture2D> _textures = new();

    public TextureFileCache(GraphicsDevice graphics, string assetRoot)
    {
        _graphics = graphics;
        _assetRoot = assetRoot;
    }

    public Texture2D GetTexture(string characterId)
    {
        // A cached null is returned as is, without searching the disk again.
        if (_textures.TryGetValue(characterId, out var cached)) return cached;
        Texture2D texture = null;
        try
        {
            // Looks under the app's base directory first, then relative to the working directory,
            // and uses the first file that exists.
            foreach (var root in new[] { AppContext.BaseDirectory, "" })
            {
                string path = Path.Combine(root, _assetRoot, characterId + ".png");
                if (File.Exists(path)) { texture = LoadPremultiplied(path); break; }
            }
        }
        catch { texture = null; }
        // A load error still caches null for this id.
        _textures[characterId] = texture;
        return texture;
    }

    private Texture2D LoadPremultiplied(string path)
    {
        using var stream = File.OpenRead(path);
        var decoded = StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        byte[] pixels = decoded.Data;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte alpha = pixels[i + 3];
            // Opaque pixels are left alone; the others get color times alpha over 255, so
            // (200,100,50,128) becomes (100,50,25,128).
            if (alpha == 255) continue;
            pixels[i] = (byte)(pixels[i] * alpha / 255);
            pixels[i + 1] = (byte)(pixels[i + 1] * alpha / 255);
            pixels[i + 2] = (byte)(pixels[i + 2] * alpha / 255);
        }
        var texture = new Texture2D(_graphics, decoded.Width, decoded.Height);
        texture.SetData(pixels);
        return texture;
    }

    public void DisposeAll()
    {
        // Null entries from failed loads are skipped.
        foreach (var texture in _textures.Values) texture?.Dispose();
        _textures.Clear();
    }
}
