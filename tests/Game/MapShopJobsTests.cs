using System.Collections;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Map building search (job 22) and shop admin (job 23), clicked in the running game's window.
[Collection("Game")]
public class MapShopJobsTests
{
	[Fact]
	public void MapSearchFocusesTheBuildingTheServerListed()
	{
		using var f = new FrameHarness().Enter();
		// The menu's "map" entry: ChangeView(UpperG) -> EnterMap asks for the map; the stand-in lists its buildings.
		f.H.Call("ChangeView", Enum.Parse(typeof(Canvas.MainGame).GetNestedType("InputState", System.Reflection.BindingFlags.NonPublic), "UpperG"), true);
		Assert.True(f.Until(() => f.H.Get<IList>("buildingEntries").Count == 2));
		f.Frames(3);
		var v = f.Viewport;
		// DrawMapView: the map area, then a 200-wide side column whose top half is DrawSearchPanel.
		var (w, h) = ((int, int))f.H.Call("ComputePanelSize", v);
		var p = (Rectangle)f.H.Call("CenterRect", v, w, h);
		int m = f.Px(10), aw = w - f.Px(200) - m * 3, ah = h - f.Px(44) - m;
		var field = new Rectangle(p.X + m + aw + m + m, p.Y + f.Px(44) + m, f.Px(200) - m * 2, f.Px(34));
		f.Click(field);
		Assert.True(f.H.Get<bool>("isRegionEdit"));
		foreach (char c in "shop") f.Key(c);
		Assert.Equal("shop", f.H.Get<App.Region.TextEditor>("regionInput").Text);
		// The one matching row ("Park Shop") under the field.
		f.Click(new Rectangle(field.X, field.Bottom + f.Px(8), field.Width, f.Px(34) - f.Px(3)));
		Assert.Equal(new Vector2(300, 200), f.H.Get<Vector2>("focusPoint"));
		f.Frames(2);
		float z = f.H.Get<float>("zoomedSize");
		Assert.Equal(new Vector2(325 - aw / (2 * z), 225 - ah / (2 * z)), f.H.Get<Vector2>("viewOffset"));
		// Its dot shows for three seconds.
		Assert.True(f.H.Get<float>("focusTimer") > 0f);
		Assert.True(f.Until(() => f.H.Get<float>("focusTimer") == 0f, 400));
	}

	[Fact]
	public void ShopAdminAddsAListingTheServerKeeps()
	{
		using var f = new FrameHarness().Enter();
		f.H.Call("HandleChatCommand", "/상점관리 npc7");
		Assert.True(f.Until(() => f.H.Get<object>("currentMode").ToString() == "LowerG"));
		f.Frames(3);
		var v = f.Viewport;
		// DrawShopAdmin with no listings: header, 3 empty rows, detail box, then "닫기" | "품목 추가".
		int pw = Math.Min(f.Px(380), v.Width - f.Px(16)), ph = f.Px(40) + 3 * f.Px(40) + f.Px(8) + f.Px(104) + f.Px(8) + f.Px(40) + f.Px(12);
		var off = (Vector2)f.H.Call("GetPanelOffset", "shopAdmin", pw, ph, v, 12);
		var panel = new Rectangle((v.Width - pw) / 2 + (int)off.X, (v.Height - ph) / 2 + (int)off.Y, pw, ph);
		int bw = (pw - f.Px(28) - f.Px(10)) / 2;
		f.Click(new Rectangle(panel.X + f.Px(14) + bw + f.Px(10), panel.Bottom - f.Px(40) - f.Px(12), bw, f.Px(40)));
		Assert.True(f.H.Get<bool>("isAddPanelOpen"));
		// DrawAddItemDialog: the def_id box, typed digits, then "추가".
		int dw = Math.Min(f.Px(260), pw - f.Px(20)), dh = f.Px(196), db = (dw - f.Px(32)) / 2;
		var dlg = new Rectangle(panel.X + (pw - dw) / 2, panel.Y + (ph - dh) / 2, dw, dh);
		f.Click(new Rectangle(dlg.X + f.Px(112), dlg.Y + f.Px(34), dw - f.Px(126), f.Px(28)));
		f.Key('7'); f.Key('7');
		f.Click(new Rectangle(dlg.X + f.Px(20) + db, dlg.Bottom - f.Px(42), db, f.Px(32)));
		Assert.True(f.Until(() => f.H.Get<IList>("listings").Count == 1));
		Assert.Equal(77, Harness.GetOn<int>(f.H.Get<IList>("listings")[0], "level"));
		Assert.Equal("npc7", f.H.Get<string>("inviteCode"));
	}
}
