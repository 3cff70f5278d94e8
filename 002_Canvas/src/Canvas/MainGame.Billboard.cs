/*
 * Draws the billboard bidding panel and the full-screen ad viewer, dispatches chat slash commands,
 * paces frames and vsync on desktop, and loads or creates a persistent device id. Each frame, the
 * bid panel reads shared board state (boardStateLoaded, topBid, minBid, draftBid, photoPath,
 * bidSubmitting). When the player clicks a valid bid, it hands the draft to gameSession.PlaceBid.
 * FindLargestDarkRegion rasterizes a scene object's texture batches into a mask and returns the
 * largest near-black rectangle. ThrottleFrame combines window state, process priority,
 * SuspendVsync and WaitForFrame into one sleep per frame. The device id comes from an environment
 * override, then the secure store, then a file, and file contents are moved into the store when
 * possible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Highest current bid in BN, where zero or less means no bids yet. When isTopBidMine is true
    /// it is added to Balance to get the player's spendable amount.
    /// </summary>
    private long topBid;
    /// <summary>
    /// Immediate-mode drawing and input: layout is rebuilt on every call, and a handled click
    /// clears clickPending so later widgets in the same frame do not react to it. The panel
    /// rectangle is stored in billboardPanelRect.
    /// </summary>
    private void DrawBillboardPanel(Viewport viewport)
    {
        if (!HasBillboardText()) { return; }
        // Width aims for 360 scaled units but never exceeds the viewport minus a 16-unit margin.
        // Height works the same way with 560 and 24.
        var panelWidth = Math.Min(ui.A(360f), viewport.Width - ui.A(16f));
        var panelHeight = Math.Min(ui.A(560f), viewport.Height - ui.A(24f));
        var offset = GetPanelOffset("billboard", panelWidth, panelHeight, viewport, 12);
        // Centres the panel in the viewport and then shifts it by the saved drag offset for the
        // "billboard" panel.
        var panel = new Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
        billboardPanelRect = panel;
        ui.DrawDefaultPanel(panel);
        var titleBar = new Rectangle(panel.X, panel.Y, panelWidth, ui.A(40f));
        TryDragPanel("billboard", 99, titleBar);
        ui.DrawTextCentered(Localize("전광판 광고"), new Rectangle(panel.X, panel.Y + ui.A(10f), panelWidth, ui.A(26f)), 18f, UiRenderer.TextLight);
        // left and contentWidth are computed outside the loaded branch because the bottom Close
        // and Bid buttons use them in every state.
        int left = panel.X + ui.A(16f), contentWidth = panelWidth - ui.A(32f);
        var mutedColor = new Color(170, 182, 198);
        int y = panel.Y + ui.A(44f);
        if (!boardStateLoaded)
        {
            ui.DrawTextCentered(IsOnline() ? Localize("불러오는 중…") : Localize("연결 중…"), new Rectangle(left, y + ui.A(30f), contentWidth, ui.A(20f)), 13f, mutedColor);
        }
        else
        {
            ui.DrawText(currentAdName.Length > 0 ? LocalizeFormat("지금 광고: {0} (~{1})", currentAdName, FormatUnixTime(adUntilUnix)) : Localize("지금 광고 없음"), new Vector2(left, y), 12.5f, Color.White);
            y += ui.A(20f);
            // Clamped at zero, so an auction past its end shows zero time left instead of a
            // negative count.
            long remaining = Math.Max(0, auctionEndUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Picks the format by size. For example, 90061 seconds is at least 86400, giving 1
            // day, 90061 % 86400 / 3600 = 1 hour, and 90061 % 3600 / 60 = 1 minute.
            string remainingText = remaining >= 86400 ? LocalizeFormat("{0}일 {1}시간 {2}분", remaining / 86400, remaining % 86400 / 3600, remaining % 3600 / 60) : remaining >= 3600 ? LocalizeFormat("{0}시간 {1}분", remaining / 3600, remaining % 3600 / 60) : LocalizeFormat("{0}분 {1}초", remaining / 60, remaining % 60);
            var deadlineBox = new Rectangle(left, y, contentWidth, ui.A(44f));
            ui.RoundRect(deadlineBox, new Color(24, 44, 66), ui.A(8f));
            // A non-positive auctionEndUnix means there is no deadline, so the box explains that a
            // bid goes live at once for 24 hours instead of showing a countdown.
            if (auctionEndUnix <= 0)
            {
                ui.DrawTextCentered(Localize("지금 입찰하면 바로 떠요"), new Rectangle(deadlineBox.X, deadlineBox.Y + ui.A(3f), deadlineBox.Width, ui.A(20f)), 14f, Color.White);
                ui.DrawTextCentered(Localize("누른 순간부터 24시간 동안"), new Rectangle(deadlineBox.X, deadlineBox.Y + ui.A(22f), deadlineBox.Width, ui.A(18f)), 12.5f, new Color(120, 205, 255));
            }
            else
            {
                ui.DrawTextCentered(LocalizeFormat("입찰 마감 {0}", FormatUnixTime(auctionEndUnix)), new Rectangle(deadlineBox.X, deadlineBox.Y + ui.A(3f), deadlineBox.Width, ui.A(20f)), 14f, Color.White);
                // The remaining time turns red when less than an hour is left.
                ui.DrawTextCentered(LocalizeFormat("남은 시간 {0}", remainingText), new Rectangle(deadlineBox.X, deadlineBox.Y + ui.A(22f), deadlineBox.Width, ui.A(18f)), 12.5f, remaining < 3600 ? new Color(255, 150, 140) : new Color(120, 205, 255));
            }
            y = deadlineBox.Bottom + ui.A(4f);
            if (bidGoesLiveNow)
            {
                ui.DrawText(Localize("비어 있는 전광판 — 입찰하면 바로 떠서 24시간 걸려요"), new Vector2(left, y), 11f, new Color(120, 205, 255));
            }
            else
            {
                ui.DrawText(Localize("지금 광고가 내려가면 최고가가 이어서 24시간 떠요"), new Vector2(left, y), 11f, mutedColor);
            }
            y += ui.A(18f);
            // Three cases: no bids yet, the player's own top bid, or someone else's top bid with
            // that bidder's name. Amounts use thousands separators.
            string topBidText = topBid <= 0 ? Localize("아직 입찰 없음") : isTopBidMine ? LocalizeFormat("최고가 {0:#,0} BN (나)", topBid) : LocalizeFormat("최고가 {0:#,0} BN ({1})", topBid, topBidderName);
            ui.DrawText(topBidText, new Vector2(left, y), 13f, isTopBidMine ? new Color(120, 205, 255) : new Color(255, 214, 90));
            y += ui.A(26f);
            int photoWidth = contentWidth;
            // Keeps a 132:73 aspect ratio. For example, a content width of 328 gives 328 * 73 /
            // 132 = 181 in integer division.
            int photoHeight = photoWidth * 73 / 132;
            var photoBox = new Rectangle(left, y, photoWidth, photoHeight);
            bool photoHovered = UiRenderer.Contains(photoBox, pointerPosition);
            ui.RoundRect(photoBox, photoHovered ? new Color(40, 52, 70) : new Color(20, 26, 36), ui.A(8f));
            // An attached photo is drawn inset by 4 units. Without one, a round icon with a plus
            // sign invites the player to attach a picture.
            if (backdrop != null)
            {
                spriteBatch.Draw(backdrop, new Rectangle(photoBox.X + ui.A(4f), photoBox.Y + ui.A(4f), photoBox.Width - ui.A(8f), photoBox.Height - ui.A(8f)), Color.White);
            }
            else
            {
                int iconSize = ui.A(44f);
                var iconRect = new Rectangle(photoBox.Center.X - iconSize / 2, photoBox.Center.Y - iconSize / 2 - ui.A(8f), iconSize, iconSize);
                ui.RoundRect(iconRect, photoHovered ? new Color(100, 195, 255) : new Color(64, 176, 255), iconSize / 2);
                // Arm length is 26% of the icon size and thickness is 12%, at least 2 pixels. A
                // 44-pixel icon gives arms of 11 and a thickness of 5.
                int armLength = iconSize * 26 / 100, armThickness = Math.Max(2, iconSize * 12 / 100);
                ui.Fill(new Rectangle(iconRect.Center.X - armLength, iconRect.Center.Y - armThickness / 2, armLength * 2, armThickness), Color.White);
                ui.Fill(new Rectangle(iconRect.Center.X - armThickness / 2, iconRect.Center.Y - armLength, armThickness, armLength * 2), Color.White);
                ui.DrawTextCentered(photoLoading ? Localize("불러오는 중…") : Localize("사진 첨부"), new Rectangle(photoBox.X, iconRect.Bottom + ui.A(4f), photoBox.Width, ui.A(18f)), 12f, mutedColor);
            }
            // The click position and the current pointer must both be inside the photo box, no
            // drag may be in progress, and no bid may be in flight.
            if (clickPending && !ui.IsDragging && photoHovered && UiRenderer.Contains(photoBox, clickPosition) && !bidSubmitting)
            {
                clickPending = false;
                EndBoardSession();
                AttachBackdropPhoto();
            }
            y = photoBox.Bottom + ui.A(10f);
            var linkBox = new Rectangle(left, y, contentWidth, ui.A(32f));
            bool linkHovered = UiRenderer.Contains(linkBox, pointerPosition);
            ui.RoundRect(linkBox, isPanelOpen ? UiRenderer.Cyan(110) : linkHovered ? UiRenderer.Cyan(72) : UiRenderer.Steel(70), ui.A(7f));
            ui.RoundRect(new Rectangle(linkBox.X + ui.A(1f), linkBox.Y + ui.A(1f), linkBox.Width - ui.A(2f), linkBox.Height - ui.A(2f)), new Color(12, 16, 26, 235), ui.A(6f));
            float textX = linkBox.X + ui.A(10f), textY = linkBox.Y + ui.A(7f);
            // mainPanel holds the optional link text. It is trimmed and sent along with the bid.
            DrawTextField(mainPanel, isPanelOpen, textX, textY, 13f, Localize("링크 (선택) https://…"), new Color(140, 150, 164), linkBox);
            // Clicking the field opens a board session if none is open, consumes the click, and
            // puts the caret at the pointer's x position.
            if (clickPending && linkHovered)
            {
                if (!isPanelOpen) { BeginBoardSession(); }
                clickPending = false;
                SetCaretFromPoint(mainPanel, textX, pointerPosition.X, 13f);
            }
            y = linkBox.Bottom + ui.A(12f);
            // The step is a tenth of minBid rounded up to the next 100,000, with a minimum of
            // 100,000. For minBid 2,345,000: 234,500 + 99,999 = 334,499, divided by 100,000 gives
            // 3, so the step is 300,000.
            long step = Math.Max(100000L, (minBid / 10L + 99999L) / 100000L * 100000L);
            int stepButtonWidth = ui.A(40f), stepButtonHeight = ui.A(36f);
            var minusButton = new Rectangle(left, y, stepButtonWidth, stepButtonHeight);
            var plusButton = new Rectangle(left + contentWidth - stepButtonWidth, y, stepButtonWidth, stepButtonHeight);
            // Minus never goes below minBid. Plus has no upper limit, and an unaffordable draft is
            // shown in red on the next line.
            if (ui.TextButton(minusButton, "−", 18f)) { draftBid = Math.Max(minBid, draftBid - step); }
            if (ui.TextButton(plusButton, "+", 18f)) { draftBid += step; }
            // The amount turns red when Balance plus the player's own top bid is below the draft.
            ui.DrawTextCentered(LocalizeFormat("{0:#,0} BN", draftBid), new Rectangle(minusButton.Right, y, plusButton.X - minusButton.Right, stepButtonHeight), 16f, Balance + (isTopBidMine ? topBid : 0) < draftBid ? new Color(255, 150, 140) : Color.White);
            y += stepButtonHeight + ui.A(2f);
            ui.DrawTextCentered(LocalizeFormat("최소 {0:#,0} BN · 보유 {1:#,0} BN", minBid, Balance), new Rectangle(left, y, contentWidth, ui.A(18f)), 11f, mutedColor);
        }
        // The two bottom buttons split contentWidth around a 10-unit gap and sit 12 units above
        // the panel's bottom edge.
        int buttonHeight = ui.A(38f), buttonWidth = (contentWidth - ui.A(10f)) / 2, buttonY = panel.Bottom - buttonHeight - ui.A(12f);
        // Returns right after closing so nothing else of the panel is drawn or handled this frame.
        if (ui.TextButton(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f)) { CloseBoard(); return; }
        var bidButton = new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight);
        // If the player already holds the top bid (isTopBidMine), that amount counts toward what they can
        // spend. For example, a balance of 1,000,000 while holding 500,000 allows bids up to
        // 1,500,000.
        long available = Balance + (isTopBidMine ? topBid : 0);
        // Bidding needs loaded state, no bid in flight, an attached photo, a draft of at least
        // minBid that the player can cover, and a connection.
        bool canBid = boardStateLoaded && !bidSubmitting && photoPath != null && draftBid >= minBid && available >= draftBid && IsOnline();
        // The button is hit-tested with an empty label, then painted over with a colour and label
        // that reflect canBid. The click is registered even when canBid is false.
        bool bidClicked = ui.TextButton(bidButton, "", 15f);
        ui.RoundRect(bidButton, !canBid ? new Color(60, 80, 96) : UiRenderer.Contains(bidButton, pointerPosition) ? new Color(70, 170, 235) : new Color(40, 140, 215), ui.A(8f));
        ui.DrawTextCentered(bidSubmitting ? Localize("보내는 중…") : Localize("입찰하기"), bidButton, 15f, canBid ? Color.White : new Color(150, 160, 170));
        if (bidClicked)
        {
            // A missing photo is the only disabled case that gets a notice. Clicks blocked for any
            // other reason are ignored silently.
            if (photoPath == null) { ShowNotification(Localize("광고할 사진을 먼저 첨부해 주세요"), null); }
            else if (canBid)
            {
                EndBoardSession();
                // bidSubmitting is set before sending. This greys out the bid button and blocks the
                // picture-area click until bidSubmitting is cleared.
                bidSubmitting = true;
                gameSession.PlaceBid(openBoardId, draftBid, photoPath, mainPanel.Text.Trim());
            }
        }
    }
    /// <summary>
    /// Modal overlay for viewedBoardId: entry.icon is the image, entry.key is shown as the
    /// advertiser name, and a non-empty entry.path enables the link button.
    /// </summary>
    private void DrawBillboardViewer(Viewport viewport)
    {
        if (!HasTickerText()) { return; }
        // A missing entry or icon clears viewedBoardId, which closes the viewer.
        if (!cacheSlots.TryGetValue(viewedBoardId, out var entry) || entry.icon == null) { viewedBoardId = ""; return; }
        ui.DimScreen(viewport, 170);
        int maxWidth = viewport.Width - ui.A(40f);
        int maxHeight = viewport.Height - ui.A(140f);
        // Fits the image inside the free area without exceeding 3x. A 200x100 image in a 1240x580
        // area gives min(6.2, 5.8) = 5.8, which is capped to 3.
        float scale = Math.Min((float)maxWidth / entry.icon.Width, (float)maxHeight / entry.icon.Height);
        scale = Math.Min(scale, 3f);
        int width = (int)(entry.icon.Width * scale), height = (int)(entry.icon.Height * scale);
        var imageRect = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2 - ui.A(30f), width, height);
        spriteBatch.Draw(entry.icon, imageRect, Color.White);
        ui.DrawTextCentered(LocalizeFormat("{0} 님의 광고", entry.key), new Rectangle(0, imageRect.Bottom + ui.A(8f), viewport.Width, ui.A(22f)), 14f, Color.White);
        int buttonWidth = ui.A(140f), buttonHeight = ui.A(40f), buttonY = imageRect.Bottom + ui.A(36f);
        bool hasLink = entry.path.Length > 0;
        // The row holds Close, then Link if present, then Bid, with 12-unit gaps. Bid therefore
        // sits in slot 2 when there is a link and in slot 1 otherwise.
        int rowWidth = (hasLink ? 3 : 2) * (buttonWidth + ui.A(12f)) - ui.A(12f);
        int rowX = (viewport.Width - rowWidth) / 2;
        if (ui.TextButton(new Rectangle(rowX, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f)) { viewedBoardId = ""; return; }
        // Opens the bidding panel for the board being viewed and closes the viewer.
        if (ui.TextButton(new Rectangle(rowX + (buttonWidth + ui.A(12f)) * (hasLink ? 2 : 1), buttonY, buttonWidth, buttonHeight), Localize("입찰하기"), 15f)) { OpenBoard(viewedBoardId); viewedBoardId = ""; return; }
        if (hasLink && ui.TextButton(new Rectangle(rowX + buttonWidth + ui.A(12f), buttonY, buttonWidth, buttonHeight), Localize("링크 열기"), 15f)) { OpenUrl(entry.path); }
    }
    /// <summary>
    /// Runs once per request. The flag is cleared before the work starts, so a failure is logged
    /// once and not retried every frame.
    /// </summary>
    private void SaveScreenshotIfRequested()
    {
        if (!screenshotPending) { return; }
        screenshotPending = false;
        try
        {
            var parameters = base.GraphicsDevice.PresentationParameters;
            int width = parameters.BackBufferWidth, height = parameters.BackBufferHeight;
            var pixels = new Color[width * height];
            base.GraphicsDevice.GetBackBufferData(pixels);
            using var texture = new Texture2D(base.GraphicsDevice, width, height);
            texture.SetData(pixels);
            // The file name carries only the local time to the second, so two shots in the same
            // second go to the same path.
            var path = Path.Combine(AppContext.BaseDirectory, $"shot-{DateTime.Now:HHmmss}.png");
            using (var stream = File.Create(path))
            {
                texture.SaveAsPng(stream, width, height);
                Console.WriteLine("[shot] " + path);
                // Also writes every cached ad background texture that exists and is not disposed,
                // each in its own PNG file.
                foreach (var (key, entry) in cacheSlots)
                {
                    var adTexture = entry.background;
                    if (adTexture == null || adTexture.IsDisposed) { continue; }
                    // Colons in the cache key are replaced with underscores so the key can be used
                    // in a file name.
                    using var adStream = File.Create(Path.Combine(AppContext.BaseDirectory, "shot-ad-" + key.Replace(':', '_') + ".png"));
                    adTexture.SaveAsPng(adStream, adTexture.Width, adTexture.Height);
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("[shot] 실패 " + ex.Message); }
    }
    /// <summary>
    /// Returns, in batch coordinates, the largest axis-aligned rectangle of opaque, near-black
    /// pixels across the object's non-mirrored height batches. The width and height outputs are the
    /// size of the whole bounding box, not of the returned rectangle. Returns Rectangle.Empty when
    /// there are no batches, the bounds are empty, or the bounds exceed 2048.
    /// </summary>
    private Rectangle FindLargestDarkRegion(uint objectId, uint subId, out int width, out int height)
    {
        width = height = 0;
        var pieces = board.GetHeightBatches(objectId, subId, -1);
        if (pieces == null || pieces.Count == 0) { return Rectangle.Empty; }
        // Bounding box of every non-mirrored piece at its scaled size. It sets the mask's origin
        // and size.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        foreach (var piece in pieces)
        {
            if (piece.IsMirrored) { continue; }
            minX = Math.Min(minX, piece.OriginX);
            minY = Math.Min(minY, piece.OriginY);
            maxX = Math.Max(maxX, piece.OriginX + piece.ScaledWidth);
            maxY = Math.Max(maxY, piece.OriginY + piece.ScaledHeight);
        }
        if (minX >= maxX || minY >= maxY) { return Rectangle.Empty; }
        width = maxX - minX;
        height = maxY - minY;
        // The size cap limits the mask to at most 2048 * 2048 bytes.
        if (width > 2048 || height > 2048) { return Rectangle.Empty; }
        // Mask cells: 0 is uncovered or translucent, 1 is dark, and 2 is other opaque. Later
        // pieces overwrite earlier ones where they overlap.
        var mask = new byte[width * height];
        foreach (var piece in pieces)
        {
            if (piece.IsMirrored || piece.SourceRectangle.Width <= 0 || piece.SourceRectangle.Height <= 0) { continue; }
            var pixels = new Color[piece.SourceRectangle.Width * piece.SourceRectangle.Height];
            // A piece whose texture data cannot be read is skipped, and its area stays 0.
            try { piece.Texture.GetData(0, piece.SourceRectangle, pixels, 0, pixels.Length); }
            catch { continue; }
            // Nearest-neighbour sampling from scaled space back to source pixels. The scale is
            // floored at 0.01 to avoid dividing by zero.
            float inverseScale = 1f / Math.Max(0.01f, piece.Scale);
            for (int row = 0; row < piece.ScaledHeight; row++)
                for (int col = 0; col < piece.ScaledWidth; col++)
                {
                    // With scale 2 the inverse is 0.5, so column 3 reads source x 1. The result is
                    // clamped to the last source column.
                    int srcX = Math.Min(piece.SourceRectangle.Width - 1, (int)(col * inverseScale));
                    int srcY = Math.Min(piece.SourceRectangle.Height - 1, (int)(row * inverseScale));
                    var color = pixels[srcY * piece.SourceRectangle.Width + srcX];
                    // Pixels with alpha below 200 leave the cell untouched. Opaque pixels with
                    // R+G+B under 48 count as dark.
                    if (color.A < 200) { continue; }
                    int maskX = piece.OriginX - minX + col, maskY = piece.OriginY - minY + row;
                    // The unsigned cast rejects negative and too-large coordinates in a single
                    // comparison.
                    if ((uint)maskX >= (uint)width || (uint)maskY >= (uint)height) { continue; }
                    mask[maskY * width + maskX] = (byte)(color.R + color.G + color.B < 48 ? 1 : 2);
                }
        }
        // Treats each mask row as the base of a histogram and finds that histogram's largest
        // rectangle with a monotonic stack, for O(width * height) in total.
        var heights = new int[width];
        int bestArea = 0;
        var best = Rectangle.Empty;
        var stack = new Stack<int>();
        for (int row = 0; row < height; row++)
        {
            // A column's height counts consecutive dark cells ending at this row, and any non-dark
            // cell resets it to zero.
            for (int col = 0; col < width; col++) { heights[col] = mask[row * width + col] == 1 ? heights[col] + 1 : 0; }
            stack.Clear();
            for (int col = 0; col <= width; col++)
            {
                // The extra pass at col == width uses height 0, so every bar left on the stack
                // gets popped and measured.
                int current = col == width ? 0 : heights[col];
                while (stack.Count > 0 && heights[stack.Peek()] >= current)
                {
                    // Popping closes every bar at least as tall as the current height. Its left
                    // edge is one past the new stack top, and its right edge is just before col.
                    // For heights [2,3,1], reaching index 2 pops 3 (width 1, area 3) and then 2
                    // (width 2, area 4).
                    int top = stack.Pop(), barHeight = heights[top], start = stack.Count == 0 ? 0 : stack.Peek() + 1;
                    int barWidth = col - start, area = barWidth * barHeight;
                    // The strict comparison keeps the first rectangle found when areas tie.
                    if (area > bestArea && barHeight > 0)
                    {
                        bestArea = area;
                        // The top row is row - barHeight + 1, because the bar counts upward from the
                        // current row. Adding minX and minY maps mask coordinates back to the batch
                        // coordinate space.
                        best = new Rectangle(start + minX, row - barHeight + 1 + minY, barWidth, barHeight);
                    }
                }
                stack.Push(col);
            }
        }
        return best;
    }
    /// <summary>
    /// Developer helper that lists grid positions of items with the given frame set. A variant of
    /// -1 matches every variant.
    /// </summary>
    private void ShowObjectPositions(uint frameSet, int variant) { foreach (var item in activeScene.Items()) if (item.FrameSet == frameSet && (variant < 0 || item.Variant == variant)) ShowNotification($"{item.FrameSet}/{item.Variant}: {item.GridX},{item.GridY}"); }
    /// <summary>
    /// Items of kind "e" with frame set 52 are the ones these helpers treat as billboards.
    /// </summary>
    private void ShowBoardPositions() { foreach (var item in activeScene.Items()) if (item.Kind == "e" && item.FrameSet == 52U) ShowNotification($"{item.Id}: {item.GridX},{item.GridY}"); }
    /// <summary>
    /// Opens only the first matching item in scene order.
    /// </summary>
    private void OpenFirstBoard() { foreach (var item in activeScene.Items()) if (item.Kind == "e" && item.FrameSet == 52U) { OpenBoard(item.Id.ToString()); return; } }
    private void SetCurrentAd(string name) => currentAdName = name;
    /// <summary>
    /// Splits on spaces, dropping empty tokens, and switches on the first token. A handled command
    /// returns. A case that breaks because of missing rights or bad arguments ends the method
    /// without sending anything. Only the default case forwards text to the server, and only while
    /// online. Developer cases require devCommandsEnabled.
    /// </summary>
    private void HandleChatCommand(string command)
    {
        var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) { return; }
        bool isDev = devCommandsEnabled;
        switch (parts[0])
        {
            case "/오브젝트위치":
            {
                if (!isDev || parts.Length < 2 || !uint.TryParse(parts[1], out var objectId)) { break; }
                // The optional third token picks a variant. Without a valid one, -1 lists every
                // variant.
                ShowObjectPositions(objectId, parts.Length >= 3 && int.TryParse(parts[2], out var variant) ? variant : -1);
                return;
            }
            case "/오브젝트덤프":
            {
                if (!isDev || parts.Length < 6 || !int.TryParse(parts[2], out var x) || !int.TryParse(parts[3], out var y) || !int.TryParse(parts[4], out var w) || !int.TryParse(parts[5], out var h)) { break; }
                LocalizeFormat(parts[1], x, y, w, h);
                return;
            }
            case "/전광판찾기":
                if (!isDev) { break; }
                ShowBoardPositions();
                return;
            case "/조이몬창":
            case "/펫":
                BeginRefine(0L);
                return;
            case "/name":
            case "/이름":
                // Only the first token after the command is used, so a name containing spaces is
                // cut at the first space.
                if (parts.Length <= 1) { break; }
                // While IsOnline() is true, the rename is sent to the server and the local nickname
                // stays unchanged.
                if (IsOnline()) { gameSession.SendChat("/이름 " + parts[1]); return; }
                nickname = parts[1];
                return;
            case "/menu":
            case "/메뉴":
                currentMode = InputState.UpperB;
                return;
            case "/설정":
            case "/settings":
                ChangeView(InputState.UpperC, false);
                return;
            case "/인벤":
            case "/inv":
                ChangeView(InputState.LowerB, false);
                return;
            case "/버스":
            case "/bus":
                // The scroll position is reset before the view changes, so the list opens at the
                // top.
                placeGridScroll = 0;
                ChangeView(InputState.LowerA, false);
                return;
            case "/light":
            case "/조명":
                heartsEnabled = !heartsEnabled;
                ShowNotification(heartsEnabled ? Localize("[지역조명] 가로등 주변 밝히기 ON") : Localize("[지역조명] 가로등 주변 밝히기 OFF"), null);
                return;
            case "/투명도":
            {
                // Takes a whole percent clamped to 20–100 and maps it to an opacity of 0.2–1.0. An
                // input of 5 becomes 0.2.
                if (IsMobilePlatform() || parts.Length <= 1 || !int.TryParse(parts[1], out var percent)) { break; }
                SetWindowOpacity(Math.Clamp(percent, 20, 100) / 100f);
                return;
            }
            case "/월루":
                if (IsMobilePlatform()) { break; }
                // The command token is three characters, so Substring(3) is the rest of the text.
                // Null is passed when nothing follows.
                ToggleExcel(command.Length > 3 ? command.Substring(3).Trim() : null);
                return;
            case "/zoom":
            case "/줌":
            {
                if (IsMobilePlatform() || parts.Length <= 1
                    || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var zoom)) { break; }
                uiScaler.overrideScale = Math.Clamp(zoom, 0.5f, 4f);
                return;
            }
            case "/접속":
            case "/connect":
                if (!isDev) { break; }
                // Uses the given address, or a built-in default when none is given.
                Connect(parts.Length > 1 ? parts[1] : "wss://game.example:5300/ws");
                return;
            case "/글로우":
                if (!isDev) { break; }
                ShowNotification($"[glow] 서버목록 {occupiedIds.Count}개"
                    + $" · 화면 {sparkles.Count}곳"
                    + $" · walk={(map == null ? "없음" : "있음")} · 맵 {currentMapName}", null);
                return;
            case "/로컬":
                if (!isDev) { break; }
                Connect("ws://127.0.0.1:5299/ws");
                return;
            case "/맵":
            case "/map":
                if (!isDev || parts.Length <= 1) { break; }
                // The null-conditional call does nothing when there is no session.
                gameSession?.TravelTo(parts[1]);
                return;
            case "/sever":
            case "/끊기":
            {
                if (!isDev) { break; }
                // Defaults to 5 seconds. Unlike /zoom, this parse uses the current culture.
                gameSession?.Sever(parts.Length > 1 && float.TryParse(parts[1], out var seconds) ? seconds : 5f);
                return;
            }
            case "/광고시험":
                if (!isDev || parts.Length <= 1) { break; }
                // Joins the remaining tokens with single spaces, so repeated spaces in the input
                // collapse.
                SetCurrentAd(string.Join(' ', parts, 1, parts.Length - 1));
                return;
            case "/전광판창":
                if (!isDev) { break; }
                OpenFirstBoard();
                return;
            case "/스샷":
                if (!isDev) { break; }
                // Only sets the flag. The capture happens on the next call to
                // SaveScreenshotIfRequested.
                screenshotPending = true;
                return;
            case "/warp":
            case "/워프":
            {
                if (!isDev || parts.Length <= 2 || !int.TryParse(parts[1], out var warpX) || !int.TryParse(parts[2], out var warpY)) { break; }
                // Requires both coordinates as integers before moving the walker.
                walker.Place(warpX, warpY);
                return;
            }
            default:
                // Unrecognised commands and plain chat go to the server while online and are
                // dropped offline.
                if (IsOnline()) { gameSession.SendChat(command); }
                break;
        }
    }
    /// <summary>
    /// Desktop-only, Windows-only: raises the system timer resolution, which ThrottleFrame and
    /// RestoreProcessTuning depend on.
    /// </summary>
    private void EnableProcessTuning()
    {
        if (IsMobilePlatform()) { return; }
        if (!OperatingSystem.IsWindows()) { return; }
        ProcessTuning.RaiseTimerResolution();
        // Set once the timer resolution is raised, so the restore only runs after a
        // matching raise.
        timerResolutionRaised = true;
    }
    /// <summary>
    /// Undoes both the priority change and the timer resolution, but only after EnableProcessTuning
    /// has raised it.
    /// </summary>
    private void RestoreProcessTuning()
    {
        if (!timerResolutionRaised) { return; }
        if (!OperatingSystem.IsWindows()) { return; }
        ProcessTuning.SetHighPriority(false);
        ProcessTuning.RestoreTimerResolution();
    }
    /// <summary>
    /// Per-frame pacing. focused is true when the game window is active or the process is in the
    /// foreground. A minimized window skips drawing. Vsync is turned off when the process is in the
    /// foreground but the game window is inactive and visible on Windows.
    /// </summary>
    private void ThrottleFrame()
    {
        if (IsMobilePlatform()) { return; }
        var hidden = WindowInterop.IsMinimized(Window.Handle);
        var focused = base.IsActive || IsForegroundProcess();
        if (hidden) { SuppressDraw(); }
        // High priority is requested only while minimized and unfocused, and cleared in every
        // other state.
        if (timerResolutionRaised && OperatingSystem.IsWindows()) { ProcessTuning.SetHighPriority(hidden && !focused); }
        bool disableVsync = focused && !base.IsActive && !hidden && OperatingSystem.IsWindows();
        SuspendVsync(disableVsync);
        // The frame interval is 90 ms when the window is hidden and the app is unfocused, 33 ms
        // when it is otherwise unfocused, and the fps cap when focused.
        int interval = hidden && !focused ? 90 : !focused ? 33 : GetFrameIntervalMs();
        // With vsync off and no fps cap, a 7 ms interval still limits the loop to about 143 frames
        // per second.
        if (disableVsync && interval <= 0) { interval = 7; }
        WaitForFrame(interval);
    }
    /// <summary>
    /// Native SDL2 calls that read and set the OpenGL swap interval, which is the vsync setting.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("SDL2")] private static extern int SDL_GL_GetSwapInterval();
    [System.Runtime.InteropServices.DllImport("SDL2")] private static extern int SDL_GL_SetSwapInterval(int interval);
    /// <summary>
    /// Saves the current non-zero swap interval in selectedIndex before setting it to 0, and
    /// restores it (or 1) when disable is false. When the graphics manager has vsync off, the saved
    /// value is discarded and nothing changes.
    /// </summary>
    private void SuspendVsync(bool disable)
    {
        if (!graphicsManager.SynchronizeWithVerticalRetrace) { selectedIndex = null; return; }
        int? current = SDL_GL_GetSwapInterval();
        if (!current.HasValue) { return; }
        int interval = current.Value;
        if (disable)
        {
            if (interval == 0) { return; }
            selectedIndex = interval;
            SDL_GL_SetSwapInterval(0);
            return;
        }
        if (interval == 0)
        {
            SDL_GL_SetSwapInterval(selectedIndex is int saved && saved != 0 ? saved : 1);
            selectedIndex = null;
        }
    }
    /// <summary>
    /// An fps cap of 240 or more means no throttling (0). Otherwise the interval is 1000 / cap: 60
    /// gives 16 ms, 144 gives 6 ms, and a cap of 0 or below is treated as 1, giving 1000 ms.
    /// </summary>
    private int GetFrameIntervalMs()
    {
        int cap = GetFeatureValue("fpsCap");
        if (cap >= 240) { return 0; }
        return Math.Max(1, 1000 / Math.Max(1, cap));
    }
    /// <summary>
    /// Keeps a deadline in Stopwatch ticks. A zero interval resets the schedule. With a 10 MHz
    /// Stopwatch, 16 ms is 160,000 ticks.
    /// </summary>
    private void WaitForFrame(int intervalMs)
    {
        if (intervalMs <= 0) { nextFrameTick = 0; return; }
        long interval = Stopwatch.Frequency * intervalMs / 1000;
        long now = Stopwatch.GetTimestamp();
        long wait = nextFrameTick - now;
        // A wait longer than one full interval means the schedule is stale, so the frame does not
        // sleep.
        if (wait > interval) { wait = 0; }
        if (wait > 0)
        {
            // The sleep is truncated to whole milliseconds, so any remainder under 1 ms is not
            // slept.
            int sleepMs = (int)(wait * 1000 / Stopwatch.Frequency);
            if (sleepMs > 0) { try { Thread.Sleep(sleepMs); } catch { } now = Stopwatch.GetTimestamp(); }
        }
        // The next deadline counts from the later of now and the old deadline, so a late frame
        // does not cause catch-up frames.
        nextFrameTick = (now > nextFrameTick ? now : nextFrameTick) + interval;
    }
    public static void StartIosSession(string userId, string environment) { StartSession(userId, environment, "ios"); }
    public static void StartAndroidSession(string userId) { StartSession(userId, "production", "android"); }
    /// <summary>
    /// An empty userId is ignored. Otherwise the static session fields are set and the exit
    /// callback is invoked if one is registered.
    /// </summary>
    private static void StartSession(string userId, string environment, string platform)
    {
        if (string.IsNullOrEmpty(userId)) { return; }
        sessionUserId = userId;
        ClientEnvironment = environment;
        Platform = platform;
        onExit?.Invoke();
    }
    // 데스크톱 단말 번호 보관 위치: %APPDATA%\Joytalk3\device.txt.
    private static string GetDeviceFilePath()
    {
        // The file sits in a subfolder of the user's roaming ApplicationData folder.
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Garvinex", "device.txt");
    }
    /// <summary>
    /// Returns the trimmed stored value. On a miss it returns "" and sets failed from the store's
    /// last-operation status. An exception always counts as a failure.
    /// </summary>
    private static string ReadSecureDeviceId(TokenStoreBase store, string key, out bool failed)
    {
        failed = false;
        try
        {
            if (store.TryGetPassword(key, out var value) && !string.IsNullOrWhiteSpace(value)) { return value.Trim(); }
            // Unlike a plain miss, failed tells "absent" apart from "could not read".
            failed = store.IsLastOperationFailed();
            return "";
        }
        catch { failed = true; return ""; }
    }
    /// <summary>
    /// Copies a plain-text id from the file into the store. The file is deleted only when the store
    /// write succeeds, and the id is returned either way. An empty file or "dpapi:"-prefixed
    /// content is not decoded here and is reported as unreadable.
    /// </summary>
    private static string MigrateDeviceFile(TokenStoreBase store, string key, string path, out bool unreadable)
    {
        unreadable = false;
        try
        {
            if (!File.Exists(path)) { return ""; }
            var content = File.ReadAllText(path).Trim();
            if (content.Length == 0) { unreadable = true; return ""; }
            if (content.StartsWith("dpapi:", StringComparison.Ordinal))
            {
                unreadable = true;
                return "";
            }
            if (store.StorePassword(key, content)) { TryDeleteFile(path); }
            return content;
        }
        catch { unreadable = true; return ""; }
    }
    /// <summary>
    /// Used once the store supplies an id, to remove a leftover file copy of the same id. IO errors
    /// leave the file in place.
    /// </summary>
    private static void DeleteFileIfMatches(string path, string value)
    {
        try
        {
            // 읽기와 삭제 사이에 다른 쓰기가 끼어들어도 읽어 둔 번호와 다르면 삭제하지 않는다.
            if (File.Exists(path) && File.ReadAllText(path).Trim() == value) { TryDeleteFile(path); }
        }
        catch { }
    }
    /// <summary>
    /// Best-effort delete: any exception is swallowed.
    /// </summary>
    private static void TryDeleteFile(string path) { try { File.Delete(path); } catch { } }
    private static string LoadDeviceId(out bool failed)
    {
        // Convenience overload that discards the locked flag.
        return LoadDeviceId(out failed, out _);
    }
    /// <summary>
    /// With a store, its value wins. A failed store read sets both failed and locked without
    /// touching the file. A store miss falls back to migrating the file. Without a store, the file
    /// is read directly.
    /// </summary>
    private static string LoadDeviceId(out bool failed, out bool locked)
    {
        failed = false; locked = false;
        var store = Identity2.Session;
        if (store != null)
        {
            var id = ReadSecureDeviceId(store, "device", out var storeFailed);
            if (id.Length > 0)
            {
                DeleteFileIfMatches(GetDeviceFilePath(), id); return id;
            }
            if (storeFailed) { failed = true; locked = true; return ""; }
            id = MigrateDeviceFile(store, "device", GetDeviceFilePath(), out var fileFailed);
            failed = fileFailed;
            return id;
        }
        try
        {
            var path = GetDeviceFilePath();
            if (!File.Exists(path)) { return ""; }
            var content = File.ReadAllText(path).Trim();
            if (content.StartsWith("dpapi:"))
            {
                if (!OperatingSystem.IsWindows()) { failed = true; return ""; }
                try
                {
                    // Strips the six-character "dpapi:" prefix, base64-decodes the rest, and
                    // unprotects it with the Windows data protection API for the current user.
                    var plain = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(content.Substring(6)), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain).Trim();
                }
                catch { failed = true; return ""; }
            }
            // A plain-text id is saved again through SaveDeviceId, which moves it into the store
            // or, on Windows, rewrites the file in protected form.
            if (content.Length > 0) { SaveDeviceId(content); }
            if (content.Length == 0) { failed = true; return ""; }
            return content;
        }
        catch { failed = true; return ""; }
    }
    /// <summary>
    /// Prefers the store and deletes the file once the store accepts the id. Otherwise it writes
    /// the file: protected with a "dpapi:" prefix on Windows, plain text elsewhere. All errors are
    /// swallowed, so the id may stay unsaved.
    /// </summary>
    private static void SaveDeviceId(string id)
    {
        var store = Identity2.Session;
        if (store != null)
        {
            try { if (store.StorePassword("device", id)) { TryDeleteFile(GetDeviceFilePath()); return; } } catch { }
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetDeviceFilePath()));
            if (OperatingSystem.IsWindows())
            {
                var b = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(id), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllText(GetDeviceFilePath(), "dpapi:" + Convert.ToBase64String(b));
            }
            else { File.WriteAllText(GetDeviceFilePath(), id); }
        }
        catch { }
    }
    /// <summary>
    /// If the environment variable is "off" (any case), the result is "", and any other non-blank
    /// value is used trimmed. A locked store yields "" without creating an id, so the stored one is
    /// not overwritten. An unreadable file is backed up before a new 32-hex-digit GUID is created
    /// and saved.
    /// </summary>
    private static string GetOrCreateDeviceId()
    {
        string overrideId = System.Environment.GetEnvironmentVariable("GARVINEX_DEVICE");
        if (string.Equals(overrideId, "off", StringComparison.OrdinalIgnoreCase)) { return ""; }
        if (!string.IsNullOrWhiteSpace(overrideId)) { return overrideId.Trim(); }
        var id = LoadDeviceId(out var failed, out var locked);
        if (id.Length > 0) { return id; }
        if (locked)
        {
            Console.WriteLine("[auth] 보안 보관소를 읽을 수 없습니다 — 이번 실행은 임시 게스트(토큰 보존).");
            return "";
        }
        if (failed) { BackupUnreadableDeviceFile(); }
        var newId = Guid.NewGuid().ToString("N");
        SaveDeviceId(newId);
        return newId;
    }
    /// <summary>
    /// Moves the device file to device.old.txt beside it. If that backup already exists, the
    /// current file is deleted instead, so the first backup is kept.
    /// </summary>
    private static void BackupUnreadableDeviceFile()
    {
        try
        {
            var path = GetDeviceFilePath();
            if (!File.Exists(path)) { return; }
            var backupPath = Path.Combine(Path.GetDirectoryName(path), "device.old.txt");
            if (File.Exists(backupPath)) { File.Delete(path); return; }
            File.Move(path, backupPath);
            Console.WriteLine("[auth] device.txt 를 읽을 수 없어 device.old.txt 로 보관하고 새로 만듭니다.");
        }
        catch { /* 보관 실패가 연결을 막아서는 안 됨 */ }
    }
}
