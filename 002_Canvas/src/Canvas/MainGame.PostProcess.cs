/*
 * Composites each rendered frame and drives the update notices. DrawPostProcess takes the frame
 * already drawn into sceneTarget and can build bloom with a bright pass into quarter-size and then
 * eighth-size targets. It runs the panel-blur chain, which gives the UI a half-size blurred
 * backdrop, and draws the scene to the back buffer with the Grade technique or unchanged. If no
 * shader loaded, DrawFallbackTint lays sprite quads over the frame instead. postPending allows one
 * composite per scene render, and any failure goes to DisableEffects, which drops every target.
 * The update part reads a local version file, starts background checks, and has NotifyUpdate and
 * ReportUpdateProgress poll flags to show messages.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Hearts are drawn first into whatever target is current. The composite itself only runs when
    /// postPending is set. The finally block puts the caller's viewport back when restoreViewport
    /// is true, because switching render targets changes the device viewport.
    /// </summary>
    private void DrawPostProcess(Viewport viewport, Matrix transform, bool restoreViewport)
    {
        DrawPetHearts(viewport, transform);
        if (!postPending)
        {
            return;
        }
        // The flag is cleared before any drawing, so a given scene is composited at most once,
        // even if a step below throws.
        postPending = false;
        // The scene is captured once so the catch block can still draw this same texture to the
        // back buffer.
        RenderTarget2D scene = sceneTarget;
        bool active = blurActive;
        bool bloom = active && bloomStrength > 0.01f && blurTarget != null && glowTarget != null;
        try
        {
            // Grade is used only when the shader and its technique exist and NeedsPostProcessing
            // finds a non-neutral setting. Otherwise the scene is copied as it is.
            bool useGrade = active && effect != null && gradeTechnique != null && NeedsPostProcessing();
            if (active && effect != null)
            {
                ApplyEffectParameters(viewport);
            }
            if (bloom)
            {
                // Bright pass: the scene is shrunk into the quarter-size blurTarget with threshold
                // 0.82. The gain is 1.2 + 1.2 × bloomStrength, so a strength of 0.5 gives 1.8.
                base.GraphicsDevice.SetRenderTarget(blurTarget);
                base.GraphicsDevice.Clear(Color.Black);
                if (effect != null && brightTechnique != null)
                {
                    effect.CurrentTechnique = brightTechnique;
                    bloomThresholdParam?.SetValue(0.82f);
                    bloomGainParam?.SetValue(1.2f + bloomStrength * 1.2f);
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, effect);
                }
                else
                {
                    // Without the shader, the whole scene is downsampled with no threshold. This
                    // is why the overlay below uses a weaker strength.
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp);
                }
                spriteBatch.Draw(scene, blurTarget.Bounds, Color.White);
                spriteBatch.End();
                // A second downsample into the eighth-size glowTarget widens the glow.
                base.GraphicsDevice.SetRenderTarget(glowTarget);
                base.GraphicsDevice.Clear(Color.Black);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp);
                spriteBatch.Draw(blurTarget, glowTarget.Bounds, Color.White);
                spriteBatch.End();
            }
            // The panel blur reads the scene texture and switches targets itself, so it runs
            // before the back buffer is selected.
            ApplyPanelBlur(scene, viewport);
            base.GraphicsDevice.SetRenderTarget(null);
            if (useGrade)
            {
                effect.CurrentTechnique = gradeTechnique;
                // The scene is drawn unscaled at the origin, and point sampling keeps its pixels
                // exact.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null, effect);
            }
            else
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp);
            }
            spriteBatch.Draw(scene, Vector2.Zero, Color.White);
            spriteBatch.End();
            if (active && effect == null)
            {
                DrawFallbackTint(viewport);
            }
            if (!bloom)
            {
                return;
            }
            Rectangle bounds = new Rectangle(0, 0, viewport.Width, viewport.Height);
            // Without the shader, both overlays drop to 30%. With bloomStrength 1, glowAlpha is
            // 0.18 and blurAlpha 0.4 with the shader, and 0.054 and 0.12 without.
            float strength = ((effect != null) ? 1f : 0.3f);
            float glowAlpha = (0.1f + 0.08f * bloomStrength) * strength;
            float blurAlpha = 0.4f * strength;
            int spread = 4;
            spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend, SamplerState.LinearClamp);
            // Four glow copies shifted 4 pixels left, right, up and down spread the halo past the
            // source shapes.
            spriteBatch.Draw(glowTarget, new Rectangle(bounds.X - spread, bounds.Y, bounds.Width, bounds.Height), Color.White * glowAlpha);
            spriteBatch.Draw(glowTarget, new Rectangle(bounds.X + spread, bounds.Y, bounds.Width, bounds.Height), Color.White * glowAlpha);
            spriteBatch.Draw(glowTarget, new Rectangle(bounds.X, bounds.Y - spread, bounds.Width, bounds.Height), Color.White * glowAlpha);
            spriteBatch.Draw(glowTarget, new Rectangle(bounds.X, bounds.Y + spread, bounds.Width, bounds.Height), Color.White * glowAlpha);
            spriteBatch.Draw(blurTarget, bounds, Color.White * blurAlpha);
            spriteBatch.End();
        }
        catch (Exception ex)
        {
            // Recovery: the raw scene is drawn to the back buffer so the frame is not left blank,
            // and any error in doing so is ignored.
            try
            {
                base.GraphicsDevice.SetRenderTarget(null);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp);
                spriteBatch.Draw(scene, Vector2.Zero, Color.White);
                spriteBatch.End();
            }
            catch
            {
            }
            DisableEffects("FxEnd", ex);
        }
        finally
        {
            if (restoreViewport)
            {
                base.GraphicsDevice.Viewport = viewport;
            }
        }
    }

    /// <summary>
    /// Abandons a pending composite and switches back to the back buffer, ignoring device errors.
    /// </summary>
    private void ResetTarget()
    {
        if (!postPending)
        {
            return;
        }
        postPending = false;
        try
        {
            base.GraphicsDevice.SetRenderTarget(null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the current look settings into the shader. Hue is given in degrees and sent in
    /// radians, and posterize is sent as a float.
    /// </summary>
    private void ApplyEffectParameters(Viewport viewport)
    {
        parameterA?.SetValue(saturation);
        parameterB?.SetValue(new Vector3(tintRed, tintGreen, tintBlue));
        hueAngleParam?.SetValue(MathHelper.ToRadians(hueAngle));
        exposureParam?.SetValue(exposure);
        posterizeParam?.SetValue((float)posterize);
        if (ripple > 0.01f && noiseTexture != null)
        {
            noiseTextureParam?.SetValue(noiseTexture);
            // The noise texture repeats every 166 pixels, so a 1660-pixel-wide viewport shows it
            // 10 times across. The offset drifts at 0.9 in x and 0.5 in y in the same units.
            noiseScaleParam?.SetValue(new Vector2((float)viewport.Width / 166f, (float)viewport.Height / 166f));
            noiseOffsetParam?.SetValue(new Vector2(noiseOffset * 0.9f, noiseOffset * 0.5f) / 166f);
            // Ripple is given in pixels and sent as a fraction of the viewport. For example, 8 on
            // an 800-pixel width is 0.01.
            rippleParam?.SetValue(new Vector2(ripple / (float)viewport.Width, ripple / (float)viewport.Height));
        }
        else
        {
            // Effect parameters keep their last value, so ripple is zeroed explicitly when it is
            // off or no noise texture exists.
            rippleParam?.SetValue(Vector2.Zero);
        }
    }

    private bool NeedsPostProcessing()
    {
        // Neutral means saturation and each tint within 0.005 of 1, posterize at most 1, and hue,
        // exposure and ripple at or below 0.01. Negative hue or exposure counts as neutral here.
        return Math.Abs(saturation - 1f) > 0.005f || Math.Abs(tintRed - 1f) > 0.005f || Math.Abs(tintGreen - 1f) > 0.005f || Math.Abs(tintBlue - 1f) > 0.005f || hueAngle > 0.01f || exposure > 0.01f || posterize > 1 || ripple > 0.01f;
    }

    /// <summary>
    /// Imitates the shader with full-screen quads of pixelTexture, in up to three passes chosen by
    /// the settings.
    /// </summary>
    private void DrawFallbackTint(Viewport viewport)
    {
        Rectangle bounds = new Rectangle(0, 0, viewport.Width, viewport.Height);
        // Tint channels clamped to 1 form the first quad, which is drawn only when some channel is
        // below 0.995.
        float red = Math.Min(tintRed, 1f);
        float green = Math.Min(tintGreen, 1f);
        float blue = Math.Min(tintBlue, 1f);
        if (red < 0.995f || green < 0.995f || blue < 0.995f)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, additiveBlend);
            spriteBatch.Draw(pixelTexture, bounds, new Color(red, green, blue, 1f));
            spriteBatch.End();
        }
        // The part of a tint above 1 is scaled by 0.45, and exposure adds 0.35 × exposure to every
        // channel. tintRed 1.4 with exposure 0.2 gives red 0.18 + 0.07 = 0.25.
        float extraRed = Math.Max(tintRed - 1f, 0f) * 0.45f;
        float extraGreen = Math.Max(tintGreen - 1f, 0f) * 0.45f;
        float extraBlue = Math.Max(tintBlue - 1f, 0f) * 0.45f;
        float brighten = ((exposure > 0.01f) ? (exposure * 0.35f) : 0f);
        if (extraRed + extraGreen + extraBlue + brighten > 0.002f)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend);
            spriteBatch.Draw(pixelTexture, bounds, new Color(Math.Min(extraRed + brighten, 1f), Math.Min(extraGreen + brighten, 1f), Math.Min(extraBlue + brighten, 1f), 1f));
            spriteBatch.End();
        }
        if (saturation < 0.995f)
        {
            // Desaturation is approximated by mid-gray blended over the frame at alpha (1 −
            // saturation) × 0.6. Saturation 0.5 gives 0.3, and saturation 0 gives 0.6.
            float grayAlpha = (1f - saturation) * 0.6f;
            spriteBatch.Begin(SpriteSortMode.Deferred);
            spriteBatch.Draw(pixelTexture, bounds, new Color(128, 128, 128) * grayAlpha);
            spriteBatch.End();
        }
    }

    /// <summary>
    /// Runs at most once, even after a failure. effect is assigned only after every lookup and the
    /// noise texture succeed, so code that tests effect sees either the shader path or the
    /// fallback.
    /// </summary>
    private void LoadEffect()
    {
        if (shaderLoadAttempted)
        {
            return;
        }
        shaderLoadAttempted = true;
        try
        {
            using Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ScreenFx.mgfxo");
            if (stream == null)
            {
                WriteBootLog("ScreenFx: 셰이더 리소스 없음 — 폴백 경로");
                return;
            }
            // Stream.Read may return fewer bytes than asked, so it is called repeatedly until the
            // buffer is full or no more data comes.
            byte[] buffer = new byte[stream.Length];
            int read;
            for (int offset = 0; offset < buffer.Length; offset += read)
            {
                read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    break;
                }
            }
            Effect loaded = new Effect(base.GraphicsDevice, buffer);
            gradeTechnique = loaded.Techniques["Grade"];
            brightTechnique = loaded.Techniques["Bright"];
            parameterA = loaded.Parameters["Saturation"];
            parameterB = loaded.Parameters["Tint"];
            hueAngleParam = loaded.Parameters["HueAngle"];
            exposureParam = loaded.Parameters["Exposure"];
            posterizeParam = loaded.Parameters["Posterize"];
            rippleParam = loaded.Parameters["Ripple"];
            noiseOffsetParam = loaded.Parameters["NoiseOffset"];
            noiseScaleParam = loaded.Parameters["NoiseScale"];
            bloomThresholdParam = loaded.Parameters["BloomThreshold"];
            bloomGainParam = loaded.Parameters["BloomGain"];
            noiseTextureParam = loaded.Parameters["NoiseTexture"];
            // The noise texture is built only on the shader path, since only the shader samples
            // it.
            noiseTexture = CreateNoiseTexture();
            effect = loaded;
            WriteBootLog("ScreenFx: 셰이더 경로");
        }
        catch (Exception ex)
        {
            effect = null;
            WriteBootLog("ScreenFx: 셰이더 로드 실패 → 폴백: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// All three targets are rebuilt together when the scene target is missing, disposed or a
    /// different size. 1920×1080 gives 480×270 and 240×135. Rounding up and Math.Max keep tiny
    /// sizes at least 1.
    /// </summary>
    private void EnsureRenderTargets(int width, int height)
    {
        if (sceneTarget != null && !sceneTarget.IsDisposed && sceneTarget.Width == width && sceneTarget.Height == height)
        {
            return;
        }
        sceneTarget?.Dispose();
        blurTarget?.Dispose();
        glowTarget?.Dispose();
        sceneTarget = new RenderTarget2D(base.GraphicsDevice, width, height);
        blurTarget = new RenderTarget2D(base.GraphicsDevice, Math.Max(1, (width + 3) / 4), Math.Max(1, (height + 3) / 4));
        glowTarget = new RenderTarget2D(base.GraphicsDevice, Math.Max(1, (width + 7) / 8), Math.Max(1, (height + 7) / 8));
    }

    private bool ShouldBlurPanel()
    {
        // An open panel always gets the backdrop. Without one, the listed modes get it only while
        // Opacity is above zero, and every other mode always gets it.
        if (!blurDisabled)
        {
            if (!ui.HasOpenPanel())
            {
                if (classicUi || currentMode == default || currentMode == InputState.UpperB)
                {
                    return Opacity > 0f;
                }
            }
            return true;
        }
        // blurDisabled is set by ApplyPanelBlur after a failure.
        return false;
    }

    /// <summary>
    /// Also clears the UI backdrop, so the UI is never left holding a disposed texture.
    /// </summary>
    private void DisposeBlurTargets()
    {
        try
        {
            blurQuarter?.Dispose();
            blurEighthA?.Dispose();
            blurEighthB?.Dispose();
            blurHalf?.Dispose();
        }
        catch
        {
        }
        blurHalf = null;
        blurQuarter = (blurEighthA = (blurEighthB = null));
        ui.SetBackdrop(null, Rectangle.Empty);
    }

    /// <summary>
    /// Blur chain: shrink to quarter size with a small spread, plain copy to eighth size, three
    /// ping-pong passes with spreads 1.5, 2.5 and 3.5, then scale up to half size. A 1280×720
    /// source uses 320×180, 160×90 and 640×360.
    /// </summary>
    private void ApplyPanelBlur(RenderTarget2D source, Viewport viewport)
    {
        if (!ShouldBlurPanel())
        {
            return;
        }
        try
        {
            int width = source.Width;
            int height = source.Height;
            int halfWidth = Math.Max(1, (width + 1) / 2);
            int halfHeight = Math.Max(1, (height + 1) / 2);
            // Only the half target is checked, because all four sizes come from the same source
            // size.
            if (blurHalf == null || blurHalf.IsDisposed || blurHalf.Width != halfWidth || blurHalf.Height != halfHeight)
            {
                DisposeBlurTargets();
                blurQuarter = CreateRenderTarget((width + 3) / 4, (height + 3) / 4);
                blurEighthA = CreateRenderTarget((width + 7) / 8, (height + 7) / 8);
                blurEighthB = CreateRenderTarget((width + 7) / 8, (height + 7) / 8);
                blurHalf = CreateRenderTarget(halfWidth, halfHeight);
            }
            BlurPass(source, blurQuarter, 1f);
            BlurPass(blurQuarter, blurEighthA, 0f);
            BlurPass(blurEighthA, blurEighthB, 1.5f);
            BlurPass(blurEighthB, blurEighthA, 2.5f);
            BlurPass(blurEighthA, blurEighthB, 3.5f);
            BlurPass(blurEighthB, blurHalf, 0f);
            ui.SetBackdrop(blurHalf, new Rectangle(viewport.X, viewport.Y, viewport.Width, viewport.Height));
        }
        catch (Exception ex)
        {
            // The blur stays off from here on. SpriteBatch.End is attempted in case the failure
            // came between Begin and End, and any error from it is ignored.
            blurDisabled = true;
            try
            {
                spriteBatch.End();
            }
            catch
            {
            }
            DisposeBlurTargets();
            WriteBootLog("ScreenFx: " + ("panel blur disabled: " + ex.GetType().Name + " " + ex.Message));
        }
    }

    /// <summary>
    /// With offset at or below zero, the source is only rescaled into the target. Otherwise four
    /// extra copies are drawn at the diagonals with alpha 1/2, 1/3, 1/4 and 1/5.
    /// </summary>
    private void BlurPass(Texture2D source, RenderTarget2D target, float offset)
    {
        base.GraphicsDevice.SetRenderTarget(target);
        Vector2 scale = new Vector2((float)target.Width / (float)source.Width, (float)target.Height / (float)source.Height);
        if (offset <= 0f)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp);
            spriteBatch.Draw(source, target.Bounds, Color.White);
            spriteBatch.End();
            return;
        }
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
        spriteBatch.Draw(source, target.Bounds, Color.White);
        // The offset is in source pixels and is converted with the scale. Downsampling 1280 to 320
        // makes an offset of 1 become 0.25 target pixels.
        float offsetX = offset * scale.X;
        float offsetY = offset * scale.Y;
        for (int i = 0; i < 4; i++)
        {
            // Bit 0 of i picks left or right, and i < 2 picks up: i = 0 is (−x, −y) and i = 3 is
            // (+x, +y).
            Vector2 position = new Vector2(((i & 1) == 0) ? (0f - offsetX) : offsetX, (i < 2) ? (0f - offsetY) : offsetY);
            spriteBatch.Draw(source, position, null, Color.White * (1f / (float)(i + 2)), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
        spriteBatch.End();
    }

    private Texture2D CreateNoiseTexture()
    {
        Color[] pixels = new Color[16384];
        // Seed 7 makes the phases, and so the texture, identical on every run.
        Random random = new Random(7);
        float[] phases = new float[12];
        for (int i = 0; i < phases.Length; i++)
        {
            phases[i] = (float)(random.NextDouble() * 6.2831854820251465);
        }
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Each coordinate maps to one full turn across 128 pixels, and every frequency is
                // a whole number, so the pattern tiles seamlessly.
                float angleX = (float)x / 128f * ((float)Math.PI * 2f);
                float angleY = (float)y / 128f * ((float)Math.PI * 2f);
                float red = 0.5f + 0.3f * MathF.Sin(2f * angleX + phases[0]) * MathF.Cos(2f * angleY + phases[1]) + 0.2f * MathF.Sin(2f * angleY + phases[2] + MathF.Sin(2f * angleX + phases[3])) + 0.12f * MathF.Sin(5f * angleX + phases[4]) * MathF.Cos(5f * angleY + phases[5]);
                float green = 0.5f + 0.3f * MathF.Cos(2f * angleX + phases[6]) * MathF.Sin(2f * angleY + phases[7]) + 0.2f * MathF.Cos(2f * angleX + phases[8] + MathF.Sin(2f * angleY + phases[9])) + 0.12f * MathF.Cos(5f * angleX + phases[10]) * MathF.Sin(5f * angleY + phases[11]);
                // Red and green hold the two noise values around 0.5, clamped to 0–1. Blue is
                // fixed at 0.5.
                pixels[y * 128 + x] = new Color(Math.Clamp(red, 0f, 1f), Math.Clamp(green, 0f, 1f), 0.5f);
            }
        }
        Texture2D texture2D = new Texture2D(base.GraphicsDevice, 128, 128);
        texture2D.SetData(pixels);
        return texture2D;
    }

    /// <summary>
    /// Marks effects as failed, cancels any pending composite and releases every post target,
    /// including the panel blur set and the UI backdrop.
    /// </summary>
    private void DisableEffects(string stage, Exception error)
    {
        effectsFailed = true;
        postPending = false;
        try
        {
            sceneTarget?.Dispose();
            blurTarget?.Dispose();
            glowTarget?.Dispose();
        }
        catch
        {
        }
        sceneTarget = null;
        blurTarget = null;
        glowTarget = null;
        DisposeBlurTargets();
        WriteBootLog("ScreenFx: disabled at " + stage + ": " + error.GetType().Name + " " + error.Message);
    }

    private static bool IsNinthScene(int value)
    {
        return value == 9;
    }

    private void SpawnPetHearts(List<AtlasFrame> frames, float x, float y)
    {
        // At most 256 hearts, and only while hearts are enabled and screenFxEnabled is set.
        if (!heartsEnabled || !screenFxEnabled || petHearts.Count >= 256)
        {
            return;
        }
        // Hearts appear only while appliedEffect is 9.
        if (!IsNinthScene(appliedEffect))
        {
            return;
        }
        // At most one heart is added per call, 32 right and 16 down from (x, y), and only if some
        // frame is mirrored.
        for (int i = 0; i < frames.Count; i++)
        {
            if (frames[i].IsMirrored)
            {
                petHearts.Add(new Vector2(x + 32f, y + 16f));
                break;
            }
        }
    }

    private Texture2D GetSoftCircleTexture()
    {
        // Built once and cached.
        if (softCircleTexture != null)
        {
            return softCircleTexture;
        }
        Color[] pixels = new Color[16384];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // dx and dy are measured from the texture centre in units of the 64-pixel radius.
                // Alpha falls linearly from 255 at the centre to 0 at the edge, and colour equals
                // alpha.
                float dx = ((float)x - 64f + 0.5f) / 64f;
                float dy = ((float)y - 64f + 0.5f) / 64f;
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                byte alpha = (byte)(Math.Clamp(1f - distance, 0f, 1f) * 255f);
                pixels[y * 128 + x] = new Color(alpha, alpha, alpha, alpha);
            }
        }
        softCircleTexture = new Texture2D(base.GraphicsDevice, 128, 128);
        softCircleTexture.SetData(pixels);
        return softCircleTexture;
    }

    private void DrawPetHearts(Viewport viewport, Matrix transform)
    {
        if (petHearts.Count == 0)
        {
            return;
        }
        Texture2D texture2D = GetSoftCircleTexture();
        Vector2 origin = new Vector2((float)texture2D.Width / 2f, (float)texture2D.Height / 2f);
        // The 128-pixel circle is scaled to 400 world units wide and squashed to half height, so
        // its half-width is 200.
        float scale = 400f / (float)texture2D.Width;
        Color color = WarmLight * 0.42f;
        // M11 is taken as the zoom, with a floor above zero, to turn the 200-unit half-width into
        // screen pixels for culling.
        float zoom = MathF.Max(0.0001f, transform.M11);
        spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend, SamplerState.LinearClamp, null, null, null, transform);
        foreach (Vector2 item in petHearts)
        {
            Vector2 screen = Vector2.Transform(item, transform);
            float radius = 200f * zoom;
            // Hearts whose screen-space bounds lie wholly outside the viewport are skipped, while
            // drawing still happens in world space through the transform.
            if (!(screen.X + radius < 0f) && !(screen.X - radius > (float)viewport.Width) && !(screen.Y + radius < 0f) && !(screen.Y - radius > (float)viewport.Height))
            {
                spriteBatch.Draw(texture2D, item, null, color, 0f, origin, new Vector2(scale, scale * 0.5f), SpriteEffects.None, 0f);
            }
        }
        spriteBatch.End();
    }

    /// <summary>
    /// Skipped on mobile. An empty, missing or unreadable app.ver next to the executable turns
    /// update checks off. macOS uses its own background check.
    /// </summary>
    private void CheckForUpdate()
    {
        if (IsMobilePlatform())
        {
            return;
        }
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "app.ver");
            localVersion = (File.Exists(path) ? File.ReadAllText(path).Trim() : "");
        }
        catch
        {
            localVersion = "";
        }
        if (localVersion.Length != 0)
        {
            if (OperatingSystem.IsMacOS())
            {
                RunMacInstallTask();
            }
            else
            {
                Task.Run(CheckAppVersionAsync);
            }
        }
    }

    /// <summary>
    /// Called repeatedly and prompts at most once, only when an update is found, the game is ready,
    /// and no dialog, busy state or cutscene is active.
    /// </summary>
    private void NotifyUpdate()
    {
        ReportUpdateProgress();
        if (!updateFound || updatePrompted || !isReady)
        {
            return;
        }
        if (activeDialogText != null || isBusy || isBusy3 || isInCutscene)
        {
            return;
        }
        updatePrompted = true;
        // On macOS, with pendingBuild set and IsUpdateBlocked true, the user is offered
        // StartUpdateDownload. Every other case gets a notice only.
        if (OperatingSystem.IsMacOS() && pendingBuild != null && IsUpdateBlocked())
        {
            ShowMessage(FormatText("새 버전이 나왔어요 ({0}). 지금 받아서 적용할까요?", new object[] { latestVersion }), Localize("지금 받기"), StartUpdateDownload);
        }
        else
        {
            ShowNotification(FormatText("새 버전이 나왔어요 ({0}) — 게임을 껐다 켜면 최신 버전으로 받을 수 있어요.", new object[] { latestVersion }), null);
        }
    }

    /// <summary>
    /// macOS only. Each finished or failed flag is consumed once. Progress is announced in 25%
    /// steps: from 0, a reading of 57 records and shows 50, and the next notice waits for 75. The
    /// value 100 is never announced here.
    /// </summary>
    private void ReportUpdateProgress()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        if (downloadFinished)
        {
            downloadFinished = false;
            downloadInProgress = false;
            PromptRestart();
            return;
        }
        if (downloadFailed)
        {
            downloadFailed = false;
            downloadInProgress = false;
            ShowNotification(Localize("업데이트를 받지 못했어요. 다음에 다시 안내해 드릴게요."), null);
            return;
        }
        if (!downloadInProgress)
        {
            return;
        }
        int num = downloadPercent;
        if (num >= downloadAttempts + 25 && num < 100)
        {
            downloadAttempts = num / 25 * 25;
            ShowNotification(FormatText("업데이트 내려받는 중… {0}%", new object[] { downloadAttempts }), null);
        }
    }

    private void PromptRestart()
    {
        ShowMessage(Localize("새 버전을 다 받았어요. 지금 재시작하면 바로 적용돼요."), Localize("지금 재시작"), InstallMacUpdate);
    }

    /// <summary>
    /// The environment variable replaces the default manifest address whenever it is non-empty.
    /// </summary>
    private static string GetManifestUrl()
    {
        string environmentVariable = Environment.GetEnvironmentVariable("GARVINEX_MAC_MANIFEST");
        if (environmentVariable == null || environmentVariable.Length <= 0)
        {
            return "https://updates.example/Online/Mac/manifest.json";
        }
        return environmentVariable;
    }

    private static bool HasManifestOverride()
    {
        string environmentVariable = Environment.GetEnvironmentVariable("GARVINEX_MAC_MANIFEST");
        return environmentVariable != null && environmentVariable.Length > 0;
    }

    /// <summary>
    /// True only when an app bundle path is found and that folder can be written.
    /// </summary>
    private bool IsUpdateBlocked()
    {
        string path = FindAppBundlePath();
        return path != null && CanWriteToFolder(path);
    }

    /// <summary>
    /// Starts the macOS version check on the thread pool without awaiting it.
    /// </summary>
    private void RunMacInstallTask()
    {
        Task.Run(CheckMacAppVersionAsync);
    }
}
