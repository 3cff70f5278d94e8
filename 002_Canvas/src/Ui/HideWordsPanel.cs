using System;
using System.Runtime.Versioning;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Widgets;

namespace Ui
{
    [SupportedOSPlatform("windows")]
    internal sealed class HideWordsPanel : ResizableWindow
    {
        private const int PanelWidth = 320;

        private int maxWords;
        private readonly TextLabel infoLabel;
        private readonly ItemListBox wordList;
        private readonly ClientTextInput wordInput;
        private readonly ActionButton addButton;
        private readonly ActionButton removeButton;
        private readonly ActionButton closeButton;

        private ActionButton CreateButton(string text, int x, int y, int width, int height, System.Drawing.Color backColor, Action onClick)
        {
            var button = new ActionButton();
            button.Text = text;
            button.SetLocation(ScalePoint(x, y));
            button.SetSize(ScaleSize(width, height));
            button.SetStyle(ImageSet.Flat);
            button.SetForeColor(System.Drawing.Color.White);
            button.SetBackColor(backColor);
            button.SetShowFrame(false);
            button.SetCursor(Theme.HandCursor());
            button.SetTabStop(false);
            button.Font = new Font("맑은 고딕", 9f, FontStyle.Regular, ImageAttributes.Point, (byte)129);
            ((InteractiveBase)button).GetBorderSettings().SetBorderSize(0);
            button.AddClick((s, e) => onClick());
            return button;
        }

        private void AddWord()
        {
            // Commas are stripped before trimming, so input of only commas and spaces becomes
            // empty and is rejected.
            string text = wordInput.Text.Replace(",", "").Trim();
            // Only words already shown in the list count toward maxWords; words still queued for
            // the game do not.
            if (text.Length == 0 || wordList.GetItems().Count >= maxWords)
            {
                return;
            }
            wordInput.Clear();
            wordInput.Focus();
            // Nothing is added to the list here; the word is only passed to the game.
            GameDispatcher.Enqueue(game => game.TypeCraftText(text));
        }

        private void RemoveSelectedWord()
        {
            string word = wordList.SelectedItem as string;
            if (word == null)
            {
                return;
            }
            // As with adding, the list itself is not changed here.
            GameDispatcher.Enqueue(game => game.RemoveFromCraftList(word));
        }

        private void OnListKeyDown(object sender, KeyStateEventArgs e)
        {
            if (e.KeyCode == KeyCategory.Delete)
            {
                RemoveSelectedWord();
                // Marked handled so Delete is not processed further by the list.
                e.Handled = true;
            }
        }

        private void OnInputKeyDown(object sender, KeyStateEventArgs e)
        {
            if (e.KeyCode == KeyCategory.Enter)
            {
                // Enter is suppressed so the input does not also treat it as an ordinary key
                // press.
                e.SuppressKeyPress = true;
                AddWord();
            }
        }

        private void OnListSelectionChanged(object sender, EventArgs e)
        {
            removeButton.SetEnabled(wordList.SelectedItem != null);
        }
    }
}
