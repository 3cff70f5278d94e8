using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// P/Invoke declaration of the Win32 function that returns the id of the thread that created a
    /// window and writes the owning process id to processId.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    /// <summary>
    /// Anchors glowTexture4 at its (31.5, 31.5) origin on (x, y), so the glow is placed by that
    /// point rather than its corner. Each size is multiplied by ComputeViewScale and divided by 31:
    /// width 62 at view scale 1 gives an X scale of 2. Callers that want a size independent of view
    /// scale divide by the view scale first, as the large glows in RenderScene do.
    /// </summary>
    private void DrawGlow2(float x, float y, float width, float height, Color color)
    {
        float scale = ComputeViewScale();
        spriteBatch.Draw(glowTexture4, new Vector2(x, y), null, color, 0f, new Vector2(31.5f, 31.5f),
            new Vector2(width * scale / 31f, height * scale / 31f), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// The origin (0, 63.5) pins the streak's left end, at mid-height, to (x, y), so rotation
    /// (radians, as SpriteBatch expects) swings it around that point. Length is divided by 256 and
    /// thickness by 128: length 512 gives an X scale of 2. Unlike DrawGlow2, no view scale is
    /// applied.
    /// </summary>
    private void DrawStreak(float x, float y, float rotation, float length, float thickness, Color color)
    {
        spriteBatch.Draw(gradientTexture, new Vector2(x, y), null, color, rotation, new Vector2(0f, 63.5f),
            new Vector2(length / 256f, thickness / 128f), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Deterministic integer hash that maps any seed to a float in [0, 1). Equal seeds give equal
    /// values on every frame, which keeps hashed positions and colours stable without stored state.
    /// </summary>
    private static float HashUnit(int seed)
    {
        // unchecked lets the multiply-add wrap around instead of throwing in a checked context.
        // Negative seeds are fine because the result is reinterpreted as uint.
        uint hash = unchecked((uint)(seed * 747796405 + -1403630843));
        // The shift amount comes from the top four bits plus 4, so it ranges from 4 to 19 and
        // varies with the input.
        hash = unchecked(((hash >> ((int)(hash >> 28) + 4)) ^ hash) * 277803737u);
        hash ^= hash >> 22;
        // Keeps the low 24 bits and divides by 2^24. Every value is then exactly representable as
        // a float, and the maximum, 16777215/16777216, stays below 1.
        return (hash & 16777215u) / 16777216f;
    }

    /// <summary>
    /// Requires spriteBatch to be inside a Begin when called, because it calls End first. When it
    /// draws, it leaves a new batch open with the uiScale2 transform for the caller to End.
    /// </summary>
    private void RenderScene()
    {
        // Runs before the strength check, so it executes even on frames where nothing is drawn.
        CreateTextures();
        float width = screenWidth;
        float height = dns;
        double time = timeSeconds;
        // effectStrength is clamped to 0..100 and mapped to 0..1, so 150 becomes 1 and 40 becomes
        // 0.4. At zero the method returns before touching the batch.
        float strength = System.Math.Clamp(effectStrength, 0, 100) / 100f;
        if (strength <= 0f) return;
        // Oscillates between 0 and 1 with a period of 2π/6.4, about 0.98 s. The lamps and beams
        // below use it.
        float pulse = 0.5f + 0.5f * (float)System.Math.Sin(time * 6.4);
        var (red, green, blue) = InterpolateSkyColor(time);
        // Restarts the batch with AlphaBlendState and a uiScale2 scale, so every coordinate below
        // is in logical units of screenWidth by dns.
        spriteBatch.End();
        spriteBatch.Begin(SpriteSortMode.Deferred, AlphaBlendState, transformMatrix: Matrix.CreateScale(uiScale2));
        // Each channel is interpolated from white toward the sky colour by strength. For example,
        // red 0.2 at strength 0.5 gives 1 + (0.2 − 1) × 0.5 = 0.6. Alpha is 1, so the rectangle
        // fully covers the frame.
        DrawRectangle(0f, 0f, width, height, new Color(1f + (red - 1f) * strength, 1f + (green - 1f) * strength,
            1f + (blue - 1f) * strength, 1f));
        spriteBatch.End();
        // A null blend state makes SpriteBatch fall back to its default alpha blending for the
        // glows, streaks and lines that follow.
        spriteBatch.Begin(SpriteSortMode.Deferred, null, transformMatrix: Matrix.CreateScale(uiScale2));
        float viewScale = ComputeViewScale();
        // Four large, faint glows drift on slow sine/cosine paths, with x in 8%..92% of width and
        // y in 23%..87% of height. Their sizes are divided by viewScale to cancel the
        // multiplication inside DrawGlow2, so each stays a fixed fraction of the screen.
        for (int i = 0; i < 4; i++)
        {
            byte[] tone = palette[i % 4];
            float x = width * (0.5f + 0.42f * (float)System.Math.Sin(time * (0.11 + 0.03 * i) + i * 1.9));
            float y = height * (0.55f + 0.32f * (float)System.Math.Cos(time * (0.09 + 0.02 * i) + i * 2.7));
            DrawGlow2(x, y, width * 0.34f / viewScale, height * 0.36f / viewScale,
                MakeFadedColor(tone[0], tone[1], tone[2], 20f * strength));
        }
        // Truncates, so strength 0.5 gives 36 comets and anything below 1/72 gives none.
        int cometCount = (int)(72f * strength);
        for (int i = 0; i < cometCount; i++)
        {
            // Seeds 3i+1, 3i+2 and 3i+3 give each comet three independent hash values that do not
            // change between frames. These set its size, speed, start offset and vertical band.
            float random1 = HashUnit(i * 3 + 1), random2 = HashUnit(i * 3 + 2), random3 = HashUnit(i * 3 + 3);
            float sizeFactor = 0.55f + 0.75f * random1;
            float glowWidth = (13f + 17f * random2) * sizeFactor;
            float glowHeight = glowWidth * 0.56f;
            float margin = glowWidth * viewScale * 2.2f;
            float span = width + margin * 2f;
            // Even-indexed comets move right and odd-indexed ones move left.
            float direction = (i & 1) == 0 ? 1f : -1f;
            // Wraps the travelled distance into [0, span) and then shifts it by −margin, so comets
            // enter and leave fully off-screen. Adding span before the second % handles leftward
            // motion, because C# % keeps the sign of the dividend. For example, with span 1000 and
            // a raw value of −30: −30 % 1000 = −30, then +1000 gives 970.
            float x = (float)(((random3 * span + time * width * (0.03 + 0.028 * random2) * sizeFactor * direction) % span + span) % span) - margin;
            float offset = x / width - 0.5f;
            // Adds a parabolic bow to the base height band of 10%..98%. At either screen edge the
            // offset is ±0.5, adding 0.25 × 0.14 = 3.5% of height, downward for rightward comets
            // and upward for leftward ones.
            float y = height * (0.1f + 0.88f * random1) + direction * offset * offset * height * 0.14f;
            float twinkle = 0.55f + 0.45f * (float)System.Math.Sin(time * (1.1 + 1.9 * random3) + i * 2.4);
            // random2 × 5 truncates to 0..4, so the palette index is i×7 plus a small per-comet
            // shift, wrapped by palette.Length.
            byte[] tone = palette[(i * 7 + (int)(random2 * 5f)) % palette.Length];
            // Three concentric glows give a wide faint halo, a brighter body and a small
            // near-white core, all scaled by the same twinkle.
            DrawGlow2(x, y, glowWidth * 2.3f, glowHeight * 2.3f, MakeFadedColor(tone[0], tone[1], tone[2], 46f * twinkle));
            DrawGlow2(x, y, glowWidth * 1.15f, glowHeight * 1.15f, MakeFadedColor(tone[0], tone[1], tone[2], 150f * twinkle));
            DrawGlow2(x, y, glowWidth * 0.55f, glowHeight * 0.55f, MakeFadedColor(255, 240, 255, 70f * twinkle));
        }
        // The screen diagonal sets beam lengths, so beams reach across the screen in any
        // direction.
        float diagonal = System.MathF.Sqrt(width * width + height * height);
        for (int i = 0; i < 4; i++)
        {
            bool outer = i == 0 || i == 3;
            // Four lamps sit near the top edge (3% of height) at 3.5%, 33%, 67% and 96.5% of
            // width. The outer pair (i 0 and 3) is brighter and longer.
            float anchorFraction = i switch { 0 => 0.035f, 1 => 0.33f, 2 => 0.67f, _ => 0.965f };
            float originX = width * anchorFraction;
            float originY = height * 0.03f;
            bool leftSide = i < 2;
            // Angles are in degrees with y pointing down, so 90 is straight down. The left lamps
            // aim down-right at 48 and 78 degrees, and the right lamps mirror them about 90 at 132
            // and 102.
            float baseAngle = outer ? (leftSide ? 48f : 132f) : (leftSide ? 78f : 102f);
            // Uses palette indices 1 to 4, so the palette needs at least five entries.
            byte[] tone = palette[i switch { 0 => 1, 1 => 3, 2 => 4, _ => 2 }];
            float intensity = (outer ? 1f : 0.6f) * strength;
            for (int j = 0; j < 2; j++)
            {
                // Each lamp draws two beams at the base angle ±11 degrees, each swaying up to ±20
                // degrees at its own rate. The result is then converted to radians.
                float angle = (baseAngle + (j == 0 ? -1f : 1f) * 11f + 20f * (float)System.Math.Sin(time * (0.55 + 0.13 * i + 0.09 * j) + i * 1.7 + j * 2.3)) * 3.1415927f / 180f;
                float length = diagonal * (outer ? 0.92f : 0.7f);
                // The base alpha of 58..84 follows pulse and is scaled by intensity. Inner lamps
                // get 60% of it.
                float alpha = (58f + 26f * pulse) * intensity;
                DrawStreak(originX, originY, angle, length, length * 0.3f, MakeFadedColor(tone[0], tone[1], tone[2], alpha));
                DrawStreak(originX, originY, angle, length * 0.8f, length * 0.11f, MakeFadedColor(255, 245, 255, alpha * 0.35f));
                // A glow is placed 72% of the way along each beam.
                float tipX = originX + System.MathF.Cos(angle) * length * 0.72f;
                float tipY = originY + System.MathF.Sin(angle) * length * 0.72f;
                DrawGlow2(tipX, tipY, 62f, 30f, MakeFadedColor(tone[0], tone[1], tone[2], alpha * 0.9f));
            }
            float lampAlpha = (0.8f + 0.2f * pulse) * intensity;
            DrawGlow2(originX, originY, 46f, 46f, MakeFadedColor(tone[0], tone[1], tone[2], 130f * lampAlpha));
            DrawGlow2(originX, originY, 15f, 15f, MakeFadedColor(255, 255, 255, 235f * lampAlpha));
        }
        // Each outer lamp gets a fan of three thin lines. The fan's centre sways ±16 degrees
        // around 42 or 138 degrees, and the gap between lines varies from 3 to 15 degrees.
        for (int side = 0; side < 2; side++)
        {
            float originX = width * (side == 0 ? 0.035f : 0.965f), originY = height * 0.03f;
            float centerAngle = (side == 0 ? 42f : 138f) + 16f * (float)System.Math.Sin(time * 0.42 + side * 2.1);
            float spread = 9f + 6f * (float)System.Math.Sin(time * 0.7 + side);
            for (int k = 0; k < 3; k++)
            {
                float angle = (centerAngle + (k - 1f) * spread) * 3.1415927f / 180f;
                // Endpoints are 1.2 diagonals away, so each line runs past the screen edge at any
                // angle.
                float endX = originX + System.MathF.Cos(angle) * diagonal * 1.2f, endY = originY + System.MathF.Sin(angle) * diagonal * 1.2f;
                byte[] tone = palette[(k + side * 2) % 3];
                float flicker = (0.7f + 0.3f * (float)System.Math.Sin(time * 2.3 + k * 1.3 + side)) * strength;
                // A wide faint pass and a narrow brighter pass are drawn along the same path.
                DrawLine(originX, originY, endX, endY, MakeFadedColor(tone[0], tone[1], tone[2], 22f * flicker), 4.5f);
                DrawLine(originX, originY, endX, endY, MakeFadedColor(tone[0], tone[1], tone[2], 105f * flicker), 0.8f);
            }
        }
        // At most 16 sparkles, truncated by strength in the same way as the comet count.
        int sparkleCount = (int)(16f * strength);
        for (int i = 0; i < sparkleCount; i++)
        {
            // Each sparkle's phase advances at its own rate of 0.45..0.8 per second from a hashed
            // offset of 0..7. The integer part counts completed cycles, and the fractional part
            // drives the fade.
            double phase = time * (0.45 + 0.35 * HashUnit(i + 500)) + HashUnit(i + 900) * 7d;
            int cycle = (int)System.Math.Floor(phase);
            // Squared sine of the fraction times π: 0 at the start and end of a cycle, 1 in the
            // middle. A fraction of 0.25 gives sin(π/4)² = 0.5.
            float fade = System.MathF.Sin((float)(phase - cycle) * 3.1415927f);
            fade *= fade;
            // Sparkles near the ends of their cycle, with fade below 0.03, are skipped.
            if (!(fade < 0.03f))
            {
                // The seed mixes in the cycle number, so a sparkle reappears at a new position,
                // size and colour each time it fades back in.
                int seed = i * 131 + cycle * 977;
                float x = width * (0.04f + 0.92f * HashUnit(seed));
                float y = height * (0.06f + 0.88f * HashUnit(seed + 1));
                float size = (7f + 9f * HashUnit(seed + 2)) * fade * viewScale;
                // Masking off the sign bit keeps the modulo index non-negative if seed has wrapped
                // to a negative value.
                byte[] tone = palette[(seed & int.MaxValue) % palette.Length];
                DrawGlow2(x, y, size * 0.55f / viewScale, size * 0.55f / viewScale, MakeFadedColor(tone[0], tone[1], tone[2], 170f * fade));
                DrawGlow2(x, y, size * 0.2f / viewScale, size * 0.2f / viewScale, MakeFadedColor(255, 255, 255, 220f * fade));
            }
        }
    }

    /// <summary>
    /// Scatters 30×strength particles over the whole screen. Velocities are −1..1 horizontally and
    /// −0.6..0.6 vertically, sizes are 4..7, and each particle gets a phase in 0..2π and a hue in
    /// 0..1. random.Next needs width and height of at least 1, which AdvanceFrame guarantees for
    /// screenWidth and dns.
    /// </summary>
    private void SpawnRocket(float strength, int width, int height)
    {
        activeCount = (int)(30f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = -1f + (float)random.NextDouble() * 2f,
                ScaleY = -0.6f + (float)random.NextDouble() * 1.2f,
                TranslateX = 1f,
                TranslateY = 4f + (float)random.NextDouble() * 3f,
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
                Height = (float)random.NextDouble(),
            };
        }
    }

    /// <summary>
    /// Each velocity component is nudged by a sine or cosine of ElapsedSeconds plus the particle's
    /// own phase, clamped, then added to the position.
    /// </summary>
    private void AdvanceParticles()
    {
        if (particles == null) return;
        int width = screenWidth, height = dns;
        float elapsed = ElapsedSeconds();
        for (int i = 0; i < activeCount; i++)
        {
            // ref aliases the array slot, so every assignment below updates the stored particle
            // directly.
            ref Particle particle = ref particles[i];
            particle.SkewX += (float)System.Math.Sin(elapsed * 0.7f + particle.Width) * 0.06f;
            particle.ScaleY += (float)System.Math.Cos(elapsed * 0.9f + particle.Width) * 0.05f;
            particle.SkewX = System.Math.Clamp(particle.SkewX, -2.2f, 2.2f);
            particle.ScaleY = System.Math.Clamp(particle.ScaleY, -1.6f, 1.6f);
            particle.ScaleX += particle.SkewX;
            particle.SkewY += particle.ScaleY;
            // Positions wrap with a 20-unit margin. Leaving past −20 re-enters at the far edge
            // plus 20, and the reverse also holds.
            if (particle.ScaleX < -20f) particle.ScaleX = width + 20;
            else if (particle.ScaleX > width + 20) particle.ScaleX = -20f;
            if (particle.SkewY < -20f) particle.SkewY = height + 20;
            else if (particle.SkewY > height + 20) particle.SkewY = -20f;
        }
    }

    /// <summary>
    /// Draws each particle as two glows either side of its position. Their width flutters between
    /// 30% and 100% of TranslateY with |sin|.
    /// </summary>
    private void DrawSwirlParticles()
    {
        if (!HasParticles()) return;
        float elapsed = ElapsedSeconds();
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            float flutter = (float)System.Math.Abs(System.Math.Sin(elapsed * 6f + particle.Width));
            // Height in 0..1 is scaled by roughly 2π. The three channels use sines offset by about
            // 120 degrees, so each stays within 60..240. Hue 0 gives roughly (150, 228, 72).
            double hue = particle.Height * 6.2832;
            int red = (int)(150d + 90d * System.Math.Sin(hue));
            int green = (int)(150d + 90d * System.Math.Sin(hue + 2.09));
            int blue = (int)(150d + 90d * System.Math.Sin(hue + 4.18));
            Color color = MakeColor(red, green, blue, 210);
            float wingWidth = particle.TranslateY * (0.3f + 0.7f * flutter);
            DrawGlow(particle.ScaleX - wingWidth * 0.6f, particle.SkewY, wingWidth, particle.TranslateY, color);
            DrawGlow(particle.ScaleX + wingWidth * 0.6f, particle.SkewY, wingWidth, particle.TranslateY, color);
        }
    }

    /// <summary>
    /// Places 14×strength particles in the top half of the screen, moving right at 1.5..3.5 with no
    /// vertical speed. Math.Max(1, …) keeps the upper bound of random.Next positive when half the
    /// height truncates to 0.
    /// </summary>
    private void SeedBubbles(float strength, int width, int height)
    {
        activeCount = (int)(14f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, Math.Max(1, (int)(height * 0.5f))),
                SkewX = 1.5f + (float)random.NextDouble() * 2f,
                ScaleY = 0f,
                TranslateX = 1f,
                TranslateY = 6f + (float)random.NextDouble() * 7f,
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
            };
        }
    }

    /// <summary>
    /// Draws each particle as two dark lines meeting at its position. The outer tips rise and fall
    /// by up to half of TranslateY with a per-particle phase.
    /// </summary>
    private void DrawTrails()
    {
        if (!HasParticles()) return;
        float elapsed = ElapsedSeconds();
        Color color = MakeColor(45, 45, 60, 200);
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            float flap = particle.TranslateY * 0.5f * (float)System.Math.Sin(elapsed * 5f + particle.Width);
            float span = particle.TranslateY;
            DrawLine(particle.ScaleX - span, particle.SkewY - flap, particle.ScaleX, particle.SkewY, color, 2f);
            DrawLine(particle.ScaleX, particle.SkewY, particle.ScaleX + span, particle.SkewY - flap, color, 2f);
        }
    }

    /// <summary>
    /// Allocates 320×strength slots with TranslateX 0, meaning dead. EmitBursts fills them in
    /// later.
    /// </summary>
    private void SeedFlakes(float strength)
    {
        activeCount = (int)(320f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle { TranslateX = 0f };
        }
    }

    /// <summary>
    /// Live slots (TranslateX &gt; 0) get gravity of +0.06 on ScaleY and 1.5% drag on both
    /// velocities, then move. They lose 0.012 of life per call, so a spark starting at 1 stays live
    /// for about 84 calls.
    /// </summary>
    private void EmitBursts()
    {
        if (particles == null) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            if (!(particle.TranslateX <= 0f))
            {
                particle.ScaleY += 0.06f;
                particle.SkewX *= 0.985f;
                particle.ScaleY *= 0.985f;
                particle.ScaleX += particle.SkewX;
                particle.SkewY += particle.ScaleY;
                particle.TranslateX -= 0.012f;
            }
        }
        // Each call has a 3.5% chance of starting a burst. A burst's origin falls within 15%..85%
        // of width and 10%..50% of height.
        if (activeCount > 0 && random.NextDouble() < 0.035)
        {
            int width = screenWidth, height = dns;
            // Math.Max keeps the upper bound above the lower one, because Random.Next throws when
            // max is less than min. For example, a width of 1 becomes Next(0, 1).
            float burstX = random.Next((int)(width * 0.15f), Math.Max((int)(width * 0.15f) + 1, (int)(width * 0.85f)));
            float burstY = random.Next((int)(height * 0.1f), Math.Max((int)(height * 0.1f) + 1, (int)(height * 0.5f)));
            float hue = (float)random.NextDouble();
            int burstSize = 36;
            // Scans slots in order and reuses dead ones, stopping after 36 sparks or at the end of
            // the array. With fewer free slots, the burst is smaller.
            for (int spawned = 0, j = 0; j < activeCount && spawned < burstSize; j++)
            {
                ref Particle spark = ref particles[j];
                if (!(spark.TranslateX > 0f))
                {
                    double angle = random.NextDouble() * System.Math.PI * 2d;
                    float speed = 2.5f + (float)random.NextDouble() * 4f;
                    spark.ScaleX = burstX;
                    spark.SkewY = burstY;
                    // Each spark gets a random direction at a speed of 2.5..6.5. Every spark in
                    // one burst shares the same origin and hue.
                    spark.SkewX = (float)System.Math.Cos(angle) * speed;
                    spark.ScaleY = (float)System.Math.Sin(angle) * speed;
                    spark.TranslateX = 1f;
                    spark.TranslateY = 1.5f + (float)random.NextDouble() * 1.5f;
                    spark.Height = hue;
                    spawned++;
                }
            }
        }
    }

    private void DrawBursts()
    {
        // The translucent dark-blue overlay is drawn before the particle check, so it appears even
        // when there are no particles.
        DrawRectangle(0f, 0f, screenWidth, dns, MakeColor(10, 14, 40, 80));
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            if (!(particle.TranslateX <= 0f))
            {
                double hue = particle.Height * 6.2832;
                int red = (int)(180d + 75d * System.Math.Sin(hue));
                int green = (int)(180d + 75d * System.Math.Sin(hue + 2.09));
                int blue = (int)(180d + 75d * System.Math.Sin(hue + 4.18));
                // Life is clamped to 0..1 and mapped to alpha 0..255, so sparks fade out as
                // EmitBursts drains their TranslateX.
                int alpha = (int)(System.Math.Clamp(particle.TranslateX, 0f, 1f) * 255f);
                DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY, particle.TranslateY, MakeColor(red, green, blue, alpha));
            }
        }
    }

    /// <summary>
    /// Scatters 35×strength particles with slight horizontal drift, a negative vertical velocity of
    /// −0.8..−1.6, sizes 10..18, a fixed opacity of 0.9, a phase and a hue.
    /// </summary>
    private void SeedRain(float strength, int width, int height)
    {
        activeCount = (int)(35f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = -0.2f + (float)random.NextDouble() * 0.4f,
                ScaleY = -0.8f - (float)random.NextDouble() * 0.8f,
                TranslateX = 0.9f,
                TranslateY = 10f + (float)random.NextDouble() * 8f,
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
                Height = (float)random.NextDouble(),
            };
        }
    }

    /// <summary>
    /// Each particle gets a short grey vertical line below it (from 1 to 2.2 sizes down), a
    /// hue-coloured glow body and a small white highlight offset up and left.
    /// </summary>
    private void DrawPetals()
    {
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            double hue = particle.Height * 6.2832;
            int red = (int)(150d + 90d * System.Math.Sin(hue));
            int green = (int)(150d + 90d * System.Math.Sin(hue + 2.09));
            int blue = (int)(150d + 90d * System.Math.Sin(hue + 4.18));
            DrawLine(particle.ScaleX, particle.SkewY + particle.TranslateY, particle.ScaleX, particle.SkewY + particle.TranslateY * 2.2f, MakeColor(200, 200, 200, 110), 1f);
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY * 0.8f, particle.TranslateY, MakeColor(red, green, blue, 210));
            DrawGlow(particle.ScaleX - particle.TranslateY * 0.25f, particle.SkewY - particle.TranslateY * 0.35f, particle.TranslateY * 0.18f, particle.TranslateY * 0.22f, MakeColor(255, 255, 255, 120));
        }
    }

    /// <summary>
    /// Like SeedRain but with 28×strength particles, random opacity 0.7..1, sizes 8..16 and no hue.
    /// </summary>
    private void SeedShards(float strength, int width, int height)
    {
        activeCount = (int)(28f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = -0.3f + (float)random.NextDouble() * 0.6f,
                ScaleY = -0.7f - (float)random.NextDouble() * 0.8f,
                TranslateX = 0.7f + (float)random.NextDouble() * 0.3f,
                TranslateY = 8f + (float)random.NextDouble() * 8f,
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
            };
        }
    }

    /// <summary>
    /// The centre sprite is rotated by π/4 (45 degrees) and shifted down a quarter size. Two glows
    /// slightly above it, to its left and right, complete the shape, and all three share an alpha
    /// of TranslateX×220.
    /// </summary>
    private void DrawDroplets()
    {
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            float size = particle.TranslateY;
            Color color = MakeColor(255, 90, 120, (int)(particle.TranslateX * 220f));
            float bottomY = particle.SkewY + size * 0.25f;
            float bottomSize = size * 0.95f;
            DrawCenteredSprite(particle.ScaleX, bottomY, bottomSize, bottomSize, 0.7853982f, color);
            DrawGlow(particle.ScaleX - size * 0.32f, particle.SkewY - size * 0.02f, size * 0.42f, size * 0.42f, color);
            DrawGlow(particle.ScaleX + size * 0.32f, particle.SkewY - size * 0.02f, size * 0.42f, size * 0.42f, color);
        }
    }

    /// <summary>
    /// 30×strength particles with negative vertical velocity, opacity 0.8..1, sizes 8..14 and a
    /// hue.
    /// </summary>
    private void SeedEmbers(float strength, int width, int height)
    {
        activeCount = (int)(30f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = -0.3f + (float)random.NextDouble() * 0.6f,
                ScaleY = -0.8f - (float)random.NextDouble() * 0.9f,
                TranslateX = 0.8f + (float)random.NextDouble() * 0.2f,
                TranslateY = 8f + (float)random.NextDouble() * 6f,
                Height = (float)random.NextDouble(),
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
            };
        }
    }

    /// <summary>
    /// Each particle draws a hue-coloured glow, a line rising 1.6 sizes from its right side, and a
    /// line from that top point down to the right.
    /// </summary>
    private void DrawSmoke()
    {
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            double hue = particle.Height * 6.2832;
            int red = (int)(150d + 90d * System.Math.Sin(hue));
            int green = (int)(150d + 90d * System.Math.Sin(hue + 2.09));
            int blue = (int)(150d + 90d * System.Math.Sin(hue + 4.18));
            Color color = MakeColor(red, green, blue, (int)(particle.TranslateX * 220f));
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY * 0.55f, particle.TranslateY * 0.4f, color);
            DrawLine(particle.ScaleX + particle.TranslateY * 0.5f, particle.SkewY, particle.ScaleX + particle.TranslateY * 0.5f, particle.SkewY - particle.TranslateY * 1.6f, color, 2f);
            DrawLine(particle.ScaleX + particle.TranslateY * 0.5f, particle.SkewY - particle.TranslateY * 1.6f, particle.ScaleX + particle.TranslateY * 1.1f, particle.SkewY - particle.TranslateY * 1.1f, color, 2f);
        }
    }

    /// <summary>
    /// 45×strength particles with wider sizes of 8..22 and opacity 0.6..0.9.
    /// </summary>
    private void SeedDust(float strength, int width, int height)
    {
        activeCount = (int)(45f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = -0.4f + (float)random.NextDouble() * 0.8f,
                ScaleY = -0.6f - (float)random.NextDouble() * 0.9f,
                TranslateX = 0.6f + (float)random.NextDouble() * 0.3f,
                TranslateY = 8f + (float)random.NextDouble() * 14f,
                Height = (float)random.NextDouble(),
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
            };
        }
    }

    /// <summary>
    /// An outline circle, a faint glow at a quarter of its alpha and a small white highlight
    /// up-left. The colour channels stay within 145..255.
    /// </summary>
    private void DrawSparkles()
    {
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            int alpha = (int)(particle.TranslateX * 120f);
            double hue = particle.Height * 6.2832;
            int red = (int)(200d + 55d * System.Math.Sin(hue));
            int green = (int)(200d + 55d * System.Math.Sin(hue + 2.09));
            int blue = (int)(200d + 55d * System.Math.Sin(hue + 4.18));
            DrawCircle(particle.ScaleX, particle.SkewY, particle.TranslateY, particle.TranslateY, MakeColor(red, green, blue, alpha), 1.5f);
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY, particle.TranslateY, MakeColor(red, green, blue, (int)(alpha * 0.25f)));
            DrawGlow(particle.ScaleX - particle.TranslateY * 0.3f, particle.SkewY - particle.TranslateY * 0.3f, particle.TranslateY * 0.18f, particle.TranslateY * 0.18f, MakeColor(255, 255, 255, (int)(particle.TranslateX * 180f)));
        }
    }

    /// <summary>
    /// 80×strength large particles, sized 55..140, moving slowly in any direction. The Math.Max
    /// guards keep the upper bounds of random.Next positive.
    /// </summary>
    private void SeedSmoke(float strength, int width, int height)
    {
        activeCount = (int)(80f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, Math.Max(1, width)),
                SkewY = random.Next(0, Math.Max(1, height)),
                SkewX = -0.5f + (float)random.NextDouble() * 1f,
                ScaleY = -0.3f + (float)random.NextDouble() * 0.6f,
                TranslateX = 0.6f + (float)random.NextDouble() * 0.4f,
                TranslateY = 55f + (float)random.NextDouble() * 85f,
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
            };
        }
    }

    /// <summary>
    /// Alpha is TranslateX×9, so at most 9 for opacities up to 1. Three nested glows stack at the
    /// centre, so the middle builds up the most.
    /// </summary>
    private void DrawFrost()
    {
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            int alpha = (int)(particle.TranslateX * 9f);
            Color color = MakeColor(222, 228, 240, alpha);
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY, particle.TranslateY * 0.62f, color);
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY * 0.66f, particle.TranslateY * 0.42f, color);
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY * 0.36f, particle.TranslateY * 0.26f, color);
        }
    }

    /// <summary>
    /// 200×strength small particles, all with positive velocity in both axes and low opacity of
    /// 0.3..0.7.
    /// </summary>
    private void SeedFlares(float strength, int width, int height)
    {
        activeCount = (int)(200f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = 1.5f + (float)random.NextDouble() * 2f,
                ScaleY = 0.2f + (float)random.NextDouble() * 0.5f,
                TranslateX = 0.3f + (float)random.NextDouble() * 0.4f,
                TranslateY = 1.5f + (float)random.NextDouble() * 2.5f,
            };
        }
    }

    private void DrawAmberWash()
    {
        // When smoothScaling is on, the wash also scales with currentScale, fading together with
        // the particle count. For example, effectStrength 80 with currentScale 0.5 gives 0.4, so
        // alpha is (int)(45 × 0.4) = 18.
        float strength = System.Math.Clamp(effectStrength, 0, 100) / 100f * (smoothScaling ? System.Math.Clamp(currentScale, 0f, 1f) : 1f);
        DrawRectangle(0f, 0f, screenWidth, dns, MakeColor(200, 170, 80, (int)(45f * strength)));
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY, particle.TranslateY, MakeColor(190, 160, 90, (int)(particle.TranslateX * 180f)));
        }
    }

    /// <summary>
    /// 95×strength small particles at full opacity, drifting at up to ±0.5 in each axis.
    /// </summary>
    private void SeedSparks(float strength, int width, int height)
    {
        activeCount = (int)(95f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = -0.5f + (float)random.NextDouble() * 1f,
                ScaleY = -0.5f + (float)random.NextDouble() * 1f,
                TranslateX = 1f,
                TranslateY = 1.5f + (float)random.NextDouble() * 2f,
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
            };
        }
    }

    private void DrawGlowingSparks()
    {
        if (!HasParticles()) return;
        float elapsed = ElapsedSeconds();
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            // Brightness cycles between 0 and 1 with each particle's own phase and drives both the
            // halo and core alpha.
            float glow = 0.5f + 0.5f * (float)System.Math.Sin(elapsed * 2f + particle.Width);
            if (glow < 0) glow = 0;
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY * 3f, particle.TranslateY * 3f, MakeColor(180, 255, 120, (int)(glow * 60f)));
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY, particle.TranslateY, MakeColor(220, 255, 170, (int)(glow * 230f)));
        }
    }

    /// <summary>
    /// 90×strength small particles, sized 2.5..5, with negative vertical velocity.
    /// </summary>
    private void SeedMist(float strength, int width, int height)
    {
        activeCount = (int)(90f * strength);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, width),
                SkewY = random.Next(0, height),
                SkewX = -0.4f + (float)random.NextDouble() * 0.8f,
                ScaleY = -0.5f - (float)random.NextDouble() * 0.7f,
                TranslateX = 0.7f + (float)random.NextDouble() * 0.3f,
                TranslateY = 2.5f + (float)random.NextDouble() * 2.5f,
                Width = (float)(random.NextDouble() * System.Math.PI * 2d),
            };
        }
    }

    private void DrawStars()
    {
        if (!HasParticles()) return;
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            // A wide faint halo at 1.9× size and a bright core at half size, both scaled by
            // TranslateX.
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY * 1.9f, particle.TranslateY * 1.9f, MakeColor(255, 255, 255, (int)(particle.TranslateX * 55f)));
            DrawGlow(particle.ScaleX, particle.SkewY, particle.TranslateY * 0.5f, particle.TranslateY * 0.5f, MakeColor(255, 255, 250, (int)(particle.TranslateX * 210f)));
        }
    }

    private float ElapsedSeconds()
    {
        // Converts animationTick into seconds at 0.05 per tick, so 40 ticks give 2.0.
        return animationTick * 0.05f;
    }

    private void SetIntensity(int value, bool immediate)
    {
        // The target is clamped to 0..1. Without immediate, StepSimulation eases currentScale
        // toward it. With immediate, the change takes effect on the next step.
        targetScale = System.Math.Clamp(value, 0, 100) / 100f;
        if (immediate) currentScale = targetScale;
    }

    /// <summary>
    /// Clears the mode and particles. lastKeyCode 0 makes AdvanceFrame skip stepping until a new
    /// mode is set, and displayMode 0 forces ApplyMode to run when one is.
    /// </summary>
    private void ResetState()
    {
        lastKeyCode = 0;
        displayMode = 0;
        particles = null;
        activeCount = 0;
        maxCount2 = 0;
        hasPrevious = false;
        savedLeft = 0f;
        savedTop = 0f;
        savedSize = 0f;
        flashAlpha = 0f;
        ResetShow();
    }

    private void AdvanceFrame(float elapsed, Viewport viewport, Matrix transform)
    {
        // uiScale2 is kept at or above 0.1 so the divisions below stay bounded.
        uiScale2 = Math.Max(0.1f, scaler.enn);
        // The logical size is the viewport divided by uiScale2, rounded up, with a minimum of 1. A
        // 1920-pixel viewport at uiScale2 1.5 gives 1280.
        screenWidth = Math.Max(1, (int)System.MathF.Ceiling(viewport.Width / uiScale2));
        dns = Math.Max(1, (int)System.MathF.Ceiling(viewport.Height / uiScale2));
        pixelHeight = Math.Max(1, viewport.Height);
        // The floor of 0.0001 prevents division by zero. offsetX and offsetY are the viewport
        // centre mapped back through the transform's translation and X scale.
        matrixScale = Math.Max(0.0001f, transform.M11);
        offsetX = (viewport.Width / 2f - transform.Translation.X) / matrixScale;
        offsetY = (viewport.Height / 2f - transform.Translation.Y) / matrixScale;
        // The clock advances by at most 0.1 s per frame and never goes backwards.
        timeSeconds += Math.Clamp(elapsed, 0f, 0.1f);
        UpdateSimulation(elapsed);
        // With no effect selected, particles are dropped once. The saved values and accumulator
        // are reset so the next mode starts clean.
        if (lastKeyCode == 0)
        {
            if (displayMode != 0)
            {
                displayMode = 0;
                activeCount = 0;
                particles = null;
            }
            savedLeft = 0f;
            savedTop = 0f;
            savedSize = 0f;
            stepAccumulator = 0f;
            return;
        }
        // Re-seeding happens only when the requested mode or effectStrength differs from what
        // ApplyMode last recorded.
        if (lastKeyCode != displayMode || effectStrength != lastIntensity) ApplyMode(lastKeyCode);
        // Fixed-step loop. Each frame adds at most 1/15 s and spends it in 1/60 s steps, so there
        // are at most four steps per frame. The remainder carries over: 0.04 s gives two steps and
        // leaves about 0.0067.
        stepAccumulator += Math.Min(elapsed, 0.06666667f);
        while (stepAccumulator >= 0.016666668f)
        {
            stepAccumulator -= 0.016666668f;
            StepSimulation();
        }
    }

    private void StepSimulation()
    {
        // Runs at a fixed 60 steps per second, so the per-step rates below are per 1/60 s.
        UpdateShake();
        if (smoothScaling && maxCount2 > 0)
        {
            // currentScale closes 2% of the gap to targetScale each step. The live count is the
            // full count times that fraction: from 0 toward 1 with maxCount2 100, the first step
            // gives 0.02 and 2 particles.
            currentScale += (targetScale - currentScale) * 0.02f;
            activeCount = (int)(maxCount2 * currentScale);
        }
        else activeCount = maxCount2;
        UpdateParticles();
    }

    /// <summary>
    /// Records mode and strength first so AdvanceFrame's change check stops firing, then dispatches
    /// to the seeding method for that mode. Width and height are the logical screen size from
    /// AdvanceFrame, and strength is effectStrength clamped and mapped to 0..1.
    /// </summary>
    private void ApplyMode(int mode)
    {
        displayMode = mode;
        lastIntensity = effectStrength;
        int width = screenWidth, height = dns;
        float strength = System.Math.Clamp(effectStrength, 0, 100) / 100f;
        switch (mode)
        {
            case 1: SpawnSparks(strength, width, height); break;
            case 2: SpawnBokeh(strength, width, height); break;
            case 3: SpawnPetals(strength, width, height); break;
            case 4: InitStars(strength, width, height); break;
            case 5: SpawnLeaves(strength, width, height); break;
            case 6: SeedSparks(strength, width, height); break;
            case 7: SpawnBurst(strength, width, height); break;
            case 8: SeedSmoke(strength, width, height); break;
            case 9: SpawnTwinkle(strength, width, height); break;
            case 10: ClearStars(); break;
            case 11: SeedMist(strength, width, height); break;
            case 12: SpawnRain(strength, width, height); break;
            case 13: SeedFlakes(strength); break;
            case 14: ClearParticles(); break;
            case 15: SpawnSnow(strength, width, height); break;
            case 16: SpawnRocket(strength, width, height); break;
            case 17: SeedRain(strength, width, height); break;
            case 18: SeedFlares(strength, width, height); break;
            case 19: SpawnDust(strength, width, height); break;
            case 20: SeedShards(strength, width, height); break;
            case 21: SeedEmbers(strength, width, height); break;
            case 22: SpawnEmbers(strength, width, height); break;
            case 23: SpawnClouds(strength, width, height); break;
            case 24: SeedDust(strength, width, height); break;
            case 25: SeedBubbles(strength, width, height); break;
            case 26: SpawnBubbles(strength, width, height); break;
            case 27: ResetParticles(); break;
            case 28: ResetSparkles(); break;
            case 29: SpawnFireflies(strength, width, height); break;
            // Unknown modes clear the particles, so maxCount2 becomes 0.
            default: activeCount = 0; particles = null; break;
        }
        // The seeded count becomes the ceiling that StepSimulation scales activeCount from.
        maxCount2 = activeCount;
    }
}
