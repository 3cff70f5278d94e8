/*
 * Draws the player-report dialog and the item trade panel, and holds a few layout helpers. A
 * report opens through OpenReport, which resets the selection and text field. DrawReportPanel then
 * runs every frame and sends clicks either to the reason list and text box or to DrawConfirmPanel.
 * From there SubmitReport builds the report text and closes the panel. Both panels consume the
 * shared clickPending flag once they act on a click, so a single click is never handled twice in a
 * frame. DrawTradePanel2 lays out the exchange view around a draggable, persisted offset and stops
 * early when there is no exchangeSession.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Win32 declaration: the function returns the id of the thread that created the window handle
    /// and writes its owning process id to the out parameter.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint lpdwProcessId);

    /// <summary>
    /// Draws a rounded, bordered tile whose every alpha is scaled by ck, clamped to 0..255; for
    /// example ck=128 gives a highlighted border alpha of 76*128/255 = 38. Inside it draws line
    /// work: a rectangle outline, two lines from the top corners meeting at 58% of the height, and
    /// two lines from the bottom corners meeting at 46%.
    /// </summary>
    private void DrawBubble(Rectangle ej, bool cf, int ck)
    {
        // The DrawState is passed by ref to every DrawPanel call, so the Offset set below applies
        // to all the lines in this method.
        DrawState lw = default;
        lw.Owner = this;
        int cl = Math.Clamp(ck, 0, 255);
        int em = ui.A(8f);
        // cf chooses the brighter highlighted palette for both the outer border and the inner
        // fill.
        ui.A(ej, cf ? UiRenderer.C(76 * cl / 255) : UiRenderer.Steel(52 * cl / 255), em);
        ui.A(new Rectangle(ej.X + ui.A(1f), ej.Y + ui.A(1f), ej.Width - ui.A(2f), ej.Height - ui.A(2f)), cf ? UiRenderer.A(10, 64, 90, 156 * cl / 255) : UiRenderer.A(7, 28, 48, 132 * cl / 255), cf ? UiRenderer.A(7, 102, 126, 178 * cl / 255) : UiRenderer.A(5, 52, 76, 146 * cl / 255), Math.Max(1, em - ui.A(1f)), (byte)(cf ? 10 * cl / 255 : 5 * cl / 255));

        // The line art is inset 7 units horizontally, and 9 from the top and 7 from the bottom,
        // inside the tile.
        Rectangle px = new Rectangle(ej.X + ui.A(7f), ej.Y + ui.A(9f), ej.Width - ui.A(14f), ej.Height - ui.A(16f));
        lw.Offset = MathF.Max(1f, ui.A(1.25f));
        Color sb = UiRenderer.A(212, 248, 255, cf ? 238 * cl / 255 : 210 * cl / 255);
        Color en = UiRenderer.A(0, 18, 28, 120 * cl / 255);
        Vector2 rt = new(px.X, px.Y), gu = new(px.Right, px.Y), hv = new(px.X, px.Bottom), iw = new(px.Right, px.Bottom);
        Vector2 jx = new(px.X + px.Width * 0.5f, px.Y + px.Height * 0.58f), ky = new(px.X + px.Width * 0.5f, px.Y + px.Height * 0.46f);
        // The first two lines reuse the top and bottom edges, shifted down one unit in a dark
        // colour, so they sit beneath the bright edges drawn afterwards.
        DrawPanel(rt + new Vector2(0, ui.A(1f)), gu + new Vector2(0, ui.A(1f)), en, ref lw);
        DrawPanel(hv + new Vector2(0, ui.A(1f)), iw + new Vector2(0, ui.A(1f)), en, ref lw);
        DrawPanel(rt, gu, sb, ref lw); DrawPanel(gu, iw, sb, ref lw); DrawPanel(iw, hv, sb, ref lw); DrawPanel(hv, rt, sb, ref lw); DrawPanel(rt, jx, sb, ref lw); DrawPanel(gu, jx, sb, ref lw);
        DrawPanel(hv, ky, UiRenderer.A(150, 232, 250, 164 * cl / 255), ref lw); DrawPanel(iw, ky, UiRenderer.A(150, 232, 250, 164 * cl / 255), ref lw);
    }

    /// <summary>
    /// Ease-out cubic, 1 - (1 - t)^3 with t clamped to 0..1; for example t=0.5 gives 1 - 0.125 =
    /// 0.875.
    /// </summary>
    private static float EaseOutCubic2(float ej) { ej = Math.Clamp(ej, 0f, 1f); ej = 1f - ej; return 1f - ej * ej * ej; }
    /// <summary>
    /// Calls dop once with each of the six reason labels; the result of each call is discarded.
    /// </summary>
    private static void InitReportReasons()
    {
        dop("불쾌한 말"); dop("스팸/광고"); dop("사칭/사기 의심"); dop("부적절한 이름"); dop("매크로 사용"); dop("기타");
    }

    /// <summary>
    /// Releases focus before the reported id and name are replaced. A blank or null name falls back
    /// to a dop label, and other names are trimmed.
    /// </summary>
    private void OpenReport(int participantId, string name)
    {
        ReleaseFocus();
        reportedId = participantId;
        reportedName = string.IsNullOrWhiteSpace(name) ? dop("사용자") : name.Trim();
        // Every opening starts on the first reason and the first page, and calls d on the text
        // field.
        selectedReasonIndex = 0;
        renameField.d();
        isConfirmPage = false;
        isPanelOpen = true;
        dialogOpen = false;
        // Clearing clickPending keeps the click that opened the panel from also landing on a
        // reason row in the same frame.
        clickPending = false;
        ActivePanel?.B();
    }

    private void ClosePanel()
    {
        ReleaseFocus();
        isPanelOpen = false;
        isConfirmPage = false;
        renameField.d();
    }

    /// <summary>
    /// Gives the text field focus and clears several panel and HUD flags. It then appends
    /// PanelKind.Opened to the chat log. ReleaseFocus undoes the focus part.
    /// </summary>
    private void ResetConfirm()
    {
        isInputFocused = true;
        isPendingClose = false;
        isDialogOpen2 = false;
        hasUnread = false;
        cameraFrozen = false;
        hudHidden = false;
        AppendToChatLog(PanelKind.Opened);
    }

    private void ReleaseFocus()
    {
        // The guard means ActivePanel.b runs only on a real focused-to-unfocused change, not on
        // repeated calls.
        if (!isInputFocused) return;
        isInputFocused = false;
        ActivePanel?.b();
    }

    internal void TypeChar2(char ej)
    {
        renameField.A(ej);
    }

    /// <summary>
    /// The last reason in ReportReasons needs free text. If the trimmed text is empty, a notice is
    /// shown, focus moves to the field, and the page stays put.
    /// </summary>
    private void AdvanceToConfirm()
    {
        if (selectedReasonIndex == ReportReasons.Length - 1 && renameField.fig.Trim().Length == 0)
        {
            ShowNotice(dop("기타 신고는 내용을 간단히 입력해주세요"), null);
            ResetConfirm();
            return;
        }
        ReleaseFocus();
        isConfirmPage = true;
    }

    private void SubmitReport()
    {
        // The text is built before ClosePanel runs, because ClosePanel calls d on the field.
        string text = BuildReportText();
        // The report goes to bqt.a only when bqt is set. The notice and close still happen when it
        // is not.
        bqt?.a(reportedId, text);
        ShowNotice(A("{0} 님 신고가 접수되었습니다", reportedName), null);
        ClosePanel();
    }

    /// <summary>
    /// Combines the clamped reason with the cleaned free text. CR and LF become spaces, and doubled
    /// spaces collapse until none remain, so "a\r\nb" becomes "a  b" and then "a b", giving
    /// "reason: a b". Empty text returns only the reason. The reason is taken from ReportReasons
    /// directly, not passed through dop.
    /// </summary>
    private string BuildReportText()
    {
        string li = ReportReasons[Math.Clamp(selectedReasonIndex, 0, ReportReasons.Length - 1)];
        string nc = renameField.fig.Trim().Replace('\r', ' ').Replace('\n', ' ');
        while (nc.Contains("  ", StringComparison.Ordinal)) nc = nc.Replace("  ", " ");
        return nc.Length == 0 ? li : $"{li}: {nc}";
    }
    private void DrawReportPanel(Viewport ej)
    {
        if (!isPanelOpen) return;
        // The confirm page replaces the reason page entirely, so only one of the two is drawn per
        // frame.
        if (isConfirmPage)
        {
            DrawConfirmPanel(ej);
            return;
        }

        // The viewport-wide call comes before the panel box, so the box is drawn over it.
        ui.A(ej, 150);
        // The panel is 390 by 494 scaled units, shrunk to the viewport less an 18-unit margin on
        // small screens, and centred.
        int cf = Math.Min(ui.A(390f), ej.Width - ui.A(18f));
        int ck = Math.Min(ui.A(494f), ej.Height - ui.A(18f));
        var eh = new Rectangle((ej.Width - cf) / 2, (ej.Height - ck) / 2, cf, ck);
        ui.f(eh);
        ui.A(dop("신고하기"), new Rectangle(eh.X, eh.Y + ui.A(16f), cf, ui.A(28f)), 19f, UiRenderer.TextLight);
        ui.A(reportedName, new Rectangle(eh.X + ui.A(18f), eh.Y + ui.A(44f), cf - ui.A(36f), ui.A(24f)), 13f, new Color(184, 202, 214));
        int cl = eh.X + ui.A(18f);
        int px = cf - ui.A(36f);
        int py = eh.Y + ui.A(82f);
        ui.A(dop("사유 선택"), new Vector2(cl, py), 12f, new Color(158, 178, 194));
        py += ui.A(22f);
        int ro = ui.A(32f);
        int ss = ui.A(6f);
        int tt;
        // Rows are 32 units tall with a 6-unit gap. A pending click inside a row, when not
        // dragging, selects it and consumes the click.
        for (tt = 0; tt < ReportReasons.Length; tt++)
        {
            Rectangle choiceBounds = new(cl, py, px, ro);
            DrawReasonRow(choiceBounds, dop(ReportReasons[tt]), tt == selectedReasonIndex);
            if (clickPending && UiRenderer.A(choiceBounds, pointerPosition) && !ui.IsDragging) { selectedReasonIndex = tt; isConfirmPage = false; clickPending = false; }
            py += ro + ss;
        }
        py += ui.A(4f);
        // The counter shows the current length against 120. Nothing in this method limits input to
        // that length.
        ui.A(A("추가 내용  {0}/{1}", renameField.fig.Length, 120), new Vector2(cl, py), 12f, new Color(158, 178, 194));
        py += ui.A(22f);
        int lx = ui.A(42f);
        // vw is the top of the button row, 42 units tall and 14 units above the panel bottom. The
        // text box fills the space down to 12 units above that row, with a minimum height of 74.
        int vw = eh.Bottom - lx - ui.A(14f);
        Rectangle box = new Rectangle(cl, py, px, Math.Max(ui.A(74f), vw - ui.A(12f) - py));
        bool hover = UiRenderer.A(box, pointerPosition);
        DrawTextBox(box, hover);
        Rectangle crop = new Rectangle(box.X + ui.A(10f), box.Y + ui.A(8f), box.Width - ui.A(20f), box.Height - ui.A(16f));
        DrawFieldContents(renameField, isInputFocused, crop, 13.5f, dop("상황을 짧게 적어주세요"), new Color(118, 134, 150));
        // A click in the box focuses the field if it is unfocused, consumes the click, and moves
        // the caret to the pointer inside the padded crop area.
        if (clickPending && hover) { if (!isInputFocused) ResetConfirm(); clickPending = false; SetCaretAtRect(renameField, crop, pointerPosition.X, pointerPosition.Y, 13.5f); }
        // The two buttons split the content width, leaving a 10-unit gap between them.
        int xy = (px - ui.A(10f)) / 2;
        if (ui.b(new Rectangle(cl, vw, xy, lx), dop("취소"), 15f)) ClosePanel();
        if (ui.b(new Rectangle(cl + xy + ui.A(10f), vw, xy, lx), dop("다음"), 15f)) AdvanceToConfirm();
    }

    /// <summary>
    /// A smaller 350 by 250 centred panel showing the name, the clamped reason and a note.
    /// </summary>
    private void DrawConfirmPanel(Viewport ej)
    {
        ui.A(ej, 156);
        int cf = Math.Min(ui.A(350f), ej.Width - ui.A(18f));
        int ck = Math.Min(ui.A(250f), ej.Height - ui.A(18f));
        var eh = new Rectangle((ej.Width - cf) / 2, (ej.Height - ck) / 2, cf, ck);
        ui.f(eh);
        ui.A(dop("신고 접수 확인"), new Rectangle(eh.X, eh.Y + ui.A(18f), cf, ui.A(28f)), 19f, UiRenderer.TextLight);
        int dl = eh.X + ui.A(18f);
        int em = cf - ui.A(36f);
        int ep = eh.Y + ui.A(62f);
        ui.A(reportedName, new Rectangle(dl, ep, em, ui.A(24f)), 14f, Color.White);
        ep += ui.A(34f);
        string fq = ReportReasons[Math.Clamp(selectedReasonIndex, 0, ReportReasons.Length - 1)];
        ui.a(A("사유: {0}", fq), new Rectangle(dl, ep, em, ui.A(44f)), 13f, new Color(204, 224, 234));
        ep += ui.A(48f);
        ui.a(dop("접수 후 운영자가 기록을 확인합니다."), new Rectangle(dl, ep, em, ui.A(40f)), 12.5f, new Color(154, 174, 190));
        int gr = ui.A(42f);
        int hs = eh.Bottom - gr - ui.A(14f);
        int it = (em - ui.A(10f)) / 2;
        // Going back only clears isConfirmPage, so the selected reason and the typed text are
        // kept.
        if (ui.b(new Rectangle(dl, hs, it, gr), dop("돌아가기"), 15f)) isConfirmPage = false;
        if (ui.b(new Rectangle(dl + it + ui.A(10f), hs, it, gr), dop("접수"), 15f)) SubmitReport();
    }
    /// <summary>
    /// Draws one reason row in one of three styles, with selected taking priority over hover and
    /// hover over idle. Hovering also sets ui.fjy. The row has a 14-unit round marker with an inner
    /// dot when selected, and its label is placed to the right of the marker.
    /// </summary>
    private void DrawReasonRow(Rectangle ej, string cf, bool ck)
    {
        bool cl = UiRenderer.A(ej, pointerPosition);
        if (cl) ui.fjy = true;
        int em = ui.A(8f);
        ui.A(ej, ck ? UiRenderer.C(124) : cl ? UiRenderer.C(78) : UiRenderer.Steel(48), em);
        ui.A(new Rectangle(ej.X + ui.A(1f), ej.Y + ui.A(1f), ej.Width - ui.A(2f), ej.Height - ui.A(2f)), ck ? UiRenderer.A(7, 44, 66, 178) : cl ? UiRenderer.A(8, 28, 44, 146) : UiRenderer.A(7, 12, 22, 112), ck ? UiRenderer.A(6, 76, 96, 178) : cl ? UiRenderer.A(5, 42, 62, 142) : UiRenderer.A(5, 9, 18, 102), Math.Max(1, em - ui.A(1f)), (byte)(ck ? 10 : cl ? 7 : 3));

        int ep = ui.A(14f);
        Rectangle rt = new Rectangle(ej.X + ui.A(10f), ej.Y + (ej.Height - ep) / 2, ep, ep);
        ui.A(rt, ck ? UiRenderer.C(176) : UiRenderer.Steel(80), ep / 2);
        if (ck) ui.A(new Rectangle(rt.X + ui.A(4f), rt.Y + ui.A(4f), rt.Width - ui.A(8f), rt.Height - ui.A(8f)), new Color(228, 250, 255), Math.Max(1, ep / 2 - ui.A(4f)));
        ui.A(cf, new Vector2(rt.Right + ui.A(8f), ej.Y + ui.A(7f)), 13f, ck ? Color.White : new Color(196, 208, 220));
    }

    /// <summary>
    /// Same three-state styling as the reason rows, with focus taking priority over hover and hover
    /// over idle.
    /// </summary>
    private void DrawTextBox(Rectangle ej, bool cf)
    {
        int ck = ui.A(8f);
        ui.A(ej, isInputFocused ? UiRenderer.C(126) : cf ? UiRenderer.C(78) : UiRenderer.Steel(54), ck);
        ui.A(new Rectangle(ej.X + ui.A(1f), ej.Y + ui.A(1f), ej.Width - ui.A(2f), ej.Height - ui.A(2f)), isInputFocused ? UiRenderer.A(10, 36, 56, 168) : cf ? UiRenderer.A(9, 28, 46, 148) : UiRenderer.A(7, 14, 26, 126), isInputFocused ? UiRenderer.A(5, 22, 36, 164) : cf ? UiRenderer.A(5, 18, 32, 140) : UiRenderer.A(4, 9, 18, 118), Math.Max(1, ck - ui.A(1f)), (byte)(isInputFocused ? 9 : cf ? 7 : 3));
    }
    private void DrawTradePanel2(Viewport ej)
    {
        ButtonState lw = default;
        lw.Owner = this;
        // Without a session there is nothing to show, so the screen switches to
        // ScreenState.GroupAPrimary and nothing is drawn.
        ExchangeSession ck = exchangeSession; if (ck == null) { screen = ScreenState.GroupAPrimary; return; }
        // cf is true in portrait orientation, where height is at least width. It selects the
        // reserved edge sizes returned by the Get* helpers.
        bool cf = ej.Height >= ej.Width;

        int em = (int)GetPanelWidth(cf), ep = (int)GetPanelHeight(cf), ep2 = (int)GetRowHeight(cf), sb = (int)GetColumnWidth(cf);
        int cl = ui.A(IsMobilePlatform() ? 8f : 12f);
        // ly and px are the free width and height left after the reserved edges and a margin on
        // both sides. They are at least 1.
        int ly = Math.Max(1, ej.Width - ep2 - sb - cl * 2);
        int px = Math.Max(1, ej.Height - em - ep - cl * 2);
        int py = Math.Min(ui.A(244f), ly);
        int ro = Math.Min(ui.A(cf ? 430f : 420f), px);
        // Enabled selects the compact set of sizes used in the rest of the layout.
        lw.Enabled = cf || py < ui.A(340f) || ro < ui.A(510f);
        // tt and ir centre the panel in the free area. jr/js and kr/ks are the smallest and
        // largest offsets that keep it inside that area.
        float tt = ep2 + cl + (ly - py) / 2f;
        float ir = em + cl + (px - ro) / 2f;
        float jr = ep2 + cl - tt, js = ej.Width - sb - cl - py - tt;
        float kr = em + cl - ir, ks = ej.Height - ep - cl - ro - ir;
        // The stored offset is taken by ref, so clamping it writes back and a drag persists.
        // Min/Max handle ranges that become inverted when the panel is larger than the free area.
        ref Vector2 lr = ref GetOrCreatePanelLayout("trade").A;
        lr.X = Math.Clamp(lr.X, MathF.Min(jr, js), MathF.Max(jr, js));
        lr.Y = Math.Clamp(lr.Y, MathF.Min(kr, ks), MathF.Max(kr, ks));
        Vector2 ms = new Vector2(tt, ir) + lr;
        Rectangle ei = new((int)ms.X, (int)ms.Y, py, ro);

        ui.f(ei);
        int vw = lw.Enabled ? ui.A(38f) : ui.A(44f);
        Rectangle fj = new(ei.X, ei.Y, py, vw);
        // Only the header strip, of height vw, acts as the drag handle.
        TryDragPanel("trade", 42, fj);
        ui.A(A("교환  ·  {0}", ck.fhf), new Rectangle(ei.X, ei.Y + ui.A(lw.Enabled ? 8f : 11f), py, ui.A(26f)), lw.Enabled ? 16f : 18f, UiRenderer.TextLight);

        bool gk = selectedItem != null;
        // While an item detail is open or cameraFrozen is set, Active makes the Cancel and Confirm
        // buttons and the grid ignore clicks.
        lw.Active = gk || cameraFrozen;
        int nt = lw.Enabled ? ui.A(10f) : ui.A(12f);
        int hl = Math.Max(1, py - nt * 2);
        int yba = Math.Max(1, Math.Min(hl, ui.A(lw.Enabled ? 220f : 236f)));
        int ou = ei.X + (py - yba) / 2;
        lw.Hover = lw.Enabled ? ui.A(4f) : ui.A(5f); lw.Width = lw.Enabled ? ui.A(22f) : ui.A(26f); lw.Column = lw.Enabled ? ui.A(18f) : ui.A(22f);
        int pv = lw.Enabled ? ui.A(5f) : ui.A(8f), im = lw.Enabled ? ui.A(7f) : ui.A(10f), jm = lw.Enabled ? ui.A(26f) : ui.A(30f);
        int km = lw.Enabled ? ui.A(26f) : ui.A(30f), lm = lw.Enabled ? ui.A(34f) : ui.A(40f), mm = lw.Enabled ? ui.A(10f) : ui.A(18f);
        int nm = lw.Enabled ? ui.A(7f) : ui.A(10f), om = lw.Enabled ? ui.A(42f) : ui.A(48f), pm = ei.Y + vw + (lw.Enabled ? ui.A(2f) : ui.A(4f));
        // qm is the widest slot that fits five across with four gaps. Y3 is that value capped by
        // tm and by half the vertical space left over (rm). When rm is below sm, it shrinks to rm,
        // with a minimum of 1. For example, um=40 with rm=20 gives Y3=20.
        int qm = Math.Max(1, (yba - lw.Hover * 4) / 5);
        int wba = lw.Width * 2 + pv + jm + im + pv + (lw.Enabled ? ui.A(20f) : ui.A(24f)) + km + pv + lm + nm;
        int rm = (ei.Bottom - mm - om - pm - wba) / 2;
        int sm = ui.A(lw.Enabled ? 30f : 36f), tm = ui.A(lw.Enabled ? 40f : 44f), um = Math.Min(qm, tm);
        lw.Y3 = rm >= sm ? Math.Min(um, Math.Max(sm, rm)) : Math.Max(1, Math.Min(um, rm));
        int vm = lw.Y3 * 5 + lw.Hover * 4;
        lw.X3 = ou + Math.Max(0, (yba - vm) / 2);
        lw.Row = Math.Min(yba, Math.Max(vm, ui.A(lw.Enabled ? 210f : 230f)));
        lw.Index = ou + Math.Max(0, (yba - lw.Row) / 2);
        int wm = lw.Index, xm = lw.Row;

        // The return value of DrawPersonList is used as the y at which the next block starts.
        int ym = DrawPersonList(pm, dop("내 교환"), ck.fhk, true, ref lw) + pv;
        Rectangle zm = new(wm, ym, xm, jm);
        bool an = !gk && UiRenderer.A(zm, pointerPosition);
        ui.A(zm, cameraFrozen ? UiRenderer.C(165) : UiRenderer.Steel(an ? 96 : 70), ui.A(6f));
        ui.A(new Rectangle(zm.X + ui.A(1f), zm.Y + ui.A(1f), zm.Width - ui.A(2f), zm.Height - ui.A(2f)), UiRenderer.A(20, 44, 48, 178), UiRenderer.A(8, 18, 25, 168), ui.A(5f), 28);
        ui.A(dop("내 BN"), new Vector2(zm.X + ui.A(10f), zm.Y + ui.A(lw.Enabled ? 5f : 7f)), lw.Enabled ? 12f : 13f, new Color(185, 198, 214));
        // The amount turns red only while editing, when the input parses and exceeds balance.
        bool parsed = TryParseAmount(out long bn); bool cn = cameraFrozen & parsed && bn > balance;
        int dn = zm.X + ui.A(56f);
        if (cameraFrozen && IsEnabled())
        {
            A(dn, zm.Y, zm.Right - ui.A(10f) - dn, zm.Height, (lw.Enabled ? 13f : 14f) * ui.FontScale(), false);
        }
        else
        {
            // While editing, the parsed amount is shown with a trailing "|". Otherwise the
            // committed amount is shown with N0 grouping.
            string en = cameraFrozen ? (amountInput.Length > 0 ? bn.ToString("N0") : "") + "|" : committedAmount.ToString("N0");
            ui.A(en, new Vector2(dn, zm.Y + ui.A(lw.Enabled ? 5f : 7f)), lw.Enabled ? 13f : 14f, cn ? new Color(235, 112, 120) : new Color(255, 214, 90));
        }
        // Clicking the field starts editing, and any click outside it while editing confirms.
        // Either way the click is consumed.
        if (an && clickPending && !cameraFrozen) { BeginExchange(); clickPending = false; } else if (cameraFrozen && clickPending && !an) { ConfirmExchange(); clickPending = false; }

        int fn = DrawPersonList(ym + jm + im, dop("상대 교환"), ck.fhl, false, ref lw) + pv;
        string peerAmount = A("상대 BN {0:N0}", ck.fhj);
        // The suffix from w is appended only when it is non-empty.
        string peerSuffix = w(ck.fhj);
        ui.A(peerAmount + (peerSuffix != null && peerSuffix.Length > 0 ? " " + peerSuffix : ""), new Vector2(wm, fn + ui.A(2f)), lw.Enabled ? 12f : 13f, new Color(255, 214, 90));
        int nu = fn + (lw.Enabled ? ui.A(20f) : ui.A(24f));
        int ou2 = lw.Enabled ? ui.A(6f) : ui.A(8f);
        int pu = (xm - ou2) / 2;
        DrawButton(new Rectangle(wm, nu, pu, km), ck.fhg ? dop("내 확인 완료") : dop("내 확인 대기"), ck.fhg, ref lw);
        DrawButton(new Rectangle(wm + pu + ou2, nu, pu, km), ck.fhh ? dop("상대 확인 완료") : dop("상대 확인 대기"), ck.fhh, ref lw);
        int qu = nu + km + pv;
        int ru = lm;
        int su = lw.Enabled ? ui.A(8f) : ui.A(10f), tu = (xm - su) / 2;
        // Both actions run only when Active is false, even if the button reports a click.
        if (ui.b(new Rectangle(wm, qu, tu, ru), dop("취소"), lw.Enabled ? 13f : 14f) && !lw.Active) bqt?.v();
        if (ui.b(new Rectangle(wm + tu + su, qu, tu, ru), ck.fhg ? dop("확인 완료") : dop(IsSellPending() ? "확인 중" : "최종 확인"), lw.Enabled ? 13f : 14f) && !lw.Active) RequestRefresh2();

        int vu = qu + ru + nm;
        // Column count follows the content width: 6 below 230 units, 7 below 270, otherwise 8.
        // Cells are square; for example a width of 220 with a gap of 2 gives (220 - 10) / 6 = 35.
        int wu = xm < ui.A(230f) ? 6 : xm < ui.A(270f) ? 7 : 8;
        int xu = lw.Enabled ? ui.A(2f) : ui.A(3f);
        int yu = Math.Max(1, (xm - (wu - 1) * xu) / wu);

        // Only items whose exm is "inventory" or empty are offered in the grid.
        var zu = new List<Item>(); foreach (Item lv in inventory.a()) { if (lv.exm == "inventory" || lv.exm.Length == 0) zu.Add(lv); }

        int av = Math.Max(1, ei.Bottom - mm - vu);
        var bv = new Rectangle(wm, vu, xm, av);
        int cv = (zu.Count + wu - 1) / wu;
        // The content height counts whole rows and leaves out the gap after the last row, with 0
        // when there are no items.
        float dv = cv > 0 ? cv * (yu + xu) - xu : 0f;
        ui.A(42100, bv, dv, ref itemScrollOffset);
        ui.A(bv, UiRenderer.Steel(38), ui.A(6f)); ui.A(new Rectangle(bv.X + ui.A(1f), bv.Y + ui.A(1f), bv.Width - ui.A(2f), bv.Height - ui.A(2f)), UiRenderer.A(5, 9, 18, 84), ui.A(5f));
        // The value from ui.d(bv) is handed back to ui.E after the loop, so all cell drawing
        // happens between those two calls.
        var ev = ui.d(bv);

        for (int te = 0; te < zu.Count; te++)
        {
            Item li = zu[te];
            int nc = te % wu, or = te / wu;
            Rectangle ps = new(wm + nc * (yu + xu), bv.Y + or * (yu + xu) - (int)itemScrollOffset, yu, yu);
            // Cells wholly above or below the grid after the scroll offset are skipped.
            if (ps.Bottom < bv.Y || ps.Y > bv.Bottom) continue;
            // Items whose A is already in balanceHistory get the highlighted style.
            bool ss2 = balanceHistory.Contains(li.A);
            // Hover needs the pointer inside both the grid and the cell, so cells scrolled partly
            // out of view cannot be clicked outside the grid.
            bool tt2 = !lw.Active && !ui.IsDragging && UiRenderer.A(bv, pointerPosition) && UiRenderer.A(ps, pointerPosition);
            ui.A(ps, ss2 ? UiRenderer.C(118) : tt2 ? UiRenderer.C(88) : UiRenderer.Steel(52), ui.A(4f));
            ui.A(new Rectangle(ps.X + ui.A(1f), ps.Y + ui.A(1f), ps.Width - ui.A(2f), ps.Height - ui.A(2f)), ss2 ? UiRenderer.A(10, 36, 58, 154) : tt2 ? UiRenderer.A(10, 28, 44, 138) : UiRenderer.A(7, 12, 22, 116), ui.A(3f));
            DrawStackItem(ps, li); DrawRow(ps, li.a, ref lw);
            if (tt2 && clickPending) { selectedItem = li; isItemDetailShown = true; clickPending = false; }
        }
        ui.E(ev);

        Item cx = selectedItem;
        if (cx != null)
        {
            ui.A(ej, 130);
            string uu = BuildItemTooltip(cx);
            int ir2 = Math.Max(1, CountLines(uu));
            int jr2 = Math.Max(1, Math.Min(ui.A(260f), ei.Width - ui.A(22f)));
            // The popup height grows by 16 units per tooltip line above a minimum of 214, capped
            // at the panel height less 22. For example, 5 lines give 112 + 80 + 58 = 250.
            int kr2 = Math.Max(ui.A(214f), ui.A(112f) + ir2 * ui.A(16f) + ui.A(58f));
            int lr2 = Math.Max(1, Math.Min(kr2, ei.Height - ui.A(22f)));
            var ms2 = new Rectangle(ei.X + (py - jr2) / 2, ei.Y + (ro - lr2) / 2, jr2, lr2);
            ui.f(ms2);
            var ei2 = new Rectangle(ms2.X + (jr2 - ui.A(64f)) / 2, ms2.Y + ui.A(14f), ui.A(64f), ui.A(64f));
            ui.A(ei2, UiRenderer.B(150), ui.A(6f)); DrawStackItem(ei2, cx);
            ui.A(cx.exn + (cx.a > 1 ? $"  ×{cx.a}" : ""), new Rectangle(ms2.X, ms2.Y + ui.A(84f), jr2, ui.A(22f)), 16f, Color.White);
            ui.A(uu.Length > 0 ? uu : dop("표시할 상세 정보가 없습니다."), new Vector2(ms2.X + ui.A(18f), ms2.Y + ui.A(112f)), 13f, new Color(185, 198, 214));
            int vr = ui.A(34f), wr = ms2.Bottom - vr - ui.A(12f);
            bool gs = false;
            bool closeClicked;
            if (isItemDetailShown)
            {
                bool xr = balanceHistory.Contains(cx.A);
                int yr = (jr2 - ui.A(28f) - ui.A(8f)) / 2;
                string zr = xr ? dop("올림됨") : balanceHistory.Count >= 5 ? dop("칸참") : dop("올리기");
                // The add button works only for an item not yet in balanceHistory while the list
                // holds fewer than 5 entries. Its label reflects which case applies.
                gs = ui.b(new Rectangle(ms2.X + ui.A(14f), wr, yr, vr), zr, 15f) && !xr && balanceHistory.Count < 5;
                closeClicked = ui.b(new Rectangle(ms2.X + ui.A(14f) + yr + ui.A(8f), wr, yr, vr), dop("닫기"), 15f);
            }
            else
            {
                closeClicked = ui.b(new Rectangle(ms2.X + ui.A(14f), wr, jr2 - ui.A(28f), vr), dop("닫기"), 15f);
            }
            // Adding records the item, calls SendAmountUpdate and closes the popup. Otherwise the
            // close button or any click outside the popup closes it.
            if (gs) { balanceHistory.Add(cx.A); SendAmountUpdate(); selectedItem = null; clickPending = false; }
            else if (closeClicked || clickPending && !UiRenderer.A(ms2, pointerPosition))
            { selectedItem = null; clickPending = false; }
        }
    }

    /// <summary>
    /// Places a panel with four rows between the reserved left (cf) and right (ck) edges, above the
    /// bottom reservation cl. Its width is at most 300.
    /// </summary>
    private Rectangle ComputeTextPanelRect(Viewport ej, int cf, int ck, int cl, bool em)
    {
        int ep = ui.A(10f), ep2 = ui.A(6f), sb = ui.A(10f);
        int cl2 = Math.Max(1, ej.Width - cf - ck - ep * 2);
        int cl3 = Math.Min(ui.A(300f), cl2);
        int cp = ui.A(em ? 40f : 46f);
        // dq is the top reservation, so the panel is never placed above it.
        int dq = (int)GetPanelWidth(ej.Height >= ej.Width) + ep;
        int er = ej.Height - cl - ep - dq;
        // Rows are 40 or 46 units tall, and they shrink to fit the available height with a minimum
        // of 24. At 46 the total height is 46*4 + 6*3 + 10*2 = 222.
        if (cp * 4 + ep2 * 3 + sb * 2 > er) cp = Math.Max(ui.A(24f), (er - ep2 * 3 - sb * 2) / 4);
        int fs = cp * 4 + ep2 * 3 + sb * 2;
        int gt = cf + (ej.Width - cf - ck - cl3) / 2;
        // The panel sits as low as it can above the bottom reservation, pushed down to dq if that
        // would place it higher.
        int ht = Math.Max(dq, ej.Height - cl - ep - fs);
        return new Rectangle(gt, ht, cl3, fs);
    }
}
