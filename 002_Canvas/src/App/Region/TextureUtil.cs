/*
 * Converts BGRA pixel buffers to the RGBA byte order of a default Texture2D and uploads them;
 * TextureCache uses CreateTextureFromBgra for this. PadTransparentPixels also softens sprite
 * edges: it blends border pixels with their opaque neighbours and premultiplies color by the new
 * alpha.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region;

internal static class TextureUtil {
    /// <summary>
    /// Returns a new array with bytes 0 and 2 of each 4-byte pixel exchanged and leaves the input
    /// unchanged. The length must be a multiple of 4.
    /// </summary>
    public static byte[] SwapRedBlue(byte[] pixels) {
        byte[] result = new byte[pixels.Length];
        for (int i = 0; i < pixels.Length; i += 4) {
            result[i] = pixels[i + 2];
            result[i + 1] = pixels[i + 1];
            result[i + 2] = pixels[i];
            result[i + 3] = pixels[i + 3];
        }

        return result;
    }

    /// <summary>
    /// Writes into the swapped copy but reads neighbours from the BGRA input, so an edited pixel
    /// never affects later ones. Only fully opaque or fully transparent pixels change; partial
    /// alpha passes through.
    /// </summary>
    public static byte[] PadTransparentPixels(byte[] pixels, int width, int height) {
        byte[] result = SwapRedBlue(pixels);
        // Images smaller than 2×2, or buffers shorter than width × height × 4, are returned
        // swapped only.
        if (width < 2 || height < 2 || pixels.Length < width * height * 4) {
            return result;
        }

        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width; x++) {
                int index = (y * width + x) * 4;
                bool opaque = pixels[index + 3] == 255;
                if (!opaque && pixels[index + 3] != 0) {
                    continue;
                }

                int weightSum = 0;
                int orthogonalCount = 0;
                int red = 0;
                int green = 0;
                int blue = 0;
                for (int dy = -1; dy <= 1; dy++) {
                    int ny = y + dy;
                    if (ny < 0 || ny >= height) {
                        continue;
                    }

                    for (int dx = -1; dx <= 1; dx++) {
                        if (dx == 0 && dy == 0) {
                            continue;
                        }

                        int nx = x + dx;
                        if (nx < 0 || nx >= width) {
                            continue;
                        }

                        int neighbor = (ny * width + nx) * 4;
                        if (pixels[neighbor + 3] != 255) {
                            continue;
                        }

                        // Edge neighbours weigh 2 and corner neighbours 1, so weightSum ranges
                        // from 0 to 12; only fully opaque neighbours add to it.
                        bool orthogonal = dx == 0 || dy == 0;
                        int weight = orthogonal ? 2 : 1;
                        if (orthogonal) {
                            orthogonalCount++;
                        }
                        weightSum += weight;
                        // The source is BGRA, so byte 2 holds red. The result is already RGBA, so
                        // red is written to byte 0.
                        red += pixels[neighbor + 2] * weight;
                        green += pixels[neighbor + 1] * weight;
                        blue += pixels[neighbor] * weight;
                    }
                }

                if (opaque) {
                    // An opaque pixel with fewer than 2 opaque edge neighbours is faded. A lone
                    // pixel gets (4 + 0) × 255 / 16 = 63; one with one edge and two corner
                    // neighbours gets (4 + 4) × 255 / 16 = 127.
                    if (orthogonalCount < 2) {
                        int alpha = (4 + weightSum) * 255 / 16;
                        result[index] = (byte)(result[index] * alpha / 255);
                        result[index + 1] = (byte)(result[index + 1] * alpha / 255);
                        result[index + 2] = (byte)(result[index + 2] * alpha / 255);
                        result[index + 3] = (byte)alpha;
                    }
                } else if (weightSum > 0) {
                    // A transparent pixel takes the weighted mean neighbour color at weightSum/16
                    // alpha; with all eight neighbours opaque, alpha is 12 × 255 / 16 = 191.
                    int alpha = weightSum * 255 / 16;
                    result[index] = (byte)(red / weightSum * alpha / 255);
                    result[index + 1] = (byte)(green / weightSum * alpha / 255);
                    result[index + 2] = (byte)(blue / weightSum * alpha / 255);
                    result[index + 3] = (byte)alpha;
                }
            }
        }

        return result;
    }

    public static void SwapRedBlueInPlace(byte[] pixels, int length) {
        // Swaps only whole pixels within the first length bytes; a trailing partial pixel is left
        // unchanged.
        for (int i = 0; i + 3 < length; i += 4) {
            ref byte first = ref pixels[i];
            ref byte third = ref pixels[i + 2];
            byte thirdValue = pixels[i + 2];
            byte firstValue = pixels[i];
            first = thirdValue;
            third = firstValue;
        }
    }

    public static Texture2D CreateTexture(GraphicsDevice device, byte[] pixels, int width, int height) {
        // The default Color format expects width × height × 4 bytes in RGBA order.
        Texture2D texture = new(device, width, height);
        texture.SetData(pixels);
        return texture;
    }

    public static Texture2D CreateTextureFromBgra(GraphicsDevice device, byte[] pixels, int width, int height) {
        return CreateTexture(device, SwapRedBlue(pixels), width, height);
    }
}
