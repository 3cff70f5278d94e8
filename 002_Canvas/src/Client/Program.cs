/*
 * Draws and drives several in-game panels: an on-screen numeric keypad, an exchange-amount entry,
 * a skill list built from profile JSON, an account deletion dialog, a generic popup with an
 * optional action, and an apartment panel with room-number entry. The panels are immediate-mode:
 * each Draw method runs every frame, and a button call that returns true is handled as that
 * frame's click. The keypad writes into amountInput, which both the exchange flow and the
 * room-number editor use as their edit buffer. cameraFrozen marks that one of these keypad edits
 * is active, and ConfirmExchange sends the keypad's confirm key to whichever edit is in progress.
 * Handlers clear clickPending so that later code in the same frame does not handle the same tap
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using b;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Win32 function that returns the id of the thread that created a window and writes the owning
    /// process id to processId.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// Lays out a 3x4 key grid inside bounds: rows 7-8-9, 4-5-6 and 1-2-3, then backspace, zero and
    /// confirm. compact picks smaller font sizes.
    /// </summary>
    private void DrawNumpad(Rectangle bounds, bool compact)
    {
        ui.DrawWindow(bounds);
        int gap = ui.Scale(6f);
        int pad = ui.Scale(10f);
        // Key height is the bounds height minus top and bottom padding and the three gaps between
        // four rows, divided by four. For example, height 300 with pad 10 and gap 6 gives
        // (300-20-18)/4 = 65. Integer division leaves any leftover pixels unused at the bottom.
        int keyH = (bounds.Height - pad * 2 - gap * 3) / 4;
        // Same calculation across the width: two gaps separate the three columns.
        int keyW = (bounds.Width - pad * 2 - gap * 2) / 3;
        int left = bounds.X + pad;
        int top = bounds.Y + pad;
        float fontSize = compact ? 18f : 20f;
        string[] rows = { "789", "456", "123" };

        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                // Each key is offset from the top-left corner by its column and row times the key
                // size plus one gap.
                Rectangle key = new Rectangle(left + col * (keyW + gap), top + row * (keyH + gap), keyW, keyH);
                string digit = rows[row][col].ToString();
                if (ui.Button(key, digit, fontSize))
                {
                    // Appended digits go through ApplyInputText, so the whole string is filtered
                    // again (digits only, at most 12) and may be committed right away.
                    ApplyInputText(amountInput + digit);
                }
            }
        }

        // The bottom row starts one row step below the third digit row.
        int bottomY = top + 3 * (keyH + gap);
        // Backspace does nothing when the buffer is already empty, so Substring is never given a
        // negative length.
        if (ui.Button(new Rectangle(left, bottomY, keyW, keyH), "←", fontSize) && amountInput.Length > 0)
        {
            string current = amountInput;
            ApplyInputText(current.Substring(0, current.Length - 1));
        }

        if (ui.Button(new Rectangle(left + (keyW + gap), bottomY, keyW, keyH), "0", fontSize))
        {
            ApplyInputText(amountInput + "0");
        }

        // The confirm key does not finish the exchange directly. ConfirmExchange decides which
        // pending numeric edit it completes.
        if (ui.AccentButton(new Rectangle(left + (keyW + gap) * 2, bottomY, keyW, keyH), Localize("완료"), compact ? 15f : 16f))
        {
            ConfirmExchange();
        }
    }

    /// <summary>
    /// Clearing clickPending stops later code in this frame from also treating the key tap as a tap
    /// on some other element.
    /// </summary>
    private void ApplyInputText(string text)
    {
        SetFilteredInput(text);
        clickPending = false;
    }

    /// <summary>
    /// Starts amount entry. It freezes the camera, fills the buffer with the last committed amount
    /// (empty when nothing above zero is committed), and opens numeric input on the active panel.
    /// </summary>
    private void BeginExchange()
    {
        if (isPendingClose)
        {
            ClearInput();
        }

        cameraFrozen = true;
        amountInput = committedAmount > 0L ? committedAmount.ToString() : "";
        AppendToChatLog(PanelKind.Numeric);
        ActivePanel?.OpenNumericInput(amountInput);
    }

    /// <summary>
    /// Keeps only digit characters and stops accepting them after 12. For example, "1a2-3" becomes
    /// "123". Twelve digits is at most 999,999,999,999, which is well inside the long range, so
    /// parsing a keypad string cannot overflow.
    /// </summary>
    private static string FilterDigits(string text)
    {
        StringBuilder digits = new StringBuilder();
        foreach (char c in text)
        {
            if (char.IsDigit(c) && digits.Length < 12)
            {
                digits.Append(c);
            }
        }
        return digits.ToString();
    }

    /// <summary>
    /// Stores the filtered text and tries to commit it at once, so a valid amount is sent while it
    /// is typed, not only on confirm.
    /// </summary>
    private void SetFilteredInput(string text)
    {
        amountInput = FilterDigits(text);
        CommitAmountIfValid();
    }

    /// <summary>
    /// An empty buffer counts as a valid zero, so clearing the field commits 0 instead of being
    /// rejected.
    /// </summary>
    private bool TryParseAmount(out long amount)
    {
        if (amountInput.Length == 0)
        {
            amount = 0L;
            return true;
        }
        return long.TryParse(amountInput, out amount);
    }

    /// <summary>
    /// Commits only while cameraFrozen is set and an exchange session exists. The parse result must
    /// succeed and lie between 0 and balance. Out-of-range text stays in amountInput but is not
    /// committed.
    /// </summary>
    private void CommitAmountIfValid()
    {
        if (!cameraFrozen || exchangeSession == null) return;

        if (!TryParseAmount(out long amount)) return;

        if (amount < 0L || amount > balance) return;

        committedAmount = amount;
        // Sends only when the amount differs from the last one sent. For example, typing 5,
        // backspacing to empty and typing 5 again sends 5, then 0, then 5. Retyping the same value
        // sends nothing.
        if (lastCommittedAmount == committedAmount) return;

        SendAmountUpdate();
    }

    /// <summary>
    /// Sends balanceHistory joined with commas together with the amount. It then records the amount
    /// as the baseline for the duplicate check.
    /// </summary>
    private void SendAmountUpdate()
    {
        netClient?.SendExchangeOffer(string.Join(",", balanceHistory), committedAmount);
        lastCommittedAmount = committedAmount;
    }

    /// <summary>
    /// Confirm-key handler. It checks, in order, a pending price entry, room-number editing, a
    /// non-zero active field, and finally the exchange amount. The first state that matches handles
    /// the key and returns, so the exchange amount is finalized only when no other edit owns the
    /// keypad.
    /// </summary>
    private void ConfirmExchange()
    {
        if (!cameraFrozen) return;

        if (pendingItemId != 0L)
        {
            ConfirmPriceEntry();
            return;
        }

        if (isRoomNumberEditing)
        {
            EndRoomNumberEdit();
            return;
        }

        if (activeFieldIndex != 0)
        {
            CommitActiveField();
            return;
        }

        cameraFrozen = false;
        // The TryParse result is ignored. On failure amount stays 0, so an empty buffer confirms
        // as zero.
        long.TryParse(amountInput, out long amount);
        // An amount over balance puts the buffer back to the last committed amount and shows a
        // notice. committedAmount is left unchanged.
        if (amount < 0L || amount > balance)
        {
            amountInput = committedAmount > 0L ? committedAmount.ToString() : "";
            ShowNotice(Localize("보유 BN을 초과한 금액은 교환에 반영되지 않습니다"), null);
        }
        else
        {
            committedAmount = amount;
            if (lastCommittedAmount != committedAmount)
            {
                SendAmountUpdate();
            }
        }

        // The input is closed on both branches, whether the amount was accepted or reverted.
        ActivePanel?.CloseInput();
    }

    /// <summary>
    /// Draws a count badge in the bottom-right corner of bounds. Counts of 0 or 1 draw nothing, and
    /// counts above 9999 show as "9999+".
    /// </summary>
    private void DrawCountBadge(Rectangle bounds, int count, bool small = false)
    {
        if (count <= 1) return;

        string text = count > 9999 ? "9999+" : count.ToString();
        // Narrow slots use a one-point-smaller font.
        float fontSize = bounds.Width < ui.Scale(42f) ? 10f : 11f;
        // Badge height is 16 or 18 scaled pixels, but no taller than the slot height minus 4 and
        // never below 1.
        int badgeH = Math.Max(1, Math.Min(bounds.Height - ui.Scale(4f), ui.Scale(small ? 16 : 18)));
        // Width is the text width plus 8 pixels of padding, and at least the badge height, so a
        // single digit gets a round badge. It is capped at the slot width minus 4 and is at least
        // 1.
        int badgeW = Math.Min(Math.Max(1, bounds.Width - ui.Scale(4f)), Math.Max(badgeH, (int)MathF.Ceiling(ui.MeasureText(text, fontSize)) + ui.Scale(8f)));
        Rectangle badge = new Rectangle(bounds.Right - badgeW - ui.Scale(2f), bounds.Bottom - badgeH - ui.Scale(2f), badgeW, badgeH);
        // A radius of half the height gives a pill shape.
        int radius = Math.Max(1, badgeH / 2);

        // Draws three layers: a dark shadow offset by 1 pixel, a faint light rim, then a dark fill
        // inset by 1 pixel on each side.
        ui.FillRoundRect(new Rectangle(badge.X + ui.Scale(1f), badge.Y + ui.Scale(1f), badge.Width, badge.Height), UiRenderer.Rgba(0, 0, 0, 118), radius);
        ui.FillRoundRect(badge, UiRenderer.Rgba(255, 255, 255, 44), radius);
        ui.FillRoundRect(new Rectangle(badge.X + ui.Scale(1f), badge.Y + ui.Scale(1f), badge.Width - ui.Scale(2f), badge.Height - ui.Scale(2f)), UiRenderer.Rgba(4, 13, 24, 214), Math.Max(1, radius - ui.Scale(1f)));
        ui.DrawTextCentered(text, badge, fontSize, Color.White);
    }

    /// <summary>
    /// Calls Localize on each citizen title and discards the results. The calls matter only for
    /// whatever side effect Localize has.
    /// </summary>
    private static void PreloadTitleLabels()
    {
        Localize("불량시민");
        Localize("새내기시민");
        Localize("일반시민");
        Localize("열정시민");
        Localize("모범시민");
        Localize("우수시민");
        Localize("으뜸시민");
        Localize("운사선인");
        Localize("우사선인");
        Localize("풍백선인");
        Localize("누리신");
    }

    /// <summary>
    /// Levels from 1 to citizenRanks.Length-1 map to a localized rank name, so index 0 is never
    /// used. Any other level falls back to text such as "Lv.0".
    /// </summary>
    private static string GetLevelTitle(int level)
    {
        if (level < 1 || level >= citizenRanks.Length)
        {
            return $"Lv.{level}";
        }
        return Localize(citizenRanks[level]);
    }

    /// <summary>
    /// Rebuilds ActionQueue from the profile JSON, using DialogState fields to hold skill data.
    /// Title holds the id, Body the name, Footer the description and Hint the image key. Columns
    /// holds the required level, Rows the required exp level, Page the stamina cost and PageCount
    /// the target type. HasMore holds canUse and IsLoading holds ready.
    /// </summary>
    private void ParseUserProfile(JsonElement root)
    {
        ActionQueue.Clear();
        // Missing top-level fields fall back to stamina 0, level 1 and exp level 1.
        userStamina = root.TryGetProperty("userStamina", out JsonElement stamina) ? stamina.GetInt32() : 0;
        CurrentChapter = root.TryGetProperty("userLevel", out JsonElement level) ? level.GetInt32() : 1;
        userExpLevel = root.TryGetProperty("userExpLevel", out JsonElement expLevel) ? expLevel.GetInt32() : 1;

        // GetProperty on a skill that lacks a required field throws. In that case isProfileLoaded
        // stays false, and ActionQueue keeps the entries added before the failure.
        if (root.TryGetProperty("skills", out JsonElement skills) && skills.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in skills.EnumerateArray())
            {
                ActionQueue.Add(new DialogState
                {
                    Title = item.GetProperty("id").GetString() ?? "",
                    Body = item.GetProperty("name").GetString() ?? "",
                    Footer = item.TryGetProperty("description", out JsonElement description) ? description.GetString() ?? "" : "",
                    Hint = item.TryGetProperty("img", out JsonElement image) ? image.GetString() ?? "" : "",
                    Columns = item.GetProperty("level").GetInt32(),
                    Rows = item.GetProperty("expLevel").GetInt32(),
                    Page = item.GetProperty("stamina").GetInt32(),
                    PageCount = item.GetProperty("targetType").GetInt32(),
                    HasMore = item.GetProperty("canUse").GetBoolean(),
                    IsLoading = item.TryGetProperty("ready", out JsonElement ready) && ready.GetBoolean()
                });
            }

            // A second pass attaches options by looking up the entry with the same id. Find
            // returns the first match, so with duplicate ids every option list goes to the first
            // entry.
            foreach (JsonElement item in skills.EnumerateArray())
            {
                if (item.TryGetProperty("options", out JsonElement options) && options.ValueKind == JsonValueKind.Array)
                {
                    DialogState skill = ActionQueue.Find(s => s.Title == (item.GetProperty("id").GetString() ?? ""));
                    if (skill != null)
                    {
                        foreach (JsonElement option in options.EnumerateArray())
                        {
                            // Null or empty option strings are skipped.
                            string value = option.GetString();
                            if (!string.IsNullOrEmpty(value))
                            {
                                skill.Lines.Add(value);
                            }
                        }
                    }
                }
            }
        }

        isProfileLoaded = true;
    }

    /// <summary>
    /// Draws the centered skill panel: a title with stamina, the skill list and, when PendingChoice
    /// is set, a detail area above the buttons. Target types handled here are 1 (nickname), 3
    /// (color), 4 (weather with intensity) and any other (free text). Type 0 never reaches this
    /// area because UseSkill sends it at once.
    /// </summary>
    private void DrawSkillPanel(Viewport viewport)
    {
        // The content loader is advanced every frame the panel draws, so skill icons can appear as
        // they finish loading.
        contentLoader?.Update();
        int width = Math.Min(ui.Scale(360f), viewport.Width - ui.Scale(16f));
        int height = Math.Min(ui.Scale(470f), viewport.Height - ui.Scale(24f));
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawWindow(panel);
        ui.DrawTextCentered(isProfileLoaded ? LocalizeFormat("능력   체력 {0:#,##0}", new object[] { userStamina }) : Localize("능력"), new Rectangle(panel.X, panel.Y + ui.Scale(12f), width, ui.Scale(28f)), 19f, UiRenderer.TitleColor);

        int left = panel.X + ui.Scale(14f);
        int innerWidth = width - ui.Scale(28f);
        int top = panel.Y + ui.Scale(50f);
        bool hasSelection = PendingChoice != null;
        // The weather type needs a second row for intensity, so its detail area is 124 scaled
        // pixels instead of 88.
        int detailHeight = hasSelection ? (PendingChoice.PageCount == 4 ? ui.Scale(124f) : ui.Scale(88f)) : 0;
        int listBottom = panel.Bottom - ui.Scale(60f) - detailHeight;
        // The list keeps at least 60 scaled pixels of height even when the detail area takes most
        // of the panel.
        Rectangle listRect = new Rectangle(left, top, innerWidth, Math.Max(ui.Scale(60f), listBottom - top));

        if (!isProfileLoaded)
        {
            ui.DrawTextCentered(Localize("불러오는 중..."), new Rectangle(panel.X, top + ui.Scale(40f), width, ui.Scale(24f)), 14f, new Color(185, 198, 214));
        }
        else
        {
            // The label, icon and color lists are rebuilt each frame from ActionQueue. This keeps
            // them index-aligned with it, which the clicked-index lookup below relies on.
            skillLabels.Clear();
            skillIcons.Clear();
            skillColors.Clear();
            foreach (DialogState skill in ActionQueue)
            {
                // The suffix is added to skills that are not marked ready.
                string suffix = skill.IsLoading ? "" : Localize("  (준비중)");
                skillLabels.Add(LocalizeFormat("{0} · {1}{2}단계 · 체력{3}{4}", new object[] { skill.Body, GetLevelTitle(skill.Columns), skill.Rows, skill.Page, suffix }));
                skillIcons.Add(contentLoader?.GetTexture(skill.Hint));
                // Usable skills are white and unusable ones grey, but both can still be clicked.
                // UseSkill explains why a grey one is refused.
                skillColors.Add(skill.HasMore ? Color.White : new Color(96, 104, 120));
            }

            int clicked = ui.DrawIconList(51, listRect, skillLabels, skillIcons, skillColors, ref listScrollOffset2, ui.Scale(44f), 14f);
            // The bounds check guards against the list reporting an index past ActionQueue.
            if (clicked >= 0 && clicked < ActionQueue.Count)
            {
                UseSkill(ActionQueue[clicked]);
            }
        }

        if (hasSelection)
        {
            DialogState skill = PendingChoice;
            bool isColor = skill.PageCount == 3;
            bool isWeather = skill.PageCount == 4;
            string label = skill.PageCount == 1
                ? LocalizeFormat("[{0}] 대상 닉네임", new object[] { skill.Body })
                : isColor
                    ? LocalizeFormat("[{0}] 색상 선택", new object[] { skill.Body })
                    : isWeather
                        ? LocalizeFormat("[{0}] 날씨", new object[] { skill.Body })
                        : LocalizeFormat("[{0}] 내용", new object[] { skill.Body });
            int labelY = listRect.Bottom + ui.Scale(8f);
            ui.DrawText(label, new Vector2(left, labelY), 13f, new Color(185, 198, 214));
            Rectangle field = new Rectangle(left, labelY + ui.Scale(20f), innerWidth, ui.Scale(30f));
            ui.FillRoundRect(field, UiRenderer.FieldBackground(170), ui.Scale(6f));

            if (isWeather)
            {
                int arrowWidth = ui.Scale(34f);
                // The index is clamped, so a stale selectedOptionIndex is never out of range. With
                // no options the text is empty and a placeholder is shown.
                string option = skill.Lines.Count > 0 ? skill.Lines[Math.Clamp(selectedOptionIndex, 0, skill.Lines.Count - 1)] : "";
                ui.DrawTextCentered(option.Length > 0 ? Localize(option) : Localize("고를 수 있는 날씨가 없어요"), new Rectangle(field.X + arrowWidth, field.Y + ui.Scale(6f), field.Width - arrowWidth * 2, ui.Scale(20f)), 14f, Color.White);
                // Arrow buttons appear only when there is more than one option to cycle.
                if (skill.Lines.Count > 1)
                {
                    if (ui.Button(new Rectangle(field.X, field.Y, arrowWidth, field.Height), "◀", 15f))
                    {
                        CycleOption(-1);
                    }
                    if (ui.Button(new Rectangle(field.Right - arrowWidth, field.Y, arrowWidth, field.Height), "▶", 15f))
                    {
                        CycleOption(1);
                    }
                }

                Rectangle intensityField = new Rectangle(left, field.Bottom + ui.Scale(6f), innerWidth, ui.Scale(30f));
                ui.FillRoundRect(intensityField, UiRenderer.FieldBackground(170), ui.Scale(6f));
                ui.DrawTextCentered(LocalizeFormat("강도 {0}", new object[] { intensityLevel }), new Rectangle(intensityField.X + arrowWidth, intensityField.Y + ui.Scale(6f), intensityField.Width - arrowWidth * 2, ui.Scale(20f)), 14f, new Color(255, 214, 90));
                if (ui.Button(new Rectangle(intensityField.X, intensityField.Y, arrowWidth, intensityField.Height), "◀", 15f))
                {
                    // Intensity moves in steps of 10 and stays between 10 and 100. UseSkill starts
                    // it at 30.
                    intensityLevel = Math.Max(10, intensityLevel - 10);
                }
                if (ui.Button(new Rectangle(intensityField.Right - arrowWidth, intensityField.Y, arrowWidth, intensityField.Height), "▶", 15f))
                {
                    intensityLevel = Math.Min(100, intensityLevel + 10);
                }
            }
            else if (isColor)
            {
                // detailField holds the color as hex text. Text that does not parse shows the
                // 0xFF4040 default.
                uint color = ParseHexColor(detailField.Text, 0xFF4040u);
                // Splits the 24-bit value into bytes. For example, 0xFF4040 gives red 255, green
                // 64 and blue 64.
                byte red = (byte)(color >> 16);
                byte green = (byte)(color >> 8);
                byte blue = (byte)color;
                Rectangle swatch = new Rectangle(field.X + ui.Scale(6f), field.Y + ui.Scale(5f), ui.Scale(20f), ui.Scale(20f));
                ui.FillRoundRect(swatch, new Color(red, green, blue), ui.Scale(4f));
                ui.DrawText(LocalizeFormat("#{0:X6}  (탭하여 색 선택)", new object[] { color }), new Vector2(swatch.Right + ui.Scale(8f), field.Y + ui.Scale(7f)), 14f, Color.White);
                // A tap on the field opens the color picker with the current color and uses up the
                // click.
                if (UiRenderer.Hit(field, pointerPosition) && clickPending)
                {
                    clickPending = false;
                    OpenColorPicker(LocalizeFormat("{0} 색상", new object[] { skill.Body }), color, ShowColorCode, null, null, false, null);
                }
            }
            else
            {
                float textX = field.X + ui.Scale(8f);
                float textY = field.Y + ui.Scale(7f);
                DrawEditableText(detailField, hudHidden, textX, textY, 14f, Localize("입력하세요"), new Color(120, 130, 145), field);
                // A tap on the text field opens text input and puts the caret at the tapped x
                // position.
                if (UiRenderer.Hit(field, pointerPosition) && clickPending)
                {
                    clickPending = false;
                    AppendToChatLog(PanelKind.Opened);
                    SetCaretAtPoint(detailField, textX, pointerPosition.X, 14f);
                }
            }
        }

        int buttonHeight = ui.Scale(40f);
        int buttonWidth = (innerWidth - ui.Scale(10f)) / 2;
        int buttonY = panel.Bottom - buttonHeight - ui.Scale(12f);
        // With a selection the button row shows cancel and use. Without one it shows a single
        // full-width close button.
        if (hasSelection)
        {
            if (ui.Button(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
            {
                CancelSkillSelection();
            }
            if (ui.Button(new Rectangle(left + buttonWidth + ui.Scale(10f), buttonY, buttonWidth, buttonHeight), Localize("사용"), 15f))
            {
                ConfirmSkillUse();
                return;
            }
        }
        else if (ui.Button(new Rectangle(left, buttonY, innerWidth, buttonHeight), Localize("닫기"), 15f))
        {
            // Closing clears any selection and returns the screen to Idle.
            CancelSkillSelection();
            screen = ScreenState.Idle;
        }
    }

    /// <summary>
    /// Strips leading '#' characters, parses hex and keeps the low 24 bits. For example,
    /// "#80FF4040" gives 0x80FF4040 &amp; 0xFFFFFF = 0xFF4040. Null, empty text or more than eight
    /// hex digits fail to parse and return fallback.
    /// </summary>
    private static uint ParseHexColor(string text, uint fallback)
    {
        text = (text ?? "").TrimStart('#');
        if (!uint.TryParse(text, NumberStyles.HexNumber, null, out uint value))
        {
            return fallback;
        }
        return value & 0xFFFFFFu;
    }

    /// <summary>
    /// For an unusable skill it picks one reason. A level below the requirement reports the needed
    /// title. The same level with a lower exp level reports the needed stage: for example, level 3
    /// against a requirement of 3, with exp level 1 against 2. Otherwise it reports the stamina
    /// cost.
    /// </summary>
    private void UseSkill(DialogState skill)
    {
        if (!skill.HasMore)
        {
            string reason = CurrentChapter < skill.Columns
                ? LocalizeFormat("{0} 이상 필요", new object[] { GetLevelTitle(skill.Columns) })
                : CurrentChapter == skill.Columns && userExpLevel < skill.Rows
                    ? LocalizeFormat("{0}단계 이상 필요", new object[] { skill.Rows })
                    : LocalizeFormat("체력 {0} 필요", new object[] { skill.Page });
            ShowNotice(skill.Body + " " + reason, null);
            return;
        }

        // Target type 0 takes no argument and is sent at once with an empty string.
        if (skill.PageCount == 0)
        {
            SendSkillUse(skill, "");
            return;
        }

        // A weather skill with no options is refused before any selection is opened.
        if (skill.PageCount == 4 && skill.Lines.Count == 0)
        {
            ShowNotice(Localize("아직 부를 수 있는 날씨가 없어요."), null);
            return;
        }

        // Every other type becomes the pending choice. The detail inputs are reset first, and the
        // color type starts at FF4040.
        PendingChoice = skill;
        detailField.SetText(skill.PageCount == 3 ? "FF4040" : "", true);
        selectedOptionIndex = 0;
        intensityLevel = 30;
        // Color and weather use on-panel controls, so they return without opening text input. All
        // other types go through ExitExchangeMode, which opens it.
        if (skill.PageCount == 3 || skill.PageCount == 4)
        {
            hudHidden = false;
            return;
        }

        ExitExchangeMode();
    }

    /// <summary>
    /// Sends the skill id and argument. PendingChoice is not changed here.
    /// </summary>
    private void SendSkillUse(DialogState skill, string argument)
    {
        netClient?.UseSkill(skill.Title, argument);
        isUsingSkill = false;
    }

    /// <summary>
    /// Ends any keypad edit, sets hudHidden and opens text input. hudHidden is the flag
    /// CancelSkillSelection checks before closing that input again.
    /// </summary>
    private void ExitExchangeMode()
    {
        if (isPendingClose)
        {
            ClearInput();
        }

        cameraFrozen = isDialogOpen2 = hasUnread = false;
        hudHidden = true;
        ActivePanel?.OpenTextInput();
        AppendToChatLog(PanelKind.Opened);
    }

    /// <summary>
    /// Wraps in both directions. The double modulo keeps the result non-negative: index 0 with step
    /// -1 and 3 options gives ((-1)%3+3)%3 = 2.
    /// </summary>
    private void CycleOption(int step)
    {
        int count = PendingChoice?.Lines.Count ?? 0;
        if (count <= 0) return;

        selectedOptionIndex = ((selectedOptionIndex + step) % count + count) % count;
    }

    /// <summary>
    /// Weather sends "option|intensity", for example the chosen option followed by "|30", and keeps
    /// the selection open. Every other type needs non-empty trimmed text, sends it and then clears
    /// the selection.
    /// </summary>
    private void ConfirmSkillUse()
    {
        if (PendingChoice == null) return;

        if (PendingChoice.PageCount == 4)
        {
            List<string> options = PendingChoice.Lines;
            if (options.Count == 0)
            {
                messageLog.Add("", Localize("고를 수 있는 값이 없습니다"), errorToastColor, 0);
                return;
            }

            SendSkillUse(PendingChoice, options[Math.Clamp(selectedOptionIndex, 0, options.Count - 1)] + "|" + intensityLevel.ToString());
            return;
        }

        // The color type also takes this path and sends its hex text.
        string text = detailField.Text.Trim();
        if (text.Length == 0)
        {
            messageLog.Add("", Localize("입력이 필요합니다"), errorToastColor, 0);
            return;
        }

        SendSkillUse(PendingChoice, text);
        CancelSkillSelection();
    }

    /// <summary>
    /// The text input is closed only if hudHidden was set, which happens when ExitExchangeMode
    /// opened it.
    /// </summary>
    private void CancelSkillSelection()
    {
        PendingChoice = null;
        detailField.Clear();
        if (hudHidden)
        {
            hudHidden = false;
            ActivePanel?.CloseInput();
        }
    }

    /// <summary>
    /// Inserts one typed character into the skill detail field. It is internal, so other classes in
    /// the assembly can feed keyboard input.
    /// </summary>
    internal void AppendCharacter(char c)
    {
        detailField.Insert(c);
    }

    /// <summary>
    /// Opens the delete dialog with the acknowledgement unchecked, no error and no request in
    /// progress.
    /// </summary>
    private void OpenDeleteAccount()
    {
        isBlocked = true;
        hasAcknowledged = false;
        isDeleting = false;
        deleteError = null;
        ResetInteractionState();
    }

    /// <summary>
    /// On failure the delete button is enabled again. The reason "nouser" maps to its own message
    /// and any other reason gets a generic one.
    /// </summary>
    private void OnDeleteAccountResult(bool success, string reason)
    {
        if (!success)
        {
            isDeleting = false;
            deleteError = reason == "nouser"
                ? Localize("삭제할 계정 정보가 없어요. 다시 접속한 뒤 시도해 주세요.")
                : Localize("삭제 처리에 실패했어요. 잠시 후 다시 시도해 주세요.");
            return;
        }

        // On success the dialog closes, cached device and account data is cleared, and the old
        // network client is disposed and dropped. Connection flags are reset before BeginConnect
        // starts a new connection.
        isBlocked = false;
        screen = ScreenState.Idle;
        isAccountPending = false;
        ClearDeviceCache();
        ClearAccount();
        netClient?.Dispose();
        netClient = null;
        isReconnecting = false;
        forwardInput = false;
        confirmOpen = false;
        isBusy = false;
        // Connects to LoginId when it is non-empty, otherwise to the built-in default endpoint.
        BeginConnect(LoginId.Length > 0 ? LoginId : "wss://game-server.example:5300/ws");
        cachedInputText = Localize("계정이 삭제되었어요. 이용해 주셔서 감사합니다.");
    }

    private void DrawDeleteAccountDialog(Viewport viewport)
    {
        ui.DimScreen(viewport, 150);
        int width = Math.Min(ui.Scale(340f), viewport.Width - ui.Scale(24f));
        int height = ui.Scale(262f);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawWindow(panel);
        ui.DrawTextCentered(Localize("회원 탈퇴"), new Rectangle(panel.X, panel.Y + ui.Scale(16f), width, ui.Scale(26f)), 18f, UiRenderer.TitleColor);

        // Guests and linked accounts get different warnings about what the deletion removes.
        string warning = IsGuest()
            ? Localize("이 기기의 캐릭터와 아이템·친구·기록이 모두 삭제돼요.\n삭제 후에는 되돌릴 수 없어요.")
            : Localize("조이톡 계정과 캐릭터, 아이템·다이아·친구·기록이 모두 삭제돼요.\n홈페이지 로그인도 더 이상 할 수 없고, 되돌릴 수 없어요.");
        ui.DrawMultilineText(warning, new Rectangle(panel.X + ui.Scale(20f), panel.Y + ui.Scale(52f), width - ui.Scale(40f), ui.Scale(84f)), 13.5f, new Color(255, 208, 140));

        int checkY = panel.Y + ui.Scale(142f);
        // The checkbox reports a click, and the flag is flipped here.
        if (ui.Checkbox(new Rectangle(panel.X + ui.Scale(20f), checkY, width - ui.Scale(40f), ui.Scale(26f)), Localize("되돌릴 수 없음을 이해했어요"), hasAcknowledged, 14f))
        {
            hasAcknowledged = !hasAcknowledged;
        }

        if (deleteError != null)
        {
            ui.DrawTextCentered(deleteError, new Rectangle(panel.X + ui.Scale(12f), checkY + ui.Scale(32f), width - ui.Scale(24f), ui.Scale(18f)), 12f, new Color(235, 110, 90));
        }

        int buttonHeight = ui.Scale(42f);
        int buttonWidth = (width - ui.Scale(52f)) / 2;
        int buttonY = panel.Bottom - buttonHeight - ui.Scale(14f);
        if (ui.Button(new Rectangle(panel.X + ui.Scale(16f), buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
        {
            // Cancel only hides the dialog. isDeleting is left as it is, and a request already
            // sent still reports through OnDeleteAccountResult.
            isBlocked = false;
        }

        string deleteLabel = isDeleting ? Localize("삭제 중...") : Localize("삭제");
        // The delete action runs only when acknowledged and not already deleting, so repeated taps
        // do not send duplicate requests.
        if (ui.Button(new Rectangle(panel.X + width - ui.Scale(16f) - buttonWidth, buttonY, buttonWidth, buttonHeight), deleteLabel, 15f) && hasAcknowledged && !isDeleting)
        {
            // Without a connection it shows an error and sends no request.
            if (netClient == null)
            {
                deleteError = Localize("서버에 연결되어 있지 않아요.");
                return;
            }

            isDeleting = true;
            deleteError = null;
            netClient.DeleteAccount();
        }
    }

    /// <summary>
    /// An action is stored only when both a label and an action are given. popupOwnerText records
    /// which text instance the action belongs to.
    /// </summary>
    private void ShowPopup(string text, string actionLabel = null, Action action = null)
    {
        activeDialog2 = text;
        if (actionLabel != null && action != null)
        {
            popupOwnerText = text;
            popupActionLabel = actionLabel;
            popupAction = action;
            return;
        }

        popupOwnerText = null;
        popupActionLabel = "";
        popupAction = null;
    }

    private void ClosePopup()
    {
        activeDialog2 = null;
        popupOwnerText = null;
        popupActionLabel = "";
        popupAction = null;
    }

    private void DrawPopup(Viewport viewport)
    {
        string text = activeDialog2;
        if (text == null) return;

        // The action button shows only when popupOwnerText is the very same string instance as the
        // current text. If activeDialog2 is replaced elsewhere, even with equal content, the old
        // action is hidden.
        bool hasAction = popupAction != null && ReferenceEquals(popupOwnerText, text);
        ui.DimScreen(viewport, 130);
        int width = Math.Min(ui.Scale(320f), viewport.Width - ui.Scale(24f));
        // The popup is taller when it has two buttons.
        int height = ui.Scale(hasAction ? 176 : 150);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawWindow(panel);
        ui.DrawWrappedText(text, new Rectangle(panel.X + ui.Scale(18f), panel.Y + ui.Scale(20f), width - ui.Scale(36f), height - ui.Scale(74f)), 14f, Color.White);

        int buttonHeight = ui.Scale(38f);
        int buttonY = panel.Bottom - buttonHeight - ui.Scale(12f);
        if (!hasAction)
        {
            if (ui.Button(new Rectangle(panel.X + ui.Scale(16f), buttonY, width - ui.Scale(32f), buttonHeight), Localize("확인"), 15f))
            {
                ClosePopup();
            }
            return;
        }

        int gap = ui.Scale(8f);
        int closeWidth = (width - ui.Scale(32f) - gap) / 2;
        if (ui.Button(new Rectangle(panel.X + ui.Scale(16f), buttonY, closeWidth, buttonHeight), Localize("닫기"), 15f))
        {
            ClosePopup();
            return;
        }

        // The action button takes the width left after the close button and the gap.
        if (ui.Button(new Rectangle(panel.X + ui.Scale(16f) + closeWidth + gap, buttonY, width - ui.Scale(32f) - closeWidth - gap, buttonHeight), popupActionLabel, 15f))
        {
            // The action is copied and the popup closed before invoking it, so the action can open
            // a new popup without ClosePopup then wiping it.
            Action action = popupAction;
            ClosePopup();
            action?.Invoke();
        }
    }

    /// <summary>
    /// Calls Localize on each room name and discards the results, for any side effect Localize has.
    /// </summary>
    private static void PreloadRoomNames()
    {
        Localize("조이 일반방");
        Localize("조이 업그레이드방");
        Localize("조이 신혼방");
        Localize("해피 일반방");
        Localize("해피 업그레이드방");
        Localize("해피 신혼방");
        Localize("해피 전망좋은방");
        Localize("해피 전통방");
        Localize("해피 행복방");
    }

    /// <summary>
    /// Unfreezes the camera only when a room-number edit was active, so an exchange edit's
    /// cameraFrozen is not cleared here.
    /// </summary>
    private void CloseHousing()
    {
        isHousingOpen = false;
        isHousingPanelOpen = false;
        pendingMoveStep = 0;
        if (isRoomNumberEditing)
        {
            isRoomNumberEditing = false;
            cameraFrozen = false;
        }
    }

    /// <summary>
    /// Reuses amountInput as the keypad buffer by loading the room number into it. Keypad edits
    /// land there until EndRoomNumberEdit copies them back to roomNumberInput.
    /// </summary>
    private void BeginRoomNumberEdit()
    {
        ResetInteractionState();
        if (isPendingClose)
        {
            ClearInput();
        }

        isRoomNumberEditing = true;
        cameraFrozen = true;
        amountInput = roomNumberInput;
        // Text input is closed because the keypad is used for this edit instead.
        ActivePanel?.CloseInput();
    }

    private void EndRoomNumberEdit()
    {
        isRoomNumberEditing = false;
        cameraFrozen = false;
        roomNumberInput = amountInput;
        ActivePanel?.CloseInput();
    }

    /// <summary>
    /// While the housing sub-panel is open, it is drawn instead of this one.
    /// </summary>
    private void DrawApartmentPanel(Viewport viewport)
    {
        if (isHousingPanelOpen)
        {
            DrawHousingPanel(viewport);
            return;
        }

        int width = Math.Min(ui.Scale(320f), viewport.Width - ui.Scale(16f));
        int height = Math.Min(ui.Scale(236f), viewport.Height - ui.Scale(24f));
        // The panel is centered, then shifted by the offset saved for "apart", which TryDragPanel
        // changes when the header is dragged.
        Vector2 offset = GetPanelPosition("apart", width, height, viewport, 12);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
        bool portrait = viewport.Height >= viewport.Width;
        // The keypad rectangle is computed only on mobile during a room-number edit. Otherwise it
        // is empty and no keypad is drawn.
        Rectangle numpad = IsMobilePlatform() && cameraFrozen && isRoomNumberEditing
            ? ComputeTextPanelRect(viewport, (int)GetRowHeight(portrait), (int)GetColumnWidth(portrait), (int)GetPanelHeight(portrait), true)
            : Rectangle.Empty;
        // If the panel's top 80 scaled pixels would reach below the keypad top, the panel moves up
        // to end 80 pixels above it. It is not moved higher than the GetPanelWidth value plus 4.
        if (!numpad.IsEmpty && panel.Y + ui.Scale(80f) > numpad.Y)
        {
            panel.Y = Math.Max((int)GetPanelWidth(portrait) + ui.Scale(4f), numpad.Y - ui.Scale(80f));
        }

        apartmentBounds = panel;
        // A non-zero pendingMoveStep means the move confirmation is showing. The panel is shaded
        // and each control below ignores its click through the && !moveConfirmOpen checks.
        bool moveConfirmOpen = pendingMoveStep != 0;
        if (moveConfirmOpen)
        {
            ui.DrawShade(panel);
        }

        ui.DrawWindow(panel);
        TryDragPanel("apart", 62, new Rectangle(panel.X, panel.Y, width, ui.Scale(34f)));
        int left = panel.X + ui.Scale(16f);
        int innerWidth = width - ui.Scale(32f);
        ui.DrawTextCentered(Localize("아파트"), new Rectangle(panel.X, panel.Y + ui.Scale(10f), width, ui.Scale(26f)), 17f, UiRenderer.TitleColor);

        int y = panel.Y + ui.Scale(42f);
        Rectangle inputRect = new Rectangle(left, y, innerWidth - ui.Scale(96f), ui.Scale(30f));
        ui.FillRoundRect(inputRect, isRoomNumberEditing ? UiRenderer.FocusBorder(165) : UiRenderer.IdleBorder(80), ui.Scale(6f));
        ui.FillGradientRoundRect(new Rectangle(inputRect.X + ui.Scale(1f), inputRect.Y + ui.Scale(1f), inputRect.Width - ui.Scale(2f), inputRect.Height - ui.Scale(2f)), UiRenderer.Rgba(20, 44, 48, 178), UiRenderer.Rgba(8, 18, 25, 168), ui.Scale(5f), 28);
        // While editing, the buffer shows with '|' as a caret. Otherwise the saved number or a
        // placeholder is shown.
        string inputText = isRoomNumberEditing ? amountInput + "|" : roomNumberInput.Length > 0 ? roomNumberInput : Localize("호수 입력");
        ui.DrawText(inputText, new Vector2(inputRect.X + ui.Scale(10f), inputRect.Y + ui.Scale(8f)), 13f, roomNumberInput.Length > 0 || isRoomNumberEditing ? new Color(255, 214, 90) : new Color(150, 162, 178));

        // A tap on the input starts editing. While editing, a tap outside both the input and the
        // keypad ends it.
        if (!moveConfirmOpen && clickPending && UiRenderer.Hit(inputRect, pointerPosition) && !isRoomNumberEditing)
        {
            BeginRoomNumberEdit();
            clickPending = false;
        }
        else if (isRoomNumberEditing && clickPending && !UiRenderer.Hit(inputRect, pointerPosition) && !UiRenderer.Hit(numpad, pointerPosition))
        {
            EndRoomNumberEdit();
            clickPending = false;
        }

        // The doorbell first finishes any edit, so roomNumberInput holds the latest digits. Empty,
        // zero or too-large text fails the int parse and shows a notice instead of ringing.
        if (ui.Button(new Rectangle(inputRect.Right + ui.Scale(8f), y, ui.Scale(88f), ui.Scale(30f)), Localize("초인종"), 13f) && !moveConfirmOpen)
        {
            if (isRoomNumberEditing)
            {
                EndRoomNumberEdit();
            }

            if (int.TryParse(roomNumberInput, out int room) && room > 0)
            {
                netClient?.RingDoorbell(room);
            }
            else
            {
                ShowNotice(Localize("방문할 호수를 입력해주세요."), null);
            }
        }

        y += ui.Scale(38f);
        string homeText = hasRoom
            ? LocalizeFormat("내 집: {0}호", new object[] { homeNumber }) + (isHomeInThisLobby ? Localize(" (이 로비)") : Localize(" (다른 로비)"))
            : Localize("보유한 집이 없어요 — 아래에서 구매할 수 있어요.");
        ui.DrawText(homeText, new Vector2(left, y), 11f, hasRoom ? new Color(255, 214, 90) : new Color(170, 182, 198));

        int buttonHeight = ui.Scale(34f);
        int buttonWidth = (innerWidth - ui.Scale(10f)) / 2;
        // When a room is owned, the button row moves up one row to fit the move button under it.
        int buttonY = panel.Bottom - buttonHeight - ui.Scale(12f) - (hasRoom ? buttonHeight + ui.Scale(8f) : 0);
        if (ui.Button(new Rectangle(left, buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f) && !moveConfirmOpen)
        {
            CloseHousing();
        }

        if (ui.Button(new Rectangle(left + buttonWidth + ui.Scale(10f), buttonY, buttonWidth, buttonHeight), hasRoom ? Localize("방 개조") : Localize("방 구매"), 15f) && !moveConfirmOpen)
        {
            // Remodeling is allowed only in the home lobby. Opening the sub-panel lifts a negative
            // remodelStep to 0.
            if (hasRoom && !isHomeInThisLobby)
            {
                ShowNotice(Localize("개조는 내 방의 로비에서만 할 수 있어요."), null);
            }
            else
            {
                isHousingPanelOpen = true;
                if (remodelStep < 0)
                {
                    remodelStep = 0;
                }
            }
        }

        // The move button appears only when a room is owned. Setting pendingMoveStep to 3 shows
        // the confirmation, which DrawConfirmDialog draws.
        if (hasRoom && ui.Button(new Rectangle(left, buttonY + buttonHeight + ui.Scale(8f), innerWidth, buttonHeight), Localize("이 로비로 이사 (10만 BN)"), 15f) && !moveConfirmOpen)
        {
            if (isHomeInThisLobby)
            {
                ShowNotice(Localize("이미 이 로비에 살고 있어요."), null);
            }
            else
            {
                pendingMoveStep = 3;
            }
        }

        // The confirmation dialog and the keypad are drawn after the panel, so they appear on top
        // of it.
        ui.Flush();
        DrawConfirmDialog(viewport, panel, width, height);
        if (!numpad.IsEmpty)
        {
            DrawNumpad(numpad, true);
        }
    }
}
