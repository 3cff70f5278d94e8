using System.Collections;
using System.Text.Json.Nodes;
using App.Region;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Family, pet and nickname (jobs 30, 31, 33): what the family panel's purchases cost; the pet window's
// bag button; the new guest's nickname dialog.
[Collection("Game")]
public class FamilyPetNicknameTests
{
	/// <summary>
	/// Sets the server-side player's Money by reflection, keyed by player id, so the purchase can
	/// be sized exactly.
	/// </summary>
	static void Fund(int player, long bn) { object p = ((IDictionary)Harness.GetOn<object>(Harness.Server, "players"))[player]; p.GetType().GetField("Money").SetValue(p, bn); }
	static bool HasRoom(Harness h) => h.Get<object>("currentFamily") is { } f && Harness.GetOn<bool>(f, "isActive");

	[Fact]
	public void TheFamilyRoomCostsItsTenMillionBnAndIsRefusedWhenShort()
	{
		using var h = new Harness().Connect();
		using var peer = ItemJobsTests.Peer();
		// 150,000 less the 100,000 registration leaves 50,000, far short of the room's ten
		// million.
		Fund(h.Session.GetPlayerId(), 150000);
		h.Call("ProposeMarriage", "player" + peer.GetPlayerId());
		peer.RespondToRequest(SessionGapsTests.Take(peer, m => m.Kind == "request").Value.GetLong("id"), true);
		Assert.True(h.Pump(() => h.Get<object>("currentFamily") != null && h.Get<long>("Balance") == 50000));
		h.Call("CreateFamilyRoom");
		// The shortage message must be logged, and no room created.
		Assert.True(h.Pump(() => h.Get<LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("BN이 부족"))));
		Assert.False(HasRoom(h));
		// 10,050,000 less the 10,000,000 room leaves the same 50,000 checked below.
		Fund(h.Session.GetPlayerId(), 10050000);
		h.Call("CreateFamilyRoom");
		Assert.True(h.Pump(() => HasRoom(h) && h.Get<long>("Balance") == 50000));
	}

	[Fact]
	public void ThePetWindowsBagButtonOpensTheBagAndItsClickStaysOnTheButton()
	{
		using var f = new FrameHarness().Enter();
		f.H.Call("HandleChatCommand", "/펫");
		Assert.True(f.Until(() => f.H.Get<bool>("isWardrobeOpen")));
		f.H.Session.AdoptPet(1, "Kiyu");
		Assert.True(f.Until(() => f.H.Get<bool>("isMainOpen")));
		f.Frames(3);
		// DrawPetInfoWindow: "가방" is the third grid cell under the HP row; the bag opens over it in the same frame.
		var b = f.H.Get<Rectangle>("mainBounds");
		// Three equal cells share the width left after 14 px margins on both sides and two 6 px
		// gaps. y adds up the rows drawn above the grid.
		int cw = (b.Width - f.Px(28) - 2 * f.Px(6)) / 3, y = b.Y + f.Px(40) + f.Px(52) + f.Px(4) + f.Px(160) + f.Px(2) + f.Px(18) + f.Px(8);
		// Cleared so the check below only sees messages caused by this click.
		GameServer.Received.Clear();
		// The third cell starts after the left margin, two cell widths and two gaps.
		f.Click(new Rectangle(b.X + f.Px(14) + 2 * (cw + f.Px(6)), y, cw, f.Px(34)));
		Assert.True(f.Until(() => f.H.Get<int>("bagCapacity") == 6));
		// Extra frames give a click that fell through to the freshly opened bag time to send a put
		// or take.
		f.Frames(10);
		Assert.DoesNotContain(GameServer.Received, m => m.Kind is "petBagPut" or "petBagTake");
		Assert.DoesNotContain(f.H.Get<LogBuffer>("messageLog").Entries(), e => e.Message.Contains("가득 찼어요"));
	}

	[Fact]
	public void JobShortcutLettersTypedBeforeTheNicknameFieldIsClickedOpenNothingBehindTheDialog()
	{
		using var f = new FrameHarness().Enter();
		// One known job (id 4), so job shortcut letters have something they could open.
		f.Push("jobs", new JsonObject { ["job"] = 0, ["jobs"] = new JsonArray(new JsonObject { ["id"] = 4, ["name"] = "tailor", ["tier"] = 1, ["exp"] = 0, ["level"] = 1, ["next"] = 100 }) });
		Assert.True(f.Until(() => f.H.Get<ICollection>("jobs").Count > 0));
		f.Push("nicknameRequired", new JsonObject());
		Assert.True(f.Until(() => f.H.Get<bool>("isBusy3")));
		// These letters are job shortcuts; with the dialog up they must select no job.
		f.Key('s');
		f.Key('a');
		Assert.Equal(0, f.H.Get<int>("lastSelectedJobId"));
	}
}
