/*
 * Builds the social and messaging overlays and picks out CJK fonts for text rendering. The font
 * helpers find candidate files, check that a face has real outline tables and, for font
 * collections, copy out the first face as a standalone font. The panel code uses one pattern
 * throughout. A boolean flag decides whether a modal panel is drawn, Open/Close methods flip it,
 * and each Draw method does both layout and click handling every frame. Text entry has an edit
 * flag per field, and an End...Edit method closes the active input session. The note code keeps
 * one unsent body per target key in savedDrafts, so target changes must save the old draft before
 * the target fields change.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using App.Region;

namespace Canvas;

public partial class MainGame : Game
{
    /// <summary>
    /// Returns candidate paths only; apart from Android, nothing here checks that the files exist.
    /// A non-blank GARVINEX_CJKFONT replaces every platform default, and an unrecognised OS yields
    /// an empty array.
    /// </summary>
    private static string[] GetCjkFontPaths()
    {
        var custom = Environment.GetEnvironmentVariable("GARVINEX_CJKFONT");
        if (!string.IsNullOrWhiteSpace(custom))
        {
            // Only the override path is returned, even if the file is not there.
            return new[] { custom };
        }
        if (OperatingSystem.IsWindows())
        {
            var fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            return new[]
            {
                Path.Combine(fonts, "msyh.ttc"),
                Path.Combine(fonts, "msjh.ttc"),
                Path.Combine(fonts, "simsun.ttc"),
                Path.Combine(fonts, "malgun.ttf"),
                Path.Combine(fonts, "gulim.ttc"),
            };
        }
        if (OperatingSystem.IsAndroid())
        {
            return FindAndroidCjkFonts();
        }
        if (OperatingSystem.IsMacOS())
        {
            return new[] { "/System/Library/Fonts/PingFang.ttc", "/System/Library/Fonts/Hiragino Sans GB.ttc" };
        }
        if (OperatingSystem.IsLinux())
        {
            return new[] { "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc", "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf" };
        }
        return Array.Empty<string>();
    }

    private static string[] FindAndroidCjkFonts()
    {
        var found = new List<string>();
        // Fixed names are tried first and kept in this order, so earlier names are preferred by
        // whatever consumes the array.
        foreach (var name in new[] { "NotoSansCJK-Regular.ttc", "NotoSansCJKsc-Regular.otf", "NotoSansSC-Regular.otf", "NotoSansCJKjp-Regular.otf", "DroidSansFallbackFull.ttf", "DroidSansFallback.ttf" })
        {
            var path = Path.Combine("/system/fonts", name);
            if (File.Exists(path))
            {
                found.Add(path);
            }
        }
        // The directory scan runs only when no fixed name matched; a failure while enumerating
        // leaves the list empty.
        if (found.Count == 0)
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles("/system/fonts"))
                {
                    var fileName = Path.GetFileName(path);
                    if (fileName.Contains("CJK", StringComparison.OrdinalIgnoreCase)
                        || fileName.StartsWith("NotoSansSC", StringComparison.OrdinalIgnoreCase)
                        || fileName.Contains("DroidSansFallback", StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(path);
                    }
                }
            }
            catch
            {
            }
        }
        return found.ToArray();
    }

    /// <summary>
    /// Reads the font's table directory and returns false only when every record can be read and
    /// none is tagged "glyf" or "CFF ". Any short read, odd table count or exception returns true,
    /// so an unreadable file is never rejected here.
    /// </summary>
    private static bool IsSupportedTrueTypeFont(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> header = stackalloc byte[12];
            if (stream.Read(header) != 12)
            {
                return true;
            }
            long offset = 0;
            // A collection starts with the tag "ttcf"; its first face offset is the 32-bit
            // big-endian value at byte 12.
            if (header[0] == 't' && header[1] == 't' && header[2] == 'c' && header[3] == 'f')
            {
                Span<byte> first = stackalloc byte[4];
                stream.Position = 12;
                if (stream.Read(first) != 4)
                {
                    return true;
                }
                offset = BinaryPrimitives.ReadUInt32BigEndian(first);
                stream.Position = offset;
                // The 12-byte header buffer is reused for the face's own offset table, so the code
                // below reads the same fields for plain fonts and collections.
                if (stream.Read(header) != 12)
                {
                    return true;
                }
            }
            // The table count is the big-endian 16-bit value at bytes 4–5 of the offset table;
            // counts outside 1..512 are not inspected.
            int tableCount = BinaryPrimitives.ReadUInt16BigEndian(header.Slice(4, 2));
            if (tableCount <= 0 || tableCount > 512)
            {
                return true;
            }
            // Each table record is 16 bytes and starts with its 4-character tag. For example, 10
            // tables means 160 bytes are read starting at offset + 12.
            var records = new byte[16 * tableCount];
            stream.Position = offset + 12;
            if (stream.Read(records, 0, records.Length) != records.Length)
            {
                return true;
            }
            for (int i = 0; i < tableCount; i++)
            {
                var tag = System.Text.Encoding.ASCII.GetString(records, 16 * i, 4);
                if (tag == "glyf" || tag == "CFF ")
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns null when the file is missing or any read fails. A collection is reduced to its
    /// first face, and that call's own null result is passed on unchanged.
    /// </summary>
    private static byte[] LoadFontBytes(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var data = File.ReadAllBytes(path);
            if (data.Length >= 16 && data[0] == 't' && data[1] == 't' && data[2] == 'c' && data[3] == 'f')
            {
                return ExtractTtcFace(data, 0);
            }
            return data;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds one face of a collection as a standalone font: its offset table, then its table
    /// records with new offsets, then each table's bytes padded to a 4-byte boundary. An index past
    /// the face count falls back to face 0, and any bounds failure or exception returns null.
    /// </summary>
    private static byte[] ExtractTtcFace(byte[] data, int index)
    {
        try
        {
            // The face count sits at bytes 8–11 of the collection header, after the tag and
            // version.
            uint faceCount = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8, 4));
            if (faceCount == 0)
            {
                return null;
            }
            if (index >= faceCount)
            {
                index = 0;
            }
            if (12 + 4 * index + 4 > data.Length)
            {
                return null;
            }
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12 + 4 * index, 4));
            // A stored offset above int.MaxValue turns negative when cast, so the < 0 check also
            // rejects it.
            if (offset < 0 || offset + 12 > data.Length)
            {
                return null;
            }
            int tableCount = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 4, 2));
            if (tableCount <= 0 || offset + 12 + 16 * tableCount > data.Length)
            {
                return null;
            }
            // The size starts with the 12-byte header and the 16-byte records, and each table adds
            // its length rounded up to a multiple of 4.
            int size = 12 + 16 * tableCount;
            var tableOffsets = new int[tableCount];
            var tableLengths = new int[tableCount];
            for (int i = 0; i < tableCount; i++)
            {
                int record = offset + 12 + 16 * i;
                tableOffsets[i] = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(record + 8, 4));
                tableLengths[i] = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(record + 12, 4));
                if (tableOffsets[i] < 0 || tableLengths[i] < 0 || tableOffsets[i] + tableLengths[i] > data.Length)
                {
                    return null;
                }
                // (len + 3) & -4 rounds up to a multiple of 4. For example, lengths 5 and 8 with
                // two tables give 12 + 32 + 8 + 8 = 60 bytes.
                size += (tableLengths[i] + 3) & -4;
            }
            var result = new byte[size];
            data.AsSpan(offset, 12).CopyTo(result);
            int position = 12 + 16 * tableCount;
            for (int i = 0; i < tableCount; i++)
            {
                int source = offset + 12 + 16 * i;
                int target = 12 + 16 * i;
                // Only the tag and checksum (the first 8 bytes of each record) are copied; the
                // offset and length are rewritten for the new layout.
                data.AsSpan(source, 8).CopyTo(result.AsSpan(target));
                BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(target + 8, 4), (uint)position);
                BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(target + 12, 4), (uint)tableLengths[i]);
                // Tables are laid out in record order. With the lengths 5 and 8 above, the first
                // table starts at 44 and the second at 52; padding bytes stay zero because the
                // array is freshly allocated.
                data.AsSpan(tableOffsets[i], tableLengths[i]).CopyTo(result.AsSpan(position));
                position += (tableLengths[i] + 3) & -4;
            }
            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Calls Localize once for each of seven refusal captions and ignores the returned strings.
    /// </summary>
    private static void ListRefusalReasons()
    {
        Localize("초인종 거부");
        Localize("쪽지 거부");
        Localize("친구신청 거부");
        Localize("교환신청 거부");
        Localize("소환 거부");
        Localize("순간이동 거부");
        Localize("태우기 거부");
    }

    private void OpenBlockPanel()
    {
        chatOpen = true;
        ResetInputFlags();
    }

    private void CloseBlockPanel()
    {
        chatOpen = false;
    }

    /// <summary>
    /// Draws the refusal-toggle panel while chatOpen is set. Each toggle adds or removes its key in
    /// blockedTypes and sends the new state to the session.
    /// </summary>
    private void DrawBlockPanel(Viewport view)
    {
        if (!chatOpen) return;

        ui.DimScreen(view, 150);
        var rowHeight = ui.Sc(46f);
        var buttonHeight = ui.Sc(42f);
        var gap = ui.Sc(8f);
        var width = Math.Min(ui.Sc(320f), view.Width - ui.Sc(18f));
        // The preferred height fits the title area, one row per option, two buttons and a bottom
        // margin, but it never exceeds the view height minus the margin.
        var height = Math.Min(ui.Sc(74f) + rowHeight * BlockOptionNames.Length + (buttonHeight + gap) * 2 + ui.Sc(14f), view.Height - ui.Sc(18f));
        var panel = new Rectangle((view.Width - width) / 2, (view.Height - height) / 2, width, height);
        ui.DrawPanel(panel);

        ui.DrawTextCentered(Localize("차단"), new Rectangle(panel.X, panel.Y + ui.Sc(16f), width, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        ui.DrawTextCentered(Localize("켜두면 그 요청을 받지 않아요"), new Rectangle(panel.X, panel.Y + ui.Sc(44f), width, ui.Sc(22f)), 12f, new Color(158, 178, 194));

        var left = panel.X + ui.Sc(18f);
        var innerWidth = width - ui.Sc(36f);
        var closeY = panel.Bottom - buttonHeight - ui.Sc(14f);
        var wordsY = closeY - buttonHeight - gap;
        var top = panel.Y + ui.Sc(70f);
        // Rows shrink to share the space above the banned-words button, but never below 30 scaled
        // units. For example, 200 units of space and 7 options give about 28, which is raised to
        // 30 and then kept under the original 46.
        rowHeight = Math.Min(rowHeight, Math.Max(ui.Sc(30f), (wordsY - gap - top) / BlockOptionNames.Length));
        var y = top;
        foreach (var (key, caption) in BlockOptionNames)
        {
            var blocked = blockedTypes.Contains(key);
            if (ui.Toggle(new Rectangle(left, y, innerWidth, rowHeight - ui.Sc(4f)), Localize(caption), blocked, 16f))
            {
                // blocked is the state before the click, so SetRefusal below receives the new
                // state, !blocked.
                if (blocked) blockedTypes.Remove(key);
                else blockedTypes.Add(key);
                gameSession?.SetRefusal(key, !blocked);
            }
            y += rowHeight;
        }

        if (ui.Button(new Rectangle(left, wordsY, innerWidth, buttonHeight), bannedWords.Count > 0 ? LocalizeFormat("채팅 금칙어 ({0})", new object[] { bannedWords.Count }) : Localize("채팅 금칙어"), 15f))
        {
            // This panel is closed before the banned-word panel opens, so only one of the two
            // modals is shown.
            CloseBlockPanel();
            OpenBannedWordPanel();
        }
        if (ui.Button(new Rectangle(left, closeY, innerWidth, buttonHeight), Localize("닫기"), 15f)) CloseBlockPanel();
    }

    /// <summary>
    /// Clears clickPending so that a click still pending this frame is not also taken by the new
    /// panel's text box, which reacts to clickPending.
    /// </summary>
    private void OpenBroadcastPanel()
    {
        broadcastInput.Clear();
        isBroadcastOpen = true;
        clickPending = false;
        ActiveSession?.Minimize();
        ResetInputModes();
    }

    private void CloseBroadcastPanel()
    {
        EndBroadcastEdit();
        isBroadcastOpen = false;
        broadcastInput.Clear();
    }

    /// <summary>
    /// Puts broadcast text entry into edit mode and clears the other focus and draft flags before
    /// SendMessage(Placement.Default). Draw code and SendBroadcast call it again to re-enter
    /// editing.
    /// </summary>
    private void ResetInputModes()
    {
        isBroadcastEditing = true;
        isPaused = false;
        bodyFocused = false;
        isCameraLocked = false;
        isInputFocused = false;
        hasDraft = false;
        IsConfirmed = false;
        SendMessage(Placement.Default);
    }

    /// <summary>
    /// Does nothing unless editing, so it can be called from close paths without closing an active
    /// session twice.
    /// </summary>
    private void EndBroadcastEdit()
    {
        if (!isBroadcastEditing) return;
        isBroadcastEditing = false;
        ActiveSession?.Close();
    }

    internal void HandleBroadcastChar(char c)
    {
        // Newlines are dropped so broadcast text stays on one line.
        if (c != '\n' && c != '\r')
        {
            broadcastInput.InsertChar(c);
        }
    }

    private void SendBroadcast()
    {
        // Line breaks become spaces, and repeated spaces collapse. For example, "a   b" becomes "a
        // b" after one pass and "a b" after the second.
        var text = broadcastInput.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (text.Contains("  ", StringComparison.Ordinal))
        {
            text = text.Replace("  ", " ");
        }
        // Blank text leaves the panel open and returns to edit mode after the notification.
        if (text.Length == 0)
        {
            ShowNotification(Localize("방송할 내용을 입력해 주세요"), null);
            ResetInputModes();
            return;
        }
        // When offline nothing is sent, but the panel still closes below.
        if (IsOnline())
        {
            gameSession.SendChat("/방송쿠폰 " + text);
        }
        CloseBroadcastPanel();
    }

    private void DrawBroadcastPanel(Viewport view)
    {
        if (!isBroadcastOpen) return;

        ui.DimScreen(view, 150);
        var width = Math.Min(ui.Sc(390f), view.Width - ui.Sc(18f));
        var height = Math.Min(ui.Sc(250f), view.Height - ui.Sc(18f));
        var panel = new Rectangle((view.Width - width) / 2, (view.Height - height) / 2, width, height);
        ui.DrawPanel(panel);
        ui.DrawTextCentered(Localize("중계방송 쿠폰"), new Rectangle(panel.X, panel.Y + ui.Sc(16f), width, ui.Sc(28f)), 19f, UiRenderer.TitleColor);

        var left = panel.X + ui.Sc(18f);
        var innerWidth = width - ui.Sc(36f);
        var y = panel.Y + ui.Sc(52f);
        // The counter shows the current length against 100.
        ui.DrawText(LocalizeFormat("방송할 내용  {0}/{1}", new object[] { broadcastInput.Text.Length, 100 }), new Vector2(left, y), 12f, new Color(158, 178, 194));
        y += ui.Sc(22f);
        var buttonHeight = ui.Sc(42f);
        var buttonY = panel.Bottom - buttonHeight - ui.Sc(14f);
        var box = new Rectangle(left, y, innerWidth, Math.Max(ui.Sc(64f), buttonY - ui.Sc(12f) - y));
        var hovered = UiRenderer.Contains(box, pointerPosition);
        DrawSlotFrame(box, hovered);
        var textArea = new Rectangle(box.X + ui.Sc(10f), box.Y + ui.Sc(8f), box.Width - ui.Sc(20f), box.Height - ui.Sc(16f));
        DrawTextBox(broadcastInput, isBroadcastEditing, textArea, 13.5f, Localize("쿠폰 1장으로 모두에게 방송돼요"), new Color(118, 134, 150));
        // A click inside the box starts editing if needed, takes the pending click and places the
        // caret at the pointer.
        if (clickPending && hovered)
        {
            if (!isBroadcastEditing) ResetInputModes();
            clickPending = false;
            SetCaretFromRect(broadcastInput, textArea, pointerPosition.X, pointerPosition.Y, 13.5f);
        }

        var half = (innerWidth - ui.Sc(10f)) / 2;
        if (ui.Button(new Rectangle(left, buttonY, half, buttonHeight), Localize("취소"), 15f)) CloseBroadcastPanel();
        if (ui.Button(new Rectangle(left + half + ui.Sc(10f), buttonY, half, buttonHeight), Localize("방송"), 15f)) SendBroadcast();
    }

    /// <summary>
    /// Returns true when any banned word occurs as an ordinal, case-sensitive substring; an empty
    /// list or empty text is always false.
    /// </summary>
    private bool ContainsBannedWord(string text)
    {
        if (bannedWords.Count == 0 || text.Length == 0) return false;
        foreach (var word in bannedWords)
        {
            if (text.Contains(word, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Ends any earlier edit before clearing the input, so a stale session is not left open. The
    /// panel itself is shown through friendsOpen.
    /// </summary>
    private void OpenBannedWordPanel()
    {
        EndBannedWordEdit();
        bannedWordInput.Clear();
        bannedWordScroll = 0f;
        friendsOpen = true;
        ResetInputFlags();
        ActiveSession?.Minimize();
    }

    private void CloseBannedWordPanel()
    {
        EndBannedWordEdit();
        friendsOpen = false;
    }

    /// <summary>
    /// Same focus reset as ResetInputModes, but it sets the banned-word edit flag and leaves
    /// IsConfirmed alone.
    /// </summary>
    private void OpenBannedWordEditor()
    {
        isBannedWordEditing = true;
        isPaused = false;
        bodyFocused = false;
        isCameraLocked = false;
        isInputFocused = false;
        hasDraft = false;
        SendMessage(Placement.Default);
    }

    private void EndBannedWordEdit()
    {
        if (!isBannedWordEditing) return;
        isBannedWordEditing = false;
        ActiveSession?.Close();
    }

    internal void HandleBannedWordChar(char c)
    {
        // Commas never enter a banned word.
        if (c != ',')
        {
            bannedWordInput.InsertChar(c);
        }
    }

    /// <summary>
    /// The edit is ended and the input cleared even when the word is then rejected. The word is
    /// rejected when it is blank, already present or would exceed 20 entries.
    /// </summary>
    private void AddBannedWord()
    {
        EndBannedWordEdit();
        var word = bannedWordInput.Text.Trim();
        bannedWordInput.Clear();
        if (word.Length == 0 || bannedWords.Contains(word) || bannedWords.Count >= 20) return;
        bannedWords.Add(word);
        SaveSettings();
    }

    private void DrawBannedWordPanel(Viewport view)
    {
        if (!friendsOpen) return;

        ui.DimScreen(view, 150);
        var width = Math.Min(ui.Sc(360f), view.Width - ui.Sc(18f));
        var height = Math.Min(ui.Sc(420f), view.Height - ui.Sc(18f));
        var panel = new Rectangle((view.Width - width) / 2, (view.Height - height) / 2, width, height);
        ui.DrawPanel(panel);
        ui.DrawTextCentered(Localize("채팅 금칙어"), new Rectangle(panel.X, panel.Y + ui.Sc(16f), width, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        ui.DrawTextCentered(Localize("이 단어가 든 채팅은 보이지 않아요"), new Rectangle(panel.X, panel.Y + ui.Sc(44f), width, ui.Sc(22f)), 12f, new Color(158, 178, 194));

        var left = panel.X + ui.Sc(18f);
        var innerWidth = width - ui.Sc(36f);
        var inputHeight = ui.Sc(38f);
        var buttonHeight = ui.Sc(42f);
        var buttonY = panel.Bottom - buttonHeight - ui.Sc(14f);
        var inputY = buttonY - inputHeight - ui.Sc(10f);
        var rowHeight = ui.Sc(34f);
        var rowGap = ui.Sc(5f);
        var list = new Rectangle(left, panel.Y + ui.Sc(74f), innerWidth, inputY - ui.Sc(10f) - (panel.Y + ui.Sc(74f)));
        ui.RoundRect(list, UiRenderer.Ink(34), ui.Sc(6f));
        // Content height is rows times (row + gap), minus the trailing gap. For example, 3 words
        // give 3 × 39 − 5 = 112 unscaled units; an empty list reserves 40 for the placeholder
        // text.
        var contentHeight = bannedWords.Count > 0 ? bannedWords.Count * (rowHeight + rowGap) - rowGap : ui.Sc(40f);
        ui.ScrollArea(47000, list, contentHeight, ref bannedWordScroll);
        var clip = ui.BeginClip(list);
        if (bannedWords.Count == 0)
        {
            ui.DrawTextCentered(Localize("등록된 단어가 없어요"), list, 13f, new Color(145, 158, 174));
        }

        var rowY = list.Y + ui.Sc(6f) - (int)bannedWordScroll;
        var removeIndex = -1;
        for (int i = 0; i < bannedWords.Count; i++)
        {
            var row = new Rectangle(left + ui.Sc(6f), rowY, innerWidth - ui.Sc(12f), rowHeight);
            // Rows wholly outside the visible list are skipped, but rowY still advances so later
            // rows stay in place.
            if (row.Bottom >= list.Y && row.Y <= list.Bottom)
            {
                ui.RoundRect(row, UiRenderer.Ink(150), ui.Sc(6f));
                ui.DrawText(bannedWords[i], new Vector2(row.X + ui.Sc(10f), row.Y + ui.Sc(8f)), 13f, Color.White);
                var deleteWidth = ui.Sc(48f);
                var deleteHeight = ui.Sc(26f);
                // The press counts only while the pointer is inside the list, so a part of the
                // button clipped off outside the list does nothing.
                if (ui.Button(new Rectangle(row.Right - deleteWidth - ui.Sc(6f), row.Y + (rowHeight - deleteHeight) / 2, deleteWidth, deleteHeight), Localize("삭제"), 12f) && UiRenderer.Contains(list, pointerPosition))
                {
                    removeIndex = i;
                }
            }
            rowY += rowHeight + rowGap;
        }
        ui.EndClip(clip);
        // Removal is deferred until after the loop so indices stay valid while rows are drawn.
        if (removeIndex >= 0)
        {
            bannedWords.RemoveAt(removeIndex);
            SaveSettings();
        }

        var addWidth = ui.Sc(64f);
        var input = new Rectangle(left, inputY, innerWidth - addWidth - ui.Sc(8f), inputHeight);
        var hovered = UiRenderer.Contains(input, pointerPosition);
        DrawSlotFrame(input, hovered);
        float textX = input.X + ui.Sc(10f);
        float textY = input.Y + ui.Sc(9f);
        DrawTextField(bannedWordInput, isBannedWordEditing, textX, textY, 13f, Localize("숨길 단어 입력"), new Color(118, 134, 150), input);
        // A click in the field starts editing and places the caret on the single text line.
        if (clickPending && hovered)
        {
            if (!isBannedWordEditing) OpenBannedWordEditor();
            clickPending = false;
            SetCaretFromPoint(bannedWordInput, textX, pointerPosition.X, 13f);
        }
        if (ui.Button(new Rectangle(input.Right + ui.Sc(8f), inputY, addWidth, inputHeight), Localize("추가"), 15f)) AddBannedWord();
        if (ui.Button(new Rectangle(left, buttonY, innerWidth, buttonHeight), Localize("닫기"), 15f)) CloseBannedWordPanel();
    }

    /// <summary>
    /// Rebuilds jobs from the JSON reply. A missing or non-numeric "job" gives 0, optional fields
    /// default to 0 and level to 1, and a missing "jobs" array leaves the list empty.
    /// </summary>
    private void LoadJobList(JsonElement root)
    {
        currentJobId = root.TryGetProperty("job", out var job) && job.ValueKind == JsonValueKind.Number ? job.GetInt32() : 0;
        jobs.Clear();
        if (root.TryGetProperty("jobs", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                var entry = new JobEntry();
                // "id" and "name" are read with GetProperty, which throws when they are absent. An
                // exception here leaves jobs partly filled and hasJobList unchanged.
                entry.strength = item.GetProperty("id").GetInt32();
                entry.description = item.GetProperty("name").GetString() ?? "";
                entry.agility = item.TryGetProperty("tier", out var tierValue) ? tierValue.GetInt32() : 0;
                entry.intellect = item.TryGetProperty("exp", out var expValue) ? expValue.GetInt32() : 0;
                entry.stamina = item.TryGetProperty("level", out var levelValue) ? levelValue.GetInt32() : 1;
                entry.level = item.TryGetProperty("next", out var nextValue) ? nextValue.GetInt32() : 0;
                jobs.Add(entry);
            }
        }
        // Set even when no list came back, so the flag means a reply was handled, not that the
        // list has entries.
        hasJobList = true;
    }

    /// <summary>
    /// Opens the private-note panel for one target and asks the session for its stored text. Until
    /// OnMemoLoaded runs, the panel shows a loading line and ignores edits, delete and save.
    /// </summary>
    private void OpenMemo(int targetId, string name)
    {
        EndMemoEdit();
        memoTargetId = targetId;
        // A blank name falls back to a localized default caption; otherwise the name is trimmed.
        memoTargetName = string.IsNullOrWhiteSpace(name) ? Localize("사용자") : name.Trim();
        memoInput.Clear();
        isMemoLoaded = false;
        isMemoPanelOpen = true;
        detailOpen = false;
        ResetInputFlags();
        ActiveSession?.Minimize();
        gameSession?.RequestMemo(targetId);
    }

    private void OnMemoLoaded(int targetId, string text)
    {
        // Replies that arrive after the panel closed, or that belong to another target, are
        // dropped.
        if (!isMemoPanelOpen || targetId != memoTargetId) return;
        memoInput.SetText(text, true);
        isMemoLoaded = true;
    }

    private void CloseMemo()
    {
        EndMemoEdit();
        isMemoPanelOpen = false;
        memoInput.Clear();
    }

    private void OpenMemoEditor()
    {
        isMemoEditing = true;
        isPaused = false;
        bodyFocused = false;
        isCameraLocked = false;
        isInputFocused = false;
        hasDraft = false;
        SendMessage(Placement.Default);
    }

    private void EndMemoEdit()
    {
        if (!isMemoEditing) return;
        isMemoEditing = false;
        ActiveSession?.Close();
    }

    internal void HandleMemoChar(char c)
    {
        memoInput.InsertChar(c);
    }

    private void DrawMemoPanel(Viewport view)
    {
        if (!isMemoPanelOpen) return;

        ui.DimScreen(view, 150);
        var width = Math.Min(ui.Sc(380f), view.Width - ui.Sc(18f));
        var height = Math.Min(ui.Sc(330f), view.Height - ui.Sc(18f));
        var panel = new Rectangle((view.Width - width) / 2, (view.Height - height) / 2, width, height);
        ui.DrawPanel(panel);
        ui.DrawTextCentered(LocalizeFormat("{0} 메모", new object[] { memoTargetName }), new Rectangle(panel.X, panel.Y + ui.Sc(16f), width, ui.Sc(28f)), 19f, UiRenderer.TitleColor);
        ui.DrawTextCentered(Localize("나만 보는 메모예요"), new Rectangle(panel.X, panel.Y + ui.Sc(44f), width, ui.Sc(22f)), 12f, new Color(158, 178, 194));

        var left = panel.X + ui.Sc(18f);
        var innerWidth = width - ui.Sc(36f);
        var y = panel.Y + ui.Sc(74f);
        // The counter shows the length against 300.
        ui.DrawText(LocalizeFormat("내용  {0}/{1}", new object[] { memoInput.Text.Length, 300 }), new Vector2(left, y), 12f, new Color(158, 178, 194));
        y += ui.Sc(22f);
        var buttonHeight = ui.Sc(42f);
        var buttonY = panel.Bottom - buttonHeight - ui.Sc(14f);
        var box = new Rectangle(left, y, innerWidth, Math.Max(ui.Sc(80f), buttonY - ui.Sc(12f) - y));
        var hovered = UiRenderer.Contains(box, pointerPosition);
        DrawSlotFrame(box, hovered);
        var textArea = new Rectangle(box.X + ui.Sc(10f), box.Y + ui.Sc(8f), box.Width - ui.Sc(20f), box.Height - ui.Sc(16f));
        if (!isMemoLoaded)
        {
            ui.DrawText(Localize("불러오는 중…"), new Vector2(textArea.X, textArea.Y), 13f, new Color(118, 134, 150));
        }
        else
        {
            DrawTextBox(memoInput, isMemoEditing, textArea, 13.5f, Localize("이 사람에 대해 기억할 내용을 적어두세요"), new Color(118, 134, 150));
        }
        // Editing can start only after the text has loaded, so typing cannot be overwritten by a
        // late reply.
        if (clickPending && hovered && isMemoLoaded)
        {
            if (!isMemoEditing) OpenMemoEditor();
            clickPending = false;
            SetCaretFromRect(memoInput, textArea, pointerPosition.X, pointerPosition.Y, 13.5f);
        }

        var third = (innerWidth - ui.Sc(20f)) / 3;
        if (ui.Button(new Rectangle(left, buttonY, third, buttonHeight), Localize("닫기"), 15f)) CloseMemo();
        if (ui.Button(new Rectangle(left + third + ui.Sc(10f), buttonY, third, buttonHeight), Localize("삭제"), 15f) && isMemoLoaded)
        {
            // Delete saves an empty string for the target and closes the panel.
            gameSession?.SaveMemo(memoTargetId, "");
            CloseMemo();
        }
        if (ui.Button(new Rectangle(left + (third + ui.Sc(10f)) * 2, buttonY, third, buttonHeight), Localize("저장"), 15f) && isMemoLoaded)
        {
            gameSession?.SaveMemo(memoTargetId, memoInput.Text.Trim());
            CloseMemo();
        }
    }

    /// <summary>
    /// Builds the draft key for the current target. For example, thread 42 gives "peer:42", session
    /// 7 in compose mode gives "session:7", and a named compose gives "name:" plus the trimmed name
    /// field.
    /// </summary>
    private string GetTargetKey()
    {
        if (!forceOpen) return "peer:" + currentThreadId;
        if (!isNamedTarget) return "session:" + selectedSessionId;
        return "name:" + emailInput.Text.Trim();
    }

    private void LoadDraft()
    {
        // A target with no saved draft gets an empty body.
        bodyInput.SetText(savedDrafts.TryGetValue(GetTargetKey(), out var draft) ? draft : "", true);
    }

    /// <summary>
    /// OpenPanel may take the request through its ref flag. Otherwise LowerD resets the target,
    /// UpperG enters the map without changing currentMode, and UpperF notifies the session before
    /// the mode is stored.
    /// </summary>
    private void ChangeView(InputState mode, bool flag = true)
    {
        var handled = false;
        OpenPanel(mode, ref handled, flag);
        if (handled) return;
        if (mode == InputState.LowerD)
        {
            ResetToDefaultView();
            return;
        }
        if (mode == InputState.UpperG)
        {
            EnterMap();
            return;
        }
        if (mode == InputState.UpperF)
        {
            gameSession?.NotifyModeOpened();
        }
        currentMode = mode;
    }

    private void ResetToDefaultView()
    {
        // The draft is saved before forceOpen and currentThreadId change, because GetTargetKey
        // reads them; otherwise the draft would be stored under the wrong key.
        CommitTargetInput(true);
        forceOpen = false;
        isAutoTarget = false;
        currentThreadId = 0;
        deleteId = 0;
        pendingPeerId = 0;
        isPeerPending = false;
        currentMode = InputState.LowerD;
        gameSession?.NotifyModeReset();
        notesRequested = true;
    }

    /// <summary>
    /// Switches to a peer thread. The old draft is committed under the old key, the thread fields
    /// are set, and then the new peer's draft is loaded. SendNote can take the request first
    /// through its ref flag.
    /// </summary>
    private void SelectPeer(long peerId, string name, bool auto = false)
    {
        var handled = false;
        SendNote(peerId, name, 0, ref handled);
        if (handled) return;
        CommitTargetInput(true);
        forceOpen = false;
        bodyInput.Multiline = false;
        isAutoTarget = auto;
        currentThreadId = peerId;
        selectedPeerName = name;
        lastPeerId = peerId;
        elapsedTime2 = 0f;
        lastCount = 0;
        attemptCount = 0;
        // float.MaxValue makes any first measured distance count as closer.
        closestDistance = float.MaxValue;
        currentMode = InputState.LowerD;
        LoadDraft();
    }

    private void SelectByNameDraft()
    {
        var handled = false;
        SendNote(0, "", 0, ref handled);
        if (handled) return;
        CommitTargetInput(true);
        // forceOpen plus isNamedTarget selects the "name:" key form, so the name field must be
        // filled before LoadDraft runs.
        forceOpen = true;
        isNamedTarget = true;
        selectedSessionId = 0;
        bodyInput.Multiline = true;
        isAutoTarget = false;
        currentThreadId = 0;
        emailInput.SetText(lastNameDraft, true);
        bodyInput.Clear();
        currentMode = InputState.LowerD;
        ActiveSession?.Minimize();
        ShowSecondaryActions();
        LoadDraft();
    }

    /// <summary>
    /// Same sequence as SelectByNameDraft, but isNamedTarget is false, so the draft key is
    /// "session:" plus the id and the name field only shows the passed name.
    /// </summary>
    private void SelectSession(int sessionId, string name, bool auto = false)
    {
        var handled = false;
        SendNote(0, name, sessionId, ref handled);
        if (handled) return;
        CommitTargetInput(true);
        forceOpen = true;
        isNamedTarget = false;
        selectedSessionId = sessionId;
        bodyInput.Multiline = true;
        isAutoTarget = auto;
        currentThreadId = 0;
        emailInput.SetText(name, true);
        bodyInput.Clear();
        currentMode = InputState.LowerD;
        ActiveSession?.Minimize();
        ShowProfileActions();
        LoadDraft();
    }

    /// <summary>
    /// ShowProfileActions and ShowSecondaryActions differ only in which flag they set, bodyFocused
    /// or isCameraLocked. CommitTargetInput treats both as an open input session.
    /// </summary>
    private void ShowProfileActions()
    {
        if (isPaused) ClearInput();
        isInputFocused = false;
        isCameraLocked = false;
        bodyFocused = true;
        SendMessage(Placement.Default);
    }

    private void ShowSecondaryActions()
    {
        if (isPaused) ClearInput();
        isInputFocused = false;
        bodyFocused = false;
        isCameraLocked = true;
        SendMessage(Placement.Default);
    }

    /// <summary>
    /// With save, a non-empty body is stored under the current key, and in named compose mode the
    /// name is kept for the next named draft. An empty body leaves any earlier draft for that key
    /// in place, and the body is cleared either way.
    /// </summary>
    private void CommitTargetInput(bool save)
    {
        if (bodyFocused || isCameraLocked)
        {
            bodyFocused = false;
            isCameraLocked = false;
            ActiveSession?.Close();
        }
        if (save)
        {
            if (bodyInput.Text.Length > 0)
            {
                if (forceOpen && isNamedTarget)
                {
                    lastNameDraft = emailInput.Text;
                }
                savedDrafts[GetTargetKey()] = bodyInput.Text;
            }
            bodyInput.Clear();
            ActiveSession?.Minimize();
        }
    }

    internal void HandleTargetChar(char c)
    {
        bodyInput.InsertChar(c);
    }

    internal void HandleNameChar(char c)
    {
        emailInput.InsertChar(c);
    }

    /// <summary>
    /// Compose mode sends by name or session, an open thread sends to the peer, and with neither
    /// nothing happens.
    /// </summary>
    private void ConfirmTarget()
    {
        if (forceOpen)
        {
            SendNameRequest();
            return;
        }
        if (currentThreadId != 0)
        {
            SendPeerRequest();
        }
    }

    private void SendPeerRequest()
    {
        // The key is captured on the action now, so completion refers to the target at send time
        // even if the user switches targets meanwhile. SendMail gets two callbacks bound to the
        // same action object.
        var action = new DeferredAddAction();
        action.Owner = this;
        action.Body = bodyInput.Text.Trim();
        if (currentThreadId == 0 || action.Body.Length == 0) return;
        action.TargetId = currentThreadId;
        action.Key = GetTargetKey();
        SendMail(new Action<long>(action.Complete), new Action<bool>(action.Complete));
    }

    private void SendNameRequest()
    {
        var action = new DeferredRemoveAction();
        action.Owner = this;
        action.Body = bodyInput.Text.Trim();
        action.Name = emailInput.Text.Trim();
        // A body is always required, and a name only when addressing by name; session mode sends
        // SessionId instead.
        if (action.Body.Length == 0) return;
        if (isNamedTarget && action.Name.Length == 0) return;
        action.Key = GetTargetKey();
        action.IsNamed = isNamedTarget;
        action.SessionId = selectedSessionId;
        SendMail(new Action<long>(action.Complete), new Action<bool>(action.Complete));
    }

    /// <summary>
    /// Like ResetToDefaultView, this saves the draft before clearing the target fields, but it ends
    /// in UpperA without notifying the session.
    /// </summary>
    private void ClearTarget()
    {
        CommitTargetInput(true);
        forceOpen = false;
        currentThreadId = 0;
        isAutoTarget = false;
        currentMode = InputState.UpperA;
    }

    private void DrawSocialPanel(Viewport view)
    {
        var width = Math.Min(ui.Sc(360f), view.Width - ui.Sc(16f));
        var viewHeight = view.Height;
        // Compose mode uses a shorter panel (300 scaled units, otherwise 452), clamped to the view
        // minus a margin.
        var height = Math.Min(ui.Sc(forceOpen ? 300 : 452), viewHeight - ui.Sc(16f));
        var offset = GetPanelOffset("note", width, height, view, 12);
        // The panel is centred vertically but kept at least 8 scaled units from the top before the
        // drag offset is added.
        var top = Math.Max(ui.Sc(8f), (viewHeight - height) / 2);
        var position = new Vector2((view.Width - width) / 2f, top) + offset;
        var panel = new Rectangle((int)position.X, (int)position.Y, width, height);
        ui.DrawPanel(panel);
        // Only the top 46 scaled units of the panel act as a drag handle.
        TryDragPanel("note", 52, new Rectangle(panel.X, panel.Y, width, ui.Sc(46f)));
        // Priority is compose, then an open thread, then the inbox; only one view is drawn per
        // frame.
        if (forceOpen)
        {
            DrawCompose(panel);
            return;
        }
        if (currentThreadId != 0)
        {
            DrawThread(panel);
            return;
        }
        DrawInbox(panel);
    }
}
