/*
 * Recolours 32-bit pixel buffers in place, reading each pixel as blue, green, red, alpha bytes.
 * Both methods first reduce a pixel to a luminance value and scale it by a tint colour.
 * ApplyHueSaturation then reshapes that tinted colour with saturation and brightness percentages,
 * and hands the neutral 100/100 case to ApplyTint. Rows run in parallel through Parallel.For, and
 * each row touches only its own bytes, so the buffer needs no locking.
 */
using System;
using System.Threading.Tasks;

namespace MapData;

public static class ImageEffects
{
    public static void ApplyTint(byte[] pixels, int width, int height, byte red, byte green, byte blue)
    {
        if (pixels == null || width <= 0 || height <= 0)
        {
            return;
        }

        // The buffer must hold at least four bytes per pixel; a shorter buffer is left untouched.
        if (pixels.Length < width * height * 4)
        {
            return;
        }

        Parallel.For(0, height, row =>
        {
            for (int i = 0; i < width; i++)
            {
                int index = (row * width + i) * 4;
                byte b = pixels[index];
                byte g = pixels[index + 1];
                byte r = pixels[index + 2];
                byte alpha = pixels[index + 3];
                // The weights sum to one, so gray stays within 0..255, and each channel becomes
                // gray*tint/255. For example, gray 128 with tint (255,128,0) gives red 128, green
                // 64 and blue 0, and alpha is written back unchanged.
                int gray = (int)(b * 0.114 + (double)g * 0.587 + (double)r * 0.299);
                pixels[index] = (byte)Math.Min(255, gray * blue / 255);
                pixels[index + 1] = (byte)Math.Min(255, gray * green / 255);
                pixels[index + 2] = (byte)Math.Min(255, gray * red / 255);
                pixels[index + 3] = alpha;
            }
        });
    }

    public static void ApplyHueSaturation(byte[] pixels, int width, int height, byte red, byte green, byte blue, int saturation, int brightness)
    {
        // 100 is the neutral percentage for both values, so this case reduces to a plain tint.
        if (saturation == 100 && brightness == 100)
        {
            ApplyTint(pixels, width, height, red, green, blue);
            return;
        }

        if (pixels == null || width <= 0 || height <= 0)
        {
            return;
        }

        if (pixels.Length < width * height * 4)
        {
            return;
        }

        // Negative percentages clamp to zero, which turns the result fully gray (saturation) or
        // black (brightness).
        float saturationScale = (float)Math.Max(0, saturation) / 100f;
        float brightnessScale = (float)Math.Max(0, brightness) / 100f;
        Parallel.For(0, height, row =>
        {
            for (int i = 0; i < width; i++)
            {
                int index = (row * width + i) * 4;
                float gray = (int)(pixels[index] * 0.114 + (double)pixels[index + 1] * 0.587 + (double)pixels[index + 2] * 0.299);
                float blueValue = gray * (float)blue / 255f;
                float greenValue = gray * (float)green / 255f;
                float redValue = gray * (float)red / 255f;
                float max = Math.Max(redValue, Math.Max(greenValue, blueValue));
                float min = Math.Min(redValue, Math.Min(greenValue, blueValue));
                float value = Math.Min(255f, max * brightnessScale);
                // Near-equal channels have no hue to scale, so the pixel becomes a gray at the
                // brightened maximum; this branch also keeps max above zero for the division
                // below.
                if (max - min < 0.5f)
                {
                    byte level = (byte)value;
                    pixels[index] = level;
                    pixels[index + 1] = level;
                    pixels[index + 2] = level;
                    continue;
                }

                // strength is the HSV saturation times the scale, capped at 1, and each channel
                // becomes value*(1-strength*(max-c)/range). The largest channel therefore gets
                // value and the smallest gets value*(1-strength). Example: tinted (128, 64.25, 0)
                // with brightness 150 and saturation 100 gives value 192 and strength 1, so the
                // output is red 192, green 96, blue 0. Alpha bytes are never written here.
                float strength = Math.Min(1f, (max - min) / max * saturationScale);
                float range = max - min;
                pixels[index] = (byte)(value * (1f - strength * (max - blueValue) / range));
                pixels[index + 1] = (byte)(value * (1f - strength * (max - greenValue) / range));
                pixels[index + 2] = (byte)(value * (1f - strength * (max - redValue) / range));
            }
        });
    }
}
