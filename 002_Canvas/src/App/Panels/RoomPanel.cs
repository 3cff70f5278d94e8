/*
 * Drives a panel that switches between a compact summary view and a larger detail view, and keeps
 * the last snapshot it was given. SetExpanded swaps which of the two bordered panels is visible
 * and resizes the panel to match. ApplySnapshot stores the snapshot before calling RefreshRooms,
 * so that method sees the new data. Room pictures are downloaded by numeric room id, decoded, and
 * then handed to ShowRoomImage through an action passed to SetPadding. Messages and yes/no
 * questions go through ControlCapture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Apartments.Models;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;

namespace App.Panels;

[SupportedOSPlatform("windows")]
internal sealed partial class RoomPanel : PanelBase
{
    /// <summary>
    /// LoadRoomImageAsync appends the room id and ".png" to this base, so room 7 becomes
    /// ".../room/7.png".
    /// </summary>
    private static readonly string RoomImageBaseUrl = global::Canvas.MainGame.SiteUrl("https://game-host.example/client/park/img/room/");

    /// <summary>
    /// Static, so every panel instance shares one client; a download that takes longer than 10
    /// seconds fails.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly Dictionary<int, FontSource> imageCache = new Dictionary<int, FontSource>();

    private ApartSnapshot snapshot;

    private bool expanded;

    private readonly BorderedPanel summaryPanel;

    private readonly BorderedPanel detailPanel;

    private readonly CharacterTextField numberField;

    private readonly TextLabel titleLabel;

    private readonly TextLabel ownerLabel;

    private readonly TextLabel priceLabel;

    private readonly ImageButton enterButton;

    private readonly ImageButton buyButton;

    private readonly ImageButton closeButton;

    private readonly DropDownBox roomBox;

    private readonly PictureBox roomPicture;

    /// <summary>
    /// Position and size are given in unscaled units and pass through ScalePoint and ScaleSize. The
    /// click handler discards the sender and event arguments and only runs onClick.
    /// </summary>
    private ImageButton CreateButton(string text, int x, int y, int width, int height, System.Drawing.Color backColor, FontSpec font, Action onClick)
    {
        ImageButton button = new ImageButton();
        button.Text = text;
        button.SetPadding(this.ScalePoint(x, y));
        button.SetMargin(this.ScaleSize(width, height));
        button.Font = font;
        button.SetFlatStyle(Phase.Init);
        button.SetPadding(System.Drawing.Color.White);
        button.SetMargin(backColor);
        button.SetUseVisualStyleBackColor(false);
        button.SetMargin(Cursors.PointingHand());
        button.SetCanSelect(false);
        button.FlatAppearance().SetBorderSize(0);
        button.SetMargin(new EventHandler((s, e) => onClick()));
        return button;
    }

    private void SetExpanded(bool expanded)
    {
        this.expanded = expanded;
        this.summaryPanel.SetVisible(!expanded);
        this.detailPanel.SetVisible(expanded);
        // Expanded size is 500×438 and collapsed is 320×213, both before scaling.
        int width = expanded ? 500 : 320;
        int height = expanded ? 438 : 213;
        this.ResizeTo(this.Scale(width), this.Scale(height));
        // SetWidth(0) runs only when expanding, the box has items, and SelectedIndex is below
        // zero, so an existing choice is left alone.
        if (expanded && this.roomBox.SelectedIndex() < 0 && this.roomBox.DefaultFont.Count > 0)
        {
            this.roomBox.SetWidth(0);
        }
    }

    public void ApplySnapshot(ApartSnapshot snapshot)
    {
        this.snapshot = snapshot;
        this.RefreshRooms();
    }

    private void ShowInfo(string message)
    {
        ControlCapture.CaptureControl(this, message, this.Text, ViewKind.Ok, ViewAlignment.Information, ViewSize.First);
    }

    private bool AskYesNo(string message)
    {
        // Any dialog result other than ItemState.Saved counts as "no".
        return ControlCapture.CaptureControl(this, message, this.Text, ViewKind.YesNo, ViewAlignment.Question, ViewSize.Second) == ItemState.Saved;
    }

    private void OnNumberKeyDown(object sender, MouseArgs2 e)
    {
        if (e.KeyCode == RootControl.Enter)
        {
            this.SubmitInput();
            // The key is marked handled and suppressed so Enter is not processed further as a
            // keystroke after SubmitInput.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void OnConfirmClick(object sender, EventArgs e)
    {
        this.ConfirmSelection();
    }

    private void Collapse()
    {
        this.SetExpanded(false);
    }

    private async Task LoadRoomImageAsync(int roomId)
    {
        // If the download or decode fails, this stays null and ShowRoomImage is still called with
        // null.
        FontSource image = null;
        try
        {
            string url = RoomImageBaseUrl + roomId.ToString() + ".png";
            // With ConfigureAwait(false) the rest of the method can run off the UI thread, so the
            // image is not put on a control here but passed through SetPadding.
            byte[] data = await httpClient.GetByteArrayAsync(url).ConfigureAwait(continueOnCapturedContext: false);
            using (MemoryStream stream = new MemoryStream(data))
            {
                image = FontSource.FromStream(stream);
            }
        }
        catch
        {
        }
        try
        {
            this.SetPadding(new Action(() => this.ShowRoomImage(roomId, image)));
        }
        catch (InvalidOperationException)
        {
            // If handing the image over throws InvalidOperationException, nothing else holds the
            // decoded image, so it is disposed here.
            image?.Dispose();
        }
    }
}
