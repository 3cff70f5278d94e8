/*
 * Maps awards to bitmaps, keeping the image sources handed in and converting each one only the
 * first time a key is asked for. A lookup tries the award's Id first and then its Code. Converted
 * bitmaps are kept per key for every later call. Keys are compared ordinally, so they are
 * case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Apartments.Models;
using Views;

namespace Controls;

[SupportedOSPlatform("windows")]
internal sealed class AwardIconResolver
{
    private readonly Dictionary<string, ImageSource> _sources = new Dictionary<string, ImageSource>(StringComparer.Ordinal);
    private readonly Dictionary<string, PixelBitmap> _bitmaps = new Dictionary<string, PixelBitmap>(StringComparer.Ordinal);

    /// <summary>
    /// First source wins: a key already present keeps its original source, so a later snapshot
    /// cannot replace an icon.
    /// </summary>
    public void AddIcons(Dictionary<string, ImageSource> incoming)
    {
        foreach (KeyValuePair<string, ImageSource> pair in incoming)
        {
            if (!_sources.ContainsKey(pair.Key))
                _sources[pair.Key] = pair.Value;
        }
    }

    public PixelBitmap Resolve(AwardItem award)
    {
        // The Code is tried only when the Id yields null.
        return Resolve(award.Id) ?? Resolve(award.Code);
    }

    private PixelBitmap Resolve(string key)
    {
        // The key must be non-null. An empty key returns null without touching either dictionary.
        if (key.Length == 0)
            return null;

        if (_bitmaps.TryGetValue(key, out PixelBitmap cached))
            return cached;

        // Missing or null sources are not cached, so they are looked up again on each call.
        if (!_sources.TryGetValue(key, out ImageSource source) || source == null)
            return null;

        PixelBitmap bitmap = Convert(source);
        _bitmaps[key] = bitmap;
        return bitmap;
    }

    private static PixelBitmap Convert(ImageSource source)
    {
        return PickerPanel.ConvertToBitmap(source);
    }
}
