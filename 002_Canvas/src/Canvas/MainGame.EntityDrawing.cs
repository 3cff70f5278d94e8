/*
 * Computes per-frame visual state and draws world entities for the game. Typed and pasted
 * characters go to the first open text field in a fixed priority order. Bar fills and the balance
 * counter ease toward their targets each frame. Avatars live in avatarById and get a lazily
 * created TextureCache, and their layered parts are drawn after a soft shadow, followed by a label
 * sprite. Sparkle effects use three procedurally built textures that are cached in fields.
 * Post-effect parameters and the offscreen scene target are set up before drawing, and the entity
 * drawing code expects spriteBatch to already be begun with the scene matrix.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Each index starts 0.08 later, and the remaining span is rescaled so every item finishes when
    /// revealProgress reaches 1. For example, index 2 at progress 0.58 gives (0.58−0.16)/0.84 = 0.5
    /// before easing. From index 13 on, the delay exceeds 1 and the divisor is floored at 0.001, so
    /// the item stays at 0 until revealProgress passes the delay.
    /// </summary>
    private float ComputeFadeAmount(int index) {
        float delay = index * 0.08f;
        return EaseOutCubic(Math.Clamp((revealProgress - delay) / Math.Max(0.001f, 1f - delay), 0f, 1f));
    }

    /// <summary>
    /// At canvasMorph 1 the rectangle is unchanged. Lower values shrink it about its centre by 0.62
    /// to 1 and lift it by up to 0.55 of its height. For example, morph 0 on a 200×100 rectangle
    /// gives 124×62, centred 55 pixels higher.
    /// </summary>
    private static Rectangle ScaleRectangle(Rectangle option, float canvasMorph)
    {
        // Returning the input near 1 avoids integer truncation nudging a rectangle that should
        // already be at full size.
        if (canvasMorph >= 0.999f)
            return option;
        int endY = (int)(-(1f - canvasMorph) * option.Height * 0.55f);
        float m = 0.62f + 0.38f * canvasMorph;
        int w = (int)(option.Width * m);
        int h = (int)(option.Height * m);
        int cx = option.X + option.Width / 2;
        int cy = option.Y + option.Height / 2 + endY;
        return new Rectangle(cx - w / 2, cy - h / 2, w, h);
    }

    private static Rectangle LerpRectangle(Rectangle startRect, Rectangle endRect, float t)
    {
        // Each component is interpolated in float and truncated toward zero. A t outside 0..1
        // extrapolates rather than clamps.
        return new Rectangle((int)((float)startRect.X + ((float)endRect.X - (float)startRect.X) * t), (int)((float)startRect.Y + ((float)endRect.Y - (float)startRect.Y) * t), (int)((float)startRect.Width + ((float)endRect.Width - (float)startRect.Width) * t), (int)((float)startRect.Height + ((float)endRect.Height - (float)startRect.Height) * t));
    }

    /// <summary>
    /// Null or empty text is rejected. Without an onLog handler the text goes to the clipboard and
    /// counts as success, and any exception from the handler is swallowed and reported as false.
    /// </summary>
    private bool SubmitText2(string text) {
        if (string.IsNullOrEmpty(text))
            return false;
        if (onLog == null) {
            global::App.Region.Clipboard.SetText(text);
            return true;
        }
        try {
            onLog.Invoke(text);
            return true;
        }
        catch {
            return false;
        }
    }

    private void OnTextInput(object sender, TextInputEventArgs e) { this.HandleTypedCharacter(e.Character); }
    /// <summary>
    /// Clipboard text goes through the same per-character path as typing. CR and LF become spaces,
    /// so a pasted line break never reaches the Enter handling.
    /// </summary>
    private void PasteClipboardText() { string text = global::App.Region.Clipboard.GetText(); if (text.Length == 0) return; for (int i = 0; i < text.Length; i++) { char c = text[i]; this.HandleTypedCharacter((c == '\r' || c == '\n') ? ' ' : c); } }
    /// <summary>
    /// On desktop, backspace is ignored while Ctrl is held or IME composition text exists.
    /// Otherwise the first true mode flag, in this fixed order, consumes the character, so
    /// reordering the checks changes which field wins. The amount field accepts digits up to 12
    /// characters, and Enter there confirms only with no ActiveSession. The main input runs only
    /// when isPaused: backspace removes the selection or one character, taking both halves of a
    /// surrogate pair. Other control characters are dropped, and printable ones replace the
    /// selection at the caret.
    /// </summary>
    private void HandleTypedCharacter(char ch)
    { if (ch == '\b' && !IsMobilePlatform()) { var bs = Keyboard.GetState(); if (bs.IsKeyDown(Keys.LeftControl) || bs.IsKeyDown(Keys.RightControl)) return; if (global::App.Region.Clipboard.GetComposition().Length > 0) return; } if (isFetching) { this.HandleCaptchaChar(ch); return; } if (isQuantityOpen) { this.AppendQuantityChar(ch); return; } if (isInputFocused) { if (ch == '\b') { if (AmountText.Length > 0) { string bl = AmountText; this.ApplyDigits(bl.Substring(0, bl.Length - 1)); } } else if (char.IsDigit(ch) && AmountText.Length < 12) { this.ApplyDigits(AmountText + ch); } else if (ch == '\r' && ActiveSession == null) { this.ConfirmTrade(); } return; } if (ch == '\t' && isMenuOpen2 && isMenuLocked == false) { SwapFocusFlags(); return; } if (isPanelOpen2) { this.AppendNameChar(ch); return; } if (isDragging4) { this.AppendChatChar(ch); return; } if (isTagEdit) { this.HandleTextInput(ch); return; } if (isCityEdit) { this.HandleNicknameKey(ch); return; } if (isConfirmOpen) { confirmButton.InsertChar(ch); return; } if (hasDraft) { this.AppendInputChar(ch); return; } if (isRegionEdit) { this.AppendSearchChar(ch); return; } if (isLinkEdit) { this.InsertInputChar(ch); return; } if (isFreeEdit) { this.AppendSearchChar2(ch); return; } if (isPanelOpen) { this.AppendBoardChar(ch); return; } if (isHexEditing) { this.HandleHexChar(ch); return; } if (isCameraLocked) { this.HandleNameChar(ch); return; } if (bodyFocused) { this.HandleTargetChar(ch); return; } if (isBroadcastEditing) { this.HandleBroadcastChar(ch); return; } if (IsConfirmed) { this.TypeReportDetail(ch); return; } if (isMemoEditing) { this.HandleMemoChar(ch); return; } if (isBannedWordEditing) { this.HandleBannedWordChar(ch); return; } if (!isPaused) return; if (ch == '\b') { if (this.DeleteSelection()) { return; } selectionAnchor = -1; if (caretIndex > 0) { int bm = caretIndex >= 2 && char.IsLowSurrogate(inputText[caretIndex - 1]) && char.IsHighSurrogate(inputText[caretIndex - 2]) ? 2 : 1; inputText = inputText.Remove(caretIndex - bm, bm); caretIndex -= bm; } return; } if (ch == '\r' || ch == '\n') { if (ActiveSession == null) SubmitInputText(inputText); return; } if (char.IsControl(ch)) { return; } this.DeleteSelection(); selectionAnchor = -1; inputText = inputText.Insert(caretIndex, ch.ToString()); caretIndex++; }

    /// <summary>
    /// Runs only when avoidOverlap is set. The hp and exp display values chase their current/max
    /// fractions, the trails decay toward zero, and a pending balance tween advances.
    /// </summary>
    private void UpdateScrollSmoothing(float seconds) {
        if (!avoidOverlap)
            return;
        // Math.Max(1, …) keeps a zero maximum from dividing by zero, so a max of 0 yields the raw
        // current value instead.
        float targetU = (float)hpCurrent / (float)Math.Max(1, hpMax);
        float targetV = (float)expCurrent / (float)Math.Max(1, expMax);
        float positionSmoothingRate = Math.Clamp(seconds * 10f, 0f, 1f);
        // A falling hp bar eases at 3.2 per second instead of 10. At 1/60 s that is a step of
        // 0.053 rather than 0.167 of the gap.
        float entryRate = targetU < (float)hpDisplay
            ? Math.Clamp(seconds * 3.2f, 0f, 1f)
            : positionSmoothingRate;
        // A negative display value snaps straight to the target instead of easing from below zero.
        hpDisplay = hpDisplay < 0f ? targetU : hpDisplay + (targetU - hpDisplay) * entryRate;
        expDisplay = expDisplay < 0f ? targetV : expDisplay + (targetV - expDisplay) * positionSmoothingRate;
        // Trails lose 2.8 per second and never go below zero.
        hpTrail = MathF.Max(0f, hpTrail - seconds * 2.8f);
        expTrail = MathF.Max(0f, expTrail - seconds * 2.8f);
        // Ease-out cubic over 0.5 s. At tween 0.5, eased = 1 − 0.5³ = 0.875, so counting from 0 to
        // 1000 shows 875.
        if (balanceTween < 1f) {
            balanceTween = MathF.Min(1f, balanceTween + seconds / 0.5f);
            float eased = 1f - balanceTween;
            eased = 1f - eased * eased * eased;
            bnCap = balanceStart + (long)MathF.Round((Balance - balanceStart) * eased);
            // The last step assigns Balance exactly, so rounding cannot leave the counter one
            // short.
            if (balanceTween >= 1f) bnCap = Balance;
        }
    }
    /// <summary>
    /// True only for the exact lockState value 99; every other value counts as unlocked.
    /// </summary>
    [SpecialName]
    private bool IsLocked() { return lockState == 99; }

    /// <summary>
    /// An unknown uid is a no-op; a found avatar is released after leaving the dictionary.
    /// </summary>
    private void RemoveEntity(int uid) { if (avatarById.Remove(uid, out var s)) s.Release(); }
    private void ClearEntities() { foreach (var s in avatarById.Values) s.Release(); avatarById.Clear(); }
    /// <summary>
    /// Keys are collected first because removing entries while enumerating avatarById.Keys would
    /// invalidate the enumerator.
    /// </summary>
    private void RemoveNegativeEntities() { var rm = new System.Collections.Generic.List<int>(); foreach (var uid in avatarById.Keys) if (uid < 0) rm.Add(uid); foreach (var uid in rm) this.RemoveEntity(uid); }

    /// <summary>
    /// Values outside 1..9, and 5, all become 2; the other values pass through.
    /// </summary>
    private static int NormalizeDigit(int dir) { return dir < 1 || dir > 9 || dir == 5 ? 2 : dir; }

    /// <summary>
    /// Uses Chebyshev distance in 32-unit cells. For example, an offset of (800, 100) gives max(25,
    /// 3.1) = 25, which is still inside.
    /// </summary>
    private bool GetCharIndexAt(System.Numerics.Vector2 nearP) { var pp = walker.WorldPosition; return MathF.Max(MathF.Abs(nearP.X - pp.X) / 32f, MathF.Abs(nearP.Y - pp.Y) / 32f) <= 25f; }

    private bool TryGetEntityPosition(int uid, out System.Numerics.Vector2 nearP) {
        // With no session, the nullable comparison is false, so the lookup falls through to the
        // avatar dictionary.
        if (uid == gameSession?.GetPlayerId()) {
            nearP = walker.WorldPosition; return true;
        }

        if (avatarById.TryGetValue(uid, out var s)) { nearP = s.Motion.WorldPosition; return true; }
        nearP = default; return false;
    }

    /// <summary>
    /// Returns the largest DelayMs; an empty list yields int.MinValue.
    /// </summary>
    private static int GetMaxLayer(List<AtlasFrame> ev) {
        int mx = int.MinValue;
        foreach (var e in ev) if (e.DelayMs > mx) mx = e.DelayMs;
        return mx;
    }

    private static void GetViewBounds(Viewport viewport, Matrix matrix, out float vx, out float vy, out float vR, out float vB) {
        // View bounds in map-pixel space, PADDED so markers whose artwork starts just off-screen
        // still get drawn.
        Matrix inv = Matrix.Invert(matrix);
        // Treating these two points as the top-left and bottom-right corners holds when the matrix
        // only translates and scales positively.
        Vector2 a = Vector2.Transform(Vector2.Zero, inv);
        Vector2 b = Vector2.Transform(new Vector2(viewport.Width, viewport.Height), inv);
        const float pad = 384f;
        vx = a.X - pad;
        vy = a.Y - pad;
        vR = b.X + pad;
        vB = b.Y + pad;
    }

    private void DrawSpriteAt(AtlasFrame q, Vector2 v, Color tn) {
        // Both overloads draw the same result; scale exactly 1 takes the shorter call.
        if (q.Scale == 1f) spriteBatch.Draw(q.Texture, v, new Rectangle?(q.SourceRectangle), tn);
        else spriteBatch.Draw(q.Texture, v, new Rectangle?(q.SourceRectangle), tn, 0f, Vector2.Zero, q.Scale, SpriteEffects.None, 0f);
    }

    private void DrawSpriteInRect(AtlasFrame q, Rectangle r, Color tn) { spriteBatch.Draw(q.Texture, r, new Rectangle?(q.SourceRectangle), tn); }
    /// <summary>
    /// Forwards to DrawHudOverlay and discards whether the player was drawn.
    /// </summary>
    private void ApplyTransform(Matrix matrix) { this.DrawHudOverlay(matrix); }

    /// <summary>
    /// Swaps the top and bottom keypad rows and keeps the middle row: 1→7, 3→9, 7→1, and 5→5.
    /// Values outside 1..9 return unchanged.
    /// </summary>
    private static int RotateKeypadDigit(int ac) {
        if (ac < 1 || ac > 9) return ac;
        int i = ac - 1;
        int[] map = { 6, 7, 8, 3, 4, 5, 0, 1, 2 };
        return map[i] + 1;
    }

    /// <summary>
    /// Part ids are looked up for dir8, then dirbase, then 2. A true result means parts were drawn,
    /// and tileH then holds their height; otherwise tileH keeps its default of 76. The alpha
    /// argument is stored in pal.Z2 and multiplies both the draw scale and the measured height.
    /// </summary>
    private bool DrawGlyphRun(TextureCache brTex, Vector2 v, int dir8, int dirbase, Matrix matrix, out float tileH, int frame = -1, float alpha = 1f, bool light = true) {
        var pal = new FloatPentaState(); pal.Z2 = alpha;
        tileH = 76f;
        if (spriteAnimations == null) return false;
        uint groupCode = (uint)(brTex.Appearance?.StateKey() ?? 0);
        bool hasSkins = brTex.Appearance?.IsActive() ?? true;
        var parts = spriteAnimations.GetPartIds(groupCode, dir8, hasSkins) ?? spriteAnimations.GetPartIds(groupCode, dirbase, hasSkins) ?? spriteAnimations.GetPartIds(groupCode, 2, hasSkins);
        if (parts == null) return false;
        // A frame of 0 or more counts forward from that frame and holds the last part. For
        // example, frameIndex 10, frame 7 and 5 parts give index 3, and frameIndex 20 clamps to 4.
        // A frame of −1 loops with a modulo instead.
        uint qq = frame >= 0 ? parts[Math.Clamp(frameIndex - frame, 0, parts.Length - 1)] : parts[frameIndex % parts.Length];
        var draws = brTex.GetFrames(groupCode, qq, light, dir8);
        if (draws == null || draws.Count == 0) return false;
        pal.X4 = v.X - 16f;
        pal.Y4 = v.Y - 16f;
        pal.W2 = v.X;
        pal.V2 = pal.Y4 + 32f;
        bool hasGlowPart = false;
        // When no part is mirrored, the caller's open batch is used as is; otherwise the batch
        // must be rebuilt per blend group.
        foreach (var dq in draws) if (dq.IsMirrored) { hasGlowPart = true; break; }
        if (!hasGlowPart) {
            float brR = float.MaxValue, brB = float.MinValue;
            foreach (var dq in draws) {
                if (dq.OriginY < brR) brR = dq.OriginY;
                if (dq.OriginY + dq.ScaledHeight > brB) brB = dq.OriginY + dq.ScaledHeight;
                spriteBatch.Draw(dq.Texture, TransformPoint((float)dq.OriginX, (float)dq.OriginY, ref pal), new Rectangle?(dq.SourceRectangle), Color.White * dq.Opacity, 0f, Vector2.Zero, pal.Z2 * dq.Scale, SpriteEffects.None, 0f);
            }
            if (brB > brR) tileH = (brB - brR) * pal.Z2;
            return true;
        }
        // Glowing parts are drawn with the overlay blend; the rest with alpha blend.
        spriteBatch.End();
        bool open = false, openLight = false;
        float maxR = float.MaxValue, maxB = float.MinValue;
        foreach (var dq in draws) {
            bool li = dq.IsMirrored;
            // In this path, only non-mirrored parts contribute to the measured height.
            if (!li) { if (dq.OriginY < maxR) maxR = dq.OriginY; if (dq.OriginY + dq.ScaledHeight > maxB) maxB = dq.OriginY + dq.ScaledHeight; }
            if (!open || li != openLight) {
                if (open) spriteBatch.End();
                spriteBatch.Begin(SpriteSortMode.Deferred, li ? overlayBlend : BlendState.AlphaBlend, li ? SamplerState.LinearClamp : pointSampler, null, scissorState, null, new Matrix?(matrix));
                open = true; openLight = li;
            }
            spriteBatch.Draw(dq.Texture, TransformPoint((float)dq.OriginX, (float)dq.OriginY, ref pal), new Rectangle?(dq.SourceRectangle), Color.White * dq.Opacity, 0f, Vector2.Zero, pal.Z2 * dq.Scale, SpriteEffects.None, 0f);
        }
        if (open) spriteBatch.End();
        spriteBatch.Begin(SpriteSortMode.Deferred, null, pointSampler, null, scissorState, null, new Matrix?(matrix));
        if (maxB > maxR) tileH = (maxB - maxR) * pal.Z2;
        return true;
    }

    /// <summary>
    /// A missing loader reports height 0. Otherwise the shadow is drawn first, then the parts:
    /// frame is the primary direction, Width is the fallback direction, strideIn is the start
    /// frame, and ScaleY is the scale.
    /// </summary>
    private bool TryDrawEntity(AtlasEntryInfo fixture, int frame, Matrix matrix, out float tileH, int strideIn, bool emissive) { if (fixture.Loader == null) { tileH = 0f; return false; } this.PrepareGlyphRun(fixture.Loader, (Vector2)fixture.Motion.WorldPosition, frame, fixture.Width, matrix, fixture.ScaleY, emissive); return this.DrawGlyphRun(fixture.Loader, (Vector2)fixture.Motion.WorldPosition, frame, fixture.Width, matrix, out tileH, strideIn, fixture.ScaleY, emissive); }

    /// <summary>Soft ground shadow at the feet (the scale pivot of DrawGlyphRun), drawn before the parts.</summary>
    private void PrepareGlyphRun(TextureCache brTex, Vector2 v, int dir8, int dirbase, Matrix matrix, float scale, bool light) { var tex = CreateRadialGlowTexture(); spriteBatch.Draw(tex, new Vector2(v.X, v.Y + 16f), null, Color.Black * 0.35f, 0f, new Vector2(tex.Width / 2f, tex.Height / 2f), new Vector2(36f, 14f) * (scale / tex.Width), SpriteEffects.None, 0f); }

    /// <summary>
    /// The player uses hoverFrame while hovering and latched, lastRoundIndex when playerPose is
    /// 132, and looping animation otherwise. A non-zero playerHeightOverride replaces the measured
    /// height.
    /// </summary>
    private bool DrawHudOverlay(Matrix matrix) {
        if (overlayRenderer == null) return false;
        int driverFrame = hoverTimer > 0f && hoverLatched ? hoverFrame : (playerPose == 132 ? lastRoundIndex : -1);
        this.PrepareGlyphRun(overlayRenderer, (Vector2)walker.WorldPosition, playerPose, playerDirection, matrix, 1f, true);
        bool propDrawn = this.DrawGlyphRun(overlayRenderer, (Vector2)walker.WorldPosition, playerPose, playerDirection, matrix, out float propH, driverFrame, 1f, true);
        if (propDrawn) {
            playerScale = playerHeightOverride != 0 ? playerHeightOverride : propH;
            this.DrawEntityLabels(errorCode, walker.WorldPosition, playerScale);
            return true;
        }
        // If the player is not drawn but is attached to an entity with a known height, the player
        // stacks above it. For example, height 60 with 3 stacked gives 60 + 90 = 150.
        float followH = this.GetEntityValue(attachedEntityId);
        if (attachedEntityId != 0 && followH > 0f) {
            playerScale = followH + 30f * Math.Max(1, attachedStackCount);
            return false;
        }
        if (playerHeightOverride != 0) playerScale = playerHeightOverride;
        return false;
    }
    /// <summary>
    /// Draws nothing itself. It keeps avatars inside the world-space bounds and not AI-hidden,
    /// sorts them by distance from the player, creates missing loaders, and requests each one's
    /// current frames. It stops as soon as TextureCache.ShouldTrim() is true, so the nearest
    /// avatars are prepared first.
    /// </summary>
    private void DrawVisibleEntities(float leftU, float topV, float rightU, float bottomV) { var target = new DistanceComparer() { origin = walker.WorldPosition }; if (spriteAnimations == null || TextureCache.ShouldTrim()) return; avatars.Clear(); foreach (var contact in avatarById.Values) { if (this.IsAiHidden(contact)) continue; var q = contact.Motion.WorldPosition; if (q.X < leftU || q.X > rightU || q.Y < topV || q.Y > bottomV) continue; avatars.Add(contact); } avatars.Sort(target.Compare); foreach (var contact in avatars) { if (TextureCache.ShouldTrim()) return; var fp = contact; if (fp.Loader == null) fp.Loader = new TextureCache(base.GraphicsDevice, spriteAnimations) { Appearance = contact.Appearance, Bypass = true }; uint qq = (uint)contact.Appearance.StateKey(); bool hasSkins = contact.Appearance.IsActive(); int frame = GetEntityPose(contact); var frames = spriteAnimations.GetPartIds(qq, frame, hasSkins) ?? spriteAnimations.GetPartIds(qq, contact.Width, hasSkins) ?? spriteAnimations.GetPartIds(qq, 2, hasSkins); if (frames == null || frames.Length == 0) continue; contact.Loader.GetFrames(qq, frames[frameIndex % frames.Length], true, frame); } }
    private int GetEntityPose(AtlasEntryInfo contact) => contact.Width;
    /// <summary>
    /// Emissive parts are drawn only within 640 units of the player (409600 = 640²). If drawing
    /// fails, ScaleX comes from the attached entity (Padding, Margin) or from Frame×ScaleY, and
    /// otherwise keeps its last value. On success, Count selects the label sprite.
    /// </summary>
    private void DrawEntity(AtlasEntryInfo contact, Matrix matrix) { int eventMax = GetEntityPose(contact); if (spriteAnimations != null) { AtlasEntryInfo fp = contact; if (fp.Loader == null) fp.Loader = new TextureCache(base.GraphicsDevice, spriteAnimations) { Appearance = contact.Appearance, Bypass = true }; } int driverFrame = contact.Depth > 0f && (contact.IsAnimated || contact.IsFlipped) ? contact.Columns : -1; bool intoIndoor = Vector2.DistanceSquared((Vector2)contact.Motion.WorldPosition, (Vector2)walker.WorldPosition) < 409600f; if (contact.Loader == null || !this.TryDrawEntity(contact, eventMax, matrix, out float tileH, driverFrame, intoIndoor)) { float auraH = this.GetEntityValue(contact.Padding); if (contact.Padding != 0 && auraH > 0f) contact.ScaleX = auraH + 30f * Math.Max(1, contact.Margin); else if (contact.Frame != 0) contact.ScaleX = contact.Frame * contact.ScaleY; return; } contact.ScaleX = contact.Frame != 0 ? contact.Frame * contact.ScaleY : tileH; this.DrawEntityLabels(contact.Count, contact.Motion.WorldPosition, contact.ScaleX); }
    /// <summary>
    /// Label frames come from the "cef" atlas. Variant 11 is tried first, then the first variant
    /// found, and cellSize picks the frame. The origin works out to (x − 28, y − 20 − oy/2); for
    /// example, oy 76 puts it 58 above y. Mirrored parts are queued in entities instead of being
    /// drawn now.
    /// </summary>
    private void DrawEntityLabels(int entityId, System.Numerics.Vector2 v, float oy) { if (entityId <= 0) return; var dl = activeScene?.GetAtlas("cef"); if (dl == null || !dl.GetIndex().HasSprite((uint)entityId)) return; uint[] sr = dl.GetIndex().GetSpriteIds((uint)entityId, 11) ?? (dl.GetIndex().FindFirstSprite((uint)entityId) is var wq && wq >= 0 ? dl.GetIndex().GetSpriteIds((uint)entityId, wq) : null); if (sr == null || sr.Length == 0) return; var qss = dl.GetFrames((uint)entityId, sr[cellSize % sr.Length]); if (qss == null) return; const float worldX = 16; const float worldY = 16; const float dW = 12, dH = 38; float BlotX = v.X - worldX - dW, BkbY = v.Y - worldY - dH - oy / 2 + 34; foreach (var q in qss) { if (q.IsMirrored) { entities.Add((q, BlotX + q.OriginX, BkbY + q.OriginY)); continue; } this.DrawSpriteAt(q, new Vector2(BlotX + q.OriginX, BkbY + q.OriginY), Color.White * q.Opacity); } }
    /// <summary>
    /// Heights are whatever the last draw stored, so an entity drawn later this frame reports its
    /// previous frame's height. Id 0 and unknown ids give 0.
    /// </summary>
    private float GetEntityValue(int uid) {
        if (uid == 0) return 0f;
        if (gameSession != null && uid == gameSession.GetPlayerId())
            return playerScale;

        if (!avatarById.TryGetValue(uid, out var s)) return 0f;
        return s.ScaleX;
    }

    private void DrawFilledQuad(float x, float y, float width, float height, Color color) {
        // Zero or negative sizes are skipped. The one-pixel texture is stretched to the requested
        // size.
        if (width <= 0f || height <= 0f)
            return;
        spriteBatch.Draw(pixelTexture, new Vector2(x, y), default, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Built once and cached in bgTile. Brightness falls off as (1−d)², with all four channels
    /// equal, so it suits premultiplied blending. For example, d 0.5 gives 0.25, which is 63.
    /// </summary>
    private Texture2D CreateRadialGlowTexture() {
        if (bgTile != null)
            return bgTile;
        var pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++) {
            for (int x = 0; x < 128; x++) {
                float nx = (x - 64 + 0.5f) / 64f;
                float ny = (y - 64 + 0.5f) / 64f;
                float d = MathF.Sqrt(nx * nx + ny * ny);
                float v = d >= 1f ? 0f : (1f - d) * (1f - d);
                byte b = (byte)(v * 255f);
                pixels[y * 128 + x] = new Color(b, b, b, b);
            }
        }
        bgTile = new Texture2D(base.GraphicsDevice, 128, 128);
        bgTile.SetData<Color>(pixels);
        return bgTile;
    }

    /// <summary>
    /// Built once and cached in fgTile. The ring peaks at radius 0.78 and fades linearly to zero
    /// 0.2 either side before squaring; d 0.88 gives 0.5² = 0.25, which is 63.
    /// </summary>
    private Texture2D CreateRingTexture() {
        if (fgTile != null)
            return fgTile;
        var pixels = new Color[128 * 128];
        for (int y = 0; y < 128; y++) {
            for (int x = 0; x < 128; x++) {
                float nx = (x - 64 + 0.5f) / 64f;
                float ny = (y - 64 + 0.5f) / 64f;
                float d = MathF.Sqrt(nx * nx + ny * ny);
                float v = Math.Max(0f, 1f - MathF.Abs(d - 0.78f) / 0.20f);
                v *= v;
                byte b = (byte)(v * 255f);
                pixels[y * 128 + x] = new Color(b, b, b, b);
            }
        }
        fgTile = new Texture2D(base.GraphicsDevice, 128, 128);
        fgTile.SetData<Color>(pixels);
        return fgTile;
    }

    /// <summary>
    /// Built once and cached in shadowTile. The bright V has its apex at the bottom centre (32,
    /// 39), with arms where |x−32| = 39−y, so they reach the edges near y 7. Arm lines are 3.2
    /// pixels wide, and the top 4.8 rows fade in linearly.
    /// </summary>
    private Texture2D CreateBarTexture() {
        if (shadowTile != null)
            return shadowTile;
        var pixels = new Color[64 * 40];
        for (int y = 0; y < 40; y++) {
            for (int x = 0; x < 64; x++) {
                float d = MathF.Abs(MathF.Abs(x - 32f) - (39 - y));
                float v = Math.Max(0f, 1f - d / 3.2f);
                v *= v;
                if (y < 4.7999997f)
                    v *= y / 4.7999997f;
                byte b = (byte)(v * 255f);
                pixels[y * 64 + x] = new Color(b, b, b, b);
            }
        }
        shadowTile = new Texture2D(base.GraphicsDevice, 64, 40);
        shadowTile.SetData<Color>(pixels);
        return shadowTile;
    }

    /// <summary>
    /// Expects an open batch in the same space as the sparkle coordinates. Each sparkle gets a
    /// steady 80-pixel glow and a ring that grows from 44 to 152 pixels over 1.9 s while fading
    /// quadratically. It also gets two V shapes half a cycle apart, each rising 16 pixels every 1.5
    /// s.
    /// </summary>
    private void DrawParticles() {
        if (sparkles.Count == 0)
            return;
        var glowTex = CreateRadialGlowTexture();
        var fairyTex = CreateRingTexture();
        var waterTex = CreateBarTexture();
        var glowOrigin = new Vector2(glowTex.Width / 2f, glowTex.Height / 2f);
        var fairyOrigin = new Vector2(fairyTex.Width / 2f, fairyTex.Height / 2f);
        var waterOrigin = new Vector2(waterTex.Width / 2f, waterTex.Height / 2f);
        float baseS = 80f / glowTex.Width;
        float breatheT = elapsedTime % 1.9f / 1.9f;
        float wispT = elapsedTime % 1.5f / 1.5f;
        foreach (var (x, y, intensity) in sparkles) {
            var p = new Vector2(x, y);
            spriteBatch.Draw(glowTex, p, default, Color.White * (intensity * 0.45f), 0f, glowOrigin, baseS, SpriteEffects.None, 0f);
            float fairyS = 80f * (0.55f + 1.35f * breatheT) / fairyTex.Width;
            float fairyA = intensity * 0.55f * (1f - breatheT) * (1f - breatheT);
            spriteBatch.Draw(fairyTex, p, default, Color.White * fairyA, 0f, fairyOrigin, fairyS, SpriteEffects.None, 0f);
            for (int w = 0; w < 2; w++) {
                // For example, wispT 0.7 gives t 0.7 and 0.2. The second shape sits 5.2 pixels
                // lower, with alpha 1 − 0.05/0.85 ≈ 0.94.
                float t = (wispT + w * 0.5f) % 1f;
                float riseY = y + 2f + 16f * t;
                float wA = t < 0.15f ? t / 0.15f : 1f - (t - 0.15f) / 0.85f;
                spriteBatch.Draw(waterTex, new Vector2(x, riseY), default, Color.White * (intensity * 0.9f * wA), 0f, waterOrigin, 26f / waterTex.Width, SpriteEffects.None, 0f);
            }
        }
    }

    /// <summary>
    /// True only for kind "r" with FrameSet 47 or 169.
    /// </summary>
    private static bool IsActiveStatusEffect(ItemRenderer.RenderedItem mapCellViewAction) {
        bool result = mapCellViewAction.Kind == "r";
        if (result) {
            uint archiveNumber = mapCellViewAction.FrameSet;
            bool flag;
            if (archiveNumber != 47u && archiveNumber != 169u) flag = false; else flag = true;
            result = flag;
        }
        return result;
    }

    /// <summary>
    /// The target is 1 when any matching item has more than one sprite for its variant. A map
    /// change snaps to the target; otherwise the value moves 1/0.6 per second, with elapsed time
    /// capped at 0.1 s. For example, 30 ms moves it by 0.05. The result ranges from 1 down to 0.45.
    /// </summary>
    private float ComputeStatusBlend() {
        bool anyCaveFrame = false;
        foreach (var mapCellViewAction in activeScene.Items()) {
            if (IsActiveStatusEffect(mapCellViewAction)) {
                var frames = mapCellViewAction.Atlas.GetIndex().GetSpriteIds(mapCellViewAction.FrameSet, mapCellViewAction.Variant);
                if ((frames?.Length ?? 0) > 1) { anyCaveFrame = true; break; }
            }
        }
        long envTick = Environment.TickCount64;
        float target = anyCaveFrame ? 1f : 0f;
        if (lastError != currentMapName) {
            lastError = currentMapName;
            caveBlend = target;
        } else {
            float rate = Math.Min(0.1f, (envTick - lastBlendTicks) / 1000f) / 0.6f;
            caveBlend = target > caveBlend ? Math.Min(target, caveBlend + rate) : Math.Max(target, caveBlend - rate);
        }
        lastBlendTicks = envTick;
        return 1f - 0.55f * caveBlend;
    }

    /// <summary>
    /// A value of 1 means no balance tween is running; starting one means setting balanceStart and
    /// lowering this below 1.
    /// </summary>
    private float balanceTween = 1f;
    private int weatherId;
    private void UpdateSelectedSlot() {
        // Ids outside 1..WeatherPresets.Length−1 become 0, and the blend is set directly with no
        // easing.
        activeWeatherId = weatherId > 0 && weatherId < WeatherPresets.Length ? weatherId : 0;
        weatherBlend = activeWeatherId > 0 ? weatherStrength / 100f : 0f;
    }

    private void ApplyPostEffects(float seconds) {
        float binaryLoopValue = GetAnimationTime();

        // Each effect's values are pulled toward neutral by intensity. For example, case 4 at 50%
        // gives dim 1.04 and rimW 0.07.
        float intensity = System.Math.Clamp(intensityPercent, 0, 100) / 100f;
        bool any = true;
        float dim = 1f, gamma = 1f, rimDark = 1f, rimBright = 1f, rimW = 0f;
        float ripR = 0f;
        switch (appliedEffect) {
            case 4: dim = 1.08f; gamma = 1.04f; rimDark = 1.01f; rimBright = 0.97f; rimW = 0.14f; break;
            case 14: rimW = 0.45f; break;
            case 13: rimW = 0.75f; break;
            case 27: rimW = 0.55f; break;
            case 28: rimW = 0.50f; break;
            case 29: rimW = 0.50f; ripR = 6f + flashAmount * 10f; break;
            default: any = false; break;
        }
        dim = 1f + (dim - 1f) * intensity;
        gamma = 1f + (gamma - 1f) * intensity;
        rimDark = 1f + (rimDark - 1f) * intensity;
        rimBright = 1f + (rimBright - 1f) * intensity;
        rimW *= intensity;
        ripR *= intensity;
        if (hazeLevel > 0f) { rimW += hazeLevel; any = true; }

        int restFxId = weatherId > 0 && weatherId < WeatherPresets.Length ? weatherId : 0;
        // A weather change first fades the old preset out at rate 6.3, and switches ids only once
        // the blend is under 0.002, then fades in at 3.7. Using 1−exp keeps this frame-rate
        // independent: at 1/60 s the fade-in step is about 0.06 of the gap.
        if (restFxId != activeWeatherId && weatherBlend > 0.002f) weatherBlend += (0f - weatherBlend) * (1f - MathF.Exp(-seconds * 6.3f));
        else { activeWeatherId = restFxId; float tgt = activeWeatherId > 0 ? weatherStrength / 100f : 0f; weatherBlend += (tgt - weatherBlend) * (1f - MathF.Exp(-seconds * 3.7f)); }
        if (weatherBlend < 0.002f) weatherBlend = 0f;
        if (weatherBlend > 0f && activeWeatherId > 0) {
            var pfx = WeatherPresets[activeWeatherId];
            float w = weatherBlend;
            // Preset fields act as multipliers on top of the effect values, each weighted by the
            // current blend.
            dim *= 1f + (pfx.left - 1f) * w; gamma *= 1f + (pfx.top - 1f) * w; rimDark *= 1f + (pfx.right - 1f) * w; rimBright *= 1f + (pfx.bottom - 1f) * w;
            rimW += pfx.spacing * w; any = true;
        }
        float water = 0f;
        // Hue rotates 25 degrees per unit of animation time, wrapping at 360.
        if (appliedEffect == 27) water = binaryLoopValue * 25f % 360f;
        float ether = 0f;
        if (appliedEffect == 7 || appliedEffect == 29) { if (flashAmount > 0.01f) ether = flashAmount * 1.6f; }
        ether += flashLevel;
        int c8 = activeWeatherId == 13 && weatherBlend > 0.5f ? 6 : 0;
        saturation = dim; tintRed = gamma; tintGreen = rimDark; tintBlue = rimBright;
        // noiseOffset advances 36 per second. Bloom is clamped to 0..1.5 and exposure to 0..2.
        bloomStrength = System.Math.Clamp(rimW, 0f, 1.5f); ripple = ripR; noiseOffset += 0.6f * seconds * 60f;
        hueAngle = water; exposure = System.Math.Clamp(ether, 0f, 2f); posterize = c8;
        effectsActive = any || water > 0f || ether > 0f || c8 > 0;
    }

    // Redirects rendering into sceneTarget when post-effects or the panel blur are active.
    // Returns false when neither is needed or the target can't be set.
    private bool BeginFrameEffects(Viewport viewport, float seconds) {
        // Reset before any early return, so nothing from a previous frame stays pending when this
        // returns false.
        postPending = false;
        blurActive = false;
        petHearts.Clear();
        if (effectsFailed)
            return false;
        // Post-effect values are computed only when screenFxEnabled is set.
        if (screenFxEnabled) {
            ApplyPostEffects(seconds);
            // Without screenFxEnabled, blurActive stays false and only the panel blur can redirect
            // the frame.
            blurActive = effectsActive;
        }
        bool surface = ShouldBlurPanel();
        if (!blurActive && !surface)
            return false;
        // A zero-sized viewport cannot back a render target, so drawing stays on the back buffer.
        if (viewport.Width < 1 || viewport.Height < 1)
            return false;
        try {
            if (blurActive)
                LoadEffect();
            EnsureRenderTargets(viewport.Width, viewport.Height);
            // Everything drawn after this lands in sceneTarget, cleared to NightBackdrop, until
            // the target is reset.
            base.GraphicsDevice.SetRenderTarget(sceneTarget);
            base.GraphicsDevice.Clear(NightBackdrop);
            postPending = true;
            return true;
        }
        catch (Exception ex) {
            // After disabling effects, drawing is restored to the back buffer. A second failure
            // there is ignored so the frame can still draw.
            this.DisableEffects("FxBegin", ex);
            try { base.GraphicsDevice.SetRenderTarget(null); } catch { }
            return false;
        }
    }
}
