/*
 * Builds and draws several in-game menus: the skill menu, the account deletion dialog, a generic
 * message box, and the apartment panel with its room shop. LoadPlayerState fills the skills list
 * and player stats from a JSON payload and sets skillsLoaded. DrawSkillMenu then lists those
 * skills each frame and routes a click through UseSkill, which either submits at once or stores
 * selectedSkill so the input area and the ConfirmSkill and CancelSkill buttons appear. The Draw
 * methods are immediate-mode: they read and write shared fields such as clickPending,
 * pendingAction, hasDraft and isDeleting on every call, so state changes show up on the next
 * frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Region;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Canvas;

public partial class MainGame : Game
{
    private void LoadPlayerState(JsonElement payload)
    {
        // The list is cleared before parsing, so each payload replaces the previous skills instead
        // of appending to them. Missing stamina defaults to 0, and missing level or expLevel
        // default to 1.
        skills.Clear();
        this.userStamina = payload.TryGetProperty("userStamina", out JsonElement stamina) ? stamina.GetInt32() : 0;
        this.userLevel = payload.TryGetProperty("userLevel", out JsonElement level) ? level.GetInt32() : 1;
        this.userExpLevel = payload.TryGetProperty("userExpLevel", out JsonElement expLevel) ? expLevel.GetInt32() : 1;
        // If there is no skills array, or it is not an array, the list stays empty and
        // skillsLoaded is still set below.
        if (payload.TryGetProperty("skills", out JsonElement skillArray) && skillArray.ValueKind == JsonValueKind.Array)
        {
            using (IEnumerator<JsonElement> enumerator = skillArray.EnumerateArray().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    JsonElement entry = enumerator.Current;
                    // id, name, level, expLevel, stamina, targetType and canUse are read with
                    // GetProperty, which throws KeyNotFoundException when a key is absent.
                    // description, img and ready are optional and fall back to empty or false.
                    skills.Add(new ChatConfig
                    {
                        prefix = entry.GetProperty("id").GetString() ?? "",
                        suffix = entry.GetProperty("name").GetString() ?? "",
                        format = entry.TryGetProperty("description", out JsonElement description) ? (description.GetString() ?? "") : "",
                        placeholder = entry.TryGetProperty("img", out JsonElement image) ? (image.GetString() ?? "") : "",
                        columns = entry.GetProperty("level").GetInt32(),
                        rows = entry.GetProperty("expLevel").GetInt32(),
                        maxLines = entry.GetProperty("stamina").GetInt32(),
                        lineHeight = entry.GetProperty("targetType").GetInt32(),
                        showTimestamps = entry.GetProperty("canUse").GetBoolean(),
                        autoScroll = entry.TryGetProperty("ready", out JsonElement ready) && ready.GetBoolean()
                    });
                }
            }

            // A second pass over the same array attaches each entry's options array to the skill
            // already built from it. The lookup runs against the finished skills list.
            IEnumerator<JsonElement> optionEnumerator;
            using (optionEnumerator = skillArray.EnumerateArray().GetEnumerator())
            {
                while (optionEnumerator.MoveNext())
                {
                    JsonIdMatcher matcher = new JsonIdMatcher
                    {
                        Element = optionEnumerator.Current
                    };
                    if (matcher.Element.TryGetProperty("options", out JsonElement options) && options.ValueKind == JsonValueKind.Array)
                    {
                        // Find returns the first skill for which matcher.Matches is true, or null,
                        // in which case that entry's options are dropped.
                        ChatConfig skill = skills.Find(new Predicate<ChatConfig>(matcher.Matches));
                        if (skill != null)
                        {
                            foreach (JsonElement option in options.EnumerateArray())
                            {
                                string value = option.GetString();
                                // Null or empty option strings are skipped, so values holds only
                                // non-empty choices.
                                if (!string.IsNullOrEmpty(value))
                                {
                                    skill.values.Add(value);
                                }
                            }
                        }
                    }
                }
            }
        }
        skillsLoaded = true;
    }

    private void DrawSkillMenu(Viewport viewport)
    {
        // The image cache queue is processed each frame before the icons are requested below.
        imageCache?.ProcessQueue();
        int width = Math.Min(ui.Sc(360f), viewport.Width - ui.Sc(16f));
        int height = Math.Min(ui.Sc(470f), viewport.Height - ui.Sc(24f));
        // The panel is centered in the viewport. Its size is capped both by a fixed maximum and by
        // the viewport minus a margin.
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawPanel(panel);
        // Once loaded, the title also shows userStamina with thousands separators.
        ui.DrawTextCentered(skillsLoaded ? LocalizeFormat("능력   체력 {0:#,##0}", userStamina) : Localize("능력"), new Rectangle(panel.X, panel.Y + ui.Sc(12f), width, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        int left = panel.X + ui.Sc(14f);
        int innerWidth = width - ui.Sc(28f);
        int top = panel.Y + ui.Sc(50f);
        bool hasSelection = selectedSkill != null;
        // The list shrinks to leave room for the input area. A targetType of 4 needs a taller area
        // because it draws two rows (option and intensity); other targets draw one row, and with
        // no selection nothing is reserved.
        int inputHeight = hasSelection ? (selectedSkill!.lineHeight == 4 ? ui.Sc(124f) : ui.Sc(88f)) : 0;
        int listBottom = panel.Bottom - ui.Sc(60f) - inputHeight;
        // Max keeps the list at a minimum height even when the input area and buttons would leave
        // less room.
        Rectangle listRect = new Rectangle(left, top, innerWidth, Math.Max(ui.Sc(60f), listBottom - top));
        if (!skillsLoaded)
        {
            ui.DrawTextCentered(Localize("불러오는 중..."), new Rectangle(panel.X, top + ui.Sc(40f), width, ui.Sc(24f)), 14f, new Color(185, 198, 214));
        }
        else
        {
            // The label, icon and tint lists are rebuilt every frame and stay index-aligned with
            // skills, so the index returned by ListBox maps straight back to a skill.
            skillLabels.Clear();
            skillIcons.Clear();
            skillTints.Clear();
            foreach (ChatConfig skill in skills)
            {
                // Skills whose ready flag (autoScroll) is false get an extra localized suffix
                // after their stamina cost.
                string readySuffix = (!skill.autoScroll) ? Localize("  (준비중)") : "";
                skillLabels.Add(LocalizeFormat("{0} · {1}{2}단계 · 체력{3}{4}", skill.suffix, GetRankTitle(skill.columns), skill.rows, skill.maxLines, readySuffix));
                skillIcons.Add(imageCache?.GetTexture(skill.placeholder));
                // Skills that cannot be used (showTimestamps false) are drawn with a grey tint
                // instead of white.
                skillTints.Add(skill.showTimestamps ? Color.White : new Color(96, 104, 120));
            }
            int clicked = ui.ListBox(51, listRect, skillLabels, skillIcons, skillTints, ref listScrollOffset2, ui.Sc(44f), 14f);
            // The bounds check guards against a negative "no click" result and against an index
            // beyond the current skill count.
            if (clicked >= 0 && clicked < skills.Count)
            {
                UseSkill(skills[clicked]);
            }
        }
        if (hasSelection && selectedSkill != null)
        {
            ChatConfig skill = selectedSkill;
            bool isColorTarget = skill.lineHeight == 3;
            bool isWeatherTarget = skill.lineHeight == 4;
            // Target type 1 asks for a nickname, 3 for a color, 4 for a weather choice, and any
            // other value for free text.
            string prompt = skill.lineHeight switch
            {
                1 => LocalizeFormat("[{0}] 대상 닉네임", skill.suffix),
                _ when isColorTarget => LocalizeFormat("[{0}] 색상 선택", skill.suffix),
                _ when isWeatherTarget => LocalizeFormat("[{0}] 날씨", skill.suffix),
                _ => LocalizeFormat("[{0}] 내용", skill.suffix),
            };
            int promptY = listRect.Bottom + ui.Sc(8f);
            ui.DrawText(prompt, new Vector2(left, promptY), 13f, new Color(185, 198, 214));
            Rectangle inputRect = new Rectangle(left, promptY + ui.Sc(20f), innerWidth, ui.Sc(30f));
            ui.RoundRect(inputRect, UiRenderer.Ink(170), ui.Sc(6f));
            if (isWeatherTarget)
            {
                int arrowWidth = ui.Sc(34f);
                // optionIndex is clamped before indexing, so a stale index larger than the current
                // values count still picks the last entry.
                string option = (skill.values.Count > 0) ? skill.values[Math.Clamp(optionIndex, 0, skill.values.Count - 1)] : "";
                ui.DrawTextCentered((option.Length > 0) ? Localize(option) : Localize("고를 수 있는 날씨가 없어요"), new Rectangle(inputRect.X + arrowWidth, inputRect.Y + ui.Sc(6f), inputRect.Width - arrowWidth * 2, ui.Sc(20f)), 14f, Color.White);
                // The arrows are drawn only when there is more than one option, because cycling
                // through a single option changes nothing.
                if (skill.values.Count > 1)
                {
                    if (ui.Button(new Rectangle(inputRect.X, inputRect.Y, arrowWidth, inputRect.Height), "◀", 15f))
                    {
                        CycleOption(-1);
                    }
                    if (ui.Button(new Rectangle(inputRect.Right - arrowWidth, inputRect.Y, arrowWidth, inputRect.Height), "▶", 15f))
                    {
                        CycleOption(1);
                    }
                }
                Rectangle intensityRect = new Rectangle(left, inputRect.Bottom + ui.Sc(6f), innerWidth, ui.Sc(30f));
                ui.RoundRect(intensityRect, UiRenderer.Ink(170), ui.Sc(6f));
                ui.DrawTextCentered(LocalizeFormat("강도 {0}", intensity), new Rectangle(intensityRect.X + arrowWidth, intensityRect.Y + ui.Sc(6f), intensityRect.Width - arrowWidth * 2, ui.Sc(20f)), 14f, new Color(255, 214, 90));
                if (ui.Button(new Rectangle(intensityRect.X, intensityRect.Y, arrowWidth, intensityRect.Height), "◀", 15f))
                {
                    // Intensity moves in steps of 10 and stays between 10 and 100. For example, 30
                    // goes to 20 on the left arrow and 40 on the right arrow.
                    intensity = Math.Max(10, intensity - 10);
                }
                if (ui.Button(new Rectangle(intensityRect.Right - arrowWidth, intensityRect.Y, arrowWidth, intensityRect.Height), "▶", 15f))
                {
                    intensity = Math.Min(100, intensity + 10);
                }
            }
            else if (isColorTarget)
            {
                // The color is parsed from dateInput every frame, so the swatch and hex label
                // follow whatever text SetDateInputHex writes back from the picker. Unparseable
                // text shows the fallback constant.
                uint color = ParseHexColor(dateInput.Text, 16728128u);
                // Shifting and then casting to byte keeps only the low 8 bits. For 0xABCDEF this
                // gives red 0xAB, green 0xCD and blue 0xEF.
                byte red = (byte)(color >> 16);
                byte green = (byte)(color >> 8);
                byte blue = (byte)color;
                Rectangle swatch = new Rectangle(inputRect.X + ui.Sc(6f), inputRect.Y + ui.Sc(5f), ui.Sc(20f), ui.Sc(20f));
                ui.RoundRect(swatch, new Color(red, green, blue), ui.Sc(4f));
                ui.DrawText(LocalizeFormat("#{0:X6}  (탭하여 색 선택)", color), new Vector2(swatch.Right + ui.Sc(8f), inputRect.Y + ui.Sc(7f)), 14f, Color.White);
                if (UiRenderer.Contains(inputRect, pointerPosition) && clickPending)
                {
                    // clickPending is consumed here so that the same click does not also reach
                    // controls drawn later in the frame.
                    clickPending = false;
                    OpenColorPicker(LocalizeFormat("{0} 색상", skill.suffix), color, SetDateInputHex, null, null, false, null);
                }
            }
            else
            {
                float textX = inputRect.X + ui.Sc(8f);
                float textY = inputRect.Y + ui.Sc(7f);
                DrawTextField(dateInput, hasDraft, textX, textY, 14f, Localize("입력하세요"), new Color(120, 130, 145), inputRect);
                if (UiRenderer.Contains(inputRect, pointerPosition) && clickPending)
                {
                    clickPending = false;
                    // A tap on the text field calls SendMessage(Placement.Default) and then moves
                    // the caret to the tapped x position.
                    SendMessage(Placement.Default);
                    SetCaretFromPoint(dateInput, textX, pointerPosition.X, 14f);
                }
            }
        }
        int buttonHeight = ui.Sc(40f);
        int halfWidth = (innerWidth - ui.Sc(10f)) / 2;
        int buttonY = panel.Bottom - buttonHeight - ui.Sc(12f);
        // With no skill selected, only a full-width close button is shown. It also sets
        // currentMode to InputState.UpperA and returns early, skipping the cancel and use pair.
        if (!hasSelection)
        {
            if (ui.Button(new Rectangle(left, buttonY, innerWidth, buttonHeight), Localize("닫기"), 15f))
            {
                CancelSkill();
                currentMode = InputState.UpperA;
            }
            return;
        }
        if (ui.Button(new Rectangle(left, buttonY, halfWidth, buttonHeight), Localize("취소"), 15f))
        {
            CancelSkill();
        }
        if (ui.Button(new Rectangle(left + halfWidth + ui.Sc(10f), buttonY, halfWidth, buttonHeight), Localize("사용"), 15f))
        {
            ConfirmSkill();
        }
    }

    /// <summary>
    /// Parses a hex color with an optional leading '#' and returns the fallback when parsing fails.
    /// That includes null or empty text and more than eight hex digits, which overflow uint.
    /// </summary>
    private static uint ParseHexColor(string text, uint fallback)
    {
        text = (text ?? "").TrimStart('#');
        uint result;
        if (!uint.TryParse(text, NumberStyles.HexNumber, null, out result))
        {
            return fallback;
        }
        // Only the low 24 bits are kept, so an alpha byte in front is dropped. For example,
        // "#12ABCDEF" becomes 0xABCDEF.
        return result & 0xFFFFFFu;
    }

    private void UseSkill(ChatConfig skill)
    {
        // A skill that cannot be used shows the first unmet requirement. A lower userLevel reports
        // the rank needed; an equal level with a lower userExpLevel reports the stage needed;
        // otherwise the stamina cost is reported.
        if (!skill.showTimestamps)
        {
            string requirement = (userLevel < skill.columns) ? LocalizeFormat("{0} 이상 필요", GetRankTitle(skill.columns)) : ((userLevel == skill.columns && userExpLevel < skill.rows) ? LocalizeFormat("{0}단계 이상 필요", skill.rows) : LocalizeFormat("체력 {0} 필요", skill.maxLines));
            ShowNotification(skill.suffix + " " + requirement, null);
        }
        else if (skill.lineHeight == 0)
        {
            // Target type 0 needs no argument, so it is submitted at once with an empty string.
            SubmitSkill(skill, "");
        }
        else if (skill.lineHeight == 4 && skill.values.Count == 0)
        {
            // A weather skill with no options is refused here, so the weather input row never
            // opens empty from this path.
            ShowNotification(Localize("아직 부를 수 있는 날씨가 없어요."), null);
        }
        else
        {
            selectedSkill = skill;
            // The color target is pre-filled with a hex string so the swatch has a valid value.
            // Every other target starts with an empty input.
            dateInput.SetText((skill.lineHeight == 3) ? "FF4040" : "", true);
            optionIndex = 0;
            intensity = 30;
            // Color and weather targets use the panel's own controls, so hasDraft stays false.
            // Other targets go through CompleteSkillUse, which sets hasDraft so that CancelSkill
            // later closes ActiveSession.
            if (skill.lineHeight == 3 || skill.lineHeight == 4)
            {
                hasDraft = false;
            }
            else
            {
                CompleteSkillUse();
            }
        }
    }

    private void SubmitSkill(ChatConfig skill, string argument)
    {
        // When gameSession is null, nothing is sent and no error is shown.
        gameSession?.UseSkill(skill.prefix, argument);
        isSkillSubmitting = false;
    }

    private void CompleteSkillUse()
    {
        // Any paused input is cleared first. Focus and camera-lock flags are then reset before
        // hasDraft is set and ActiveSession is minimized.
        if (isPaused)
        {
            ClearInput();
        }
        isInputFocused = false;
        bodyFocused = false;
        isCameraLocked = false;
        hasDraft = true;
        ActiveSession?.Minimize();
        SendMessage(Placement.Default);
    }

    private void CycleOption(int step)
    {
        int count = selectedSkill?.values.Count ?? 0;
        if (count > 0)
        {
            // The double modulo wraps negative steps correctly. With 3 options, index 0 and step
            // -1 gives ((-1 % 3) + 3) % 3 = 2, the last option.
            optionIndex = ((optionIndex + step) % count + count) % count;
        }
    }

    private void ConfirmSkill()
    {
        if (selectedSkill == null)
        {
            return;
        }
        // A weather skill sends its argument as the chosen option and the intensity joined by '|'.
        // For example, option "X" with intensity 30 sends "X|30".
        if (selectedSkill.lineHeight == 4)
        {
            List<string> options = selectedSkill.values;
            if (options.Count == 0)
            {
                messageLog.Add("", Localize("고를 수 있는 값이 없습니다"), AquaHighlight, 0);
                return;
            }
            SubmitSkill(selectedSkill, options[Math.Clamp(optionIndex, 0, options.Count - 1)] + "|" + intensity);
        }
        else
        {
            string text = dateInput.Text.Trim();
            // Blank or whitespace-only text logs a message and keeps the selection open so the
            // user can type again.
            if (text.Length == 0)
            {
                messageLog.Add("", Localize("입력이 필요합니다"), AquaHighlight, 0);
                return;
            }
            SubmitSkill(selectedSkill, text);
            CancelSkill();
        }
    }

    private void CancelSkill()
    {
        selectedSkill = null;
        dateInput.Clear();
        // ActiveSession is closed only when a draft was opened by CompleteSkillUse, and hasDraft
        // is reset so the close happens just once.
        if (hasDraft)
        {
            hasDraft = false;
            ActiveSession?.Close();
        }
    }

    /// <summary>
    /// Lets code outside this class insert a character into dateInput, the same buffer the skill
    /// text field draws.
    /// </summary>
    internal void AppendInputChar(char character)
    {
        dateInput.InsertChar(character);
    }

    private void BeginAccountDeletion()
    {
        // Every opening starts unconfirmed, not deleting and with no error, so the delete button
        // needs a fresh confirmation each time.
        isDeleteDialogOpen = true;
        isDeleteConfirmed = false;
        isDeleting = false;
        deleteError = null;
        ResetInputFlags();
    }

    private void HandleDeleteResult(bool success, string reason)
    {
        // On failure, isDeleting is cleared so the delete button works again. The reason "nouser"
        // gets its own message and any other reason gets a generic one.
        if (!success)
        {
            isDeleting = false;
            deleteError = ((reason == "nouser") ? Localize("삭제할 계정 정보가 없어요. 다시 접속한 뒤 시도해 주세요.") : Localize("삭제 처리에 실패했어요. 잠시 후 다시 시도해 주세요."));
            return;
        }
        // On success, the dialog closes, the stored device record and account are cleared, and the
        // session is disposed and nulled before a new connection is started.
        isDeleteDialogOpen = false;
        currentMode = InputState.UpperA;
        isPaused2 = false;
        ClearDeviceRecord();
        ClearAccount();
        gameSession?.Dispose();
        gameSession = null;
        isLoggedIn = false;
        isReady = false;
        isBusy = false;
        isBusy3 = false;
        // BeginConnect reuses serverUrl when one is set and otherwise uses a fixed endpoint.
        BeginConnect((serverUrl.Length > 0) ? serverUrl : "wss://service.example:5300/ws");
        deleteResultMessage = Localize("계정이 삭제되었어요. 이용해 주셔서 감사합니다.");
    }

    private void DrawDeleteAccountDialog(Viewport viewport)
    {
        ui.DimScreen(viewport, 150);
        int width = Math.Min(ui.Sc(340f), viewport.Width - ui.Sc(24f));
        int height = ui.Sc(262f);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawPanel(panel);
        ui.DrawTextCentered(Localize("회원 탈퇴"), new Rectangle(panel.X, panel.Y + ui.Sc(16f), width, ui.Sc(26f)), 18f, UiRenderer.TitleColor);
        string notice = IsGuestAccount() ? Localize("이 기기의 캐릭터와 아이템·친구·기록이 모두 삭제돼요.\n삭제 후에는 되돌릴 수 없어요.") : Localize("조이톡 계정과 캐릭터, 아이템·다이아·친구·기록이 모두 삭제돼요.\n홈페이지 로그인도 더 이상 할 수 없고, 되돌릴 수 없어요.");
        ui.DrawWrappedText(notice, new Rectangle(panel.X + ui.Sc(20f), panel.Y + ui.Sc(52f), width - ui.Sc(40f), ui.Sc(84f)), 13.5f, new Color(255, 208, 140));
        int checkY = panel.Y + ui.Sc(142f);
        // The toggle only reports a click, so the confirmation flag is flipped here.
        if (ui.Toggle(new Rectangle(panel.X + ui.Sc(20f), checkY, width - ui.Sc(40f), ui.Sc(26f)), Localize("되돌릴 수 없음을 이해했어요"), isDeleteConfirmed, 14f))
        {
            isDeleteConfirmed = !isDeleteConfirmed;
        }
        if (deleteError != null)
        {
            ui.DrawTextCentered(deleteError, new Rectangle(panel.X + ui.Sc(12f), checkY + ui.Sc(32f), width - ui.Sc(24f), ui.Sc(18f)), 12f, new Color(235, 110, 90));
        }
        int buttonHeight = ui.Sc(42f);
        int buttonWidth = (width - ui.Sc(52f)) / 2;
        int buttonY = panel.Bottom - buttonHeight - ui.Sc(14f);
        if (ui.Button(new Rectangle(panel.X + ui.Sc(16f), buttonY, buttonWidth, buttonHeight), Localize("취소"), 15f))
        {
            isDeleteDialogOpen = false;
        }
        string deleteLabel = isDeleting ? Localize("삭제 중...") : Localize("삭제");
        // The Button call comes first so the delete button is drawn every frame. Its click is
        // ignored until the box is checked, and ignored again while a request is in flight.
        if (!ui.Button(new Rectangle(panel.X + width - ui.Sc(16f) - buttonWidth, buttonY, buttonWidth, buttonHeight), deleteLabel, 15f) || !isDeleteConfirmed || isDeleting)
        {
            return;
        }
        if (gameSession == null)
        {
            deleteError = Localize("서버에 연결되어 있지 않아요.");
            return;
        }
        // isDeleting is set before the request, which blocks repeat clicks until
        // HandleDeleteResult either closes the dialog or clears the flag on failure.
        isDeleting = true;
        deleteError = null;
        gameSession.DeleteAccount();
    }

    private void ShowMessage(string text, string? buttonLabel = null, Action? onButton = null)
    {
        activeDialogText = text;
        // A second button is shown only when both a label and an action are given. messageKey
        // records which text the action belongs to.
        if (buttonLabel != null && onButton != null)
        {
            messageKey = text;
            messageButtonLabel = buttonLabel;
            messageAction = onButton;
        }
        else
        {
            messageKey = null;
            messageButtonLabel = "";
            messageAction = null;
        }
    }

    private void ClearMessage()
    {
        activeDialogText = null;
        messageKey = null;
        messageButtonLabel = "";
        messageAction = null;
    }

    private void DrawMessage(Viewport viewport)
    {
        string text = activeDialogText;
        if (text == null)
        {
            return;
        }
        // The action button is shown only when messageKey is the very string instance that
        // activeDialogText holds, which ties the action to the message it was set with. Since
        // ShowMessage always sets the key to the text or clears it, any later ShowMessage call
        // replaces or drops the action.
        bool hasAction = messageAction != null && (object)messageKey == (object)text;
        ui.DimScreen(viewport, 130);
        int width = Math.Min(ui.Sc(320f), viewport.Width - ui.Sc(24f));
        // The panel is taller when two buttons are shown.
        int height = ui.Sc(hasAction ? 176f : 150f);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2, (viewport.Height - height) / 2, width, height);
        ui.DrawPanel(panel);
        ui.DrawWrappedText(text, new Rectangle(panel.X + ui.Sc(18f), panel.Y + ui.Sc(20f), width - ui.Sc(36f), height - ui.Sc(74f)), 14f, Color.White);
        int buttonHeight = ui.Sc(38f);
        int buttonY = panel.Bottom - buttonHeight - ui.Sc(12f);
        if (!hasAction)
        {
            if (ui.Button(new Rectangle(panel.X + ui.Sc(16f), buttonY, width - ui.Sc(32f), buttonHeight), Localize("확인"), 15f))
            {
                ClearMessage();
            }
            return;
        }
        int gap = ui.Sc(8f);
        int buttonWidth = (width - ui.Sc(32f) - gap) / 2;
        if (ui.Button(new Rectangle(panel.X + ui.Sc(16f), buttonY, buttonWidth, buttonHeight), Localize("닫기"), 15f))
        {
            ClearMessage();
            return;
        }
        if (ui.Button(new Rectangle(panel.X + ui.Sc(16f) + buttonWidth + gap, buttonY, width - ui.Sc(32f) - buttonWidth - gap, buttonHeight), messageButtonLabel, 15f))
        {
            // The action is copied and the message cleared before invoking it, so an action that
            // calls ShowMessage is not wiped straight afterwards.
            Action? action = messageAction;
            ClearMessage();
            action?.Invoke();
        }
    }

    /// <summary>
    /// The return values are discarded, so these calls matter only for what Localize does while
    /// looking up each lobby name.
    /// </summary>
    private static void PreloadLobbyNames()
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

    private void CloseApartment()
    {
        isApartmentMenuOpen = false;
        isRoomEditorOpen = false;
        // Resetting pendingAction drops any confirm dialog that was waiting. Room-number editing
        // is also ended if it was active.
        pendingAction = 0;
        if (IsQueued3)
        {
            IsQueued3 = false;
            isInputFocused = false;
        }
    }

    private void BeginRoomNumberInput()
    {
        ResetInputFlags();
        if (isPaused)
        {
            ClearInput();
        }
        IsQueued3 = true;
        isInputFocused = true;
        // Editing happens in AmountText, which starts from the stored room number.
        // EndRoomNumberInput copies it back.
        AmountText = roomNumberInput;
        ActiveSession?.Close();
    }

    private void EndRoomNumberInput()
    {
        IsQueued3 = false;
        isInputFocused = false;
        roomNumberInput = AmountText;
        ActiveSession?.Close();
    }

    private void DrawApartmentPanel(Viewport viewport)
    {
        // While the room editor is open, the shop replaces this panel entirely.
        if (isRoomEditorOpen)
        {
            DrawRoomShop(viewport);
            return;
        }
        int width = Math.Min(ui.Sc(320f), viewport.Width - ui.Sc(16f));
        int height = Math.Min(ui.Sc(236f), viewport.Height - ui.Sc(24f));
        // The panel is centered in the viewport, then moved by the saved drag offset for "apart".
        Vector2 offset = GetPanelOffset("apart", width, height, viewport, 12);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
        bool portrait = viewport.Height >= viewport.Width;
        // A keypad area is computed only on mobile while the room number is being edited. In every
        // other case it stays Rectangle.Empty.
        Rectangle keypad = (IsMobilePlatform() && isInputFocused && IsQueued3) ? ComputeTradePanel(viewport, (int)GetSafeTop(portrait), (int)GetSafeRight(portrait), (int)GetSafeLeft(portrait), true) : Rectangle.Empty;
        if (!keypad.IsEmpty && panel.Y + ui.Sc(80f) > keypad.Y)
        {
            // When the keypad would cover the panel's top part, the panel is raised so that part
            // sits just above the keypad. It is held no higher than GetSafeBottom(portrait) plus a
            // margin.
            panel.Y = Math.Max((int)GetSafeBottom(portrait) + ui.Sc(4f), keypad.Y - ui.Sc(80f));
        }
        apartmentBounds = panel;
        bool dialogPending = pendingAction != 0;
        // While a confirm dialog is pending, BlockInputUnder is called with the panel.
        // RestoreInput is called before DrawConfirmDialog, so this pair brackets all of the
        // panel's own controls.
        if (dialogPending)
        {
            ui.BlockInputUnder(panel);
        }
        ui.DrawPanel(panel);
        TryDragPanel("apart", 62, new Rectangle(panel.X, panel.Y, width, ui.Sc(34f)));
        int left = panel.X + ui.Sc(16f);
        int innerWidth = width - ui.Sc(32f);
        ui.DrawTextCentered(Localize("아파트"), new Rectangle(panel.X, panel.Y + ui.Sc(10f), width, ui.Sc(26f)), 17f, UiRenderer.TitleColor);
        int rowY = panel.Y + ui.Sc(42f);
        Rectangle inputRect = new Rectangle(left, rowY, innerWidth - ui.Sc(96f), ui.Sc(30f));
        ui.RoundRect(inputRect, IsQueued3 ? UiRenderer.Cyan(165) : UiRenderer.Steel(80), ui.Sc(6f));
        ui.RoundGradient(new Rectangle(inputRect.X + ui.Sc(1f), inputRect.Y + ui.Sc(1f), inputRect.Width - ui.Sc(2f), inputRect.Height - ui.Sc(2f)), UiRenderer.Premul(20, 44, 48, 178), UiRenderer.Premul(8, 18, 25, 168), ui.Sc(5f), 28);
        // While editing, the text is followed by a '|' caret. Otherwise it shows the stored
        // number, or a hint when the number is empty.
        string inputText = IsQueued3 ? (AmountText + "|") : ((roomNumberInput.Length > 0) ? roomNumberInput : Localize("호수 입력"));
        ui.DrawText(inputText, new Vector2(inputRect.X + ui.Sc(10f), inputRect.Y + ui.Sc(8f)), 13f, (roomNumberInput.Length > 0 || IsQueued3) ? new Color(255, 214, 90) : new Color(150, 162, 178));
        // A click inside the field starts editing. While editing, a click that lands outside both
        // the field and the keypad ends it.
        if (!dialogPending && clickPending && UiRenderer.Contains(inputRect, pointerPosition) && !IsQueued3)
        {
            BeginRoomNumberInput();
            clickPending = false;
        }
        else if (IsQueued3 && clickPending && !UiRenderer.Contains(inputRect, pointerPosition) && !UiRenderer.Contains(keypad, pointerPosition))
        {
            EndRoomNumberInput();
            clickPending = false;
        }
        // Button is evaluated before the pending check so the button is always drawn, even though
        // its click is ignored while a dialog is open.
        if (ui.Button(new Rectangle(inputRect.Right + ui.Sc(8f), rowY, ui.Sc(88f), ui.Sc(30f)), Localize("초인종"), 13f) && !dialogPending)
        {
            if (IsQueued3)
            {
                // Editing is ended first so that roomNumberInput holds the latest typed text
                // before it is parsed.
                EndRoomNumberInput();
            }
            // Only a positive integer rings a doorbell. Text that is empty, non-numeric, zero or
            // negative shows a notification instead.
            if (int.TryParse(roomNumberInput, out var roomNumber) && roomNumber > 0)
            {
                gameSession?.RingDoorbell(roomNumber);
            }
            else
            {
                ShowNotification(Localize("방문할 호수를 입력해주세요."), null);
            }
        }
        rowY += ui.Sc(38f);
        string status = hasOwnedRoom ? (LocalizeFormat("내 집: {0}호", ownedRoomNumber) + (isInOwnLobby ? Localize(" (이 로비)") : Localize(" (다른 로비)"))) : Localize("보유한 집이 없어요 — 아래에서 구매할 수 있어요.");
        ui.DrawText(status, new Vector2(left, rowY), 11f, hasOwnedRoom ? new Color(255, 214, 90) : new Color(170, 182, 198));
        rowY += ui.Sc(20f);
        int buttonHeight = ui.Sc(34f);
        int halfWidth = (innerWidth - ui.Sc(10f)) / 2;
        // With an owned room, the close and shop buttons move up one row plus a gap to leave space
        // for the move button below them.
        int buttonY = panel.Bottom - buttonHeight - ui.Sc(12f) - (hasOwnedRoom ? (buttonHeight + ui.Sc(8f)) : 0);
        if (ui.Button(new Rectangle(left, buttonY, halfWidth, buttonHeight), Localize("닫기"), 15f) && !dialogPending)
        {
            CloseApartment();
        }
        if (ui.Button(new Rectangle(left + halfWidth + ui.Sc(10f), buttonY, halfWidth, buttonHeight), hasOwnedRoom ? Localize("방 개조") : Localize("방 구매"), 15f) && !dialogPending)
        {
            // Remodeling is refused when the owned room is in a different lobby. Buying, or
            // remodeling in the own lobby, opens the editor with a valid selection.
            if (hasOwnedRoom && !isInOwnLobby)
            {
                ShowNotification(Localize("개조는 내 방의 로비에서만 할 수 있어요."), null);
            }
            else
            {
                isRoomEditorOpen = true;
                if (purchaseIndex < 0)
                {
                    purchaseIndex = 0;
                }
            }
        }
        if (hasOwnedRoom && ui.Button(new Rectangle(left, buttonY + buttonHeight + ui.Sc(8f), innerWidth, buttonHeight), Localize("이 로비로 이사 (10만 BN)"), 15f) && !dialogPending)
        {
            if (isInOwnLobby)
            {
                ShowNotification(Localize("이미 이 로비에 살고 있어요."), null);
            }
            else
            {
                // Moving is not done here. Setting pendingAction to 3 makes DrawConfirmDialog take
                // over.
                pendingAction = 3;
            }
        }
        ui.RestoreInput();
        DrawConfirmDialog(viewport, panel, width, height);
        if (!keypad.IsEmpty)
        {
            DrawKeypad(keypad, true);
        }
    }

    private void DrawRoomShop(Viewport viewport)
    {
        // The texture loader is created on first use and kept for later frames. Its queue is
        // processed every frame.
        if (activePanel2 == null)
        {
            activePanel2 = new TextureLoader(GraphicsDevice, "https://service.example/client/park/img/room/", false);
        }
        activePanel2.ProcessQueue();
        int width = Math.Min(ui.Sc(560f), viewport.Width - ui.Sc(16f));
        int height = Math.Min(ui.Sc(360f), viewport.Height - ui.Sc(24f));
        // The panel shares the "apart" offset key with the apartment panel, so dragging either one
        // moves both.
        Vector2 offset = GetPanelOffset("apart", width, height, viewport, 12);
        Rectangle panel = new Rectangle((viewport.Width - width) / 2 + (int)offset.X, (viewport.Height - height) / 2 + (int)offset.Y, width, height);
        apartmentBounds = panel;
        bool dialogPending = pendingAction != 0;
        if (dialogPending)
        {
            ui.BlockInputUnder(panel);
        }
        ui.DrawPanel(panel);
        TryDragPanel("apart", 63, new Rectangle(panel.X, panel.Y, width, ui.Sc(34f)));
        ui.DrawTextCentered(hasOwnedRoom ? Localize("방 개조") : Localize("방 구매"), new Rectangle(panel.X, panel.Y + ui.Sc(10f), width, ui.Sc(26f)), 17f, UiRenderer.TitleColor);
        int left = panel.X + ui.Sc(16f);
        int top = panel.Y + ui.Sc(42f);
        int buttonHeight = ui.Sc(34f);
        int listWidth = ui.Sc(190f);
        int contentHeight = panel.Bottom - ui.Sc(12f) - buttonHeight - ui.Sc(10f) - top;
        // The content height is split evenly between RoomNames rows, with a gap of 3 between them.
        // For example, a height of 300 with 5 names and gaps of 3 gives rows of (300 - 12) / 5 =
        // 57.
        int rowHeight = (contentHeight - ui.Sc(3f) * (RoomNames.Length - 1)) / RoomNames.Length;
        for (int index = 0; index < RoomNames.Length; index++)
        {
            Rectangle rowRect = new Rectangle(left, top + index * (rowHeight + ui.Sc(3f)), listWidth, rowHeight);
            bool isSelected = purchaseIndex == index;
            ui.RoundRect(rowRect, isSelected ? UiRenderer.Cyan(140) : UiRenderer.Ink(120), ui.Sc(6f));
            // A star marks the row whose GetAwardCode matches selectedRoomKey, but only when a
            // room is owned and the key is not empty.
            bool isCurrentRoom = hasOwnedRoom && selectedRoomKey.Length > 0 && selectedRoomKey == GetAwardCode(index);
            ui.DrawText((isCurrentRoom ? "★ " : "") + Localize(RoomNames[index]), new Vector2(rowRect.X + ui.Sc(8f), rowRect.Y + (rowHeight - ui.Sc(14f)) / 2), 11f, Color.White);
            // Row clicks are skipped while a dialog is pending or when the pointer was already
            // consumed. A handled click is cleared so it does not fall through.
            if (!dialogPending && clickPending && !ui.IsPointerConsumed() && UiRenderer.Contains(rowRect, pointerPosition))
            {
                clickPending = false;
                purchaseIndex = index;
            }
        }
        Rectangle previewRect = new Rectangle(left + listWidth + ui.Sc(12f), top, panel.Right - ui.Sc(16f) - (left + listWidth + ui.Sc(12f)), contentHeight - ui.Sc(44f));
        ui.RoundRect(previewRect, new Color(0, 0, 0, 200), ui.Sc(8f));
        // Preview images are requested by the file name "{index}.png". A null result shows a
        // loading hint in place of the image.
        Texture2D? preview = (purchaseIndex >= 0) ? activePanel2.GetTexture($"{purchaseIndex}.png") : null;
        if (preview != null)
        {
            // The smaller of the two ratios fits the whole image and keeps its aspect. For
            // example, a 400x200 image in a 200x200 area scales by 0.5 to 200x100 and is centered
            // with 50 above and below.
            float scale = Math.Min((float)(previewRect.Width - ui.Sc(8f)) / (float)preview.Width, (float)(previewRect.Height - ui.Sc(8f)) / (float)preview.Height);
            int drawWidth = (int)((float)preview.Width * scale);
            int drawHeight = (int)((float)preview.Height * scale);
            spriteBatch.Draw(preview, new Rectangle(previewRect.X + (previewRect.Width - drawWidth) / 2, previewRect.Y + (previewRect.Height - drawHeight) / 2, drawWidth, drawHeight), Color.White);
        }
        else
        {
            ui.DrawTextCentered((purchaseIndex >= 0) ? Localize("미리보기 불러오는 중…") : Localize("방을 선택해주세요"), previewRect, 12f, new Color(150, 162, 178));
        }
        if (purchaseIndex >= 0)
        {
            ui.DrawText(Localize(RoomNames[purchaseIndex]), new Vector2(previewRect.X, previewRect.Bottom + ui.Sc(8f)), 14f, Color.White);
            ui.DrawText($"{RoomPrices[purchaseIndex]:N0} BN", new Vector2(previewRect.X, previewRect.Bottom + ui.Sc(28f)), 13f, new Color(255, 214, 90));
        }
        int halfWidth = (width - ui.Sc(32f) - ui.Sc(10f)) / 2;
        int buttonY = panel.Bottom - buttonHeight - ui.Sc(12f);
        if (ui.Button(new Rectangle(left, buttonY, halfWidth, buttonHeight), Localize("뒤로"), 15f) && !dialogPending)
        {
            isRoomEditorOpen = false;
        }
        if (ui.Button(new Rectangle(left + halfWidth + ui.Sc(10f), buttonY, halfWidth, buttonHeight), hasOwnedRoom ? Localize("개조") : Localize("구매"), 15f) && !dialogPending)
        {
            if (purchaseIndex < 0)
            {
                ShowNotification(Localize("방 종류를 먼저 선택해주세요."), null);
            }
            else
            {
                // pendingAction becomes 2 when a room is owned and 1 otherwise. DrawConfirmDialog
                // then handles the confirmation.
                pendingAction = (hasOwnedRoom ? 2 : 1);
            }
        }
        ui.RestoreInput();
        DrawConfirmDialog(viewport, panel, width, height);
    }
}
