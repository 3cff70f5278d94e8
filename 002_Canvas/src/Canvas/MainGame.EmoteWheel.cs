/*
 * Builds three cached textures (a vertical gradient, a soft radial glow and an anti-aliased dot)
 * and draws an info pill, a repair dialog and an emote button with its picker. On mobile it also
 * draws a right-click button with its hold menu. The dialog is filled by LoadItems from a JSON
 * message, and DrawRepairDialog then draws it and handles clicks in the same pass, sharing
 * repairEntries, equippedItemId and clickPending. Button positions come from layout methods
 * (GetMainLayout, GetRightClickLayout, LayoutMenuSlots, LayoutItemGrid) that both the drawing code
 * and UpdateInput call each frame, so hit tests line up with what is drawn. UpdateInput uses
 * press, hold and release flags with a 0.5 second hold threshold, and the open, hold-timer and
 * mode fields it sets are read back by Draw2.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas
{
    public partial class MainGame : Game
    {
        /// <summary>
        /// Creates each texture only while its field is null, so repeated calls build only the
        /// missing ones; it needs a valid GraphicsDevice.
        /// </summary>
        private void BuildTextures()
        {
            if (this.backgroundTexture == null)
            {
                // The gradient is a 1x256 strip that runs from the top colour to the bottom
                // colour.
                Microsoft.Xna.Framework.Color topColor = new Microsoft.Xna.Framework.Color(16, 20, 32);
                Microsoft.Xna.Framework.Color bottomColor = new Microsoft.Xna.Framework.Color(30, 40, 64);
                Microsoft.Xna.Framework.Color[] row = new Microsoft.Xna.Framework.Color[256];
                for (int y = 0; y < 256; y++)
                {
                    // Dividing by 255 rather than 256 makes row 0 exactly topColor and row 255
                    // exactly bottomColor.
                    row[y] = Microsoft.Xna.Framework.Color.Lerp(topColor, bottomColor, y / 255f);
                }

                this.backgroundTexture = new Texture2D(base.GraphicsDevice, 1, 256);
                this.backgroundTexture.SetData<Microsoft.Xna.Framework.Color>(row);
            }

            if (this.glowTexture == null)
            {
                // The glow is 256x256 and centred at 128, so its radius reaches the edge midpoints
                // and the corners stay fully transparent.
                float ctr = 128f;
                Microsoft.Xna.Framework.Color[] glowPixels = new Microsoft.Xna.Framework.Color[65536];
                for (int y = 0; y < 256; y++)
                {
                    for (int x = 0; x < 256; x++)
                    {
                        // Adding 0.5 measures from each pixel's centre, which keeps the falloff
                        // symmetric around the middle of the texture.
                        float dx = x - ctr + 0.5f;
                        float dy = y - ctr + 0.5f;
                        // t is 1 at the centre and falls linearly to 0 at distance 128; the clamp
                        // holds it at 0 beyond that, in the corners.
                        float t = 1f - System.Math.Clamp(System.MathF.Sqrt(dx * dx + dy * dy) / ctr, 0f, 1f);
                        // Smoothstep t²(3−2t) softens both ends of the falloff; for example t =
                        // 0.5 gives 0.5, which is stored as 127.
                        byte c = (byte)(t * t * (3f - 2f * t) * 255f);
                        // All four channels are equal, so each pixel is white premultiplied by its
                        // own alpha.
                        glowPixels[y * 256 + x] = new Microsoft.Xna.Framework.Color(c, c, c, c);
                    }
                }

                this.glowTexture = new Texture2D(base.GraphicsDevice, 256, 256);
                this.glowTexture.SetData<Microsoft.Xna.Framework.Color>(glowPixels);
            }

            if (this.dotTexture == null)
            {
                // The dot is 64x64 with radius 32, and the same pixel-centre offset is used as for
                // the glow.
                float sc = 32f;
                Microsoft.Xna.Framework.Color[] sPixels = new Microsoft.Xna.Framework.Color[4096];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = x - sc + 0.5f;
                        float dy = y - sc + 0.5f;
                        // Alpha is 32 minus the distance, clamped to 0..1, which gives a solid
                        // disc with a one-pixel linear edge; a distance of 31.5 gives 0.5, stored
                        // as 127.
                        byte alpha = (byte)(System.Math.Clamp(sc - System.MathF.Sqrt(dx * dx + dy * dy), 0f, 1f) * 255f);
                        sPixels[y * 64 + x] = new Microsoft.Xna.Framework.Color(alpha, alpha, alpha, alpha);
                    }
                }

                this.dotTexture = new Texture2D(base.GraphicsDevice, 64, 64);
                this.dotTexture.SetData<Microsoft.Xna.Framework.Color>(sPixels);
            }
        }

        /// <summary>
        /// Draws a translucent pill showing status text, the walker position and the pending count,
        /// and moves barsBottom down to the pill's bottom edge so the next stacked element starts
        /// below it.
        /// </summary>
        private void DrawInfoBar(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            // Nothing is drawn until a map, a walker and the ready flag are all present.
            if (this.map == null || !this.isReady || this.walker == null)
            {
                return;
            }

            bool portrait = viewport.Height > viewport.Width;
            int x = System.Math.Max(this.ui.Sc(12f), (int)this.GetSafeTop(portrait) + this.ui.Sc(4f)) - this.ui.Sc(6f);
            // When an earlier bar has set barsBottom, the pill goes 6 scaled units below it;
            // otherwise it starts from the larger of 12 and the safe inset plus 4.
            int y = (this.barsBottom > 0 ? this.barsBottom : System.Math.Max(this.ui.Sc(12f), (int)this.GetSafeBottom(portrait) + this.ui.Sc(4f))) + this.ui.Sc(6f);
            // X is shown as TileX / 2 using integer division, so TileX 11 displays as 5; a
            // non-empty status text is followed by three spaces as a separator.
            string text = string.Concat(this.statusText.Length > 0 ? string.Concat(this.statusText, "   ") : "", $"X {this.walker.TileX / 2} · Y {this.walker.TileY}");
            if (this.pendingCount > 0)
            {
                // When pendingCount is positive, a formatted counter is appended, and the text
                // colour below switches from grey-blue to yellow.
                text = string.Concat(text, "   ", FormatText("열라달려 {0}", new object[] { this.pendingCount }));
            }

            int padding = this.ui.Sc(7f);
            // The width follows the measured 12pt text plus padding on both sides, so the pill
            // grows with its content.
            int width = (int)this.ui.MeasureTextWidth(text, 12f) + padding * 2;
            int height = this.ui.Sc(20f);
            this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(x, y, width, height), new Microsoft.Xna.Framework.Color(0, 0, 0, 100), this.ui.Sc(7f));
            this.ui.DrawTextCentered(text, new Microsoft.Xna.Framework.Rectangle(x, y, width, height), 12f, this.pendingCount > 0 ? new Microsoft.Xna.Framework.Color(255, 225, 120) : new Microsoft.Xna.Framework.Color(220, 230, 240));
            this.barsBottom = y + height;
        }

        /// <summary>
        /// Replaces the repair candidate list with the contents of a message, and opens the dialog
        /// only when both a selected item id and at least one candidate are present.
        /// </summary>
        private void LoadItems(System.Text.Json.JsonElement message)
        {
            // The list is cleared before anything is checked, so a message with no items still
            // leaves the list empty.
            this.repairEntries.Clear();
            System.Text.Json.JsonElement itemIdElement;
            // A missing or non-numeric itemId becomes 0, and 0 means no item is selected.
            this.selectedItemId = message.TryGetProperty("itemId", out itemIdElement) && itemIdElement.ValueKind == System.Text.Json.JsonValueKind.Number ? itemIdElement.GetInt64() : 0L;
            System.Text.Json.JsonElement itemsElement;
            if (message.TryGetProperty("items", out itemsElement) && itemsElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                System.Text.Json.JsonElement.ArrayEnumerator enumerator = itemsElement.EnumerateArray().GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        JsonPropState entry;
                        entry.Element = enumerator.Current;
                        long id;
                        System.Text.Json.JsonElement idElement;
                        // Rows whose id is missing, non-numeric or 0 are skipped, so every stored
                        // entry has a non-zero id.
                        id = entry.Element.TryGetProperty("id", out idElement) && idElement.ValueKind == System.Text.Json.JsonValueKind.Number ? idElement.GetInt64() : 0L;
                        if (id != 0L)
                        {
                            // The four integer fields are read in the order q, qmax, nq, nqmax
                            // through the shared JsonPropState for this element.
                            this.repairEntries.Add(new DetergentRow(id, ReadJsonInt("q", ref entry), ReadJsonInt("qmax", ref entry), ReadJsonInt("nq", ref entry), ReadJsonInt("nqmax", ref entry)));
                        }
                    }
                }

                finally
                {
                    // The array enumerator is disposed in finally, so this also happens if a read
                    // throws partway through the list.
                    enumerator.Dispose();
                }
            }

            // If this returns early, isDialogOpen and the current choice keep their previous
            // values.
            if (this.selectedItemId == 0L || this.repairEntries.Count == 0)
            {
                return;
            }

            // The first candidate is preselected, so pressing the confirm button right away
            // targets entry 0.
            this.equippedItemId = this.repairEntries[0].Id;
            // Scrolling starts from the top for every newly loaded list.
            this.scrollOffset5 = 0f;
            this.isDialogOpen = true;
            // Clearing clickPending stops a click that is already queued from selecting a row on
            // the dialog's first frame.
            this.clickPending = false;
        }

        /// <summary>
        /// Searches inventory.Items in order and returns the first item with a matching id, or null
        /// if none matches.
        /// </summary>
        private global::App.Region.Item FindItem2(long itemId)
        {
            foreach (global::App.Region.Item item in this.inventory.Items)
            {
                if (item.Id == itemId)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the request only when a target row is chosen and IsOnline reports true; the dialog
        /// closes in every case, so an offline confirm just dismisses it.
        /// </summary>
        private void UseSelectedItem()
        {
            if (this.equippedItemId != 0L && IsOnline())
            {
                this.gameSession.UseRepairItem(this.selectedItemId, this.equippedItemId);
            }

            this.isDialogOpen = false;
        }

        /// <summary>
        /// Draws the repair dialog and handles its clicks in the same pass; it runs only while
        /// isDialogOpen is set.
        /// </summary>
        private void DrawRepairDialog(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            if (!this.isDialogOpen)
            {
                return;
            }

            // The dialog closes itself once the selected item is no longer found in the inventory.
            if (this.FindItem2(this.selectedItemId) == null)
            {
                this.isDialogOpen = false;
                return;
            }

            this.ui.DimScreen(viewport, (byte)140);
            // The panel is 380x430 scaled units, shrunk to leave an 18-unit margin on small
            // viewports, and centred.
            int width = System.Math.Min(this.ui.Sc(380f), viewport.Width - this.ui.Sc(18f));
            int height = System.Math.Min(this.ui.Sc(430f), viewport.Height - this.ui.Sc(18f));
            Microsoft.Xna.Framework.Rectangle panel = new Microsoft.Xna.Framework.Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            this.ui.DrawPanel(panel);
            this.ui.DrawTextCentered(Localize("번쩍번쩍 세제"), new Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + this.ui.Sc(14f), width, this.ui.Sc(28f)), 19f, global::App.Region.UiRenderer.TitleColor);
            int contentX = panel.X + this.ui.Sc(16f);
            int contentWidth = width - this.ui.Sc(32f);
            this.ui.DrawWrappedText(Localize("옷 한 벌의 내구도를 최대치의 1/3 만큼 회복하고 수선 횟수가 1회 늘어요.\n쓸 때마다 그 옷의 최대 내구도는 1/3 씩 줄어들어요."), new Microsoft.Xna.Framework.Rectangle(contentX, panel.Y + this.ui.Sc(46f), contentWidth, this.ui.Sc(40f)), 12f, new Microsoft.Xna.Framework.Color(190, 202, 218));
            int buttonHeight = this.ui.Sc(42f);
            int buttonY = panel.Bottom - buttonHeight - this.ui.Sc(14f);
            // The list fills the space from 94 units below the panel top down to 10 units above
            // the buttons.
            Microsoft.Xna.Framework.Rectangle listArea = new Microsoft.Xna.Framework.Rectangle(contentX, panel.Y + this.ui.Sc(94f), contentWidth, buttonY - this.ui.Sc(10f) - (panel.Y + this.ui.Sc(94f)));
            int rowHeight = this.ui.Sc(54f);
            int rowGap = this.ui.Sc(6f);
            // The scrollable height is count × (row + gap); for example, 3 rows at scale 1 give 3
            // × 60 = 180.
            float contentHeight = this.repairEntries.Count * (rowHeight + rowGap);
            // ScrollArea, keyed by 61000, updates scrollOffset5 in place using the list area and
            // the content height.
            this.ui.ScrollArea(61000, listArea, contentHeight, ref this.scrollOffset5);
            // Rows are clipped to the list area, and the previous clip is restored once the loop
            // ends.
            Microsoft.Xna.Framework.Rectangle previousClip = this.ui.BeginClip(listArea);
            // Hover requires the pointer to be inside the list area, so a row scrolled past the
            // clip edge cannot be hovered or clicked.
            bool pointerInList = global::App.Region.UiRenderer.Contains(listArea, this.pointerPosition);
            int buttonWidth;
            for (int i = 0; i < this.repairEntries.Count; i++)
            {
                DetergentRow entry = this.repairEntries[i];
                // Each row's y is the list top + i × (rowHeight + rowGap) − the scroll offset.
                Microsoft.Xna.Framework.Rectangle row = new Microsoft.Xna.Framework.Rectangle(listArea.X, listArea.Y + i * (rowHeight + rowGap) - (int)this.scrollOffset5, listArea.Width, rowHeight);
                // Rows that lie fully outside the visible list are skipped: they are not drawn and
                // cannot be clicked.
                if (row.Bottom >= listArea.Y && row.Y <= listArea.Bottom)
                {
                    global::App.Region.Item item = this.FindItem2(entry.Id);
                    bool selected = entry.Id == this.equippedItemId;
                    bool hovered = pointerInList && global::App.Region.UiRenderer.Contains(row, this.pointerPosition);
                    // An outer rounded rectangle gives the border colour (selected, hovered or
                    // idle), and a second one inset by 1 unit gives the fill.
                    this.ui.RoundRect(row, selected ? global::App.Region.UiRenderer.Cyan(170) : hovered ? global::App.Region.UiRenderer.Cyan(110) : global::App.Region.UiRenderer.Steel(70), this.ui.Sc(8f));
                    this.ui.RoundRect(new Microsoft.Xna.Framework.Rectangle(row.X + this.ui.Sc(1f), row.Y + this.ui.Sc(1f), row.Width - this.ui.Sc(2f), row.Height - this.ui.Sc(2f)), selected ? global::App.Region.UiRenderer.Premul(10, 54, 112, 150) : global::App.Region.UiRenderer.Premul(9, 14, 26, 130), this.ui.Sc(7f));
                    Microsoft.Xna.Framework.Rectangle iconRect = new Microsoft.Xna.Framework.Rectangle(row.X + this.ui.Sc(6f), row.Y + this.ui.Sc(6f), rowHeight - this.ui.Sc(12f), rowHeight - this.ui.Sc(12f));
                    // The icon is drawn only when the item is found; the name falls back to "?"
                    // when it is not.
                    if (item != null)
                    {
                        this.DrawPartSprite(iconRect, item.FileName, item.Number, item.HasCharge, false);
                    }

                    int textX = iconRect.Right + this.ui.Sc(10f);
                    string itemName = item != null ? item.Name : null;
                    if (itemName == null)
                    {
                        itemName = "?";
                    }

                    string title = itemName;
                    // Items whose Location is "worn" get a localized suffix after their name.
                    if ((item != null ? item.Location : null) == "worn")
                    {
                        title = string.Concat(title, "  ", Localize("(착용 중)"));
                    }

                    this.ui.DrawText(title, new Microsoft.Xna.Framework.Vector2(textX, row.Y + this.ui.Sc(7f)), 13.5f, Microsoft.Xna.Framework.Color.White);
                    // Shows current and maximum quantity next to the new values, using N0
                    // formatting with group separators.
                    this.ui.DrawText(FormatText("내구도 {0:N0}/{1:N0} → {2:N0}/{3:N0}", new object[] { entry.Quantity, entry.QuantityMax, entry.NewQuantity, entry.NewQuantityMax }), new Microsoft.Xna.Framework.Vector2(textX, row.Y + this.ui.Sc(29f)), 12f, new Microsoft.Xna.Framework.Color(150, 220, 255));
                    // A pending click on a hovered row selects it and consumes the click, unless
                    // the UI reports the pointer as captured.
                    if (hovered && this.clickPending && !this.ui.IsPointerCaptured())
                    {
                        this.equippedItemId = entry.Id;
                        this.clickPending = false;
                    }
                }
            }

            this.ui.EndClip(previousClip);
            // The two buttons split the content width equally, with a 10-unit gap between them.
            buttonWidth = (contentWidth - this.ui.Sc(10f)) / 2;
            if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(contentX, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
            {
                this.isDialogOpen = false;
            }

            // The second button confirms the choice through UseSelectedItem.
            if (this.ui.Button(new Microsoft.Xna.Framework.Rectangle(contentX + buttonWidth + this.ui.Sc(10f), buttonY, buttonWidth, buttonHeight), Localize("사용"), 15f))
            {
                this.UseSelectedItem();
            }
        }

        /// <summary>
        /// Remaps a key through frameTable using the palette's state key and active flag; when
        /// frameTable is null, the key is returned unchanged.
        /// </summary>
        private int TranslateKey(int key)
        {
            return this.frameTable?.RemapDirection((uint)this.paletteState.StateKey(), this.paletteState.IsActive(), key) ?? key;
        }

        /// <summary>
        /// Keys 62 and 42 skip the frame-table check in RefreshExpressionIndices.
        /// </summary>
        private static bool IsSpecialKey(int key)
        {
            return key == 62 || key == 42;
        }

        /// <summary>
        /// Rebuilds expressionIndices with the positions in EmoteOptions that can be shown; grid
        /// cell i later maps back through expressionIndices[i].
        /// </summary>
        private void RefreshExpressionIndices()
        {
            this.expressionIndices.Clear();
            for (int i = 0; i < EmoteOptions.Length; i++)
            {
                // An option qualifies if its id is one of the special keys or if its translated
                // key has more than one part id.
                if (IsSpecialKey(EmoteOptions[i].Id) || this.HasKeyCodes(this.TranslateKey(EmoteOptions[i].Id)))
                    this.expressionIndices.Add(i);
            }
        }

        /// <summary>
        /// Returns true only when frameTable is present and returns an array with at least two part
        /// ids; null or single-entry arrays give false.
        /// </summary>
        private bool HasKeyCodes(int key)
        {
            uint[] codes = this.frameTable?.GetPartIds((uint)this.paletteState.StateKey(), key, this.paletteState.IsActive());
            return codes != null && codes.Length > 1;
        }

        /// <summary>
        /// Returns (x, y, width, height) for the emote button, preferring a cached HUD layout over
        /// the default position.
        /// </summary>
        private System.ValueTuple<float, float, float, float> GetEmoteBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            HudLayout layout;
            System.Nullable<HudLayout> cached = this.GetCachedLayout(viewport);
            if (cached.HasValue)
            {
                layout = cached.GetValueOrDefault();
            }

            else
            {
                // Without a cached layout, the default position is mirrored and then offset by any
                // position saved under the "emote" key.
                return this.OffsetRegion(viewport, "emote", this.ApplyMirror(viewport, this.GetMainLayout(viewport)), true);
            }

            return ToTuple(layout.GetEmote());
        }

        /// <summary>
        /// Computes the unmirrored, unoffset default emote button square; gap is 0.34 × size, so a
        /// size of 60 gives a gap of 20.4.
        /// </summary>
        private System.ValueTuple<float, float, float, float> GetMainLayout(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            float size = this.GetButtonSize(viewport);
            float gap = size * 0.34f;
            if (viewport.Width > viewport.Height)
            {
                // In landscape, the button sits in the bottom-right corner, inset by the two
                // margin helpers.
                return new System.ValueTuple<float, float, float, float>(viewport.Width - this.MaxWithRightMargin(false, 24f) - size, viewport.Height - this.MaxWithLeftMargin(false, 16f) - size, size, size);
            }

            System.ValueTuple<float, float, float, float> voice = this.GetVoiceIconBounds(viewport);
            float voiceX = voice.Item1;
            float voiceY = voice.Item2;
            // In portrait, a voice icon with positive width puts the button directly above it, one
            // gap higher.
            if (voice.Item3 > 0f)
            {
                return new System.ValueTuple<float, float, float, float>(voiceX, voiceY - size - gap, size, size);
            }

            System.ValueTuple<float, float, float, float> panel = this.GetPanelBounds(viewport, true);
            float panelX = panel.Item1;
            float panelY = panel.Item2;
            float panelWidth = panel.Item3;
            float panelHeight = panel.Item4;
            // Otherwise the button goes right of the panel and is vertically centred on it, moved
            // one more size + gap to the right when a photo icon is present.
            return new System.ValueTuple<float, float, float, float>(panelX + panelWidth + gap + (this.GetPhotoIconBounds(viewport).Item3 > 0f ? size + gap : 0f), panelY + (panelHeight - size) / 2f, size, size);
        }

        /// <summary>
        /// Treats the emote button as a circle whose radius is half its width and compares squared
        /// distances, so no square root is needed; the height is used only to find the centre.
        /// </summary>
        private bool IsInsideWheel(float x, float y)
        {
            System.ValueTuple<float, float, float, float> bounds = this.GetEmoteBounds(base.GraphicsDevice.Viewport);
            float left = bounds.Item1;
            float top = bounds.Item2;
            float width = bounds.Item3;
            float height = bounds.Item4;
            float cx = left + width / 2f;
            float cy = top + height / 2f;
            float radius = width / 2f;
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius;
        }

        /// <summary>
        /// Uses the same mirror-then-offset steps as the emote button, under the "rclick" key, but
        /// has no cached-layout branch.
        /// </summary>
        private System.ValueTuple<float, float, float, float> GetRightClickBounds(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            return this.OffsetRegion(viewport, "rclick", this.ApplyMirror(viewport, this.GetRightClickLayout(viewport)), true);
        }

        /// <summary>
        /// In portrait, the right-click square is stacked one size + gap above the main button; in
        /// landscape, it sits one size + gap to its left.
        /// </summary>
        private System.ValueTuple<float, float, float, float> GetRightClickLayout(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            float size = this.GetButtonSize(viewport);
            float gap = size * 0.34f;
            System.ValueTuple<float, float, float, float> main = this.GetMainLayout(viewport);
            float mainX = main.Item1;
            float mainY = main.Item2;
            if (viewport.Width <= viewport.Height)
            {
                return new System.ValueTuple<float, float, float, float>(mainX, mainY - (size + gap), size, size);
            }

            return new System.ValueTuple<float, float, float, float>(mainX - size - gap, mainY, size, size);
        }

        /// <summary>
        /// Calls Localize once for each fixed label and discards the results.
        /// </summary>
        private static void PreloadLabels()
        {
            Localize("웃기");
            Localize("울기");
            Localize("놀람");
            Localize("안녕");
            Localize("네");
            Localize("아니요");
            Localize("몰라요");
            Localize("우클릭");
            Localize("방향전환");
        }

        /// <summary>
        /// Fills and returns the shared menuSlots list, so a list returned earlier changes on the
        /// next call.
        /// </summary>
        private System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> LayoutMenuSlots(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> slots = this.menuSlots;
            slots.Clear();
            System.ValueTuple<float, float, float, float> button = this.GetRightClickLayout(viewport);
            float buttonX = button.Item1;
            float buttonY = button.Item2;
            float buttonWidth = button.Item3;
            float buttonHeight = button.Item4;
            // Slots are 1.8 × the button width wide and 0.66 × its height tall, with 0.14 × height
            // spacing, and are right-aligned with the button.
            int slotWidth = (int)(buttonWidth * 1.8f);
            int slotHeight = (int)(buttonHeight * 0.66f);
            int spacing = (int)(buttonHeight * 0.14f);
            int slotX = (int)(buttonX + buttonWidth - slotWidth);
            int slotY = (int)buttonY - spacing;
            // Slots stack upward, one per ControlHints entry; with a 60x60 button at y 500, the
            // first slot is at y 453 and the next at y 406.
            for (int i = 0; i < ControlHints.Length; i++)
            {
                slotY -= slotHeight;
                slots.Add(new Microsoft.Xna.Framework.Rectangle(slotX, slotY, slotWidth, slotHeight));
                slotY -= spacing;
            }

            // Mirroring reflects each slot horizontally as viewport width − x − width, matching
            // how the button itself is mirrored.
            if (this.mirrored)
            {
                for (int i = 0; i < slots.Count; i++)
                {
                    slots[i] = new Microsoft.Xna.Framework.Rectangle(viewport.Width - slots[i].X - slots[i].Width, slots[i].Y, slots[i].Width, slots[i].Height);
                }
            }

            // When the button has a saved position, every slot is shifted by the gap between its
            // current bounds and its mirrored default bounds, so the menu follows the moved
            // button.
            if (this.HasSavedPosition(viewport, "rclick"))
            {
                System.ValueTuple<float, float, float, float> defaultBounds = this.ApplyMirror(viewport, this.GetRightClickLayout(viewport));
                System.ValueTuple<float, float, float, float> currentBounds = this.GetRightClickBounds(viewport);
                int offsetX = (int)(currentBounds.Item1 - defaultBounds.Item1);
                int offsetY = (int)(currentBounds.Item2 - defaultBounds.Item2);
                for (int i = 0; i < slots.Count; i++)
                {
                    slots[i] = new Microsoft.Xna.Framework.Rectangle(slots[i].X + offsetX, slots[i].Y + offsetY, slots[i].Width, slots[i].Height);
                }
            }

            return slots;
        }

        /// <summary>
        /// Lays out the expression picker above the emote button, storing the panel rectangle in
        /// pickerBounds and returning one cell rectangle per visible option in the shared itemSlots
        /// list.
        /// </summary>
        private System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> LayoutItemGrid(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> slots = this.itemSlots;
            slots.Clear();
            RefreshExpressionIndices();
            int count = this.expressionIndices.Count;
            // With no visible options, pickerBounds becomes empty and no cells are returned.
            if (count == 0)
            {
                this.pickerBounds = Microsoft.Xna.Framework.Rectangle.Empty;
                return slots;
            }

            System.ValueTuple<float, float, float, float> anchor = this.GetEmoteBounds(viewport);
            float anchorX = anchor.Item1;
            float anchorY = anchor.Item2;
            float anchorWidth = anchor.Item3;
            float anchorHeight = anchor.Item4;
            bool portrait = viewport.Height > viewport.Width;
            int columns = portrait ? 2 : 4;
            // This is ceiling division: 7 options in 4 landscape columns give 2 rows.
            int rows = (count + columns - 1) / columns;
            int gap = System.Math.Max(5, (int)System.MathF.Round(anchorHeight * 0.13f));
            int padding = System.Math.Max(7, (int)System.MathF.Round(anchorHeight * 0.16f));
            int headerHeight = System.Math.Max(24, (int)System.MathF.Round(anchorHeight * 0.58f));
            int rowHeight = System.Math.Max(34, (int)System.MathF.Round(anchorHeight * (IsMobilePlatform() ? 0.98f : 0.9f)));
            // All sizes scale with the anchor height and have fixed minimums; a cell is always at
            // least one pixel wider than it is tall.
            int cellWidth = System.Math.Max(rowHeight + 1, (int)System.MathF.Round(anchorHeight * (portrait ? 2.18f : 1.92f)));
            int minX = (int)System.MathF.Ceiling(this.MaxWithTopMargin(portrait, 10f));
            int maxX = (int)System.MathF.Floor(viewport.Width - this.MaxWithRightMargin(portrait, 10f));
            int availableWidth = System.Math.Max(1, maxX - minX);
            int panelWidth = padding * 2 + cellWidth * columns + gap * (columns - 1);
            // If the panel is wider than the space available, the cell width is reduced to fit,
            // with a floor of 1.
            if (panelWidth > availableWidth)
            {
                cellWidth = System.Math.Max(1, (availableWidth - padding * 2 - gap * (columns - 1)) / columns);
                panelWidth = padding * 2 + cellWidth * columns + gap * (columns - 1);
            }

            // The panel height covers the padding, the header, one header gap, the rows and the
            // gaps between them.
            int panelHeight = padding * 2 + headerHeight + gap + rowHeight * rows + gap * (rows - 1);
            int offsetAbove = gap + System.Math.Max(2, (int)System.MathF.Round(anchorHeight * 0.04f));
            int minY = (int)System.MathF.Ceiling(this.MaxWithBottomMargin(portrait, 10f));
            int availableHeight = System.Math.Max(1, (int)anchorY - offsetAbove - minY);
            int panelX;
            int panelY;
            int cellsTop;
            // If the panel does not fit above the anchor, the row height shrinks to what fits but
            // never below 30, so the panel can still overflow.
            if (panelHeight > availableHeight)
            {
                int fixedHeight = padding * 2 + headerHeight + gap * rows;
                rowHeight = System.Math.Max(30, (availableHeight - fixedHeight) / rows);
                panelHeight = padding * 2 + headerHeight + gap + rowHeight * rows + gap * (rows - 1);
            }

            // The panel's right edge lines up with the anchor's right edge, then is clamped into
            // the margins; the inner Max keeps the clamp range valid when the panel is wider than
            // the space.
            panelX = System.Math.Clamp(System.Math.Min(maxX, (int)System.MathF.Round(anchorX + anchorWidth)) - panelWidth, minX, System.Math.Max(minX, maxX - panelWidth));
            // The panel is placed offsetAbove pixels above the anchor, but never above minY.
            panelY = System.Math.Max(minY, (int)System.MathF.Round(anchorY) - offsetAbove - panelHeight);
            this.pickerBounds = new Microsoft.Xna.Framework.Rectangle(panelX, panelY, panelWidth, panelHeight);
            // The padding and header height are kept in fields for the code that draws the header.
            this.cellPadding = padding;
            this.cellHeight = headerHeight;
            cellsTop = panelY + padding + headerHeight + gap;
            for (int i = 0; i < count; i++)
            {
                int row = i / columns;
                int column = i % columns;
                // A partial last row is centred: with 7 options in 4 columns, the second row holds
                // 3 cells with a width of 3 cells + 2 gaps.
                int cellsInRow = System.Math.Min(columns, count - row * columns);
                int rowWidth = cellsInRow * cellWidth + (cellsInRow - 1) * gap;
                int rowX = panelX + (panelWidth - rowWidth) / 2;
                slots.Add(new Microsoft.Xna.Framework.Rectangle(rowX + column * (cellWidth + gap), cellsTop + row * (rowHeight + gap), cellWidth, rowHeight));
            }

            return slots;
        }

        /// <summary>
        /// Runs each frame with the pointer's press, hold and release flags and handles the mobile
        /// right-click button, the expression picker and the emote button, in that priority.
        /// </summary>
        private void UpdateInput(bool pressed, bool held, bool released, float elapsed)
        {
            this.isHovering = false;
            // Outside the default, UpperB and LowerB modes, the picker and the hold state are
            // closed and no input is handled.
            if (this.currentMode != default(InputState) && this.currentMode != InputState.UpperB && this.currentMode != InputState.LowerB)
            {
                this.isPickerOpen = false;
                this.isRightMenuOpen = false;
                return;
            }

            Microsoft.Xna.Framework.Vector2 pointer = this.pointerPosition;
            bool overEmote;
            // The mobile right-click button is handled only while the picker is closed, and it
            // returns early whenever it handles the pointer.
            if (IsMobilePlatform() && !this.isPickerOpen)
            {
                System.ValueTuple<float, float, float, float> bounds = this.GetRightClickBounds(base.GraphicsDevice.Viewport);
                bool overRightClick = pointer.X >= bounds.Item1 && pointer.X <= bounds.Item1 + bounds.Item3 && pointer.Y >= bounds.Item2 && pointer.Y <= bounds.Item2 + bounds.Item4;
                if (this.isDragging3)
                {
                    this.isHovering = true;
                    if (held)
                    {
                        this.holdTime2 += elapsed;
                        // Holding for 0.5 seconds opens the mode menu once; dragTriggered stops it
                        // from reopening during the same hold.
                        if (!this.dragTriggered && this.holdTime2 >= 0.5f)
                        {
                            this.isMenuOpen = true;
                            this.dragTriggered = true;
                            ResetInputFlags();
                        }
                    }

                    if (released)
                    {
                        if (!this.dragTriggered & overRightClick)
                        {
                            // A short tap on the button switches mode 0 to 1, mode 1 to 0, and
                            // mode 2 to 1.
                            this.inputMode = this.inputMode != 1 ? 1 : 0;
                        }

                        this.isDragging3 = false;
                        this.clickPending = false;
                    }

                    return;
                }

                if (this.isMenuOpen)
                {
                    this.isHovering = true;
                    if (released)
                    {
                        System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> menu = this.LayoutMenuSlots(base.GraphicsDevice.Viewport);
                        // Releasing on slot 0 selects mode 1 and on slot 1 selects mode 2, so
                        // ControlHints needs at least two entries; releasing elsewhere off the
                        // button closes the menu.
                        if (global::App.Region.UiRenderer.Contains(menu[0], pointer))
                        {
                            this.inputMode = 1;
                            this.isMenuOpen = false;
                        }

                        else if (global::App.Region.UiRenderer.Contains(menu[1], pointer))
                        {
                            this.inputMode = 2;
                            this.isMenuOpen = false;
                        }

                        else if (!overRightClick)
                        {
                            this.isMenuOpen = false;
                        }

                        this.clickPending = false;
                    }

                    return;
                }

                // A press on the button starts the hold timer for the next frames.
                if (pressed & overRightClick)
                {
                    this.isDragging3 = true;
                    this.dragTriggered = false;
                    this.holdTime2 = 0f;
                    this.isHovering = true;
                    return;
                }

                if (overRightClick)
                {
                    this.isHovering = true;
                    return;
                }
            }

            if (this.isPickerOpen)
            {
                this.isHovering = true;
                if (released)
                {
                    // The grid is rebuilt before the hit test, so cell i lines up with the current
                    // expressionIndices[i].
                    System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> grid = this.LayoutItemGrid(base.GraphicsDevice.Viewport);
                    this.isRightMenuOpen = false;
                    for (int i = 0; i < grid.Count; i++)
                    {
                        if (global::App.Region.UiRenderer.Contains(grid[i], pointer))
                        {
                            // Sending an emote leaves the picker open, so several emotes can be
                            // sent in a row.
                            this.SendEmote(EmoteOptions[this.expressionIndices[i]].Id);
                            this.clickPending = false;
                            return;
                        }
                    }

                    // Releasing outside both the button circle and the picker panel closes the
                    // picker.
                    if (!this.IsInsideWheel(pointer.X, pointer.Y) && !global::App.Region.UiRenderer.Contains(this.pickerBounds, pointer))
                    {
                        this.isPickerOpen = false;
                    }

                    this.clickPending = false;
                }

                return;
            }

            overEmote = this.IsInsideWheel(pointer.X, pointer.Y);
            // A press inside the circle starts the hold that can open the picker.
            if (pressed & overEmote)
            {
                this.isRightMenuOpen = true;
                this.rightTriggered = false;
                this.rightHoldTime = 0f;
            }

            if (this.isRightMenuOpen)
            {
                this.isHovering = true;
                if (held)
                {
                    this.rightHoldTime += elapsed;
                    // After 0.5 seconds held, the picker opens and rightTriggered blocks the tap
                    // action for this press.
                    if (!this.rightTriggered && this.rightHoldTime >= 0.5f)
                    {
                        this.isPickerOpen = true;
                        this.rightTriggered = true;
                        ResetInputFlags();
                    }
                }

                if (released)
                {
                    // A release before the threshold, still inside the circle, sends emote 62
                    // directly.
                    if (!this.rightTriggered & overEmote)
                    {
                        this.SendEmote(62);
                        this.clickPending = false;
                    }

                    this.isRightMenuOpen = false;
                    return;
                }
            }

            else if (overEmote)
            {
                this.isHovering = true;
            }
        }

        /// <summary>
        /// Builds the hanger icon from a hook at the top, a rounded outline and two lines, scaled
        /// as 0.56 × size wide and 0.86 × size tall; all of it is drawn in a fixed light colour.
        /// </summary>
        private void DrawHangerIcon(float centerX, float centerY, float size, Microsoft.Xna.Framework.Color color)
        {
            Microsoft.Xna.Framework.Color lineColor = new Microsoft.Xna.Framework.Color(238, 242, 250);
            float width = size * 0.56f;
            float height = size * 0.86f;
            float left = centerX - width / 2f;
            float top = centerY - height / 2f;
            float radius = width * 0.5f;
            float hookHeight = height * 0.42f;
            float thickness = System.MathF.Max(1.5f, width * 0.11f);
            this.DrawNinePatchPanel(centerX, top, width * 0.5f, hookHeight, radius, lineColor);
            this.DrawRoundedRectOutline(left, top, width, height, radius, thickness, lineColor);
            this.DrawLine(new Microsoft.Xna.Framework.Vector2(centerX, top), new Microsoft.Xna.Framework.Vector2(centerX, top + hookHeight), thickness, lineColor);
            // The crossbar sits 42% of the way down and spans from 6% to 94% of the icon width.
            this.DrawLine(new Microsoft.Xna.Framework.Vector2(left + width * 0.06f, top + hookHeight), new Microsoft.Xna.Framework.Vector2(left + width * 0.94f, top + hookHeight), thickness, lineColor);
        }

        /// <summary>
        /// Draws the emote button with its face, any hold progress ring and, on mobile, the
        /// right-click button and its menu, then draws the expression picker last so it appears on
        /// top.
        /// </summary>
        private void Draw2(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            FloatTriple icon;
            System.ValueTuple<float, float, float, float> bounds = this.GetEmoteBounds(viewport);
            icon.X7 = bounds.Item1;
            icon.Z3 = bounds.Item2;
            icon.Y7 = bounds.Item3;
            float radius = icon.Y7 * 0.5f;
            float centerX = icon.X7 + radius;
            float centerY = icon.Z3 + radius;
            bool hovered = this.IsInsideWheel(this.pointerPosition.X, this.pointerPosition.Y);
            // The bubble gets the accent ring while the pointer is inside the emote circle.
            this.DrawBubbleAt(icon.X7, icon.Z3, icon.Y7, hovered ? accentColor : (Microsoft.Xna.Framework.Color?)null);
            Microsoft.Xna.Framework.Color lineColor = new Microsoft.Xna.Framework.Color(238, 242, 250);
            // Line widths scale with the button width relative to 72, so width 72 gives 2.4, with
            // a minimum of 1.5.
            float thickness = System.MathF.Max(1.5f, icon.Y7 / 72f * 2.4f);
            this.DrawCircle(ScaleX(36f, ref icon), ScaleY(36f, ref icon), ScaleLength(17.5f, ref icon), thickness, lineColor, 30);
            float eyeRadius = ScaleLength(2.6f, ref icon);
            this.DrawNinePatchPanel(ScaleX(30f, ref icon) - eyeRadius, ScaleY(32.5f, ref icon) - eyeRadius, eyeRadius * 2f, eyeRadius * 2f, eyeRadius, lineColor);
            this.DrawNinePatchPanel(ScaleX(42f, ref icon) - eyeRadius, ScaleY(32.5f, ref icon) - eyeRadius, eyeRadius * 2f, eyeRadius * 2f, eyeRadius, lineColor);
            this.DrawArc(ScaleX(36f, ref icon), ScaleY(40.5f, ref icon), ScaleLength(7f, ref icon), ScaleLength(6f, ref icon), 180f, 0f, System.MathF.Max(1.5f, icon.Y7 / 72f * 2.6f), lineColor, 12);
            // The progress ring appears only during a hold that has not yet opened the picker.
            if (this.isRightMenuOpen && !this.rightTriggered && this.rightHoldTime > 0f)
            {
                float progress = System.Math.Clamp(this.rightHoldTime / 0.5f, 0f, 1f);
                // The arc starts at −90° and sweeps 360° × progress; 0.25 seconds held gives 180°
                // drawn with 14 segments.
                this.DrawArc(centerX, centerY, radius * 0.91f, radius * 0.91f, -90f, -90f + 360f * progress, System.MathF.Max(1.5f, icon.Y7 * 0.045f), global::App.Region.UiRenderer.Cyan(205), System.Math.Max(4, (int)(28f * progress)));
            }

            if (IsMobilePlatform() && this.fontSystem != null)
            {
                System.ValueTuple<float, float, float, float> rightClick = this.GetRightClickBounds(viewport);
                float buttonX = rightClick.Item1;
                float buttonY = rightClick.Item2;
                float buttonWidth = rightClick.Item3;
                float buttonHeight = rightClick.Item4;
                Microsoft.Xna.Framework.Color? ringColor;
                // The ring colour shows the mode: accent for 2, orange for 1, none for 0.
                if (this.inputMode != 0)
                {
                    ringColor = this.inputMode == 2 ? accentColor : TierOrange;
                }

                else
                {
                    ringColor = null;
                }

                this.DrawBubbleAt(buttonX, buttonY, buttonWidth, ringColor);
                Microsoft.Xna.Framework.Color iconColor = this.inputMode == 2 ? new Microsoft.Xna.Framework.Color(120, 200, 255) : new Microsoft.Xna.Framework.Color(255, 160, 90);
                this.DrawHangerIcon(buttonX + buttonWidth / 2f, buttonY + buttonHeight / 2f, buttonWidth * 0.6f, iconColor);
                if (this.isMenuOpen)
                {
                    // The menu uses the same LayoutMenuSlots that UpdateInput hit-tests, so the
                    // drawn slots match the clickable ones.
                    System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> slots = this.LayoutMenuSlots(viewport);
                    FontStashSharp.SpriteFontBase font = this.fontSystem.GetFont(14f);
                    for (int i = 0; i < slots.Count; i++)
                    {
                        bool slotHovered = global::App.Region.UiRenderer.Contains(slots[i], this.pointerPosition);
                        this.DrawBubble(slots[i].X, slots[i].Y, slots[i].Width, slots[i].Height, slots[i].Height * 0.3f, 1, slotHovered ? accentColor : (Microsoft.Xna.Framework.Color?)null, 1f);
                        string label = Localize(ControlHints[i]);
                        Microsoft.Xna.Framework.Vector2 labelSize = font.MeasureString(label);
                        Microsoft.Xna.Framework.Vector2 labelPos = new Microsoft.Xna.Framework.Vector2(slots[i].X + (slots[i].Width - labelSize.X) / 2f, slots[i].Y + (slots[i].Height - labelSize.Y) / 2f);
                        // Each label is drawn twice: a translucent black copy offset by 1 pixel as
                        // a shadow, then the white text.
                        FontStashSharp.SpriteBatchExtensions.DrawString(this.spriteBatch, font, label, new Microsoft.Xna.Framework.Vector2(labelPos.X + 1f, labelPos.Y + 1f), new Microsoft.Xna.Framework.Color(0, 0, 0, 180));
                        FontStashSharp.SpriteBatchExtensions.DrawString(this.spriteBatch, font, label, labelPos, Microsoft.Xna.Framework.Color.White);
                    }
                }
            }

            this.DrawExpressionPicker(viewport);
        }
    }
}
