/*
 * A resizable window that collects a line of text and, while active, sends it to the game with a
 * pending id through GameBridge.RunOnGame. It holds title and message labels, a text input, and
 * confirm, cancel and back buttons made by CreateButton.
 */
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Widgets;

namespace Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class OptionsMenu : ResizableWindow
{
	private int pendingId;

	private bool isActive;

	private readonly TextLabel titleLabel;

	private readonly TextLabel messageLabel;

	private readonly ClientTextInput textInput;

	private readonly ActionButton confirmButton;

	private readonly ActionButton cancelButton;

	private readonly ActionButton backButton;

	/// <summary>
	/// Position and width are scaled, and the height is a scaled 30; the click handler calls
	/// onClick with no arguments.
	/// </summary>
	private ActionButton CreateButton(string text, int x, int y, int width, System.Drawing.Color backColor, System.Action onClick)
	{
		ActionButton button = new ActionButton();
		button.Text = text;
		button.SetLocation(this.ScalePoint(x, y));
		button.SetSize(ScaleSize(width, 30));
		button.SetStyle(ImageSet.Flat);
		button.SetForeColor(System.Drawing.Color.White);
		button.SetBackColor(backColor);
		button.SetShowFrame(false);
		button.SetCursor(Theme.HandCursor());
		button.SetTabStop(false);
		button.Font = new App.Layout.Font("맑은 고딕", 9f, App.Layout.FontStyle.Bold, App.Layout.GraphicsUnit.Point, (byte)129);
		button.GetBorderSettings().SetBorderSize(0);
		button.SubscribeClick(delegate
		{
			onClick();
		});
		return button;
	}

	private void SubmitText()
	{
		if (isActive)
		{
			// The id and text are read into locals here, so the queued call uses the values from
			// the moment of submission even if the field or the input changes before the game runs
			// it.
			int id = pendingId;
			string text = textInput.Text;
			GameBridge.RunOnGame(game => game.SubmitTextEntry(id, text));
		}
	}

	private void OnLayoutChanged(object sender, System.EventArgs e)
	{
		this.ApplyLayoutSilently();
	}
}
