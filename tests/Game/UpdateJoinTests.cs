using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Per-frame handlers the frame loop (Update) joins.
[Collection("Game")]
public class UpdateJoinTests
{
	[Fact]
	public void InventoryDragMovesTheItemToTheDroppedSlot()
	{
		using var f = new FrameHarness().Enter();
		f.Push("inventory", new JsonObject { ["money"] = 0, ["items"] = new JsonArray(new JsonObject { ["id"] = 701, ["def"] = 9, ["qty"] = 1, ["loc"] = "inventory", ["name"] = "cap" }) });
		Assert.True(f.Until(() => f.H.Get<App.Region.ItemStore>("inventory").Items.Any(i => i.Id == 701)));
		f.H.Call("HandleChatCommand", "/inv");
		Assert.True(f.Until(() => f.H.Get<object>("currentMode").ToString() == "LowerB"));
		f.Frames(3);
		// The grid DrawInventory records: cell 0 holds the item, cell 1 is empty.
		int x = f.H.Get<int>("gridOriginX"), y = f.H.Get<int>("gridOriginY"), c = f.H.Get<int>("cellSize2"), pitch = c + f.H.Get<int>("cellGap");
		f.Drag(new Point(x + c / 2, y + c / 2), new Point(x + pitch + c / 2, y + c / 2));
		var sent = f.Sent("moveItem");
		Assert.Equal(701, (long)sent?["id"]);
		Assert.Equal(1, (int)sent["slot"]);
	}

	[Fact]
	public void JobShortcutLetterIsTypingWhileASearchBoxOrTheNicknameFieldIsEdited()
	{
		using var f = new FrameHarness().Enter();
		f.Push("jobs", new JsonObject { ["job"] = 0, ["jobs"] = new JsonArray(new JsonObject { ["id"] = 4, ["name"] = "tailor", ["tier"] = 1, ["exp"] = 0, ["level"] = 1, ["next"] = 100 }) });
		Assert.True(f.Until(() => f.H.Get<System.Collections.ICollection>("jobs").Count > 0));
		f.H.Set("isRegionEdit", true);
		f.Key('s');
		Assert.Equal(0, f.H.Get<int>("lastSelectedJobId"));
		f.H.Set("isRegionEdit", false);
		f.H.Set("isCityEdit", true); // the nickname field
		f.Key('s');
		Assert.Equal(0, f.H.Get<int>("lastSelectedJobId"));
		f.H.Set("isCityEdit", false);
		f.Key('s');
		Assert.Equal(4, f.H.Get<int>("lastSelectedJobId"));
	}

	[Fact]
	public void StackDraggedToAnEmptySlotMovesOnTheQuantityDialogsConfirmIsUsedOnADoubleTapAndLocksOnARightClick()
	{
		using var f = new FrameHarness().Enter();
		var bag = f.H.Get<App.Region.ItemStore>("inventory");
		Assert.True(f.Until(() => bag.Items.Any(i => i.Quantity > 1 && i.Slot == 0)));
		var item = bag.Items.Single(i => i.DefId == 1);
		f.H.Call("HandleChatCommand", "/inv");
		f.Frames(3);
		int x = f.H.Get<int>("gridOriginX"), y = f.H.Get<int>("gridOriginY"), c = f.H.Get<int>("cellSize2"), pitch = c + f.H.Get<int>("cellGap");
		f.Drag(new Point(x + c / 2, y + c / 2), new Point(x + pitch + c / 2, y + c / 2));
		Assert.NotNull(f.H.Get<object>("draggedItem"));
		// DrawQuantityDialog's confirm button: the right half of the bottom row of the centred 300x230 dialog.
		int dw = f.Px(300f), dh = f.Px(230f), bw = (dw - f.Px(50f)) / 2;
		f.Click((f.Viewport.Width - dw) / 2 + f.Px(30f) + bw + bw / 2, (f.Viewport.Height + dh) / 2 - f.Px(34f));
		var sent = f.Sent("moveItem");
		Assert.Equal(item.Id, (long)sent?["id"]);
		Assert.Equal(1, (int)sent["slot"]);
		Assert.True(f.Until(() => bag.Items.Single(i => i.DefId == 1).Slot == 1));
		// Two taps on the item within 500 ms use it (HandlePointerRelease).
		f.DoubleClick(x + pitch + c / 2, y + c / 2);
		Assert.True(f.Until(() => bag.Items.Single(i => i.DefId == 1).Quantity == item.Quantity - 1));
		// A right click on the item opens the lock dialog (DrawLockDialog: a centred 340x232 panel, 잠그기 at the bottom row's right half).
		f.RightClick(x + pitch + c / 2, y + c / 2);
		Assert.Equal(item.Id, f.H.Get<long>("activeDialogId"));
		int lw = Math.Min(f.Px(340f), f.Viewport.Width - f.Px(18f)), lb = (lw - f.Px(42f)) / 2;
		f.Click((f.Viewport.Width - lw) / 2 + f.Px(26f) + lb + lb / 2, (f.Viewport.Height + f.Px(232f)) / 2 - f.Px(35f));
		Assert.True((bool)f.Sent("setItemLocked")?["locked"]);
		Assert.True(f.Until(() => bag.Items.Single(i => i.DefId == 1).Locked));
	}

	[Fact]
	public void RightClickOnAnotherPlayerOpensTheirCardAndTheTradeTheyAcceptDraws()
	{
		using var f = new FrameHarness().Enter();
		using var other = new Canvas.GameSession(Harness.Url, "token", "b");
		var people = f.H.Get<Dictionary<int, App.Region.AtlasEntryInfo>>("avatarById");
		Assert.True(f.Until(() => { while (other.TryTake(out _)) { } return other.GetPlayerId() > 0 && people.ContainsKey(other.GetPlayerId()); }));
		other.SelectJob(4); // the card shows their job from the server's profile reply
		Assert.True(f.Until(() => { while (other.TryTake(out var m)) if (m.Kind == "jobs") return true; return false; }));
		var them = people[other.GetPlayerId()].Motion;
		f.H.Get<global::MapData.PathMover>("walker").Place(them.TileX - 2, them.TileY); // stand two tiles left of them
		f.Frames(5);
		var at = Vector2.Transform((Vector2)them.WorldPosition, (Matrix)f.H.Call("GetCameraMatrix"));
		f.RightClick((int)at.X, (int)at.Y - 10);
		Assert.True(f.H.Get<bool>("detailOpen"));
		Assert.True(f.Until(() => f.H.Get<int>("selectedId") == other.GetPlayerId() && f.H.Get<string>("detailNote") == "Tailor"));
		// The card's 교환 신청, accepted by the other player: the trade screen (its BN field read from the first frame) draws
		// and stays (DrawTradeScreen leaves the mode when there is no trade).
		f.H.Session.SendTradeRequest(other.GetPlayerId());
		long ask = 0;
		Assert.True(f.Until(() => { while (other.TryTake(out var m)) if (m.Kind == "request") ask = m.GetLong("id"); return ask != 0; }));
		other.RespondToRequest(ask, true);
		Assert.True(f.Until(() => f.H.Get<object>("currentMode").ToString() == "UpperD"));
		f.Frames(5);
		Assert.Equal("UpperD", f.H.Get<object>("currentMode").ToString());
		Assert.Equal(other.GetPlayerId(), f.H.Get<App.Region.MatchState>("Session").PartnerId);
	}

	[Fact]
	public void AClickOnTheVillaSalesBuyerRowPicksThemAndDoesNotWalk()
	{
		using var f = new FrameHarness().Enter();
		using var other = new Canvas.GameSession(Harness.Url, "token", "b");
		var people = f.H.Get<Dictionary<int, App.Region.AtlasEntryInfo>>("avatarById");
		Assert.True(f.Until(() => { while (other.TryTake(out _)) { } return other.GetPlayerId() > 0 && people.ContainsKey(other.GetPlayerId()); }));
		f.H.Call("OpenBuyerPicker", 1000L);
		f.Frames(3);
		// DrawTransferWindow: a centred panel (at most 400 high); its list starts 88 below the top, the first 34-high row 3 below that.
		int ph = Math.Min(f.Px(400f), f.Viewport.Height - f.Px(24f));
		f.Click(f.Viewport.Width / 2, (f.Viewport.Height - ph) / 2 + f.Px(88f) + f.Px(3f) + f.Px(17f));
		Assert.Equal(other.GetPlayerId(), f.H.Get<int>("selectedBuyerId"));
		Assert.False(f.H.Get<global::MapData.PathMover>("walker").IsMoving);
	}
}
