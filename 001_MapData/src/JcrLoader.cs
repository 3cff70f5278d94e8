/*
 * Parses .jcr files into FrameSheets. A file is a fixed 28-byte text header, a ushort entry count,
 * a ushort size per entry, and then the entries. Each entry has a width, a height and a mode byte
 * that chooses a palette, followed by palette-indexed pixels that may be run-length coded. Every
 * image is added under key 0. Load caches results by resolved path, including null for missing or
 * unreadable files, so a failed read is not retried.
 */
namespace MapData;

/// <summary>.jcr 이미지 묶음을 읽는다. 읽은 결과는 경로별로 캐시한다.</summary>
public static class JcrLoader
{
    private const int HeaderLength = 28;
    private const string HeaderText = "Welmeza #$@(RAW! #!#(!# #!TS";

    private static readonly Dictionary<string, FrameSheet> cache = [];

    public static FrameSheet Load(string path)
    {
        string found = MapPaths.FindFileIgnoreCase(path);
        // When the file is not found, the requested path becomes the key, so the missing file is
        // cached as null under that name.
        string cacheKey = found ?? path;
        if (cache.TryGetValue(cacheKey, out var cached))
            return cached;
        FrameSheet sheet = found is null ? null : TryRead(found);
        cache[cacheKey] = sheet;
        return sheet;
    }

    private static FrameSheet TryRead(string path)
    {
        // Any exception during parsing discards the whole sheet, including frames already read.
        try { return Read(path, 0); } catch { return null; }
    }

    private static FrameSheet Read(string path, uint key)
    {
        FrameSheet sheet = new();
        byte[] data = File.ReadAllBytes(path);
        uint pos = 0;
        // The header must equal HeaderText exactly as a string, or parsing fails.
        string header = ByteReader.ReadCharString(data, pos, HeaderLength);
        pos += HeaderLength;
        if (header != HeaderText) throw new Exception("bad jcr header");
        uint count = ByteReader.ReadUInt16(data, pos);
        pos += 2;
        // Each size is compared with used, which counts every byte of the entry from its width
        // field on, palette included. It bounds the pixel loop below.
        uint[] sizes = new uint[count];
        for (int index = 0; index < count; index++)
        {
            sizes[index] = ByteReader.ReadUInt16(data, pos);
            pos += 2;
        }

        // The palette carries over between entries. An entry with a mode other than those handled
        // below reuses the previous palette. If no palette has been set yet, paletteCount is 0 and
        // every pixel stays black.
        byte[] palette = [];
        for (int entry = 0; entry < count; entry++)
        {
            uint used = 0;
            uint width = ByteReader.ReadUInt16(data, pos);
            pos += 2;
            used += 2;
            uint height = ByteReader.ReadUInt16(data, pos);
            pos += 2;
            used += 2;
            uint mode = ByteReader.ReadUnsignedByte(data, pos);
            pos += 1;
            used += 1;
            if (mode == 1)
            {
                // 팔레트: u8 개수(0=256), 색마다 3바이트(역순)
                uint colors = ByteReader.ReadUnsignedByte(data, pos);
                pos += 1;
                used += 1;
                if (colors == 0) colors = 256;
                palette = new byte[colors * 3];
                for (int color = 0; color < colors; color++)
                {
                    // Stored color bytes are reversed, so bytes 10,20,30 become r=30, g=20, b=10.
                    palette[color * 3] = data[pos + 2];
                    palette[color * 3 + 1] = data[pos + 1];
                    palette[color * 3 + 2] = data[pos + 0];
                    pos += 3;
                    used += 3;
                }
            }
            else if (mode == 0)
            {
                // 팔레트 없음: 회색 256색, 0번은 255,0,255
                palette = new byte[768];
                for (int color = 0; color < 256; color++)
                {
                    palette[color * 3] = (byte)color;
                    palette[color * 3 + 1] = (byte)color;
                    palette[color * 3 + 2] = (byte)color;
                }

                // This makes palette index 0 the key color, so those pixels come out transparent
                // in ColorKeyImage.
                palette[0] = 255;
                palette[1] = 0;
                palette[2] = 255;
            }
            else if (mode == 93)
            {
                // This mode skips a fixed number of bytes without updating used and adds a 35x35
                // image with no pixels, keeping one frame for this entry.
                pos += 864;
                sheet.Add(key, new ColorKeyImage(35, 35, null));
                continue;
            }
            else if (mode == 57)
            {
                // This mode sets pos to an absolute position rather than advancing it, then adds
                // the same empty 35x35 placeholder.
                pos = 3927;
                sheet.Add(key, new ColorKeyImage(35, 35, null));
                continue;
            }
            else if (mode == 197)
            {
                // This mode adds a placeholder and stops parsing, so any later entries are
                // ignored.
                sheet.Add(key, new ColorKeyImage(35, 35, null));
                break;
            }

            // An entry with zero width adds no frame and reads no pixel bytes.
            if (width != 0)
            {
                // 픽셀: 팔레트 번호 1바이트, 또는 FF FE 번호 u16개수 반복
                if (width > 4096 || height > 4096) break;
                uint pixelCount = width * height;
                byte[] rgb = new byte[pixelCount * 3];
                uint written = 0;
                int paletteCount = palette.Length / 3;
                // The loop only ends through the breaks below, either once every pixel is written
                // or once the entry's byte budget is exceeded.
                while (used <= sizes[entry] || written < pixelCount)
                {
                    uint repeat = 1;
                    int pix;
                    // A run marker is only recognized when the entry's size leaves room for it.
                    // For example, FF FE 07 followed by a count of 10 writes palette index 7 ten
                    // times.
                    if (used + 4 <= sizes[entry] && ByteReader.ReadByte(data, pos) == 0xff && ByteReader.ReadByte(data, pos + 1) == 0xfe)
                    {
                        pix = ByteReader.ReadByte(data, pos + 2);
                        repeat = ByteReader.ReadUInt16(data, pos + 3);
                        pos += 5;
                        used += 5;
                    }
                    else
                    {
                        pix = ByteReader.ReadByte(data, pos);
                        pos += 1;
                        used += 1;
                    }

                    for (uint step = 0; step < repeat; step++)
                    {
                        // Runs are clipped at the end of the image, so a run longer than the
                        // remaining pixels never writes past rgb.
                        if ((ulong)(written * 3 + 2) >= (ulong)rgb.Length)
                            break;
                        // An index outside the palette leaves the pixel at 0,0,0 but still
                        // advances the write position.
                        if (pix >= 0 && pix < paletteCount)
                        {
                            rgb[written * 3] = palette[pix * 3];
                            rgb[written * 3 + 1] = palette[pix * 3 + 1];
                            rgb[written * 3 + 2] = palette[pix * 3 + 2];
                        }
                        written++;
                    }

                    if (written >= pixelCount) break;
                    if (used > sizes[entry]) break;
                }

                // The image is built even if pixel data ran out early. Unwritten pixels stay 0,0,0
                // and so become opaque black.
                sheet.Add(key, new ColorKeyImage((int)width, (int)height, rgb));
            }
        }

        return sheet;
    }
}
