/*
 * Turns uploaded image bytes into base64 JPEG strings: a still picture becomes one or two
 * size-capped JPEGs, and an animated GIF becomes one JPEG sprite sheet plus a comma-separated
 * header of cell size, across-count and per-cell delays. Every path decodes through StbImageSharp
 * to RGBA, shrinks with BoxDownsample without ever enlarging, and encodes with StbImageWriteSharp.
 * Each public method catches decode or encode failures and returns nulls. For GIFs, SheetConfigs
 * is tried in order, and the first sheet whose base64 fits MaxBase64Length is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;

namespace App.Region;

/// <summary>주인장 사진의 원본 비율 보존과 JPEG 압축을 담당한다.</summary>
public static class ImageEncoder
{
    /// <summary>정적 본문은 256px, 상세 보기는 긴 변을 1280px로 제한한다.</summary>
    public const int ThumbnailSize = 256;
    public const int LargeThumbnailSize = 1280;
    public const int JpegQuality = 80;

    /// <summary>애니메이션 시트 본문(base64)의 글자 수 상한.</summary>
    public const int MaxBase64Length = 300_000;
    /// <summary>
    /// The GIF loop stops reading once it holds this many frames.
    /// </summary>
    private const int MaxFrames = 300;

    /// <summary>256px map로 저장하고, 더 큰 원본만 1280px detail을 추가한다.</summary>
    /// <returns>박스 카드의 map 조각, 확대 화면의 원본 조각.</returns>
    public static (string MapCsv, string? DetailCsv) EncodeThumbnails(byte[] file)
    {
        // Any decode or encode exception lands in the catch below and yields (null, null).
        try
        {
            var image = ImageResult.FromMemory(file, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            if (image is null || image.Width <= 0 || image.Height <= 0) return (null, null);
            string map = Convert.ToBase64String(EncodeJpeg(image.Data, image.Width, image.Height, ThumbnailSize));
            // Detail exists only when the long edge exceeds 256. A 200x150 upload gets a map only,
            // while 2000x1000 gets a 256x128 map and a 1280x640 detail.
            string? detail = Math.Max(image.Width, image.Height) > ThumbnailSize
                ? Convert.ToBase64String(EncodeJpeg(image.Data, image.Width, image.Height, LargeThumbnailSize))
                : null;
            return (map, detail);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>정적 사진 하나를 512px 이내 JPEG CSV로 인코딩한다.</summary>
    /// <remarks>디코드에 실패하면 null.</remarks>
    public static string? EncodeThumbnail(byte[] file)
    {
        try
        {
            var image = ImageResult.FromMemory(file, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            if (image is null || image.Width <= 0 || image.Height <= 0) return null;
            // Uses a fixed 512 long-edge cap rather than ThumbnailSize, and smaller images keep
            // their size.
            return Convert.ToBase64String(EncodeJpeg(image.Data, image.Width, image.Height, 512));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>GIF 프레임을 뽑아 스프라이트 시트로 만든다. 프레임은 최대 300장.</summary>
    /// <returns>(데이터 본문, 헤더 "셀너비,셀높이,열수,지연,..."). 한도에 못 맞추거나 GIF가 아니거나 프레임이 2장 미만이면 둘 다 null.</returns>
    public static (string? Csv, string? Banner) EncodeAnimatedGif(byte[] file)
    {
        // Checks the first three signature bytes before decoding. Anything else, or input shorter
        // than six bytes, is rejected without calling the decoder.
        if (file.Length < 6 || file[0] != 'G' || file[1] != 'I' || file[2] != 'F') return (null, null);
        try
        {
            var frames = new List<(byte[] Rgba, int Width, int Height, int Delay)>();
            using (var stream = new MemoryStream(file))
            {
                foreach (var frame in ImageResult.AnimatedGifFramesFromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha))
                {
                    // A frame without a positive size ends reading, and the frames gathered so far
                    // are kept.
                    if (frame.Width <= 0 || frame.Height <= 0) break;
                    (byte[] scaled, int outWidth, int outHeight) = ScaleToFit(frame.Data, frame.Width, frame.Height, SheetConfigs[0].MaxEdge, flattenAlpha: true);
                    // Each frame is first shrunk to the largest cell edge in SheetConfigs (160),
                    // so later configs only shrink further. Delays under 20 ms become 100 ms.
                    frames.Add((scaled, outWidth, outHeight, frame.DelayInMs < 20 ? 100 : frame.DelayInMs));
                    if (frames.Count >= MaxFrames) break;
                }
            }
            // A one-frame GIF gets nulls here.
            if (frames.Count < 2) return (null, null);
            // Configs run from the largest cells and most columns to the smallest. The first sheet
            // within the length limit wins, and if none fits the result is (null, null).
            foreach ((int tileMaxEdge, int columns, int quality) in SheetConfigs)
            {
                (string Csv, string Banner) result = BuildSpriteSheet(frames, tileMaxEdge, columns, quality);
                if (result.Csv.Length <= MaxBase64Length) return result;
            }
            return (null, null);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>프레임을 셀 크기로 줄여 격자 시트에 펼치고 JPEG로 인코딩한다.</summary>
    private static (string Csv, string Banner) BuildSpriteSheet(List<(byte[] Rgba, int Width, int Height, int Delay)> src, int tileMaxEdge, int columns, int jpegQuality)
    {
        // reserve is the number of cells: the config's column count, or fewer when the GIF has
        // fewer frames.
        int reserve = Math.Min(columns, src.Count);
        (byte[] Rgba, int Width, int Height, int Delay)[] cells = new (byte[], int, int, int)[reserve];
        for (int i = 0; i < reserve; i++)
        {
            // Frames are split into reserve consecutive, near-equal groups. For example, 100
            // frames in 32 cells gives cell 0 frames 0-2, cell 1 frames 3-5 and cell 2 frames 6-8.
            // Only each group's first frame is drawn, and the group's delays are summed so the
            // total play time is kept.
            int from = i * src.Count / reserve;
            int to = (i + 1) * src.Count / reserve;
            int delay = 0;
            for (int j = from; j < to; j++) delay += src[j].Delay;
            (byte[] cellRgba, int cellWidth, int cellHeight) = ScaleToFit(src[from].Rgba, src[from].Width, src[from].Height, tileMaxEdge, flattenAlpha: false);
            // A cell's delay is capped at 5000 ms.
            cells[i] = (cellRgba, cellWidth, cellHeight, Math.Min(delay, 5000));
        }
        // The layout takes every cell to have cell 0's size, which holds when all frames share one
        // size.
        int cellWidthPx = cells[0].Width;
        int cellHeightPx = cells[0].Height;
        // rows counts cells across the sheet and gridColumns counts them down, giving a
        // near-square grid. For example, 32 cells gives 6 across (ceil of 5.66) and 6 down, with
        // the last 4 slots left zeroed; 10 cells gives 4 across and 3 down.
        int rows = (int)MathF.Ceiling(MathF.Sqrt(reserve));
        int gridColumns = (reserve + rows - 1) / rows;
        int sheetWidth = cellWidthPx * rows;
        int sheetHeight = cellHeightPx * gridColumns;
        var sheet = new byte[sheetWidth * sheetHeight * 4];
        for (int i = 0; i < reserve; i++)
        {
            int xOffset = i % rows * cellWidthPx;
            int yOffset = i / rows * cellHeightPx;
            byte[] frame = cells[i].Rgba;
            for (int y = 0; y < cellHeightPx; y++)
            {
                for (int x = 0; x < cellWidthPx; x++)
                {
                    int from = (y * cellWidthPx + x) * 4;
                    int to = ((yOffset + y) * sheetWidth + xOffset + x) * 4;
                    int alpha = frame[from + 3];
                    // Composites each pixel over white and makes it opaque, because JPEG keeps no
                    // alpha. Alpha 0 gives 255, alpha 255 keeps the color, and channel 0 at alpha
                    // 128 gives (0 + 255*127)/255 = 127.
                    sheet[to] = (byte)((frame[from] * alpha + 255 * (255 - alpha)) / 255);
                    sheet[to + 1] = (byte)((frame[from + 1] * alpha + 255 * (255 - alpha)) / 255);
                    sheet[to + 2] = (byte)((frame[from + 2] * alpha + 255 * (255 - alpha)) / 255);
                    sheet[to + 3] = 255;
                }
            }
        }
        using var encoded = new MemoryStream();
        new ImageWriter().WriteJpg(sheet, sheetWidth, sheetHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, encoded, jpegQuality);
        // The banner is cellWidth,cellHeight,rows and then one delay per cell, for example
        // 160,120,6,300,300,...
        var banner = new StringBuilder().Append(cellWidthPx).Append(',').Append(cellHeightPx).Append(',').Append(rows);
        foreach ((_, _, _, int cellDelay) in cells) banner.Append(',').Append(cellDelay);
        return (Convert.ToBase64String(encoded.ToArray()), banner.ToString());
    }

    private static (byte[] Rgba, int Width, int Height) ScaleToFit(byte[] source, int width, int height, int maxEdge, bool flattenAlpha)
    {
        // Dividing the int maxEdge by a float keeps the ratio fractional, and the min with 1 stops
        // enlarging. For example, 640x480 with maxEdge 160 gives scale 0.25 and 160x120, while
        // 100x80 stays 100x80.
        float scale = MathF.Min(1f, maxEdge / MathF.Max(width, height));
        int outWidth = Math.Max(1, (int)MathF.Round(width * scale));
        int outHeight = Math.Max(1, (int)MathF.Round(height * scale));
        // When no resize is needed, the same array is returned, or a copy when flattenAlpha is
        // true so the stored frame owns its pixels.
        if (outWidth == width && outHeight == height) return (flattenAlpha ? (byte[])source.Clone() : source, width, height);
        return (BoxDownsample(source, width, height, outWidth, outHeight), outWidth, outHeight);
    }

    /// <summary>긴 변을 maxEdge 이하로 줄여 JPEG로 인코딩한다.</summary>
    private static byte[] EncodeJpeg(byte[] source, int width, int height, int maxEdge)
    {
        float scale = MathF.Min(1f, maxEdge / MathF.Max(width, height));
        int outWidth = Math.Max(1, (int)MathF.Round(width * scale));
        int outHeight = Math.Max(1, (int)MathF.Round(height * scale));
        // Same sizing rule as ScaleToFit, with quality fixed at JpegQuality, whereas sprite sheets
        // use their config's quality.
        byte[] pixels = outWidth == width && outHeight == height ? source : BoxDownsample(source, width, height, outWidth, outHeight);
        using var encoded = new MemoryStream();
        new ImageWriter().WriteJpg(pixels, outWidth, outHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, encoded, JpegQuality);
        return encoded.ToArray();
    }

    /// <summary>원본 픽셀을 누락 없이 읽어 목표 크기의 평균값으로 나눈다.</summary>
    private static byte[] BoxDownsample(byte[] source, int width, int height, int outWidth, int outHeight)
    {
        var result = new byte[outWidth * outHeight * 4];
        for (int column = 0; column < outHeight; column++)
        {
            // Here column walks output rows and row walks output columns. Each output pixel
            // averages a span of at least one source pixel; for example, height 10 into 4 gives
            // rows 0-1, 2-4, 5-6 and 7-9, so each source row is used once.
            int top = column * height / outHeight;
            int bottom = Math.Max(top + 1, (column + 1) * height / outHeight);
            for (int row = 0; row < outWidth; row++)
            {
                int left = row * width / outWidth;
                int right = Math.Max(left + 1, (row + 1) * width / outWidth);
                long red = 0, green = 0, blue = 0, alpha = 0;
                int sampleCount = 0;
                for (int y = top; y < bottom; y++)
                {
                    for (int x = left; x < right; x++)
                    {
                        int index = (y * width + x) * 4;
                        red += source[index]; green += source[index + 1];
                        blue += source[index + 2]; alpha += source[index + 3];
                        sampleCount++;
                    }
                }
                int target = (column * outWidth + row) * 4;
                // Integer division truncates the averages, and alpha is averaged unweighted along
                // with the colors.
                result[target] = (byte)(red / sampleCount);
                result[target + 1] = (byte)(green / sampleCount);
                result[target + 2] = (byte)(blue / sampleCount);
                result[target + 3] = (byte)(alpha / sampleCount);
            }
        }
        return result;
    }

    /// <summary>셀 크기·열 수·품질을 이 순서로 낮춰 300,000자 한도를 지킨다.</summary>
    private static readonly (int MaxEdge, int Columns, int Quality)[] SheetConfigs =
    {
        (160, 32, 72), (128, 32, 70), (128, 24, 65), (96, 24, 65), (96, 16, 60),
    };
}
