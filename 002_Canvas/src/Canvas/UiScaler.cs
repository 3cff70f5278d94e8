/*
 * Turns a viewport size into scale factors for the world camera and for HUD layout. The base scale
 * grows with the shorter side, can be capped by referenceSize, or is replaced outright by
 * overrideScale. An aspect factor trims it by up to 10% for windows narrower than 2:1. A
 * width-overflow step then enlarges the result whenever the logical width would exceed
 * ReferenceWidth. FitZoom and GetWorldMatrix turn this into the camera transform, while
 * ComputeLayoutScale follows its own formula.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

/// <summary>화면 크기에 맞춘 UI 배율 계산.</summary>
public sealed class UiScaler
{
    /// <summary>
    /// When set, this value replaces the computed scale in GetScale and ComputeLayoutScale, and the
    /// aspect factor becomes 1.
    /// </summary>
    public float? overrideScale;
    /// <summary>
    /// Zero or negative disables the reference cap and the boost.
    /// </summary>
    public float referenceSize;
    public Vector2 Offset;
    public const float HudScale = 0.72f;
    public const float MinFitRatio = 0.9f;
    public const float BaselineHeight = 430f;
    public const float MaxClampScale = 1.35f;
    public const float ReferenceWidth = 1920f;
    public float ScaleDivisor = 540f;
    public float MinimumScale = 1f;
    public float DefaultPadding = 38f;
    public float Zoom = 1f, MobileScale = 1f;

    /// <summary>
    /// GetWorldMatrix places Offset at the rounded centre of the viewport and scales by this value
    /// times the caller's zoom.
    /// </summary>
    public float FitZoom(Viewport viewport) => GetAlternateScale(viewport) * MobileScale;

    /// <summary>World to screen: Offset sits at the viewport centre, scaled by the fit zoom times zoom.</summary>
    public Matrix GetWorldMatrix(Viewport viewport, float zoom) => Matrix.CreateTranslation(-Offset.X, -Offset.Y, 0f)
        * Matrix.CreateScale(FitZoom(viewport) * zoom) * Matrix.CreateTranslation(MathF.Round(viewport.Width / 2f), MathF.Round(viewport.Height / 2f), 0f);

    /// <summary>
    /// Inverts whichever camera it is given, so it undoes GetWorldMatrix only when that matrix is
    /// passed in.
    /// </summary>
    public Vector2 ScreenToWorld(Vector2 screen, Viewport viewport, Matrix camera) => Vector2.Transform(screen, Matrix.Invert(camera));

    public float GetScale(Viewport viewport)
    {
        return GetScale(viewport.Width, viewport.Height);
    }

    public float GetScale(int width, int height)
    {
        if (overrideScale.HasValue) return overrideScale.GetValueOrDefault();
        float baseScale = ComputeBaseScale(width, height);
        if (referenceSize <= 0f) return baseScale;
        // Example: at 2560x1440 the base is 1440/540 ≈ 2.67; a referenceSize of 2 caps it at
        // max(1, 1.8) = 1.8.
        return MathF.Min(baseScale, MathF.Max(1f, referenceSize * MinFitRatio));
    }

    private float ComputeBaseScale(int width, int height)
    {
        // Windows whose shorter side is under 540 px keep scale 1; at 1080 px the scale is 2.
        return MathF.Max(1f, MathF.Min(width, height) / ScaleDivisor);
    }

    private bool IsReferenceCapped(int width, int height)
    {
        // True exactly when GetScale returned the reference cap rather than the base scale; the
        // aspect factor is then skipped.
        return !overrideScale.HasValue && referenceSize > 0f
            && MathF.Max(1f, referenceSize * MinFitRatio) < ComputeBaseScale(width, height);
    }

    private float ComputeReferenceBoost(int width, int height)
    {
        if (overrideScale.HasValue || referenceSize <= 0f) return 1f;
        // Example: short side 1080 with referenceSize 2 gives 1080/2/430 ≈ 1.26, which is kept
        // within 1 to 1.35.
        return Math.Clamp(MathF.Min(width, height) / referenceSize / BaselineHeight, 1f, MaxClampScale);
    }

    public float GetLayoutScale(Viewport viewport)
    {
        return ComputeLayoutScale(viewport.Width, viewport.Height);
    }

    public float ComputeLayoutScale(int width, int height)
    {
        if (overrideScale.HasValue)
        {
            float scale = overrideScale.GetValueOrDefault();
            return scale * WidthOverflowFactor(width, scale);
        }
        if (!(referenceSize > 0f)) return MathF.Max(1f, MathF.Min(width, height) / ScaleDivisor);
        // Example: referenceSize 2 gives max(1, 1.44) = 1.44, which is then multiplied by the
        // boost.
        return MathF.Max(1f, referenceSize * HudScale) * ComputeReferenceBoost(width, height);
    }

    private static float WidthOverflowFactor(int width, float scale)
    {
        if (!(scale > 0f)) return 1f;
        // Example: width 3840 at scale 1 gives 3840/1920 = 2; a non-positive scale returns 1 and
        // skips the division.
        return MathF.Max(1f, width / scale / ReferenceWidth);
    }

    private float GetAspectFactor(Viewport viewport)
    {
        return ComputeAspectFactor(viewport.Width, viewport.Height);
    }

    private float ComputeAspectFactor(int width, int height)
    {
        if (overrideScale.HasValue) return 1f;
        if (IsReferenceCapped(width, height)) return 1f;
        // The shorter side is floored at 1 px, so a zero-height viewport does not divide by zero.
        float aspect = MathF.Max(width, height) / MathF.Max(1f, MathF.Min(width, height));
        // Halving and clamping gives 16:9 (1.78) → 0.9 and 21:9 (about 2.33) → 1.
        return Math.Clamp(aspect / 2f, 0.9f, 1f);
    }

    public float ComputeFinalScale(int width, int height)
    {
        float scale = GetScale(width, height) * ComputeAspectFactor(width, height);
        // Tiny or non-positive scales are returned as they are rather than used as a divisor.
        if (scale <= 0.0001f) return scale;
        float logicalWidth = width / scale;
        // Example: width 3840 at scale 1 gives a logical width of 3840, an overflow of 2, and a
        // final scale of 2.
        float overflow = logicalWidth <= ReferenceWidth ? 1f : logicalWidth / ReferenceWidth;
        return scale * overflow;
    }

    public float GetSafeScale(Viewport viewport)
    {
        float scale = GetScale(viewport) * GetAspectFactor(viewport);
        // Returns only the overflow factor, not the scale; GetAlternateScale multiplies it back
        // in, giving the same product as ComputeFinalScale.
        if (scale <= 0.0001f) return 1f;
        float logicalWidth = viewport.Width / scale;
        if (!(logicalWidth <= ReferenceWidth)) return logicalWidth / ReferenceWidth;
        return 1f;
    }

    public float GetMinimumScale(Viewport viewport)
    {
        return MathF.Max(MinimumScale, GetSafeScale(viewport));
    }

    public float GetCombinedScale(Viewport viewport)
    {
        // GetMinimumScale contributes at least MinimumScale, so by default it never shrinks this
        // product.
        return GetScale(viewport) * GetMinimumScale(viewport) * GetAspectFactor(viewport);
    }

    public float GetAlternateScale(Viewport viewport)
    {
        return GetScale(viewport) * GetAspectFactor(viewport) * GetSafeScale(viewport);
    }

    /// <summary>배율이 1 미만이거나 정수에서 충분히 벗어나 있으면 참.</summary>
    public bool NeedsPixelSnap(Viewport viewport)
    {
        float scale = GetCombinedScale(viewport);
        if (scale < 1f) return true;
        float fraction = scale - MathF.Floor(scale);
        // A fraction within 0.02 of a whole number counts as whole, so 2.01 and 1.99 need no snap
        // while 1.5 does.
        return !(fraction < 0.02f) && !(fraction > 0.98f);
    }
}
