/*
 * Shows a memo editor window for one target, with a title, a text field with a length counter, and
 * save, delete and close buttons. ApplySnapshot stores the target id, name, text and loaded state.
 * Save sends the field text only when the memo is loaded, delete sends the target id, and close
 * asks MainGame to refresh. Every button action copies its values on click and runs through
 * ClassicWindowHost.EnqueueUiAction against MainGame. Each edit reruns K, which updates the
 * counter and the save button's enabled state.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using App;
using App.Panels;
using Controls;
using Launcher;

namespace Views;

[SupportedOSPlatform("windows")]
internal sealed partial class MinigameMenu : App.Panels.ClassicWindow
{
    /// <summary>
    /// Target id from the last snapshot; it is zero until ApplySnapshot runs.
    /// </summary>
    private int levelIndex;

    /// <summary>
    /// Loaded flag from the snapshot; it gates both sending and the save button's enabled state.
    /// </summary>
    private bool active;

    private readonly App.Scrolling.Label titleLabel;

    private readonly App.Scrolling.Label infoLabel;

    private readonly CharacterTextField nameField;

    private readonly ImageButton leftButton;

    private readonly ImageButton middleButton;

    private readonly ImageButton rightButton;

    /// <summary>Memo about a player: name, text field, length, and save / delete / close (MainGame SendMessage, CancelMessage, RefreshSpeaking).</summary>
    public MinigameMenu()
    {
        Text = "메모";
        titleLabel = new App.Scrolling.Label();
        titleLabel.SetPadding(ScalePoint(10, 8));
        titleLabel.SetMargin(ScaleSize(280, 22));
        titleLabel.SetPadding(Color.White);
        nameField = new CharacterTextField();
        nameField.SetPadding(ScalePoint(10, 34));
        nameField.SetMargin(ScaleSize(280, 26));
        nameField.SetMargin(300);
        // Each text change goes through OnUpdate to K, keeping the counter and the save button
        // current.
        nameField.AddTextChanged(OnUpdate);
        infoLabel = new App.Scrolling.Label();
        infoLabel.SetPadding(ScalePoint(10, 64));
        infoLabel.SetMargin(ScaleSize(280, 18));
        infoLabel.SetPadding(Color.FromArgb(160, 168, 180));
        leftButton = CreateButton("저장", 10, 88, 90, Color.FromArgb(76, 175, 80), RequestLevel);
        // The id is read at click time rather than at construction, so delete acts on the latest
        // snapshot's target.
        middleButton = CreateButton("삭제", 105, 88, 90, Color.FromArgb(120, 50, 50), () => { int index = levelIndex; ClassicWindowHost.EnqueueUiAction((Canvas.MainGame view) => view.CancelMessage(index)); });
        rightButton = CreateButton("닫기", 200, 88, 90, Color.FromArgb(70, 70, 70), () => ClassicWindowHost.EnqueueUiAction((Canvas.MainGame view) => view.RefreshSpeaking()));
        foreach (Control2 c in new Control2[] { titleLabel, nameField, infoLabel, leftButton, middleButton, rightButton })
            Controls.Add(c);
        SetMargin(Color.FromArgb(37, 37, 37));
        // Runs while active is still false, so the save button starts disabled.
        K();
        SetClientSize(ScaleValue(300), ScaleValue(126));
    }

    /// <summary>
    /// Position and width are design units passed through ScalePoint and ScaleSize, the height is
    /// fixed at 30, and the button cannot take focus.
    /// </summary>
    private ImageButton CreateButton(string text, int x, int y, int width, Color backColor, Action onClick)
    {
        ImageButton button = new ImageButton();
        button.Text = text;
        button.SetPadding(ScalePoint(x, y));
        button.SetMargin(ScaleSize(width, 30));
        button.SetFlatStyle(Phase.Init);
        button.SetPadding(Color.White);
        button.SetMargin(backColor);
        button.SetCanSelect(false);
        button.SetMargin(Cursors.PointingHand());
        ((Control2)button).SetCanSelect(false);
        button.Font = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.a, App.FontStyle.b, 129);
        button.Accent().SetBorderSize(0);
        button.SetMargin(delegate (object sender, EventArgs e)
        {
            onClick();
        });
        return button;
    }

    public void ApplySnapshot(MemoSnapshot snapshot)
    {
        // RequestLevel sends the field text for this id, and only once the memo is loaded.
        levelIndex = snapshot.TargetId;
        active = snapshot.Loaded;
        titleLabel.Text = snapshot.TargetName;
        nameField.Text = snapshot.Text;
    }

    private void RequestLevel()
    {
        // Ignores the request until a loaded snapshot has been applied, whatever the button state.
        if (!active)
        {
            return;
        }
        // The id and text are copied now, so the queued call sends their values at the click even
        // if the field changes before the call runs.
        int index = levelIndex;
        string name = nameField.Text;
        ClassicWindowHost.EnqueueUiAction(delegate (Canvas.MainGame view)
        {
            view.SendMessage(index, name);
        });
    }

    /// <summary>Shows the length against the 300 characters the game keeps.</summary>
    private void K()
    {
        // For example, a 42-character text shows "42/300".
        infoLabel.Text = $"{nameField.Text.Length}/300";
        leftButton.SetEnabled(active);
    }

    private void OnUpdate(object sender, EventArgs e)
    {
        K();
    }
}
