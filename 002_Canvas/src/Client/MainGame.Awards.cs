/*
 * Runs several overlay UI pieces of the game: a room buy/remodel panel with a confirmation step,
 * an awards list that the player can reorder and split into shown and hidden parts by
 * press-and-hold dragging, picking a chat line to open a dialog about its speaker, the bottom-edge
 * layout of the chat bar and voice and photo buttons, and the voice chat toggle. DrawHousingPanel
 * and DrawConfirmDialog share pendingMoveStep and remodelStep. ReadAwardsJson fills ActiveTimers,
 * DrawAwardsPanel and HandleAwardDrag reorder it through dragAwardIndex, hoveredAwardIndex and
 * SpeedScale, and NotifyAwardOrderChanged reports the result. Button bounds use ComputeLayout when
 * it yields a value, and otherwise GetBaseLayout, mirrored and then passed through ApplyLayout.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Client;

public partial class MainGame : Microsoft.Xna.Framework.Game
{
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// Builds a panel centered in the viewport, moved by its drag offset and capped by the viewport
    /// size, with a room list on the left and a preview on the right. A row click stores its index
    /// in remodelStep. The action button sets pendingMoveStep to 1 (buy) when hasRoom is false or 2
    /// (remodel) when it is true. DrawConfirmDialog then acts on that value.
    /// </summary>
    private void DrawHousingPanel(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        if (roomImages == null)
        {
            // Created once, on first draw. Textures are then fetched by list index as
            // "{index}.png" and come back null until loaded, which is why the preview has a
            // loading text.
            roomImages = new global::b.ContentLoader(base.GraphicsDevice, "https://cdn.example/client/park/img/room/", false);
        }
        roomImages.A();
        int width = System.Math.Min(ui.A(560f), ej.Width - ui.A(16f));
        int height = System.Math.Min(ui.A(360f), ej.Height - ui.A(24f));
        var floatingOffset = GetPanelPosition("apart", width, height, ej, 12);
        Microsoft.Xna.Framework.Rectangle rectangle = new(
            (ej.Width - width) / 2 + (int)floatingOffset.X,
            (ej.Height - height) / 2 + (int)floatingOffset.Y,
            width,
            height);
        apartmentBounds = rectangle;
        // While a confirmation is pending, row clicks are ignored and the bottom buttons are still
        // drawn but their clicks do nothing.
        bool confirming = pendingMoveStep != 0;
        if (confirming)
        {
            ui.a(rectangle);
        }
        ui.f(rectangle);
        // Only the top 34-unit strip of the panel acts as the drag handle.
        TryDragPanel("apart", 63, new Microsoft.Xna.Framework.Rectangle(rectangle.X, rectangle.Y, width, ui.A(34f)));
        ui.A(hasRoom ? Localize("방 개조") : Localize("방 구매"),
            new Microsoft.Xna.Framework.Rectangle(rectangle.X, rectangle.Y + ui.A(10f), width, ui.A(26f)), 17f, global::b.UiRenderer.TextLight);
        int margin = rectangle.X + ui.A(16f);
        int top = rectangle.Y + ui.A(42f);
        int rowGap = ui.A(34f);
        int listW = ui.A(190f);
        // Space kept below the list for the button row and its margins.
        int bottomReserve = ui.A(12f) + rowGap + ui.A(10f);
        int listH = rectangle.Bottom - bottomReserve - top;
        // Splits the list height evenly among roomCodes, with 3-unit gaps, using integer division.
        // With 9 codes and listH 280 (gap 3), the result is (280 - 24) / 9 = 28.
        int rowH = (listH - ui.A(3f) * (roomCodes.Length - 1)) / roomCodes.Length;
        for (int i = 0; i < roomCodes.Length; i++)
        {
            Microsoft.Xna.Framework.Rectangle row = new(margin, top + i * (rowH + ui.A(3f)), listW, rowH);
            bool selected = remodelStep == i;
            ui.A(row, selected ? global::b.UiRenderer.C(140) : global::b.UiRenderer.B(120), ui.A(6f));
            // A star marks the room the player already has. The Length check keeps an empty
            // selectedRoomCode from matching the "" that GetRoomCode returns for out-of-range
            // indexes.
            bool current = hasRoom && selectedRoomCode.Length > 0 && selectedRoomCode == GetRoomCode(i);
            ui.A((current ? "★ " : "") + Localize(roomCodes[i]),
                new Microsoft.Xna.Framework.Vector2(row.X + ui.A(8f), row.Y + (rowH - ui.A(14f)) / 2), 11f, Microsoft.Xna.Framework.Color.White);
            // The click is consumed so that later checks on clickPending in the same frame do not
            // also react to it.
            if (!confirming && clickPending && !ui.IsDragging && global::b.UiRenderer.A(row, pointerPosition))
            {
                clickPending = false;
                remodelStep = i;
            }
        }
        int previewLeft = margin + listW + ui.A(12f);
        // The preview is made 44 units shorter than the list so the room name (+8) and price (+28)
        // lines fit below it.
        Microsoft.Xna.Framework.Rectangle preview = new(previewLeft, top, rectangle.Right - ui.A(16f) - previewLeft, listH - ui.A(44f));
        ui.A(preview, new Microsoft.Xna.Framework.Color(0, 0, 0, 200), ui.A(8f));
        // A remodelStep of -1 means no room is selected, so no texture is requested.
        Microsoft.Xna.Framework.Graphics.Texture2D texture = remodelStep >= 0 ? roomImages.A($"{remodelStep}.png") : null;
        if (texture != null)
        {
            // Fits the texture inside the preview minus the inset while keeping its aspect ratio.
            // For a 300x200 preview with an 8-pixel inset and a 600x300 texture: min(292/600,
            // 192/300) = 0.487, so the image is drawn at 292x146, offset by 4 and 27 to center it.
            float scale = System.Math.Min((float)(preview.Width - ui.A(8f)) / texture.Width, (float)(preview.Height - ui.A(8f)) / texture.Height);
            int width2 = (int)(texture.Width * scale);
            int height2 = (int)(texture.Height * scale);
            spriteBatch.Draw(texture,
                new Microsoft.Xna.Framework.Rectangle(preview.X + (preview.Width - width2) / 2, preview.Y + (preview.Height - height2) / 2, width2, height2),
                Microsoft.Xna.Framework.Color.White);
        }
        else
        {
            ui.A(remodelStep >= 0 ? Localize("미리보기 불러오는 중…") : Localize("방을 선택해주세요"), preview, 12f, new Microsoft.Xna.Framework.Color(150, 162, 178));
        }
        if (remodelStep >= 0)
        {
            ui.A(Localize(roomCodes[remodelStep]), new Microsoft.Xna.Framework.Vector2(preview.X, preview.Bottom + ui.A(8f)), 14f, Microsoft.Xna.Framework.Color.White);
            // The price is shown with thousands separators (N0).
            ui.A($"{roomPrices[remodelStep]:N0} BN", new Microsoft.Xna.Framework.Vector2(preview.X, preview.Bottom + ui.A(28f)), 13f, new Microsoft.Xna.Framework.Color(255, 214, 90));
        }
        // The two buttons split the width left after the 16-unit side margins and a 10-unit gap
        // between them.
        int half = (width - ui.A(32f) - ui.A(10f)) / 2;
        int buttonY = rectangle.Bottom - rowGap - ui.A(12f);
        // The button call runs before the confirming check, so the button is always drawn, but it
        // cannot close the panel while the dialog is up.
        if (ui.b(new Microsoft.Xna.Framework.Rectangle(margin, buttonY, half, rowGap), Localize("뒤로"), 15f) && !confirming)
        {
            isHousingPanelOpen = false;
        }
        if (ui.b(new Microsoft.Xna.Framework.Rectangle(margin + half + ui.A(10f), buttonY, half, rowGap), hasRoom ? Localize("개조") : Localize("구매"), 15f) && !confirming)
        {
            if (remodelStep < 0)
            {
                ShowNotice(Localize("방 종류를 먼저 선택해주세요."), null);
            }
            else
            {
                // Steps 1 and 2 are only set here, after remodelStep is known to be valid.
                // DrawConfirmDialog relies on this when it indexes roomCodes and roomPrices.
                pendingMoveStep = hasRoom ? 2 : 1;
            }
        }
        ui.c();
        // Drawn last so the dialog lies over the panel.
        DrawConfirmDialog(ej, rectangle, width, height);
    }

    /// <summary>
    /// Does nothing while pendingMoveStep is 0. Otherwise it dims the viewport and centers a small
    /// box inside the panel r. Its text depends on the step: 1 and 2 name the room and price at
    /// remodelStep, and any other value shows the fixed moving-fee text, which uses no index. Both
    /// buttons reset pendingMoveStep to 0. Confirm first sends the step's listener call. If
    /// Listener is null, the dialog still closes and nothing is sent.
    /// </summary>
    private void DrawConfirmDialog(Microsoft.Xna.Framework.Graphics.Viewport ej, Microsoft.Xna.Framework.Rectangle r, int width, int height)
    {
        if (pendingMoveStep == 0)
        {
            return;
        }
        ui.A(ej, 130);
        // Width is 270 units, capped at the panel width minus 16.
        int width2 = System.Math.Min(ui.A(270f), width - ui.A(16f));
        int height2 = ui.A(150f);
        Microsoft.Xna.Framework.Rectangle rectangle = new(r.X + (width - width2) / 2, r.Y + (height - height2) / 2, width2, height2);
        ui.f(rectangle);
        // Step 3 and any other nonzero value fall to the default text.
        string message = pendingMoveStep switch
        {
            1 => LocalizeFormat("{0}을(를)\n{1:N0} BN에 구매할까요?", new object[] { Localize(roomCodes[remodelStep]), roomPrices[remodelStep] }),
            2 => LocalizeFormat("{0}(으)로\n{1:N0} BN에 개조할까요?", new object[] { Localize(roomCodes[remodelStep]), roomPrices[remodelStep] }),
            _ => Localize("이사 비용은 10만 BN이며 기존 호수는\n되돌릴 수 없어요(리치빌은 빈집이 돼요). 이사할까요?"),
        };
        ui.a(message, new Microsoft.Xna.Framework.Rectangle(rectangle.X + ui.A(14f), rectangle.Y + ui.A(16f), width2 - ui.A(28f), height2 - ui.A(70f)), 12f, Microsoft.Xna.Framework.Color.White);
        int num = ui.A(32f);
        int half = (width2 - ui.A(28f) - ui.A(8f)) / 2;
        int num2 = rectangle.Bottom - num - ui.A(12f);
        if (ui.b(new Microsoft.Xna.Framework.Rectangle(rectangle.X + ui.A(14f), num2, half, num), Localize("취소"), 15f))
        {
            pendingMoveStep = 0;
        }
        if (ui.b(new Microsoft.Xna.Framework.Rectangle(rectangle.X + ui.A(14f) + half + ui.A(8f), num2, half, num), Localize("확인"), 15f))
        {
            // Values other than 1 to 3 send nothing but still close the dialog.
            switch (pendingMoveStep)
            {
                case 1:
                    Listener?.E(remodelStep);
                    break;
                case 2:
                    Listener?.e(remodelStep);
                    break;
                case 3:
                    Listener?.O();
                    break;
            }
            pendingMoveStep = 0;
        }
    }

    /// <summary>
    /// Maps list indexes 0 to 8 to fixed code strings. Any other index yields "".
    /// </summary>
    private static string GetRoomCode(int ej) => ej switch
    {
        0 => "00001",
        1 => "00002",
        2 => "00003",
        3 => "02070",
        4 => "02071",
        5 => "02072",
        6 => "02113",
        7 => "02114",
        8 => "02115",
        _ => "",
    };

    /// <summary>
    /// True only while the panel shows a named owner's awards. In that mode the list is read-only
    /// and has no hidden divider.
    /// </summary>
    private bool HasOwnerAwards() => isAwardsPanelOpen && ownerName.Length > 0;

    /// <summary>
    /// Opens the player's own awards view. Clearing ownerName selects the editable mode, and
    /// scroll, drag and hover are reset. Setting hasAwardsLoaded here makes an empty list show the
    /// no-awards text rather than the loading text.
    /// </summary>
    private void OpenAwards()
    {
        isAwardsPanelOpen = true;
        ownerName = "";
        SpeedScale = 0f;
        dragAwardIndex = (hoveredAwardIndex = -1);
        hasAwardsLoaded = true;
        Listener?.m();
    }

    /// <summary>
    /// Clears scroll, drag and hover state before passing ej on to Listener.D.
    /// </summary>
    private void ResetAwardDrag(int ej)
    {
        SpeedScale = 0f;
        dragAwardIndex = (hoveredAwardIndex = -1);
        Listener?.D(ej);
    }

    /// <summary>
    /// Skipped entirely while a row is being dragged, so new data cannot replace the list under
    /// dragAwardIndex. A non-empty "of" switches the panel to owner mode and closes the chat
    /// dialog. ActiveTimers is cleared before the "awards" array is checked, so a payload without
    /// that array leaves the list empty. Each element maps id, code, title, desc, cur, max, ord,
    /// done and hidden onto an AwardEntry, in the array's order.
    /// </summary>
    private void ReadAwardsJson(System.Text.Json.JsonElement ej)
    {
        if (dragAwardIndex >= 0)
        {
            return;
        }
        // A missing or non-string "of" gives "", which means the player's own awards.
        ownerName = ((ej.TryGetProperty("of", out System.Text.Json.JsonElement ej2) && ej2.ValueKind == System.Text.Json.JsonValueKind.String) ? (ej2.GetString() ?? "") : "");
        if (ownerName.Length > 0)
        {
            isAwardsPanelOpen = true;
            dialogOpen = false;
        }
        ActiveTimers.Clear();
        if (!ej.TryGetProperty("awards", out System.Text.Json.JsonElement ej3) || ej3.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return;
        }
        foreach (System.Text.Json.JsonElement current in ej3.EnumerateArray())
        {
            AwardJsonReader reader = default;
            reader.Element = current;
            List<AwardEntry> list = ActiveTimers;
            AwardEntry item = new()
            {
                Header = GetJsonString("id", ref reader),
                Message = GetJsonString("code", ref reader),
                Note = GetJsonString("title", ref reader),
                Status = GetJsonString("desc", ref reader),
                Cursor = GetJsonInt("cur", ref reader),
                Total = GetJsonInt("max", ref reader),
                Selected = GetJsonInt("ord", ref reader),
                IsActive = GetJsonBool("done", ref reader),
                IsDirty = GetJsonBool("hidden", ref reader),
            };
            list.Add(item);
        }
    }

    /// <summary>
    /// Counts entries from the front until the first hidden one. This is correct only while all
    /// hidden entries sit after the visible ones, an order HandleAwardDrag maintains. For [shown,
    /// shown, hidden], the result is 2.
    /// </summary>
    private int CountVisibleAwards()
    {
        int num = 0;
        foreach (AwardEntry current in ActiveTimers)
        {
            if (current.IsDirty)
            {
                break;
            }
            num++;
        }
        return num;
    }

    /// <summary>
    /// Sends each entry's code and hidden flag in the current list order, so the receiver gets both
    /// the new order and the visibility.
    /// </summary>
    private void NotifyAwardOrderChanged()
    {
        List<(string, bool)> list = new(ActiveTimers.Count);
        foreach (AwardEntry current in ActiveTimers)
        {
            list.Add((current.Message, current.IsDirty));
        }
        Listener?.A(list);
    }

    /// <summary>
    /// Draws a centered panel of 360x460 units, capped by the viewport. Its subtitle gives the
    /// total in owner mode, or the visible count plus a drag hint in own mode. Rows are clipped to
    /// the list area, scrolled by SpeedScale, and split by the hidden divider in own mode. While
    /// dragging, the dragged row's slot stays empty and the row is drawn last, following the
    /// pointer. Close resets the owner and drag state.
    /// </summary>
    private void DrawAwardsPanel(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        int num = System.Math.Min(ui.A(360f), ej.Width - ui.A(16f));
        int num2 = System.Math.Min(ui.A(460f), ej.Height - ui.A(24f));
        Microsoft.Xna.Framework.Rectangle r = new((ej.Width - num) / 2, (ej.Height - num2) / 2, num, num2);
        ui.f(r);
        bool flag = ownerName.Length > 0;
        ui.A(flag ? LocalizeFormat("{0} 님의 어워드", new object[] { ownerName }) : Localize("어워드"),
            new Microsoft.Xna.Framework.Rectangle(r.X, r.Y + ui.A(12f), num, ui.A(28f)), 19f, global::b.UiRenderer.TextLight);
        badgeImages?.A();
        int num3 = CountVisibleAwards();
        ui.A(flag ? LocalizeFormat("달성한 어워드 {0}개", new object[] { ActiveTimers.Count }) : LocalizeFormat("프로필에 {0}개 표시 중 — 꾸욱 눌러 끌면 순서가 바뀌어요", new object[] { num3 }),
            new Microsoft.Xna.Framework.Rectangle(r.X, r.Y + ui.A(40f), num, ui.A(18f)), 11.5f, new Microsoft.Xna.Framework.Color(170, 182, 198));
        int num4 = r.X + ui.A(14f);
        int num5 = num - ui.A(28f);
        int num6 = ui.A(40f);
        Microsoft.Xna.Framework.Rectangle rectangle = new(num4, r.Y + ui.A(62f), num5, num2 - ui.A(62f) - num6 - ui.A(22f));
        int num7 = ui.A(58f);
        int num8 = ui.A(26f);
        // Total content height. For 5 entries in own mode: 5 * 58 + 26 = 316 units.
        int num9 = ActiveTimers.Count * num7 + (flag ? 0 : num8);
        if (ActiveTimers.Count == 0)
        {
            // Checked in this order: not connected, then owner mode with no awards, then own list
            // loaded but empty, and otherwise still loading.
            string text = !IsConnected() ? Localize("연결 중…") : (flag ? Localize("아직 달성한 어워드가 없어요") : (hasAwardsLoaded ? Localize("아직 받은 어워드가 없어요. 칭찬을 받거나 집들이를 열어보세요") : Localize("불러오는 중…")));
            ui.a(text, new Microsoft.Xna.Framework.Rectangle(rectangle.X + ui.A(10f), rectangle.Y + ui.A(20f), rectangle.Width - ui.A(20f), ui.A(48f)), 12f, new Microsoft.Xna.Framework.Color(180, 190, 204));
        }
        else
        {
            if (dragAwardIndex < 0)
            {
                // Skipped during a drag, so that SpeedScale changes only through HandleAwardDrag's
                // edge scrolling.
                ui.A(84, rectangle, num9, ref SpeedScale);
            }
            if (!flag)
            {
                HandleAwardDrag(rectangle, num7, num8, num9);
            }
            Microsoft.Xna.Framework.Rectangle scissor = ui.d(rectangle);
            int num10 = rectangle.Y - (int)SpeedScale;
            // Runs one step past the last entry so the divider can still appear after the final
            // row when every entry is visible (num3 == Count).
            for (int i = 0; i <= ActiveTimers.Count; i++)
            {
                if (i == num3 && !flag)
                {
                    DrawHiddenDivider(new Microsoft.Xna.Framework.Rectangle(rectangle.X, num10, rectangle.Width, num8));
                    num10 += num8;
                }
                if (i >= ActiveTimers.Count)
                {
                    break;
                }
                // Leaves the dragged entry's slot empty by advancing y without drawing.
                if (i == dragAwardIndex)
                {
                    num10 += num7;
                }
                else
                {
                    DrawAwardRow(ActiveTimers[i], new Microsoft.Xna.Framework.Rectangle(rectangle.X, num10, rectangle.Width, num7 - ui.A(6f)), rectangle, false);
                    num10 += num7;
                }
            }
            if (dragAwardIndex >= 0)
            {
                // dragPointerY is in content coordinates, so subtracting the scroll turns it back
                // into screen y. Subtracting half a row centers the floating row on the pointer.
                int num11 = (int)(rectangle.Y - SpeedScale + dragPointerY - num7 / 2f);
                DrawAwardRow(ActiveTimers[dragAwardIndex], new Microsoft.Xna.Framework.Rectangle(rectangle.X, num11, rectangle.Width, num7 - ui.A(6f)), rectangle, true);
            }
            ui.E(scissor);
            ui.A(rectangle, num9, SpeedScale, elapsedSeconds);
        }
        int num12 = r.Bottom - num6 - ui.A(12f);
        if (ui.b(new Microsoft.Xna.Framework.Rectangle(num4, num12, num5, num6), Localize("닫기"), 15f))
        {
            isAwardsPanelOpen = false;
            ownerName = "";
            dragAwardIndex = (hoveredAwardIndex = -1);
        }
    }

    /// <summary>
    /// Centers the label and draws a 1-pixel line on each side of it. Each line stops half the
    /// label width plus 8 units from the center, leaving a gap for the text.
    /// </summary>
    private void DrawHiddenDivider(Microsoft.Xna.Framework.Rectangle ej)
    {
        Microsoft.Xna.Framework.Color color = new(120, 132, 150);
        int num = ej.Y + ej.Height / 2;
        string ej2 = Localize("숨긴 어워드 — 남에게 안 보여요");
        int num2 = (int)ui.A(ej2, 10.5f) / 2 + ui.A(8f);
        ui.A(new Microsoft.Xna.Framework.Rectangle(ej.X, num, ej.Width / 2 - num2, 1), color * 0.6f);
        ui.A(new Microsoft.Xna.Framework.Rectangle(ej.X + ej.Width / 2 + num2, num, ej.Width / 2 - num2, 1), color * 0.6f);
        ui.A(ej2, new Microsoft.Xna.Framework.Rectangle(ej.X, ej.Y + ui.A(6f), ej.Width, ej.Height), 10.5f, color);
    }

    private void DrawAwardRow(AwardEntry ej, Microsoft.Xna.Framework.Rectangle @if, Microsoft.Xna.Framework.Rectangle @in, bool @is)
    {
        if (@if.Bottom <= @in.Y || @if.Y >= @in.Bottom)
        {
            return;
        }
        Microsoft.Xna.Framework.Color color = @is ? global::b.UiRenderer.A(52, 74, 104, 245) : (ej.IsDirty ? global::b.UiRenderer.A(18, 20, 26, 170) : (ej.IsActive ? global::b.UiRenderer.A(30, 44, 58, 210) : global::b.UiRenderer.A(20, 22, 28, 190)));
        ui.A(@if, color, ui.A(6f));
        float num = ej.IsDirty ? 0.55f : 1f;
        int num2 = ui.A(30f);
        Microsoft.Xna.Framework.Rectangle rectangle = new(@if.X + ui.A(6f), @if.Y + (@if.Height - num2) / 2, num2, num2);
        Microsoft.Xna.Framework.Graphics.Texture2D texture2D = badgeImages?.A(ej.Header) ?? badgeImages?.A(ej.Message);
        if (texture2D != null)
        {
            spriteBatch.Draw(texture2D, rectangle, Microsoft.Xna.Framework.Color.White);
        }
        else
        {
            ui.A(rectangle, global::b.UiRenderer.B(140), ui.A(6f));
        }
        if (ej.IsActive)
        {
            int num3 = ui.A(13f);
            Microsoft.Xna.Framework.Rectangle rectangle2 = new(rectangle.Right - num3, rectangle.Bottom - num3, num3, num3);
            ui.A(rectangle2, global::b.UiRenderer.C(ej.IsDirty ? 140 : 240), num3 / 2);
            ui.A(rectangle2, new Microsoft.Xna.Framework.Color(12, 22, 30), System.Math.Max(1.6f, num3 * 0.18f));
        }
        int num4 = rectangle.Right + ui.A(8f);
        ui.A(ej.Note, new Microsoft.Xna.Framework.Vector2(num4, @if.Y + ui.A(7f)), 13f, (ej.IsActive ? new Microsoft.Xna.Framework.Color(255, 214, 130) : new Microsoft.Xna.Framework.Color(150, 158, 172)) * num);
        ui.A((ej.Status.Length <= 26) ? ej.Status : (global::b.UiRenderer.A(ej.Status, 26) + "…"), new Microsoft.Xna.Framework.Vector2(num4, @if.Y + ui.A(24f)), 10.5f, new Microsoft.Xna.Framework.Color(160, 170, 186) * num);
        Microsoft.Xna.Framework.Rectangle rectangle3 = new(num4, @if.Y + ui.A(40f), @if.Width - (num4 - @if.X) - ui.A(76f), ui.A(7f));
        ui.A(rectangle3, global::b.UiRenderer.B(200), rectangle3.Height / 2);
        // Fill width is the bar width times cur/max, clamped to 0..1, and 0 when max is not
        // positive. For a 180-pixel bar, 3/4 gives 135, and 7/4 clamps to 180.
        int num5 = (ej.Total > 0) ? ((int)(rectangle3.Width * System.Math.Clamp((float)ej.Cursor / ej.Total, 0f, 1f))) : 0;
        // Fills of 2 pixels or less are not drawn.
        if (num5 > 2)
        {
            ui.A(new Microsoft.Xna.Framework.Rectangle(rectangle3.X, rectangle3.Y, num5, rectangle3.Height),
                (ej.IsActive ? global::b.UiRenderer.C(200) : new Microsoft.Xna.Framework.Color(120, 150, 180, 220)) * num, rectangle3.Height / 2);
        }
        ui.A($"{ej.Cursor}/{ej.Total}", new Microsoft.Xna.Framework.Vector2(rectangle3.Right + ui.A(6f), @if.Y + ui.A(36f)), 10f, new Microsoft.Xna.Framework.Color(190, 200, 214) * num);
        int num6 = @if.Right - ui.A(20f);
        int num7 = @if.Y + @if.Height / 2 - ui.A(4f);
        // Three short bars, 4 units apart, are drawn at the right edge of every row.
        for (int i = 0; i < 3; i++)
        {
            ui.A(new Microsoft.Xna.Framework.Rectangle(num6, num7 + i * ui.A(4f), ui.A(12f), System.Math.Max(1, ui.A(1.5f))),
                new Microsoft.Xna.Framework.Color(150, 162, 180, 200));
        }
    }

    /// <summary>
    /// Works in two phases. With no drag active, holding inside the list on one entry's slot for
    /// 0.5 seconds starts a drag of that entry. During a drag, the list scrolls near its edges and
    /// the entry moves to the slot under the pointer, or crosses into or out of the hidden section.
    /// On release, the listener is told once if anything changed. The parameters are the list area,
    /// the row height, the divider height and the content height, and the first three fill
    /// DragState for FindSlotIndex.
    /// </summary>
    private void HandleAwardDrag(Microsoft.Xna.Framework.Rectangle ej, int @if, int @in, float @is)
    {
        DragState state = default;
        state.End = @in;
        state.Owner = this;
        state.Speed = @if;
        // The frame delta is clamped to 0..0.1 s, so a stalled frame cannot jump the hold timer or
        // the scroll.
        float num = System.Math.Clamp(elapsedSeconds - previousElapsedTime, 0f, 0.1f);
        previousElapsedTime = elapsedSeconds;
        Microsoft.Xna.Framework.Vector2 position = ui.B();
        bool flag = ej.Contains((int)position.X, (int)position.Y);
        state.Start = CountVisibleAwards();
        // Pointer y in content coordinates. With the pointer at 300, the list top at 200 and a
        // scroll of 50, the result is 150.
        float num3 = position.Y - ej.Y + SpeedScale;
        if (dragAwardIndex < 0)
        {
            // The hold only counts while ui.C() is true, the pointer is inside the list and no UI
            // drag is running. Otherwise the hover and timer are reset.
            if ((ui.C()) & flag && !ui.IsDragging)
            {
                int num4 = FindSlotIndex(num3, ref state);
                // Moving onto another slot restarts the 0.5-second hold.
                if (num4 != hoveredAwardIndex)
                {
                    hoveredAwardIndex = num4;
                    dragHoldSeconds = 0f;
                }
                // Only slots that map to a real entry can start a drag. -1 or Count cannot.
                if (num4 >= 0 && num4 < ActiveTimers.Count)
                {
                    dragHoldSeconds += num;
                    if (dragHoldSeconds >= 0.5f)
                    {
                        dragAwardIndex = num4;
                        dragPointerY = position.Y - ej.Y + SpeedScale;
                        isAwardOrderChanged = false;
                        ui.fjy = true;
                    }
                }
            }
            else
            {
                hoveredAwardIndex = -1;
                dragHoldSeconds = 0f;
            }
            return;
        }
        ui.fjy = true;
        dragPointerY = num3;
        int num5 = ui.A(28f);
        // Within 28 units of the top or bottom edge, the list scrolls by 220 units per second
        // times the frame delta, about 3.5 units at 0.016 s.
        if (position.Y < ej.Y + num5)
        {
            SpeedScale -= ui.A(220f) * num;
        }
        else if (position.Y > ej.Bottom - num5)
        {
            SpeedScale += ui.A(220f) * num;
        }
        // Keeps the scroll between 0 and the content height minus the visible height. Content
        // shorter than the area cannot scroll.
        SpeedScale = System.Math.Clamp(SpeedScale, 0f, System.Math.Max(0f, @is - ej.Height));
        int num6 = FindSlotIndex(dragPointerY, ref state);
        // For -1, the pointer is compared with the middle of the divider: visible count * row
        // height + half the divider height. With 4 visible, 58-unit rows and a 26-unit divider,
        // that is 232 + 13 = 245, and a pointer below it marks the entry hidden. The entry moves
        // only when its flag flips.
        if (num6 == -1)
        {
            AwardEntry hb = ActiveTimers[dragAwardIndex];
            bool flag2 = dragPointerY > Multiply(state.Start, state.Speed) + state.End * 0.5f;
            if (hb.IsDirty != flag2)
            {
                hb.IsDirty = flag2;
                MoveAwardBelowVisible(ref dragAwardIndex);
                isAwardOrderChanged = true;
            }
        }
        else
        {
            // Clamped so an out-of-range slot still maps to a valid index.
            num6 = System.Math.Clamp(num6, 0, ActiveTimers.Count - 1);
            if (num6 != dragAwardIndex)
            {
                AwardEntry item = ActiveTimers[dragAwardIndex];
                ActiveTimers.RemoveAt(dragAwardIndex);
                ActiveTimers.Insert(num6, item);
                dragAwardIndex = num6;
                // The moved entry becomes hidden if any entry before it is hidden, which keeps
                // hidden entries after visible ones. Moving A to index 2 in [A, B, H] gives [B, H,
                // A], and A becomes hidden.
                bool dqa = false;
                for (int i = 0; i < num6; i++)
                {
                    if (ActiveTimers[i].IsDirty)
                    {
                        dqa = true;
                        break;
                    }
                }
                item.IsDirty = dqa;
                isAwardOrderChanged = true;
            }
        }
        // Releasing ends the drag. The listener is notified only if the order or a hidden flag
        // changed during this drag.
        if (!(ui.C()))
        {
            dragAwardIndex = -1;
            hoveredAwardIndex = -1;
            dragHoldSeconds = 0f;
            if (isAwardOrderChanged)
            {
                NotifyAwardOrderChanged();
                isAwardOrderChanged = false;
            }
        }
    }

    /// <summary>
    /// The product is computed in int and then widened to float.
    /// </summary>
    private float Multiply(int ej, int @if) => ej * @if;

    /// <summary>
    /// Removes the entry and reinserts it at the first hidden position among the rest, which is the
    /// boundary between the sections. It then updates the caller's index. In [V1, V2, D, H1], D
    /// lands back at index 2 whether it has just become hidden or visible.
    /// </summary>
    private void MoveAwardBelowVisible(ref int ej)
    {
        AwardEntry item = ActiveTimers[ej];
        ActiveTimers.RemoveAt(ej);
        int num = 0;
        while (num < ActiveTimers.Count && !ActiveTimers[num].IsDirty)
        {
            num++;
        }
        ActiveTimers.Insert(num, item);
        ej = num;
    }

    /// <summary>
    /// An id of 0 is ignored. Marking an item as owned adds it to ownedItemIds, passes it to
    /// messageLog.a, clears four fields on a matching ActorView and removes its notice. Unmarking
    /// only removes the id from the set, and the other steps are not undone.
    /// </summary>
    private void SetItemOwned(int ej, bool @if)
    {
        if (ej == 0)
        {
            return;
        }
        if (@if)
        {
            ownedItemIds.Add(ej);
            messageLog.a(ej);
            if (ObjectsById.TryGetValue(ej, out global::b.ActorView o))
            {
                o.fdm = null;
                o.fdo = 0f;
                o.fdq = null;
                o.fdr = 0f;
            }
            RemoveNotice(ej);
        }
        else
        {
            ownedItemIds.Remove(ej);
        }
    }

    /// <summary>
    /// Finds the chat line under a screen point, counting upward from clipEnd. With 10 lines,
    /// clipEnd 500, a line height of 20 and y = 455: floor(45/20) = 2 rows from the bottom, giving
    /// entry 7. Item4 of that entry indexes messageLog.A(). Lines whose fhu is 0 or equals
    /// Listener.a() are rejected. Otherwise the dialog target is filled from the ActorView if there
    /// is one, with fallbacks, and true is returned.
    /// </summary>
    private bool TrySelectChatRow(Microsoft.Xna.Framework.Vector2 ej)
    {
        // A lineHeight of zero or less would make the division below meaningless, so it is
        // rejected here.
        if (chatLines.Count == 0 || lineHeight <= 0f)
        {
            return false;
        }
        // clipTop is inclusive and clipBottom is exclusive.
        if (ej.Y < clipTop || ej.Y >= clipBottom)
        {
            return false;
        }
        int num = chatLines.Count;
        int num2 = (int)System.MathF.Floor((clipEnd - ej.Y) / lineHeight);
        int num3 = (num - 1) - num2;
        // Points above the oldest line give a negative index.
        if (num3 < 0 || num3 >= num)
        {
            return false;
        }
        int lineIndex = chatLines[num3].Item4;
        IReadOnlyList<global::b.ChatHistory.ChatLine> readOnlyList = messageLog.A();
        if (lineIndex < 0 || lineIndex >= readOnlyList.Count)
        {
            return false;
        }
        global::b.ChatHistory.ChatLine rs = readOnlyList[lineIndex];
        if (rs.fhu == 0 || (Listener != null && rs.fhu == Listener.a()))
        {
            return false;
        }
        // The lookup may fail. A null o then gives rs.A as the title and defaults for the rest.
        ObjectsById.TryGetValue(rs.fhu, out global::b.ActorView o);
        dialogTargetId = rs.fhu;
        dialogTargetTitle = o?.fdi ?? rs.A;
        dialogTargetKind = o?.a ?? 0;
        dialogTargetText = o?.fdk ?? "";
        dialogTargetLevel = o?.B ?? 0;
        dialogOpen = true;
        dialogOptions.Clear();
        // Uses the set maintained by SetItemOwned.
        dialogLocked = ownedItemIds.Contains(rs.fhu);
        dialogNote = "";
        dialogInput = "";
        ResetInteractionState();
        Listener?.I(rs.fhu);
        return true;
    }

    /// <summary>
    /// Mirrors a rect horizontally inside the viewport. With a viewport 800 wide, X 20 and width
    /// 300, the new X is 800 - 20 - 300 = 480.
    /// </summary>
    private (float X, float Y, float Width, float Height) MirrorLayout(Microsoft.Xna.Framework.Graphics.Viewport ej, (float X, float Y, float Width, float Height) r)
    {
        if (!isLayoutMirrored)
        {
            return r;
        }
        return (ej.Width - r.X - r.Width, r.Y, r.Width, r.Height);
    }

    /// <summary>
    /// A value from ComputeLayout takes precedence. Otherwise the fallback builds the rect from
    /// GetBaseLayout.
    /// </summary>
    private (float X, float Y, float Width, float Height) GetChatBounds(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        PanelLayout? @if = ComputeLayout(ej);
        if (!@if.HasValue)
        {
            return GetChatBoundsClamped(ej);
        }
        return ToFloatRect(@if.Value.ChatInput());
    }

    /// <summary>
    /// r includes any extra bottom margin for a closing panel, and r2 does not. The custom "chat"
    /// layout is applied to r2. If r was raised and the custom rect would reach below r's bottom,
    /// the rect is shifted up to end there, so a repositioned chat bar still clears the panel.
    /// </summary>
    private (float X, float Y, float Width, float Height) GetChatBoundsClamped(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        (float X, float Y, float Width, float Height) r = MirrorLayout(ej, GetBaseLayout(ej));
        if (!HasCustomLayout(ej, "chat"))
        {
            return r;
        }
        (float X, float Y, float Width, float Height) r2 = MirrorLayout(ej, GetBaseLayout(ej, worksLikeVoiceRect: false));
        bool flag = r.Y < r2.Y - 0.5f;
        (float X, float Y, float Width, float Height) result = ApplyLayout(ej, "chat", r2, true, true);
        if (flag && result.Y + result.Height > r.Y + r.Height)
        {
            result.Y = r.Y + r.Height - result.Height;
        }
        return result;
    }

    private static (float X, float Y, float Width, float Height) ToFloatRect(Microsoft.Xna.Framework.Rectangle r)
    {
        return (r.X, r.Y, r.Width, r.Height);
    }

    /// <summary>
    /// The chat bar rect is anchored at the bottom-left, at the side margin. In portrait it spans
    /// the width minus both side margins and the space for the icon slots. In landscape it is
    /// max(300 * scale, 35% of the width), capped at the width minus the margins. With a width of
    /// 1280, a scale of 1 and a margin of 24: min(1232, max(300, 448)) = 448.
    /// </summary>
    private (float X, float Y, float Width, float Height) GetBaseLayout(Microsoft.Xna.Framework.Graphics.Viewport ej, bool worksLikeVoiceRect = true)
    {
        float num = scaler.a(ej) * uiScale;
        bool flag = ej.Height > ej.Width;
        // On mobile, the bar height is 90% of the icon size.
        float num2 = IsMobilePlatform() ? (GetIconSize(ej) * 0.9f) : GetIconSize(ej);
        float num3 = ClampMinRowHeight(flag, 24f);
        float num4 = ClampMinHeight(flag, 16f);
        // 1 when the photo slot is shown, the same condition GetPhotoSlotBounds uses. num6 adds
        // the voice slot.
        int num5 = (Account != null && !diamondShopHidden) ? 1 : 0;
        int num6 = num5 + 1;
        float num7 = flag ? (num6 * GetIconSize(ej) * 1.34f + num2 * 0.3f) : 0f;
        float num8 = flag
            ? (ej.Width - num3 * 2f - num7)
            : System.Math.Min(ej.Width - num3 * 2f, System.Math.Max(300f * num, ej.Width * 0.35f));
        // Only the voice-style rect grows its bottom margin, to clear ActivePanel's reported
        // height plus 8 scaled units.
        if (isPendingClose && worksLikeVoiceRect)
        {
            float num9 = ActivePanel?.C() ?? 0f;
            if (num9 > 0f)
            {
                num4 = System.Math.Max(num4, num9 + 8f * num);
            }
        }
        return (num3, ej.Height - num2 - num4, num8, num2);
    }

    /// <summary>
    /// Tests against the current viewport, with all four edges inclusive.
    /// </summary>
    private bool IsPointInChatBounds(float ej, float @if)
    {
        (float X, float Y, float Width, float Height) r = GetChatBounds(base.GraphicsDevice.Viewport);
        float num = r.X;
        float num2 = r.Y;
        float width = r.Width;
        float height = r.Height;
        return ej >= num && ej <= num + width && @if >= num2 && @if <= num2 + height;
    }

    private float GetRowHeight(Microsoft.Xna.Framework.Graphics.Viewport ej) => 34f * scaler.a(ej) * uiScale;

    /// <summary>
    /// The base row height scaled by the "chat" factor from GetScale.
    /// </summary>
    private float GetScaledChatRowHeight(Microsoft.Xna.Framework.Graphics.Viewport ej) => GetRowHeight(ej) * GetScale(ej, "chat");

    /// <summary>
    /// 34 units times the UI scale times a platform factor: 1.42 on mobile when the aspect ratio
    /// exceeds 1.8, otherwise 1.38, and 1.15 on desktop. At scale 1 on desktop this gives 39.1.
    /// </summary>
    private float GetIconSize(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        float num = scaler.a(ej) * uiScale;
        return 34f * num * (IsMobilePlatform() ? ((GetAspectRatio(ej) > 1.8f) ? 1.42f : 1.38f) : 1.15f);
    }

    private (float X, float Y, float Width, float Height) GetVoiceButtonBounds(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        PanelLayout? @if = ComputeLayout(ej);
        if (!@if.HasValue)
        {
            return ApplyLayout(ej, "voice", MirrorLayout(ej, GetVoiceSlotBounds(ej)), true, true);
        }
        return ToFloatRect(@if.Value.Voice());
    }

    /// <summary>
    /// Returns a zero rect when Settings is null or voice is disabled, so the hit test fails on its
    /// zero width. Otherwise the slot sits right of the chat bar after a gap of 0.34 icon sizes,
    /// past the photo slot when that is shown, and centered on the bar. With bar X 24, width 448
    /// and icon 39.1, the photo slot is at 485.3 and the voice slot at 537.7.
    /// </summary>
    private (float X, float Y, float Width, float Height) GetVoiceSlotBounds(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        if (Settings == null || isVoiceDisabled)
        {
            return (0f, 0f, 0f, 0f);
        }
        float num = GetIconSize(ej);
        float num2 = num * 0.34f;
        (float X, float Y, float Width, float Height) r = GetBaseLayout(ej, worksLikeVoiceRect: true);
        float num3 = r.X;
        float num4 = r.Y;
        float num5 = r.Width;
        float num6 = r.Height;
        float num7 = num3 + num5 + num2;
        if (Account != null && !diamondShopHidden)
        {
            num7 += num + num2;
        }
        return (num7, num4 + (num6 - num) / 2f, num, num);
    }

    /// <summary>
    /// Hit-tests a circle inscribed in the square bounds, so the corners do not count. For a
    /// 40-wide button at (100, 100), the point (103, 103) gives 17² + 17² = 578 &gt; 400, which is
    /// a miss.
    /// </summary>
    private bool IsPointInVoiceButton(float ej, float @if)
    {
        (float X, float Y, float Width, float Height) r = GetVoiceButtonBounds(base.GraphicsDevice.Viewport);
        float num = r.X;
        float num2 = r.Y;
        float width = r.Width;
        float height = r.Height;
        if (width <= 0f)
        {
            return false;
        }
        float num3 = num + width / 2f;
        float num4 = num2 + height / 2f;
        float num5 = width / 2f;
        return (ej - num3) * (ej - num3) + (@if - num4) * (@if - num4) <= num5 * num5;
    }

    private (float X, float Y, float Width, float Height) GetPhotoButtonBounds(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        PanelLayout? @if = ComputeLayout(ej);
        if (!@if.HasValue)
        {
            return ApplyLayout(ej, "photo", MirrorLayout(ej, GetPhotoSlotBounds(ej)), true, true);
        }
        return ToFloatRect(@if.Value.Photo());
    }

    /// <summary>
    /// Returns a zero rect without an Account or when the shop is hidden. Otherwise the slot sits
    /// one gap right of the chat bar, vertically centered on it.
    /// </summary>
    private (float X, float Y, float Width, float Height) GetPhotoSlotBounds(Microsoft.Xna.Framework.Graphics.Viewport ej)
    {
        if (Account == null || diamondShopHidden)
        {
            return (0f, 0f, 0f, 0f);
        }
        float num = GetIconSize(ej);
        float num2 = num * 0.34f;
        (float X, float Y, float Width, float Height) r = GetBaseLayout(ej, worksLikeVoiceRect: true);
        float num3 = r.X;
        float num4 = r.Y;
        float num5 = r.Width;
        float num6 = r.Height;
        return (num3 + num5 + num2, num4 + (num6 - num) / 2f, num, num);
    }

    /// <summary>
    /// Uses the same inscribed-circle test as the voice button.
    /// </summary>
    private bool IsPointInPhotoButton(float ej, float @if)
    {
        (float X, float Y, float Width, float Height) r = GetPhotoButtonBounds(base.GraphicsDevice.Viewport);
        float num = r.X;
        float num2 = r.Y;
        float width = r.Width;
        float height = r.Height;
        if (width <= 0f)
        {
            return false;
        }
        float num3 = num + width / 2f;
        float num4 = num2 + height / 2f;
        float num5 = width / 2f;
        return (ej - num3) * (ej - num3) + (@if - num4) * (@if - num4) <= num5 * num5;
    }

    /// <summary>
    /// Does nothing without Settings. OnAudioData is bound to Settings.A only once. The flag read
    /// back after Settings.A(!Settings.A()) chooses the branch: true calls ClickHandler.A, and
    /// false clears ServerName and leaves that server. The status line then reports, in order: off,
    /// listen-only because the mic is disabled in settings, talking when Settings.B() is true, or
    /// listen-only because the mic could not be opened.
    /// </summary>
    private void UpdateVoiceChat()
    {
        if (Settings == null)
        {
            return;
        }
        if (!isVoiceCallbackBound)
        {
            Settings.A = OnAudioData;
            isVoiceCallbackBound = true;
        }
        Settings.a(!isAudioDisabled);
        Settings.A(!Settings.A());
        bool flag = Settings.A();
        string value;
        if (flag)
        {
            ClickHandler?.A();
        }
        else
        {
            // The name is kept before clearing so LeaveVoiceServer still receives it.
            string previousServer = ServerName;
            ServerName = "";
            LeaveVoiceServer(previousServer);
        }
        value = (!flag) ? Localize("보이스톡 꺼짐") : (isAudioDisabled ? Localize("보이스톡 켜짐 — 듣기 전용(설정에서 마이크 송출 꺼둠)")
            : ((Settings.B()) ? Localize("보이스톡 켜짐 — 근처 사람과 대화") : Localize("보이스톡 켜짐 — 듣기만 됩니다(마이크를 열지 못했어요. 다른 앱이 쓰는 중이거나 Windows 마이크 권한 확인)")));
        messageLog.A("", value, errorToastColor, 0);
    }
}
