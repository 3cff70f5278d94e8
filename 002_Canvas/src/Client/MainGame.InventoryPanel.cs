/*
 * Draws the inventory grid with its item detail pane, the language picker and the scrollable
 * settings panel. Each method lays out rectangles and handles clicks in the same call, once per
 * frame. Hover state in selectedItem2 and selectedItemId carries from one frame's grid pass into
 * the next frame's preview. languageOpen is set by the language button and read by both the dialog
 * and DrawSettings. The settings panel sums its section heights up front for scrolling, so that
 * sum must match the y advances made while drawing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client
{
    public partial class MainGame
    {
        /// <summary>
        /// Builds the multi-line detail text shown under or beside the grid. Flag lines come first,
        /// then one formatted line for each nonzero numeric field, then the attribute list. An item
        /// with nothing set yields an empty string, which DrawInventory treats as no text.
        /// </summary>
        private static string BuildItemTooltip(Item item)
        {
            // The buffer is a struct left at its default, so its Builder must be assigned before
            // AppendLine can use it. It is passed by ref so the appends land in this local rather
            // than in a copy.
            TextBuffer lines = default;
            lines.Builder = new StringBuilder();
            if (item.exw)
            {
                AppendLine(Translate("[잠김] 재료·교환·좌판·판매·바닥 놓기 불가"), ref lines);
            }
            if (item.exu)
            {
                AppendLine(Translate("[귀속] 나만 쓸 수 있어요 — 교환·좌판 불가, 바닥은 내 방에만"), ref lines);
            }
            // exv is read as Unix seconds and converted to local time. Only a positive value adds
            // a line, whose text depends on whether that moment has already passed.
            if (item.exv > 0)
            {
                DateTimeOffset expiry = DateTimeOffset.FromUnixTimeSeconds(item.exv).ToLocalTime();
                AppendLine((expiry <= DateTimeOffset.Now) ? Translate("[기간 만료] 더 이상 쓸 수 없어요") : Format("[기간제] {0}까지 쓸 수 있어요", expiry.ToString("yyyy-MM-dd HH:mm")), ref lines);
            }
            // Each field below is checked for nonzero before it is shown, so a negative value
            // still gets a line while zero is skipped. The #,##0 format adds group separators, so
            // 12345 renders as 12,345.
            if (item.f != 0)
            {
                AppendLine(Format("가격: {0:#,##0}", item.f), ref lines);
            }
            if (item.G != 0)
            {
                AppendLine(Format("체력: {0:#,##0}", item.G), ref lines);
            }
            if (item.g != 0)
            {
                AppendLine(Format("경험치: {0:#,##0}", item.g), ref lines);
            }
            if (item.exz != 0)
            {
                AppendLine(Format("획득BN: {0:#,##0}BN", item.exz), ref lines);
            }
            if (item.H != 0)
            {
                AppendLine(Format("남은 횟수: {0:#,##0}", item.H), ref lines);
            }
            if (item.h != 0)
            {
                AppendLine(Format("연료: {0:#,##0}", item.h), ref lines);
            }
            // The line is gated on item.i alone but prints exy before i, as in 30/100. An exy of
            // zero still shows when i is nonzero.
            if (item.i != 0)
            {
                AppendLine(Format("내구도: {0:#,##0}/{1:#,##0}", item.exy, item.i), ref lines);
            }
            // Reading Length means eya must be non-null. Each attribute is indented two spaces
            // under the header line.
            if (item.eya.Length != 0)
            {
                AppendLine(Translate("[기능복 속성]"), ref lines);
                string[] attributes = item.eya;
                foreach (string attribute in attributes)
                {
                    AppendLine((string)("  " + attribute), ref lines);
                }
            }
            return lines.Builder.ToString();
        }

        /// <summary>
        /// Counts display lines as one plus the number of newline characters. "a" gives 1, "a\nb"
        /// gives 2, and a trailing newline counts as a further line. The result sizes the detail
        /// pane in DrawInventory.
        /// </summary>
        private static int CountLines(string text)
        {
            // An empty tooltip gives 0 rather than 1, so the detail pane keeps only its minimum
            // height.
            if (text.Length == 0)
            {
                return 0;
            }
            int count = 1;
            string source = text;
            for (int index = 0; index < source.Length; index++)
            {
                if (source[index] == '\n')
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Lays out and draws the inventory grid, its detail pane and the footer, and handles hover
        /// and the close click. It also records the grid geometry in fields. While refining is
        /// active and HasKeyword("refine") is false, the refine window replaces the whole
        /// inventory.
        /// </summary>
        private void DrawInventory(Viewport viewport)
        {
            if (refineActive && !HasKeyword("refine"))
            {
                DrawRefineWindow(viewport);
                return;
            }
            // Slot count is held to 1..60, so a zero or oversized inventory size still gives a
            // drawable grid.
            int slotTotal = Math.Clamp(inventory.eyd, 1, 60);
            int columns = 6;
            int gap = ui.A(4f);
            int padding = ui.A(14f);
            int cell = ui.A(40f);
            // fitCell is the cell width that lets six columns fit across the viewport after
            // margins, padding and gaps. The cell only shrinks to it when it is smaller, and never
            // below ui.A(24f).
            int fitCell = (viewport.Width - ui.A(24f) - padding * 2 - (columns - 1) * gap) / columns;
            if (fitCell < cell)
            {
                cell = Math.Max(ui.A(24f), fitCell);
            }
            // Vertical room left for the grid after the outer margin, header, footer and spacing
            // terms.
            int availableHeight = viewport.Height - ui.A(24f) - ui.A(46f) - ui.A(46f) - ui.A(22f);
            // Widens the grid one column at a time while it is too tall for availableHeight. It
            // stops at 12 columns, or when one more column plus ui.A(230f) of side room would no
            // longer fit the width. For example, 60 slots need 10 rows at 6 columns but 5 rows at
            // 12.
            for (; (slotTotal + columns - 1) / columns * (cell + gap) - gap > availableHeight && columns < 12 && (columns + 1) * (cell + gap) + padding * 2 + ui.A(230f) <= viewport.Width - ui.A(16f); columns++)
            {
            }
            // Ceiling division. 25 slots in 6 columns give (25+5)/6 = 5 rows, and the last row
            // holds one slot.
            int rows = (slotTotal + columns - 1) / columns;
            // In portrait or square viewports, ui.A(124f) more is reserved below the grid. The
            // cell shrinks so that rows*(cell+gap)-gap fits, but never below ui.A(26f).
            if (viewport.Height >= viewport.Width)
            {
                int portraitHeight = availableHeight - ui.A(124f);
                if (rows * (cell + gap) - gap > portraitHeight)
                {
                    cell = Math.Max(ui.A(26f), (portraitHeight + gap) / rows - gap);
                }
            }
            int gridWidth = columns * cell + (columns - 1) * gap;
            int gridHeight = rows * cell + (rows - 1) * gap;
            int headerHeight = ui.A(46f);
            int footerHeight = ui.A(46f);
            // The preview uses the hover result kept from the previous frame, falling back to
            // FindSelectedItem. The tooltip is therefore built before the slot loop clears and
            // refills selectedItem2.
            Item previewItem = selectedItem2 ?? FindSelectedItem();
            string tooltip = ((previewItem != null) ? BuildItemTooltip(previewItem) : "");
            int lineCount = CountLines(tooltip);
            // The detail pane grows by ui.A(16f) per tooltip line beyond its fixed top and bottom
            // space, with ui.A(104f) as its floor.
            int detailHeight = Math.Max(ui.A(104f), ui.A(38f) + lineCount * ui.A(16f) + ui.A(10f));
            int panelWidth = gridWidth + padding * 2;
            int panelHeight = headerHeight + gridHeight + ui.A(10f) + detailHeight + ui.A(10f) + footerHeight + ui.A(12f);
            // Only a landscape viewport that cannot fit the stacked panel switches the detail pane
            // beside the grid. The pane then takes at least the grid's height, and the panel width
            // gains the pane plus ui.A(10f).
            bool sideBySide = viewport.Width > viewport.Height && panelHeight > viewport.Height - ui.A(24f);
            int detailWidth = ui.A(220f);
            if (sideBySide)
            {
                detailHeight = Math.Max(gridHeight, detailHeight);
                panelWidth = gridWidth + ui.A(10f) + detailWidth + padding * 2;
                panelHeight = headerHeight + detailHeight + ui.A(10f) + footerHeight + ui.A(12f);
            }
            // The dragged offset for the "item" panel is added to the centred origin, so the panel
            // stays centred until it is moved.
            Vector2 offset = GetPanelPosition("item", panelWidth, panelHeight, viewport, 12);
            Vector2 origin = new Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + offset;
            Rectangle panel = new Rectangle((int)origin.X, (int)origin.Y, panelWidth, panelHeight);
            ui.f(panel);
            int toggleWidth = DrawToggleButton(panel);
            // The drag handle is the header strip minus the toggle button's width, so pressing the
            // toggle does not start a drag.
            Rectangle dragArea = new Rectangle(panel.X, panel.Y, panel.Width - toggleWidth, headerHeight);
            TryDragPanel("item", 31, dragArea);
            ui.A(Format("아이템   {0}/{1}", inventory.B(), slotTotal), new Rectangle(panel.X, panel.Y + ui.A(12f), panel.Width, ui.A(28f)), 19f, UiRenderer.TextLight);
            // Slot contents are refreshed before inventorySlots is indexed below, and every index
            // up to slotTotal is read.
            RefreshSlotCache();
            // Cleared here so only a slot hovered during this pass sets the preview for the next
            // frame.
            selectedItem2 = null;
            int gridX = panel.X + padding;
            int gridY = panel.Y + headerHeight;
            // The panel bounds and grid geometry are kept on the instance, so the layout drawn
            // this frame stays available after this method returns.
            blockedArea = panel;
            gridOriginX = gridX;
            gridOriginY = gridY;
            cellSize = cell;
            cellGap = gap;
            columnCount = columns;
            slotCount = slotTotal;
            // Slots fill row by row. With 6 columns, index 7 is column 1 of row 1.
            for (int i = 0; i < slotTotal; i++)
            {
                int column = i % columns;
                int row = i / columns;
                Rectangle slot = new Rectangle(gridX + column * (cell + gap), gridY + row * (cell + gap), cell, cell);
                bool hovered = UiRenderer.A(slot, this.pointerPosition);
                Item slotItem = inventorySlots[i];
                // A hovered slot is never also drawn as selected, so the hover styling takes
                // precedence for it.
                bool selected = selectedItemId != 0L && slotItem != null && slotItem.A == selectedItemId && !hovered;
                bool worn = slotItem != null && slotItem.exm == "worn";
                bool listed = slotItem != null && (this.IsItemListed(slotItem.A) || this.IsMaterialQueued(slotItem.A));
                bool highlighted = selected || hovered;
                // Colour precedence is listed or material-queued first (green tones), then worn
                // (gold tones), then the default slot colours. Highlighted slots use higher alpha,
                // 220 against 170 for the border.
                Color border = (listed ? UiRenderer.A(84, 190, 110, (byte)(highlighted ? 220 : 170)) : (worn ? UiRenderer.A(202, 160, 66, (byte)(highlighted ? 220 : 170)) : UiRenderer.a(selected, hovered)));
                Color fillTop = (listed ? UiRenderer.A(26, 84, 44, (byte)((selected || hovered) ? 220 : 176)) : (worn ? UiRenderer.A(96, 72, 28, (byte)((selected || hovered) ? 220 : 176)) : UiRenderer.b(highlighted)));
                Color fillBottom = (listed ? UiRenderer.A(12, 36, 20, (byte)((selected || hovered) ? 214 : 170)) : (worn ? UiRenderer.A(38, 28, 16, (byte)((selected || hovered) ? 214 : 170)) : UiRenderer.SlotBottomColor(highlighted)));
                ui.A(slot, border, ui.A(6f));
                Rectangle inner = new Rectangle(slot.X + ui.A(1f), slot.Y + ui.A(1f), slot.Width - ui.A(2f), slot.Height - ui.A(2f));
                ui.A(inner, fillTop, fillBottom, ui.A(5f), (byte)(highlighted ? 14 : 4));
                if (highlighted)
                {
                    ui.A(new Rectangle(slot.X + ui.A(7f), slot.Y + slot.Height - ui.A(4f), slot.Width - ui.A(14f), Math.Max(1, ui.A(1f))), UiRenderer.C(90), ui.A(1f));
                }
                // The item is not drawn in the slot that is currently being dragged, once a
                // Ready-mode drag has started from that index.
                if (slotItem != null && (dragMode != DragMode.Ready || !dragStarted || dragIndex != i))
                {
                    this.DrawStackItem(slot, slotItem);
                    // The count is drawn only when slotItem.a is above 1, so single items show no
                    // number.
                    if (slotItem.a > 1)
                    {
                        ui.A(slotItem.a.ToString(), new Vector2(slot.Right - ui.A(13f), slot.Bottom - ui.A(15f)), 11f, Color.White);
                    }
                    // Hovering stores both the item and its id, which feeds next frame's preview
                    // and the selected styling.
                    if (hovered)
                    {
                        selectedItem2 = slotItem;
                        selectedItemId = slotItem.A;
                    }
                    // OpenLockDialog is called only on hover with allowAutoEquip set and none of
                    // currentStack, activeStack or lockDialogItemId already set.
                    if (hovered && allowAutoEquip && currentStack == null && activeStack == null && lockDialogItemId == 0L)
                    {
                        this.OpenLockDialog(slotItem);
                    }
                }
            }
            // While either dialog is open, the close button below draws but its click is ignored.
            bool dialogOpen = currentStack != null || lockDialogItemId != 0L;
            // Side by side, the pane sits right of the grid at gridY. Otherwise it sits below the
            // grid with the grid's width.
            Rectangle detailArea = (sideBySide ? new Rectangle(gridX + gridWidth + ui.A(10f), gridY, detailWidth, detailHeight) : new Rectangle(gridX, gridY + gridHeight + ui.A(10f), gridWidth, detailHeight));
            ui.A(detailArea, UiRenderer.Steel(62), ui.A(8f));
            ui.A(new Rectangle(detailArea.X + ui.A(1f), detailArea.Y + ui.A(1f), detailArea.Width - ui.A(2f), detailArea.Height - ui.A(2f)), UiRenderer.A(13, 18, 32, 150), UiRenderer.A(7, 10, 20, 142), ui.A(7f), (byte)4);
            // The expand view takes over the pane and the footer together. Without it, the pane
            // shows the preview, the item name and the tooltip at fixed offsets.
            if (expandButtonActive)
            {
                this.DrawExpandDialog(detailArea);
            }
            else if (previewItem != null)
            {
                this.DrawItemPreview(detailArea, previewItem);
                ui.A(previewItem.exn, new Vector2(detailArea.X + ui.A(12f), detailArea.Y + ui.A(10f)), 16f, Color.White);
                if (tooltip.Length > 0)
                {
                    ui.A(tooltip, new Vector2(detailArea.X + ui.A(12f), detailArea.Y + ui.A(38f)), 13f, new Color(185, 198, 214));
                }
            }
            int footerY = panel.Bottom - footerHeight - ui.A(12f);
            // In side-by-side mode the footer spans the full inner panel width, not only the grid.
            Rectangle footer = new Rectangle(gridX, footerY, sideBySide ? (panel.Width - padding * 2) : gridWidth, footerHeight);
            // Closing returns the screen to Idle and resets the placement preview. This happens
            // only when no expand view or dialog is active.
            if (expandButtonActive)
            {
                this.DrawExpandButtons(footer, dialogOpen);
            }
            else if (ui.b(footer, Translate("닫기"), 15f) && !dialogOpen)
            {
                screen = ScreenState.Idle;
                ResetPlacementPreview();
            }
        }

        /// <summary>
        /// An icon button with an empty label. A click opens the language dialog and clears
        /// clickPending, and the icon is drawn centred, ui.A(9f) smaller than the button's shorter
        /// side.
        /// </summary>
        private void DrawLanguageButton(Rectangle bounds)
        {
            if (ui.b(bounds, "", 15f))
            {
                languageOpen = true;
                clickPending = false;
            }
            Texture2D icon = assets?.A("language");
            if (!(icon == null))
            {
                int size = Math.Min(bounds.Width, bounds.Height) - ui.A(9f);
                spriteBatch.Draw(icon, new Rectangle(bounds.X + (bounds.Width - size) / 2, bounds.Y + (bounds.Height - size) / 2, size, size), Color.White);
            }
        }

        /// <summary>
        /// Modal language picker, drawn only while languageOpen is set. Its height is computed from
        /// the four rows so the close button sits at the bottom.
        /// </summary>
        private void DrawLanguageDialog(Viewport viewport)
        {
            if (!languageOpen)
            {
                return;
            }
            ui.A(viewport, (byte)150);
            (string Code, string Display)[] languages = new (string Code, string Display)[4]
            {
            ("ko", "한국어"),
            ("en", "English"),
            ("ja", "日本語"),
            ("zh", "繁體中文")
            };
            int rowHeight = ui.A(52f);
            int rowGap = ui.A(8f);
            int closeHeight = ui.A(42f);
            int width = Math.Min(ui.A(320f), viewport.Width - ui.A(18f));
            // The height adds the title area, each row, the gaps between rows (one fewer than the
            // rows), the status line, the close button and the bottom margin.
            int height = ui.A(76f) + rowHeight * languages.Length + rowGap * (languages.Length - 1) + ui.A(26f) + closeHeight + ui.A(14f);
            Rectangle dialog = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
            ui.f(dialog);
            ui.A("Language", new Rectangle(dialog.X, dialog.Y + ui.A(16f), width, ui.A(28f)), 19f, UiRenderer.TextLight);
            int left = dialog.X + ui.A(18f);
            int innerWidth = width - ui.A(36f);
            int y = dialog.Y + ui.A(60f);
            for (int i = 0; i < languages.Length; i++)
            {
                // The current language row is drawn with ui.B and the others with ui.b. Clicking
                // the current one only clears clickPending, without calling SetLanguage again.
                bool isCurrent = languageCode == languages[i].Code;
                Rectangle row = new Rectangle(left, y, innerWidth, rowHeight);
                if (isCurrent ? ui.B(row, languages[i].Display, 16f) : ui.b(row, languages[i].Display, 16f))
                {
                    if (!isCurrent)
                    {
                        this.SetLanguage(languages[i].Code);
                    }
                    clickPending = false;
                }
                y += rowHeight + rowGap;
            }
            // The status line is shown only when GetLanguageStatusText returns non-null, in the
            // space just below the last row.
            string status = GetLanguageStatusText();
            if (status != null)
            {
                ui.A(status, new Rectangle(left, y + ui.A(2f), innerWidth, ui.A(20f)), 12f, new Color(150, 200, 230));
            }
            Rectangle closeButton = new Rectangle(left, dialog.Bottom - closeHeight - ui.A(14f), innerWidth, closeHeight);
            if (ui.b(closeButton, Translate("닫기"), 15f))
            {
                languageOpen = false;
                clickPending = false;
            }
        }

        /// <summary>
        /// Scrollable settings panel. It steps aside while any of the listed overlays, including
        /// the language dialog, is open. Lab mode and the advanced menu draw their own content and
        /// return before the scroll area is built.
        /// </summary>
        private void DrawSettings(Viewport viewport)
        {
            if (isLogoutPromptOpen || isBlocked || blockPanelOpen || bannedWordsPanelOpen || languageOpen || isSettingsOpen)
            {
                return;
            }
            int panelWidth = ui.A(320f);
            int rowHeight = ui.A(52f);
            int panelHeight = ui.A(430f);
            int iconSize = ui.A(34f);
            Vector2 offset = this.GetPanelPosition("settings", panelWidth, panelHeight, viewport, 12);
            Vector2 origin = new Vector2((viewport.Width - panelWidth) / 2f, (viewport.Height - panelHeight) / 2f) + offset;
            Rectangle panel = new Rectangle((int)origin.X, (int)origin.Y, panelWidth, panelHeight);
            ui.f(panel);
            int languageButtonWidth = iconSize;
            this.TryDragPanel("settings", 32, new Rectangle(panel.X, panel.Y, panel.Width - languageButtonWidth - ui.A(12f), ui.A(46f)));
            // The title follows the same branch order as the content below: lab mode, then
            // advanced, then plain settings.
            ui.A(isLabMode ? Translate("연구소") : isAccountPending ? Translate("고급설정") : Translate("설정"), new Rectangle(panel.X, panel.Y + ui.A(14f), panel.Width, ui.A(30f)), 19f, UiRenderer.TextLight);
            this.DrawLanguageButton(new Rectangle(panel.Right - languageButtonWidth - ui.A(10f), panel.Y + ui.A(10f), languageButtonWidth, ui.A(28f)));
            int left = panel.X + ui.A(20f);
            int contentWidth = panel.Width - ui.A(40f);
            int y = panel.Y + ui.A(56f);
            if (isLabMode)
            {
                this.DrawSearchPanel(panel, left, contentWidth);
                return;
            }
            if (isAccountPending)
            {
                this.DrawSettingsMenu(panel, left, contentWidth);
                return;
            }
            int closeHeight = ui.A(42f);
            int closeY = panel.Bottom - closeHeight - ui.A(12f);
            Rectangle scrollArea = new Rectangle(left, y, contentWidth, closeY - ui.A(10f) - y);
            int buttonHeight = ui.A(42f);
            int headerHeight = ui.A(30f);
            int lineHeight = ui.A(22f);
            (string, string)[] links = LegalLinks;
            int linkCount = links.Length;
            int versionHeight = ui.A(26f);
            int creditsHeight = MeasureTextHeight(contentWidth) + ui.A(14f);
            // Total scroll height is the sum of every y advance below: five toggles and three
            // buttons at rowHeight each, the rating block of three lines, the support block of
            // four lines, one button per legal link, and the account buttons. Account buttons
            // number three when unlinked, two otherwise. A change to any section must be mirrored
            // here.
            int contentHeight = versionHeight + creditsHeight + rowHeight * 8 + headerHeight + lineHeight * 3 + ui.A(6f) + buttonHeight + ui.A(10f) + headerHeight + lineHeight * 4 + ui.A(6f) + buttonHeight + ui.A(10f) + headerHeight + buttonHeight * linkCount + ui.A(6f) * linkCount + headerHeight + buttonHeight * ((!accountLinked) ? 3 : 2) + ui.A(6f) * ((!accountLinked) ? 3 : 2);
            // Called with ref scrollOffset2 before y is derived from it, so this frame's content
            // is positioned with the updated offset.
            ui.A(32200, scrollArea, (float)contentHeight, ref scrollOffset2);
            Rectangle clip = ui.d(scrollArea);
            // Content starts at the scroll area's top, shifted up by the offset. The value from
            // ui.d is handed back to ui.E once all scrolled content is drawn.
            y = scrollArea.Y - (int)scrollOffset2;
            // Toggling music flips audioActive and updates voice playback. ServerName is then
            // emptied, and PlayBackgroundMusic is given the value it held before the change is
            // saved.
            if (ui.A(new Rectangle(left, y, contentWidth, rowHeight), Translate("배경음악"), audioActive, 16f))
            {
                audioActive = !audioActive;
                UpdateVoicePlayback();
                string music = ServerName;
                ServerName = "";
                this.PlayBackgroundMusic(music);
                SaveSettings();
            }
            y += rowHeight;
            if (ui.A(new Rectangle(left, y, contentWidth, rowHeight), Translate("효과음"), soundEffectsEnabled, 16f))
            {
                soundEffectsEnabled = !soundEffectsEnabled;
                SaveSettings();
            }
            y += rowHeight;
            if (ui.A(new Rectangle(left, y, contentWidth, rowHeight), Translate("알림"), notificationsEnabled, 16f))
            {
                notificationsEnabled = !notificationsEnabled;
                SaveSettings();
                // The listener receives the inverse of the new setting under the "notifyOff" key.
                Listener?.A("notifyOff", !notificationsEnabled);
            }
            y += rowHeight;
            if (ui.A(new Rectangle(left, y, contentWidth, rowHeight), Translate("광고·이벤트 알림"), adNotifyOn, 16f))
            {
                // These two rows show adNotifyOn and nightConsentGranted but do not flip them
                // here. ToggleAdsConsent and RequestNightConsent handle the change.
                ToggleAdsConsent();
            }
            y += rowHeight;
            if (ui.A(new Rectangle(left, y, contentWidth, rowHeight), Translate("야간 알림 (21시~익일 8시)"), nightConsentGranted, 16f))
            {
                RequestNightConsent();
            }
            y += rowHeight;
            // Buttons sit ui.A(4f) below their row top but still advance by rowHeight, matching
            // the eight rows counted in contentHeight.
            if (ui.b(new Rectangle(left, y + ui.A(4f), contentWidth, buttonHeight), Translate("차단"), 15f))
            {
                OpenBlockPanel();
            }
            y += rowHeight;
            if (ui.b(new Rectangle(left, y + ui.A(4f), contentWidth, buttonHeight), Translate("고급설정"), 15f))
            {
                // Setting isAccountPending routes the next frame to DrawSettingsMenu, starting at
                // the top of its own scroll.
                isAccountPending = true;
                advancedScroll = 0f;
            }
            y += rowHeight;
            if (ui.b(new Rectangle(left, y + ui.A(4f), contentWidth, buttonHeight), Translate("연구소"), 15f))
            {
                BeginTextEntry();
            }
            y += rowHeight;
            // Fixed rating lines: a header, three text lines and a button, as counted in
            // contentHeight.
            ui.A(Translate("게임물 이용등급"), new Vector2(left, y + ui.A(8f)), 14f, UiRenderer.TextLight);
            y += headerHeight;
            ui.A("12세이용가 · 내용정보: 선정성", new Vector2(left, y), 12.5f, new Color(185, 198, 214));
            y += lineHeight;
            ui.A("등급분류번호 GC-CC-NP-261002-001", new Vector2(left, y), 12.5f, new Color(185, 198, 214));
            y += lineHeight;
            ui.A("등급분류일자 2026.10.02", new Vector2(left, y), 12.5f, new Color(185, 198, 214));
            y += lineHeight + ui.A(6f);
            if (ui.b(new Rectangle(left, y, contentWidth, buttonHeight), Translate("이용등급 표시"), 15f))
            {
                ResetCountdown();
            }
            y += buttonHeight + ui.A(10f);
            // Fixed support block: a header, four text lines and a dial button, matching the four
            // lineHeight terms in contentHeight.
            ui.A(Translate("고객센터"), new Vector2(left, y + ui.A(8f)), 14f, UiRenderer.TextLight);
            y += headerHeight;
            ui.A(Translate("운영사 · 대표 홍길동"), new Vector2(left, y), 12.5f, new Color(185, 198, 214));
            y += lineHeight;
            ui.A(Translate("사업자등록번호 000-00-00000"), new Vector2(left, y), 12.5f, new Color(185, 198, 214));
            y += lineHeight;
            ui.A(Translate("전화 000-0000-0000 (평일 10:00~18:00)"), new Vector2(left, y), 12.5f, new Color(185, 198, 214));
            y += lineHeight;
            ui.A("support@portal.example", new Vector2(left, y), 12.5f, new Color(185, 198, 214));
            y += lineHeight + ui.A(6f);
            if (ui.b(new Rectangle(left, y, contentWidth, buttonHeight), Translate("고객센터 전화하기"), 15f))
            {
                OpenUrl("tel:00000000000");
            }
            y += buttonHeight + ui.A(10f);
            ui.A(Translate("약관 및 정책"), new Vector2(left, y + ui.A(8f)), 14f, UiRenderer.TextLight);
            y += headerHeight;
            (string, string)[] linkArray = links;
            // Each legal link opens the site base joined with its path. Their count comes from
            // LegalLinks, so the scroll height follows the language.
            for (int i = 0; i < linkArray.Length; i++)
            {
                (string label, string path) link = linkArray[i];
                string linkLabel = link.label;
                string linkPath = link.path;
                if (ui.b(new Rectangle(left, y, contentWidth, buttonHeight), linkLabel, 15f))
                {
                    OpenUrl(GetSiteBaseUrl() + linkPath);
                }
                y += buttonHeight + ui.A(6f);
            }
            ui.A(Translate("계정"), new Vector2(left, y + ui.A(8f)), 14f, UiRenderer.TextLight);
            y += headerHeight;
            // The registration button appears only when the account is unlinked, and only then
            // does y advance past it.
            if (!accountLinked && ui.b(new Rectangle(left, y, contentWidth, buttonHeight), Translate("조이톡 계정 등록"), 15f))
            {
                ResetSession();
            }
            if (!accountLinked)
            {
                y += buttonHeight + ui.A(6f);
            }
            if (ui.b(new Rectangle(left, y, contentWidth, buttonHeight), Translate("로그아웃"), 15f))
            {
                isLogoutPromptOpen = true;
            }
            y += buttonHeight + ui.A(6f);
            if (ui.b(new Rectangle(left, y, contentWidth, buttonHeight), Translate("회원 탈퇴"), 15f))
            {
                OpenDeleteAccount();
            }
            y += buttonHeight + ui.A(6f);
            // Version and credits end the list. creditsHeight already includes the ui.A(14f) step
            // taken after the version label.
            this.DrawVersionLabel(new Rectangle(left, y + ui.A(4f), contentWidth, ui.A(18f)), 11.5f);
            y += versionHeight + ui.A(14f);
            this.DrawWrappedText(new Rectangle(left, y, contentWidth, creditsHeight));
            ui.E(clip);
            ui.A(scrollArea, (float)contentHeight, scrollOffset2, elapsedSeconds);
            // The close button sits below the scroll area, so it stays in place regardless of
            // scroll position.
            if (ui.b(new Rectangle(left, closeY, contentWidth, closeHeight), Translate("닫기"), 15f))
            {
                screen = ScreenState.Idle;
            }
            // The server select dialog is drawn last, over the settings content.
            this.DrawServerSelectDialog(viewport);
        }

        /// <summary>
        /// Greedy word wrap of the fixed credits text, measured at size 11, the size
        /// DrawWrappedText draws it at. Each newline starts a new paragraph.
        /// </summary>
        private List<string> WrapText(int maxWidth)
        {
            List<string> lines = new List<string>();
            string[] paragraphs = "QUAVAREX Original IP © WELMEZA Corp.\nThis service is operated by QUAVAREX under an official license.".Split('\n');
            foreach (string paragraph in paragraphs)
            {
                string line = "";
                string[] words = paragraph.Split(' ');
                foreach (string word in words)
                {
                    string candidate = ((line.Length == 0) ? word : (line + " " + word));
                    // A word only moves to a new line when the current line is non-empty, so a
                    // single word wider than maxWidth still stands on its own line.
                    if (line.Length > 0 && ui.A(candidate, 11f) > maxWidth)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }
                // The last partial line of each paragraph is flushed. An empty paragraph adds
                // nothing.
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        /// <summary>
        /// Uses the same ui.A(15f) line step as DrawWrappedText, so the credits height in
        /// contentHeight matches what is drawn.
        /// </summary>
        private int MeasureTextHeight(int maxWidth)
        {
            return this.WrapText(maxWidth).Count * ui.A(15f);
        }

        /// <summary>
        /// Re-wraps the credits at the bounds' width and draws one line per ui.A(15f) step from the
        /// top of bounds.
        /// </summary>
        private void DrawWrappedText(Rectangle bounds)
        {
            int lineHeight = ui.A(15f);
            int y = bounds.Y;
            foreach (string line in this.WrapText(bounds.Width))
            {
                ui.A(line, new Rectangle(bounds.X, y, bounds.Width, lineHeight), 11f, new Color(150, 162, 178));
                y += lineHeight;
            }
        }

        /// <summary>
        /// The base URL for legal links. A non-empty GARVINEX_SITE environment variable overrides
        /// it, with trailing slashes removed so appending a path such as "/terms" leaves a single
        /// slash. Otherwise the result depends on whether languageCode is "ko".
        /// </summary>
        private string GetSiteBaseUrl()
        {
            string environmentVariable = Environment.GetEnvironmentVariable("GARVINEX_SITE");
            if (environmentVariable != null && environmentVariable.Length > 0)
            {
                return environmentVariable.TrimEnd('/');
            }
            if (!(languageCode == "ko"))
            {
                return "https://portal.example/en";
            }
            return "https://portal.example";
        }

        /// <summary>
        /// Label and path pairs for the legal buttons. Korean gets four entries, adding the youth
        /// policy, while every other language gets three. A new array is built on each read.
        /// </summary>
        private (string, string)[] LegalLinks
        {
            get
            {
                if (!(languageCode == "ko"))
                {
                    return new (string label, string path)[3]
                    {
                    new(Translate("이용약관"), "/terms"),
                    new(Translate("개인정보처리방침"), "/privacy"),
                    new(Translate("환불·청약철회 정책"), "/refund")
                    };
                }
                return new (string label, string path)[4]
                {
                new(Translate("이용약관"), "/terms"),
                new(Translate("개인정보처리방침"), "/privacy"),
                new(Translate("청소년 보호정책"), "/youth"),
                new(Translate("환불·청약철회 정책"), "/refund")
                };
            }
        }

        /// <summary>
        /// Inserts an "en/" segment after the host for non-Korean users. The URL comes back
        /// unchanged when it is empty, points elsewhere, or already starts with that segment.
        /// Prefix checks ignore case, so a path such as "terms" becomes "en/terms" once.
        /// </summary>
        private string ToEnglishUrl(string url)
        {
            if (languageCode == "ko" || string.IsNullOrEmpty(url))
            {
                return url;
            }
            if (!url.StartsWith("https://portal.example/", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            string path = url.Substring("https://portal.example/".Length);
            if (path.StartsWith("en/", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            return "https://portal.example/en/" + path;
        }
    }
}
