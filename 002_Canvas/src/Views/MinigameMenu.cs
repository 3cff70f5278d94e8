using System;
using System.Drawing;
using System.Runtime.Versioning;
using App;
using App.Panels;
using Controls;
using Launcher;

namespace Views;

[SupportedOSPlatform("windows")]
internal sealed partial class MinigameMenu : App.Panels.w
{
    private int levelIndex;

    private bool active;

    private readonly App.Scrolling.Label titleLabel;

    private readonly App.Scrolling.Label infoLabel;

    private readonly CharacterTextField nameField;

    private readonly ImageButton leftButton;

    private readonly ImageButton middleButton;

    private readonly ImageButton rightButton;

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
        // Uses the same font and charset 129 as the map menu, at 9 pt instead of 10.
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
        // Does nothing while inactive, so a stale click sends no level.
        if (!active)
        {
            return;
        }
        // Takes copies now, because the queued action runs later and levelIndex or the field text
        // may have changed by then.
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
        infoLabel.Text = $"{nameField.Text.Length}/300";
        leftButton.SetEnabled(active);
    }

    private void OnUpdate(object sender, EventArgs e)
    {
        K();
    }
}
