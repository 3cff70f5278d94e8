using App.Region;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Menu jobs: the job strip's reorder and a job taken at the job agency (job 12), the map view's people markers (job 22) and the warehouse's
// take-out into a picked bag cell (job 25).
[Collection("Game")]
public class MenuPanelTests
{
	[Fact]
	public void AJobHeldDownInTheJobPanelsStripIsDraggedToANewPlace()
	{
		using var f = new FrameHarness().Enter();
		f.H.Call("ChangeView", Enum.Parse(typeof(Canvas.MainGame).GetNestedType("InputState", System.Reflection.BindingFlags.NonPublic), "UpperE"), true);
		Assert.True(f.Until(() => f.H.Get<System.Collections.IList>("jobs").Count == 4));
		f.Frames(3);
		// DrawJobPanel: the panel, then the strip of 34-wide job slots at a 40 pitch, 28 in and 128 down from under the title.
		var v = f.Viewport;
		int pw = Math.Min(f.Px(254), v.Width - f.Px(16)), ph = Math.Min(f.Px(208) + f.Px(26), v.Height - f.Px(24));
		var off = (Vector2)f.H.Call("GetPanelOffset", "job", pw, ph, v, 12);
		int x = (v.Width - pw) / 2 + (int)off.X + f.Px(28) + f.Px(17), y = (v.Height - ph) / 2 + (int)off.Y + f.Px(26) + f.Px(128) + f.Px(17);
		// A press held 400 ms on the first slot (the tailor, 4) picks it up; released over the fourth slot, it is put there.
		var press = typeof(FrameHarness).GetMethod("Press", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		f.Move(x, y);
		press.Invoke(f, new object[] { true });
		Thread.Sleep(450);
		f.Frames(3);
		Assert.Equal(4, f.H.Get<int>("draggedJobId"));
		f.Move(x + 3 * f.Px(40), y);
		press.Invoke(f, new object[] { false });
		f.Frames(2);
		Assert.Equal(new[] { 5, 6, 7, 4 }, f.H.Get<List<int>>("jobOrder").Take(4));
	}

	[Fact]
	public void AJobTakenAtTheAgencyIsHeldAndTheJobsBelowMasterGo()
	{
		using var h = new Harness().Connect();
		var jobs = h.Get<System.Collections.IList>("jobs");
		Assert.True(h.Pump(() => jobs.Count == 4));
		// DrawJobAgency's "직업 얻기" on the forager (1): the change warning lists the jobs that go, its "변경" sends the change.
		h.Call("ConfirmJobChange", 1);
		Assert.Contains("의장이", h.Get<string>("activeDialogText"));
		h.Get<Action>("messageAction")();
		Assert.True(h.Pump(() => h.Get<int>("currentJobId") == 1));
		Assert.Equal(new[] { 1 }, jobs.Cast<object>().Select(j => Harness.GetOn<int>(j, "strength")));
	}

	[Fact]
	public void TheMapViewMarksAnNpcWhereItStands()
	{
		using var f = new FrameHarness().Enter();
		f.H.Call("ChangeView", Enum.Parse(typeof(Canvas.MainGame).GetNestedType("InputState", System.Reflection.BindingFlags.NonPublic), "UpperG"), true);
		Assert.True(f.Until(() => f.H.Get<System.Collections.IList>("buildingEntries").Count == 2));
		var npc = f.H.Get<Dictionary<int, AtlasEntryInfo>>("avatarById").Values.Single(a => a.Generation == 5);
		var labels = f.H.Get<List<(Vector2, int, string)>>("floatingLabels");
		Assert.True(f.Until(() => labels.Any(l => l.Item3 == npc.Name)));
		// The marker sits on the NPC's tile, on the same map scale as the player's own marker (TileCoordToScreen).
		var at = labels.First(l => l.Item3 == npc.Name).Item1;
		Assert.InRange(Vector2.Distance(at, (Vector2)f.H.Call("TileCoordToScreen", npc.Motion.TileX, npc.Motion.TileY)), 0f, 3f);
	}

	[Fact]
	public void TheWarehouseTakesAnItemOutIntoThePickedBagCell()
	{
		using var member = new Harness();
		member.Set("accountToken", "account-token");
		member.Connect().Call("HandleChatCommand", "/창고");
		var (bag, box) = (member.Get<ItemStore>("inventory"), member.Get<Dictionary<int, Item>>("plotsById"));
		Assert.True(member.Pump(() => member.Get<bool>("isFilterActive") && bag.Items.Count > 0));
		long id = bag.Items.First().Id;
		member.Call("StoreItemInWarehouse", id, 3);
		Assert.True(member.Pump(() => box.ContainsKey(3)));
		member.Call("RetrieveWarehouseItem", 3, 7);
		Assert.True(member.Pump(() => bag.Items.Any(i => i.Id == id && i.Slot == 7) && box.Count == 0));
	}
}
