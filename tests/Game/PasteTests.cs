using Xunit;

namespace Tests.Game;

// Paste (Ctrl+V) into the text field being edited, through the game's own per-frame key handling.
[Collection("Game")]
public class PasteTests
{
	[Fact]
	public void CtrlVPastesTheClipboardIntoTheChatLineOncePerPress()
	{
		using var f = new FrameHarness().Enter();
		f.H.Call("OpenInput");
		App.Region.Clipboard.SetText("hi\npark");
		// Held for several frames: only the press edge pastes; a line break comes in as a space.
		f.Key('v', 0xffe3, 5);
		Assert.Equal("hi park", f.H.Get<string>("inputText"));
	}
}
