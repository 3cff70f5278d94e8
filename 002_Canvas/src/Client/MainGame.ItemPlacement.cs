/*
 * Draws the inventory side of the game UI and turns item choices into placement requests. It
 * covers a "+" button and dialog that buy one more inventory slot, a scrollbar for the slot grid,
 * item icons, a lock/unlock dialog, and the flow that places an item on a map cell. Item icons
 * come either from a single cached sprite renderer or from asset tiles. Button handlers share the
 * `clickPending`/`clickPosition` pair and clear it when they act, so one click triggers one
 * action. `RefreshSlotCache` must run before anything reads `inventorySlots` by index.
 * `TryPlaceItem` stores `activeStack` and the pending cell, and
 * `DrawPlacementDialog`/`ConfirmPlacement` later use and clear them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;
namespace Client;
public partial class MainGame : Game {
   [DllImport("user32.dll")]
   private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
   /// <summary>
   /// Does nothing unless the feature is enabled, a close is pending and no chat redraw is forced.
   /// The box is inset from the chat bounds by 0.55 of the fourth tuple value, and its width
   /// shrinks by 1.1 of that value, never below 1. For example, bounds (100, 50, 400, 20) give x =
   /// 111 and width = 378. The size passed last is 60% of the scaled row height, but at least 14.
   /// </summary>
   private void DrawPreviewOverlay(Viewport viewport) {
      if (!IsEnabled() || !isPendingClose || forceChatRedraw) {
         return;
      }
      (float, float, float, float) tuple = GetChatBounds(viewport);
      float item = tuple.Item1;
      float item2 = tuple.Item2;
      float item3 = tuple.Item3;
      float item4 = tuple.Item4;
      float num = item + item4 * 0.55f;
      float pxWidth = (global::System.MathF.Max(1f, item3 - item4 * 1.1f));
      SetPendingBox(num, item2, pxWidth, item4, Math.Max(14, (int)(GetScaledChatRowHeight(viewport) * 0.6f)), false);
   }
   /// <summary>
   /// On desktop the callback gets the viewport unchanged and no scaling is applied. On mobile the
   /// height can lose the keyboard panel's height, and the scale is fitted so a
   /// `baseWidth`×`baseHeight` layout fits inside the insets.
   /// </summary>
   private void WithScaledViewport(Viewport viewport, int baseWidth, int baseHeight, bool reserveKeyboard, Action<Viewport> draw) {
      if (!IsMobilePlatform()) {
         draw(viewport);
         return;
      }
      // A missing `ActivePanel` counts as no keyboard. The reserved height is clamped to `Height -
      // 1`, so the shortened viewport keeps at least 1 pixel.
      float num = (reserveKeyboard ? (ActivePanel?.C() ?? 0f) : 0f);
      int height = System.Math.Max(1, viewport.Height - (int)global::System.Math.Clamp(num, 0f, viewport.Height - 1f));
      Viewport scaledViewport = new Viewport(viewport.X, viewport.Y, viewport.Width, height);
      // The width and height ratios use the same left/right/top/bottom insets that
      // `ClampDialogPosition` uses, plus 16 pixels of padding. The bottom inset is skipped when
      // the keyboard already occupies the bottom. For example, an 816-wide screen with no side
      // insets and `baseWidth` 400 gives (816 - 16) / 400 = 2 on the width axis.
      float val = (global::System.Math.Min((viewport.Width - Layout2.B - Layout2.b - 16f) / baseWidth, (height - Layout2.fie - (num > 0f ? 0f : Layout2.a) - 16f) / baseHeight));
      // The fit factor is kept between 0.5 and 1 relative to ui.FontScale(). The value returned here goes
      // back to ui.B in finally, even if draw throws.
      float num2 = ui.a(global::System.Math.Min(1f, global::System.Math.Max(0.5f, val) / ui.FontScale()));
      try {
         draw(scaledViewport);
      } finally {
         ui.B(num2);
      }
   }
   /// <summary>
   /// Expansion is offered only when the next slot has a positive cost (`eyf`) and the current slot
   /// count `eyd` is below the cap `eye`.
   /// </summary>
   private bool CanExpandInventory() {
      if (inventory.eyf > 0) {
         return inventory.eyd < inventory.eye;
      }
      return false;
   }
   /// <summary>
   /// Returns the horizontal space the button used, so the caller can lay out its header. It
   /// returns 0 when expansion is unavailable.
   /// </summary>
   private int DrawToggleButton(Rectangle bounds) {
      // If more than 0.25 s passed since the last call, the button was not drawn in between, so
      // the dialog toggle is cleared instead of reappearing later.
      if (elapsedSeconds - lastTimeStamp > 0.25f) {
         expandButtonActive = false;
      }
      lastTimeStamp = elapsedSeconds;
      if (!CanExpandInventory()) {
         expandButtonActive = false;
         return 0;
      }
      int num = ui.A(IsMobilePlatform() ? 34f : 28f);
      // The circle sits 12 units from the right edge and is vertically centred in a 46-unit
      // header.
      Rectangle rectangle = new Rectangle(bounds.Right - num - ui.A(12f), bounds.Y + (ui.A(46f) - num) / 2, num, num);
      int num2 = ui.A(IsMobilePlatform() ? 10f : 4f);
      // The hit area is larger than the drawn circle: 10 units of padding on mobile and 4 on
      // desktop.
      Rectangle rectangle2 = new Rectangle(rectangle.X - num2, rectangle.Y - num2, rectangle.Width + num2 * 2, rectangle.Height + num2 * 2);
      bool num3 = UiRenderer.A(rectangle2, pointerPosition);
      ui.A(rectangle, expandButtonActive ? new Color(120, 205, 255) : (num3 ? new Color(100, 195, 255) : new Color(64, 176, 255)), num / 2);
      // The plus sign is two bars: each arm is 26% of the diameter and the thickness is 13%, at
      // least 2. A 28-pixel circle gives a 14×3 horizontal bar and a 3×14 vertical bar.
      int num4 = num * 26 / 100;
      int num5 = Math.Max(2, num * 13 / 100);
      ui.A(new Rectangle(rectangle.Center.X - num4, rectangle.Center.Y - num5 / 2, num4 * 2, num5), Color.White);
      ui.A(new Rectangle(rectangle.Center.X - num5 / 2, rectangle.Center.Y - num4, num5, num4 * 2), Color.White);
      // Both the hover point and the click point must lie in the padded area. Clicks are ignored
      // while dragging, while a stack is held, or while the lock dialog is open. The click is
      // consumed so no other control reacts to it.
      if (clickPending && !ui.IsDragging && num3 && UiRenderer.A(rectangle2, clickPosition) && currentStack == null && lockDialogItemId == 0) {
         expandButtonActive = !expandButtonActive;
         clickPending = false;
      }
      return num + ui.A(18f);
   }
   /// <summary>
   /// Only draws text: the current and next slot counts, and the cost against the balance. The cost
   /// line and hint switch to a warning colour and message when the balance is short. The actual
   /// purchase happens in `DrawExpandButtons`.
   /// </summary>
   private void DrawExpandDialog(Rectangle bounds) {
      int eyd = inventory.eyd;
      long eyf = inventory.eyf;
      bool flag = balance < eyf;
      int num = bounds.X + ui.A(12f);
      int num2 = bounds.Width - ui.A(24f);
      ui.A("+1", new Vector2(bounds.Right - ui.A(12f) - ui.A("+1", 24f), bounds.Y + ui.A(6f)), 24f, new Color(64, 176, 255));
      ui.A(A("아이템창을 한 칸 늘릴까요? ({0}칸 → {1}칸)", ((int)eyd), ((int)(eyd + 1))), new Vector2(num, bounds.Y + ui.A(10f)), 14f, Color.White);
      ui.A(A("비용 {0:#,0} BN (보유 {1:#,0} BN)", ((long)eyf), ((long)balance)), new Vector2(num, bounds.Y + ui.A(32f)), 13f, flag ? new Color(255, 150, 140) : new Color(255, 214, 90));
      ui.a((flag ? dop("BN 이 모자라요") : dop("다음 칸은 더 비싸져요. 늘린 칸은 되돌릴 수 없어요.")), new Rectangle(num, bounds.Y + ui.A(54f), num2, bounds.Height - ui.A(58f)), 12f, new Color(185, 198, 214));
   }
   /// <summary>
   /// Splits the area into two equal buttons with a 10-unit gap. When `blocked` is true, both
   /// buttons still draw but neither acts.
   /// </summary>
   private void DrawExpandButtons(Rectangle bounds, bool blocked) {
      int num = (bounds.Width - ui.A(10f)) / 2;
      if (ui.b(new Rectangle(bounds.X, bounds.Y, num, bounds.Height), dop("취소"), 15f) && !blocked) {
         expandButtonActive = false;
         clickPending = false;
      }
      long eyf = inventory.eyf;
      Rectangle rectangle = new Rectangle(bounds.X + num + ui.A(10f), bounds.Y, num, bounds.Height);
      bool flag = balance < eyf;
      // When the balance is short, `ui.b` is not called at all, so the disabled button never
      // registers a click. The empty-label button is then painted over with its own colour and
      // label.
      bool num2 = !flag && ui.b(rectangle, "", 15f);
      ui.A(rectangle, flag ? new Color(60, 80, 96) : (UiRenderer.A(rectangle, pointerPosition) ? new Color(70, 170, 235) : new Color(40, 140, 215)), ui.A(8f));
      ui.A(dop("늘리기"), rectangle, 15f, flag ? new Color(150, 160, 170) : Color.White);
      if (num2 && !blocked) {
         clickPending = false;
         // Balance and `bS()` are checked again at the moment of sending. If `bS()` fails, the
         // click is still consumed but the dialog stays open.
         if (balance >= eyf && bS()) {
            Listener.A(eyf);
            expandButtonActive = false;
         }
      }
   }
   /// <summary>
   /// Never below 1, and never beyond the slot cache length, so grid loops cannot index past
   /// `inventorySlots`.
   /// </summary>
   private int VisibleSlotCount() {
      return global::System.Math.Clamp(inventory.eyd, 1, inventorySlots.Length);
   }
   /// <summary>
   /// Returns the first visible row. It returns 0, and resets the stored offset, when all rows fit.
   /// For example, 25 slots in 6 columns make 5 rows; with 3 visible rows the result ranges from 0
   /// to 2.
   /// </summary>
   private int DrawItemScrollbar(Rectangle bounds, int columns, int rowHeight, int visibleRows) {
      int num = (VisibleSlotCount() + columns - 1) / columns;
      if (num <= visibleRows || rowHeight <= 0) {
         scrollOffset6 = 0f;
         return 0;
      }
      ui.A(98, bounds, num * rowHeight, ref scrollOffset6);
      // The pixel offset is rounded to whole rows, so the grid scrolls row by row even though
      // `scrollOffset6` is continuous.
      int num2 = global::System.Math.Clamp((int)global::System.MathF.Round(scrollOffset6 / rowHeight), 0, num - visibleRows);
      int num3 = Math.Max(2, ui.A(3f));
      Rectangle rectangle = new Rectangle(bounds.Right + ui.A(3f), bounds.Y, num3, bounds.Height - ui.A(4f));
      ui.A(rectangle, UiRenderer.Steel(70), num3);
      // Thumb height is proportional to the visible share, with a minimum of 14 units. On a
      // 200-pixel track with 3 of 5 rows visible, the thumb is 120 pixels; at row 1 it sits (200 -
      // 120) × 1 / 2 = 40 pixels down.
      int num4 = Math.Max(ui.A(14f), rectangle.Height * visibleRows / num);
      int y = rectangle.Y + (rectangle.Height - num4) * num2 / Math.Max(1, num - visibleRows);
      ui.A(new Rectangle(rectangle.X, y, num3, num4), UiRenderer.C(210), num3);
      return num2;
   }
   /// <summary>
   /// Drops the single cached sprite. Setting `cachedVersion` to -1 ensures the next
   /// `DrawCachedItemSprite` call sees a mismatch and rebuilds.
   /// </summary>
   private void ResetPlacementPreview() {
      itemRenderer?.F();
      itemRenderer = null;
      cpc = null;
      cachedItemId = 0L;
      cachedItemKey = "";
      cachedVersion = -1;
      SourceRects.Clear();
   }
   /// <summary>
   /// A panel at the right edge, 4 units in from every side. Its width is the larger of the height
   /// and 96 units, but at most half the bounds width.
   /// </summary>
   private Rectangle GetSidePanelBounds(Rectangle bounds) {
      int num = ui.A(4f);
      int num2 = global::System.Math.Min(bounds.Width / 2, global::System.Math.Max(bounds.Height, ui.A(96f)));
      return new Rectangle(bounds.Right - num2 - num, bounds.Y + num, num2, bounds.Height - num * 2);
   }
   /// <summary>
   /// Skips drawing when the panel is under 40 units on either side, and draws the icon faded to
   /// 55% alpha.
   /// </summary>
   private void DrawItemPreview(Rectangle bounds, Item item) {
      Rectangle pxRect = GetSidePanelBounds(bounds);
      if (!(pxRect.Width < ui.A(40f)) && !(pxRect.Height < ui.A(40f))) {
         TryDrawItemIcon(pxRect, item, false, 0.55f);
      }
   }
   /// <summary>
   /// Items whose `exs` flag is set and whose `exx` key is non-empty use the cached sprite path;
   /// all others are assembled from asset tiles.
   /// </summary>
   private bool TryDrawItemIcon(Rectangle bounds, Item item, bool immediate = false, float alpha = 1f) {
      if (!item.exs || item.exx.Length <= 0) {
         return DrawItemTiles(bounds, item, alpha);
      }
      return DrawCachedItemSprite(bounds, item, immediate, alpha);
   }
   /// <summary>
   /// Only one item's sprite is cached at a time. The cache key is the item id, the `exx` string
   /// and the `boa.B()` version, and any mismatch rebuilds it.
   /// </summary>
   private bool DrawCachedItemSprite(Rectangle bounds, Item item, bool immediate, float alpha) {
      if (bny == null) {
         return false;
      }
      long tickCount = Environment.TickCount64;
      if (cachedItemId != item.A || cachedItemKey != item.exx || cachedVersion != boa.B()) {
         if (lastItemId != item.A) {
            lastItemId = item.A;
            lastItemChangeTick = tickCount;
         }
         // When the hovered item id changes, rebuilding waits until the id has stayed the same for
         // 130 ms, unless `immediate` is set. Sweeping across slots therefore does not rebuild a
         // renderer per slot. A change of key or version with the same id rebuilds at once.
         if (!immediate && cachedItemId != item.A && tickCount - lastItemChangeTick < 130) {
            return false;
         }
         ResetPlacementPreview();
         cpc = A(item.exx, item.E, item.d, item.exq, out cachedImageId, out cachedSmoothing, (List<int>)null, (Dictionary<int, int>)null);
         itemRenderer = new ItemRenderer(base.GraphicsDevice, bny) { fba = cpc, fbb = true };
         cachedItemId = item.A;
         cachedItemKey = item.exx;
         cachedVersion = boa.B();
      }
      if (cpc == null || itemRenderer == null) {
         return false;
      }
      uint num = (uint)cachedImageId;
      uint[] array = bny.A(num, 2, cachedSmoothing);
      if (array == null || array.Length == 0) {
         return false;
      }
      // The frame is picked by `frameIndex` modulo the frame count, so any frame counter value
      // maps to a valid frame.
      uint num2 = array[frameIndex % array.Length];
      List<AssetPiece> list = itemRenderer.A(num, num2, true, -1);
      if (list == null || list.Count == 0) {
         return false;
      }
      Rectangle val = A(num, array);
      if (val.Width <= 0 || val.Height <= 0) {
         return false;
      }
      // The largest allowed scale is 4× for `immediate` draws and 1.4× otherwise, times the UI
      // scale. It is lowered to the 96% fit when that is smaller. For 100×100 bounds and a 50×40
      // sprite, the fit is min(2, 2.5) × 0.96 = 1.92, so at UI scale 1 the 1.4 cap stays.
      float num3 = ((immediate ? 4f : 1.4f) * (ui.A(100f) / 100f));
      float num4 = (global::System.MathF.Min((float)bounds.Width / (float)val.Width, (float)bounds.Height / (float)val.Height) * 0.96f);
      if (num4 > 0f && num4 < num3) {
         num3 = num4;
      }
      // These offsets map the centre of the sprite's bounding box onto the centre of `bounds`.
      float num5 = (bounds.X + (float)bounds.Width / 2f - (val.X + (float)val.Width / 2f) * num3);
      float num6 = (bounds.Y + (float)bounds.Height / 2f - (val.Y + (float)val.Height / 2f) * num3);
      A(bounds, list, num5, num6, num3, -1, alpha);
      return true;
   }
   private bool DrawItemTiles(Rectangle bounds, Item item, float alpha) {
      uint? ext = item.ext;
      (byte, byte, byte)? tint = ext.HasValue ? ((byte)(ext.GetValueOrDefault() >> 16), (byte)(ext.GetValueOrDefault() >> 8), (byte)ext.GetValueOrDefault()) : null;
      List<AssetPiece> list = assetHost.A(item.b, (uint)item.exp, tint, animationTick, item.exq, -1, 0);
      if (list == null || list.Count == 0) {
         return false;
      }
      Rectangle val = assetHost.A(item.b, (uint)item.exp, item.exq);
      float num2;
      float num3;
      float num;
      float num4;
      // If the asset reports no usable bounds, the box is the union of all pieces, at least 1×1 so
      // the scale division below cannot divide by zero.
      if (val.Width > 0 && val.Height > 0) {
         num2 = (float)val.X;
         num3 = (float)val.Y;
         num = (float)val.Width;
         num4 = (float)val.Height;
      } else {
         float num5 = float.MinValue;
         float num6 = float.MinValue;
         num2 = float.MaxValue;
         num3 = float.MaxValue;
         foreach (AssetPiece piece in list) {
            num2 = global::System.Math.Min(num2, (float)piece.feh);
            num3 = global::System.Math.Min(num3, (float)piece.fei);
            num5 = global::System.Math.Max(num5, (float)(piece.feh + piece.A()));
            num6 = global::System.Math.Max(num6, (float)(piece.fei + piece.a()));
         }
         num = global::System.Math.Max(1f, (num5 - num2));
         num4 = (global::System.Math.Max(1f, (num6 - num3)));
      }
      // Fits at 96% of the bounds, capped at 2× the UI scale. Unlike the sprite path, there is no
      // larger cap for immediate draws.
      float num7 = global::System.Math.Min((float)bounds.Width / num, (float)bounds.Height / num4) * 0.96f;
      num7 = global::System.Math.Min(num7, 2f * (ui.A(100f) / 100f));
      float num8 = (bounds.X + (float)bounds.Width / 2f - (num2 + num / 2f) * num7);
      float num9 = (bounds.Y + (float)bounds.Height / 2f - (num3 + num4 / 2f) * num7);
      // The value returned by `ui.d(bounds)` is handed back to `ui.E` after the loop. Each piece
      // is drawn at least 1 pixel wide and high, with its own alpha multiplied by `alpha`.
      Rectangle val2 = ui.d(bounds);
      foreach (AssetPiece piece2 in list) {
         spriteBatch.Draw(piece2.fef, new Rectangle((int)(num8 + (float)piece2.feh * num7), (int)(num9 + (float)piece2.fei * num7), global::System.Math.Max(1, (int)((float)piece2.A() * num7)), global::System.Math.Max(1, (int)((float)piece2.a() * num7))), piece2.feg, Color.White * (piece2.fej * alpha));
      }
      ui.E(val2);
      return true;
   }
   /// <summary>
   /// Ids of 0 or below are ignored, because 0 means "no dialog" in `lockDialogItemId`. Opening the
   /// dialog consumes the click, turns off auto-equip and resets interaction state.
   /// </summary>
   private void OpenLockDialog(Item item) {
      if (item.A <= 0) {
         return;
      }
      lockDialogItemId = item.A;
      clickPending = false;
      allowAutoEquip = false;
      ResetInteractionState();
   }
   /// <summary>
   /// Only sends the request when `bS()` allows it. No local item state changes here.
   /// </summary>
   internal void SetItemLock(long itemId, bool locked) {
      if (bS()) {
         Listener.b(itemId, locked);
      }
   }
   /// <summary>
   /// The item is looked up again by id every frame. If it has left the inventory, the dialog
   /// closes itself.
   /// </summary>
   private void DrawLockDialog(Viewport viewport) {
      if (lockDialogItemId == 0) {
         return;
      }
      Item item = null;
      foreach (Item entry in inventory.a()) {
         if (entry.A == lockDialogItemId) {
            item = entry;
            break;
         }
      }
      if (item == null) {
         lockDialogItemId = 0L;
         return;
      }
      ui.A(viewport, 140);
      int num = Math.Min(ui.A(340f), viewport.Width - ui.A(18f));
      int num2 = ui.A(232f);
      Rectangle rectangle = new Rectangle((viewport.Width - num) / 2, (viewport.Height - num2) / 2, num, num2);
      ui.f(rectangle);
      ui.A(item.exw ? dop("아이템 잠금 풀기") : dop("아이템 잠금"), new Rectangle(rectangle.X, rectangle.Y + ui.A(14f), num, ui.A(28f)), 19f, UiRenderer.TextLight);
      int num3 = rectangle.X + ui.A(16f);
      int num4 = num - ui.A(32f);
      Rectangle rectangle2 = new Rectangle(num3, rectangle.Y + ui.A(52f), ui.A(44f), ui.A(44f));
      ui.A(rectangle2, UiRenderer.Steel(70), ui.A(6f));
      DrawStackItem(rectangle2, item);
      ui.A(item.exn, new Vector2(rectangle2.Right + ui.A(10f), rectangle2.Y + ui.A(12f)), 15f, Color.White);
      ui.B((item.exw ? dop("잠금을 풀면 다시 재료로 쓰거나 교환·좌판·판매하거나 바닥에 놓을 수 있어요.") : dop("잠근 아이템은 재료로 쓰거나 교환·좌판·판매하거나 바닥에 놓을 수 없어요.\n입거나 쓰는 건 그대로 돼요.")), new Rectangle(num3, rectangle2.Bottom + ui.A(10f), num4, ui.A(48f)), 12f, new Color(190, 202, 218));
      int num5 = ui.A(42f);
      int num6 = rectangle.Bottom - num5 - ui.A(14f);
      int num7 = (num4 - ui.A(10f)) / 2;
      if (ui.b(new Rectangle(num3, num6, num7, num5), dop("취소"), 15f)) {
         lockDialogItemId = 0L;
      }
      Rectangle confirmRect = new Rectangle(num3 + num7 + ui.A(10f), num6, num7, num5);
      // The lock action uses the `ui.B` button style and the unlock action uses `ui.b`. Either one
      // sends the inverse of the current `exw` and closes the dialog without waiting for a reply.
      if (item.exw ? ui.b(confirmRect, dop("잠금 풀기"), 15f) : ui.B(confirmRect, dop("잠그기"), 15f)) {
         SetItemLock(item.A, !item.exw);
         lockDialogItemId = 0L;
      }
   }
   /// <summary>
   /// Draws a shape from rectangles: an arch of three thin bars over a rounded body, with a dark
   /// vertical slot in the body. At a 48-pixel width (when 9 units is smaller), the body is 12×9
   /// and the arch is 7 wide and 6 high.
   /// </summary>
   private void DrawCountBadge(Rectangle bounds) {
      int num = Math.Max(ui.A(9f), bounds.Width / 4);
      int num2 = Math.Max(ui.A(7f), num * 3 / 4);
      int num3 = bounds.X + ui.A(3f);
      int num4 = bounds.Y + ui.A(3f) + num2 * 2 / 3;
      int num5 = Math.Max(1, ui.A(2f));
      Color color = new Color(255, 206, 84);
      Color color2 = new Color(20, 16, 8, 220);
      int num6 = num * 3 / 5;
      int num7 = num3 + (num - num6) / 2;
      int num8 = num2 * 2 / 3;
      ui.A(new Rectangle(num7 - 1, num4 - num8 - 1, num6 + 2, num8 + 2), color2, ui.A(3f));
      ui.A(new Rectangle(num3 - 1, num4 - 1, num + 2, num2 + 2), color2, ui.A(2f));
      ui.A(new Rectangle(num7, num4 - num8, num5, num8 + 1), color, 0);
      ui.A(new Rectangle(num7 + num6 - num5, num4 - num8, num5, num8 + 1), color, 0);
      ui.A(new Rectangle(num7, num4 - num8, num6, num5), color, 0);
      ui.A(new Rectangle(num3, num4, num, num2), color, ui.A(2f));
      ui.A(new Rectangle(num3 + num / 2 - Math.Max(1, num5 / 2), num4 + num2 / 3, Math.Max(1, num5), num2 / 3 + 1), color2, 0);
   }
   /// <summary>
   /// Rebuilds only when the inventory version changes. An item whose `B` lies outside the array is
   /// skipped; the unsigned cast also rejects negative values. If two items share a slot, the later
   /// one wins.
   /// </summary>
   private void RefreshSlotCache() {
      if (slotCacheVersion != inventory.A()) {
         slotCacheVersion = inventory.A();
         Array.Clear(inventorySlots, 0, inventorySlots.Length);
         foreach (Item item in inventory.a()) {
            if ((uint)item.B < (uint)inventorySlots.Length) {
               inventorySlots[item.B] = item;
            }
         }
      }
   }
   /// <summary>
   /// Maps a screen point to a slot index, or -1 when outside the grid, in a gap, or past the last
   /// slot. With a cell size of 40 and a gap of 4, an x offset of 90 gives column 2 (90 % 44 = 2,
   /// inside the cell). An offset of 85 gives 85 % 44 = 41, which is in the gap, so -1.
   /// </summary>
   private int GetSlotIndexAt(float x, float y) {
      if (screen != ScreenState.Grid || cellSize <= 0) {
         return -1;
      }
      int num = (int)x - gridOriginX;
      int num2 = (int)y - gridOriginY;
      if (num < 0 || num2 < 0) {
         return -1;
      }
      int num3 = cellSize + cellGap;
      int num4 = num / num3;
      int num5 = num2 / num3;
      if (num4 >= columnCount || num % num3 >= cellSize || num2 % num3 >= cellSize) {
         return -1;
      }
      int num6 = num5 * columnCount + num4;
      if (num6 >= slotCount) {
         return -1;
      }
      return num6;
   }
   /// <summary>
   /// `position` is an offset from the centred dialog position, so the limits are shifted by the
   /// centring amount. Using `Max` keeps the range valid when the dialog is larger than the
   /// viewport; the dialog is then pinned to the lower limit.
   /// </summary>
   private static Vector2 ClampDialogPosition(Vector2 position, int width, int height, Viewport viewport, int margin = 12) {
      float num = (viewport.Width - width) / 2f;
      float num2 = (viewport.Height - height) / 2f;
      float num3 = ((float)margin + (IsMobilePlatform() ? Layout2.B : 0f) - num);
      float num4 = (viewport.Width - width - margin - (IsMobilePlatform() ? Layout2.b : 0f) - num);
      float num5 = ((float)margin + (IsMobilePlatform() ? Layout2.fie : FallbackZoom()) - num2);
      float num6 = (viewport.Height - height - margin - (IsMobilePlatform() ? Layout2.a : 0f) - num2);
      position.X = global::System.Math.Clamp(position.X, num3, global::System.MathF.Max(num3, num4));
      position.Y = global::System.Math.Clamp(position.Y, num5, global::System.MathF.Max(num5, num6));
      return position;
   }
   /// <summary>
   /// Modal confirmation shown while `activeStack` is set. Cancel only clears it, and confirm sends
   /// the stored item and cell.
   /// </summary>
   private void DrawPlacementDialog(Viewport viewport) {
      Item i = activeStack;
      if (i == null) {
         return;
      }
      ui.A(viewport, 120);
      int num = ui.A(320f);
      int num2 = ui.A(180f);
      Rectangle rectangle = new Rectangle((viewport.Width - num) / 2, (viewport.Height - num2) / 2, num, num2);
      ui.f(rectangle);
      ui.A(dop("맵에 놓기"), new Rectangle(rectangle.X, rectangle.Y + ui.A(16f), rectangle.Width, ui.A(28f)), 18f, UiRenderer.TextLight);
      ui.A(A("'{0}'을(를) 맵에 놓으시겠습니까?", i.exn), new Rectangle(rectangle.X, rectangle.Y + ui.A(60f), rectangle.Width, ui.A(26f)), 15f, Color.White);
      int num3 = rectangle.X + ui.A(16f);
      int num4 = rectangle.Width - ui.A(32f);
      int num5 = ui.A(46f);
      int num6 = (num4 - ui.A(10f)) / 2;
      int num7 = rectangle.Bottom - num5 - ui.A(14f);
      if (ui.b(new Rectangle(num3, num7, num6, num5), dop("취소"), 15f)) {
         activeStack = null;
      }
      if (ui.b(new Rectangle(num3 + num6 + ui.A(10f), num7, num6, num5), dop("놓기"), 15f)) {
         ConfirmPlacement();
      }
   }
   private void ConfirmPlacement() {
      Item i = activeStack;
      if (i != null) {
         A(i, pendingCellX, pendingCellY);
         activeStack = null;
      }
   }
   /// <summary>
   /// Returns true only when a confirmation is now pending. When the drop-confirm setting is off,
   /// the item is sent straight away and the method returns false, so callers do not reset
   /// interaction for it. Locked items are refused with a notice.
   /// </summary>
   private bool TryPlaceItem(Item item, int cellX, int cellY) {
      if (item.exw) {
         ShowNotice(dop("잠근 아이템이에요 — 아이템창에서 잠금을 풀면 쓸 수 있어요"), null);
         return false;
      }
      if (!IsSettingEnabled("confirmItemDrop")) {
         A(item, cellX, cellY);
         return false;
      }
      activeStack = item;
      pendingCellX = cellX;
      pendingCellY = cellY;
      return true;
   }
   /// <summary>
   /// Also true when the grid tab is not the current screen but `ReadTabFlag` reports it as
   /// available.
   /// </summary>
   private bool IsGridModeActive() {
      if (screen == ScreenState.Grid) {
         return true;
      }
      bool available = false;
      ReadTabFlag(ScreenState.Grid, ref available);
      return available;
   }
   /// <summary>
   /// Shift inverts the default. With `bulkMoveDefault` off, only Shift requests bulk; with it on,
   /// Shift turns bulk off. Mobile has no keyboard check, so the setting alone decides.
   /// </summary>
   private bool IsBulkMoveRequested() {
      bool flag = false;
      if (!IsMobilePlatform()) {
         KeyboardState state = Keyboard.GetState();
         flag = state.IsKeyDown(Keys.LeftShift) || state.IsKeyDown(Keys.RightShift);
      }
      if (!IsSettingEnabled("bulkMoveDefault")) {
         return flag;
      }
      return !flag;
   }
   /// <summary>
   /// Returns false only when no movable item exists. A pending confirmation or an invalid cell
   /// still counts as handled.
   /// </summary>
   private bool TryPlaceAtCursor(Vector2 worldPosition) {
      if (activeStack != null) {
         return true;
      }
      RefreshSlotCache();
      // A changed slot cache restarts the search, so indices from an older layout are not reused.
      if (slotCacheVersion != lastSlotCacheVersion) {
         lastSlotCacheVersion = slotCacheVersion;
         nextSearchIndex = 0;
      }
      // Searching continues from after the last placed slot and wraps to 0 once. Repeated calls
      // therefore place successive items instead of the same one.
      int num = FindNextMovableSlot(nextSearchIndex);
      if (num < 0) {
         num = FindNextMovableSlot(0);
      }
      Item i;
      if (num < 0 || (i = inventorySlots[num]) == null) {
         return false;
      }
      // World coordinates map to cells by dividing by 32, so (70, 100) becomes cell (2, 3).
      int num2 = (int)(worldPosition.X / 32f);
      int num3 = (int)(worldPosition.Y / 32f);
      if (!D(num2, num3) || IsTileOccupied(num2, num3, null)) {
         ShowNotice(dop("그 위치에는 놓을 수 없습니다."), null);
         return true;
      }
      // The search advances only after a valid target cell. A rejected cell retries the same item
      // next time.
      nextSearchIndex = num + 1;
      if (TryPlaceItem(i, num2, num3)) {
         ResetInteractionState();
      }
      return true;
   }
   private int FindNextMovableSlot(int start) {
      for (int i = Math.Max(0, start); i < inventorySlots.Length; i++) {
         Item i2 = inventorySlots[i];
         if (i2 != null && CanMoveItem(i2)) {
            return i;
         }
      }
      return -1;
   }
   /// <summary>
   /// Worn, listed, material-queued and locked items cannot move. Items with a location set must be
   /// in "inventory"; an empty location counts as inventory.
   /// </summary>
   private bool CanMoveItem(Item item) {
      if (!IsWornItem(item) && !IsItemListed(item.A) && !IsMaterialQueued(item.A) && !item.exw) {
         if (!string.IsNullOrEmpty(item.exm)) {
            return item.exm == "inventory";
         }
         return true;
      }
      return false;
   }
   /// <summary>
   /// A `selectedItemId` of 0 means no selection. Otherwise this is a linear scan of the inventory,
   /// returning null if the item is gone.
   /// </summary>
   private Item FindSelectedItem() {
      if (selectedItemId == 0L) {
         return null;
      }
      foreach (Item item in inventory.a()) {
         if (item.A == selectedItemId) {
            return item;
         }
      }
      return null;
   }
   /// <summary>
   /// Capacity is clamped to between 1 and 60, independent of the slot cache length. Only items in
   /// the inventory location, or with no location, mark a slot as used. Returns the lowest free
   /// index, or -1 when all are used.
   /// </summary>
   private int FindFreeSlot2() {
      int num = Math.Clamp(inventory.eyd, 1, 60);
      bool[] array = new bool[num];
      foreach (Item item in inventory.a()) {
         if ((item.exm == "inventory" || string.IsNullOrEmpty(item.exm)) && (uint)item.B < (uint)num) {
            array[item.B] = true;
         }
      }
      for (int i = 0; i < num; i++) {
         if (!array[i]) {
            return i;
         }
      }
      return -1;
   }
   /// <summary>
   /// Maps a server error code to a localized message. An unknown or null code falls through to the
   /// generic failure text.
   /// </summary>
   private static string GetPlacementErrorMessage(string code) {
      return code switch {
         "no_item" => dop("아이템을 찾을 수 없습니다."), 
         "locked" => dop("잠근 아이템이에요 — 아이템창에서 잠금을 풀면 쓸 수 있어요"), 
         "bound" => dop("귀속 아이템은 내 방 바닥에만 놓을 수 있고, 주인만 주울 수 있어요"), 
         "not_owner" => dop("내가 놓은 아이템만 회수할 수 있습니다."), 
         "not_placeable" => dop("맵에 놓을 수 없는 아이템입니다."), 
         "bad_cell" => dop("그 위치에는 놓을 수 없습니다."), 
         "full" => dop("칸이 가득 찼습니다."), 
         "occupied" => dop("그 자리에 이미 아이템이 있습니다."), 
         "bad_slot" => dop("잘못된 슬롯입니다."), 
         "guest" => dop("게스트는 창고를 사용할 수 없습니다."), 
         "unsupported" => dop("지원하지 않는 동작입니다."), 
         "no_shop" => dop("상점이 닫혀 있습니다."), 
         "stock" => dop("재고가 없습니다."), 
         "bn" => dop("BN이 부족합니다."), 
         "cash" => dop("다이아가 부족합니다."), 
         "cash_closed" => dop("다이아 상품 구매는 아직 준비 중입니다."), 
         "lottery_wait" => dop("복권은 1분에 한 장만 살 수 있어요."), 
         "account" => dop("다이아 구매는 계정 등록 후 이용할 수 있습니다."), 
         "db" => dop("구매에 실패했습니다. 잠시 후 다시 시도해주세요."), 
         _ => dop("아이템을 옮기지 못했습니다."), 
      };
   }
}
