/*
 * Draws and manages image notices that float above avatars, a full-screen viewer for one selected
 * notice, the notification-consent dialog and the confirm step of selling items. ShowNotice stores
 * a Notice in Sprites keyed by id, and UpdateNotices counts its Opacity down each frame and
 * removes it when it runs out. DrawNotices decodes textures lazily and records each drawn box in
 * SourceRect, which hover tracking and TryClickNotice later hit-test. A hit opens the viewer
 * through SelectPreview, whose LogoTexture and previewSheet stay owned by the viewer until
 * ClearPreview disposes them. Consent moves from a pending flag to an open dialog through
 * TryOpenSettings, and choices go to Listener through SaveSettings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    [global::System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    /// <summary>
    /// For every Achievements entry with a matching avatar, draws its label centred over the
    /// avatar's body bounds; entries without an avatar are skipped but kept.
    /// </summary>
    private void DrawFloatingLabels(Microsoft.Xna.Framework.Matrix transform, float scale)
    {
        if (this.Achievements.Count == 0)
        {
            return;
        }

        System.Collections.Generic.Dictionary<long, ChatBubble>.Enumerator enumerator = this.Achievements.GetEnumerator();
        while (enumerator.MoveNext())
        {
            System.Collections.Generic.KeyValuePair<long, ChatBubble> entry = enumerator.Current;
            global::b.AssetHost.WorldObject worldObject = this.FindAvatarById(entry.Key);
            if (worldObject == null || this.assetHost.A(worldObject))
            {
                continue;
            }

            Rectangle? topBounds = this.assetHost.b(worldObject, this.animationTick);
            Rectangle bodyBounds = this.assetHost.C(worldObject, this.animationTick);
            // The tile coordinates times 32 give the base pixel position; when ezi is set, the
            // position from b() is used instead, and the difference is kept as an offset so the
            // label follows the drawn avatar.
            float baseX = worldObject.eyx * 32f;
            float baseY = worldObject.eyy * 32f;
            float offsetX = 0f;
            float offsetY = 0f;
            if (worldObject.ezi)
            {
                (float, float) drawPosition = worldObject.b();
                float drawX = drawPosition.Item1;
                float drawY = drawPosition.Item2;
                offsetX = drawX - baseX;
                offsetY = drawY - baseY;
            }

            // MaxWidth only ever goes down, so the label holds the highest top seen and does not
            // bob as frames change height; e.g. tops of -40 then -36 keep it at -40.
            float top = (topBounds.HasValue ? topBounds.Value.Y : bodyBounds.Y) - baseY;
            if (top < entry.Value.MaxWidth)
            {
                entry.Value.MaxWidth = top;
            }

            float centerX = (float)(bodyBounds.X + bodyBounds.Width / 2) + offsetX;
            float labelY = baseY + entry.Value.MaxWidth + offsetY;
            // With labelY 100 and a name-tag height of 20, the bubble's y is 100 - 4 + 51 + 16 -
            // 20 = 143.
            System.Numerics.Vector2 position = new System.Numerics.Vector2(centerX + 16f, labelY - 4f + 51f + 16f - this.NameTagHeight());
            this.DrawSpeechBubble(entry.Value.Label, entry.Value.Scale, entry.Value.Offset, false, position, 0f, transform, scale, false, MainGame.labelColor2);
        }
    }

    /// <summary>
    /// selectedItemId3 is -1 while no notice is open in the viewer.
    /// </summary>
    public bool HasSelection3()
    {
        return this.selectedItemId3 >= 0;
    }

    private void ShowNotice(int id, string image, bool isVisible, string sheet = "", string spec = "")
    {
        // A null or empty image returns early and leaves any existing notice for this id in place.
        if (string.IsNullOrEmpty(image))
        {
            return;
        }

        // Any earlier notice for the id is replaced, and RemoveNotice first disposes its textures.
        // Opacity starts at 30 and UpdateNotices subtracts each frame's elapsed value, so it also
        // serves as the lifetime. Timestamp is the zero point for sheet animation.
        this.RemoveNotice(id);
        this.Sprites[id] = new Notice
        {
            Key = image,
            IsVisible = isVisible,
            Opacity = 30f,
            Name = sheet ?? "",
            Notes = spec ?? "",
            Timestamp = Environment.TickCount64
        };
        // Ids that match neither Listener.a() nor an entry in ObjectsById still get a notice, but
        // nothing is reset for them.
        if (id == this.Listener.a())
        {
            this.currentWidth = 0f;
        }
        else if (this.ObjectsById.TryGetValue(id, out var actor))
        {
            actor.fdo = 0f;
            actor.fdr = 0f;
        }
    }

    /// <summary>
    /// The textures are created lazily by GetNoticeTexture and GetSpriteSheet, so they are disposed
    /// here before the entry is dropped. An unknown id does nothing.
    /// </summary>
    private void RemoveNotice(int id)
    {
        if (this.Sprites.TryGetValue(id, out var notice))
        {
            notice.Texture?.Dispose();
            notice.Sheet?.Texture.Dispose();
            this.Sprites.Remove(id);
        }
    }

    /// <summary>
    /// The viewer is closed too, because it holds its own textures, loaded separately in
    /// SelectPreview.
    /// </summary>
    private void ClearNotices()
    {
        foreach (var (_, notice) in this.Sprites)
        {
            notice.Texture?.Dispose();
            notice.Sheet?.Texture.Dispose();
        }

        this.Sprites.Clear();
        if (this.selectedItemId3 >= 0)
        {
            this.ClearPreview();
        }
    }

    private void UpdateNotices(float elapsed)
    {
        if (this.Sprites.Count == 0)
        {
            return;
        }

        // On mobile there is no pointer to hover, so IsAnimated is left alone and changes only
        // through taps in TryClickNotice.
        bool trackMouse = !this.IsMobilePlatform();
        Point mousePoint = default(Point);
        if (trackMouse)
        {
            MouseState state = Mouse.GetState();
            mousePoint = new Point(state.X, state.Y);
        }

        // Expired ids are collected in a list that is created only when one expires, and removed
        // after the loop so the dictionary is not changed while it is being enumerated.
        global::System.Collections.Generic.List<int> expired = null;
        foreach (var (id, notice) in this.Sprites)
        {
            notice.Opacity -= elapsed;
            if (trackMouse)
            {
                // SourceRect comes from the last draw, so hover is tested against the previous
                // frame's box; before the first draw it is an empty rectangle and never matches.
                notice.IsAnimated = notice.SourceRect.Contains(mousePoint);
            }

            if (notice.Opacity <= 0f)
            {
                (expired ?? (expired = new global::System.Collections.Generic.List<int>())).Add(id);
            }
        }

        if (expired != null)
        {
            global::System.Collections.Generic.List<int>.Enumerator enumerator = expired.GetEnumerator();
            while (enumerator.MoveNext())
            {
                int current = enumerator.Current;
                this.RemoveNotice(current);
            }
        }
    }

    /// <summary>
    /// Decodes base64 image bytes with StbImageSharp, forcing four RGBA channels. On any failure
    /// (bad base64, an undecodable image, a texture error) it disposes whatever was built and
    /// returns null, which callers treat as no image.
    /// </summary>
    private Texture2D LoadImageFromBase64(string base64)
    {
        Texture2D result = null;
        try
        {
            using MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(base64));
            StbImageSharp.ImageResult imageResult = StbImageSharp.ImageResult.FromStream(memoryStream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            byte[] data = imageResult.Data;
            // Multiplies colour by alpha to match the premultiplied alpha blending that
            // SpriteBatch uses by default; e.g. (200, 100, 50, 128) becomes (100, 50, 25, 128).
            // Fully opaque pixels would be unchanged, so they are skipped.
            for (int i = 0; i < data.Length; i += 4)
            {
                byte alpha = data[i + 3];
                if (alpha != byte.MaxValue)
                {
                    data[i] = (byte)((int)data[i] * (int)alpha / 255);
                    data[i + 1] = (byte)((int)data[i + 1] * (int)alpha / 255);
                    data[i + 2] = (byte)((int)data[i + 2] * (int)alpha / 255);
                }
            }

            result = new Texture2D(this.GraphicsDevice, imageResult.Width, imageResult.Height);
            result.SetData(data);
            return result;
        }
        catch
        {
            result?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// The spec is comma-separated integers: frame width, frame height, columns, then one duration
    /// per frame. For "32,32,2,100,10,150" there are 3 frames and (3 + 2 - 1) / 2 = 2 rows, so the
    /// image must be at least 64x64. The durations become 100, 20, 150 because of the 20 minimum,
    /// and the period is 270.
    /// </summary>
    private SpriteSheet BuildSpriteSheet(string imageBase64, string spec)
    {
        if (string.IsNullOrEmpty(imageBase64) || string.IsNullOrEmpty(spec))
        {
            return null;
        }

        string[] parts = spec.Split(',');
        // At least five parts means at least two frame durations.
        if (parts.Length < 5)
        {
            return null;
        }

        int[] values = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // One unparsable part rejects the whole spec.
            if (!int.TryParse(parts[i], out values[i]))
            {
                return null;
            }
        }

        int frameWidth = values[0];
        int frameHeight = values[1];
        int columns = values[2];
        int frameCount = values.Length - 3;
        if (frameWidth <= 0 || frameHeight <= 0 || columns <= 0)
        {
            return null;
        }

        Texture2D texture = this.LoadImageFromBase64(imageBase64);
        if (texture == null)
        {
            return null;
        }

        int rows = (frameCount + columns - 1) / columns;
        // If the image is too small for the declared grid, the texture is disposed here. Otherwise
        // the returned SpriteSheet owns it, and RemoveNotice, ClearNotices or the viewer dispose
        // it later.
        if (texture.Width < frameWidth * columns || texture.Height < frameHeight * rows)
        {
            texture.Dispose();
            return null;
        }

        int[] frameTicks = new int[frameCount];
        int period = 0;
        for (int j = 0; j < frameCount; j++)
        {
            frameTicks[j] = Math.Max(20, values[j + 3]);
            period += frameTicks[j];
        }

        SpriteSheet result = new SpriteSheet();
        result.Texture = texture;
        result.FrameWidth = frameWidth;
        result.FrameHeight = frameHeight;
        result.Columns = columns;
        result.FrameTicks = frameTicks;
        result.Period = period;
        return result;
    }

    /// 처음 한 번만 시트로 풀어 캐시해요.
    private SpriteSheet GetSpriteSheet(Notice notice)
    {
        // IsFlipped marks that a build was already tried, so a spec that fails (null sheet) is not
        // rebuilt every frame. An empty Name means no sheet, and the caller falls back to the
        // plain texture. The sheet image comes from Name and its spec from Notes, which ShowNotice
        // filled from its sheet and spec arguments.
        if (notice.Sheet != null || notice.IsFlipped || notice.Name.Length == 0)
        {
            return notice.Sheet;
        }

        notice.IsFlipped = true;
        notice.Sheet = this.BuildSpriteSheet(notice.Name, notice.Notes);
        return notice.Sheet;
    }

    private Texture2D GetNoticeTexture(Notice notice)
    {
        // The cached texture is reused while Path still equals Key. After a failed decode Path is
        // null, so the decode is tried again on the next call.
        if (notice.Texture != null && notice.Path == notice.Key)
        {
            return notice.Texture;
        }

        notice.Texture?.Dispose();
        notice.Texture = this.LoadImageFromBase64(notice.Key);
        notice.Path = ((notice.Texture != null) ? notice.Key : null);
        return notice.Texture;
    }

    private void DrawNotices(Matrix transform, float scale)
    {
        if (this.Sprites.Count == 0)
        {
            return;
        }

        System.Collections.Generic.Dictionary<int, Notice>.Enumerator enumerator = this.Sprites.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var (id, notice) = enumerator.Current;
            global::System.Numerics.Vector2 position;
            float height;
            // A notice whose id matches Listener.a() is anchored with brj.E() and playerHeight;
            // any other id needs an entry in ObjectsById. Without one it is not drawn this frame
            // but keeps ageing in UpdateNotices.
            if (id == this.Listener.a())
            {
                position = this.brj.E();
                height = this.playerHeight;
            }
            else
            {
                if (!this.ObjectsById.TryGetValue(id, out var actor))
                {
                    continue;
                }

                position = actor.fdl.E();
                height = actor.fdt;
            }

            // An animated sheet takes priority over the still image. Its frame is chosen from the
            // milliseconds since ShowNotice set Timestamp.
            SpriteSheet sheet = this.GetSpriteSheet(notice);
            if (sheet != null)
            {
                this.DrawNoticeBubble(notice, sheet.Texture, sheet.GetFrameRect(Environment.TickCount64 - notice.Timestamp), position, height, transform, scale);
                continue;
            }

            Texture2D texture = this.GetNoticeTexture(notice);
            if (texture != null)
            {
                this.DrawNoticeBubble(notice, texture, texture.Bounds, position, height, transform, scale);
            }
        }
    }

    /// <summary>
    /// Draws one notice above its anchor in screen space and stores the drawn box in SourceRect for
    /// hover and click tests.
    /// </summary>
    private void DrawNoticeBubble(Notice notice, Texture2D texture, Rectangle source, global::System.Numerics.Vector2 anchor, float height, Matrix transform, float scale)
    {
        float x = anchor.X - 16f;
        float y = anchor.Y - 16f;
        // The world anchor is raised by 121 plus half the actor's height, then moved into screen
        // space by the camera transform, so sizes below are multiplied by scale by hand.
        Vector2 screen = Vector2.Transform(new Vector2(x, y - 121f - height / 2f), transform);
        // Opacity above 1 draws fully opaque, so only the last unit of lifetime fades linearly to
        // 0.
        float fade = ((notice.Opacity < 1f) ? MathF.Max(0f, notice.Opacity) : 1f);
        if (this.isCompactLayout)
        {
            // The image fits a 34x34 box with its aspect ratio kept. For a 68x34 source, fit is
            // 0.5, so the image is 34x17; at scale 2 it becomes 68x34 with 5 padding on each side,
            // a 78x44 box.
            float fit = MathF.Min(34f / (float)source.Width, 34f / (float)source.Height);
            float imageWidth = (float)source.Width * fit * scale;
            float imageHeight = (float)source.Height * fit * scale;
            float padding = 2.5f * scale;
            float boxWidth = imageWidth + padding * 2f;
            float boxHeight = imageHeight + padding * 2f;
            float left = screen.X - boxWidth / 2f;
            // The box bottom sits 70 * scale below the screen point.
            float top = screen.Y - boxHeight + 70f * scale;
            // The shadow frame is offset by one scale unit down and right, behind the light fill.
            this.DrawPanelFrame(left + scale, top + scale, boxWidth, boxHeight, 3f * scale, new Color((byte)0, (byte)0, (byte)0, (byte)(90f * fade)));
            this.spriteBatch.Draw(this.pixelTexture, new Rectangle((int)left, (int)top, (int)boxWidth, (int)boxHeight), new Color(248, 248, 248) * fade);
            this.spriteBatch.Draw(texture, new Rectangle((int)(left + padding), (int)(top + padding), (int)imageWidth, (int)imageHeight), source, Color.White * fade);
            notice.SourceRect = new Rectangle((int)left, (int)top, (int)boxWidth, (int)boxHeight);
            return;
        }

        float largeFit = MathF.Min(128f / (float)source.Width, 128f / (float)source.Height);
        float largeWidth = (float)source.Width * largeFit * scale;
        float largeHeight = (float)source.Height * largeFit * scale;
        float largePadding = 4f * scale;
        float largeBoxWidth = largeWidth + largePadding * 2f;
        float largeBoxHeight = largeHeight + largePadding * 2f;
        float largeLeft = screen.X - largeBoxWidth / 2f;
        float largeTop = screen.Y - largeBoxHeight + 70f * scale;
        // The large layout has no light fill. A hovered or tapped notice shows at 0.9 strength and
        // others at 0.55, on top of the fade.
        float emphasis = (notice.IsAnimated ? 0.9f : 0.55f);
        byte shadowAlpha = (byte)(200f * emphasis * fade);
        float imageAlpha = emphasis * fade;
        this.DrawPanelFrame(largeLeft, largeTop, largeBoxWidth, largeBoxHeight, 8f * scale, new Color((byte)0, (byte)0, (byte)0, shadowAlpha));
        this.spriteBatch.Draw(texture, new Rectangle((int)(largeLeft + largePadding), (int)(largeTop + largePadding), (int)largeWidth, (int)largeHeight), source, Color.White * imageAlpha);
        notice.SourceRect = new Rectangle((int)largeLeft, (int)largeTop, (int)largeBoxWidth, (int)largeBoxHeight);
    }

    /// <summary>
    /// Returns whether the point hit any notice box. If boxes overlap, the first one in dictionary
    /// enumeration order wins.
    /// </summary>
    private bool TryClickNotice(Vector2 point)
    {
        if (this.Sprites.Count == 0)
        {
            return false;
        }

        int id = -1;
        Notice hit = null;
        foreach (KeyValuePair<int, Notice> entry in this.Sprites)
        {
            if (entry.Value.SourceRect.Contains((int)point.X, (int)point.Y))
            {
                id = entry.Key;
                hit = entry.Value;
                break;
            }
        }

        if (hit == null)
        {
            return false;
        }

        // In compact layout one tap opens the viewer. Otherwise the first tap only brightens the
        // notice and a second tap opens it. On desktop, hover already sets IsAnimated, so a click
        // on a hovered notice opens it directly.
        if (this.isCompactLayout)
        {
            this.SelectPreview(id, hit);
        }
        else if (!hit.IsAnimated)
        {
            hit.IsAnimated = true;
        }
        else
        {
            this.SelectPreview(id, hit);
        }

        return true;
    }

    /// <summary>
    /// The viewer decodes its own copy of the image and sheet, so later removing the notice does
    /// not touch them. The previous viewer textures are disposed before being replaced, and zoom
    /// and pan return to their defaults.
    /// </summary>
    private void SelectPreview(int id, Notice notice)
    {
        this.LogoTexture?.Dispose();
        this.selectedItemId3 = id;
        this.previewZoom = 1f;
        this.previewPan = Vector2.Zero;
        this.LogoTexture = this.LoadImageFromBase64(notice.Key);
        this.previewPath = notice.Key;
        this.previewLooping = notice.IsVisible;
        this.previewReplaced = false;
        this.previewSheet?.Texture.Dispose();
        this.previewSheet = this.BuildSpriteSheet(notice.Name, notice.Notes);
        // Copying the notice's start time keeps the viewer's animation in the same phase as the
        // bubble.
        this.previewStartedAt = notice.Timestamp;
        // previewLooping keeps the notice's isVisible flag. Only such notices reach Listener.B,
        // and only when bS() is true.
        if (notice.IsVisible && this.bS())
        {
            this.Listener.B(id);
        }
    }

    private void SetPreviewImage(int id, string image)
    {
        // Only the first replacement for the image still on screen is accepted. A late result for
        // another id, or a second one, is ignored.
        if (this.selectedItemId3 != id || this.previewReplaced || string.IsNullOrEmpty(image))
        {
            return;
        }

        Texture2D texture = this.LoadImageFromBase64(image);
        // If decoding fails the current image stays. On success previewPath is updated too, so
        // save and share use the new image.
        if (texture != null)
        {
            this.LogoTexture?.Dispose();
            this.LogoTexture = texture;
            this.previewPath = image;
            this.previewReplaced = true;
        }
    }

    /// <summary>
    /// Setting selectedItemId3 to -1 is what closes the viewer; DrawPreview and HandlePreviewTap
    /// check it first.
    /// </summary>
    private void ClearPreview()
    {
        this.LogoTexture?.Dispose();
        this.LogoTexture = null;
        this.previewSheet?.Texture.Dispose();
        this.previewSheet = null;
        this.selectedItemId3 = -1;
        this.previewPath = null;
        this.previewReplaced = false;
    }

    /// <summary>
    /// Fits the frame (or the whole texture when there is no sheet) inside the viewport minus a
    /// 32-pixel margin, applies zoom, and centres it plus pan. For an 800x600 viewport and a 100x50
    /// frame, fit is min(736/100, 536/50) = 7.36, giving a 736x368 rectangle at (32, 116).
    /// </summary>
    private Rectangle GetPreviewBounds(Viewport viewport, Texture2D texture)
    {
        int sourceWidth = this.previewSheet?.FrameWidth ?? texture.Width;
        int sourceHeight = this.previewSheet?.FrameHeight ?? texture.Height;
        float margin = 32f;
        float availableWidth = (float)viewport.Width - margin * 2f;
        float availableHeight = (float)viewport.Height - margin * 2f;
        float fit = MathF.Min(availableWidth / (float)sourceWidth, availableHeight / (float)sourceHeight) * this.previewZoom;
        int width = (int)((float)sourceWidth * fit);
        int height = (int)((float)sourceHeight * fit);
        int centerX = viewport.Width / 2 + (int)this.previewPan.X;
        int centerY = viewport.Height / 2 + (int)this.previewPan.Y;
        return new Rectangle(centerX - width / 2, centerY - height / 2, width, height);
    }

    private void GetPreviewButtonBounds(Viewport viewport, out Rectangle saveBounds, out Rectangle shareBounds, out Rectangle closeBounds, out bool canShare)
    {
        // canShare needs NextScene, so the share button only appears together with the save
        // button. Buttons are laid out left to right as save, share, close, one to three in all.
        canShare = NextScene?.A() ?? false;
        bool hasService = NextScene != null;
        int count = 1 + (hasService ? 1 : 0) + (canShare ? 1 : 0);
        int gap = this.ToPixels(26f);
        // Button size is capped at 60 units and shrinks when the row would not fit. E.g. three
        // buttons with a 26 gap in a 300-pixel viewport give min(60, (300 - 104) / 3) = 60, a
        // total of 232, starting at x = 34.
        int size = Math.Min(this.ToPixels(60f), (viewport.Width - gap * (count + 1)) / count);
        int totalWidth = size * count + gap * (count - 1);
        int x = (viewport.Width - totalWidth) / 2;
        int y = viewport.Height - size - this.ToPixels(22f) - (int)global::b.Layout2.a;
        // Buttons that are not shown keep Rectangle.Empty, which DrawPreview and HandlePreviewTap
        // test with IsEmpty.
        saveBounds = shareBounds = Rectangle.Empty;
        if (hasService)
        {
            saveBounds = new Rectangle(x, y, size, size);
            x += size + gap;
        }

        if (canShare)
        {
            shareBounds = new Rectangle(x, y, size, size);
            x += size + gap;
        }

        closeBounds = new Rectangle(x, y, size, size);
    }

    /// <summary>
    /// Opens and ends its own SpriteBatch, so it must be called while no other Begin is active on
    /// this batch; SpriteBatch throws on a nested Begin.
    /// </summary>
    private void DrawPreview()
    {
        if (this.selectedItemId3 < 0 || this.spriteBatch == null)
        {
            return;
        }

        Viewport viewport = this.GraphicsDevice.Viewport;
        this.spriteBatch.Begin(SpriteSortMode.Deferred);
        // A black quad at alpha 210 dims the whole scene behind the image.
        this.spriteBatch.Draw(this.pixelTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), new Color((byte)0, (byte)0, (byte)0, (byte)210));
        Texture2D texture = this.LogoTexture;
        SpriteSheet sheet = this.previewSheet;
        if (sheet != null)
        {
            this.spriteBatch.Draw(sheet.Texture, this.GetPreviewBounds(viewport, sheet.Texture), sheet.GetFrameRect(Environment.TickCount64 - this.previewStartedAt), Color.White);
        }
        else if (texture != null)
        {
            this.spriteBatch.Draw(texture, this.GetPreviewBounds(viewport, texture), Color.White);
        }

        this.GetPreviewButtonBounds(viewport, out var saveBounds, out var shareBounds, out var closeBounds, out var canShare);
        // Without NextScene no buttons are drawn, only a centred hint 44 pixels above the bottom
        // saying that a tap closes the viewer.
        if (NextScene != null)
        {
            if (!saveBounds.IsEmpty)
            {
                this.DrawActionIcon(saveBounds, 's');
            }

            if (canShare)
            {
                this.DrawActionIcon(shareBounds, 'u');
            }

            this.DrawActionIcon(closeBounds, 'x');
        }
        else if (this.fontSystem != null)
        {
            SpriteFontBase font = this.fontSystem.GetFont(20f);
            string text = this.dop("화면을 탭하면 닫혀요");
            Vector2 size = font.MeasureString(text);
            font.DrawText(this.spriteBatch, text, new Vector2(((float)viewport.Width - size.X) / 2f, (float)viewport.Height - 44f), new Color((byte)255, (byte)255, (byte)255, (byte)210));
        }

        this.spriteBatch.End();
    }

    /// <summary>
    /// Draws a square button and a glyph built from line segments on a 60-unit design grid. For 's'
    /// this is a down arrow onto a base line, for 'u' an up arrow out of an open tray, and for any
    /// other char an X. Save and share buttons are always filled; close gets a fill only when
    /// hovered.
    /// </summary>
    private void DrawActionIcon(Rectangle area, char icon)
    {
        ActionIconState state = default(ActionIconState);
        state.Area = area;
        bool hovered = global::b.UiRenderer.A(state.Area, this.pointerPosition);
        Color? fill;
        if (icon != 'x')
        {
            fill = (icon == 'u') ? MainGame.levelViolet : MainGame.accentColor2;
        }
        else if (!hovered)
        {
            fill = null;
        }
        else
        {
            fill = new Color(186, 198, 214);
        }

        this.DrawSquareButton(state.Area.X, state.Area.Y, state.Area.Width, fill);
        Color stroke = new Color(238, 242, 250);
        // state.Time is set to the button width before the first line, and the same state is
        // passed by ref to every OrbitX and OrbitY call.
        state.Time = (float)state.Area.Width;
        // Line thickness scales with width: 3.2 at width 60 and 1.6 at width 30, never below 1.6.
        float thickness = MathF.Max(1.6f, state.Time / 60f * 3.2f);
        switch (icon)
        {
            case 's':
                DrawLine(new Vector2(OrbitX(30f, ref state), OrbitY(17f, ref state)), new Vector2(OrbitX(30f, ref state), OrbitY(36f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(22f, ref state), OrbitY(29f, ref state)), new Vector2(OrbitX(30f, ref state), OrbitY(37f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(38f, ref state), OrbitY(29f, ref state)), new Vector2(OrbitX(30f, ref state), OrbitY(37f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(19f, ref state), OrbitY(43f, ref state)), new Vector2(OrbitX(41f, ref state), OrbitY(43f, ref state)), thickness, stroke);
                break;
            case 'u':
                DrawLine(new Vector2(OrbitX(30f, ref state), OrbitY(38f, ref state)), new Vector2(OrbitX(30f, ref state), OrbitY(18f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(22f, ref state), OrbitY(26f, ref state)), new Vector2(OrbitX(30f, ref state), OrbitY(18f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(38f, ref state), OrbitY(26f, ref state)), new Vector2(OrbitX(30f, ref state), OrbitY(18f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(19f, ref state), OrbitY(34f, ref state)), new Vector2(OrbitX(19f, ref state), OrbitY(43f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(19f, ref state), OrbitY(43f, ref state)), new Vector2(OrbitX(41f, ref state), OrbitY(43f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(41f, ref state), OrbitY(43f, ref state)), new Vector2(OrbitX(41f, ref state), OrbitY(34f, ref state)), thickness, stroke);
                break;
            default:
                DrawLine(new Vector2(OrbitX(22f, ref state), OrbitY(22f, ref state)), new Vector2(OrbitX(38f, ref state), OrbitY(38f, ref state)), thickness, stroke);
                DrawLine(new Vector2(OrbitX(38f, ref state), OrbitY(22f, ref state)), new Vector2(OrbitX(22f, ref state), OrbitY(38f, ref state)), thickness, stroke);
                break;
        }
    }

    private void ZoomPreview(float factor)
    {
        // Zoom stays between 1 and 5; e.g. 4.5 times 1.25 becomes 5. Back at 1 the pan is reset,
        // so the image is centred again.
        float zoom = MathHelper.Clamp(this.previewZoom * factor, 1f, 5f);
        this.previewZoom = zoom;
        if (zoom <= 1.001f)
        {
            this.previewPan = Vector2.Zero;
        }
    }

    // 확대했을 때 끊임없이 움직여도 화면 밖으로는 못 나가요
    private void PanPreview(Vector2 delta)
    {
        // With no zoom the image already fits, so panning is ignored.
        if (this.previewZoom <= 1.001f)
        {
            return;
        }

        Viewport viewport = this.GraphicsDevice.Viewport;
        Texture2D texture = this.LogoTexture;
        if (texture == null)
        {
            return;
        }

        this.previewPan += delta;
        // Bounds are recomputed after the move, and the limit is half the overflow past the
        // viewport plus 40. E.g. an image 1600 wide in an 800-wide viewport can pan 440 either
        // way; when it does not overflow, only 40 is left.
        Rectangle bounds = this.GetPreviewBounds(viewport, texture);
        float limitX = Math.Max(0f, (float)(bounds.Width - viewport.Width) / 2f + 40f);
        float limitY = Math.Max(0f, (float)(bounds.Height - viewport.Height) / 2f + 40f);
        this.previewPan.X = MathHelper.Clamp(this.previewPan.X, 0f - limitX, limitX);
        this.previewPan.Y = MathHelper.Clamp(this.previewPan.Y, 0f - limitY, limitY);
    }

    /// <summary>
    /// Every tap while the viewer is open is consumed (returns true). It closes the viewer unless
    /// it hit save or share, which leave the viewer open.
    /// </summary>
    private bool HandlePreviewTap(Vector2 point)
    {
        if (this.selectedItemId3 < 0)
        {
            return false;
        }

        Viewport viewport = this.GraphicsDevice.Viewport;
        if (NextScene != null)
        {
            this.GetPreviewButtonBounds(viewport, out var saveBounds, out var shareBounds, out var closeBounds, out var canShare);
            if (!saveBounds.IsEmpty && global::b.UiRenderer.A(saveBounds, point))
            {
                this.RunShareFlow();
                return true;
            }

            if (canShare && global::b.UiRenderer.A(shareBounds, point))
            {
                this.SharePreview();
                return true;
            }

            if (global::b.UiRenderer.A(closeBounds, point))
            {
                this.ClearPreview();
                return true;
            }

            // 화면 아무 곳을 터치하면 원래대로
            this.ClearPreview();
            return true;
        }

        this.ClearPreview();
        return true;
    }

    /// <summary>
    /// previewPath holds the base64 image text, not a file path, so it is decoded back to raw image
    /// bytes.
    /// </summary>
    private byte[] GetPreviewBytes()
    {
        if (!string.IsNullOrEmpty(this.previewPath))
        {
            return Convert.FromBase64String(this.previewPath);
        }

        return null;
    }

    private void SharePreview()
    {
        // Sharing needs NextScene.A() to be true, matching the share button's visibility in
        // GetPreviewButtonBounds.
        if (NextScene?.A() != true)
        {
            return;
        }

        byte[] bytes = this.GetPreviewBytes();
        if (bytes == null)
        {
            return;
        }

        try
        {
            NextScene.a(bytes);
        }
        catch
        {
            this.ShowNotice(this.dop("공유하지 못했어요"), null);
        }
    }

    public bool IsSettingsOpen()
    {
        return this.isSettingsOpen;
    }

    /// <summary>
    /// The consent flags are always stored, but the dialog is queued only on mobile and only when
    /// asked for. Its check boxes start off whatever the stored consent, and the hint text is
    /// cleared.
    /// </summary>
    private void SetSettingsState(bool showDialog, bool adNotify, bool nightConsent)
    {
        this.adNotifyOn = adNotify;
        this.nightConsentGranted = nightConsent;
        if (!showDialog || !this.IsMobilePlatform())
        {
            return;
        }

        this.isSettingsPending = true;
        this.adsOptIn = false;
        this.nightOptIn = false;
        this.ComposingText = "";
    }

    private void TryOpenSettings()
    {
        if (!this.isSettingsPending || this.isSettingsOpen)
        {
            return;
        }

        // A queued dialog waits while input is not forwarded, or while a confirm, busy state,
        // login, captcha or other dialog is up. Once they are all gone it opens on the next call,
        // and pending becomes false so it opens only once.
        if (!this.forwardInput || this.confirmOpen || this.isBusy || this.NeedsLogin)
        {
            return;
        }

        if (this.isCaptchaActive || this.activeDialog2 != null)
        {
            return;
        }

        this.isSettingsPending = false;
        this.isSettingsOpen = true;
    }

    private void SetConsent(bool adNotify, bool nightConsent)
    {
        this.adNotifyOn = adNotify;
        this.nightConsentGranted = nightConsent;
    }

    /// <summary>
    /// Turning ads off also sends night as off, since night needs ads. The local flags are not
    /// changed here, only the request to Listener.
    /// </summary>
    private void ToggleAdsConsent()
    {
        bool enabled = !this.adNotifyOn;
        this.SaveSettings(enabled, enabled && this.nightConsentGranted, "settings");
    }

    private void RequestNightConsent()
    {
        // Night consent cannot be turned on while ads are off; a message is shown in activeDialog2
        // instead.
        if (!this.adNotifyOn)
        {
            this.activeDialog2 = this.dop("광고·이벤트 알림을 먼저 켜주세요.");
        }
        else
        {
            this.SaveSettings(true, !this.nightConsentGranted, "settings");
        }
    }

    private void SaveSettings(bool adNotify, bool nightConsent, string source)
    {
        // With no Listener the choice is dropped silently.
        this.Listener?.A(adNotify, nightConsent, source);
    }

    /// <summary>
    /// Draws the consent dialog and applies its clicks in the same call. Toggles change only
    /// adsOptIn and nightOptIn, and nothing is saved until one of the two bottom buttons is
    /// pressed.
    /// </summary>
    private void DrawConsentDialog(Viewport viewport)
    {
        this.ui.A(viewport);
        int width = Math.Min(this.ui.A(360f), viewport.Width - this.ui.A(24f));
        int height = this.ui.A(324f);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        this.ui.f(panel);
        this.ui.A(this.dop("알림 수신 동의"), new Rectangle(panel.X, panel.Y + this.ui.A(16f), width, this.ui.A(26f)), 18f);
        int left = panel.X + this.ui.A(18f);
        int innerWidth = width - this.ui.A(36f);
        int y = panel.Y + this.ui.A(52f);
        this.ui.a(this.dop("이벤트·혜택 소식을 알림으로 보내드려요.\n쪽지 도착 같은 서비스 알림은 이 동의와 상관없이 그대로 받아요."), new Rectangle(left, y, innerWidth, this.ui.A(64f)), 13.5f, new Color(196, 208, 222));
        y += this.ui.A(68f);
        int rowHeight = this.ui.A(46f);
        if (this.ui.A(new Rectangle(left, y, innerWidth, rowHeight), this.dop("광고·이벤트 알림 받기 (선택)"), this.adsOptIn, 16f))
        {
            this.adsOptIn = !this.adsOptIn;
            // Turning ads off also clears night, so night is never on without ads.
            if (!this.adsOptIn)
            {
                this.nightOptIn = false;
            }

            this.ComposingText = "";
        }

        y += rowHeight + this.ui.A(6f);
        if (this.ui.A(new Rectangle(left, y, innerWidth, rowHeight), this.dop("야간(21시~익일 8시)에도 받기 (선택)"), this.nightOptIn, 16f))
        {
            // Tapping night while ads are off leaves it off and shows a warning for 3 seconds,
            // until hintExpiresAt.
            if (!this.adsOptIn)
            {
                this.ComposingText = this.dop("광고·이벤트 알림을 먼저 켜주세요.");
                this.hintExpiresAt = this.elapsedSeconds + 3f;
            }
            else
            {
                this.nightOptIn = !this.nightOptIn;
            }
        }

        y += rowHeight + this.ui.A(4f);
        // Once the warning expires or is cleared, the default line shows again, in a muted colour
        // instead of orange.
        string text = ((this.ComposingText.Length > 0 && this.elapsedSeconds < this.hintExpiresAt) ? this.ComposingText : this.dop("설정에서 언제든 바꿀 수 있어요."));
        this.ui.a(text, new Rectangle(left, y, innerWidth, this.ui.A(34f)), 12.5f, (this.ComposingText.Length > 0 && this.elapsedSeconds < this.hintExpiresAt) ? new Color(255, 208, 140) : new Color(170, 184, 200));
        int buttonHeight = this.ui.A(42f);
        int buttonWidth = (width - this.ui.A(52f)) / 2;
        int buttonY = panel.Bottom - buttonHeight - this.ui.A(14f);
        // "Later" closes the dialog and saves both options as off. "OK" saves the chosen options.
        // Both send the source "modal".
        if (this.ui.b(new Rectangle(panel.X + this.ui.A(16f), buttonY, buttonWidth, buttonHeight), this.dop("나중에"), 15f))
        {
            this.isSettingsOpen = false;
            this.SaveSettings(false, false, "modal");
        }

        if (this.ui.b(new Rectangle(panel.X + width - this.ui.A(16f) - buttonWidth, buttonY, buttonWidth, buttonHeight), this.dop("확인"), 15f))
        {
            this.isSettingsOpen = false;
            this.SaveSettings(this.adsOptIn, this.nightOptIn, "modal");
        }
    }

    /// <summary>
    /// Enters sell mode with an empty selection and resets the double-confirm flag used by
    /// ConfirmSell.
    /// </summary>
    private void BeginSelling()
    {
        this.isSelling = true;
        this.selectedItemIds.Clear();
        this.lastSoldId = -1L;
        this.hasEquippedSellItems = false;
    }

    private void EndSelling()
    {
        this.lastSoldId = -1L;
        this.hasEquippedSellItems = false;
        // The selected ids go to Listener only when there are any; the list itself is cleared
        // later by ReportSold or the next BeginSelling.
        if (this.selectedItemIds.Count <= 0)
        {
            return;
        }

        this.Listener?.A((IReadOnlyList<long>)this.selectedItemIds);
    }

    /// <summary>
    /// Collects the names of selected items whose eya array is non-empty; ids that FindItem3 does
    /// not find are skipped.
    /// </summary>
    private List<string> GetSelectedItemNames()
    {
        List<string> names = new List<string>();
        global::System.Collections.Generic.List<long>.Enumerator enumerator = this.selectedItemIds.GetEnumerator();
        while (enumerator.MoveNext())
        {
            long current = enumerator.Current;
            global::b.Item item = this.FindItem3(current);
            if (item != null)
            {
                string[] tags = item.eya;
                if (tags != null && tags.Length > 0)
                {
                    names.Add(item.exn);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Selling takes two steps when the selection has such items. The first call shows a warning
    /// listing their names, sets the flag and returns false; the next call returns true. With none
    /// it returns true at once. BeginSelling, EndSelling and ReportSold reset the flag.
    /// </summary>
    private bool ConfirmSell()
    {
        if (this.hasEquippedSellItems)
        {
            return true;
        }

        List<string> names = this.GetSelectedItemNames();
        if (names.Count == 0)
        {
            return true;
        }

        this.hasEquippedSellItems = true;
        this.ShowNotice(this.A("기능복({0})이 들어 있어요! 팔면 기능도 함께 사라져요. 정말 팔려면 [팔기]를 한 번 더 눌러 주세요.", new object[] { string.Join(", ", names) }), null);
        return false;
    }

    /// <summary>
    /// Clears the selection and confirm state, then reports the amount with the current culture's
    /// digit grouping from the N0 format.
    /// </summary>
    private void ReportSold(long amount)
    {
        this.selectedItemIds.Clear();
        this.lastSoldId = -1L;
        this.hasEquippedSellItems = false;
        this.ShowNotice(this.A("고물상에게 팔아 {0:N0} BN을 받았어요!", new object[] { amount }), null);
    }
}
