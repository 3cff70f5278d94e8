using App.Region;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Menu jobs tried as a user: a job taken at the job agency (job 12), the map view's people markers (job 22) and the warehouse's
// take-out into a picked bag cell (job 25).
[Collection("Game")]
public class MenuSweepTests
{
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
		member.Set("cyh", "account-token");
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
