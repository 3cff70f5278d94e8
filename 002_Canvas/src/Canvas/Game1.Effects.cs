/*
 * Runs a set of full-screen ambient effects chosen by the integer appliedEffect. Spawn* methods
 * fill the shared particles2 array and particleCount. UpdateParticles advances those particles,
 * along with the flash, gust, comet and fade state, once per call, and DrawScene picks the
 * matching Draw* routine. The particle slots are reused per effect: M11/M12 hold the position and
 * M13/M14 the per-call velocity. The other slots hold opacity, size, phase or angle, depending on
 * which Spawn method filled them. Drawing goes through a few primitives built on spriteBatch,
 * pixelTexture and a lazily built round glow texture, so every Draw* routine must run between the
 * Begin and End issued in DrawScene.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Advances one frame of effect state. Effects 13 and 16 hand off to their own update routines
    /// and skip the particle loop. Every other effect moves the particles2 entries by their
    /// velocity and shifts them to offset camera pan and zoom. It then adds a per-effect sway and
    /// wraps or respawns entries that leave the screen. Afterwards it updates the flash for effects
    /// 7 and 29 and the comet for effect 9.
    /// </summary>
    private void UpdateParticles()

    {
        // Effect 10 fades in by 0.012 per call, so starting from 0 it reaches the 1.0 cap after 84
        // calls; this runs before the early returns below.
        if (appliedEffect == 10 && fadeAmount < 1f)
        {
            fadeAmount = Math.Min(1f, fadeAmount + 0.012f);
        }
        if (appliedEffect == 13)
        {
            UpdateBursts();
            return;
        }
        if (appliedEffect == 16)
        {
            UpdateOrbs();
            return;
        }
        // There is nothing to move after ClearParticles2 or a zero-count spawn; the flash and
        // comet updates further down are also skipped in that case.
        if (particles2 == null || particleCount == 0)
        {
            return;
        }
        int num = screenWidth;
        int num2 = screenHeight;
        float num3 = GetAnimationTime();
        float num4 = cameraOffsetX;
        float num5 = cameraOffsetY;
        float num6 = 0f;
        float num7 = 0f;
        float num8 = 0f;
        float num9 = 0f;
        // Pan compensation needs a previous sample, so the first call after hasPreviousPointer is
        // cleared moves nothing and only records the current offset and zoom.
        if (hasPreviousPointer)
        {
            // Pan delta since the last call is converted by cameraZoom / pixelScale and clamped to
            // ±28 units, so a large jump cannot throw the whole field off screen in one call.
            float num10 = cameraZoom / pixelScale;
            num6 = (num4 - previousPointerX) * num10;
            num7 = (num5 - previousPointerY) * num10;
            num6 = Math.Clamp(num6, -28f, 28f);
            num7 = Math.Clamp(num7, -28f, 28f);
            // When pixelScale changed, particles shift by half the screen size times the change in
            // 1/scale, which keeps them anchored about the screen centre. Example: width 800,
            // previous zoom 1 and new scale 2 give (1/2 − 1) = −0.5 and an x shift of
            // 800·2/2·(−0.5) = −400.
            if (Math.Abs(pixelScale - previousZoom) > 0.0001f)
            {
                float num11 = 1f / pixelScale - 1f / previousZoom;
                num8 = (float)screenWidth * pixelScale / 2f * num11;
                num9 = (float)screenHeight * pixelScale / 2f * num11;
            }
        }
        // Stored on every call, so the next call measures only the movement since this one.
        previousPointerX = num4;
        previousPointerY = num5;
        previousZoom = pixelScale;
        hasPreviousPointer = true;
        // The pan shift is damped to 85%; a 10-unit pan at ratio 1 moves particles back by 8.5
        // units.
        num6 *= 0.85f;
        num7 *= 0.85f;
        // The gust decays by 5% per call and snaps to zero below 0.05; about once in 250 calls a
        // new gust between 3 and 7 starts.
        gustStrength *= 0.95f;
        if (gustStrength < 0.05f)
        {
            gustStrength = 0f;
        }
        if (random2.NextDouble() < 0.004)
        {
            gustStrength = 3f + (float)random2.NextDouble() * 4f;
        }
        // Horizontal wind shared by the sway branches: a slow sine of amplitude 1.2 plus the
        // current gust.
        float num12 = (float)Math.Sin(num3 * 0.25f) * 1.2f + gustStrength;
        for (int i = 0; i < particleCount; i++)
        {
            // The entry is updated in place through a ref, so the changes land in the array
            // itself.
            ref FloatBlock reference = ref particles2[i];
            // Moves by the velocity in M13/M14, then applies the pan and zoom compensation
            // computed above.
            reference.M11 += reference.M13;
            reference.M12 += reference.M14;
            reference.M11 -= num6;
            reference.M12 -= num7;
            reference.M11 += num8;
            reference.M12 += num9;
            // Per-effect sway. M31 is a per-particle phase, so neighbours do not move in step.
            // Effects not listed here only drift by their velocity.
            if (appliedEffect == 2)
            {
                reference.M11 += (float)Math.Sin(num3 + reference.M31) * 2f;
                reference.M11 += num12 * 0.5f;
            }
            else if (appliedEffect == 3 || appliedEffect == 5 || appliedEffect == 22 || appliedEffect == 26)
            {
                reference.M11 += (float)Math.Sin(num3 + reference.M31) * 4f;
                reference.M11 += num12;
                // These effects also advance M32, which their draw routines read as a tumble
                // angle; a gust makes them spin faster.
                reference.M32 += 0.02f + gustStrength * 0.01f;
            }
            else if (appliedEffect == 23)
            {
                reference.M11 += num12 * 1.5f + (float)Math.Sin(num3 * 2f + reference.M31) * 1.5f;
            }
            else if (appliedEffect == 20 || appliedEffect == 21 || appliedEffect == 24)
            {
                reference.M11 += (float)Math.Sin(num3 * 0.6f + reference.M31) * 1.2f;
            }
            else if (appliedEffect == 11)
            {
                reference.M11 += (float)Math.Sin(num3 * 0.7f + reference.M31) * 1.6f;
                reference.M11 += num12 * 0.7f;
            }
            else if (appliedEffect == 17)
            {
                reference.M11 += (float)Math.Sin(num3 * 0.5f + reference.M31) * 0.8f;
            }
            else if (appliedEffect == 4)
            {
                reference.M11 += (float)Math.Sin(num3 + reference.M31) * 0.8f;
            }
            else if (appliedEffect == 6)
            {
                reference.M11 += (float)Math.Sin(num3 + reference.M31) * 1.2f;
                reference.M12 += (float)Math.Cos(num3 * 0.8f + reference.M31) * 0.8f;
            }
            else if (appliedEffect == 8)
            {
                reference.M11 += (float)Math.Sin(num3 * 0.3f + reference.M31) * 0.5f;
                reference.M12 += (float)Math.Cos(num3 * 0.22f + reference.M31) * 0.35f;
            }
            else if (appliedEffect == 29)
            {
                // Effect 29 advances M32 by a fixed 0.09 per call; DrawVortex uses it to rotate
                // each particle's spokes.
                reference.M32 += 0.09f;
                reference.M11 += (float)Math.Sin(num3 * 0.8f + reference.M31) * 1.4f;
                reference.M12 += (float)Math.Cos(num3 * 0.7f + reference.M31) * 1f;
            }
            // Effect 8 wraps on both axes through a 300-unit margin beyond each edge and skips the
            // respawn rules below.
            if (appliedEffect == 8)
            {
                if (reference.M11 > (float)(num + 300))
                {
                    reference.M11 = -300f;
                }
                else if (reference.M11 < -300f)
                {
                    reference.M11 = num + 300;
                }
                if (reference.M12 > (float)(num2 + 300))
                {
                    reference.M12 = -300f;
                }
                else if (reference.M12 < -300f)
                {
                    reference.M12 = num2 + 300;
                }
                continue;
            }
            // A particle falling out the bottom respawns just above the top, with y in −50..−1, at
            // a random x.
            if (reference.M12 > (float)(num2 + 20))
            {
                reference.M12 = random2.Next(-50, 0);
                reference.M11 = random2.Next(0, num);
            }
            // For these effects a particle leaving through the top respawns up to 20 units below
            // the bottom edge at a random x.
            if (reference.M12 < -20f && (appliedEffect == 4 || appliedEffect == 6 || appliedEffect == 11 || appliedEffect == 17 || appliedEffect == 20 || appliedEffect == 21 || appliedEffect == 24 || appliedEffect == 29))
            {
                reference.M12 = num2 + random2.Next(0, 20);
                reference.M11 = random2.Next(0, num);
            }
            // The horizontal wrap keeps y and re-enters within 20 units of the opposite edge.
            if (reference.M11 > (float)(num + 20))
            {
                reference.M11 = random2.Next(-20, 0);
            }
            if (reference.M11 < -20f)
            {
                reference.M11 = num + random2.Next(0, 20);
            }
        }
        // The effect 7 flash decays by 12% per call and drops to zero below 0.02; about once in
        // 250 calls it jumps to 0.55.
        if (appliedEffect == 7)
        {
            flashAmount *= 0.88f;
            if (flashAmount < 0.02f)
            {
                flashAmount = 0f;
            }
            if (random2.NextDouble() < 0.004)
            {
                flashAmount = 0.55f;
            }
        }
        // Effect 29 flickers more often: each call has a 3% chance of a flash of 0.3 to 0.6, and
        // the flash decays by 20% per call.
        if (appliedEffect == 29)
        {
            flashAmount *= 0.8f;
            if (flashAmount < 0.02f)
            {
                flashAmount = 0f;
            }
            if (random2.NextDouble() < 0.03)
            {
                flashAmount = 0.3f + (float)random2.NextDouble() * 0.3f;
            }
        }
        // The comet below belongs to effect 9 only.
        if (appliedEffect != 9)
        {
            return;
        }
        // A live comet moves by its velocity and loses 0.02 life per call, so it lasts 50 calls.
        if (orbLife > 0f)
        {
            orbX += orbVelX;
            orbY += orbVelY;
            orbLife -= 0.02f;
        }
        else if (random2.NextDouble() < 0.006)
        {
            // A new comet starts between 10% and 70% of the width and in the top 30% of the
            // height. Math.Max keeps the upper bound passed to Next at 1 or more on a very short
            // screen.
            orbX = random2.Next((int)((float)num * 0.1f), (int)((float)num * 0.7f));
            orbY = random2.Next(0, Math.Max(1, (int)((float)num2 * 0.3f)));
            // An angle of 0.55 to 0.90 radians and a speed of 18 to 30 give a positive cosine and
            // sine, so comets always travel right and down. Example: angle 0.7 and speed 20 give a
            // velocity of about (15.3, 12.9).
            float num13 = 0.55f + (float)random2.NextDouble() * 0.35f;
            float num14 = 18f + (float)random2.NextDouble() * 12f;
            orbVelX = (float)Math.Cos(num13) * num14;
            orbVelY = (float)Math.Sin(num13) * num14;
            orbLife = 1f;
        }
    }

    /// <summary>
    /// Draws the active effect in one SpriteBatch pass scaled by pixelScale, so the Draw* routines
    /// work in unscaled screen units. When the effect is 0 and ShouldDraw is false, it returns
    /// before Begin, which keeps Begin and End paired.
    /// </summary>
    private void DrawScene(Viewport viewport)
    {
        bool flag = ShouldDraw();
        if (appliedEffect == 0 && !flag)
        {
            return;
        }
        // The glow texture must exist before any DrawGlow call in the switch below; after the
        // first call this returns at once.
        CreateGlowTexture();
        // Deferred sorting draws sprites in call order, so the effect is laid down first.
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Matrix.CreateScale(pixelScale));
        // Effect numbers with no case draw nothing here, but the batch is still begun and ended.
        switch (appliedEffect)
        {
            case 1:
                DrawWindStreaks();
                break;
            case 2:
                DrawSnow();
                break;
            case 3:
                DrawBlossoms();
                break;
            case 4:
                DrawBackground();
                break;
            case 5:
                DrawEmbers();
                break;
            case 6:
                DrawFireflies();
                break;
            case 7:
                DrawFlash();
                break;
            case 8:
                DrawPetals();
                break;
            case 9:
                DrawComet();
                break;
            case 10:
                DrawRings();
                break;
            case 11:
                DrawHaze();
                break;
            case 12:
                DrawDust();
                break;
            case 13:
                DrawBubbles();
                break;
            case 14:
                DrawAurora();
                break;
            case 15:
                DrawStreaks();
                break;
            case 16:
                DrawOrbs();
                break;
            case 17:
                DrawWisps();
                break;
            case 18:
                DrawGlowBackdrop();
                break;
            case 19:
                DrawSunset();
                break;
            case 20:
                DrawLeaves();
                break;
            case 21:
                DrawSparkTrails();
                break;
            case 22:
                DrawRainbowBubbles();
                break;
            case 23:
                DrawFog();
                break;
            case 24:
                DrawGlints();
                break;
            case 25:
                DrawTrails();
                break;
            case 26:
                DrawNebula();
                break;
            case 27:
                DrawSky();
                break;
            case 28:
                DrawFrame();
                break;
            case 29:
                DrawVortex();
                break;
        }
        // Drawn after the effect so that, in deferred order, it appears on top of it.
        if (flag)
        {
            DrawScene();
        }
        spriteBatch.End();
    }

    /// <summary>
    /// Same test UpdateParticles uses; it is false after ClearParticles2 or after a spawn whose
    /// count truncated to zero.
    /// </summary>
    private bool HasParticles()

    {
        return particles2 != null && particleCount > 0;
    }

    /// <summary>
    /// Builds, once, a 64×64 white disc centred at (31.5, 31.5). Its alpha is 1 within radius 30
    /// and falls linearly to 0 at radius 31, which gives a one-texel soft edge. Example: a texel
    /// 30.5 from the centre gets alpha 0.5.
    /// </summary>
    private void CreateGlowTexture()

    {
        if (glowTexture3 != null)
        {
            return;
        }
        int num = 64;
        float num2 = (num - 1) / 2f;
        Color[] array = new Color[num * num];
        for (int i = 0; i < num; i++)
        {
            for (int j = 0; j < num; j++)
            {
                float num3 = MathF.Sqrt((j - num2) * (j - num2) + (i - num2) * (i - num2));
                float num4 = Math.Clamp(31f - num3, 0f, 1f);
                // Multiplying White by the alpha stores premultiplied colour, matching the form
                // MakeColor produces.
                array[i * num + j] = Color.White * num4;
            }
        }
        glowTexture3 = new Texture2D(base.GraphicsDevice, num, num);
        glowTexture3.SetData(array);
    }

    /// <summary>
    /// Clamps every channel to 0–255 before premultiplying, so callers may pass computed values
    /// that overshoot either end.
    /// </summary>
    private static Color MakeColor(int red, int green, int blue, int alpha)

    {
        return Color.FromNonPremultiplied(Math.Clamp(red, 0, 255), Math.Clamp(green, 0, 255), Math.Clamp(blue, 0, 255), Math.Clamp(alpha, 0, 255));
    }

    /// <summary>
    /// Size multiplier for glows and line thickness, taken from the raw view height and kept
    /// between 1.35 and 2.1. Example: 720 gives 1.29, raised to 1.35; 1080 gives about 1.93.
    /// </summary>
    private float GetScale()

    {
        return Math.Clamp((float)rawViewHeight / 560f, 1.35f, 2.1f);
    }

    /// <summary>
    /// Draws the glow disc centred at (x, y). The disc has radius 30 texels and is scaled by
    /// size/30, so after GetScale the width and height act as the horizontal and vertical radius.
    /// Sizes of zero or less draw nothing.
    /// </summary>
    private void DrawGlow(float x, float y, float width, float height, Color color)

    {
        float num = GetScale();
        width *= num;
        height *= num;
        if (!(width <= 0f) && !(height <= 0f))
        {
            spriteBatch.Draw(glowTexture3, new Vector2(x, y), null, color, 0f, new Vector2(31.5f, 31.5f), new Vector2(width / 30f, height / 30f), SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Stretches pixelTexture from (x1, y1) toward (x2, y2). Atan2 gives the rotation, the origin
    /// (0, 0.5) centres it across its thickness, and the scale is length by thickness. Thickness is
    /// multiplied by GetScale but length is not. Segments shorter than 0.0001 are skipped.
    /// </summary>
    private void DrawLine(float x1, float y1, float x2, float y2, Color color, float thickness)

    {
        float num = x2 - x1;
        float num2 = y2 - y1;
        float num3 = MathF.Sqrt(num * num + num2 * num2);
        if (!(num3 < 0.0001f))
        {
            spriteBatch.Draw(pixelTexture, new Vector2(x1, y1), null, color, MathF.Atan2(num2, num), new Vector2(0f, 0.5f), new Vector2(num3, thickness * GetScale()), SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Axis-aligned fill from the top-left corner. Unlike DrawLine and DrawGlow, the size is not
    /// multiplied by GetScale, which is why the effects use it for full-screen backdrops.
    /// </summary>
    private void DrawQuad2(float x, float y, float width, float height, Color color)

    {
        spriteBatch.Draw(pixelTexture, new Vector2(x, y), null, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Same as DrawQuad2 but rotated about an origin of (0.5, 0.5) texels.
    /// </summary>
    private void DrawRotatedQuad(float x, float y, float width, float height, float rotation, Color color)

    {
        spriteBatch.Draw(pixelTexture, new Vector2(x, y), null, color, rotation, new Vector2(0.5f, 0.5f), new Vector2(width, height), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Approximates an ellipse with straight segments. The count is half the larger radius, clamped
    /// to 20–120, so radius 100 uses 50 segments and radius 10 uses 20. It starts at angle 0 and
    /// ends at 2π, which closes the outline.
    /// </summary>
    private void DrawCircle(float centerX, float centerY, float radiusX, float radiusY, Color color, float thickness)

    {
        int num = Math.Clamp((int)(MathF.Max(radiusX, radiusY) * 0.5f), 20, 120);
        float num2 = centerX + radiusX;
        float num3 = centerY;
        for (int i = 1; i <= num; i++)
        {
            float num4 = (float)i / (float)num * (MathF.PI * 2f);
            float nextX = centerX + MathF.Cos(num4) * radiusX;
            float nextY = centerY + MathF.Sin(num4) * radiusY;
            DrawLine(num2, num3, nextX, nextY, color, thickness);
            num2 = nextX;
            num3 = nextY;
        }
    }

    /// <summary>
    /// Stationary stars for the comet effect. The count is 140 × density truncated, so density 0.5
    /// gives 70. M21 is brightness 0.4–1.0, M22 is glow radius 0.8–2.4 and M31 is twinkle phase.
    /// </summary>
    private void SpawnStarfield(float density, int width, int height)

    {
        particleCount = (int)(140f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(0, height);
            particles2[i].M13 = 0f;
            particles2[i].M14 = 0f;
            particles2[i].M21 = 0.4f + (float)random2.NextDouble() * 0.6f;
            particles2[i].M22 = 0.8f + (float)random2.NextDouble() * 1.6f;
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
        }
        // Clears any comet from an earlier run so DrawComet starts without a trail.
        orbLife = 0f;
    }

    /// <summary>
    /// Draws a tinted backdrop, then twinkling stars, then the comet trail while orbLife is
    /// positive.
    /// </summary>
    private void DrawComet()

    {
        int num = screenWidth;
        int num2 = screenHeight;
        float num3 = GetAnimationTime();
        DrawQuad2(0f, 0f, num, num2, MakeColor(12, 18, 45, 70));
        if (HasParticles())
        {
            for (int i = 0; i < particleCount; i++)
            {
                ref FloatBlock reference = ref particles2[i];
                // The twinkle swings from −0.3 to 1.0, and values below zero are clamped, so each
                // star goes fully dark for part of its cycle.
                float num4 = 0.35f + 0.65f * (float)Math.Sin(num3 * 1.3f + reference.M31);
                if (num4 < 0f)
                {
                    num4 = 0f;
                }
                DrawGlow(reference.M11, reference.M12, reference.M22, reference.M22, MakeColor(255, 255, 240, (int)(reference.M21 * num4 * 255f)));
            }
        }
        if (!(orbLife > 0f))
        {
            return;
        }
        // Six segments reach back one full velocity step behind the comet and fade toward the
        // tail. Example at orbLife 1: the head segment has alpha 230 and the last about 38.
        for (int j = 0; j < 6; j++)
        {
            float num5 = (float)j / 6f;
            float num6 = (float)(j + 1) / 6f;
            int alpha = (int)(orbLife * (1f - num5) * 230f);
            DrawLine(orbX - orbVelX * num6, orbY - orbVelY * num6, orbX - orbVelX * num5, orbY - orbVelY * num5, MakeColor(255, 255, 235, alpha), 2.2f);
        }
    }

    /// <summary>
    /// After this, HasParticles is false and UpdateParticles skips the particle loop.
    /// </summary>
    private void ClearParticles2()
    {
        particleCount = 0;
        particles2 = null;
    }

    /// <summary>
    /// Three wavy bands of vertical strokes. Band k sits at (18 + 12k)% of the height with a wave
    /// amplitude of 40 + 20k. Strokes every 12 units, each 13 wide, overlap so the band reads as
    /// continuous.
    /// </summary>
    private void DrawAurora()

    {
        int num = screenWidth;
        int num2 = screenHeight;
        float num3 = GetAnimationTime();
        DrawQuad2(0f, 0f, num, num2, MakeColor(8, 12, 35, 90));
        // One red, green and blue triple per band, indexed by the band number.
        byte[][] array = new byte[3][]
        {
            new byte[3] { 60, 255, 150 },
            new byte[3] { 80, 200, 255 },
            new byte[3] { 180, 100, 255 }
        };
        for (int num4 = 0; num4 < 3; num4++)
        {
            float num5 = (float)num2 * (0.18f + 0.12f * (float)num4);
            float num6 = 40f + 20f * (float)num4;
            for (int i = 0; i < num; i += 12)
            {
                // Two sines of different spatial frequency and speed form the band's top edge; the
                // stroke length varies from 25 to 75 and the alpha from 5 to 55.
                float num7 = num5 + (float)Math.Sin((float)i * 0.008f + num3 * 0.5f + (float)num4) * num6 + (float)Math.Sin((float)i * 0.02f + num3 * 0.8f) * 15f;
                float num8 = 50f + 25f * (float)Math.Sin((float)i * 0.01f + num3 + (float)num4);
                int alpha = (int)(30.0 + 25.0 * Math.Sin((float)i * 0.013f + num3 * 0.6f + (float)num4));
                DrawLine(i, num7, i, num7 + num8, MakeColor(array[num4][0], array[num4][1], array[num4][2], alpha), 13f);
            }
        }
    }

    /// <summary>
    /// The count is 60 × density. Starting y spans −height..height, so about half the particles
    /// begin above the screen and arrive staggered. M21 is opacity 0.55–1.0 and M22 is a length
    /// factor of 28–58.
    /// </summary>
    private void SpawnRain(float density, int width, int height)

    {
        particleCount = (int)(60f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 6f + (float)random2.NextDouble() * 4f;
            particles2[i].M14 = 12f + (float)random2.NextDouble() * 6f;
            particles2[i].M21 = 0.55f + (float)random2.NextDouble() * 0.45f;
            particles2[i].M22 = 28f + (float)random2.NextDouble() * 30f;
        }
    }

    /// <summary>
    /// Each streak is a line that ends at the particle and starts back along its velocity by M22 ×
    /// 0.06 steps, with a small glow at the head. Example: velocity (8, 15) and M22 40 put the tail
    /// 19.2 to the left and 36 above.
    /// </summary>
    private void DrawStreaks()

    {
        DrawQuad2(0f, 0f, screenWidth, screenHeight, MakeColor(10, 14, 40, 70));
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            float num = reference.M11 - reference.M13 * (reference.M22 * 0.06f);
            float num2 = reference.M12 - reference.M14 * (reference.M22 * 0.06f);
            DrawLine(num, num2, reference.M11, reference.M12, MakeColor(255, 255, 235, (int)(reference.M21 * 200f)), 2f);
            DrawGlow(reference.M11, reference.M12, 2f, 2f, MakeColor(255, 255, 255, (int)(reference.M21 * 230f)));
        }
    }

    /// <summary>
    /// M23 and M24 are base glow sizes, M31 is a sway phase, M32 is a tumble angle, and M22 stays
    /// zero.
    /// </summary>
    private void SpawnBubbles(float density, int width, int height)
    {
        particleCount = (int)(120f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 0.5f + (float)random2.NextDouble();
            particles2[i].M14 = 1f + (float)random2.NextDouble();
            particles2[i].M21 = 0.5882353f;
            particles2[i].M22 = 0f;
            particles2[i].M23 = 3f + (float)random2.NextDouble() * 3f;
            particles2[i].M24 = 2f + (float)random2.NextDouble();
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M32 = (float)(random2.NextDouble() * Math.PI * 2.0);
        }
    }

    /// <summary>
    /// Glow size follows the tumble angle M32: width scales by 0.6 + 0.4|cos| and height by 0.6 +
    /// 0.4|sin|, so neither axis drops below 60%. Example: at M32 = 0 the width is full and the
    /// height is 60%.
    /// </summary>
    private void DrawBlossoms()

    {
        if (!HasParticles())
        {
            return;
        }
        Color color = MakeColor(255, 183, 197, 150);
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            float num = (float)Math.Cos(reference.M32);
            float num2 = (float)Math.Sin(reference.M32);
            float sizeX = reference.M23 * (0.6f + 0.4f * Math.Abs(num));
            float sizeY = reference.M24 * (0.6f + 0.4f * Math.Abs(num2));
            DrawGlow(reference.M11, reference.M12, sizeX, sizeY, color);
        }
    }

    /// <summary>
    /// M22 is a 0–1 colour mix read by DrawEmbers; M23/M24 are base sizes, M31 a phase and M32 a
    /// tumble angle.
    /// </summary>
    private void SpawnEmbers2(float density, int width, int height)
    {
        particleCount = (int)(110f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 0.6f + (float)random2.NextDouble() * 1.2f;
            particles2[i].M14 = 1.2f + (float)random2.NextDouble() * 1.3f;
            particles2[i].M21 = 0.82f;
            particles2[i].M23 = 4f + (float)random2.NextDouble() * 4f;
            particles2[i].M24 = 2.5f + (float)random2.NextDouble() * 1.5f;
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M32 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M22 = (float)random2.NextDouble();
        }
    }

    /// <summary>
    /// Colour moves with M22 from (150, 70, 30) toward (240, 140, 30); size follows the tumble
    /// angle as in DrawBlossoms but with a 55% floor.
    /// </summary>
    private void DrawEmbers()

    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            float num = (float)Math.Cos(reference.M32);
            float num2 = (float)Math.Sin(reference.M32);
            float sizeX = reference.M23 * (0.55f + 0.45f * Math.Abs(num));
            float sizeY = reference.M24 * (0.55f + 0.45f * Math.Abs(num2));
            int red = (int)(150f + 90f * reference.M22);
            int green = (int)(70f + 70f * reference.M22);
            DrawGlow(reference.M11, reference.M12, sizeX, sizeY, MakeColor(red, green, 30, 210));
        }
    }

    /// <summary>
    /// Horizontal velocity is −1..1 and vertical velocity 1.5..4. M22 is a 0–1 hue position read by
    /// the rainbow and nebula draws.
    /// </summary>
    private void SpawnSmoke2(float density, int width, int height)
    {
        particleCount = (int)(160f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = -1f + (float)random2.NextDouble() * 2f;
            particles2[i].M14 = 1.5f + (float)random2.NextDouble() * 2.5f;
            particles2[i].M23 = 3f + (float)random2.NextDouble() * 4f;
            particles2[i].M24 = 5f + (float)random2.NextDouble() * 5f;
            particles2[i].M32 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M22 = (float)random2.NextDouble();
            particles2[i].M21 = 0.9f;
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
        }
    }

    /// <summary>
    /// Hue comes from M22 × 2π fed into three sines offset by about a third of a turn. Each channel
    /// ranges from 70 to 250, and the colour cycles as M22 runs from 0 to 1. Example: M22 = 0 gives
    /// about (160, 238, 82).
    /// </summary>
    private void DrawRainbowBubbles()

    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            float num = (float)Math.Cos(reference.M32);
            float num2 = (float)Math.Sin(reference.M32);
            float sizeX = reference.M23 * (0.4f + 0.6f * Math.Abs(num));
            float sizeY = reference.M24 * (0.4f + 0.6f * Math.Abs(num2));
            double num3 = (double)reference.M22 * 6.2832;
            int red = (int)(160.0 + 90.0 * Math.Sin(num3));
            int green = (int)(160.0 + 90.0 * Math.Sin(num3 + 2.09));
            int blue = (int)(160.0 + 90.0 * Math.Sin(num3 + 4.18));
            DrawGlow(reference.M11, reference.M12, sizeX, sizeY, MakeColor(red, green, blue, (int)(reference.M21 * 220f)));
        }
    }

    /// <summary>
    /// Same slot layout as SpawnSmoke2, with a rightward drift of 0.5–1.7, a fall of 1–2.2 and
    /// smaller base sizes.
    /// </summary>
    private void SpawnPetals(float density, int width, int height)
    {
        particleCount = (int)(130f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 0.5f + (float)random2.NextDouble() * 1.2f;
            particles2[i].M14 = 1f + (float)random2.NextDouble() * 1.2f;
            particles2[i].M23 = 3f + (float)random2.NextDouble() * 3f;
            particles2[i].M24 = 2f + (float)random2.NextDouble() * 1.5f;
            particles2[i].M32 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M22 = (float)random2.NextDouble();
            particles2[i].M21 = 0.85f;
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
        }
    }

    /// <summary>
    /// Works like DrawRainbowBubbles with a narrower palette: red 145–255, green 70–230 and blue
    /// 120–240, with opacity M21 × 200.
    /// </summary>
    private void DrawNebula()

    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            float num = (float)Math.Cos(reference.M32);
            float num2 = (float)Math.Sin(reference.M32);
            float sizeX = reference.M23 * (0.6f + 0.4f * Math.Abs(num));
            float sizeY = reference.M24 * (0.6f + 0.4f * Math.Abs(num2));
            double num3 = (double)reference.M22 * 6.2832;
            int red = (int)(200.0 + 55.0 * Math.Sin(num3));
            int green = (int)(150.0 + 80.0 * Math.Sin(num3 + 2.0));
            int blue = (int)(180.0 + 60.0 * Math.Sin(num3 + 4.0));
            DrawGlow(reference.M11, reference.M12, sizeX, sizeY, MakeColor(red, green, blue, (int)(reference.M21 * 200f)));
        }
    }

    /// <summary>
    /// Slow random drift of ±0.4 per axis. M22 (12–36) is the spoke length and M32 the spoke angle
    /// read by DrawVortex. flashAmount is reset so no earlier flash carries over.
    /// </summary>
    private void SpawnFireflies2(float density, int width, int height)
    {
        particleCount = (int)(70f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(0, height);
            particles2[i].M13 = -0.4f + (float)random2.NextDouble() * 0.8f;
            particles2[i].M14 = -0.4f + (float)random2.NextDouble() * 0.8f;
            particles2[i].M22 = 12f + (float)random2.NextDouble() * 24f;
            particles2[i].M32 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M21 = 0.5f + (float)random2.NextDouble() * 0.4f;
        }
        flashAmount = 0f;
    }

    /// <summary>
    /// Draws a pulsing overlay, three-spoke sparks for each particle, and a flash, each scaled by
    /// intensityPercent clamped to 0–100.
    /// </summary>
    private void DrawVortex()

    {
        int num = screenWidth;
        int num2 = screenHeight;
        float num3 = GetAnimationTime();
        float num4 = Math.Clamp(intensityPercent, 0, 100) / 100f;
        // The pulse runs from 0.5 to 1.0, giving an overlay alpha of (40 + 30 × pulse) ×
        // intensity; at 50% intensity and full pulse that is 35.
        float num5 = 0.5f + 0.5f * (float)Math.Abs(Math.Sin(num3 * 1.6f));
        DrawQuad2(0f, 0f, num, num2, MakeColor(70, 20, 130, (int)((40f + 30f * num5) * num4)));
        if (HasParticles())
        {
            for (int i = 0; i < particleCount; i++)
            {
                ref FloatBlock reference = ref particles2[i];
                float val = 0.55f + 0.45f * (float)Math.Sin(num3 * 8f + reference.M31);
                int alphaValue = (int)(reference.M21 * 200f * Math.Clamp(val, 0f, 1f));
                for (int j = 0; j < 3; j++)
                {
                    // Spokes sit 120° apart (2.094 rad) from the spinning angle M32. Each spoke is
                    // two lines through a midpoint pushed sideways (1.5708 rad) by a fast wobble
                    // of up to 0.45 × M22. This gives a bent, flickering spoke of length M22.
                    float num6 = reference.M32 + (float)j * 2.094f;
                    float num7 = reference.M22;
                    float num8 = (float)Math.Sin(num3 * 11f + reference.M31 + (float)j * 1.7f) * num7 * 0.45f;
                    float baseX = reference.M11;
                    float baseY = reference.M12;
                    float num9 = baseX + (float)Math.Cos(num6) * num7;
                    float num10 = baseY + (float)Math.Sin(num6) * num7;
                    float num11 = baseX + (float)Math.Cos(num6) * num7 * 0.5f + (float)Math.Cos(num6 + 1.5708f) * num8;
                    float num12 = baseY + (float)Math.Sin(num6) * num7 * 0.5f + (float)Math.Sin(num6 + 1.5708f) * num8;
                    Color color = MakeColor(180, 90, 255, alphaValue);
                    DrawLine(baseX, baseY, num11, num12, color, 1.6f);
                    DrawLine(num11, num12, num9, num10, color, 1.6f);
                }
                DrawGlow(reference.M11, reference.M12, 2.6f, 2.6f, MakeColor(200, 230, 255, (int)(reference.M21 * 230f)));
            }
        }
        // The flash overlay is drawn last, so it covers the sparks.
        if (!(flashAmount > 0.01f))
        {
            return;
        }
        DrawQuad2(0f, 0f, num, num2, MakeColor(150, 70, 255, (int)(flashAmount * 255f * num4)));
    }

    /// <summary>
    /// Only mode 12 shakes; in any other mode each call zeroes the strength and both offsets.
    /// </summary>
    private void UpdateShake()

    {
        if (mode != 12)
        {
            shakeStrength = 0f;
            shakeX = 0f;
            shakeY = 0f;
            return;
        }
        float num = Math.Clamp(intensityPercent, 0, 100) / 100f;
        // While idle, a shake starts with a 0.6% chance per call, at 10–24 times the intensity
        // fraction. At 0% intensity the strength stays under the threshold and is zeroed below.
        if (shakeStrength <= 0.15f && random2.NextDouble() < 0.006)
        {
            shakeStrength = (10f + (float)random2.NextDouble() * 14f) * num;
        }
        // Applies a random offset of up to ±strength horizontally and ±0.7 × strength vertically,
        // then decays the strength by 10%. Example: a shake starting at 20 falls to 0.15 or below
        // after 47 calls.
        if (shakeStrength > 0.15f)
        {
            shakeX = (float)(random2.NextDouble() * 2.0 - 1.0) * shakeStrength;
            shakeY = (float)(random2.NextDouble() * 2.0 - 1.0) * shakeStrength * 0.7f;
            shakeStrength *= 0.9f;
        }
        else
        {
            shakeStrength = 0f;
            shakeX = 0f;
            shakeY = 0f;
        }
    }

    /// <summary>
    /// Slight sideways drift of ±0.3 and a fall of 1.5–4. M21 is opacity 0.4–0.8 and M22 is glow
    /// radius 1–3.
    /// </summary>
    private void SpawnLeaves(float density, int width, int height)
    {
        particleCount = (int)(90f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = -0.3f + (float)random2.NextDouble() * 0.6f;
            particles2[i].M14 = 1.5f + (float)random2.NextDouble() * 2.5f;
            particles2[i].M21 = 0.4f + (float)random2.NextDouble() * 0.4f;
            particles2[i].M22 = 1f + (float)random2.NextDouble() * 2f;
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
        }
    }

    /// <summary>
    /// Each particle gets a glow of radius M22 with opacity M21 × 200.
    /// </summary>
    private void DrawDust()

    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            DrawGlow(reference.M11, reference.M12, reference.M22, reference.M22, MakeColor(150, 130, 105, (int)(reference.M21 * 200f)));
        }
    }

    /// <summary>
    /// The count is 600 × density, and M22 is a streak length of 14–26. M31 and M32 are set to 0,
    /// so phase-based sway starts in step for every particle.
    /// </summary>
    private void SpawnRaindrops(float density, int width, int height)

    {
        particleCount = (int)(600f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 3.5f + (float)random2.NextDouble() * 2f;
            particles2[i].M14 = 13f + (float)random2.NextDouble() * 7f;
            particles2[i].M21 = 0.5882353f;
            particles2[i].M22 = 14f + (float)random2.NextDouble() * 12f;
            particles2[i].M31 = 0f;
            particles2[i].M32 = 0f;
        }
    }

    /// <summary>
    /// Each line runs from the particle across by 0.8 of its horizontal speed and down by M22, so
    /// faster particles slant more.
    /// </summary>
    private void DrawWindStreaks()

    {
        if (!HasParticles())
        {
            return;
        }
        Color color = MakeColor(150, 185, 255, 150);
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            DrawLine(reference.M11, reference.M12, reference.M11 + reference.M13 * 0.8f, reference.M12 + reference.M22, color, 2f);
        }
    }

    /// <summary>
    /// Same as SpawnRaindrops with faster, longer streaks; flashAmount is reset so effect 7 starts
    /// without a flash.
    /// </summary>
    private void SpawnRainStreaks(float density, int width, int height)
    {
        particleCount = (int)(600f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 4f + (float)random2.NextDouble() * 2f;
            particles2[i].M14 = 16f + (float)random2.NextDouble() * 8f;
            particles2[i].M21 = 0.627451f;
            particles2[i].M22 = 16f + (float)random2.NextDouble() * 12f;
        }
        flashAmount = 0f;
    }

    /// <summary>
    /// Draws streaks as in DrawWindStreaks, then a white overlay with alpha flashAmount × 255,
    /// which UpdateParticles drives for effect 7.
    /// </summary>
    private void DrawFlash()

    {
        if (HasParticles())
        {
            Color color = MakeColor(170, 195, 255, 160);
            for (int i = 0; i < particleCount; i++)
            {
                ref FloatBlock reference = ref particles2[i];
                DrawLine(reference.M11, reference.M12, reference.M11 + reference.M13 * 0.8f, reference.M12 + reference.M22, color, 2.2f);
            }
        }
        if (flashAmount > 0.01f)
        {
            DrawQuad2(0f, 0f, screenWidth, screenHeight, MakeColor(255, 255, 255, (int)(flashAmount * 255f)));
        }
    }

    /// <summary>
    /// Same ranges as SpawnRaindrops except for the 350 × density count and an M22 of 12–22, which
    /// DrawSnow reads as glow radius.
    /// </summary>
    private void SpawnSnowflakes(float density, int width, int height)
    {
        particleCount = (int)(350f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 3.5f + (float)random2.NextDouble() * 2f;
            particles2[i].M14 = 13f + (float)random2.NextDouble() * 7f;
            particles2[i].M21 = 0.5882353f;
            particles2[i].M22 = 12f + (float)random2.NextDouble() * 10f;
        }
    }

    /// <summary>
    /// Draws a faint warm wash at alpha 18, then thin slanted streaks.
    /// </summary>
    private void DrawSunset()

    {
        DrawQuad2(0f, 0f, screenWidth, screenHeight, MakeColor(255, 224, 150, 18));
        if (!HasParticles())
        {
            return;
        }
        Color color = MakeColor(180, 200, 255, 140);
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            DrawLine(reference.M11, reference.M12, reference.M11 + reference.M13 * 0.8f, reference.M12 + reference.M22, color, 1.8f);
        }
    }

    /// <summary>
    /// There is no horizontal velocity; any sideways motion comes from the sway applied in
    /// UpdateParticles.
    /// </summary>
    private void SpawnMist(float density, int width, int height)
    {
        particleCount = (int)(200f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 0f;
            particles2[i].M14 = 1f + (float)random2.NextDouble() * 2f;
            particles2[i].M21 = 0.7058824f;
            particles2[i].M22 = 2f + (float)random2.NextDouble() * 2f;
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
            particles2[i].M32 = 0f;
        }
    }

    /// <summary>
    /// Each particle gets a fixed-colour glow of radius M22.
    /// </summary>
    private void DrawSnow()

    {
        if (!HasParticles())
        {
            return;
        }
        Color color = MakeColor(255, 255, 255, 180);
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            DrawGlow(reference.M11, reference.M12, reference.M22, reference.M22, color);
        }
    }

    /// <summary>
    /// Fast diagonal motion of 6–11 across and 5–10 down per call.
    /// </summary>
    private void SpawnDust(float density, int width, int height)

    {
        particleCount = (int)(350f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i].M11 = random2.Next(0, width);
            particles2[i].M12 = random2.Next(-height, height);
            particles2[i].M13 = 6f + (float)random2.NextDouble() * 5f;
            particles2[i].M14 = 5f + (float)random2.NextDouble() * 5f;
            particles2[i].M21 = 0.85f;
            particles2[i].M22 = 2f + (float)random2.NextDouble() * 3f;
            particles2[i].M31 = (float)(random2.NextDouble() * Math.PI * 2.0);
        }
    }

    /// <summary>
    /// Line thickness is M22, further multiplied by GetScale inside DrawLine, and each stroke
    /// follows half the velocity.
    /// </summary>
    private void DrawFog()

    {
        DrawQuad2(0f, 0f, screenWidth, screenHeight, MakeColor(235, 240, 250, 35));
        if (!HasParticles())
        {
            return;
        }
        Color color = MakeColor(255, 255, 255, 210);
        for (int i = 0; i < particleCount; i++)
        {
            ref FloatBlock reference = ref particles2[i];
            DrawLine(reference.M11, reference.M12, reference.M11 + reference.M13 * 0.5f, reference.M12 + reference.M14 * 0.5f, color, reference.M22);
        }
    }

    /// <summary>
    /// True when overrideCount is positive or any of audioLevels[1] through [5] is zero or more.
    /// Index 0 is not checked, and the array needs at least six entries.
    /// </summary>
    private bool ShouldDraw()
    {
        if (overrideCount > 0)
        {
            return true;
        }
        for (int i = 1; i <= 5; i++)
        {
            if (audioLevels[i] >= 0f)
            {
                return true;
            }
        }
        return false;
    }
}
