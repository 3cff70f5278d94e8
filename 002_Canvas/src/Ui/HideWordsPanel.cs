/*
 * Shows the banned-word list and forwards add, remove and close requests to MainGame through
 * ClassicWindowHost.EnqueueUiAction instead of editing the list itself. The list box and the word
 * limit change only in ApplySnapshot, so ApplySnapshot must run before any word can be added.
 */
using System;
using System.Runtime.Versioning;
using App;
using App.Panels;
using App.Scrolling;
using Canvas;
using Codes;
using Controls;
using Launcher;

namespace Views
{
    [SupportedOSPlatform("windows")]
    internal sealed class HideWordsWindow : PanelBase
    {
        private const int PanelWidth = 320;

        /// <summary>
        /// Zero until ApplySnapshot sets it, so before then AddWord's check 0 &gt;= 0 rejects every
        /// word.
        /// </summary>
        private int maxWords;
        private readonly TextLabel infoLabel;
        private readonly ItemListBox wordList;
        private readonly CharacterTextField wordInput;
        private readonly ImageButton addButton;
        private readonly ImageButton removeButton;
        private readonly ImageButton closeButton;

        /// <summary>Banned words: the list, an input with add, remove for the selected word, close (MainGame's RefreshVoiceChat closes the panel).</summary>
        public HideWordsWindow()
        {
            Text = "";
            infoLabel = new TextLabel { Text = "" };
            infoLabel.SetPadding(ScalePoint(12, 10));
            infoLabel.SetMargin(ScaleSize(296, 20));
            infoLabel.SetPadding(System.Drawing.Color.White);
            wordList = new ItemListBox();
            ((Control2)wordList).SetPadding(ScalePoint(12, 34));
            wordList.SetMargin(ScaleSize(296, 200));
            wordList.SetMargin(new EventHandler(OnListSelectionChanged));
            wordList.AddKeyDown(OnListKeyDown);
            wordInput = new CharacterTextField();
            wordInput.SetPadding(ScalePoint(12, 242));
            wordInput.SetMargin(ScaleSize(208, 26));
            wordInput.AddKeyDown(OnInputKeyDown);
            // Button rows end at x 308, like the 296-wide list that starts at 12: add spans 228 +
            // 80, remove 12 to 156 and close 164 to 308.
            addButton = CreateButton("추가", 228, 242, 80, 26, System.Drawing.Color.FromArgb(76, 175, 80), AddWord);
            removeButton = CreateButton("삭제", 12, 276, 144, 28, System.Drawing.Color.FromArgb(120, 50, 50), RemoveSelectedWord);
            // Closing runs later on the game's queue, not inside this click handler.
            closeButton = CreateButton("닫기", 164, 276, 144, 28, System.Drawing.Color.FromArgb(70, 70, 70), () => ClassicWindowHost.EnqueueUiAction((MainGame game) => game.RefreshVoiceChat()));
            foreach (Control2 c in new Control2[] { infoLabel, wordList, wordInput, addButton, removeButton, closeButton })
                Controls.Add(c);
            SetMargin(System.Drawing.Color.FromArgb(37, 37, 37));
            // Stays disabled until OnListSelectionChanged sees a non-null DefaultFont.
            removeButton.SetEnabled(false);
            SetClientSize(ScaleValue(PanelWidth), ScaleValue(316));
        }

        private ImageButton CreateButton(string text, int x, int y, int width, int height, System.Drawing.Color backColor, Action onClick)
        {
            var button = new ImageButton();
            button.Text = text;
            button.SetPadding(ScalePoint(x, y));
            button.SetMargin(ScaleSize(width, height));
            button.SetFlatStyle(Phase.Init);
            button.SetPadding(System.Drawing.Color.White);
            button.SetMargin(backColor);
            button.SetUseMnemonic(false);
            button.SetMargin(Cursors.PointingHand());
            button.SetCanSelect(false);
            button.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Regular, FontStyle.Point, (byte)129);
            button.Accent().SetBorderSize(0);
            // Adapts the parameterless action to an EventHandler, ignoring the sender and the
            // arguments.
            button.SetMargin(new EventHandler((s, e) => onClick()));
            return button;
        }

        private void AddWord()
        {
            // Commas are removed before trimming, so " a,b " becomes "ab", and a lone comma
            // becomes empty and is rejected.
            string text = wordInput.Text.Replace(",", "").Trim();
            // This count grows only through ApplySnapshot, so repeated adds before the next
            // snapshot all compare against the same count.
            if (text.Length == 0 || wordList.get_Items().Count >= maxWords)
            {
                return;
            }
            // The input is cleared only after both checks pass, so a rejected entry stays in the
            // box for editing.
            wordInput.ClearText();
            wordInput.Focus();
            // The lambda captures the local text, so clearing the input above cannot change the
            // queued word.
            ClassicWindowHost.EnqueueUiAction((MainGame game) => game.TypeChatText(text));
        }

        private void RemoveSelectedWord()
        {
            // Any DefaultFont value that is not a string, null included, returns without queuing a
            // removal.
            string word = wordList.DefaultFont as string;
            if (word == null)
            {
                return;
            }
            ClassicWindowHost.EnqueueUiAction((MainGame game) => game.RemoveSeatName(word));
        }

        private void OnListKeyDown(object sender, KeyStateEventArgs e)
        {
            if (e.KeyCode == KeyCategory.Delete)
            {
                RemoveSelectedWord();
                // Only Delete is handled; other keys pass through.
                e.Handled = true;
            }
        }

        private void OnInputKeyDown(object sender, KeyStateEventArgs e)
        {
            if (e.KeyCode == KeyCategory.Enter)
            {
                e.SuppressKeyPress = true;
                AddWord();
            }
        }

        public void ApplySnapshot(Models.HideWordsSnapshot s)
        {
            maxWords = s.Max;
            // The list is cleared and refilled in snapshot order so stale words vanish; if the new
            // Max is below the word count, those words stay but AddWord refuses more.
            wordList.get_Items().Clear();
            foreach (string w in s.Words) wordList.get_Items().Add(w);
        }

        private void OnListSelectionChanged(object sender, EventArgs e)
        {
            removeButton.SetEnabled(wordList.DefaultFont != null);
        }
    }
}
