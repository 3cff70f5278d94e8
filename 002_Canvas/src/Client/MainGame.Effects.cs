/*
 * Animates and draws full-screen particle effects over the game view, chosen by the integer
 * displayMode. Each call to UpdateParticles moves the first activeCount entries of the shared
 * particles array. It shifts them against changes in offset and zoom, adds per-mode sway and wind,
 * and wraps or respawns particles that leave the screen; it also advances the flash and
 * shooting-star fields. Each Spawn method replaces particles and activeCount for one effect.
 * DrawScene opens one SpriteBatch scaled by uiScale2 and dispatches to the Draw method for the
 * mode, which reads the same fields. Glows use ShadowTexture, built lazily, and lines and
 * rectangles stretch pixelTexture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Runtime.InteropServices;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Win32 function that returns the identifier of the thread that created the given window and
    /// writes the owning process identifier into processId.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    /// <summary>
    /// Every step below adds a fixed amount per call and is not scaled by elapsed time, so effect
    /// speed follows how often this is called.
    /// </summary>
    private void UpdateParticles()
    {
        // Mode 10 fades in by 0.012 per call and stops at 1, so going from 0 takes 84 calls (83
        // steps reach 0.996).
        if (displayMode == 10 && fadeIn < 1f)
        {
            fadeIn = Math.Min(1f, fadeIn + 0.012f);
        }
        // Modes 13 and 16 hand off here and skip the pan tracking below, so after switching back
        // the first tracked call sees all the pan since then, limited by the ±28 clamp.
        if (displayMode == 13)
        {
            EmitBursts();
            return;
        }
        if (displayMode == 16)
        {
            AdvanceParticles();
            return;
        }
        // Nothing to move until a Spawn method has filled the array; this also covers the state
        // left by ClearParticles.
        if (particles == null || activeCount == 0)
        {
            return;
        }
        int width = screenWidth;
        // The vertical extent comes from dns here and in every draw method, so wrapping and
        // drawing agree.
        int height = dns;
        float time = ElapsedSeconds();
        float targetX = offsetX;
        float targetY = offsetY;
        float driftX = 0f;
        float driftY = 0f;
        float zoomShiftX = 0f;
        float zoomShiftY = 0f;
        float wind;
        // The first tracked call has no earlier offset or scale to compare with, so drift and zoom
        // shift stay zero for that call.
        if (hasPrevious)
        {
            // Converts the change in offset into particle units. Example: matrixScale 2, uiScale2
            // 1 and offsetX up by 10 give driftX = 20.
            float factor = matrixScale / uiScale2;
            driftX = (targetX - previousTargetX) * factor;
            driftY = (targetY - previousTargetY) * factor;
            // Caps the pan correction at 28 units per axis per call, so a sudden jump in offset
            // moves particles by at most 28.
            driftX = Math.Clamp(driftX, -28f, 28f);
            driftY = Math.Clamp(driftY, -28f, 28f);
            // The zoom correction is applied only when the scale changed by more than 0.0001,
            // which keeps float noise from nudging particles.
            if (Math.Abs(uiScale2 - previousScale) > 0.0001f)
            {
                // Example: width 1000 and uiScale2 going from 1 to 2 give inverseDelta = 0.5 - 1 =
                // -0.5 and zoomShiftX = 1000 * 2 / 2 * -0.5 = -500, so every particle moves 500
                // left on that call. This shift is not clamped.
                float inverseDelta = 1f / uiScale2 - 1f / previousScale;
                zoomShiftX = (float)width * uiScale2 / 2f * inverseDelta;
                zoomShiftY = (float)height * uiScale2 / 2f * inverseDelta;
            }
        }
        // Stored even on the first call, so the next call measures from here.
        previousTargetX = targetX;
        previousTargetY = targetY;
        previousScale = uiScale2;
        hasPrevious = true;
        // Drift is recomputed on every call and not carried over, so this only scales the applied
        // pan to 85% of the measured one; it does not smooth it over time.
        driftX *= 0.85f;
        driftY *= 0.85f;
        // A gust loses 5% per call and snaps to zero below 0.05; a gust of 7 dies out after about
        // 96 calls.
        gust *= 0.95f;
        if (gust < 0.05f)
        {
            gust = 0f;
        }
        // A 0.4% chance per call, about one new gust every 250 calls on average, sets the gust to
        // between 3 and 7 and replaces any gust still in progress.
        if (random.NextDouble() < 0.004)
        {
            gust = 3f + (float)random.NextDouble() * 4f;
        }
        // The base wind is a sine with amplitude 1.2 and a period of about 25 seconds (2π / 0.25),
        // with the current gust added on top.
        wind = (float)Math.Sin(time * 0.25f) * 1.2f + gust;
        // Only indices below activeCount are live; the ref writes straight into the array element.
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            // Each particle moves by its own velocity first, then the pan and zoom corrections
            // apply equally to all particles.
            particle.X2 += particle.VelocityX;
            particle.Y2 += particle.VelocityY;
            particle.X2 -= driftX;
            particle.Y2 -= driftY;
            particle.X2 += zoomShiftX;
            particle.Y2 += zoomShiftY;
            // Each sway adds Phase to the time, so particles sway out of step. Mode 2 takes half
            // the wind.
            if (displayMode == 2)
            {
                particle.X2 += (float)Math.Sin((double)(time + particle.Phase)) * 2f;
                particle.X2 += wind * 0.5f;
            }
            else if (displayMode == 3 || displayMode == 5 || displayMode == 22 || displayMode == 26)
            {
                particle.X2 += (float)Math.Sin((double)(time + particle.Phase)) * 4f;
                particle.X2 += wind;
                particle.Angle += 0.02f + gust * 0.01f;
            }
            else if (displayMode == 23)
            {
                // Mode 23 gets the strongest push, one and a half times the wind, with a faster
                // and smaller sway.
                particle.X2 += wind * 1.5f + (float)Math.Sin((double)(time * 2f + particle.Phase)) * 1.5f;
            }
            else if (displayMode == 20 || displayMode == 21 || displayMode == 24)
            {
                particle.X2 += (float)Math.Sin((double)(time * 0.6f + particle.Phase)) * 1.2f;
            }
            else if (displayMode == 11)
            {
                particle.X2 += (float)Math.Sin((double)(time * 0.7f + particle.Phase)) * 1.6f;
                particle.X2 += wind * 0.7f;
            }
            else if (displayMode == 17)
            {
                particle.X2 += (float)Math.Sin((double)(time * 0.5f + particle.Phase)) * 0.8f;
            }
            else if (displayMode == 4)
            {
                particle.X2 += (float)Math.Sin((double)(time + particle.Phase)) * 0.8f;
            }
            else if (displayMode == 6)
            {
                // Mode 6 wanders on both axes, because the sine on X and the cosine on Y at
                // different rates trace a loose loop.
                particle.X2 += (float)Math.Sin((double)(time + particle.Phase)) * 1.2f;
                particle.Y2 += (float)Math.Cos((double)(time * 0.8f + particle.Phase)) * 0.8f;
            }
            else if (displayMode == 8)
            {
                particle.X2 += (float)Math.Sin((double)(time * 0.3f + particle.Phase)) * 0.5f;
                particle.Y2 += (float)Math.Cos((double)(time * 0.22f + particle.Phase)) * 0.35f;
            }
            else if (displayMode == 29)
            {
                // Mode 29 spins 0.09 radians per call; DrawNebula turns its three arms by Angle.
                particle.Angle += 0.09f;
                particle.X2 += (float)Math.Sin((double)(time * 0.8f + particle.Phase)) * 1.4f;
                particle.Y2 += (float)Math.Cos((double)(time * 0.7f + particle.Phase)) * 1f;
            }
            // Mode 8 wraps to the opposite side across a 300-unit margin and keeps the other
            // coordinate, with no random respawn, then continue skips the generic edge rules
            // below.
            if (displayMode == 8)
            {
                if (particle.X2 > (float)(width + 300))
                {
                    particle.X2 = -300f;
                }
                else if (particle.X2 < -300f)
                {
                    particle.X2 = width + 300;
                }
                if (particle.Y2 > (float)(height + 300))
                {
                    particle.Y2 = -300f;
                }
                else if (particle.Y2 < -300f)
                {
                    particle.Y2 = height + 300;
                }
                continue;
            }
            // In the generic rules, a particle more than 20 units below the screen respawns 0 to
            // 50 units above the top at a random X.
            if (particle.Y2 > (float)(height + 20))
            {
                particle.Y2 = random.Next(-50, 0);
                particle.X2 = random.Next(0, width);
            }
            // Particles in the falling modes are not reset here, because the Spawn methods place
            // many of them above the screen (Y from -height) so that they fall in. Only these
            // listed modes bring a particle that leaves the top back in at the bottom.
            if (particle.Y2 < -20f && (displayMode == 4 || displayMode == 6 || displayMode == 11 || displayMode == 17 || displayMode == 20 || displayMode == 21 || displayMode == 24 || displayMode == 29))
            {
                particle.Y2 = (float)height + (float)random.Next(0, 20);
                particle.X2 = random.Next(0, width);
            }
            // Horizontal exits wrap to the other side and keep Y: a particle leaving on the right
            // reappears 0 to 20 units left of the screen, and one leaving on the left reappears 0
            // to 20 units past the right edge.
            if (particle.X2 > (float)(width + 20))
            {
                particle.X2 = random.Next(-20, 0);
            }
            if (particle.X2 < -20f)
            {
                particle.X2 = (float)width + (float)random.Next(0, 20);
            }
        }
        // In mode 7 the flash fades by 12% per call and snaps off below 0.02, so a flash of 0.55
        // lasts about 26 calls. There is a 0.4% chance per call to relight it, and DrawBurst
        // paints it.
        if (displayMode == 7)
        {
            flashAlpha *= 0.88f;
            if (flashAlpha < 0.02f)
            {
                flashAlpha = 0f;
            }
            if (random.NextDouble() < 0.004)
            {
                flashAlpha = 0.55f;
            }
        }
        // Mode 29 flashes more often (3% per call) with weaker peaks of 0.3 to 0.6 and fades
        // faster; DrawNebula paints it, scaled by effectStrength.
        if (displayMode == 29)
        {
            flashAlpha *= 0.8f;
            if (flashAlpha < 0.02f)
            {
                flashAlpha = 0f;
            }
            if (random.NextDouble() < 0.03)
            {
                flashAlpha = 0.3f + (float)random.NextDouble() * 0.3f;
            }
        }
        // In mode 9 the shooting star moves while shootingTimer is positive. The timer drops by
        // 0.02 per call, so one star lasts 50 calls, and a new one has a 0.6% chance per call to
        // start only when none is active.
        if (displayMode == 9)
        {
            if (shootingTimer > 0f)
            {
                shootingX += shootingVelX;
                shootingY += shootingVelY;
                shootingTimer -= 0.02f;
            }
            else if (random.NextDouble() < 0.006)
            {
                // The start point lies between 10% and 70% of the width and in the top 30% of the
                // height.
                shootingX = random.Next((int)((float)width * 0.1f), (int)((float)width * 0.7f));
                shootingY = random.Next(0, Math.Max(1, (int)((float)height * 0.3f)));
                // The angle runs from 0.55 to 0.9 radians, so the cosine and sine are both
                // positive and the star always heads right and down. Example: angle 0.7 and speed
                // 20 give a velocity of about (15.3, 12.9) per call.
                float angle = 0.55f + (float)random.NextDouble() * 0.35f;
                float speed = 18f + (float)random.NextDouble() * 12f;
                shootingVelX = (float)Math.Cos(angle) * speed;
                shootingVelY = (float)Math.Sin(angle) * speed;
                shootingTimer = 1f;
            }
        }
    }

    /// <summary>
    /// Begins and ends exactly one SpriteBatch per call, so every helper below only queues Draw
    /// calls into this batch and must not begin or end its own.
    /// </summary>
    private void DrawScene(Viewport viewport)
    {
        // When hasOverlay is true, the batch opens even in mode 0, which otherwise draws nothing
        // at all.
        bool hasOverlay = HasAudioInput();
        if (displayMode == 0 && !hasOverlay)
        {
            return;
        }
        // Must run before any DrawGlow call; it does nothing once the texture exists.
        CreateGlowTexture2();
        // Under the uiScale2 transform, all coordinates here are in unscaled units, the same space
        // that UpdateParticles corrects by dividing by uiScale2. The null arguments select the
        // default states, including premultiplied alpha blending.
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Matrix.CreateScale(uiScale2));
        // Mode 0, or any value without a case, draws no effect, but the batch still opens and
        // closes for the overlay.
        switch (displayMode)
        {
            case 1:
                DrawSparks();
                break;
            case 2:
                DrawBokeh();
                break;
            case 3:
                DrawPetals2();
                break;
            case 4:
                DrawSky();
                break;
            case 5:
                DrawLeaves();
                break;
            case 6:
                DrawGlowingSparks();
                break;
            case 7:
                DrawBurst();
                break;
            case 8:
                DrawFrost();
                break;
            case 9:
                DrawMeteorShower();
                break;
            case 10:
                DrawRainbow();
                break;
            case 11:
                DrawStars();
                break;
            case 12:
                DrawRain();
                break;
            case 13:
                DrawBursts();
                break;
            case 14:
                DrawAurora();
                break;
            case 15:
                DrawStreaks();
                break;
            case 16:
                DrawSwirlParticles();
                break;
            case 17:
                DrawPetals();
                break;
            case 18:
                DrawAmberWash();
                break;
            case 19:
                DrawDust();
                break;
            case 20:
                DrawDroplets();
                break;
            case 21:
                DrawSmoke();
                break;
            case 22:
                DrawEmbers();
                break;
            case 23:
                DrawClouds();
                break;
            case 24:
                DrawSparkles();
                break;
            case 25:
                DrawTrails();
                break;
            case 26:
                DrawBubbles();
                break;
            case 27:
                DrawAmbientEffects();
                break;
            case 28:
                RenderScene();
                break;
            case 29:
                DrawNebula();
                break;
        }
        if (hasOverlay)
        {
            // The overlay is queued last, so it draws on top of the effect under the same
            // transform.
            DrawScene();
        }
        spriteBatch.End();
    }

    /// <summary>
    /// True only when the array exists and activeCount is positive; every particle loop is guarded
    /// by it.
    /// </summary>
    private bool HasParticles()
    {
        if (particles != null)
        {
            return activeCount > 0;
        }
        return false;
    }

    /// <summary>
    /// Built once: a 64x64 disc centred at 31.5 that is opaque out to radius 30 and fades linearly
    /// to transparent at 31. Example: a pixel 30.5 from the centre gets coverage 0.5. Multiplying
    /// White by the coverage scales alpha and colour together, which gives the premultiplied form
    /// the default blend expects.
    /// </summary>
    private void CreateGlowTexture2()
    {
        if (!(ShadowTexture != null))
        {
            int size = 64;
            float center = (float)(size - 1) / 2f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = MathF.Sqrt(((float)x - center) * ((float)x - center) + ((float)y - center) * ((float)y - center));
                    float coverage = Math.Clamp(31f - distance, 0f, 1f);
                    pixels[y * size + x] = Color.White * coverage;
                }
            }
            ShadowTexture = new Texture2D(GraphicsDevice, size, size);
            ShadowTexture.SetData<Color>(pixels);
        }
    }

    /// <summary>
    /// Clamping lets callers pass computed values that fall outside 0 to 255. Example: an alpha of
    /// -10 becomes 0, which is fully transparent. FromNonPremultiplied then premultiplies the
    /// colour by its alpha.
    /// </summary>
    private static Color MakeColor(int red, int green, int blue, int alpha)
    {
        return Color.FromNonPremultiplied(Math.Clamp(red, 0, 255), Math.Clamp(green, 0, 255), Math.Clamp(blue, 0, 255), Math.Clamp(alpha, 0, 255));
    }

    /// <summary>
    /// Example: a pixelHeight of 1080 gives 1080 / 560 ≈ 1.93, while 600 gives 1.07, which is
    /// raised to the minimum of 1.35.
    /// </summary>
    private float ComputeViewScale()
    {
        return Math.Clamp((float)pixelHeight / 560f, 1.35f, 2.1f);
    }

    /// <summary>
    /// The texture is drawn at width / 30 scale and its opaque disc has radius 30, so after the
    /// view scale the given width and height act as the radii of the solid part. The 31.5 origin
    /// centres the disc on (x, y).
    /// </summary>
    private void DrawGlow(float x, float y, float width, float height, Color color)
    {
        float scale = ComputeViewScale();
        width *= scale;
        height *= scale;
        // Zero or negative sizes are skipped instead of drawn mirrored or invisible.
        if (!(width <= 0f) && !(height <= 0f))
        {
            spriteBatch.Draw(ShadowTexture, new Vector2(x, y), null, color, 0f, new Vector2(31.5f, 31.5f), new Vector2(width / 30f, height / 30f), SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Stretches pixelTexture to the segment length and rotates it by Atan2. The origin (0, 0.5)
    /// centres the thickness on the line. Only the thickness is multiplied by the view scale, not
    /// the length. Example: from (0,0) to (3,4) gives length 5 and an angle of about 0.927 radians.
    /// </summary>
    private void DrawLine(float startX, float startY, float endX, float endY, Color color, float thickness)
    {
        float deltaX = endX - startX;
        float deltaY = endY - startY;
        float length = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // A near-zero length has no usable direction and would draw nothing visible, so it is
        // skipped.
        if (!(length < 0.0001f))
        {
            spriteBatch.Draw(pixelTexture, new Vector2(startX, startY), null, color, MathF.Atan2(deltaY, deltaX), new Vector2(0f, 0.5f), new Vector2(length, thickness * ComputeViewScale()), SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Anchored at the top-left corner and stretched by width and height, with no rotation.
    /// </summary>
    private void DrawRectangle(float x, float y, float width, float height, Color color)
    {
        spriteBatch.Draw(pixelTexture, new Vector2(x, y), null, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Unlike DrawRectangle, this rotates about the origin (0.5, 0.5) in texture space, not about
    /// the top-left corner.
    /// </summary>
    private void DrawCenteredSprite(float x, float y, float width, float height, float rotation, Color color)
    {
        spriteBatch.Draw(pixelTexture, new Vector2(x, y), null, color, rotation, new Vector2(0.5f, 0.5f), new Vector2(width, height), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Draws an ellipse outline as a polyline. It uses half the larger radius as the segment count,
    /// clamped to 20–120: a radius of 100 gives 50 segments and a radius of 10 gives 20. The last
    /// point, at 2π, closes the outline back at the start.
    /// </summary>
    private void DrawCircle(float centerX, float centerY, float radiusX, float radiusY, Color color, float thickness)
    {
        int segments = Math.Clamp((int)(MathF.Max(radiusX, radiusY) * 0.5f), 20, 120);
        float previousX = centerX + radiusX;
        float previousY = centerY;
        for (int i = 1; i <= segments; i++)
        {
            float angle = (float)i / (float)segments * (MathF.PI * 2f);
            float nextX = centerX + MathF.Cos(angle) * radiusX;
            float nextY = centerY + MathF.Sin(angle) * radiusY;
            DrawLine(previousX, previousY, nextX, nextY, color, thickness);
            previousX = nextX;
            previousY = nextY;
        }
    }

    /// <summary>
    /// Every Spawn method drops the old array and truncates the count. Example: density 0.5 gives
    /// 70 particles. These particles have zero velocity and start anywhere on screen.
    /// </summary>
    private void SpawnTwinkle(float density, int width, int height)
    {
        activeCount = (int)(140f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(0, height),
                VelocityX = 0f,
                VelocityY = 0f,
                Alpha2 = 0.4f + (float)random.NextDouble() * 0.6f,
                Size2 = 0.8f + (float)random.NextDouble() * 1.6f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0)
            };
        }
        // Resetting the timer keeps a shooting star from the previous effect from carrying over.
        shootingTimer = 0f;
    }

    private void DrawMeteorShower()
    {
        int width = screenWidth;
        int height = dns;
        float time = ElapsedSeconds();
        // A translucent tint is drawn first, so the stars and the streak sit on top of it.
        DrawRectangle(0f, 0f, width, height, MakeColor(12, 18, 45, 70));
        if (HasParticles())
        {
            for (int i = 0; i < activeCount; i++)
            {
                ref Particle particle = ref particles[i];
                // The twinkle ranges from -0.3 to 1, and clamping at zero keeps each star fully
                // dark for about 32% of its cycle.
                float twinkle = 0.35f + 0.65f * (float)Math.Sin(time * 1.3f + particle.Phase);
                if (twinkle < 0f)
                {
                    twinkle = 0f;
                }
                DrawGlow(particle.X2, particle.Y2, particle.Size2, particle.Size2, MakeColor(255, 255, 240, (int)(particle.Alpha2 * twinkle * 255f)));
            }
        }
        if (!(shootingTimer > 0f))
        {
            return;
        }
        // Six segments trail back from the head along one call's worth of velocity, fading toward
        // the tail and with the timer. Example: a timer of 1 gives alpha 230 at the head segment
        // and 38 at the tail segment.
        for (int j = 0; j < 6; j++)
        {
            float from = (float)j / 6f;
            float to = (float)(j + 1) / 6f;
            int alpha = (int)(shootingTimer * (1f - from) * 230f);
            DrawLine(shootingX - shootingVelX * to, shootingY - shootingVelY * to, shootingX - shootingVelX * from, shootingY - shootingVelY * from, MakeColor(255, 255, 235, alpha), 2.2f);
        }
    }

    /// <summary>
    /// Afterwards HasParticles is false, and UpdateParticles returns early for the modes that use
    /// the array.
    /// </summary>
    private void ClearParticles()
    {
        activeCount = 0;
        particles = null;
    }

    private void DrawAurora()
    {
        int width = screenWidth;
        int height = dns;
        float time = ElapsedSeconds();
        DrawRectangle(0f, 0f, width, height, MakeColor(8, 12, 35, 90));
        // The array is rebuilt on every call; band index 0 to 2 selects a row of red, green and
        // blue.
        byte[][] palette = new byte[3][]
        {
            new byte[3] { 60, byte.MaxValue, 150 },
            new byte[3] { 80, 200, byte.MaxValue },
            new byte[3] { 180, 100, byte.MaxValue }
        };
        for (int band = 0; band < 3; band++)
        {
            // The band baselines sit at 18%, 30% and 42% of the height, and their wave amplitudes
            // are 40, 60 and 80.
            float baseY = (float)height * (0.18f + 0.12f * (float)band);
            float amplitude = 40f + 20f * (float)band;
            // Columns 13 units thick every 12 units overlap by one unit, so each band reads as a
            // continuous curtain.
            for (int x = 0; x < width; x += 12)
            {
                // The top of each column combines a slow wide wave with a faster 15-unit ripple;
                // the length varies from 25 to 75 and the alpha from 5 to 55.
                float top = baseY + (float)Math.Sin((double)((float)x * 0.008f + time * 0.5f + (float)band)) * amplitude + (float)Math.Sin((double)((float)x * 0.02f + time * 0.8f)) * 15f;
                float length = 50f + 25f * (float)Math.Sin((double)((float)x * 0.01f + time + (float)band));
                int alpha = (int)(30.0 + 25.0 * Math.Sin((double)((float)x * 0.013f + time * 0.6f + (float)band)));
                DrawLine(x, top, x, top + length, MakeColor(palette[band][0], palette[band][1], palette[band][2], alpha), 13f);
            }
        }
    }

    /// <summary>
    /// 60 × density particles with large per-call velocities (6–10 right, 12–18 down) and sizes of
    /// 28–58. Y starts from -height, so about half begin above the screen.
    /// </summary>
    private void SpawnSnow(float density, int width, int height)
    {
        activeCount = (int)(60f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 6f + (float)random.NextDouble() * 4f,
                VelocityY = 12f + (float)random.NextDouble() * 6f,
                Alpha2 = 0.55f + (float)random.NextDouble() * 0.45f,
                Size2 = 28f + (float)random.NextDouble() * 30f
            };
        }
    }

    private void DrawStreaks()
    {
        DrawRectangle(0f, 0f, screenWidth, dns, MakeColor(10, 14, 40, 70));
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            // The tail reaches back along the velocity in proportion to Size2. Example: a velocity
            // of (8, 15) and Size2 40 put the tail 19.2 and 36 units behind the head.
            float tailX = particle.X2 - particle.VelocityX * (particle.Size2 * 0.06f);
            float tailY = particle.Y2 - particle.VelocityY * (particle.Size2 * 0.06f);
            DrawLine(tailX, tailY, particle.X2, particle.Y2, MakeColor(255, 255, 235, (int)(particle.Alpha2 * 200f)), 2f);
            DrawGlow(particle.X2, particle.Y2, 2f, 2f, MakeColor(255, 255, 255, (int)(particle.Alpha2 * 230f)));
        }
    }

    /// <summary>
    /// The shape comes from Width2 and Height2 instead of Size2, which is set to zero, and the
    /// random Angle sets where each particle starts in its tumble.
    /// </summary>
    private void SpawnPetals(float density, int width, int height)
    {
        activeCount = (int)(120f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 0.5f + (float)random.NextDouble() * 1f,
                VelocityY = 1f + (float)random.NextDouble() * 1f,
                Alpha2 = 0.5882353f,
                Size2 = 0f,
                Width2 = 3f + (float)random.NextDouble() * 3f,
                Height2 = 2f + (float)random.NextDouble() * 1f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0),
                Angle = (float)(random.NextDouble() * Math.PI * 2.0)
            };
        }
    }

    private void DrawPetals2()
    {
        if (!HasParticles())
        {
            return;
        }
        // A single fixed colour is used for every petal, so Alpha2 has no effect in this draw.
        Color petalColor = MakeColor(255, 183, 197, 150);
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            float cos = (float)Math.Cos(particle.Angle);
            float sin = (float)Math.Sin(particle.Angle);
            // The width shrinks to 60% as cos nears zero and the height does the same as sin nears
            // zero, so the shape tumbles as UpdateParticles advances Angle. Example: at angle 0
            // the width is full and the height is at 60%.
            float width = particle.Width2 * (0.6f + 0.4f * Math.Abs(cos));
            float height = particle.Height2 * (0.6f + 0.4f * Math.Abs(sin));
            DrawGlow(particle.X2, particle.Y2, width, height, petalColor);
        }
    }

    private void SpawnLeaves(float density, int width, int height)
    {
        // Size2 is a random 0–1 value here, and DrawLeaves uses it for colour, not size.
        activeCount = (int)(110f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 0.6f + (float)random.NextDouble() * 1.2f,
                VelocityY = 1.2f + (float)random.NextDouble() * 1.3f,
                Alpha2 = 0.82f,
                Width2 = 4f + (float)random.NextDouble() * 4f,
                Height2 = 2.5f + (float)random.NextDouble() * 1.5f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0),
                Angle = (float)(random.NextDouble() * Math.PI * 2.0),
                Size2 = (float)random.NextDouble()
            };
        }
    }

    private void DrawLeaves()
    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            float cos = (float)Math.Cos(particle.Angle);
            float sin = (float)Math.Sin(particle.Angle);
            float width = particle.Width2 * (0.55f + 0.45f * Math.Abs(cos));
            float height = particle.Height2 * (0.55f + 0.45f * Math.Abs(sin));
            // The red channel runs from 150 to 240 and the green from 70 to 140, with both rising
            // together as Size2 goes from 0 to 1.
            int red = (int)(150f + 90f * particle.Size2);
            int green = (int)(70f + 70f * particle.Size2);
            DrawGlow(particle.X2, particle.Y2, width, height, MakeColor(red, green, 30, 210));
        }
    }

    private void SpawnEmbers(float density, int width, int height)
    {
        // Size2 is a 0–1 value that DrawEmbers turns into a hue; VelocityX can be negative, so
        // particles drift either way.
        activeCount = (int)(160f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = -1f + (float)random.NextDouble() * 2f,
                VelocityY = 1.5f + (float)random.NextDouble() * 2.5f,
                Width2 = 3f + (float)random.NextDouble() * 4f,
                Height2 = 5f + (float)random.NextDouble() * 5f,
                Angle = (float)(random.NextDouble() * Math.PI * 2.0),
                Size2 = (float)random.NextDouble(),
                Alpha2 = 0.9f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0)
            };
        }
    }

    private void DrawEmbers()
    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            float cos = (float)Math.Cos(particle.Angle);
            float sin = (float)Math.Sin(particle.Angle);
            float width = particle.Width2 * (0.4f + 0.6f * Math.Abs(cos));
            float height = particle.Height2 * (0.4f + 0.6f * Math.Abs(sin));
            // Three sines about 2.09 radians apart give each channel a value between 70 and 250.
            // Example: Size2 0 gives (160, 238, 82).
            double hue = (double)particle.Size2 * 6.2832;
            int red = (int)(160.0 + 90.0 * Math.Sin(hue));
            int green = (int)(160.0 + 90.0 * Math.Sin(hue + 2.09));
            int blue = (int)(160.0 + 90.0 * Math.Sin(hue + 4.18));
            DrawGlow(particle.X2, particle.Y2, width, height, MakeColor(red, green, blue, (int)(particle.Alpha2 * 220f)));
        }
    }

    private void SpawnBubbles(float density, int width, int height)
    {
        // Same layout as SpawnEmbers, with slower sideways motion and smaller shapes.
        activeCount = (int)(130f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 0.5f + (float)random.NextDouble() * 1.2f,
                VelocityY = 1f + (float)random.NextDouble() * 1.2f,
                Width2 = 3f + (float)random.NextDouble() * 3f,
                Height2 = 2f + (float)random.NextDouble() * 1.5f,
                Angle = (float)(random.NextDouble() * Math.PI * 2.0),
                Size2 = (float)random.NextDouble(),
                Alpha2 = 0.85f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0)
            };
        }
    }

    private void DrawBubbles()
    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            float cos = (float)Math.Cos(particle.Angle);
            float sin = (float)Math.Sin(particle.Angle);
            float width = particle.Width2 * (0.6f + 0.4f * Math.Abs(cos));
            float height = particle.Height2 * (0.6f + 0.4f * Math.Abs(sin));
            // The channel offsets are 2 and 4 radians, which gives red 145–255, green 70–230 and
            // blue 120–240, so the colours stay light.
            double hue = (double)particle.Size2 * 6.2832;
            int red = (int)(200.0 + 55.0 * Math.Sin(hue));
            int green = (int)(150.0 + 80.0 * Math.Sin(hue + 2.0));
            int blue = (int)(180.0 + 60.0 * Math.Sin(hue + 4.0));
            DrawGlow(particle.X2, particle.Y2, width, height, MakeColor(red, green, blue, (int)(particle.Alpha2 * 200f)));
        }
    }

    /// <summary>
    /// Positions start on screen and velocities are small in both directions, ±0.4 per call. Size2
    /// ranges from 12 to 36, and flashAlpha is cleared so no flash carries over from the previous
    /// effect.
    /// </summary>
    private void SpawnFireflies(float density, int width, int height)
    {
        activeCount = (int)(70f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(0, height),
                VelocityX = -0.4f + (float)random.NextDouble() * 0.8f,
                VelocityY = -0.4f + (float)random.NextDouble() * 0.8f,
                Size2 = 12f + (float)random.NextDouble() * 24f,
                Angle = (float)(random.NextDouble() * Math.PI * 2.0),
                Phase = (float)(random.NextDouble() * Math.PI * 2.0),
                Alpha2 = 0.5f + (float)random.NextDouble() * 0.4f
            };
        }
        flashAlpha = 0f;
    }

    private void DrawNebula()
    {
        int width = screenWidth;
        int height = dns;
        float time = ElapsedSeconds();
        // effectStrength is clamped to 0–100 and used as a fraction. It scales the background and
        // the flash, but not the particle arms.
        float strength = Math.Clamp(effectStrength, 0, 100) / 100f;
        // The pulse ranges from 0.5 to 1, which gives a background alpha of 55 to 70 at full
        // strength.
        float pulse = 0.5f + 0.5f * (float)Math.Abs(Math.Sin(time * 1.6f));
        DrawRectangle(0f, 0f, width, height, MakeColor(70, 20, 130, (int)((40f + 30f * pulse) * strength)));
        if (HasParticles())
        {
            for (int i = 0; i < activeCount; i++)
            {
                ref Particle particle = ref particles[i];
                // The flicker runs from 0.1 to 1 and changes quickly, so each particle brightens
                // and dims out of step with the others.
                float flicker = 0.55f + 0.45f * (float)Math.Sin(time * 8f + particle.Phase);
                int alpha = (int)(particle.Alpha2 * 200f * Math.Clamp(flicker, 0f, 1f));
                // Three arms sit 2.094 radians (about 120°) apart, starting from Angle. Each arm
                // is two segments, with the midpoint pushed along the perpendicular (angle +
                // 1.5708) by up to 45% of its length. Example: Size2 20 bends the midpoint by up
                // to 9 units.
                for (int arm = 0; arm < 3; arm++)
                {
                    float angle = particle.Angle + (float)arm * 2.094f;
                    float length = particle.Size2;
                    float bend = (float)Math.Sin(time * 11f + particle.Phase + (float)arm * 1.7f) * length * 0.45f;
                    float startX = particle.X2;
                    float startY = particle.Y2;
                    float endX = startX + (float)Math.Cos(angle) * length;
                    float endY = startY + (float)Math.Sin(angle) * length;
                    float midX = startX + (float)Math.Cos(angle) * length * 0.5f + (float)Math.Cos(angle + 1.5708f) * bend;
                    float midY = startY + (float)Math.Sin(angle) * length * 0.5f + (float)Math.Sin(angle + 1.5708f) * bend;
                    Color boltColor = MakeColor(180, 90, 255, alpha);
                    DrawLine(startX, startY, midX, midY, boltColor, 1.6f);
                    DrawLine(midX, midY, endX, endY, boltColor, 1.6f);
                }
                DrawGlow(particle.X2, particle.Y2, 2.6f, 2.6f, MakeColor(200, 230, 255, (int)(particle.Alpha2 * 230f)));
            }
        }
        // This paints the flash that UpdateParticles sets in mode 29; an effectStrength of 0 makes
        // it invisible.
        if (flashAlpha > 0.01f)
        {
            DrawRectangle(0f, 0f, width, height, MakeColor(150, 70, 255, (int)(flashAlpha * 255f * strength)));
        }
    }

    /// <summary>
    /// Unless lastKeyCode is 12, all three values are held at zero. While active, savedLeft is a
    /// decaying magnitude, and savedTop and savedSize are drawn fresh on every call within
    /// ±magnitude and ±0.7 × magnitude.
    /// </summary>
    private void UpdateShake()
    {
        if (lastKeyCode != 12)
        {
            savedLeft = 0f;
            savedTop = 0f;
            savedSize = 0f;
            return;
        }
        float strength = Math.Clamp(effectStrength, 0, 100) / 100f;
        // A new burst starts only once the previous one has decayed, with a 0.6% chance per call.
        // Its magnitude is 10 to 24 times strength, so a strength of zero never starts one.
        if (savedLeft <= 0.15f && random.NextDouble() < 0.006)
        {
            savedLeft = (10f + (float)random.NextDouble() * 14f) * strength;
        }
        if (savedLeft > 0.15f)
        {
            savedTop = (float)(random.NextDouble() * 2.0 - 1.0) * savedLeft;
            savedSize = (float)(random.NextDouble() * 2.0 - 1.0) * savedLeft * 0.7f;
            // Decays by 10% per call until it falls to 0.15 or below; a start of 24 lasts about 48
            // calls.
            savedLeft *= 0.9f;
        }
        else
        {
            savedLeft = 0f;
            savedTop = 0f;
            savedSize = 0f;
        }
    }

    private void SpawnRain(float density, int width, int height)
    {
        // 90 × density slow particles that mostly fall, with only slight sideways drift.
        activeCount = (int)(90f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = -0.3f + (float)random.NextDouble() * 0.6f,
                VelocityY = 1.5f + (float)random.NextDouble() * 2.5f,
                Alpha2 = 0.4f + (float)random.NextDouble() * 0.4f,
                Size2 = 1f + (float)random.NextDouble() * 2f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0)
            };
        }
    }

    private void DrawRain()
    {
        if (!HasParticles())
        {
            return;
        }
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            // A fixed colour is used, and Alpha2 from 0.4 to 0.8 gives an alpha of 80 to 160.
            DrawGlow(particle.X2, particle.Y2, particle.Size2, particle.Size2, MakeColor(150, 130, 105, (int)(particle.Alpha2 * 200f)));
        }
    }

    private void SpawnSparks(float density, int width, int height)
    {
        // 600 × density particles. Size2, from 14 to 26, sets the vertical length of each streak
        // in the draw.
        activeCount = (int)(600f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 3.5f + (float)random.NextDouble() * 2f,
                VelocityY = 13f + (float)random.NextDouble() * 7f,
                Alpha2 = 0.5882353f,
                Size2 = 14f + (float)random.NextDouble() * 12f,
                Phase = 0f,
                Angle = 0f
            };
        }
    }

    private void DrawSparks()
    {
        if (!HasParticles())
        {
            return;
        }
        Color streakColor = MakeColor(150, 185, 255, 150);
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            // The streak runs from the particle to 0.8 × VelocityX across and Size2 down. Example:
            // VelocityX 4 and Size2 20 end the streak 3.2 across and 20 down.
            DrawLine(particle.X2, particle.Y2, particle.X2 + particle.VelocityX * 0.8f, particle.Y2 + particle.Size2, streakColor, 2f);
        }
    }

    private void SpawnBurst(float density, int width, int height)
    {
        activeCount = (int)(600f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 4f + (float)random.NextDouble() * 2f,
                VelocityY = 16f + (float)random.NextDouble() * 8f,
                Alpha2 = 0.627451f,
                Size2 = 16f + (float)random.NextDouble() * 12f
            };
        }
        // Cleared so a flash from before the respawn does not show over the new particles.
        flashAlpha = 0f;
    }

    private void DrawBurst()
    {
        if (HasParticles())
        {
            Color streakColor = MakeColor(170, 195, 255, 160);
            for (int i = 0; i < activeCount; i++)
            {
                ref Particle particle = ref particles[i];
                DrawLine(particle.X2, particle.Y2, particle.X2 + particle.VelocityX * 0.8f, particle.Y2 + particle.Size2, streakColor, 2.2f);
            }
        }
        if (flashAlpha > 0.01f)
        {
            // A white full-screen flash: a flashAlpha of 0.55 gives an alpha of 140.
            DrawRectangle(0f, 0f, screenWidth, dns, MakeColor(255, 255, 255, (int)(flashAlpha * 255f)));
        }
    }

    private void SpawnDust(float density, int width, int height)
    {
        activeCount = (int)(350f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 3.5f + (float)random.NextDouble() * 2f,
                VelocityY = 13f + (float)random.NextDouble() * 7f,
                Alpha2 = 0.5882353f,
                Size2 = 12f + (float)random.NextDouble() * 10f
            };
        }
    }

    private void DrawDust()
    {
        // The warm wash is drawn even when there are no particles.
        DrawRectangle(0f, 0f, screenWidth, dns, MakeColor(255, 224, 150, 18));
        if (HasParticles())
        {
            Color streakColor = MakeColor(180, 200, 255, 140);
            for (int i = 0; i < activeCount; i++)
            {
                ref Particle particle = ref particles[i];
                DrawLine(particle.X2, particle.Y2, particle.X2 + particle.VelocityX * 0.8f, particle.Y2 + particle.Size2, streakColor, 1.8f);
            }
        }
    }

    /// <summary>
    /// VelocityX is zero, so any sideways motion comes only from the mode's sway and wind in
    /// UpdateParticles.
    /// </summary>
    private void SpawnBokeh(float density, int width, int height)
    {
        activeCount = (int)(200f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 0f,
                VelocityY = 1f + (float)random.NextDouble() * 2f,
                Alpha2 = 0.7058824f,
                Size2 = 2f + (float)random.NextDouble() * 2f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0),
                Angle = 0f
            };
        }
    }

    private void DrawBokeh()
    {
        if (!HasParticles())
        {
            return;
        }
        Color flakeColor = MakeColor(255, byte.MaxValue, byte.MaxValue, 180);
        for (int i = 0; i < activeCount; i++)
        {
            ref Particle particle = ref particles[i];
            DrawGlow(particle.X2, particle.Y2, particle.Size2, particle.Size2, flakeColor);
        }
    }

    private void SpawnClouds(float density, int width, int height)
    {
        activeCount = (int)(350f * density);
        particles = new Particle[activeCount];
        for (int i = 0; i < activeCount; i++)
        {
            particles[i] = new Particle
            {
                X2 = random.Next(0, width),
                Y2 = random.Next(-height, height),
                VelocityX = 6f + (float)random.NextDouble() * 5f,
                VelocityY = 5f + (float)random.NextDouble() * 5f,
                Alpha2 = 0.85f,
                Size2 = 2f + (float)random.NextDouble() * 3f,
                Phase = (float)(random.NextDouble() * Math.PI * 2.0)
            };
        }
    }

    private void DrawClouds()
    {
        DrawRectangle(0f, 0f, screenWidth, dns, MakeColor(235, 240, 250, 35));
        if (HasParticles())
        {
            Color flakeColor = MakeColor(255, byte.MaxValue, byte.MaxValue, 210);
            for (int i = 0; i < activeCount; i++)
            {
                ref Particle particle = ref particles[i];
                // Each line is half a call's worth of velocity long, and Size2 (2–5) sets its
                // thickness, which DrawLine multiplies by the view scale.
                DrawLine(particle.X2, particle.Y2, particle.X2 + particle.VelocityX * 0.5f, particle.Y2 + particle.VelocityY * 0.5f, flakeColor, particle.Size2);
            }
        }
    }

    /// <summary>
    /// Returns true while holdFrames is positive or when any of Curve[1] to Curve[5] is zero or
    /// above. Curve[0] is not checked, and Curve needs at least six entries. A NaN value compares
    /// false and does not count.
    /// </summary>
    private bool HasAudioInput()
    {
        if (holdFrames > 0)
        {
            return true;
        }
        for (int i = 1; i <= 5; i++)
        {
            if ((double)Curve[i] >= 0.0)
            {
                return true;
            }
        }
        return false;
    }
}
