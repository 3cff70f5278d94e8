using System;
using System.Drawing;
using System.Threading.Tasks;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;

namespace App.Panels;

/// <summary>
/// The apartment window's layout and actions (the game's drawn apartment panel in classic form):
/// collapsed, a room number with the doorbell, the home status, close and shop; expanded, the room
/// list with its picture and price, and buy (or remodel when a room is owned) after a Yes/No.
/// </summary>
internal sealed partial class RoomPanel
{
    /// <summary>
    /// All positions and sizes go through Scale, so the numbers here are unscaled layout units.
    /// </summary>
    public RoomPanel()
    {
        Text = "아파트";
        FontSpec font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, 129);
        summaryPanel = new BorderedPanel();
        summaryPanel.SetMargin(new Rectangle(0, 0, Scale(320), Scale(213)));
        detailPanel = new BorderedPanel();
        detailPanel.SetMargin(new Rectangle(0, 0, Scale(500), Scale(438)));
        numberField = new CharacterTextField();
        numberField.SetMargin(new Rectangle(Scale(16), Scale(16), Scale(192), Scale(26)));
        numberField.AddKeyDown(OnNumberKeyDown);
        enterButton = CreateButton("초인종", 216, 15, 88, 28, Color.FromArgb(64, 176, 255), font, SubmitInput);
        ownerLabel = new TextLabel();
        ownerLabel.SetMargin(new Rectangle(Scale(16), Scale(56), Scale(288), Scale(40)));
        // Closing is queued through EnqueueUiAction rather than calling the game directly, like
        // every game action in this panel.
        closeButton = CreateButton("닫기", 16, 165, 140, 32, Color.Gray, font, () => ClassicWindowHost.EnqueueUiAction(g => g.CloseApartmentScreen()));
        buyButton = CreateButton("방 구매", 164, 165, 140, 32, Color.FromArgb(64, 176, 255), font, () => SetExpanded(true));
        foreach (Control2 c in new Control2[] { numberField, enterButton, ownerLabel, closeButton, buyButton }) summaryPanel.Controls.Add(c);
        titleLabel = new TextLabel();
        titleLabel.SetMargin(new Rectangle(Scale(16), Scale(12), Scale(200), Scale(24)));
        roomBox = new DropDownBox();
        roomBox.SetMargin(new Rectangle(Scale(16), Scale(40), Scale(200), Scale(24)));
        roomBox.SetMargin(new EventHandler(OnRoomSelected));
        roomPicture = new PictureBox();
        roomPicture.SetMargin(new Rectangle(Scale(16), Scale(72), Scale(468), Scale(290)));
        roomPicture.SetMargin(SizeMode.Zoom);
        priceLabel = new TextLabel();
        priceLabel.SetMargin(new Rectangle(Scale(16), Scale(370), Scale(200), Scale(24)));
        ImageButton back = CreateButton("뒤로", 236, 394, 120, 32, Color.Gray, font, Collapse);
        ImageButton confirm = CreateButton("확인", 364, 394, 120, 32, Color.FromArgb(64, 176, 255), font, () => OnConfirmClick(this, EventArgs.Empty));
        foreach (Control2 c in new Control2[] { titleLabel, roomBox, roomPicture, priceLabel, back, confirm }) detailPanel.Controls.Add(c);
        Controls.Add(summaryPanel);
        Controls.Add(detailPanel);
        // The panel starts collapsed, showing only the summary.
        SetExpanded(false);
    }

    private void RefreshRooms()
    {
        // With no snapshot, the labels and list keep what they show.
        if (snapshot == null) return;
        ownerLabel.Text = snapshot.Owned ? string.Format("내 집: {0}호", snapshot.MyNumber) + (snapshot.MyLobby ? " (이 로비)" : " (다른 로비)") : "보유한 집이 없어요 — 아래에서 구매할 수 있어요.";
        buyButton.Text = titleLabel.Text = snapshot.Owned ? "방 개조" : "방 구매";
        // The selection is saved before the items are cleared, because clearing loses it.
        int selected = roomBox.SelectedIndex();
        roomBox.DefaultFont.Clear();
        foreach (var room in snapshot.Rooms) roomBox.DefaultFont.Add((snapshot.Owned && room.MapId == snapshot.MyMapId ? "★ " : "") + room.Name);
        roomBox.SetWidth(-1);
        // The list resets to -1 and then gets the saved index back. If the panel is expanded and
        // nothing was selected, the first room (0) is picked; if collapsed, -1 stays.
        roomBox.SetWidth(expanded && selected < 0 ? 0 : selected);
    }

    /// <summary>The game rings a positive number and otherwise asks for one.</summary>
    private void SubmitInput()
    {
        // If parsing fails, number stays 0, so empty or non-numeric input sends 0.
        int.TryParse(numberField.Text.Trim(), out int number);
        ClassicWindowHost.EnqueueUiAction(g => g.VisitRoom(number));
    }

    /// <summary>Asks first; the game checks the choice and the lobby before buying or remodelling.</summary>
    private void ConfirmSelection()
    {
        int index = roomBox.SelectedIndex();
        // A missing or out-of-range choice still goes to the game, as -1.
        if (snapshot == null || index < 0 || index >= snapshot.Rooms.Count) { ClassicWindowHost.EnqueueUiAction(g => g.BuyRoom(-1)); return; }
        var room = snapshot.Rooms[index];
        if (!AskYesNo(string.Format(snapshot.Owned ? "{0}(으)로\n{1:N0} BN에 개조할까요?" : "{0}을(를)\n{1:N0} BN에 구매할까요?", room.Name, room.Price))) return;
        // Ownership and index are captured now, because the snapshot may change before the queued
        // action runs.
        bool owned = snapshot.Owned;
        ClassicWindowHost.EnqueueUiAction(g => { if (owned) g.RemodelRoom(index); else g.BuyRoom(index); });
    }

    private void OnRoomSelected(object sender, EventArgs e)
    {
        int index = roomBox.SelectedIndex();
        // With no valid selection the price is blank.
        priceLabel.Text = snapshot != null && index >= 0 && index < snapshot.Rooms.Count ? $"{snapshot.Rooms[index].Price:N0} BN" : "";
        if (index < 0) roomPicture.SetMargin((FontSource)null);
        else if (imageCache.TryGetValue(index, out FontSource cached)) roomPicture.SetMargin(cached);
        else _ = LoadRoomImageAsync(index);
    }

    /// <summary>Caches the downloaded picture (null on failure) and shows it if its room is still selected.</summary>
    private void ShowRoomImage(int roomId, FontSource image)
    {
        // A failed load caches null, so that room shows no picture and is not downloaded again.
        imageCache[roomId] = image;
        // The download may finish after another room was picked, so the picture is shown only if
        // this room is still selected.
        if (roomBox.SelectedIndex() == roomId) roomPicture.SetMargin(image);
    }
}
