/*
 * Runs a timed fireworks show and a calm sky backdrop on top of the MonoGame game class.
 * Curve[1..5] hold each show phase's age in seconds, and -1 means idle. StartPhase arms a phase,
 * UpdateSimulation ages the phases, launches rockets and moves the pooled particles in Particles
 * (holdFrames counts the live ones), and DrawScene renders from that same state. glowIntensity and
 * flashIntensity are rebuilt from zero on every update. DrawSky, InitStars, ClearStars and
 * DrawRainbow draw the backdrop from the star array and fadeIn.
 */
using Microsoft.Xna.Framework;
using System;
using System.Runtime.InteropServices;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Win32 import that returns the id of the thread that created a window and writes its process
    /// id to the out parameter.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>Starts the timer of one show phase (1..5).</summary>
    private void StartPhase(int phase)
    {
        // Out-of-range phases are ignored, so Curve index 0 is never started here.
        if (phase < 1 || phase > 5)
        {
            return;
        }
        // Age 0 makes UpdateSimulation begin counting this phase. Restarting a running phase
        // simply rewinds it.
        Curve[phase] = 0f;
        if (phase == 1)
        {
            // Clearing the leftover fraction stops a restarted phase 1 from firing an extra rocket
            // pair on its first frame.
            burstAccumulator = 0f;
        }
        if (phase == 3)
        {
            // Phase 3 has no per-frame logic and only releases this one burst of 220 sparkles.
            SpawnSparkleBurst();
        }
    }

    private void ResetShow()
    {
        // Index 0 is cleared as well, although StartPhase never uses it.
        for (int i = 0; i <= 5; i++)
        {
            Curve[i] = -1f;
        }
        // Setting the live count to zero drops every particle at once without touching the array.
        holdFrames = 0;
        glowIntensity = 0f;
        flashIntensity = 0f;
    }

    private float NextRandom()
    {
        return (float)random.NextDouble();
    }

    private void AddParticle(in InsetBox p)
    {
        // The pool holds 900 particles, and any spawn past that is dropped silently.
        if (holdFrames < 900)
        {
            Particles[holdFrames++] = p;
        }
    }

    /// <summary>Two fans of sparkles thrown up from the bottom corners.</summary>
    private void SpawnSparkleBurst()
    {
        float W = screenWidth;
        float H = dns;
        for (int side = 0; side < 2; side++)
        {
            float dirSign = side == 0 ? 1f : -1f;
            float originX = side == 0 ? W * 0.04f : W * 0.96f;
            for (int i = 0; i < 110; i++)
            {
                // The launch angle is 45° to 83° above the horizontal. dirSign mirrors the right
                // fan so both fans lean toward the centre.
                float angle = (45f + NextRandom() * 38f) * MathF.PI / 180f;
                // Initial speed is 1 to 2.3 screen heights per second. For H = 1000 that is 1000
                // to 2300 px/s before drag and gravity slow it.
                float speed = H * (1f + NextRandom() * 1.3f);
                float life = 4.6f + NextRandom() * 1.6f;
                InsetBox p = default;
                // Alpha is the particle kind: 3 marks a sparkle and 1 a rocket. Both
                // UpdateSimulation and DrawScene branch on it.
                p.Alpha = 3;
                p.Left = originX;
                p.Top = H * 0.99f;
                p.Right = MathF.Cos(angle) * speed * dirSign;
                p.Bottom = -MathF.Sin(angle) * speed;
                // MarginLeft is the life that counts down, and MarginTop keeps the starting life.
                p.MarginLeft = life;
                p.MarginTop = life;
                // MarginRight is the sprite size, MarginBottom the rotation angle, Padding the
                // spin rate in radians per second (±7), and Spacing a 0..1 seed for hue and sway.
                p.MarginRight = 5f + NextRandom() * 4f;
                p.MarginBottom = NextRandom() * MathF.PI * 2f;
                p.Padding = (NextRandom() * 2f - 1f) * 7f;
                p.Spacing = NextRandom();
                AddParticle(in p);
            }
        }
    }

    /// <summary>One rocket rising from near a bottom corner.</summary>
    private void SpawnRocket(float W, float H, int side)
    {
        float dirSign = side == 0 ? 1f : -1f;
        float life = 2.8f + NextRandom() * 1.6f;
        InsetBox p = default;
        p.Alpha = 1;
        // The start is 6% or 94% across, jittered by ±7 px, and 10 px below the bottom edge so the
        // rocket rises into view.
        p.Left = (side == 0 ? W * 0.06f : W * 0.94f) + (NextRandom() - 0.5f) * 14f;
        p.Top = H + 10f;
        p.Right = dirSign * W * (0.04f + NextRandom() * 0.3f);
        // Negative Bottom moves the rocket up at 0.85 to 1.6 screen heights per second.
        p.Bottom = -H * (0.85f + NextRandom() * 0.75f);
        p.MarginLeft = life;
        p.MarginTop = life;
        p.MarginRight = 14f + NextRandom() * 8f;
        p.Spacing = NextRandom();
        AddParticle(in p);
    }

    private void UpdateSimulation(float dt)
    {
        // The intensities are cleared before the audio check, so without input they read zero and
        // the particles freeze in place.
        glowIntensity = 0f;
        flashIntensity = 0f;
        if (!HasAudioInput())
        {
            return;
        }
        // Clamping dt to 0.1 s keeps a long stall from jumping the phases and particles forward.
        dt = Math.Clamp(dt, 0f, 0.1f);
        float W = screenWidth;
        float H = dns;
        for (int i = 1; i <= 5; i++)
        {
            if (Curve[i] < 0f) continue;
            Curve[i] += dt;
            // A phase that reaches its entry in phaseDurations goes back to idle.
            if (Curve[i] >= phaseDurations[i]) Curve[i] = -1f;
        }
        // Phase 1 keeps launching rockets from both corners.
        if (Curve[1] >= 0f && Curve[1] < 1.3f)
        {
            // Spawns run at 70 per second, each one a pair of rockets. For dt = 0.1 the
            // accumulator gains 7, so 14 rockets launch that frame and the fraction carries over.
            burstAccumulator += 70f * dt;
            while (burstAccumulator >= 1f)
            {
                burstAccumulator -= 1f;
                SpawnRocket(W, H, 0);
                SpawnRocket(W, H, 1);
            }
        }
        float pulse = GetFlashPulse();
        if (pulse > 0f) glowIntensity += pulse * 1.4f;
        // Phase 4 spends its first 0.55 s darkening. After that, glow decays quickly and flash
        // decays more slowly.
        if (Curve[4] >= 0.55f)
        {
            float t = Curve[4] - 0.55f;
            glowIntensity += 0.9f * MathF.Exp(-t * 5f);
            flashIntensity += 0.6f * MathF.Exp(-t * 1.6f);
        }
        if (Curve[5] >= 0f) flashIntensity += 0.5f * GetFadeEnvelope();
        // Advance particles.
        float rocketDrag = MathF.Exp(-1.8f * dt);
        float sparkleDrag = MathF.Exp(-1.4f * dt);
        for (int i = 0; i < holdFrames; i++)
        {
            ref InsetBox p = ref Particles[i];
            p.MarginLeft -= dt;
            // Particles die when their life runs out or when they fall more than 60 px below the
            // screen.
            if (p.MarginLeft <= 0f || p.Top > H + 60f)
            {
                // Swap-remove: the last live particle fills this slot, and i-- makes the loop
                // process it this frame.
                Particles[i] = Particles[--holdFrames];
                i--;
                continue;
            }
            if (p.Alpha == 1)
            {
                p.Right *= rocketDrag;
                p.Bottom *= rocketDrag;
                // Rockets get a small extra upward push (negative y) on top of drag, so they keep
                // climbing as they slow.
                p.Bottom -= H * 0.03f * dt;
            }
            else
            {
                p.Right *= sparkleDrag;
                p.Bottom *= sparkleDrag;
                // Sparkles fall at 0.55 screen heights per second squared, sway sideways by up to
                // 24 px/s, and spin.
                p.Bottom += H * 0.55f * dt;
                p.Left += MathF.Sin(p.MarginLeft * 6f + p.Spacing * 20f) * 24f * dt;
                p.MarginBottom += p.Padding * dt;
            }
            p.Left += p.Right * dt;
            p.Top += p.Bottom * dt;
        }
    }

    /// <summary>Three short pulses per second while phase 2 runs.</summary>
    private float GetFlashPulse()
    {
        float age = Curve[2];
        if (age < 0f)
        {
            return 0f;
        }
        // Multiplying by 3 and taking the fraction gives a sawtooth that wraps three times a
        // second. At age 0.1 the phase is 0.3 and the result is 0.5·e^-2.7 ≈ 0.034.
        float phase = age * 3f % 1f;
        return 0.5f * MathF.Exp(-phase * 9f);
    }

    /// <summary>Fades phase 5 in over 0.25s and out over its last 0.4s.</summary>
    private float GetFadeEnvelope()
    {
        float age = Curve[5];
        if (age < 0f)
        {
            return 0f;
        }
        // The result is the product of a 0.25 s ramp in and a 0.4 s ramp out. At age 0.1 the first
        // factor is 0.4, and the second stays 1 until the last 0.4 s of the phase.
        return Math.Clamp(age / 0.25f, 0f, 1f) * Math.Clamp((phaseDurations[5] - age) / 0.4f, 0f, 1f);
    }

    private void DrawScene()
    {
        int W = screenWidth;
        int H = dns;
        float scale = ComputeViewScale();
        // Only these two display modes tint rockets with palette2 colours.
        bool tinted = displayMode == 27 || displayMode == 28;
        float time = ElapsedSeconds();
        // Phase 5: two swaying fans of light rays from the top corners.
        if (Curve[5] >= 0f)
        {
            float age = Curve[5];
            float fade = GetFadeEnvelope();
            // Rays 1.6 times the larger screen side always pass beyond the screen edges.
            float reach = 1.6f * Math.Max(W, H);
            for (int side = 0; side < 2; side++)
            {
                float dirSign = side == 0 ? 1f : -1f;
                float originX = side == 0 ? W * 0.12f : W * 0.88f;
                // 90° points straight down in screen coordinates. The left fan leans 18° toward
                // the right, the right fan leans toward the left, and both sway ±34°.
                float center = (90f - dirSign * 18f + MathF.Sin(age * 2.2f + side * 1.3f) * 34f) * MathF.PI / 180f;
                float spread = (16f + 12f * MathF.Sin(age * 3.1f + side)) * MathF.PI / 180f;
                int r = side == 0 ? 60 : 255;
                int g = side == 0 ? 255 : 60;
                int b = side == 0 ? 120 : 220;
                for (int ray = 0; ray < 9; ray++)
                {
                    // The nine rays spread evenly from center - spread to center + spread. Each is
                    // drawn twice, first as a wide faint line and then as a thin bright core.
                    float angle = center + (ray - 4f) / 4f * spread;
                    float endX = originX + MathF.Cos(angle) * reach;
                    float endY = -10f + MathF.Sin(angle) * reach;
                    DrawLine(originX, -10f, endX, endY, MakeColor(r, g, b, (int)(38f * fade)), 5f);
                    DrawLine(originX, -10f, endX, endY, MakeColor(r, g, b, (int)(215f * fade)), 1.3f);
                }
                DrawGlow(originX, 2f, 5f, 5f, MakeColor(r, g, b, (int)(230f * fade)));
            }
        }
        // Sparkles.
        for (int i = 0; i < holdFrames; i++)
        {
            ref InsetBox p = ref Particles[i];
            if (p.Alpha == 3)
            {
                // Three sines 2.09 rad apart give a hue wheel, with each channel between 75 and
                // 255.
                double hue = p.Spacing * 6.2832;
                int r = (int)(165.0 + 90.0 * Math.Sin(hue));
                int g = (int)(165.0 + 90.0 * Math.Sin(hue + 2.09));
                int b = (int)(165.0 + 90.0 * Math.Sin(hue + 4.18));
                float fade = Math.Clamp(p.MarginLeft / 0.8f, 0f, 1f);
                // flip squashes the sprite's height between 25% and 100% to mimic a tumbling
                // flake.
                float flip = 0.25f + 0.75f * MathF.Abs(MathF.Cos(p.MarginBottom * 1.7f + p.Spacing * 9f));
                DrawCenteredSprite(p.Left, p.Top, p.MarginRight * scale, p.MarginRight * 1.5f * scale * flip, p.MarginBottom, MakeColor(r, g, b, (int)(235f * fade)));
            }
        }
        // Rockets.
        for (int i = 0; i < holdFrames; i++)
        {
            ref InsetBox p = ref Particles[i];
            if (p.Alpha == 1)
            {
                // progress runs from 0 at launch to 1 at death, because MarginTop holds the
                // starting life.
                float progress = 1f - p.MarginLeft / p.MarginTop;
                float size = p.MarginRight + 62f * MathF.Sqrt(progress);
                // Alpha ramps in over the first eighth of life and then fades out, with a peak of
                // about 26 of 255.
                float alpha = 30f * Math.Clamp(progress * 8f, 0f, 1f) * MathF.Pow(1f - progress, 1.2f);
                int r = 226;
                int g = 230;
                int b = 240;
                if (tinted)
                {
                    // The palette index comes from the per-rocket seed plus time, so tinted
                    // rockets cycle through colours at 1.5 steps per second.
                    byte[] tint = palette2[(int)(p.Spacing * 6f + time * 1.5f) % palette2.Length];
                    r = (int)(r * 0.6f + tint[0] * 0.4f);
                    g = (int)(g * 0.6f + tint[1] * 0.4f);
                    b = (int)(b * 0.6f + tint[2] * 0.4f);
                }
                DrawGlow(p.Left, p.Top, size, size * 0.8f, MakeColor(r, g, b, (int)alpha));
            }
        }
        // Phase 4: darken, then coloured beams open downward with a white flash.
        if (Curve[4] >= 0f)
        {
            float age = Curve[4];
            if (age < 0.55f)
            {
                // The dark overlay reaches 238 of 255 within the first 0.12 s.
                DrawRectangle(0f, 0f, W, H, MakeColor(0, 0, 0, (int)(238f * Math.Clamp(age / 0.12f, 0f, 1f))));
            }
            else
            {
                float since = age - 0.55f;
                float dim = Math.Clamp(1f - since / 0.25f, 0f, 1f);
                if (dim > 0f)
                {
                    DrawRectangle(0f, 0f, W, H, MakeColor(0, 0, 0, (int)(238f * dim)));
                }
                float open = 1f - MathF.Exp(-since * 6f);
                float intensity = 170f * MathF.Exp(-since * 1.6f);
                for (int beam = 0; beam < 10; beam++)
                {
                    float baseX = W * (0.05f + 0.1f * beam);
                    // lean runs from -1 for the first beam to +1 for the last. As open goes from 0
                    // toward 1, the tips swing outward by up to 28% of the width.
                    float lean = (beam - 4.5f) / 4.5f;
                    float tipX = baseX + lean * W * 0.28f * open;
                    float tipY = H * (0.78f + 0.1f * MathF.Abs(lean));
                    byte[] c = palette2[beam % palette2.Length];
                    for (int layer = 2; layer >= 0; layer--)
                    {
                        // Drawn widest first: widths 39, 23 and 7 px with alpha intensity/3, /2
                        // and /1, giving a soft edge around a bright core.
                        DrawLine(baseX, -20f, tipX, tipY, MakeColor(c[0], c[1], c[2], (int)(intensity / (layer + 1))), 7f + layer * 16f);
                    }
                    DrawGlow(baseX, 4f, 7f, 7f, MakeColor(c[0], c[1], c[2], (int)Math.Min(255f, intensity * 1.4f)));
                    DrawGlow(tipX, tipY, 26f + 30f * open, 12f, MakeColor(c[0], c[1], c[2], (int)intensity));
                }
                float flash = 0.45f * MathF.Exp(-since * 7f);
                if (flash > 0.01f)
                {
                    DrawRectangle(0f, 0f, W, H, MakeColor(255, 255, 255, (int)(255f * flash)));
                }
            }
        }
        // The phase 2 white pulse is drawn last and covers everything else.
        float pulse = GetFlashPulse();
        if (pulse > 0.01f)
        {
            DrawRectangle(0f, 0f, W, H, MakeColor(255, 255, 255, (int)(255f * pulse)));
        }
    }

    private void InitStars(float density, int w, int h)
    {
        // The star count scales with density, for example 110 stars at density 1 and 55 at 0.5.
        activeCount = (int)(110f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                ScaleX = random.Next(0, w),
                SkewY = random.Next(0, h),
                SkewX = -0.3f + (float)random.NextDouble() * 0.6f,
                ScaleY = -0.35f - (float)random.NextDouble() * 0.4f,
                TranslateX = 0.5f,
                TranslateY = 1f + (float)random.NextDouble() * 2f,
                Width = (float)(random.NextDouble() * Math.PI * 2.0),
            };
        }
    }

    /// <summary>Warm sky wash, sun rays from above the top edge, twinkling stars and soft motes.</summary>
    private void DrawSky()
    {
        int W = screenWidth;
        int H = dns;
        float time = ElapsedSeconds();
        DrawRectangle(0f, 0f, W, H, MakeColor(255, 224, 150, (int)(18.0 + 8.0 * Math.Sin(time * 0.3f))));
        float sunX = W * 0.5f;
        float sunY = -H * 0.1f;
        float rayLength = H * 1.7f + W * 0.4f;
        for (int i = 0; i < 7; i++)
        {
            float f = i / 6f;
            // The seven rays fan across 1.25 rad centred straight down from a sun placed above the
            // top edge, each swaying slightly.
            float angle = 1.5708f + 1.25f * (f - 0.5f) + (float)Math.Sin(time * 0.3f + i) * 0.035f;
            int rayAlpha = (int)(9.0 + 6.0 * Math.Sin(time * 0.5f + i * 1.5f));
            Color color = MakeColor(255, 236, 175, rayAlpha);
            float endX = sunX + (float)Math.Cos(angle) * rayLength;
            float endY = sunY + (float)Math.Sin(angle) * rayLength;
            DrawLine(sunX, sunY, endX, endY, color, 80f);
        }
        DrawGlow(sunX, sunY, W * 0.3f, H * 0.18f, MakeColor(255, 248, 210, 26));
        if (HasParticles())
        {
            for (int i = 0; i < activeCount; i++)
            {
                ref Particle star = ref particles[i];
                // The sine can push this to -0.1, so it is clamped at zero to keep alpha from
                // going negative.
                float twinkle = 0.45f + 0.55f * (float)Math.Sin(time * 1.5f + star.Width);
                if (twinkle < 0f)
                {
                    twinkle = 0f;
                }
                DrawGlow(star.ScaleX, star.SkewY, star.TranslateY, star.TranslateY, MakeColor(255, 240, 180, (int)(twinkle * 200f)));
            }
        }
        for (int i = 0; i < 11; i++)
        {
            float x = W * (0.06f + 0.085f * i) + (float)Math.Sin(time * 0.15f + i * 1.3f) * 45f;
            // Multiplying i by 0.37 and wrapping with % 1 scatters the motes' rows across 15% to
            // 77% of the height.
            float y = H * (0.15f + 0.62f * (i * 0.37f % 1f)) + (float)Math.Cos(time * 0.12f + i) * 32f;
            float size = 16f + 12f * (float)Math.Sin(time * 0.45f + i);
            float alpha = 9f + 7f * (float)Math.Sin(time * 0.35f + i * 2f);
            if (alpha < 1f)
            {
                alpha = 1f;
            }
            if (size < 6f)
            {
                size = 6f;
            }
            DrawGlow(x, y, size, size, MakeColor(255, 242, 195, (int)alpha));
            DrawGlow(x, y, size * 0.55f, size * 0.55f, MakeColor(255, 248, 215, (int)(alpha * 1.4f)));
        }
    }

    private void ClearStars()
    {
        // Nulling the array makes DrawSky skip stars once HasParticles is false. fadeIn is reset
        // here too, which hides the rainbow.
        activeCount = 0;
        particles = null;
        fadeIn = 0f;
    }

    /// <summary>Seven rainbow bands centred below the bottom edge, faded in with fadeIn.</summary>
    private void DrawRainbow()
    {
        int W = screenWidth, H = dns;
        float midX = W / 2f;
        // The centre sits 12% of the height below the bottom edge, so only the top of each ring
        // shows. For H = 1000 the outer ring reaches 70 px from the top.
        float floatY = H * 1.12f;
        float floatDie = H * 1.05f;
        float spacing = Math.Max(6f, H * 0.024f);
        byte[][] pal =
        [
            [255, 40, 40],      // red
            [255, 140, 30],     // orange
            [255, 225, 40],     // yellow
            [60, 200, 70],      // green
            [50, 120, 255],     // blue
            [80, 60, 200],      // indigo
            [150, 60, 210],     // violet
        ];
        // For fadeIn = 1 the bands have alpha 110.
        int alpha = (int)(fadeIn * 110);
        for (int i = 0; i < pal.Length; i++)
        {
            float y = floatDie - i * spacing;
            // Each band's stroke is one pixel thicker than the spacing, so neighbouring rings
            // overlap with no gaps between them.
            DrawCircle(midX, floatY, y, y,
                MakeColor(pal[i][0], pal[i][1], pal[i][2], alpha), spacing + 1f);
        }
    }
}
