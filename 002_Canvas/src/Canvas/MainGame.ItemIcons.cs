/*
 * Draws what the pointer carries during a drag, the icons inside slots, a range highlight around
 * the walker and rising amount texts, and it tracks the crafting job state. DrawMarker previews
 * either the dragged inventory item or the map target as translucent sprite frames snapped to the
 * tile grid and tinted by CanPlaceAt. If no frames can be shown, it draws an icon or a rounded
 * swatch at the pointer instead. DrawItemIcon uses a similar fallback chain for slots: a texture,
 * then atlas frames fitted to their bounding box, then a tinted rounded rectangle. BeginRecording,
 * EndRecording, FlushPendingIds and HandleJobMessage share pendingIds, cookingMode, progress and
 * chanceLabel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
    private void DrawMarker(Viewport viewport, Matrix transform)
    {
        // No marker for the Left panel, or for a press that is not dragging and has moved less
        // than 4 pixels from dragStart, so a plain click shows nothing.
        if (panelKind == Alignment.Left || (!isDraggingItem && Vector2.Distance(pointerPosition, dragStart) < 4f))
        {
            return;
        }

        if (panelKind == Alignment.Right && IsWornOutfit(awaySlot))
        {
            return;
        }

        Color fill;
        string? label;
        string spriteKey;
        uint frameIndex;
        (byte R, byte G, byte B)? tint;
        bool mirrored = false;
        if (panelKind == Alignment.Right && awaySlot != null)
        {
            Item item = awaySlot;
            uint? color = item.Tint;
            // Tint is packed as 0xRRGGBB: a shift by 16 gives red, a shift by 8 gives green and
            // the low byte gives blue, e.g. 0x3366CC gives (0x33, 0x66, 0xCC).
            tint = color.HasValue ? ((byte)(color.Value >> 16), (byte)(color.Value >> 8), (byte)color.Value) : null;
            fill = tint.HasValue ? new Color(tint.Value.R, tint.Value.G, tint.Value.B) : new Color(120, 140, 180);
            label = item.Name;
            spriteKey = item.FileName;
            frameIndex = (uint)item.Number;
            // HasCharge is passed on to GetFrames and GetTexture as their mirrored flag.
            mirrored = item.HasCharge;
        }
        else if (panelKind == Alignment.Center && mapTarget != null)
        {
            ItemRenderer.RenderedItem target = mapTarget;
            tint = target.Tint;
            fill = tint.HasValue ? new Color(tint.Value.R, tint.Value.G, tint.Value.B) : new Color(120, 140, 180);
            label = target.Tooltip;
            // Map targets get their frames from GetFramesFor, so the sprite key is left empty
            // here.
            spriteKey = "";
            frameIndex = 0u;
        }
        else
        {
            return;
        }

        // In LowerB mode, a pointer inside exclusionRect skips the world preview and falls through
        // to the pointer-centred icon.
        if (currentMode != InputState.LowerB || !UiRenderer.Contains(exclusionRect, pointerPosition))
        {
            Vector2 world = uiScaler.ScreenToWorld(pointerPosition, viewport, GetCameraMatrix());
            // Tiles are 32 world units; world (70, 40) gives tile (2, 1). The cast truncates
            // toward zero, so -31 also maps to tile 0.
            int tileX = (int)(world.X / 32f);
            int tileY = (int)(world.Y / 32f);
            List<AtlasFrame>? frames;
            if (panelKind == Alignment.Center && mapTarget != null)
            {
                frames = activeScene.GetFramesFor(mapTarget, cellSize);
            }
            else
            {
                // An empty key gives null frames, which leads to the fallback drawing below.
                frames = ((spriteKey.Length <= 0) ? null : activeScene.GetFrames(spriteKey, frameIndex, tint, cellSize, mirrored, -1, 0));
            }

            if (frames != null && frames.Count > 0)
            {
                float scale = uiScaler.GetCombinedScale(viewport);
                int offsetY = ItemRenderer.GetOffsetFor(tileX, spriteKey);
                // Translucent white means the tile accepts the item; translucent red means
                // CanPlaceAt refused it.
                Color color = (CanPlaceAt(tileX, tileY) ? (Color.White * 0.6f) : (new Color(255, 80, 70) * 0.55f));
                foreach (AtlasFrame frame in frames)
                {
                    // Each frame origin is added to the tile's top-left in world space and then
                    // transformed. Only the size is multiplied by the combined scale.
                    Vector2 position = Vector2.Transform(new Vector2(tileX * 32 + frame.OriginX, tileY * 32 + offsetY + frame.OriginY), transform);
                    spriteBatch.Draw(frame.Texture, new Rectangle((int)position.X, (int)position.Y, (int)(frame.ScaledWidth * scale), (int)(frame.ScaledHeight * scale)), frame.SourceRectangle, color);
                }

                if (panelKind == Alignment.Center)
                {
                    ItemRenderer.RenderedItem? target = mapTarget;
                    if (target != null && !string.IsNullOrEmpty(label))
                    {
                        float labelX = tileX * 32;
                        float labelY;
                        // A nonzero Layer places the label by the kind's label offset, raised by
                        // the layer. Otherwise the label sits at the topmost frame.
                        if (target.Layer != 0)
                        {
                            labelY = tileY * 32 + offsetY + ItemRenderer.GetLabelOffset(target.Kind) - target.Layer;
                        }
                        else
                        {
                            // Frames is known to be non-empty here, so top is always replaced by a
                            // real OriginY.
                            int top = int.MaxValue;
                            foreach (AtlasFrame frame in frames)
                            {
                                if (frame.OriginY < top)
                                {
                                    top = frame.OriginY;
                                }
                            }

                            labelY = tileY * 32 + offsetY + top;
                        }

                        DrawOverheadText(label, labelX, labelY, transform, scale);
                    }
                }

                // Returning here keeps the pointer fallback from also being drawn.
                return;
            }
        }

        int size = ui.Sc(40f);
        // Only a right-panel item can have a texture here, so a map target without frames gets the
        // swatch.
        Texture2D? texture2D = ((panelKind == Alignment.Right && awaySlot != null) ? camera?.GetTexture(awaySlot.FileName, awaySlot.IconIndex, awaySlot.HasCharge) : null);
        if (texture2D != null)
        {
            // Fits the texture inside the square while keeping its aspect ratio; a 64x32 texture
            // in 40 gives scale 0.625, so 40x20.
            float iconScale = Math.Min(size / (float)texture2D.Width, size / (float)texture2D.Height);
            int width = (int)((float)texture2D.Width * iconScale);
            int height = (int)((float)texture2D.Height * iconScale);
            Color iconColor = tint.HasValue ? new Color(tint.Value.R, tint.Value.G, tint.Value.B) : Color.White;
            spriteBatch.Draw(texture2D, new Rectangle((int)pointerPosition.X - width / 2, (int)pointerPosition.Y - height / 2, width, height), iconColor * 0.9f);
            return;
        }

        Rectangle frameRect = new Rectangle((int)pointerPosition.X - size / 2, (int)pointerPosition.Y - size / 2, size, size);
        // A steel outer frame, then the fill colour inset by 3 scaled pixels on each side.
        ui.RoundRect(frameRect, UiRenderer.Steel(200), ui.Sc(6f));
        ui.RoundRect(new Rectangle(frameRect.X + ui.Sc(3f), frameRect.Y + ui.Sc(3f), frameRect.Width - ui.Sc(6f), frameRect.Height - ui.Sc(6f)), fill, ui.Sc(4f));
    }

    private void DrawSlot(Rectangle bounds, Item item)
    {
        this.DrawItemIcon(bounds, item);
        if (item.Locked)
        {
            // The badge is drawn after the icon so it lies on top.
            this.DrawBadge(bounds);
        }
    }

    private void DrawItemIcon(Rectangle bounds, Item item)
    {
        uint? color = item.Tint;
        (byte R, byte G, byte B)? tint = color.HasValue ? ((byte)(color.Value >> 16), (byte)(color.Value >> 8), (byte)color.Value) : null;
        Texture2D? texture2D = camera?.GetTexture(item.FileName, item.IconIndex, item.HasCharge);
        if (texture2D != null)
        {
            float inset = ui.Sc(4f);
            float available = bounds.Width - inset * 2f;
            Point size = camera.GetSize(texture2D);
            // Both axes are fitted against bounds.Width minus the inset on both sides.
            float scale = Math.Min(available / size.X, available / size.Y);
            // Capped at 3x, so a 16x16 icon with 56 available becomes 48x48, not 56x56.
            if (scale > 3f)
            {
                scale = 3f;
            }

            int width = (int)(size.X * scale);
            int height = (int)(size.Y * scale);
            Color value = tint.HasValue ? new Color(tint.Value.R, tint.Value.G, tint.Value.B) : Color.White;
            spriteBatch.Draw(texture2D, new Rectangle(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height), value);
            return;
        }

        // A null activeScene or an empty file name gives no frames.
        List<AtlasFrame>? list = ((item.FileName.Length > 0) ? activeScene?.GetFrames(item.FileName, (uint)item.Number, tint, cellSize, item.HasCharge, -1, 0) : null);
        if (list != null && list.Count > 0)
        {
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            // Builds the union bounding box of all frames from their origins and scaled sizes.
            foreach (AtlasFrame frame in list)
            {
                if (frame.OriginX < minX)
                {
                    minX = frame.OriginX;
                }

                if (frame.OriginY < minY)
                {
                    minY = frame.OriginY;
                }

                if (frame.OriginX + frame.ScaledWidth > maxX)
                {
                    maxX = frame.OriginX + frame.ScaledWidth;
                }

                if (frame.OriginY + frame.ScaledHeight > maxY)
                {
                    maxY = frame.OriginY + frame.ScaledHeight;
                }
            }

            int spanX = maxX - minX;
            int spanY = maxY - minY;
            // A zero-width or zero-height box falls through to the swatch.
            if (spanX > 0 && spanY > 0)
            {
                float inset = ui.Sc(4f);
                float available = bounds.Width - inset * 2f;
                float scale = Math.Min(available / (float)spanX, available / (float)spanY);
                if (scale > 3f)
                {
                    scale = 3f;
                }

                // Centres the box, then shifts it by -minX*scale so that the frame origins land
                // inside it. With minX -8, spanX 32, scale 1.5 and bounds at 0 with width 56, left
                // is 4+12=16, and the frame at -8 starts at 4.
                float left = (float)bounds.X + ((float)bounds.Width - (float)spanX * scale) / 2f - (float)minX * scale;
                float top = (float)bounds.Y + ((float)bounds.Height - (float)spanY * scale) / 2f - (float)minY * scale;
                foreach (AtlasFrame frame in list)
                {
                    spriteBatch.Draw(frame.Texture, new Rectangle((int)(left + (float)frame.OriginX * scale), (int)(top + (float)frame.OriginY * scale), (int)((float)frame.ScaledWidth * scale), (int)((float)frame.ScaledHeight * scale)), frame.SourceRectangle, Color.White);
                }

                return;
            }
        }

        uint? tintColor = item.Tint;
        // Same 0xRRGGBB unpacking as above, with gray-blue when there is no tint.
        Color fill = ((tintColor == null) ? new Color(120, 140, 180) : new Color((int)(byte)(tintColor.GetValueOrDefault() >> 16), (int)(byte)(tintColor.GetValueOrDefault() >> 8), (int)(byte)tintColor.GetValueOrDefault()));
        int margin = ui.Sc(3f);
        ui.RoundRect(new Rectangle(bounds.X + margin, bounds.Y + margin, bounds.Width - margin * 2, bounds.Height - margin * 2), fill, ui.Sc(4f));
    }

    private static void AddMerchantNames()
    {
        // Registers seven fixed names through AddName.
        AddName("\uc8fc\uc2a4\ub9ac");
        AddName("\uc790\ube0c\ub9ac");
        AddName("\uce90\ub9ac");
        AddName("\uc758\uc7a5\uc774");
        AddName("\uc2dd\uc7a5\uc774");
        AddName("\uc8fc\uc7a5\uc774");
        AddName("\uac70\ub798\uc0ac");
    }

    private void FlushPendingIds()
    {
        // Resets progress and the chance label first. The pending ids are submitted only if there
        // are any and a session exists, and they are not cleared here.
        progress = -1d;
        chanceLabel = "";
        if (pendingIds.Count > 0)
        {
            gameSession?.SubmitMaterials(pendingIds, cookingMode);
        }
    }

    private void BeginRecording()
    {
        cookingMode = true;
        craftingOpen = true;
        pendingIds.Clear();
        progress = -1d;
        chanceLabel = "";
        // Recording starts from an empty pendingIds list and switches input to UpperE.
        currentMode = InputState.UpperE;
    }

    private void EndRecording()
    {
        // Ignored while a minigame is active. The mode returns to UpperA only if it is still
        // UpperE, so any other mode set in between is kept.
        if (cookingMode && activeMinigame == 0)
        {
            cookingMode = false;
            craftingOpen = false;
            pendingIds.Clear();
            if (currentMode == InputState.UpperE)
            {
                currentMode = InputState.UpperA;
            }
        }
    }

    private void HandleJobMessage(JsonElement message)
    {
        // A missing or null state becomes empty, and the default case ignores it.
        string state = (message.TryGetProperty("state", out JsonElement stateElement) ? (stateElement.GetString() ?? "") : "");
        switch (state)
        {
            case "start":
                // Missing fields fall back to currentJobId, the pending count, or 0. GetInt32
                // throws if a field is present but is not an integer that fits.
                int job = ((message.TryGetProperty("job", out JsonElement jobElement)) ? jobElement.GetInt32() : currentJobId);
                int mats = ((message.TryGetProperty("mats", out JsonElement matsElement)) ? matsElement.GetInt32() : pendingIds.Count);
                int sp = ((message.TryGetProperty("sp", out JsonElement spElement)) ? spElement.GetInt32() : 0);
                int ta = ((message.TryGetProperty("ta", out JsonElement taElement)) ? taElement.GetInt32() : 0);
                int tl = ((message.TryGetProperty("tl", out JsonElement tlElement)) ? tlElement.GetInt32() : 0);
                this.StartMinigame(job, mats, sp, ta, tl);
                return;
            case "done":
            case "fail":
            case "cancel":
                break;
            default:
                return;
        }

        if (state == "fail")
        {
            // Only "fail" also dispatches a Critical command; all three end states then clear the
            // ids and cancel the minigame.
            this.DispatchCommand(Severity.Critical);
        }

        pendingIds.Clear();
        CancelMinigame();
        // Error code 1002 and the codes 1007 to 1009 are cleared; any other code is kept.
        if (errorCode == 1002 || (errorCode >= 1007 && errorCode <= 1009))
        {
            errorCode = 0;
        }
    }

    private void DrawSelectionHighlight(Viewport viewport, Matrix transform)
    {
        // Drawn only for job id 2 while ready and open.
        if (currentJobId != 2 || !isReady || !isOpen)
        {
            return;
        }

        bool active;
        // With input mode 1 it is always shown; otherwise it needs the right mouse button held on
        // a non-mobile platform.
        if (inputMode != 1)
        {
            active = !IsMobilePlatform() && Mouse.GetState().RightButton == ButtonState.Pressed;
        }
        else
        {
            active = true;
        }

        if (!active)
        {
            return;
        }

        // Uses the stamina of the first job with strength 4: 1 gives radius 2 and 2 gives radius
        // 3, anything else gives 4. With no such job, stamina counts as 1, so the radius is 2.
        int radius = (jobs.FirstOrDefault(job => job.strength == 4)?.stamina ?? 1) switch
        {
            1 => 2,
            2 => 3,
            _ => 4,
        };
        int tileX = walker.TileX;
        int tileY = walker.TileY;
        // The area reaches radius*2 tiles sideways and radius tiles vertically; radius 2 at tile
        // (10,5) covers tiles 6–14 by 3–7.
        Vector2 vector = Vector2.Transform(new Vector2((tileX - radius * 2) * 32, (tileY - radius) * 32), transform);
        Vector2 vector2 = Vector2.Transform(new Vector2((tileX + radius * 2 + 1) * 32, (tileY + radius + 1) * 32), transform);
        Rectangle position = new Rectangle((int)vector.X, (int)vector.Y, (int)(vector2.X - vector.X), (int)(vector2.Y - vector.Y));
        ui.Fill(position, new Color(28, 90, 36, 78));
        ui.DrawOutline(position, new Color(60, 170, 70, 140), Math.Max(1, ui.Sc(1f)));
    }

    private void DrawFloatingTexts(Matrix transform)
    {
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int index = floatingTexts.Count - 1; index >= 0; index--)
        {
            var (vector, amount, startTime, flag) = floatingTexts[index];
            float age = elapsedTime - startTime;
            if (age > 1.4f)
            {
                floatingTexts.RemoveAt(index);
                continue;
            }

            // Full opacity for one second, then a linear fade to zero at 1.4 s; an age of 1.2
            // gives 0.5.
            float alpha = ((age < 1f) ? 1f : (1f - (age - 1f) / 0.4f));
            float lift = (flag ? 18f : 0f);
            // Starts 60 units above the point, or 78 when flagged, and rises 26 units per second.
            Vector2 vector2 = Vector2.Transform(new Vector2(vector.X + 8f, vector.Y - 60f - lift - age * 26f), transform);
            // Off-screen entries are not drawn but stay until they expire.
            if (ActiveViewport().Bounds.Contains((int)vector2.X, (int)vector2.Y))
            {
                Color color = (flag ? new Color(255, 180, 70) : new Color(255, 232, 120)) * alpha;
                string text = (flag ? $"+{amount:#,##0}Bn" : $"+{amount}");
                // A dark copy one pixel down-right is drawn first as a shadow.
                ui.DrawText(text, new Vector2(vector2.X + 1f, vector2.Y + 1f), 14f, new Color(0, 0, 0, (int)(150f * alpha)));
                ui.DrawText(text, new Vector2(vector2.X, vector2.Y), 14f, color);
            }
        }
    }

    private static void AddSkillLevelNames()
    {
        // Registers four fixed names through AddName.
        AddName("\ucd08\ubcf4");
        AddName("\ud3c9\ubc94");
        AddName("\ucd5c\uace0");
        AddName("\ub9c8\uc2a4\ud130");
    }

    private List<int> BuildUnlockedList()
    {
        List<int> list = new List<int>();
        bool flag = HasBlockingEffect();
        foreach (int item in jobOrder)
        {
            ItemMatcher match = new ItemMatcher();
            match.JobId = item;
            // Ids follow jobOrder without duplicates. Id 9 depends only on HasBlockingEffect; any
            // other id needs some job entry that satisfies Matches.
            if (!list.Contains(match.JobId) && ((match.JobId == 9) ? flag : jobs.Any(match.Matches)))
            {
                list.Add(match.JobId);
            }
        }

        // Any job strengths not yet listed are then appended, so jobOrder positions come first.
        foreach (JobEntry job in jobs)
        {
            if (!list.Contains(job.strength))
            {
                list.Add(job.strength);
            }
        }

        // Id 9 is appended last if the effect is present and it is still missing.
        if (flag && !list.Contains(9))
        {
            list.Add(9);
        }

        return list;
    }
}
