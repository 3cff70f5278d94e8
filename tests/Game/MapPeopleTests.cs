using App.Region;
using Canvas;
using MapData;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Other players, NPCs and buildings on the map (jobs 7, 17, 24): another client on the stand-in shows up in avatarById and is clicked.
[Collection("Game")]
public class MapPeopleTests
{
	/// <summary>
	/// Waits through SessionGapsTests.Take for the first envelope of that kind and throws a
	/// TimeoutException named after the kind when Take returns null.
	/// </summary>
	internal static Envelope Next(GameSession s, string kind) => SessionGapsTests.Take(s, m => m.Kind == kind) ?? throw new TimeoutException(kind);

	internal static Vector2 Screen(Harness h, AtlasEntryInfo e) => Vector2.Transform((Vector2)e.Motion.WorldPosition, (Matrix)h.Call("GetCameraMatrix"));
	// A click on the map's NPC of that kind, once the stand-in's entities have come in (needs a frame: the camera).
	internal static void ClickNpc(Harness h, int generation, string key = "")
	{
		var people = h.Get<Dictionary<int, AtlasEntryInfo>>("avatarById");
		// Both generation and key must match, so with the default empty key only entries whose Key
		// is empty count.
		Assert.True(h.Pump(() => people.Values.Any(e => e.Generation == generation && e.Key == key)));
		h.Call("HandleLeftClick", Screen(h, people.Values.First(e => e.Generation == generation && e.Key == key)));
	}


	[Fact]
	public void ClickingTheJobNpcTheBuildingAndAnotherPlayersOpenStall()
	{
		SocialJobsTests.Listen();
		using var h = new Harness().Frame().Connect();
		using var other = new GameSession(Harness.Url, "token", "b");
		// The second client's first inventory envelope supplies the item it later puts on its
		// stall.
		long item = Next(other, "inventory").Payload.GetProperty("items")[0].GetProperty("id").GetInt64();
		int id = other.GetPlayerId();
		var people = h.Get<Dictionary<int, AtlasEntryInfo>>("avatarById");
		Assert.True(h.Pump(() => people.ContainsKey(id)));
		h.Call("HandleLeftClick", Screen(h, people.Values.First(e => e.Generation == 101)));
		Assert.True(h.Get<bool>("isJobDialogOpen"));
		h.Set("isJobDialogOpen", false);
		// A fixed world point, turned into screen space, is expected to send enterBuilding with id
		// 1.
		h.Call("HandleLeftClick", Vector2.Transform(new Vector2(464, 300), (Matrix)h.Call("GetCameraMatrix")));
		Assert.Equal(1, (int)SocialJobsTests.Sent(h, "enterBuilding")?["id"]);
		other.ListStallItem(item, 500, 0);
		other.SetStallOpen(true);
		// The stall is clicked only once the avatar shows as pinned, after the listing and the
		// opening.
		Assert.True(h.Pump(() => people[id].IsPinned));
		h.Call("HandleLeftClick", Screen(h, people[id]));
		Assert.True(h.Pump(() => h.Get<int>("pageIndex") == id));
		h.Call("OpenListing", item);
		h.Call("BuyItem", item, 1);
		// 9500 is the balance expected after paying the 500 the item was listed at.
		Assert.True(h.Pump(() => h.Get<long>("Balance") == 9500 && h.Get<ItemStore>("inventory").Items.Any(i => i.Id == item)));
	}

	[Fact]
	public void AnItemPutOnTheMapShowsInTheSceneAndRemovingItGivesItBack()
	{
		using var h = new Harness().Frame().Connect();
		var scene = h.Get<ItemRenderer>("activeScene");
		var bag = h.Get<ItemStore>("inventory");
		Assert.True(h.Pump(() => bag.Items.Any()));
		long id = bag.Items.First().Id;
		// Dropped (the bag's drop onto the map, PlaceItemAt) a little left of the screen's centre.
		var at = h.Game.GraphicsDevice.Viewport.Bounds.Center - new Point(40, 0);
		h.Call("PlaceItemAt", id, at.X, at.Y);
		h.Call("ConfirmPlacement"); // the drop's confirm dialog (confirmItemDrop is on by default): 놓기
		// The item must appear in the scene with kind "jm" and leave the bag; removing it reverses
		// both.
		Assert.True(h.Pump(() => scene.FindItemById(id) is { Kind: "jm" } && !bag.Items.Any(i => i.Id == id)));
		h.Call("RemoveEffect", scene.FindItemById(id));
		Assert.True(h.Pump(() => scene.FindItemById(id) == null && bag.Items.Any(i => i.Id == id)));
	}

	[Fact]
	public void AnotherPlayerWalksWhereTheyMovedAndLeavesTheMap()
	{
		using var h = new Harness().Frame().Connect();
		// This session is disposed by hand further down, since that disposal is the leave being
		// tested.
		var other = new GameSession(Harness.Url, "token", "b");
		Next(other, "welcome");
		var people = h.Get<Dictionary<int, AtlasEntryInfo>>("avatarById");
		Assert.True(h.Pump(() => people.ContainsKey(other.GetPlayerId())));
		var walker = people[other.GetPlayerId()].Motion;
		int x = walker.TileX + 2;
		other.MoveTo(x, walker.TileY);
		// Whole frames run instead of PollSession alone, so the walker keeps advancing until it
		// stops on the target tile.
		Assert.True(h.Pump(() => walker.TileX == x && !walker.IsMoving, frames: true));
		other.Dispose();
		Assert.True(h.Pump(() => !people.ContainsKey(other.GetPlayerId())));
	}
}
