/*
 * Lays out and handles several modal UI pieces of MainGame: a tutorial spotlight with a hint box,
 * a list of neighbor entries read from JSON, the activeDialog request prompt, a player card with a
 * long-press name copy dialog, and a scrollable friends list with a per-friend action panel. Each
 * Draw method computes its rectangles and handles input in the same pass. They read shared fields
 * such as pointerPosition, clickPending and the selection ids, and write them back when a ui.b
 * call returns true. Selection fields chain the screens: a non-null selectedFriend makes
 * DrawFriendsPanel hand over to DrawFriendActions, and showCopyDialog makes DrawPlayerCard hand
 * over to DrawCopyNameDialog. Panel positions live in LineItems, keyed by name; they are clamped
 * on each read and converted to and from text lines by SerializePanelLayouts and ParsePanelLayout.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using b;


namespace Client
{
    public partial class MainGame : Game
    {
        /// <summary>
        /// Win32 import from user32: GetWindowThreadProcessId returns the id of the thread that
        /// created the window and writes the owning process id into processId.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

        private void DrawTutorialOverlay(Viewport viewport)
        {
            // A negative tutorialStep means no tutorial is running, so nothing is laid out.
            if (tutorialStep < 0)
            {
                return;
            }

            global::Microsoft.Xna.Framework.Rectangle anchor;
            // When TryGetTaskAnchor yields a target rectangle, the dim rectangles surround it and
            // leave it uncovered; otherwise one dim rectangle covers the whole viewport.
            bool hasAnchor = this.TryGetTaskAnchor(viewport, out anchor);
            Color dim = new Color(0, 0, 0, 150);

            if (!hasAnchor)
            {
                ui.A(new Rectangle(0, 0, viewport.Width, viewport.Height), dim);
            }
            else
            {
                // The four rectangles lie above, below, left and right of the padded focus
                // rectangle. The side strips use only focus.Y and focus.Height, so they don't
                // overlap the top and bottom strips.
                int pad  = ui.A(6f);
                Rectangle focus = new Rectangle(anchor.X - pad, anchor.Y - pad, anchor.Width + pad * 2, anchor.Height + pad * 2);
                ui.A(new Rectangle(0, 0, viewport.Width, focus.Y), dim);
                ui.A(new Rectangle(0, focus.Bottom, viewport.Width, viewport.Height - focus.Bottom), dim);
                ui.A(new Rectangle(0, focus.Y, focus.X, focus.Height), dim);
                ui.A(new Rectangle(focus.Right, focus.Y, viewport.Width - focus.Right, focus.Height), dim);

                // Sin ranges from -1 to 1, so pulse runs from 0 to 1 and the glow alpha from 140
                // to 230; at animationTime 0, pulse is 0.5 and alpha is 185.
                float pulse = 0.5f + 0.5f * global::System.MathF.Sin(animationTime * 3.4f);
                Color glow = new Color(255, 190, 90, (int)(140f + 90f * pulse));
                // The border is never thinner than 2, whatever ui.A(3f) yields. The four strips
                // sit just outside focus, and the top and bottom strips are widened by border on
                // each side to fill the corners.
                int border = global::System.Math.Max(2, ui.A(3f));
                ui.A(new Rectangle(focus.X - border, focus.Y - border, focus.Width + border * 2, border), glow);
                ui.A(new Rectangle(focus.X - border, focus.Bottom, focus.Width + border * 2, border), glow);
                ui.A(new Rectangle(focus.X - border, focus.Y, border, focus.Height), glow);
                ui.A(new Rectangle(focus.Right, focus.Y, border, focus.Height), glow);
            }

            var hint = this.GetTutorialHint();
            global::System.String title = hint.Item1;
            global::System.String body  = hint.Item2;

            // The hint box is at most ui.A(268f) wide and narrows to leave ui.A(32f) on small
            // viewports.
            int boxWidth  = global::System.Math.Min(ui.A(268f), viewport.Width - ui.A(32f));
            int boxHeight  = ui.A(74f);
            int boxX, boxY;
            if (hasAnchor)
            {
                // The box is centered under the anchor and clamped to a ui.A(12f) margin on each
                // side. The Max keeps the upper bound at or above the lower one when the viewport
                // is narrower than the box plus margins, since Math.Clamp throws when min exceeds
                // max.
                boxX  = global::System.Math.Clamp(anchor.Center.X - boxWidth / 2, ui.A(12f), global::System.Math.Max(ui.A(12f), viewport.Width - boxWidth - ui.A(12f)));
                boxY = anchor.Bottom + ui.A(20f);
                // If the box would reach into the bottom ui.A(80f) band, it flips above the
                // anchor, but never above the top margin.
                if (boxY + boxHeight > viewport.Height - ui.A(80f))
                    boxY = global::System.Math.Max(ui.A(12f), anchor.Y - boxHeight - ui.A(20f));
            }
            else
            {
                boxX  = (viewport.Width - boxWidth) / 2;
                // Without an anchor, the box is centered horizontally at 58% of the viewport
                // height.
                boxY = (int)(viewport.Height * 0.58f);
            }

            Rectangle box = new Rectangle(boxX, boxY, boxWidth, boxHeight);

            if (hasAnchor)
            {
                // below is true when the box sits under the anchor. Then the up arrow goes above
                // the box's top edge; otherwise the down arrow goes under its bottom edge. arrowX
                // follows the anchor center but stays ui.A(14f) inside the box.
                bool below = boxY > anchor.Y;
                int arrowX  = global::System.Math.Clamp(anchor.Center.X, box.X + ui.A(14f), box.Right - ui.A(14f));
                ui.A(below ? "▲" : "▼", new Rectangle(arrowX - ui.A(10f),
				                                     below ? box.Y - ui.A(15f) : box.Bottom + ui.A(1f), ui.A(20f), ui.A(16f)), 13f, new Color(255, 190, 90));
            }

            ui.A(box, global::b.UiRenderer.A(18, 24, 38, 244), ui.A(10f));
            ui.A(title, new Rectangle(box.X + ui.A(10f), box.Y + ui.A(12f),
			                        boxWidth - ui.A(20f), ui.A(22f)), 14.5f, new Color(255, 214, 130));
            ui.A(body, new Rectangle(box.X + ui.A(10f), box.Y + ui.A(36f),
			                       boxWidth - ui.A(20f), ui.A(18f)), 11.5f, new Color(196, 206, 220));
            // The step counter is 1-based over a fixed total of 5 steps, so tutorialStep 0 shows
            // "1 / 5" and 4 shows "5 / 5".
            ui.A(this.LocalizeFormat("{0} / {1}", new object[] { tutorialStep + 1, 5 }), new Rectangle(box.X, box.Bottom - ui.A(20f), boxWidth, ui.A(16f)), 10f, new Color(140, 152, 170));

            // When TryGetTutorialBubble fails, the box is laid out without any control handling
            // this frame.
            if (!this.TryGetTutorialBubble(viewport, out var skipButton, out var nextButton))
                return;

            if (ui.A(skipButton, Localize("건너뛰기"), 12f))
                CompleteTutorial();
            // An Empty nextButton means this step has no step-skip control. Advancing resets
            // stepElapsed, and moving past index 4 ends the tutorial through CompleteTutorial.
            if (nextButton != Rectangle.Empty && ui.A(nextButton, Localize("이 단계 넘기기"), 11f))
            {
                tutorialStep++;
                stepElapsed = 0f;
                if (tutorialStep >= 5)
                    CompleteTutorial();
            }
        }

		/// <summary>
		/// Replaces MenuItems with entries from the JSON "list" array. A missing or non-array
		/// property leaves the list empty but still sets neighborsLoaded.
		/// </summary>
		private void LoadNeighbors(global::System.Text.Json.JsonElement json)
        {
            MenuItems.Clear();
		    global::System.Text.Json.JsonElement list;
		    bool hasList = json.TryGetProperty("list", out list)
		            && list.ValueKind == global::System.Text.Json.JsonValueKind.Array;

		    if (hasList)
		    {
		        foreach (global::System.Text.Json.JsonElement item in list.EnumerateArray())
		        {
		            // Each array item is wrapped in a ChatElement and passed by ref to the
		            // ReadJson helpers, along with the "no", "name" and "owner" keys.
		            MainGame.ChatElement row = default;
		            row.Element = item;
		            MenuItems.Add(new MainGame.NeighborEntry(this.ReadJsonLong("no", ref row),
		            this.ReadJsonString("name", ref row),
		            this.ReadJsonString("owner", ref row)));
		       }
		    }

		    // A fresh list drops the old selection and scroll position; neighborRefreshCount grows
		    // by one per load.
		    selectedNeighborId = 0L;
		    neighborScroll = 0f;
		    neighborsLoaded = true;
		    neighborRefreshCount++;
         }

        /// <summary>
        /// Leaves neighborsLoaded false and no selection; the id 0 means "nothing selected"
        /// throughout the neighbor code here.
        /// </summary>
        private void ClearNeighborSelection()
        {
            neighborsLoaded = false;
            selectedNeighborId = 0L;
        }

        private void VisitSelectedNeighbor()
        {
            // With no row chosen, a notice is shown instead of calling Listener.
            if (selectedNeighborId == 0L)
            {
                this.ShowNotice(Localize("방문할 집을 선택해 주세요."), null);
                return;
            }

            // The null-conditional call skips Listener.f when no Listener is set; the selection is
            // cleared either way.
            Listener?.f(selectedNeighborId);
            ClearNeighborSelection();
        }

        /// <summary>
        /// Appends the suffix in parentheses only when it is non-empty: ("A", "B") gives "A (B)"
        /// and ("A", "") gives "A". suffix must not be null, because its Length is read.
        /// </summary>
        private static string WithSuffix(string text, string suffix)
        {
            if (suffix.Length > 0)
            {
                return text + " (" + suffix + ")";
            }

            return text;
        }

        private void DrawNeighborPanel(Viewport viewport)
        {
            // The panel size is capped at ui.A(320f) by ui.A(420f) and shrinks with the viewport.
            // windowOffset passes through ClampDialogPosition every frame before it offsets the
            // centered panel.
            int width = global::System.Math.Min(ui.A(320f), viewport.Width - ui.A(16f));
            int height = global::System.Math.Min(ui.A(420f), viewport.Height - ui.A(24f));
            windowOffset = this.ClampDialogPosition(windowOffset, width, height, viewport, 12);
            Rectangle panel = new Rectangle((viewport.Width - width) / 2 + (int)windowOffset.X, (viewport.Height - height) / 2 + (int)windowOffset.Y, width, height);
            ui.A(viewport, (byte)110);
            ui.f(panel);
            // ui.A receives id 68, the header strip and windowOffset by ref, so the offset used
            // next frame can change here.
            ui.A(68, new Rectangle(panel.X, panel.Y, width, ui.A(34f)), ref windowOffset);
            ui.A(Localize("외곽지대"), new Rectangle(panel.X, panel.Y + ui.A(10f), width, ui.A(26f)), 17f, global::b.UiRenderer.TextLight);

            int left = panel.X + ui.A(16f);
            int innerWidth = width - ui.A(32f);
            int y = panel.Y + ui.A(42f);
            ui.a(Localize("외곽지대에 있는 집이에요. 방문할 집을 고르세요."), new Rectangle(left, y, innerWidth, ui.A(22f)), 11.5f, new Color(170, 182, 198));
            y += ui.A(28f);

            int buttonHeight = ui.A(38f);
            int buttonY = panel.Bottom - buttonHeight - ui.A(12f);
            // The list fills the space between the intro text and the row at buttonY, leaving
            // ui.A(10f) above that row.
            Rectangle listArea = new Rectangle(left, y, innerWidth, buttonY - ui.A(10f) - y);
            ui.A(listArea, global::b.UiRenderer.B(150), ui.A(6f));

            int rowHeight = ui.A(34f);
            int rowGap = ui.A(3f);
            int contentHeight = MenuItems.Count * (rowHeight + rowGap);
            // Content height is one row plus one gap per entry; the extra rowGap leaves room below
            // the last row. Example: 10 entries with row 34 and gap 3 give 370; with a 300-high
            // list, maxScroll is 370 - 300 + 3 = 73.
            float maxScroll = global::System.Math.Max(0, contentHeight - listArea.Height + rowGap);
            if (panelStyle != 0 && global::b.UiRenderer.A(listArea, pointerPosition))
            {
                // panelStyle is applied only while UiRenderer.A(listArea, pointerPosition) holds.
                // The scroll moves by rowHeight per 120 units of panelStyle: panelStyle 120 with
                // row 34 subtracts 34, and a negative value adds.
                neighborScroll -= panelStyle * rowHeight / 120f;
            }

            // The clamp also pulls the scroll back into range when the list becomes shorter than
            // before.
            neighborScroll = MathHelper.Clamp(neighborScroll, 0f, maxScroll);
            if (MenuItems.Count == 0)
            {
                ui.A(Localize("외곽지대에 집이 없어요"), listArea, 12f, new Color(150, 162, 178));
            }
            else
            {
                // The value returned by ui.d is handed back to ui.E after the rows, so both calls
                // must stay paired on this path.
                Rectangle previousClip = ui.d(listArea);
                // Rows start one gap below the list top and move up by the scroll amount.
                int rowY = listArea.Y + rowGap - (int)neighborScroll;
                foreach (MainGame.NeighborEntry entry in MenuItems)
                {
                    Rectangle row = new Rectangle(listArea.X + rowGap, rowY, listArea.Width - rowGap * 2, rowHeight);
                    // Rows wholly outside listArea are skipped for layout and input, but rowY
                    // still advances so later rows keep their place.
                    if (row.Bottom >= listArea.Y && row.Y <= listArea.Bottom)
                    {
                        bool selected = entry.GetNumber() == selectedNeighborId;
                        ui.A(row, selected ? global::b.UiRenderer.C(140) : global::b.UiRenderer.B(90), ui.A(5f));
                        ui.A(WithSuffix(entry.GetName(), entry.GetOwner()), new Vector2(row.X + ui.A(10f), row.Y + (rowHeight - ui.A(15f)) / 2), 13f, Color.White);
                        // A pick needs a pending click that is not a drag, with the pointer inside
                        // both the row and listArea. That way a row partly scrolled past the list
                        // edge can't be picked through its hidden part. Clearing clickPending
                        // keeps the same click from selecting a second row.
                        if (clickPending && !ui.IsDragging && global::b.UiRenderer.A(row, pointerPosition) && global::b.UiRenderer.A(listArea, pointerPosition))
                        {
                            clickPending = false;
                            selectedNeighborId = entry.GetNumber();
                        }
                    }

                    rowY += rowHeight + rowGap;
                }

                ui.E(previousClip);
            }

            // Two equal half-width rectangles split innerWidth with a ui.A(10f) gap. The left one
            // clears the selection and the right one attempts the visit.
            int buttonWidth = (innerWidth - ui.A(10f)) / 2;
            if (ui.b(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f))
            {
                ClearNeighborSelection();
            }

            if (ui.b(new Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("방문"), 15f))
            {
                this.VisitSelectedNeighbor();
            }
        }

		/// <summary>
		/// Returns the layout stored under key, creating and storing an empty one on the first
		/// request, so callers always get an instance.
		/// </summary>
		private MainGame.MapLayout GetOrCreatePanelLayout(string key)
        {
            MainGame.MapLayout layout;
            if (!LineItems.TryGetValue(key, out layout))
            {
                LineItems[key] = layout = new MainGame.MapLayout();
            }

            return layout;
        }

        /// <summary>
        /// Clamps the stored Start for this panel size and viewport, writes it back and returns it;
        /// callers add the result to the centered origin.
        /// </summary>
        private Vector2 GetPanelPosition(string key, int width, int height, Viewport viewport, int margin = 12)
        {
            MainGame.MapLayout layout = this.GetOrCreatePanelLayout(key);
            layout.Start = this.ClampDialogPosition(layout.Start, width, height, viewport, margin);
            return layout.Start;
        }

        /// <summary>
        /// Returns true only when ui.A, given id, the handle rectangle and the layout's Start by
        /// ref, returns true; only then may the settings be marked dirty.
        /// </summary>
        private bool TryDragPanel(string key, int id, Microsoft.Xna.Framework.Rectangle handle)
        {
            MainGame.MapLayout layout = this.GetOrCreatePanelLayout(key);
            if (!ui.A(id, handle, ref layout.Start))
            {
                return false;
            }

            this.RefreshIfEditing();
            return true;
        }

        /// <summary>
        /// Outside layout edit mode, moved positions don't mark the settings dirty.
        /// </summary>
        private void RefreshIfEditing()
        {
            if (layoutEditMode)
            {
                this.MarkSettingsDirty(0.35f);
            }
        }

        /// <summary>
        /// Drops every stored panel position and every WidthByName entry, then marks the settings
        /// dirty with the same 0.35f used elsewhere here.
        /// </summary>
        private void ResetPanelLayouts()
        {
            LineItems.Clear();
            WidthByName.Clear();
            this.MarkSettingsDirty(0.35f);
        }

        /// <summary>
        /// Only a real change has any effect. Leaving edit mode drops all stored positions, and
        /// switching in either direction marks the settings dirty.
        /// </summary>
        private void SetLayoutEditMode(bool enabled)
        {
            if (layoutEditMode != enabled)
            {
                layoutEditMode = enabled;
                if (!enabled)
                {
                    LineItems.Clear();
                }

                this.MarkSettingsDirty(0.35f);
            }
        }

        /// <summary>
        /// Reads "x,y" or "x,y,w,h" as invariant-culture floats, so "12.5" parses the same on every
        /// locale. An empty key, fewer than two parts or an unparsable number leaves every layout
        /// untouched.
        /// </summary>
        private void ParsePanelLayout(string key, string value)
        {
            if (key.Length == 0)
            {
                return;
            }

            string[] parts = value.Split(',', global::System.StringSplitOptions.TrimEntries);
            if (parts.Length < 2 || !float.TryParse(parts[0], global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out var x) || !float.TryParse(parts[1], global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out var y))
            {
                return;
            }

            // Coordinates beyond ±16000 are rejected before any layout is created.
            if (global::System.Math.Abs(x) > 16000f || global::System.Math.Abs(y) > 16000f)
            {
                return;
            }

            MainGame.MapLayout layout = this.GetOrCreatePanelLayout(key);
            layout.Start = new Vector2(x, y);
            // The size is kept only when both values parse and lie in (0, 16000]. "40, -12" sets
            // Start to (40, -12) and keeps End; "40,-12,300,0" sets Start but not End, because the
            // height is 0.
            if (parts.Length >= 4 && float.TryParse(parts[2], global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out var sizeX) && float.TryParse(parts[3], global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out var sizeY) && sizeX > 0f && sizeY > 0f && sizeX <= 16000f && sizeY <= 16000f)
            {
                layout.End = new Vector2(sizeX, sizeY);
            }
        }

        /// <summary>
        /// Returns an empty string unless edit mode is on and at least one layout exists; otherwise
        /// it writes one line per entry, in ParsePanelLayout's value format after a "panel." prefix
        /// and "=".
        /// </summary>
        private string SerializePanelLayouts()
        {
            if (!layoutEditMode || LineItems.Count == 0)
            {
                return "";
            }

            global::System.Text.StringBuilder builder = new global::System.Text.StringBuilder();
            foreach (global::System.Collections.Generic.KeyValuePair<string, MainGame.MapLayout> pair in LineItems)
            {
                var key = pair.Key;
                var layout = pair.Value;
                // Values are rounded to int with MathF.Round, which rounds halves to even: Start
                // (40.5, -12.2) is written as 40,-12.
                builder.Append("panel.").Append(key).Append('=').Append((int)global::System.MathF.Round(layout.Start.X))
                    .Append(',')
                    .Append((int)global::System.MathF.Round(layout.Start.Y));
                // Size is written only when both parts are positive, matching what
                // ParsePanelLayout accepts back. Key friends with Start (41, -12) and End (300,
                // 200) yields "panel.friends=41,-12,300,200".
                if (layout.End.X > 0f && layout.End.Y > 0f)
                {
                    builder.Append(',').Append((int)global::System.MathF.Round(layout.End.X)).Append(',')
                        .Append((int)global::System.MathF.Round(layout.End.Y));
                }

                builder.Append('\n');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Lays out the pending activeDialog, if there is one, and clears it once either ui.b call
        /// returns true.
        /// </summary>
        private void DrawTradeRequest(Viewport viewport)
        {
            global::b.Dialog request = activeDialog;
            if (request == null)
            {
                return;
            }

            ui.A(viewport, (byte)150);
            int width = ui.A(340f);
            int height = ui.A(196f);
            global::Microsoft.Xna.Framework.Rectangle panel = new global::Microsoft.Xna.Framework.Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.f(panel);
            // An empty request.a falls back to a localized default title.
            ui.A((request.a.Length > 0) ? request.a : Localize("신청"), new global::Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.A(16f), width, ui.A(28f)), 19f, global::b.UiRenderer.TextLight);
            ui.a(request.B, new global::Microsoft.Xna.Framework.Rectangle(panel.X + ui.A(16f), panel.Y + ui.A(52f), width - ui.A(32f), ui.A(40f)), 13f, global::Microsoft.Xna.Framework.Color.White);
            // The countdown rounds request.fhd up and never shows less than 0: 4.2 gives 5, and
            // -0.3 gives 0.
            ui.A(this.LocalizeFormat("{0}초 후 자동 거절", new object[] { global::System.Math.Max(0, (int)global::System.Math.Ceiling((double)request.fhd)) }), new global::Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.A(92f), width, ui.A(22f)), 12f, new global::Microsoft.Xna.Framework.Color(190, 200, 214));
            int left = panel.X + ui.A(16f);
            int innerWidth = width - ui.A(32f);
            int buttonHeight = ui.A(46f);
            int buttonWidth = (innerWidth - ui.A(10f)) / 2;
            int buttonY = panel.Y + panel.Height - buttonHeight - ui.A(14f);
            if (ui.b(new Microsoft.Xna.Framework.Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("거절"), 15f))
            {
                // Listener.c receives request.A and the answer, then activeDialog is cleared. Both
                // checks read the local request, so the second one in the same frame never meets
                // null.
                this.Listener?.c(request.A, false);
                this.activeDialog = null;
            }

            if (ui.b(new Microsoft.Xna.Framework.Rectangle(left + buttonWidth + ui.A(10f), buttonY, buttonWidth, buttonHeight), Localize("수락"), 15f))
            {
                this.Listener?.c(request.A, true);
                this.activeDialog = null;
            }
        }

        /// <summary>
        /// Both outcomes close the dialog and clear clickPending, so the click that closed it isn't
        /// taken again by later checks of that flag.
        /// </summary>
        private void DrawCopyNameDialog(Viewport viewport)
        {
            int width = global::System.Math.Min(ui.A(280f), viewport.Width - ui.A(16f));
            int height = ui.A(150f);
            global::Microsoft.Xna.Framework.Rectangle panel = new global::Microsoft.Xna.Framework.Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.A(viewport, (byte)150);
            ui.f(panel);
            ui.A(Localize("이름 복사"), new global::Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.A(12f), width, ui.A(22f)), 15f, global::b.UiRenderer.TextLight);
            ui.A(this.dialogTargetTitle, new global::Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.A(40f), width, ui.A(26f)), 18f, new global::Microsoft.Xna.Framework.Color(255, 214, 130));
            ui.A(Localize("이 이름을 복사할까요?"), new global::Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.A(68f), width, ui.A(18f)), 12f, new global::Microsoft.Xna.Framework.Color(178, 190, 206));
            int buttonHeight = ui.A(36f);
            int buttonWidth = (width - ui.A(28f) - ui.A(8f)) / 2;
            int buttonY = panel.Y + panel.Height - buttonHeight - ui.A(12f);
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(panel.X + ui.A(14f), buttonY, buttonWidth, buttonHeight), Localize("취소"), 13f))
            {
                this.showCopyDialog = false;
                this.clickPending = false;
            }

            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(panel.X + ui.A(14f) + buttonWidth + ui.A(8f), buttonY, buttonWidth, buttonHeight), Localize("복사"), 13f))
            {
                // The notice text depends on whether TrySetClipboard reports success.
                this.ShowNotice(this.TrySetClipboard(this.dialogTargetTitle) ? Localize("이름을 복사했어요") : Localize("이 기기에서는 복사를 지원하지 않아요"), null);
                this.showCopyDialog = false;
                this.clickPending = false;
            }
        }

        /// <summary>
        /// Section heights are computed before anything is placed, so the card height matches its
        /// content. The copy dialog, when open, replaces the card completely.
        /// </summary>
        private void DrawPlayerCard(Viewport viewport)
        {
            if (showCopyDialog)
            {
                DrawCopyNameDialog(viewport);
                return;
            }

            int padding = ui.A(20f);
            int nameHeight = ui.A(32f);
            int levelHeight = ui.A(24f);
            int buttonHeight = ui.A(42f);
            int buttonGap = ui.A(9f);
            // hasStall is true only when the target is in ObjectsById and its feb flag is set; it
            // adds a sixth row.
            bool hasStall = ObjectsById.TryGetValue(dialogTargetId, out var actor) && actor.feb;
            int titlesHeight = ((dialogOptions.Count > 0) ? ui.A(38f) : 0);
            int spouseHeight = ((dialogNote.Length > 0) ? ui.A(20f) : 0);
            string jobText = ((dialogInput.Length > 0) ? this.LocalizeFormat("직업: {0}", new object[]
            {
        (object)dialogInput
            }) : "");
            int textWidth = global::System.Math.Min(ui.A(280f), viewport.Width - ui.A(16f)) - ui.A(24f);
            // jobHeight follows the value returned by ui.A(jobText, textWidth, 12f) plus ui.A(4f),
            // with a floor of ui.A(20f); it is 0 when there is no job text.
            int jobHeight = ((jobText.Length > 0) ? global::System.Math.Max(ui.A(20f), (int)ui.A(jobText, textWidth, 12f) + ui.A(4f)) : 0);
            // rowCount matches the rows placed below: three pairs, one full-width row, the
            // optional hasStall row and a final pair. That gives 5 rows with 4 gaps, or 6 rows
            // with 5 gaps.
            int rowCount = 5 + (hasStall ? 1 : 0);
            int cardHeight = padding + nameHeight + levelHeight + jobHeight + spouseHeight + titlesHeight + ui.A(16f) + buttonHeight * rowCount + buttonGap * (rowCount - 1) + padding;
            int cardWidth = global::System.Math.Min(ui.A(280f), viewport.Width - ui.A(16f));
            int cardX = (viewport.Width - cardWidth) / 2;
            // The card is centered vertically but kept ui.A(8f) from the edges. The Max keeps
            // Math.Clamp's bounds ordered when the card is taller than the viewport; the card then
            // pins to the top margin.
            int cardY = global::System.Math.Clamp((viewport.Height - cardHeight) / 2, ui.A(8f), global::System.Math.Max(ui.A(8f), viewport.Height - cardHeight - ui.A(8f)));
            global::Microsoft.Xna.Framework.Rectangle card = new global::Microsoft.Xna.Framework.Rectangle(cardX, cardY, cardWidth, cardHeight);
            ui.A(viewport, (byte)130);
            ui.f(card);
            int y = card.Y + padding;
            global::Microsoft.Xna.Framework.Rectangle nameRect = new global::Microsoft.Xna.Framework.Rectangle(card.X, y, cardWidth, nameHeight);
            ui.A(dialogTargetTitle, nameRect, 20f, global::b.UiRenderer.TextLight);
            // The press must have started on the name (clickPosition) and still be on it
            // (pointerPosition). The first such frame stores TickCount64; once 500 ms have passed,
            // the copy dialog opens and clickPending is cleared so the same press isn't taken by
            // later checks.
            if (pointerDown && !ui.IsDragging && global::b.UiRenderer.A(nameRect, clickPosition) && global::b.UiRenderer.A(nameRect, pointerPosition))
            {
                if (longPressStart == 0L)
                {
                    longPressStart = global::System.Environment.TickCount64;
                }
                else if (global::System.Environment.TickCount64 - longPressStart >= 500)
                {
                    showCopyDialog = true;
                    longPressStart = 0L;
                    clickPending = false;
                }
            }
            else if (!pointerDown)
            {
                // Releasing the pointer resets the timer, so each press is timed from its own
                // start.
                longPressStart = 0L;
            }

            y += nameHeight;
            // With dialogTargetText present, the level has a floor of 1, so dialogTargetLevel 0
            // displays as 1; without it, the fallback shows dialogTargetKind after "Lv.".
            string levelText = ((dialogTargetText.Length > 0) ? this.LocalizeFormat("{0} {1}단계", new object[] { Localize(dialogTargetText), global::System.Math.Max(1, dialogTargetLevel) }) : $"Lv.{dialogTargetKind}");
            ui.A(levelText, new global::Microsoft.Xna.Framework.Rectangle(card.X, y, cardWidth, levelHeight), 14f, new global::Microsoft.Xna.Framework.Color(185, 198, 214));
            y += levelHeight;
            if (jobHeight > 0)
            {
                ui.B(jobText, new global::Microsoft.Xna.Framework.Rectangle(card.X + (cardWidth - textWidth) / 2, y + ui.A(2f), textWidth, jobHeight), 12f, new global::Microsoft.Xna.Framework.Color(150, 220, 160));
                y += jobHeight;
            }

            if (spouseHeight > 0)
            {
                ui.A(this.LocalizeFormat("배우자: {0}", new object[] { dialogNote }), new global::Microsoft.Xna.Framework.Rectangle(card.X, y, cardWidth, spouseHeight), 12f, new global::Microsoft.Xna.Framework.Color(255, 170, 190));
                y += spouseHeight;
            }

            if (titlesHeight > 0)
            {
                ui.B(Localize("칭호: ") + string.Join(" · ", dialogOptions), new global::Microsoft.Xna.Framework.Rectangle(card.X + ui.A(14f), y + ui.A(2f), cardWidth - ui.A(28f), titlesHeight - ui.A(2f)), 12f, new global::Microsoft.Xna.Framework.Color(255, 214, 130));
                y += titlesHeight;
            }

            // Actions that call Listener or OpenSessionThread clear dialogOpen; the memo, award
            // and report rows leave the card open.
            y += ui.A(16f);
            int left = card.X + padding;
            int fullWidth = cardWidth - padding * 2;
            int halfWidth = (fullWidth - ui.A(8f)) / 2;
            int rightX = left + halfWidth + ui.A(8f);
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, halfWidth, buttonHeight), Localize("친구 신청"), 15f))
            {
                Listener?.g(dialogTargetId);
                dialogOpen = false;
            }

            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(rightX, y, halfWidth, buttonHeight), Localize("쪽지"), 15f))
            {
                OpenSessionThread(dialogTargetId, dialogTargetTitle, true);
                dialogOpen = false;
            }

            y += buttonHeight + buttonGap;
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, halfWidth, buttonHeight), Localize("교환 신청"), 15f))
            {
                Listener?.H(dialogTargetId);
                dialogOpen = false;
            }

            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(rightX, y, halfWidth, buttonHeight), Localize("칭찬"), 15f))
            {
                Listener?.h(dialogTargetId);
                dialogOpen = false;
            }

            y += buttonHeight + buttonGap;
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, halfWidth, buttonHeight), Localize("메모"), 15f))
            {
                this.OpenMemo(this.dialogTargetId, this.dialogTargetTitle);
            }

            // The label follows dialogLocked. Listener.A receives the new state before the local
            // flag flips, and SetItemOwned then receives the flipped value.
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(rightX, y, halfWidth, buttonHeight), (dialogLocked ? Localize("차단해제") : Localize("차단")), 15f))
            {
                Listener?.A(this.dialogTargetId, !this.dialogLocked);
                dialogLocked = !dialogLocked;
                this.SetItemOwned(this.dialogTargetId, this.dialogLocked);
            }

            y += buttonHeight + buttonGap;
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, fullWidth, buttonHeight), Localize("어워드 보기"), 15f))
            {
                ResetAwardDrag(dialogTargetId);
            }

            y += buttonHeight + buttonGap;
            if (hasStall)
            {
                if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, fullWidth, buttonHeight), Localize("좌판 보기"), 15f))
                {
                    Listener?.C(dialogTargetId);
                    dialogOpen = false;
                }

                y += buttonHeight + buttonGap;
            }

            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, halfWidth, buttonHeight), Localize("신고하기"), 15f))
            {
                this.OpenReport(dialogTargetId, dialogTargetTitle);
            }

            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(rightX, y, halfWidth, buttonHeight), Localize("닫기"), 15f))
            {
                dialogOpen = false;
            }
        }

        private void DrawFriendsPanel(Viewport viewport)
        {
            // view is passed by ref into DrawMailRow and DrawContactRow, carrying the list
            // geometry filled in below along with Owner.
            MainGame.FriendsViewState view = default;
            view.Owner = this;

	int width = ui.A(340f);
	int height = ui.A(440f);
		     // The stored offset for "friends" is clamped and added to the centered origin.
		     Vector2 offset = this.GetPanelPosition("friends", width, height, viewport, 12);
		    global::Microsoft.Xna.Framework.Vector2 origin = new global::Microsoft.Xna.Framework.Vector2(
		        (viewport.Width - width) / 2f,
		        (viewport.Height - height) / 2f
		    ) + offset;

		    global::Microsoft.Xna.Framework.Rectangle panel = new global::Microsoft.Xna.Framework.Rectangle(
		        (int)origin.X, (int)origin.Y, width, height
		    );
		    ui.f(panel);

		    // title bar (drag handle)
		    Microsoft.Xna.Framework.Rectangle titleBar = new global::Microsoft.Xna.Framework.Rectangle(
		        panel.X, panel.Y, width, ui.A(46f)
		    );
		    // Uses id 41 with the title bar rectangle; a true result marks the settings dirty only
		    // in edit mode.
		    this.TryDragPanel("friends", 41, titleBar);
		    ui.A(this.LocalizeFormat("친구  {0}", new object[] { friendBook.fgq.Count }),
		        new global::Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.A(12f), width, ui.A(28f)),
		        19f, global::b.UiRenderer.TextLight);

		    // view.Count holds the list's left x, view.Index the inner width and view.Total the
		    // row height; all later rows and the bottom row reuse them.
		    view.Count = panel.X + ui.A(14f);
		    view.Index = width - ui.A(28f);
		    view.Total = ui.A(38f);
		    int gap = ui.A(4f);
		    int listTop = panel.Y + ui.A(52f);
		    int buttonTop = panel.Bottom - ui.A(50f);

		    // Nearby entries are the actors in ObjectsById with a positive fdh; their count sets
		    // the height of the second section.
		    int nearbyCount = 0;
		    foreach (global::b.ActorView actor in this.ObjectsById.Values)
		        if (actor.fdh > 0)
		            nearbyCount++;

		    int listBottom = buttonTop - ui.A(10f);
		    bool hasSelection = this.selectedFriend != null;
		    int rowStep = view.Total + gap;
		    int listHeight = listBottom - listTop;
		    int emptyHeight = ui.A(42f);

		    // contentHeight must equal the total rowY advance in the loop below, since it drives
		    // the scroll limit and the thumb. With row 38 and gap 4, 3 friends give 3*42-4 = 122
		    // and 2 nearby give 10+24+84-4 = 114, for a total of 236.
		    int friendsHeight = (this.friendBook.fgq.Count > 0)
		        ? this.friendBook.fgq.Count * rowStep - gap
		        : emptyHeight;

		    int nearbyHeight = (nearbyCount > 0)
		        ? ui.A(10f) + ui.A(24f) + nearbyCount * rowStep - gap
		        : 0;

		    int contentHeight = friendsHeight + nearbyHeight;

		    // With a friend selected, the action panel takes over after the frame and title are
		    // placed.
		    if (hasSelection)
		    {
		        this.DrawFriendActions(viewport);
		        return;
		    }

		    // The list area is skipped when only ui.A(42f) or less remains between the title and
		    // the bottom row.
		    if (listHeight > ui.A(42f))
		    {
		        MainGame.ClickState list = default;
		        list.Clip = new global::Microsoft.Xna.Framework.Rectangle(view.Count, listTop, view.Index, listHeight);
		        ui.A(list.Clip, global::b.UiRenderer.Steel(34), ui.A(6f));
		        ui.A(new global::Microsoft.Xna.Framework.Rectangle(
		            list.Clip.X + ui.A(1f), list.Clip.Y + ui.A(1f),
		            list.Clip.Width - ui.A(2f), list.Clip.Height - ui.A(2f)
		        ), global::b.UiRenderer.A(5, 9, 18, 64), ui.A(5f));
		        // ui.A receives id 41000, the clip, contentHeight and friendsScroll by ref before
		        // any row is placed, so a change to friendsScroll applies in this same frame.
		        ui.A(41000, list.Clip, (float)contentHeight, ref this.friendsScroll);
		        Microsoft.Xna.Framework.Rectangle previousClip = ui.d(list.Clip);

		        // rowY starts at the clip top, shifted up by the scroll amount.
		        int rowY = list.Clip.Y - (int)this.friendsScroll;
		        float maxScroll;

		        if (this.friendBook.fgq.Count == 0)
		        {
		            // With no nearby entries, the empty message is centered in the whole list;
		            // otherwise it gets its own scrolled row of emptyHeight above the nearby
		            // section.
		            if (nearbyCount == 0)
		            {
		                ui.A(this.Localize("친구가 없습니다"), list.Clip, 13f, new Color(145, 158, 174));
		            }
		            else
		            {
		                Microsoft.Xna.Framework.Rectangle emptyRow = new global::Microsoft.Xna.Framework.Rectangle(
		                    view.Count, rowY, view.Index, emptyHeight
		                );

		                if (IsVerticallyOverlapping(list.Clip, emptyRow))
		                {
		                    ui.A(this.Localize("친구가 없습니다"), emptyRow, 13f, new Color(145, 158, 174));
		                }
		            }

		            rowY += emptyHeight;
		        }
		        else
		        {
		            foreach (global::b.Friend friend in this.friendBook.fgq)
		            {
		                Microsoft.Xna.Framework.Rectangle friendRow = new global::Microsoft.Xna.Framework.Rectangle(
		                    view.Count, rowY, view.Index, view.Total
		                );

		                // Rows outside the clip are skipped but still advance rowY.
		                if (IsVerticallyOverlapping(list.Clip, friendRow))
		                {
		                    this.DrawMailRow(friend, rowY, ref view, ref list);
		                }

		                rowY += rowStep;
		            }

		            // Removes the trailing gap, so the friends section ends at count*rowStep -
		            // gap, as in friendsHeight.
		            rowY -= gap;
		        }

		        if (nearbyCount > 0)
		        {
		            // The ui.A(10f) spacing and the ui.A(24f) header step here match the terms in
		            // nearbyHeight.
		            rowY += ui.A(10f);

		            Microsoft.Xna.Framework.Rectangle headerRow = new global::Microsoft.Xna.Framework.Rectangle(
		                view.Count, rowY, view.Index, ui.A(20f)
		            );

		            if (IsVerticallyOverlapping(list.Clip, headerRow))
		            {
		                ui.A(
		                    this.Localize("근처 사람"),
		                    new global::Microsoft.Xna.Framework.Vector2(view.Count, rowY),
		                    13f,
		                    new Color(185, 198, 214)
		                );
		            }

		            rowY += ui.A(24f);

		            foreach (global::b.ActorView nearby in this.ObjectsById.Values)
		            {
		                if (nearby.fdh > 0)
		                {
		                    Microsoft.Xna.Framework.Rectangle nearbyRow = new global::Microsoft.Xna.Framework.Rectangle(
		                        view.Count, rowY, view.Index, view.Total
		                    );

		                    if (IsVerticallyOverlapping(list.Clip, nearbyRow))
		                    {
		                        this.DrawContactRow(nearby, rowY, ref view, ref list);
		                    }

		                    rowY += rowStep;
		                }
		            }
		        }

		        ui.E(previousClip);

		        // Example: contentHeight 592 with a 296-high clip gives maxScroll 296.
		        maxScroll = global::System.MathF.Max(
		            0f,
		            (float)(contentHeight - list.Clip.Height)
		        );

		        // The bar appears only when there is more than half a unit to scroll, which also
		        // keeps the division by maxScroll below away from zero.
		        if (maxScroll > 0.5f)
		        {
		            int barWidth = ui.A(3f);
		            int barX = list.Clip.X + list.Clip.Width - ui.A(6f);

		            Microsoft.Xna.Framework.Rectangle track = new global::Microsoft.Xna.Framework.Rectangle(
		                barX, list.Clip.Y + ui.A(8f), barWidth, list.Clip.Height - ui.A(16f)
		            );

		            ui.A(track, global::b.UiRenderer.A(255, 255, 255, 26), barWidth);

		            // The thumb height is the visible fraction of the track, at least ui.A(22f): a
		            // 280 track with a 296 clip and 592 content gives 140.
		            int thumbHeight = global::System.Math.Max(
		                ui.A(22f),
		                (int)(track.Height *
		                    (list.Clip.Height /
		                    global::System.MathF.Max((float)contentHeight, (float)list.Clip.Height)))
		            );

		            // The thumb travels the track's free length in proportion to
		            // friendsScroll/maxScroll: with a free length of 140 and the list half
		            // scrolled, it sits 70 below track.Y.
		            int thumbY = track.Y + (int)((track.Height - thumbHeight) * (this.friendsScroll / maxScroll));

		            ui.A(
		                new global::Microsoft.Xna.Framework.Rectangle(track.X, thumbY, track.Width, thumbHeight),
		                global::b.UiRenderer.C(118),
		                barWidth
		            );
		        }
		    }

		    // The left rectangle sets screen back to Idle. The right one's label includes
		    // unreadCount when it is positive, and it calls ShowInbox.
		    int buttonHeight = ui.A(40f);
		    int buttonWidth = (view.Index - ui.A(10f)) / 2;
		    int buttonY = panel.Bottom - ui.A(50f);

		    if (ui.b(new Microsoft.Xna.Framework.Rectangle(view.Count, buttonY, buttonWidth, buttonHeight), this.Localize("닫기"), 15f))
		    {
		        this.screen = MainGame.ScreenState.Idle;
		    }

		    if (ui.b(
		        new Microsoft.Xna.Framework.Rectangle(
		            view.Count + buttonWidth + ui.A(10f),
		            buttonY,
		            buttonWidth,
		            buttonHeight
		        ),
		        this.unreadCount > 0
		            ? this.LocalizeFormat("쪽지함 ({0})", new object[] { this.unreadCount })
		            : this.Localize("쪽지함"),
		        15f
		    ))
		    {
		        this.ShowInbox();
		    }
        }

        /// <summary>
        /// Expects selectedFriend to be non-null; DrawFriendsPanel checks that before calling.
        /// Every action clears selectedFriend, so DrawFriendsPanel shows the list again next frame.
        /// </summary>
        private void DrawFriendActions(Microsoft.Xna.Framework.Graphics.Viewport viewport)
        {
            global::b.Friend friend = selectedFriend;
            ui.A(new Rectangle(0, 0, viewport.Width, viewport.Height), new global::Microsoft.Xna.Framework.Color((byte)0, (byte)0, (byte)0, (byte)150));
            int width = ui.A(264f);
            int height = ui.A(250f);
            global::Microsoft.Xna.Framework.Rectangle panel = new global::Microsoft.Xna.Framework.Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.f(panel);
            ui.A(friend.fgn, new global::Microsoft.Xna.Framework.Rectangle(panel.X, panel.Y + ui.A(12f), width, ui.A(26f)), 17f, global::b.UiRenderer.TextLight);
            int left = panel.X + ui.A(16f);
            int innerWidth = width - ui.A(32f);
            int buttonHeight = ui.A(38f);
            int halfWidth = (innerWidth - ui.A(10f)) / 2;
            int y = panel.Y + ui.A(48f);
            // The two half-width actions are offered only when friend.a is set, and each passes
            // friend.A to Listener; otherwise a text line takes that row.
            if (friend.a)
            {
                if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, halfWidth, buttonHeight), Localize("소환"), 15f))
                {
                    Listener?.e(friend.A);
                    selectedFriend = null;
                }

                if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left + halfWidth + ui.A(10f), y, halfWidth, buttonHeight), Localize("이동"), 15f))
                {
                    Listener?.F(friend.A);
                    selectedFriend = null;
                }
            }
            else
            {
                ui.A(Localize("오프라인 — 소환/이동 불가"), new global::Microsoft.Xna.Framework.Rectangle(left, y + ui.A(8f), innerWidth, ui.A(22f)), 13f, new global::Microsoft.Xna.Framework.Color(150, 160, 172));
            }

            y += buttonHeight + ui.A(10f);
            // The label follows friend.fgp, and Listener.C receives the inverted value; the local
            // friend object is not changed here.
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, innerWidth, buttonHeight), (friend.fgp ? Localize("즐겨찾기 해제") : Localize("즐겨찾기 추가")), 15f))
            {
                Listener?.C(friend.A, !friend.fgp);
                selectedFriend = null;
            }

            y += buttonHeight + ui.A(10f);
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, innerWidth, buttonHeight), Localize("절교"), 15f))
            {
                Listener?.E(friend.A);
                selectedFriend = null;
            }

            // Each row steps by buttonHeight plus ui.A(10f). Starting at ui.A(48f), the fourth row
            // begins at 48 + 3 × 48 = 192 with 38-high rectangles, ending at 230 inside the
            // 250-high panel, in units passed to ui.A.
            y += buttonHeight + ui.A(10f);
            if (ui.b(new global::Microsoft.Xna.Framework.Rectangle(left, y, innerWidth, buttonHeight), Localize("닫기"), 15f))
            {
                selectedFriend = null;
            }
        }
    }
}
