/*
 * Draws several immediate-mode panels of the main game each frame: a friend action menu, the
 * inventory grid with its item detail box, a language picker and a scrollable settings page. Each
 * method lays out rectangles from the viewport with ui.Sc scaling, draws through ui, and acts on a
 * click at the spot where ui.Button or ui.Toggle returns true. State is shared through MainGame
 * fields such as selectedFriend, hoveredItem, selectedItemId2, isPanelOpen3 and scrollOffset2, so
 * a click in one frame changes what the next frame draws. The inventory sizes its detail box from
 * BuildItemTooltip text counted by CountLines. The settings page sums its content height before
 * drawing rows so ui.ScrollArea gets the full height up front.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Canvas;

public partial class MainGame
{
    /// <summary>
    /// Modal menu for selectedFriend. p is dereferenced without a null check, so this must only run
    /// while a friend is selected. Every action clears selectedFriend, which closes the menu from
    /// the next frame on.
    /// </summary>
    private void DrawFriendMenu(Viewport vp)
    {
        var p = selectedFriend;
        // Dims the whole viewport with alpha 150 behind the panel.
        ui.Fill(new Rectangle(0, 0, vp.Width, vp.Height), new Color(0, 0, 0, 150));
        int pw = ui.Sc(264f);
        int ph = ui.Sc(250f);
        var mr = new Rectangle((vp.Width - pw) / 2, (vp.Height - ph) / 2, pw, ph);
        ui.DrawDefaultPanel(mr);
        ui.DrawTextCentered(p.Name, new Rectangle(mr.X, mr.Y + ui.Sc(12f), pw, ui.Sc(26f)), 17f, UiRenderer.TitleColor);
        // half is the width of each of two side-by-side buttons with a 10-unit gap. At scale 1:
        // inW = 264 - 32 = 232 and half = (232 - 10) / 2 = 111.
        int px = mr.X + ui.Sc(16f), inW = pw - ui.Sc(32f), ah = ui.Sc(38f), half = (inW - ui.Sc(10f)) / 2;
        int by = mr.Y + ui.Sc(48f);
        // Summon and move are offered only for online friends. Offline friends get a label in the
        // same row, so the rows below keep their positions.
        if (p.Online)
        {
            // With no gameSession nothing is sent, but the menu still closes.
            if (ui.Button(new Rectangle(px, by, half, ah), Localize("소환"), 15f)) { gameSession?.SummonFriend(p.UserNumber); selectedFriend = null; }
            if (ui.Button(new Rectangle(px + half + ui.Sc(10f), by, half, ah), Localize("이동"), 15f)) { gameSession?.MoveToFriend(p.UserNumber); selectedFriend = null; }
        }
        else
        {
            ui.DrawTextCentered(Localize("오프라인 — 소환/이동 불가"), new Rectangle(px, by + ui.Sc(8f), inW, ui.Sc(22f)), 13f, new Color(150, 160, 172));
        }

        by += ah + ui.Sc(10f);
        // Sends the negation of the current flag, so the same button both adds and removes a
        // favorite.
        if (ui.Button(new Rectangle(px, by, inW, ah), p.Favorite ? Localize("즐겨찾기 해제") : Localize("즐겨찾기 추가"), 15f)) { gameSession?.SetFriendFavorite(p.UserNumber, !p.Favorite); selectedFriend = null; }
        by += ah + ui.Sc(10f);
        if (ui.Button(new Rectangle(px, by, inW, ah), Localize("절교"), 15f)) { gameSession?.BreakFriendship(p.UserNumber); selectedFriend = null; }
        by += ah + ui.Sc(10f);
        if (ui.Button(new Rectangle(px, by, inW, ah), Localize("닫기"), 15f)) selectedFriend = null;
    }

    /// <summary>
    /// Each attribute adds a line only when it is set or non-zero, so an item with nothing notable
    /// yields an empty string.
    /// </summary>
    private static string BuildItemTooltip(Item item)
    {
        // TextBuffer is a struct, since its field is assigned on an unassigned local. It is passed
        // by ref so every AppendLine writes into this one builder.
        TextBuffer buffer;
        buffer.Builder = new StringBuilder();
        if (item.Locked) AppendLine(Localize("[잠김] 재료·교환·좌판·판매·바닥 놓기 불가"), ref buffer);
        if (item.Bound) AppendLine(Localize("[귀속] 나만 쓸 수 있어요 — 교환·좌판 불가, 바닥은 내 방에만"), ref buffer);
        // ExpiresAt is in Unix seconds, and 0 or a negative value means no expiry. It is converted
        // to local time and compared with now: a past time gives the expired note, otherwise the
        // end date and time are shown.
        if (item.ExpiresAt > 0) { var ex = DateTimeOffset.FromUnixTimeSeconds(item.ExpiresAt).ToLocalTime(); AppendLine(ex <= DateTimeOffset.Now ? Localize("[기간 만료] 더 이상 쓸 수 없어요") : LocalizeFormat("[기간제] {0}까지 쓸 수 있어요", ex.ToString("yyyy-MM-dd HH:mm")), ref buffer); }
        // "#,##0" groups thousands and drops decimals, e.g. 1234567 is shown as 1,234,567.
        if (item.Price != 0) AppendLine(LocalizeFormat("가격: {0:#,##0}", item.Price), ref buffer);
        if (item.Hp != 0) AppendLine(LocalizeFormat("체력: {0:#,##0}", item.Hp), ref buffer);
        if (item.Exp != 0) AppendLine(LocalizeFormat("경험치: {0:#,##0}", item.Exp), ref buffer);
        if (item.BindId != 0) AppendLine(LocalizeFormat("획득BN: {0:#,##0}BN", item.BindId), ref buffer);
        if (item.Hit != 0) AppendLine(LocalizeFormat("남은 횟수: {0:#,##0}", item.Hit), ref buffer);
        if (item.Fuel != 0) AppendLine(LocalizeFormat("연료: {0:#,##0}", item.Fuel), ref buffer);
        // Durability is shown as current/max and only when the max is non-zero.
        if (item.QualityMax != 0) AppendLine(LocalizeFormat("내구도: {0:#,##0}/{1:#,##0}", item.Durability, item.QualityMax), ref buffer);
        // Options is read without a null check, so it must be at least an empty array.
        if (item.Options.Length > 0)
        {
            AppendLine(Localize("[기능복 속성]"), ref buffer);
            foreach (string line in item.Options)
                AppendLine("  " + line, ref buffer);
        }
        return buffer.Builder.ToString();
    }

    /// <summary>
    /// Counts newlines plus one, so "a\nb" gives 2 and a trailing newline adds one more line. The
    /// empty string gives 0, which lets an item without a tooltip collapse to the minimum detail
    /// height.
    /// </summary>
    private static int CountLines(string text)
    {
        if (text.Length == 0) return 0;
        int num = 1;
        string chars = text;
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] == '\n') num++;
        return num;
    }

    /// <summary>
    /// Picks the inventory layout in this order: column count and cell size, then the detail-box
    /// placement, then the panel rectangle. The grid is drawn after that and hover state is taken
    /// from it.
    /// </summary>
    private void DrawInventory(Viewport vp)
    {
        // Refine mode replaces the whole inventory panel with the refine panel.
        if (refineMode && !IsNameAvailable("refine"))
        {
            DrawRefinePanel(vp);
            return;
        }
        // The slot count is clamped to 1..60, so a zero cap still draws one cell.
        int maxSlots = Math.Clamp(inventory.Cap, 1, 60);
        int sl = 6;
        int sp = ui.Sc(4f);
        int mg = ui.Sc(14f);
        int sq = ui.Sc(40f);
        // fit is the largest cell that lets six columns fit across the viewport. For example, at
        // scale 1 and width 300: (300 - 24 - 28 - 20) / 6 = 38, so sq shrinks from 40 to 38. It
        // never goes below 24.
        int fit = (vp.Width - ui.Sc(24f) - mg * 2 - (sl - 1) * sp) / sl;
        if (fit < sq)
            sq = Math.Max(ui.Sc(24f), fit);
        int maxSq = vp.Height - ui.Sc(24f) - ui.Sc(46f) - ui.Sc(46f) - ui.Sc(22f);
        // Adds columns while the grid is taller than maxSq, up to 12 columns. It stops as soon as
        // one more column plus a 230-unit side area would no longer fit across. With 60 slots, 6
        // columns give 10 rows and 10 columns give 6 rows.
        for (; (maxSlots + sl - 1) / sl * (sq + sp) - sp > maxSq && sl < 12 && (sl + 1) * (sq + sp) + mg * 2 + ui.Sc(230f) <= vp.Width - ui.Sc(16f); sl++) { }
        int rows = (maxSlots + sl - 1) / sl;
        // In portrait the detail box sits under the grid, so 124 more units are reserved and cells
        // shrink to fit the rows, never below 26.
        if (vp.Height >= vp.Width)
        {
            int maxG = maxSq - ui.Sc(124f);
            if (rows * (sq + sp) - sp > maxG)
                sq = Math.Max(ui.Sc(26f), (maxG + sp) / rows - sp);
        }
        int gw = sl * sq + (sl - 1) * sp;
        int gh = rows * sq + (rows - 1) * sp;
        int mt = ui.Sc(46f);
        int mb = ui.Sc(46f);
        // Shows the hovered item, else the selected one. hoveredItem still holds last frame's
        // value here, because it is reset further down.
        var show = hoveredItem ?? FindSelectedItem();
        string txt = show != null ? BuildItemTooltip(show) : "";
        int infLines = CountLines(txt);
        // Detail height is a 38-unit header plus 16 per text line plus 10 padding, at least 104.
        // For example, 5 lines give 38 + 80 + 10 = 128.
        int infH = Math.Max(ui.Sc(104f), ui.Sc(38f) + infLines * ui.Sc(16f) + ui.Sc(10f));
        int innerW = gw + mg * 2;
        int innerH = mt + gh + ui.Sc(10f) + infH + ui.Sc(10f) + mb + ui.Sc(12f);
        // In landscape, when the stacked layout is taller than the viewport, the detail box moves
        // into a 220-wide column right of the grid. It is then at least as tall as the grid.
        bool info2 = vp.Width > vp.Height && innerH > vp.Height - ui.Sc(24f);
        int rightW = ui.Sc(220f);
        if (info2)
        {
            infH = Math.Max(gh, infH);
            innerW = gw + ui.Sc(10f) + rightW + mg * 2;
            innerH = mt + infH + ui.Sc(10f) + mb + ui.Sc(12f);
        }
        // The returned offset is added to the centered position, so a dragged panel keeps its
        // place across frames.
        var size = GetPanelOffset("item", innerW, innerH, vp, 12);
        var wp = new Vector2((vp.Width - innerW) / 2f, (vp.Height - innerH) / 2f) + size;
        var mr = new Rectangle((int)wp.X, (int)wp.Y, innerW, innerH);
        ui.DrawDefaultPanel(mr);
        // The width returned for the expand button is left out of the drag strip, so clicking that
        // button does not start a drag.
        int cX = DrawExpandButton(mr);
        var drag = new Rectangle(mr.X, mr.Y, mr.Width - cX, mt);
        TryDragPanel("item", 31, drag);
        ui.DrawTextCentered(LocalizeFormat("아이템   {0}/{1}", inventory.Count, maxSlots), new Rectangle(mr.X, mr.Y + ui.Sc(12f), mr.Width, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        // slots must be rebuilt before slots[k] is read below.
        RebuildSlotIndex();
        hoveredItem = null;
        int gx = mr.X + mg, gy = mr.Y + mt;
        // Stores the grid geometry in fields so code outside this method can map positions to
        // cells.
        exclusionRect = mr; gridOriginX = gx; gridOriginY = gy; cellSize2 = sq; cellGap = sp; gridColumns = sl; commandId = maxSlots;
        for (int k = 0; k < maxSlots; k++)
        {
            // Row-major order: with 6 columns, slot 13 is column 1, row 2.
            int ci = k % sl, ri = k / sl;
            var cell = new Rectangle(gx + ci * (sq + sp), gy + ri * (sq + sp), sq, sq);
            bool hv = UiRenderer.Contains(cell, pointerPosition);
            Item item = slots[k];
            // Selection styling is suppressed while the cell is hovered, so hover styling wins.
            bool sel = selectedItemId2 != 0 && item != null && item.Id == selectedItemId2 && !hv;
            bool isWorn = item != null && item.Location == "worn";
            // Tracked items get a green frame, worn items amber, and all others the default
            // colors. The tracked check runs first, so a tracked worn item shows green.
            bool isLeg = item != null && (ContainsItem(item.Id) || IsMaterialTracked(item.Id));
            bool emph = sel || hv;
            var fb = isLeg ? UiRenderer.Premul(84, 190, 110, emph ? 220 : 170)
                : isWorn ? UiRenderer.Premul(202, 160, 66, emph ? 220 : 170)
                : UiRenderer.BorderColor(sel, hv);
            var bg = isLeg ? UiRenderer.Premul(26, 84, 44, sel || hv ? 220 : 176)
                : isWorn ? UiRenderer.Premul(96, 72, 28, sel || hv ? 220 : 176)
                : UiRenderer.CardFill(emph);
            var bo = isLeg ? UiRenderer.Premul(12, 36, 20, sel || hv ? 214 : 170)
                : isWorn ? UiRenderer.Premul(38, 28, 16, sel || hv ? 214 : 170)
                : UiRenderer.SlotBorderColor(emph);
            ui.RoundRect(cell, fb, ui.Sc(6f));
            var ic = new Rectangle(cell.X + ui.Sc(1f), cell.Y + ui.Sc(1f), cell.Width - ui.Sc(2f), cell.Height - ui.Sc(2f));
            ui.RoundGradient(ic, bg, bo, ui.Sc(5f), (byte)(emph ? 14 : 4));
            if (emph) ui.RoundRect(new Rectangle(cell.X + ui.Sc(7f), cell.Y + cell.Height - ui.Sc(4f), cell.Width - ui.Sc(14f), Math.Max(1, ui.Sc(1f))), UiRenderer.Cyan(90), ui.Sc(1f));
            if (item != null && !(panelKind == Alignment.Right && isDraggingItem && slotIndex == k)) // 드래그 중인 출발 칸은 비워 둔다
            {
                DrawSlot(cell, item);
                // The count is drawn only for stacks above one.
                if (item.Quantity > 1)
                    ui.DrawText(item.Quantity.ToString(), new Vector2(cell.Right - ui.Sc(13f), cell.Bottom - ui.Sc(15f)), 11f, Color.White);
                // Hovering also selects, so the selection follows the pointer and stays on the
                // last hovered item.
                if (hv) { hoveredItem = item; selectedItemId2 = item.Id; }
                // With autoEquip, hovering opens the item dialog, but only while nothing is
                // dragged or held and no dialog is active.
                if (hv && autoEquip && draggedItem == null && heldItem == null && activeDialogId == 0L) OpenLockDialog(item);
            }
        }

        // busy blocks the close button while a drag or dialog is in progress.
        bool busy = draggedItem != null || activeDialogId != 0L;
        var detail = info2 ? new Rectangle(gx + gw + ui.Sc(10f), gy, rightW, infH)
            : new Rectangle(gx, gy + gh + ui.Sc(10f), gw, infH);
        ui.RoundRect(detail, UiRenderer.Steel(62), ui.Sc(8f));
        ui.RoundGradient(new Rectangle(detail.X + ui.Sc(1f), detail.Y + ui.Sc(1f), detail.Width - ui.Sc(2f), detail.Height - ui.Sc(2f)), UiRenderer.Premul(13, 18, 32, 150), UiRenderer.Premul(7, 10, 20, 142), ui.Sc(7f), (byte)4);
        // While the expansion prompt is open it takes the detail box in place of item info.
        if (isConfirmOpen2) DrawExpandPrompt(detail);
        else if (show != null)
        {
            ShowItemPreview(detail, show);
            ui.DrawText(show.Name, new Vector2(detail.X + ui.Sc(12f), detail.Y + ui.Sc(10f)), 16f, Color.White);
            if (txt.Length > 0) ui.DrawText(txt, new Vector2(detail.X + ui.Sc(12f), detail.Y + ui.Sc(38f)), 13f, new Color(185, 198, 214));
        }

        // The button row sits at the panel bottom. In the side layout it spans both columns.
        int cbY = mr.Bottom - mb - ui.Sc(12f);
        var cb = new Rectangle(gx, cbY, info2 ? mr.Width - mg * 2 : gw, mb);
        // Closing returns the input mode to UpperA and clears the preview.
        if (isConfirmOpen2) DrawConfirmButtons(cb, busy);
        else if (ui.Button(cb, Localize("닫기"), 15f) && !busy) { currentMode = InputState.UpperA; ResetPreview(); }
    }

    /// <summary>
    /// A label-less button with the language icon drawn over it, as a square 9 units smaller than
    /// its shorter side. Without the texture the button still works but shows blank.
    /// </summary>
    private void DrawLanguageButton(Rectangle bounds)
    {
        if (ui.Button(bounds, "", 15f)) { isPanelOpen3 = true; clickPending = false; }
        var texture = altDialog?.GetTexture("language");
        if (texture == null) return;
        int num = Math.Min(bounds.Width, bounds.Height) - ui.Sc(9f);
        spriteBatch.Draw(texture, new Rectangle(bounds.X + (bounds.Width - num) / 2, bounds.Y + (bounds.Height - num) / 2, num, num), Color.White);
    }

    /// <summary>
    /// Lists four fixed languages. Panel height is a 76-unit header, the rows with gaps, a 26-unit
    /// status line and the close button, and the width is capped to the viewport minus 18.
    /// </summary>
    private void DrawLanguagePicker(Viewport vp)
    {
        if (!isPanelOpen3) return;
        ui.DimScreen(vp, 150);
        var array = new (string, string)[4] { ("ko", "한국어"), ("en", "English"), ("ja", "日本語"), ("zh", "繁體中文") };
        int num = ui.Sc(52f);
        int num2 = ui.Sc(8f);
        int num3 = ui.Sc(42f);
        int num4 = Math.Min(ui.Sc(320f), vp.Width - ui.Sc(18f));
        int num5 = ui.Sc(76f) + num * array.Length + num2 * (array.Length - 1) + ui.Sc(26f) + num3 + ui.Sc(14f);
        var mr = new Rectangle((vp.Width - num4) / 2, (vp.Height - num5) / 2, num4, num5);
        ui.DrawDefaultPanel(mr);
        ui.DrawTextCentered("Language", new Rectangle(mr.X, mr.Y + ui.Sc(16f), num4, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        int num6 = mr.X + ui.Sc(18f);
        int num7 = num4 - ui.Sc(36f);
        int num8 = mr.Y + ui.Sc(60f);
        for (int num9 = 0; num9 < array.Length; num9++)
        {
            bool flag = currentLanguage == array[num9].Item1;
            var rect = new Rectangle(num6, num8, num7, num);
            // The current language is drawn with WarmButton, and clicking it does not call
            // SetLanguage again.
            if (flag ? ui.WarmButton(rect, array[num9].Item2, 16f) : ui.Button(rect, array[num9].Item2, 16f))
            {
                if (!flag)
                    SetLanguage(array[num9].Item1);
                clickPending = false; // 이 프레임의 클릭은 그만큼만 소비한다
            }

            num8 += num + num2;
        }

        // The status line is drawn only when there is status text.
        string str = GetLanguageStatusText();
        if (str != null)
            ui.DrawTextCentered(str, new Rectangle(num6, num8 + ui.Sc(2f), num7, ui.Sc(20f)), 12f, new Color(150, 200, 230));
        if (ui.Button(new Rectangle(num6, mr.Bottom - num3 - ui.Sc(14f), num7, num3), Localize("닫기"), 15f))
        {
            isPanelOpen3 = false;
            clickPending = false;
        }
    }

    /// <summary>
    /// Skipped entirely while logout, deletion, chat, friends, the language picker or another
    /// dialog is open. isTracking and then isPaused2 swap the title and the body.
    /// </summary>
    private void DrawSettings(Viewport vp)
    {
        if (logoutRequested || isDeleteDialogOpen || chatOpen || friendsOpen || isPanelOpen3 || isDialogOpenFlag) return;
        int num = ui.Sc(320f);
        int rowH = ui.Sc(52f);
        int num2 = ui.Sc(430f);
        var size = GetPanelOffset("settings", num, num2, vp, 12);
        var wp = new Vector2((vp.Width - num) / 2f, (vp.Height - num2) / 2f) + size;
        var mr = new Rectangle((int)wp.X, (int)wp.Y, num, num2);
        ui.DrawDefaultPanel(mr);
        int cX = ui.Sc(34f);
        TryDragPanel("settings", 32, new Rectangle(mr.X, mr.Y, mr.Width - cX - ui.Sc(12f), ui.Sc(46f)));
        ui.DrawTextCentered(isTracking ? Localize("연구소") : isPaused2 ? Localize("고급설정") : Localize("설정"), new Rectangle(mr.X, mr.Y + ui.Sc(14f), mr.Width, ui.Sc(30f)), 19f, UiRenderer.TitleColor);
        // The language button occupies the top-right corner, which is why the drag strip stops
        // short of it.
        DrawLanguageButton(new Rectangle(mr.Right - cX - ui.Sc(10f), mr.Y + ui.Sc(10f), cX, ui.Sc(28f)));
        int in3 = mr.X + ui.Sc(20f);
        int num3 = mr.Width - ui.Sc(40f);
        int num4 = mr.Y + ui.Sc(56f);
        if (isTracking)
        {
            DrawFilterList(mr, in3, num3);
            return;
        }
        if (isPaused2)
        {
            DrawSettingsPanel(mr, in3, num3);
            return;
        }
        int btA = ui.Sc(42f);
        int btB = mr.Bottom - btA - ui.Sc(12f);
        var viewport = new Rectangle(in3, num4, num3, btB - ui.Sc(10f) - num4);
        int btn = ui.Sc(42f), small = ui.Sc(30f), smalls = ui.Sc(22f);
        (string, string)[] vs = LanguageLinks;
        int keys = vs.Length, num5 = ui.Sc(26f), noticeH = MeasureNoticeHeight(num3) + ui.Sc(14f);
        // contentH must match the row-by-row advances below. It is made of the version label and
        // notice, 8 rows of rowH, the rating and support sections, the link buttons, and 2 or 3
        // account buttons depending on whether the account is linked. A row added without updating
        // this is cut off.
        int contentH = num5 + noticeH + rowH * 8 + small + smalls * 3 + ui.Sc(6f) + btn + ui.Sc(10f) + small + smalls * 4 + ui.Sc(6f) + btn + ui.Sc(10f) + small + btn * keys + ui.Sc(6f) * keys + small + btn * (isAccountLinked ? 2 : 3) + ui.Sc(6f) * (isAccountLinked ? 2 : 3);
        ui.ScrollArea(32200, viewport, contentH, ref scrollOffset2);
        var in2 = ui.BeginClip(viewport);
        // Rows start above the viewport by the scroll offset and are clipped to it.
        num4 = viewport.Y - (int)scrollOffset2;
        if (ui.Toggle(new Rectangle(in3, num4, num3, rowH), Localize("배경음악"), bgmEnabled, 16f))
        {
            // Turning music on or off clears pendingMusic before passing its old value to
            // PlayMusic, then saves.
            bgmEnabled = !bgmEnabled;
            SyncVoicePlayback();
            string text = pendingMusic;
            pendingMusic = "";
            PlayMusic(text);
            SaveSettings();
        }

        num4 += rowH;
        if (ui.Toggle(new Rectangle(in3, num4, num3, rowH), Localize("효과음"), sfxEnabled, 16f)) { sfxEnabled = !sfxEnabled; SaveSettings(); }

        num4 += rowH;
        // Saved locally and also sent to the server inverted, as the notifyOff option.
        if (ui.Toggle(new Rectangle(in3, num4, num3, rowH), Localize("알림"), notificationsEnabled, 16f)) { notificationsEnabled = !notificationsEnabled; SaveSettings(); gameSession?.SetOption("notifyOff", !notificationsEnabled); }

        num4 += rowH;
        // These two toggles do not flip their flags here; the called methods decide.
        if (ui.Toggle(new Rectangle(in3, num4, num3, rowH), Localize("광고·이벤트 알림"), adNotifyEnabled, 16f)) ToggleAdsOptIn();

        num4 += rowH;
        if (ui.Toggle(new Rectangle(in3, num4, num3, rowH), Localize("야간 알림 (21시~익일 8시)"), nightNotifyEnabled, 16f)) RequestNightOptIn();

        num4 += rowH;
        if (ui.Button(new Rectangle(in3, num4 + ui.Sc(4f), num3, btn), Localize("차단"), 15f)) OpenBlockPanel();

        num4 += rowH;
        // Opening advanced settings also stops any scroll momentum.
        if (ui.Button(new Rectangle(in3, num4 + ui.Sc(4f), num3, btn), Localize("고급설정"), 15f)) { isPaused2 = true; scrollVelocity = 0f; }

        num4 += rowH;
        if (ui.Button(new Rectangle(in3, num4 + ui.Sc(4f), num3, btn), Localize("연구소"), 15f)) StartTextInput();

        num4 += rowH;
        ui.DrawText(Localize("게임물 이용등급"), new Vector2(in3, num4 + ui.Sc(8f)), 14f, UiRenderer.TitleColor);
        num4 += small;
        ui.DrawText("12세이용가 · 내용정보: 선정성", new Vector2(in3, num4), 12.5f, new Color(185, 198, 214));
        num4 += smalls;
        ui.DrawText("등급분류번호 GC-CC-NP-261002-001", new Vector2(in3, num4), 12.5f, new Color(185, 198, 214));
        num4 += smalls;
        ui.DrawText("등급분류일자 2026.10.02", new Vector2(in3, num4), 12.5f, new Color(185, 198, 214));
        num4 += smalls + ui.Sc(6f);
        if (ui.Button(new Rectangle(in3, num4, num3, btn), Localize("이용등급 표시"), 15f)) StartCooldown();
        num4 += btn + ui.Sc(10f);
        ui.DrawText(Localize("고객센터"), new Vector2(in3, num4 + ui.Sc(8f)), 14f, UiRenderer.TitleColor);
        num4 += small;
        ui.DrawText(Localize("예시상사 · 대표 홍길동"), new Vector2(in3, num4), 12.5f, new Color(185, 198, 214));
        num4 += smalls;
        ui.DrawText(Localize("사업자등록번호 000-00-00000"), new Vector2(in3, num4), 12.5f, new Color(185, 198, 214));
        num4 += smalls;
        ui.DrawText(Localize("전화 02-000-0000 (평일 10:00~18:00)"), new Vector2(in3, num4), 12.5f, new Color(185, 198, 214));
        num4 += smalls;
        ui.DrawText("support@chatplaza.example", new Vector2(in3, num4), 12.5f, new Color(185, 198, 214));
        num4 += smalls + ui.Sc(6f);
        // Opens a tel: link to the fixed support number.
        if (ui.Button(new Rectangle(in3, num4, num3, btn), Localize("고객센터 전화하기"), 15f)) OpenUrl("tel:020000000");
        num4 += btn + ui.Sc(10f);
        ui.DrawText(Localize("약관 및 정책"), new Vector2(in3, num4 + ui.Sc(8f)), 14f, UiRenderer.TitleColor);
        num4 += small;
        // Each policy link opens the site base URL followed by its path.
        foreach (var (item, item2) in vs)
        {
            if (ui.Button(new Rectangle(in3, num4, num3, btn), item, 15f))
                OpenUrl($"{GetSiteBaseUrl()}{item2}");
            num4 += btn + ui.Sc(6f);
        }

        ui.DrawText(Localize("계정"), new Vector2(in3, num4 + ui.Sc(8f)), 14f, UiRenderer.TitleColor);
        num4 += small;
        // The registration button and its row advance both appear only when the account is not
        // linked, matching the 3-versus-2 count in contentH.
        if (!isAccountLinked && ui.Button(new Rectangle(in3, num4, num3, btn), Localize("조이톡 계정 등록"), 15f))
            ResetConnection();
        if (!isAccountLinked)
            num4 += btn + ui.Sc(6f);
        if (ui.Button(new Rectangle(in3, num4, num3, btn), Localize("로그아웃"), 15f))
            logoutRequested = true;
        num4 += btn + ui.Sc(6f);
        if (ui.Button(new Rectangle(in3, num4, num3, btn), Localize("회원 탈퇴"), 15f))
            BeginAccountDeletion();
        num4 += btn + ui.Sc(6f);
        DrawVersionLabel(new Rectangle(in3, num4 + ui.Sc(4f), num3, ui.Sc(18f)), 11.5f);
        // Advances by num5 for the version label plus a 14-unit gap before the notice.
        num4 += num5 + ui.Sc(14f);
        DrawNotice(new Rectangle(in3, num4, num3, noticeH));
        // The scroll hint and close button are drawn after EndClip, so they stay fixed while the
        // content scrolls.
        ui.EndClip(in2);
        ui.DrawScrollHint(viewport, (float)contentH, scrollOffset2, elapsedTime);
        if (ui.Button(new Rectangle(in3, btB, num3, btA), Localize("닫기"), 15f))
            currentMode = InputState.UpperA;
        // Drawn last so the server-select dialog appears above the settings panel.
        DrawServerSelectDialog(vp);
    }

    /// <summary>
    /// Greedy word wrap over spaces, line by line, measured at 11 pt. A single word wider than the
    /// width keeps its own line instead of being split.
    /// </summary>
    private List<string> WrapNoticeLines(int width) // 문장을 패널 넓이에 맞게 감싼다
    {
        List<string> list = new List<string>();
        string text = "QUAVAREX Original IP © WELMEZA Corp.\nThis service is operated by QUAVAREX under an official license.";
        string[] array = text.Split('\n');
        foreach (string text2 in array)
        {
            string text3 = "";
            string[] array2 = text2.Split(' ');
            foreach (string text4 in array2)
            {
                string text5 = text3.Length == 0 ? text4 : text3 + " " + text4;
                // The text3.Length check stops an empty line being emitted when the first word
                // alone is too wide.
                if (text3.Length > 0 && ui.MeasureTextWidth(text5, 11f) > width)
                {
                    list.Add(text3);
                    text3 = text4;
                }
                else
                {
                    text3 = text5;
                }
            }

            if (text3.Length > 0)
                list.Add(text3);
        }

        return list;
    }

    /// <summary>
    /// Uses 15 units per wrapped line. DrawNotice wraps again with the same width, so measured and
    /// drawn heights agree.
    /// </summary>
    private int MeasureNoticeHeight(int width) => WrapNoticeLines(width).Count * ui.Sc(15f);

    private void DrawNotice(Rectangle bounds)
    {
        int num = ui.Sc(15f);
        int num2 = bounds.Y;
        foreach (string item in WrapNoticeLines(bounds.Width))
        {
            ui.DrawTextCentered(item, new Rectangle(bounds.X, num2, bounds.Width, num), 11f, new Color(150, 162, 178));
            num2 += num;
        }
    }

    /// <summary>
    /// A non-empty environment variable overrides the base URL, with trailing slashes trimmed so
    /// appended paths get a single slash. Otherwise the base URL depends on whether the language is
    /// Korean.
    /// </summary>
    private string GetSiteBaseUrl() => Environment.GetEnvironmentVariable("GARVINEX_SITE") is { Length: > 0 } variable ? variable.TrimEnd('/') : (currentLanguage == "ko" ? "https://chatplaza.example" : "https://chatplaza.example/en");

    /// <summary>
    /// Korean gets four policy links, including the youth protection policy. Other languages get
    /// three.
    /// </summary>
    private (string, string)[] LanguageLinks => currentLanguage != "ko"
        ? new (string, string)[3]
        {
            (Localize("이용약관"), "/terms"),
            (Localize("개인정보처리방침"), "/privacy"),
            (Localize("환불·청약철회 정책"), "/refund")
        }
        : new (string, string)[4]
        {
            (Localize("이용약관"), "/terms"),
            (Localize("개인정보처리방침"), "/privacy"),
            (Localize("청소년 보호정책"), "/youth"),
            (Localize("환불·청약철회 정책"), "/refund")
        };

    /// <summary>
    /// For non-Korean languages, a link under the site root gets "en/" inserted after the root, so
    /// root + "terms" becomes root + "en/terms". Links already under "en/", links to other hosts,
    /// and null or empty input come back unchanged.
    /// </summary>
    private string LocalizeUrl(string url)
    {
        if (currentLanguage == "ko" || string.IsNullOrEmpty(url)) return url;
        if (!url.StartsWith("https://chatplaza.example/", StringComparison.OrdinalIgnoreCase)) return url;
        string text2 = url.Substring("https://chatplaza.example/".Length);
        if (text2.StartsWith("en/", StringComparison.OrdinalIgnoreCase)) return url;
        return "https://chatplaza.example/en/" + text2;
    }
}
