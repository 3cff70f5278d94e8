/*
 * Draws the screen-wide light and weather effects for MainGame and runs the particle state behind
 * them. UpdateFrame derives the logical screen size and camera values from the viewport each frame
 * and advances the clock. When the chosen mode or intensity differs from what was last applied, it
 * calls ApplyEffect, which dispatches to a Spawn method that refills the shared particles2 array
 * and particleCount. StepSimulation then runs in fixed 1/60 s steps, easing particleCount toward
 * the target density before updating particles. The draw methods read that same array, using
 * M11/M12 as position, M22 as size, M21 as opacity or life and M32 as hue, while DrawFrame builds
 * its light show from elapsed time and HashToUnit alone.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Runtime.InteropServices;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Draws glowTexture2 centred on (x, y), with the origin at 31.5 and the scale divided by 31.
    /// The width and height are multiplied by GetScale(), so callers that want a fixed screen size
    /// divide by that scale first. For example, with a width of 62 and a scale of 1, the horizontal
    /// scale factor is 2.
    /// </summary>
    private void DrawGlow2(float x, float y, float width, float height, Color color)
    {
        float scale = GetScale();
        spriteBatch.Draw(glowTexture2, new Vector2(x, y), null, color, 0f, new Vector2(31.5f, 31.5f), new Vector2(width * scale / 31f, height * scale / 31f), SpriteEffects.None, 0f);
    }
    /// <summary>
    /// Draws beamTexture as a strip anchored at its left edge and vertical middle (origin 0, 63.5),
    /// so it starts at (x, y) and extends along the rotation. Length and thickness are divided by
    /// 256 and 128 to become scale factors. Unlike DrawGlow2, no GetScale factor is applied.
    /// </summary>
    private void DrawRing(float x, float y, float rotation, float length, float thickness, Color color)
    {
        spriteBatch.Draw(beamTexture, new Vector2(x, y), null, color, rotation, new Vector2(0f, 63.5f), new Vector2(length / 256f, thickness / 128f), SpriteEffects.None, 0f);
    }
    /// <summary>
    /// Maps an integer seed to a float in [0, 1) with no stored state, so the same seed gives the
    /// same value on every frame. DrawFrame relies on this to keep sparkle and twinkle layouts
    /// stable without storing anything.
    /// </summary>
    private static float HashToUnit(int seed)
    {
        // The multiply-add wraps on overflow because C# integer arithmetic is unchecked by
        // default, and the cast to uint keeps the bit pattern.
        uint state = (uint)(seed * 747796405 + -1403630843);
        // By C# precedence this reads (state >> ((state >> 28) + 4)) ^ state. The shift amount
        // therefore depends on the top four bits and ranges from 4 to 19, and the result is then
        // multiplied with wraparound.
        state = (state >> (int)(state >> 28) + 4 ^ state) * 277803737u;
        state ^= state >> 22;
        // Keeps the low 24 bits and divides by 2^24. The largest result is 16777215/16777216, so 1
        // is never returned, and 24 bits fit exactly in a float's mantissa.
        return (float)(state & 16777215) / 1.6777216E+07f;
    }
    /// <summary>
    /// Expects spriteBatch to be inside Begin when called, because it ends and restarts the batch.
    /// It leaves the batch begun with the default blend and the pixelScale transform. An early
    /// return at zero strength leaves the caller's batch untouched.
    /// </summary>
    private void DrawFrame()
    {
        CreateGlowTextures();
        float width = screenWidth;
        float height = screenHeight;
        double time = elapsedSeconds;
        // intensityPercent is clamped to 0..100 and mapped to 0..1, so 250 becomes 1.0 and a
        // negative value becomes 0.
        float strength = Math.Clamp(intensityPercent, 0, 100) / 100f;
        if (strength <= 0f)
        {
            return;
        }
        // pulse swings between 0 and 1 at 6.4 rad/s and brightens the beams and origin glows
        // below.
        float pulse = 0.5f + 0.5f * (float)Math.Sin(time * 6.4);
        (float, float, float) tint = InterpolatePalette(time);
        float red = tint.Item1;
        float green = tint.Item2;
        float blue = tint.Item3;
        spriteBatch.End();
        spriteBatch.Begin(SpriteSortMode.Deferred, additiveBlend, null, null, null, null, Matrix.CreateScale(pixelScale));
        // Lerps each channel from white toward the palette tint by strength. With strength 0.5 and
        // a red tint of 0.2, red becomes 1 + (0.2 - 1) * 0.5 = 0.6. At strength 0 this would stay
        // pure white, but that case has already returned.
        this.DrawQuad2(0f, 0f, width, height, new Color(1f + (red - 1f) * strength, 1f + (green - 1f) * strength, 1f + (blue - 1f) * strength, 1f));
        spriteBatch.End();
        // A null blend state makes SpriteBatch use its default alpha blending, so everything after
        // the tint quad is drawn normally.
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Matrix.CreateScale(pixelScale));
        float scale = GetScale();
        int sparkleCount;
        float diagonal;
        int twinkleCount;
        // Four large slow-moving colour blobs. ScratchBuffers must hold at least five entries,
        // because the beam palette below reads index 4.
        for (int blob = 0; blob < 4; blob++)
        {
            byte[] blobColor = ScratchBuffers[blob % 4];
            // The centre moves through width * (0.08..0.92), and each blob has its own slow
            // frequency and phase offset so the blobs do not move in step.
            float blobX = width * (0.5f + 0.42f * (float)Math.Sin(time * (0.11 + 0.03 * blob) + blob * 1.9));
            float blobY = height * (0.55f + 0.32f * (float)Math.Cos(time * (0.09 + 0.02 * blob) + blob * 2.7));
            // The size is divided by scale because DrawGlow2 multiplies it back, so each blob
            // spans 34% by 36% of the screen whatever the UI scale.
            this.DrawGlow2(blobX, blobY, width * 0.34f / scale, height * 0.36f / scale, ShadeColor(blobColor[0], blobColor[1], blobColor[2], 20f * strength));
        }
        {
            // Scales with strength and truncates, so strength 0.5 gives 36 sparkles and anything
            // below 1/72 gives none.
            sparkleCount = (int)(72f * strength);
            int sparkle = 0;
            for (; sparkle < sparkleCount; sparkle++)
            {
                // The three hash values come from disjoint seeds 3i+1..3i+3, so each sparkle keeps
                // the same random traits on every frame.
                float randomA = HashToUnit(sparkle * 3 + 1);
                float randomB = HashToUnit(sparkle * 3 + 2);
                float randomC = HashToUnit(sparkle * 3 + 3);
                // depth runs from 0.55 to 1.3 and scales both the size and the drift speed, so
                // larger sparkles move faster.
                float depth = 0.55f + 0.75f * randomA;
                float glowWidth = (13f + 17f * randomB) * depth;
                float glowHeight = glowWidth * 0.56f;
                // margin lets a sparkle slide fully off one edge before wrapping to the other. It
                // includes scale because DrawGlow2 enlarges the drawn size by scale.
                float margin = glowWidth * scale * 2.2f;
                float span = width + margin * 2f;
                // Even-indexed sparkles drift right and odd-indexed ones drift left.
                float direction = (sparkle & 1) == 0 ? 1f : -1f;
                // C# % keeps the sign of the dividend, so adding span and taking % again folds
                // negative positions back into [0, span). Subtracting margin then shifts the range
                // to [-margin, width + margin).
                float sparkleX = (float)(((randomC * span + time * width * (0.03 + 0.028 * randomB) * depth * direction) % span + span) % span) - margin;
                float offset = sparkleX / width - 0.5f;
                // The squared offset bows each path into a parabola, by at most 0.25 * 0.14 = 3.5%
                // of the height at the edges. It bends down for right-moving sparkles and up for
                // left-moving ones.
                float sparkleY = height * (0.1f + 0.88f * randomA) + direction * offset * offset * height * 0.14f;
                // flicker stays between 0.1 and 1 and scales the alpha of all three layers.
                float flicker = 0.55f + 0.45f * (float)Math.Sin(time * (1.1 + 1.9 * randomC) + sparkle * 2.4);
                // This index is non-negative as long as sparkle * 7 does not overflow.
                byte[] sparkleColor = ScratchBuffers[(sparkle * 7 + (int)(randomB * 5f)) % ScratchBuffers.Length];
                // Three concentric layers go from a wide faint halo to a near-white core.
                this.DrawGlow2(sparkleX, sparkleY, glowWidth * 2.3f, glowHeight * 2.3f, ShadeColor(sparkleColor[0], sparkleColor[1], sparkleColor[2], 46f * flicker));
                this.DrawGlow2(sparkleX, sparkleY, glowWidth * 1.15f, glowHeight * 1.15f, ShadeColor(sparkleColor[0], sparkleColor[1], sparkleColor[2], 150f * flicker));
                this.DrawGlow2(sparkleX, sparkleY, glowWidth * 0.55f, glowHeight * 0.55f, ShadeColor(255, 240, 255, 70f * flicker));
            }
        }
        // The screen diagonal sets beam and ray lengths, so they reach across the screen at any
        // aspect ratio.
        diagonal = MathF.Sqrt(width * width + height * height);
        // Four beams hang from the top edge. Beams 0 and 3 sit near the corners at full strength,
        // and beams 1 and 2 sit at the thirds at 60% strength.
        for (int beam = 0; beam < 4; beam++)
        {
            bool isOuter = beam == 0 || beam == 3;
            float baseWidth = width;
            float anchor = beam switch
            {
                2 => 0.67f,
                1 => 0.33f,
                0 => 0.035f,
                _ => 0.965f,
            };
            float originX = baseWidth * anchor;
            float originY = height * 0.03f;
            bool isLeft = beam < 2;
            // Screen y points down, so 90 degrees is straight down. The outer beams lean inward at
            // 48 and 132 degrees, and the inner beams point nearly straight down at 78 and 102
            // degrees.
            float baseAngle = isOuter ? (isLeft ? 48f : 132f) : (isLeft ? 78f : 102f);
            byte[][] palette = ScratchBuffers;
            int paletteIndex = beam switch
            {
                2 => 4,
                1 => 3,
                0 => 1,
                _ => 2,
            };
            byte[] beamColor = palette[paletteIndex];
            float beamStrength = ((isOuter ? 1f : 0.6f)) * strength;
            float glow;
            // Each beam is split into two rays placed 11 degrees either side of its base angle.
            // Each ray also sways by up to 20 degrees at its own rate.
            for (int side = 0; side < 2; side++)
            {
                float angle = (baseAngle + (((side == 0) ? (-1f) : 1f)) * 11f + 20f * (float)Math.Sin(time * (0.55 + 0.13 * beam + 0.09 * (double)side) + beam * 1.7 + (double)side * 2.3)) * (float)Math.PI / 180f;
                float length = diagonal * (isOuter ? 0.92f : 0.7f);
                // alpha runs from 58 to 84 with pulse, then is scaled by beamStrength. An inner
                // beam at full strength peaks at 84 * 0.6 = 50.4.
                float alpha = (58f + 26f * pulse) * beamStrength;
                this.DrawRing(originX, originY, angle, length, length * 0.3f, ShadeColor(beamColor[0], beamColor[1], beamColor[2], alpha));
                // A narrower, shorter near-white strip over the coloured one forms a bright core.
                this.DrawRing(originX, originY, angle, length * 0.8f, length * 0.11f, ShadeColor(255, 245, 255, alpha * 0.35f));
                // The tip glow sits 72% of the way along the ray.
                float tipX = originX + MathF.Cos(angle) * length * 0.72f;
                float tipY = originY + MathF.Sin(angle) * length * 0.72f;
                this.DrawGlow2(tipX, tipY, 62f, 30f, ShadeColor(beamColor[0], beamColor[1], beamColor[2], alpha * 0.9f));
            }
            // glow ranges from 0.8 to 1.0 times beamStrength and drives the two origin glows.
            glow = (0.8f + 0.2f * pulse) * beamStrength;
            this.DrawGlow2(originX, originY, 46f, 46f, ShadeColor(beamColor[0], beamColor[1], beamColor[2], 130f * glow));
            this.DrawGlow2(originX, originY, 15f, 15f, ShadeColor(255, 255, 255, 235f * glow));
        }
        // Two corner fans share the outer beams' x anchors. Each fan draws three rays spread
        // around a swaying centre angle.
        for (int corner = 0; corner < 2; corner++)
        {
            float cornerX = width * ((corner == 0) ? 0.035f : 0.965f);
            float cornerY = height * 0.03f;
            float centerAngle = ((corner == 0) ? 42f : 138f) + 16f * (float)Math.Sin(time * 0.42 + (double)corner * 2.1);
            // spread varies between 3 and 15 degrees, so the fan opens and closes over time.
            float spread = 9f + 6f * (float)Math.Sin(time * 0.7 + (double)corner);
            for (int ray = 0; ray < 3; ray++)
            {
                // ray - 1 is -1, 0 or +1, which places the rays one spread apart with the middle
                // ray on the centre angle.
                float rayAngle = (centerAngle + ((float)ray - 1f) * spread) * (float)Math.PI / 180f;
                // 1.2 times the diagonal is longer than any distance across the screen, so each
                // ray runs off screen.
                float endX = cornerX + MathF.Cos(rayAngle) * diagonal * 1.2f;
                float endY = cornerY + MathF.Sin(rayAngle) * diagonal * 1.2f;
                // Corner 0 uses buffers 0, 1, 2 and corner 1 uses 2, 0, 1.
                byte[] rayColor = ScratchBuffers[(ray + corner * 2) % 3];
                float rayStrength = (0.7f + 0.3f * (float)Math.Sin(time * 2.3 + (double)ray * 1.3 + (double)corner)) * strength;
                // A wide faint line is drawn first and a thin bright line over it, giving a
                // soft-edged ray.
                this.DrawLine(cornerX, cornerY, endX, endY, ShadeColor(rayColor[0], rayColor[1], rayColor[2], 22f * rayStrength), 4.5f);
                this.DrawLine(cornerX, cornerY, endX, endY, ShadeColor(rayColor[0], rayColor[1], rayColor[2], 105f * rayStrength), 0.8f);
            }
        }
        {
            // Up to 16 short-lived twinkles, scaled by strength.
            twinkleCount = (int)(16f * strength);
            int twinkle = 0;
            for (; twinkle < twinkleCount; twinkle++)
            {
                // Each twinkle has its own rate (0.45 to 0.8 cycles per second) and a phase offset
                // of up to 7 cycles, both from fixed hash seeds.
                double cycle = time * (0.45 + 0.35 * (double)HashToUnit(twinkle + 500)) + (double)HashToUnit(twinkle + 900) * 7.0;
                int cycleIndex = (int)Math.Floor(cycle);
                // The fractional part of the cycle goes through sin(frac * pi), rising from 0 to 1
                // and back to 0 once per cycle. Squaring it makes the flash sharper.
                float brightness = MathF.Sin((float)(cycle - (double)cycleIndex) * MathF.PI);
                brightness *= brightness;
                // Near-invisible twinkles are skipped.
                if (!(brightness < 0.03f))
                {
                    // The seed combines the twinkle index and the cycle number. For example,
                    // twinkle 2 in cycle 5 gives 262 + 4885 = 5147. This keeps the position fixed
                    // within one flash and moves it to a new spot on the next.
                    int seed = twinkle * 131 + cycleIndex * 977;
                    float twinkleX = width * (0.04f + 0.92f * HashToUnit(seed));
                    float twinkleY = height * (0.06f + 0.88f * HashToUnit(seed + 1));
                    // The size is multiplied by scale here and divided by it again in the draw
                    // calls. The net width before DrawGlow2's own scaling is (7..16) * brightness
                    // * 0.55.
                    float twinkleSize = (7f + 9f * HashToUnit(seed + 2)) * brightness * scale;
                    // Masking the sign bit keeps the index non-negative even if seed overflows to
                    // a negative value.
                    byte[] twinkleColor = ScratchBuffers[(seed & 0x7FFFFFFF) % ScratchBuffers.Length];
                    this.DrawGlow2(twinkleX, twinkleY, twinkleSize * 0.55f / scale, twinkleSize * 0.55f / scale, ShadeColor(twinkleColor[0], twinkleColor[1], twinkleColor[2], 170f * brightness));
                    this.DrawGlow2(twinkleX, twinkleY, twinkleSize * 0.2f / scale, twinkleSize * 0.2f / scale, ShadeColor(255, 255, 255, 220f * brightness));
                }
            }
        }
    }
    /// <summary>
    /// Replaces the particle array with 30 * density entries. Each starts at a random position,
    /// with a velocity of up to ±1 horizontally and ±0.6 vertically, a size of 4 to 7, a random
    /// phase in M31 and a hue in M32.
    /// </summary>
    private void SpawnOrbs(float density, int width, int height)
    {
        particleCount = (int)(30f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -1f + (float)random2.NextDouble() * 2f,
                M14 = -0.6f + (float)random2.NextDouble() * 1.2f,
                M21 = 1f,
                M22 = 4f + (float)random2.NextDouble() * 3f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0),
                M32 = (float)random2.NextDouble()
            };
        }
    }
    /// <summary>
    /// Moves each orb by a velocity that is itself nudged by sine and cosine terms of time plus the
    /// orb's phase. This gives each orb a wandering path.
    /// </summary>
    private void UpdateOrbs()
    {
        // The method does nothing until an effect has allocated particles.
        if (particles2 == null)
        {
            return;
        }

        int width = screenWidth;
        int height = screenHeight;
        float time = GetAnimationTime();
        // Loops over particleCount, which StepSimulation may lower below the array length while
        // density eases, so trailing entries are left as they are.
        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            particle.M13 += (float)Math.Sin(time * 0.7f + particle.M31) * 0.06f;
            particle.M14 += (float)Math.Cos(time * 0.9f + particle.M31) * 0.05f;
            // Clamping the speed stops the sinusoidal nudges from piling up into runaway speeds.
            particle.M13 = Math.Clamp(particle.M13, -2.2f, 2.2f);
            particle.M14 = Math.Clamp(particle.M14, -1.6f, 1.6f);
            particle.M11 += particle.M13;
            particle.M12 += particle.M14;
            // Positions wrap with a 20-unit margin, so an orb leaves one edge fully before
            // reappearing at the other.
            if (particle.M11 < -20f)
            {
                particle.M11 = width + 20;
            }
            else if (particle.M11 > width + 20)
            {
                particle.M11 = -20f;
            }

            if (particle.M12 < -20f)
            {
                particle.M12 = height + 20;
            }
            else if (particle.M12 > height + 20)
            {
                particle.M12 = -20f;
            }
        }
    }
    /// <summary>
    /// Draws each orb as two glows whose spacing and width follow a flapping factor.
    /// </summary>
    private void DrawOrbs()
    {
        if (!HasParticles())
        {
            return;
        }

        float time = GetAnimationTime();
        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            // flap is |sin|, so it beats twice per sine period and stays between 0 and 1.
            float flap = Math.Abs((float)Math.Sin(time * 6f + particle.M31));
            // 6.2832 is about 2 pi, so M32 in [0, 1) covers a full hue circle. Phase offsets of
            // about 120 and 240 degrees give red, green and blue values spread from 60 to 240.
            double hue = particle.M32 * 6.2832;
            int red = (int)(150.0 + 90.0 * Math.Sin(hue));
            int green = (int)(150.0 + 90.0 * Math.Sin(hue + 2.09));
            int blue = (int)(150.0 + 90.0 * Math.Sin(hue + 4.18));
            Color color = MakeColor(red, green, blue, 210);
            // wingWidth shrinks to 30% of the size at the bottom of a flap and returns to the full
            // size at the top.
            float wingWidth = particle.M22 * (0.3f + 0.7f * flap);
            this.DrawGlow(particle.M11 - wingWidth * 0.6f, particle.M12, wingWidth, particle.M22, color);
            this.DrawGlow(particle.M11 + wingWidth * 0.6f, particle.M12, wingWidth, particle.M22, color);
        }
    }
    /// <summary>
    /// Spawns 14 * density particles in the upper half of the screen, with an M13 of 1.5 to 3.5 and
    /// an M14 of zero.
    /// </summary>
    private void SpawnStars(float density, int width, int height)
    {
        particleCount = (int)(14f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, Math.Max(1, (int)((float)height * 0.5f))),
                M13 = 1.5f + (float)random2.NextDouble() * 2f,
                M14 = 0f,
                M21 = 1f,
                M22 = 6f + (float)random2.NextDouble() * 7f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }
    /// <summary>
    /// Draws each particle as two dark line segments meeting at its position. Their outer ends rise
    /// and fall together by up to half the size.
    /// </summary>
    private void DrawTrails()
    {
        if (!HasParticles())
        {
            return;
        }

        float time = GetAnimationTime();
        Color color = MakeColor(45, 45, 60, 200);
        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            float lift = particle.M22 * 0.5f * (float)Math.Sin(time * 5f + particle.M31);
            float span = particle.M22;
            this.DrawLine(particle.M11 - span, particle.M12 - lift, particle.M11, particle.M12, color, 2f);
            this.DrawLine(particle.M11, particle.M12, particle.M11 + span, particle.M12 - lift, color, 2f);
        }
    }
    /// <summary>
    /// Allocates 320 * density empty slots, each with zero life (M21 = 0). UpdateBursts fills them
    /// when a burst fires.
    /// </summary>
    private void ResetPool(float density)
    {
        particleCount = (int)(320f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M21 = 0f
            };
        }
    }
    /// <summary>
    /// Ages live sparks and sometimes launches a new burst into dead slots. A slot is live while
    /// M21 is above zero.
    /// </summary>
    private void UpdateBursts()
    {
        if (particles2 == null)
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            if (!(particle.M21 <= 0f))
            {
                // Gravity is added before drag, so each step a spark's velocity gains 0.06
                // downward and then keeps 98.5%.
                particle.M14 += 0.06f;
                particle.M13 *= 0.985f;
                particle.M14 *= 0.985f;
                particle.M11 += particle.M13;
                particle.M12 += particle.M14;
                // Life drops by 0.012 per step, so a spark starting at 1 lives 84 steps, which is
                // about 1.4 s at 60 steps per second.
                particle.M21 -= 0.012f;
            }
        }

        // A burst fires on about 3.5% of steps. The particleCount check keeps an empty pool from
        // spawning anything.
        if (particleCount <= 0 || !(random2.NextDouble() < 0.035))
        {
            return;
        }

        int width = screenWidth;
        int height = screenHeight;
        // The burst lands in the middle 70% of the width. Math.Max keeps the exclusive upper bound
        // above the lower one on tiny screens. With width 100 this is Next(15, 85), and with width
        // 1 it is Next(0, 1).
        float burstX = random2.Next((int)((float)width * 0.15f), Math.Max((int)((float)width * 0.15f) + 1, (int)((float)width * 0.85f)));
        float burstY = random2.Next((int)((float)height * 0.1f), Math.Max((int)((float)height * 0.1f) + 1, (int)((float)height * 0.5f)));
        // Every spark in one burst shares this hue.
        float hue = (float)random2.NextDouble();
        int maxSparks = 36;
        // Fills at most 36 dead slots, scanning from the start. A busy pool produces a smaller
        // burst, or none if no slot is free.
        for (int spawned = 0, index = 0; index < particleCount && spawned < maxSparks; index++)
        {
            ref FloatBlock spark = ref particles2[index];
            if (!(spark.M21 > 0f))
            {
                double angle = random2.NextDouble() * Math.PI * 2.0;
                // Speed is 2.5 to 6.5 in a random direction, so sparks spread out in a ring.
                float speed = 2.5f + (float)random2.NextDouble() * 4f;
                spark.M11 = burstX;
                spark.M12 = burstY;
                spark.M13 = (float)Math.Cos(angle) * speed;
                spark.M14 = (float)Math.Sin(angle) * speed;
                spark.M21 = 1f;
                spark.M22 = 1.5f + (float)random2.NextDouble() * 1.5f;
                spark.M32 = hue;
                spawned++;
            }
        }
    }
    private void DrawBubbles()
    {
        // A translucent dark-blue quad is drawn over the whole screen even when there are no
        // particles.
        this.DrawQuad2(0f, 0f, screenWidth, screenHeight, MakeColor(10, 14, 40, 80));
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            // Only live entries are drawn, and their alpha follows the remaining life, clamped to
            // 0..1 and scaled to 0..255.
            if (!(particle.M21 <= 0f))
            {
                double hue = particle.M32 * 6.2832;
                // The same hue mapping as the orbs, but with a brighter, paler range of 105 to
                // 255.
                int red = (int)(180.0 + 75.0 * Math.Sin(hue));
                int green = (int)(180.0 + 75.0 * Math.Sin(hue + 2.09));
                int blue = (int)(180.0 + 75.0 * Math.Sin(hue + 4.18));
                int alpha = (int)(Math.Clamp(particle.M21, 0f, 1f) * 255f);
                this.DrawGlow(particle.M11, particle.M12, particle.M22, particle.M22, MakeColor(red, green, blue, alpha));
            }
        }
    }
    /// <summary>
    /// Spawns 35 * density particles with upward velocity (M14 from -0.8 to -1.6), a slight
    /// horizontal drift, a size of 10 to 18 and an M21 of 0.9.
    /// </summary>
    private void SpawnEmbers(float density, int width, int height)
    {
        particleCount = (int)(35f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -0.2f + (float)random2.NextDouble() * 0.4f,
                M14 = -0.8f - (float)random2.NextDouble() * 0.8f,
                M21 = 0.9f,
                M22 = 10f + (float)random2.NextDouble() * 8f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0),
                M32 = (float)random2.NextDouble()
            };
        }
    }
    /// <summary>
    /// Draws each particle as a grey line hanging below it, a hue-tinted glow and a small white
    /// highlight above and to the left.
    /// </summary>
    private void DrawWisps()
    {
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            double hue = particle.M32 * 6.2832;
            int red = (int)(150.0 + 90.0 * Math.Sin(hue));
            int green = (int)(150.0 + 90.0 * Math.Sin(hue + 2.09));
            int blue = (int)(150.0 + 90.0 * Math.Sin(hue + 4.18));
            this.DrawLine(particle.M11, particle.M12 + particle.M22, particle.M11, particle.M12 + particle.M22 * 2.2f, MakeColor(200, 200, 200, 110), 1f);
            this.DrawGlow(particle.M11, particle.M12, particle.M22 * 0.8f, particle.M22, MakeColor(red, green, blue, 210));
            this.DrawGlow(particle.M11 - particle.M22 * 0.25f, particle.M12 - particle.M22 * 0.35f, particle.M22 * 0.18f, particle.M22 * 0.22f, MakeColor(255, 255, 255, 120));
        }
    }
    /// <summary>
    /// Spawns 28 * density particles with upward velocity, an M21 of 0.7 to 1.0 and a size of 8 to
    /// 16.
    /// </summary>
    private void SpawnSnow(float density, int width, int height)
    {
        particleCount = (int)(28f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -0.3f + (float)random2.NextDouble() * 0.6f,
                M14 = -0.7f - (float)random2.NextDouble() * 0.8f,
                M21 = 0.7f + (float)random2.NextDouble() * 0.3f,
                M22 = 8f + (float)random2.NextDouble() * 8f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }
    /// <summary>
    /// Draws each particle as a diamond (a square rotated 45 degrees) shifted down by a quarter of
    /// the size, with two overlapping round lobes above it on either side. Opacity comes from M21.
    /// </summary>
    private void DrawLeaves()
    {
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            float size = particle.M22;
            Color color = MakeColor(255, 90, 120, (int)(particle.M21 * 220f));
            float tipY = particle.M12 + size * 0.25f;
            float tipSize = size * 0.95f;
            this.DrawRotatedQuad(particle.M11, tipY, tipSize, tipSize, (float)Math.PI / 4f, color);
            this.DrawGlow(particle.M11 - size * 0.32f, particle.M12 - size * 0.02f, size * 0.42f, size * 0.42f, color);
            this.DrawGlow(particle.M11 + size * 0.32f, particle.M12 - size * 0.02f, size * 0.42f, size * 0.42f, color);
        }
    }
    /// <summary>
    /// Spawns 30 * density particles with upward velocity, an M21 of 0.8 to 1.0, a size of 8 to 14
    /// and a random hue.
    /// </summary>
    private void SpawnSmoke(float density, int width, int height)
    {
        particleCount = (int)(30f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -0.3f + (float)random2.NextDouble() * 0.6f,
                M14 = -0.8f - (float)random2.NextDouble() * 0.9f,
                M21 = 0.8f + (float)random2.NextDouble() * 0.2f,
                M22 = 8f + (float)random2.NextDouble() * 6f,
                M32 = (float)random2.NextDouble(),
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }
    /// <summary>
    /// Draws each particle as a tinted glow with a line rising 1.6 sizes from its right side and a
    /// short diagonal stroke from the top of that line down to the right.
    /// </summary>
    private void DrawSparkTrails()
    {
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            double hue = particle.M32 * 6.2832;
            int red = (int)(150.0 + 90.0 * Math.Sin(hue));
            int green = (int)(150.0 + 90.0 * Math.Sin(hue + 2.09));
            int blue = (int)(150.0 + 90.0 * Math.Sin(hue + 4.18));
            Color color = MakeColor(red, green, blue, (int)(particle.M21 * 220f));
            this.DrawGlow(particle.M11, particle.M12, particle.M22 * 0.55f, particle.M22 * 0.4f, color);
            this.DrawLine(particle.M11 + particle.M22 * 0.5f, particle.M12, particle.M11 + particle.M22 * 0.5f, particle.M12 - particle.M22 * 1.6f, color, 2f);
            this.DrawLine(particle.M11 + particle.M22 * 0.5f, particle.M12 - particle.M22 * 1.6f, particle.M11 + particle.M22 * 1.1f, particle.M12 - particle.M22 * 1.1f, color, 2f);
        }
    }
    /// <summary>
    /// Spawns 45 * density particles with upward velocity, an M21 of 0.6 to 0.9, a size of 8 to 22
    /// and a random hue.
    /// </summary>
    private void SpawnSpray(float density, int width, int height)
    {
        particleCount = (int)(45f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -0.4f + (float)random2.NextDouble() * 0.8f,
                M14 = -0.6f - (float)random2.NextDouble() * 0.9f,
                M21 = 0.6f + (float)random2.NextDouble() * 0.3f,
                M22 = 8f + (float)random2.NextDouble() * 14f,
                M32 = (float)random2.NextDouble(),
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }
    /// <summary>
    /// Draws each particle as an outlined circle with a faint fill of the same colour and a small
    /// white highlight at its upper left.
    /// </summary>
    private void DrawGlints()
    {
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            // The ring alpha is at most 120. The fill uses a quarter of it, and the highlight uses
            // its own scale of M21 * 180.
            int alpha = (int)(particle.M21 * 120f);
            double hue = particle.M32 * 6.2832;
            int red = (int)(200.0 + 55.0 * Math.Sin(hue));
            int green = (int)(200.0 + 55.0 * Math.Sin(hue + 2.09));
            int blue = (int)(200.0 + 55.0 * Math.Sin(hue + 4.18));
            this.DrawCircle(particle.M11, particle.M12, particle.M22, particle.M22, MakeColor(red, green, blue, alpha), 1.5f);
            this.DrawGlow(particle.M11, particle.M12, particle.M22, particle.M22, MakeColor(red, green, blue, (int)((float)alpha * 0.25f)));
            this.DrawGlow(particle.M11 - particle.M22 * 0.3f, particle.M12 - particle.M22 * 0.3f, particle.M22 * 0.18f, particle.M22 * 0.18f, MakeColor(255, 255, 255, (int)(particle.M21 * 180f)));
        }
    }
    /// <summary>
    /// Spawns 80 * density large particles, sized 55 to 140, with slow drift in both directions.
    /// Math.Max keeps Random.Next valid if width or height is 0.
    /// </summary>
    private void SpawnStreaks(float density, int width, int height)
    {
        particleCount = (int)(80f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, Math.Max(1, width)),
                M12 = random2.Next(0, Math.Max(1, height)),
                M13 = -0.5f + (float)random2.NextDouble() * 1f,
                M14 = -0.3f + (float)random2.NextDouble() * 0.6f,
                M21 = 0.6f + (float)random2.NextDouble() * 0.4f,
                M22 = 55f + (float)random2.NextDouble() * 85f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }
    /// <summary>
    /// Three stacked glows of shrinking size build a soft centre, but each one is very faint, since
    /// alpha is only M21 * 9, which is 5 to 9.
    /// </summary>
    private void DrawPetals()
    {
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            int alpha = (int)(particle.M21 * 9f);
            Color color = MakeColor(222, 228, 240, alpha);
            this.DrawGlow(particle.M11, particle.M12, particle.M22, particle.M22 * 0.62f, color);
            this.DrawGlow(particle.M11, particle.M12, particle.M22 * 0.66f, particle.M22 * 0.42f, color);
            this.DrawGlow(particle.M11, particle.M12, particle.M22 * 0.36f, particle.M22 * 0.26f, color);
        }
    }
    /// <summary>
    /// Spawns 200 * density small particles, sized 1.5 to 4. Their M13 and M14 are both positive
    /// and they have no phase or hue.
    /// </summary>
    private void SpawnDust2(float density, int width, int height)
    {
        particleCount = (int)(200f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = 1.5f + (float)random2.NextDouble() * 2f,
                M14 = 0.2f + (float)random2.NextDouble() * 0.5f,
                M21 = 0.3f + (float)random2.NextDouble() * 0.4f,
                M22 = 1.5f + (float)random2.NextDouble() * 2.5f
            };
        }
    }
    /// <summary>
    /// The backdrop alpha follows intensity and, when density easing is on, the current eased
    /// density. For example, intensity 80 with density 0.5 gives alpha (int)(45 * 0.4) = 18.
    /// </summary>
    private void DrawGlowBackdrop()
    {
        float strength = Math.Clamp(intensityPercent, 0, 100) / 100f * (easeDensity ? Math.Clamp(currentDensity, 0f, 1f) : 1f);
        this.DrawQuad2(0f, 0f, screenWidth, screenHeight, MakeColor(200, 170, 80, (int)(45f * strength)));
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            this.DrawGlow(particle.M11, particle.M12, particle.M22, particle.M22, MakeColor(190, 160, 90, (int)(particle.M21 * 180f)));
        }
    }
    /// <summary>
    /// Spawns 95 * density small particles with slow drift in both directions and a random phase in
    /// M31.
    /// </summary>
    private void SpawnFireflies(float density, int width, int height)
    {
        particleCount = (int)(95f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -0.5f + (float)random2.NextDouble() * 1f,
                M14 = -0.5f + (float)random2.NextDouble() * 1f,
                M21 = 1f,
                M22 = 1.5f + (float)random2.NextDouble() * 2f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }
    private void DrawFireflies()
    {
        if (!HasParticles())
        {
            return;
        }

        float time = GetAnimationTime();
        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            // glow swings between 0 and 1 at twice the animation time plus each particle's own
            // phase, so the particles pulse out of step.
            float glow = 0.5f + 0.5f * (float)Math.Sin((double)(time * 2f + particle.M31));
            if (glow < 0f)
            {
                glow = 0f;
            }
            // A wide halo three times the size with alpha up to 60, then a bright core with alpha
            // up to 230.
            this.DrawGlow(particle.M11, particle.M12, particle.M22 * 3f, particle.M22 * 3f, MakeColor(180, 255, 120, (int)(glow * 60f)));
            this.DrawGlow(particle.M11, particle.M12, particle.M22, particle.M22, MakeColor(220, 255, 170, (int)(glow * 230f)));
        }
    }
    /// <summary>
    /// Spawns 90 * density particles drifting upward, with an M21 of 0.7 to 1.0 and a size of 2.5
    /// to 5.
    /// </summary>
    private void SpawnSparkles(float density, int width, int height)
    {
        particleCount = (int)(90f * density);
        particles2 = new FloatBlock[particleCount];
        for (int index = 0; index < particleCount; index++)
        {
            particles2[index] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -0.4f + (float)random2.NextDouble() * 0.8f,
                M14 = -0.5f - (float)random2.NextDouble() * 0.7f,
                M21 = 0.7f + (float)random2.NextDouble() * 0.3f,
                M22 = 2.5f + (float)random2.NextDouble() * 2.5f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }
    private void DrawHaze()
    {
        if (!HasParticles())
        {
            return;
        }

        for (int index = 0; index < particleCount; index++)
        {
            ref FloatBlock particle = ref particles2[index];
            this.DrawGlow(particle.M11, particle.M12, particle.M22 * 1.9f, particle.M22 * 1.9f, MakeColor(255, 255, 255, (int)(particle.M21 * 55f)));
            this.DrawGlow(particle.M11, particle.M12, particle.M22 * 0.5f, particle.M22 * 0.5f, MakeColor(255, 255, 250, (int)(particle.M21 * 210f)));
        }
    }
    /// <summary>
    /// Animation time is derived from cellSize, not from elapsedSeconds, so animations that call
    /// this move only as cellSize changes.
    /// </summary>
    private float GetAnimationTime()
    {
        return cellSize * 0.05f;
    }
    /// <summary>
    /// Sets the density target as a 0..1 fraction, clamping the percent, so 150 becomes 1.0. Unless
    /// immediate is set, StepSimulation eases currentDensity toward the target by 2% of the gap per
    /// step.
    /// </summary>
    private void SetDensity(int percent, bool immediate)
    {
        targetDensity = Math.Clamp(percent, 0, 100) / 100f;
        if (immediate)
        {
            currentDensity = targetDensity;
        }
    }
    private void ResetState()
    {
        // Setting both mode and appliedEffect to 0 means no effect runs, and the next non-zero
        // mode triggers ApplyEffect.
        mode = 0;
        appliedEffect = 0;
        particles2 = null;
        particleCount = 0;
        baseParticleCount = 0;
        hasPreviousPointer = false;
        shakeStrength = 0f;
        shakeX = 0f;
        shakeY = 0f;
        flashAmount = 0f;
        ResetState4();
    }
    /// <summary>
    /// Must run once per frame before drawing, because the draw methods read the screen size,
    /// pixelScale and elapsedSeconds set here.
    /// </summary>
    private void UpdateFrame(float deltaSeconds, Viewport viewport, Matrix transform)
    {
        // pixelScale never falls below 0.1, which bounds the divisions below.
        pixelScale = Math.Max(0.1f, uiScaler.MinimumScale);
        // The logical screen size is the viewport divided by pixelScale and rounded up, with a
        // minimum of 1. For example, 1920 px at scale 1.5 gives 1280.
        screenWidth = Math.Max(1, (int)MathF.Ceiling((float)viewport.Width / pixelScale));
        screenHeight = Math.Max(1, (int)MathF.Ceiling((float)viewport.Height / pixelScale));
        rawViewHeight = Math.Max(1, viewport.Height);
        // Zoom is read from the transform's M11 and kept above zero so the offset divisions cannot
        // divide by zero.
        cameraZoom = Math.Max(0.0001f, transform.M11);
        // Converts the viewport centre into world coordinates by undoing the translation and the
        // zoom.
        cameraOffsetX = ((float)viewport.Width / 2f - transform.Translation.X) / cameraZoom;
        cameraOffsetY = ((float)viewport.Height / 2f - transform.Translation.Y) / cameraZoom;
        // Each frame adds at most 0.1 s to the clock, so a long stall does not make DrawFrame's
        // animation jump.
        elapsedSeconds += Math.Clamp(deltaSeconds, 0f, 0.1f);
        this.UpdateSimulation(deltaSeconds);
        // Mode 0 frees any particles, zeroes the shake and drops the accumulated time, so enabling
        // an effect later starts from a clean state.
        if (mode == 0)
        {
            if (appliedEffect != 0)
            {
                appliedEffect = 0;
                particleCount = 0;
                particles2 = null;
            }
            shakeStrength = 0f;
            shakeX = 0f;
            shakeY = 0f;
            frameAccumulator = 0f;
            return;
        }
        // A change in either the mode or the intensity respawns the effect from scratch.
        if (mode != appliedEffect || intensityPercent != appliedIntensity)
        {
            this.ApplyEffect(mode);
        }
        // Adding at most 1/15 s per frame caps the catch-up at four 1/60 s steps. For example, a
        // 0.04 s frame runs two steps and carries about 0.0067 s forward.
        frameAccumulator += Math.Min(deltaSeconds, 0.06666667f);
        while (frameAccumulator >= 0.016666668f)
        {
            frameAccumulator -= 0.016666668f;
            StepSimulation();
        }
    }
    /// <summary>
    /// The order matters: shake, then density easing, then particle updates, so updates see the
    /// particle count for this step.
    /// </summary>
    private void StepSimulation()
    {
        UpdateShake();
        if (easeDensity && baseParticleCount > 0)
        {
            // Easing closes 2% of the gap per step. With base 100, current 0.5 and target 1, this
            // gives 0.51 and a count of 51, with the count truncated.
            currentDensity += (targetDensity - currentDensity) * 0.02f;
            particleCount = (int)((float)baseParticleCount * currentDensity);
        }
        else
        {
            // Without easing, the whole spawned array stays active.
            particleCount = baseParticleCount;
        }

        UpdateParticles();
    }
    /// <summary>
    /// Records the effect and intensity first, so UpdateFrame does not call this again on the next
    /// frame.
    /// </summary>
    private void ApplyEffect(int effect)
    {
        appliedEffect = effect;
        appliedIntensity = intensityPercent;
        int width = screenWidth;
        int height = screenHeight;
        // Spawn density comes from intensity alone. targetDensity only scales the count later,
        // through the easing in StepSimulation.
        float density = Math.Clamp(intensityPercent, 0, 100) / 100f;
        switch (effect)
        {
            case 1:
                this.SpawnRaindrops(density, width, height);
                break;
            case 2:
                this.SpawnMist(density, width, height);
                break;
            case 3:
                this.SpawnBubbles(density, width, height);
                break;
            case 4:
                this.InitStars(density, width, height);
                break;
            case 5:
                this.SpawnEmbers2(density, width, height);
                break;
            case 6:
                this.SpawnFireflies(density, width, height);
                break;
            case 7:
                this.SpawnRainStreaks(density, width, height);
                break;
            case 8:
                this.SpawnStreaks(density, width, height);
                break;
            case 9:
                this.SpawnStarfield(density, width, height);
                break;
            case 10:
                ClearStars();
                break;
            case 11:
                this.SpawnSparkles(density, width, height);
                break;
            case 12:
                this.SpawnLeaves(density, width, height);
                break;
            case 13:
                this.ResetPool(density);
                break;
            case 14:
                ClearParticles2();
                break;
            case 15:
                this.SpawnRain(density, width, height);
                break;
            case 16:
                this.SpawnOrbs(density, width, height);
                break;
            case 17:
                this.SpawnEmbers(density, width, height);
                break;
            case 18:
                this.SpawnDust2(density, width, height);
                break;
            case 19:
                this.SpawnSnowflakes(density, width, height);
                break;
            case 20:
                this.SpawnSnow(density, width, height);
                break;
            case 21:
                this.SpawnSmoke(density, width, height);
                break;
            case 22:
                this.SpawnSmoke2(density, width, height);
                break;
            case 23:
                this.SpawnDust(density, width, height);
                break;
            case 24:
                this.SpawnSpray(density, width, height);
                break;
            case 25:
                this.SpawnStars(density, width, height);
                break;
            case 26:
                this.SpawnPetals(density, width, height);
                break;
            case 27:
                ClearParticles();
                break;
            case 28:
                ResetParticles();
                break;
            case 29:
                this.SpawnFireflies2(density, width, height);
                break;
            // Unknown effect codes clear the particles.
            default:
                particleCount = 0;
                particles2 = null;
                break;
        }
        // The count the Spawn method set becomes the baseline that density easing scales, so it
        // must be read after the switch.
        baseParticleCount = particleCount;
    }
}
