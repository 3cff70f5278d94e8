/*
 * Draws a draggable auction panel and an ad preview overlay, handles slash commands, and paces
 * frames. It also dumps screenshots, finds the largest near-black opaque rectangle in an object's
 * sprite pieces, and loads a stored device identifier. The panel methods share `clickPending`: a
 * widget that handles a click clears it so later widgets in the same frame ignore it.
 * `UpdateFrame` runs the pacing chain each frame in a fixed order: `UpdateVsyncPacing` decides
 * whether vsync should be off, `ApplyVsyncState` applies that, and `LimitFrameRate` sleeps to the
 * chosen interval. Device-id loading tries the secret store first and falls back to a file, moving
 * plain file values into the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Client;
public partial class MainGame : Microsoft.Xna.Framework.Game
{
[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);
/// <summary>
/// Lays the panel out top to bottom with a running `y` cursor, so moving or resizing one block
/// shifts every block below it. The close and bid buttons are anchored to the panel bottom instead,
/// so they appear both before and after a connection exists.
/// </summary>
private void DrawBillboardPanel(Microsoft.Xna.Framework.Graphics.Viewport viewport)
{
if (!this.HasBoardTarget()) return;
// The `Min` keeps the panel inside small viewports, leaving a margin on each side instead of
// overflowing.
int panelWidth = System.Math.Min(this.ui.A(360f), viewport.Width - this.ui.A(16f));
int panelHeight = System.Math.Min(this.ui.A(560f), viewport.Height - this.ui.A(24f));
Microsoft.Xna.Framework.Vector2 offset = this.GetPanelPosition("billboard", panelWidth, panelHeight, viewport, 12);
// The panel is centred in the viewport, then shifted by the drag offset returned for the
// "billboard" key.
Microsoft.Xna.Framework.Rectangle panel = new Microsoft.Xna.Framework.Rectangle((viewport.Width - panelWidth) / 2 + (int)offset.X, (viewport.Height - panelHeight) / 2 + (int)offset.Y, panelWidth, panelHeight);
this.billboardBounds = panel;
this.ui.f(panel);
// Only a strip 40 units high at the top acts as the drag handle, so clicks lower in the panel
// still reach its widgets.
this.TryDragPanel("billboard", 99, new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y, panelWidth, this.ui.A(40f)));
this.ui.A(dop("전광판 광고"), new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + this.ui.A(10f), panelWidth, this.ui.A(26f)), 18f, global::b.UiRenderer.TextLight);
int left = panel.X + this.ui.A(16f);
int contentWidth = panelWidth - this.ui.A(32f);
int y = panel.Y + this.ui.A(44f);
Microsoft.Xna.Framework.Color mutedColor = new Microsoft.Xna.Framework.Color(170, 182, 198);
if (!this.isConnected)
{
// `bS()` chooses between the loading text and the connecting text while `isConnected` is false.
this.ui.A(this.bS() ? dop("불러오는 중…") : dop("연결 중…"), new Microsoft.Xna.Framework.Rectangle(left, y + this.ui.A(30f), contentWidth, this.ui.A(20f)), 13f, mutedColor);
}
else
{
this.ui.A(this.currentAdTitle.Length > 0 ? this.A("지금 광고: {0} (~{1})", new object[] { this.currentAdTitle, this.FormatUnixTime(this.adDurationSeconds) }) : dop("지금 광고 없음"), new Microsoft.Xna.Framework.Vector2((float)left, (float)y), 12.5f, Microsoft.Xna.Framework.Color.White);
y += this.ui.A(20f);
// Clamped at zero so a passed deadline shows "0분 0초" rather than a negative count.
long remaining = System.Math.Max(0L, this.auctionEndUnix - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
// Three formats chosen by size. For example, 90061 s gives 1 day 1 h 1 min, 3725 s gives 1 h 2
// min, and 125 s gives 2 min 5 s. Seconds are only shown under an hour.
string remainingText = remaining >= 86400L ? this.A("{0}일 {1}시간 {2}분", new object[] { (object)(remaining / 86400L), (object)(remaining % 86400L / 3600L), (object)(remaining % 3600L / 60L) }) : (remaining >= 3600L ? this.A("{0}시간 {1}분", new object[] { (object)(remaining / 3600L), (object)(remaining % 3600L / 60L) }) : this.A("{0}분 {1}초", new object[] { (object)(remaining / 60L), (object)(remaining % 60L) }));
Microsoft.Xna.Framework.Rectangle deadlineBox = new Microsoft.Xna.Framework.Rectangle(left, y, contentWidth, this.ui.A(44f));
this.ui.A(deadlineBox, new Microsoft.Xna.Framework.Color(24, 44, 66), this.ui.A(8f));
// A non-positive `auctionEndUnix` is treated as "no deadline". The box then explains that a bid
// shows at once for 24 hours instead of printing a deadline.
if (this.auctionEndUnix <= 0L)
{
this.ui.A(dop("지금 입찰하면 바로 떠요"), new Microsoft.Xna.Framework.Rectangle(deadlineBox.X, deadlineBox.Y + this.ui.A(3f), deadlineBox.Width, this.ui.A(20f)), 14f, Microsoft.Xna.Framework.Color.White);
this.ui.A(dop("누른 순간부터 24시간 동안"), new Microsoft.Xna.Framework.Rectangle(deadlineBox.X, deadlineBox.Y + this.ui.A(22f), deadlineBox.Width, this.ui.A(18f)), 12.5f, new Microsoft.Xna.Framework.Color(120, 205, 255));
}
else
{
this.ui.A(this.A("입찰 마감 {0}", new object[] { this.FormatUnixTime(this.auctionEndUnix) }), new Microsoft.Xna.Framework.Rectangle(deadlineBox.X, deadlineBox.Y + this.ui.A(3f), deadlineBox.Width, this.ui.A(20f)), 14f, Microsoft.Xna.Framework.Color.White);
// The remaining-time line turns red once less than an hour (3600 s) is left.
this.ui.A(this.A("남은 시간 {0}", new object[] { remainingText }), new Microsoft.Xna.Framework.Rectangle(deadlineBox.X, deadlineBox.Y + this.ui.A(22f), deadlineBox.Width, this.ui.A(18f)), 12.5f, remaining < 3600L ? new Microsoft.Xna.Framework.Color(255, 150, 140) : new Microsoft.Xna.Framework.Color(120, 205, 255));
}
y = deadlineBox.Bottom + this.ui.A(4f);
if (this.isBillboardEmpty)
{
this.ui.A(dop("비어 있는 전광판 — 입찰하면 바로 떠서 24시간 걸려요"), new Microsoft.Xna.Framework.Vector2((float)left, (float)y), 11f, new Microsoft.Xna.Framework.Color(120, 205, 255));
}
else
{
this.ui.A(dop("지금 광고가 내려가면 최고가가 이어서 24시간 떠요"), new Microsoft.Xna.Framework.Vector2((float)left, (float)y), 11f, mutedColor);
}
y += this.ui.A(18f);
// `{0:#,0}` inserts group separators, so 1234567 prints as "1,234,567". A `topBid` of zero or less
// means no bid yet.
string topBidText = this.topBid <= 0L ? dop("아직 입찰 없음") : (this.isTopBidMine ? this.A("최고가 {0:#,0} BN (나)", new object[] { (object)this.topBid }) : this.A("최고가 {0:#,0} BN ({1})", new object[] { (object)this.topBid, this.topBidderName }));
this.ui.A(topBidText, new Microsoft.Xna.Framework.Vector2((float)left, (float)y), 13f, this.isTopBidMine ? new Microsoft.Xna.Framework.Color(120, 205, 255) : new Microsoft.Xna.Framework.Color(255, 214, 90));
y += this.ui.A(26f);
int photoWidth = contentWidth;
// Fixes the photo box at a 132:73 aspect ratio. A width of 328 gives 328*73/132 = 181 after
// integer division.
int photoHeight = photoWidth * 73 / 132;
Microsoft.Xna.Framework.Rectangle photoBox = new Microsoft.Xna.Framework.Rectangle(left, y, photoWidth, photoHeight);
bool photoHovered = global::b.UiRenderer.A(photoBox, this.pointerPosition);
this.ui.A(photoBox, photoHovered ? new Microsoft.Xna.Framework.Color(40, 52, 70) : new Microsoft.Xna.Framework.Color(20, 26, 36), this.ui.A(8f));
if (this.photoTexture != null)
{
// The texture is stretched into the box inset by 4 units on each side; its own aspect ratio is not
// preserved.
this.spriteBatch.Draw(this.photoTexture, new Microsoft.Xna.Framework.Rectangle(photoBox.X + this.ui.A(4f), photoBox.Y + this.ui.A(4f), photoBox.Width - this.ui.A(8f), photoBox.Height - this.ui.A(8f)), Microsoft.Xna.Framework.Color.White);
}
else
{
int iconSize = this.ui.A(44f);
Microsoft.Xna.Framework.Rectangle iconRect = new Microsoft.Xna.Framework.Rectangle(photoBox.Center.X - iconSize / 2, photoBox.Center.Y - iconSize / 2 - this.ui.A(8f), iconSize, iconSize);
this.ui.A(iconRect, photoHovered ? new Microsoft.Xna.Framework.Color(100, 195, 255) : new Microsoft.Xna.Framework.Color(64, 176, 255), iconSize / 2);
int armLength = iconSize * 26 / 100;
int armThickness = System.Math.Max(2, iconSize * 12 / 100);
this.ui.A(new Microsoft.Xna.Framework.Rectangle(iconRect.Center.X - armLength, iconRect.Center.Y - armThickness / 2, armLength * 2, armThickness), Microsoft.Xna.Framework.Color.White);
this.ui.A(new Microsoft.Xna.Framework.Rectangle(iconRect.Center.X - armThickness / 2, iconRect.Center.Y - armLength, armThickness, armLength * 2), Microsoft.Xna.Framework.Color.White);
this.ui.A(this.isPhotoLoading ? dop("불러오는 중…") : dop("사진 첨부"), new Microsoft.Xna.Framework.Rectangle(photoBox.X, iconRect.Bottom + this.ui.A(4f), photoBox.Width, this.ui.A(18f)), 12f, mutedColor);
}
// The click must have started inside the box and the pointer must still be over it. Dragging or an
// in-flight submission blocks it. Clearing `clickPending` first stops the link field below from
// also reacting to the same click.
if (this.clickPending && !this.ui.IsDragging && photoHovered && global::b.UiRenderer.A(photoBox, this.clickPosition) && !this.isSubmitting)
{
this.clickPending = false;
this.CloseBoardSession();
this.RunBoardLoop();
}
y = photoBox.Bottom + this.ui.A(10f);
Microsoft.Xna.Framework.Rectangle linkBox = new Microsoft.Xna.Framework.Rectangle(left, y, contentWidth, this.ui.A(32f));
bool linkHovered = global::b.UiRenderer.A(linkBox, this.pointerPosition);
this.ui.A(linkBox, this.isDialogOpen ? global::b.UiRenderer.C(110) : (linkHovered ? global::b.UiRenderer.C(72) : global::b.UiRenderer.Steel(70)), this.ui.A(7f));
this.ui.A(new Microsoft.Xna.Framework.Rectangle(linkBox.X + this.ui.A(1f), linkBox.Y + this.ui.A(1f), linkBox.Width - this.ui.A(2f), linkBox.Height - this.ui.A(2f)), new Microsoft.Xna.Framework.Color(12, 16, 26, 235), this.ui.A(6f));
float textX = (float)(linkBox.X + this.ui.A(10f));
float textY = (float)(linkBox.Y + this.ui.A(7f));
this.DrawEditableText(this.adDraft, this.isDialogOpen, textX, textY, 13f, dop("링크 (선택) https://…"), new System.Nullable<Microsoft.Xna.Framework.Color>(new Microsoft.Xna.Framework.Color(140, 150, 164)), new System.Nullable<Microsoft.Xna.Framework.Rectangle>(linkBox));
if (this.clickPending & linkHovered)
{
if (!this.isDialogOpen) this.OpenBoard();
this.clickPending = false;
// Places the caret at the clicked x position inside the link text, whether the field was just
// opened or already open.
this.SetCaretAtPoint(this.adDraft, textX, this.pointerPosition.X, 13f);
}
y = linkBox.Bottom + this.ui.A(12f);
// The bid step is one tenth of `minBid`, rounded up to a multiple of 100,000, and never below
// 100,000. For example, `minBid` 1,500,000 gives 150,000, which rounds up to 200,000; `minBid`
// 300,000 gives 30,000, which becomes 100,000.
long step = System.Math.Max(100000L, (this.minBid / 10L + 99999L) / 100000L * 100000L);
int stepButtonWidth = this.ui.A(40f);
int stepButtonHeight = this.ui.A(36f);
Microsoft.Xna.Framework.Rectangle minusButton = new Microsoft.Xna.Framework.Rectangle(left, y, stepButtonWidth, stepButtonHeight);
Microsoft.Xna.Framework.Rectangle plusButton = new Microsoft.Xna.Framework.Rectangle(left + contentWidth - stepButtonWidth, y, stepButtonWidth, stepButtonHeight);
// Minus never drops the draft below `minBid`; plus has no upper bound, and affordability is
// checked separately.
if (this.ui.b(minusButton, "−", 18f)) this.draftBid = System.Math.Max(this.minBid, this.draftBid - step);
if (this.ui.b(plusButton, "+", 18f)) this.draftBid += step;
// The amount turns red when unaffordable. The player's own standing top bid counts toward what
// they can spend, the same sum used for `available` below.
this.ui.A(this.A("{0:#,0} BN", new object[] { (object)this.draftBid }), new Microsoft.Xna.Framework.Rectangle(minusButton.Right, y, plusButton.X - minusButton.Right, stepButtonHeight), 16f, (long)this.balance + (this.isTopBidMine ? this.topBid : 0L) < this.draftBid ? new Microsoft.Xna.Framework.Color(255, 150, 140) : Microsoft.Xna.Framework.Color.White);
y += stepButtonHeight + this.ui.A(2f);
this.ui.A(this.A("최소 {0:#,0} BN · 보유 {1:#,0} BN", new object[] { (object)this.minBid, (object)this.balance }), new Microsoft.Xna.Framework.Rectangle(left, y, contentWidth, this.ui.A(18f)), 11f, mutedColor);
}
int buttonHeight = this.ui.A(38f);
int buttonWidth = (contentWidth - this.ui.A(10f)) / 2;
int buttonY = panel.Bottom - buttonHeight - this.ui.A(12f);
// Closing resets board state and returns at once, so the bid button is not drawn or tested in that
// frame.
if (this.ui.b(new Microsoft.Xna.Framework.Rectangle(left, buttonY, buttonWidth, buttonHeight), dop("닫기"), 15f))
{
this.ResetBoardState();
return;
}
Microsoft.Xna.Framework.Rectangle bidButton = new Microsoft.Xna.Framework.Rectangle(left + buttonWidth + this.ui.A(10f), buttonY, buttonWidth, buttonHeight);
long available = (long)this.balance + (this.isTopBidMine ? this.topBid : 0L);
// Every condition must hold: connected, not already submitting, a photo chosen, draft at least the
// minimum, funds covering the draft, and `bS()` true.
bool canBid = this.isConnected && !this.isSubmitting && this.photoPath != null && this.draftBid >= this.minBid && available >= this.draftBid && this.bS();
// The button is called with an empty label only to read the click. Its fill and label are then
// drawn over it so the colour can reflect `canBid`.
bool bidClicked = this.ui.b(bidButton, "", 15f);
this.ui.A(bidButton, !canBid ? new Microsoft.Xna.Framework.Color(60, 80, 96) : (global::b.UiRenderer.A(bidButton, this.pointerPosition) ? new Microsoft.Xna.Framework.Color(70, 170, 235) : new Microsoft.Xna.Framework.Color(40, 140, 215)), this.ui.A(8f));
this.ui.A(this.isSubmitting ? dop("보내는 중…") : dop("입찰하기"), bidButton, 15f, canBid ? Microsoft.Xna.Framework.Color.White : new Microsoft.Xna.Framework.Color(150, 160, 170));
if (bidClicked)
{
// A missing photo gets its own notice even when other conditions would also block the bid; any
// other blocked click is ignored silently.
if (this.photoPath == null)
{
this.ShowNotice(dop("광고할 사진을 먼저 첨부해 주세요"), null);
return;
}
else if (canBid)
{
this.CloseBoardSession();
// While `isSubmitting` is true, `canBid` stays false and the photo box ignores clicks, so a second
// bid cannot be sent from this panel.
this.isSubmitting = true;
// The link text is trimmed before sending, so a draft of only spaces goes out as an empty string.
this.bqt.A(this.accountId, this.draftBid, this.photoPath, this.adDraft.fig.Trim());
}
}
}
/// <summary>
/// Shows the selected ad full screen over a dimmed backdrop, with a close button and an optional
/// link button. Clearing `selectedAdKey` is what closes it.
/// </summary>
private void DrawAdPreview(Microsoft.Xna.Framework.Graphics.Viewport viewport)
{
if (!this.HasShopTarget()) return;
MainGame.AdEntry entry;
// A key with no entry, or an entry without a texture, clears the selection so the overlay stops
// drawing on the next frame.
if (!this.PlayerStates.TryGetValue(this.selectedAdKey, out entry) || entry.SecondaryTexture == null)
{
this.selectedAdKey = "";
return;
}
this.ui.A(viewport, (byte)170);
int maxWidth = viewport.Width - this.ui.A(40f);
int maxHeight = viewport.Height - this.ui.A(140f);
// Fits the image inside the free area without distortion. For example, a 400x200 texture with
// 1000x500 available gives `min(2.5, 2.5)` = 2.5.
float scale = System.Math.Min((float)maxWidth / (float)entry.SecondaryTexture.Width, (float)maxHeight / (float)entry.SecondaryTexture.Height);
// Upscaling is capped at 3x so small ads are not blown up past that.
scale = System.Math.Min(scale, 3f);
int width = (int)((float)entry.SecondaryTexture.Width * scale);
int height = (int)((float)entry.SecondaryTexture.Height * scale);
Microsoft.Xna.Framework.Rectangle imageRect = new Microsoft.Xna.Framework.Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2 - this.ui.A(30f), width, height);
this.spriteBatch.Draw(entry.SecondaryTexture, imageRect, Microsoft.Xna.Framework.Color.White);
this.ui.A(this.A("{0} 님의 광고", new object[] { entry.Title }), new Microsoft.Xna.Framework.Rectangle(0, imageRect.Bottom + this.ui.A(8f), viewport.Width, this.ui.A(22f)), 14f, Microsoft.Xna.Framework.Color.White);
int buttonWidth = this.ui.A(140f);
int buttonHeight = this.ui.A(40f);
int buttonY = imageRect.Bottom + this.ui.A(36f);
// `Subtitle` is what `OpenUrl` receives. When it is empty, only the close button is drawn and the
// row is centred on that single button.
bool hasLink = entry.Subtitle.Length > 0;
int rowWidth = hasLink ? buttonWidth * 2 + this.ui.A(12f) : buttonWidth;
int rowX = (viewport.Width - rowWidth) / 2;
if (this.ui.b(new Microsoft.Xna.Framework.Rectangle(rowX, buttonY, buttonWidth, buttonHeight), dop("닫기"), 15f))
{
this.selectedAdKey = "";
return;
}
if (hasLink && this.ui.b(new Microsoft.Xna.Framework.Rectangle(rowX + buttonWidth + this.ui.A(12f), buttonY, buttonWidth, buttonHeight), dop("링크 열기"), 15f))
{
this.OpenUrl(entry.Subtitle);
}
}
/// <summary>
/// Runs only when `screenshotPending` is set, for example by the /스샷 command. The flag is cleared
/// before any work, so a failure is not retried every frame.
/// </summary>
private void SaveScreenshot()
{
if (!this.screenshotPending) return;
this.screenshotPending = false;
try
{
Microsoft.Xna.Framework.Graphics.PresentationParameters parameters = this.GraphicsDevice.PresentationParameters;
int width = parameters.BackBufferWidth;
int height = parameters.BackBufferHeight;
Microsoft.Xna.Framework.Color[] pixels = new Microsoft.Xna.Framework.Color[width * height];
// Copies the back buffer as it stands at the moment of the call into `pixels`.
this.GraphicsDevice.GetBackBufferData<Microsoft.Xna.Framework.Color>(pixels);
using (Microsoft.Xna.Framework.Graphics.Texture2D texture = new Microsoft.Xna.Framework.Graphics.Texture2D(this.GraphicsDevice, width, height))
{
texture.SetData<Microsoft.Xna.Framework.Color>(pixels);
// Names the file by local hours, minutes and seconds only, so two shots within the same second
// overwrite each other.
string path = System.IO.Path.Combine(System.AppContext.BaseDirectory, $"shot-{System.DateTime.Now:HHmmss}.png");
using (System.IO.FileStream stream = System.IO.File.Create(path))
{
texture.SaveAsPng(stream, width, height);
System.Console.WriteLine("[shot] " + path);
// Also writes each entry's `dot` texture beside the shot. Colons in keys are replaced with
// underscores because Windows does not allow them in file names.
foreach (System.Collections.Generic.KeyValuePair<string, MainGame.AdEntry> pair in this.PlayerStates)
{
pair.Deconstruct(out string key, out MainGame.AdEntry entry);
Microsoft.Xna.Framework.Graphics.Texture2D adTexture = entry.dot;
if (adTexture != null && !adTexture.IsDisposed)
using (System.IO.FileStream adStream = System.IO.File.Create(System.IO.Path.Combine(System.AppContext.BaseDirectory, "shot-ad-" + key.Replace(':', '_') + ".png")))
{
adTexture.SaveAsPng(adStream, adTexture.Width, adTexture.Height);
}
}
}
}
}
catch (System.Exception ex)
{
// Any failure, from the read-back or from file writes, is only logged to the console.
System.Console.WriteLine("[shot] 실패 " + ex.Message);
}
}
/// <summary>
/// Builds a pixel mask over all non-skipped pieces and returns the largest axis-aligned rectangle
/// made only of near-black opaque pixels, offset by the pieces' minimum corner. The out `width` and
/// `height` give the mask's bounding size, not the size of the returned rectangle.
/// </summary>
private Microsoft.Xna.Framework.Rectangle FindLargestFreeRect(uint objectId, uint subId, out int width, out int height)
{
width = height = 0;
System.Collections.Generic.List<global::b.AssetPiece> pieces = this.mapRenderer.a(objectId, subId, -1);
if (pieces == null || pieces.Count == 0) return Microsoft.Xna.Framework.Rectangle.Empty;
int minX = int.MaxValue;
int minY = int.MaxValue;
int maxX = int.MinValue;
int maxY = int.MinValue;
foreach (global::b.AssetPiece piece in pieces)
{
// Pieces with `fek` set are left out of both the bounds and the mask.
if (piece.fek) continue;
minX = System.Math.Min(minX, piece.feh);
minY = System.Math.Min(minY, piece.fei);
maxX = System.Math.Max(maxX, piece.feh + piece.A());
maxY = System.Math.Max(maxY, piece.fei + piece.a());
}
// `minX` stays at `int.MaxValue` when every piece was skipped, so this also catches the case where
// nothing was measured.
if (minX >= maxX || minY >= maxY) return Microsoft.Xna.Framework.Rectangle.Empty;
width = maxX - minX;
height = maxY - minY;
// Rejects bounds over 2048 on either side, capping the mask at about 4 MB. `width` and `height`
// still hold the bounds even though `Empty` is returned.
if (width > 2048 || height > 2048) return Microsoft.Xna.Framework.Rectangle.Empty;
byte[] mask = new byte[width * height];
foreach (global::b.AssetPiece piece in pieces)
{
if (piece.fek || piece.feg.Width <= 0 || piece.feg.Height <= 0) continue;
Microsoft.Xna.Framework.Color[] pixels = new Microsoft.Xna.Framework.Color[piece.feg.Width * piece.feg.Height];
try
{
// Reads only the piece's source region `feg` from texture `fef`. A piece whose read throws is
// skipped rather than aborting the search.
piece.fef.GetData<Microsoft.Xna.Framework.Color>(0, new System.Nullable<Microsoft.Xna.Framework.Rectangle>(piece.feg), pixels, 0, pixels.Length);
}
catch
{
continue;
}
// Maps each destination pixel back to a source pixel; the 0.01 floor avoids dividing by zero. For
// example, `fel` 2 gives 0.5, so destination column 5 reads source column 2.
float inverseScale = 1f / System.Math.Max(0.01f, piece.fel);
for (int row = 0; row < piece.a(); row++)
{
for (int col = 0; col < piece.A(); col++)
{
int srcX = System.Math.Min(piece.feg.Width - 1, (int)((float)col * inverseScale));
int srcY = System.Math.Min(piece.feg.Height - 1, (int)((float)row * inverseScale));
Microsoft.Xna.Framework.Color color = pixels[srcY * piece.feg.Width + srcX];
// Pixels with alpha under 200 leave the mask cell at 0.
if (color.A < 200) continue;
int maskX = piece.feh - minX + col;
int maskY = piece.fei - minY + row;
if (maskX < 0 || maskX >= width || maskY < 0 || maskY >= height) continue;
// Near-black pixels (R+G+B under 48) are marked 1 and other opaque pixels 2. Where pieces overlap,
// later pieces overwrite earlier ones.
mask[maskY * width + maskX] = (byte)((color.R + color.G + color.B < 48) ? 1 : 2);
}
}
}
int[] heights = new int[width];
int bestArea = 0;
Microsoft.Xna.Framework.Rectangle best = Microsoft.Xna.Framework.Rectangle.Empty;
System.Collections.Generic.Stack<int> stack = new System.Collections.Generic.Stack<int>();
for (int row = 0; row < height; row++)
{
// `heights[col]` counts consecutive 1-cells ending at this row. Any cell that is not 1 resets the
// column to 0.
for (int col = 0; col < width; col++) heights[col] = ((mask[row * width + col] == 1) ? (heights[col] + 1) : 0);
stack.Clear();
// The extra pass at `col == width` uses height 0 to flush every bar still on the stack.
for (int col = 0; col <= width; col++)
{
int current = (col == width) ? 0 : heights[col];
// The stack keeps column indices in increasing height order. Popping a bar gives the widest
// rectangle of that height that ends before `col`. For heights [2,3,1], the pops give areas 3, 4
// and 3, so the best is 2 wide by 2 high.
while (stack.Count > 0 && heights[stack.Peek()] >= current)
{
int top = stack.Pop();
int barHeight = heights[top];
int start = (stack.Count == 0) ? 0 : (stack.Peek() + 1);
int barWidth = col - start;
int area = barWidth * barHeight;
// Strict `>` keeps the first rectangle found among equal areas, and zero-height bars are ignored.
if (area > bestArea && barHeight > 0)
{
bestArea = area;
// The bar ends at `row`, so its top is `row - barHeight + 1`, shifted back into the pieces'
// coordinate space by `minX` and `minY`.
best = new Microsoft.Xna.Framework.Rectangle(start + minX, row - barHeight + 1 + minY, barWidth, barHeight);
}
}
stack.Push(col);
}
}
return best;
}
/// <summary>
/// Splits on spaces, dropping empty tokens, and switches on the first token. Many commands do
/// nothing unless `isDevMode` is set. Unmatched commands are forwarded unchanged when `bS()` is
/// true.
/// </summary>
private void HandleCommand(string command)
{
string[] parts = command.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
if (parts.Length == 0) return;
bool isDev = this.isDevMode;
switch (parts[0])
{
case "/오브젝트위치":
if (isDev && parts.Length >= 2 && uint.TryParse(parts[1], out uint objectId))
{
int variant;
// The variant argument is optional; -1 is passed when it is missing or not an integer.
this.ShowObjectPositions(objectId, parts.Length >= 3 && int.TryParse(parts[2], out variant) ? variant : -1);
}
return;
case "/오브젝트덤프":
// Needs a name plus four integers. Anything shorter or unparsable is ignored silently.
if (isDev && parts.Length >= 6 && int.TryParse(parts[2], out int x) && int.TryParse(parts[3], out int y) && int.TryParse(parts[4], out int w) && int.TryParse(parts[5], out int h))
{
this.A(parts[1], x, y, w, h);
}
return;
case "/전광판찾기":
if (!isDev) return;
this.ShowBoardPositions();
return;
case "/조이몬창":
case "/펫":
this.BeginRefine(0L);
return;
case "/직업창":
if (!isDev) return;
this.SetViewState(global::Client.MainGame.ScreenState.GroupEPrimary, false);
return;
case "/name":
case "/이름":
// /이름 새이름 — 개명(친구들이 보는 표시 이름).
if (parts.Length <= 1) return;
// When `bS()` is true, only the server is told; otherwise the name changes locally. Only the first
// word after the command is used.
if (this.bS())
{
this.bqt.C("/이름 " + parts[1]);
return;
}
this.playerName = parts[1];
return;
case "/menu":
case "/메뉴":
// Assigns `screen` directly, unlike the neighbouring cases that go through `SetViewState`.
this.screen = global::Client.MainGame.ScreenState.GroupBPrimary;
return;
case "/설정":
case "/settings":
this.SetViewState(global::Client.MainGame.ScreenState.GroupCPrimary, false);
return;
case "/inv":
case "/인벤":
this.SetViewState(global::Client.MainGame.ScreenState.GroupBSecondary, false);
return;
case "/bus":
case "/버스":
// Progress is reset before switching, so the screen always starts from zero.
this.busProgress = 0f;
this.SetViewState(global::Client.MainGame.ScreenState.GroupASecondary, false);
return;
case "/light":
case "/조명":
this.isLightingOn = !this.isLightingOn;
this.ShowNotice(this.isLightingOn ? dop("[지역조명] 가로등 주변 밝히기 ON") : dop("[지역조명] 가로등 주변 밝히기 OFF"), null);
return;
case "/투명도":
if (this.IsMobilePlatform() || parts.Length <= 1 || !int.TryParse(parts[1], out var percent)) return;
// Clamps the percentage to 20–100 before scaling, so "/투명도 5" gives an opacity of 0.2 and the
// window never becomes fully invisible.
this.ApplyWindowOpacity(System.Math.Clamp(percent, 20, 100) / 100f);
return;
case "/월루":
if (this.IsMobilePlatform()) return;
// `Substring(3)` skips the three characters of "/월루" in the raw text. Null is passed when nothing
// follows it.
this.ToggleExcelDocument(command.Length > 3 ? command.Substring(3).Trim() : null);
return;
case "/zoom":
case "/줌":
// 화면 배율 고정 — /줌 1, /줌 0.75, /줌 2 (범위 0.5~4).
if (this.IsMobilePlatform() || parts.Length <= 1 || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var zoom)) return;
this.scaler.enl = System.Math.Clamp(zoom, 0.5f, 4f);
return;
case "/접속":
case "/connect":
if (!isDev) return;
// Without an argument, a fixed default address is used.
this.K(parts.Length > 1 ? parts[1] : "wss://lobby.example:5300/ws");
return;
case "/글로우":
if (!isDev) return;
this.ShowNotice($"[glow] 서버목록 {this.serverIds.Count}개" + $" · 화면 {this.screenRegions.Count}곳" + $" · walk={(this.bnv is null ? "없음" : "있음")} · 맵 {this.currentMapName}", null);
return;
case "/로컬":
if (!isDev) return;
this.K("ws://127.0.0.1:5299/ws");
return;
case "/맵":
case "/map":
if (!isDev || parts.Length <= 1) return;
// `?.` turns the command into a no-op when `bqt` is null.
this.bqt?.d(parts[1]);
return;
case "/sever":
case "/끊기":
if (!isDev) return;
// The duration defaults to 5 seconds when it is missing or not a number.
this.bqt?.A(parts.Length > 1 && float.TryParse(parts[1], out float seconds) ? seconds : 5f);
return;
case "/광고시험":
if (!isDev || parts.Length <= 1) return;
// Rejoins the remaining tokens with single spaces, so runs of spaces in the original text collapse
// to one.
this.SetCurrentAd(string.Join(' ', parts, 1, parts.Length - 1));
return;
case "/전광판창":
if (!isDev) return;
this.OpenFirstBoard();
return;
case "/스샷":
if (!isDev) return;
this.screenshotPending = true;
return;
case "/warp":
case "/워프":
// Both coordinates must parse as integers, or the warp is skipped.
if (!isDev || parts.Length <= 2 || !int.TryParse(parts[1], out var warpX) || !int.TryParse(parts[2], out var warpY)) return;
this.brj.a(warpX, warpY);
return;
default:
if (this.bS()) this.bqt.C(command);
return;
}
}
/// <summary>
/// Only locks on Windows desktop builds, and records `cursorLockActive` for `UpdateFrame` and
/// `DisableCursorLock`.
/// </summary>
private void EnableCursorLock()
{
if (this.IsMobilePlatform()) return;
if (!System.OperatingSystem.IsWindows()) return;
CursorLock.a();
this.cursorLockActive = true;
}
private void DisableCursorLock()
{
if (!this.cursorLockActive) return;
if (!System.OperatingSystem.IsWindows()) return;
CursorLock.A(false);
CursorLock.B();
}
/// <summary>
/// Per-frame pacing. It skips drawing while hidden, picks a frame interval from visibility, focus
/// and settings, lets `UpdateVsyncPacing` decide whether vsync should be off, then sleeps via
/// `LimitFrameRate`.
/// </summary>
private void UpdateFrame()
{
if (this.IsMobilePlatform()) return;
bool hidden = global::b.WindowHelper.D(base.Window.Handle);
// Focus also counts when the foreground window is owned by this process, not only when `IsActive`
// is true.
bool focused = base.IsActive || this.IsForegroundWindowOwned();
if (hidden)
{
base.SuppressDraw();
}
if (this.cursorLockActive && System.OperatingSystem.IsWindows())
{
CursorLock.A(hidden && !focused);
}
// The non-short-circuit `|` makes `UpdateVsyncPacing` run every frame, keeping its frame-time
// tracking continuous even when the left side already decides.
bool disableVsync = (focused && !base.IsActive && !hidden && System.OperatingSystem.IsWindows()) | this.UpdateVsyncPacing(hidden, focused);
long start = System.Diagnostics.Stopwatch.GetTimestamp();
this.ApplyVsyncState(disableVsync);
// `lastFrameMs` times only the `ApplyVsyncState` call, not the whole frame.
this.lastFrameMs = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
// Hidden and unfocused frames wait 90 ms (about 11 fps); unfocused frames wait 33 ms (about 30
// fps); focused frames follow the fps setting.
int interval = (hidden && !focused) ? 90 : ((!focused) ? 33 : this.GetFrameCapInterval());
// With vsync off and no cap, 7 ms (about 140 fps) is used so the loop does not spin unthrottled.
if (disableVsync && interval <= 0) interval = 7;
this.LimitFrameRate(interval);
}
private string FormatStallStatus()
{
// Formats as "episodes/flag", for example "2/1" after two stalls with vsync currently off.
return $"{this.stallEpisodes}/{(this.isVsyncDisabled ? 1 : 0)}";
}
/// <summary>
/// A state machine. Eight consecutive slow frames turn vsync off. If frames are still slow within 5
/// seconds, vsync is turned back on and a 10-minute cooldown starts. Otherwise vsync comes back
/// after 30 minutes.
/// </summary>
private bool UpdateVsyncPacing(bool hidden, bool focused)
{
if (!System.OperatingSystem.IsWindows() || !this.GraphicsManager.SynchronizeWithVerticalRetrace)
{
this.isVsyncDisabled = false;
this.stallFrames = 0;
return false;
}
long now = System.Diagnostics.Stopwatch.GetTimestamp();
// The first call has no previous tick, so its elapsed time counts as 0, not a stall.
double elapsedMs = this.lastVsyncTick == 0L ? 0.0 : (now - this.lastVsyncTick) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
this.lastVsyncTick = now;
if (hidden || !focused)
{
// Hidden or unfocused frames clear the streak but keep the current decision.
this.stallFrames = 0;
return this.isVsyncDisabled;
}
// Only gaps between 50 ms and 1 s count as slow. Longer gaps look like pauses and break the
// streak.
if (elapsedMs > 50.0 && elapsedMs < 1000.0) this.stallFrames++;
else this.stallFrames = 0;
if (!this.isVsyncDisabled)
{
// Waits for the cooldown set by a failed attempt before trying again.
if (this.stallFrames >= 8 && now >= this.vsyncCooldownUntil)
{
this.isVsyncDisabled = true;
this.isStallRecovering = true;
this.stallStartTick = now;
this.stallFrames = 0;
this.stallEpisodes++;
LogBoot($"[pace] 수직동기 정체 — 50ms 넘는 프레임 8연속, 수직동기 끔({this.stallEpisodes}번째)");
}
return this.isVsyncDisabled;
}
if (this.isStallRecovering)
{
if (this.stallFrames >= 8)
{
this.isVsyncDisabled = false;
this.isStallRecovering = false;
this.stallFrames = 0;
// The cooldown is 10 minutes of Stopwatch ticks, counted from now.
this.vsyncCooldownUntil = now + System.Diagnostics.Stopwatch.Frequency * 60L * 10L;
LogBoot("[pace] 수직동기를 꺼도 느림 — 되돌림");
return false;
}
// After 5 seconds without another slow streak, the change is kept and recovery checking ends.
if (now - this.stallStartTick > System.Diagnostics.Stopwatch.Frequency * 5L) this.isStallRecovering = false;
}
else if (now - this.stallStartTick > System.Diagnostics.Stopwatch.Frequency * 60L * 30L)
{
// Reached 30 minutes after vsync was turned off. Vsync is turned back on to test whether the stall
// has passed.
this.isVsyncDisabled = false;
this.stallFrames = 0;
}
return this.isVsyncDisabled;
}
private void ApplyVsyncState(bool disable)
{
// With vsync off in the graphics settings there is nothing to restore, so the saved interval is
// dropped.
if (!this.GraphicsManager.SynchronizeWithVerticalRetrace) { this.savedVsyncInterval = null; return; }
// When `WindowHelper.B()` yields no int, nothing is changed this frame.
if (global::b.WindowHelper.B() is not int interval) return;
if (disable)
{
// A nonzero value is saved before 0 is passed to `WindowHelper.a`, so it can be restored later.
if (interval == 0) return;
this.savedVsyncInterval = interval;
global::b.WindowHelper.a(0);
return;
}
if (interval != 0) return;
// Restores the saved nonzero value, or 1 when none was saved.
int restored = this.savedVsyncInterval is int saved && saved != 0 ? saved : 1;
global::b.WindowHelper.a(restored);
this.savedVsyncInterval = null;
}
private int GetFrameCapInterval()
{
// A cap of 240 or more means no limit (0). Otherwise the interval is 1000/cap ms, for example 60
// gives 16 and 144 gives 6. A cap of 0 or less is treated as 1, giving 1000 ms.
int cap = this.GetSettingValue("fpsCap");
if (cap >= 240) return 0;
return System.Math.Max(1, 1000 / System.Math.Max(1, cap));
}
private void LimitFrameRate(int intervalMs)
{
// A zero interval clears the deadline so a later cap starts fresh.
if (intervalMs <= 0) { this.nextFrameTick = 0; return; }
long interval = System.Diagnostics.Stopwatch.Frequency * intervalMs / 1000;
long now = System.Diagnostics.Stopwatch.GetTimestamp();
long wait = this.nextFrameTick - now;
// A wait longer than one interval, for example left over from a slower setting, is dropped instead
// of stalling.
if (wait > interval) wait = 0;
// Waits under 1 ms round down to 0 and are skipped, since `Sleep` works in whole milliseconds.
if (wait > 0 && (int)(wait * 1000 / System.Diagnostics.Stopwatch.Frequency) is var sleepMs && sleepMs > 0)
{
try { System.Threading.Thread.Sleep(sleepMs); } catch { }
now = System.Diagnostics.Stopwatch.GetTimestamp();
}
// The next deadline counts from the later of now and the old deadline, so a late frame restarts
// from now rather than rushing to catch up.
this.nextFrameTick = (now > this.nextFrameTick ? now : this.nextFrameTick) + interval;
}
public static void ConfigureIos(string token, string env) { ApplyLaunchConfig(token, env, "ios"); }
public static void ConfigureAndroid(string token) { ApplyLaunchConfig(token, "production", "android"); }
/// <summary>
/// An empty token leaves all settings untouched. Otherwise the three static values are set before
/// `OnRefresh` runs, so the handler sees them.
/// </summary>
private static void ApplyLaunchConfig(string token, string env, string platform)
{
if (string.IsNullOrEmpty(token)) return;
ProcessName = token;
environment = env;
launchPlatform = platform;
if (OnRefresh != null) OnRefresh();
}
private static string GetDeviceFilePath() => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvinex", "device.txt");
/// <summary>
/// Returns the trimmed value, or "" with `failed` taken from `store.A()` when no value is found.
/// Any exception also counts as a failure.
/// </summary>
private static string ReadDeviceIdFromStore(SecretStore store, string key, out bool failed)
{
failed = false;
try
{
if (store.A(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
failed = store.A();
return "";
}
catch
{
failed = true;
return "";
}
}
/// <summary>
/// Reads the plain-text file. Empty content or a "dpapi:" prefix counts as unreadable. A plain
/// value is written to the store, and the file is deleted only if that write reports success.
/// </summary>
private static string ReadDeviceIdFromFile(SecretStore store, string key, string path, out bool unreadable)
{
unreadable = false;
try
{
if (!System.IO.File.Exists(path)) return "";
string content = System.IO.File.ReadAllText(path).Trim();
if (content.Length == 0) { unreadable = true; return ""; }
if (content.StartsWith("dpapi:", StringComparison.Ordinal)) { unreadable = true; return ""; }
if (store.A(key, content)) DeleteFile(path);
return content;
}
catch { unreadable = true; return ""; }
}
/// <summary>
/// Deletes the file only when its trimmed contents equal `value`, so a file holding a different id
/// is kept.
/// </summary>
private static void RemoveFileIfMatches(string path, string value)
{ try { if (System.IO.File.Exists(path) && System.IO.File.ReadAllText(path).Trim() == value) DeleteFile(path); } catch { } }
private static void DeleteFile(string path)
{ try { System.IO.File.Delete(path); } catch { } }
private static string LoadDeviceId(out bool failed) { return LoadDeviceIdWithFallback(out failed, out _); }
/// <summary>
/// With a store, a stored value wins, a store failure stops the search and sets `locked`, and
/// otherwise the file is read and migrated. Without a store, the file is read directly and may be
/// DPAPI-encrypted.
/// </summary>
private static string LoadDeviceIdWithFallback(out bool failed, out bool locked)
{
failed = locked = false;
SecretStore store = DeviceAccess.A;
if (store != null)
{
bool storeFailed;
string stored = ReadDeviceIdFromStore(store, "device", out storeFailed);
// A value found in the store also removes a leftover file holding the same id.
if (stored.Length > 0) { RemoveFileIfMatches(GetDeviceFilePath(), stored); return stored; }
// On a store failure the file is not consulted, so a different id cannot be picked up while the
// store is unreachable.
if (storeFailed) { failed = locked = true; return ""; }
bool fileFailed;
string fromFile = ReadDeviceIdFromFile(store, "device", GetDeviceFilePath(), out fileFailed);
failed = fileFailed;
return fromFile;
}
try
{
string path = GetDeviceFilePath();
if (!System.IO.File.Exists(path)) return "";
string content = System.IO.File.ReadAllText(path).Trim();
if (content.StartsWith("dpapi:"))
{
// DPAPI exists only on Windows; elsewhere an encrypted file cannot be read and counts as a
// failure.
if (!System.OperatingSystem.IsWindows()) { failed = true; return ""; }
try
{
// Decrypts the Base64 payload after the prefix with current-user scope, so only the same Windows
// user can read it.
byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(System.Convert.FromBase64String(content.Substring("dpapi:".Length)), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
return System.Text.Encoding.UTF8.GetString(plain).Trim();
}
catch { failed = true; return ""; }
}
// A plain value is handed to `PersistDeviceId` and still returned.
if (content.Length > 0) PersistDeviceId(content);
if (content.Length == 0) { failed = true; return ""; }
return content;
}
catch { failed = true; return ""; }
}
}
