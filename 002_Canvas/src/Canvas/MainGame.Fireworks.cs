/*
 * Runs a timed fireworks show with five phases and draws a warm backdrop behind it. StartPhase
 * arms a phase timer in audioLevels, and UpdateSimulation advances those timers, spawns rocket and
 * confetti particles into the fixed particles3 pool, moves them, and sets flashLevel and
 * hazeLevel. DrawScene then reads the same timers and pool to draw beams, confetti, rocket glows
 * and full-screen overlays. A timer holds -1 while its phase is inactive, and otherwise the
 * seconds since the phase started. DrawBackground, InitStars and DrawRings draw the backdrop from
 * their own star array and fadeAmount.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Color = Microsoft.Xna.Framework.Color;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Arms one phase by setting its timer to zero, so UpdateSimulation starts counting it up on
    /// the next step. Calling it again for an active phase restarts that phase.
    /// </summary>
    private void StartPhase(int phase)
    {
        // Index 0 is never armed here; only ResetState4 writes it.
        if (phase < 1 || phase > 5)
        {
            return;
        }
        audioLevels[phase] = 0f;
        if (phase == 1)
        {
            // Clearing the accumulator keeps a leftover fraction from an earlier launch from
            // spawning extra rockets on the first frame.
            burstAccumulator = 0f;
        }
        if (phase == 3)
        {
            // Phase 3 has no timed effect of its own. It fires its whole confetti burst at once,
            // here.
            SpawnBurst();
        }
    }

    /// <summary>
    /// Turns every phase timer off, empties the particle pool by zeroing its count, and clears both
    /// lighting levels.
    /// </summary>
    private void ResetState4()
    {
        for (int phase = 0; phase <= 5; phase++)
        {
            audioLevels[phase] = -1f;
        }
        overrideCount = 0;
        flashLevel = 0f;
        hazeLevel = 0f;
    }

    private float NextRandom()
    {
        return (float)random2.NextDouble();
    }

    /// <summary>
    /// The pool holds at most 900 particles. Once it is full, further particles are dropped without
    /// notice.
    /// </summary>
    private void AddParticle(in QuadPoints particle)
    {
        if (overrideCount < 900)
        {
            particles3[overrideCount++] = particle;
        }
    }

    /// <summary>
    /// Throws 110 confetti pieces from each lower corner, 220 in all, aimed toward the middle of
    /// the screen. Flags 3 marks them as confetti for the update and draw loops.
    /// </summary>
    private void SpawnBurst()
    {
        float width = screenWidth;
        float height = screenHeight;
        for (int side = 0; side < 2; side++)
        {
            float direction = ((side == 0) ? 1f : (-1f));
            float originX = ((side == 0) ? (width * 0.04f) : (width * 0.96f));
            for (int i = 0; i < 110; i++)
            {
                // The launch angle is 45 to 83 degrees above horizontal. The direction sign
                // mirrors the horizontal part, so the right-hand side fires leftward.
                float angle = (45f + NextRandom() * 38f) * (float)Math.PI / 180f;
                // Speed scales with screen height, from 1 to 2.3 heights per second, so the arc
                // looks the same at any resolution.
                float speed = height * (1f + NextRandom() * 1.3f);
                float life = 4.6f + NextRandom() * 1.6f;
                QuadPoints particle = default(QuadPoints);
                particle.Flags = 3;
                particle.P1X = originX;
                particle.P1Y = height * 0.99f;
                particle.P2X = MathF.Cos(angle) * speed * direction;
                particle.P2Y = 0f - MathF.Sin(angle) * speed;
                // P3X counts down the remaining life, while P3Y keeps the starting life for
                // working out progress.
                particle.P3X = life;
                particle.P3Y = life;
                particle.P4X = 5f + NextRandom() * 4f;
                // P4X is the piece size, P4Y a starting rotation in radians over a full turn, P5X
                // a spin rate between -7 and 7 rad/s, and P5Y a 0-to-1 seed used for hue and sway.
                particle.P4Y = NextRandom() * 6.2831855f;
                particle.P5X = (NextRandom() * 2f - 1f) * 7f;
                particle.P5Y = NextRandom();
                AddParticle(in particle);
            }
        }
    }

    /// <summary>
    /// Adds one rising glow, marked with Flags 1, from the lower left (side 0) or lower right (side
    /// 1). It gets a life of 2.8 to 4.4 seconds.
    /// </summary>
    private void SpawnRocket(float width, float height, int side)
    {
        float direction = ((side == 0) ? 1f : (-1f));
        float life = 2.8f + NextRandom() * 1.6f;
        QuadPoints particle = default(QuadPoints);
        particle.Flags = 1;
        // The x position sits at 6% or 94% of the width, jittered by up to 7 px either way.
        particle.P1X = ((side == 0) ? (width * 0.06f) : (width * 0.94f)) + (NextRandom() - 0.5f) * 14f;
        // It starts 10 px below the bottom edge, so it rises into view instead of popping in.
        particle.P1Y = height + 10f;
        particle.P2X = direction * width * (0.04f + NextRandom() * 0.3f);
        // Y grows downward, so the negative velocity moves the glow upward at 0.85 to 1.6 heights
        // per second.
        particle.P2Y = 0f - height * (0.85f + NextRandom() * 0.75f);
        particle.P3X = life;
        particle.P3Y = life;
        particle.P4X = 14f + NextRandom() * 8f;
        particle.P5Y = NextRandom();
        AddParticle(in particle);
    }

    /// <summary>
    /// Steps the phase timers, the lighting levels and every particle by one frame.
    /// </summary>
    private void UpdateSimulation(float deltaTime)
    {
        // The lighting levels are rebuilt from scratch each frame, and they stay zero whenever
        // drawing is off.
        flashLevel = 0f;
        hazeLevel = 0f;
        if (!ShouldDraw())
        {
            return;
        }
        // The step is capped at 0.1 s, so a long stall cannot throw particles far off course in a
        // single jump.
        deltaTime = Math.Clamp(deltaTime, 0f, 0.1f);
        float width = screenWidth;
        float height = screenHeight;
        float pulse;
        float rocketDamping;
        float confettiDamping;
        for (int phase = 1; phase <= 5; phase++)
        {
            if (!(audioLevels[phase] < 0f))
            {
                audioLevels[phase] += deltaTime;
                // A phase turns itself off once its timer reaches that phase's PhaseOffsets entry.
                if (audioLevels[phase] >= PhaseOffsets[phase])
                {
                    audioLevels[phase] = -1f;
                }
            }
        }
        // Rockets launch only during the first 1.3 s of phase 1.
        if (audioLevels[1] >= 0f && audioLevels[1] < 1.3f)
        {
            // The accumulator spawns a whole rocket pair for each unit. At 70 units per second, a
            // 1/60 s frame adds about 1.17, which spawns one pair and carries about 0.17 forward,
            // so frame rate does not change the launch rate.
            burstAccumulator += 70f * deltaTime;
            while (burstAccumulator >= 1f)
            {
                burstAccumulator--;
                SpawnRocket(width, height, 0);
                SpawnRocket(width, height, 1);
            }
        }
        pulse = PulseBrightness();
        if (pulse > 0f)
        {
            flashLevel += pulse * 1.4f;
        }
        // Phase 4's reveal moment is 0.55 s in. After it, the flash decays fast (rate 5) and the
        // haze decays slower (rate 1.6).
        if (audioLevels[4] >= 0.55f)
        {
            float elapsed = audioLevels[4] - 0.55f;
            flashLevel += 0.9f * MathF.Exp((0f - elapsed) * 5f);
            hazeLevel += 0.6f * MathF.Exp((0f - elapsed) * 1.6f);
        }
        if (audioLevels[5] >= 0f)
        {
            hazeLevel += 0.5f * ComputeFadeOut();
        }
        // Damping uses exp(-k*dt), so the same speed is lost per second whatever the frame length.
        rocketDamping = MathF.Exp(-1.8f * deltaTime);
        confettiDamping = MathF.Exp(-1.4f * deltaTime);
        for (int i = 0; i < overrideCount; i++)
        {
            ref QuadPoints particle = ref particles3[i];
            particle.P3X -= deltaTime;
            // A particle is removed when its life runs out or when it has fallen more than 60 px
            // below the bottom edge.
            if (particle.P3X <= 0f || particle.P1Y > height + 60f)
            {
                // The last particle is moved into this slot and i is stepped back, so the moved
                // particle is still updated this frame. Pool order is not kept.
                overrideCount--;
                particles3[i] = particles3[overrideCount];
                i--;
            }
            else
            {
                if (particle.Flags == 1)
                {
                    particle.P2X *= rocketDamping;
                    particle.P2Y *= rocketDamping;
                    // Rockets get a slight extra upward push rather than gravity, so they keep
                    // drifting up as they slow.
                    particle.P2Y -= height * 0.03f * deltaTime;
                }
                else
                {
                    particle.P2X *= confettiDamping;
                    particle.P2Y *= confettiDamping;
                    // Confetti falls under a gravity of 0.55 heights per second squared.
                    particle.P2Y += height * 0.55f * deltaTime;
                    // The sideways sway is a sine of the remaining life, offset by the seed, so
                    // neighbouring pieces flutter out of step.
                    particle.P1X += MathF.Sin(particle.P3X * 6f + particle.P5Y * 20f) * 24f * deltaTime;
                    particle.P4Y += particle.P5X * deltaTime;
                }
                particle.P1X += particle.P2X * deltaTime;
                particle.P1Y += particle.P2Y * deltaTime;
            }
        }
    }

    /// <summary>
    /// Gives phase 2 a beat of three pulses per second.
    /// </summary>
    private float PulseBrightness()
    {
        float elapsed = audioLevels[2];
        if (elapsed < 0f)
        {
            return 0f;
        }
        // beat is the fraction of the current third of a second. At 0 the result is 0.5; at 0.25
        // it is 0.5*e^-2.25, about 0.05.
        float beat = elapsed * 3f % 1f;
        return 0.5f * MathF.Exp((0f - beat) * 9f);
    }

    /// <summary>
    /// Gives phase 5 an envelope that rises from 0 to 1 over its first 0.25 s and falls back to 0
    /// over the last 0.4 s before its PhaseOffsets end. For example, 0.1 s in gives 0.4 when at
    /// least 0.4 s remains.
    /// </summary>
    private float ComputeFadeOut()
    {
        float elapsed = audioLevels[5];
        if (elapsed < 0f)
        {
            return 0f;
        }
        return Math.Clamp(elapsed / 0.25f, 0f, 1f) * Math.Clamp((PhaseOffsets[5] - elapsed) / 0.4f, 0f, 1f);
    }

    /// <summary>
    /// Draws in a fixed order, with later layers on top: phase 5 beams, confetti, rocket glows, the
    /// phase 4 blackout and reveal, and the phase 2 pulse flash.
    /// </summary>
    private void DrawScene()
    {
        int width = screenWidth;
        int height = screenHeight;
        float scale = GetScale();
        // When appliedEffect is 27 or 28, rocket glows are tinted from the accent palettes.
        bool rainbow = appliedEffect == 27 || appliedEffect == 28;
        float time = elapsedTime;
        if (audioLevels[5] >= 0f)
        {
            float elapsed = audioLevels[5];
            float fade = ComputeFadeOut();
            // The beams are 1.6 times the larger screen side, so they reach past the screen edge
            // from any angle.
            float beamLength = 1.6f * Math.Max(width, height);
            for (int side = 0; side < 2; side++)
            {
                float direction = ((side == 0) ? 1f : (-1f));
                float originX = ((side == 0) ? (width * 0.12f) : (width * 0.88f));
                // The centre angle is 72 degrees for the left source and 108 degrees for the
                // right, both tilted toward the middle. Each sways by up to 34 degrees, at its own
                // phase.
                float centerAngle = (90f - direction * 18f + MathF.Sin(elapsed * 2.2f + (float)side * 1.3f) * 34f) * (float)Math.PI / 180f;
                float spread = (16f + 12f * MathF.Sin(elapsed * 3.1f + (float)side)) * (float)Math.PI / 180f;
                int red = ((side == 0) ? 60 : 255);
                int green = ((side == 0) ? 255 : 60);
                int blue = ((side == 0) ? 120 : 220);
                for (int ray = 0; ray < 9; ray++)
                {
                    // The nine rays are spaced evenly, from -spread to +spread around the centre
                    // angle.
                    float angle = centerAngle + (float)(ray - 4) / 4f * spread;
                    float endX = originX + MathF.Cos(angle) * beamLength;
                    float endY = -10f + MathF.Sin(angle) * beamLength;
                    // Each ray is drawn twice, as a faint 5 px halo and then a bright 1.3 px core,
                    // both scaled by the fade envelope.
                    DrawLine(originX, -10f, endX, endY, MakeColor(red, green, blue, (int)(38f * fade)), 5f);
                    DrawLine(originX, -10f, endX, endY, MakeColor(red, green, blue, (int)(215f * fade)), 1.3f);
                }
                DrawGlow(originX, 2f, 5f, 5f, MakeColor(red, green, blue, (int)(230f * fade)));
            }
        }
        for (int i = 0; i < overrideCount; i++)
        {
            ref QuadPoints confetti = ref particles3[i];
            if (confetti.Flags == 3)
            {
                // The seed sets a hue. Three sines offset by about a third of a turn give each
                // channel a value from 75 to 255.
                double hue = (double)confetti.P5Y * 6.2832;
                int red = (int)(165.0 + 90.0 * Math.Sin(hue));
                int green = (int)(165.0 + 90.0 * Math.Sin(hue + 2.09));
                int blue = (int)(165.0 + 90.0 * Math.Sin(hue + 4.18));
                // Confetti fades out over its last 0.8 s of life.
                float alpha = Math.Clamp(confetti.P3X / 0.8f, 0f, 1f);
                // The drawn height shrinks to as little as a quarter as the cosine crosses zero,
                // so the piece seems to tumble edge-on.
                float flip = 0.25f + 0.75f * MathF.Abs(MathF.Cos(confetti.P4Y * 1.7f + confetti.P5Y * 9f));
                DrawRotatedQuad(confetti.P1X, confetti.P1Y, confetti.P4X * scale, confetti.P4X * 1.5f * scale * flip, confetti.P4Y, MakeColor(red, green, blue, (int)(235f * alpha)));
            }
        }
        for (int i = 0; i < overrideCount; i++)
        {
            ref QuadPoints rocket = ref particles3[i];
            if (rocket.Flags != 1)
            {
                continue;
            }
            // progress runs from 0 at spawn to 1 at expiry, using the saved starting life.
            float progress = 1f - rocket.P3X / rocket.P3Y;
            float size = rocket.P4X + 62f * MathF.Sqrt(progress);
            // Alpha ramps up over the first eighth of life and then falls toward zero. It peaks
            // near 30, so the glows stay faint.
            float alpha = 30f * Math.Clamp(progress * 8f, 0f, 1f) * MathF.Pow(1f - progress, 1.2f);
            int red = 226;
            int green = 230;
            int blue = 240;
            if (rainbow)
            {
                // The palette index moves with time and the seed. The result mixes 60% base colour
                // with 40% accent.
                byte[] accent = AccentPalettes[(int)(rocket.P5Y * 6f + time * 1.5f) % AccentPalettes.Length];
                red = (int)((float)red * 0.6f + (float)(int)accent[0] * 0.4f);
                green = (int)((float)green * 0.6f + (float)(int)accent[1] * 0.4f);
                blue = (int)((float)blue * 0.6f + (float)(int)accent[2] * 0.4f);
            }
            DrawGlow(rocket.P1X, rocket.P1Y, size, size * 0.8f, MakeColor(red, green, blue, (int)alpha));
        }
        if (audioLevels[4] >= 0f)
        {
            float elapsed = audioLevels[4];
            // During the first 0.55 s of phase 4, the screen darkens to alpha 238 over 0.12 s.
            if (elapsed < 0.55f)
            {
                DrawQuad2(0f, 0f, width, height, MakeColor(0, 0, 0, (int)(238f * Math.Clamp(elapsed / 0.12f, 0f, 1f))));
            }
            else
            {
                float sinceReveal = elapsed - 0.55f;
                // After the reveal, the blackout lifts over 0.25 s while the rays appear.
                float darkness = Math.Clamp(1f - sinceReveal / 0.25f, 0f, 1f);
                if (darkness > 0f)
                {
                    DrawQuad2(0f, 0f, width, height, MakeColor(0, 0, 0, (int)(238f * darkness)));
                }
                // The spread approaches 1 quickly, so the rays fan out from straight down to a
                // spread of up to 28% of the width at the outer rays.
                float spreadAmount = 1f - MathF.Exp((0f - sinceReveal) * 6f);
                float intensity = 170f * MathF.Exp((0f - sinceReveal) * 1.6f);
                for (int ray = 0; ray < 10; ray++)
                {
                    float startX = (float)width * (0.05f + 0.1f * (float)ray);
                    float offset = ((float)ray - 4.5f) / 4.5f;
                    float endX = startX + offset * (float)width * 0.28f * spreadAmount;
                    float endY = (float)height * (0.78f + 0.1f * MathF.Abs(offset));
                    byte[] accent = AccentPalettes[ray % AccentPalettes.Length];
                    // The widest, dimmest layer is drawn first (39 px at a third of the
                    // intensity), then 23 px at half, then a 7 px core at full intensity.
                    for (int layer = 2; layer >= 0; layer--)
                    {
                        DrawLine(startX, -20f, endX, endY, MakeColor(accent[0], accent[1], accent[2], (int)(intensity / ((float)layer + 1f))), 7f + (float)layer * 16f);
                    }
                    DrawGlow(startX, 4f, 7f, 7f, MakeColor(accent[0], accent[1], accent[2], (int)Math.Min(255f, intensity * 1.4f)));
                    DrawGlow(endX, endY, 26f + 30f * spreadAmount, 12f, MakeColor(accent[0], accent[1], accent[2], (int)intensity));
                }
                // Flashes below 0.01 are skipped.
                float flash = 0.45f * MathF.Exp((0f - sinceReveal) * 7f);
                if (flash > 0.01f)
                {
                    DrawQuad2(0f, 0f, width, height, MakeColor(255, 255, 255, (int)(255f * flash)));
                }
            }
        }
        float pulse = PulseBrightness();
        if (pulse > 0.01f)
        {
            DrawQuad2(0f, 0f, width, height, MakeColor(255, 255, 255, (int)(255f * pulse)));
        }
    }

    /// <summary>
    /// Fills a fresh star array of 110 times density entries, each at a random integer position on
    /// screen. M22 is the star's radius (1 to 3) and M31 a random twinkle phase.
    /// </summary>
    private void InitStars(float density, int width, int height)
    {
        particleCount = (int)(110f * density);
        particles2 = new FloatBlock[particleCount];
        for (int i = 0; i < particleCount; i++)
        {
            particles2[i] = new FloatBlock
            {
                M11 = random2.Next(0, width),
                M12 = random2.Next(0, height),
                M13 = -0.3f + (float)random2.NextDouble() * 0.6f,
                M14 = -0.35f - (float)random2.NextDouble() * 0.4f,
                M21 = 0.5f,
                M22 = 1f + (float)random2.NextDouble() * 2f,
                M31 = (float)(random2.NextDouble() * Math.PI * 2.0)
            };
        }
    }

    /// <summary>
    /// Draws a warm tint whose alpha swings from 10 to 26. On top go seven wide light rays from
    /// above the top centre, a soft source glow, twinkling stars and eleven drifting motes.
    /// </summary>
    private void DrawBackground()
    {
        int width = screenWidth;
        int height = screenHeight;
        float time = elapsedTime;
        DrawQuad2(0f, 0f, width, height, MakeColor(255, 224, 150, (int)(18.0 + 8.0 * Math.Sin(time * 0.3f))));
        float sourceX = width * 0.5f;
        float sourceY = (float)(-height) * 0.1f;
        float rayLength = (float)height * 1.7f + (float)width * 0.4f;
        for (int ray = 0; ray < 7; ray++)
        {
            float fraction = (float)ray / 6f;
            // The rays fan over 1.25 rad centred on straight down (about pi/2). Each wobbles
            // slightly, out of step with the others.
            float angle = 1.5708f + 1.25f * (fraction - 0.5f) + (float)Math.Sin(time * 0.3f + (float)ray) * 0.035f;
            int alpha = (int)(9.0 + 6.0 * Math.Sin(time * 0.5f + (float)ray * 1.5f));
            Color rayColor = MakeColor(255, 236, 175, alpha);
            float endX = sourceX + (float)Math.Cos((double)angle) * rayLength;
            float endY = sourceY + (float)Math.Sin((double)angle) * rayLength;
            DrawLine(sourceX, sourceY, endX, endY, rayColor, 80f);
        }
        DrawGlow(sourceX, sourceY, (float)width * 0.3f, (float)height * 0.18f, MakeColor(255, 248, 210, 26));
        if (HasParticles())
        {
            for (int i = 0; i < particleCount; i++)
            {
                ref FloatBlock star = ref particles2[i];
                // The twinkle value ranges from -0.1 to 1, so it is clamped to keep alpha from
                // going negative.
                float twinkle = 0.45f + 0.55f * (float)Math.Sin(time * 1.5f + star.M31);
                if (twinkle < 0f)
                {
                    twinkle = 0f;
                }
                DrawGlow(star.M11, star.M12, star.M22, star.M22, MakeColor(255, 240, 180, (int)(twinkle * 200f)));
            }
        }
        for (int mote = 0; mote < 11; mote++)
        {
            float x = (float)width * (0.06f + 0.085f * (float)mote) + (float)Math.Sin(time * 0.15f + (float)mote * 1.3f) * 45f;
            // Taking mote*0.37 mod 1 scatters the motes' heights, so neighbouring motes do not
            // line up vertically.
            float y = (float)height * (0.15f + 0.62f * ((float)mote * 0.37f % 1f)) + (float)Math.Cos(time * 0.12f + (float)mote) * 32f;
            float size = 16f + 12f * (float)Math.Sin(time * 0.45f + (float)mote);
            float alpha = 9f + 7f * (float)Math.Sin(time * 0.35f + (float)mote * 2f);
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

    /// <summary>
    /// Drops the star array and resets fadeAmount, so the rings also go transparent.
    /// </summary>
    private void ClearStars()
    {
        particleCount = 0;
        particles2 = null;
        fadeAmount = 0f;
    }

    /// <summary>
    /// Draws a seven-band arc whose alpha is fadeAmount times 110.
    /// </summary>
    private void DrawRings()
    {
        int width = screenWidth;
        int height = screenHeight;
        float centerX = width * 0.5f;
        // The centre sits below the bottom edge at 1.12 heights, with an outer radius of 1.05
        // heights, so only the top of the arc shows.
        float centerY = height * 1.12f;
        float outerRadius = height * 1.05f;
        // Band width is 2.4% of height but at least 6 px. At height 1000 it is 24 px.
        float bandWidth = Math.Max(6f, height * 0.024f);
        byte[][] colors = new byte[7][]
        {
            new byte[3] { 255, 40, 40 },
            new byte[3] { 255, 140, 30 },
            new byte[3] { 255, 225, 40 },
            new byte[3] { 60, 200, 70 },
            new byte[3] { 50, 120, 255 },
            new byte[3] { 80, 60, 200 },
            new byte[3] { 150, 60, 210 }
        };
        int alpha = (int)(fadeAmount * 110f);
        for (int band = 0; band < colors.Length; band++)
        {
            float radius = outerRadius - (float)band * bandWidth;
            // Each band is drawn 1 px wider than the step between radii, so neighbouring bands
            // overlap and leave no gap.
            DrawCircle(centerX, centerY, radius, radius, MakeColor(colors[band][0], colors[band][1], colors[band][2], alpha), bandWidth + 1f);
        }
    }
}
