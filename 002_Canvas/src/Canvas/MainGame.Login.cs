/*
 * Draws the feature settings list, the queue screen and the login screen, and runs per-frame
 * upkeep for muting and for the saved chat log. UpdateFrame checks whether audio should be muted,
 * then batches chat lines that reach chatHistory through the messageLog.Added handler and appends
 * them to one text file per day. Login starts on the thread pool through LoginFlow or
 * DeviceLinkFlow. ProcessPendingActions later takes sessionToken and pendingUrl, clearing each
 * before acting on it, and continues through ResumeLogin. Session failures tear down gameSession
 * and go back through BeginConnect. DrawSplash leaves a sprite batch open, so every screen that
 * calls it must end the batch itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Region;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Works in two passes over the visible features. The first pass filters rows and measures
    /// their heights to get the total content height for scrolling. The second pass draws only the
    /// rows that overlap the clipped list, offset by the scroll value. At most one toggle change
    /// and one slider change are applied per frame, after the loop ends; a later row in the same
    /// frame overwrites an earlier one.
    /// </summary>
    private void DrawFilterList(Rectangle bounds, int x, int width)
    {
        // num is the height of the two bottom buttons, and bottom is their top edge. The list area
        // is sized to stop above them.
        int num = ui.A(42f);
        int bottom = bounds.Bottom - num - ui.A(12f);
        Rectangle searchRect = new Rectangle(x, bounds.Y + ui.A(54f), width, ui.A(34f));
        bool flag = UiRenderer.Contains(searchRect, pointerPosition);
        ui.RoundRect(searchRect, isLinkEdit ? UiRenderer.Cyan(110) : (flag ? UiRenderer.Cyan(72) : UiRenderer.Steel(70)), ui.A(7f));
        ui.RoundRect(new Rectangle(searchRect.X + ui.A(1f), searchRect.Y + ui.A(1f), searchRect.Width - ui.A(2f), searchRect.Height - ui.A(2f)), new Color(12, 16, 26, 235), ui.A(6f));
        float num2 = searchRect.X + ui.A(10f);
        float num3 = searchRect.Y + ui.A(8f);
        DrawTextField(inputBuffer, isLinkEdit, num2, num3, 13f, Localize("\uac80\uc0c9"), new Color(140, 150, 164), searchRect);
        // A click inside the search box starts editing inputBuffer if it is not already being
        // edited. It also places the caret under the pointer. clickPending is cleared so no later
        // widget in this frame acts on the same click.
        if (clickPending && flag)
        {
            if (!isLinkEdit)
            {
                BeginLinkEdit();
            }
            clickPending = false;
            SetCaretFromPoint(inputBuffer, num2, pointerPosition.X, 13f);
        }
        Rectangle toggleRect = new Rectangle(x, searchRect.Bottom + ui.A(6f), width, ui.A(40f));
        // In this method isTyping works as a filter that keeps only rows for which
        // IsFeatureChanged is true. trackTimer is the list's scroll offset, so resetting it sends
        // the list back to the top whenever the filter changes.
        if (ui.Toggle(toggleRect, Localize("\ucf1c\ub454 \uac83\ub9cc \ubcf4\uae30"), isTyping, 16f))
        {
            isTyping = !isTyping;
            trackTimer = 0f;
        }
        int num4 = toggleRect.Bottom + ui.A(8f);
        Rectangle listRect = new Rectangle(x, num4, width, Math.Max(ui.A(40f), bottom - ui.A(10f) - num4));
        int num5 = ui.A(6f);
        // num6 is the description width for toggle rows, leaving room beside the text for the
        // toggle. num7 is the wider description width for slider rows. Both are floored at
        // ui.A(40f) so narrow panels still get a usable width.
        int num6 = Math.Max(ui.A(40f), width - ui.A(14f) - ui.A(8f) - ui.A(46f) - ui.A(14f));
        string text = inputBuffer.Text.Trim();
        int num7 = Math.Max(ui.A(40f), width - ui.A(28f));
        int num8 = ui.A(40f);
        // Each tuple holds the item, its localized label, its localized description, whether it is
        // changed, and the measured row height. All five are reused in the drawing pass.
        List<(LabItem, string, string, bool, int)> list = new List<(LabItem, string, string, bool, int)>();
        int num9 = 0;
        foreach (LabItem item in GetVisibleFeatureOptions())
        {
            bool flag2 = IsFeatureChanged(item);
            if (isTyping && !flag2)
            {
                continue;
            }
            string text2 = Localize(item.Label);
            string text3 = Localize(item.Description);
            if (!MatchesFilter(text2, text3, text))
            {
                continue;
            }
            int rowWidth = (item.IsSlider ? num7 : num6);
            // A row is as tall as its header space, plus its wrapped description, plus padding,
            // and never shorter than ui.A(52f). Slider rows then add num8 for the slider track
            // below the text.
            int num10 = Math.Max(ui.A(52f), ui.A(30f) + (int)ui.MeasureWrappedHeight(text3, rowWidth, 11.5f) + ui.A(10f));
            if (item.IsSlider)
            {
                num10 += num8;
            }
            list.Add((item, text2, text3, flag2, num10));
            // num9 totals the row heights plus one gap num5 after each row. The trailing gap is
            // removed below, so three rows of height h give 3h + 2·num5.
            num9 += num10 + num5;
        }
        if (list.Count > 0)
        {
            num9 -= num5;
        }
        // The fixed id 32300 identifies this scroll area. trackTimer is passed by reference, and
        // its value afterwards is the offset used to place the first row.
        ui.ScrollArea(32300, listRect, (float)num9, ref trackTimer);
        Rectangle rectangle = ui.BeginClip(listRect);
        if (list.Count == 0)
        {
            // Which empty-list message appears depends on whether the changed-only filter is on
            // with an empty search, or a search text is present.
            ui.DrawTextCentered(isTyping && text.Length == 0 ? Localize("\ucf1c\ub454 \ud56d\ubaa9\uc774 \uc5c6\uc5b4\uc694") : Localize("\uac80\uc0c9 \uacb0\uacfc\uac00 \uc5c6\uc5b4\uc694"), listRect, 13f, new Color(150, 160, 172));
        }
        // num11 is the top of the current row. It starts above listRect by the scroll offset and
        // advances for every row, drawn or not, so the rows below keep their positions.
        int num11 = listRect.Y - (int)trackTimer;
        string text4 = null;
        bool flag3 = false;
        string text5 = null;
        int value = 0;
        int num12 = 0;
        foreach (var item2 in list)
        {
            var (result, text6, text7, flag4, num13) = item2;
            Rectangle rowRect = new Rectangle(listRect.X, num11, listRect.Width, num13);
            // Each row gets widget id 32400 plus its index among the filtered rows. Changing the
            // filter or search can therefore give a feature a different id.
            int num14 = 32400 + num12++;
            // Rows wholly above or below the list area are skipped for both drawing and input.
            if (rowRect.Bottom >= listRect.Y && rowRect.Y <= listRect.Bottom)
            {
                if (result.IsSlider)
                {
                    ui.RoundRect(rowRect, UiRenderer.Premul(8, 12, 22, 46), ui.A(9f));
                    ui.RoundRect(new Rectangle(rowRect.X + ui.A(1f), rowRect.Y + ui.A(1f), rowRect.Width - ui.A(2f), rowRect.Height - ui.A(2f)), UiRenderer.Premul(6, 10, 20, 62), Math.Max(1, ui.A(9f) - ui.A(1f)));
                    ui.DrawText(text6, new Vector2(rowRect.X + ui.A(14f), rowRect.Y + ui.A(8f)), 14f, flag4 ? Color.White : new Color(206, 216, 228));
                    ui.DrawWrappedText(text7, new Rectangle(rowRect.X + ui.A(14f), rowRect.Y + ui.A(28f), num7, num13 - ui.A(32f) - num8), 11.5f, new Color(150, 162, 178));
                    int num15 = GetFeatureValue(result.Key);
                    float num16 = num15;
                    Rectangle rectangle2 = new Rectangle(rowRect.X + ui.A(6f), rowRect.Bottom - num8, rowRect.Width - ui.A(12f), num8);
                    // The slider is drawn and takes input only when its track lies fully inside
                    // the list area. A row that is partly scrolled out still shows its text but
                    // has no slider.
                    if (rectangle2.Y >= listRect.Y && rectangle2.Bottom <= listRect.Bottom && ui.Slider(num14, rectangle2, "", ref num16, result.Min, result.Max, num15.ToString(), 14f))
                    {
                        // The slider's float value is rounded to an int, and a change is recorded
                        // only if it differs from the stored value. Small drags within the same
                        // integer therefore cause no write.
                        int num17 = (int)MathF.Round(num16);
                        if (num17 != num15)
                        {
                            text5 = result.Key;
                            value = num17;
                        }
                    }
                }
                else
                {
                    // A toggle click counts only when the pointer is inside listRect. This keeps
                    // the hidden part of a row that extends past the clip from reacting.
                    if (ui.Toggle(rowRect, "", flag4, 16f) && UiRenderer.Contains(listRect, pointerPosition))
                    {
                        text4 = result.Key;
                        flag3 = !flag4;
                    }
                    ui.DrawText(text6, new Vector2(rowRect.X + ui.A(14f), rowRect.Y + ui.A(8f)), 14f, flag4 ? Color.White : new Color(206, 216, 228));
                    ui.DrawWrappedText(text7, new Rectangle(rowRect.X + ui.A(14f), rowRect.Y + ui.A(28f), num6, num13 - ui.A(32f)), 11.5f, new Color(150, 162, 178));
                }
            }
            num11 += num13 + num5;
        }
        ui.EndClip(rectangle);
        ui.DrawScrollHint(listRect, (float)num9, trackTimer, elapsedTime);
        if (text4 != null)
        {
            SetFeatureEnabled(text4, flag3);
        }
        if (text5 != null)
        {
            SetFeatureValue(text5, value);
        }
        // Dirty settings are flushed only once the pointer is released, so dragging a slider does
        // not write settings on every frame.
        if (settingsDirty && !pointerDown)
        {
            FlushSettings(true);
        }
        // The two bottom buttons split the width evenly, with a ui.A(10f) gap between them. The
        // second button also sets currentMode to InputState.UpperA.
        int width2 = (width - ui.A(10f)) / 2;
        if (ui.TextButton(new Rectangle(x, bottom, width2, num), Localize("\ub4a4\ub85c"), 15f))
        {
            StopTextInput();
            FlushSettings(true);
        }
        if (ui.TextButton(new Rectangle(x + width2 + ui.A(10f), bottom, width2, num), Localize("\ub2eb\uae30"), 15f))
        {
            StopTextInput();
            FlushSettings(true);
            currentMode = InputState.UpperA;
        }
    }

    private void UpdateFrame(float deltaTime)
    {
        UpdateMuteState();
        UpdateChatLog(deltaTime);
    }

    /// <summary>
    /// Mute is only considered off mobile platforms. It applies when the window is minimized with
    /// muteOnMinimize on, or when the game is inactive and not the foreground process with
    /// soundOnlyActive on. VoiceSink is called only when the result differs from muteApplied, so it
    /// sees each change once.
    /// </summary>
    private void UpdateMuteState()
    {
        bool flag = false;
        if (!IsMobilePlatform())
        {
            if (IsFeatureEnabled("muteOnMinimize") && WindowInterop.IsMinimized(base.Window.Handle))
            {
                flag = true;
            }
            if (IsFeatureEnabled("soundOnlyActive") && !base.IsActive && !IsForegroundProcess())
            {
                flag = true;
            }
        }
        if (flag != muteApplied)
        {
            muteApplied = flag;
            VoiceSink?.A(flag);
        }
    }

    /// <summary>
    /// On platforms other than Windows this defers to the IsForeground delegate and returns false
    /// when no delegate is set. On Windows it compares the process id that owns the foreground
    /// window with this process. It returns false if there is no foreground window or the native
    /// entry point cannot be found.
    /// </summary>
    private static bool IsForegroundProcess()
    {
        if (!OperatingSystem.IsWindows())
        {
            return IsForeground?.Invoke() ?? false;
        }
        try
        {
            IntPtr intPtr = GetForegroundWindow();
            if (intPtr == IntPtr.Zero)
            {
                return false;
            }
            GetWindowThreadProcessId(intPtr, out var processId);
            return processId == Environment.ProcessId;
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static string GetChatLogDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvinex", "채팅기록");
    }

    private static string GetChatLogPath(DateTime date)
    {
        // There is one log file per day, named yyyy-MM-dd.txt. Because of this format, an ordinal
        // sort of the file names is also a chronological sort.
        return Path.Combine(GetChatLogDirectory(), date.ToString("yyyy-MM-dd") + ".txt");
    }

    private static string FormatChatLine(LogBuffer.LogEntry entry)
    {
        // The title prefix is added only when the title is non-empty. The timestamp is the time of
        // formatting, not of the message. Line breaks become spaces so every entry takes exactly
        // one line, which LoadChatHistory relies on when it reads the file line by line.
        string text = (((entry.Title.Length > 0) ? (entry.Title + ": " + entry.Message) : entry.Message));
        return "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text.Replace('\n', ' ').Replace('\r', ' ');
    }

    /// <summary>
    /// On the first call this subscribes to messageLog.Added once, and it restores history once
    /// when both saving and restoring are enabled. After that, pending lines are flushed when 40
    /// have built up or when the timer reaches 2 seconds. The timer only runs while lines are
    /// pending and restarts from zero when none are.
    /// </summary>
    private void UpdateChatLog(float deltaTime)
    {
        if (!chatLogHooked)
        {
            chatLogHooked = true;
            messageLog.Added += OnChatMessage;
        }
        if (!chatHistoryRestored)
        {
            chatHistoryRestored = true;
            if (IsFeatureEnabled("chatLogSave") && IsFeatureEnabled("chatLogRestore"))
            {
                LoadChatHistory();
            }
        }
        if (chatHistory.Count == 0)
        {
            chatFlushTimer = 0f;
            return;
        }
        chatFlushTimer += deltaTime;
        if (chatHistory.Count >= 40 || chatFlushTimer >= 2f)
        {
            FlushChatLog();
        }
    }

    private void OnChatMessage(LogBuffer.LogEntry entry)
    {
        // Lines added during a restore are skipped so that restored history is not written back to
        // the file again. chatHistory is guarded by chatLogLock, which FlushChatLog also takes.
        if (!restoringChatHistory && IsFeatureEnabled("chatLogSave"))
        {
            lock (chatLogLock)
            {
                chatHistory.Add(FormatChatLine(entry));
            }
        }
    }

    private void FlushChatLog()
    {
        string[] array;
        // The pending lines are copied and cleared under the lock, and the file write happens
        // outside it. If the write fails, the exception is swallowed and that batch is not written
        // again.
        lock (chatLogLock)
        {
            if (chatHistory.Count == 0)
            {
                chatFlushTimer = 0f;
                return;
            }
            array = chatHistory.ToArray();
            chatHistory.Clear();
        }
        chatFlushTimer = 0f;
        try
        {
            Directory.CreateDirectory(GetChatLogDirectory());
            File.AppendAllLines(GetChatLogPath(DateTime.Now), array, System.Text.Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads at most the five newest log files, walking from the newest file and the last line
    /// backwards. It collects up to 150 non-empty lines, then reverses them into oldest-first
    /// order. For example, if the newest file has 100 lines and the one before has 80, all 100 are
    /// taken plus the last 50 of the older file. Any error while listing or reading cancels the
    /// whole restore.
    /// </summary>
    private void LoadChatHistory()
    {
        List<string> list;
        try
        {
            string path = GetChatLogDirectory();
            if (!Directory.Exists(path))
            {
                return;
            }
            List<string> list2 = new List<string>(Directory.GetFiles(path, "*.txt"));
            list2.Sort(StringComparer.Ordinal);
            list = new List<string>();
            for (int num = list2.Count - 1; num >= 0 && list.Count < 150 && list2.Count - num <= 5; num--)
            {
                string[] array = File.ReadAllLines(list2[num]);
                for (int num2 = array.Length - 1; num2 >= 0 && list.Count < 150; num2--)
                {
                    if (array[num2].Length > 0)
                    {
                        list.Add(array[num2]);
                    }
                }
            }
            if (list.Count == 0)
            {
                return;
            }
            list.Reverse();
        }
        catch
        {
            return;
        }
        // restoringChatHistory stays set while the header and restored lines are added, so
        // OnChatMessage ignores them. The finally block clears the flag even if Add throws.
        restoringChatHistory = true;
        try
        {
            messageLog.Add("", Localize("이전 대화"), DisabledColor, 0);
            foreach (string item in list)
            {
                messageLog.Add("", item, DisabledColor, 0);
            }
        }
        finally
        {
            restoringChatHistory = false;
        }
    }

    public bool IsQueued()
    {
        return isInCutscene;
    }

    /// <summary>
    /// Records the place being queued for and resets the place grid scroll. IsQueued reports
    /// isInCutscene, which this sets.
    /// </summary>
    private void EnterQueue(string place)
    {
        isInCutscene = true;
        queuePlace = place;
        placeGridScroll = 0f;
    }

    private void LeaveQueue()
    {
        if (isInCutscene)
        {
            isInCutscene = false;
            placeGridScroll = 0f;
        }
    }

    /// <summary>
    /// Rebuilds emoteIcons from every map entry on each call. Each texture comes from activeDialog
    /// by key, falling back to dialogPanel by key plus ".jpg", and may be null if neither has it.
    /// </summary>
    private void RefreshServerThumbnails()
    {
        emoteIcons.Clear();
        dialogPanel?.ProcessQueue();
        for (int i = 0; i < GetMapCount(); i++)
        {
            var (key, item) = GetMapEntry(i);
            List<(Texture2D, string)> list = emoteIcons;
            Texture2D item2 = activeDialog?.GetTexture(key) ?? dialogPanel?.GetTexture(key + ".jpg");
            list.Add((item2, item));
        }
    }

    /// <summary>
    /// DrawSplash leaves a sprite batch open, and this method closes it after the queue panel is
    /// drawn.
    /// </summary>
    private void DrawLoadingScreen(Viewport viewport)
    {
        DrawSplash(viewport, out var _, -ui.A(170f));
        DrawQueueScreen(viewport);
        spriteBatch.End();
    }

    private void DrawQueueScreen(Viewport viewport)
    {
        int num = ui.A(122f);
        int num2 = ui.A(108f);
        int num3 = 3;
        // The panel is wide enough for three card columns plus padding, and its width and height
        // are clamped to fit inside the viewport. It is centred, then shifted down by ui.A(30f) to
        // clear the title.
        int num4 = Math.Min(num3 * num + ui.A(36f), viewport.Width - ui.A(20f));
        int num5 = Math.Min(ui.A(500f), viewport.Height - ui.A(24f));
        Rectangle panel = new Rectangle((viewport.Width - num4) / 2, (viewport.Height - num5) / 2 + ui.A(30f), num4, num5);
        ui.IsStablePressTarget(panel);
        int x = panel.X + ui.A(12f);
        int num6 = panel.Width - ui.A(24f);
        int num7 = panel.Y + ui.A(10f);
        string text = ((queuePlace.Length > 0) ? Translate(queuePlace) : "");
        ui.DrawTextCentered((text.Length > 0) ? LocalizeFormat("지금 {0}가 붐벼요", text) : Localize("지금 그곳이 붐벼요"), new Rectangle(x, num7, num6, ui.A(24f)), 17f, new Color(255, 200, 120));
        num7 += ui.A(26f);
        ui.DrawTextCentered((queuePosition > 0) ? LocalizeFormat("입장 대기 {0}번째 — 자리가 나면 자동으로 들어가요", queuePosition) : Localize("어디로 갈까요?"), new Rectangle(x, num7, num6, ui.A(20f)), 13f, new Color(180, 200, 225));
        num7 += ui.A(24f);
        int num8 = ui.A(44f);
        Rectangle grid = new Rectangle(x, num7, num6, panel.Bottom - ui.A(12f) - num8 - ui.A(8f) - num7);
        RefreshServerThumbnails();
        // CardGrid returns the index of the chosen card, or a negative value when nothing was
        // chosen. A choice travels to that map's code and plays its effect.
        int num9 = ui.CardGrid(21, grid, emoteIcons, ref placeGridScroll, num3, num, num2);
        if (num9 >= 0)
        {
            gameSession?.TravelTo(GetMapEntry(num9).Item1);
            PlayEffectForCode(GetMapEntry(num9).Item1);
        }
        Rectangle button = new Rectangle(x, panel.Bottom - ui.A(12f) - num8, num6, num8);
        // While queuePosition is positive, the bottom button cancels the queue and resets the
        // position locally. Otherwise it tells the session to keep waiting.
        if (queuePosition > 0)
        {
            if (ui.TextButton(button, (text.Length > 0) ? LocalizeFormat("{0} 대기 취소", text) : Localize("대기 취소"), 15f))
            {
                gameSession?.LeaveQueue();
                queuePosition = 0;
            }
        }
        else if (ui.Button(button, (text.Length > 0) ? LocalizeFormat("{0}에서 그냥 기다릴래요", text) : Localize("그냥 기다릴래요"), 15f))
        {
            gameSession?.KeepWaiting();
        }
    }

    /// <summary>
    /// Resets the login screen to its starting state for the given server. isMenuOpen2 is the flag
    /// ProcessPendingActions requires before it does anything.
    /// </summary>
    private void BeginConnect(string url)
    {
        isMenuOpen2 = true;
        serverUrl = url;
        linkCode = "";
        deleteResultMessage = null;
        sessionToken = null;
        askingBirthDate = false;
    }

    /// <summary>
    /// Errors from Logout are ignored so the reset always completes. The server address comes from
    /// an environment variable unless that is blank or equals "off" in any letter case, in which
    /// case the built-in address is used.
    /// </summary>
    private void ResetConnection()
    {
        try
        {
            gameSession?.Logout();
        }
        catch
        {
        }
        gameSession = null;
        isLoggedIn = false;
        isReady = false;
        currentMode = InputState.UpperA;
        isBusy = false;
        isBusy3 = false;
        string text = Environment.GetEnvironmentVariable("GARVINEX_SERVER");
        if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "off", StringComparison.OrdinalIgnoreCase))
        {
            text = "wss://game.service.example:5300/ws";
        }
        BeginConnect(text);
    }

    /// <summary>
    /// Clears the saved account before reconnecting, unlike HandleDuplicateLogin, which keeps it.
    /// Both reuse serverUrl when it is non-empty.
    /// </summary>
    private void HandleSessionExpired()
    {
        ClearAccount();
        gameSession?.Dispose();
        gameSession = null;
        isLoggedIn = false;
        isReady = false;
        BeginConnect((serverUrl.Length > 0) ? serverUrl : "wss://game.service.example:5300/ws");
        deleteResultMessage = Localize("로그인이 만료되었습니다. 다시 로그인해주세요.");
    }

    private void HandleDuplicateLogin()
    {
        gameSession?.Dispose();
        gameSession = null;
        isLoggedIn = false;
        isReady = false;
        BeginConnect((serverUrl.Length > 0) ? serverUrl : "wss://game.service.example:5300/ws");
        deleteResultMessage = Localize("다른 기기에서 접속했습니다. 한 계정은 한 곳에서만 플레이할 수 있어요.");
    }

    private void HandleUnderage()
    {
        // The reason is read before the session is disposed and nulled, because it is no longer
        // reachable after that.
        bool underage = gameSession?.GetReason() == "underage";
        gameSession?.Dispose();
        gameSession = null;
        isLoggedIn = false;
        isReady = false;
        birthDateRequired = true;
        BeginConnect((serverUrl.Length > 0) ? serverUrl : "wss://game.service.example:5300/ws");
        // An explicit underage result shows the age limit and offers no birthdate entry. Any other
        // result asks for a birthdate. birthDateRequired makes a later guest start ask for the birthdate again.
        if (underage)
        {
            deleteResultMessage = LocalizeFormat("조이톡은 만 {0}세 이상만 이용할 수 있어요.", 16);
            return;
        }
        askingBirthDate = true;
        tagInput.Clear();
        deleteResultMessage = Localize("생년월일을 입력하면 이어서 시작할 수 있어요.");
    }

    /// <summary>
    /// Does nothing unless the login screen state is active. Each pending value is nulled before it
    /// is acted on, so it is handled only once.
    /// </summary>
    private void ProcessPendingActions()
    {
        if (!isMenuOpen2)
        {
            return;
        }
        string url = pendingUrl;
        if (url != null)
        {
            pendingUrl = null;
            OpenUrl(url);
        }
        string text = sessionToken;
        if (text != null)
        {
            sessionToken = null;
            DoNothing();
            // The token is stored only on mobile or when auto login is on. Otherwise any saved
            // account is cleared and the token is kept in accountToken.
            if (IsMobilePlatform() || AutoLoginOn)
            {
                SaveAccount(text);
            }
            else
            {
                ClearAccount();
                accountToken = text;
            }
            SaveSettings();
            ResumeLogin();
        }
    }

    /// <summary>
    /// Cancels any running device-link flow and leaves the login screen state. If streamActive is
    /// set, the connection is deferred by storing serverUrl in pendingLoad; otherwise it connects
    /// at once.
    /// </summary>
    private void ResumeLogin()
    {
        deviceLinkCancel?.Cancel();
        deviceLinkCancel = null;
        isMenuOpen2 = false;
        SaveSettings();
        if (streamActive)
        {
            pendingLoad = serverUrl;
        }
        else
        {
            Connect(serverUrl);
        }
    }

    private static void DoNothing()
    {
    }

    private void TryStartLogin()
    {
        // loginRunning blocks a second submit while a login is running.
        if (loginRunning)
        {
            return;
        }
        // The email or ID is trimmed but the password is used as typed. Both must be non-empty,
        // and a device id must be available, before the background login flow starts. loginRunning
        // is not cleared by this method.
        string text = titleInput.Text.Trim();
        string text2 = subtitleInput.Text;
        if (text.Length == 0 || text2.Length == 0)
        {
            deleteResultMessage = Localize("이메일(아이디)과 비밀번호를 입력해주세요.");
            return;
        }
        string text3 = GetOrCreateDeviceId();
        if (text3.Length == 0)
        {
            deleteResultMessage = Localize("기기 저장소에 접근할 수 없습니다.");
            return;
        }
        loginRunning = true;
        deleteResultMessage = null;
        CancelPendingInput();
        LoginFlow loginFlow = new LoginFlow();
        loginFlow.Owner = this;
        loginFlow.Email = text;
        loginFlow.Password = text2;
        loginFlow.DeviceId = text3;
        Task.Run(new Func<Task>(loginFlow.Run));
    }

    /// <summary>
    /// If any of the three text fields is being edited, ActiveSession is closed first. Then all
    /// three editing flags are cleared.
    /// </summary>
    private void CancelPendingInput()
    {
        if (isPanelOpen2 || isDragging4 || isTagEdit)
        {
            ActiveSession?.Close();
        }
        isPanelOpen2 = (isDragging4 = (isTagEdit = false));
    }

    private void SubmitBirthDate()
    {
        string text = tagInput.Text.Trim();
        // The input is accepted only if it is exactly eight characters, parses exactly as
        // yyyyMMdd, has a year of 1900 or later, and is not after today.
        if (text.Length != 8 || !DateTime.TryParseExact(text, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result) || result.Year < 1900 || result > DateTime.Today)
        {
            deleteResultMessage = Localize("생년월일 8자리를 정확히 입력해주세요.");
            return;
        }
        // Age in whole years is the year difference, minus one if this year's birthday has not yet
        // come. On the day before a 16th birthday, the difference of 16 becomes 15 and the entry
        // is rejected. A birthday on February 29 counts as reached on February 28 in non-leap
        // years, because that is how AddYears behaves.
        int num = DateTime.Today.Year - result.Year;
        if (DateTime.Today < result.AddYears(num))
        {
            num--;
        }
        if (num < 16)
        {
            deleteResultMessage = LocalizeFormat("조이톡은 만 {0}세 이상만 이용할 수 있어요.", 16);
            return;
        }
        birthDate = result.ToString("yyyy-MM-dd");
        askingBirthDate = false;
        CancelPendingInput();
        ResumeLogin();
    }

    /// <summary>
    /// Enter, whether carriage return or line feed, submits the birthdate. Any other character is
    /// inserted into tagInput and clears the error message.
    /// </summary>
    private void HandleTextInput(char ch)
    {
        if (ch == '\r' || ch == '\n')
        {
            SubmitBirthDate();
        }
        else
        {
            tagInput.InsertChar(ch);
            deleteResultMessage = null;
        }
    }

    /// <summary>
    /// The cancellation source is kept in deviceLinkCancel so that ResumeLogin or the on-screen
    /// cancel button can stop the flow. The token is passed both to the flow and to Task.Run, so a
    /// cancel issued before the task starts skips it.
    /// </summary>
    private void StartSocialLogin(bool register = false)
    {
        // A non-empty linkCode means a link code is already on screen, so a second flow is not started.
        if (linkCode.Length > 0)
        {
            return;
        }
        deleteResultMessage = null;
        string text = GetOrCreateDeviceId();
        if (text.Length == 0)
        {
            deleteResultMessage = Localize("기기 저장소에 접근할 수 없습니다.");
            return;
        }
        deviceLinkCancel = new CancellationTokenSource();
        CancellationToken token = deviceLinkCancel.Token;
        DeviceLinkFlow deviceLinkFlow = new DeviceLinkFlow();
        deviceLinkFlow.Owner = this;
        deviceLinkFlow.RegisterAfterLink = register;
        deviceLinkFlow.DeviceId = text;
        deviceLinkFlow.CancelToken = token;
        Task.Run(new Func<Task>(deviceLinkFlow.Run), token);
    }

    /// <summary>
    /// Only absolute http or https URLs are opened, through the shell. Other schemes are ignored,
    /// and any failure to start the process is swallowed.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Draws in three batches: the background, then a pulsing glow with overlayBlend whose strength
    /// swings between 0.1 and 0.3, then a plain batch that begins the UI frame and stays open for
    /// the caller to end. An offset of 0 means the default of -ui.A(120f), so a title exactly at
    /// the centre cannot be requested.
    /// </summary>
    private void DrawSplash(Viewport viewport, out Vector2 center, int offset = 0)
    {
        BuildTextures();
        center = new Vector2((float)viewport.Width / 2f, (float)viewport.Height / 2f);
        if (offset == 0)
        {
            offset = -ui.A(120f);
        }
        float num = MathF.Sqrt(viewport.Width * viewport.Width + viewport.Height * viewport.Height);
        spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, null, null, null);
        spriteBatch.Draw(backgroundTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);
        spriteBatch.End();
        spriteBatch.Begin(SpriteSortMode.Deferred, overlayBlend, SamplerState.LinearClamp, null, null, null);
        float num2 = 0.2f + 0.1f * MathF.Sin(elapsedTime * 0.7f);
        DrawGlowSprite(center + new Vector2(0f, (float)(-viewport.Height) * 0.06f), num * 0.95f, new Color(70, 130, 220) * num2);
        spriteBatch.End();
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
        float num3 = uiScaler.GetLayoutScale(viewport) * uiScale;
        ui.BeginFrame(spriteBatch, base.GraphicsDevice, pixelTexture, fontSystem, num3, pointerPosition, clickPosition, pointerDown, clickPending, borderWidth);
        FontSystem titleFonts = fallbackFontSystem ?? fontSystem;
        if (titleFonts != null)
        {
            DrawCenteredText(titleFonts.GetFont((int)(34f * ui.FontScale())), Localize("조이톡"), new Vector2(center.X, center.Y + offset), Color.White);
        }
    }

    private void DrawLoginScreen(Viewport viewport)
    {
        int num = Math.Min(ui.A(320f), viewport.Width - ui.A(24f));
        // Panel height depends on the current state. Unaccepted terms use GetContentWidth(), a
        // shown link code uses ui.A(210f), and birthdate entry uses ui.A(200f). The main form uses
        // ui.A(344f), plus ui.A(42f) off mobile for the auto-login toggle.
        int num2 = (IsTermsAccepted() ? ((linkCode.Length <= 0) ? (askingBirthDate ? ui.A(200f) : (ui.A(344f) + (IsMobilePlatform() ? 0 : ui.A(42f)))) : ui.A(210f)) : GetContentWidth());
        int num3 = ui.A(46f);
        int num4 = ui.A(24f);
        // The header, the gap and the panel are centred vertically as one block. scroll is then
        // the offset from the screen centre that places the splash title in the middle of the
        // header slot.
        int num5 = (int)((float)viewport.Height / 2f) - (num3 + num4 + num2) / 2;
        int scroll = num5 + num3 / 2 - (int)((float)viewport.Height / 2f);
        DrawSplash(viewport, out var _, scroll);
        // hitRects is cleared at the start of each frame, and CancelLoginOnClickOutside reads it
        // at the end of the frame.
        hitRects.Clear();
        Rectangle rectangle = new Rectangle((viewport.Width - num) / 2, num5 + num3 + num4, num, num2);
        ui.DrawDefaultPanel(rectangle);
        int x = rectangle.X + ui.A(16f);
        int num6 = num - ui.A(32f);
        int num7 = rectangle.Y + ui.A(14f);
        int num8 = ui.A(42f);
        if (!IsTermsAccepted())
        {
            DrawTermsDialog(rectangle, x, num7, num6, num8);
        }
        else if (linkCode.Length > 0)
        {
            ui.DrawTextCentered(Localize("브라우저에서 로그인 후 승인해주세요"), new Rectangle(x, num7, num6, ui.A(20f)), 13.5f, UiRenderer.TextLight);
            num7 += ui.A(26f);
            Rectangle rectangle2 = new Rectangle(x, num7, num6, ui.A(52f));
            ui.RoundRect(rectangle2, new Color(22, 26, 34), ui.A(10f));
            ui.DrawTextCentered(FormatCode(linkCode), rectangle2, 26f, new Color(120, 220, 255));
            num7 += rectangle2.Height + ui.A(8f);
            ui.DrawWrappedText(Localize("joy-talk.com/link 에서 위 코드를 입력해도 됩니다.\n승인되면 자동으로 시작해요."), new Rectangle(x, num7, num6, ui.A(36f)), 11.5f, new Color(205, 214, 226));
            if (ui.TextButton(new Rectangle(x, rectangle.Bottom - num8 - ui.A(12f), num6, num8), Localize("취소")))
            {
                deviceLinkCancel?.Cancel();
                deviceLinkCancel = null;
                linkCode = "";
                deleteResultMessage = null;
            }
        }
        else if (askingBirthDate)
        {
            ui.DrawTextCentered(Localize("생년월일 확인"), new Rectangle(x, num7, num6, ui.A(20f)), 13.5f, UiRenderer.TextLight);
            num7 += ui.A(26f);
            ui.DrawWrappedText(LocalizeFormat("조이톡은 만 {0}세부터 이용할 수 있어요.\n게스트로 시작하려면 생년월일을 입력해주세요.", 16), new Rectangle(x, num7, num6, ui.A(36f)), 11.5f, new Color(205, 214, 226));
            num7 += ui.A(44f);
            DrawTextInput(tagInput, ref isTagEdit, () => { }, x, num7, num6, Localize("생년월일 8자리 (예: 20100215)"), false, Placement.Custom);
            int num9 = (num6 - ui.A(8f)) / 2;
            int y = rectangle.Bottom - num8 - ui.A(12f);
            if (ui.TextButton(new Rectangle(x, y, num9, num8), Localize("뒤로")))
            {
                CancelPendingInput();
                askingBirthDate = false;
                deleteResultMessage = null;
            }
            if (ui.TextButton(new Rectangle(x + num9 + ui.A(8f), y, num9, num8), Localize("시작하기")))
            {
                SubmitBirthDate();
            }
        }
        else
        {
            num7 += ui.A(4f);
            ui.DrawTextCentered(Localize("조이톡 계정으로 시작해요"), new Rectangle(x, num7, num6, ui.A(20f)), 14f, UiRenderer.TextLight);
            num7 += ui.A(32f);
            num7 = DrawTextInput(titleInput, ref isPanelOpen2, StopDragging, x, num7, num6, Localize("이메일 또는 아이디"), false, Placement.Default);
            num7 = DrawTextInput(subtitleInput, ref isDragging4, ClosePanel, x, num7, num6, Localize("비밀번호"), true, Placement.Default);
            if (!IsMobilePlatform())
            {
                if (ui.Toggle(new Rectangle(x, num7, num6, ui.A(32f)), Localize("자동 로그인 (공용 PC에선 해제)"), AutoLoginOn, 13f))
                {
                    AutoLoginOn = !AutoLoginOn;
                }
                num7 += ui.A(42f);
            }
            if (ui.PrimaryButton(new Rectangle(x, num7, num6, num8), loginRunning ? Localize("로그인 중...") : Localize("로그인")))
            {
                TryStartLogin();
            }
            num7 += num8 + ui.A(14f);
            if (ui.TextButton(new Rectangle(x, num7, num6, num8), Localize("소셜·웹으로 로그인")))
            {
                CancelPendingInput();
                StartSocialLogin();
            }
            num7 += num8 + ui.A(8f);
            if (ui.TextButton(new Rectangle(x, num7, num6, num8), Localize("회원가입")))
            {
                CancelPendingInput();
                StartSocialLogin(register: true);
            }
            num7 += num8 + ui.A(8f);
            if (ui.TextButton(new Rectangle(x + num6 / 4, num7, num6 / 2, ui.A(30f)), Localize("게스트로 시작"), 13f))
            {
                CancelPendingInput();
                // Guest start asks for a birthdate when there is no saved device or when a past
                // underage result set birthDateRequired. Otherwise it resumes login directly.
                if (!HasSavedDevice() || birthDateRequired)
                {
                    askingBirthDate = true;
                    deleteResultMessage = null;
                }
                else
                {
                    ResumeLogin();
                }
            }
        }
        if (deleteResultMessage != null)
        {
            ui.DrawTextCentered(deleteResultMessage, new Rectangle(x, rectangle.Bottom + ui.A(8f), num6, ui.A(18f)), 12f, new Color(235, 110, 90));
        }
        // The version label sits below the panel and moves further down when an error message
        // occupies the space under it.
        int num10 = rectangle.Bottom + ui.A((deleteResultMessage != null) ? 30f : 10f);
        DrawVersionLabel(new Rectangle(x, num10, num6, ui.A(18f)), 11.5f);
        int width = Math.Min(ui.A(420f), viewport.Width - ui.A(24f));
        DrawNotice(new Rectangle((viewport.Width - width) / 2, num10 + ui.A(32f), width, ui.A(60f)));
        CancelLoginOnClickOutside();
        DrawLanguageButton(viewport);
        DrawServerSelectDialog(viewport);
        spriteBatch.End();
    }

    /// <summary>
    /// On a click that is not a drag, made while a login text field is being edited, editing is
    /// cancelled unless the pointer is inside one of this frame's hitRects.
    /// </summary>
    private void CancelLoginOnClickOutside()
    {
        if (!(!clickPending || ui.IsDragging) && (isPanelOpen2 || isDragging4 || isTagEdit))
        {
            foreach (Rectangle item in hitRects)
            {
                if (UiRenderer.Contains(item, pointerPosition))
                {
                    return;
                }
            }
            CancelPendingInput();
        }
    }
}
