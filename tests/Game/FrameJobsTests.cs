using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Jobs whose controls live only inside a Draw* method (immediate-mode UI), clicked in the running game's window.
// Each control's place is recomputed from the panel's own layout code (ui.A / ui.Scale units).
[Collection("Game")]
public class FrameJobsTests
{
	[Fact]
	public void TermsConsentButtonAcceptsTheTerms()
	{
		using var f = new FrameHarness();
		f.H.Set("termsStage", 0);
		f.Frames(3);
		var v = f.Viewport;
		// DrawLoginScreen's panel (terms width = GetContentWidth) and DrawTermsDialog's last button.
		int w = Math.Min(f.Px(320), v.Width - f.Px(24)), h = f.Px(340), top = v.Height / 2 - (f.Px(46) + f.Px(24) + h) / 2;
		var panel = new Rectangle((v.Width - w) / 2, top + f.Px(46) + f.Px(24), w, h);
		f.Click(new Rectangle(panel.X + f.Px(16), panel.Bottom - f.Px(42) - f.Px(12), w - f.Px(32), f.Px(42)));
		Assert.Equal(1, f.H.Get<int>("termsStage"));
	}

	[Fact]
	public void QueueScreenWaitsOnOrPicksAnotherMap()
	{
		using var f = new FrameHarness().Enter();
		f.Push("queue", new JsonObject { ["place"] = "00101" });
		Assert.True(f.Until(() => f.H.Get<bool>("isInCutscene")));
		f.Frames(3);
		var v = f.Viewport;
		// DrawQueueScreen: a 3-column card grid over the "wait" button.
		int cw = f.Px(122), ch = f.Px(108), pw = Math.Min(3 * cw + f.Px(36), v.Width - f.Px(20)), ph = Math.Min(f.Px(500), v.Height - f.Px(24));
		var panel = new Rectangle((v.Width - pw) / 2, (v.Height - ph) / 2 + f.Px(30), pw, ph);
		int x = panel.X + f.Px(12), iw = pw - f.Px(24), bh = f.Px(44), gy = panel.Y + f.Px(10) + f.Px(26) + f.Px(24);
		f.Click(new Rectangle(x, panel.Bottom - f.Px(12) - bh, iw, bh));
		Assert.NotNull(f.Sent("keepWaiting"));
		f.Click(x + (iw - 3 * cw) / 2 + cw + cw / 2, gy + ch / 2);
		Assert.Equal(MapKey(f, 1), (string)f.Sent("enterMap")?["map"]);
	}

	static string MapKey(FrameHarness f, int i) => (((string, string))f.H.Call("GetMapEntry", i)).Item1;
	// The menu's toolbar and F-keys are not read by Update yet (UpdateInput/HandleFunctionKeys have no caller), so a
	// panel is opened through the game's own slash command, as typed in chat.
	static void Open(FrameHarness f, string cmd, string mode)
	{
		f.H.Call("HandleChatCommand", cmd);
		Assert.True(f.Until(() => f.H.Get<object>("currentMode").ToString() == mode));
		f.Frames(3);
	}

	[Fact]
	public void InventoryPlusButtonBuysOneMoreSlot()
	{
		using var f = new FrameHarness().Enter();
		f.Push("inventory", new JsonObject { ["money"] = 5000, ["items"] = new JsonArray(), ["cap"] = 20, ["capMax"] = 60, ["capCost"] = 1000 });
		Assert.True(f.Until(() => f.H.Get<App.Region.ItemStore>("inventory") is var b && b.CapCost == 1000 && f.H.Get<long>("Balance") >= 1000));
		Open(f, "/inv", "LowerB");
		// DrawExpandButton's "+" at the top right of the panel DrawInventory records (exclusionRect), then the
		// confirm row's right half (DrawConfirmButtons) at the panel's bottom.
		var mr = f.H.Get<Rectangle>("exclusionRect");
		int size = f.Px(28);
		f.Click(new Rectangle(mr.Right - size - f.Px(12), mr.Y + (f.Px(46) - size) / 2, size, size));
		Assert.True(f.H.Get<bool>("isConfirmOpen2"));
		int mg = f.Px(14), cw = mr.Width - mg * 2, bw = (cw - f.Px(10)) / 2;
		f.Click(new Rectangle(mr.X + mg + bw + f.Px(10), mr.Bottom - f.Px(46) - f.Px(12), bw, f.Px(46)));
		Assert.Equal(1000, (long)f.Sent("expandInventory")?["cost"]);
		Assert.False(f.H.Get<bool>("isConfirmOpen2"));
	}

	[Fact]
	public void BusCardTravelsToThatMap()
	{
		using var f = new FrameHarness().Enter();
		Open(f, "/bus", "LowerA");
		var v = f.Viewport;
		// DrawBusMap: the panel (GetPanelOffset "bus") and its 3-column card grid; the third card.
		int cw = f.Px(122), ch = f.Px(108), pw = 3 * cw + f.Px(36), ph = Math.Min(f.Px(470), v.Height - f.Px(30));
		var off = (Vector2)f.H.Call("GetPanelOffset", "bus", pw, ph, v, 12);
		var list = new Rectangle((int)((v.Width - pw) / 2f + off.X) + f.Px(12), (int)((v.Height - ph) / 2f + off.Y) + f.Px(48), pw - f.Px(24), 0);
		f.Click(list.X + (list.Width - 3 * cw) / 2 + 2 * cw + cw / 2, list.Y + ch / 2);
		Assert.Equal(MapKey(f, 2), (string)f.Sent("travelTo")?["map"]);
		Assert.Equal("UpperA", f.H.Get<object>("currentMode").ToString());
	}
}
